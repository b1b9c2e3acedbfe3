/*
 * Fits planes to an elevation grid along a chosen primary slope direction. Each non-null cell is
 * turned into a point, and the points are rotated so the primary direction lies along one axis.
 * The points are then grouped into strips across that direction, and the second overload also cuts
 * each strip into segments along it. Each group gets a least-squares plane, which gives target
 * slopes for two constant-slope line fits. Those two fits are rebuilt into a plane that supplies
 * new heights for a result grid. The work runs on a BackgroundWorker, so the results only appear
 * on the properties once ProcessingCompletededEvent has been raised.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CommonLib;
using CommonLib.HelperCode;
using MapLib;

namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// Holds the input grid and settings together with the outputs of the last run. Read the
    /// outputs only after the completion event, because the run methods return as soon as the
    /// worker has started.
    /// </summary>
    public class ElevationGridToDirectionalPlaneOfBestFit
    {
        #region Consructor
        /// <summary>
        /// The grid is indexed [column, row], so ColumnCount comes from dimension 0 and RowCount
        /// from dimension 1. The result grid starts as null and Progress and ImportVolume start at
        /// zero.
        /// </summary>
        public ElevationGridToDirectionalPlaneOfBestFit(double[,] grid, Rect envelope, double nullValue,
            double pixelSize)
        {
            Grid = grid;
            Envelope = envelope;
            ColumnCount = Grid.GetLength(0);
            RowCount = Grid.GetLength(1);
            NullValue = nullValue;
            PixelSize = pixelSize;
            DirectionalPlaneOfBestFitGrid = null;
            Progress = 0;
            ImportVolume = 0;
        }
        #endregion

        #region Events
        /// <summary>
        /// ProcessingStartedEvent is raised synchronously on the calling thread, before
        /// RunWorkerAsync is called.
        /// </summary>
        public delegate void ProcessingStartedEventHandler(ElevationGridToDirectionalPlaneOfBestFit sender);

        public event ProcessingStartedEventHandler ProcessingStartedEvent;

        public delegate void ProcessingCompletededEventHandler(ElevationGridToDirectionalPlaneOfBestFit sender);

        /// <summary>
        /// Raised after a successful run and also after a failed one. On failure the result
        /// properties keep their previous values and Progress is not set to 100.
        /// </summary>
        public event ProcessingCompletededEventHandler ProcessingCompletededEvent;

        public delegate void ProcessingProgressUpdateEventHandler(ElevationGridToDirectionalPlaneOfBestFit sender, int progress);

        /// <summary>
        /// Carries percentages between 0 and 100, relayed from worker.ReportProgress through the
        /// ProgressChanged handler.
        /// </summary>
        public event ProcessingProgressUpdateEventHandler ProcessingProgressUpdateEvent;
        #endregion
        #region Public Properties
        /// <summary>
        /// Indexed [column, row]. Any cell equal to NullValue is left out of every fit and stays
        /// NullValue in the result grid.
        /// </summary>
        public double[,] Grid { get; set; }
        /// <summary>
        /// Used only at the end of a run, to move strip boundaries back into map coordinates.
        /// Envelope.X serves as the left edge and Envelope.Y + Envelope.Height as the top edge.
        /// </summary>
        public Rect Envelope { get; set; }
        /// <summary>
        /// Has the same dimensions as Grid. It holds a fitted height for each non-null input cell
        /// and NullValue elsewhere.
        /// </summary>
        public double[,] DirectionalPlaneOfBestFitGrid { get; set; }
        /// <summary>
        /// Written by the overload without a segment length. Keys are strip offsets across the
        /// primary direction, in ascending order, and each list holds one StripSegmentParams.
        /// </summary>
        public Dictionary<double, List<StripSegmentParams>> PlaneStripParametersByStrip { get; set; }
        /// <summary>
        /// Written by the overload that takes stripSegmentLength. The outer key is the strip offset
        /// and the inner key is the segment offset along the strip, both inserted in ascending
        /// order.
        /// </summary>
        public Dictionary<double, Dictionary<double, List<StripSegmentParams>>> PlaneStripParametersByStripAndSegment { get; set; }
        public int ColumnCount { get; set; }
        public int RowCount { get; set; }
        public double NullValue { get; set; }
        /// <summary>
        /// Distance covered by one cell. It turns column and row indices into distances and turns
        /// distances back into indices.
        /// </summary>
        public double PixelSize { get; set; }
        public double PrimarySlopeDirection { get; set; }
        /// <summary>
        /// Set to the argument when a run starts. It is replaced by the fitted primary slope times
        /// 100 only when the run ends with a single strip, or a single strip and segment.
        /// </summary>
        public double PrimaryPercentSlope { get; set; }
        public double SecondaryPercentSlope { get; set; }
        public double ImportVolume { get; set; }
        public int Progress { get; set; }

        public object Tag { get; set; }

        #endregion

        /// <summary>
        /// Starts an asynchronous fit with strips only and returns at once. The outcome arrives
        /// through ProcessingCompletededEvent and the DirectionalPlaneOfBestFitGrid and
        /// PlaneStripParametersByStrip properties. With AutoFit the line slopes come from each
        /// strip's least-squares plane and can be clamped to the min/max limits; any other method
        /// uses the fixed percent slopes passed in.
        /// </summary>
        public void CreateDirectionalPlaneOfBestFitUsingRegression(double primarySlopeDirection, DirectionalBestFitMethods primaryBestFitMethod,
            DirectionalBestFitMethods secondaryBestFitMethod, double primaryPercentSlope, double secondaryPercentSlope,
            bool limitPrimarySlope, double primaryPercentSlopeMin, double primaryPercentSlopeMax,
            bool limitSecondarySlope, double secondaryPercentSlopeMin, double secondaryPercentSlopeMax, bool secondarySlopeCannotExceedPrimarySlope,
            bool useStrips, double stripWidth)
        {
            #region Initialize
            PrimarySlopeDirection = primarySlopeDirection;
            PrimaryPercentSlope = primaryPercentSlope;
            SecondaryPercentSlope = secondaryPercentSlope;
            // The worker lambda captures these locals, so it reads the values as they were at call
            // time. grid is only a reference to the same array, so the array must not change while
            // the worker runs.
            var columnCount = ColumnCount;
            var rowCount = RowCount;
            var nullValue = NullValue;
            var pixelSize = PixelSize;
            var grid = Grid;
            var envelope = Envelope;
            Progress = 0;
            #endregion
            #region Run worker thread
            // Raised before the worker is created, so subscribers can prepare before the first
            // progress report arrives.
            if (ProcessingStartedEvent != null) ProcessingStartedEvent.Invoke(this);
            // WorkerReportsProgress must be true, because every ReportProgress call below would
            // otherwise throw InvalidOperationException.
            var worker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
            worker.DoWork += (s, args) =>
            {
                worker.ReportProgress(0);
                // With double.MaxValue as the width, every strip key comes out as 0 and all points
                // form one strip. For example, (Y - minY) = 250 gives 250 / MaxValue ≈ 1e-306,
                // which floors to 0, and 0 × MaxValue is 0.
                if (!useStrips) stripWidth = double.MaxValue;

                // assume simple planar geometry for this calculation with east being +X and north being +Y.  At the end, the returned grid will be rotated back again in Given coordinate system.
                var listOfGridPoints = new List<System.Windows.Point>(columnCount * rowCount);
                // Cells are visited column by column and, inside each column, row by row. Each
                // point is (x·pixelSize, −y·pixelSize), so rows run downward as negative Y.
                for (var x = 0; x < ColumnCount; x++)
                    for (var y = 0; y < rowCount; y++)
                        if (grid[x, y] != nullValue)
                            listOfGridPoints.Add(new System.Windows.Point(x * pixelSize, -1 * y * pixelSize));
                // rotate so as to move to planar coordinate system
                var listOfRotatedGridPoints = GeoCalcs.RotatePointsAroundPoint(listOfGridPoints, new System.Windows.Point(0.0, 0.0), -1 * (90 - primarySlopeDirection));
                // The code pairs listOfRotatedGridPoints[i] with listOfGridPoints[i] throughout,
                // so it relies on the rotation returning the points in the same order.
                worker.ReportProgress(7);

                #region setup for grid values
                // Encode the original grid cells by their distance to the minimum Y
                // Then determine BestSlope for each distance
                var minX = listOfRotatedGridPoints.Min(p => p.X);
                // Min and Max throw InvalidOperationException on an empty list, so a grid with no
                // non-null cells fails here and is reported through args.Error.
                var minY = listOfRotatedGridPoints.Min(p => p.Y);
                var maxY = listOfRotatedGridPoints.Max(p => p.Y);
                worker.ReportProgress(10);
                // Tracks the last percentage sent, so the loop below reports only when the integer
                // percentage rises.
                var progressReportedPercent = 10;
                
                var numberOfPoints = listOfRotatedGridPoints.Count;

                // Each key is a strip offset and each list keeps the cells in scanning order. That
                // order matters later, because the first and last entries are used as the ends of
                // a line.
                var pointsByDistanceFromMinimums = new Dictionary<double, List<Tuple<uint, double>>>(); // key is distance from min, list of tuples listed in order added:  item1 is grid index, item2 is height
                for (var i = 0; i < numberOfPoints; i++)
                {
                    var rotatedPoint = listOfRotatedGridPoints[i];
                    // Example: stripWidth 5 and Y − minY = 12.3 give floor(2.46) = 2, so the key
                    // is 10. The same expression is used in every later pass, and the double keys
                    // only match because of that.
                    var distanceToOrigin = Math.Floor((rotatedPoint.Y - minY) / stripWidth) * stripWidth;
                    if (!pointsByDistanceFromMinimums.ContainsKey(distanceToOrigin))
                        pointsByDistanceFromMinimums.Add(distanceToOrigin, new List<Tuple<uint, double>>());
                    // Rounding X/pixelSize and −Y/pixelSize recovers the column and row. Rounding,
                    // rather than truncating, absorbs floating error, so that 2.9999999 becomes 3
                    // and not 2.
                    var pixelValue = grid[(int)Math.Round(listOfGridPoints[i].X / pixelSize, 0, MidpointRounding.AwayFromZero), (int)Math.Round(-1 * listOfGridPoints[i].Y / pixelSize, 0, MidpointRounding.AwayFromZero)];
                    // Stores the cell as a row-major index, which the fit helpers turn back into a
                    // position or a sparse grid.
                    var gridIndex = BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(columnCount, (int)Math.Round(listOfGridPoints[i].X / pixelSize, 0, MidpointRounding.AwayFromZero), (int)Math.Round(-1 * listOfGridPoints[i].Y / pixelSize, 0, MidpointRounding.AwayFromZero));
                    pointsByDistanceFromMinimums[distanceToOrigin].Add(Tuple.Create(gridIndex, pixelValue));
                    // Integer arithmetic keeps this in the 10–30 range. For example, i = 500 of
                    // 1000 points gives 10 + 10000/1000 = 20.
                    if (10 + (20 * i / numberOfPoints) > progressReportedPercent) // progress will go from 10% to 30%
                    {
                        progressReportedPercent = 10 + (20 * i / numberOfPoints);
                        worker.ReportProgress(progressReportedPercent);
                    }
                }
                worker.ReportProgress(30);
                #endregion
                #region Finding planes for each strip using least squares
                var i1 = 0;
                // The number of strips is the denominator for the 30–80% progress range.
                var keyCount = pointsByDistanceFromMinimums.Count;
                var planeParamsByStrip = new Dictionary<double, Tuple<PlaneParameters, double, double>>(); // items in Tuple are PlaneParameters, PercentSlopeAlongWorkingBearing, PercentSlopeAlongOtherBearing
                // Turns the primary bearing by 90° and wraps it into [0, 360). For example, 300
                // becomes 390, which wraps to 30.
                var otherBearing = primarySlopeDirection + 90.0 >= 360 ? primarySlopeDirection + 90.0 - 360 : primarySlopeDirection + 90.0;
                foreach (var kvpStrip in pointsByDistanceFromMinimums)
                {
                    // A new fitter is made for each strip. planeFromLineOfPoints receives it but
                    // builds its own fitter.
                    var fitPlaneCoeff = new TopoLib.FitPlaneToGridCoefficients();
                    double[] coefficients = null;
                    // A single point gives a flat plane at that point's height, because no slope
                    // can be measured from it.
                    if (kvpStrip.Value.Count == 1)
                    {
                        // care about this case because in the case of a building footprint when you use the LSE solution but the points are conincident in x,y but not in z, you end up with singular matrixs.
                        // actually the below algorithm does not always work for a degenerate grid but close enough for when it does not work
                        coefficients = new[] { 0, 0, kvpStrip.Value[0].Item2 };
                    }
                    else if (kvpStrip.Value.Count == 2)
                    {
                        // care about this case because in the case of a building footprint when you use the LSE solution but the points are conincident in x,y but not in z, you end up with singular matrixs.
                        var indexPoint1 = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, kvpStrip.Value[0].Item1);
                        // The two cells are turned back into column/row positions, so this plane
                        // is expressed in cell units, not distances.
                        var indexPoint2 = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, kvpStrip.Value[1].Item1);
                        var p1 = new System.Windows.Point(indexPoint1.X, indexPoint1.Y);
                        var p2 = new System.Windows.Point(indexPoint2.X, indexPoint2.Y);
                        coefficients = planeFromTwoPoints(p1, p2,  kvpStrip.Value[0].Item2, kvpStrip.Value[1].Item2);
                    }
                    else if (kvpStrip.Value.Count < 20)  // many small lines are degenerate causing singular matrixes thus this hack is here to speed things up
                    {
                        // Between 3 and 19 points, a collinearity check comes before the matrix
                        // fit. A collinear set is fitted with a plane through its end points
                        // instead. If the points are not collinear, coefficients stays null and
                        // the least-squares fit below runs.
                        if (UnitConversions.PointsAreCollinear(kvpStrip.Value.Select(t => GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, t.Item1)).ToList()))
                        {
                            coefficients = planeFromLineOfPoints(columnCount, rowCount, kvpStrip, fitPlaneCoeff);
                        }
                    }
                    // This is reached for 20 or more points, and for smaller sets that are not
                    // collinear.
                    if (coefficients == null)
                    {
                        try
                        {
                            coefficients = fitPlaneCoeff.GetPlaneOfBestFitCoefficients(GridHelpers.CreateGridFromListOfRowMajorOrderPointIndices(kvpStrip.Value, columnCount, rowCount, nullValue), nullValue);
                        }
                        catch (Exception e)
                        {
                            // The singular case is recognised only by this exact exception message
                            // text. After it, the collinear fallback is tried.
                            if (e.Message == "Invalid operation on a singular matrix.")
                            {
                                if (UnitConversions.PointsAreCollinear(kvpStrip.Value.Select(t => GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, t.Item1)).ToList()))
                                {
                                    coefficients = planeFromLineOfPoints(columnCount, rowCount, kvpStrip, fitPlaneCoeff);
                                }
                            }
                            else
                            {
                                // Any other exception is logged and rethrown, which ends DoWork.
                                // The error then reaches RunWorkerCompleted through args.Error.
                                Telemetry.TrackException(e);
                                throw;
                            }
                        }
                    }
                    
                    // Builds the strip plane from the three fitted coefficients. C is fixed at 1,
                    // and the coefficients feed the first two components (swapped, one negated)
                    // and D.
                    var planeParams = new PlaneParameters(-1 * coefficients[1], 1 * coefficients[0], 1, coefficients[2]);
                    // The tuple stores the plane with its percent slopes along the primary bearing
                    // (Item2) and the perpendicular bearing (Item3). The line fits below use these
                    // as targets.
                    planeParamsByStrip.Add(kvpStrip.Key, Tuple.Create(planeParams, TopoLib.PlaneCalcs.CalculatePercentSlopeAlongBearing(planeParams, primarySlopeDirection), TopoLib.PlaneCalcs.CalculatePercentSlopeAlongBearing(planeParams, otherBearing)));
                    i1++;
                    // i1 counts finished strips. For example, 5 of 10 strips gives 30 + 250/10 =
                    // 55.
                    if (30 + (50 * i1 / keyCount) > progressReportedPercent) // progress will go from 30% to 80%
                    {
                        progressReportedPercent = 30 + (50 * i1 / keyCount);
                        worker.ReportProgress(progressReportedPercent);
                    }
                }
                worker.ReportProgress(80);
                #endregion

                #region Encode the actual grid points in the same data structure as the plane params
                // Groups the same points again by the same strip keys, now in a local frame: X =
                // rotated X − minX and Y = maxY − rotated Y. The final plane is built and
                // evaluated in this frame.
                var listOfRotatedGridPointAndPixelValuesByOriginalY = new Dictionary<double, List<Tuple<System.Windows.Point, double>>>(); // key is distance from min, list of tuples is points which all are 0 distance from origin and corresponding Z-height
                for (var i = 0; i < listOfRotatedGridPoints.Count; i++)
                {
                    var rotatedPoint = listOfRotatedGridPoints[i];
                    var distanceToOrigin = Math.Floor((rotatedPoint.Y - minY) / stripWidth) * stripWidth;
                    if (!listOfRotatedGridPointAndPixelValuesByOriginalY.ContainsKey(distanceToOrigin))
                    {
                        // The list is created with its first point already in it, so every list in
                        // this dictionary holds at least one point.
                        listOfRotatedGridPointAndPixelValuesByOriginalY.Add(distanceToOrigin,
                             new List<Tuple<System.Windows.Point, double>> // item1 is point in Cartesian coordinate system with east being +X and north is +Y, item2 is height
                             {
                                Tuple.Create(
                                    new System.Windows.Point(listOfRotatedGridPoints[i].X - minX, maxY - listOfRotatedGridPoints[i].Y),
                                    grid[(int)Math.Round(listOfGridPoints[i].X / pixelSize, 0, MidpointRounding.AwayFromZero),
                                        (int)Math.Round(-1 * listOfGridPoints[i].Y / pixelSize, 0, MidpointRounding.AwayFromZero)]) // Note that listOfGridPoints is by definition in cartesian coordinates, and row numbers are indexed from top to bottom, so need to change sign of Y
                             });
                    }
                    else
                    {
                        listOfRotatedGridPointAndPixelValuesByOriginalY[distanceToOrigin].Add(
                            Tuple.Create(new System.Windows.Point(listOfRotatedGridPoints[i].X - minX, maxY - listOfRotatedGridPoints[i].Y),
                                grid[(int)Math.Round(listOfGridPoints[i].X / pixelSize, 0, MidpointRounding.AwayFromZero), (int)Math.Round(-1 * listOfGridPoints[i].Y / pixelSize, 0, MidpointRounding.AwayFromZero)]));
                    }
                }

                #endregion
                worker.ReportProgress(85);
                #region now find the planes for each strip
                var bestFitParametersByStrip = new ConcurrentDictionary<double, StripSegmentParams>();
                // Strips are fitted in parallel. Each task reads planeParamsByStrip, which is no
                // longer modified, and writes only its own key into the ConcurrentDictionary, so
                // TryAdd never meets a duplicate.
                Parallel.ForEach(listOfRotatedGridPointAndPixelValuesByOriginalY, kvp =>
                {
                    // Strips with one point skip the line fits and get flat fallback parameters at
                    // that point's height.
                    if (kvp.Value.Count > 1)
                    {
                        LinearBestFitParams paramsA = null;
                        LinearBestFitParams paramsB = null;
                        // The points are (local X, height), so line A measures how height changes
                        // along the primary direction.
                        var listOfPoints = kvp.Value.Select(t => new System.Windows.Point(t.Item1.X, t.Item2)).ToList();
                        List<System.Windows.Point> listOfPointsA;
                        if (primaryBestFitMethod == DirectionalBestFitMethods.AutoFit)
                        {
                            // first find slope for line A
                            var optimalSlopeA = planeParamsByStrip[kvp.Key].Item2/pixelSize;
                            // With limits on, a slope outside [min, max] is replaced by the nearer
                            // bound. For example, with limits 1 to 8, a slope of 12 becomes 8 and
                            // a slope of 0.5 becomes 1.
                            if (limitPrimarySlope && (optimalSlopeA < primaryPercentSlopeMin || optimalSlopeA > primaryPercentSlopeMax))
                            {
                                if (optimalSlopeA < primaryPercentSlopeMin) paramsA = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, primaryPercentSlopeMin);
                                if (optimalSlopeA > primaryPercentSlopeMax) paramsA = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, primaryPercentSlopeMax);
                            }
                            else
                            {
                                paramsA = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, optimalSlopeA);
                            }
                        }
                        else
                        {
                            // Any method other than AutoFit uses the caller's fixed primary
                            // percent slope for every strip.
                            paramsA = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, primaryPercentSlope);
                        }

                        // The points are (local Y, height), which is the perpendicular direction.
                        // Only the fixed-slope branch below uses them.
                        listOfPointsA = kvp.Value.Select(t => new System.Windows.Point(t.Item1.Y, t.Item2)).ToList(); // now focus on the other slope direction
                        if (secondaryBestFitMethod == DirectionalBestFitMethods.AutoFit)
                        {
                            var secondarySlopeMin = secondaryPercentSlopeMin;
                            var secondarySlopeMax = secondaryPercentSlopeMax;
                            var limitSecondarySlopeLocal = limitSecondarySlope;
                            // This forces limits of ±|100 × line A slope|. For example, a primary
                            // slope of 0.03 gives a range of −3 to 3, so a secondary slope of 5 is
                            // clamped to 3.
                            if (secondarySlopeCannotExceedPrimarySlope)
                            {
                                limitSecondarySlopeLocal = true;
                                secondarySlopeMax = Math.Abs(100 * paramsA.Slope);  // note, Abs is because if secondary  and primary slopes are flat then this is -0 and comparisons don't work as desired
                                secondarySlopeMin = Math.Abs(100 * paramsA.Slope) * -1; // note, Abs is because if secondary  and primary slopes are flat then this is -0 and comparisons don't work as desired
                            }
                            // first find slope for line B
                            double optimalSlopeB = planeParamsByStrip[kvp.Key].Item3/pixelSize;
                            if (limitSecondarySlopeLocal && (optimalSlopeB < secondarySlopeMin || optimalSlopeB > secondarySlopeMax))
                            {
                                if(optimalSlopeB < secondarySlopeMin) paramsB = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, secondarySlopeMin);
                                if(optimalSlopeB > secondarySlopeMax) paramsB = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, secondarySlopeMax);
                            }
                            else
                            {
                                paramsB = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, optimalSlopeB);
                            }
                        }
                        else
                        {
                            // Any method other than AutoFit uses the caller's fixed secondary
                            // percent slope.
                            paramsB = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPointsA, secondaryPercentSlope);
                        }
                        // A fit that returns NaN is replaced by a fallback built from the first
                        // point's height, so the plane built later never takes NaN from the
                        // slopes.
                        if (double.IsNaN(paramsA.Intercept) || double.IsNaN(paramsA.Slope))
                            paramsA = new LinearBestFitParams(0, kvp.Value[0].Item2, double.NaN);
                        if (double.IsNaN(paramsB.Intercept) || double.IsNaN(paramsB.Slope))
                            paramsB = new LinearBestFitParams(0, kvp.Value[0].Item2, double.NaN);
                        // The segment starts at 0 and ends at the largest local X in the strip,
                        // and the strip offset and width place it across the direction.
                        bestFitParametersByStrip.TryAdd(kvp.Key, new StripSegmentParams(0, kvp.Value.Max(p => p.Item1.X), kvp.Key, stripWidth, paramsA, paramsB)); // minimum is only relevant to getting strip segments in the grid directional best plane.
                    }
                    else
                        bestFitParametersByStrip.TryAdd(kvp.Key, new StripSegmentParams(0, kvp.Value.Max(p => p.Item1.X), kvp.Key, stripWidth, new LinearBestFitParams(0, kvp.Value[0].Item2, double.NaN), new LinearBestFitParams(0, kvp.Value[0].Item2, double.NaN))); // minimum is only relevant to getting strip segments in the grid directional best plane.
                });
                // This must run after Parallel.ForEach has finished, because it needs both line
                // fits of every strip. It turns each pair into a plane through the strip's
                // centroid.
                foreach (var kvpStrip in bestFitParametersByStrip)
                {
                    kvpStrip.Value.PlaneParams = getPlaneParameters(listOfRotatedGridPointAndPixelValuesByOriginalY[kvpStrip.Key], kvpStrip.Value);
                }
                var planeStripParametersByStrip = new Dictionary<double, List<StripSegmentParams>>(bestFitParametersByStrip.Count);
                // ConcurrentDictionary has no defined order, so the keys are sorted to give the
                // published dictionary ascending strip order.
                var orderedKeys = bestFitParametersByStrip.Keys.OrderBy(k => k).ToList();
                foreach (var key in orderedKeys)
                {
                    planeStripParametersByStrip.Add(key, new List<StripSegmentParams>{bestFitParametersByStrip[key]});
                }
                worker.ReportProgress(90);
                #endregion
                #region create grid of same form as DirectionalPlaneOfBestFit for the Given new heights based on the plane fits from the least squares regression
                // Every cell starts as NullValue, so cells that had no input value stay null in
                // the output.
                var directionalPlaneOfBestFitGrid = GridHelpers.InitializeGridWithValue(ColumnCount, RowCount, NullValue);
                // Each point's height comes from its strip's plane Ax + By + Cz = D, solved as z =
                // (D − Ax − By)/C in the local frame. For example, with A = −200, B = −100, C =
                // 10000, D = 100000, x = 50 and y = 0, z = 11.
                Parallel.For(0, listOfRotatedGridPoints.Count, i =>
                {
                    var y = Math.Floor((listOfRotatedGridPoints[i].Y - minY) / stripWidth) * stripWidth;
                    var newZ =
                        (bestFitParametersByStrip[y].PlaneParams.D -
                         bestFitParametersByStrip[y].PlaneParams.A*
                         (listOfRotatedGridPoints[i].X - minX) -
                         bestFitParametersByStrip[y].PlaneParams.B*
                         (maxY - listOfRotatedGridPoints[i].Y))/
                        bestFitParametersByStrip[y].PlaneParams.C;
                    // Each point comes from a distinct cell, so the parallel iterations never
                    // write to the same element.
                    directionalPlaneOfBestFitGrid[(int) Math.Round(listOfGridPoints[i].X/pixelSize, 0, MidpointRounding.AwayFromZero),
                        (int) Math.Round(-1*listOfGridPoints[i].Y/pixelSize, 0, MidpointRounding.AwayFromZero)] = newZ;
                });
                #endregion
                worker.ReportProgress(95);
                #region now convert data back
                // first setup the plane parameter strip data
                foreach (var stripData in planeStripParametersByStrip)
                {
                    foreach (var pp in stripData.Value)
                    {
                        // Boundaries are shifted from the local frame by minX and minY and rotated
                        // by the opposite of the earlier angle. They are then offset to the
                        // envelope's left/top corner, which puts them in map coordinates.
                        var rotated = GeoCalcs.RotatePointsAroundPoint(pp.Boundary.Select(p => new System.Windows.Point(p.X + minX, minY + p.Y)).ToList(), new System.Windows.Point(0, 0), 1 * (90 - primarySlopeDirection));
                        // A new list replaces the old Boundary, so the collection being read is
                        // not changed while the rotation runs.
                        pp.Boundary = new List<System.Windows.Point>(5);
                        foreach (var p in rotated)
                            pp.Boundary.Add(new System.Windows.Point(p.X + envelope.X, envelope.Y + envelope.Height + p.Y));
                    }
                }
                #endregion
                worker.ReportProgress(100);
                // The results travel only through args.Result. The properties are written on the
                // completion side, not from the worker thread.
                args.Result = new Tuple<double[,], Dictionary<double, List<StripSegmentParams>>>(directionalPlaneOfBestFitGrid, planeStripParametersByStrip);
            };
            
            // BackgroundWorker raises this on the synchronization context that was current at
            // RunWorkerAsync, so a call from a UI thread sees its properties updated on that
            // thread.
            worker.RunWorkerCompleted += (s, args) =>
            {
                if (args.Error != null)
                {
                    Telemetry.TrackException(args.Error);
                    if (ProcessingCompletededEvent != null) ProcessingCompletededEvent.Invoke(this);
                    return;
                }
                var result = (Tuple<double[,], Dictionary<double, List<StripSegmentParams>>>)args.Result;
                DirectionalPlaneOfBestFitGrid = result.Item1;
                PlaneStripParametersByStrip = result.Item2;
                // One strip always has key 0, because the point at minY lands in strip 0. The int
                // 0 converts to the double key 0.0.
                if (PlaneStripParametersByStrip.Count == 1)
                {
                    PrimaryPercentSlope = PlaneStripParametersByStrip[0].First().PrimaryFitParams.Slope * 100;
                    SecondaryPercentSlope = PlaneStripParametersByStrip[0].First().SecondaryFitParams.Slope * 100;
                }
                Progress = 100;
                if (ProcessingCompletededEvent != null) ProcessingCompletededEvent.Invoke(this);
            };
            // Like the completion handler, this runs on the captured context and forwards each
            // percentage to subscribers.
            worker.ProgressChanged += (s, args) =>
            {
                Progress = args.ProgressPercentage;
                if (ProcessingProgressUpdateEvent != null) ProcessingProgressUpdateEvent.Invoke(this, Progress);
            };
            // Returns at once, while the work continues on a thread-pool thread.
            worker.RunWorkerAsync();
            #endregion
        }

        /// <summary>
        /// Used for collinear cells. Cells were added in column-then-row order, which sorts points
        /// on a line from one end to the other, so the first and last entries are the line's ends.
        /// </summary>
        private static double[] planeFromLineOfPoints(int columnCount, int rowCount, KeyValuePair<double, List<Tuple<uint, double>>> kvpStrip, TopoLib.FitPlaneToGridCoefficients coeffs)
        {
            // care about this case because in the case of a building footprint when you use the LSE solution but the points are collinear in x,y but not in z, you end up with singular matrixs.
            var indexPoint1 = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, kvpStrip.Value[0].Item1);
            var indexPoint2 = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, kvpStrip.Value[kvpStrip.Value.Count - 1].Item1);
            var p1 = new System.Windows.Point(indexPoint1.X, indexPoint1.Y);
            var p2 = new System.Windows.Point(indexPoint2.X, indexPoint2.Y);
            return planeFromTwoPoints(p1, p2, kvpStrip.Value[0].Item2, kvpStrip.Value[kvpStrip.Value.Count - 1].Item2);
        }

        /// <summary>
        /// The third point lies one unit to the side of p1, square to the bearing from p1 to p2, at
        /// p1's height. The plane therefore slopes only along p1→p2 and is level across it. For
        /// example, p1 (0,0) at height 10 and p2 (0,4) at height 14 rise 1 per unit along the line.
        /// </summary>
        private static double[] planeFromTwoPoints(System.Windows.Point p1, System.Windows.Point p2, double height1, double height2)
        {
            var coeffs = new TopoLib.FitPlaneToGridCoefficients();
            // p1 and p2 are collinear so the plane of best fit is defined by the points p1 and p2 and the point created by moving p1 perpendicular to the bearing from p1 to p2, at the height of p1
            var theta = GeoCalcs.Points2Bearing(p1, p2);
            var p3 = GeoCalcs.MovePoint(p1, theta + 90, 1);
            return coeffs.GetPlaneOfBestFitCoefficients(new List<XYZPoint> { new XYZPoint(p1.X, p1.Y, height1), new XYZPoint(p2.X, p2.Y, height2), new XYZPoint(p3.X, p3.Y, height1) });
        }
        /// <summary>
        /// Does the same as the strip-only overload, but also splits each strip into segments of
        /// stripSegmentLength along the primary direction. Each segment gets its own plane, and the
        /// results go to PlaneStripParametersByStripAndSegment.
        /// </summary>
        public void CreateDirectionalPlaneOfBestFitUsingRegression(double primarySlopeDirection, DirectionalBestFitMethods primaryBestFitMethod,
            DirectionalBestFitMethods secondaryBestFitMethod, double primaryPercentSlope, double secondaryPercentSlope,
            bool limitPrimarySlope, double primaryPercentSlopeMin, double primaryPercentSlopeMax,
            bool limitSecondarySlope, double secondaryPercentSlopeMin, double secondaryPercentSlopeMax, bool secondarySlopeCannotExceedPrimarySlope,
            bool useStrips, double stripWidth, double stripSegmentLength)
        {
            #region Initialize
            PrimarySlopeDirection = primarySlopeDirection;
            PrimaryPercentSlope = primaryPercentSlope;
            SecondaryPercentSlope = secondaryPercentSlope;
            var columnCount = ColumnCount;
            var rowCount = RowCount;
            var nullValue = NullValue;
            var pixelSize = PixelSize;
            var grid = Grid;
            var envelope = Envelope;
            Progress = 0;
            #endregion
            #region Run worker thread
            if (ProcessingStartedEvent != null) ProcessingStartedEvent.Invoke(this);
            var worker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
            worker.DoWork += (s, args) =>
            {
                worker.ReportProgress(0);
                // Both sizes are set to double.MaxValue, so every point gets strip key 0 and
                // segment key 0, and one plane covers the whole grid.
                if (!useStrips)
                {
                    stripWidth = double.MaxValue;
                    stripSegmentLength = double.MaxValue;
                }

                // assume simple planar geometry for this calculation with east being +X and north being +Y.  At the end, the returned grid will be rotated back again in Given coordinate system.
                var listOfGridPoints = new List<System.Windows.Point>(columnCount * rowCount);
                for (var x = 0; x < ColumnCount; x++)
                    for (var y = 0; y < rowCount; y++)
                        if (grid[x, y] != nullValue)
                            listOfGridPoints.Add(new System.Windows.Point(x * pixelSize, -1 * y * pixelSize));
                // rotate so as to move to planar coordinate system
                var listOfRotatedGridPoints = GeoCalcs.RotatePointsAroundPoint(listOfGridPoints, new System.Windows.Point(0.0, 0.0), -1 * (90 - primarySlopeDirection));
                worker.ReportProgress(7);

                #region setup for grid values
                // Encode the original grid cells by their distance to the minimum Y and then by their distance to the minimum X
                // Then determine BestSlope for each distance
                var minX = listOfRotatedGridPoints.Min(p => p.X);
                var minY = listOfRotatedGridPoints.Min(p => p.Y);
                var maxY = listOfRotatedGridPoints.Max(p => p.Y);
                worker.ReportProgress(10);
                // Counts the distinct strip/segment pairs as they are created. It is the
                // denominator for the 30–80% progress range.
                var numberOfKeys = 0;
                var progressReportedPercent = 10;
                
                var numberOfPoints = listOfRotatedGridPoints.Count;

                // The segment key uses the same floor scheme on X − minX. For example, a segment
                // length of 20 and X − minX = 47 give floor(2.35) × 20 = 40.
                var pointsByDistanceFromMinimums = new Dictionary<double, Dictionary<double, List<Tuple<uint, double>>>>(); // key1 is distance from origin (strip), then key2 is distance between minX and maxX, then list of tuples listed in order added:  item1 is grid index, item2 is height
                for (var i = 0; i < numberOfPoints; i++)
                {
                    // first get the strip we are in
                    var distanceToOrigin = Math.Floor((listOfRotatedGridPoints[i].Y - minY) / stripWidth) * stripWidth;
                    // now get the strip segment
                    var distanceToFirstMin = Math.Floor((listOfRotatedGridPoints[i].X - minX) / stripSegmentLength) * stripSegmentLength;
                    // A new strip is created with its first segment list, while a known strip only
                    // gains the segment if it is missing. Both paths increment numberOfKeys
                    // exactly once for each new pair.
                    if (!pointsByDistanceFromMinimums.ContainsKey(distanceToOrigin))
                    {
                        var stripSegments = new Dictionary<double, List<Tuple<uint, double>>>
                        {
                            {
                                distanceToFirstMin, new List<Tuple<uint, double>>()
                            }
                        };
                        pointsByDistanceFromMinimums.Add(distanceToOrigin, stripSegments);
                        numberOfKeys++;
                    }
                    else if (!pointsByDistanceFromMinimums[distanceToOrigin].ContainsKey(distanceToFirstMin))
                    {
                        pointsByDistanceFromMinimums[distanceToOrigin].Add(distanceToFirstMin, new List<Tuple<uint, double>>());
                        numberOfKeys++;
                    }
                    // Recovers the column and row by rounding, in the same way as the strip-only
                    // overload.
                    var pixelValue = grid[(int)Math.Round(listOfGridPoints[i].X / pixelSize, 0, MidpointRounding.AwayFromZero), (int)Math.Round(-1 * listOfGridPoints[i].Y / pixelSize, 0, MidpointRounding.AwayFromZero)];
                    var gridIndex = BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(columnCount, (int)Math.Round(listOfGridPoints[i].X / pixelSize, 0, MidpointRounding.AwayFromZero), (int)Math.Round(-1 * listOfGridPoints[i].Y / pixelSize, 0, MidpointRounding.AwayFromZero));
                    pointsByDistanceFromMinimums[distanceToOrigin][distanceToFirstMin].Add(Tuple.Create(gridIndex, pixelValue));
                    if (10 + (20 * i / numberOfPoints) > progressReportedPercent) // progress will go from 10% to 30%
                    {
                        progressReportedPercent = 10 + (20 * i / numberOfPoints);
                        worker.ReportProgress(progressReportedPercent);
                    }
                }
                worker.ReportProgress(30);
                #endregion
                #region Finding planes for each strip segment using least squares
                // The segment planes are nested in the same way as the points, so each AutoFit
                // lookup below uses both keys.
                var planeParamsByStripAndSegment = new Dictionary<double, Dictionary<double, Tuple<PlaneParameters, double, double>>>(); // key1 is strip distance from origin, key2 is segment distance along strip; items in Tuple are PlaneParameters, PercentSlopeAlongWorkingBearing, PercentSlopeAlongOtherBearing
                var otherBearing = primarySlopeDirection + 90.0 >= 360 ? primarySlopeDirection + 90.0 - 360 : primarySlopeDirection + 90.0;
                var stripCount = 0;
                // Reset to 30 so the segment loop reports only percentages above the 30 already
                // sent.
                progressReportedPercent = 30;
                foreach (var kvpStrip in pointsByDistanceFromMinimums)
                {
                    var stripY = kvpStrip.Key;
                    // One fitter is shared by all segments of a strip.
                    var fitPlaneCoeff = new TopoLib.FitPlaneToGridCoefficients();    // once coefficients are fit, get the normal

                    foreach (var kvpStripSegment in kvpStrip.Value)
                    {
                        double[] coefficients = null;
                        var distanceAlongStrip = kvpStripSegment.Key;
                        // Each segment's point count decides the fit in the same way as in the
                        // strip-only overload: a flat plane for one point, a line plane for two,
                        // and a collinear check below 20.
                        if (kvpStripSegment.Value.Count == 1)
                        {
                            // care about this case because in the case of a building footprint when you use the LSE solution but the points are coincident in x,y but not in z, you end up with singular matrixs.
                            // actually the below algorithm does not always work for a degenerate grid but close enough for when it does not work
                            coefficients = new[] { 0, 0, kvpStripSegment.Value[0].Item2 };
                        }
                        else if (kvpStripSegment.Value.Count == 2)
                        {
                            // care about this case because in the case of a building footprint when you use the LSE solution but the points are coincident in x,y but not in z, you end up with singular matrixs.
                            var indexPoint1 = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, kvpStripSegment.Value[0].Item1);
                            var indexPoint2 = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, kvpStripSegment.Value[1].Item1);
                            var p1 = new System.Windows.Point(indexPoint1.X, indexPoint1.Y);
                            var p2 = new System.Windows.Point(indexPoint2.X, indexPoint2.Y);
                            // p1 and p2 are collinear so the plane of best fit is defined by the points p1 and p2 and the point created by moving p1 perpendicular to the bearing from p1 to p2, at the height of p1
                            var theta = GeoCalcs.Points2Bearing(p1, p2);
                            var p3 = GeoCalcs.MovePoint(p1, theta + 90, 1);
                            // Builds the two-point plane inline, in the same way as
                            // planeFromTwoPoints, using the fitter of the current strip.
                            coefficients = fitPlaneCoeff.GetPlaneOfBestFitCoefficients(new List<XYZPoint> { new XYZPoint(p1.X, p1.Y, kvpStripSegment.Value[0].Item2), new XYZPoint(p2.X, p2.Y, kvpStripSegment.Value[1].Item2), new XYZPoint(p3.X, p3.Y, kvpStripSegment.Value[0].Item2) });
                        }
                        else if (kvpStripSegment.Value.Count < 20) // many small lines are degenerate causing singular matrixes thus this hack is here to speed things up
                        {
                            if (UnitConversions.PointsAreCollinear(kvpStripSegment.Value.Select(t => GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, t.Item1)).ToList()))
                            {
                                var indexPoint1 = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, kvpStripSegment.Value[0].Item1);
                                var indexPoint2 = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, kvpStripSegment.Value[kvpStripSegment.Value.Count - 1].Item1);
                                var p1 = new System.Windows.Point(indexPoint1.X, indexPoint1.Y);
                                var p2 = new System.Windows.Point(indexPoint2.X, indexPoint2.Y);
                                // p1 and p2 are collinear so the plane of best fit is defined by the points p1 and p2 and the point created by moving p1 perpendicular to the bearing from p1 to p2, at the height of p1
                                var theta = GeoCalcs.Points2Bearing(p1, p2);
                                var p3 = GeoCalcs.MovePoint(p1, theta + 90, 1);
                                // Uses the first and last cells of the collinear segment as the
                                // line's ends, with the first cell's height for the side point.
                                coefficients = fitPlaneCoeff.GetPlaneOfBestFitCoefficients(new List<XYZPoint> { new XYZPoint(p1.X, p1.Y, kvpStripSegment.Value[0].Item2), new XYZPoint(p2.X, p2.Y, kvpStripSegment.Value[kvpStripSegment.Value.Count - 1].Item2), new XYZPoint(p3.X, p3.Y, kvpStripSegment.Value[0].Item2) });
                            }
                        }
                        if (coefficients == null)
                        {
                            // This overload has no exception handling here. A singular matrix or
                            // any other failure ends the worker and is logged in
                            // RunWorkerCompleted.
                            coefficients = fitPlaneCoeff.GetPlaneOfBestFitCoefficients(GridHelpers.CreateGridFromListOfRowMajorOrderPointIndices(kvpStripSegment.Value, columnCount, rowCount, nullValue), nullValue);
                        }
                        
                        // Builds the plane from the coefficients in the same order and signs as
                        // the strip-only overload.
                        var planeParams = new PlaneParameters(-1 * coefficients[1], 1 * coefficients[0], 1, coefficients[2]);
                        var ps = Tuple.Create(planeParams, TopoLib.PlaneCalcs.CalculatePercentSlopeAlongBearing(planeParams, primarySlopeDirection), TopoLib.PlaneCalcs.CalculatePercentSlopeAlongBearing(planeParams, otherBearing));
                        // Creates the strip's inner dictionary the first time a segment of that
                        // strip is seen.
                        if (planeParamsByStripAndSegment.ContainsKey(stripY))
                        {
                            planeParamsByStripAndSegment[stripY].Add(distanceAlongStrip, ps);
                        }
                        else
                        {
                            var segmentPlanes = new Dictionary<double, Tuple<PlaneParameters, double, double>>
                            {
                                {
                                    distanceAlongStrip, ps
                                }
                            };
                            planeParamsByStripAndSegment.Add(stripY, segmentPlanes);
                        }

                        // Despite its name, stripCount counts segments, to match numberOfKeys. For
                        // example, 3 of 12 segments gives 30 + 150/12 = 42.
                        stripCount++;
                        if (30 + (50 * stripCount / numberOfKeys) > progressReportedPercent) // progress will go from 30% to 80%
                        {
                            progressReportedPercent = 30 + (50 * stripCount / numberOfKeys);
                            worker.ReportProgress(progressReportedPercent);
                        }
                    }
                }

                worker.ReportProgress(80);
                #endregion

                #region Encode the actual grid points in the same data structure as the plane params
                // Uses the same two keys and the same local frame as above, so the segments here
                // match the fitted planes one to one.
                var listOfRotatedGridPointAndPixelValuesByOriginalY = new Dictionary<double, Dictionary<double, List<Tuple<System.Windows.Point, double>>>>(); // key is distance from min, list of tuples is points which all are 0 distance from origin and corresponding Z-height
                for (var i = 0; i < listOfRotatedGridPoints.Count; i++)
                {
                    var distanceToOrigin = Math.Floor((listOfRotatedGridPoints[i].Y - minY) / stripWidth) * stripWidth;
                    var distanceToFirstMin = Math.Floor((listOfRotatedGridPoints[i].X - minX) / stripSegmentLength) * stripSegmentLength;

                    // The local point is X − minX and maxY − Y, paired with the cell's height.
                    var pointAndValue = Tuple.Create(
                        new System.Windows.Point(listOfRotatedGridPoints[i].X - minX, maxY - listOfRotatedGridPoints[i].Y),
                        grid[(int)Math.Round(listOfGridPoints[i].X / pixelSize, 0, MidpointRounding.AwayFromZero),
                            (int)Math.Round(-1 * listOfGridPoints[i].Y / pixelSize, 0, MidpointRounding.AwayFromZero)]); // Note that listOfGridPoints is by definition in cartesian coordinates, and row numbers are indexed from top to bottom, so need to change sign of Y

                    // Each new list is created with its point already in it, so no segment list is
                    // ever empty.
                    if (!listOfRotatedGridPointAndPixelValuesByOriginalY.ContainsKey(distanceToOrigin))
                    {
                        var stripSegments = new Dictionary<double, List<Tuple<System.Windows.Point, double>>>
                        {
                            {
                                distanceToFirstMin, new List<Tuple<System.Windows.Point, double>> {pointAndValue}
                            }
                        };
                        listOfRotatedGridPointAndPixelValuesByOriginalY.Add(distanceToOrigin, stripSegments);
                    }
                    else if (!listOfRotatedGridPointAndPixelValuesByOriginalY[distanceToOrigin].ContainsKey(distanceToFirstMin))
                    {
                        listOfRotatedGridPointAndPixelValuesByOriginalY[distanceToOrigin].Add(distanceToFirstMin, new List<Tuple<System.Windows.Point, double>> { pointAndValue });
                    }
                    else
                    {
                        listOfRotatedGridPointAndPixelValuesByOriginalY[distanceToOrigin][distanceToFirstMin].Add(pointAndValue);
                    }
                }

                #endregion
                worker.ReportProgress(85);
                #region now find the planes for each strip
                var bestFitParametersByStripAndSegment = new ConcurrentDictionary<double, ConcurrentDictionary<double, StripSegmentParams>>();
                // Strips run in parallel and each strip's segments run in order. A fresh inner
                // dictionary is added only after its segments are done.
                Parallel.ForEach(listOfRotatedGridPointAndPixelValuesByOriginalY, kvpStrip =>
                {
                    var distanceToOrigin = kvpStrip.Key;
                    var segmentFits = new ConcurrentDictionary<double, StripSegmentParams>();
                    foreach (var kvpStripSegment in kvpStrip.Value)
                    {
                        var distanceToFirstMin = kvpStripSegment.Key;
                        // Segments with one point get flat fallback parameters at that point's
                        // height.
                        if (kvpStripSegment.Value.Count > 1)
                        {
                            LinearBestFitParams paramsA = null;
                            LinearBestFitParams paramsB = null;
                            var listOfPoints = kvpStripSegment.Value.Select(t => new System.Windows.Point(t.Item1.X, t.Item2)).ToList();
                            List<System.Windows.Point> listOfPointsA;
                            if (primaryBestFitMethod == DirectionalBestFitMethods.AutoFit)
                            {
                                // first find slope for line A
                                var optimalSlopeA = planeParamsByStripAndSegment[distanceToOrigin][distanceToFirstMin].Item2/pixelSize;
                                if (limitPrimarySlope && (optimalSlopeA < primaryPercentSlopeMin || optimalSlopeA > primaryPercentSlopeMax))
                                {
                                    if (optimalSlopeA < primaryPercentSlopeMin)
                                        paramsA = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, primaryPercentSlopeMin);
                                    if (optimalSlopeA > primaryPercentSlopeMax)
                                        paramsA = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, primaryPercentSlopeMax);
                                }
                                else
                                {
                                    paramsA = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, optimalSlopeA);
                                }
                            }
                            else
                            {
                                paramsA = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, primaryPercentSlope);
                            }

                            listOfPointsA = kvpStripSegment.Value.Select(t => new System.Windows.Point(t.Item1.Y, t.Item2)).ToList();// now focus on the other slope direction
                            if (secondaryBestFitMethod == DirectionalBestFitMethods.AutoFit) 
                            {
                                var secondarySlopeMin = secondaryPercentSlopeMin;
                                var secondarySlopeMax = secondaryPercentSlopeMax;
                                var limitSecondarySlopeLocal = limitSecondarySlope;
                                // Ties the limits to ±|100 × line A slope| of this segment. For
                                // example, 0.02 gives −2 to 2.
                                if (secondarySlopeCannotExceedPrimarySlope)
                                {
                                    limitSecondarySlopeLocal = true;
                                    secondarySlopeMax = Math.Abs(100 * paramsA.Slope);  // note, Abs is because if secondary  and primary slopes are flat then this is -0 and comparisons don't work as desired
                                    secondarySlopeMin = Math.Abs(100 * paramsA.Slope) * -1; // note, Abs is because if secondary  and primary slopes are flat then this is -0 and comparisons don't work as desired
                                }
                                // first find slope for line B
                                double optimalSlopeB = planeParamsByStripAndSegment[distanceToOrigin][distanceToFirstMin].Item3/pixelSize;
                                if (limitSecondarySlopeLocal && (optimalSlopeB < secondarySlopeMin || optimalSlopeB > secondarySlopeMax))
                                {
                                    if (optimalSlopeB < secondarySlopeMin)
                                        paramsB = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, secondarySlopeMin);
                                    if (optimalSlopeB > secondarySlopeMax)
                                        paramsB = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, secondarySlopeMax);
                                }
                                else
                                {
                                    paramsB = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPoints, optimalSlopeB);
                                }
                            }
                            else
                            {
                                paramsB = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(listOfPointsA, secondaryPercentSlope);
                            }
                            // Replaces NaN fits with a fallback built from the first point's
                            // height.
                            if (double.IsNaN(paramsA.Intercept) || double.IsNaN(paramsA.Slope))
                                paramsA = new LinearBestFitParams(0, kvpStripSegment.Value[0].Item2, double.NaN);
                            if (double.IsNaN(paramsB.Intercept) || double.IsNaN(paramsB.Slope))
                                paramsB = new LinearBestFitParams(0, kvpStripSegment.Value[0].Item2, double.NaN);
                            // The segment runs from its offset along the strip to the largest
                            // local X of its points.
                            segmentFits.TryAdd(distanceToFirstMin, new StripSegmentParams(distanceToFirstMin, kvpStripSegment.Value.Max(p => p.Item1.X), distanceToOrigin, stripWidth, paramsA, paramsB));
                        }
                        else
                            segmentFits.TryAdd(distanceToFirstMin, new StripSegmentParams(distanceToFirstMin, kvpStripSegment.Value.Max(p => p.Item1.X), distanceToOrigin, stripWidth, new LinearBestFitParams(0, kvpStripSegment.Value[0].Item2, double.NaN), new LinearBestFitParams(0, kvpStripSegment.Value[0].Item2, double.NaN)));
                    }
                    // Each strip key is added once, so TryAdd always succeeds.
                    bestFitParametersByStripAndSegment.TryAdd(distanceToOrigin, segmentFits);
                });
                // Runs after all parallel work, turning each segment's two line fits into a plane
                // through the segment's centroid.
                foreach (var kvpStrip in bestFitParametersByStripAndSegment)
                {
                    foreach (var kvpStripSegment in kvpStrip.Value)
                    {
                        kvpStripSegment.Value.PlaneParams = getPlaneParameters(listOfRotatedGridPointAndPixelValuesByOriginalY[kvpStrip.Key][kvpStripSegment.Key], kvpStripSegment.Value);
                    }
                }
                var planeStripParametersByStripAndSegment = new Dictionary<double, Dictionary<double, List<StripSegmentParams>>>(bestFitParametersByStripAndSegment.Count);
                // Strip keys are sorted ascending, and inside each strip the segment keys are
                // sorted as well, before being copied into ordinary dictionaries.
                var orderedStripKeys = bestFitParametersByStripAndSegment.Keys.OrderBy(k => k).ToList();
                foreach (var key in orderedStripKeys)
                {
                    var keys = bestFitParametersByStripAndSegment[key].Keys.OrderBy(k => k).ToList();
                    // The capacity is only a sizing hint and does not limit how many segments can
                    // be added.
                    var segmentParamLists = new Dictionary<double, List<StripSegmentParams>>(orderedStripKeys.Count);
                    foreach (var kvp in keys)
                    {
                        segmentParamLists.Add(kvp, new List<StripSegmentParams>{bestFitParametersByStripAndSegment[key][kvp]});
                    }
                    planeStripParametersByStripAndSegment.Add(key, segmentParamLists);
                }
                worker.ReportProgress(90);
                #endregion
                #region create grid of same form as DirectionalPlaneOfBestFit for the Given new heights based on the plane fits from the least squares regression
                // Every cell starts as NullValue, so only cells with input values receive fitted
                // heights.
                var directionalPlaneOfBestFitGrid = GridHelpers.InitializeGridWithValue(ColumnCount, RowCount, NullValue);
                Parallel.For(0, listOfRotatedGridPoints.Count, i =>
                {
                    // Both keys are recomputed with the same expressions used to build the
                    // dictionaries, so each lookup finds the segment that owns the point.
                    var distanceToOrigin = Math.Floor((listOfRotatedGridPoints[i].Y - minY) / stripWidth) * stripWidth;
                    var distanceToFirstMin = Math.Floor((listOfRotatedGridPoints[i].X - minX) / stripSegmentLength) * stripSegmentLength;
                    var newZ =
                        (bestFitParametersByStripAndSegment[distanceToOrigin][distanceToFirstMin].PlaneParams.D -
                         bestFitParametersByStripAndSegment[distanceToOrigin][distanceToFirstMin].PlaneParams.A *
                         (listOfRotatedGridPoints[i].X - minX) -
                         bestFitParametersByStripAndSegment[distanceToOrigin][distanceToFirstMin].PlaneParams.B *
                         (maxY - listOfRotatedGridPoints[i].Y)) /
                        bestFitParametersByStripAndSegment[distanceToOrigin][distanceToFirstMin].PlaneParams.C;
                    // Each point comes from a distinct cell, so the parallel writes never collide.
                    directionalPlaneOfBestFitGrid[(int)Math.Round(listOfGridPoints[i].X / pixelSize, 0, MidpointRounding.AwayFromZero),
                        (int)Math.Round(-1 * listOfGridPoints[i].Y / pixelSize, 0, MidpointRounding.AwayFromZero)] = newZ;
                });
                #endregion
                worker.ReportProgress(95);
                #region now convert data back
                // first setup the plane parameter strip data
                foreach (var kvpStrip in planeStripParametersByStripAndSegment)
                {
                    foreach (var kvpSegment in kvpStrip.Value)
                    {
                        foreach (var pp in kvpSegment.Value)
                        {
                            // Shifts each boundary from the local frame, rotates it back by the
                            // opposite angle, and offsets it by the envelope's left/top corner.
                            var rotated = GeoCalcs.RotatePointsAroundPoint(pp.Boundary.Select(p => new System.Windows.Point(p.X + minX, minY + p.Y)).ToList(), new System.Windows.Point(0, 0), 90 - primarySlopeDirection);
                            pp.Boundary = new List<System.Windows.Point>(5);
                            foreach (var p in rotated)
                                pp.Boundary.Add(new System.Windows.Point(p.X + envelope.X, envelope.Y + envelope.Height + p.Y));
                        }
                    }
                }
                #endregion
                worker.ReportProgress(100);
                // The grid and the nested segment parameters are handed to the completion handler
                // as one tuple.
                args.Result = new Tuple<double[,], Dictionary<double, Dictionary<double, List<StripSegmentParams>>>>(directionalPlaneOfBestFitGrid, planeStripParametersByStripAndSegment);
            };
            
            // Runs on the context captured by RunWorkerAsync. The properties are only published
            // when args.Error is null.
            worker.RunWorkerCompleted += (s, args) =>
            {
                if (args.Error != null)
                {
                    Telemetry.TrackException(args.Error);
                    if (ProcessingCompletededEvent != null) ProcessingCompletededEvent.Invoke(this);
                    return;
                }
                var result = (Tuple<double[,], Dictionary<double, Dictionary<double, List<StripSegmentParams>>>>)args.Result;
                DirectionalPlaneOfBestFitGrid = result.Item1;
                PlaneStripParametersByStripAndSegment = result.Item2;
                // The overall slopes are copied only when there is exactly one strip holding
                // exactly one segment.
                if (PlaneStripParametersByStripAndSegment.Count == 1)
                {
                    if (PlaneStripParametersByStripAndSegment.First().Value.Count == 1)
                    {
                        // That single strip and segment both have key 0, because they hold the
                        // points at minY and minX. Each list holds one element.
                        PrimaryPercentSlope = PlaneStripParametersByStripAndSegment[0][0][0].PrimaryFitParams.Slope * 100;
                        SecondaryPercentSlope = PlaneStripParametersByStripAndSegment[0][0][0].SecondaryFitParams.Slope * 100;
                    }
                }
                Progress = 100;
                if (ProcessingCompletededEvent != null) ProcessingCompletededEvent.Invoke(this);
            };
            worker.ProgressChanged += (s, args) =>
            {
                // Writes the value Progress held before this update to the console.
                Console.WriteLine(Progress);
                Progress = args.ProgressPercentage;
                if (ProcessingProgressUpdateEvent != null) ProcessingProgressUpdateEvent.Invoke(this, Progress);
            };
            worker.RunWorkerAsync();
            #endregion
        }

        /// <summary>
        /// Builds a plane through the centroid of the points, rising by primarySlope per unit in
        /// local X and by secondarySlope per unit in local Y. The centroid is never a 0/0 average,
        /// because every list here holds at least one point.
        /// </summary>
        private PlaneParameters getPlaneParameters(List<Tuple<System.Windows.Point, double>> listOfPoints, StripSegmentParams stripSegmentParams)
        {
            var primarySlope = stripSegmentParams.PrimaryFitParams.Slope;
            var secondarySlope = stripSegmentParams.SecondaryFitParams.Slope;
            double sumX = 0;
            double sumY = 0;
            double sumZ = 0;
            var count = 0;
            foreach (var p in listOfPoints)
            {
                count++;
                sumX += p.Item1.X;
                sumY += p.Item1.Y;
                sumZ += p.Item2;
            }
            // point 1 - average of all points
            double pX1 = sumX / count;
            double pY1 = sumY / count;
            double pZ1 = sumZ / count;
            var point1 = new System.Windows.Point(pX1, pY1);

            // The two extra points are 100 units away along each local axis. For example, a
            // centroid height of 10 and a primary slope of 0.02 give z2 = 12.
            var point2 = new System.Windows.Point(point1.X + 100, point1.Y);  // point 2 - to the east
            var z2 = pZ1 + 100 * primarySlope;

            var point3 = new System.Windows.Point(point1.X, point1.Y + 100);  // point 3 - north of original point
            var z3 = pZ1 + 100 * secondarySlope;
            return getPlaneParameters(point1, point2, point3, pZ1, z2, z3);
        }


        /// <summary>
        /// The plane's normal is the cross product of the vectors from point1 to point2 and from
        /// point1 to point3, and D = normal · point1. This gives the form Ax + By + Cz = D, which
        /// the grid evaluation solves for z.
        /// </summary>
        private PlaneParameters getPlaneParameters(System.Windows.Point point1, System.Windows.Point point2, System.Windows.Point point3, double z1, double z2, double z3)
        {
            // so get the best fit plane having point2 be all the way to the east and point three north of original point
            var vectorFromPointOneToPointTwo = new[] { point2.X - point1.X, point2.Y - point1.Y, z2 - z1 };
            var vectorFromPointOneToPointThree = new[] { point3.X - point1.X, point3.Y - point1.Y, z3 - z1 };
            // Example: vectors (100, 0, 2) and (0, 100, 1) give a normal of (−200, −100, 10000).
            // With z1 = 10 at the origin, D = 100000.
            var normalVector = new[] { vectorFromPointOneToPointTwo[1] * vectorFromPointOneToPointThree[2] - vectorFromPointOneToPointTwo[2] * vectorFromPointOneToPointThree[1], vectorFromPointOneToPointTwo[2] * vectorFromPointOneToPointThree[0] - vectorFromPointOneToPointTwo[0] * vectorFromPointOneToPointThree[2], vectorFromPointOneToPointTwo[0] * vectorFromPointOneToPointThree[1] - vectorFromPointOneToPointTwo[1] * vectorFromPointOneToPointThree[0] };
            var d = normalVector[0] * point1.X + normalVector[1] * point1.Y + normalVector[2] * z1;
            return new PlaneParameters(normalVector[0], normalVector[1], normalVector[2], d);
        }

        /// <summary>
        /// Returns the primary line's value at distance for the first segment whose Minimum ≤
        /// distance &lt; Maximum. It returns NaN when no segment covers the distance.
        /// </summary>
        private double getValueOfPointBasedOnThePlaneItFallsIn(List<StripSegmentParams> listOfPlaneParameters, double distance)
        {
            // first find where in the list of strips the distance given is located
            var strip = listOfPlaneParameters.Where(pp => pp.Minimum <= distance && pp.Maximum > distance).FirstOrDefault();
            if (strip != null)
                return strip.PrimaryFitParams.Intercept + distance * strip.PrimaryFitParams.Slope;
            else
                return double.NaN;
        }

        /// <summary>
        /// Computes the same normal as getPlaneParameters and solves the plane for z at target.
        /// Three points in a line in XY give a zero normal Z, and the division then yields infinity
        /// or NaN.
        /// </summary>
        private double valueOn3PointPlaneByNormal(System.Windows.Point target, System.Windows.Point point1, System.Windows.Point point2, System.Windows.Point point3, double z1, double z2, double z3)
        {
            var vectorFromPointOneToPointTwo = new[] { point2.X - point1.X, point2.Y - point1.Y, z2 - z1 };
            var vectorFromPointOneToPointThree = new[] { point3.X - point1.X, point3.Y - point1.Y, z3 - z1 };
            var normalVector = new[] { vectorFromPointOneToPointTwo[1] * vectorFromPointOneToPointThree[2] - vectorFromPointOneToPointTwo[2] * vectorFromPointOneToPointThree[1], vectorFromPointOneToPointTwo[2] * vectorFromPointOneToPointThree[0] - vectorFromPointOneToPointTwo[0] * vectorFromPointOneToPointThree[2], vectorFromPointOneToPointTwo[0] * vectorFromPointOneToPointThree[1] - vectorFromPointOneToPointTwo[1] * vectorFromPointOneToPointThree[0] };
            return (normalVector[0] * point1.X + normalVector[1] * point1.Y + normalVector[2] * z1 - normalVector[0] * target.X - normalVector[1] * target.Y) / normalVector[2];
        }

        /// <summary>
        /// Prints a grid row by row, with only non-null values separated by spaces. Rows with no
        /// values are skipped, so the columns do not line up with the grid's columns.
        /// </summary>
        private void cwGrid(double[,] grid, string name)
        {
            var sb = new StringBuilder();
            sb.AppendLine("----------------- " + name);
            for (var row = 0; row < RowCount; row++)
            {
                var somethingToPrint = false;
                for (var column = 0; column < ColumnCount; column++)
                {
                    if (grid[column, row] != NullValue)
                    {
                        sb.Append(grid[column, row].ToString() + " ");
                        somethingToPrint = true;
                    }
                }
                if (somethingToPrint)
                    sb.AppendLine();
            }
            sb.AppendLine("-----------------");
            Console.WriteLine(sb.ToString());
        }
    }
}
