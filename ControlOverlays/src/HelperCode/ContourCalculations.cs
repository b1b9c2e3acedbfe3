/*
 * Traces constant-grade paths across an elevation raster, starting from points on a user start
 * line and running left, right or both ways from it. CalculateContourPaths reads the contour set's
 * settings and smoothed raster, then runs calculateContours once per side. For each contour,
 * calculateContours finds a start point and heading on the start line, either by horizontal
 * distance or by an elevation offset. calculateContour then grows that point step by step through
 * ExtendContour and thins the result. Each walk stops at a null cell, a stop polyline, a
 * neighbouring contour, a self-crossing, a failed heading search or the 5000-point cap, and the
 * stop reason is stored per side. CalculateHorizontalDistance and CalculateVerticalDistance
 * convert a distance along the start line between a rise and a run.
 */
using CommonLib.HelperCode;
using ControlOverlays.ContoursTool.ContourModels;
using MapLib;
using Shapes2DHelper;
using SurfaceLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TopoLib;

namespace ControlOverlays.HelperCode
{
    public class ContourCalculations
    {
        /// <summary>
        /// Does nothing when the set has no contours. The raster is smoothed once here and shared
        /// by every pass, so both sides see the same surface.
        /// </summary>
        public static void CalculateContourPaths(RasterStore rasterStore, ContourSet contourSet, IEnumerable<ObservableCollection<Point>> stopLines)
        {
            var isUp = contourSet.IsUphill;
            var kernelWidth = contourSet.KernelWidth;
            var contours = contourSet.Contours;
            if(contours?.Any()==true)
            {
                var grade = contourSet.SlopePercent;
                var horizontalSteps = contourSet.HorizontalStartingSteps;
                var stepDisstance = contourSet.SampleDistance;
                var rasterFast = contourSet.GetSmoothedRasterForContouring(rasterStore);
                switch (contourSet.InitialContourDirection)
                {
                    // The left pass runs first. The right pass finds its neighbouring contours by
                    // testing PathLeft, so it can see the left results. When ReverseRightGrade is
                    // set, the right side runs at the negated grade, for example 3 becomes -3.
                    case Handedness.Both:
                        calculateContours(contours, rasterFast, stopLines, contourSet.StartLine, horizontalSteps, grade, stepDisstance, Handedness.Left, kernelWidth, isUp);
                        calculateContours(contours, rasterFast, stopLines, contourSet.StartLine, horizontalSteps, contourSet.ReverseRightGrade ? -1 * grade : grade, stepDisstance, Handedness.Right, kernelWidth, isUp);
                        break;
                    case Handedness.Left:
                        calculateContours(contours, rasterFast, stopLines, contourSet.StartLine, horizontalSteps, grade, stepDisstance, Handedness.Left, kernelWidth, isUp);
                        // With one side only, the other side's results are cleared and marked
                        // Incomplete, so paths left over from an earlier run cannot remain.
                        foreach (Contour c in contours)
                        {
                            c.PathRight = null;
                            c.RightStopReason = ContourStopReason.Incomplete;
                        }
                        break;
                    case Handedness.Right:
                        calculateContours(contours, rasterFast, stopLines, contourSet.StartLine, horizontalSteps, grade, stepDisstance, Handedness.Right, kernelWidth, isUp);
                        foreach (Contour c in contours)
                        {
                            c.PathLeft = null;
                            c.LeftStopReason = ContourStopReason.Incomplete;
                        }
                        break;
                }
            }                
        }
        /// <summary>
        /// Turns a vertical rise or fall into a distance along the polyline. It finds the start
        /// elevation, adds or subtracts verticalDistance, locates where the line first reaches that
        /// elevation and measures along the line to that point. The input value comes back
        /// unchanged when the raster is null, the line has fewer than two points, no start
        /// elevation exists, the elevation is never reached or the measurement throws.
        /// </summary>
        public static double CalculateHorizontalDistance(double verticalDistance, bool isUphill, RasterStoreFast raster, List<Point> line)
        {
            double horizontalDistance = verticalDistance;
            if (raster!=null && line?.Count>=2)
            {
                var startingElevation = RasterMorphs.GetRasterValueClosestQuad(raster, line[0]);
                // If line[0] falls on a null cell, the first segment is sampled at cell-width
                // spacing for the first valid elevation.
                if (startingElevation == raster.NullValue)
                {
                    Point pt = getFirstElevationPointFromSegment(raster, line[0], line[1]);
                    startingElevation = RasterMorphs.GetRasterValueClosestQuad(raster, pt);
                }
                if (startingElevation != raster.NullValue)
                {
                    // For example, a start elevation of 120 with verticalDistance 5 targets 125
                    // uphill or 115 downhill.
                    var eleDist = startingElevation + (isUphill ? verticalDistance : -1 * verticalDistance);
                    // Cells with the raster's null value are passed to the search as null instead
                    // of as numbers.
                    var point = PolyLineUtils.PolylineToPointFromElevation(line, eleDist, utm => {
                        var el = RasterMorphs.GetRasterValueClosestQuad(raster, utm);
                        return el == raster.NullValue ? (double?)null : el;
                    }, out var segIndex);
                    if (point != null)
                    {                        
                        // A hit reported on the last point index is not measured, and the rise is
                        // kept as the result.
                        if (segIndex != null && segIndex < line.Count-1)
                        {
                            try
                            {
                                horizontalDistance = line.DistanceOfPointAlongLine(point.Value);
                            }
                            catch(InvalidOperationException ex)
                            {
                                Console.WriteLine("Getting horizontal contour start distance error: "+ex.Message);
                                // just take the rise as the base
                            }
                        }
                    }
                }
            }
            return horizontalDistance;
        }
        /// <summary>
        /// Works the other way from CalculateHorizontalDistance: it walks horizontalDistance along
        /// the line and returns the absolute elevation difference from the start. Distances past
        /// the last segment use the final vertex. It returns the input unchanged when the raster is
        /// null or the line has fewer than two points.
        /// </summary>
        public static double CalculateVerticalDistance(double horizontalDistance, RasterStoreFast raster, List<Point> line)
        {            
            double vert = horizontalDistance;
            if (raster != null && line?.Count >= 2)
            {
                var startingElevation = RasterMorphs.GetRasterValueClosestQuad(raster, line[0]);
                if (startingElevation == raster.NullValue)
                {
                    Point pt = getFirstElevationPointFromSegment(raster, line[0], line[1]);
                    startingElevation = RasterMorphs.GetRasterValueClosestQuad(raster, pt);
                }
                // For example, a 100-long line with 40 on its first segment and horizontalDistance
                // 50 gives index 1. When that is below Count-1, the point is interpolated inside
                // that segment.
                var index = PolyLineUtils.GetLineSegmentIndexFromDistance(line, horizontalDistance);
                if (index < line.Count - 1)
                {                    
                    var pt = PolyLineUtils.PointAtDistanceAlongLine(line, horizontalDistance);
                    double ele = RasterMorphs.GetRasterValueClosestQuad(raster, pt);
                    vert = Math.Abs(startingElevation - ele);
                }
                else
                {
                    var pt = line.Last();
                    double ele = RasterMorphs.GetRasterValueClosestQuad(raster, pt);
                    vert = Math.Abs(startingElevation - ele);
                }
            }
            return vert;
        }
        /// <summary>
        /// Sets one side's path and stop reason on each contour. Nothing is written for any contour
        /// when startLine is null. Because previousStartDistance carries from one contour to the
        /// next, the order of the collection decides which neighbours each walk avoids.
        /// </summary>
        private static void calculateContours(ObservableCollection<Contour> contours, RasterStoreFast rasterStore, IEnumerable<ObservableCollection<Point>> stopLines, 
            ObservableCollection<Point> startLine, bool areHorizontalDistances, 
            double slopePercent, double stepDistance, Handedness contourHandedness, double kernelWidth, bool isUphill)
        {
            var dataMat = rasterStore.Grid;
            var dataMatEnvelope = rasterStore.Envelope;
            var nullValue = rasterStore.NullValue;
            var sampleStep = rasterStore.CellWidth;
            // Turns the smoothing width from map units into cells, with at least 2. For example, a
            // width of 10 on 3-unit cells gives ceil(3.33) = 4.
            var kernelSampleWidth = (int)Math.Max(2, Math.Ceiling(kernelWidth / sampleStep));
            var previousStartDistance = double.MinValue;
            foreach (Contour c in contours)
            {
                var startDist = c.StartDistance;
                if (startLine != null)
                {
                    // A one-point start line has no segment to measure along. The heading is taken
                    // 90 degrees off the local aspect at that point, using a 5-cell kernel, and no
                    // neighbours are avoided. StartDistance plays no part here.
                    if (startLine.Count == 1)
                    {
                        var slope = GridCalcs.CalculateAspectSlopeAndElevation(dataMat, dataMatEnvelope, nullValue, startLine[0], 5).Item1;
                        var leftContourDirection = contourHandedness== Handedness.Right ? AngleCalcs.AngleAdd(slope, 90) : AngleCalcs.AngleAdd(slope, -90);
                        var (points, stopReason) = calculateContour(startLine[0], leftContourDirection, slopePercent, stepDistance, dataMat, dataMatEnvelope, nullValue, stopLines, kernelSampleWidth, new List<Contour>());
                        if (contourHandedness == Handedness.Right)
                        {
                            c.PathRight = points;
                            c.RightStopReason = stopReason;
                        }
                        else
                        {
                            c.PathLeft = points;
                            c.LeftStopReason = stopReason;
                        }
                    }
                    else
                    {
                        var startElevation = RasterMorphs.GetRasterValueClosestQuad(rasterStore, startLine[0]);
                        // Other contours are avoided only if they have a different start distance
                        // and a non-empty left path. The exact comparison on doubles means two
                        // contours with equal StartDistance never see each other.
                        var existingContours = contours.Where(cr => cr.StartDistance != c.StartDistance && cr.PathLeft?.Any() == true).ToList();
                        Point? startingPoint = null;
                        var lineDirection = 0.0;
                        if (areHorizontalDistances)
                        {
                            // In horizontal mode, StartDistance is a distance along the start
                            // line. The point is placed on the segment holding it, and the heading
                            // is that segment's bearing turned 90 degrees toward the chosen side.
                            // For example, segment 1 starting at 40 with startDist 55 puts the
                            // point 15 along that segment.
                            var index = PolyLineUtils.GetLineSegmentIndexFromDistance(startLine.ToList(), startDist);
                            if (index < startLine.Count - 1)
                            {
                                var angle = GeoCalcs.Points2Bearing(startLine[index], startLine[index + 1]);
                                lineDirection = AngleCalcs.AngleAdd(angle, (contourHandedness == Handedness.Right ? 90 : -90));
                                var along = startDist - PolyLineUtils.DistanceToLineSegment(startLine.ToList(), index);
                                startingPoint = GeoCalcs.MovePoint(startLine[index], angle, along);
                            }
                        }
                        else
                        {
                            // In vertical mode, StartDistance is a rise or fall from the first
                            // vertex's elevation. The start point is where the line reaches that
                            // elevation, as in CalculateHorizontalDistance.
                            if (startElevation == rasterStore.NullValue)
                            {
                                Point pt = getFirstElevationPointFromSegment(rasterStore, startLine[0], startLine[1]);
                                startElevation = RasterMorphs.GetRasterValueClosestQuad(rasterStore, pt);
                            }
                            if (startElevation != rasterStore.NullValue)
                            {
                                var eleDist = startElevation + (isUphill ? startDist : -1 * startDist);
                                startingPoint = PolyLineUtils.PolylineToPointFromElevation(startLine, eleDist,
                                    utm => {
                                        var val = RasterMorphs.GetRasterValueClosestQuad(rasterStore, utm);
                                        return val == nullValue ? (double?)null : val;
                                    }, out var segIndex);
                                if (segIndex != null && segIndex < startLine.Count - 1)
                                {
                                    var i = (int)segIndex;
                                    lineDirection = AngleCalcs.AngleAdd(GeoCalcs.Points2Bearing(startLine[i], startLine[i + 1]), (contourHandedness == Handedness.Right ? 90 : -90));
                                }
                            }
                        }
                        // No start point was found, so the side gets an empty path. LeftStartError
                        // is used for the right side as well.
                        if (startingPoint == null)
                        {
                            if (contourHandedness == Handedness.Right)
                            {
                                c.PathRight = new List<XYZPoint>();
                                c.RightStopReason = ContourStopReason.LeftStartError;
                            }
                            else
                            {
                                c.PathLeft = new List<XYZPoint>();
                                c.LeftStopReason = ContourStopReason.LeftStartError;
                            }
                        }
                        else
                        {
                            // The neighbours to avoid are chosen by start distance, using the
                            // previous contour's start distance as a fallback.
                            var othersInRange = pickNearbyContours(existingContours, startDist, previousStartDistance);
                            var (points, stopReason) = calculateContour(startingPoint.Value, lineDirection, slopePercent, stepDistance, dataMat, dataMatEnvelope, nullValue, stopLines, kernelSampleWidth, othersInRange);

                            if (contourHandedness == Handedness.Right)
                            {
                                c.PathRight = points;
                                c.RightStopReason = stopReason;
                            }
                            else
                            {
                                c.PathLeft = points;
                                c.LeftStopReason = stopReason;
                            }
                        }
                        // This only updates on the multi-point path, so it always holds the start
                        // distance of the last contour walked from a polyline.
                        previousStartDistance = startDist;
                    }
                }
            }
        }        
        /// <summary>
        /// Splits segment A-B into pieces no longer than a cell and returns the first piece point
        /// with a valid elevation. If every sample is null, it returns pointA, and the caller's
        /// second lookup then finds null again.
        /// </summary>
        private static Point getFirstElevationPointFromSegment(RasterStoreFast raster, Point pointA, Point pointB)
        {
            var width = raster.CellWidth;
            var potentialPoints = new List<Point>() { pointA, pointB }.LimitSegmentLength(width).ToList();
            for (int i = 0; i < potentialPoints.Count; i++)
            {
                var point = potentialPoints[i];
                var el = RasterMorphs.GetRasterValueClosestQuad(raster, point);
                if (el!= raster.NullValue)
                {
                    return point;
                }
            }
            return pointA;
        }
        /// <summary>
        /// Builds a list of contours whose start distances are compared exactly. When startDistance
        /// is absent from existing, only contours at previousStartDistance are returned. As called
        /// from calculateContours, existing has already had the current start distance filtered
        /// out, so this is the branch taken. For the first contour it finds none, because
        /// previousStartDistance is still double.MinValue.
        /// </summary>
        private static List<Contour> pickNearbyContours(List<Contour> existing, double startDistance, double previousStartDistance)
        {
            var othersInRange = new List<Contour>();
            var dists = existing.Select(cr=>cr.StartDistance).Distinct().ToList();
            dists.Sort();
            int i = dists.IndexOf(startDistance);
            if (i==-1)
            {
                othersInRange.AddAll(existing.Where(cr => cr.StartDistance == previousStartDistance));
            }
            else
            {
                // Otherwise, for example with distinct distances [10, 20, 30] and startDistance
                // 20, it returns the contours at 20, 10 and 30.
                othersInRange = new List<Contour>();
                othersInRange.AddAll(existing.Where(cr => cr.StartDistance == startDistance));
                if (i > 0)
                {
                    othersInRange.AddAll(existing.Where(cr => cr.StartDistance == dists[i - 1]));
                }
                if (i < dists.Count - 1)
                {
                    othersInRange.AddAll(existing.Where(cr => cr.StartDistance == dists[i + 1]));
                }
            }
            return othersInRange;
        }

        /// <summary>
        /// Seeds a path with the raster elevation at startPoint and extends it. Nothing is walked
        /// when that cell is null or holds a value above 1e300. The path is thinned in 2D with
        /// tolerance 1, so vertices that stray less than one map unit from a straight run are
        /// dropped.
        /// </summary>
        private static (List<XYZPoint> points, ContourStopReason stopReason) calculateContour(Point startPoint, double contourLineDirection, double slopePercent, double stepDistance, double[,] grid, Rect envelope, double nullValue, IEnumerable<ObservableCollection<Point>> stopLines, int kernelWidth, List<Contour> contoursToAvoid)
        {
            var xyz = new XYZPoint(startPoint.X, startPoint.Y, (RasterMorphs.GetRasterValueClosestQuad(grid, envelope, nullValue, startPoint.X, startPoint.Y)));
            if (xyz.Z == nullValue || xyz.Z > 1e300)
            {
                return (new List<XYZPoint>(), ContourStopReason.Boundary);
            }
            var contour = new ContourPath(xyz);
            var reason = ExtendContour(contour, contourLineDirection, slopePercent, stepDistance, grid, envelope, nullValue, stopLines, kernelWidth, contoursToAvoid);
            return (LineSimplifier.DouglasPeuckerReduction2D(contour.Path, 1).ToList(), reason);            
        }

        /// <summary>
        /// Extend the contour
        /// </summary>
        /// <returns>whether or not the extension was stopped or completed</returns>
        public static ContourStopReason ExtendContour(ContourPath contourPath, double contourLineDirection, double slopePercent, double stepDistance, double[,] grid, Rect envelope, double nullValue, IEnumerable<ObservableCollection<Point>> stopLines, int kernelWidth, List<Contour> contoursToAvoid = null)
        {
            // Stays Incomplete until some step sets a reason. The loop below ends on any other
            // value.
            var stopReason = ContourStopReason.Incomplete;
            var weChecked = false;
            var nullHit = false;
            var lastPoint = contourPath.Path[contourPath.Count - 1];
            var lastXY = contourPath.Path2D[contourPath.Count - 1];
            var direction = contourLineDirection;
            // The aspect, slope and elevation come from a kernelWidth-cell window around the last
            // point. The slope is compared with grade values below, so the two are treated as the
            // same unit.
            var (slopeAspectDirection, slopeAspectSlope, slopeAspectElev) = PlanarSmoothing.CalculateAspectSlopeAndElevation(grid, envelope, nullValue, lastXY, kernelWidth);

            var rotationSign = -1;
            var elev = RasterMorphs.GetRasterValueClosestQuad(grid, envelope, nullValue, lastPoint.X, lastPoint.Y);
            // This is the grade needed from the path's design height back to the ground, over one
            // step. For example, slopePercent 2, ground 0.1 above the path's Z and stepDistance 5
            // gives 2 + 100*0.1/5 = 4.
            var changeNecessary = slopePercent + 100*(elev - lastPoint.Z)/stepDistance;
            // The heading is only rotated off the start direction when the size of the required grade
            // is less than the local slope. Otherwise the given direction is kept and the search loop
            // below has to find the grade.
            if (Math.Abs(changeNecessary)<slopeAspectSlope)
            {
                // For example, a change of 4 on a local slope of 8 gives sin 0.5, which is 30
                // degrees. With aspect 180, the left candidate is 90+30 = 120 and the right is
                // 270-30 = 240. Whichever is nearer the requested heading wins, and rotationSign
                // records which way later corrections turn.
                var sinTheta = changeNecessary / slopeAspectSlope;
                var leftRotate = AngleCalcs.AngleAdd(AngleCalcs.AngleAdd(slopeAspectDirection, -90), UnitConversions.Rad2Deg(Math.Asin(sinTheta)));
                var rightRotate = AngleCalcs.AngleAdd(AngleCalcs.AngleAdd(slopeAspectDirection, 90), -1* UnitConversions.Rad2Deg(Math.Asin(sinTheta)));
                if (Math.Abs(AngleCalcs.DifferenceBetweenAngles(contourLineDirection, leftRotate)) < Math.Abs(AngleCalcs.DifferenceBetweenAngles(contourLineDirection, rightRotate)))                                                                      
                {
                    direction = leftRotate;
                    rotationSign = 1;
                }
                else
                {
                    direction = rightRotate;
                    rotationSign = -1;
                }
            }
            // Each pass adds at most one point. Exits come through the break at the end, unless a
            // null cell has already ended the walk.
            while (!(weChecked || nullHit))
            {
                Point pt1 = new Point(lastPoint.X, lastPoint.Y);
                var pts = contourPath.Path2D;
                var contourPerpindicular = direction;
                double maxRotate = 360;
                double rotateCumulative = 0;
                bool pastMax = false;
                Point newPoint;
                XYZPoint nextPoint = null;
                var firstTime = true;
                int lastGoodDirection = 0;
                var lowestAbsValueSoFar = double.PositiveInfinity;
                // The heading search starts with 10-degree turns. Turns are reset on every new
                // step, and so are the best heading and the 360-degree rotation budget.
                var minDist = 10.0;
                do
                {
                    // Each trial is one full step from the last path vertex along the trial
                    // heading.
                    newPoint = GeoCalcs.MovePoint(pts[pts.Count - 1], direction, stepDistance);
                    double nextElevation = RasterMorphs.GetRasterValueClosestQuad(grid, envelope, nullValue, newPoint.X, newPoint.Y);                    
                    if (!weChecked)
                    {
                        // A null cell ends the search at once. The continue jumps to the loop
                        // test, which now exits, leaving a point with a null Z for the boundary
                        // handling below.
                        if (nextElevation == nullValue)
                        {
                            pastMax = true;
                            nextPoint = new XYZPoint(newPoint.X, newPoint.Y, nextElevation);
                            continue;
                        }
                        double verticalDistance = lastPoint.Z - nextElevation;
                        // This is zero when the ground at the trial point equals the path's design
                        // height there. lastZ minus ground is the design drop of
                        // slopePercent*dist/100 plus the design-to-ground gap, so after
                        // subtracting slopePercent only the gap, as a percent of the step, is
                        // left. Its sign shows which side of the target grade the heading lies.
                        double currentSlope = 100.0 * verticalDistance / GeoCalcs.Distance(pt1, newPoint) - slopePercent;
                        double absCurrentSlope = Math.Abs(currentSlope);
                        if (absCurrentSlope < lowestAbsValueSoFar)
                        {
                            // hold on to this, it is the closest so far
                            contourPerpindicular = direction;
                            lowestAbsValueSoFar = absCurrentSlope;
                        }
                        if (firstTime)
                        {
                            lastGoodDirection = Math.Sign(currentSlope); // first segment could be a level segment... plan to rotate through them
                            firstTime = false;
                        }
                        else if (Math.Sign(currentSlope) != lastGoodDirection)
                        {
                            // we may have gone too far, if so, then move back half as much
                            lastGoodDirection *= -1;
                            // A sign flip means the turning passed the target heading. The turn
                            // direction is reversed and the turn size halved: 10, 5, 2.5, 1.25,
                            // then 0.625. That last size is below 1, so the fourth flip accepts
                            // the current trial point.
                            minDist /= 2;
                            if (minDist <1)
                            {
                                // get out, done
                                pastMax = true;
                                absCurrentSlope = 0;
                            }
                        }
                        // A trial within 0.02 of the target grade is taken as the next point.
                        if (absCurrentSlope < 0.02) // can never be within precision of our coordinate precision
                        {
                            pastMax = true;
                            nextPoint = new XYZPoint(newPoint.X, newPoint.Y, nextElevation);
                            continue;
                        }
                        // Turns away from the side the error points to. rotationSign sets which
                        // way that is for the heading picked at the start.
                        double incr = -1*lastGoodDirection * rotationSign * minDist;
                        rotateCumulative += incr;
                        // After a net 360 degrees of turning with no acceptable point, nextPoint
                        // stays null and the step fails.
                        if (Math.Abs(rotateCumulative) >= maxRotate)
                        {
                            pastMax = true;
                        }
                        else
                        {
                            direction = AngleCalcs.NormalizeAngle0To360(direction + incr);
                        }
                    }
                } while (!(pastMax || weChecked));
                // The next step starts from the heading with the smallest error seen, which need
                // not be the heading of the accepted point.
                direction = contourPerpindicular;
                if (nextPoint == null)
                {
                    // No heading reached the grade within the turning budget.
                    stopReason = ContourStopReason.SlopeTooHigh;
                }
                else if (nextPoint.Z == nullValue)
                {
                    // A null cell leads to a retry with half the step instead of stopping. The
                    // shorter step then holds for the rest of the walk. From 2, the steps tried
                    // are 1, 0.5 and 0.25, and a null at 0.25 ends the walk as Boundary.
                    if (stepDistance > 0.25)
                    {
                        stepDistance /= 2;
                    }
                    else
                    {
                        nullHit = true;
                        stopReason = ContourStopReason.Boundary;
                    }
                }
                else if (ExtraPointWouldCauseSelfIntersection(pts, newPoint))
                {
                    stopReason = ContourStopReason.SelfIntersection;
                }
                else
                {
                    double dist = GeoCalcs.Distance(pt1, newPoint);
                    // The stored Z is the design height, not the ground. For example, 2 percent
                    // over a 5-unit step drops it by 0.1.
                    double z = lastPoint.Z - .01 * slopePercent * dist;
                    nextPoint.Z = z;
                    var t = double.NaN;                    
                    if (stopLines != null && stopLines.Any())
                    {
                        foreach (var pt in stopLines)                        
                        {
                            // Tests the new step segment against each stop polyline and stops at
                            // the first hit. t is then used as the fraction along the step where
                            // the hit lies.
                            if (PolygonMath.LineSegmentIntersectsPath(contourPath.Path2D[contourPath.Count - 1], newPoint, pt, ref t))
                            {
                                stopReason = ContourStopReason.StopPolyLine;
                                break;
                            }
                        }
                    }
                    if (stopReason == ContourStopReason.StopPolyLine)
                    {
                        // We aren't quite sure if this will run into the stop line
                        // so we'll insert the point at the right place, then end the contour here
                        var nextParam = new XYZPoint(
                            (lastPoint.X + t * (nextPoint.X - lastPoint.X)),
                            (lastPoint.Y + t * (nextPoint.Y - lastPoint.Y)),
                            (lastPoint.Z + t * (nextPoint.Z - lastPoint.Z)));

                        contourPath.Add(nextParam);
                        lastPoint = nextParam;
                    }
                    else
                    {
                        contourPath.Add(nextPoint);
                        lastPoint = nextPoint;
                    }

                    // Neighbour checks need at least three vertices after the add. This keeps the
                    // first steps, which start on the shared start line, from hitting nearby
                    // contours at once.
                    if (stopReason == ContourStopReason.Incomplete &&contoursToAvoid!=null)
                    {
                        if (contourPath.Count>2) //don't hit anything by mistake
                        {
                            foreach (var c in contoursToAvoid)
                            {
                                // The segment tested runs from the previous vertex to the point
                                // just added, against whichever side paths that neighbour has
                                // results for.
                                if (c.HasRightResults && PolygonMath.LineSegmentIntersectsPath(contourPath.Path[contourPath.Count - 2], nextPoint, c.PathRight, ref t))
                                {
                                    stopReason = ContourStopReason.NearbyPath;
                                    break;
                                }
                                if (c.HasLeftResults && PolygonMath.LineSegmentIntersectsPath(contourPath.Path[contourPath.Count - 2], nextPoint, c.PathLeft, ref t))
                                {
                                    stopReason = ContourStopReason.NearbyPath;
                                    break;
                                }
                            }                            
                        }
                    }
                }
                // Stops on any stop reason, on a boundary, or when the path reaches 5000 points,
                // which caps the work for a path that never hits anything.
                if (stopReason != ContourStopReason.Incomplete || nullHit || contourPath.Count >= 5000)
                {
                    break;
                }
            }
            return stopReason;
        }
        /// <summary>
        /// Tests the candidate segment from the last vertex to newPoint against the whole existing
        /// path. Paths with fewer than three points are never reported as crossing.
        /// </summary>
        public static bool ExtraPointWouldCauseSelfIntersection(List<Point> countourPoints, Point newPoint)
        {
            bool result = false;
            var count = countourPoints.Count;
            if (count >=3)
            {
                var t = 0.0;
                result = PolygonMath.LineSegmentIntersectsPath(countourPoints[count - 1], newPoint, countourPoints, ref t);
            }
            return result;
        }
    }
}
