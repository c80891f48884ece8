// Replacement of the Vortice Media Foundation binding (not served by NuGet here): the sample grabber
// sink's callback (IMFClockStateSink and IMFSampleGrabberSinkCallback), implemented in managed code,
// and the native callable object that Media Foundation calls, which forwards each call to it.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Vortice.MediaFoundation;

/// <summary>
/// Native IMFSampleGrabberSinkCallback inherits its first five methods from IMFClockStateSink. This
/// stub declares all eight methods in one flat interface and has no separate IMFClockStateSink
/// type.
/// </summary>
public interface IMFSampleGrabberSinkCallback {
    void OnClockStart(long systemTime, long clockStartOffset);
    void OnClockStop(long systemTime);
    void OnClockPause(long systemTime);
    void OnClockRestart(long systemTime);
    void OnClockSetRate(long systemTime, float rate);
    void OnSetPresentationClock(IMFPresentationClock? presentationClock);
    /// <summary>
    /// Native OnProcessSample receives a buffer pointer and a byte count. Here they arrive together
    /// as one Span over Media Foundation's memory, which is valid only until the call returns.
    /// </summary>
    void OnProcessSample(Guid majorMediaType, int sampleFlags, long sampleTime, long sampleDuration, Span<byte> sampleBuffer);
    void OnShutdown();
}

/// <summary>Owns one reference to the native callable object of a managed callback; Dispose drops it.</summary>
public abstract class CallbackBase : IDisposable {
    private nint _native;

    internal nint NativeCallback {
        get {
            if (_native == 0) _native = SampleGrabberSinkCallbackWrapper.Create((IMFSampleGrabberSinkCallback)this);
            return _native;
        }
    }

    public void Dispose() {
        var native = Interlocked.Exchange(ref _native, 0);
        if (native != 0) Marshal.Release(native);
    }
}

/// <summary>
/// A native COM object whose vtable forwards to a managed IMFSampleGrabberSinkCallback. It keeps the
/// callback alive until its last reference is released; exceptions come back as failure HRESULTs.
/// </summary>
internal static unsafe class SampleGrabberSinkCallbackWrapper {
    private const int NoInterface = unchecked((int)0x80004002); // E_NOINTERFACE
    private static readonly Guid IUnknown = new("00000000-0000-0000-c000-000000000046");
    private static readonly Guid ClockStateSink = new("f6696e82-74f7-4f3d-a178-8a5e09c3659f");
    private static readonly Guid SampleGrabberSinkCallback = new("8c7b80bf-ee42-4b59-b1df-55668e1bdca8");
    private static readonly void** Vtable = CreateVtable();

    private struct Native {
        public void** Vtable;
        public nint Callback;
        public int References;
    }

    public static nint Create(IMFSampleGrabberSinkCallback callback) {
        var native = (Native*)NativeMemory.Alloc((nuint)sizeof(Native));
        native->Vtable = Vtable;
        native->Callback = GCHandle.ToIntPtr(GCHandle.Alloc(callback));
        native->References = 1;
        return (nint)native;
    }

    private static void** CreateVtable() {
        // Lives as long as the process, like a native class's vtable.
        var vtable = (void**)NativeMemory.Alloc(11, (nuint)sizeof(void*));
        vtable[0] = (delegate* unmanaged[Stdcall]<Native*, Guid*, void**, int>)&QueryInterface;
        vtable[1] = (delegate* unmanaged[Stdcall]<Native*, uint>)&AddRef;
        vtable[2] = (delegate* unmanaged[Stdcall]<Native*, uint>)&Release;
        vtable[3] = (delegate* unmanaged[Stdcall]<Native*, long, long, int>)&OnClockStart;
        vtable[4] = (delegate* unmanaged[Stdcall]<Native*, long, int>)&OnClockStop;
        vtable[5] = (delegate* unmanaged[Stdcall]<Native*, long, int>)&OnClockPause;
        vtable[6] = (delegate* unmanaged[Stdcall]<Native*, long, int>)&OnClockRestart;
        vtable[7] = (delegate* unmanaged[Stdcall]<Native*, long, float, int>)&OnClockSetRate;
        vtable[8] = (delegate* unmanaged[Stdcall]<Native*, nint, int>)&OnSetPresentationClock;
        vtable[9] = (delegate* unmanaged[Stdcall]<Native*, Guid*, uint, long, long, byte*, uint, int>)&OnProcessSample;
        vtable[10] = (delegate* unmanaged[Stdcall]<Native*, int>)&OnShutdown;
        return vtable;
    }

    private static IMFSampleGrabberSinkCallback Target(Native* self) =>
        (IMFSampleGrabberSinkCallback)GCHandle.FromIntPtr(self->Callback).Target!;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int QueryInterface(Native* self, Guid* iid, void** result) {
        if (*iid != IUnknown && *iid != ClockStateSink && *iid != SampleGrabberSinkCallback) {
            *result = null;
            return NoInterface;
        }
        Interlocked.Increment(ref self->References);
        *result = self;
        return 0;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static uint AddRef(Native* self) => (uint)Interlocked.Increment(ref self->References);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static uint Release(Native* self) {
        var references = Interlocked.Decrement(ref self->References);
        if (references == 0) {
            GCHandle.FromIntPtr(self->Callback).Free();
            NativeMemory.Free(self);
        }
        return (uint)references;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int OnClockStart(Native* self, long systemTime, long clockStartOffset) =>
        Invoke(self, callback => callback.OnClockStart(systemTime, clockStartOffset));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int OnClockStop(Native* self, long systemTime) =>
        Invoke(self, callback => callback.OnClockStop(systemTime));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int OnClockPause(Native* self, long systemTime) =>
        Invoke(self, callback => callback.OnClockPause(systemTime));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int OnClockRestart(Native* self, long systemTime) =>
        Invoke(self, callback => callback.OnClockRestart(systemTime));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int OnClockSetRate(Native* self, long systemTime, float rate) =>
        Invoke(self, callback => callback.OnClockSetRate(systemTime, rate));

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int OnSetPresentationClock(Native* self, nint clock) {
        // The wrapper owns a reference of its own, which its Dispose or finalizer releases.
        if (clock != 0) Marshal.AddRef(clock);
        return Invoke(self, callback => callback.OnSetPresentationClock(clock == 0 ? null : new IMFPresentationClock(clock)));
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int OnProcessSample(Native* self, Guid* majorMediaType, uint sampleFlags, long sampleTime,
        long sampleDuration, byte* sampleBuffer, uint sampleSize) {
        try {
            Target(self).OnProcessSample(*majorMediaType, (int)sampleFlags, sampleTime, sampleDuration,
                new Span<byte>(sampleBuffer, (int)sampleSize));
            return 0;
        } catch (Exception e) {
            return e.HResult;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int OnShutdown(Native* self) => Invoke(self, callback => callback.OnShutdown());

    private static int Invoke(Native* self, Action<IMFSampleGrabberSinkCallback> call) {
        try {
            call(Target(self));
            return 0;
        } catch (Exception e) {
            return e.HResult;
        }
    }
}
