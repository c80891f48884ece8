/*
 * Checks the single-instance hand-off. With no listener, SendToMainInstance returns false. Once a
 * NamedPipeService exists, the same static call delivers the URL to its UrlReceived event.
 */
using ZalvaNex.WindowsClient.Services;

namespace ZalvaNex.WindowsClient.Tests;

public class NamedPipeServiceTests {
    [Fact]
    public async Task SendToMainInstance_ReachesTheListenerAndFailsWithoutOne() {
        Assert.False(NamedPipeService.SendToMainInstance("zalvanex://callback?code=none"));

        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (var pipe = new NamedPipeService()) {
            pipe.UrlReceived += url => received.TrySetResult(url);

            Assert.True(NamedPipeService.SendToMainInstance("zalvanex://callback?code=abc"));
            // The ten-second WaitAsync turns a lost message into a TimeoutException rather than a
            // hung test.
            Assert.Equal("zalvanex://callback?code=abc", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }
}
