using System.Runtime.InteropServices;
using Vortice.DXGI;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;
using WinRT;

namespace ZalvaNex.WindowsClient.Services;

/// <summary>Reaches what the compositor offers only through its interop interfaces (windows.ui.composition.interop.h).</summary>
public static class CompositionHelper {
    public static DesktopWindowTarget CreateDesktopWindowTarget(Compositor compositor, IntPtr hwnd, bool isTopmost) {
        compositor.As<ICompositorDesktopInterop>().CreateDesktopWindowTarget(hwnd, isTopmost, out var abi);
        try {
            return DesktopWindowTarget.FromAbi(abi);
        } finally {
            Marshal.Release(abi);
        }
    }

    public static ICompositionSurface CreateCompositionSurfaceForSwapChain(Compositor compositor,
        IDXGISwapChain1 swapChain) {
        compositor.As<ICompositorInterop>().CreateCompositionSurfaceForSwapChain(swapChain.NativePointer, out var abi);
        try {
            return MarshalInterface<ICompositionSurface>.FromAbi(abi);
        } finally {
            Marshal.Release(abi);
        }
    }

    [ComImport, Guid("29E691FA-4567-4DCA-B319-D0F207EB6807"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICompositorDesktopInterop {
        void CreateDesktopWindowTarget(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool isTopmost, out IntPtr target);
        void EnsureOnThread(uint threadId);
    }

    [ComImport, Guid("25297D5C-3AD4-4C9C-B5CF-E36A38512330"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICompositorInterop {
        void CreateCompositionSurfaceForHandle(IntPtr swapChain, out IntPtr result);
        void CreateCompositionSurfaceForSwapChain(IntPtr swapChain, out IntPtr result);
        void CreateGraphicsDevice(IntPtr renderingDevice, out IntPtr result);
    }
}
