using Auth0.OidcClient;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;
using Microsoft.Extensions.Options;
using ZalvaNex.WindowsClient.Settings;

namespace ZalvaNex.WindowsClient.Services;

/// <summary>Signs in through the system browser with Duende's OidcClient against the Auth0 tenant.</summary>
public sealed class DesktopAuth0Client : IAuth0Client {
    private readonly Auth0Settings _settings;
    private readonly SystemAuthBrowser _browser;
    private readonly OidcClient _client;

    public DesktopAuth0Client(IOptions<Auth0Settings> settings, SystemAuthBrowser browser) {
        _settings = settings.Value;
        _browser = browser;
        _client = new OidcClient(new OidcClientOptions {
            Authority = $"https://{_settings.Domain}",
            ClientId = _settings.ClientId,
            RedirectUri = _settings.RedirectUri,
            Scope = "openid profile email offline_access",
            Browser = browser,
            LoadProfile = false
        });
    }

    public Task<LoginResult> LoginAsync(object? extraParameters = null, CancellationToken cancellationToken = default) =>
        _client.LoginAsync(new LoginRequest {
            FrontChannelExtraParameters = extraParameters is null ? new Parameters() : Parameters.FromObject(extraParameters)
        }, cancellationToken);

    public async Task LogoutAsync() {
        var url = $"https://{_settings.Domain}/v2/logout?client_id={Uri.EscapeDataString(_settings.ClientId ?? "")}" +
                  $"&returnTo={Uri.EscapeDataString(_settings.LogoutRedirectUri)}";
        await _browser.InvokeAsync(new BrowserOptions(url, _settings.LogoutRedirectUri));
    }

    public Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default) =>
        _client.RefreshTokenAsync(refreshToken, cancellationToken: cancellationToken);
}
