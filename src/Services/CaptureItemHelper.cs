/*
 * Turns a window handle or a monitor handle into a WinRT GraphicsCaptureItem. It activates the
 * item's native interop factory through combase and calls the matching create method with the
 * capture item interface id. Each public call gets a fresh factory, wraps the returned raw pointer
 * in a projected object, and then releases both the raw pointer and the factory. No COM state is
 * shared between calls, and failing HRESULTs surface as exceptions.
 */
using System.Runtime.InteropServices;
using WinRT;
using Windows.Graphics.Capture;

namespace ZalvaNex.WindowsClient.Services;

public static class CaptureItemHelper
{
    // IGraphicsCaptureItem native interface id: 79C3F95B-31F7-4EC2-A464-632EF5D30760
    private static readonly Guid IGraphicsCaptureItemGuid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    [DllImport("combase.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int RoGetActivationFactory(IntPtr activatableClassId, ref Guid iid, out IntPtr factory);
    [DllImport("combase.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WindowsCreateString(string sourceString, int length, out IntPtr hstring);
    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsDeleteString(IntPtr hstring);

    /// <summary>
    /// A failing HRESULT is thrown from inside the try, so the finally block still releases any
    /// returned pointer and the interop object before the exception leaves.
    /// </summary>
    public static GraphicsCaptureItem CreateItemForWindow(IntPtr hwnd)
    {
        var interop = GetGraphicsCaptureItemFactory();
        var iid = IGraphicsCaptureItemGuid;
        var hr = interop.CreateForWindow(hwnd, ref iid, out var abi);
        try
        {
            Marshal.ThrowExceptionForHR(hr);
            return GraphicsCaptureItem.FromAbi(abi);
        }
        finally
        {
            // abi stays zero when creation writes no pointer, so only a pointer that was actually
            // returned is released.
            if (abi != IntPtr.Zero)
                Marshal.Release(abi);
            Marshal.ReleaseComObject(interop);
        }
    }

    /// <summary>
    /// Follows the same create, wrap and release sequence as CreateItemForWindow, but for a monitor
    /// handle.
    /// </summary>
    public static GraphicsCaptureItem CreateItemForMonitor(IntPtr hmon)
    {
        var interop = GetGraphicsCaptureItemFactory();
        var iid = IGraphicsCaptureItemGuid;
        var hr = interop.CreateForMonitor(hmon, ref iid, out var abi);
        try
        {
            Marshal.ThrowExceptionForHR(hr);
            return GraphicsCaptureItem.FromAbi(abi);
        }
        finally
        {
            if (abi != IntPtr.Zero)
                Marshal.Release(abi);
            Marshal.ReleaseComObject(interop);
        }
    }

    // Activates an IGraphicsCaptureItemInterop factory.
    private static IGraphicsCaptureItemInterop GetGraphicsCaptureItemFactory()
    {
        const string classId = "Windows.Graphics.Capture.GraphicsCaptureItem";
        var classIdHandle = IntPtr.Zero;
        var factoryHandle = IntPtr.Zero;

        try
        {
            // The class name is passed as an HSTRING, and the handle is deleted in finally even
            // when activation fails.
            Marshal.ThrowExceptionForHR(WindowsCreateString(classId, classId.Length, out classIdHandle));
            // The GUID attribute on the interop interface selects which factory interface
            // RoGetActivationFactory hands back.
            var interopGuid = typeof(IGraphicsCaptureItemInterop).GUID;
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(classIdHandle, ref interopGuid, out factoryHandle));
            // The runtime callable wrapper holds its own reference, so the raw factory pointer can
            // be released in finally while the returned object stays usable until the caller's
            // ReleaseComObject.
            return (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factoryHandle);
        }
        finally
        {
            if (factoryHandle != IntPtr.Zero)
                Marshal.Release(factoryHandle);
            if (classIdHandle != IntPtr.Zero)
                WindowsDeleteString(classIdHandle);
        }
    }
}
