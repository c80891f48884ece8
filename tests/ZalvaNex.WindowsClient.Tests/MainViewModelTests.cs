/*
 * Exercises MainViewModel with the real API clients over one HttpClient whose handler, FakeServer,
 * answers from a dictionary keyed by method plus path and query; an unknown key gets 404 with an
 * empty body. The first topic page holds three topics (one owned by the signed-in user, one by
 * another owner, one with no owner) and a continuation token, and the second page holds a new
 * topic of the user's and a repeat of the first. Tests cover filtering and merging those pages,
 * keeping the selection, failure handling, creating topics, selecting linked topics, the stream
 * destination, and window groups whose ticks are saved to a CaptureSelectionStore in a temp file.
 */
using System.Net;
using System.Text.Json;
using ZalvaNex.WindowsClient.ApiClients;
using ZalvaNex.WindowsClient.Models;
using ZalvaNex.WindowsClient.Services;
using ZalvaNex.WindowsClient.ViewModels;

namespace ZalvaNex.WindowsClient.Tests;

public sealed class MainViewModelTests : IDisposable {
    /// <summary>
    /// Keys carry no host because FakeServer matches on PathAndQuery; SecondPage appends the token
    /// the first page returns.
    /// </summary>
    private const string FirstPage = "GET /api/topics?type=Recent&takeTotal=100";
    private const string SecondPage = FirstPage + "&continuationToken=p2";
    private const string Editor = @"C:\Apps\Editor.exe";
    private const string Player = @"C:\Apps\Player.exe";
    private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "selection.json");
    private readonly FakeServer _server = new();
    private readonly CaptureSelectionStore _store;
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// _first appears on both pages, and the tests expect it only once.
    /// </summary>
    private readonly Guid _first = Guid.NewGuid(), _second = Guid.NewGuid();

    public MainViewModelTests() {
        // One HttpClient with no bearer handler serves all three clients, so Requests and Bodies
        // list their calls in order.
        var http = new HttpClient(_server);
        _store = new CaptureSelectionStore(_file);
        _viewModel = new MainViewModel(new TopicClient("https://api.test/", http), new UserClient("https://api.test/", http),
            _store, new StreamPublishClient("https://api.test/", http));
        _server.Answers["GET /api/users/me"] = (HttpStatusCode.OK, """{"nickname":"ann"}""");
        // Worked example: page one is _first (user), a random topic (other owner) and a random
        // topic with no owner, plus token p2; page two is _second (user) and _first again with no
        // token. The expected list is [_first, _second]: the other owner's and the ownerless
        // topics are dropped, and the repeated _first is not added twice.
        _server.Answers[FirstPage] = (HttpStatusCode.OK, Page("p2", (_first, "ann"), (Guid.NewGuid(), "bob"), (Guid.NewGuid(), null)));
        _server.Answers[SecondPage] = (HttpStatusCode.OK, Page(null, (_second, "ann"), (_first, "ann")));
    }

    public void Dispose() {
        if (File.Exists(_file)) Directory.Delete(Path.GetDirectoryName(_file)!, true);
    }

    [Fact]
    public async Task LoadTopicsAsync_KeepsOnlyTheUsersTopicsAcrossPagesAndKeepsTheSelectionOnRefresh() {
        await _viewModel.LoadTopicsAsync();
        Assert.Equal([_first, _second], _viewModel.Topics.Select(t => t.Id));
        Assert.Equal(_first, _viewModel.SelectedTopic?.Id);

        _viewModel.SelectedTopic = _viewModel.Topics[1];
        // _second sits on the second page, yet after a refresh it is expected to stay selected.
        await _viewModel.LoadTopicsAsync();

        Assert.Equal(_second, _viewModel.SelectedTopic?.Id);
        Assert.Equal("Select a topic for streaming.", _viewModel.TopicsStatus);
    }

    [Theory]
    [InlineData(HttpStatusCode.OK)]
    [InlineData(HttpStatusCode.InternalServerError)]
    public async Task LoadTopicsAsync_ARepeatedTokenOrAFailingPageEmptiesTheListAndAsksForARetry(HttpStatusCode status) {
        // A first load succeeds, so the list is full before the failing refresh and the test
        // proves that refresh empties it.
        await _viewModel.LoadTopicsAsync();
        // An OK second page that points back at itself, or a second page that fails.
        _server.Answers[SecondPage] = (status, Page("p2", (_second, "ann")));

        // Without the repeat check the pages would loop until this time runs out.
        await _viewModel.LoadTopicsAsync(new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token);

        // With OK, the second page returns token p2 again and so points at itself; with 500, that
        // page fails. Either way the list, the selection and the loading flag are expected to be
        // cleared, with the retry message shown.
        Assert.Empty(_viewModel.Topics);
        Assert.Null(_viewModel.SelectedTopic);
        Assert.Equal("Could not load topics. Click Refresh to try again.", _viewModel.TopicsStatus);
        Assert.False(_viewModel.IsLoadingTopics);
    }

    [Fact]
    public async Task CreateTopicAsync_SendsTheTrimmedTitleAndPutsTheNewTopicFirstAndSelected() {
        await _viewModel.LoadTopicsAsync();
        var created = Guid.NewGuid();
        // System.Text.Json writes an anonymous object's property names as declared, so the answer
        // already has the lowercase names the client reads.
        _server.Answers["POST /api/topics"] = (HttpStatusCode.OK,
            JsonSerializer.Serialize(new { id = created, title = "Launch day", owner = new { nickname = "ann" } }));

        // The title has surrounding spaces, and the request is expected to carry it trimmed.
        await _viewModel.CreateTopicAsync("  Launch day  ");

        Assert.Equal("Launch day", JsonDocument.Parse(_server.Bodies.Last()!).RootElement.GetProperty("title").GetString());
        // The new topic is expected ahead of those already loaded, not after them.
        Assert.Equal([created, _first, _second], _viewModel.Topics.Select(t => t.Id));
        Assert.Same(_viewModel.Topics[0], _viewModel.SelectedTopic);
        Assert.False(_viewModel.IsCreatingTopic);
    }

    [Fact]
    public async Task CreateTopicAsync_ATooShortTitleThrowsBeforeAnyRequest() {
        // Trimmed, the title is two characters; it must be rejected before any request, loading
        // included.
        await Assert.ThrowsAsync<ArgumentException>(() => _viewModel.CreateTopicAsync(" ab "));

        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task SelectLinkedTopic_SelectsALoadedTopicAndRejectsAnyOther() {
        // Before any load the list is empty, so even a topic that a load would bring in is
        // rejected.
        Assert.Throws<InvalidOperationException>(() => _viewModel.SelectLinkedTopic(_second));
        await _viewModel.LoadTopicsAsync();

        _viewModel.SelectLinkedTopic(_second);

        Assert.Equal(_second, _viewModel.SelectedTopic?.Id);
        Assert.Equal("Check your selected windows, then click Start stream.", _viewModel.TopicsStatus);
        // An id that is not loaded throws and leaves the selection as it was.
        Assert.Throws<InvalidOperationException>(() => _viewModel.SelectLinkedTopic(Guid.NewGuid()));
        Assert.Equal(_second, _viewModel.SelectedTopic?.Id);
    }

    [Fact]
    public async Task PrepareStreamDestinationAsync_AnswersTheServersRtmpAddressForTheSelectedTopic() {
        await _viewModel.LoadTopicsAsync();
        _viewModel.SelectLinkedTopic(_second);
        // The key holds the selected topic's id, so a request for any other topic would get 404.
        _server.Answers[$"POST /api/topics/{_second}/stream-publish-sessions"] =
            (HttpStatusCode.OK, """{"publishUrl":"rtmp://localhost:1935/live/Key"}""");

        Assert.Equal("rtmp://localhost:1935/live/Key", await _viewModel.PrepareStreamDestinationAsync());
        // The exact body shows the transport was sent by name as Rtmp.
        Assert.Equal("""{"transport":"Rtmp"}""", _server.Bodies.Last());
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, "https://localhost/live/key")]
    [InlineData(HttpStatusCode.Forbidden, "not your topic")]
    public async Task PrepareStreamDestinationAsync_RejectsAnAddressThatIsNotRtmpAndHidesAnApiError(
        HttpStatusCode status, string answer) {
        await _viewModel.LoadTopicsAsync();
        // After a load _first is selected. One case answers OK with an address that is not rtmp;
        // the other answers 403. Both must end in InvalidOperationException.
        _server.Answers[$"POST /api/topics/{_first}/stream-publish-sessions"] =
            (status, JsonSerializer.Serialize(new { publishUrl = answer }));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _viewModel.PrepareStreamDestinationAsync());

        // The message must not repeat the server's answer, whether that is the address or the
        // error text.
        Assert.DoesNotContain(answer, error.Message);
    }

    [Fact]
    public void TickingAGroupTicksItsWindowsAndStoresThePath_UntickingRemovesIt() {
        // Windows 1 and 2 belong to Editor and window 3 to Player, so ticking the Editor group
        // should tick exactly handles 1 and 2.
        _viewModel.UpdateWindows([Window(1, Editor, "Notes"), Window(2, Editor, "Draft"), Window(3, Player, "Song")]);
        var raised = 0;
        _viewModel.WindowSelectionChanged += (_, _) => raised++;
        var editor = _viewModel.WindowGroups.Single(g => g.ExecutablePath == Editor);

        editor.IsSelected = true;

        Assert.Equal([1, 2], _viewModel.Windows.Where(w => w.IsSelected).Select(w => (int)w.Hwnd).Order());
        // A new store instance reads the file, proving the path was saved and not just held in
        // memory.
        Assert.Equal([Editor], new CaptureSelectionStore(_file).Paths);
        // One tick of the group raises the event once, not once per window.
        Assert.Equal(1, raised);

        // Unticking one window of the group is expected to untick its other window too, remove the
        // saved path, untick the group and raise the event a second time.
        _viewModel.Windows.Single(w => w.Hwnd == 2).IsSelected = false;

        Assert.DoesNotContain(_viewModel.Windows, w => w.IsSelected);
        Assert.Empty(new CaptureSelectionStore(_file).Paths);
        Assert.False(editor.IsSelected);
        Assert.Equal(2, raised);
    }

    [Fact]
    public void AStoredProgramWithNoWindowIsATickedGroupAndItsNewWindowArrivesTicked() {
        _store.SetSelected(Editor, true);
        _store.SetSelected(Player, true);
        // With no windows at all, each saved path is still expected to show as a ticked group
        // without windows.
        _viewModel.UpdateWindows([]);
        Assert.All(_viewModel.WindowGroups, g => Assert.True(g.IsSelected && !g.HasWindows));

        // Unticking a program with no window takes it out of the store.
        _viewModel.WindowGroups.Single(g => g.ExecutablePath == Player).IsSelected = false;
        Assert.Equal([Editor], _store.Paths);
        var raised = 0;
        _viewModel.WindowSelectionChanged += (_, _) => raised++;
        // The new Editor window arrives ticked because its path is still saved; the Player group
        // is gone, being unticked and having no window, and the event fires once.
        _viewModel.UpdateWindows([Window(1, Editor, "Notes")]);

        Assert.True(_viewModel.Windows.Single().IsSelected);
        var group = Assert.Single(_viewModel.WindowGroups);
        Assert.True(group.IsSelected && group.HasWindows);
        Assert.Equal(1, raised);
    }

    private static CaptureWindowItem Window(int hwnd, string path, string title) =>
        new() { Hwnd = hwnd, ProcessId = (uint)hwnd + 100, ExecutablePath = path, ProcessName = Path.GetFileNameWithoutExtension(path), Title = title };

    /// <summary>
    /// A null owner is written as a null owner object and a null token as a null continuationToken,
    /// since the serializer writes nulls by default.
    /// </summary>
    private static string Page(string? token, params (Guid Id, string? Owner)[] topics) => JsonSerializer.Serialize(new {
        items = topics.Select(t => new { id = t.Id, title = "Topic", owner = t.Owner is null ? null : new { nickname = t.Owner } }),
        continuationToken = token
    });

    private sealed class FakeServer : HttpMessageHandler {
        public readonly Dictionary<string, (HttpStatusCode Status, string Body)> Answers = new();
        public readonly List<string> Requests = new();
        public readonly List<string?> Bodies = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
            CancellationToken cancellationToken) {
            // Matching on PathAndQuery ignores the host, but the query must match exactly,
            // parameter order included.
            var key = $"{request.Method} {request.RequestUri!.PathAndQuery}";
            Requests.Add(key);
            // Bodies runs parallel to Requests, with null for requests that have no content.
            Bodies.Add(request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken));
            // A missing key gets 404 with an empty body.
            var (status, body) = Answers.TryGetValue(key, out var answer) ? answer : (HttpStatusCode.NotFound, "");
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }
}
