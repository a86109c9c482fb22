// Stand-in for System.Drawing.Imaging.ImageFormat (GDI+, which works on Windows only): the BMP format
// that Image.Save writes.
namespace System.Drawing.Imaging;

public sealed class ImageFormat
{
    private ImageFormat()
    {
    }

    public static ImageFormat Bmp { get; } = new();
}
