/*
 * Composites a chosen set of windows onto a monitor-sized composition swap chain, using
 * Windows.Graphics.Capture for each window and drawing them in z-order over a background texture
 * about 60 times a second, and can pass each composed frame to a video output. The dispatcher
 * thread owns setup: Initialize creates the swap chain and background, StartCapture starts a
 * long-running render loop on a worker thread, and SetWindows publishes a new window array that
 * the loop notices by reference comparison. On each pass the loop opens or closes capture
 * sessions, copies the latest frame of each window into a texture of its own, then walks the
 * top-level windows from bottom to top and copies the visible parts into the back buffer before
 * presenting. A generation counter, bumped by StartCapture and StopAsync, lets failure callbacks
 * sent back to the dispatcher be dropped when they belong to an earlier run.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.UI.Composition;
using ZalvaNex.WindowsClient.Services.VideoOutput;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using WinRT;

namespace ZalvaNex.WindowsClient.Services;

public sealed class SelectiveCaptureVortice : IDisposable
{
  /// <summary>
  /// Used only by the render thread once capture starts, and emptied in RenderLoop's finally block.
  /// </summary>
  private readonly List<CaptureSet> _captureSets = new();
  /// <summary>
  /// Replaced with a new array on every SetWindows call, so the worker detects a change by
  /// reference inequality and needs no lock.
  /// </summary>
  private nint[] _requestedWindows = [];
  /// <summary>
  /// The array the worker last applied; resetting it to null when the loop ends forces the next run
  /// to rebuild every capture session.
  /// </summary>
  private nint[]? _appliedWindows;
  private IDirect3DDevice? _workerDevice;
  private readonly ID3D11Device _d3dDevice;
  private readonly ID3D11DeviceContext _context;
  private readonly int _monitorWidth;
  private readonly int _monitorHeight;
  public const int TargetFramesPerSecond = 60;
  /// <summary>
  /// Window-walk commands for GetWindow: jump to the bottom of the z-order, then step one window
  /// up.
  /// </summary>
  private const uint GW_HWNDLAST = 1;
  private const uint GW_HWNDPREV = 3;
  private const int DwmExtendedFrameBounds = 9;
  private readonly System.Windows.Threading.Dispatcher _dispatcher;
  private CancellationTokenSource? _stop;
  private Task? _renderTask;
  /// <summary>
  /// Compared against the value captured by a run, so that callbacks queued by a stopped or
  /// restarted run are ignored.
  /// </summary>
  private int _generation;
  private IDXGISwapChain1? _outputSwapChain;
  private ID3D11Texture2D? _outputBuffer;
  private ID3D11Texture2D? _backgroundTexture;
  private bool _disposed;
  /// <summary>
  /// Accumulators for the current statistics sample, touched only by the render loop while it runs.
  /// </summary>
  private long _sampleStarted;
  private int _presentedFrames, _freshFrames;
  private double _renderMilliseconds;
  private bool _hasNewFrame;
  private CaptureStatistics _statistics;
  private IVideoOutput? _videoOutput;
  /// <summary>
  /// Kept so that a new video output cannot start until the previous one has finished stopping.
  /// </summary>
  private Task _outputStopTask = Task.CompletedTask;

  [DllImport("user32.dll")] private static extern nint GetTopWindow(nint hwnd);
  [DllImport("user32.dll")] private static extern nint GetWindow(nint hwnd, uint command);
  [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out NativeRect rect);
  [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
  [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
  [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
  [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out NativeRect rect, int size);
  [DllImport("combase.dll", ExactSpelling = true)] private static extern int RoInitialize(uint initType);
  [DllImport("combase.dll", ExactSpelling = true)] private static extern void RoUninitialize();

  public SelectiveCaptureVortice(ID3D11Device d3dDevice, int monitorWidth, int monitorHeight, System.Windows.Threading.Dispatcher dispatcher)
  {
    _d3dDevice = d3dDevice;
    _context = d3dDevice.ImmediateContext;
    _monitorWidth = monitorWidth;
    _monitorHeight = monitorHeight;
    _dispatcher = dispatcher;
    _statistics = new CaptureStatistics(0, 0, 0);
  }

  public CaptureStatistics Statistics => Volatile.Read(ref _statistics);
  public event EventHandler<Exception>? Failed;
  public event EventHandler<CaptureWindowFailure>? WindowFailed;
  public event EventHandler<Exception>? OutputFailed;
  public bool HasVideoOutput => _videoOutput is not null;
  public VideoOutputStatistics? OutputStatistics => Volatile.Read(ref _videoOutput)?.Statistics;

  public Task StartVideoOutputAsync(VideoOutputOptions options) =>
    StartVideoOutputAsync(options, (device, width, height, fps, settings) =>
      new MediaFoundationOutput(device, width, height, fps, settings, true));

  /// <summary>
  /// Needs a running preview, and the output is created at the monitor size and target frame rate.
  /// It is published before Ready is awaited, so the render loop may already submit frames to it;
  /// if Ready faults, the output is stopped and the error is rethrown.
  /// </summary>
  internal async Task StartVideoOutputAsync(VideoOutputOptions options, Func<ID3D11Device, int, int, int, VideoOutputOptions, IVideoOutput> createOutput)
  {
    _dispatcher.VerifyAccess();
    ObjectDisposedException.ThrowIf(_disposed, this);
    if (_renderTask is not { IsCompleted: false })
      throw new InvalidOperationException("Start the preview first.");
    if (_videoOutput is not null || !_outputStopTask.IsCompleted)
      throw new InvalidOperationException("Video output is already active or stopping.");
    var output = createOutput(_d3dDevice, _monitorWidth, _monitorHeight, TargetFramesPerSecond, options);
    // The output may fail on any thread, so the event is marshalled to the dispatcher and dropped
    // if this output has since been stopped or replaced.
    output.Failed += (_, error) =>
    {
      if (!_dispatcher.HasShutdownStarted)
        _dispatcher.BeginInvoke((Action)(() =>
        {
          if (ReferenceEquals(_videoOutput, output))
            OutputFailed?.Invoke(this, error);
        }));
    };
    Volatile.Write(ref _videoOutput, output);
    try { await output.Ready; }
    catch
    {
      await StopVideoOutputAsync();
      throw;
    }
  }

  public Task StopVideoOutputAsync()
  {
    _dispatcher.VerifyAccess();
    // Interlocked.Exchange lets only one caller take and stop the output; later calls return the
    // same stop task.
    if (Interlocked.Exchange(ref _videoOutput, null) is { } output)
      _outputStopTask = output.StopAsync();
    return _outputStopTask;
  }

  public void Initialize(IEnumerable<nint> hwnds)
  {
    _dispatcher.VerifyAccess();
    ObjectDisposedException.ThrowIf(_disposed, this);
    if (_outputSwapChain != null) throw new InvalidOperationException("Capture is already initialized.");
    if (!GraphicsCaptureSession.IsSupported()) throw new NotSupportedException("Screen capture is not supported on this system.");
    using var dxgi = _d3dDevice.QueryInterface<IDXGIDevice>();
    using var adapter = dxgi.GetAdapter();
    using var factory = adapter.GetParent<IDXGIFactory2>();
    _outputSwapChain = factory.CreateSwapChainForComposition(_d3dDevice,
      new SwapChainDescription1 { Width = (uint)_monitorWidth, Height = (uint)_monitorHeight, Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0), BufferUsage = Usage.RenderTargetOutput, BufferCount = 2, Scaling = Scaling.Stretch, SwapEffect = SwapEffect.FlipSequential, AlphaMode = AlphaMode.Premultiplied });
    // In Direct3D 11, buffer 0 of a flip-model swap chain always refers to the current back
    // buffer, so this one reference stays usable across Present calls.
    _outputBuffer = _outputSwapChain.GetBuffer<ID3D11Texture2D>(0);
    _backgroundTexture = CaptureBackground.CreateTexture(_d3dDevice, _monitorWidth, _monitorHeight);
    // Fills the back buffer with the background before the first frame is rendered.
    _context.CopyResource(_outputBuffer, _backgroundTexture);
    SetWindows(hwnds);
  }

  public void SetWindows(IEnumerable<nint> hwnds)
  {
    _dispatcher.VerifyAccess();
    ObjectDisposedException.ThrowIf(_disposed, this);
    // Duplicate handles are removed, so each window gets at most one capture session.
    Volatile.Write(ref _requestedWindows, hwnds.Distinct().ToArray());
  }

  public void StartCapture()
  {
    _dispatcher.VerifyAccess();
    ObjectDisposedException.ThrowIf(_disposed, this);
    if (_renderTask is { IsCompleted: false }) throw new InvalidOperationException("Capture is still running or stopping.");
    if (_outputSwapChain == null) throw new InvalidOperationException("Capture is not initialized.");
    // Statistics restart with each run, and the loop resets the sample start again once its thread
    // is running.
    _sampleStarted = Stopwatch.GetTimestamp();
    _presentedFrames = _freshFrames = 0;
    _renderMilliseconds = 0;
    Volatile.Write(ref _statistics, new CaptureStatistics(0, 0, 0));
    _stop?.Dispose();
    _stop = new CancellationTokenSource();
    var token = _stop.Token;
    // The run keeps this generation value and its own token; LongRunning gives the blocking loop a
    // dedicated thread instead of a pool thread.
    var generation = ++_generation;
    _renderTask = Task.Factory.StartNew(() => RenderLoop(token, generation), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
  }

  public Task StopAsync()
  {
    _dispatcher.VerifyAccess();
    // The generation is bumped before cancelling, so failures the stopping run reports are dropped
    // on the dispatcher.
    _generation++;
    _stop?.Cancel();
    return Task.WhenAll(_renderTask ?? Task.CompletedTask, StopVideoOutputAsync());
  }

  public ICompositionSurface CreateSurface(Compositor compositor) =>
    CompositionHelper.CreateCompositionSurfaceForSwapChain(compositor, _outputSwapChain ?? throw new InvalidOperationException("Capture is not initialized."));

  /// <summary>Gets the current output texture for preview or tests. Stop the capture loop first.</summary>
  public ID3D11Texture2D GetTexture()
  {
    _dispatcher.VerifyAccess();
    if (_renderTask is { IsCompleted: false }) throw new InvalidOperationException("Await StopAsync before reading the output texture.");
    // Returns a new reference to buffer 0, which the caller must dispose.
    return _outputSwapChain!.GetBuffer<ID3D11Texture2D>(0);
  }

  private void RenderLoop(CancellationToken token, int generation)
  {
    bool apartmentInitialized = false;
    try
    {
      // Initializes the worker thread as a multithreaded WinRT apartment; it is uninitialized in
      // finally only if this call succeeded.
      Marshal.ThrowExceptionForHR(RoInitialize(1));
      apartmentInitialized = true;
      token.ThrowIfCancellationRequested();
      _workerDevice = Direct3D11Interop.CreateDirect3DDevice(_d3dDevice);
      _sampleStarted = Stopwatch.GetTimestamp();
      using var pacer = new CaptureFramePacer(token);
      // Example: with a 10 MHz Stopwatch, one tick is about 166,667 timestamps. If the loop falls
      // 2.5 ticks behind, next moves forward floor(2.5 + 1) = 3 ticks and lands half a tick ahead,
      // so missed frames are skipped instead of rendered in a burst.
      double tick = Stopwatch.Frequency / (double)TargetFramesPerSecond;
      double next = Stopwatch.GetTimestamp();
      while (!token.IsCancellationRequested)
      {
        ApplyWindowSelection(token, generation);
        RenderMeasuredFrame(generation);
        next += tick;
        long now = Stopwatch.GetTimestamp();
        if (next < now) next += Math.Floor((now - next) / tick + 1) * tick;
        // A false return from the pacer ends the loop.
        if (!pacer.WaitUntil((long)next)) break;
      }
    }
    catch (Exception ex)
    {
      // Errors are reported only when they did not come from cancellation and only if this run is
      // still the current one when the dispatcher handles them.
      if (!token.IsCancellationRequested && !_dispatcher.HasShutdownStarted)
        _dispatcher.BeginInvoke((Action)(() =>
        {
          if (!_disposed && generation == _generation)
            Failed?.Invoke(this, ex);
        }));
    }
    finally
    {
      // Capture sessions are created on this thread and released here as well, even when the loop
      // fails.
      foreach (var set in _captureSets)
        set.Dispose();
      _captureSets.Clear();
      _appliedWindows = null;
      _workerDevice?.Dispose();
      _workerDevice = null;
      if (apartmentInitialized) RoUninitialize();
    }
  }

  /// <summary>
  /// Does nothing unless a new selection was published. Sets for deselected windows are disposed,
  /// iterating backwards so RemoveAt does not skip entries, and a session is opened for each newly
  /// selected window. A window that fails is reported and left out, but the selection still counts
  /// as applied, so that window is not retried until SetWindows is called again.
  /// </summary>
  private void ApplyWindowSelection(CancellationToken token, int generation)
  {
    var requested = Volatile.Read(ref _requestedWindows);
    if (requested == _appliedWindows) return;
    var selected = requested.ToHashSet();
    for (int index = _captureSets.Count - 1; index >= 0; index--)
    {
      if (selected.Contains(_captureSets[index].Hwnd)) continue;
      _captureSets[index].Dispose();
      _captureSets.RemoveAt(index);
    }
    foreach (var hwnd in requested)
    {
      token.ThrowIfCancellationRequested();
      if (_captureSets.Any(s => s.Hwnd == hwnd)) continue;
      var set = new CaptureSet(hwnd);
      try
      {
        if (!IsWindow(hwnd)) throw new InvalidOperationException("The window is no longer available.");
        set.Item = CaptureItemHelper.CreateItemForWindow(hwnd);
        set.Item.Closed += set.OnClosed;
        set.PoolSize = set.Item.Size;
        // A free-threaded pool with two buffers, sized to the item's current size.
        set.Pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_workerDevice!, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, set.PoolSize);
        set.Session = set.Pool.CreateCaptureSession(set.Item);
        set.Session.StartCapture();
        _captureSets.Add(set);
      }
      catch (Exception ex)
      {
        set.Dispose();
        ReportWindowFailure(hwnd, ex, generation, requested);
      }
    }
    _appliedWindows = requested;
  }

  /// <summary>
  /// The failure is raised only if the run is still current and the selection it came from is still
  /// the requested one, so errors from a replaced selection are discarded.
  /// </summary>
  private void ReportWindowFailure(nint hwnd, Exception error, int generation, nint[] selection)
  {
    if (_dispatcher.HasShutdownStarted) return;
    _dispatcher.BeginInvoke((Action)(() =>
    {
      if (!_disposed && generation == _generation && selection == Volatile.Read(ref _requestedWindows))
        WindowFailed?.Invoke(this, new CaptureWindowFailure(hwnd, error));
    }));
  }

  /// <summary>
  /// Statistics are published once a sample reaches a second. Example: 60 presented frames, 45 of
  /// them fresh, and 120 ms of render time over 1.0 s give 60 fps presented, 45 fresh and a 2 ms
  /// average.
  /// </summary>
  private void RenderMeasuredFrame(int generation)
  {
    long cpuStart = Stopwatch.GetTimestamp();
    _hasNewFrame = false;
    RenderFrame(generation);
    _renderMilliseconds += Stopwatch.GetElapsedTime(cpuStart).TotalMilliseconds;
    _presentedFrames++;
    if (_hasNewFrame) _freshFrames++;

    var sampleElapsed = Stopwatch.GetElapsedTime(_sampleStarted);
    if (sampleElapsed.TotalSeconds < 1) return;
    Volatile.Write(ref _statistics, new CaptureStatistics(_presentedFrames / sampleElapsed.TotalSeconds, _freshFrames / sampleElapsed.TotalSeconds, _renderMilliseconds / _presentedFrames));
    _sampleStarted = Stopwatch.GetTimestamp();
    _presentedFrames = _freshFrames = 0;
    _renderMilliseconds = 0;
  }

  /// <summary>
  /// Each frame starts from the background. Sets are updated in reverse so that closed or failing
  /// windows can be removed on the spot, and each failure is reported against the applied
  /// selection.
  /// </summary>
  private void RenderFrame(int generation)
  {
    if (_outputSwapChain == null) return;
    var backBuffer = _outputBuffer!;
    _context.CopyResource(backBuffer, _backgroundTexture!);

    for (int index = _captureSets.Count - 1; index >= 0; index--)
    {
      var set = _captureSets[index];
      try
      {
        if (set.IsClosed || !IsWindow(set.Hwnd))
          throw new InvalidOperationException("The captured window has closed.");
        UpdateFrame(set);
      }
      catch (Exception error)
      {
        set.Dispose();
        _captureSets.RemoveAt(index);
        ReportWindowFailure(set.Hwnd, error, generation, _appliedWindows!);
      }
    }

    // Walks up from the bottommost top-level window, so higher windows are copied later and
    // overwrite lower ones. Windows without a capture set are skipped, which leaves the background
    // or lower windows showing in their place.
    nint window = GetTopWindow(nint.Zero);
    if (window != nint.Zero)
      window = GetWindow(window, GW_HWNDLAST);
    while (window != nint.Zero)
    {
      var set = _captureSets.Find(s => s.Hwnd == window);
      if (set?.Texture != null && IsWindowVisible(window) && !IsIconic(window))
        DrawWindow(backBuffer, set);
      window = GetWindow(window, GW_HWNDPREV);
    }
    // The frame goes to the video output before Present makes the next buffer current.
    Volatile.Read(ref _videoOutput)?.TrySubmit(backBuffer);
    _outputSwapChain.Present(0, PresentFlags.None).CheckError();
  }

  /// <summary>
  /// Minimized windows keep their last texture. With two pool buffers at most one newer frame can
  /// wait, so draining once keeps only the latest.
  /// </summary>
  private void UpdateFrame(CaptureSet set)
  {
    if (set.Pool == null || !IsWindow(set.Hwnd) || IsIconic(set.Hwnd)) return;
    var frame = set.Pool.TryGetNextFrame();
    if (frame == null) return;

    // Use only the latest frame.
    if (set.Pool.TryGetNextFrame() is { } newerFrame)
    {
      frame.Dispose();
      frame = newerFrame;
    }

    SizeInt32 contentSize;
    using (frame)
    {
      contentSize = frame.ContentSize;
      if (contentSize.Width <= 0 || contentSize.Height <= 0) return;

      using var frameTexture = Direct3D11WinRtInterop.CreateTexture2DFromSurface(frame.Surface);
      var description = frameTexture.Description;
      // The per-window texture is recreated only when the frame's dimensions change, and otherwise
      // reused.
      if (set.Texture == null || set.Texture.Description.Width != description.Width || set.Texture.Description.Height != description.Height)
      {
        set.Texture?.Dispose();
        set.Texture = null;
        set.Texture = _d3dDevice.CreateTexture2D(description);
      }
      _context.CopyResource(set.Texture, frameTexture);
      _hasNewFrame = true;
      // The content can be smaller than the pool's buffer, so it is clamped to the copied texture.
      set.ContentSize = new SizeInt32(Math.Min(contentSize.Width, (int)description.Width), Math.Min(contentSize.Height, (int)description.Height));
    }

    // Runs after the frame is disposed, resizing the pool to the window's new content size so
    // later frames match it.
    if (contentSize.Width != set.PoolSize.Width || contentSize.Height != set.PoolSize.Height)
    {
      set.Pool.Recreate(_workerDevice!, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, contentSize);
      set.PoolSize = contentSize;
    }
  }

  /// <summary>
  /// Uses the DWM extended frame bounds and falls back to GetWindowRect; screen coordinates are
  /// used directly as back-buffer coordinates.
  /// </summary>
  private void DrawWindow(ID3D11Texture2D output, CaptureSet set)
  {
    if (DwmGetWindowAttribute(set.Hwnd, DwmExtendedFrameBounds, out var bounds, Marshal.SizeOf<NativeRect>()) != 0 &&
        !GetWindowRect(set.Hwnd, out bounds)) return;

    // Clips the window to the monitor. Example: Left = -100 and Top = 50 with 800x600 content on a
    // 1920x1080 monitor give source x 100, destination (0, 50) and a 700x600 copy.
    int sourceLeft = Math.Max(0, -bounds.Left);
    int sourceTop = Math.Max(0, -bounds.Top);
    int destinationLeft = Math.Max(0, bounds.Left);
    int destinationTop = Math.Max(0, bounds.Top);
    int width = Math.Min(set.ContentSize.Width - sourceLeft, _monitorWidth - destinationLeft);
    int height = Math.Min(set.ContentSize.Height - sourceTop, _monitorHeight - destinationTop);
    if (width <= 0 || height <= 0) return;

    _context.CopySubresourceRegion(output, 0, (uint)destinationLeft, (uint)destinationTop, 0, set.Texture!,
      0, new Box(sourceLeft, sourceTop, 0, sourceLeft + width, sourceTop + height, 1));
  }

  /// <summary>
  /// OnClosed can run off the render thread, so the flag is read and written with Volatile.
  /// </summary>
  private sealed class CaptureSet(nint hwnd) : IDisposable
  {
    private int _closed;
    public bool IsClosed => Volatile.Read(ref _closed) != 0;
    public void OnClosed(GraphicsCaptureItem sender, object args) => Volatile.Write(ref _closed, 1);
    public nint Hwnd { get; } = hwnd;
    public GraphicsCaptureItem? Item { get; set; }
    public Direct3D11CaptureFramePool? Pool { get; set; }
    public GraphicsCaptureSession? Session { get; set; }
    public SizeInt32 PoolSize { get; set; }
    public SizeInt32 ContentSize { get; set; }
    public ID3D11Texture2D? Texture { get; set; }
    public void Dispose()
    {
      if (Item != null) Item.Closed -= OnClosed;
      Session?.Dispose();
      Pool?.Dispose();
      Texture?.Dispose();
      Session = null; Pool = null; Texture = null; Item = null;
    }
  }

  private struct NativeRect { public int Left, Top, Right, Bottom; }
  /// <summary>
  /// Waits synchronously for the loop and the output to stop before releasing the GPU resources the
  /// loop uses.
  /// </summary>
  public void Dispose()
  {
    _dispatcher.VerifyAccess();
    if (_disposed) return;
    StopAsync().GetAwaiter().GetResult();
    _disposed = true;
    _stop?.Dispose();
    _captureSets.Clear();
    _backgroundTexture?.Dispose();
    _outputBuffer?.Dispose();
    _outputSwapChain?.Dispose();
  }
}

internal static class Direct3D11WinRtInterop
{
  public static ID3D11Texture2D CreateTexture2DFromSurface(IDirect3DSurface surface)
  {
    // The returned texture wraps the reference from GetInterface, so the caller must dispose it.
    var access = surface.As<IDirect3DDxgiInterfaceAccess>();
    Guid guid = typeof(ID3D11Texture2D).GUID;
    return new ID3D11Texture2D(access.GetInterface(in guid));
  }

  [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  private interface IDirect3DDxgiInterfaceAccess
  {
    nint GetInterface(in Guid iid);
  }
}

internal static class Direct3D11Interop
{
  [DllImport("d3d11.dll", ExactSpelling = true)]
  private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

  /// <summary>Wraps the Direct3D 11 device as the WinRT device that capture frame pools take.</summary>
  public static IDirect3DDevice CreateDirect3DDevice(ID3D11Device device)
  {
    using var dxgi = device.QueryInterface<IDXGIDevice>();
    // The raw reference from the creation call is released in finally, whether wrapping succeeds
    // or not.
    Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var abi));
    try { return MarshalInterface<IDirect3DDevice>.FromAbi(abi); }
    finally { Marshal.Release(abi); }
  }
}
