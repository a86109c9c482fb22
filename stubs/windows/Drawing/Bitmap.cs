// Stand-in for System.Drawing.Bitmap (GDI+, which works on Windows only): a copy of an image's pixels.
namespace System.Drawing;

public sealed class Bitmap : Image
{
    public Bitmap(Image original) : base(original.Width, original.Height, (byte[])((Bitmap)original).Rgba.Clone())
    {
    }

    internal Bitmap(int width, int height, byte[] rgba) : base(width, height, rgba)
    {
    }
}
