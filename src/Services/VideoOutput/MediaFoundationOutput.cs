/*
 * Encodes Direct3D 11 textures to H.264 with a Media Foundation sink writer that runs on its own
 * long-running worker thread. TrySubmit copies each texture on the GPU into a pooled sample, marks
 * the copy with an event query, and queues it. The worker waits for that query to signal before it
 * writes the sample. Output goes either to the configured destination URL or, for network options,
 * through a sample grabber sink into MediaFoundationNetworkSink. A lock guards the flags that
 * callers and the worker share; Ready completes after BeginWriting, and StopAsync drains the queue
 * and returns the worker task, which releases Media Foundation and COM.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;
using SharpGen.Runtime;

namespace ZalvaNex.WindowsClient.Services.VideoOutput;

internal sealed partial class MediaFoundationOutput : IVideoOutput
{
    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(nint reserved, uint flags);
    [DllImport("ole32.dll")]
    private static extern void CoUninitialize();
    public event EventHandler<Exception>? Failed;

    public Task Ready => _ready.Task;
    public Exception? Error { get; private set; }

    public bool HardwareEncoderSelected { get; private set; }
    public string EncoderDescription { get; private set; } = "Not initialized";
    /// <summary>
    /// The worker replaces this snapshot after each written sample, and the dropped count is read
    /// live, so it includes frames dropped since that write.
    /// </summary>
    public VideoOutputStatistics Statistics =>
        Volatile.Read(in _statistics) with { DroppedFrames = Interlocked.Read(in _dropped) };
    private readonly Lock _gate = new();
    /// <summary>
    /// Holds at most four pending samples; when it is full, TrySubmit counts the frame as dropped
    /// instead of blocking the caller.
    /// </summary>
    private readonly BlockingCollection<PendingSample> _queue = new(boundedCapacity: 4);
    /// <summary>
    /// Asynchronous continuations keep awaiting code from running inline on the worker thread when
    /// Run completes Ready.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ID3D11Device _device;
    private readonly VideoOutputOptions _options;
    private readonly int _width, _height, _fps;
    private readonly bool _hardware;
    private readonly Task _worker;
    private readonly MediaFoundationNetworkSink? _network;
    private IMFVideoSampleAllocatorEx? _allocator;
    /// <summary>
    /// _accepting turns true only once writing has begun; _stopping records a stop requested during
    /// startup; _finished is set when the worker's cleanup is done.
    /// </summary>
    private bool _accepting, _stopping, _finished;
    /// <summary>
    /// _lastTime starts at -1 so the first sample time can be 0 through Math.Max(0, time).
    /// </summary>
    private long _epoch, _dropped, _lastTime = -1;
    private VideoOutputStatistics _statistics = new(0, 0, 0, 0);
    private const uint CoinitMultithreaded = 0x0;

    public MediaFoundationOutput(ID3D11Device device, int width, int height, int fps, VideoOutputOptions options,
        bool hardware = true)
    {
        options.Validate();
        _device = device;
        _width = width; _height = height; _fps = fps;
        _options = options;
        _hardware = hardware;
        if (options.IsNetwork)
        {
            _network = new(options);
        }
        // Run blocks on the queue for the output's whole lifetime, so it gets a dedicated thread.
        // The constructor returns before Media Foundation is set up; callers await Ready.
        _worker = Task.Factory.StartNew(Run, CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    /// <summary>
    /// Runs entirely under the gate so it cannot race StopAsync or the worker changing _accepting.
    /// Frames are ignored before Ready and after stop, and they are dropped under network
    /// backpressure or when all four pooled samples are busy.
    /// </summary>
    public void TrySubmit(ID3D11Texture2D texture)
    {
        using (_gate.EnterScope())
        {
            if (!_accepting) return;
            if (_network?.IsBackpressured == true)
            {
                Interlocked.Increment(ref _dropped);
                return;
            }
            IMFSample sample;
            try { sample = _allocator!.AllocateSample(); }
            catch (SharpGenException e) when (e.ResultCode == ResultCode.SampleallocatorEmpty)
            {
                Interlocked.Increment(ref _dropped);
                return;
            }
            ID3D11Query? fence = null;
            try
            {
                using var buffer = sample.GetBufferByIndex(0);
                buffer.CurrentLength = buffer.MaxLength;
                using var dxgi = buffer.QueryInterface<IMFDXGIBuffer>();
                using var output = new ID3D11Texture2D(
                    dxgi.GetResource(typeof(ID3D11Texture2D).GUID));
                // The event query is ended right after the copy so the worker can tell when the
                // GPU has finished. Flush submits the commands so the query can signal.
                fence = _device.CreateQuery(new(QueryType.Event));
                _device.ImmediateContext.CopyResource(output, texture);
                _device.ImmediateContext.End(fence);
                _device.ImmediateContext.Flush();

                // Time is in 100 ns units since the epoch set at BeginWriting; 0.5 s elapsed gives
                // 5,000,000. Math.Max keeps times strictly increasing when two frames read the
                // same clock value.
                var time = (long)(Stopwatch.GetElapsedTime(_epoch).TotalSeconds * 10_000_000);
                sample.SampleTime = _lastTime = Math.Max(_lastTime + 1, time);
                // At 30 fps this gives 333,333 units.
                sample.SampleDuration = 10_000_000 / _fps;
                // On success the queue owns the sample and the fence, so returning skips the
                // disposal below.
                if (_queue.TryAdd(new(sample, fence))) return;
                Interlocked.Increment(ref _dropped);
            }
            catch
            {
                // Both are released before rethrowing, so a failed copy leaves no pooled sample
                // held.
                sample.Dispose();
                fence?.Dispose();
                throw;
            }
            // Reached only when the queue was full.
            sample.Dispose();
            fence?.Dispose();
        }
    }

    /// <summary>
    /// Repeat calls are harmless, and after cleanup the call just returns the finished worker.
    /// Completing the queue lets the worker write the samples already queued and then finalize.
    /// </summary>
    public Task StopAsync()
    {
        using (_gate.EnterScope())
        {
            if (_finished) return _worker;
            _accepting = false;
            _stopping = true;
            _network?.RequestStop();
            if (!_queue.IsAddingCompleted) _queue.CompleteAdding();
        }
        return _worker;
    }

    private void Run()
    {
        // Names the current stage for the message in Error if an exception escapes.
        var step = "startup";
        var mfStarted = false;
        IMFMediaSink? externalSink = null;
        // The result is kept so CoUninitialize runs only after a successful initialization,
        // including positive success codes.
        var comResult =
            CoInitializeEx(nint.Zero, CoinitMultithreaded);
        try
        {
            if (comResult < 0) Marshal.ThrowExceptionForHR(comResult);
            MediaFactory.MFStartup().CheckError();
            mfStarted = true;
            using var manager = MediaFactory.MFCreateDXGIDeviceManager();
            manager.ResetDevice(_device).CheckError();
            using var attrs = MediaFactory.MFCreateAttributes(4);
            attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, _hardware).CheckError();
            attrs.Set(SinkWriterAttributeKeys.D3DManager, manager).CheckError();
            attrs.Set(SinkWriterAttributeKeys.LowLatency, true).CheckError();
            using var output = CreateVideoType(VideoFormatGuids.H264);
            output.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)_options.Bitrate).CheckError();
            output.Set(MediaTypeAttributeKeys.Mpeg2Profile, 100u).CheckError();
            // For network output, encoded samples go to the grabber sink with _network as its
            // callback. Ignoring the clock delivers them at once instead of at presentation time.
            using var activate = _network == null ? null :
                MediaFactory.MFCreateSampleGrabberSinkActivate(output, _network);
            if (activate != null)
            {
                activate.Set(SampleGrabberSinkAttributeKeys.IgnoreClock, true).CheckError();
                externalSink = activate.ActivateObject<IMFMediaSink>();
            }
            using var writer = externalSink == null
                ? MediaFactory.MFCreateSinkWriterFromURL(_options.Destination, null, attrs)
                : MediaFactory.MFCreateSinkWriterFromMediaSink(externalSink, attrs);
            // The sink from the grabber already has its stream at index 0, while a URL writer
            // needs the stream added.
            int stream = externalSink == null ? writer.AddStream(output) : 0;
            using var input = CreateVideoType(VideoFormatGuids.Argb32);
            using var encoderAttrs = MediaFactory.MFCreateAttributes(4);
            // Four encoder attributes set by key: the second carries the bitrate and the third
            // twice the frame rate (60 at 30 fps); the others are zero.
            encoderAttrs.Set(new("1c0608e9-370c-4710-8a58-cb6181c42423"), 0u).CheckError();
            encoderAttrs.Set(new("f7222374-2144-4815-b550-a37f8e12ee52"), (uint)_options.Bitrate).CheckError();
            encoderAttrs.Set(new("95f31b26-95a4-41aa-9303-246a7fc6eef1"), (uint)(_fps * 2)).CheckError();
            encoderAttrs.Set(new("8d390aac-dc5c-4200-b57f-814d04babab2"), 0u).CheckError();
            writer.SetInputMediaType(stream, input, encoderAttrs);
            // DescribeTransforms also sets HardwareEncoderSelected, so a mismatch with the
            // requested mode fails startup rather than switching encoders.
            EncoderDescription = DescribeTransforms(writer, stream);
            if (HardwareEncoderSelected != _hardware)
                throw new NotSupportedException("No matching Media Foundation hardware encoder is available on this GPU. Check the graphics driver. Automatic CPU fallback is disabled.");
            step = "Open video destination";
            // The network sink gets the encoder's sequence header before any sample is written.
            _network?.Start(_width, _height, _fps, ReadSequenceHeader(writer, stream));
            _allocator = new IMFVideoSampleAllocatorEx(MediaFactory.MFCreateVideoSampleAllocatorEx(
                typeof(IMFVideoSampleAllocatorEx).GUID));
            _allocator.SetDirectXManager(manager);
            using var allocatorAttrs = MediaFactory.MFCreateAttributes(1);
            allocatorAttrs.Set(TransformAttributeKeys.D3D11Bindflags,
                (uint)(BindFlags.ShaderResource | BindFlags.RenderTarget)).CheckError();
            // Four samples in the ARGB input type, bindable as shader resource and render target;
            // this pool size limits how many frames can be in flight.
            _allocator.InitializeSampleAllocatorEx(4, 4, allocatorAttrs, input);
            step = "BeginWriting";
            writer.BeginWriting();
            // The epoch and _accepting change together under the gate. If StopAsync ran during
            // startup, _stopping keeps submission closed and the already completed queue ends the
            // loop at once.
            using (_gate.EnterScope())
            {
                _epoch = Stopwatch.GetTimestamp();
                _accepting = !_stopping;
            }
            _ready.TrySetResult();
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                using (item)
                {
                    var stopwatch = Stopwatch.StartNew();
                    // Polls without flushing, since TrySubmit already flushed. Code 0 means the
                    // copy finished; after 3 seconds the output fails.
                    while (true)
                    {
                        var complete = _device.ImmediateContext.GetData(
                            item.Fence, IntPtr.Zero, 0,
                            AsyncGetDataFlags.DoNotFlush);
                        complete.CheckError();
                        if (complete.Code == 0) break;
                        if (stopwatch.Elapsed.TotalSeconds > 3)
                            throw new TimeoutException("MF input GPU copy timed out.");
                        Thread.Sleep(1);
                    }
                    // Restarted so the reported time covers only the write and the statistics
                    // call.
                    stopwatch.Restart();
                    step = "RTMP output";
                    // An error raised by the network sink ends the output here with the RTMP
                    // label.
                    var rtmpError = _network?.Error;
                    if (rtmpError is not null) throw rtmpError;
                    step = "WriteSample";
                    writer.WriteSample(stream, item.Sample);
                    step = "GetStatistics";
                    var stats = GetStatistics(writer, stream);
                    Volatile.Write(ref _statistics, new(
                        (long)stats.NumSamplesEncoded,
                        Interlocked.Read(in _dropped),
                        (long)stats.ByteCountProcessed,
                        stopwatch.Elapsed.TotalMilliseconds));
                }
            }
            // Reached only after the queue has been completed and drained.
            writer.Finalize();
            _network?.Finish();
        }
        catch (Exception e)
        {
            Error = new InvalidOperationException(step == "RTMP output"
                ? $"RTMP output failed: {e.Message}"
                : $"Media Foundation failed at {step}: {e.Message}", e);
            // Failed fires only for errors after a successful start; startup errors reach callers
            // through Ready instead.
            var raiseFailed = _ready.Task.IsCompletedSuccessfully;
            _ready.TrySetException(Error);
            if (raiseFailed) Failed?.Invoke(this, Error);
        }
        finally
        {
            // Submission is closed before cleanup so no new sample can be queued. The queue is
            // disposed together with setting _finished, so StopAsync never touches a disposed
            // queue.
            using (_gate.EnterScope()) _accepting = false;
            externalSink?.Shutdown();
            externalSink?.Dispose();
            _network?.Close();
            while (_queue.TryTake(out var sample)) sample.Dispose();
            _allocator?.Dispose();
            if (mfStarted) MediaFactory.MFShutdown().CheckError();
            if (comResult >= 0) CoUninitialize();
            using (_gate.EnterScope()) { _finished = true; _queue.Dispose(); }
        }
    }

    /// <summary>
    /// FrameSize packs width into the high 32 bits and height into the low ones, so 1920x1080
    /// becomes (1920 &lt;&lt; 32) | 1080. Frame rate is fps/1 and pixel aspect is 1:1.
    /// </summary>
    private IMFMediaType CreateVideoType(Guid subtype)
    {
        var type = MediaFactory.MFCreateMediaType();
        type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video).CheckError();
        type.Set(MediaTypeAttributeKeys.Subtype, subtype).CheckError();
        type.Set(MediaTypeAttributeKeys.FrameSize, ((ulong)_width << 32) | (uint)_height)
            .CheckError();
        type.Set(MediaTypeAttributeKeys.FrameRate, ((ulong)_fps << 32) | 1UL).CheckError();
        type.Set(MediaTypeAttributeKeys.PixelAspectRatio, (1UL << 32) | 1UL).CheckError();
        type.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive)
            .CheckError();
        return type;
    }

    /// <summary>
    /// Visits up to eight transforms on the stream and stops at the first index whose lookup
    /// throws. Unreadable string attributes read as "absent". For the category checked at 269, a
    /// non-blank hardware URL marks the hardware encoder as selected.
    /// </summary>
    private string DescribeTransforms(IMFSinkWriter writer, int stream)
    {
        using var writerEx = writer.QueryInterface<IMFSinkWriterEx>();
        var names = new List<string>();
        for (var index = 0; index < 8; index++)
        {
            IMFTransform transform;
            Guid category;
            try { writerEx.GetTransformForStream(stream, index, out category, out transform); }
            catch (SharpGenException) { break; }
            using (transform)
            {
                var attrs = transform.Attributes;
                string Read(Guid key)
                {
                    try { return attrs.GetString(key); }
                    catch { return "absent"; }
                }
                try
                {
                    var name = Read(TransformAttributeKeys.MftFriendlyNameAttribute);
                    var url = Read(TransformAttributeKeys.MftEnumHardwareUrlAttribute);
                    if (category == new Guid("f79eac7d-e545-4387-bdee-d647d7bde42a"))
                        HardwareEncoderSelected = !string.IsNullOrWhiteSpace(url) && url != "absent";
                    name = string.IsNullOrWhiteSpace(name) ? "Unnamed Windows transform" : name;
                    names.Add($"{name}; hardware URL={url}; category={category}");
                }
                finally { attrs?.Dispose(); }
            }
        }
        return string.Join(" | ", names);
    }

    /// <summary>
    /// Returns the sequence header from the output type of the first transform in the matching
    /// category. Unlike DescribeTransforms, a failing lookup propagates its exception.
    /// </summary>
    private static byte[] ReadSequenceHeader(IMFSinkWriter writer, int stream)
    {
        using var writerEx = writer.QueryInterface<IMFSinkWriterEx>();
        for (var index = 0; index < 8; index++)
        {
            writerEx.GetTransformForStream(stream, index,
                out var category, out var transform);
            using (transform)
            {
                if (category != new Guid("f79eac7d-e545-4387-bdee-d647d7bde42a")) continue;
                using var output = transform.GetOutputCurrentType(0);
                return output.GetBlob(MediaTypeAttributeKeys.MpegSequenceHeader);
            }
        }
        throw new InvalidOperationException(
            "The Media Foundation encoder did not expose an H.264 sequence header.");
    }

    /// <summary>
    /// Owns a queued sample and its copy fence, so disposing one item releases both.
    /// </summary>
    private sealed record PendingSample(IMFSample Sample, ID3D11Query Fence) : IDisposable
    {
        public void Dispose() { Sample.Dispose(); Fence.Dispose(); }
    }
}
