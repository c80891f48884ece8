using Vortice.Direct3D11;

namespace ZalvaNex.WindowsClient.Services.VideoOutput;

/// <summary>An encoder and destination that the capture loop hands each composed frame to.</summary>
public interface IVideoOutput {
    /// <summary>Raised on the output's own thread when it fails after it became ready.</summary>
    event EventHandler<Exception>? Failed;

    Task Ready { get; }
    VideoOutputStatistics Statistics { get; }

    /// <summary>Copies the texture for encoding, or counts it as dropped when the output is busy.</summary>
    void TrySubmit(ID3D11Texture2D texture);

    Task StopAsync();
}
