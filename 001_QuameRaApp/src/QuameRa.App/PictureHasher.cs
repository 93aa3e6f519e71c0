using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuameRa.App;

/// <summary>
/// How a picture looks, in 64 bits: the picture is shrunk to 9 by 8 grey cells and each bit says
/// whether a cell is brighter than the one to its right. Pictures that look alike differ in few
/// bits, whatever their size, format or compression.
/// </summary>
public static class PictureHasher
{
    // Pictures are decoded this wide: plenty for 9 by 8 cells, and far quicker than full size.
    private const int DecodeWidth = 72;

    /// <summary>The picture's look, or null when it can't be read as a picture.</summary>
    public static ulong? Hash(string path)
    {
        try
        {
            // Sharing read, write and delete lets pictures open in other programs still be read,
            // and moved or deleted meanwhile.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad decodes everything now, because the stream is closed when this method
            // returns.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            // Only the width is given, so the height keeps the picture's shape.
            image.DecodePixelWidth = DecodeWidth;
            image.StreamSource = stream;
            image.EndInit();
            image.Freeze();

            var gray = new FormatConvertedBitmap(image, PixelFormats.Gray8, null, 0);
            int width = gray.PixelWidth, height = gray.PixelHeight;
            // Anything smaller would leave some cells with no pixels, and their average would
            // divide by zero.
            if (width < 9 || height < 8) return null;
            var pixels = new byte[width * height];
            gray.CopyPixels(pixels, width, 0);

            // The average grey of each of the 9 by 8 cells.
            var cells = new double[8, 9];
            for (var row = 0; row < 8; row++)
                for (var column = 0; column < 9; column++)
                {
                    // Cell edges come from integer division. At width 72, column 2 covers x 16 to
                    // 23.
                    int x0 = column * width / 9, x1 = (column + 1) * width / 9, y0 = row * height / 8, y1 = (row + 1) * height / 8;
                    long sum = 0;
                    for (var y = y0; y < y1; y++)
                        for (var x = x0; x < x1; x++) sum += pixels[y * width + x];
                    cells[row, column] = (double)sum / ((x1 - x0) * (y1 - y0));
                }

            ulong hash = 0;
            for (var row = 0; row < 8; row++)
                for (var column = 0; column < 8; column++)
                    hash = hash << 1 | (cells[row, column] > cells[row, column + 1] ? 1UL : 0UL);
            return hash;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or FormatException
                                       or ArgumentException or InvalidOperationException or OverflowException or ExternalException)
        {
            return null;
        }
    }
}
