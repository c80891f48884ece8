/*
 * Turns an opened encoder's codec context into a one-stream FFmpeg output and tears it down again.
 * Open creates the output context, hooks the shared interrupt callback, copies the codec's
 * parameters and time base into the stream, opens an AVIO handle only for formats without
 * AVFMT_NOFILE, and writes the header, calling SetIoDeadline before each of those last two steps.
 * Dispose closes any such handle and frees the context, doing nothing when none exists.
 */
using FFmpeg.AutoGen;
using static FFmpeg.AutoGen.ffmpeg;

namespace ZalvaNex.WindowsClient.Services.VideoOutput;

internal sealed unsafe partial class FfmpegMuxer
{
    /// <summary>
    /// Opens the destination (FLV for a network destination, else the format its file name implies),
    /// adds the one video stream from the codec context and writes the header.
    /// </summary>
    public void Open(AVCodecContext* codec)
    {
        AVFormatContext* format = null;
        FfmpegRuntime.Check(avformat_alloc_output_context2(&format, null,
            _options.IsNetwork ? "flv" : null, _options.Destination), "Create video output");
        // Stored before any later step can throw, so Dispose still frees the context after a
        // failed Open.
        _format = format;
        _format->interrupt_callback.callback = _interrupt;
        _stream = avformat_new_stream(_format, null);
        if (_stream is null)
            throw new OutOfMemoryException();
        FfmpegRuntime.Check(avcodec_parameters_from_context(_stream->codecpar, codec),
            "Describe video stream");
        _stream->time_base = codec->time_base;
        if ((_format->oformat->flags & AVFMT_NOFILE) == 0)
        {
            SetIoDeadline();
            FfmpegRuntime.Check(avio_open2(&_format->pb, _options.Destination, AVIO_FLAG_WRITE,
                &_format->interrupt_callback, null), "Open video destination");
        }
        SetIoDeadline();
        FfmpegRuntime.Check(avformat_write_header(_format, null), "Write video header");
    }

    public void Dispose()
    {
        if (_format is null)
            return;
        if ((_format->oformat->flags & AVFMT_NOFILE) == 0)
            avio_closep(&_format->pb);
        avformat_free_context(_format);
        _format = null;
        _stream = null;
    }
}
