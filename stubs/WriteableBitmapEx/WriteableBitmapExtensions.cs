// Stand-in for WriteableBitmapEx (WriteableBitmapExtensions) written for this project: draws on the 32-bit premultiplied BGRA back buffer.
using System;

namespace System.Windows.Media.Imaging
{
    /// <summary>Keeps the bitmap locked while a batch of drawing calls runs.</summary>
    public struct BitmapContext : IDisposable
    {
        private readonly WriteableBitmap _bitmap;

        public BitmapContext(WriteableBitmap bitmap)
        {
            _bitmap = bitmap;
            _bitmap.Lock();
        }

        /// <summary>
        /// Dispose only unlocks the bitmap. WriteableBitmapEx's BitmapContext also exposes the
        /// pixel buffer, width and height, and for write access it marks the bitmap dirty when
        /// released. In this stub the drawing calls lock the bitmap and mark it dirty themselves
        /// through edit.
        /// </summary>
        public void Dispose()
        {
            _bitmap?.Unlock();
        }
    }

    public static partial class WriteableBitmapExtensions
    {
        public enum Interpolation
        {
            NearestNeighbor,
            Bilinear
        }

        public static BitmapContext GetBitmapContext(this WriteableBitmap bmp) => new BitmapContext(bmp);

        /// <summary>The colour as a premultiplied BGRA pixel.</summary>
        internal static int ConvertColor(Color color)
        {
            int a = color.A + 1;
            return (color.A << 24)
                   | ((byte)((color.R * a) >> 8) << 16)
                   | ((byte)((color.G * a) >> 8) << 8)
                   | (byte)((color.B * a) >> 8);
        }

        private delegate void PixelAction(IntPtr pixels, int width, int height);

        /// <summary>Runs the action on the locked back buffer and marks the whole bitmap dirty.</summary>
        private static void edit(WriteableBitmap bmp, PixelAction action)
        {
            if (bmp.Format.BitsPerPixel != 32)
                throw new NotSupportedException("Only 32 bits per pixel bitmaps are supported.");
            bmp.Lock();
            try
            {
                action(bmp.BackBuffer, bmp.BackBufferStride / 4, bmp.PixelHeight);
                bmp.AddDirtyRect(new Int32Rect(0, 0, bmp.PixelWidth, bmp.PixelHeight));
            }
            finally
            {
                bmp.Unlock();
            }
        }

        /// <summary>A copy of the pixels, one int per pixel, rows of PixelWidth.</summary>
        internal static int[] ReadPixels(BitmapSource bmp)
        {
            if (bmp.Format.BitsPerPixel != 32)
                bmp = new FormatConvertedBitmap(bmp, PixelFormats.Pbgra32, null, 0);
            var pixels = new int[bmp.PixelWidth * bmp.PixelHeight];
            if (bmp is WriteableBitmap wb && !wb.IsFrozen)
            {
                wb.Lock();
                try
                {
                    for (int y = 0; y < wb.PixelHeight; y++)
                        Runtime.InteropServices.Marshal.Copy(wb.BackBuffer + y * wb.BackBufferStride, pixels, y * wb.PixelWidth, wb.PixelWidth);
                }
                finally
                {
                    wb.Unlock();
                }
            }
            else
            {
                bmp.CopyPixels(pixels, bmp.PixelWidth * 4, 0);
            }
            return pixels;
        }

        /// <summary>Premultiplied source-over blend.</summary>
        internal static int Blend(int src, int dst)
        {
            int sa = (src >> 24) & 0xFF;
            if (sa == 255) return src;
            if (sa == 0 && (src & 0xFFFFFF) == 0) return dst;
            int inv = 255 - sa;
            int a = sa + (((dst >> 24) & 0xFF) * inv) / 255;
            int r = ((src >> 16) & 0xFF) + (((dst >> 16) & 0xFF) * inv) / 255;
            int g = ((src >> 8) & 0xFF) + (((dst >> 8) & 0xFF) * inv) / 255;
            int b = (src & 0xFF) + ((dst & 0xFF) * inv) / 255;
            return (a << 24) | (Math.Min(r, 255) << 16) | (Math.Min(g, 255) << 8) | Math.Min(b, 255);
        }

        public static unsafe void Clear(this WriteableBitmap bmp, Color color)
        {
            int c = ConvertColor(color);
            edit(bmp, (p, w, h) =>
            {
                int* px = (int*)p;
                for (int i = 0; i < w * h; i++)
                    px[i] = c;
            });
        }

        /// <summary>Bresenham line; pixels outside the bitmap are skipped.</summary>
        public static unsafe void DrawLine(this WriteableBitmap bmp, int x1, int y1, int x2, int y2, Color color)
        {
            int c = ConvertColor(color);
            int pw = bmp.PixelWidth;
            edit(bmp, (p, w, h) =>
            {
                int* px = (int*)p;
                int dx = Math.Abs(x2 - x1), sx = x1 < x2 ? 1 : -1;
                int dy = -Math.Abs(y2 - y1), sy = y1 < y2 ? 1 : -1;
                int err = dx + dy, x = x1, y = y1;
                while (true)
                {
                    if (x >= 0 && x < pw && y >= 0 && y < h)
                        px[y * w + x] = c;
                    if (x == x2 && y == y2) break;
                    int e2 = 2 * err;
                    if (e2 >= dy) { err += dy; x += sx; }
                    if (e2 <= dx) { err += dx; y += sy; }
                }
            });
        }

        /// <summary>Copies sourceRect of source into destRect (nearest-neighbour scaling), alpha-blended over the bitmap.</summary>
        public static unsafe void Blit(this WriteableBitmap bmp, Rect destRect, WriteableBitmap source, Rect sourceRect)
        {
            if (destRect.IsEmpty || sourceRect.IsEmpty || destRect.Width <= 0 || destRect.Height <= 0)
                return;
            int[] src = ReadPixels(source);
            int sw = source.PixelWidth, sh = source.PixelHeight, pw = bmp.PixelWidth;
            int dx0 = (int)destRect.X, dy0 = (int)destRect.Y, dw = (int)destRect.Width, dh = (int)destRect.Height;
            double kx = sourceRect.Width / destRect.Width, ky = sourceRect.Height / destRect.Height;
            edit(bmp, (p, w, h) =>
            {
                int* px = (int*)p;
                for (int y = Math.Max(0, dy0); y < Math.Min(h, dy0 + dh); y++)
                {
                    int srcY = (int)(sourceRect.Y + (y - dy0) * ky);
                    if (srcY < 0 || srcY >= sh) continue;
                    for (int x = Math.Max(0, dx0); x < Math.Min(pw, dx0 + dw); x++)
                    {
                        int srcX = (int)(sourceRect.X + (x - dx0) * kx);
                        if (srcX < 0 || srcX >= sw) continue;
                        px[y * w + x] = Blend(src[srcY * sw + srcX], px[y * w + x]);
                    }
                }
            });
        }

        /// <summary>A new Pbgra32 bitmap of the given size with the pixels resampled.</summary>
        public static WriteableBitmap Resize(this WriteableBitmap bmp, int width, int height, Interpolation interpolation)
        {
            int[] src = ReadPixels(bmp);
            int sw = bmp.PixelWidth, sh = bmp.PixelHeight;
            var result = new int[width * height];
            float xs = (float)sw / width, ys = (float)sh / height;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float sx = x * xs, sy = y * ys;
                    int x0 = (int)sx, y0 = (int)sy;
                    if (interpolation == Interpolation.NearestNeighbor)
                    {
                        result[y * width + x] = src[y0 * sw + x0];
                        continue;
                    }
                    float fx = sx - x0, fy = sy - y0;
                    int x1 = x0 + 1 < sw ? x0 + 1 : x0, y1 = y0 + 1 < sh ? y0 + 1 : y0;
                    int c1 = src[y0 * sw + x0], c2 = src[y0 * sw + x1], c3 = src[y1 * sw + x0], c4 = src[y1 * sw + x1];
                    int pixel = 0;
                    for (int shift = 0; shift < 32; shift += 8)
                    {
                        float l0 = (1 - fx) * ((c1 >> shift) & 0xFF) + fx * ((c2 >> shift) & 0xFF);
                        float l1 = (1 - fx) * ((c3 >> shift) & 0xFF) + fx * ((c4 >> shift) & 0xFF);
                        pixel |= ((int)((1 - fy) * l0 + fy * l1) & 0xFF) << shift;
                    }
                    result[y * width + x] = pixel;
                }
            }
            var resized = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            resized.WritePixels(new Int32Rect(0, 0, width, height), result, width * 4, 0);
            return resized;
        }
    }
}
