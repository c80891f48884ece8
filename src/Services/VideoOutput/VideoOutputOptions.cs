/*
 * Holds the destination and bitrate. Validate rejects a blank destination or a bitrate of zero or
 * less, and IsNetwork decides whether FfmpegMuxer.Open forces FLV.
 */
namespace ZalvaNex.WindowsClient.Services.VideoOutput;

public sealed class VideoOutputOptions {
    public const int DefaultBitrate = 8_000_000;

    /// <summary>An rtmp:// or rtmps:// address, or else a file path.</summary>
    public string Destination { get; init; } = "";

    /// <summary>Bits per second.</summary>
    public int Bitrate { get; init; } = DefaultBitrate;

    public bool IsNetwork =>
        Uri.TryCreate(Destination, UriKind.Absolute, out var uri) && uri.Scheme is "rtmp" or "rtmps";

    public void Validate() {
        if (string.IsNullOrWhiteSpace(Destination))
            throw new ArgumentException("The video output needs a destination.", nameof(Destination));
        if (Bitrate <= 0)
            throw new ArgumentOutOfRangeException(nameof(Bitrate), Bitrate, "The video bitrate must be positive.");
    }
}
