namespace ZalvaNex.WindowsClient.Services;

/// <summary>The capture loop's last one-second sample: frames presented and frames with new content per second, and render time per frame.</summary>
public sealed record CaptureStatistics(double PresentedFramesPerSecond, double FreshFramesPerSecond, double RenderMilliseconds);
