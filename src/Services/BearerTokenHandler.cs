/*
 * HTTP pipeline handler that gets an access token from the auth service before each request,
 * possibly triggering a refresh, and sends it as a Bearer Authorization header.
 */
using System.Net.Http;
using System.Net.Http.Headers;

namespace ZalvaNex.WindowsClient.Services;

public class BearerTokenHandler(IAuthService auth) : DelegatingHandler {
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken) {
        var accessToken = await auth.GetAccessToken();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await base.SendAsync(request, cancellationToken);
    }
}
