// Stand-in for System.Drawing.Image (GDI+, which works on Windows only): an image of 32-bit pixels,
// read from a JPEG, PNG, BMP or GIF stream by StbImageSharp and saved as a BMP file.
using StbImageSharp;

namespace System.Drawing;

public abstract class Image : IDisposable
{
    private protected Image(int width, int height, byte[] rgba)
    {
        Width = width;
        Height = height;
        Rgba = rgba;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// The pixels row by row from the top, four bytes each: red, green, blue, alpha.
    /// </summary>
    private protected byte[] Rgba { get; }

    public static Image FromStream(Stream stream)
    {
        var image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
        return new Bitmap(image.Width, image.Height, image.Data);
    }

    /// <summary>
    /// Writes a 32-bit BMP (the only format here): the file and info headers, then the rows from the
    /// bottom, each pixel as blue, green, red, alpha.
    /// </summary>
    public void Save(Stream stream, Imaging.ImageFormat format)
    {
        const int headers = 14 + 40;
        var size = Width * Height * 4;
        using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, true);
        writer.Write("BM"u8);
        writer.Write(headers + size);
        writer.Write(0);
        writer.Write(headers);
        writer.Write(40);
        writer.Write(Width);
        writer.Write(Height);
        writer.Write((short)1);
        writer.Write((short)32);
        writer.Write(0);
        writer.Write(size);
        writer.Write(3780);
        writer.Write(3780);
        writer.Write(0);
        writer.Write(0);
        for (var row = Height - 1; row >= 0; row--)
        {
            for (var pixel = row * Width * 4; pixel < (row + 1) * Width * 4; pixel += 4)
            {
                writer.Write([Rgba[pixel + 2], Rgba[pixel + 1], Rgba[pixel], Rgba[pixel + 3]]);
            }
        }
    }

    public void Dispose()
    {
    }
}
