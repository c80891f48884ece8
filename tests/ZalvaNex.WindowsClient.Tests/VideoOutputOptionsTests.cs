/*
 * Pins VideoOutputOptions. IsNetwork is true for rtmp and rtmps in any letter case, and false for
 * file paths and https. Validate throws on a blank destination or a bitrate that is not positive.
 */
using ZalvaNex.WindowsClient.Services.VideoOutput;

namespace ZalvaNex.WindowsClient.Tests;

public class VideoOutputOptionsTests {
    [Theory]
    [InlineData("rtmp://localhost:1935/live/key", true)]
    [InlineData("RTMPS://live.example/app/key", true)]
    [InlineData(@"C:\Videos\capture.mp4", false)]
    [InlineData("https://live.example/app/key", false)]
    public void IsNetwork_IsTrueForRtmpAndRtmpsDestinationsOnly(string destination, bool expected) {
        Assert.Equal(expected, new VideoOutputOptions { Destination = destination }.IsNetwork);
    }

    [Fact]
    public void Validate_RefusesABlankDestinationAndABitrateThatIsNotPositive() {
        new VideoOutputOptions { Destination = "rtmp://localhost/live/key" }.Validate();

        // A whitespace-only destination counts as blank and throws ArgumentException. Bitrate 0
        // throws ArgumentOutOfRangeException.
        Assert.Throws<ArgumentException>(() => new VideoOutputOptions { Destination = " " }.Validate());
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            new VideoOutputOptions { Destination = "capture.mp4", Bitrate = 0 }.Validate());
    }
}
