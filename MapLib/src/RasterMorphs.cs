using CommonLib.HelperCode;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MapLib
{
    /// <summary>
    /// Operations on grids and rasters: cell and map position conversion, value lookups,
    /// resampling, footprints, rotation, polygon scans and zoning. Grids are [column, row] with
    /// row 0 along the top of the envelope; a cell's position is its centre.
    /// </summary>
    public static class RasterMorphs
    {
        #region Positions

        public static Point GridPoint2UTM(double cellWidth, double cellHeight, double envelopeX, double envelopeY, double envelopeWidth, double envelopeHeight, int x, int y)
        {
            return new Point(envelopeX + (x + 0.5) * cellWidth, envelopeY + envelopeHeight - (y + 0.5) * cellHeight);
        }

        public static Point GridPoint2UTM(double cellWidth, double cellHeight, Rect envelope, int x, int y)
        {
            return GridPoint2UTM(cellWidth, cellHeight, envelope.X, envelope.Y, envelope.Width, envelope.Height, x, y);
        }

        public static Point GridPoint2UTM(double cellWidth, double cellHeight, Rect envelope, Point<int> gridPoint)
        {
            return GridPoint2UTM(cellWidth, cellHeight, envelope, gridPoint.X, gridPoint.Y);
        }

        public static Point GridPoint2UTM(this double[,] grid, Rect envelope, int x, int y)
        {
            return GridPoint2UTM(envelope.Width / grid.GetLength(0), envelope.Height / grid.GetLength(1), envelope, x, y);
        }

        public static Point GridPoint2UTM(this RasterStore raster, int x, int y)
        {
            return GridPoint2UTM(raster.CellWidth, raster.CellHeight, raster.Envelope, x, y);
        }

        public static Point GridPoint2UTM(this RasterStore raster, Point<int> gridPoint)
        {
            return GridPoint2UTM(raster, gridPoint.X, gridPoint.Y);
        }

        /// <summary>
        /// The column and row of the cell holding the point; it may lie outside the grid.
        /// </summary>
        public static Point<int> UTM2GridPoint(this RasterStore raster, Point utmPoint)
        {
            return new Point<int>((int)Math.Floor((utmPoint.X - raster.Envelope.X) / raster.CellWidth),
                (int)Math.Floor((raster.Envelope.Y + raster.Envelope.Height - utmPoint.Y) / raster.CellHeight));
        }

        /// <summary>
        /// The cell holding the point. A point on the right or bottom edge belongs to the last
        /// column or row; anything else outside gives false.
        /// </summary>
        private static bool tryGetCell(int columns, int rows, Rect envelope, double x, double y, out int column, out int row)
        {
            double cellWidth = envelope.Width / columns;
            double cellHeight = envelope.Height / rows;
            column = x == envelope.X + envelope.Width ? columns - 1 : (int)Math.Floor((x - envelope.X) / cellWidth);
            row = y == envelope.Y ? rows - 1 : (int)Math.Floor((envelope.Y + envelope.Height - y) / cellHeight);
            return column >= 0 && row >= 0 && column < columns && row < rows;
        }

        /// <summary>
        /// True where the cell is outside the grid, null, on the grid edge or next to a null
        /// cell.
        /// </summary>
        public static bool IsOnBoundry(RasterStore raster, Point<int> gridPoint)
        {
            var grid = raster.Grid;
            int columns = raster.ColumnCount;
            int rows = raster.RowCount;
            if (!GridHelpers.IsInbounds(grid, gridPoint) || grid[gridPoint.X, gridPoint.Y] == raster.NullValue)
            {
                return true;
            }
            if (gridPoint.X == 0 || gridPoint.Y == 0 || gridPoint.X == columns - 1 || gridPoint.Y == rows - 1)
            {
                return true;
            }
            return GridHelpers.GridTouchesANullValueCell(grid, columns, rows, gridPoint.X, gridPoint.Y, raster.NullValue);
        }

        #endregion

        #region Value lookups

        /// <summary>
        /// The value of the cell holding the point, or nullValue outside the grid.
        /// </summary>
        public static double GetRasterValue(this double[,] grid, Rect envelope, double nullValue, double x, double y)
        {
            if (grid == null || !tryGetCell(grid.GetLength(0), grid.GetLength(1), envelope, x, y, out int column, out int row))
            {
                return nullValue;
            }
            return grid[column, row];
        }

        /// <summary>
        /// The value of the cell holding the point, or null outside the grid or on a null cell.
        /// </summary>
        public static double? GetRasterValue(RasterStore raster, double x, double y)
        {
            double value = GetRasterValue(raster.Grid, raster.Envelope, raster.NullValue, x, y);
            return value == raster.NullValue ? (double?)null : value;
        }

        /// <summary>
        /// Bilinear interpolation between the four cell centres around the point. A point on a
        /// null cell or outside the grid gives nullValue. Where some of the four are null or off
        /// the grid, the others are weighted alone, or with allowPartialQuad false the value of
        /// the cell holding the point is returned.
        /// </summary>
        public static double GetRasterValueClosestQuad(double[,] grid, Rect envelope, double nullValue, double x, double y, bool allowPartialQuad = true)
        {
            if (grid == null)
            {
                return nullValue;
            }
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            if (!tryGetCell(columns, rows, envelope, x, y, out int column, out int row) || grid[column, row] == nullValue)
            {
                return nullValue;
            }
            double fx = (x - envelope.X) / (envelope.Width / columns) - 0.5;
            double fy = (envelope.Y + envelope.Height - y) / (envelope.Height / rows) - 0.5;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            double tx = fx - x0;
            double ty = fy - y0;
            double weightSum = 0;
            double valueSum = 0;
            bool complete = true;
            for (int i = 0; i < 4; i++)
            {
                int cx = x0 + (i & 1);
                int cy = y0 + (i >> 1);
                double weight = ((i & 1) == 1 ? tx : 1 - tx) * ((i >> 1) == 1 ? ty : 1 - ty);
                if (cx < 0 || cy < 0 || cx >= columns || cy >= rows || grid[cx, cy] == nullValue)
                {
                    complete = false;
                    continue;
                }
                weightSum += weight;
                valueSum += weight * grid[cx, cy];
            }
            if ((!complete && !allowPartialQuad) || weightSum <= 0)
            {
                return grid[column, row];
            }
            return valueSum / weightSum;
        }

        public static double GetRasterValueClosestQuad(this RasterStore raster, Point point)
        {
            return GetRasterValueClosestQuad(raster.Grid, raster.Envelope, raster.NullValue, point.X, point.Y);
        }

        public static double GetRasterValueClosestQuad(this RasterStore raster, XYZPoint point)
        {
            return GetRasterValueClosestQuad(raster.Grid, raster.Envelope, raster.NullValue, point.X, point.Y);
        }

        /// <summary>
        /// Linear interpolation on the triangle of cell centres around the point; each square of
        /// four centres is split along the diagonal from its top left to its bottom right. A
        /// point on a null (or unselected) cell gives nullValue; where a corner of the triangle
        /// has no value, the value of the cell holding the point is returned.
        /// </summary>
        public static double GetRasterValueClosestTriangle(double[,] grid, Rect envelope, double cellSize, double nullValue, double x, double y, BitArray selection = null)
        {
            if (grid == null)
            {
                return nullValue;
            }
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            Func<int, int, bool> hasValue = (cx, cy) => cx >= 0 && cy >= 0 && cx < columns && cy < rows && grid[cx, cy] != nullValue
                && (selection == null || cy * columns + cx >= selection.Length || selection[cy * columns + cx]);
            if (!tryGetCell(columns, rows, envelope, x, y, out int column, out int row) || !hasValue(column, row))
            {
                return nullValue;
            }
            double fx = (x - envelope.X) / cellSize - 0.5;
            double fy = (envelope.Y + envelope.Height - y) / cellSize - 0.5;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            double tx = fx - x0;
            double ty = fy - y0;
            if (tx >= ty)
            {
                if (!hasValue(x0, y0) || !hasValue(x0 + 1, y0) || !hasValue(x0 + 1, y0 + 1))
                {
                    return grid[column, row];
                }
                return grid[x0, y0] + tx * (grid[x0 + 1, y0] - grid[x0, y0]) + ty * (grid[x0 + 1, y0 + 1] - grid[x0 + 1, y0]);
            }
            if (!hasValue(x0, y0) || !hasValue(x0, y0 + 1) || !hasValue(x0 + 1, y0 + 1))
            {
                return grid[column, row];
            }
            return grid[x0, y0] + ty * (grid[x0, y0 + 1] - grid[x0, y0]) + tx * (grid[x0 + 1, y0 + 1] - grid[x0, y0 + 1]);
        }

        public static double GetRasterValueClosestTriangle(RasterStore raster, double x, double y)
        {
            return GetRasterValueClosestTriangle(raster.Grid, raster.Envelope, raster.CellWidth, raster.NullValue, x, y);
        }

        /// <summary>
        /// Mean of the non-null cells in a kernelSize square centred on the cell holding the
        /// point; nullValue when that cell is null or outside the grid.
        /// </summary>
        public static double GetRasterValueKernelAveraged(double[,] grid, Rect envelope, double nullValue, double x, double y, int kernelSize)
        {
            if (grid == null)
            {
                return nullValue;
            }
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            if (!tryGetCell(columns, rows, envelope, x, y, out int column, out int row) || grid[column, row] == nullValue)
            {
                return nullValue;
            }
            int half = Math.Max(0, kernelSize / 2);
            double sum = 0;
            int count = 0;
            for (int cx = Math.Max(0, column - half); cx <= Math.Min(columns - 1, column + half); cx++)
            {
                for (int cy = Math.Max(0, row - half); cy <= Math.Min(rows - 1, row + half); cy++)
                {
                    if (grid[cx, cy] != nullValue)
                    {
                        sum += grid[cx, cy];
                        count++;
                    }
                }
            }
            return sum / count;
        }

        /// <summary>
        /// Samples the surface every cell width along a line of the given width through the
        /// point, on the bearing angle, and returns the weighted straight-line fit at the point.
        /// Samples nearer the point weigh more. Falls back to the bilinear value when fewer than
        /// two samples have data.
        /// </summary>
        public static double GetRasterValueInlineRegressionWeighted(RasterStore raster, Point point, double angle, double width)
        {
            double centre = GetRasterValueClosestQuad(raster, point);
            if (centre == raster.NullValue)
            {
                return centre;
            }
            double step = raster.CellWidth;
            double halfWidth = width / 2;
            int steps = (int)Math.Floor(halfWidth / step);
            double sw = 0, swd = 0, swz = 0, swdd = 0, swdz = 0;
            int samples = 0;
            for (int i = -steps; i <= steps; i++)
            {
                double distance = i * step;
                double value = GetRasterValueClosestQuad(raster, GeoCalcs.MovePoint(point, angle, distance));
                if (value == raster.NullValue)
                {
                    continue;
                }
                double weight = 1 - Math.Abs(distance) / (halfWidth + step);
                sw += weight;
                swd += weight * distance;
                swz += weight * value;
                swdd += weight * distance * distance;
                swdz += weight * distance * value;
                samples++;
            }
            double denominator = sw * swdd - swd * swd;
            if (samples < 2 || denominator == 0)
            {
                return centre;
            }
            double slope = (sw * swdz - swd * swz) / denominator;
            return (swz - slope * swd) / sw;
        }

        #endregion

        #region Copies, footprints and resampling

        public static T Clone<T>(T raster) where T : RasterStore, new()
        {
            return raster.CopyTo(new T(), raster.GetGrid());
        }

        /// <summary>
        /// A copy of the raster, of the same kind, holding the grid passed, or a copy of its own
        /// grid when none is.
        /// </summary>
        public static RasterStore Clone(RasterStore raster, double[,] grid)
        {
            return raster.CopyTo(raster is RasterStoreFast ? new RasterStoreFast() : new RasterStore(), grid ?? raster.GetGrid());
        }

        /// <summary>
        /// True when the envelope's corners and size are whole multiples of the cell size.
        /// </summary>
        public static bool EnvelopeIsAcceptable(Rect envelope, double cellSize)
        {
            return GridHelpers.NumberIsAMultipleOfGridCellSize(envelope.X, cellSize)
                && GridHelpers.NumberIsAMultipleOfGridCellSize(envelope.Y, cellSize)
                && GridHelpers.NumberIsAMultipleOfGridCellSize(envelope.Width, cellSize)
                && GridHelpers.NumberIsAMultipleOfGridCellSize(envelope.Height, cellSize);
        }

        /// <summary>
        /// Moves the raster in place onto the envelope with cells of cellSize, sampling the old
        /// grid at each new cell centre.
        /// </summary>
        public static void ResetFootprint(RasterStore raster, Rect envelope, double cellSize)
        {
            var grid = GridHelpers.ResampleGridToNewEnvelope(raster.Grid, raster.Envelope, raster.NullValue, envelope, cellSize);
            raster.Envelope = new Rect(envelope.X, envelope.Y, grid.GetLength(0) * cellSize, grid.GetLength(1) * cellSize);
            raster.Grid = grid;
        }

        /// <summary>
        /// A copy of the raster on the smallest envelope of whole cells of cellSize that covers
        /// it.
        /// </summary>
        public static T NormalizeFootprint<T>(T raster, double cellSize) where T : RasterStore, new()
        {
            var result = raster.CopyTo(new T(), raster.Grid);
            ResetFootprint(result, GridHelpers.GetAcceptableEnvelopeBasedonEnvelope(raster.Envelope, cellSize), cellSize);
            return result;
        }

        /// <summary>
        /// A copy of the raster with cells of cellSize on a whole-cell envelope, interpolated
        /// bilinearly; the raster itself when it already has that footprint.
        /// </summary>
        public static T ResampleRasterStore<T>(T raster, double cellSize) where T : RasterStore, new()
        {
            if (!GridHelpers.ResampleGridInterpolated(raster.Grid, raster.Envelope, raster.NullValue, cellSize, out double[,] grid, out Rect envelope))
            {
                return raster;
            }
            var result = raster.CopyTo(new T(), grid);
            result.Envelope = envelope;
            return result;
        }

        /// <summary>
        /// A copy of the raster over the larger envelope, with the new cells null.
        /// </summary>
        public static T GetPaddedSurface<T>(this T raster, Rect envelope) where T : RasterStore, new()
        {
            var grid = GridHelpers.GetPaddedGrid(raster.Grid, raster.Envelope, envelope, raster.NullValue);
            var result = raster.CopyTo(new T(), grid);
            result.Envelope = new Rect(envelope.X, envelope.Y, grid.GetLength(0) * raster.CellWidth, grid.GetLength(1) * raster.CellHeight);
            return result;
        }

        /// <summary>
        /// One raster over the envelope, with the cells of the first raster; each cell takes its
        /// value from the first raster that has data at the cell centre.
        /// </summary>
        public static RasterStoreFast MergeRasters(Rect envelope, IEnumerable<RasterStoreFast> rasters)
        {
            var sources = rasters.ToList();
            if (sources.Count == 0)
            {
                return null;
            }
            var first = sources[0];
            double cellSize = first.CellWidth;
            int columns = (int)Math.Round(envelope.Width / cellSize);
            int rows = (int)Math.Round(envelope.Height / cellSize);
            var grid = GridHelpers.InitializeGridWithValue(columns, rows, first.NullValue);
            Parallel.For(0, columns, x =>
            {
                for (int y = 0; y < rows; y++)
                {
                    var centre = GridPoint2UTM(cellSize, cellSize, envelope, x, y);
                    foreach (var source in sources)
                    {
                        var value = GetRasterValue(source, centre.X, centre.Y);
                        if (value.HasValue)
                        {
                            grid[x, y] = value.Value;
                            break;
                        }
                    }
                }
            });
            var result = first.CopyTo(new RasterStoreFast(), grid);
            result.Envelope = new Rect(envelope.X, envelope.Y, columns * cellSize, rows * cellSize);
            return result;
        }

        /// <summary>
        /// A raster over both envelopes, with the cells of the first, each cell combining the two
        /// values found at its centre: combine(value1, null1, value2, null2), where a raster with
        /// no data there passes its null value. The result uses the second raster's null value.
        /// </summary>
        public static RasterStoreFast UnionRasters(RasterStore raster1, RasterStore raster2, Func<double, double, double, double, double> combine)
        {
            double cellSize = raster1.CellWidth;
            var envelope = Rect.Union(raster1.Envelope, raster2.Envelope);
            int columns = (int)Math.Round(envelope.Width / cellSize);
            int rows = (int)Math.Round(envelope.Height / cellSize);
            var grid = new double[columns, rows];
            Parallel.For(0, columns, x =>
            {
                for (int y = 0; y < rows; y++)
                {
                    var centre = GridPoint2UTM(cellSize, cellSize, envelope, x, y);
                    double value1 = GetRasterValue(raster1.Grid, raster1.Envelope, raster1.NullValue, centre.X, centre.Y);
                    double value2 = GetRasterValue(raster2.Grid, raster2.Envelope, raster2.NullValue, centre.X, centre.Y);
                    grid[x, y] = combine(value1, raster1.NullValue, value2, raster2.NullValue);
                }
            });
            var result = raster1.CopyTo(new RasterStoreFast(), grid);
            result.NullValue = raster2.NullValue;
            result.Envelope = new Rect(envelope.X, envelope.Y, columns * cellSize, rows * cellSize);
            return result;
        }

        /// <summary>
        /// Smooths the raster's grid with a box mean of kernelWidth cells, replacing it when done.
        /// </summary>
        public static Task ApplyGridSmooth(RasterStoreFast raster, int kernelWidth, ProgressChangedEventHandler progressChanged)
        {
            return Task.Run(() =>
            {
                raster.Grid = GridHelpers.SmoothGrid(raster.Grid, raster.NullValue, kernelWidth, progressChanged);
            });
        }

        #endregion

        #region Rotation

        /// <summary>
        /// The grid turned anticlockwise by angle degrees about the envelope centre, on cells of
        /// the same size covering the turned envelope; values are interpolated bilinearly.
        /// </summary>
        public static double[,] RotateGrid(double[,] grid, Rect envelope, double angle, double nullValue, out Rect rotatedEnvelope)
        {
            var centre = new Point(envelope.X + envelope.Width / 2, envelope.Y + envelope.Height / 2);
            var corners = GeoCalcs.RotatePointsAroundPoint(new[] { envelope.TopLeft, envelope.TopRight, envelope.BottomLeft, envelope.BottomRight }, centre, angle);
            double cellWidth = envelope.Width / grid.GetLength(0);
            double cellHeight = envelope.Height / grid.GetLength(1);
            int columns = (int)Math.Ceiling((corners.Max(p => p.X) - corners.Min(p => p.X)) / cellWidth);
            int rows = (int)Math.Ceiling((corners.Max(p => p.Y) - corners.Min(p => p.Y)) / cellHeight);
            rotatedEnvelope = new Rect(centre.X - columns * cellWidth / 2, centre.Y - rows * cellHeight / 2, columns * cellWidth, rows * cellHeight);
            var rotated = GridHelpers.InitializeGridWithValue(columns, rows, nullValue);
            RotateGridInto(grid, envelope, ref rotated, rotatedEnvelope, angle, nullValue, false, true);
            return rotated;
        }

        /// <summary>
        /// Fills the destination grid from the source turned by angle degrees (anticlockwise, or
        /// clockwise with doNegativeRotation) about the source envelope's centre. Only cells that
        /// hold data in the destination are written; a null destination is created first.
        /// </summary>
        public static void RotateGridInto(double[,] source, Rect sourceEnvelope, ref double[,] destination, Rect destinationEnvelope, double angle, double nullValue, bool doNegativeRotation = false)
        {
            RotateGridInto(source, sourceEnvelope, ref destination, destinationEnvelope, angle, nullValue, doNegativeRotation, false);
        }

        private static void RotateGridInto(double[,] source, Rect sourceEnvelope, ref double[,] destination, Rect destinationEnvelope, double angle, double nullValue, bool doNegativeRotation, bool fillNullCells)
        {
            var centre = new Point(sourceEnvelope.X + sourceEnvelope.Width / 2, sourceEnvelope.Y + sourceEnvelope.Height / 2);
            if (destination == null)
            {
                double cellSize = sourceEnvelope.Width / source.GetLength(0);
                destination = GridHelpers.InitializeGridBasedonEnvelope(destinationEnvelope, nullValue, cellSize);
                fillNullCells = true;
            }
            var target = destination;
            // The source value at a destination cell is found by turning the cell back.
            double backAngle = doNegativeRotation ? angle : -angle;
            int columns = target.GetLength(0);
            int rows = target.GetLength(1);
            Parallel.For(0, columns, x =>
            {
                for (int y = 0; y < rows; y++)
                {
                    if (!fillNullCells && target[x, y] == nullValue)
                    {
                        continue;
                    }
                    var at = GeoCalcs.RotatePointAroundPoint(GridPoint2UTM(target, destinationEnvelope, x, y), centre, backAngle);
                    target[x, y] = GetRasterValueClosestQuad(source, sourceEnvelope, nullValue, at.X, at.Y);
                }
            });
        }

        #endregion

        #region Polygons and masks

        /// <summary>
        /// The cells whose centres lie inside the polygon, found row by row from the crossings of
        /// the row's centre line with the polygon's edges.
        /// </summary>
        private static IEnumerable<Point<int>> cellsInPolygon(int columns, int rows, Rect envelope, IList<Point> polygon, CancellationToken cancellationToken = default)
        {
            if (polygon == null || polygon.Count < 3)
            {
                yield break;
            }
            double cellWidth = envelope.Width / columns;
            double cellHeight = envelope.Height / rows;
            var crossings = new List<double>();
            for (int y = 0; y < rows; y++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double lineY = envelope.Y + envelope.Height - (y + 0.5) * cellHeight;
                crossings.Clear();
                for (int i = 0; i < polygon.Count; i++)
                {
                    var a = polygon[i];
                    var b = polygon[(i + 1) % polygon.Count];
                    if ((a.Y <= lineY && b.Y > lineY) || (b.Y <= lineY && a.Y > lineY))
                    {
                        crossings.Add(a.X + (lineY - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                    }
                }
                crossings.Sort();
                for (int i = 0; i + 1 < crossings.Count; i += 2)
                {
                    int first = Math.Max(0, (int)Math.Ceiling((crossings[i] - envelope.X) / cellWidth - 0.5));
                    int last = Math.Min(columns - 1, (int)Math.Floor((crossings[i + 1] - envelope.X) / cellWidth - 0.5));
                    for (int x = first; x <= last; x++)
                    {
                        yield return new Point<int>(x, y);
                    }
                }
            }
        }

        public static IEnumerable<Point<int>> GridPointsInPolygonByScanLineOblique(RasterStore raster, List<Point> polygon, CancellationToken cancellationToken)
        {
            return cellsInPolygon(raster.ColumnCount, raster.RowCount, raster.Envelope, polygon, cancellationToken);
        }

        /// <summary>
        /// One bit per cell in row-major order, set where the cell centre lies inside the polygon.
        /// </summary>
        public static BitArray GetPolygonBitArrayByScanline(double[,] grid, Rect envelope, List<Point> polygon)
        {
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            var bits = new BitArray(columns * rows);
            foreach (var cell in cellsInPolygon(columns, rows, envelope, polygon))
            {
                bits[cell.Y * columns + cell.X] = true;
            }
            return bits;
        }

        /// <summary>
        /// Row-major indices, ascending and without repeats, of the cells whose centres lie inside
        /// any of the polygons.
        /// </summary>
        public static List<uint> GetGridIndicesWithinPolygonsByScanLine(double[,] grid, Rect envelope, List<List<Point>> polygons)
        {
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            var indices = new HashSet<uint>();
            foreach (var polygon in polygons)
            {
                foreach (var cell in cellsInPolygon(columns, rows, envelope, polygon))
                {
                    indices.Add((uint)(cell.Y * columns + cell.X));
                }
            }
            return indices.OrderBy(i => i).ToList();
        }

        /// <summary>
        /// The non-null values at the row-major indices.
        /// </summary>
        public static IEnumerable<double> GetValuesFromGridIndices(double[,] grid, double nullValue, List<uint> indices)
        {
            int columns = grid.GetLength(0);
            foreach (var index in indices)
            {
                double value = grid[index % columns, index / columns];
                if (value != nullValue)
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        /// One bit per cell in row-major order, set where the cell is null.
        /// </summary>
        public static BitArray GetBackgroundBitArray(double[,] grid, double nullValue)
        {
            return GridHelpers.GetNonNullBitmaskFromGrid(grid, nullValue).Not();
        }

        /// <summary>
        /// The outer rings, in map coordinates, of the areas of the raster that hold data.
        /// </summary>
        public static IEnumerable<List<Point>> GetRasterOutsideLines(RasterStore raster)
        {
            var dataMask = new RasterStoreFast
            {
                NullValue = raster.NullValue,
                Envelope = raster.Envelope,
                Grid = GridHelpers.MakeGridBinary(raster.Grid, raster.NullValue)
            };
            var zones = ZoneVectorizeHelpers.ConvertGridCoordsToReal(dataMask, ZoneVectorizer.Vectorize(dataMask));
            return zones.Select(zone => zone.PolyCoords);
        }

        /// <summary>
        /// GetRasterOutsideLines with each ring thinned to within a cell width of the original.
        /// </summary>
        public static IEnumerable<List<Point>> GetRasterOutsideLinesSimplified(RasterStore raster)
        {
            return GetRasterOutsideLines(raster).Select(line => Shapes2DHelper.LineSimplifier.DouglasPeuckerRingReduction(line, raster.CellWidth));
        }

        #endregion

        #region Classes and zones

        /// <summary>
        /// The class breaks for the method: multiples of setBreakDistance for SetBreaks, otherwise
        /// those GridClassifier finds.
        /// </summary>
        public static IEnumerable<double> FindClassBreaks(RasterStore raster, ClassificationMethods classificationMethod, double intervalForStdDev, int numClassesForEqualInterval, int numClassesForEqualArea, double setBreakDistance)
        {
            if (classificationMethod == ClassificationMethods.SetBreaks)
            {
                var breaks = new List<double>();
                var stats = raster.ZStatistics;
                if (setBreakDistance > 0 && stats.Count > 0)
                {
                    for (double value = Math.Floor(stats.Minimum / setBreakDistance + 1) * setBreakDistance; value < stats.Maximum; value += setBreakDistance)
                    {
                        breaks.Add(value);
                    }
                }
                return breaks;
            }
            var classifier = new GridClassifier<RasterStore>(raster, classificationMethod, intervalForStdDev, numClassesForEqualInterval, numClassesForEqualArea);
            classifier.Classify();
            return classifier.ClassBreaks;
        }

        /// <summary>
        /// A copy of the raster in which each cell holds the mean of the cells in its zone; zones
        /// are (lower, upper) pairs in ascending order.
        /// </summary>
        public static RasterStoreFast CreateMultipleZones(RasterStoreFast raster, List<Point> zones)
        {
            return raster.Clone(GridHelpers.QuantizeGrid(raster.Grid, raster.NullValue, zones));
        }

        /// <summary>
        /// The raster with a discrete colour table of one entry per zone, coloured from its
        /// continuous table at the middle of the zone's values.
        /// </summary>
        public static RasterStoreFast ConvertContinuousColorsToDiscreteColors(RasterStoreFast raster, List<Point> zones)
        {
            var stats = raster.ZStatistics;
            var table = raster.ContinuousColorTable ?? ColorTablesLib.SelectedContinuousColorTable();
            var entries = new List<DiscreteColorTableEntry>(zones.Count);
            foreach (var zone in zones)
            {
                double middle = (Math.Max(zone.X, stats.Minimum) + Math.Min(zone.Y, stats.Maximum)) / 2;
                int index = stats.Range == 0 ? 128 : Math.Max(1, Math.Min(255, 1 + (int)(254 * (middle - stats.Minimum) / stats.Range)));
                entries.Add(new DiscreteColorTableEntry(zone.X, zone.Y, table.ColorTableRed[index], table.ColorTableGreen[index], table.ColorTableBlue[index], 255));
            }
            var result = raster.Clone();
            result.ColorTableList = entries;
            return result;
        }

        #endregion
    }
}
