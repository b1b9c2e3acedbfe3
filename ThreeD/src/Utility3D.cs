using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ThreeD
{
    public static class Utility3D
    {
        /// <summary>
        /// Share of the first extent's area that the second extent covers, 0..1. An empty first
        /// extent gives 0.
        /// </summary>
        public static double CalcExtentOverlap(Extent3d extent, Extent3d other)
        {
            var area = extent.SizeX * extent.SizeY;
            if (area <= 0)
            {
                return 0;
            }
            var overlapX = Math.Min(extent.MaxX, other.MaxX) - Math.Max(extent.MinX, other.MinX);
            var overlapY = Math.Min(extent.MaxY, other.MaxY) - Math.Max(extent.MinY, other.MinY);
            if (overlapX <= 0 || overlapY <= 0)
            {
                return 0;
            }
            return overlapX * overlapY / area;
        }

        /// <summary>
        /// Share of the grid's non-null cells whose centres fall on a pixel of the bitmap placed
        /// over bitmapExtent. With checkTransparency, fully transparent pixels do not count.
        /// </summary>
        public static void CheckOverlap(double[,] grid, Extent3d gridExtent, BitmapSource bitmap, Extent3d bitmapExtent,
            double nullValue, bool checkTransparency, out double coveredFraction)
        {
            var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            int width = converted.PixelWidth;
            int height = converted.PixelHeight;
            var pixels = new byte[width * height * 4];
            converted.CopyPixels(pixels, width * 4, 0);
            var covering = new bool[width, height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    covering[x, y] = !checkTransparency || pixels[(y * width + x) * 4 + 3] != 0;
                }
            }
            coveredFraction = CoveredFraction(grid, gridExtent, covering, bitmapExtent, nullValue);
        }

        /// <summary>
        /// Share of the grid's non-null cells whose centres fall on a true cell of the mask placed
        /// over maskExtent; both are indexed [column, row] with row 0 at the top. 0 for a grid of nulls.
        /// </summary>
        public static double CoveredFraction(double[,] grid, Extent3d gridExtent, bool[,] mask, Extent3d maskExtent, double nullValue)
        {
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            int maskColumns = mask.GetLength(0);
            int maskRows = mask.GetLength(1);
            double cellWidth = gridExtent.SizeX / columns;
            double cellHeight = gridExtent.SizeY / rows;
            int nonNull = 0, covered = 0;
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    double value = grid[column, row];
                    if (double.IsNaN(value) || value == nullValue)
                    {
                        continue;
                    }
                    nonNull++;
                    double x = gridExtent.MinX + (column + 0.5) * cellWidth;
                    double y = gridExtent.MaxY - (row + 0.5) * cellHeight;
                    int maskColumn = (int)Math.Floor((x - maskExtent.MinX) / maskExtent.SizeX * maskColumns);
                    int maskRow = (int)Math.Floor((maskExtent.MaxY - y) / maskExtent.SizeY * maskRows);
                    if (maskColumn >= 0 && maskColumn < maskColumns && maskRow >= 0 && maskRow < maskRows
                        && mask[maskColumn, maskRow])
                    {
                        covered++;
                    }
                }
            }
            return nonNull == 0 ? 0 : (double)covered / nonNull;
        }
    }
}
