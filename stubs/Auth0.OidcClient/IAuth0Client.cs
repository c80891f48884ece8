// Stand-in for the Auth0 SDK's Auth0.OidcClient interface, which NuGet does not serve here: only the
// members the client calls, over Duende's OidcClient result types. DesktopAuth0Client implements it.
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;

namespace Auth0.OidcClient;

public interface IAuth0Client {
    Task<LoginResult> LoginAsync(object? extraParameters = null, CancellationToken cancellationToken = default);

    Task LogoutAsync();

    Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default);
}
