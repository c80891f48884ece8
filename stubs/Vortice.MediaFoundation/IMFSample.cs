// Replacement of the Vortice Media Foundation binding (not served by NuGet here): samples, their
// Direct3D buffers, the sample allocator and the DXGI device manager, called through their vtables.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
public unsafe class IMFSample(nint nativePointer) : IMFAttributes(nativePointer) {
    /// <summary>In 100 ns units.</summary>
    public long SampleTime {
        // Only a setter is wrapped; the native GetSampleTime is left out, so the time can't be
        // read back.
        set => new Result(((delegate* unmanaged[Stdcall]<nint, long, int>)Vtbl.Slot(this, 36))(NativePointer, value))
            .CheckError();
    }

    /// <summary>In 100 ns units.</summary>
    public long SampleDuration {
        // Set-only too, without the native GetSampleDuration.
        set => new Result(((delegate* unmanaged[Stdcall]<nint, long, int>)Vtbl.Slot(this, 38))(NativePointer, value))
            .CheckError();
    }

    public IMFMediaBuffer GetBufferByIndex(int index) {
        nint buffer;
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Vtbl.Slot(this, 40))(NativePointer,
            (uint)index, &buffer)).CheckError();
        return new IMFMediaBuffer(buffer);
    }
}

/// <summary>
/// The native Lock and Unlock are not wrapped, so only the buffer's lengths can be reached, not its
/// data.
/// </summary>
[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
public unsafe class IMFMediaBuffer(nint nativePointer) : ComObject(nativePointer) {
    public int CurrentLength {
        get {
            uint length;
            new Result(((delegate* unmanaged[Stdcall]<nint, uint*, int>)Vtbl.Slot(this, 5))(NativePointer, &length))
                .CheckError();
            return (int)length;
        }
        set => new Result(((delegate* unmanaged[Stdcall]<nint, uint, int>)Vtbl.Slot(this, 6))(NativePointer,
            (uint)value)).CheckError();
    }

    public int MaxLength {
        get {
            uint length;
            new Result(((delegate* unmanaged[Stdcall]<nint, uint*, int>)Vtbl.Slot(this, 7))(NativePointer, &length))
                .CheckError();
            return (int)length;
        }
    }
}

[Guid("e7174cfa-1c9e-48b1-8866-626226bfc258")]
public unsafe class IMFDXGIBuffer(nint nativePointer) : ComObject(nativePointer) {
    /// <summary>Returns an owned pointer to the buffer's resource, as the interface that riid names.</summary>
    public nint GetResource(Guid riid) {
        nint resource;
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vtbl.Slot(this, 3))(NativePointer, &riid,
            &resource)).CheckError();
        return resource;
    }
}

[Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
public unsafe class IMFDXGIDeviceManager(nint nativePointer) : ComObject(nativePointer) {
    /// <summary>The token MFCreateDXGIDeviceManager handed out with the manager.</summary>
    public uint ResetToken { get; init; }

    public Result ResetDevice(ComObject device) =>
        new(((delegate* unmanaged[Stdcall]<nint, nint, uint, int>)Vtbl.Slot(this, 7))(NativePointer,
            device.NativePointer, ResetToken));
}

[Guid("545b3a48-3283-4f62-866f-a62d8f598f9f")]
public unsafe class IMFVideoSampleAllocatorEx(nint nativePointer) : ComObject(nativePointer) {
    public void SetDirectXManager(ComObject manager) =>
        new Result(((delegate* unmanaged[Stdcall]<nint, nint, int>)Vtbl.Slot(this, 3))(NativePointer,
            manager.NativePointer)).CheckError();

    /// <summary>Throws SharpGenException with ResultCode.SampleallocatorEmpty when every sample is in use.</summary>
    public IMFSample AllocateSample() {
        nint sample;
        new Result(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Vtbl.Slot(this, 6))(NativePointer, &sample))
            .CheckError();
        return new IMFSample(sample);
    }

    public void InitializeSampleAllocatorEx(int initialSamples, int maximumSamples, IMFAttributes? attributes,
        IMFMediaType mediaType) =>
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, uint, nint, nint, int>)Vtbl.Slot(this, 7))(
            NativePointer, (uint)initialSamples, (uint)maximumSamples, attributes?.NativePointer ?? 0,
            mediaType.NativePointer)).CheckError();
}

/// <summary>
/// Declares no methods, unlike the native clock with its time, start, stop, pause and state-sink
/// methods, so it can only be passed on.
/// </summary>
[Guid("868ce85c-8ea9-4f55-ab82-b009a910a805")]
public class IMFPresentationClock(nint nativePointer) : ComObject(nativePointer);
