/*
 * Hosts a small Win32 child window inside WPF and fills it with Windows composition visuals. The
 * root sprite is painted with a repeating two-colour diagonal stripe, and while a preview runs, a
 * child sprite shows a capture's surface scaled to fit and centred over it. BuildWindowCore
 * creates the window and the composition tree, and DestroyWindowCore tears both down. StartPreview
 * needs the window already built and replaces any current preview, while StopPreview removes only
 * the preview and keeps the stripes.
 */
using System.ComponentModel;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ZalvaNex.WindowsClient.Services;
using Windows.System;
using Windows.UI.Composition;
using Windows.UI.Composition.Desktop;
using WindowsColor = Windows.UI.Color;


namespace ZalvaNex.WindowsClient.Views;

public sealed class CapturePreviewHost : HwndHost {
    /// <summary>
    /// The field is static so that the dispatcher queue created on this thread stays alive for
    /// every host on that thread.
    /// </summary>
    private static DispatcherQueueController? _queueController;
    private Compositor? _compositor;
    private DesktopWindowTarget? _target;
    private SpriteVisual? _background;
    private CompositionLinearGradientBrush? _backgroundBrush;
    private SpriteVisual? _visual;
    private CompositionSurfaceBrush? _brush;
    private ICompositionSurface? _surface;

    private struct QueueOptions {
        public int Size;
        public int ThreadType; // DQTYPE_THREAD_CURRENT
        public int ApartmentType; // DQTAT_COM_STA
    }

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(
        int extendedStyle, string className, string title, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu,
        IntPtr instance, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);

    [DllImport("CoreMessaging.dll")]
    private static extern int CreateDispatcherQueueController(
        QueueOptions options,
        out IntPtr controller);

    public static readonly DependencyProperty OutsideBackgroundProperty =
        DependencyProperty.Register(
            nameof(OutsideBackground),
            typeof(SolidColorBrush),
            typeof(CapturePreviewHost),
            new PropertyMetadata(Brushes.LightGray, (owner, _) =>
                ((CapturePreviewHost)owner).UpdateOutsideBackground()));

    public static readonly DependencyProperty OutsideStripeBackgroundProperty =
        DependencyProperty.Register(
            nameof(OutsideStripeBackground),
            typeof(SolidColorBrush),
            typeof(CapturePreviewHost),
            new PropertyMetadata(Brushes.Gainsboro, (owner, _) =>
                ((CapturePreviewHost)owner).UpdateOutsideBackground()));

    public SolidColorBrush OutsideBackground {
        get => (SolidColorBrush)GetValue(OutsideBackgroundProperty);
        set => SetValue(OutsideBackgroundProperty, value);
    }

    public SolidColorBrush OutsideStripeBackground {
        get => (SolidColorBrush)GetValue(OutsideStripeBackgroundProperty);
        set => SetValue(OutsideStripeBackgroundProperty, value);
    }

    private void UpdateOutsideBackground() {
        // Property changes made before composition exists are ignored, and InitializeComposition
        // calls this method once the brush is built.
        if (_backgroundBrush is null) return;
        var outside = OutsideBackground.Color;
        var stripe = OutsideStripeBackground.Color;
        var outsideColor = WindowsColor.FromArgb(outside.A, outside.R, outside.G, outside.B);
        var stripeColor = WindowsColor.FromArgb(stripe.A, stripe.R, stripe.G, stripe.B);
        // Stops 0 and 1 bound the first half of the gradient and stops 2 and 3 the second,
        // matching the four offsets added in InitializeComposition.
        _backgroundBrush.ColorStops[0].Color = outsideColor;
        _backgroundBrush.ColorStops[1].Color = outsideColor;
        _backgroundBrush.ColorStops[2].Color = stripeColor;
        _backgroundBrush.ColorStops[3].Color = stripeColor;
    }

    protected override HandleRef BuildWindowCore(HandleRef hwndParent) {
        // Style 0x50000000 is WS_CHILD | WS_VISIBLE, and the 1×1 size is replaced when HwndHost
        // lays out the window.
        var hwnd = CreateWindowEx(0, "static", "", 0x50000000,
            0, 0, 1, 1, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (hwnd == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());

        // A partly built composition tree and the window are released before rethrowing, so a
        // failure leaves neither behind.
        try {
            InitializeComposition(hwnd);
        } catch {
            DisposeComposition();
            DestroyWindow(hwnd);
            throw;
        }

        return new HandleRef(this, hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd) {
        // Teardown reverses setup: the preview goes first, then the composition tree, and the
        // window last.
        StopPreview();
        DisposeComposition();
        DestroyWindow(hwnd.Handle);
    }

    public void StartPreview(SelectiveCaptureVortice capture) {
        StopPreview();
        if (Handle == IntPtr.Zero) throw new InvalidOperationException("The preview is not loaded yet.");
        // A non-zero Handle means BuildWindowCore finished, so the compositor and the background
        // are set.
        _surface = capture.CreateSurface(_compositor!);
        _brush = _compositor!.CreateSurfaceBrush(_surface);
        // Uniform stretch keeps the capture's aspect ratio, so the stripe background shows in any
        // leftover margin.
        _brush.Stretch = CompositionStretch.Uniform;
        _brush.HorizontalAlignmentRatio = 0.5f;
        _brush.VerticalAlignmentRatio = 0.5f;
        _visual = _compositor.CreateSpriteVisual();
        _visual.RelativeSizeAdjustment = Vector2.One;
        _visual.Brush = _brush;
        _background!.Children.InsertAtTop(_visual);
    }

    private void InitializeComposition(IntPtr hwnd) {
        // A Compositor needs a DispatcherQueue on the current thread, so one is created as a
        // current-thread STA queue only if the thread lacks it.
        if (DispatcherQueue.GetForCurrentThread() is null) {
            Marshal.ThrowExceptionForHR(CreateDispatcherQueueController(new QueueOptions {
                Size = Marshal.SizeOf<QueueOptions>(),
                ThreadType = 2,
                ApartmentType = 2,
            }, out var queue));
            // The out pointer's own reference is released whether or not wrapping succeeds.
            try { _queueController = DispatcherQueueController.FromAbi(queue); }
            finally { Marshal.Release(queue); }
        }
        _compositor = new Compositor();
        _target = CompositionHelper.CreateDesktopWindowTarget(_compositor, hwnd, true);
        _backgroundBrush = _compositor.CreateLinearGradientBrush();
        _backgroundBrush.MappingMode = CompositionMappingMode.Absolute;
        _backgroundBrush.StartPoint = Vector2.Zero;
        // With absolute mapping from (0,0) to (12,12) and wrap mode, the colour depends on x + y
        // and repeats every 24 units. For example, point (3,3) lies a quarter along and gets the
        // outside colour, and point (9,9) lies three quarters along and gets the stripe colour.
        _backgroundBrush.EndPoint = new Vector2(12f, 12f);
        _backgroundBrush.ExtendMode = CompositionGradientExtendMode.Wrap;
        foreach (var stop in new[] { 0f, 0.5f, 0.5f, 1f })
            _backgroundBrush.ColorStops.Add(_compositor.CreateColorGradientStop(stop, default));
        UpdateOutsideBackground();
        _background = _compositor.CreateSpriteVisual();
        _background.RelativeSizeAdjustment = Vector2.One;
        _background.Brush = _backgroundBrush;
        _target.Root = _background;
    }

    public void StopPreview() {
        // The visual is taken out of the tree before it is disposed along with its brush and
        // surface; the surface is disposed only if it implements IDisposable.
        _background?.Children.RemoveAll();
        _visual?.Dispose();
        _brush?.Dispose();
        (_surface as IDisposable)?.Dispose();
        _visual = null;
        _brush = null;
        _surface = null;
    }

    private void DisposeComposition() {
        // The root is detached before the visuals are disposed, and the compositor goes last.
        if (_target is not null) _target.Root = null;
        _background?.Dispose();
        _backgroundBrush?.Dispose();
        _target?.Dispose();
        _compositor?.Dispose();
        _background = null;
        _backgroundBrush = null;
        _target = null;
        _compositor = null;
    }
}
