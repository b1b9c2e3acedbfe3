/*
 * Crops a bitmap to the smallest rectangle holding every pixel that differs from the edge colour,
 * scanning a Bgra32 copy of its pixels but cropping the bitmap passed in.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Mapper.HelperCode
{
    public static class BitmapTrimExtensions
    {
        /// <summary>
        /// Crops the margins whose pixels all have the edge colour and returns the kept part;
        /// cropBox receives its rectangle in pixels. A bitmap of only the edge colour is returned
        /// whole.
        /// </summary>
        public static BitmapSource TrimEdges(this BitmapSource bmp, Color edgeColor, ref Int32Rect cropBox)
        {
            // Bgra32 lets each pixel be read as one int; Pbgra32 has the same layout and is used
            // as is.
            var source = bmp.Format == PixelFormats.Bgra32 || bmp.Format == PixelFormats.Pbgra32
                ? bmp
                : new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
            int width = source.PixelWidth, height = source.PixelHeight;
            var pixels = new int[width * height];
            source.CopyPixels(pixels, width * 4, 0);
            // Packs the colour as a Bgra32 pixel reads as an int, so each test is one compare.
            int edge = (edgeColor.A << 24) | (edgeColor.R << 16) | (edgeColor.G << 8) | edgeColor.B;

            // Bounds start inverted so the first differing pixel sets all four; right still -1
            // means none differed.
            int left = width, right = -1, top = height, bottom = -1;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (pixels[y * width + x] != edge)
                    {
                        if (x < left) left = x;
                        if (x > right) right = x;
                        if (y < top) top = y;
                        if (y > bottom) bottom = y;
                    }
                }
            }

            if (right < 0)
            {
                cropBox = new Int32Rect(0, 0, width, height);
                return bmp;
            }
            // Right and bottom are inclusive: left 2 and right 5 give width 4.
            cropBox = new Int32Rect(left, top, right - left + 1, bottom - top + 1);
            return new CroppedBitmap(bmp, cropBox);
        }
    }
}
