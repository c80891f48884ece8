// Test-only stand-ins for what MainViewModel, the window models and WindowEnumerationService need
// and Linux lacks: WPF's ImageSource and BitmapSource, and the three WindowIconService members
// they call. The real service draws icons with WPF imaging; these give no icon.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace System.Windows.Media {
    public abstract class ImageSource;
}

namespace System.Windows.Media.Imaging {
    public abstract class BitmapSource : ImageSource;
}

namespace ZalvaNex.WindowsClient.Services {
    internal static class WindowIconService {
        public static BitmapSource? GetIcon(IntPtr window) => null;
        internal static BitmapSource GetExecutableIcon(string path) => throw new NotSupportedException();
        internal static BitmapSource ToGrayscale(ImageSource icon) => throw new NotSupportedException();
    }
}
