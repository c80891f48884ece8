namespace ZalvaNex.WindowsClient.Services.VideoOutput;

/// <summary>What an output has done so far, and how long its last frame took to encode.</summary>
public sealed record VideoOutputStatistics(long EncodedFrames, long DroppedFrames, long Bytes, double EncodeMilliseconds);
