// A plain stand-in for the Auth0 tenant: OpenID discovery and keys, /authorize that signs in the one
// local user without a page, /oauth/token (authorization code with PKCE, refresh token) and
// /v2/logout. Tokens live in memory; the access tokens it issues are the ones Api.cs accepts.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using ZalvaNex.WindowsClient.ApiClients;

namespace LocalServer;

public sealed class SignIn(string clientId, UserModel user) {
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromHours(1);
    private readonly RsaSecurityKey _key = new(RSA.Create(2048)) { KeyId = "local" };
    private readonly ConcurrentDictionary<string, PendingCode> _codes = new();
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, (string Nickname, DateTimeOffset ExpiresAt)> _accessTokens = new();

    private sealed record PendingCode(string RedirectUri, string Challenge, string? Nonce, bool Offline);

    /// <summary>The nickname of the user whose access token the request carries, or null.</summary>
    public string? Authenticate(HttpRequest request) {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) &&
               _accessTokens.TryGetValue(header["Bearer ".Length..], out var token) &&
               token.ExpiresAt > DateTimeOffset.UtcNow
            ? token.Nickname : null;
    }

    public void Map(WebApplication app) {
        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) => {
            var issuer = Issuer(request);
            return Results.Json(new Dictionary<string, object> {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = issuer + "authorize",
                ["token_endpoint"] = issuer + "oauth/token",
                ["jwks_uri"] = issuer + ".well-known/jwks.json",
                ["response_types_supported"] = new[] { "code" },
                ["subject_types_supported"] = new[] { "public" },
                ["id_token_signing_alg_values_supported"] = new[] { "RS256" },
                ["code_challenge_methods_supported"] = new[] { "S256" }
            });
        });

        app.MapGet("/.well-known/jwks.json", () => {
            var key = _key.Rsa.ExportParameters(false);
            return Results.Json(new {
                keys = new[] {
                    new {
                        kty = "RSA", use = "sig", alg = "RS256", kid = _key.KeyId,
                        n = Base64UrlEncoder.Encode(key.Modulus), e = Base64UrlEncoder.Encode(key.Exponent)
                    }
                }
            });
        });

        app.MapGet("/authorize", (HttpRequest request) => {
            var query = request.Query;
            string? redirectUri = query["redirect_uri"], challenge = query["code_challenge"];
            if (query["response_type"] != "code" || query["client_id"] != clientId ||
                string.IsNullOrEmpty(redirectUri) || string.IsNullOrEmpty(challenge) ||
                query["code_challenge_method"] != "S256")
                return Results.BadRequest("Expected a code request of this client with an S256 code challenge.");

            var code = NewSecret();
            _codes[code] = new PendingCode(redirectUri, challenge, query["nonce"],
                query["scope"].ToString().Split(' ').Contains("offline_access"));
            return Results.Redirect(
                $"{redirectUri}?code={code}&state={Uri.EscapeDataString(query["state"].ToString())}");
        });

        app.MapPost("/oauth/token", async (HttpRequest request) => {
            var form = await request.ReadFormAsync();
            switch (form["grant_type"].ToString()) {
                case "authorization_code":
                    // Codes are matched with no client_id and no age limit, whereas Auth0's token
                    // endpoint also requires the client's id and lets an unused code expire.
                    if (!_codes.TryRemove(form["code"].ToString(), out var pending) ||
                        pending.RedirectUri != form["redirect_uri"] ||
                        Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))) !=
                        pending.Challenge)
                        return InvalidGrant();
                    return Tokens(request, pending.Nonce, pending.Offline ? NewSecret() : null);
                case "refresh_token":
                    // Any stored refresh token is accepted with no client_id, which Auth0 requires
                    // for this grant too.
                    if (!_refreshTokens.ContainsKey(form["refresh_token"].ToString())) return InvalidGrant();
                    return Tokens(request, null, null);
                default:
                    return Results.BadRequest(new Dictionary<string, string> { ["error"] = "unsupported_grant_type" });
            }
        });

        // Redirects to any returnTo and drops the user's refresh and access tokens, whereas Auth0
        // only redirects to the client's allowed logout URLs and, in ending the session, revokes
        // neither kind of token.
        app.MapGet("/v2/logout", (string returnTo) => {
            foreach (var token in _refreshTokens.Where(t => t.Value == user.Nickname)) _refreshTokens.TryRemove(token);
            foreach (var token in _accessTokens.Where(t => t.Value.Nickname == user.Nickname)) _accessTokens.TryRemove(token);
            return Results.Redirect(returnTo);
        });
    }

    private IResult Tokens(HttpRequest request, string? nonce, string? refreshToken) {
        var accessToken = NewSecret();
        var now = DateTimeOffset.UtcNow;
        _accessTokens[accessToken] = (user.Nickname, now + AccessTokenLifetime);
        if (refreshToken is not null) _refreshTokens[refreshToken] = user.Nickname;

        var claims = new Dictionary<string, object> {
            ["sub"] = "local|" + user.Nickname, ["nickname"] = user.Nickname, ["name"] = user.FullName
        };
        if (nonce is not null) claims["nonce"] = nonce;
        var idToken = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor {
            Issuer = Issuer(request), Audience = clientId, Claims = claims,
            IssuedAt = now.UtcDateTime, NotBefore = now.UtcDateTime, Expires = (now + AccessTokenLifetime).UtcDateTime,
            SigningCredentials = new SigningCredentials(_key, SecurityAlgorithms.RsaSha256)
        });

        var response = new Dictionary<string, object> {
            ["access_token"] = accessToken, ["id_token"] = idToken, ["token_type"] = "Bearer",
            ["expires_in"] = (int)AccessTokenLifetime.TotalSeconds
        };
        if (refreshToken is not null) response["refresh_token"] = refreshToken;
        return Results.Json(response);
    }

    private static IResult InvalidGrant() =>
        Results.BadRequest(new Dictionary<string, string> { ["error"] = "invalid_grant" });

    private static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}/";

    private static string NewSecret() => Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
}
