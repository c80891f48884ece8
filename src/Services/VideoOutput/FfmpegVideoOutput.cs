/*
 * Records Direct3D 11 textures to an H.264 output through a bounded pipeline between the
 * submitting thread and one long-running worker. TrySubmit copies a texture into a free encoder
 * slot on the GPU, stamps a frame-rate-based pts, ends the slot's query and queues the slot. Run
 * waits for that GPU copy, sends the slot to the encoder and forwards every finished packet to the
 * muxer. A slot returns to the free pool once a packet with its pts comes out. StopAsync ends
 * intake so Run flushes the encoder and writes the trailer, and errors surface through Error,
 * Ready or Failed.
 */
using FFmpeg.AutoGen;
using System.Collections.Concurrent;
using System.Diagnostics;
using Vortice.Direct3D11;
using ID3D11Device = Vortice.Direct3D11.ID3D11Device;
using ID3D11DeviceContext = Vortice.Direct3D11.ID3D11DeviceContext;
using ID3D11Texture2D = Vortice.Direct3D11.ID3D11Texture2D;

namespace ZalvaNex.WindowsClient.Services.VideoOutput;

public sealed class FfmpegVideoOutput : IVideoOutput
{
    /// <summary>
    /// Used both as the bound of the submission queue and as the slot count passed to the encoder.
    /// </summary>
    private const int Capacity = 4;

    private readonly Lock _gate = new();
    private readonly ID3D11DeviceContext _context;
    private readonly int _fps;
    private readonly NvencEncoder _encoder;
    private readonly FfmpegMuxer _muxer;
    private readonly BlockingCollection<NvencEncoder.Slot> _queue = new(Capacity);
    private readonly ConcurrentQueue<NvencEncoder.Slot> _free = new();
    /// <summary>
    /// Maps a submitted frame's pts to its slot until the encoder emits a packet with that pts;
    /// only the worker thread touches it.
    /// </summary>
    private readonly Dictionary<long, NvencEncoder.Slot> _inFlight = new();
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Task _worker;
    /// <summary>
    /// _accepting, _finished, _stopRequested, _epoch and _lastPts are all read and written under
    /// _gate.
    /// </summary>
    private bool _accepting;
    private bool _finished;
    private bool _stopRequested;
    private long _epoch, _lastPts = -1;
    private long _encoded, _dropped, _bytes;
    private double _encodeMs;
    private Exception? _error;

    public event EventHandler<Exception>? Failed;

    public Task Ready => _ready.Task;
    public Task Completion => _worker;
    public Exception? Error => Volatile.Read(ref _error);

    public VideoOutputStatistics Statistics =>
        new(Interlocked.Read(ref _encoded), Interlocked.Read(ref _dropped),
            Interlocked.Read(ref _bytes), Volatile.Read(ref _encodeMs));

    public FfmpegVideoOutput(ID3D11Device device, int width, int height, int fps,
        VideoOutputOptions options)
    {
        options.Validate();
        if ((width & 1) != 0 || (height & 1) != 0)
            throw new ArgumentException("H.264 output dimensions must be even.");
        _context = device.ImmediateContext;
        _fps = fps;
        _encoder = new NvencEncoder(device, width, height, fps, Capacity, options);
        _muxer = new FfmpegMuxer(options);
        // LongRunning gives the blocking consumer loop in Run its own thread instead of a pool
        // thread.
        _worker = Task.Factory.StartNew(Run, CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }

    public unsafe void TrySubmit(ID3D11Texture2D texture)
    {
        using var _ = _gate.EnterScope();
        // Stays false until Run has opened the encoder and muxer, so earlier frames are ignored
        // rather than counted as dropped.
        if (!_accepting)
            return;
        if (!_free.TryDequeue(out var slot))
        {
            Interlocked.Increment(ref _dropped);
            return;
        }
        // Example: at 30 fps, 0.5 s after the epoch gives pts 15. A second submission in the same
        // frame interval gets 16 from the Math.Max below, which keeps pts strictly increasing so
        // _inFlight.Add never meets a duplicate key.
        var pts = (long)((Stopwatch.GetTimestamp() - _epoch) * (double)_fps /
            Stopwatch.Frequency);
        var frame = slot.Frame;
        frame->pts = _lastPts = Math.Max(_lastPts + 1, pts);
        _context.CopyResource(slot.Texture, texture);
        // The query marks the end of the copy and Flush submits it, because the worker polls with
        // DoNotFlush and would otherwise wait on commands never sent to the GPU.
        _context.End(slot.Fence);
        _context.Flush();
        // Adding fails when the queue already holds Capacity slots; the slot then goes back to the
        // free pool and the frame counts as dropped.
        if (!_queue.TryAdd(slot))
        {
            _free.Enqueue(slot);
            Interlocked.Increment(ref _dropped);
        }
    }

    public Task StopAsync()
    {
        lock (_gate)
        {
            // After Cleanup has disposed the queue, a late stop only returns the finished worker.
            if (_finished)
                return _worker;
            _accepting = false;
            // Recorded so that a stop arriving while Run is still initializing keeps _accepting
            // false when Run reaches its ready step.
            _stopRequested = true;
            _muxer.RequestStop();
            // Completing the queue ends the consuming loop in Run once the queued slots are
            // processed, and Run then flushes the encoder.
            if (!_queue.IsAddingCompleted)
                _queue.CompleteAdding();
        }
        return _worker;
    }

    private unsafe void Run()
    {
        try
        {
            FfmpegRuntime.EnsureLoaded();
            _encoder.Initialize();
            // _free is filled only here, so TrySubmit cannot take a slot before initialization.
            foreach (var slot in _encoder.Slots)
                _free.Enqueue(slot);
            _muxer.Open(_encoder.Codec);
            using (_gate.EnterScope())
            {
                _epoch = Stopwatch.GetTimestamp();
                _accepting = !_stopRequested;
            }
            _ready.TrySetResult();

            foreach (var slot in _queue.GetConsumingEnumerable())
            {
                WaitForGpuCopy(slot);
                var started = Stopwatch.GetTimestamp();
                _encoder.Send(slot);
                // Recorded after Send so that ReceivePackets can match the output packet's pts
                // back to this slot.
                _inFlight.Add(slot.Frame->pts, slot);
                ReceivePackets();
                Volatile.Write(ref _encodeMs,
                    Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            }
            _encoder.Flush();
            ReceivePackets();
            _muxer.Finish();
        }
        catch (Exception exception)
        {
            Volatile.Write(ref _error, exception);
            // Before readiness the error reaches callers through the faulted Ready task. After
            // readiness TrySetException has no effect, so Failed reports the error instead.
            var becameReady = _ready.Task.IsCompletedSuccessfully;
            _ready.TrySetException(exception);
            if (becameReady)
                Failed?.Invoke(this, exception);
        }
        finally
        {
            lock (_gate)
                _accepting = false;
            // Runs after both success and failure, once intake is shut off.
            Cleanup();
        }
    }

    private void WaitForGpuCopy(NvencEncoder.Slot slot)
    {
        // Query waiting is ordered after the preceding GPU commands without
        // serializing CPU submission.
        var started = Stopwatch.GetTimestamp();
        for (;;)
        {
            var result = _context.GetData(slot.Fence, IntPtr.Zero, 0,
                AsyncGetDataFlags.DoNotFlush);
            result.CheckError();
            // Code 0 means the query has completed. Any other success code means the copy is still
            // pending, while failures have already thrown from CheckError.
            if (result.Code == 0)
                break;
            // Polls in 1 ms sleeps and gives up after three seconds.
            if (Stopwatch.GetElapsedTime(started).TotalSeconds > 3)
                throw new TimeoutException("GPU did not finish the encoder input copy.");
            Thread.Sleep(1);
        }
    }

    private unsafe void ReceivePackets()
    {
        while (_encoder.TryReceivePacket())
        {
            var packet = _encoder.Packet;
            try
            {
                // A packet whose pts matches no in-flight frame is still counted and written; only
                // a match frees a slot.
                if (_inFlight.Remove(packet->pts, out var slot))
                    _free.Enqueue(slot);
                Interlocked.Increment(ref _encoded);
                Interlocked.Add(ref _bytes, packet->size);
                // The packet carries the encoder's time base and the default duration of one tick.
                _muxer.Write(packet, _encoder.Codec->time_base);
            }
            finally
            {
                // Clears the packet after each write, including when Write throws.
                ffmpeg.av_packet_unref(packet);
            }
        }
    }

    private void Cleanup()
    {
        _encoder.Dispose();
        _muxer.Dispose();
        using var _ = _gate.EnterScope();
        _finished = true;
        // The queue is disposed under _gate after _finished is set, so StopAsync, which checks
        // _finished under the same lock, never completes a disposed queue.
        _queue.Dispose();
    }
}
