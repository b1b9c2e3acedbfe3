/*
 * Reshapes an elevation raster toward a design raster along one or more polylines so that cut and
 * fill balance. Design masks the cells within each line's buffer distance, gives every changed
 * cell to its nearest masked line and to a bucket by distance along that line, and tallies cut and
 * fill per bucket. A second pass scales back the excess side of each bucket until cut equals the
 * ratio times fill.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;

namespace ControlOverlays.ContoursTool.ContourModels
{
    public static class LongitudinalBalance
    {
        /// <summary>
        /// Per-bucket tally: Cut and Fill are summed positive magnitudes of design change, and the
        /// point lists hold the contributing cells so the second pass scales exactly those cells.
        /// </summary>
        public class PointAndCutFill
        {
            public List<Point<int>> CutPoints;
            public List<Point<int>> FillPoints;

            public double Cut;
            public double Fill;

            /// <summary>
            /// Returns the signed amount to remove so that cut equals cutFillRatio times fill. With
            /// ratio 1, fill 10 and cut 4 it returns 6; with fill 4 and cut 10 the export term is
            /// -6 and is returned. With ratio 2, fill 10 and cut 4 it returns 8, leaving fill 2
            /// against cut 4.
            /// </summary>
            public double ImportExport(double cutFillRatio)
            {
                var exportVol = cutFillRatio * Fill - Cut;
                var importVol = Fill - Cut / cutFillRatio;
                return (exportVol < 0.0) ? exportVol : importVol;
            }

            public PointAndCutFill()
            {
                CutPoints = new List<Point<int>>();
                FillPoints = new List<Point<int>>();
                Fill = Cut = 0;
            }
        }

        /// <summary>
        /// Convenience overload that wraps one line and its buffer distance in a one-element list.
        /// </summary>
        public static RasterStoreFast Design(IEnumerable<Point> line, int distanceFromLine,
                                             RasterStoreFast elevation, RasterStoreFast design,
                                             double cutFillRatio,
                                             ProgressChangedEventHandler? progressUpdater = null,
                                             CancellationToken cancellationToken = default) =>
            Design(new[] { (line, distanceFromLine) }, elevation, design, cutFillRatio, progressUpdater, cancellationToken);

        /// <summary>
        /// Returns a clone of elevation in which cells in a line's mask take the design, with the
        /// excess side of each unbalanced band held back by a share of its design change. Cells outside every line's mask, or with no
        /// change, keep their elevation.
        /// </summary>
        public static RasterStoreFast Design(IEnumerable<(IEnumerable<Point> line, int distanceFromLine)> lines,
                                             RasterStoreFast elevation, RasterStoreFast design,
                                             double cutFillRatio,
                                             ProgressChangedEventHandler? progressUpdater = null, CancellationToken cancellationToken = default)
        {
            int currentProgress = 0;
            // Only rising percentages are forwarded, so 0 is never reported, and the second phase,
            // whose scale restarts at 0, shows nothing until it passes the first phase's last
            // value.
            void setProgress(int progress, string userState)
            {
                if (progress <= currentProgress) return;
                progressUpdater?.Invoke(null, new ProgressChangedEventArgs(progress, userState));
                currentProgress = progress;
            }

            // Buckets are twice the cell width wide but at least 2 units; with cell width 5, a
            // distance of 37 falls in bucket 3.
            int distanceToIndex(double distance) => (int)Math.Floor(distance * 1.0 / Math.Max(2, design.CellWidth * 2));

            // Results go to this clone while elevation and design stay untouched, which the second
            // pass relies on when it recomputes each cell's design change.
            var outRaster = elevation.Clone();

            var results = new List<(IEnumerable<Point> line, BitArray2D mask)>();
            var results2 = new List<PointAndCutFill[]>();
            foreach (var (line, distanceFromLine) in lines)
            {
                // One bucket per slot, up to and including the slot of the full line length.
                var pointsAtDistanceAlongLine = new PointAndCutFill[distanceToIndex(PolyLineUtils.Length(line)) + 1];
                for (int i = 0; i < pointsAtDistanceAlongLine.Length; i++)
                    pointsAtDistanceAlongLine[i] = new PointAndCutFill();
                results2.Add(pointsAtDistanceAlongLine);
                BitArray2D bits = GetBitmask(elevation, line, distanceFromLine, cancellationToken);
                results.Add((line, bits));
            }

            int i2 = 0;
            int total = design.RowCount * design.ColumnCount;
            for (int x = 0; x < design.ColumnCount; x++)
            {
                for (int y = 0; y < design.RowCount; y++)
                {
                    var current = new Point<int>(x, y);

                    var change = design[current] - elevation[current];

                    if (change == 0) continue;

                    var utmPoint = RasterMorphs.GridPoint2UTM(design, current);
                    var nearbyLines = results.Where(v => v.mask[x, y]).ToList();
                    var (nearestLine, nearestPointOnNearbyLine) = getNearestLine(utmPoint, nearbyLines.Select(i => i.line),
                                                                          cancellationToken);

                    // A cell in no mask hands getNearestLine an empty list, which returns a null
                    // line, so the cell keeps its elevation.
                    if (nearestLine == null) continue;
                    outRaster[current] = design[current];

                    var placeOnLine = PolyLineUtils.DistanceOfPointAlongLine(nearestLine, nearestPointOnNearbyLine);
                    // results and results2 are filled in the same order, so this index, found by
                    // reference equality on the line, links a line to its buckets; a line object
                    // passed twice resolves to its first entry.
                    var idx = results.FindIndex(r => r.line == nearestLine);
                    var pointAndCutFills = results2[idx];
                    var pointAndCutFill = pointAndCutFills[distanceToIndex(placeOnLine)];
                    // Positive change is fill; cut is stored as a positive magnitude by
                    // subtracting the negative change.
                    if (change > 0)
                    {
                        pointAndCutFill.Fill += change;
                        pointAndCutFill.FillPoints.Add(current);
                    }
                    else
                    {
                        pointAndCutFill.Cut -= change;
                        pointAndCutFill.CutPoints.Add(current);
                    }

                    setProgress(i2++ * 10 / total, "Balancing Dirt");
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            // Only unbalanced buckets count toward the second-phase total; when there are none,
            // the loop body never runs, so the zero total is never divided by.
            total = results2.Sum(pointsAtDistanceAlongLine => pointsAtDistanceAlongLine.Count(p => p.ImportExport(cutFillRatio) != 0));
            i2 = 0;
            foreach (var pointsAtDistanceAlongLine in results2)
            {
                foreach (var p in pointsAtDistanceAlongLine)
                {
                    var toImportExport = p.ImportExport(cutFillRatio);
                    if (toImportExport == 0) continue;

                    // Each fill cell ends at elevation plus (1 - ratio) of its change: with fill
                    // 10 and 6 to remove, a ratio of 0.6 leaves each cell 40% of its rise. With a
                    // positive cutFillRatio, a bucket with fill but no cut gets ratio 1, and its
                    // cells return to elevation.
                    if (toImportExport > 0)
                    {
                        var ratioExport = toImportExport / p.Fill;
                        foreach (var point in p.FillPoints)
                            outRaster[point] -= (design[point] - elevation[point]) * ratioExport;
                    }
                    else
                    {
                        // Subtracting a share of a negative change raises cut cells: with cut 10
                        // and -6 returned, a ratio of 0.6 leaves 40% of each cell's depth.
                        var ratioImport = Math.Abs(toImportExport / p.Cut);
                        foreach (var point in p.CutPoints)
                            outRaster[point] -= (design[point] - elevation[point]) * ratioImport;
                    }

                    setProgress(i2++ * 90 / total, "Processing");
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            return outRaster;
        }

        private static (IEnumerable<Point> line, Point utmPoint) getNearestLine(Point utmPoint, IEnumerable<IEnumerable<Point>> lines,
            CancellationToken cancellationToken)
        {
            var nearestDistance = double.MaxValue;
            IEnumerable<Point>? nearestLine = null;
            var nearestPointOnLine = new Point();

            // A single candidate is returned without measuring distance.
            if (lines.CountIs(1))
                return (lines.Single(), PolyLineUtils.GetNearestPointOnLine(lines.Single(), utmPoint));

            foreach (var line in lines)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var nearestPoint = PolyLineUtils.GetNearestPointOnLine(line, utmPoint);
                var distance = (utmPoint - nearestPoint).Length;
                // Strict comparison keeps the earlier line on ties.
                if (!(nearestDistance > distance)) continue;
                nearestDistance = distance;
                nearestLine = line;
                nearestPointOnLine = nearestPoint;
            }

            return (nearestLine!, nearestPointOnLine);
        }

        /// <summary>
        /// Buffers the polyline by distance with rounded ends into a polygon, then sets each grid
        /// cell of rasterStore found inside it.
        /// </summary>
        public static BitArray2D GetBitmask(RasterStoreFast rasterStore, IEnumerable<Point> points, int distance,
                                            CancellationToken cancellationToken = default)
        {
            var bits = rasterStore.MakeBitArray2D();
            // Null or empty points return the new mask without setting any cell.
            if (points == null || !points.Any()) return bits;

            var bounds = PolyLineUtils.GetBoundingPolygon(points, distance, ClipperLib.EndType.etOpenRound, cancellationToken);
            var gridPointsInPolygonByScanLineOblique = RasterMorphs.GridPointsInPolygonByScanLineOblique(rasterStore, bounds, cancellationToken);

            foreach (var point in gridPointsInPolygonByScanLineOblique)
                bits[point] = true;
            
            return bits;
        }
    }
}
