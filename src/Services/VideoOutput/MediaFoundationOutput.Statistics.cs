using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace ZalvaNex.WindowsClient.Services.VideoOutput;

internal sealed partial class MediaFoundationOutput
{
    /// <summary>The sink writer's statistics for the stream: samples encoded and bytes processed so far.</summary>
    private static SinkWriterStatistics GetStatistics(IMFSinkWriter writer, int stream)
    {
        var statistics = new SinkWriterStatistics { Cb = (uint)Marshal.SizeOf<SinkWriterStatistics>() };
        writer.GetStatistics(stream, ref statistics).CheckError();
        return statistics;
    }
}
