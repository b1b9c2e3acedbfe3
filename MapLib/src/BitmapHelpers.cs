/*
 * Turns numeric raster grids into WPF bitmaps, draws grid lines and value labels over them,
 * reprojects bitmaps between lat/lon and UTM, and converts images between WPF, GDI+ and
 * raster-grid forms. Grids are indexed [x, y], so the first index runs across the image. Most
 * builders get a blank bitmap and a matching byte buffer from generateBitmapToDrawOn, fill it four
 * bytes at a time in B, G, R, A order, then call WritePixels and Freeze. A continuous colour table
 * is addressed by an index from 1 to 255, and anything outside that range is drawn transparent.
 * Reprojection works backwards: each destination pixel centre is mapped into the source image and
 * takes the colour of the nearest source pixel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonLib;
using CommonLib.HelperCode;
using NGettext.Wpf;

namespace MapLib
{
    /// <summary>
    /// Holds no mutable state, only two read-only fields. Every WriteableBitmap it builds is frozen
    /// before it is returned, which makes it read-only and usable from other threads, but several
    /// builders can return null instead.
    /// </summary>
    public static class BitmapHelpers
    {
        /// <summary>
        /// Lower bound, in metres, on the square pixel size chosen when reprojecting. It keeps the
        /// pixel size positive and limits the output size for very small extents. Example: a 2 m
        /// wide extent over 100 source pixels gives 0.02 m, which is raised to 0.1 m, so the output
        /// is 20 pixels wide.
        /// </summary>
        private const double MINIMUM_OVERLAY_PIXEL_SIZE_METERS = 0.1;

        /// <summary>
        /// Builds a Pbgra32 bitmap whose width is the grid's first dimension and whose height is
        /// its second. Returns null for a null grid.
        /// </summary>
        private static WriteableBitmap createBitmapFromByteColorGrid(ByteColor[,] colorGrid)
        {
            if (colorGrid == null)
            {
                return null;
            }

            var columnCount = colorGrid.GetLength(1);
            var rowCount = colorGrid.GetLength(0);

            // rowCount is GetLength(0) and is passed as the pixel width, so a grid's first index
            // becomes the horizontal pixel position.
            var (bitmap, bitmapStride, colorArray, sourceRect, bytesPerPixel) = generateBitmapToDrawOn(rowCount, columnCount, PixelFormats.Pbgra32);

            for (var x = 0; x < columnCount; x++)
            {
                for (var y = 0; y < rowCount; y++)
                {
                    // Uses the positional overload: the byte index is (x * rowCount + y) * 4, so
                    // grid[y, x] lands in pixel column y of pixel row x.
                    writeColorToColorArray(colorGrid[y, x], colorArray, y, x, bytesPerPixel, rowCount);
                }
            }

            // The whole buffer is copied into the bitmap in one call. Freeze comes after it
            // because a frozen bitmap can no longer be written.
            bitmap.WritePixels(sourceRect, colorArray, bitmapStride, 0);
            bitmap.Freeze();

            return bitmap;
        }

        /// <summary>
        /// Colours each finite value with the scale's GetYieldColor into a Bgr32 bitmap, writing
        /// the buffer strictly in sequence. NaN and infinite cells are written as bytes 255, 255,
        /// 255, 0, which Bgr32 shows as white because it ignores the fourth byte.
        /// </summary>
        public static WriteableBitmap CreateBitmap(double[,] zValueArray, GradedColorScale colorScaler)
        {
            // z is the running byte offset into colorArray. The bitmap width is GetLength(0), and
            // the loop puts x (the second index) outside and y inside, so sequential writing still
            // gives row-major order. Example: for a [3, 2] array, bytes 0 to 11 hold [0,0], [1,0],
            // [2,0], and the next row follows.
            var z = 0;

            var columnCount = zValueArray.GetLength(1);
            var rowCount = zValueArray.GetLength(0);

            // The bytes-per-pixel value is discarded because the sequential writer always advances
            // four bytes, and Bgr32 is 32 bits per pixel.
            var (bitmap, bitmapStride, colorArray, sourceRect, _) = generateBitmapToDrawOn(rowCount, columnCount, PixelFormats.Bgr32);

            for (var x = 0; x < columnCount; x++)
            {
                for (var y = 0; y < rowCount; y++)
                {
                    if (double.IsNaN(zValueArray[y, x]) || double.IsInfinity(zValueArray[y, x]))
                    {
                        colorArray[z++] = 255;
                        colorArray[z++] = 255;
                        colorArray[z++] = 255;
                        colorArray[z++] = 0;
                        continue;
                    }

                    // The overload taking an offset writes four bytes and returns the offset just
                    // past them, so z has to be reassigned on every pixel.
                    z = writeColorToColorArray(colorScaler.GetYieldColor(zValueArray[y, x]), colorArray, z);
                }
            }

            bitmap.WritePixels(sourceRect, colorArray, bitmapStride, 0);

            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Produces the same pixel layout as CreateBitmap, with the counts named the other way
        /// round: columnCount is GetLength(0) and becomes the width, and the outer loop runs over
        /// the second index.
        /// </summary>
        public static WriteableBitmap CreateLlBitmap(double[,] zValueArray, GradedColorScale colorScaler)
        {
            var z = 0;
            var columnCount = zValueArray.GetLength(0);
            var rowCount = zValueArray.GetLength(1);
            var (bitmap, bitmapStride, colorArray, sourceRect, _) = generateBitmapToDrawOn(columnCount, rowCount, PixelFormats.Bgr32);

            for (var x = 0; x < rowCount; x++)
            {
                for (var y = 0; y < columnCount; y++)
                {
                    if (double.IsNaN(zValueArray[y, x]) || double.IsInfinity(zValueArray[y, x]))
                    {
                        colorArray[z++] = 255;
                        colorArray[z++] = 255;
                        colorArray[z++] = 255;
                        colorArray[z++] = 0;
                        continue;
                    }

                    z = writeColorToColorArray(colorScaler.GetYieldColor(zValueArray[y, x]), colorArray, z);
                }
            }

            bitmap.WritePixels(sourceRect, colorArray, bitmapStride, 0);

            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Get the color for a value, using the discrete color table if the raster has one, otherwise the continuous color table.
        /// </summary>
        /// <param name="val">Value to color</param>
        public static Color GetColorFromRasterStore<T>(T rasterStore, double val)
            where T : RasterStore, new()
        {
            // If the raster has no discrete entries (the list is null or empty), the value is
            // scaled to 1..255 with the raster's Z range and minimum and looked up in the
            // continuous table. Otherwise the discrete list decides the colour.
            return rasterStore.ColorTableList == null || rasterStore.ColorTableList.Count == 0
                ? MatchColorToContinuousColorTable(rasterStore.ContinuousColorTable,
                    ScaledValue(val, rasterStore.ZStatistics.Range, rasterStore.ZStatistics.Minimum))
                : MatchColorToDiscreteColorTable(rasterStore.ColorTableList, val);
        }

        /// <summary>
        /// Returns the colour of the first entry in list order whose range contains value. If none
        /// does, it falls back to the entry with the lowest minimum when value lies below every
        /// minimum, and otherwise to the entry with the highest maximum. An empty list gives opaque
        /// black for any value below double.MaxValue.
        /// </summary>
        public static Color MatchByteColorToDiscreteColorTable(List<DiscreteColorTableEntry> list, double value)
        {
            var min = double.MaxValue;
            var max = double.MinValue;
            // These defaults are only returned when no entry replaced them during the scan, which
            // is in practice an empty list.
            Color minColor = new Color { A = 255, R = 0, G = 0, B = 0 };
            Color maxColor = new Color { A = 255, R = 255, G = 255, B = 255 };
            foreach (var entry in list)
            {
                // An entry covers the half-open range [Minimum, Maximum), so a value equal to
                // Maximum belongs to the next entry. An entry with Minimum == Maximum matches that
                // single value exactly. Opacity and the channels are cast to byte, which truncates
                // values above 255.
                if ((entry.Minimum == entry.Maximum && value == entry.Minimum) || value >= entry.Minimum && value < entry.Maximum)
                {
                    return Color.FromArgb((byte)entry.Opacity, (byte)entry.Red, (byte)entry.Green, (byte)entry.Blue);
                }

                // A strict less-than means that when minima tie, the earliest such entry supplies
                // minColor.
                if (entry.Minimum < min)
                {
                    min = entry.Minimum;
                    minColor = Color.FromArgb((byte)entry.Opacity, (byte)entry.Red, (byte)entry.Green, (byte)entry.Blue);
                }

                // Using >= means that when maxima tie, the last such entry supplies maxColor.
                if (!(entry.Maximum >= max))
                {
                    continue;
                }

                max = entry.Maximum;
                maxColor = Color.FromArgb((byte)entry.Opacity, (byte)entry.Red, (byte)entry.Green, (byte)entry.Blue);
            }

            // Values that fall in a gap between entries, or at or above the top maximum, are not
            // below min, so they take maxColor.
            if (value < min)
            {
                return minColor;
            }

            return maxColor;
        }

        /// <summary>
        /// Allocates a new brush, which is not frozen, on every call.
        /// </summary>
        public static Brush MatchBrushToDiscreteColorTable(List<DiscreteColorTableEntry> list, double value)
        {
            return new SolidColorBrush(MatchColorToDiscreteColorTable(list, value));
        }

        /// <summary>
        /// Uses the same matching rule and fallbacks as MatchByteColorToDiscreteColorTable, but the
        /// maximum is only tracked for entries that did not just lower the minimum (else if). This
        /// can change which colour a value above every range receives.
        /// </summary>
        public static Color MatchColorToDiscreteColorTable(List<DiscreteColorTableEntry> list, double value)
        {
            var min = double.MaxValue;
            var max = double.MinValue;
            Color minColor = Color.FromArgb((byte)255, (byte)0, (byte)0, (byte)0);
            Color maxColor = Color.FromArgb((byte)255, (byte)255, (byte)255, (byte)255);
            foreach (var entry in list)
            {
                if ((entry.Minimum == entry.Maximum && value == entry.Minimum) || value >= entry.Minimum && value < entry.Maximum)
                {
                    return Color.FromArgb((byte)entry.Opacity, (byte)entry.Red, (byte)entry.Green, (byte)entry.Blue);
                }

                if (entry.Minimum < min)
                {
                    min = entry.Minimum;
                    minColor = Color.FromArgb((byte)entry.Opacity, (byte)entry.Red, (byte)entry.Green, (byte)entry.Blue);
                }
                else if (entry.Maximum >= max)
                {
                    max = entry.Maximum;
                    maxColor = Color.FromArgb((byte)entry.Opacity, (byte)entry.Red, (byte)entry.Green, (byte)entry.Blue);
                }
            }

            if (value < min)
            {
                return minColor;
            }
            
            return maxColor;
        }

        /// <summary>
        /// Index 0 and anything above 255 give fully transparent black, so values that scale below
        /// the minimum disappear. Valid indexes read the same slot from each of the three channel
        /// tables and are drawn opaque.
        /// </summary>
        public static Color MatchColorToContinuousColorTable(ContinuousColorTables table, int scaledValue)
        {
            if (scaledValue < 1 || scaledValue > 255)
            {
                return Color.FromArgb(0, 0, 0,  0);
            }

            return Color.FromArgb(255, (byte)table.ColorTableRed[scaledValue], (byte)table.ColorTableGreen[scaledValue], (byte)table.ColorTableBlue[scaledValue]);
        }

        /// <summary>
        /// Decodes grid cells that hold packed colour integers. The null value and 0 both become
        /// transparent, and any other value is split into three bytes. Returns null only if the
        /// grid passed on is null, which cannot happen here.
        /// </summary>
        public static WriteableBitmap CreateBitmapFromARGBByteValues(double[,] zValueArray, double nullValue)
        {
            var columnCount = zValueArray.GetLength(0);
            var rowCount = zValueArray.GetLength(1);

            var colorGrid = new ByteColor[columnCount, rowCount];
            ByteColor transparentByteColor = new ByteColor(0, 0, 0, 0);
            // Each iteration of the parallel loop writes only colorGrid[x, *] for its own x, so no
            // two iterations write the same element.
            Parallel.For(0, columnCount, x =>
            {
                for (var y = 0; y < rowCount; y++)
                {
                    // The double is truncated toward zero to an int before it is compared with
                    // nullValue.
                    int intValue = (int)zValueArray[x, y];
                    if (intValue == nullValue)
                    {
                        colorGrid[x, y] = transparentByteColor;
                    }
                    else if (intValue == 0)
                    {
                        colorGrid[x, y] = new ByteColor(0, 0, 0, 0);
                    }
                    else
                    {
                        // The first ByteColor argument is 255, and the next three come from bits
                        // 16–23, 8–15 and 0–7 (the byte casts drop higher bits). Example:
                        // 0x00FF8000 gives 255, 128, 0.
                        colorGrid[x, y] = new ByteColor(255, (byte)(intValue >> 16), (byte)(intValue >> 8), (byte)(intValue));
                    }
                }
            });


            return createBitmapFromByteColorGrid(colorGrid);
          
        }

        public static WriteableBitmap CreateBitmapUsingThematicColors<T>(this T raster)
            where T : RasterStore, new()
        {
            // A RasterStoreFast supplies its Grid directly. Any other store, or a fast store whose
            // Grid is null, goes through GetGrid().
            return CreateBitmapUsingThematicColors((raster as RasterStoreFast)?.Grid ?? raster.GetGrid(), raster.NullValue, raster.ColorTableList);
        }

        /// <summary>
        /// Colours each non-null cell by its discrete table entry into a Pbgra32 bitmap that is
        /// GetLength(0) pixels wide. Null cells are written transparent.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingThematicColors(double[,] zValueArray, double nullValue, List<DiscreteColorTableEntry> colortableList)
        {
            var columnCount = zValueArray.GetLength(0);
            var rowCount = zValueArray.GetLength(1);

            var (bitmap, bitmapStride, colorArray, sourceRect, bytesPerPixel) = generateBitmapToDrawOn(columnCount, rowCount, PixelFormats.Pbgra32);
            // The parallel loop runs over columns, and each iteration writes only the pixels of
            // its own column.
            Parallel.For(0, columnCount, x =>
            {
                // Per-column cache for the colour lookup. NaN never equals a cell value, so the
                // first non-null cell in a column always triggers a lookup, and runs of equal
                // values reuse the same colour. Null cells do not reset the cache.
                double previousPixel = double.NaN;
                Color thematicColor = new();
                
                for (var y = 0; y < rowCount; y++)
                {
                    var d = zValueArray[x, y];
                    // The comparison is exact, so only cells bit-equal to nullValue count as null.
                    if (d == nullValue)
                    {
                        writeColorToBgraColorArray(_transparentColor, colorArray, x, y, bytesPerPixel, columnCount);
                        continue;
                    }

                    if (previousPixel != d)
                    {
                        thematicColor = MatchByteColorToDiscreteColorTable(colortableList, d);
                        previousPixel = d;
                    }

                    writeColorToBgraColorArray(
                        thematicColor,
                        colorArray, x, y, bytesPerPixel, columnCount);
                }
            });

            bitmap.WritePixels(sourceRect, colorArray, bitmapStride, 0);

            bitmap.Freeze();
            return bitmap;
        }

        public static WriteableBitmap CreateBitmapUsingThematicColorsConvertedToContinuousColors<T>(T rasterStore)
            where T : RasterStore, new()
        {
            // Uses GetGrid() even for a RasterStoreFast, unlike the other raster overloads.
            return CreateBitmapUsingThematicColorsConvertedToContinuousColors(rasterStore.GetGrid(), rasterStore.NullValue, rasterStore.ZStatistics, rasterStore.ColorTableList,
                rasterStore.RasterDataType);
        }

        public static WriteableBitmap CreateBitmapUsingThematicColorsConvertedToContinuousColors(double[,] grid, double nullValue, DataStatistics dataStatistics, List<DiscreteColorTableEntry> colorTableList,
            RasterDataTypes rasterDataType)
        {
            // Builds a continuous table from the discrete list and the statistics, then renders
            // through the continuous path. As a result, values between table entries receive
            // blended table colours rather than a single entry colour.
            return CreateBitmapUsingContinuousColors(grid, nullValue,
                dataStatistics,
                ColorTablesLib.CreateContinuousColorTablesFromColorTableList(dataStatistics, colorTableList),
                rasterDataType);
        }
        public static WriteableBitmap CreateBitmapUsingContinuousColors<T>(this T rasterStore)
            where T : RasterStore, new()
        {
            // Returns null for a null store. The colour range comes from ZStatistics.Minimum and
            // Maximum.
            return rasterStore == null ? null : CreateBitmapUsingContinuousColors((rasterStore as RasterStoreFast)?.Grid ?? rasterStore.GetGrid(), rasterStore.NullValue, rasterStore.ZStatistics,
                rasterStore.ContinuousColorTable, rasterStore.RasterDataType);
        }

        public static WriteableBitmap CreateBitmapUsingContinuousColors<T>(this T rasterStore, double zMin, double zMax, ContinuousColorTables continuousColorTables)
            where T : RasterStore, new()
        {
            // Lets the caller fix the colour range and table, for example to colour several
            // rasters on a shared scale.
            return rasterStore == null ? null : CreateBitmapUsingContinuousColors((rasterStore as RasterStoreFast)?.Grid ?? rasterStore.GetGrid(), rasterStore.NullValue, zMin, zMax, continuousColorTables,
                rasterStore.RasterDataType);
        }

        public static WriteableBitmap CreateBitmapUsingContinuousColors<T>(this T rasterStore, DataStatistics dataStatistics)
            where T : RasterStore, new()
        {
            return CreateBitmapUsingContinuousColors(rasterStore.GetGrid(), rasterStore.NullValue, dataStatistics,
                rasterStore.ContinuousColorTable, rasterStore.RasterDataType);
        }

        public static WriteableBitmap CreateBitmapUsingContinuousColors(double[,] zValueArray, double nullValue,
            DataStatistics dataStatistics, ContinuousColorTables continuousColorTables, RasterDataTypes rasterDataType)
        {
            // Only Minimum and Maximum of the statistics are used.
            return CreateBitmapUsingContinuousColors(zValueArray, nullValue, dataStatistics.Minimum, dataStatistics.Maximum, continuousColorTables, rasterDataType);
        }

        public static WriteableBitmap CreateBitmapUsingContinuousColors(double[,] zValueArray, double nullValue, double minimum, double maximum)
        {
            // Uses the currently selected continuous table and the Double data type, so the ARGB
            // branch never applies here.
            return CreateBitmapUsingContinuousColors(zValueArray, nullValue, minimum, maximum, ColorTablesLib.SelectedContinuousColorTable(), RasterDataTypes.Double);
        }

        /// <summary>
        /// Main continuous renderer. ARGB rasters are decoded as packed colours. Any other type is
        /// scaled linearly between minimum and maximum onto table indexes 1..255. Every failure is
        /// reported to the user and returns null, so callers must handle a null bitmap.
        /// </summary>
        public static WriteableBitmap CreateBitmapUsingContinuousColors(double[,] zValueArray, double nullValue,
            double minimum, double maximum, ContinuousColorTables continuousColorTables, RasterDataTypes rasterDataType)
        {
            try
            {
                // The whole build, allocations included, runs inside
                // RunWith.RetryIfRunsOutOfMemory.
                return RunWith.RetryIfRunsOutOfMemory(() =>
                {
                    var columnCount = zValueArray.GetLength(0);
                    var rowCount = zValueArray.GetLength(1);
                    Color[] byteColorArray;
                    double statsRange, statsMin;
                    WriteableBitmap bitmap;

                    const int bytesPerPixel = 4;
                    var bitmapStride = columnCount * bytesPerPixel;
                    var colorArray = new byte[bitmapStride * rowCount];
                    var sourceRect = new Int32Rect(0, 0, columnCount, rowCount);
                    // ARGB rasters carry their colour in the value itself, so minimum, maximum and
                    // the table are ignored.
                    if (rasterDataType == RasterDataTypes.ARGBByte)
                    {
                        bitmap = CreateBitmapFromARGBByteValues(zValueArray, nullValue);
                    }
                    else
                    {
                        (bitmap, bitmapStride, colorArray, sourceRect, _) = generateBitmapToDrawOn(columnCount, rowCount, PixelFormats.Pbgra32);
                        statsMin = minimum;
                        statsRange = maximum - minimum;

                        //Map values from 0-255
                        byteColorArray = new Color[256];
                        // Slot 0 is transparent and no scaled value below is ever 0, because the
                        // clamp starts at 1. It only keeps the palette aligned with the table
                        // indexes.
                        byteColorArray[0] = Color.FromArgb(0, 0, 0, 0);
                        for (var i = 1; i < 256; i++)
                        {
                            // Slots 1..255 copy the table's channels at the same index, fully
                            // opaque, so the table lookup happens 255 times instead of once per
                            // pixel.
                            byteColorArray[i] = Color.FromArgb(255, (byte)continuousColorTables.ColorTableRed[i], (byte)continuousColorTables.ColorTableGreen[i], (byte)continuousColorTables.ColorTableBlue[i]);
                        }

                        Parallel.For(0, columnCount, x =>
                        {
                            for (var y = 0; y < rowCount; y++)
                            {
                                var d = zValueArray[x, y];
                                if (d == nullValue)
                                {
                                    writeColorToBgraColorArray(_transparentColor, colorArray, x, y, bytesPerPixel, columnCount);
                                    continue;
                                }

                                // Maps the value linearly and clamps it to 1..255, and a flat
                                // range (0) gives the middle index 128. Example: minimum 0,
                                // maximum 100: d = 50 gives 1 + (int)127.0 = 128, d = 100 gives
                                // 255, and d = -10 gives 1 + (int)(-25.4) = -24, which is clamped
                                // to 1.
                                var scaledValue = statsRange == 0.0 ? 128 : Math.Max(1, Math.Min(byteColorArray.Length-1, 1 + (int)(254 * (d - statsMin) / statsRange)));
                                writeColorToBgraColorArray(
                                    byteColorArray[scaledValue],
                                    colorArray, x, y, bytesPerPixel, columnCount);
                            }
                        });

                        // All parallel writes are finished before this runs, because Parallel.For
                        // returns only once every iteration has completed.
                        bitmap.WritePixels(sourceRect, colorArray, bitmapStride, 0);
                        bitmap.Freeze();
                    }

                    return bitmap;
                });
            }
            catch (OutOfMemoryException)
            {
                // Out-of-memory failures, including any that still escape the retry wrapper, are
                // shown without telemetry.
                MessageBoxHelper.Show(Translation._("There was insufficient memory available to complete this operation. Try closing some applications and trying again..."));
            }
            catch (AggregateException ae) when (ae.InnerExceptions.Any())
            {
                // Parallel.For wraps worker exceptions in an AggregateException. The message shows
                // the count and only the first inner message, and telemetry receives the whole
                // aggregate.
                MessageBoxHelper.Show(Translation._("There were {0} errors while attempting to map data.", ae.InnerExceptions.Count) + Environment.NewLine +
                                      ae.InnerExceptions.First().Message);
                Telemetry.TrackException(ae);
            }
            catch (Exception e)
            {

                MessageBoxHelper.Show(Translation._("There was an error while attempting to map data.") + Environment.NewLine +
                                      e.Message);
                Telemetry.TrackException(e);
            }

            // Reached only after one of the catch blocks.
            return null;
        }

        /// <summary>
        /// Creates a 96-dpi WriteableBitmap of the given size and format and returns it with an
        /// empty, tightly packed byte buffer and the full-image rectangle for WritePixels. For the
        /// 32-bit formats used here, bytesPerPixel is 4 and the stride is width * 4 with no
        /// padding.
        /// </summary>
        private static (WriteableBitmap Bitmap, int BitmapStride, byte[] ColorArray, Int32Rect SourceRect, int BytesPerPixel)
            generateBitmapToDrawOn(int pixelWidth, int pixelHeight, PixelFormat format)
        {
            var bitmap = RunWith.RetryIfRunsOutOfMemory(() => new WriteableBitmap(pixelWidth, pixelHeight, 96, 96, format, null));
            // Rounds up to whole bytes: 32 bits gives 4, and 24 bits would give 3.
            var bytesPerPixel = (bitmap.Format.BitsPerPixel + 7) / 8;
            var bitmapStride = bitmap.PixelWidth * bytesPerPixel;
            var colorArray = new byte[bitmapStride * bitmap.PixelHeight];
            var sourceRect = new Int32Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight);
            return (bitmap, bitmapStride, colorArray, sourceRect, bytesPerPixel);
        }

        /// <summary>
        /// Shared read-only value used for null cells. Color is a struct, so every use gets its own
        /// copy.
        /// </summary>
        private static readonly Color _transparentColor = Color.FromArgb(0, 0, 0, 0);

        /// <summary>
        /// Sequential writer: stores B, G, R, A at offset and returns offset + 4 for the next
        /// pixel.
        /// </summary>
        private static int writeColorToColorArray(ByteColor c, byte[] bitmapColorArray, int offset)
        {
            bitmapColorArray[offset++] = c.B;
            bitmapColorArray[offset++] = c.G;
            bitmapColorArray[offset++] = c.R;
            bitmapColorArray[offset++] = c.A;
            return offset;
        }

        private static int writeColorToColorArray(Color c, byte[] bitmapColorArray, int offset)
        {
            bitmapColorArray[offset++] = c.B;
            bitmapColorArray[offset++] = c.G;
            bitmapColorArray[offset++] = c.R;
            bitmapColorArray[offset++] = c.A;
            return offset;
        }

        /// <summary>
        /// Positional writer for row-major BGRA buffers: index = (y * columnCount + x) *
        /// bytesPerPixel. Example: x = 2, y = 1, columnCount = 10, 4 bytes per pixel gives byte 48.
        /// Writes exactly four bytes, so with more than 4 bytes per pixel any further bytes are
        /// left untouched.
        /// </summary>
        private static void writeColorToBgraColorArray(Color color, byte[] bitmapColorArray, int x, int y,
            int bytesPerPixel, int columnCount)
        {
            // Four bytes are written per pixel, so narrower formats are rejected before any write.
            if (bytesPerPixel < 4)
            {
                throw new FormatException("Only images with 4 or more bytes per pixel are currently supported. Please report to support.");
            }

            var index = (y * columnCount + x) * bytesPerPixel;
            bitmapColorArray[index++] = color.B;
            bitmapColorArray[index++] = color.G;
            bitmapColorArray[index++] = color.R;
            bitmapColorArray[index++] = color.A;
        }

        /// <summary>
        /// Same index formula and guard as writeColorToBgraColorArray, for ByteColor values.
        /// </summary>
        private static void writeColorToColorArray(ByteColor color, byte[] bitmapColorArray, int x, int y, int bytesPerPixel, int columnCount)
        {
            if (bytesPerPixel < 4)
            {
                throw new FormatException("Only images with 4 or more bytes per pixel are currently supported. Please report to support.");
            }

            var index = (y * columnCount + x) * bytesPerPixel;
            bitmapColorArray[index++] = color.B;
            bitmapColorArray[index++] = color.G;
            bitmapColorArray[index++] = color.R;
            bitmapColorArray[index++] = color.A;
        }

        /// <summary>
        /// Maps value to a continuous-table index: min gives 1 and min + range gives 255. A
        /// near-zero range gives 128.
        /// </summary>
        public static int ScaledValue(double value, double range, double min)
        {
            // The intermediate is clamped to ±1,000,000 so that Convert.ToInt32 cannot overflow.
            // Convert.ToInt32 rounds halves to even. Example: min 10, range 20, value 20 gives 254
            // * 10 / 20 = 127, so 128; value 5 gives -63.5, which rounds to -64, so -63, and that
            // is later drawn transparent.
            return Math.Abs(range) < 0.0001 
                ? 128 
                : 1 + Convert.ToInt32(Math.Max(-1E+06, Math.Min(1000000, (254 * (value - min))/ range)));
        }

        public static int ScaledValue(double value, DataStatistics stats)
        {
            // Uses the statistics' Range and Minimum.
            return ScaledValue(value, stats.Range, stats.Minimum);
        }

        /// <summary>
        /// Byte rasters skip scaling and use the value plus one directly as the index, so 0 gives 1
        /// and 254 gives 255, while 255 gives 256, which MatchColorToContinuousColorTable draws
        /// transparent. If an exception occurs it is reported and int.MinValue is returned.
        /// </summary>
        public static int ScaledValue(double value, DataStatistics stats, RasterDataTypes rasterDataType)
        {
            var zValue = int.MinValue;
            try
            {
                if (rasterDataType == RasterDataTypes.Byte)
                {
                    zValue = (int)value + 1;
                }
                else
                {
                    zValue = ScaledValue(value, stats);
                }
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                MessageBoxHelper.Show($@"{e.Message} ({value})");
            }

            return zValue;
        }

        #region Draw Images

        /// <summary>
        /// Draws a colour-bar image: every row repeats the same left-to-right sweep through the
        /// continuous table.
        /// </summary>
        public static WriteableBitmap CreateHorizontalGradationalBitmap(int width, int height, ContinuousColorTables continuousColorTables)
        {
            var values = new int[width,height];
            for (var i = 0; i < width; i++)
                {
                    for (var j = 0; j < height; j++)
                    {
                        // Integer division gives values from 0 up to at most 254. Example: width
                        // 510 gives 0 for i = 0 and 1, 127 for i = 255, and 254 for i = 509.
                        // Columns that produce 0 are drawn transparent by
                        // MatchColorToContinuousColorTable.
                        values[i, j] = i*255/width;
                    }
                }

                var z = 0;

                var columnCount = values.GetLength(0);
                var rowCount = values.GetLength(1);

                // The value array is [width, height], so the bitmap is width pixels wide.
                var (bitmap, bitmapStride, colorArray, sourceRect, bytesPerPixel) = generateBitmapToDrawOn(columnCount, rowCount, PixelFormats.Pbgra32);
                for (var y = 0; y < rowCount; y++)
                {
                    for (var x = 0; x < columnCount; x++)
                    {
                        // The values are ints, so this branch never runs. Every row holds the same
                        // gradient.
                        if (double.IsNaN(values[x,y]))
                        {
                            colorArray[z++] = 255;
                            colorArray[z++] = 255;
                            colorArray[z++] = 255;
                            colorArray[z++] = 0;
                            continue;
                        }

                        // Every pixel goes through the positional writer, so z is never advanced
                        // on this path.
                        writeColorToBgraColorArray(
                            MatchColorToContinuousColorTable(continuousColorTables, values[x, y]),
                            colorArray, x, y, bytesPerPixel, columnCount);
                    }
                }

                bitmap.WritePixels(sourceRect, colorArray, bitmapStride, 0);

                bitmap.Freeze();
                return bitmap;
        }

        /// <summary>
        /// Renders without grid lines and converts the result with the ToBitmap extension.
        /// </summary>
        public static System.Drawing.Image Raster2Image(RasterStoreFast rasterStore)
        {
            return Raster2Bitmap(rasterStore).ToBitmap();
        }

        // Raster2Bitmap - convert a RasterStore bitmap, and overlay grid lines and cell values on top of that
        public static WriteableBitmap Raster2Bitmap<T>(T rasterStore, double gridLinesSpacing = 0.0)
            where T : RasterStore, new()
        {
            WriteableBitmap bm;

            // Discrete colours are used when ColorTablesLib accepts the raster's discrete tables,
            // and continuous colours otherwise. Either way, the builders produce one pixel per
            // grid cell.
            if (ColorTablesLib.DiscreteColorTablesAreValid(rasterStore))
            {
                bm = CreateBitmapUsingThematicColors(rasterStore);
            }
            else
            {
                bm = CreateBitmapUsingContinuousColors(rasterStore);
            }

            if (gridLinesSpacing > 0.0)
            {
                // Both builders return frozen bitmaps, which cannot be drawn on, so the overlay
                // works on an unfrozen clone.
                bm = bm.Clone();
                using (var context = bm.GetBitmapContext())
                {
                    // add grid lines and box
                    var scale = 1.0;
                    // Small images are enlarged so that lines and labels fit. When this branch
                    // runs the scale is always at least 2, because at least one ratio exceeds 1
                    // before Math.Ceiling. Example: 200×300 pixels gives max(3.33, 4) = 4,
                    // producing 800×1200.
                    if (bm.PixelWidth < 800 || bm.PixelHeight < 1000)
                    {
                        scale = Math.Ceiling(Math.Max(1000.0 / bm.PixelHeight, 800.0 / bm.PixelWidth));
                        bm = bm.Resize((int)(bm.PixelWidth * scale), (int)(bm.PixelHeight * scale), WriteableBitmapExtensions.Interpolation.Bilinear);
                        gridLinesSpacing *= scale;
                        // Multiplying by the scale keeps gridLinesSpacing positive, so this guard
                        // stops the loops below from running forever.
                        if (gridLinesSpacing <= 0.0)
                        {
                            const string message = "Unable to draw raster due to unexpected condition";
                            throw new InvalidOperationException(message);
                        }
                    }

                    // Each vertical and horizontal line is drawn as segments that meet end to end,
                    // with segment ends at 3500, then ×2, ×3, ×4 and so on. Example: a height of
                    // 10000 gives 0–3500, 3500–7000, then 7000–10000. Images shorter than 3500
                    // pixels get a single segment.
                    var fibonacciMinPixelOffset = 3500;

                    // The pixel step is gridLinesSpacing / CellWidth. Spacing was already
                    // multiplied by the scale and the image has scale pixels per cell, so for
                    // example 10 m spacing, 2 m cells and scale 4 gives a line every 20 pixels.
                    for (double x = 0.0; x < bm.PixelWidth; x += gridLinesSpacing / rasterStore.CellWidth)
                    {
                        var fibonacciNumber = fibonacciMinPixelOffset;
                        var currentGap = 1;
                        var gapStart = 0;
                        while (fibonacciNumber < bm.PixelHeight)
                        {
                            bm.DrawLine((int)x, gapStart, (int)x, fibonacciNumber, Colors.Gray);
                            gapStart = fibonacciNumber;
                            currentGap++;
                            fibonacciNumber *= currentGap;
                        }

                        bm.DrawLine((int)x, gapStart, (int)x, bm.PixelHeight, Colors.Gray);
                    }

                    // The same pixel step, using CellHeight. The <= lets a line fall on y ==
                    // PixelHeight.
                    for (var y = 0.0; y <= bm.PixelHeight; y += gridLinesSpacing / rasterStore.CellHeight)
                    {
                        var fibonacciNumber = fibonacciMinPixelOffset;
                        var currentGap = 1;
                        var gapStart = 0;
                        while (fibonacciNumber < bm.PixelWidth)
                        {
                            bm.DrawLine(gapStart, (int)y, fibonacciNumber, (int)y, Colors.Gray);
                            gapStart = fibonacciNumber;
                            currentGap++;
                            fibonacciNumber *= currentGap;
                        }

                        bm.DrawLine(gapStart, (int)y, bm.PixelWidth, (int)y, Colors.Gray);
                    }

                    // Collects one label per grid-line intersection: the text, and the pixel
                    // position just inside the intersection.
                    var valueStringToXYLocation = new List<(string value, int x, int y)>();
                    // Steps through raster cells rather than pixels: dividing by the scale undoes
                    // the enlargement. Example: 10 m spacing on 2 m cells gives every 5th column
                    // and row. Labels are placed at cell * scale + 1.
                    for (double x = 0.0; x < rasterStore.ColumnCount; x += gridLinesSpacing / scale / rasterStore.CellWidth)
                    {
                        for (double y = 0.0; y < rasterStore.RowCount; y += gridLinesSpacing / scale / rasterStore.CellHeight)
                        {
                            // A RasterStoreFast is read through its indexer, and other stores
                            // through GetGridCellValue.
                            var zValue = (rasterStore as RasterStoreFast)?[(int)x, (int)y] ?? rasterStore.GetGridCellValue((int)x, (int)y);
                            if (zValue != rasterStore.NullValue)
                            {
                                // convert to chosen units, and keep two decimal points
                                zValue = Units.Meters2ChosenLengthUnits(zValue);
                                // F2 uses the current culture, so the decimal separator follows
                                // the user's settings.
                                valueStringToXYLocation.Add((zValue.ToString("F2"), (int)(x * scale) + 1, (int)(y * scale) + 1));
                            }
                        }
                    }

                    if (valueStringToXYLocation.Any())
                    {
                        // This width limit comes from the scaled spacing: for example, spacing 10
                        // at scale 4 gives 40 * 0.5 - 2 = 18.
                        var fontSize = gridLinesSpacing * 0.5 - 2;
                        var fontHeight = 20;
                        GlyphFont font;
                        
                        // Starts at font height 20 and shrinks one step at a time until the widest
                        // label fits the limit or the height reaches 1, so every label uses one
                        // font size.
                        while (true)
                        {
                            font = LetterGlyphTool.GetFont(new PortableFontDesc("Arial", fontHeight,false, false, false));
                            if (valueStringToXYLocation.Max(v => font.GetTextWidth(v.value)) <= fontSize || fontHeight <= 1)
                            {
                                break;
                            }
                            fontHeight--;
                        }

                        foreach (var (lastValue, bmX, bmY) in valueStringToXYLocation)
                        {
                            // The label background is white with alpha 10, nearly transparent, so
                            // the underlying colours stay visible.
                            bm.DrawString(bmX, bmY, Colors.Black, new Color?(Color.FromArgb(10, byte.MaxValue, byte.MaxValue, byte.MaxValue)), font, lastValue);
                        }
                    }
                    else
                    {
                        // Reached when every sampled cell is null. The bitmap is still returned,
                        // with lines but no labels.
                        Telemetry.Error("No values. In Raster2Bitmap");
                    }
                }

                // Refreezes the drawn copy, so the bitmap returned is frozen on both paths.
                bm.Freeze();
            }

            return bm;
        }

        // SaveImageOfRasterStore - convert a RasterStore bitmap and write to a PNG image file
        public static void SaveImageOfRasterStore(
            RasterStoreFast raster,
            double gridLinesSpacing,
            string filename)
        {
            // Passes -1 for both minimum sizes and discards the three outputs.
            SaveImageOfRasterStore(raster, gridLinesSpacing, filename, -1, -1, out _, out _, out _);
        }

        /// <summary>
        /// Convert a RasterStore bitmap with grid lines and value labels, writing it to a PNG image file of a given minimum size in pixels and output the image and image size.
        /// 
        /// The image may not be exactly minWidth * minHeight, since it is being scaled to maintain the bitmap proportions.
        /// </summary>
        /// <param name="rasterStore">raster to be converted</param>
        /// <param name="gridLinesSpacing">grid line spacing in meters</param>
        /// <param name="filename">file to save to</param>
        /// <param name="minWidth">minimum width, in pixels</param>
        /// <param name="minHeight">minimum height, in pixels</param>
        /// <param name="width">width of saved image, in pixels</param>
        /// <param name="height">height of saved image, in pixels</param>
        /// <param name="outputBitmap">final image saved</param>
        public static void SaveImageOfRasterStore(RasterStoreFast rasterStore, double gridLinesSpacing, string filename,
            int minWidth, int minHeight,
            out int width, out int height, out BitmapSource outputBitmap)
        {
            // Scaling and encoding are done by the SaveImage extension.
            var bm = Raster2Bitmap(rasterStore, gridLinesSpacing);
            bm.SaveImage(filename, minWidth, minHeight, out width, out height, out outputBitmap);
        }

        /// <summary>
        /// Ensure z value array does not contain rows or columns that are all null. If so, trim them out.
        /// </summary>
        public static double[,] TrimNullEdges(double[,] zValueArray, ref Point location, ref Size size,
            double cellWidth, double cellHeight, double NullValue)
        {
            // The first index is the column (x) and the second the row (y). Trims run in the order
            // top, bottom, left, right, and each allocates a new array, so later scans see only
            // what remains. location moves right by leftColumns * cellWidth and up by bottomRows *
            // cellHeight, which treats the Y origin as lying at the bottom edge, and size shrinks
            // by every trimmed row and column. An all-null grid ends up as a 0×0 array.
            var columnCount = zValueArray.GetLength(0);
            var rowCount = zValueArray.GetLength(1);

            // are top rows null?
            var topRows = 0;

            // Counts leading rows from y = 0 that hold only null values, stopping at the first row
            // with any non-null cell.
            for (var y = 0; y < rowCount; y++)
            {
                var isAllNull = true;
                for (var x = 0; x < columnCount; x++)
                {
                    if (zValueArray[x, y] != NullValue)
                    {
                        isAllNull = false;
                        break;
                    }
                }

                if (isAllNull)
                {
                    topRows++;
                }
                else
                {
                    break;
                }
            }

            // rowCount is refreshed after each row trim so the following loops stay inside the
            // smaller array.
            if (topRows > 0)
            {
                zValueArray = trimTopNullEdge(zValueArray, topRows);
                rowCount = zValueArray.GetLength(1);
            }

            // are bottom rows null?
            var bottomRows = 0;

            // Counts trailing all-null rows from the last index upward. After an all-null top trim
            // there are no rows left, so this finds none.
            for (var y = rowCount - 1; y >= 0; y--)
            {
                var isAllNull = true;
                for (var x = 0; x < columnCount; x++)
                {
                    if (zValueArray[x, y] != NullValue)
                    {
                        isAllNull = false;
                        break;
                    }
                }

                if (isAllNull)
                {
                    bottomRows++;
                }
                else
                {
                    break;
                }
            }

            if (bottomRows > 0)
            {
                zValueArray = trimBottomNullEdge(zValueArray, bottomRows);
                rowCount = zValueArray.GetLength(1);
            }

            // are left columns null?
            var leftColumns = 0;

            // Column scans cover only the rows that remain, so a column counts as null based on
            // the retained rows alone.
            for (var x = 0; x < columnCount; x++)
            {
                var isAllNull = true;
                for (var y = 0; y < rowCount; y++)
                {
                    if (zValueArray[x, y] != NullValue)
                    {
                        isAllNull = false;
                        break;
                    }
                }

                if (isAllNull)
                {
                    leftColumns++;
                }
                else
                {
                    break;
                }
            }

            if (leftColumns > 0)
            {
                zValueArray = trimLeftNullEdge(zValueArray, leftColumns);
                columnCount = zValueArray.GetLength(0);
            }

            // are right columns null?
            var rightColumns = 0;

            // Counts all-null columns from the right. After the left trim has taken every column
            // of an empty grid, there are none left to count.
            for (var x = columnCount - 1; x >= 0; x--)
            {
                var isAllNull = true;
                for (var y = 0; y < rowCount; y++)
                {
                    if (zValueArray[x, y] != NullValue)
                    {
                        isAllNull = false;
                        break;
                    }
                }

                if (isAllNull)
                {
                    rightColumns++;
                }
                else
                {
                    break;
                }
            }

            if (rightColumns > 0)
            {
                zValueArray = trimRightNullEdge(zValueArray, rightColumns);
                columnCount = zValueArray.GetLength(0);
            }

            // reset origin
            location = new Point(
                location.X + leftColumns * cellWidth,
                location.Y + bottomRows * cellHeight);

            // reset size
            size = new Size(
                size.Width - leftColumns * cellWidth - rightColumns * cellWidth,
                size.Height - bottomRows * cellHeight - topRows * cellHeight);

            return zValueArray;
        }

        /// <summary>
        /// Copies rows rowsToRemove onward into a smaller array. Example: 10 rows with 3 removed
        /// keeps source rows 3–9 as rows 0–6.
        /// </summary>
        private static double[,] trimTopNullEdge(double[,] zValueArray, int rowsToRemove)
        {
            var columnCount = zValueArray.GetLength(0);
            var rowCount = zValueArray.GetLength(1);
            var newZValueArray = new double[columnCount, rowCount - rowsToRemove];

            for (var y = rowsToRemove; y < rowCount; y++)
            {
                for (var x = 0; x < columnCount; x++)
                {
                    newZValueArray[x, y - rowsToRemove] = zValueArray[x, y];
                }
            }

            return newZValueArray;
        }

        /// <summary>
        /// Keeps the first rowCount - rowsToRemove rows at the same indexes.
        /// </summary>
        private static double[,] trimBottomNullEdge(double[,] zValueArray, int rowsToRemove)
        {
            var columnCount = zValueArray.GetLength(0);
            var rowCount = zValueArray.GetLength(1);
            var newZValueArray = new double[columnCount, rowCount - rowsToRemove];

            for (var y = 0; y < rowCount - rowsToRemove; y++)
            {
                for (var x = 0; x < columnCount; x++)
                {
                    newZValueArray[x, y] = zValueArray[x, y];
                }
            }

            return newZValueArray;
        }

        /// <summary>
        /// Copies columns columnsToRemove onward, shifting them left by that amount.
        /// </summary>
        private static double[,] trimLeftNullEdge(double[,] zValueArray, int columnsToRemove)
        {
            var columnCount = zValueArray.GetLength(0);
            var rowCount = zValueArray.GetLength(1);
            var newZValueArray = new double[columnCount - columnsToRemove, rowCount];

            for (var x = columnsToRemove; x < columnCount; x++)
            {
                for (var y = 0; y < rowCount; y++)
                {
                    newZValueArray[x - columnsToRemove, y] = zValueArray[x, y];
                }
            }

            return newZValueArray;
        }

        /// <summary>
        /// Keeps the first columnCount - columnsToRemove columns at the same indexes.
        /// </summary>
        private static double[,] trimRightNullEdge(double[,] zValueArray, int columnsToRemove)
        {
            var columnCount = zValueArray.GetLength(0);
            var rowCount = zValueArray.GetLength(1);
            var newZValueArray = new double[columnCount - columnsToRemove, rowCount];

            for (var x = 0; x < columnCount - columnsToRemove; x++)
            {
                for (var y = 0; y < rowCount; y++)
                {
                    newZValueArray[x, y] = zValueArray[x, y];
                }
            }

            return newZValueArray;
        }

        /// <summary>
        /// Convert RasterStore bitmap to latitude/longitude.
        /// </summary>
        /// <typeparam name="T">RasterStore type</typeparam>
        /// <param name="rasterStore">RasterStore object</param>
        /// <param name="north">Northern latitude</param>
        /// <param name="south">Southern latitude</param>
        /// <param name="west">Western longitude</param>
        /// <param name="east">Eastern longitude</param>
        /// <returns>PNG image of the converted bitmap.</returns>
        public static MemoryStream GetLlBitmapFromRasterStore<T>(this T rasterStore,
            out double north, out double south, out double west, out double east)
            where T : RasterStore, new()
        {
            // The converter builds a lat/lon grid from the raster and reports its bounds. The
            // bounds are copied into the outputs before rendering.
            var grid = new UtmGrid2LlGridNew();

            grid.CreateGrid(rasterStore, true);

            north = grid.MaxLat;
            south = grid.MinLat;
            west = grid.MinLon;
            east = grid.MaxLon;

            WriteableBitmap bmp;

            // Rendering uses grid.LlGrid, so the image matches the converted grid's size. Discrete
            // tables are first turned into a continuous table.
            if (ColorTablesLib.DiscreteColorTablesAreValid(rasterStore))
            {
                bmp = CreateBitmapUsingThematicColorsConvertedToContinuousColors(
                    grid.LlGrid,
                    rasterStore.NullValue,
                    rasterStore.ZStatistics,
                    rasterStore.ColorTableList,
                    rasterStore.RasterDataType);
            }
            else
            {
                bmp = CreateBitmapUsingContinuousColors(
                    grid.LlGrid,
                    rasterStore.NullValue,
                    rasterStore.ZStatistics,
                    rasterStore.ContinuousColorTable,
                    rasterStore.RasterDataType);
            }

            // The caller owns the returned stream, which holds PNG data, and must dispose it.
            var m = new MemoryStream();
            bmp.PngEncoder().Save(m);

            return m;
        }


        /// <summary>
        /// Convert a bitmap of Lat/Lon coordinates to UTM coordinates, returning the transformed bitmap and its extent in UTM, given the UTM coordinate system.
        /// </summary>
        /// <param name="sourceBitmap">Bitmap to convert.</param>
        /// <param name="extentLl">Envelope of the bitmap to convert, in Lat/Lon.</param>
        /// <param name="utmZone"></param>
        /// <param name="utmNS"></param>
        /// <param name="rotation">Cartesian system rotation from East in degrees, where a positive rotation makes the Y-axis point West. Angle must be between -90 and 90. See https://en.wikipedia.org/wiki/Rotation_of_axes_(coordinate_geometry) for more information.</param> 
        /// <returns>Transformed bitmap and its extent in UTM coordinates.</returns>
        public static (BitmapSource src, Rect extentUtm) TransformLlBitmapToUtm(this BitmapSource sourceBitmap, Rect extentLl, int utmZone, string utmNS, double rotation = 0)
        {
            // Both checks run before any geometry, so bad arguments fail without partial work.
            if (sourceBitmap == null)
            {
                throw new ArgumentNullException(nameof(sourceBitmap));
            }

            if (string.IsNullOrEmpty(utmNS))
            {
                throw new ArgumentException($"'{nameof(utmNS)}' cannot be null or empty.", nameof(utmNS));
            }

            // The extent's centre serves as the pivot for both the extent conversion and the
            // per-pixel rotation below.
            var ramPoint = extentLl.GetCenter();
            var extentUtm = extentLl.ConvertToUtm(utmZone, utmNS, ramPoint, rotation);

            // We need to estimate the pixel size for the final overlay image, which might not be the same pixel size 
            // in the lat/long projection.

            // Estimate how large a pixel is in degrees in the source image
            var deltaLat = extentLl.Width / sourceBitmap.PixelWidth;
            // deltaLat is the extent's width (X) per source pixel, and deltaLon is its height (Y)
            // per source pixel, both in the extent's units.
            var deltaLon = extentLl.Height / sourceBitmap.PixelHeight;

            

            // Estimate how large a pixel is in meters for the final image 
            var deltaEast = extentUtm.Width / sourceBitmap.PixelWidth;
            // Metres per pixel if the UTM extent kept the source's pixel counts.
            var deltaNorth = extentUtm.Height / sourceBitmap.PixelHeight;

            // Output pixels are square, using the coarser of the two sizes, floored at the
            // minimum. Example: a 1000×500 m extent on a 200×200 image gives 5 and 2.5, so 5 m and
            // a 200×100 output.
            var finalPixelSize = Math.Max(MINIMUM_OVERLAY_PIXEL_SIZE_METERS, Math.Max(deltaEast, deltaNorth));
            var finalPixelCenter = 0.5 * finalPixelSize;
            
            // Calculate the dimensions for the final image in pixels
            int finalImageWidth = (int)Math.Round(extentUtm.Width / finalPixelSize);
            // Rounding can make the output extent differ from extentUtm by up to half a pixel on
            // each axis.
            int finalImageHeight = (int)Math.Round(extentUtm.Height / finalPixelSize);

            // Create the destination bitmap
            var finalStride = (finalImageWidth * sourceBitmap.Format.BitsPerPixel + 7) / 8;
            // The output uses the source's pixel format, so its bytes can be copied straight
            // across.
            var finalPixels = new byte[finalStride * finalImageHeight];

            // Extract the source pixels into an array
            var sourceStride = (sourceBitmap.PixelWidth * sourceBitmap.Format.BitsPerPixel + 7) / 8;
            var sourcePixels = new byte[sourceBitmap.PixelHeight * sourceStride];

            // The source must expose pixels that CopyPixels can read with this stride.
            sourceBitmap.CopyPixels(sourcePixels, sourceStride, 0);

            // Whole bytes per pixel. The copy loops below assume formats of at least 8 bits.
            var bytesPerPixel = sourceBitmap.Format.BitsPerPixel / 8;

            // Transform the image
            for (int y = 0; y < finalImageHeight; ++y)
            {
                // Each output row starts at its stride offset, and the inner loop advances by
                // bytesPerPixel per pixel.
                var finalOffset = y * finalStride;

                for (int x = 0; x < finalImageWidth; ++x)
                {
                    // Project the specified, final bitmap pixel center into lat/long
                    var utm = CoordsConvert.ConvertUtmToLl(
                        new Point(extentUtm.X + x * finalPixelSize + finalPixelCenter, extentUtm.Bottom - y * finalPixelSize - finalPixelCenter),
                        utmZone, utmNS);

                    // utm holds the lat/lon point returned by ConvertUtmToLl. With a non-zero
                    // rotation it is turned about the extent centre by the negated angle before
                    // sampling.
                    var ll = rotation == 0 ? utm : SphericalCoordCalcs.HaversineRotatePointAroundPoint(utm, ramPoint, -rotation);

                    // Translate the lat/long point into the source bitmap's pixel coordinates
                    var sourceX = (int)Math.Round((ll.X - extentLl.X) / deltaLat - 0.5);
                    // Nearest-neighbour lookup: a point inside source pixel i gives a value in (i
                    // - 0.5, i + 0.5), which rounds to i. Y is measured down from Bottom (Y +
                    // Height), so source row 0 is the extent's highest latitude.
                    var sourceY = (int)Math.Round((extentLl.Bottom - ll.Y) / deltaLon - 0.5);

                    // If we are in bounds, extract the pixel from the source bitmap.
                    if ((sourceX >= 0) && (sourceX < sourceBitmap.PixelWidth) && (sourceY >= 0) && (sourceY < sourceBitmap.PixelHeight))
                    {
                        // Byte offset of the chosen source pixel, row by stride and column by
                        // bytesPerPixel.
                        var sourceOffset = sourceY * sourceStride + bytesPerPixel * sourceX;

                        for (int byteIndex = 0; byteIndex < bytesPerPixel; ++byteIndex)
                        {
                            finalPixels[finalOffset++] = sourcePixels[sourceOffset++];
                        }
                    }
                    else
                    {
                        // Otherwise, set the color to transparent
                        for (int byteIndex = 0; byteIndex < bytesPerPixel; ++byteIndex)
                        {
                            // Out-of-range pixels are filled with 255 bytes, which is opaque white
                            // in 32-bit BGRA, and later made transparent.
                            finalPixels[finalOffset++] = 255;
                        }
                    }
                }
            }

            // The image goes through System.Drawing so that MakeTransparent can be applied, and is
            // then converted back.
            var img = System.Windows.Media.Imaging.BitmapSource.Create(finalImageWidth, finalImageHeight, sourceBitmap.DpiX, sourceBitmap.DpiY, sourceBitmap.Format, sourceBitmap.Palette, finalPixels, finalStride).ToBitmap();
            
            // Every opaque white pixel becomes transparent, including any that came from the
            // source itself.
            img.MakeTransparent((System.Drawing.Color.FromArgb(255, 255, 255, 255)));

            var ret = img.ToBitmapSource();
            // Freezing lets the result be handed to other threads.
            ret.Freeze();

            return (ret, extentUtm);
        }
        
        /// <summary>
        /// Convert a bitmap in one UTM coordinate system to another UTM coordinate system, returning the transformed bitmap and its extent in the destination UTM coordinate system.
        /// </summary>
        /// <param name="sourceBitmap">Bitmap to convert.</param>
        /// <param name="sourceExtentUtm">Envelope of the bitmap to convert, in source UTM coordinates</param>
        /// <param name="sourceUtmZone"></param>
        /// <param name="sourceUtmNs"></param>
        /// <param name="destUtmZone"></param>
        /// <param name="destUmNs"></param>
        /// <returns>Transformed bitmap and its extent in UTM coordinates.</returns>
        public static (BitmapSource src, Rect extentUtm) TransformUtmBitmapToDifferentUtm(BitmapSource sourceBitmap, Rect sourceExtentUtm, int sourceUtmZone, string sourceUtmNs, int destUtmZone, string destUmNs)
        {
            // The three checks run before any conversion.
            if (sourceBitmap == null)
            {
                throw new ArgumentNullException(nameof(sourceBitmap));
            }

            if (string.IsNullOrEmpty(sourceUtmNs))
            {
                throw new ArgumentException($"'{nameof(sourceUtmNs)}' cannot be null or empty.", nameof(sourceUtmNs));
            }

            if (string.IsNullOrEmpty(destUmNs))
            {
                throw new ArgumentException($"'{nameof(destUmNs)}' cannot be null or empty.", nameof(destUmNs));
            }

            // What is the spatial extent of the requested grid in UTM coordinates?
            var llEnvelope = sourceExtentUtm.ConvertToLL(sourceUtmZone, sourceUtmNs);
            // The source extent is converted to lat/lon and then into the destination zone, giving
            // the output's extent.
            var extentUtm = llEnvelope.ConvertToUtm(destUtmZone, destUmNs);

            // We need to estimate the pixel size for the final overlay image, which might not be the same pixel size 
            // in the lat/long projection.

            // Estimate how large a pixel is in meters for the original image 
            var deltaEasting = sourceExtentUtm.Width / sourceBitmap.PixelWidth;
            // Metres per pixel of the source in its own zone, used to turn sampled points back
            // into source pixels.
            var deltaNorthing = sourceExtentUtm.Height / sourceBitmap.PixelHeight;

            // Estimate how large a pixel is in meters for the final image 
            var deltaEastingFinal = extentUtm.Width / sourceBitmap.PixelWidth;
            var deltaNorthingFinal = extentUtm.Height / sourceBitmap.PixelHeight;

            // Output pixel size uses the destination extent over the source's pixel counts,
            // floored at the minimum, exactly as in TransformLlBitmapToUtm.
            var finalPixelSize = Math.Max(MINIMUM_OVERLAY_PIXEL_SIZE_METERS, Math.Max(deltaEastingFinal, deltaNorthingFinal));
            var finalPixelCenter = 0.5 * finalPixelSize;

            // Calculate the dimensions for the final image in pixels
            int finalImageWidth = (int)Math.Round(extentUtm.Width / finalPixelSize);
            int finalImageHeight = (int)Math.Round(extentUtm.Height / finalPixelSize);

            // Create the destination bitmap
            var finalStride = (finalImageWidth * sourceBitmap.Format.BitsPerPixel + 7) / 8;
            var finalPixels = new byte[finalStride * finalImageHeight];

            // Extract the source pixels into an array
            var sourceStride = (sourceBitmap.PixelWidth * sourceBitmap.Format.BitsPerPixel + 7) / 8;
            var sourcePixels = new byte[sourceBitmap.PixelHeight * sourceStride];

            sourceBitmap.CopyPixels(sourcePixels, sourceStride, 0);

            var bytesPerPixel = sourceBitmap.Format.BitsPerPixel / 8;

            // Transform the image
            for (int y = 0; y < finalImageHeight; ++y)
            {
                var finalOffset = y * finalStride;

                for (int x = 0; x < finalImageWidth; ++x)
                {
                    // Project the specified, final bitmap pixel center into lat/long
                    var ll = CoordsConvert.ConvertUtmToLl(
                        new Point(extentUtm.X + x * finalPixelSize + finalPixelCenter, extentUtm.Bottom - y * finalPixelSize - finalPixelCenter), destUtmZone, destUmNs);

                    // Each output pixel centre is taken from the destination zone to lat/lon and
                    // then into the source zone, so the mapping is computed backwards for every
                    // pixel.
                    var utm = CoordsConvert.ConvertLlToUtm(ll, sourceUtmZone, sourceUtmNs);


                    // Translate the source UTM point into the source bitmap's pixel coordinates

                    var sourceX = (int)Math.Round((utm.X - sourceExtentUtm.X) / deltaEasting - 0.5);
                    // Uses the same rounding and top-down row order as in TransformLlBitmapToUtm,
                    // measured in source metres.
                    var sourceY = (int)Math.Round((sourceExtentUtm.Bottom - utm.Y) / deltaNorthing - 0.5);

                    // If we are in bounds, extract the pixel from the source bitmap.
                    if ((sourceX >= 0) && (sourceX < sourceBitmap.PixelWidth) && (sourceY >= 0) && (sourceY < sourceBitmap.PixelHeight))
                    {
                        var sourceOffset = sourceY * sourceStride + bytesPerPixel * sourceX;

                        for (int byteIndex = 0; byteIndex < bytesPerPixel; ++byteIndex)
                        {
                            finalPixels[finalOffset++] = sourcePixels[sourceOffset++];
                        }
                    }
                    else
                    {
                        // Otherwise, set the color to black
                        for (int byteIndex = 0; byteIndex < bytesPerPixel; ++byteIndex)
                        {
                            finalPixels[finalOffset++] = 0;
                        }
                    }
                }
            }

            // The result is not frozen, and out-of-range pixels stay zero-filled.
            var ret = System.Windows.Media.Imaging.BitmapSource.Create(finalImageWidth, finalImageHeight, sourceBitmap.DpiX, sourceBitmap.DpiY, sourceBitmap.Format, sourceBitmap.Palette, finalPixels, finalStride);
            return (ret, extentUtm);
        }

        /// <summary>
        /// Builds a raster from an image. Gray32Float keeps its float values, Gray8 keeps its byte
        /// values with 0 becoming null, and any other format is stored as packed colour integers
        /// marked ARGBByte.
        /// </summary>
        public static RasterStoreFast ToRasterStore(this BitmapSource image, Rect envelope, int utmZone, string utmNs)
        {
            RasterStoreFast raster = new RasterStoreFast
            {
                RasterDataType = RasterDataTypes.Double,

                UTMNS = utmNs,
                UTMZone = utmZone,
                Envelope = envelope,
                ContinuousColorTable = ColorTablesLib.DefaultThermalContinuousColorTable()
            };
            // Stored values keep the data type Double and the thermal continuous table set in the
            // initializer.
            if (image.Format == PixelFormats.Gray32Float)
            {
                raster.Grid = GetPixelsAsNumbers(image);
            }
            else if (image.Format == PixelFormats.Gray8)
            {
                raster.Grid = GetPixelsAsNumbers(image);
                // In Gray8 images a value of 0 is treated as no data.
                GridHelpers.ReplaceValueInPlace(raster.Grid, 0, raster.NullValue);
            }
            else 
            {
                // Every other format is read as BGRA, then a garbage collection is forced before
                // the [width, height] grid is allocated.
                var pixels = GetPixels(image);
                raster.RasterDataType = RasterDataTypes.ARGBByte;
                GC.Collect();
                var width = image.PixelWidth;
                var height = image.PixelHeight;
                double[,] grid = raster.Grid = new double[width, height];

                for (var rowIndex = 0; rowIndex < height; ++rowIndex)
                {
                    var rowOffset = rowIndex * width;
                    for (var columnIndex = 0; columnIndex < width; ++columnIndex)
                    {
                        var pixel = pixels[rowOffset + columnIndex];
                        // Fully transparent pixels become null, and any other alpha is stored as
                        // opaque.
                        if (pixel.Alpha == 0)
                        {
                            grid[columnIndex, rowIndex] = raster.NullValue;
                        }
                        else
                        {  //Colors are reverted to BGRA, not RGBA 
                            // On a little-endian machine these bytes read as the int 0xFFRRGGBB
                            // (negative because the top byte is 255), which
                            // CreateBitmapFromARGBByteValues decodes back into the same R, G, B.
                            var colorAsBgra = new[] { pixel.Blue, pixel.Green, pixel.Red, (byte)255 };
                            grid[columnIndex, rowIndex] = BitConverter.ToInt32(colorAsBgra, 0);
                        }
                    }
                }
            }
            return raster;
        }
        
        /// <summary>
        /// A single pixel's channels, as unpacked by GetPixels.
        /// </summary>
        public struct PixelColor
        {
            public byte Red;
            public byte Green;
            public byte Blue;
            public byte Alpha;
        }

        /// <summary>
        /// Returns one PixelColor per pixel in row-major order, with length width * height.
        /// </summary>
        public static PixelColor[] GetPixels(BitmapSource bitmap)
        {
            if (bitmap.Format == PixelFormats.Gray32Float)
            {
                bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Gray32Float, null, 0.0);
            }

            // Any format other than Bgra32 is converted first, so the copy always reads 4 bytes
            // per pixel in B, G, R, A order.
            if (bitmap.Format != PixelFormats.Bgra32)
            {
                bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            }

            var width = bitmap.PixelWidth;
            var height = bitmap.PixelHeight;
            var bitsPerPixel = bitmap.Format.BitsPerPixel; //Bgra32 is 32, Gray32Float 32.0   

            var bytesPerPixel = bitsPerPixel / 8;

            var stride = (width * bitsPerPixel + 7) / 8;

            var pixels = new byte[stride * height];
            // Bgra32 has a stride of width * 4, so this length equals width * height.
            var colorPixels = new PixelColor[pixels.Length/bytesPerPixel];

            bitmap.CopyPixels(pixels, stride, 0);

            // Each iteration reads bytes i*4 to i*4+3 and writes only element i.
            Parallel.For(0, colorPixels.Length, i =>
            {
                var c = new byte[] { 255, 255, 255, 255 };
                if (bytesPerPixel == 3)
                {
                    Buffer.BlockCopy(pixels, i * 4, c, 0, 3);
                }
                else
                {
                    Buffer.BlockCopy(pixels, i * 4, c, 0, 4);
                }

                colorPixels[i] = new PixelColor()
                {
                    Red = c[2],
                    Green = c[1],
                    Blue = c[0],
                    Alpha = c[3]
                };
            });


            return colorPixels;
        }

        /// <summary>
        /// Reads single-channel images into a [width, height] grid of numbers and rejects every
        /// other format.
        /// </summary>
        public static double[,] GetPixelsAsNumbers(BitmapSource bitmapSource)
        {
            if (bitmapSource.Format != PixelFormats.Gray32Float && bitmapSource.Format != PixelFormats.Gray8)
            {
                throw new Exception("The bitmap must be formatted as PixelFormats.Gray32Float or PixelFormats.Gray8");
            }
                
            var width = bitmapSource.PixelWidth;
            var height = bitmapSource.PixelHeight;
            var bitsPerPixel = bitmapSource.Format.BitsPerPixel; //Gray32Float 32.0, Gray8 8.0
            var bytesPerPixel = bitsPerPixel / 8;

            var stride = (width * bitsPerPixel + 7) / 8;

            var pixels = new byte[stride * height];
            var numberPixels = new double[width,height];

            bitmapSource.CopyPixels(pixels, stride, 0);

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    if (bitmapSource.Format == PixelFormats.Gray32Float)
                    {
                        // Each pixel is a 4-byte float at its row's stride offset plus x * 4.
                        numberPixels[x,y] = BitConverter.ToSingle(pixels, y * stride + x * 4);
                    }
                    else
                    {
                        // Each pixel is one byte, read as 0–255.
                        numberPixels[x,y] = pixels[y * stride + x];
                    }
                }
            }

            return numberPixels;
        }

        /// <summary>
        /// Resize a bitmap. See https://stackoverflow.com/questions/4199956/resizing-bitmapsource-in-wpf/30149885#30149885 for more information.
        /// </summary>
        /// <param name="img">The bitmap to resize.</param>
        /// <param name="oldExtent">The extent of <paramref name="img"/>.</param>
        /// <param name="newPixelSize">The number of world units per new pixel in <paramref name="newExtent"/>. This may be smaller than the original pixel size.</param>
        /// <param name="newExtent">The extent of the output bitmap.</param>
        /// <returns>The resized bitmap.</returns>
        public static RenderTargetBitmap Resize(this BitmapSource img, Rect oldExtent, double newPixelSize, Rect newExtent)
        {
            // Draws img into a canvas covering newExtent at newPixelSize world units per pixel,
            // placed where oldExtent falls inside it. Example: old X = 100, new X = 80, pixel size
            // 2 gives an x offset of 10, and a 200-unit-wide old extent is drawn 100 wide.
            var targetVisual = new DrawingVisual();
            using (var targetContext = targetVisual.RenderOpen())
            {
                var newRect = new Rect((oldExtent.X - newExtent.X) / newPixelSize, (oldExtent.Y - newExtent.Y) / newPixelSize, oldExtent.Width / newPixelSize, oldExtent.Height / newPixelSize);
                // Runs quickly but has low image quality
                targetContext.DrawImage(img, newRect);
            }

            // The canvas size rounds up, so a partial pixel at the edge still gets a full pixel.
            // It uses img's DPI and Pbgra32.
            var target = new RenderTargetBitmap((int)Math.Ceiling(newExtent.Width / newPixelSize), (int)Math.Ceiling(newExtent.Height / newPixelSize), img.DpiX, img.DpiY, PixelFormats.Pbgra32);
            target.Render(targetVisual);

            return target;
        }

        /// <summary>
        /// Resize a bitmap. See https://stackoverflow.com/questions/4199956/resizing-bitmapsource-in-wpf/30149885#30149885 for more information.
        /// </summary>
        /// <param name="img">The bitmap to resize.</param>
        /// <param name="oldExtent">The extent of <paramref name="img"/>.</param>
        /// <param name="newExtent">The extent of the output bitmap.</param>
        /// <returns>The resized bitmap.</returns>
        public static RenderTargetBitmap ResizeByScreenCoordinate(this BitmapSource img, Rect oldExtent, Rect newExtent)
        {
            // Same approach without scaling: extents are already in pixel units, and the image is
            // offset by the gap between the two bottom-left corners.
            var targetVisual = new DrawingVisual();
            using (var targetContext = targetVisual.RenderOpen())
            {
                // Math.Abs makes the offset non-negative whichever corner lies further out.
                // Example: corners at (30, 40) and (10, 70) give an offset of (20, 30).
                var distX = Math.Abs(oldExtent.BottomLeft.X - newExtent.BottomLeft.X);
                var distY = Math.Abs(oldExtent.BottomLeft.Y - newExtent.BottomLeft.Y);
                var newRect = new Rect ( distX, distY, oldExtent.Width, oldExtent.Height);
                targetContext.DrawImage(img, newRect);
            }

            // The canvas is newExtent rounded up to whole pixels, and anything outside it is cut
            // off.
            var target = new RenderTargetBitmap((int)Math.Ceiling(newExtent.Width), (int)Math.Ceiling(newExtent.Height), img.DpiX, img.DpiY, PixelFormats.Pbgra32);
            target.Render(targetVisual);

            return target;
        }
        
        
        /// <summary>
        /// Rotates a <see cref="System.Drawing.Bitmap"/> by the specified angle.
        /// </summary>
        /// <param name="b">The <see cref="System.Drawing.Bitmap"/> to rotate.</param>
        /// <param name="Angle">The angle, in degrees, to rotate the <see cref="System.Drawing.Bitmap"/>. Note that this is Clockwise!</param>
        /// <returns>A new Bitmap that contains the rotated image.</returns>
        /// <seealso href="https://stackoverflow.com/a/25819091"/>
        public static System.Drawing.Bitmap Rotate(this System.Drawing.Bitmap b, float Angle)
        {
            // Rotates about the image centre into a new bitmap just large enough for the rotated
            // corners. The input is left unchanged. Example: 100×50 turned 90 degrees gives
            // 50×100.
            var Half_Width = b.Width / 2f;
            var Half_Height = b.Height / 2f;

            // The corners are rotated by the negated angle in radians to find the bounding box,
            // matching the clockwise on-screen turn done by RotateTransform below.
            var Rot = -(float)(Angle / 180.000 * Math.PI);

            // The corners of the image
            System.Drawing.PointF[] corners = { new System.Drawing.PointF(-Half_Width, -Half_Height), new System.Drawing.PointF(Half_Width, -Half_Height), new System.Drawing.PointF(Half_Width, Half_Height), new System.Drawing.PointF(-Half_Width, Half_Height) };

            // Rotate the corners
            for (var i = 0; i < 4; i++)
            {
                var org = corners[i];
                var rot = new System.Drawing.PointF((float)(org.X * Math.Cos(Rot) - org.Y * Math.Sin(Rot)), (float)(org.X * Math.Sin(Rot) + org.Y * Math.Cos(Rot)));
                corners[i] = rot;
            }

            // Minimum and maximum of the four rotated corners give the bounding box.
            var minimum_x = corners[0].X;
            var maximum_x = minimum_x;
            var minimum_y = corners[0].Y;
            var maximum_y = minimum_y;
            for (var i = 1; i < 4; i++)
            {
                var pt = corners[i];
                minimum_x = Math.Min(minimum_x, pt.X);
                maximum_x = Math.Max(maximum_x, pt.X);
                minimum_y = Math.Min(minimum_y, pt.Y);
                maximum_y = Math.Max(maximum_y, pt.Y);
            }

            // Width and height of the bounding box, rounded up when the bitmap is created.
            var output_size = new System.Drawing.SizeF(maximum_x - minimum_x, maximum_y - minimum_y);

            var new_bmp = new System.Drawing.Bitmap((int)Math.Ceiling(output_size.Width), (int)Math.Ceiling(output_size.Height));
            {
                using (var g = System.Drawing.Graphics.FromImage(new_bmp))
                {
                    // The transforms take effect in reverse order: the source is first centred on
                    // the origin, then rotated by Angle, then moved to the middle of the output.
                    g.TranslateTransform(output_size.Width / 2f, output_size.Height / 2f);
                    g.RotateTransform(Angle);
                    g.TranslateTransform(-(b.Width / 2f), -(b.Height / 2f));
                    g.DrawImage(b, 0, 0);
                }
            }

            return new_bmp;
        }


        // Open file currently indended for .tiff format
        public static WriteableBitmap LoadImage(string filename)
        {
            // Both checks run before any file is opened.
            if (string.IsNullOrWhiteSpace(filename))
            {
                throw new ArgumentException($"Parameter was null or empty", nameof(filename));
            }

            if (!File.Exists(filename))
            {
                throw new FileNotFoundException($"File doesn't exist ({filename})");
            }

            WriteableBitmap src;

            // The extension test ignores case. .tif and .tiff use the TIFF decoder and keep only
            // the first frame in its stored pixel format.
            if (Path.GetExtension(filename).ToUpperInvariant() == ".TIFF" || Path.GetExtension(filename).ToUpperInvariant() == ".TIF")
            {
                var filestream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                var img = new TiffBitmapDecoder(
                        filestream, BitmapCreateOptions.PreservePixelFormat,
                        BitmapCacheOption.Default).Frames[0];

                // Copying into a WriteableBitmap gives a bitmap of the same size and format.
                src = new WriteableBitmap(img);
            }
            else
            {
                // Open attached image.
                var originalSource = new BitmapImage();
                // Any other file is loaded through BitmapImage from a relative or absolute URI.
                originalSource.BeginInit();
                originalSource.UriSource = new Uri(filename, UriKind.RelativeOrAbsolute);
                originalSource.EndInit();

                src = new WriteableBitmap(originalSource);
            }


            // The loaded image is frozen before it is returned.
            src.Freeze();
            return src;
        }

        /// <summary>
        /// Encodes the bitmap as PNG and returns the bytes.
        /// </summary>
        public static byte[] BitmapToByteArray(System.Drawing.Bitmap bitmap)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Decodes the bytes, then applies System.Drawing's default-colour MakeTransparent to the
        /// result.
        /// </summary>
        public static System.Drawing.Bitmap ByteArrayToBitmap(byte[] byteArray)
        {
            using (var ms = new MemoryStream(byteArray))
            {
                var bitmap = new System.Drawing.Bitmap(ms);
                bitmap.MakeTransparent();

                return bitmap;
            }
        }

        /// <summary>
        /// Round-trips through BMP encoding into a MemoryStream to get a GDI+ bitmap.
        /// </summary>
        public static System.Drawing.Bitmap SourceToBitmap(BitmapSource bitmapsource)
        {
            System.Drawing.Bitmap bitmap;
            using (var ms = new MemoryStream())
            {
                var encoder = new BmpBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapsource));
                encoder.Save(ms);
                bitmap = new System.Drawing.Bitmap(ms);
            }

            return bitmap;
        }

        public static BitmapSource BitmapToSource(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap allocates a GDI handle, which is released once the source is created.
            var hBitmap = bitmap.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                                hBitmap,
                                IntPtr.Zero,
                                System.Windows.Int32Rect.Empty,
                                BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                // Runs even when the conversion throws, so the GDI handle is always released.
                DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// gdi32 import used only to free the handle that GetHbitmap returns.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        #endregion
    }
}
