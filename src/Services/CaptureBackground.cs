/*
 * Produces the backdrop image for captures from an embedded PNG. CreateBitmap scales the image to
 * cover the requested pixel size, centred and cropped, and renders it to a frozen bitmap.
 * CreateTexture copies that bitmap's pixels into an immutable Direct3D 11 texture of the same
 * size.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace ZalvaNex.WindowsClient.Services;

static class CaptureBackground {
    static internal BitmapSource CreateBitmap(int width, int height) {
        using var resource = typeof(CaptureBackground).Assembly
                                 .GetManifestResourceStream("ZalvaNex.CaptureBackground.png")
                             ?? throw new InvalidOperationException(
                                 "The capture background is missing from the application.");
        // OnLoad decodes the image at once, so the resource stream can be disposed when the method
        // returns.
        var source = BitmapFrame.Create(resource, BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad);

        // The larger ratio fills both dimensions. Example: a 1000×1000 image for 1920×1080 gives
        // scale 1.92, which is drawn 1920×1920 at y = -420, cutting 420 pixels from both top and
        // bottom.
        var scale = Math.Max(width / (double)source.PixelWidth,
            height / (double)source.PixelHeight);
        var imageWidth = source.PixelWidth * scale;
        var imageHeight = source.PixelHeight * scale;
        var drawing = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(drawing, BitmapScalingMode.HighQuality);
        using (var context = drawing.RenderOpen()) {
            context.DrawImage(source,
                new Rect((width - imageWidth) / 2, (height - imageHeight) / 2,
                    imageWidth,
                    imageHeight));
        }

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        bitmap.Freeze();
        return bitmap;
    }

    static internal unsafe ID3D11Texture2D CreateTexture(ID3D11Device device, int width, int height) {
        var bitmap = CreateBitmap(width, height);
        // Pbgra32 uses four bytes per pixel in the same order as B8G8R8A8, and checked arithmetic
        // throws on overflow instead of sizing the buffer wrongly.
        var stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        bitmap.CopyPixels(pixels, stride, 0);
        var description = new Texture2DDescription {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Immutable,
            BindFlags = BindFlags.ShaderResource,
        };
        // The array is pinned only for this call, because an immutable texture receives its data
        // at creation.
        fixed (byte* source = pixels) {
            return device.CreateTexture2D(
                description,
                new SubresourceData(source, (uint)stride));
        }
    }
}
