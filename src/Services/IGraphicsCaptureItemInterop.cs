using System.Runtime.InteropServices;

namespace ZalvaNex.WindowsClient.Services;

/// <summary>The activation factory interface that creates a GraphicsCaptureItem for a window or monitor (windows.graphics.capture.interop.h).</summary>
[ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IGraphicsCaptureItemInterop {
    [PreserveSig]
    int CreateForWindow(IntPtr window, ref Guid iid, out IntPtr result);

    [PreserveSig]
    int CreateForMonitor(IntPtr monitor, ref Guid iid, out IntPtr result);
}
