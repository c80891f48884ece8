/*
 * Tests how DesktopActivationService routes activation URLs. The delegate passed to the
 * constructor records every URL it receives and accepts only sign-in callbacks; topic links are
 * expected to raise TopicRequested and to be handed out once by TakeLinkedTopicId, while any other
 * URL does nothing.
 */
using ZalvaNex.WindowsClient.Services;

namespace ZalvaNex.WindowsClient.Tests;

public class DesktopActivationServiceTests {
    private readonly List<string> _signIns = new();
    private int _topicRequests;
    private readonly DesktopActivationService _activation;

    public DesktopActivationServiceTests() {
        _activation = new DesktopActivationService(url => {
            _signIns.Add(url);
            // Returns true only for the callback prefix, whereas _signIns records every URL handed
            // to the delegate, whatever the answer.
            return url.StartsWith("zalvanex://callback");
        });
        _activation.TopicRequested += () => _topicRequests++;
    }

    [Fact]
    public void HandleUrl_GivesASignInCallbackToTheCallback() {
        _activation.HandleUrl("zalvanex://callback?code=abc");

        Assert.Equal(["zalvanex://callback?code=abc"], _signIns);
        Assert.Equal(0, _topicRequests);
        Assert.Null(_activation.TakeLinkedTopicId());
    }

    [Fact]
    public void HandleUrl_KeepsATopicLinkOnceAndRaisesTopicRequested() {
        var topicId = Guid.NewGuid();

        _activation.HandleUrl($"zalvanex://topic/{topicId}");

        Assert.Equal(1, _topicRequests);
        Assert.Equal(topicId, _activation.TakeLinkedTopicId());
        // Taking the id is expected to clear it, so a second call gives null.
        Assert.Null(_activation.TakeLinkedTopicId());
    }

    [Theory]
    [InlineData("zalvanex://topic/not-a-guid")]
    [InlineData("https://example.com/topic/5b0b7b0e-0000-4000-8000-000000000001")]
    [InlineData("zalvanex://other/5b0b7b0e-0000-4000-8000-000000000001")]
    public void HandleUrl_IgnoresOtherUrls(string url) {
        _activation.HandleUrl(url);

        Assert.Equal(0, _topicRequests);
        Assert.Null(_activation.TakeLinkedTopicId());
    }
}
