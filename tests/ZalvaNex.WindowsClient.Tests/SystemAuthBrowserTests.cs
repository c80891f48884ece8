/*
 * Exercises SystemAuthBrowser with a recording delegate in place of a real browser launch, so each
 * test can check which URLs were opened. A sign-in stays pending until CompleteCallback gets a URL
 * matching its end URL. Only one sign-in may wait at a time. A logout request succeeds at once.
 */
using Duende.IdentityModel.OidcClient.Browser;
using ZalvaNex.WindowsClient.Services;

namespace ZalvaNex.WindowsClient.Tests;

public class SystemAuthBrowserTests {
    private readonly List<string> _opened = new();
    private readonly SystemAuthBrowser _browser;

    public SystemAuthBrowserTests() {
        // Passing _opened.Add as the opener means every URL the browser would launch lands in the
        // list.
        _browser = new SystemAuthBrowser(_opened.Add);
    }

    private static BrowserOptions SignIn() =>
        new("https://localhost:5001/authorize?state=1", "zalvanex://callback") { Timeout = TimeSpan.FromSeconds(10) };

    [Fact]
    public async Task CompleteCallback_CompletesTheAwaitedSignInOnly() {
        var result = _browser.InvokeAsync(SignIn());

        // A callback on a different path from the awaited end URL returns false and leaves the
        // sign-in pending.
        Assert.False(_browser.CompleteCallback("zalvanex://topic/callback?code=x"));
        Assert.True(_browser.CompleteCallback("zalvanex://callback?code=abc&state=1"));

        var completed = await result;
        Assert.Equal(BrowserResultType.Success, completed.ResultType);
        Assert.Equal("zalvanex://callback?code=abc&state=1", completed.Response);
        Assert.Equal(["https://localhost:5001/authorize?state=1"], _opened);
        // After the sign-in completes, nothing is waiting, so a late callback is refused.
        Assert.False(_browser.CompleteCallback("zalvanex://callback?code=late"));
    }

    [Fact]
    public async Task InvokeAsync_RefusesASecondSignInWhileOneWaits() {
        using var cancel = new CancellationTokenSource();
        var first = _browser.InvokeAsync(SignIn(), cancel.Token);

        await Assert.ThrowsAsync<InvalidOperationException>(() => _browser.InvokeAsync(SignIn()));

        // Cancelling the token ends the waiting sign-in with UserCancel instead of an exception.
        cancel.Cancel();
        Assert.Equal(BrowserResultType.UserCancel, (await first).ResultType);
    }

    [Fact]
    public async Task InvokeAsync_OpensALogoutUrlAndReturnsAtOnce() {
        var result = await _browser.InvokeAsync(
            new BrowserOptions("https://localhost:5001/v2/logout?client_id=a&returnTo=b", "b"));

        Assert.Equal(BrowserResultType.Success, result.ResultType);
        Assert.Equal(["https://localhost:5001/v2/logout?client_id=a&returnTo=b"], _opened);
    }
}
