/*
 * Produces WPF images for window and executable icons. GetIcon tries two WM_GETICON requests and
 * two class icon slots in a fixed order, then falls back to the stock application icon.
 * GetExecutableIcon extracts the first icon from a file and destroys the handles it created.
 * CreateImage converts a handle into a frozen BitmapSource, returning null when conversion fails.
 * ToGrayscale renders any image source at 32×32 and replaces each pixel's color with its luma.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvaNex.WindowsClient.Services;

internal static class WindowIconService
{
    private const int IDI_APPLICATION = 32512;

    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")]
    private static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam, IntPtr lParam,
        uint flags, uint timeout, out IntPtr result);
    [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")]
    private static extern IntPtr GetClassLongPtr(IntPtr window, int index);
    [DllImport("user32.dll", EntryPoint = "LoadIconW")] private static extern IntPtr LoadIcon(IntPtr instance, IntPtr name);
    [DllImport("shell32.dll", EntryPoint = "ExtractIconExW", CharSet = CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, out IntPtr large, out IntPtr small, uint count);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);

    /// <summary>
    /// Returns null only if even the stock icon cannot be loaded or the chosen handle fails to
    /// convert.
    /// </summary>
    public static BitmapSource? GetIcon(IntPtr window)
    {
        var icon = GetWindowIcon(window, 1);
        if (icon == IntPtr.Zero)
            icon = GetClassLongPtr(window, -14);
        if (icon == IntPtr.Zero)
            icon = GetWindowIcon(window, 2);
        if (icon == IntPtr.Zero)
            icon = GetClassLongPtr(window, -34);
        if (icon == IntPtr.Zero)
            icon = LoadIcon(IntPtr.Zero, new IntPtr(IDI_APPLICATION));
        return icon == IntPtr.Zero ? null : CreateImage(icon);
    }

    internal static BitmapSource? GetDefaultIcon() =>
        CreateImage(LoadIcon(IntPtr.Zero, new IntPtr(IDI_APPLICATION)));

    internal static BitmapSource GetExecutableIcon(string path)
    {
        // Asks for one icon at index 0. If the file has no icon, both handles stay zero,
        // CreateImage returns null and the default icon is used instead.
        ExtractIconEx(path, 0, out var large, out var small, 1);
        try { return CreateImage(large != IntPtr.Zero ? large : small) ?? GetDefaultIcon()!; }
        finally
        {
            if (large != IntPtr.Zero) DestroyIcon(large);
            // The small != large check avoids destroying one handle twice when both outputs hold
            // it.
            if (small != IntPtr.Zero && small != large) DestroyIcon(small);
        }
    }

    internal static BitmapSource ToGrayscale(ImageSource icon)
    {
        const double dpi = 96;
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
            ctx.DrawImage(icon, new Rect(0, 0, 32, 32));
        // Pbgra32 stores bytes as blue, green, red, alpha with premultiplied color, and the
        // weights below follow that order.
        var source = new RenderTargetBitmap(32, 32, dpi, dpi, PixelFormats.Pbgra32);
        source.Render(visual);
        var pixels = new byte[32 * 32 * 4];
        source.CopyPixels(pixels, 32 * 4, 0);
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Weights 114, 587 and 299 for blue, green and red sum to 1000, so the result never
            // exceeds the largest channel or, for premultiplied pixels, the alpha. Opaque red
            // gives 255 × 299 / 1000 = 76, and alpha is left unchanged.
            var value = (byte)((pixels[i] * 114 + pixels[i + 1] * 587 + pixels[i + 2] * 299) / 1000);
            pixels[i] = pixels[i + 1] = pixels[i + 2] = value;
        }
        var output = BitmapSource.Create(32, 32, dpi, dpi,
            PixelFormats.Pbgra32, null, pixels, 32 * 4);
        output.Freeze();
        return output;
    }

    private static BitmapSource? CreateImage(IntPtr icon)
    {
        if (icon == IntPtr.Zero)
            return null;

        try
        {
            var image = Imaging.CreateBitmapSourceFromHIcon(icon,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image usable from threads other than the one that created it.
            image.Freeze();
            return image;
        }
        catch (Exception exception)
            when (exception is ArgumentException or
                  ExternalException or
                  InvalidOperationException)
        {
            return null;
        }
    }

    private static IntPtr GetWindowIcon(IntPtr window, int size)
    {
        const uint WM_GETICON = 0x007F;
        const uint SMTO_ABORTIFHUNG = 0x0002;
        const uint SMTO_ERRORONEXIT = 0x0020;

        // The 50 ms timeout and the abort-if-hung flag keep an unresponsive window from stalling
        // the caller. A zero return, whether from timeout or failure, yields no icon.
        if (SendMessageTimeout(window, WM_GETICON, new IntPtr(size),
                IntPtr.Zero, SMTO_ABORTIFHUNG | SMTO_ERRORONEXIT, 50,
                out var result) == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        return result;
    }
}
