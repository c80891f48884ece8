/*
 * Checks the typed API clients end to end against an in-memory handler instead of a network. Each
 * client comes from a service provider in which BearerTokenHandler sits in front of FakeHandler,
 * so every request should carry the token that FakeAuth hands out. FakeHandler asserts that
 * header, records each request as method plus absolute URI together with its body, and answers
 * with whatever status and text the test set. The tests cover query strings, JSON request bodies,
 * reading responses and turning a non-success status into ApiException.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using ZalvaNex.WindowsClient.ApiClients;
using ZalvaNex.WindowsClient.Services;

namespace ZalvaNex.WindowsClient.Tests;

public class ApiClientTests {
    private const string BaseUrl = "https://api.test/";
    /// <summary>
    /// A single handler instance serves both clients and every request, so its recorded lists show
    /// everything a test sent; xUnit builds a new class instance for each test, so nothing carries
    /// over between tests.
    /// </summary>
    private readonly FakeHandler _server = new();
    private readonly ServiceProvider _services;

    public ApiClientTests() {
        // Joined as App joins them: typed clients behind BearerTokenHandler.
        var services = new ServiceCollection();
        services.AddSingleton<IAuthService, FakeAuth>();
        services.AddTransient<BearerTokenHandler>();
        // ConfigurePrimaryHttpMessageHandler returns the same _server each time the factory builds
        // a pipeline, and AddTypedClient replaces the default activation so the client gets
        // BaseUrl along with the factory's HttpClient.
        services.AddHttpClient<TopicClient>().AddHttpMessageHandler<BearerTokenHandler>()
            .ConfigurePrimaryHttpMessageHandler(() => _server)
            .AddTypedClient((http, _) => new TopicClient(BaseUrl, http));
        services.AddHttpClient<StreamPublishClient>().AddHttpMessageHandler<BearerTokenHandler>()
            .ConfigurePrimaryHttpMessageHandler(() => _server)
            .AddTypedClient((http, _) => new StreamPublishClient(BaseUrl, http));
        _services = services.BuildServiceProvider();
    }

    [Fact]
    public async Task GetTopicListAsync_SendsTypePageSizeAndTokenAndReadsThePage() {
        var topicId = Guid.NewGuid();
        // The random id is spliced into the raw JSON so the test can see it parsed back into the
        // Guid; the single recording is only counted, not inspected.
        _server.Answer = """{"items":[{"id":"%ID%","title":"Mine","owner":{"nickname":"ann"},"recordings":[{"startTime":"2026-12-01T10:00:00Z"}]}],"continuationToken":"next"}"""
            .Replace("%ID%", topicId.ToString());

        var page = await _services.GetRequiredService<TopicClient>()
            .GetTopicListAsync(TopicListType.Recent, takeTotal: 100, "a b");

        // The test expects the parameters in the order type, takeTotal, continuationToken, with
        // the space in the token escaped as %20, which is how AbsoluteUri prints an escaped URI.
        Assert.Equal("GET https://api.test/api/topics?type=Recent&takeTotal=100&continuationToken=a%20b", _server.Requests.Single());
        var topic = Assert.Single(page.Items);
        Assert.Equal((topicId, "Mine", "ann"), (topic.Id, topic.Title, topic.Owner!.Nickname));
        Assert.Single(topic.Recordings);
        Assert.Equal("next", page.ContinuationToken);
    }

    [Fact]
    public async Task CreateAsync_PostsTheTitleAndReadsTheCreatedTopic() {
        _server.Answer = """{"id":"11111111-1111-1111-1111-111111111111","title":"New","titleSlug":"new","owner":{"nickname":"ann","fullName":"Ann"}}""";

        var created = await _services.GetRequiredService<TopicClient>().CreateAsync(new CreateTopicModel { Title = "New" });

        Assert.Equal("POST https://api.test/api/topics", _server.Requests.Single());
        // The body is parsed rather than compared as text, so only a camelCase title property
        // holding the given value matters, not the order or the presence of other properties.
        Assert.Equal("New", JsonDocument.Parse(_server.Body!).RootElement.GetProperty("title").GetString());
        Assert.Equal(("new", "Ann"), (created.TitleSlug, created.Owner.FullName));
        // The created-topic answer has no recordings key, and the test expects null here rather
        // than an empty list.
        Assert.Null(created.Recordings);
    }

    [Fact]
    public async Task StreamPublishCreateAsync_PostsTheTransportToTheTopicsRoute() {
        var topicId = Guid.NewGuid();
        _server.Answer = """{"publishUrl":"rtmp://localhost/live/key"}""";

        var session = await _services.GetRequiredService<StreamPublishClient>()
            .CreateAsync(topicId, new CreateStreamPublishSessionRequest { Transport = StreamTransport.Rtmp });

        Assert.Equal($"POST https://api.test/api/topics/{topicId}/stream-publish-sessions", _server.Requests.Single());
        // This is an exact text comparison: the enum must be written by name, the property in
        // camelCase, and no other properties may appear, not even null ones.
        Assert.Equal("""{"transport":"Rtmp"}""", _server.Body);
        Assert.Equal("rtmp://localhost/live/key", session.PublishUrl);
    }

    [Fact]
    public async Task AClientErrorBecomesApiException() {
        // A 403 answer with a plain-text body; the test expects the status as an int and the raw
        // body text on the exception.
        _server.Status = HttpStatusCode.Forbidden;
        _server.Answer = "not your topic";

        var error = await Assert.ThrowsAsync<ApiException>(() => _services.GetRequiredService<StreamPublishClient>()
            .CreateAsync(Guid.NewGuid(), new CreateStreamPublishSessionRequest()));

        Assert.Equal((403, "not your topic"), (error.StatusCode, error.Response));
    }

    private sealed class FakeHandler : HttpMessageHandler {
        public HttpStatusCode Status = HttpStatusCode.OK;
        public string Answer = "{}";
        public string? Body;
        public readonly List<string> Requests = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken) {
            // Because this assertion runs inside every request, any test fails if the token from
            // FakeAuth was not attached.
            Assert.Equal("Bearer access-token", request.Headers.Authorization?.ToString());
            Requests.Add($"{request.Method} {request.RequestUri!.AbsoluteUri}");
            // Overwritten on each request, so it holds only the last request's body; it is null
            // when the request has no content, as with a GET.
            Body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            // Every request gets the same status and text, whatever its URL.
            return new HttpResponseMessage(Status) { Content = new StringContent(Answer) };
        }
    }

    /// <summary>
    /// Only GetAccessToken and IsLoggedIn answer; the other members throw NotSupportedException, so
    /// a test fails if the client pipeline calls them.
    /// </summary>
    private sealed class FakeAuth : IAuthService {
        public Task<string> GetAccessToken() => Task.FromResult("access-token");
        public bool IsLoggedIn() => true;
        public Task Initialize() => throw new NotSupportedException();
        public Task Authenticate(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task Logout() => throw new NotSupportedException();
        public Task<JwtSecurityToken> GetIdToken() => throw new NotSupportedException();
    }
}
