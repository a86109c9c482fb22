using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Stratus.WindowsClient.Utility
{
    // ReSharper disable once InconsistentNaming
    static class Graphics
    {
        /// <summary>
        /// Receives a jpeg image as base64 string and converts it into a bitmap formatted image returned as base64 string as well
        /// </summary>
        /// <param name="jpeg">The base64 string representation of an image</param>
        /// <returns>A base64 string of the resulting bitmap formatted image</returns>
        public static string ConvertToBitmap(string jpeg)
        {
            Bitmap image;

            // Image.FromStream accepts any format GDI+ can read, not only JPEG, and invalid Base64
            // throws FormatException.
            using (var stream = new MemoryStream(Convert.FromBase64String(jpeg)))
            {
                using Image newImage = Image.FromStream(stream);
                // The image is copied into a new Bitmap so that it stays usable after the source
                // stream is closed.
                image = new Bitmap(newImage);
            }

            // Disposes the copy once it is saved.
            using var _ = image;
            using var ms = new MemoryStream();
            // BMP output is uncompressed, so the result is much larger than the input.
            image.Save(ms, ImageFormat.Bmp);
            byte[] rawBitmap = ms.ToArray();
            return Convert.ToBase64String(rawBitmap);
        }
    }
}
