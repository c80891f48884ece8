/*
 * Runs FFmpeg's h264_nvenc on a caller's Direct3D 11 device. Initialize must run before anything
 * else. It builds a D3D11VA device context with its own device reference, a pool of BGRA input
 * textures, a low-latency CBR codec context, one reusable packet and _capacity slots. Callers fill
 * a slot's texture, Send the slot and drain TryReceivePacket into the shared Packet. Flush ends
 * input, and Dispose frees the slots first, then the codec, packet, frames pool and device
 * context.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using Vortice.Direct3D11;
using static FFmpeg.AutoGen.ffmpeg;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;
using ID3D11Texture2D = Vortice.Direct3D11.ID3D11Texture2D;

namespace ZalvaNex.WindowsClient.Services.VideoOutput;

/// <summary>
/// Encodes Direct3D 11 textures with FFmpeg's h264_nvenc on the caller's device, through a D3D11VA
/// frames context: each slot is one encoder input texture, filled by CopyResource before Send.
/// </summary>
internal sealed unsafe class NvencEncoder : IDisposable
{
    private const int BindRenderTarget = 0x20; // D3D11_BIND_RENDER_TARGET

    private readonly ID3D11Device _device;
    private readonly int _width, _height, _fps, _capacity;
    private readonly VideoOutputOptions _options;
    private readonly List<Slot> _slots = new();
    private AVBufferRef* _deviceContext;
    private AVBufferRef* _framesContext;
    private AVCodecContext* _codec;
    private AVPacket* _packet;

    public sealed class Slot
    {
        public required AVFrame* Frame { get; init; }
        public required ID3D11Texture2D Texture { get; init; }
        public required ID3D11Query Fence { get; init; }
    }

    public NvencEncoder(ID3D11Device device, int width, int height, int fps, int capacity,
        VideoOutputOptions options)
    {
        _device = device;
        _width = width;
        _height = height;
        _fps = fps;
        _capacity = capacity;
        _options = options;
    }

    public IReadOnlyList<Slot> Slots => _slots;
    public AVCodecContext* Codec => _codec;
    public AVPacket* Packet => _packet;

    public void Initialize()
    {
        var encoder = avcodec_find_encoder_by_name("h264_nvenc");
        if (encoder is null)
            throw new NotSupportedException("This FFmpeg build has no NVENC H.264 encoder.");

        _deviceContext = av_hwdevice_ctx_alloc(AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA);
        if (_deviceContext is null)
            throw new OutOfMemoryException();
        // Only the device is set in the D3D11VA part of the context; av_hwdevice_ctx_init derives
        // the immediate context and video interfaces from it.
        var d3d11 = (AVD3D11VADeviceContext*)((AVHWDeviceContext*)_deviceContext->data)->hwctx;
        // FFmpeg releases the device when the context is freed, so it gets a reference of its own.
        Marshal.AddRef(_device.NativePointer);
        d3d11->device = (FFmpeg.AutoGen.ID3D11Device*)_device.NativePointer;
        FfmpegRuntime.Check(av_hwdevice_ctx_init(_deviceContext), "Share the Direct3D 11 device with FFmpeg");

        _framesContext = av_hwframe_ctx_alloc(_deviceContext);
        if (_framesContext is null)
            throw new OutOfMemoryException();
        var frames = (AVHWFramesContext*)_framesContext->data;
        frames->format = AVPixelFormat.AV_PIX_FMT_D3D11;
        // Slot textures are BGRA at _width by _height, and CopyResource needs a source of the same
        // size and format.
        frames->sw_format = AVPixelFormat.AV_PIX_FMT_BGRA;
        frames->width = _width;
        frames->height = _height;
        ((AVD3D11VAFramesContext*)frames->hwctx)->BindFlags = BindRenderTarget;
        FfmpegRuntime.Check(av_hwframe_ctx_init(_framesContext), "Create encoder input textures");

        _codec = avcodec_alloc_context3(encoder);
        if (_codec is null)
            throw new OutOfMemoryException();
        _codec->width = _width;
        _codec->height = _height;
        // Time is counted in frames: at 60 fps a pts of 120 is two seconds.
        _codec->time_base = new AVRational { num = 1, den = _fps };
        _codec->framerate = new AVRational { num = _fps, den = 1 };
        _codec->pix_fmt = AVPixelFormat.AV_PIX_FMT_D3D11;
        // The codec takes its own reference and drops it when freed, so _framesContext still needs
        // its own unref in Dispose.
        _codec->hw_frames_ctx = av_buffer_ref(_framesContext);
        _codec->bit_rate = _options.Bitrate;
        // One keyframe every two seconds, so at 30 fps one every 60 frames.
        _codec->gop_size = _fps * 2;
        _codec->max_b_frames = 0;
        // Puts the SPS and PPS into extradata at avcodec_open2, which FfmpegMuxer.Open copies to
        // the stream through avcodec_parameters_from_context.
        _codec->flags |= AV_CODEC_FLAG_GLOBAL_HEADER;
        // These private options must come before avcodec_open2, and av_opt_set returns an error if
        // this build's encoder has no such option.
        FfmpegRuntime.Check(av_opt_set(_codec->priv_data, "tune", "ll", 0), "Set NVENC low latency");
        FfmpegRuntime.Check(av_opt_set(_codec->priv_data, "rc", "cbr", 0), "Set NVENC rate control");
        FfmpegRuntime.Check(av_opt_set_int(_codec->priv_data, "zerolatency", 1, 0), "Set NVENC zero latency");
        FfmpegRuntime.Check(avcodec_open2(_codec, encoder, null), "Open NVENC encoder");

        _packet = av_packet_alloc();
        if (_packet is null)
            throw new OutOfMemoryException();
        for (var index = 0; index < _capacity; index++)
        {
            var frame = av_frame_alloc();
            if (frame is null)
                throw new OutOfMemoryException();
            var result = av_hwframe_get_buffer(_framesContext, frame, 0);
            if (result < 0)
                av_frame_free(&frame);
            FfmpegRuntime.Check(result, "Allocate encoder input texture");
            // Without an initial pool size every frame owns a whole texture (data[1], its index, is 0).
            Marshal.AddRef((nint)frame->data[0]);
            // The wrapper releases one reference when disposed, which balances the AddRef above so
            // the pool keeps its own.
            _slots.Add(new Slot
            {
                Frame = frame,
                Texture = new ID3D11Texture2D((nint)frame->data[0]),
                Fence = _device.CreateQuery(new QueryDescription(QueryType.Event))
            });
        }
    }

    /// <summary>
    /// Unlike TryReceivePacket, this does not single out EAGAIN, so it reaches Check like any other
    /// error.
    /// </summary>
    public void Send(Slot slot) =>
        FfmpegRuntime.Check(avcodec_send_frame(_codec, slot.Frame), "Send frame to NVENC");

    /// <summary>Returns false when the encoder needs more input, or has no more output after Flush.</summary>
    public bool TryReceivePacket()
    {
        // Every call refills the one shared Packet, so a packet's data is only valid until the
        // next call.
        var result = avcodec_receive_packet(_codec, _packet);
        if (result == AVERROR(EAGAIN) || result == AVERROR_EOF)
            return false;
        FfmpegRuntime.Check(result, "Receive NVENC packet");
        return true;
    }

    /// <summary>
    /// A null frame puts the encoder into draining. TryReceivePacket then returns packets until
    /// EOF, and no frame can be sent after that.
    /// </summary>
    public void Flush() =>
        FfmpegRuntime.Check(avcodec_send_frame(_codec, null), "Flush NVENC");

    /// <summary>
    /// FFmpeg's free calls take null pointers and each field is nulled after, so Dispose can follow
    /// an Initialize that threw partway, or run twice.
    /// </summary>
    public void Dispose()
    {
        foreach (var slot in _slots)
        {
            var frame = slot.Frame;
            av_frame_free(&frame);
            slot.Texture.Dispose();
            slot.Fence.Dispose();
        }
        _slots.Clear();
        var codec = _codec;
        avcodec_free_context(&codec);
        _codec = null;
        var packet = _packet;
        av_packet_free(&packet);
        _packet = null;
        var frames = _framesContext;
        av_buffer_unref(&frames);
        _framesContext = null;
        var device = _deviceContext;
        av_buffer_unref(&device);
        _deviceContext = null;
    }
}
