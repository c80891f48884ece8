/*
 * Owns one hardware Direct3D 11 device and its immediate context, created with BGRA support at
 * feature level 11.1 or 11.0. It lends that device to each capture it creates for the primary
 * monitor. Dispose releases the context, then the device.
 */
using System.Runtime.InteropServices;
using System.Windows;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZalvaNex.WindowsClient.Services;

public sealed class CaptureFactory : IDisposable {
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    private readonly ID3D11Device _d3dDevice;
    private readonly ID3D11DeviceContext _d3dContext;

    public CaptureFactory() {
        D3D11.D3D11CreateDevice(
            null,
            DriverType.Hardware,
            DeviceCreationFlags.BgraSupport,
            [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0],
            out _d3dDevice,
            out _d3dContext
        ).CheckError();
        // Multithread protection makes the shared immediate context serialize calls made from
        // different threads.
        using var multithread = _d3dContext.QueryInterface<ID3D11Multithread>();
        multithread.SetMultithreadProtected(true);
    }

    public SelectiveCaptureVortice CreateForPrimaryMonitor(Window owner) {
        var monitorWidth = GetSystemMetrics(0); // SM_CXSCREEN
        var monitorHeight = GetSystemMetrics(1); // SM_CYSCREEN
        return new SelectiveCaptureVortice(_d3dDevice, monitorWidth, monitorHeight, owner.Dispatcher);
    }

    public void Dispose() {
        _d3dContext.Dispose();
        _d3dDevice.Dispose();
    }
}
