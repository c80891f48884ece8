/*
 * Keeps the signed-in session for an Auth0 client. The refresh token is persisted in credential
 * storage under one fixed key and loaded at construction, while the access token, identity token
 * and expiry live only in memory. GetSession returns the cached session until it expires, then
 * uses the refresh token to obtain a new one; GetAccessToken and GetIdToken both depend on it.
 * Every read or change of the session happens under a one-slot semaphore, so concurrent callers
 * wait for a single refresh instead of each starting their own.
 */
using System.IdentityModel.Tokens.Jwt;
using Auth0.OidcClient;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Results;
using Microsoft.Extensions.Options;
using ZalvaNex.WindowsClient.Settings;

namespace ZalvaNex.WindowsClient.Services;

public sealed class AuthService : IAuthService {
    private const string CredentialKey = "ZalvaNex.RefreshToken";

    private readonly IAuth0Client _client;
    private readonly ICredentialStorage _storage;
    private readonly TimeProvider _time;
    private readonly string? _audience;

    /// <summary>
    /// SemaphoreSlim is not re-entrant, so code holding it may call SaveSession or ClearSession but
    /// never GetSession, or it would wait on itself.
    /// </summary>
    private readonly SemaphoreSlim _sessionLock;
    private Session? _session;
    private string? _refreshToken;

    public AuthService(IAuth0Client client, ICredentialStorage storage,
        IOptions<Auth0Settings> settings, TimeProvider? timeProvider = null) {
        _client = client;
        _storage = storage;
        _time = timeProvider ?? TimeProvider.System;
        _audience = settings.Value.Audience;
        _sessionLock = new SemaphoreSlim(1, 1);
        // IsLoggedIn stays false until Initialize or a token request turns this stored token into
        // a session.
        _refreshToken = storage.GetValue(CredentialKey);
    }

    public bool IsLoggedIn() => _session is not null;

    public async Task Initialize() {
        await GetSession();
    }

    public async Task Authenticate(CancellationToken cancellationToken = default) {
        await _sessionLock.WaitAsync(cancellationToken);
        try {
            var result = await _client.LoginAsync(new { audience = _audience },
                cancellationToken);
            // A login that completes after cancellation is discarded instead of being saved.
            cancellationToken.ThrowIfCancellationRequested();
            if (result.IsError) throw new InvalidOperationException("Sign-in failed. Please try again.");
            SaveSession(result.AccessToken, result.IdentityToken, result.RefreshToken,
                result.AccessTokenExpiration);
        } finally {
            _sessionLock.Release();
        }
    }

    public async Task Logout() {
        await _sessionLock.WaitAsync();
        try {
            // Local state is cleared first, so the stored token is already gone even if the
            // client's logout call throws.
            ClearSession();
            await _client.LogoutAsync();
        } finally {
            _sessionLock.Release();
        }
    }

    public async Task<JwtSecurityToken> GetIdToken() {
        var session = await GetSession() ?? throw new InvalidOperationException("Sign in to continue.");
        return new JwtSecurityTokenHandler().ReadJwtToken(session.IdentityToken);
    }

    public async Task<string> GetAccessToken() {
        return (await GetSession() ?? throw new InvalidOperationException("Sign in to continue.")).AccessToken;
    }

    private async Task<Session?> GetSession() {
        await _sessionLock.WaitAsync();
        try {
            // Example: with ExpiresAt at 10:00, a call at 09:59 returns the cache and a call at
            // 10:00 refreshes.
            if (_session is not null && _time.GetUtcNow() < _session.ExpiresAt) return _session;

            if (string.IsNullOrWhiteSpace(_refreshToken)) {
                if (_session is not null) ClearSession();
                return null;
            }

            var result = await _client.RefreshTokenAsync(_refreshToken, CancellationToken.None);
            if (result.IsError) {
                // invalid_grant is the OAuth error for a refresh token the server no longer
                // accepts, so everything is forgotten and callers see null. Other errors keep the
                // token so that a later call can retry.
                if (result.Error == "invalid_grant") {
                    ClearSession();
                    return null;
                }

                throw new InvalidOperationException("Could not refresh the session. Please try again.");
            }

            // A token response may omit a new identity or refresh token, and in that case the
            // previous value is kept.
            SaveSession(
                result.AccessToken,
                string.IsNullOrWhiteSpace(result.IdentityToken) ? _session?.IdentityToken! : result.IdentityToken,
                string.IsNullOrWhiteSpace(result.RefreshToken) ? _refreshToken : result.RefreshToken,
                result.AccessTokenExpiration);
            return _session;
        } finally {
            _sessionLock.Release();
        }
    }

    private void SaveSession(string? accessToken, string? identityToken, string? refreshToken,
        DateTimeOffset expiresAt) {
        // Validation runs before storage is touched, so a bad response leaves the previous session
        // and stored token in place.
        if (string.IsNullOrWhiteSpace(accessToken) || expiresAt <= _time.GetUtcNow())
            throw new InvalidOperationException("The token endpoint returned an invalid response.");

        if (string.IsNullOrWhiteSpace(refreshToken)) _storage.DeleteValue(CredentialKey);
        else _storage.SaveValue(CredentialKey, refreshToken);

        _refreshToken = refreshToken;
        _session = new Session(accessToken, identityToken!, expiresAt);
    }

    private void ClearSession() {
        _storage.DeleteValue(CredentialKey);
        _refreshToken = null;
        _session = null;
    }

    private sealed record Session(string AccessToken, string IdentityToken, DateTimeOffset ExpiresAt);
}
