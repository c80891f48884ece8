// Replacement of the Vortice Media Foundation binding (not served by NuGet here): the exported
// Media Foundation functions that the client calls, from mfplat.dll, mf.dll and mfreadwrite.dll.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static unsafe class MediaFactory {
    private const uint Version = 0x00020070; // MF_VERSION

    /// <summary>
    /// Always passes flags 0, which is MFSTARTUP_FULL. The native function's MFSTARTUP_LITE and
    /// MFSTARTUP_NOSOCKET options cannot be requested through this stub.
    /// </summary>
    public static Result MFStartup() => new(MFStartup(Version, 0));

    public static Result MFShutdown() => new(MFShutdownNative());

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() {
        uint resetToken;
        nint manager;
        new Result(MFCreateDXGIDeviceManager(&resetToken, &manager)).CheckError();
        return new IMFDXGIDeviceManager(manager) { ResetToken = resetToken };
    }

    public static IMFAttributes MFCreateAttributes(int initialSize) {
        nint attributes;
        new Result(MFCreateAttributes(&attributes, (uint)initialSize)).CheckError();
        return new IMFAttributes(attributes);
    }

    public static IMFMediaType MFCreateMediaType() {
        nint mediaType;
        new Result(MFCreateMediaType(&mediaType)).CheckError();
        return new IMFMediaType(mediaType);
    }

    /// <summary>Returns an owned pointer to the allocator interface that riid names.</summary>
    public static nint MFCreateVideoSampleAllocatorEx(Guid riid) {
        nint allocator;
        new Result(MFCreateVideoSampleAllocatorEx(&riid, &allocator)).CheckError();
        return allocator;
    }

    /// <summary>The callback must derive from CallbackBase, which owns its native callable object.</summary>
    public static IMFActivate MFCreateSampleGrabberSinkActivate(IMFMediaType mediaType,
        IMFSampleGrabberSinkCallback callback) {
        var native = (callback as CallbackBase ??
                      throw new ArgumentException("The callback must derive from CallbackBase.", nameof(callback)))
            .NativeCallback;
        nint activate;
        new Result(MFCreateSampleGrabberSinkActivate(mediaType.NativePointer, native, &activate)).CheckError();
        return new IMFActivate(activate);
    }

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, ComObject? byteStream, IMFAttributes? attributes) {
        nint writer;
        new Result(MFCreateSinkWriterFromURL(url, byteStream?.NativePointer ?? 0, attributes?.NativePointer ?? 0,
            &writer)).CheckError();
        return new IMFSinkWriter(writer);
    }

    public static IMFSinkWriter MFCreateSinkWriterFromMediaSink(IMFMediaSink mediaSink, IMFAttributes? attributes) {
        nint writer;
        new Result(MFCreateSinkWriterFromMediaSink(mediaSink.NativePointer, attributes?.NativePointer ?? 0, &writer))
            .CheckError();
        return new IMFSinkWriter(writer);
    }

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll", EntryPoint = "MFShutdown", ExactSpelling = true)]
    private static extern int MFShutdownNative();

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateAttributes(nint* attributes, uint initialSize);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMediaType(nint* mediaType);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateDXGIDeviceManager(uint* resetToken, nint* manager);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateVideoSampleAllocatorEx(Guid* riid, nint* allocator);

    [DllImport("mf.dll", ExactSpelling = true)]
    private static extern int MFCreateSampleGrabberSinkActivate(nint mediaType, nint callback, nint* activate);

    [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int MFCreateSinkWriterFromURL(string url, nint byteStream, nint attributes, nint* writer);

    [DllImport("mfreadwrite.dll", ExactSpelling = true)]
    private static extern int MFCreateSinkWriterFromMediaSink(nint mediaSink, nint attributes, nint* writer);
}
