// Replacement of the Vortice Media Foundation binding (not served by NuGet here): the sink writer,
// the transforms it chose and its media sink, called through their vtables.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>
/// Only AddStream, SetInputMediaType, BeginWriting, WriteSample, Finalize and GetStatistics are
/// bound. The native interface's SendStreamTick, PlaceMarker, NotifyEndOfSegment, Flush and
/// GetServiceForStream cannot be called through this stub.
/// </summary>
[Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d")]
public unsafe class IMFSinkWriter(nint nativePointer) : ComObject(nativePointer) {
    public int AddStream(IMFMediaType targetMediaType) {
        uint stream;
        new Result(((delegate* unmanaged[Stdcall]<nint, nint, uint*, int>)Vtbl.Slot(this, 3))(NativePointer,
            targetMediaType.NativePointer, &stream)).CheckError();
        return (int)stream;
    }

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters) =>
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, nint, nint, int>)Vtbl.Slot(this, 4))(NativePointer,
            (uint)streamIndex, inputMediaType.NativePointer, encodingParameters?.NativePointer ?? 0)).CheckError();

    public void BeginWriting() =>
        new Result(((delegate* unmanaged[Stdcall]<nint, int>)Vtbl.Slot(this, 5))(NativePointer)).CheckError();

    public void WriteSample(int streamIndex, IMFSample sample) =>
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, nint, int>)Vtbl.Slot(this, 6))(NativePointer,
            (uint)streamIndex, sample.NativePointer)).CheckError();

#pragma warning disable CS0465 // IMFSinkWriter::Finalize, not a destructor.
    public void Finalize() =>
        new Result(((delegate* unmanaged[Stdcall]<nint, int>)Vtbl.Slot(this, 11))(NativePointer)).CheckError();
#pragma warning restore CS0465

    /// <summary>The caller sets statistics.Cb to the structure's size.</summary>
    public Result GetStatistics(int streamIndex, ref SinkWriterStatistics statistics) {
        fixed (SinkWriterStatistics* result = &statistics)
            return new(((delegate* unmanaged[Stdcall]<nint, uint, SinkWriterStatistics*, int>)Vtbl.Slot(this, 13))(
                NativePointer, (uint)streamIndex, result));
    }
}

[Guid("588d72ab-5bc1-496a-8714-b70617141b25")]
public unsafe class IMFSinkWriterEx(nint nativePointer) : IMFSinkWriter(nativePointer) {
    /// <summary>Throws SharpGenException once index is past the stream's last transform.</summary>
    public void GetTransformForStream(int streamIndex, int transformIndex, out Guid category, out IMFTransform transform) {
        Guid result;
        nint pointer;
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, uint, Guid*, nint*, int>)Vtbl.Slot(this, 14))(
            NativePointer, (uint)streamIndex, (uint)transformIndex, &result, &pointer)).CheckError();
        category = result;
        transform = new IMFTransform(pointer);
    }
}

/// <summary>
/// Of the native IMFTransform methods, only GetAttributes and GetOutputCurrentType are bound here.
/// ProcessInput, ProcessOutput, SetOutputType and the rest are not.
/// </summary>
[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public unsafe class IMFTransform(nint nativePointer) : ComObject(nativePointer) {
    public IMFAttributes Attributes {
        get {
            nint attributes;
            new Result(((delegate* unmanaged[Stdcall]<nint, nint*, int>)Vtbl.Slot(this, 8))(NativePointer, &attributes))
                .CheckError();
            return new IMFAttributes(attributes);
        }
    }

    public IMFMediaType GetOutputCurrentType(int outputStreamId) {
        nint mediaType;
        new Result(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Vtbl.Slot(this, 18))(NativePointer,
            (uint)outputStreamId, &mediaType)).CheckError();
        return new IMFMediaType(mediaType);
    }
}

/// <summary>
/// Only Shutdown of the native IMFMediaSink is bound, and its HRESULT is returned rather than
/// thrown.
/// </summary>
[Guid("6ef2a660-47c0-4666-b13d-cbb717f2fa2c")]
public unsafe class IMFMediaSink(nint nativePointer) : ComObject(nativePointer) {
    public Result Shutdown() => new(((delegate* unmanaged[Stdcall]<nint, int>)Vtbl.Slot(this, 11))(NativePointer));
}

/// <summary>MF_SINK_WRITER_STATISTICS.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct SinkWriterStatistics {
    public uint Cb;
    public long LastTimestampReceived;
    public long LastTimestampEncoded;
    public long LastTimestampProcessed;
    public long LastStreamTickReceived;
    public long LastSinkSampleRequest;
    public ulong NumSamplesReceived;
    public ulong NumSamplesEncoded;
    public ulong NumSamplesProcessed;
    public ulong NumStreamTicksReceived;
    public uint ByteCountQueued;
    public ulong ByteCountProcessed;
    public uint NumOutstandingSinkSampleRequests;
    public uint AverageSampleRateReceived;
    public uint AverageSampleRateEncoded;
    public uint AverageSampleRateProcessed;
}
