using System.IO;
using System.Windows.Media.Imaging;

namespace RenviNex.Services;

public static class PngBitmap
{
    /// <summary>
    /// Decodes PNG bytes into a frozen WPF image. OnLoad reads the whole stream before it is
    /// disposed, and Freeze makes the image usable from any thread.
    /// </summary>
    public static BitmapSource ToFrozenBitmap(byte[] png)
    {
        using var stream = new MemoryStream(png);
        var image = new BitmapImage();
        image.BeginInit();
        image.StreamSource = stream;
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
