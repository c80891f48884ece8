using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZalvaNex.WindowsClient.Services;

/// <summary>Waits for Stopwatch timestamps on a high-resolution waitable timer, ending early once the token is cancelled.</summary>
internal sealed class CaptureFramePacer : IDisposable {
    private const uint CreateWaitableTimerHighResolution = 0x2;
    private const uint TimerAllAccess = 0x1F0003;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(IntPtr attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(SafeWaitHandle timer, in long dueTime, int period, IntPtr completion,
        IntPtr argument, bool resume);

    private readonly CancellationToken _token;
    private readonly TimerHandle _timer = new();

    public CaptureFramePacer(CancellationToken token) {
        _token = token;
        var handle = CreateWaitableTimerExW(IntPtr.Zero, null, CreateWaitableTimerHighResolution, TimerAllAccess);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        _timer.SafeWaitHandle = handle;
    }

    /// <summary>Returns false once the token is cancelled.</summary>
    public bool WaitUntil(long stopwatchTimestamp) {
        var remaining = stopwatchTimestamp - Stopwatch.GetTimestamp();
        if (remaining > 0 && !_token.IsCancellationRequested) {
            // Negative: relative to now, in 100 ns units.
            var due = -Math.Max(1, (long)(remaining * 10_000_000.0 / Stopwatch.Frequency));
            if (!SetWaitableTimer(_timer.SafeWaitHandle, in due, 0, IntPtr.Zero, IntPtr.Zero, false))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            WaitHandle.WaitAny([_timer, _token.WaitHandle]);
        }
        return !_token.IsCancellationRequested;
    }

    public void Dispose() => _timer.Dispose();

    private sealed class TimerHandle : WaitHandle;
}
