// Replacement of the Vortice Media Foundation binding (not served by NuGet here): IMFAttributes and
// the attribute stores built on it (IMFMediaType, IMFActivate), called through their vtables.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public unsafe class IMFAttributes(nint nativePointer) : ComObject(nativePointer) {
    public Result Set(Guid key, bool value) => Set(key, value ? 1u : 0u);

    public Result Set(Guid key, uint value) =>
        new(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Vtbl.Slot(this, 21))(NativePointer, &key, value));

    public Result Set(Guid key, ulong value) =>
        new(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)Vtbl.Slot(this, 22))(NativePointer, &key, value));

    public Result Set(Guid key, Guid value) =>
        new(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Vtbl.Slot(this, 24))(NativePointer, &key, &value));

    public Result Set(Guid key, ComObject value) =>
        new(((delegate* unmanaged[Stdcall]<nint, Guid*, nint, int>)Vtbl.Slot(this, 27))(NativePointer, &key,
            value.NativePointer));

    public string GetString(Guid key) {
        uint length;
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Vtbl.Slot(this, 11))(NativePointer, &key,
            &length)).CheckError();
        var buffer = new char[length + 1];
        fixed (char* text = buffer)
            new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, char*, uint, uint*, int>)Vtbl.Slot(this, 12))(
                NativePointer, &key, text, length + 1, &length)).CheckError();
        return new string(buffer, 0, (int)length);
    }

    public byte[] GetBlob(Guid key) {
        uint size;
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)Vtbl.Slot(this, 14))(NativePointer, &key,
            &size)).CheckError();
        var blob = new byte[size];
        fixed (byte* data = blob)
            new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, byte*, uint, uint*, int>)Vtbl.Slot(this, 15))(
                NativePointer, &key, data, size, &size)).CheckError();
        return blob;
    }
}

/// <summary>
/// Adds no members of its own, unlike the native IMFMediaType with GetMajorType,
/// IsCompressedFormat, IsEqual and the representation methods; only the inherited attribute store
/// is callable here.
/// </summary>
[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
public class IMFMediaType(nint nativePointer) : IMFAttributes(nativePointer);

[Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
public unsafe class IMFActivate(nint nativePointer) : IMFAttributes(nativePointer) {
    /// <summary>Creates the object this activates, as the interface that T's IID names.</summary>
    public T ActivateObject<T>() where T : ComObject {
        var iid = typeof(T).GUID;
        nint result;
        new Result(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)Vtbl.Slot(this, 33))(NativePointer, &iid,
            &result)).CheckError();
        return MarshallingHelpers.FromPointer<T>(result)!;
    }
}

/// <summary>Reads a slot of a COM object's vtable; slots count from 0, as in mediafoundation.md.</summary>
internal static unsafe class Vtbl {
    public static void* Slot(ComObject comObject, int slot) => (*(void***)comObject.NativePointer)[slot];
}
