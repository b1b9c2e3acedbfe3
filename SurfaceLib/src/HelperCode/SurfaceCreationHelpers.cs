/*
 * Turns closed outlines of points into a raster mask on a grid of square cells of side pixelSize,
 * paired with the grid-aligned rectangle the mask covers. Each outline is filled by scanline:
 * every non-horizontal edge records where it crosses the centre of each cell row, and the sorted
 * crossings are paired into filled runs. Several outlines are rasterised in parallel into their
 * own rectangles, then copied into one shared rectangle. In that copy, a cell set by an even
 * number of masks ends cleared, so an outline inside another cuts a hole. Mask bits are row-major,
 * and row 0 is the row with the highest Y.
 */
using Microsoft.ApplicationInsights.DataContracts;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommonLib;
using TopoLib.MatrixMath;

namespace SurfaceLib.HelperCode
{
    public static class SurfaceCreationHelpers
    {
        /// <summary>
        /// Returns the combined rectangle and mask for all boundaries, each padded by padding
        /// before its rectangle is snapped to the grid.
        /// </summary>
        internal static KeyValuePair<Rect, BitArray> getEnvelopesAndMask(IEnumerable<IEnumerable<Point>> boundaries, double pixelSize, double padding)
        {
            double lowestTopLeftX = double.MaxValue;
            double lowestTopLeftY = double.MaxValue;
            double highestBottomRightX = double.MinValue;
            double highestBottomRightY = double.MinValue;

            List<KeyValuePair<Rect, BitArray>> dimensionsAndMasks = new List<KeyValuePair<Rect, BitArray>>();
            // Boundaries are rasterised concurrently and added under a lock, so the list order
            // does not follow the input order; the sort below sets the order.
            Parallel.ForEach(boundaries, (boundary) => {
                KeyValuePair<Rect, BitArray> dimensionsAndMask = getEnvelopeAndMask(boundary, pixelSize, padding);
                lock (dimensionsAndMasks) { dimensionsAndMasks.Add(dimensionsAndMask); }
            });

            // A single boundary returns its own rectangle and mask unchanged, skipping the copy
            // into a shared grid.
            if (dimensionsAndMasks.Count == 1) return dimensionsAndMasks[0];

            foreach (KeyValuePair<Rect, BitArray> dimensionAndMask in dimensionsAndMasks)
            {
                // Grows the shared rectangle to cover every per-boundary rectangle.
                lowestTopLeftX = Math.Min(lowestTopLeftX, dimensionAndMask.Key.X);
                lowestTopLeftY = Math.Min(lowestTopLeftY, dimensionAndMask.Key.Y);
                highestBottomRightX = Math.Max(highestBottomRightX, dimensionAndMask.Key.X + dimensionAndMask.Key.Width);
                highestBottomRightY = Math.Max(highestBottomRightY, dimensionAndMask.Key.Y + dimensionAndMask.Key.Height);
            }

            //round values...
            lowestTopLeftX = Math.Floor(lowestTopLeftX / pixelSize) * pixelSize;
            // Each per-boundary rectangle is already on the grid, so this snapping keeps the
            // shared origin a whole number of cells from each of them.
            lowestTopLeftY = Math.Floor(lowestTopLeftY / pixelSize) * pixelSize;
            highestBottomRightX = Math.Ceiling(highestBottomRightX / pixelSize) * pixelSize;
            highestBottomRightY = Math.Ceiling(highestBottomRightY / pixelSize) * pixelSize;

            Rect dimension = new Rect(lowestTopLeftX, lowestTopLeftY, highestBottomRightX - lowestTopLeftX, highestBottomRightY - lowestTopLeftY);

            //do one comparision so we know that the islands are always bigger then the lakes.
            dimensionsAndMasks.Sort(compareBitArraysByTrueCountDesc);

            // Mask cells are taken from the largest filled area down to the smallest, following
            // the count comparison above.
            BitArray mask = UnionBitMasks(dimension, pixelSize, dimensionsAndMasks);
            return new KeyValuePair<Rect, BitArray>(dimension, mask);
        }

        /// <summary>
        /// Counts set bits in each mask and returns -1 when x has more, so List.Sort puts masks
        /// with more filled cells first.
        /// </summary>
        private static int compareBitArraysByTrueCountDesc(KeyValuePair<Rect, BitArray> x, KeyValuePair<Rect, BitArray> y)
        {
            int xCount = 0;
            for (int i = 0; i < x.Value.Count; i++) xCount += x.Value[i] == true ? 1 : 0;
            int yCount = 0;
            for (int i = 0; i < y.Value.Count; i++) yCount += y.Value[i] == true ? 1 : 0;
            return xCount > yCount ? -1 : xCount < yCount ? 1 : 0;
        }

        /// <summary>
        /// The envelope must contain every rectangle in dimensionsAndMasks and be aligned to the
        /// same grid; otherwise the offsets below fall outside unionMask.
        /// </summary>
        public static BitArray UnionBitMasks(Rect envelope, double pixelSize, List<KeyValuePair<Rect, BitArray>> dimensionsAndMasks)
        {
            int dimensionRows = Convert.ToInt32(envelope.Height / pixelSize);
            int dimensionCols = Convert.ToInt32(envelope.Width / pixelSize);

            BitArray unionMask = new BitArray(dimensionRows * dimensionCols);

            foreach (var dimensionsAndMask in dimensionsAndMasks)
                {
                    int columns = Convert.ToInt32(dimensionsAndMask.Key.Width / pixelSize);
                    int rows = Convert.ToInt32(dimensionsAndMask.Key.Height / pixelSize);

                    int xOffset = Convert.ToInt32((dimensionsAndMask.Key.X - envelope.X) / pixelSize);
                    // Rows are counted down from the top edge, matching the scanline masks.
                    // Example: envelope Y 0, height 10; sub-rectangle Y 4, height 3 with pixelSize
                    // 1 gives yOffset 10 - 7 = 3.
                    int yOffset = Convert.ToInt32((envelope.Y + envelope.Height - (dimensionsAndMask.Key.Y + dimensionsAndMask.Key.Height)) / pixelSize);

                    for (int x = 0; x < columns; x++)
                    {
                        for (int y = 0; y < rows; y++)
                        {
                            // i indexes the source mask with its own column count; j indexes the
                            // same cell in the shared mask, shifted by both offsets.
                            int i = y * columns + x;
                            int j = (y + yOffset) * dimensionCols + xOffset + x;

                            bool isPointInShape = dimensionsAndMask.Value[i];
                            // A cell already set by an earlier mask is cleared, so the result is
                            // the exclusive-or of all masks.
                            if (unionMask[j] && isPointInShape) unionMask[j] = false;
                            else if (isPointInShape) unionMask[j] = true;
                        }
                    }
                }
            return unionMask;
        }

        /// <summary>
        /// Example: points spanning X 2.3 to 7.6 with padding 1 and pixelSize 2 give X bounds
        /// floor(1.3/2)*2 = 0 and ceil(8.6/2)*2 = 10.
        /// </summary>
        private static KeyValuePair<Rect, BitArray> getEnvelopeAndMask(IEnumerable<Point> boundary, double pixelSize, double padding)
        {
            double lowestTopLeftX = double.MaxValue;
            double lowestTopLeftY = double.MaxValue;
            double highestBottomRightX = double.MinValue;
            double highestBottomRightY = double.MinValue;

            //find the lowest and highest x,y
            foreach (Point p in boundary)
            {
                lowestTopLeftX = Math.Min(lowestTopLeftX, p.X);
                lowestTopLeftY = Math.Min(lowestTopLeftY, p.Y);
                highestBottomRightX = Math.Max(highestBottomRightX, p.X);
                highestBottomRightY = Math.Max(highestBottomRightY, p.Y);
            }

            lowestTopLeftX = Math.Floor((lowestTopLeftX - padding) / pixelSize) * pixelSize;
            lowestTopLeftY = Math.Floor((lowestTopLeftY - padding) / pixelSize) * pixelSize;
            highestBottomRightX = Math.Ceiling((highestBottomRightX + padding) / pixelSize) * pixelSize;
            highestBottomRightY = Math.Ceiling((highestBottomRightY + padding) / pixelSize) * pixelSize;

            Rect dimension = new Rect(lowestTopLeftX, lowestTopLeftY, highestBottomRightX - lowestTopLeftX, highestBottomRightY - lowestTopLeftY);

            // Passing a copy keeps the closing point that the scanline may append out of the
            // caller's sequence.
            BitArray mask = GetBitMaskFromBoundaryUsingScanline(boundary.ToList(), dimension, pixelSize);
            return new KeyValuePair<Rect, BitArray>(dimension, mask);
        }

        /// <summary>
        /// Same as the padded helper above, but with no padding, and it hands the caller's list
        /// straight to the scanline.
        /// </summary>
        public static KeyValuePair<Rect, BitArray> GetDimensionsAndMask(List<System.Windows.Point> boundary, double pixelSize)
        {
            double lowestTopLeftX = double.MaxValue;
            double lowestTopLeftY = double.MaxValue;
            double highestBottomRightX = double.MinValue;
            double highestBottomRightY = double.MinValue;

            //find the lowest and highest x,y
            for (int i = 0; i < boundary.Count; i++)
            {
                lowestTopLeftX = Math.Min(lowestTopLeftX, boundary[i].X);
                lowestTopLeftY = Math.Min(lowestTopLeftY, boundary[i].Y);
                highestBottomRightX = Math.Max(highestBottomRightX, boundary[i].X);
                highestBottomRightY = Math.Max(highestBottomRightY, boundary[i].Y);
            }

            lowestTopLeftX = Math.Floor(lowestTopLeftX / pixelSize) * pixelSize;
            lowestTopLeftY = Math.Floor(lowestTopLeftY / pixelSize) * pixelSize;
            highestBottomRightX = Math.Ceiling(highestBottomRightX / pixelSize) * pixelSize;
            highestBottomRightY = Math.Ceiling(highestBottomRightY / pixelSize) * pixelSize;

            Rect dimension = new Rect(lowestTopLeftX, lowestTopLeftY, highestBottomRightX - lowestTopLeftX, highestBottomRightY - lowestTopLeftY);

            BitArray mask = GetBitMaskFromBoundaryUsingScanline(boundary, dimension, pixelSize);

            return new KeyValuePair<Rect, BitArray>(dimension, mask);
        }

        /// <summary>
        /// Fills each cell whose centre lies inside the outline, using the even-odd rule on
        /// cell-centre crossings. The mask has round(height/pixelSize) rows and
        /// round(width/pixelSize) columns.
        /// </summary>
        public static BitArray GetBitMaskFromBoundaryUsingScanline(List<System.Windows.Point> boundary, Rect envelope, double pixelSize)
        {
            if (boundary.Count == 0) throw new InvalidOperationException("Failed to make boundary mask, boundary doesn't exist.");
            if (pixelSize < 0) throw new InvalidOperationException(string.Format("Failed to make boundary mask, pixel size can't be negative({0}).", pixelSize));
            if (envelope.Height < 0 || envelope.Width < 0) throw new InvalidOperationException(string.Format("Failed to make boundary mask, envelope size can't be negative.({0},{1},{2},{3})", envelope.X, envelope.Y, envelope.Height, envelope.Width));
            // A negative origin is only logged; the mask is still built.
            if (envelope.X < 0 || envelope.Y < 0) Telemetry.TrackTrace($"Invaild envelope : {envelope.X},{envelope.Y},{envelope.Height},{envelope.Width}", SeverityLevel.Information);

            int rows = Convert.ToInt32(envelope.Height / pixelSize);
            int columns = Convert.ToInt32(envelope.Width / pixelSize);

            BitArray mask = new BitArray(rows * columns);

            // An open ring is closed by appending its first point to the list passed in, so the
            // caller's list grows by one.
            if (boundary[0].X != boundary[boundary.Count - 1].X ||
                boundary[0].Y != boundary[boundary.Count - 1].Y)
                boundary.Add(boundary[0]);

            Dictionary<int, List<double>> xIntercepts = new Dictionary<int, List<double>>();
            for (int i = 0; i < boundary.Count - 1; i++)
            {
                // Horizontal edges never cross a row centre and are skipped.
                if (boundary[i].Y != boundary[i + 1].Y)
                {
                    Point topPoint = boundary[i].Y < boundary[i + 1].Y ? boundary[i] : boundary[i + 1];
                    Point bottomPoint = boundary[i].Y < boundary[i + 1].Y ? boundary[i + 1] : boundary[i];

                    double top = topPoint.Y;
                    double bottom = bottomPoint.Y;

                    // Example: envelope Y 0, pixelSize 1, edge from Y 1.2 to 3.7: first 1.5,
                    // firstRow 1, number (4 - 0.5 - 1.5) = 2, so row centres 1.5, 2.5 and 3.5 are
                    // tested.
                    double first = envelope.Y + Math.Floor((top - envelope.Y) / pixelSize) * pixelSize + pixelSize / 2.0;
                    int firstRow = Convert.ToInt32(Math.Floor((top - envelope.Y) / pixelSize));
                    int number = Convert.ToInt32((envelope.Y + Math.Ceiling((bottom - envelope.Y) / pixelSize) * pixelSize - pixelSize / 2.0 - first) / pixelSize);

                    for (int j = 0; j <= number; j++)
                    {
                        double yVal = first + j * pixelSize;
                        // The test excludes the top end and includes the bottom end, so a vertex
                        // shared by two edges is counted once for a row centre passing through it.
                        if (yVal > top && yVal <= bottom)
                        {
                            // Rows are keyed by their whole index counted up from the envelope's
                            // lower edge; the lookup below uses the same index.
                            int rowKey = firstRow + j;
                            if (!xIntercepts.ContainsKey(rowKey)) xIntercepts.Add(rowKey, new List<double> { });
                            xIntercepts[rowKey].Add(getMidPointOfIntersectedColumn(topPoint, bottomPoint, yVal, envelope, pixelSize));
                        }
                    }
                }
            }

            for (int y = 0; y < rows; y++)
            {
                // Mask row 0 is the row with the highest Y, so keys are read from the top row
                // down.
                int rowKey = rows - 1 - y;
                if (xIntercepts.ContainsKey(rowKey))
                {
                    List<double> intersectedColumns = xIntercepts[rowKey];
                    intersectedColumns.Sort();
                    // Crossings pair up into in and out points; an odd count means the ring did
                    // not close as a loop on this row.
                    if (intersectedColumns.Count % 2 != 0) throw new Exception("Something is wrong with this set of x intercepts!");
                    int numSegments = intersectedColumns.Count / 2;
                    for (int i = 0; i < numSegments; i++)
                    {
                        double start = intersectedColumns[2 * i];
                        // Runs cover columns from the start crossing up to, but not including, the
                        // end crossing. Example: X 0, pixelSize 1, crossings 2.5 and 5.5 fill
                        // columns 2, 3 and 4.
                        int numSpaces = Convert.ToInt32((intersectedColumns[2 * i + 1] - start) / pixelSize);
                        int startingIndex = y * columns + Convert.ToInt32((start - envelope.X - pixelSize / 2.0) / pixelSize);
                        for (int j = 0; j < numSpaces; j++)
                            mask[startingIndex + j] = true;
                    }
                }
            }

            return mask;
        }

        private static double getMidPointOfIntersectedColumn(Point point1, Point point2, double yVal, Rect envelope, double pixelSize)
        {
            double xVal = point1.X + ((point2.X - point1.X) * (yVal - point1.Y) / (point2.Y - point1.Y));
            // Snaps the crossing to the nearest grid line, rounding halves away from zero, then
            // shifts by half a cell. Example: X 0, pixelSize 1: 2.4 gives 2.5 and 2.6 gives 3.5.
            return envelope.X + Math.Round((xVal - envelope.X) / pixelSize, MidpointRounding.AwayFromZero) * pixelSize + (pixelSize / 2.0);
        }
    }
}
