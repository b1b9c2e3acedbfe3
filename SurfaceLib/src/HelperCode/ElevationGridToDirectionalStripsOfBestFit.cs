/*
 * Fits elevation surfaces to a raster grid along a chosen direction. Each data cell becomes a
 * point, the points are rotated so that the direction lies along X, and they are sliced into
 * strips of fixed width across it; each strip is then fitted as elevation against distance. The
 * public dispatcher picks one of three fits per strip: one least-squares line, a line with a
 * forced percent slope, or a chain of section fits held inside a slope range. That chain is either
 * clamped plane by plane with back-adjustment or, when an end elevation is locked, balanced by a
 * linear programming solver. Fitted elevations go into a new grid of the same size, and segment
 * outlines are rotated back to map coordinates for the returned BestFitResult. Every progress
 * report also checks the cancellation token, and the only shared state is the static random
 * generator that shifts section starts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MapLib;
using System.Windows.Media.Media3D;
using System.ComponentModel;
using System.Runtime.InteropServices;
using CommonLib.HelperCode;
using OptimisationHelpers;

namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// Apart from three private instance helpers at the end, which measure a slope directly from
    /// neighbouring cells, every routine here is static.
    /// </summary>
    public class ElevationGridToDirectionalStripsOfBestFit
    {
        /// <summary>
        /// Degrees-to-radians factor (pi over 180), used by getEndPoint before calling Math.Sin and
        /// Math.Cos.
        /// </summary>
        private const double DEG2RADFACTOR = 0.017453292519943295;
        /// <summary>
        /// Shared by every call. Its only use is the random backward shift of the first section
        /// boundary in the variable-slope fit, so results differ between runs unless it is
        /// reseeded.
        /// </summary>
        private static Random _rng { get; set; } = new Random();

        /// <summary>
        /// Replaces the shared generator with a seeded one so the random section offsets, and with
        /// them the variable-slope results, repeat from run to run.
        /// </summary>
        internal static void ReseedRandomNumberGeneratorForTesting(int seed)
        {
            _rng = new Random(seed);
        }

        /// <summary>
        /// Routes on the chosen method. The two fixed-slope modes leave incomplete false and
        /// fractionComplete 1.0; only the slope-range mode overwrites them. slopeMinimum and
        /// slopeMaximum are percentages compared against -100 times a fitted slope, so the defaults
        /// bound the fall along the direction to between 0.05 and 0.2 percent.
        /// </summary>
        public static BestFitResult CreateDirectionalStripsOfBestFit(double[,] grid, Rect envelope, System.Double nullValue, System.Double pixelSize, double direction, double planeOfBestFitWidth, DirectionalBestFitMethods directionalBestFitMethod, out bool incomplete, out double fractionComplete, double forcedPercentSlope = 0, double slopeMinimum = 0.05, double slopeMaximum = 0.2, double sectionLength = 20, bool calculateOnlyCutsForMinMaxSlope = false, bool calculateStripCrossSlopeFits = false, double targetCutFillRatio=1.0, LockableEnum startElevationLock= LockableEnum.Unlocked, LockableEnum endElevationLock= LockableEnum.Unlocked, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            // Only this overload checks for a null grid; the others read its dimensions straight
            // away.
            if (grid == null)
            {
                throw new ArgumentNullException("grid");
            }

            incomplete = false;
            fractionComplete = 1.0;
            int columnCount = grid.GetLength(0);
            switch (directionalBestFitMethod)
            {
                case DirectionalBestFitMethods.AutoFit:
                    // AutoFit: an unconstrained least-squares line per strip.
                    return CreateDirectionalStripsOfBestFit(grid, envelope, nullValue, pixelSize, direction, planeOfBestFitWidth, false, 0, progressChanged, cancellationToken);
                case DirectionalBestFitMethods.ManualSlope:
                    // ManualSlope: every strip gets forcedPercentSlope and only the line's height
                    // is fitted.
                    return CreateDirectionalStripsOfBestFit(grid, envelope, nullValue, pixelSize, direction, planeOfBestFitWidth, true, forcedPercentSlope, progressChanged, cancellationToken);
                case DirectionalBestFitMethods.ManualSlopeRange:
                    return CreateDirectionalVariableSlopeOfBestFit(grid, envelope, nullValue, pixelSize, direction, planeOfBestFitWidth, slopeMinimum, slopeMaximum, sectionLength, out incomplete, out fractionComplete, calculateOnlyCutsForMinMaxSlope, calculateStripCrossSlopeFits, targetCutFillRatio, startElevationLock, endElevationLock, progressChanged, cancellationToken);
                default:
                    // Any other value, including an undefined value cast to the enum, is rejected.
                    throw new InvalidEnumArgumentException(nameof(directionalBestFitMethod), (int)directionalBestFitMethod, typeof(DirectionalBestFitMethods));
            }
        }

        /// <summary>
        /// Fits one line per strip. The grid is indexed [column, row], so dimension 0 is the column
        /// count and cell (i, j) sits at (i * pixelSize, j * pixelSize) before rotation. With
        /// percentSlopeIsConstant the slope is forcedPercentSlope / 100 and only the height is
        /// fitted; otherwise least squares chooses both slope and intercept.
        /// </summary>
        public static BestFitResult CreateDirectionalStripsOfBestFit(double[,] grid, Rect envelope, System.Double nullValue, System.Double pixelSize, double direction, double planeOfBestFitWidth, bool percentSlopeIsConstant = false, double forcedPercentSlope = 0, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            var columnCount = grid.GetLength(0);
            var rowCount = grid.GetLength(1);

            // Checks cancellation before raising the event, so every progress step is also a point
            // where OperationCanceledException can be thrown. The event sender is null and no user
            // state is attached.
            void updateProgress(int progress)
            {
                cancellationToken.ThrowIfCancellationRequested();

                progressChanged?.Invoke(null, new ProgressChangedEventArgs(progress, null));
            }

            updateProgress(0);

            var listOfGridPoints = new List<Point>(columnCount * rowCount);

            for (int i = 0; i < columnCount; i++)
            {
                for (int j = 0; j < rowCount; j++)
                {
                    if (grid[i, j] != nullValue)
                    {
                        // Points are added column by column. Later steps pair entry i of this list
                        // with entry i of the rotated list to find the source cell again.
                        listOfGridPoints.Add(new Point(i * pixelSize, j * pixelSize));
                    }
                }
            }

            // Rotates about the origin by minus (90 - direction) degrees, so a direction of 90
            // leaves the points unchanged. Segment outlines are rotated back by the positive angle
            // further down.
            var listOfRotatedGridPoints = GeoCalcs.RotatePointsAroundPoint(listOfGridPoints, new Point(0, 0), -1 * (90 - direction));
            updateProgress(20);

            // minX and minY shift distances and strip offsets so that both start at zero.
            var minX = listOfRotatedGridPoints.Min(p => p.X);
            var maxX = listOfRotatedGridPoints.Max(p => p.X);

            // minimum Y
            var minY = listOfRotatedGridPoints.Min(p => p.Y);
            // maximum Y
            var maxY = listOfRotatedGridPoints.Max(p => p.Y);

            updateProgress(40);

            var listOfListOfStripPoints = new Dictionary<double, List<Point>>();
            for (int i = 0; i < listOfRotatedGridPoints.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Strip key is the offset across the direction, floored to a multiple of the strip
                // width. With width 5, an offset of 7.3 gives Floor(1.46) * 5 = 5, so every offset
                // from 5 up to just under 10 shares key 5.
                var y = Math.Floor((listOfRotatedGridPoints[i].Y - minY) / planeOfBestFitWidth) * planeOfBestFitWidth;
                // Each point is stored as (distance along the strip measured from minX,
                // elevation), so Point.Y here holds a height rather than a position.
                if (!listOfListOfStripPoints.ContainsKey(y))
                {
                    // add height because it makes the plane of best fit more accurate
                    listOfListOfStripPoints.Add(y, new List<Point>());
                    // The cell index is recovered by dividing the unrotated position by pixelSize
                    // and rounding, which absorbs floating error: with pixelSize 0.5, cell 3 sits
                    // at 1.5, and 1.5 / 0.5 rounds back to 3.
                    listOfListOfStripPoints[y].Add(new Point(listOfRotatedGridPoints[i].X - minX,
                            grid[(int)Math.Round(listOfGridPoints[i].X / pixelSize, 0, MidpointRounding.AwayFromZero),
                                 (int)Math.Round(listOfGridPoints[i].Y / pixelSize, 0, MidpointRounding.AwayFromZero)]));
                }
                else
                {
                    listOfListOfStripPoints[y].Add(new Point(listOfRotatedGridPoints[i].X - minX,
                        grid[(int)Math.Round(listOfGridPoints[i].X / pixelSize, 0, MidpointRounding.AwayFromZero),
                            (int)Math.Round(listOfGridPoints[i].Y / pixelSize, 0, MidpointRounding.AwayFromZero)]));
                }
            }

            updateProgress(60);

            // Calculate the plane of best fit values for each of the strips
            var parameters = new ConcurrentDictionary<double, StripSegmentParams>();
            // Strips are fitted in parallel. Each key is visited once, so every TryAdd into the
            // concurrent dictionary succeeds.
            Parallel.ForEach(listOfListOfStripPoints, kvp =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A single-point strip gives no slope, so it becomes a flat line (slope 0) at that
                // point's elevation.
                if (kvp.Value.Count > 1)
                {
                    LinearBestFitParams param;
                    if (percentSlopeIsConstant)
                    {
                        param = getLineOfBestFitWhenSlopeConstant(kvp.Value, forcedPercentSlope);
                    }
                    else
                    {
                        param = getLineOfBestFit(kvp.Value);
                    }

                    // A NaN slope or intercept falls back to the same flat line through the
                    // elevation of the strip's first stored point.
                    if (double.IsNaN(param.Intercept) || double.IsNaN(param.Slope))
                    {
                        // Each strip gets one segment from distance 0 to its furthest point, with
                        // the strip key as its start edge distance. In this file the three
                        // LinearBestFitParams arguments are used as slope, intercept and MeanX;
                        // MeanX is NaN here.
                        parameters.TryAdd(kvp.Key, new StripSegmentParams(0, kvp.Value.Max(p => p.X), kvp.Key, planeOfBestFitWidth, new LinearBestFitParams(0, kvp.Value[0].Y, double.NaN)));
                    }
                    else
                    {
                        parameters.TryAdd(kvp.Key, new StripSegmentParams(0, kvp.Value.Max(p => p.X), kvp.Key, planeOfBestFitWidth, param));
                    }
                }
                else
                {
                    parameters.TryAdd(kvp.Key, new StripSegmentParams(0, kvp.Value.Max(p => p.X), kvp.Key, planeOfBestFitWidth, new LinearBestFitParams(0, kvp.Value[0].Y, double.NaN)));
                }
            });
            // Copies the fits into an ordinary dictionary. Strips are inserted in ascending key
            // order, and each fit is wrapped in a one-element list to match the shape the
            // variable-slope path returns.
            var bestFitParametersByStrip = new Dictionary<double, List<StripSegmentParams>>(parameters.Count);

            foreach (var y in parameters.Keys.OrderBy(k => k).ToList())
            {
                bestFitParametersByStrip.Add(y, new List<StripSegmentParams>() { parameters[y] });
            }

            updateProgress(80);

            // best fit plane calculation
            var planeSlopeParams = GridHelpers.InitializeGridWithValue(columnCount, rowCount, nullValue);
            // Writes fitted heights in parallel. Each point comes from a distinct cell, so no two
            // iterations write the same element, and cells that held nullValue have no point and
            // keep their initial value.
            Parallel.For(0, listOfRotatedGridPoints.Count, i =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Uses the same key formula as the bucketing loop, so the lookup below always
                // finds the strip.
                var y = Math.Floor((listOfRotatedGridPoints[i].Y - minY) / planeOfBestFitWidth) * planeOfBestFitWidth;
                // Height is intercept + slope * distance; for example, intercept 100, slope -0.01
                // and distance 40 give 99.6.
                var height = bestFitParametersByStrip[y][0].PrimaryFitParams.Intercept + bestFitParametersByStrip[y][0].PrimaryFitParams.Slope * (listOfRotatedGridPoints[i].X - minX);
                planeSlopeParams[(int)Math.Round(listOfGridPoints[i].X / pixelSize, 0, MidpointRounding.AwayFromZero), (int)Math.Round(listOfGridPoints[i].Y / pixelSize, 0, MidpointRounding.AwayFromZero)] = height;
            });

            foreach (var kvp in bestFitParametersByStrip)
            {
                foreach (var sp in kvp.Value)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Segment outlines are in strip-local coordinates. Adding the minima back and
                    // rotating by the opposite angle returns them to grid orientation.
                    var boundaryRotatedBackToGridOrientation = GeoCalcs.RotatePointsAroundPoint(sp.Boundary.Select(p => new Point(p.X + minX, p.Y + minY)).ToList(), new Point(0, 0), 90 - direction);
                    sp.Boundary = new List<Point>(5);
                    foreach (var p in boundaryRotatedBackToGridOrientation)
                    {
                        // Shifts by the envelope origin and turns the row-based y into map Y with
                        // envelope.Y + Height - y, so y = 0 maps to the envelope's top edge.
                        sp.Boundary.Add(new Point(p.X + envelope.X, envelope.Y + envelope.Height - p.Y));
                    }
                }
            }

            updateProgress(100);

            return new BestFitResult(grid, nullValue, envelope, planeSlopeParams, bestFitParametersByStrip);
        }

        /// <summary>
        /// Splits each strip into sections along the direction and chains their fits within
        /// minSlope and maxSlope, which are percentages. stripWidth plays the role of
        /// planeOfBestFitWidth. fractionComplete is the share of all strips whose fit finished
        /// without being marked incomplete.
        /// </summary>
        public static BestFitResult CreateDirectionalVariableSlopeOfBestFit(double[,] grid, Rect envelope, System.Double nullValue, System.Double pixelSize, double direction, double stripWidth, double minSlope, double maxSlope, double sectionLength, out bool incomplete, out double fractionComplete, bool calculateOnlyCuts, bool calculateStripCrossSlopeFits = true, double targetCutFillRatio = 1.0, LockableEnum startElevationLock = LockableEnum.Unlocked, LockableEnum endElevationLock = LockableEnum.Unlocked, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            var columnCount = grid.GetLength(0);
            var rowCount = grid.GetLength(1);

            incomplete = false;

            void updateProgress(int progress)
            {
                cancellationToken.ThrowIfCancellationRequested();

                progressChanged?.Invoke(null, new ProgressChangedEventArgs(progress, null));
            }

            updateProgress(0);

            var listOfGridPoints = new List<Point>(columnCount * rowCount);

            for (int i = 0; i < columnCount; i++)
            {
                for (int j = 0; j < rowCount; j++)
                {
                    if (grid[i, j] != nullValue)
                    {
                        listOfGridPoints.Add(new Point(i * pixelSize, j * pixelSize));
                    }
                }
            }
            // Rows grow downward here, so rotating by 90 minus the direction aligns the chosen
            // direction with X. The opposite angle rotates the outlines back below.
            var listOfRotatedGridPoints = GeoCalcs.RotatePointsAroundPoint(listOfGridPoints, new Point(0, 0), 90 - direction);

            // Without any data cell the minima and maxima below would fail, so a message for the
            // user is raised instead.
            if (!listOfRotatedGridPoints.Any())
            {
                throw new InvalidOperationException("Unable to finish as it appears theres no surface to work on. Try changing the area selection?");
            }

            updateProgress(20);

            var minX = listOfRotatedGridPoints.Min(p => p.X);
            var maxX = listOfRotatedGridPoints.Max(p => p.X);

            // minimum Y
            var minY = listOfRotatedGridPoints.Min(p => p.Y);
            // maximum Y
            var maxY = listOfRotatedGridPoints.Max(p => p.Y);

            updateProgress(40);

            var listOfListOfStripPoints = new Dictionary<double, List<Point3D>>();
            var pointIndex = 0;

            // Walks cells in the same column-major order that built listOfGridPoints and advances
            // pointIndex only on data cells, so pointIndex always names the rotated copy of cell
            // (i, j).
            for (int i = 0; i < columnCount; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                for (int j = 0; j < rowCount; j++)
                {
                    // if we find that the strip itself is null skip this point
                    if (!(grid[i, j] == nullValue))
                    {
                        var y = Math.Floor((listOfRotatedGridPoints[pointIndex].Y - minY) / stripWidth) * stripWidth;
                        // Each point keeps distance along the strip (X), offset across from minY
                        // (Y) and elevation (Z). The cross fit later regresses on Y, so sideways
                        // offsets are measured across the whole area, not from each strip's own
                        // edge.
                        var p = new Point3D(listOfRotatedGridPoints[pointIndex].X - minX, listOfRotatedGridPoints[pointIndex].Y - minY, grid[i, j]);
                        if (!listOfListOfStripPoints.ContainsKey(y))
                        {
                            // add height because it makes the plane of best fit more accurate

                            listOfListOfStripPoints.Add(y, new List<Point3D>() { p });
                        }
                        else
                        {
                            listOfListOfStripPoints[y].Add(p);
                        }
                        pointIndex++;
                    }
                }
            }

            updateProgress(60);

            var updateProgressFrom = 60;
            var lastProgressReport = 0;

            // Keys come in order of first appearance. Each is pre-filled with null so the loop can
            // assign by key.
            var listOfY = listOfListOfStripPoints.Keys.ToList();

            var listOfValueCount = listOfY.Count;

            var planeStripParametersByStrip = new Dictionary<double, List<StripSegmentParams>>(listOfValueCount);
            foreach (var key in listOfY)
            {
                planeStripParametersByStrip.Add(key, null);
            }

            var startYAsListIndex = new List<double>();
            double numFullyComplete = 0;

            // Calculate the plane of best fit values for each of the strips
            for (int i = 0; i < listOfValueCount; i++)
            {
                // Strips with one point are not fitted. Their keys are collected and removed after
                // the loop, so their cells stay null in the output grid.
                if (listOfListOfStripPoints[listOfY[i]].Count > 1)
                {
                    // The callee sorts this strip's point list in place.
                    planeStripParametersByStrip[listOfY[i]] = getVariableSlopeSurfaceOfBestFit(pixelSize, listOfListOfStripPoints[listOfY[i]], sectionLength, listOfY[i], stripWidth, minSlope, maxSlope, calculateOnlyCuts, calculateStripCrossSlopeFits, out bool thisPlaneIncomplete, targetCutFillRatio, startElevationLock, endElevationLock);

                    // incomplete becomes true if any strip was incomplete; numFullyComplete counts
                    // the fitted strips that were not.
                    incomplete |= thisPlaneIncomplete;
                    numFullyComplete += !thisPlaneIncomplete ? 1 : 0;
                }
                else
                {
                    startYAsListIndex.Add(listOfY[i]);
                }

                lastProgressReport++;
                // Maps strips done onto progress 60 to 80 with integer division. With 10 strips,
                // after 3 the value is 20 * 3 / 10 = 6, giving 66; a report is sent only when this
                // value rises.
                var thisIterProgress = System.Convert.ToInt32(20 * lastProgressReport / listOfValueCount);

                if (60 + thisIterProgress > updateProgressFrom)
                {
                    updateProgressFrom = 60 + thisIterProgress;
                    updateProgress(updateProgressFrom);
                }
            }

            // Single-point strips count in the denominator but never in the numerator: with 10
            // strips, 8 complete and one skipped, the result is 0.8. The earlier throw guarantees
            // at least one strip.
            fractionComplete = numFullyComplete / listOfValueCount;

            if (startYAsListIndex.Count > 0)
            {
                foreach (var i in startYAsListIndex)
                {
                    planeStripParametersByStrip.Remove(i);
                }
            }

            updateProgress(80);
            var directionalStripsOfBestFitGrid = GridHelpers.InitializeGridWithValue(columnCount, rowCount, nullValue);

            // Passing the token in ParallelOptions lets Parallel.For stop scheduling iterations
            // once cancelled, in addition to the check inside each iteration.
            var po = new ParallelOptions();
            po.CancellationToken = cancellationToken;
            Parallel.For(0, listOfRotatedGridPoints.Count, po, i =>
            {
                po.CancellationToken.ThrowIfCancellationRequested();

                var y = Math.Floor((listOfRotatedGridPoints[i].Y - minY) / stripWidth) * stripWidth;
                // Points in removed single-point strips are skipped, and their cells keep the
                // initial value.
                if (planeStripParametersByStrip.ContainsKey(y))
                {
                    // Evaluates with both the distance along and the offset across, so a cross fit
                    // can tilt the surface sideways.
                    var planeValue = getValueOfPointBasedOnThePlaneItFallsIn(planeStripParametersByStrip[y], listOfRotatedGridPoints[i].X - minX, listOfRotatedGridPoints[i].Y - minY);
                    // Points that fall before the first segment, in a gap, or in a strip with no
                    // segments give NaN and are written as nullValue.
                    planeValue = double.IsNaN(planeValue) ? nullValue : planeValue;
                    directionalStripsOfBestFitGrid[(int)Math.Round(listOfGridPoints[i].X / pixelSize, 0, MidpointRounding.AwayFromZero), (int)Math.Round(listOfGridPoints[i].Y / pixelSize, 0, MidpointRounding.AwayFromZero)] = planeValue;
                }
            });

            // Every remaining value is a list, because the null entries were exactly the
            // single-point strips removed above.
            foreach (var kvp in planeStripParametersByStrip)
            {
                foreach (var sp in kvp.Value)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Rotates by the angle opposite to the forward rotation used for this path.
                    var boundaryRotatedBackToGridOrientation = GeoCalcs.RotatePointsAroundPoint(sp.Boundary.Select(p => new Point(p.X + minX, p.Y + minY)).ToList(), new Point(0, 0), -1 * (90 - direction));
                    sp.Boundary = new List<Point>(5);
                    foreach (var p in boundaryRotatedBackToGridOrientation)
                    {
                        sp.Boundary.Add(new Point(p.X + envelope.X, envelope.Y + envelope.Height - p.Y));
                    }
                }
            }

            updateProgress(100);
            return new BestFitResult(grid, nullValue, envelope, directionalStripsOfBestFitGrid, planeStripParametersByStrip);
        }

        /// <summary>
        /// Returns NaN for a null or empty segment list, which covers a strip whose solver failed.
        /// Otherwise it uses the containing segment, possibly blended with a neighbour. Beyond the
        /// furthest Maximum it extrapolates with the segment that owns that Maximum.
        /// </summary>
        private static double getValueOfPointBasedOnThePlaneItFallsIn(List<StripSegmentParams> listOfPlaneParameters, double distance, double sideways=double.NaN)
        {
            if (listOfPlaneParameters == null || listOfPlaneParameters.Count == 0)
            {
                return double.NaN;
            }

            var planeToUse = findSlopeParamsInterpolated(listOfPlaneParameters, distance);
            if (planeToUse != null)
            {
                return FittedElevation(planeToUse.PrimaryFitParams, planeToUse.SecondaryFitParams, distance, sideways);
            }

            var maxDist = listOfPlaneParameters.Max(pp => pp.Maximum);
            if (distance > maxDist)
            {
                var planeToUse2 = listOfPlaneParameters.Where(pp => pp.Maximum == maxDist).FirstOrDefault();
                return FittedElevation(planeToUse2.PrimaryFitParams, planeToUse2.SecondaryFitParams, distance, sideways);
            }

            // points inside buffer zone but not inside a plane are ignored
            return double.NaN;
        }

        /// <summary>
        /// Finds the first segment whose closed range [Minimum, Maximum] contains distance, so a
        /// distance on a shared edge uses the earlier segment; returns null when none does. The
        /// found segment is copied. When it and its neighbour on the near side both carry cross
        /// fits, its lines are blended with that neighbour's so the surface changes gradually
        /// between section middles; otherwise the copy keeps the segment's own lines.
        /// </summary>
        private static StripSegmentParams findSlopeParamsInterpolated(List<StripSegmentParams> planes, double distance)
        {
            StripSegmentParams interpolatedStrip = null;
            for (int i = 0; i < planes.Count; ++i)
            {
                var ssp = planes[i];
                if (ssp.Minimum <= distance && distance <= ssp.Maximum)
                {
                    interpolatedStrip = new StripSegmentParams(ssp, ssp.PrimaryFitParams.Slope, ssp.PrimaryFitParams.Intercept);
                    var middle = 0.5 * (ssp.Minimum + ssp.Maximum);

                    if (distance < middle && i > 0 && ssp.SecondaryFitParams != null && planes[i - 1].SecondaryFitParams != null)
                    {
                        var ssp2 = planes[i - 1];
                        var middle2 = 0.5 * (ssp2.Minimum + ssp2.Maximum);

                        // Linear weight between the two middles. With the neighbour's middle at
                        // 10, this middle at 30 and distance 25, propToThis is 15 / 20 = 0.75 and
                        // the neighbour gets 0.25; at this segment's own middle the weight is 1.
                        var propToThis = (distance - middle2) / (middle - middle2);
                        var propToLast2 = 1 - propToThis;
                        interpolatedStrip.PrimaryFitParams = new LinearBestFitParams(propToThis * interpolatedStrip.PrimaryFitParams.Slope + propToLast2 * ssp2.PrimaryFitParams.Slope
                                                                                          , propToThis * interpolatedStrip.PrimaryFitParams.Intercept + propToLast2 * ssp2.PrimaryFitParams.Intercept
                                                                                          , propToThis * interpolatedStrip.PrimaryFitParams.MeanX + propToLast2 * ssp2.PrimaryFitParams.MeanX);

                        // adjust interpolated intercept to maintain width-wise smoothness with interpolated param valuation
                        var centralPrimaryPredictedMiddle1 = propToThis * ssp.PrimaryFitParams.GetY(middle) + propToLast2 * ssp2.PrimaryFitParams.GetY(middle2);
                        // Half the gap between the blended line's GetY at distance and the
                        // weighted GetY values at the two middles is taken off the intercept. For
                        // example, 99.0 and 98.6 give 0.2 subtracted.
                        var newIntercept1 = 0.5 * (interpolatedStrip.PrimaryFitParams.GetY(distance) - centralPrimaryPredictedMiddle1);
                        interpolatedStrip.PrimaryFitParams.Intercept -= newIntercept1;
                        interpolatedStrip.SecondaryFitParams = new LinearBestFitParams(propToThis * interpolatedStrip.SecondaryFitParams.Slope + propToLast2 * ssp2.SecondaryFitParams.Slope
                                                                                          , propToThis * interpolatedStrip.SecondaryFitParams.Intercept + propToLast2 * ssp2.SecondaryFitParams.Intercept
                                                                                          , propToThis * interpolatedStrip.SecondaryFitParams.MeanX + propToLast2 * ssp2.SecondaryFitParams.MeanX);

                        break;
                    }
                    else if (distance > middle && i < planes.Count - 1 && ssp.SecondaryFitParams != null && planes[i + 1].SecondaryFitParams != null)
                    {
                        // Mirror of the branch above for the second half, blending towards the
                        // next segment. The same weight formula gives 1 at this middle, falling
                        // towards the next middle.
                        var ssp2 = planes[i + 1];
                        var middle2 = 0.5 * (ssp2.Minimum + ssp2.Maximum);

                        var propToThis = (distance - middle2) / (middle - middle2);
                        var propToLast2 = 1 - propToThis;

                        interpolatedStrip.PrimaryFitParams = new LinearBestFitParams(propToThis * interpolatedStrip.PrimaryFitParams.Slope + propToLast2 * ssp2.PrimaryFitParams.Slope
                                                                                          , propToThis * interpolatedStrip.PrimaryFitParams.Intercept + propToLast2 * ssp2.PrimaryFitParams.Intercept
                                                                                          , propToThis * interpolatedStrip.PrimaryFitParams.MeanX + propToLast2 * ssp2.PrimaryFitParams.MeanX);

                        // adjust interpolated intercept to maintain width-wise smoothness with interpolated param valuation
                        var centralPrimaryPredictedMiddle2 = propToThis * ssp.PrimaryFitParams.GetY(middle) + propToLast2 * ssp2.PrimaryFitParams.GetY(middle2);
                        var newIntercept2 = 0.5 * (interpolatedStrip.PrimaryFitParams.GetY(distance) - centralPrimaryPredictedMiddle2);
                        interpolatedStrip.PrimaryFitParams.Intercept -= newIntercept2;
                        interpolatedStrip.SecondaryFitParams = new LinearBestFitParams(propToThis * interpolatedStrip.SecondaryFitParams.Slope + propToLast2 * ssp2.SecondaryFitParams.Slope
                                                                                          , propToThis * interpolatedStrip.SecondaryFitParams.Intercept + propToLast2 * ssp2.SecondaryFitParams.Intercept
                                                                                          , propToThis * interpolatedStrip.SecondaryFitParams.MeanX + propToLast2 * ssp2.SecondaryFitParams.MeanX);

                        break;
                    }

                    // The search stops at the first containing segment, whether or not it was
                    // blended.
                    break;
                }
            }

            return interpolatedStrip;
        }

        /// <summary>
        /// Main line at distance1 plus cross slope times the sideways offset from the cross fit's
        /// MeanX. For example, intercept 100, slope -0.01 and distance 50 give 99.5; a cross slope
        /// of 0.02 with MeanX 12 and sideways 17 adds 0.1, giving 99.6. Without a sideways value or
        /// cross fit, only the main line is used.
        /// </summary>
        public static double FittedElevation(LinearBestFitParams fitMain, LinearBestFitParams fitCross, double distance1, double distance2 = double.NaN)
        {
            if (double.IsNaN(distance2) || fitCross == null)
            {
                return fitMain.Intercept + distance1 * fitMain.Slope;
            }
            // For cross fits from GetLineOfBestFit, MeanX is the midpoint of the observed offsets,
            // so the cross term is zero at the middle of the strip's points.
            return fitMain.Intercept + distance1 * fitMain.Slope + (distance2 - fitCross.MeanX) * fitCross.Slope;
        }

        /// <summary>
        /// Least squares of Point.Y (elevation) on Point.X (distance). Σy(x - mean) / Σx(x - mean)
        /// equals the usual covariance over variance, because Σ(x - mean) is zero. MeanX is
        /// returned as NaN, and an empty list throws.
        /// </summary>
        private static LinearBestFitParams getLineOfBestFit(List<Point> points)
        {
            if (points.Count < 1)
            {
                throw new Exception("There must be one or more points in order to create a line of best fit!");
            }

            int n = points.Count;
            double sumX = 0;
            double meanX;
            double sumY = 0;
            double meanY;
            double sumX_Y = 0, sumX_X = 0;
            double slope, intercept;

            foreach (var p in points)
            {
                sumX += p.X;
                sumY += p.Y;
            }

            meanX = sumX / n;
            meanY = sumY / n;
            foreach (var p in points)
            {
                sumX_Y += p.Y * (p.X - meanX);
                sumX_X += p.X * (p.X - meanX);
            }

            // Falls back to a flat line at the mean elevation when the spread is at most 1e-6 or
            // the slope magnitude exceeds 2. For example, points (0, 10) and (1, 13) give 1.5 /
            // 0.5 = 3, so the result is slope 0 and intercept 11.5.
            if (Math.Abs(sumX_X) <= 0.000001 || Math.Abs(sumX_Y / sumX_X) > 2)
            {
                slope = 0;
                intercept = meanY;
            }
            else
            {
                slope = sumX_Y / sumX_X;
                intercept = meanY - meanX * slope;
            }
            
            return new LinearBestFitParams(slope, intercept, double.NaN);
        }

        /// <summary>
        /// getX picks the independent axis from each Point3D (distance or sideways offset), and Z
        /// is always the dependent value. Only a spread of exactly zero falls back to flat, and
        /// there is no steepness cap. MeanX is the midpoint of the observed range: values 2, 4 and
        /// 9 give 5.5, although their mean is 5.
        /// </summary>
        public static LinearBestFitParams GetLineOfBestFit(List<Point3D> points, Func<Point3D, double> getX)
        {
            if (points.Count < 1)
            {
                throw new Exception("There must be one or more points in order to create a line of best fit!");
            }

            int n = points.Count;
            double sumX = 0;
            double meanX, minXObs = double.MaxValue, maxXObs = double.MinValue;
            double sumY = 0;
            double meanY;
            double sumX_Y = 0, sumX_X = 0;
            double slope, intercept;

            foreach (var p in points)
            {
                sumX += getX(p);
                sumY += p.Z;
                minXObs = Math.Min(getX(p), minXObs);
                maxXObs = Math.Max(getX(p), maxXObs);
            }

            meanX = sumX / n;
            meanY = sumY / n;
            foreach (var p in points)
            {
                var pX = getX(p);
                sumX_Y += p.Z * (pX - meanX);
                sumX_X += pX * (pX - meanX);
            }

            if (sumX_X == 0)
            {
                slope = 0;
                intercept = meanY;
            }
            else
            {
                slope = sumX_Y / sumX_X;
                intercept = meanY - meanX * slope;
            }
            return new LinearBestFitParams(slope, intercept, 0.5 * (minXObs + maxXObs));
        }

        /// <summary>
        /// Fixes the slope at percentSlope / 100 and passes the line through the centroid. For
        /// example, 2 percent gives 0.02, and with mean distance 50 and mean elevation 100 the
        /// intercept is 100 - 0.02 * 50 = 99.
        /// </summary>
        private static LinearBestFitParams getLineOfBestFitWhenSlopeConstant(List<Point> points, double percentSlope)
        {
            double slope = percentSlope / 100;
            double sumY = 0;
            double sumXObs = 0;
            int n = points.Count;

            for (int i = 0; i < n; ++i)
            {
                sumY += points[i].Y;
                sumXObs += points[i].X;
            }
            double meanY = sumY / n;
            double meanX = sumXObs / n;
            double intercept = meanY - slope * meanX;

            return new LinearBestFitParams(slope, intercept, double.NaN);
        }

        /// <summary>
        /// Cuts the points into equal sections starting at the smallest distance. Each section is
        /// the half-open range [start, start + sectionLength), and sections with fewer than two
        /// points are dropped rather than merged.
        /// </summary>
        private static List<StripSegmentParams> getContinuousStrips(List<Point3D> points, double sectionLength, double startEdgeDistance, double stripWidth, bool calculateCrossSlopes)
        {
            double minDist = points.Min(p => p.X);
            int numSegments = (int)Math.Ceiling((points.Max(p => p.X) - minDist) / sectionLength);
            var listOfPlaneParameters = new List<StripSegmentParams>(numSegments);
            for (int i = 0; i < numSegments; i++)
            {
                double sectionStart = minDist + i * sectionLength;
                double sectionEnd = minDist + (i + 1) * sectionLength;

                // if there are no points, ignore
                var sectionPoints = points.Where(p => p.X >= sectionStart && p.X < sectionEnd).ToList();

                if (sectionPoints.Count == 0 || sectionPoints.Count == 1)
                {
                    continue;
                }

                listOfPlaneParameters.Add(getSlopeSegmentParametersFromPoints(sectionPoints, sectionStart, sectionEnd, startEdgeDistance, stripWidth, calculateCrossSlopes));
            }
            return listOfPlaneParameters;
        }

        /// <summary>
        /// Sorts the caller's list in place by descending distance, since the comparison puts p2
        /// before p1. It then splits the list into runs wherever neighbouring distances differ by
        /// sectionLength or more, fits each run separately and concatenates the results; the strip
        /// is incomplete if any run is. For example, distances 50, 48 and 10 with section length 20
        /// split into [50, 48] and [10].
        /// </summary>
        private static List<StripSegmentParams> getVariableSlopeSurfaceOfBestFit(double pixelSize
            , List<Point3D> points
            , double sectionLength
            , double startEdgeDistance
            , double stripWidth
            , double minSlope
            , double maxSlope
            , bool calculateOnlyCuts
            , bool calculateStripCrossSlopeFits
            , out bool incomplete
            , double targetCutFillRatio = 1.0
            , LockableEnum startElevationLock = LockableEnum.Unlocked
            , LockableEnum endElevationLock = LockableEnum.Unlocked)
        {
            points.Sort(new Comparison<Point3D>((p1, p2) => Math.Sign(p2.X - p1.X)));

            var contiguousPoints = new List<List<Point3D>>();
            if (points.Count > 0)
            {
                int lastIndex = 0;
                for (int i = 1; i < points.Count; ++i)
                {
                    if (Math.Abs(points[i].X - points[i - 1].X) >= sectionLength)
                    {
                        contiguousPoints.Add(points.Skip(lastIndex).Take(i - lastIndex).ToList());
                        lastIndex = i;
                    }
                }
                // lastIndex 0 means no gap was found, so the whole list is passed on as one run.
                if (lastIndex == 0)
                {
                    contiguousPoints.Add(points);
                }
                else
                {
                    contiguousPoints.Add(points.Skip(lastIndex).ToList());
                }
            }


            incomplete = false;

            var listOfPlaneSlopeParams = new List<StripSegmentParams>();
            foreach(var ptContLst in contiguousPoints)
            {
                var variableParams = getVariableSlopeSurfaceOfBestFitContinuous(ptContLst
                    , sectionLength
                    , startEdgeDistance
                    , stripWidth
                    , minSlope
                    , maxSlope
                    , calculateOnlyCuts
                    , out bool segmentIncomplete
                    , calculateStripCrossSlopeFits
                    , targetCutFillRatio
                    , startElevationLock
                    , endElevationLock
                    , pixelSize);

                listOfPlaneSlopeParams.AddRange(variableParams);
                incomplete |= segmentIncomplete;
            }

            return listOfPlaneSlopeParams;
        }

        /// <summary>
        /// Builds sections over one gap-free run. A random backward shift moves the interior
        /// boundaries, the outer edges are clamped to the data, single-point sections are merged
        /// into a neighbour, and cross slopes are clamped. The sections are then chained by the
        /// greedy clamp or, when either end is locked, by the solver. For example, min 0, max 45,
        /// length 20 and offset -7 give sections [0, 13], [13, 33] and [33, 45].
        /// </summary>
        private static List<StripSegmentParams> getVariableSlopeSurfaceOfBestFitContinuous(List<Point3D> points, double sectionLength, double startEdgeDistance, double stripWidth, double minSlope, double maxSlope, bool calculateOnlyCuts, out bool incomplete, bool calculateStripCrossSlopeFits = true, double targetCutFillRatio = 1.0, LockableEnum startElevationLock = LockableEnum.Unlocked, LockableEnum endElevationLock = LockableEnum.Unlocked, double pixelSize=2.0)
        {
            var minDist = points.Min(p => p.X);

            // to miminise the effect the architect has performed, we should add/subtract part of a segment in a random fashion
            var sectionLengthToUse = sectionLength;
            double sectionStartOffset;
            // NextDouble lies in [0, 1), so the shift lies in (-0.7 * sectionLength, 0].
            sectionStartOffset = -sectionLengthToUse * 0.7 * _rng.NextDouble();

            var minDistPlusOffset = minDist + sectionStartOffset;

            var maxDist = points.Max(p => p.X);

            incomplete = false;

            // The count comes from the unshifted range. If every point shares one distance, the
            // count is zero and no sections are built.
            int numSegments = (int)Math.Ceiling((maxDist - minDist) / sectionLengthToUse);
            var listOfPlaneParameters = new List<StripSegmentParams>(numSegments);
            List<int> indicesToBeRemoved = new List<int>();
            int indicesRemovedCount = 0;
            for (int i = 0; i < numSegments; i++)
            {
                double sectionStart = minDistPlusOffset + i * sectionLengthToUse;
                //depending on the section index, the sectionEnd and sectionStart can differ
                double sectionEnd = minDistPlusOffset + (i + 1) * sectionLengthToUse;

                // The first start and last end are pinned to minDist and maxDist, so the random
                // shift only moves interior boundaries.
                if (i == 0)
                {
                    sectionStart = minDist;
                }
                if (i == numSegments - 1)
                {
                    sectionEnd = maxDist;
                }

                //if there are no points, ignore
                var listOfPoints = points.Where(p => p.X >= sectionStart && p.X <= sectionEnd).ToList();

                if (listOfPoints.Count == 0)
                {
                    continue;
                }

                // One point cannot be fitted, so a NaN placeholder holds its place and its list
                // index is recorded; indicesRemovedCount equals the number of entries added so
                // far. Empty sections are skipped with no placeholder.
                if (listOfPoints.Count == 1)
                {
                    indicesToBeRemoved.Add(indicesRemovedCount);
                    listOfPlaneParameters.Add(new StripSegmentParams(sectionStart, sectionEnd, startEdgeDistance, stripWidth, new LinearBestFitParams(double.NaN, double.NaN, double.NaN), null));
                    indicesRemovedCount++;
                    continue;
                }

                listOfPlaneParameters.Add(getSlopeSegmentParametersFromPoints(listOfPoints, sectionStart, sectionEnd, startEdgeDistance, stripWidth, calculateStripCrossSlopeFits));
                indicesRemovedCount++;
            }
            if (indicesToBeRemoved.Count > 0)
            {
                // Merges in reverse so that removing an entry does not shift indices still
                // waiting. The first entry merges with the one after it and any other with the one
                // before; all points from the earlier Minimum up to, but not including, the later
                // Maximum are refitted.
                for (int n = indicesToBeRemoved.Count - 1; n >= 0; --n)
                {
                    int indexOnList = indicesToBeRemoved[n];
                    if (indexOnList == 0)
                    {
                        var start = listOfPlaneParameters[indexOnList].Minimum;
                        var end = listOfPlaneParameters[indexOnList + 1].Maximum;

                        var listOfPoints = points.Where(p => p.X >= start
                            && p.X < end).ToList();

                        listOfPlaneParameters[indexOnList] = getSlopeSegmentParametersFromPoints(listOfPoints, start, end, startEdgeDistance, stripWidth, calculateStripCrossSlopeFits);
                        listOfPlaneParameters.RemoveAt(indexOnList + 1);
                    }
                    else
                    {
                        var start = listOfPlaneParameters[indexOnList - 1].Minimum;
                        var end = listOfPlaneParameters[indexOnList].Maximum;

                        var listOfPoints = points.Where(p => p.X >= start
                            && p.X < end).ToList();

                        listOfPlaneParameters[indexOnList - 1] = getSlopeSegmentParametersFromPoints(listOfPoints, start, end, startEdgeDistance, stripWidth, calculateStripCrossSlopeFits);
                        listOfPlaneParameters.RemoveAt(indexOnList);
                    }
                }
            }

            // Cross slopes are clamped to the larger absolute slope limit converted from percent
            // to a ratio: limits 0.05 and 0.2 give 0.002.
            var crossSlopeSanityLimit = 0.01 * Math.Max(Math.Abs(minSlope), Math.Abs(maxSlope));
            foreach (var p in listOfPlaneParameters)
            {
                var sideSlope = p.SecondaryFitParams?.Slope;
                if (sideSlope.HasValue)
                {
                    var inAbsVal = sideSlope.GetValueOrDefault();
                    if (inAbsVal > crossSlopeSanityLimit)
                    {
                        p.SecondaryFitParams.Slope = crossSlopeSanityLimit;
                    }
                    else if (inAbsVal < -crossSlopeSanityLimit)
                    {
                        p.SecondaryFitParams.Slope = -crossSlopeSanityLimit;
                    }
                }
            }

            // With both ends unlocked the greedy clamp is used and incomplete stays false; a lock
            // on either end switches to the linear programming fit.
            if (startElevationLock == LockableEnum.Unlocked && endElevationLock == LockableEnum.Unlocked)
            {
                return traditionalMultifit(minSlope, maxSlope, calculateOnlyCuts, targetCutFillRatio, minDist, listOfPlaneParameters);
            }
            else
            {
                var startElevation = double.MinValue;
                var endElevation = double.MinValue;

                LinearBestFitParams startCrossFit = null;
                LinearBestFitParams endCrossFit = null;

                // Points within two pixel sizes of an end count as that end.
                double threshold = 2.0 * pixelSize;
                if (startElevationLock != LockableEnum.Unlocked)
                {
                    // After the descending sort the last entry has the smallest distance, so it
                    // marks the start. Walking back, the elevations within the threshold are
                    // averaged, and Count - 1 - j is the number used: 10 points stopping at j = 6
                    // average indices 9, 8 and 7. The start point itself always qualifies, so the
                    // divisor is at least 1.
                    var endX = points[points.Count - 1].X;
                    startElevation = 0;
                    int j;
                    var pointsUsed = new List<Point3D>();
                    for (j = points.Count - 1; j >= 0; j--)
                    {
                        if (Math.Abs(endX - points[j].X) > threshold)
                        {
                            break;
                        }
                        startElevation += points[j].Z;
                        pointsUsed.Add(points[j]);

                    }
                    startElevation /= (points.Count - 1 - j);

                    if (calculateStripCrossSlopeFits)
                    {
                        // A cross fit of these start points against sideways offset; it later
                        // replaces the first output segment's cross fit.
                        startCrossFit = GetLineOfBestFit(pointsUsed, p => p.Y);
                    }
                }

                if (endElevationLock != LockableEnum.Unlocked)
                {
                    // points[0] has the largest distance. On loop exit j equals the number of
                    // points used, which is at least 1.
                    var startX = points[0].X;
                    endElevation = 0;
                    int j;
                    var pointsUsed = new List<Point3D>();
                    for (j = 0; j < points.Count; j++)
                    {
                        if (Math.Abs(startX - points[j].X) > threshold)
                        {
                            break;
                        }
                        endElevation += points[j].Z;
                        pointsUsed.Add(points[j]);
                    }
                    endElevation /= j;

                    if (calculateStripCrossSlopeFits)
                    {
                        endCrossFit = GetLineOfBestFit(pointsUsed, p => p.Y);
                    }
                }

                return LinearProgrammingMultifit(listOfPlaneParameters, minSlope, maxSlope, out incomplete, targetCutFillRatio, startElevationLock, endElevationLock, sectionLengthToUse, startElevation, endElevation, startCrossFit, endCrossFit);
            }
        }

        /// <summary>
        /// Resamples the section planes onto evenly spaced stations, lets the solver add an offset
        /// to each station within the limits, and turns consecutive stations into segments. The
        /// planes are read in ascending order of Minimum. Empty input returns an empty list without
        /// marking it incomplete; a solver failure returns an empty list marked incomplete.
        /// </summary>
        public static List<StripSegmentParams> LinearProgrammingMultifit(List<StripSegmentParams> listOfPlanes, double minSlope, double maxSlope, out bool incomplete, double targetCutFillRatio, LockableEnum startElevationLock, LockableEnum endElevationLock, double sectionLength, double startElevation, double endElevation, LinearBestFitParams startCrossFit = null, LinearBestFitParams endCrossFit = null)
        {
            incomplete = false;
            if (listOfPlanes == null || listOfPlanes.Count() == 0)
            {
                return new List<StripSegmentParams>();
            }
            var indexLast = listOfPlanes.Count() - 1;

            var firstPlane = listOfPlanes[0];
            var lastPlane = listOfPlanes[indexLast];

            var drainLength = lastPlane.Maximum - firstPlane.Minimum;

            // For example, a drain length of 45 with section length 20 gives 1 + Ceiling(2.25) = 4
            // stations spaced 15 apart.
            var pointsInSectionCount = 1 + (int)Math.Ceiling(drainLength / sectionLength);
            var sectionLengthModified = drainLength / (pointsInSectionCount - 1);

            double[] listOfPoints = new double[pointsInSectionCount];
            var listOfCrossCutFits = new LinearBestFitParams[pointsInSectionCount];

            int surfIndex = 0;
            double startSection = firstPlane.Minimum;

            // Stations up to the first plane's middle are taken from that plane's line alone.
            for (; startSection <= firstPlane.Middle; startSection += sectionLengthModified)
            {
                listOfPoints[surfIndex] = firstPlane.PrimaryFitParams.GetY(startSection);
                listOfCrossCutFits[surfIndex] = firstPlane.SecondaryFitParams;
                surfIndex++;           
            }


            if (listOfPlanes.Count() > 1)
            {
                var planeIndex = 1;
                var plane1 = listOfPlanes[planeIndex - 1];
                var plane2 = listOfPlanes[planeIndex];
                var middleDiff = plane2.Middle - plane1.Middle;

                // Stations between the first and last middles are weighted between the pair of
                // planes whose middles bracket them. The inner while only advances, because
                // stations increase.
                for (; startSection < lastPlane.Middle; startSection += sectionLengthModified)
                {
                    while (planeIndex < indexLast && startSection > listOfPlanes[planeIndex].Middle)
                    {
                        planeIndex++;
                        plane1 = listOfPlanes[planeIndex - 1];
                        plane2 = listOfPlanes[planeIndex];
                        middleDiff = plane2.Middle - plane1.Middle;
                    }

                    var prop2 = (startSection - plane1.Middle) / middleDiff;
                    var prop1 = 1.0 - prop2;

                    // Value A evaluates the weighted slope and intercept at the station; value C
                    // weights each plane's value at its own middle.
                    var predictedValueA = prop2 * plane2.PrimaryFitParams.Intercept + prop1 * plane1.PrimaryFitParams.Intercept + (prop2 * plane2.PrimaryFitParams.Slope + prop1 * plane1.PrimaryFitParams.Slope) * startSection;

                    // condition for A is the same as calculating the A between the planes, so in this loop I can just pretend they're together..
                    var predictedValueC = prop2 * plane2.PrimaryFitParams.GetY(plane2.Middle) + prop1 * plane1.PrimaryFitParams.GetY(plane1.Middle);

                    // why the average? The intersection lies mid-way in the secondary fit between the two planes
                    listOfPoints[surfIndex] = 0.5 * (predictedValueA + predictedValueC);
                    // Cross fit comes from plane1 while the station lies before its Maximum, and
                    // from plane2 after that.
                    listOfCrossCutFits[surfIndex] = startSection < plane1.Maximum ? plane1.SecondaryFitParams : plane2.SecondaryFitParams;
                    surfIndex++;
                }
            }

            // The remaining stations are counted back from the last plane's Maximum, so station i
            // sits at Maximum - spacing * (count - 1 - i) and the final station lands exactly on
            // that Maximum.
            for (int i = surfIndex; i < pointsInSectionCount; i++)
            {
                var diff = sectionLengthModified * (pointsInSectionCount - i - 1);
                listOfPoints[i] = lastPlane.PrimaryFitParams.GetY(lastPlane.Maximum - diff);
                listOfCrossCutFits[i] = lastPlane.SecondaryFitParams;
            }

            var balanceLimits = new DrainBalanceLimits();
            {
                balanceLimits.DrainLengthM = drainLength;
                balanceLimits.PointsCount = pointsInSectionCount;
                balanceLimits.CutFillRatio = targetCutFillRatio;

                balanceLimits.MaxSlopePerCent = maxSlope;
                balanceLimits.MinSlopePerCent = minSlope;
                
                // LesserThan caps the start elevation, GreaterThan floors it and EqualTo fixes it;
                // Unlocked adds no bound. End locks below follow the same rule.
                switch (startElevationLock)
                {
                    case LockableEnum.LesserThan:
                        balanceLimits.MaxStartElevationM = startElevation;
                        break;
                    case LockableEnum.GreaterThan:
                        balanceLimits.MinStartElevationM = startElevation;
                        break;
                    case LockableEnum.EqualTo:
                        balanceLimits.MinStartElevationM = startElevation;
                        balanceLimits.MaxStartElevationM = startElevation;
                        break;
                    default:
                        break;

                }

                switch (endElevationLock)
                {
                    case LockableEnum.LesserThan:
                        balanceLimits.MaxEndElevationM = endElevation;
                        break;
                    case LockableEnum.GreaterThan:
                        balanceLimits.MinEndElevationM = endElevation;
                        break;
                    case LockableEnum.EqualTo:
                        balanceLimits.MinEndElevationM = endElevation;
                        balanceLimits.MaxEndElevationM = endElevation;
                        break;
                    default:
                        break;

                }
            }

            var lpSolver = new LpSolver.lpsolver();

            int newSurfaceLength = pointsInSectionCount - 1;
            try
            {
                // BalanceDrain returns one offset per station, which is added to the resampled
                // profile.
                var increments = lpSolver.BalanceDrain(listOfPoints, balanceLimits, out var _);

                for (int i = 0; i < pointsInSectionCount; ++i)
                {
                    // new surface should simply be all the surface offsets calculated by the LP solver, added on to the best-fit surface
                    listOfPoints[i] += increments[i];
                }
            }
            catch(NoValidSolutionException ex)
            {
                // With a zero surface length the loop below builds nothing, so both failure paths
                // log to the console and return an empty, incomplete list.
                Console.WriteLine($"Multi-Fit limits too tight (marking incomplete): {ex.Message}");
                newSurfaceLength = 0;
                incomplete = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Multi-Fit optimization issue (marking incomplete, type:{ex.GetType()}): {ex.Message}");
                newSurfaceLength = 0;
                incomplete = true;
            }

            var newListOfPlanes = new List<StripSegmentParams>(newSurfaceLength);

            var minX = firstPlane.Minimum;
            for (int i = 0; i < newSurfaceLength; i++)
            {
                // Segment i joins station i to station i + 1, and its intercept puts the line
                // through station i at minX. Stations 100 and 99.7 with spacing 15 and minX 30
                // give slope -0.02 and intercept 100.6.
                var slope = (listOfPoints[i + 1] - listOfPoints[i]) / sectionLengthModified;
                var intercept = listOfPoints[i] - slope * minX;

                newListOfPlanes.Add(new StripSegmentParams(minX, minX + sectionLengthModified, firstPlane.StartEdgeDistance, firstPlane.StripWidth, new LinearBestFitParams(slope, intercept, double.NaN), listOfCrossCutFits[i]));
                minX += sectionLengthModified;
            }


            // A locked end uses the cross fit of the points measured at that end instead of the
            // resampled one.
            if (startElevationLock != LockableEnum.Unlocked && newListOfPlanes.Count > 0)
            {
                newListOfPlanes[0].SecondaryFitParams = startCrossFit;
            }

            if (endElevationLock != LockableEnum.Unlocked && newListOfPlanes.Count > 0)
            {
                newListOfPlanes[newSurfaceLength - 1].SecondaryFitParams = endCrossFit;
            }

            return newListOfPlanes;
        }

        /// <summary>
        /// Builds the profile greedily from the first plane to the last. Each plane aims at the
        /// midpoint between its own fitted end and the next plane's fitted start, the slope is
        /// clamped to the range, and each line continues from the previous plane's end.
        /// </summary>
        private static List<StripSegmentParams> traditionalMultifit(double minSlope, double maxSlope, bool calculateOnlyCuts, double targetCutFillRatio, double minDist, List<StripSegmentParams> listOfPlanes)
        {
            var listOfNewPlanes = new List<StripSegmentParams>(listOfPlanes.Count);
            var prevMaximum = minDist;
            var prevValue = double.NaN;
            for (int planeIndex = 0; planeIndex < listOfPlanes.Count; planeIndex++)
            {
                var min = listOfPlanes[planeIndex].Minimum;
                var max = listOfPlanes[planeIndex].Maximum;

                // A good slope is chosen by looking at the previous plane and the next plane to see if it can touch them
                double bestSlope;
                // First of several planes: the target slope runs from its own fitted start to the
                // midpoint of its end and the next plane's start.
                if (planeIndex == 0 && listOfPlanes.Count > 1)
                {
                    bestSlope = (((getPlaneEndValue(listOfPlanes[planeIndex])
                            + getPlaneStartValue(listOfPlanes[planeIndex + 1])) / 2
                            - getPlaneStartValue(listOfPlanes[planeIndex])) / (max - min));
                }
                else if (planeIndex == listOfPlanes.Count - 1)
                {
                    // The last plane, or a sole plane, keeps its own fitted slope.
                    bestSlope = listOfPlanes[planeIndex].PrimaryFitParams.Slope;
                }
                else
                {
                    // Middle planes run from the previous new plane's end, including any
                    // back-adjustment, to the midpoint.
                    bestSlope = (((getPlaneEndValue(listOfPlanes[planeIndex]) + getPlaneStartValue(listOfPlanes[planeIndex + 1])) / 2 - getPlaneEndValue(listOfNewPlanes[planeIndex - 1])) / (max - min));
                }

                // if slope is not within the set bound, curtail it
                double slope;
                // -100 * bestSlope is the fall in percent. For example, -0.003 is a 0.3 percent
                // fall; with a maximum of 0.2 it is clamped to -0.002.
                if (-100 * bestSlope < minSlope)
                {
                    slope = minSlope / -100;
                }
                else if (-100 * bestSlope > maxSlope)
                {
                    slope = maxSlope / -100;
                }
                else
                {
                    slope = bestSlope;
                }

                double intercept;
                if (planeIndex == 0)
                {
                    // The first plane is anchored at its own fitted start.
                    intercept = getPlaneStartValue(listOfPlanes[planeIndex]) - slope * listOfPlanes[planeIndex].Minimum;
                }
                else
                {
                    // Later lines pass through the previous end value at the previous Maximum, so
                    // the profile stays continuous even where a section was skipped.
                    intercept = prevValue - slope * prevMaximum;
                }

                listOfNewPlanes.Add(new StripSegmentParams(listOfPlanes[planeIndex], slope, intercept));

                // Once a slope has been clamped, earlier planes are reworked unless only cuts are
                // wanted, and the last plane's possibly changed line is read back. With
                // calculateOnlyCuts the clamped line is kept as it is.
                if (slope != bestSlope)
                {
                    if (!calculateOnlyCuts)
                    {
                        // back pedaling
                        backAdjustOffsets(listOfPlanes, listOfNewPlanes, minSlope, maxSlope, targetCutFillRatio);
                        intercept = listOfNewPlanes[listOfNewPlanes.Count - 1].PrimaryFitParams.Intercept;
                        slope = listOfNewPlanes[listOfNewPlanes.Count - 1].PrimaryFitParams.Slope;
                    }
                }

                prevMaximum = max;
                // The end value the next plane continues from.
                prevValue = slope * max + intercept;
            }
            return listOfNewPlanes;
        }

        /// <summary>
        /// Primary fit is elevation against distance; the optional cross fit is elevation against
        /// sideways offset.
        /// </summary>
        private static StripSegmentParams getSlopeSegmentParametersFromPoints(List<Point3D> points, double sectionStart, double sectionEnd, double startEdgeDistance, double stripWidth, bool calculateCrossSlope)
        {
            var primarySlopeFits = GetLineOfBestFit(points, p => p.X);
            LinearBestFitParams secondarySlopeFit = null;
            if (calculateCrossSlope)
            {
                secondarySlopeFit = GetLineOfBestFit(points, p => p.Y);
            }
            return new StripSegmentParams(sectionStart, sectionEnd, startEdgeDistance, stripWidth, primarySlopeFits, secondarySlopeFit);
        }

        /// <summary>
        /// Lowers or raises the profile built so far towards the original fits. The shift is scaled
        /// by 1 / (targetCutFillRatio + 1), so a ratio of 1 applies half the average offset and a
        /// ratio of 3 applies a quarter.
        /// </summary>
        private static void backAdjustOffsets(List<StripSegmentParams> listOfPlanes, List<StripSegmentParams> listOfNewPlanes, double minSlope, double maxSlope, double targetCutFillRatio)
        {
            var lastSegment = listOfNewPlanes[listOfNewPlanes.Count - 1];
            var lastElevation = getPlaneEndValue(lastSegment);
            var balancingFactor = 1.0 / (targetCutFillRatio + 1);
            var correctStartElevation = 0.0;
            // Target for the last new plane's end: the original fitted end for the final plane,
            // otherwise the midpoint between that end and the next original start.
            if (listOfNewPlanes.Count == listOfPlanes.Count)
            {
                correctStartElevation = getPlaneEndValue(listOfPlanes[listOfNewPlanes.Count - 1]);
            }
            else
            {
                correctStartElevation = (getPlaneEndValue(listOfPlanes[listOfNewPlanes.Count - 1]) + getPlaneStartValue(listOfPlanes[listOfNewPlanes.Count])) / 2;
            }
            // if the slope is increasing then the cut will be decreasing, undesirable
            var increasingSlope = lastElevation < correctStartElevation;
            // find the last segment whose slope still has room within our constraints
            var lastIndexSatisfyingSlopeConstraint = getIndexOfLastPlaneWithWriggleRoom(listOfNewPlanes, increasingSlope, minSlope, maxSlope);

            // Average of new minus original end elevations, from the plane with room up to the
            // last one.
            var average = calculateAverageOffset(listOfPlanes, listOfNewPlanes, lastIndexSatisfyingSlopeConstraint, listOfNewPlanes.Count - 1);
            double slope, intercept;

            // All planes shift by the same amount, so the joins between them stay continuous.
            if (lastIndexSatisfyingSlopeConstraint == 0)
            {
                // in this case the slopes in the rest of the planes (adjusting for the offset) satisfies the slope constraint, therefore just adjust the intercept
                for (int j = 0; j < listOfNewPlanes.Count; j++)
                {
                    slope = listOfNewPlanes[j].PrimaryFitParams.Slope;
                    intercept = listOfNewPlanes[j].PrimaryFitParams.Intercept - average * balancingFactor;

                    listOfNewPlanes[j] = new StripSegmentParams(listOfNewPlanes[j], slope, intercept);
                }
            }
            else
            {
                // first we want to calculate the end elevation of the last segment satisfying the constraint, 
                // we need this to calculate the new slope
                var lastEndElevation = getPlaneEndValue(listOfNewPlanes[lastIndexSatisfyingSlopeConstraint]) - average * balancingFactor;
                // The plane keeps its start and gets the lowered end, and the slope is recomputed
                // from those two values.
                slope = (lastEndElevation - getPlaneStartValue(listOfNewPlanes[lastIndexSatisfyingSlopeConstraint])) / (listOfNewPlanes[lastIndexSatisfyingSlopeConstraint].Maximum - listOfNewPlanes[lastIndexSatisfyingSlopeConstraint].Minimum);
                // correct the slope to be within the constraint if necessary
                var recalculated = false;
                // The clamp applies only on the side the adjustment is pushing towards.
                if (increasingSlope)
                {
                    if (-100 * slope < minSlope)
                    {
                        recalculated = true;
                        slope = minSlope / -100;
                    }
                }
                else
                {
                    if (-100 * slope > maxSlope)
                    {
                        recalculated = true;
                        slope = maxSlope / -100;
                    }
                }

                // once we have the correct slope we need to make sure that the start elevation is the same as the start elevation of the point
                // if we are to satisfy drainage design purposes, this process is repeated until all points in the future satisfy the constraints
                lastEndElevation = getPlaneStartValue(listOfNewPlanes[lastIndexSatisfyingSlopeConstraint]) + slope * (listOfNewPlanes[lastIndexSatisfyingSlopeConstraint].Maximum - listOfNewPlanes[lastIndexSatisfyingSlopeConstraint].Minimum);
                // Back-solves average so that average times the factor equals the drop actually
                // applied: an old end of 99.8, a new end of 99.6 and a factor of 0.5 give 0.4,
                // which becomes a shift of 0.2.
                average = (getPlaneEndValue(listOfNewPlanes[lastIndexSatisfyingSlopeConstraint]) - lastEndElevation) / balancingFactor;

                intercept = lastEndElevation - slope * listOfNewPlanes[lastIndexSatisfyingSlopeConstraint].Maximum;
                listOfNewPlanes[lastIndexSatisfyingSlopeConstraint] = new StripSegmentParams(listOfNewPlanes[lastIndexSatisfyingSlopeConstraint], slope, intercept);
                // Later planes move by that same drop, which keeps every join continuous.
                for (int k = lastIndexSatisfyingSlopeConstraint + 1; k < listOfNewPlanes.Count; k++)
                {
                    intercept = listOfNewPlanes[k].PrimaryFitParams.Intercept - average * balancingFactor;
                    listOfNewPlanes[k] = new StripSegmentParams(listOfNewPlanes[k], listOfNewPlanes[k].PrimaryFitParams.Slope, intercept);
                }

                // When the slope was clamped, this plane now sits at its limit and the adjustment
                // repeats.
                if (recalculated)
                {
                    backAdjustOffsets(listOfPlanes, listOfNewPlanes, minSlope, maxSlope, targetCutFillRatio);
                }
            }
        }

        /// <summary>
        /// Scans from the last plane backwards and returns the first one whose fall can still move
        /// in the needed direction by more than 1e-9 percent. It returns 0 if none can, which
        /// callers treat the same way as plane 0 having room.
        /// </summary>
        private static int getIndexOfLastPlaneWithWriggleRoom(List<StripSegmentParams> listOfPlanes, bool wriggleUpwards, double minSlope, double maxSlope)
        {
            var lastIndex = 0;
            for (int i = listOfPlanes.Count - 1; i >= 0; i--)
            {
                if (wriggleUpwards)
                {
                    // for slope to be increasing, the value of slope must be decreasing
                    if (-100 * listOfPlanes[i].PrimaryFitParams.Slope - minSlope > 0.000000001)
                    {
                        return i;
                    }
                }
                else
                {
                    if (maxSlope - -100 * listOfPlanes[i].PrimaryFitParams.Slope > 0.000000001)
                    {
                        return i;
                    }
                }
            }
            return lastIndex;
        }

        /// <summary>
        /// Running mean over the inclusive index range: differences 0.3, 0.5 and 0.1 give 0.3, then
        /// 0.4, then 0.3.
        /// </summary>
        private static double calculateAverageOffset(List<StripSegmentParams> listOfPlanes, List<StripSegmentParams> listOfNewPlanes, int startIndex, int endIndex)
        {
            var average = 0.0;

            for (int k = startIndex; k <= endIndex; k++)
            {
                var diff = getPlaneEndValue(listOfNewPlanes[k]) - getPlaneEndValue(listOfPlanes[k]);
                if (k == startIndex)
                {
                    average = diff;
                }
                else
                {
                    average = (diff + average * (k - startIndex)) / (k - startIndex + 1);
                }

            }
            return average;
        }

        private static double getPlaneStartValue(StripSegmentParams planeParams)
        {
            // Line value at the segment's Minimum.
            return planeParams.PrimaryFitParams.Intercept + planeParams.Minimum * planeParams.PrimaryFitParams.Slope;
        }

        private static double getPlaneEndValue(StripSegmentParams planeParams)
        {
            // Line value at the segment's Maximum.
            return planeParams.PrimaryFitParams.Intercept + planeParams.Maximum * planeParams.PrimaryFitParams.Slope;
        }

        /// <summary>
        /// Percent slope between the heights found ahead along direction and behind it, over the
        /// combined distance reached. It keeps the sign only when calculateBackSlopes is set, and
        /// scales by the unit multiplier when elevationUnits is FEET in any letter case.
        /// </summary>
        private double getSlope(double[,] grid, int x, int y, int columnCount, int rowCount, double nullValue, double direction, double pixelSize, bool calculateBackSlopes, string elevationUnits)
        {
            var adjuster = 1.0;
            if (elevationUnits.ToUpperInvariant() == "FEET")
            {
                adjuster = Units.FEET_TO_METERS_MULTIPLIER;
            }
            double slope = 0;

            // Both probes start 10 cells out; getHeight may shorten them and writes the distance
            // it actually used back through ref.
            double distToGo = 10;
            double distGone = 10;
            double startHeight = getHeight(grid, x, y, columnCount, rowCount, nullValue, direction, ref distToGo);
            double opppositeHeight = getHeight(grid, x, y, columnCount, rowCount, nullValue, direction - 180, ref distGone);
            // Equal heights give 0. That includes a null starting cell, where both probes return
            // nullValue.
            if (startHeight != opppositeHeight)
            {
                // Total cells covered on both sides, converted to map units by pixelSize.
                var hypotenuse = distToGo * pixelSize + distGone * pixelSize;
                if (calculateBackSlopes)
                {
                    slope = 100 * (opppositeHeight - startHeight) / hypotenuse;
                }
                else
                {
                    slope = 100 * Math.Abs(opppositeHeight - startHeight) / hypotenuse;
                }
            }

            return slope * adjuster;
        }

        /// <summary>
        /// Returns the value of the first in-grid data cell reached by stepping from (x, y) along
        /// direction, halving the distance until one is found. A null starting cell returns
        /// nullValue and leaves distance unchanged.
        /// </summary>
        private double getHeight(double[,] grid, int x, int y, int columnCount, int rowCount, double nullValue, double direction, ref double distance)
        {
            // If the height is null return the nullValue
            if (grid[x, y] == nullValue)
            {
                return nullValue;
            }

            // Rows are flipped so y grows upwards before moving by a bearing.
            var endPoint = GeoCalcs.MovePoint(new Point(x, rowCount - 1 - y), direction, distance);
            int xOpp = (int)Math.Round(endPoint.X, 0, MidpointRounding.AwayFromZero);
            int yOpp = (rowCount - 1) - (int)Math.Round(endPoint.Y, 0, MidpointRounding.AwayFromZero);

            // The loop always ends: once distance drops below 0.5 cells, both offsets round back
            // to the starting cell, which holds data.
            while (xOpp < 0 || xOpp >= columnCount || yOpp < 0 || yOpp >= rowCount || grid[xOpp, yOpp] == nullValue)
            {
                distance = distance / 2;
                endPoint = getEndPoint(new Point(x, rowCount - 1 - y), direction, distance);
                xOpp = (int)Math.Round(endPoint.X, 0, MidpointRounding.AwayFromZero);
                yOpp = (rowCount - 1) - (int)Math.Round(endPoint.Y, 0, MidpointRounding.AwayFromZero);
            }
            return grid[xOpp, yOpp];
        }
        
        /// <summary>
        /// Moves by a compass bearing, with angle measured clockwise from +Y: sine drives X and
        /// cosine drives Y, so 0 moves up and 90 moves right.
        /// </summary>
        private Point getEndPoint(Point startPoint, double angle, double distance)
        {
            Point endPoint = new Point();
            endPoint.X = startPoint.X + distance * Math.Sin(angle * DEG2RADFACTOR);
            endPoint.Y = startPoint.Y + distance * Math.Cos(angle * DEG2RADFACTOR);
            return endPoint;
        }

    }
}
