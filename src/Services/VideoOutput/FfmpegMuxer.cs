/*
 * Writes an H.264 stream into an FFmpeg output container. OpenH264 builds a temporary codec
 * context that carries the sequence header as extradata and hands it to Open. After that,
 * WriteH264 or Write send packets and Finish writes the trailer; these calls dereference _format
 * and _stream, so an open call must succeed first. Each blocking write starts a four-second I/O
 * deadline that InterruptIo enforces. RequestStop, which may run on another thread, lets pending
 * I/O be aborted two seconds after the request.
 */
using FFmpeg.AutoGen;
using System.Diagnostics;
using static FFmpeg.AutoGen.ffmpeg;

namespace ZalvaNex.WindowsClient.Services.VideoOutput;

internal sealed unsafe partial class FfmpegMuxer : IDisposable
{
    private readonly VideoOutputOptions _options;
    // Keep delegates alive while FFmpeg can call back into managed code.
    private readonly AVIOInterruptCB_callback _interrupt;
    /// <summary>
    /// Stopwatch timestamp after which InterruptIo aborts I/O. It is zero until the first write or
    /// Finish, and zero disables the deadline check.
    /// </summary>
    private long _ioDeadline;
    /// <summary>
    /// Timestamp of the first RequestStop call, or zero when no stop has been requested.
    /// </summary>
    private long _stopRequested;
    private AVFormatContext* _format;
    private AVStream* _stream;

    public FfmpegMuxer(VideoOutputOptions options)
    {
        _options = options;
        _interrupt = InterruptIo;
    }

    /// <summary>
    /// CompareExchange records only the first request, so repeated calls do not push the two-second
    /// grace period further out.
    /// </summary>
    public void RequestStop() =>
        Interlocked.CompareExchange(ref _stopRequested,
            Stopwatch.GetTimestamp(), 0);

    public void OpenH264(int width, int height, int fps,
        ReadOnlySpan<byte> sequenceHeader)
    {
        var codec = avcodec_alloc_context3(null);
        if (codec is null)
            throw new OutOfMemoryException();
        try
        {
            codec->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
            codec->codec_id = AVCodecID.AV_CODEC_ID_H264;
            codec->width = width;
            codec->height = height;
            // Ticks of 100 ns, the same unit WriteH264 uses for its time and duration.
            codec->time_base = new AVRational { num = 1, den = 10_000_000 };
            codec->framerate = new AVRational { num = fps, den = 1 };
            // FFmpeg expects padding bytes after extradata, and av_mallocz zeroes them.
            codec->extradata =
                (byte*)av_mallocz((ulong)sequenceHeader.Length +
                    AV_INPUT_BUFFER_PADDING_SIZE);
            if (codec->extradata is null)
                throw new OutOfMemoryException();
            sequenceHeader.CopyTo(new Span<byte>(codec->extradata,
                sequenceHeader.Length));
            codec->extradata_size = sequenceHeader.Length;
            Open(codec);
        }
        finally
        {
            // The context, including its extradata copy, is freed whether or not Open succeeds.
            avcodec_free_context(&codec);
        }
    }

    public void WriteH264(ReadOnlySpan<byte> data, long time, long duration,
        bool keyFrame)
    {
        var packet = av_packet_alloc();
        if (packet is null)
            throw new OutOfMemoryException();
        try
        {
            FfmpegRuntime.Check(av_new_packet(packet, data.Length), "Allocate encoded packet");
            data.CopyTo(new Span<byte>(packet->data, data.Length));
            // Both timestamps take the caller's time in 100-ns units, and Write rescales them to
            // the stream's time base.
            packet->pts = packet->dts = time;
            if (keyFrame)
                packet->flags |= AV_PKT_FLAG_KEY;
            Write(packet, new AVRational { num = 1, den = 10_000_000 }, duration);
        }
        finally
        {
            av_packet_free(&packet);
        }
    }

    public void Write(AVPacket* packet, AVRational timeBase, long duration = 1)
    {
        // Example: with a source base of 1/10,000,000 and a stream base of 1/90,000, a pts of
        // 10,000,000 (one second) becomes 90,000.
        av_packet_rescale_ts(packet, timeBase, _stream->time_base);
        packet->stream_index = _stream->index;
        // duration is counted in timeBase units, so the default of 1 means one tick of the source
        // base.
        packet->duration = av_rescale_q(duration, timeBase, _stream->time_base);
        SetIoDeadline();
        FfmpegRuntime.Check(av_interleaved_write_frame(_format, packet),
            "Write encoded video packet");
    }

    public void Finish()
    {
        SetIoDeadline();
        FfmpegRuntime.Check(av_write_trailer(_format), "Finalize video output");
    }

    private void SetIoDeadline()
    {
        // Adds four seconds of Stopwatch ticks; with a frequency of 10,000,000 that is 40,000,000
        // ticks.
        Interlocked.Exchange(ref _ioDeadline,
            Stopwatch.GetTimestamp() + Stopwatch.Frequency * 4);
    }

    private int InterruptIo(void* opaque)
    {
        var now = Stopwatch.GetTimestamp();
        var deadline = Interlocked.Read(ref _ioDeadline);
        var stopped = Interlocked.Read(ref _stopRequested);
        // Returning 1 tells FFmpeg to abort the blocking operation. Example: with a frequency of
        // 10,000,000 and a stop at t, I/O is interrupted once now − t exceeds 20,000,000 ticks,
        // even if the write deadline is later.
        return deadline != 0 && now >= deadline ||
            stopped != 0 && now - stopped > Stopwatch.Frequency * 2
                ? 1 : 0;
    }
}
