/*
 * Tests AuthService against fakes for the Auth0 client, the credential storage and the clock. The
 * tests expect the service to save the refresh token under Key, restore a session from it on
 * Initialize, refresh once the access token's expiry has passed on the fake clock, and clear
 * storage on logout or on an invalid_grant refresh. Results.Create builds the Duende result
 * objects from anonymous objects, and FakeTime lets a test move time forward instead of waiting.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Auth0.OidcClient;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;
using Microsoft.Extensions.Options;
using ZalvaNex.WindowsClient.Services;
using ZalvaNex.WindowsClient.Settings;

namespace ZalvaNex.WindowsClient.Tests;

public class AuthServiceTests {
    /// <summary>
    /// The tests seed and read _storage directly with this key, so it has to be the key the service
    /// itself uses.
    /// </summary>
    private const string Key = "ZalvaNex.RefreshToken";
    private readonly FakeAuth0Client _client = new();
    private readonly FakeStorage _storage = new();
    private readonly FakeTime _time = new();

    /// <summary>
    /// Each call builds a new service over the same fakes, so a test can seed storage before the
    /// service exists; the audience set here is expected to reach LoginAsync.
    /// </summary>
    private AuthService CreateService() =>
        new(_client, _storage, Options.Create(new Auth0Settings { Audience = "https://api" }), _time);

    /// <summary>
    /// The token carries only a nickname claim and is written without signing credentials.
    /// </summary>
    private static string IdToken(string nickname) =>
        new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: [new Claim("nickname", nickname)]));

    /// <summary>
    /// Expiry is one hour after the fake clock's time at the moment of the call, so moving Now
    /// forward two hours later makes the token expired.
    /// </summary>
    private RefreshTokenResult Refreshed(string accessToken, string? idToken, string? refreshToken) =>
        Results.Create<RefreshTokenResult>(new {
            AccessToken = accessToken, IdentityToken = idToken, RefreshToken = refreshToken,
            AccessTokenExpiration = _time.GetUtcNow().AddHours(1)
        });

    [Fact]
    public async Task Authenticate_StoresTheRefreshTokenAndSignsIn() {
        _client.Login = Results.Create<LoginResult>(new {
            AccessToken = "access", IdentityToken = IdToken("ann"), RefreshToken = "refresh",
            AccessTokenExpiration = _time.GetUtcNow().AddHours(1)
        });
        var service = CreateService();

        await service.Authenticate();

        Assert.True(service.IsLoggedIn());
        Assert.Equal("refresh", _storage.Values[Key]);
        // The fake reads an audience property off the anonymous extra-parameters object, so this
        // shows the configured audience was sent with the login.
        Assert.Equal("https://api", _client.LoginAudience);
        Assert.Equal("access", await service.GetAccessToken());
    }

    [Fact]
    public async Task Authenticate_RefusesAResponseWithoutAccessToken() {
        // The AccessToken property is left out, so Results.Create leaves it at its default; the
        // test expects a throw, no session and nothing stored.
        _client.Login = Results.Create<LoginResult>(new {
            IdentityToken = IdToken("ann"), RefreshToken = "refresh", AccessTokenExpiration = _time.GetUtcNow().AddHours(1)
        });
        var service = CreateService();

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.Authenticate());
        Assert.False(service.IsLoggedIn());
        Assert.Empty(_storage.Values);
    }

    [Fact]
    public async Task Initialize_RestoresASessionFromTheStoredRefreshToken() {
        _storage.Values[Key] = "stored";
        // The fake prefixes the token it received, so access-stored proves the stored token was
        // sent, and the rotated value proves the new refresh token replaced the old one in
        // storage.
        _client.Refresh = token => Refreshed("access-" + token, IdToken("ann"), "rotated");
        var service = CreateService();

        await service.Initialize();

        Assert.True(service.IsLoggedIn());
        Assert.Equal("access-stored", await service.GetAccessToken());
        Assert.Equal("rotated", _storage.Values[Key]);
    }

    [Fact]
    public async Task Initialize_SignsOutOnInvalidGrantAndThrowsOnOtherRefreshErrors() {
        _storage.Values[Key] = "stored";
        // Two phases on one service: a temporary error must throw and keep the stored token, and
        // an invalid_grant afterwards must sign out without throwing and delete it.
        _client.Refresh = _ => new RefreshTokenResult { Error = "temporarily_unavailable" };
        var service = CreateService();

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.Initialize());
        Assert.Equal("stored", _storage.Values[Key]);

        _client.Refresh = _ => new RefreshTokenResult { Error = "invalid_grant" };
        await service.Initialize();

        Assert.False(service.IsLoggedIn());
        Assert.Empty(_storage.Values);
    }

    [Fact]
    public async Task GetAccessToken_RefreshesAnExpiredTokenAndKeepsTheIdTokenWhenNoneIsSent() {
        _storage.Values[Key] = "stored";
        _client.Refresh = _ => Refreshed("first", IdToken("ann"), null);
        var service = CreateService();
        await service.Initialize();

        // Two hours on is past the first token's one-hour expiry, so the next GetAccessToken has
        // to refresh; this second refresh returns no identity token and no refresh token.
        _time.Now = _time.Now.AddHours(2);
        _client.Refresh = token => Refreshed("second-" + token, null, null);

        // second-stored shows that the refresh still sent the originally stored token, since the
        // first refresh returned none to replace it.
        Assert.Equal("second-stored", await service.GetAccessToken());
        // The nickname still comes from the first refresh's identity token, because the second
        // refresh sent none.
        Assert.Equal("ann", (await service.GetIdToken()).Claims.Single(c => c.Type == "nickname").Value);
    }

    [Fact]
    public async Task Logout_ClearsTheSessionAndCallsTheClient() {
        _storage.Values[Key] = "stored";
        // The refresh returns the same refresh token, so storage still holds a value until Logout
        // removes it.
        _client.Refresh = _ => Refreshed("access", IdToken("ann"), "stored");
        var service = CreateService();
        await service.Initialize();

        await service.Logout();

        Assert.False(service.IsLoggedIn());
        Assert.Empty(_storage.Values);
        Assert.Equal(1, _client.Logouts);
        // After logout the service is expected to refuse to hand out an access token.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetAccessToken());
    }

    private sealed class FakeAuth0Client : IAuth0Client {
        public LoginResult? Login;
        /// <summary>
        /// The default throws, so any refresh a test did not set up fails that test.
        /// </summary>
        public Func<string, RefreshTokenResult> Refresh = _ => throw new InvalidOperationException("No refresh expected.");
        public string? LoginAudience;
        public int Logouts;

        public Task<LoginResult> LoginAsync(object? extraParameters = null, CancellationToken cancellationToken = default) {
            // The property is read by reflection; a missing property or a value that is not a
            // string leaves LoginAudience null.
            LoginAudience = extraParameters?.GetType().GetProperty("audience")?.GetValue(extraParameters) as string;
            return Task.FromResult(Login!);
        }

        public Task LogoutAsync() {
            Logouts++;
            return Task.CompletedTask;
        }

        public Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default) =>
            Task.FromResult(Refresh(refreshToken));
    }

    private sealed class FakeStorage : ICredentialStorage {
        public readonly Dictionary<string, string> Values = new();
        /// <summary>
        /// A missing key gives null, which stands for no stored credential.
        /// </summary>
        public string? GetValue(string key) => Values.GetValueOrDefault(key);
        public void SaveValue(string key, string value) => Values[key] = value;
        public void DeleteValue(string key) => Values.Remove(key);
    }

    /// <summary>
    /// Only GetUtcNow is overridden, and it returns Now unchanged until a test sets it.
    /// </summary>
    private sealed class FakeTime : TimeProvider {
        public DateTimeOffset Now = new(2026, 12, 18, 10, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }
}

/// <summary>Duende's results set their tokens internally; tests fill them by name.</summary>
internal static class Results {
    /// <summary>
    /// Copies each public property of the anonymous object onto the property of T with the same
    /// name, so new { AccessToken = "access" } sets result.AccessToken to "access" and leaves every
    /// property not named at its default; a name that T lacks makes GetProperty return null and
    /// SetValue throw.
    /// </summary>
    public static T Create<T>(object values) where T : new() {
        var result = new T();
        foreach (var value in values.GetType().GetProperties())
            typeof(T).GetProperty(value.Name)!.SetValue(result, value.GetValue(values));
        return result;
    }
}
