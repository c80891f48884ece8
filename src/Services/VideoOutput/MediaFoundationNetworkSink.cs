/*
 * Bridges a Media Foundation sample grabber to an FFmpeg H.264 muxer through a bounded queue.
 * Start launches a long-running worker that opens the muxer, and Start blocks until that open
 * succeeds or fails. OnProcessSample copies each encoded sample into the queue, and the worker
 * writes the samples to the muxer in arrival order. The first exception from either side is kept
 * in _error; after that, incoming samples are dropped and Finish throws. Finish or Close completes
 * the queue and joins the worker.
 */
using System.Collections.Concurrent;
using Vortice.MediaFoundation;

namespace ZalvaNex.WindowsClient.Services.VideoOutput;

internal sealed class MediaFoundationNetworkSink : CallbackBase, IMFSampleGrabberSinkCallback
{
    /// <summary>
    /// Capacity 16 bounds memory; a full queue stalls OnProcessSample instead of dropping frames.
    /// </summary>
    private readonly BlockingCollection<Packet> _packets = new(16);
    private readonly FfmpegMuxer _muxer;
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task? _worker;
    private Exception? _error;

    public MediaFoundationNetworkSink(VideoOutputOptions options)
    {
        _muxer = new FfmpegMuxer(options);
    }

    public Exception? Error => Volatile.Read(ref _error);

    /// <summary>
    /// Signals pressure at half capacity so callers can slow down before adds block; reads false
    /// once an error exists, since samples are discarded then.
    /// </summary>
    public bool IsBackpressured => _packets.Count >= 8 && Error is null;

    public void Start(int width, int height, int fps, byte[] header)
    {
        _worker = Task.Factory.StartNew(
            () => Run(width, height, fps, header),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);

        // Rethrows an open failure here because Run sets the exception on _ready.
        _ready.Task.GetAwaiter().GetResult();
    }

    public void RequestStop()
    {
        _muxer.RequestStop();
    }

    public void Finish()
    {
        _packets.CompleteAdding();
        // Completing the queue ends the worker's consuming loop, so this wait returns after queued
        // packets are written and the muxer is finished.
        _worker?.GetAwaiter().GetResult();

        var error = Error;
        if (error is not null)
        {
            throw new InvalidOperationException("RTMP output failed: " + error.Message, error);
        }
    }

    public void Close()
    {
        RequestStop();
        _packets.CompleteAdding();
        _worker?.GetAwaiter().GetResult();
        _muxer.Dispose();
        _packets.Dispose();
        base.Dispose();
    }

    private void Run(int width, int height, int fps, byte[] header)
    {
        try
        {
            FfmpegRuntime.EnsureLoaded();
            _muxer.OpenH264(width, height, fps, header);
            _ready.TrySetResult();
            foreach (var packet in _packets.GetConsumingEnumerable())
            {
                _muxer.WriteH264(packet.Data, packet.Time, packet.Duration, packet.KeyFrame);
            }

            _muxer.Finish();
        }
        catch (Exception ex)
        {
            // Only the first error is kept.
            Interlocked.CompareExchange(ref _error, ex, null);
            _ready.TrySetException(ex);
        }
    }

    public void OnProcessSample(Guid majorType, int flags, long time, long duration, Span<byte> data)
    {
        if (Error is not null)
        {
            return;
        }

        try
        {
            // The span is valid only during the callback, so its bytes are copied.
            var packet = new Packet(data.ToArray(), time, duration, ContainsIdr(data));
            // Retries every 50 ms so the loop notices an Error set by the worker instead of
            // waiting on a queue nobody drains.
            while (!_packets.TryAdd(packet, 50))
            {
                if (Error is not null)
                {
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            Interlocked.CompareExchange(ref _error, ex, null);
        }
    }

    private static bool ContainsIdr(ReadOnlySpan<byte> data)
    {
        // Matches a 00 00 01 start code followed by NAL type 5 (IDR). For example, 00 00 01 65
        // gives 0x65 & 0x1f = 5 and returns true, while 00 00 01 41 gives 1.
        for (var i = 0; i + 3 < data.Length; i++)
        {
            if (data[i] == 0 &&
                data[i + 1] == 0 &&
                data[i + 2] == 1 &&
                (data[i + 3] & 0x1f) == 5)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Clock and shutdown notifications need no handling here.
    /// </summary>
    public void OnSetPresentationClock(IMFPresentationClock? clock)
    {
    }

    public void OnShutdown()
    {
    }

    public void OnClockStart(long systemTime, long startOffset)
    {
    }

    public void OnClockStop(long systemTime)
    {
    }

    public void OnClockPause(long systemTime)
    {
    }

    public void OnClockRestart(long systemTime)
    {
    }

    public void OnClockSetRate(long systemTime, float rate)
    {
    }

    private sealed record Packet(byte[] Data, long Time, long Duration, bool KeyFrame);
}
