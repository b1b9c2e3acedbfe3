/*
 * Carves sweep lines into a raster and reports the cut and fill they cause. For each line the
 * footprint cells are found once, each with its distance along the line, signed offset across it,
 * foot point and line elevation. Every trial then clones the untouched grid, sweeps roads before
 * drains, and writes the cloned grid back into the raster. When a compaction ratio or an
 * import/export volume is given, an external search calls the trial repeatedly with different
 * vertical biases. The best bias is then reapplied, so the raster and each line's
 * ImportExportValues match the returned results.
 */
using CommonLib.HelperCode;
using MapLib;
using MapLib.Design_Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ControlOverlays
{
    /// <summary>
    /// Cut and fill of one sweep line (or, merged, of several).
    /// </summary>
    public class SweepDesignResult
    {
        /// <summary>
        /// Volumes are in cubic metres, summed as height change times cell area. The pixel counts
        /// are plain cell counts, even though they are stored as doubles.
        /// </summary>
        public double cutVolumeM3;
        public double cutPixelCount;
        public double fillVolumeM3;
        public double fillPixelCount;

        /// <summary>
        /// Adds another result field by field. Merging several per-line results therefore counts a
        /// cell twice when two lines changed it.
        /// </summary>
        public void Merge(SweepDesignResult other)
        {
            cutVolumeM3 += other.cutVolumeM3;
            cutPixelCount += other.cutPixelCount;
            fillVolumeM3 += other.fillVolumeM3;
            fillPixelCount += other.fillPixelCount;
        }

        /// <summary>
        /// A null sequence gives all zeros.
        /// </summary>
        public static (double cutVolumeM3, double cutPixelCount, double fillVolumeM3, double fillPixelCount) Merge(IEnumerable<SweepDesignResult> results)
        {
            var total = new SweepDesignResult();
            foreach (var result in results ?? Enumerable.Empty<SweepDesignResult>())
            {
                total.Merge(result);
            }
            return (total.cutVolumeM3, total.cutPixelCount, total.fillVolumeM3, total.fillPixelCount);
        }
    }

    /// <summary>
    /// Carves sweep lines into a raster: each cell near a line takes the elevation of the line's
    /// cross-section profile at the cell's offset from the line (the profile interpolated between
    /// the two profiles either side of the cell's distance along the line), with the batters run
    /// out from the profile edges until they meet the ground.
    /// </summary>
    public static class SweepDesign
    {
        /// <summary>
        /// Convenience overload for a single line; it returns the same totals as the list overload.
        /// </summary>
        public static (double cutVolumeM3, double cutPixelCount, double fillVolumeM3, double fillPixelCount) Apply(
            RasterStoreFast designRaster,
            SweepLine sweepLine,
            double? compactionRatio,
            double? importExport,
            ProgressChangedEventHandler progressUpdater = null,
            CancellationToken cancellationToken = default)
        {
            return Apply(designRaster, new[] { sweepLine }, compactionRatio, importExport, progressUpdater, cancellationToken);
        }

        public static (double cutVolumeM3, double cutPixelCount, double fillVolumeM3, double fillPixelCount) Apply(
            RasterStoreFast designRaster,
            IEnumerable<SweepLine> sweepLines,
            double? compactionRatio,
            double? importExport,
            ProgressChangedEventHandler progressUpdater = null,
            CancellationToken cancellationToken = default)
        {
            // Collapses the per-line results into one tuple. This is a sum of each line's own
            // changes, not the net change of the grid.
            return SweepDesignResult.Merge(ApplyWithDetailedStats(designRaster, sweepLines, compactionRatio, importExport, progressUpdater, cancellationToken));
        }

        /// <summary>
        /// Sweeps every line into <paramref name="designRaster"/> (roads first, then drains, which
        /// only cut) and returns the cut and fill of each line, in the order given; each line's
        /// ImportExportValues is set too. With a compaction ratio or an import/export volume (m³)
        /// all lines are raised or lowered together until fill − cut / ratio equals the import.
        /// </summary>
        public static SweepDesignResult[] ApplyWithDetailedStats(
            RasterStoreFast designRaster,
            IEnumerable<SweepLine> sweepLines,
            double? compactionRatio = null,
            double? importExport = null,
            ProgressChangedEventHandler progressUpdater = null,
            CancellationToken cancellationToken = default)
        {
            if (designRaster == null) throw new ArgumentNullException(nameof(designRaster));
            // A null list is treated as no lines. The raster is then still rewritten with a clone
            // of its grid and an empty result array is returned.
            var lines = sweepLines?.ToList() ?? new List<SweepLine>();
            // The surface before any sweep. Each trial clones it, and both the totals and the
            // batter ground samples read it, so earlier trials never leak into later ones.
            var original = designRaster.GetGrid();
            // Footprints depend only on the line geometry and the raster layout, not on the bias,
            // so they are worked out once here rather than in every trial.
            var footprints = lines.Select(line => GetFootprint(designRaster, line, cancellationToken).ToList()).ToList();

            SweepDesignResult[] applyAll(double bias)
            {
                // Each trial starts from a fresh copy of the original, so biases tried by the
                // search do not stack up.
                var grid = original.CloneGrid();
                var results = new SweepDesignResult[lines.Count];
                // Drains get key 1 and sort after roads; OrderBy is stable, so lines keep their
                // given order within each group. A drain therefore cuts into the road surface
                // already written. results[i] is still indexed by the caller's order.
                var order = Enumerable.Range(0, lines.Count).OrderBy(i => lines[i].Priority == SweepLine.SweepLineType.Drain ? 1 : 0).ToList();
                for (int n = 0; n < order.Count; n++)
                {
                    var i = order[n];
                    cancellationToken.ThrowIfCancellationRequested();
                    // Later lines read the grid as changed by earlier ones, so each line's result
                    // measures its change against the surface it actually met.
                    results[i] = sweep(designRaster, original, grid, lines[i], footprints[i], bias);
                    // Integer percentage of lines done in this trial; with three lines it reports
                    // 33, 66, 100. During a search it starts again from low values on every trial.
                    progressUpdater?.Invoke(null, new ProgressChangedEventArgs(100 * (n + 1) / order.Count, "Sweeping"));
                }
                // The raster holds the latest trial's grid after every call, not only after the
                // best one.
                designRaster.Grid = grid;
                return results;
            }

            // With neither target given there is no search, only one pass at bias 0.
            if (compactionRatio == null && importExport == null)
            {
                return applyAll(0);
            }

            var ratio = compactionRatio ?? 1;
            var import = importExport ?? 0;
            // lastBias starts as NaN so the check after the search is true if the search never
            // calls back. In that case one pass at bias 0 is made.
            double bestBias = 0, lastBias = double.NaN, bestError = double.MaxValue;
            SweepDesignResult[] lastResults = null;
            CutFillBias.EstimateVerticalShiftForVolumes(import, ratio, bias =>
            {
                lastResults = applyAll(bias);
                lastBias = bias;
                var (cut, nCut, fill, nFill) = totals(original, designRaster.Grid, designRaster.NullValue, designRaster.CellArea);
                // The mismatch the search is scored on. For example, with cut 120, ratio 1.2 and
                // fill 80, fill − cut/ratio is −20, so an import of −20 gives error 0.
                var error = Math.Abs(fill - cut / ratio - import);
                if (error < bestError)
                {
                    bestError = error;
                    bestBias = bias;
                }
                // The search receives net totals over the whole grid, not the per-line sums.
                return (cut, nCut, fill, nFill);
            }, designRaster.CellArea, out _);
            // The search may end on a bias other than its best. If so, the best bias is swept
            // again so the raster, the results and each line's ImportExportValues all agree.
            if (lastBias != bestBias)
            {
                lastResults = applyAll(bestBias);
            }
            return lastResults;
        }

        /// <summary>
        /// Net change between two grids, skipping a cell that is null in either. If a road fills a
        /// cell by 1 and a drain then cuts it by 1.5, this counts a cut of 0.5 × cell area; the
        /// per-line results would count both moves.
        /// </summary>
        private static (double cut, double nCut, double fill, double nFill) totals(double[,] before, double[,] after, double nullValue, double cellArea)
        {
            double cut = 0, nCut = 0, fill = 0, nFill = 0;
            for (int x = 0; x < before.GetLength(0); x++)
            {
                for (int y = 0; y < before.GetLength(1); y++)
                {
                    if (before[x, y] == nullValue || after[x, y] == nullValue)
                        continue;
                    var delta = after[x, y] - before[x, y];
                    if (delta < 0)
                    {
                        cut -= delta * cellArea;
                        nCut++;
                    }
                    else if (delta > 0)
                    {
                        fill += delta * cellArea;
                        nFill++;
                    }
                }
            }
            return (cut, nCut, fill, nFill);
        }

        /// <summary>
        /// Sweeps one line into grid in place and records its cut and fill, both as totals and in
        /// sections along the line.
        /// </summary>
        private static SweepDesignResult sweep(RasterStoreFast raster, double[,] original, double[,] grid, SweepLine line, List<FootprintCell> footprint, double bias)
        {
            var result = new SweepDesignResult();
            var cellArea = raster.CellArea;
            var sectionLength = 2 * raster.CellWidth;
            var length = footprint.Count > 0 ? footprint[0].lineLength : 0;
            var sections = new CutFill[Math.Max(1, (int)Math.Ceiling(length / sectionLength))];
            // Profiles without nodes are dropped and the rest are sorted by distance, which
            // GetProfileElevation relies on for its search.
            var profiles = line.Profiles.Where(p => p.Nodes?.Count > 0).OrderBy(p => p.Distance).ToList();
            var nullValue = raster.NullValue;
            foreach (var cell in footprint)
            {
                var current = grid[cell.x, cell.y];
                if (current == nullValue)
                    continue;
                // The bias raises or lowers the whole line's design together.
                var anchor = cell.elevation + bias;
                double groundAtEdge(double edgeX)
                {
                    // Ground is sampled at the profile edge's distance out from the line's foot,
                    // in the cell's own direction, and always from the original grid. A null
                    // sample falls back to the cell's current value.
                    var at = cell.foot + cell.outward * Math.Abs(edgeX);
                    var value = RasterMorphs.GetRasterValueClosestQuad(original, raster.Envelope, nullValue, at.X, at.Y);
                    return value == nullValue ? current : value;
                }
                var design = GetProfileElevation(profiles, cell.station, anchor, cell.offset, current, groundAtEdge);
                // Null means the profiles leave this cell alone. An unchanged or NaN value adds
                // nothing to the stats.
                if (design == null || double.IsNaN(design.Value) || design.Value == current)
                    continue;
                if (line.Priority == SweepLine.SweepLineType.Drain && design.Value > current)
                    continue;
                grid[cell.x, cell.y] = design.Value;
                var delta = design.Value - current;
                // Station divided by section length picks the section, clamped to the array ends.
                var section = Math.Min(sections.Length - 1, Math.Max(0, (int)(cell.station / sectionLength)));
                if (delta < 0)
                {
                    result.cutVolumeM3 -= delta * cellArea;
                    result.cutPixelCount++;
                    // Section values are stored as float and kept positive for both cut and fill;
                    // only the totals keep double precision.
                    sections[section].Cut += (float)(-delta * cellArea);
                }
                else
                {
                    result.fillVolumeM3 += delta * cellArea;
                    result.fillPixelCount++;
                    sections[section].Fill += (float)(delta * cellArea);
                }
            }
            // Replaced on every sweep, so after a search it holds the sections of the last trial
            // run. That trial is the best one because of the rerun.
            line.ImportExportValues = sections;
            return result;
        }

        /// <summary>
        /// The elevation the profiles give at <paramref name="station"/> along the line and
        /// <paramref name="offset"/> across it (between two profiles the two results are blended by
        /// distance), or null where they leave the ground as it is.
        /// </summary>
        internal static double? GetProfileElevation(List<SweepProfile> sortedProfiles, double station, double anchor, double offset, double ground, Func<double, double> groundAtEdge)
        {
            if (sortedProfiles.Count == 0)
                return null;
            // Index of the last profile at or before the station. Before the first profile the
            // first is used alone, and past the last the last is used alone.
            var i = sortedProfiles.FindLastIndex(p => p.Distance <= station);
            if (i < 0)
                return profileElevation(sortedProfiles[0], anchor, offset, ground, groundAtEdge);
            if (i == sortedProfiles.Count - 1)
                return profileElevation(sortedProfiles[i], anchor, offset, ground, groundAtEdge);
            var span = sortedProfiles[i + 1].Distance - sortedProfiles[i].Distance;
            // Linear blend by station. With profiles at 10 and 30 giving 100 and 104, station 15
            // has weight 0.25 and gives 101.
            var weight = span > 0 ? (station - sortedProfiles[i].Distance) / span : 0;
            var first = profileElevation(sortedProfiles[i], anchor, offset, ground, groundAtEdge);
            var second = profileElevation(sortedProfiles[i + 1], anchor, offset, ground, groundAtEdge);
            if (first.HasValue && second.HasValue)
                return first + (second - first) * weight;
            // If only one side has a value, whichever profile is nearer wins, even if that one is
            // null.
            return weight < 0.5 ? first : second;
        }

        /// <summary>
        /// Inside the profile its own elevation. Beyond an edge the batter: where the ground is
        /// above the cut batter it is cut down to it, where below the fill batter it is filled up
        /// to it; within the batter's minimum length the batter is built either way (cut when the
        /// ground at the edge is above the edge, fill otherwise).
        /// </summary>
        private static double? profileElevation(SweepProfile profile, double anchor, double offset, double ground, Func<double, double> groundAtEdge)
        {
            // The three values come from the profile: total inside its nodes, otherwise the cut
            // and fill batter levels at this offset.
            var (total, cut, fill) = profile.GetElevation(anchor, offset);
            if (total.HasValue)
                return total;
            if (cut.HasValue && ground > cut.Value)
                return cut;
            if (fill.HasValue && ground < fill.Value)
                return fill;
            // An offset of exactly 0 counts as the left side.
            var isRight = Math.Sign(offset) == 1;
            var batter = isRight ? profile.BatterRight : profile.BatterLeft;
            var edge = isRight ? profile.Nodes.Last() : profile.Nodes.First();
            if (batter != null)
            {
                var beyond = Math.Abs(offset - edge.X);
                // Cut side when the original ground at the edge's distance out is at or above the
                // edge's own design level (anchor plus edge.Y).
                var isCutSide = groundAtEdge(edge.X) >= anchor + edge.Y;
                if (isCutSide && beyond <= batter.MinLengthCut)
                    return cut;
                if (!isCutSide && beyond <= batter.MinLengthFill)
                    return fill;
            }
            return null;
        }

        /// <summary>
        /// One raster cell in a line's footprint with where it lies against the line. lineLength is
        /// the whole line's 2D length, the same for every cell.
        /// </summary>
        internal struct FootprintCell
        {
            public int x;
            public int y;
            public double station;
            public double offset;
            public double elevation;
            public Point foot;
            /// <summary>
            /// Unit step from the foot on the line out towards the cell.
            /// </summary>
            public Vector outward;
            public double lineLength;
        }

        /// <summary>
        /// Every raster cell within reach of the line (the widest profile plus its batters'
        /// estimated reach, at most MaxDistance), with its distance along the line, its offset
        /// across it (positive to the right) and the line's elevation there.
        /// </summary>
        internal static IEnumerable<FootprintCell> GetFootprint(RasterStoreFast raster, SweepLine line, CancellationToken cancellationToken = default)
        {
            // Fewer than two points, no grid or no profile with nodes yields an empty footprint.
            var points = line.Points?.ToList();
            if (points == null || points.Count < 2 || raster.Grid == null)
                yield break;
            var profiles = line.Profiles.Where(p => p.Nodes?.Count > 0).ToList();
            if (profiles.Count == 0)
                yield break;
            // Half-width of the widest profile on either side. For nodes from −4 to 6 with a
            // batter reach of 10 this gives 6 + 10 = 16, cut to MaxDistance if that is smaller.
            var extent = profiles.Max(p => Math.Max(Math.Abs(p.Nodes.First().X), Math.Abs(p.Nodes.Last().X)));
            var batterReach = profiles.Max(p => Math.Max(p.BatterLeft?.GetEstimatedReach() ?? 0, p.BatterRight?.GetEstimatedReach() ?? 0));
            var reach = Math.Min(line.MaxDistance, extent + batterReach);

            var points2D = points.Select(p => new Point(p.X, p.Y)).ToList();
            var stations = GetStations(points2D);
            var closed = line.IsClosed;
            var envelope = raster.Envelope;
            var cellWidth = raster.CellWidth;
            var cellHeight = raster.CellHeight;
            int column(double x) => (int)Math.Floor((x - envelope.X) / cellWidth);
            // Rows count down from the envelope's bottom edge value, so a larger y gives a smaller
            // row. That is why y0 is taken from the larger y below.
            int row(double y) => (int)Math.Floor((envelope.Bottom - y) / cellHeight);

            // Nearest segment of each cell near the line, found segment by segment so only the
            // cells around each segment are measured.
            var nearest = new SortedDictionary<long, (int segment, double t, double distance)>();
            for (int i = 0; i < points2D.Count - 1; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var a = points2D[i];
                var step = points2D[i + 1] - a;
                var lengthSquared = step.LengthSquared;
                // Each segment's bounding box is widened by reach and clamped to the raster, so
                // only cells that could lie within reach are measured.
                int x0 = Math.Max(0, column(Math.Min(a.X, points2D[i + 1].X) - reach));
                int x1 = Math.Min(raster.ColumnCount - 1, column(Math.Max(a.X, points2D[i + 1].X) + reach));
                int y0 = Math.Max(0, row(Math.Max(a.Y, points2D[i + 1].Y) + reach));
                int y1 = Math.Min(raster.RowCount - 1, row(Math.Min(a.Y, points2D[i + 1].Y) - reach));
                for (int x = x0; x <= x1; x++)
                {
                    for (int y = y0; y <= y1; y++)
                    {
                        var at = raster.GridPoint2UTM(x, y);
                        // WPF Vector.Multiply of two vectors is the dot product, so t is the
                        // unclamped position of the projection along the segment.
                        var t = lengthSquared > 0 ? Vector.Multiply(at - a, step) / lengthSquared : 0;
                        var distance = (at - (a + step * Math.Max(0, Math.Min(1, t)))).Length;
                        if (distance > reach)
                            continue;
                        // Column-major key unique per cell; long keeps x × RowCount from
                        // overflowing. The sorted dictionary then yields cells column by column.
                        var key = (long)x * raster.RowCount + y;
                        // The strictly nearer segment wins, so on a tie the earlier segment keeps
                        // the cell.
                        if (!nearest.TryGetValue(key, out var found) || distance < found.distance)
                        {
                            nearest[key] = (i, t, distance);
                        }
                    }
                }
            }
            foreach (var entry in nearest)
            {
                int x = (int)(entry.Key / raster.RowCount), y = (int)(entry.Key % raster.RowCount);
                var location = describe(points, points2D, stations, entry.Value.segment, entry.Value.t, raster.GridPoint2UTM(x, y), closed, line.EndType, reach);
                // describe can reject cells past an open end. Cells whose offset from the
                // squared-off end foot exceeds reach are dropped here.
                if (location == null || Math.Abs(location.Value.offset) > reach)
                    continue;
                var l = location.Value;
                yield return new FootprintCell
                {
                    x = x,
                    y = y,
                    station = l.station,
                    offset = l.offset,
                    elevation = l.elevation,
                    foot = l.foot,
                    outward = l.outward,
                    lineLength = stations[stations.Length - 1],
                };
            }
        }

        /// <summary>
        /// Nearest place on the line with no reach limit, without the foot and direction.
        /// </summary>
        internal static (double station, double offset, double elevation)? Locate(List<Point3D> points, double[] stations, Point at, bool closed, ClipperLib.EndType endType)
        {
            var location = locate(points, points.Select(p => new Point(p.X, p.Y)).ToList(), stations, at, closed, endType, double.MaxValue);
            return location == null ? null : ((double, double, double)?)(location.Value.station, location.Value.offset, location.Value.elevation);
        }

        /// <summary>
        /// The nearest place on the line to <paramref name="at"/>.
        /// </summary>
        private static (double station, double offset, double elevation, Point foot, Vector outward)? locate(
            List<Point3D> points, List<Point> points2D, double[] stations, Point at, bool closed, ClipperLib.EndType endType, double reach)
        {
            int best = -1;
            double bestDistance = double.MaxValue, bestT = 0;
            // Brute force over every segment, keeping the first one with the least distance to its
            // clamped foot.
            for (int i = 0; i < points2D.Count - 1; i++)
            {
                var step = points2D[i + 1] - points2D[i];
                var lengthSquared = step.LengthSquared;
                var t = lengthSquared > 0 ? Vector.Multiply(at - points2D[i], step) / lengthSquared : 0;
                var foot = points2D[i] + step * Math.Max(0, Math.Min(1, t));
                var distance = (at - foot).Length;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                    bestT = t;
                }
            }
            // Only reached when there are fewer than two points.
            if (best < 0)
                return null;
            return describe(points, points2D, stations, best, bestT, at, closed, endType, reach);
        }

        /// <summary>
        /// Where <paramref name="at"/> lies against segment <paramref name="best"/> (at fraction
        /// <paramref name="bestT"/> of it, unclamped). Beyond the ends of an open line the cell is
        /// only taken with round ends (by its distance to the end point) or square ends (straight
        /// on from the end section, up to <paramref name="reach"/>).
        /// </summary>
        private static (double station, double offset, double elevation, Point foot, Vector outward)? describe(
            List<Point3D> points, List<Point> points2D, double[] stations, int best, double bestT, Point at, bool closed, ClipperLib.EndType endType, double reach)
        {
            var a = points2D[best];
            var segment = points2D[best + 1] - a;
            var segmentLength = segment.Length;
            // Only the first and last segments can place a cell beyond an end; elsewhere t is just
            // clamped.
            var beyondStart = best == 0 && bestT < 0;
            var beyondEnd = best == points2D.Count - 2 && bestT > 1;
            var clampedT = Math.Max(0, Math.Min(1, bestT));
            var footPoint = a + segment * clampedT;
            if (!closed && (beyondStart || beyondEnd))
            {
                // Square ends carry the foot straight on along the end segment, so the offset is
                // measured across the line's extension.
                if (endType == ClipperLib.EndType.etOpenSquare && segmentLength > 0)
                {
                    // How far past the end point along the segment. For example, t = 1.3 on a
                    // 10-long segment gives 3.
                    var along = (bestT < 0 ? -bestT : bestT - 1) * segmentLength;
                    if (along > reach)
                        return null;
                    footPoint = a + segment * bestT;
                }
                else if (endType != ClipperLib.EndType.etOpenRound)
                {
                    // Other end types take no cells past an open end. Round ends fall through with
                    // the foot at the end point, so their offset is the distance to that point.
                    return null;
                }
            }
            var outward = at - footPoint;
            var distanceOut = outward.Length;
            // A negative 2D cross product puts the point on the right with y up, which gives a
            // positive offset.
            var cross = segment.X * (at - a).Y - segment.Y * (at - a).X;
            if (distanceOut > 0)
            {
                outward /= distanceOut;
            }
            else if (segmentLength > 0)
            {
                // A cell lying exactly on the line has no direction of its own, so it takes the
                // segment's side step.
                outward = PolyLineUtils.GetUnitSideStep(a, points2D[best + 1]);
            }
            var offset = cross < 0 ? distanceOut : -distanceOut;
            // Elevation and station use the clamped t, so cells past an end take the end point's
            // station and Z.
            var elevation = points[best].Z + (points[best + 1].Z - points[best].Z) * clampedT;
            return (stations[best] + segmentLength * clampedT, offset, elevation, footPoint, outward);
        }

        /// <summary>
        /// Distance along the line at each of its points.
        /// </summary>
        internal static double[] GetStations(List<Point> points)
        {
            // Cumulative 2D length starting at 0. Points (0,0), (3,4), (3,10) give 0, 5, 11.
            var stations = new double[points.Count];
            for (int i = 1; i < points.Count; i++)
            {
                stations[i] = stations[i - 1] + (points[i] - points[i - 1]).Length;
            }
            return stations;
        }

        /// <summary>
        /// The part of the line from distance <paramref name="start"/> to <paramref name="end"/>.
        /// </summary>
        internal static List<Point> GetStretch(List<Point> points, double[] stations, double start, double end)
        {
            Point pointAt(double distance)
            {
                for (int i = 0; i < points.Count - 1; i++)
                {
                    // First segment whose end station reaches the distance. The last segment takes
                    // anything beyond, and t is clamped, so distances off either end land on the
                    // end points.
                    if (distance <= stations[i + 1] || i == points.Count - 2)
                    {
                        var span = stations[i + 1] - stations[i];
                        var t = span > 0 ? Math.Max(0, Math.Min(1, (distance - stations[i]) / span)) : 0;
                        return points[i] + (points[i + 1] - points[i]) * t;
                    }
                }
                // Only reached when the list has a single point.
                return points[0];
            }
            var stretch = new List<Point> { pointAt(start) };
            // Interior points strictly between start and end. With stations 0, 5, 11, start 2 and
            // end 8 this gives the point at 2, (3,4), then the point at 8.
            for (int i = 0; i < points.Count; i++)
            {
                if (stations[i] > start && stations[i] < end)
                {
                    stretch.Add(points[i]);
                }
            }
            var last = pointAt(end);
            // Avoids a duplicate when the end lands on the point already added.
            if (last != stretch[stretch.Count - 1])
            {
                stretch.Add(last);
            }
            return stretch;
        }

        /// <summary>
        /// The path moved sideways by <paramref name="offset"/> (positive to the right), each
        /// corner moved along the bisector so the sides stay parallel to the path.
        /// </summary>
        internal static List<Point> OffsetPath(List<Point> path, double offset, bool closed)
        {
            var sides = new List<Vector>();
            for (int i = 0; i < path.Count - 1; i++)
            {
                // A repeated point gives a zero side so it does not skew its neighbours.
                sides.Add(path[i] == path[i + 1] ? new Vector() : PolyLineUtils.GetUnitSideStep(path[i], path[i + 1]));
            }
            var result = new List<Point>();
            for (int i = 0; i < path.Count; i++)
            {
                Vector before, after;
                // Closed paths join the last side to the first at both end points, which assumes
                // the last point repeats the first.
                if (closed && (i == 0 || i == path.Count - 1))
                {
                    before = sides[sides.Count - 1];
                    after = sides[0];
                }
                else
                {
                    before = sides[Math.Max(0, i - 1)];
                    after = sides[Math.Min(sides.Count - 1, i)];
                }
                // Dividing by the bisector's projection on the side keeps each side exactly offset
                // away. At a right angle with sides (1,0) and (0,1) the bisector is (1,1) with
                // projection 1, so the corner moves offset × √2.
                var bisector = before + after;
                var along = Vector.Multiply(bisector, after);
                // Opposite or zero sides give no usable bisector, so the point just moves along
                // the following side.
                result.Add(bisector.Length < 1e-9 || along < 1e-9
                    ? path[i] + after * offset
                    : path[i] + bisector * (offset / along));
            }
            return result;
        }
    }
}
