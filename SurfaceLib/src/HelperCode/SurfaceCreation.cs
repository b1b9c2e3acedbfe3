/*
 * Builds one raster grid per Z layer from scattered points and fills each cell by interpolating
 * from the points held in a 2D tree. CreateSurfaces sets the raster envelope from the boundary
 * mask or from the padded point extent. It reuses any current raster whose envelope and cell size
 * still match, then passes all layers to applySurfacingAlgorithms. That method marks empty cells
 * with a sentinel and fills them column by column in parallel by nearest-neighbour, nearest-two or
 * nearest-three interpolation. When a mask exists, it then fills cells near or inside the boundary
 * from each raster's edge tree; the mask is held in a field between the two calls.
 */
using CommonLib.HelperCode;
using MapLib;
using Shapes2DHelper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TwoDTree.Double;
using static MapLib.GridHelpers;
using TWODNode = TwoDTree.Double.TwoDTree<System.Collections.Generic.List<double>>.D2Node;
using static NGettext.Wpf.Translation;

namespace SurfaceLib.HelperCode
    {
    public class SurfaceCreation
        {
        /// <summary>
        /// Read only by _parallelOptions, so it stops the interpolation and boundary loops from
        /// being scheduled; the token passed to CreateSurfaces or applySurfacingAlgorithms is
        /// checked separately inside each loop body.
        /// </summary>
        public CancellationToken CancellationToken;
        /// <summary>
        /// Builds a new ParallelOptions on every read, so it always carries the current value of
        /// the CancellationToken field.
        /// </summary>
        private ParallelOptions _parallelOptions => new ParallelOptions { CancellationToken = CancellationToken };
        /// <summary>
        /// Cell width and height in point coordinate units; when no boundary is given, the envelope
        /// is snapped to multiples of it.
        /// </summary>
        public double PixelSize { get; set; } = 2;
        /// <summary>
        /// Starting and largest search distance for the nearest-three method; the other methods do
        /// not use it.
        /// </summary>
        public double SearchRadius { get; set; } = 30;
        /// <summary>
        /// Pads the point extent when no boundary is set, goes to the mask builder, and caps how
        /// far nearest-neighbour, nearest-two and outside-mask filling may reach.
        /// </summary>
        public double ExtrapolationDistance { get; set; } = 30;
        public SurfaceMethod SurfaceMethod { get; set; } = SurfaceMethod.NearestThree;
        /// <summary>
        /// When true, null cells inside the mask take the nearest edge value; when false, cells
        /// outside the mask within the extrapolation distance of an edge take it.
        /// </summary>
        public bool ExtrapolateToBoundary { get; set; }
        public IEnumerable<IEnumerable<Point>> Boundaries { get; set; } = null;
        /// <summary>
        /// Rasters matched to layers by index; a matching one is kept instead of a new empty grid.
        /// </summary>
        public IList<RasterStoreFast> CurrentSurfaceRasterStores { get; set; }
        public string LayerNamePrefix { get; set; }
        /// <summary>
        /// Boundary mask in row-major order, indexed y * columns + x, with true meaning inside;
        /// null when no boundary was given.
        /// </summary>
        private BitArray _bitMask { get; set; } = null;


        public SurfaceCreation() { }

        public SurfaceCreation(double pixelSize, double searchRadius, double extrapolationDistance, SurfaceMethod surfaceGenerationMethod)
            {
            PixelSize = pixelSize;
            SearchRadius = searchRadius;
            ExtrapolationDistance = extrapolationDistance;
            SurfaceMethod = surfaceGenerationMethod;
            }

        /// <summary>
        /// Raised with a percentage and a translated status; most raises come from inside the
        /// parallel loops, so handlers may run on worker threads.
        /// </summary>
        public event ProgressChangedEventHandler SurfacingProgressUpdateEvent;

        public RasterStoreFast CreateSurface(PointsStore pointsStore, CancellationToken cancellationToken = default)
            {
            // Wraps one points store as a multi-layer store and returns the first layer's raster,
            // or null when there are no points.
            return CreateSurfaces(pointsStore.MultiPointsStore(), cancellationToken)?.FirstOrDefault();
            }
        /// <summary>
        /// Create surfaces
        /// </summary>
        /// <param name="pointsStore">MultiPointsStore to base the surfaces off of</param>
        /// <returns></returns>
        public IEnumerable<RasterStoreFast> CreateSurfaces(MultiPointsStore pointsStore, CancellationToken cancellationToken = default)
            {
            // No points gives null rather than an empty list, and no progress event is raised.
            if (pointsStore?.Points?.Any() != true)
                return null;
            var bitMask = new KeyValuePair<Rect, BitArray>(Rect.Empty, null);

            if (this.Boundaries?.Any() == true)
                {
                // A boundary gives both the envelope and its cell mask; if the helper returns an
                // empty rectangle, the points' envelope below is used, while any mask it returned
                // is still kept.
                bitMask = SurfaceCreationHelpers.getEnvelopesAndMask(this.Boundaries, this.PixelSize, this.ExtrapolationDistance);
                }
            double cellSize = this.PixelSize;

            // if bounds are not set, set them to the 
            // points envelope in that direction.
            if(bitMask.Key == Rect.Empty) // no boundary set.
                {
                // Each edge is padded by the extrapolation distance and snapped outward to the
                // cell grid; with a minimum X of 103, distance 30 and cell 2, minX is floor(73 /
                // 2) * 2 = 72, and a maximum of 250 gives ceil(280 / 2) * 2 = 280.
                double minX = Math.Floor((pointsStore.XStats.Minimum - this.ExtrapolationDistance) / cellSize) * cellSize;
                double maxX = Math.Ceiling((pointsStore.XStats.Maximum + this.ExtrapolationDistance) / cellSize) * cellSize;
                double minY = Math.Floor((pointsStore.YStats.Minimum - this.ExtrapolationDistance) / cellSize) * cellSize;
                double maxY = Math.Ceiling((pointsStore.YStats.Maximum + this.ExtrapolationDistance) / cellSize) * cellSize;
                bitMask = new KeyValuePair<Rect, BitArray>(new Rect(new Point(minX, minY), new Size(maxX - minX,  maxY - minY)), bitMask.Value);
                }
            // The mask from this call replaces any earlier one, including when this call has none.
            this._bitMask = bitMask.Value;

            var surfaceArrays = new List<RasterStoreFast>();
            {
                // One raster per Z layer; the index is appended to the name only when there are
                // several layers, so a single layer carries the bare prefix.
                var layerCount = pointsStore.ZStats.Count;
                for (int i = 0; i < layerCount; i++)
                    {
                    cancellationToken.ThrowIfCancellationRequested();

                    var name = this.LayerNamePrefix + (layerCount == 1 ? "" : i.ToString());
                    // A current raster is kept only if its envelope matches exactly and its cell
                    // height equals the pixel size; it still goes through the pass below, so any
                    // cell still null in the first layer is recomputed.
                    if (CurrentSurfaceRasterStores != null && CurrentSurfaceRasterStores.Count > i && CurrentSurfaceRasterStores[i] != null &&
                        CurrentSurfaceRasterStores[i].Envelope.X == bitMask.Key.X && CurrentSurfaceRasterStores[i].Envelope.Y == bitMask.Key.Y &&
                        CurrentSurfaceRasterStores[i].Envelope.Width == bitMask.Key.Width && CurrentSurfaceRasterStores[i].Envelope.Height == bitMask.Key.Height &&
                        CurrentSurfaceRasterStores[i].CellHeight == cellSize)
                        {
                        surfaceArrays.Add(CurrentSurfaceRasterStores[i]);
                        continue;
                        }

                    var rasterStore = new RasterStoreFast()
                        {
                        RasterDataType = RasterDataTypes.Double,
                        RasterName = name,
                        Envelope = bitMask.Key,
                        UTMNS = pointsStore.UTMNS,
                        UTMZone = pointsStore.UTMZone,
                        ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(),
                        };
                    if (this.SurfaceMethod == SurfaceMethod.NearestNeighbour || this.SurfaceMethod == SurfaceMethod.NearestTwo)
                        {
                        // Only nearest-neighbour and nearest-two rasters get a data index, and
                        // only when the store has one under this layer's Z name.
                        if (pointsStore.DataIndexes.Count > 0 && pointsStore.DataIndexes.ContainsKey(pointsStore.ZNames[i]))
                            {
                            rasterStore.DataIndex = pointsStore.DataIndexes[pointsStore.ZNames[i]];
                            }
                        }
                    // Columns and rows are envelope size over cell size, rounded by
                    // Convert.ToInt32; a 208 by 100 envelope with cell 2 gives 104 columns and 50
                    // rows, all starting at the raster's null value.
                    rasterStore.Grid = InitializeGridWithValue(Convert.ToInt32(rasterStore.Envelope.Width / cellSize),
                                                               Convert.ToInt32(rasterStore.Envelope.Height / cellSize),
                                                               rasterStore.NullValue);

                    surfaceArrays.Add(rasterStore);
                    }
                }

            // All layers are filled in one pass, since each tree node's value list is read by
            // layer index.
            applySurfacingAlgorithms(this.SurfaceMethod, surfaceArrays, this.SearchRadius, this.ExtrapolationDistance, pointsStore.PointsTwoDTree, cancellationToken);

            return surfaceArrays;
            }

        /// <summary>
        /// Writes one value into every layer, used for cells decided as null.
        /// </summary>
        static void setValue(List<RasterStoreFast> surfaceArrays, int x, int y, double value)
            {
            foreach (var a in surfaceArrays)
                {
                a[x, y] = value;
                }
            }

        /// <summary>
        /// Writes values into layers by position, so the sequence must not hold more entries than
        /// there are layers.
        /// </summary>
        static void setValue(List<RasterStoreFast> surfaceArrays, int x, int y, IEnumerable<double> values)
            {
            int i = 0;
            foreach (var v in values)
                surfaceArrays[i++][x, y] = v;
            }

        /// <summary>
        /// Apply the surfacing algorithm to set each point on the set of 2d surface arrays
        /// </summary>
        /// <param name="method">Nearest neighbour, nearest two or nearest three - all search the points sorted into a 2d Tree</param>
        /// <param name="surfaceArrays">List of surface arrays - will be modified</param>
        /// <param name="maxSearchRadius">Maximum distance to search from each point</param>
        /// <param name="maxExtrapolation">Maximum distance to extrapolate from the nearest point</param>
        /// <param name="twoDTree">The points sorted into a 2d Tree</param>
        public void applySurfacingAlgorithms(SurfaceMethod method, List<RasterStoreFast> surfaceArrays, double maxSearchRadius, 
                double maxExtrapolation, TwoDTree<List<double>> twoDTree, CancellationToken cancellationToken = default)
            {
            surfacingProgressUpdate(0, _("surfacing in progress."));
            // Grid size, origin and cell size come from the first raster only, so all layers are
            // treated as sharing one envelope and cell size.
            var nullValue = surfaceArrays.First().NullValue;
            var numRows = surfaceArrays.First().RowCount;
            var numCols = surfaceArrays.First().ColumnCount;
            double minX = surfaceArrays.First().Envelope.X;
            double minY = surfaceArrays.First().Envelope.Y;
            double pixelSizeForSurface = surfaceArrays.First().CellWidth;

            // Top edge of the envelope; row 0 lies along it and rows run toward smaller Y.
            var maxY = surfaceArrays.First().Envelope.Y + surfaceArrays.First().Envelope.Height;
            bool useBitMask = this._bitMask != null;
            // Sentinel for cells not yet computed, chosen to differ from the null value: negative
            // infinity when the null value is positive infinity, otherwise positive infinity.
            var undeterminedNullValue = nullValue == double.PositiveInfinity ? double.NegativeInfinity : double.PositiveInfinity;

            // Turns every null cell in every layer into the sentinel, so later steps can tell
            // cells still to compute from cells already decided as null; this loop takes no
            // ParallelOptions, so only the method's token stops it.
            Parallel.For(0, numCols, (i) =>
                {
                for (int j = 0; j < numRows; j++)
                    {
                    cancellationToken.ThrowIfCancellationRequested();

                    for (int l = 0; l < surfaceArrays.Count; l++)
                        surfaceArrays[l][i, j] = surfaceArrays[l][i, j] == nullValue ? undeterminedNullValue : surfaceArrays[l][i, j];
                    }
                }
            );

            int currentProgress = 0;
            int colummsProcessed = 0;
            int calcCounter = 0;
            // Set the values using the given surfacing technique and search radius.            
            var surfaceProgress = _("Surfacing");

            // Each column runs on its own with its own search radius and node count; only the
            // rasters and the progress counters are shared, the counters under a lock.
            Parallel.For(0, numCols, _parallelOptions, (x) =>
            {
            // Starts at the maximum radius in each column and shrinks as dense cells are found
            // down it.
            var searchRadius = maxSearchRadius;

            int nodeCount = -1;
            for (int y = 0; y < numRows; y++)
                {
                // Only the first layer decides whether a cell still needs computing; all layers
                // are then written together.
                var firstVal = surfaceArrays[0][x, y];
                cancellationToken.ThrowIfCancellationRequested();

                // Pixel previously not calculated
                if (firstVal == undeterminedNullValue)
                    {
                    // Cells outside the mask become null at once; the mask is read with the grid's
                    // column count, so it must have the grid's dimensions.
                    if (useBitMask && !_bitMask[y * numCols + x])
                        {
                        setValue(surfaceArrays, x, y, nullValue);
                        }
                    else
                        {
                        // Determune surfacing value at coordinate
                        List<double> currVals(double currentSearchRadius) =>
                             method switch
                                 {
                                 SurfaceMethod.NearestNeighbour => determineNearestNeighbourForCurrentValue(minX, maxY,
                                         pixelSizeForSurface, nullValue, maxExtrapolation, twoDTree, x, y, surfaceArrays.Count,
                                         out nodeCount),
                                 SurfaceMethod.NearestTwo => determineNearestTwoValueForCurrentValue(minX, maxY,
                                         pixelSizeForSurface, nullValue, maxExtrapolation, twoDTree, x, y, surfaceArrays.Count,
                                         out nodeCount),
                                 SurfaceMethod.NearestThree => determineNearestThreeValueForCurrentValue(minX, maxY, pixelSizeForSurface,
                                         nullValue, undeterminedNullValue, currentSearchRadius, maxSearchRadius, twoDTree, x, y, surfaceArrays.Count, out nodeCount),
                                 _ => throw new NotImplementedException(method.ToString()),
                                 };

                        // currVals runs the chosen routine and writes its node count into this
                        // column's nodeCount; only nearest-three uses the radius, and only it
                        // returns the sentinel, meaning too few points at that radius.
                        double currentSearchRadius = searchRadius;
                        var currVal = currVals(currentSearchRadius);
                        double firstCurrValue = currVal.FirstOrDefault();
                        // A null result is final and written as is.
                        if (firstCurrValue == nullValue)
                            {
                            setValue(surfaceArrays, x, y, currVal);
                            }
                        else if (firstCurrValue == undeterminedNullValue)
                            {
                            // The radius grows by 10 percent, capped at the maximum, until a value
                            // is found or the cap is reached; from about 22.5 with a cap of 30 it
                            // goes to about 24.8, 27.3, then 30. The column's searchRadius is left
                            // unchanged.
                            while (firstCurrValue == undeterminedNullValue && maxSearchRadius != currentSearchRadius)
                                {
                                currentSearchRadius = Math.Min(maxSearchRadius, currentSearchRadius * 1.1);
                                currVal = currVals(currentSearchRadius);
                                firstCurrValue = currVal.FirstOrDefault();
                                }

                            // No answer even at the maximum radius leaves the cell null.
                            if(firstCurrValue == undeterminedNullValue)
                                {
                                setValue(surfaceArrays, x, y, nullValue);
                                }
                            else
                                {
                                setValue(surfaceArrays, x, y, currVal);
                                }
                            }
                        else
                            {
                            setValue(surfaceArrays, x, y, currVal);
                            // Shrink the search radius where the points are dense.
                            if (nodeCount > 25)
                                {
                                searchRadius = searchRadius / 1.1;
                                }
                            }
                        }

                    lock (surfaceArrays)
                        {
                        // Counted under the shared lock because columns run concurrently.
                        calcCounter++;
                        }
                    }
                }

            lock (surfaceArrays)
                {
                // The first pass maps to 0 to 70 percent; with 104 columns and 52 done, 100 * 52 /
                // 104 = 50, then 50 * 7 / 10 = 35. An event is raised only when the value rises.
                var id = Convert.ToInt32((100 * ++colummsProcessed) / numCols) * 7 / 10;
                if (id > currentProgress)
                    {
                    surfacingProgressUpdate(id, surfaceProgress);
                    currentProgress = id;
                    }
                }
            });

            colummsProcessed = 0;
            if (useBitMask)
                {
                // Only rasters with a non-empty edge tree take part; the query is deferred and
                // re-run each time it is enumerated.
                var rasters = surfaceArrays.Where(s => s.EdgesKdTree.NumberOfNodes != 0);
                Parallel.For(0, numCols, _parallelOptions, (x) =>
                {
                for (int y = 0; y < numRows; y++)
                    {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Handle boundary
                    // if not extrapolating to the boundary, and we are outside the mask
                    if (!this.ExtrapolateToBoundary && !_bitMask[y * numCols + x])
                        {
                        foreach (var r in rasters)
                            {
                            var tn = r.EdgesKdTree.NearestNode(x, y);
                            // The edge tree is searched by cell indices, so the distance is in
                            // cells and is scaled by the cell size before the comparison; 10 cells
                            // at size 2 is 20, within a limit of 30.
                            if ((new Point(x, y) - tn.Point.ToPoint()).Length * pixelSizeForSurface <= maxExtrapolation)
                                r[x, y] = tn.Value;
                            }
                        }
                    // Extrapolating to the boundary and inside the mask.
                    else if (this.ExtrapolateToBoundary && _bitMask[y * numCols + x])
                        {
                        foreach (var r in rasters)
                            {
                            var tn = r.EdgesKdTree.NearestNode(x, y);
                            // Inside the mask only null cells are filled, with no distance limit.
                            if (r[x, y] == r.NullValue)
                                r[x, y] = tn.Value;
                            }
                        }
                    }

                lock (surfaceArrays)
                    {
                    // Maps to 70 to 100 percent; with 52 of 104 columns done, 100 * 52 / 104 = 50,
                    // times 3 is 150, over 10 is 15, plus 70 gives 85.
                    var id = Convert.ToInt32((100 * ++colummsProcessed) / numCols * 3) / 10 + 70;
                    if (id > currentProgress)
                        {
                        surfacingProgressUpdate(id, surfaceProgress);
                        currentProgress = id;
                        }
                    }
                });
                }

            // Sent even when there is no mask, so progress then jumps from 70 to 100.
            surfacingProgressUpdate(100, _("Surfacing complete."));
            }

        /// <summary>
        /// Returns the nearest point's per-layer values, or null for every layer when that point is
        /// too far; nodeCount is 1 or 0.
        /// </summary>
        private static List<double> determineNearestNeighbourForCurrentValue(double minX, double maxY, double pixelSizeForSurface,
            double nullValue, double maxExtrapolation, TwoDTree<List<double>> twoDTree, int i, int j, int layerCount, out int nodeCount)
            {
            // find the location on the survey line around which to find the nearest neighbours.
            var surfaceArrayLocation = new Point((minX + (i * pixelSizeForSurface)) + (pixelSizeForSurface / 2), // Centre of cell.
                                                  (maxY - (j * pixelSizeForSurface)) - (pixelSizeForSurface / 2));

            // The cell centre is at minX + (i + 0.5) * size and maxY - (j + 0.5) * size; with minX
            // 72, maxY 300, size 2, i 3 and j 0 it is (79, 299).
            var node = twoDTree.NearestNode(surfaceArrayLocation.X, surfaceArrayLocation.Y);
            // Squared distances are compared, and the point must lie strictly closer than the
            // extrapolation distance.
            if (Math.Pow(node.Point.Y - surfaceArrayLocation.Y, 2) + Math.Pow(node.Point.X - surfaceArrayLocation.X, 2) < maxExtrapolation * maxExtrapolation)
                {
                nodeCount = 1;
                return node.Value;
                }
            else
                {
                nodeCount = 0;
                return Enumerable.Repeat(nullValue, layerCount).ToList();
                }
            }

        /// <summary>
        /// Interpolates along the line through the two nearest points; nodeCount is how many of
        /// them lie within the extrapolation distance.
        /// </summary>
        private static List<double> determineNearestTwoValueForCurrentValue(double minX, double maxY, double pixelSizeForSurface,
            double nullValue, double maxExtrapolation, TwoDTree<List<double>> twoDTree, int i, int j, int layerCount, out int nodeCount)
            {
            // find the location on the survey line around which to find the nearest neighbours.
            var location = new Point((minX + (i * pixelSizeForSurface)) + (pixelSizeForSurface / 2), // Centre of cell.
                                                  (maxY - (j * pixelSizeForSurface)) - (pixelSizeForSurface / 2));

            var maxDistSquared = maxExtrapolation * maxExtrapolation;

            var nodes = twoDTree.NearestNodes(location.X, location.Y, 2).Where(n => (n.Point.ToPoint() - location).LengthSquared < maxDistSquared).ToArray();
            nodeCount = nodes.Length;

            // Unless both points are close enough, the cell is null in every layer.
            if (nodeCount != 2)
                {
                return Enumerable.Repeat(nullValue, layerCount).ToList();
                }

            var edge = new ValueTuple<Point, Point>(nodes[0].Point.ToPoint(), nodes[1].Point.ToPoint());
            var proportionAlongSegment = PolyLineUtils.ProportionOfDistanceAlongSegment(edge, location);
            // Outside the segment the values at that end are used as is; inside it they are
            // blended linearly, so a proportion of 0.25 between 10 and 20 gives 12.5.
            if (proportionAlongSegment < 0.0)
                return nodes[0].Value;
            if (proportionAlongSegment > 1.0)
                return nodes[1].Value;

            var result = new List<double>(layerCount);
            for (int l = 0; l < layerCount; l++)
                {
                result.Add(nodes[0].Value[l] * (1 - proportionAlongSegment) + nodes[1].Value[l] * proportionAlongSegment);
                }

            return result;
            }

        /// <summary>
        /// Fits a plane through three surrounding points found within the current radius; it
        /// returns the null value when the radius is already at the maximum and the sentinel
        /// otherwise, so the caller can widen the search.
        /// </summary>
        private static List<double> determineNearestThreeValueForCurrentValue(double minX, double maxY, double pixelSizeForSurface,
             double nullValue, double undeterminedNullValue, double currentSearchRadius, double maxSearchRadius, TwoDTree<List<double>> twoDTree, int i, int j, int layerCount, out int nodeCount)
            {
            List<double> repeat(double val) => Enumerable.Repeat(val, layerCount).ToList();

            // find the location on the survey line around which to find the nearest neighbours.
            var location = new Point((minX + (i * pixelSizeForSurface)) + (pixelSizeForSurface / 2), // Centre of cell.
                                                  (maxY - (j * pixelSizeForSurface)) - (pixelSizeForSurface / 2));

            // Finds every point within the current radius of the cell centre; nodeCount is this
            // count, which the caller uses to shrink its radius.
            var nodes = twoDTree.RadialSearchNodes(location.X, location.Y, currentSearchRadius);

            nodeCount = nodes.Length;
            if (nodeCount == 0)
                {
                if (currentSearchRadius == maxSearchRadius)
                    return repeat(nullValue);
                else
                    return repeat(undeterminedNullValue);
                }

            // Only when the radius exceeds the maximum: if even the nearest point lies beyond the
            // maximum, the cell is null.
            if (maxSearchRadius < currentSearchRadius)
                {
                var maxDist2 = maxSearchRadius * maxSearchRadius;
                double minDist = double.MaxValue;
                for (int n = 0; n < nodeCount; n++)
                    {
                    var dx = nodes[n].Point.X - location.X;
                    var dy = nodes[n].Point.Y - location.Y;
                    var dist2 = dx * dx + dy * dy;
                    if (dist2 < minDist)
                        minDist = dist2;
                    }
                if (minDist > maxDist2)
                    return repeat(nullValue);
                }

            // Three points are needed to fix a plane.
            if (nodeCount < 3)
                {
                return repeat(currentSearchRadius == maxSearchRadius ? nullValue : undeterminedNullValue);
                }

            // Sorting by distance puts the nearest point first, which the triangle search uses as
            // a fixed corner.
            var sortedNodes = sortNodesByDistanceFromPoint(nodes, location, out var minDist2);
            var triangle = getBoundingTriangleIndices(location, sortedNodes);

            // If no triangle of nearby points encloses the cell, it follows the same
            // null-or-sentinel rule as too few points.
            if (triangle == null)
                {
                return repeat(currentSearchRadius == maxSearchRadius ? nullValue : undeterminedNullValue);
                }

            var result = new List<double>(layerCount);
            for (int a = 0; a < layerCount; a++)
                {
                // Each layer is interpolated on the plane through the three corner points using
                // that layer's values at those corners.
                double val = PlaneHelpers.ValueOn3PointPlaneByNormal(location, new Point(triangle[0].Point.X, triangle[0].Point.Y),
                                                new Point(triangle[1].Point.X, triangle[1].Point.Y),
                                                new Point(triangle[2].Point.X, triangle[2].Point.Y),
                                                triangle[0].Value[a], triangle[1].Value[a], triangle[2].Value[a]);
                result.Add(val);
                }
            return result;
            }

        /// <summary>
        /// Keeps the nearest node as one corner and tries each later pair in sorted order, so
        /// closer partners are tried first; this is up to about k squared / 2 polygon tests for k
        /// nodes, and null when no triangle contains the location.
        /// </summary>
        static TWODNode[] getBoundingTriangleIndices(Point location, TWODNode[] nodes)
            {
            // Find the first triangle with the nearest node as a corner that contains the location.
            Point p0 = new Point(nodes[0].Point.X, nodes[0].Point.Y);

            for (int n = 1; n < nodes.Length; n++)
                {
                Point p1 = new Point(nodes[n].Point.X, nodes[n].Point.Y);
                for (int m = n + 1; m < nodes.Length; m++)
                    {
                    Point p2 = new Point(nodes[m].Point.X, nodes[m].Point.Y);
                    if (PolygonMath.PointInPolygon(new List<Point> { p0, p1, p2 }, location))
                        return new[] { nodes[0], nodes[n], nodes[m] };
                    }
                }

            return null;
            }

        /// <summary>
        /// Orders nodes by squared distance through a dictionary keyed by that distance; minDist2
        /// receives the true minimum before any tie adjustment.
        /// </summary>
        private static TWODNode[] sortNodesByDistanceFromPoint(TWODNode[] nodes, Point location, out double minDist2)
            {
            Dictionary<double, TWODNode> dict = new Dictionary<double, TWODNode>(nodes.Length);
            minDist2 = double.MaxValue;
            foreach (var node in nodes)
                {
                var dx = node.Point.X - location.X;
                var dy = node.Point.Y - location.Y;
                double dist2 = dx * dx + dy * dy;
                minDist2 = Math.Min(minDist2, dist2);
                // Equal distances are nudged by 1e-6 until unique, so points at the same distance
                // are all kept, in the order they arrived.
                while (dict.ContainsKey(dist2))
                    dist2 += 1e-6;
                dict.Add(dist2, node);
                }
            return dict.OrderBy(x => x.Key).Select(x => x.Value).ToArray();
            }

        /// <summary>
        /// Raises the progress event, if anyone is subscribed, on the calling thread.
        /// </summary>
        private void surfacingProgressUpdate(int percentCompleted, string status)
            {
            SurfacingProgressUpdateEvent?.Invoke(this, new ProgressChangedEventArgs(percentCompleted, status));
            }
        }


    }
