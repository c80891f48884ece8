using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalvaNex.WindowsClient.ApiClients;

/// <summary>A non-success answer of the ZalvaNex API.</summary>
public class ApiException(int statusCode, string response)
    : Exception($"The server answered with status {statusCode}: {response}") {
    public int StatusCode { get; } = statusCode;
    public string Response { get; } = response;
}

public class UserClient(string? baseUrl, HttpClient httpClient) {
    public Task<UserModel> GetCurrentUserAsync(CancellationToken cancellationToken = default) =>
        ApiRequest.SendAsync<UserModel>(httpClient, HttpMethod.Get, ApiRequest.Url(baseUrl, "api/users/me"), null,
            cancellationToken);
}

public class TopicClient(string? baseUrl, HttpClient httpClient) {
    public Task<TopicListResponse> GetTopicListAsync(TopicListType type, int takeTotal, string? continuationToken,
        CancellationToken cancellationToken = default) {
        var url = ApiRequest.Url(baseUrl, $"api/topics?type={type}&takeTotal={takeTotal}");
        if (continuationToken is not null) url += "&continuationToken=" + Uri.EscapeDataString(continuationToken);
        return ApiRequest.SendAsync<TopicListResponse>(httpClient, HttpMethod.Get, url, null, cancellationToken);
    }

    public Task<TopicModel> CreateAsync(CreateTopicModel body, CancellationToken cancellationToken = default) =>
        ApiRequest.SendAsync<TopicModel>(httpClient, HttpMethod.Post, ApiRequest.Url(baseUrl, "api/topics"), body,
            cancellationToken);
}

public class StreamPublishClient(string? baseUrl, HttpClient httpClient) {
    public Task<CreateStreamPublishSessionResponse> CreateAsync(Guid topicId, CreateStreamPublishSessionRequest body,
        CancellationToken cancellationToken = default) =>
        ApiRequest.SendAsync<CreateStreamPublishSessionResponse>(httpClient, HttpMethod.Post,
            ApiRequest.Url(baseUrl, $"api/topics/{topicId}/stream-publish-sessions"), body, cancellationToken);
}

/// <summary>JSON with web defaults and enums as strings; a non-success status throws ApiException.</summary>
internal static class ApiRequest {
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) {
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Url(string? baseUrl, string path) => (baseUrl ?? "").TrimEnd('/') + "/" + path;

    public static async Task<T> SendAsync<T>(HttpClient httpClient, HttpMethod method, string url, object? body,
        CancellationToken cancellationToken) {
        using var request = new HttpRequestMessage(method, url);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        using var response = await httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new ApiException((int)response.StatusCode, await response.Content.ReadAsStringAsync(cancellationToken));
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
               ?? throw new ApiException((int)response.StatusCode, "The response was empty.");
    }
}
