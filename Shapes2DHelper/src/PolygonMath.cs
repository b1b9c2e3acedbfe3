/*
 * Static 2D polygon geometry over WPF points. It offers even-odd point-in-polygon tests (with hole
 * rings), segment and path intersection tests, signed area and winding, self-intersection and
 * ring-overlap checks, and rasterisation of a polygon's interior into cell-centre points. The
 * oblique rasteriser first cleans the boundary. For each horizontal scan line at a cell centre,
 * WhereDoesLineCrossPolygon supplies sorted side-changing crossings plus boundary runs lying on
 * the line, and the rasteriser walks those in X order, emitting cell centres while inside. Several
 * methods modify the list they are given by appending a closing point, stripping repeated closing
 * points or rotating vertices, so callers sharing a list see those changes.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Shapes2DHelper
{
    /// <summary>
    /// Holds no state; every member is static and works only on its arguments, some of which it
    /// changes in place as noted per method.
    /// </summary>
    public static class PolygonMath
    {
        /// <summary>
        /// https://www.geeksforgeeks.org/how-to-check-if-a-given-point-lies-inside-a-polygon/amp/
        /// </summary>
        /// <param name="poly"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        public static bool PointInPolygon(Shapes2DHelper.Polygon poly, Point point)
        {
            // Passes the polygon's PolyCoords on, so the overload used is whichever matches the
            // type of PolyCoords.
            return PointInPolygon(poly.PolyCoords, point);
        }

        /// <summary>
        /// Even-odd test counting boundary edges that cross the vertical through testPoint at or
        /// below its Y. The ring may be open or closed: starting with previous as the last point
        /// supplies the closing edge, and a repeated closing point only adds a zero-length edge
        /// that never passes the X test.
        /// </summary>
        public static bool PointInPolygon(this System.Collections.Generic.IEnumerable<Point> polygon, Point testPoint)
        {
            if (polygon == null)
                throw new System.ArgumentNullException("polygon");

            // The sequence is enumerated up to three times (Count, Last, foreach), so it must
            // yield the same points each time.
            if (polygon.Count() == 0)
                return false;

            bool inside = false;

            Point previous = polygon.Last();
            // An edge counts when its ends straddle testPoint.X half-open (one end strictly left,
            // the other at or right), so a vertex exactly at that X is counted once, and the
            // division never sees equal X values. Example with square (0,0),(2,0),(2,2),(0,2) and
            // test (1,1): edge (0,0)->(2,0) meets X=1 at Y=0, which is at or below 1, so inside
            // flips to true; edge (2,2)->(0,2) meets it at Y=2, above 1, so no flip; the result is
            // true.
            foreach (Point next in polygon)
            {
                // Checks if there is an intersection
                if (((next.X < testPoint.X) && (previous.X >= testPoint.X)) || ((previous.X < testPoint.X) && (next.X >= testPoint.X)))
                {
                    // Checks where it intersects
                    if ((next.Y + ((testPoint.X - next.X) / (previous.X - next.X) * (previous.Y - next.Y))) <= testPoint.Y)
                        inside = !inside;
                }

                previous = next;
            }
            return inside;
        }

        /// <summary>
        /// https://wrf.ecse.rpi.edu/Research/Short_Notes/pnpoly.html
        /// </summary>
        /// <param name="polygon"></param>
        /// <param name="testPoint"></param>
        /// <returns></returns>
        public static bool IsInPolygon(System.Windows.Point[] polygon, System.Windows.Point testPoint)
        {
            // Same even-odd rule with the roles of X and Y swapped: counts edges crossing the
            // horizontal through testPoint strictly to its left. j trails i, so the first edge
            // pairs the last vertex with the first. An empty array makes j -1 and the loop never
            // runs, giving false.
            bool result = false;
            int j = polygon.Count() - 1;
            for (int i = 0; i < polygon.Count(); i++)
            {
                if (polygon[i].Y < testPoint.Y && polygon[j].Y >= testPoint.Y || polygon[j].Y < testPoint.Y && polygon[i].Y >= testPoint.Y)
                {
                    // Example with square (0,0),(2,0),(2,2),(0,2) and test (1,1): edge (0,2)-(0,0)
                    // meets Y=1 at X=0, left of 1, so result becomes true; edge (2,0)-(2,2) meets
                    // it at X=2, not left, so the result stays true.
                    if (polygon[i].X + (testPoint.Y - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X) < testPoint.X)
                    {
                        result = !result;
                    }
                }
                j = i;
            }
            return result;
        }

        /// <summary>
        /// Excludes points within holes
        /// </summary>
        /// <param name="points"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        public static bool PointInPolygon(List<List<Point>> points, Point point)
        {
            // points[0] is the outer ring and every later ring is a hole; a point inside the outer
            // ring but inside any hole gives false. An empty outer list gives false, and an empty
            // list of rings throws on points[0].
            bool result = PointInPolygon(points[0], point);

            if (result)
            {
                if (points.Count > 1)
                {
                    // Stops at the first hole containing the point, since one hole is enough to
                    // exclude it.
                    for (int i = 1; i < points.Count; i++)
                    {
                        if (PointInPolygon(points[i], point))
                        {
                            result = false;
                            break;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Walks the open path's consecutive segments (no closing edge) and returns true for the
        /// first one that the segment point1-&gt;point2 reaches at 0 &lt;= proportion &lt; 1. This
        /// is the first hit in path order, not the nearest along point1-&gt;point2.
        /// </summary>
        public static bool LineSegmentIntersectsPath(Point point1, Point point2, System.Collections.Generic.IReadOnlyList<Point> points, ref double proportion)
        {
            for (int i = 0; i < (points.Count - 1); i++)
            {
                // proportion is overwritten on every segment, so after false it holds the last
                // tried value (NaN or out of range), and it is left untouched for paths with fewer
                // than two points.
                proportion = ProportionOfCrossingAlongFirstSegment(point1, point2, points[i], points[i + 1]);
                // NaN marks a parallel segment or a crossing outside the path segment's half-open
                // [0,1) span, so a hit at a shared vertex is reported by the segment that starts
                // there.
                if (!double.IsNaN(proportion))
                {
                    if (proportion >= 0 && proportion < 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same walk as the Point overload; the XYZPoint proportion helper reads only X and Y, so Z
        /// never affects the result.
        /// </summary>
        public static bool LineSegmentIntersectsPath(XYZPoint point1, XYZPoint point2, List<XYZPoint> points, ref double proportion)
        {
            for (int i = 0; i < (points.Count - 1); i++)
            {
                proportion = ProportionOfCrossingAlongFirstSegment(point1, point2, points[i], points[i + 1]);
                if (!double.IsNaN(proportion))
                {
                    if (proportion >= 0 && proportion < 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Tests each open path segment with LineSegmentsIntersect, which is half-open on both
        /// segments and treats parallel or overlapping colinear segments as not intersecting.
        /// </summary>
        public static bool LineSegmentIntersectsPath(Point point1, Point point2, List<Point> points)
        {
            for (int i = 0; i < (points.Count - 1); i++)
            {
                if (LineSegmentsIntersect(points[i], points[i + 1], point1, point2))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rasterises a boundary whose interior is bounded by vertical edges: nodes come only from
        /// edges of constant X, and each scan line pairs its sorted X nodes even-odd. With fewer
        /// than two points the same list instance is returned.
        /// </summary>
        public static List<Point> GetPointsWithinPolygonByScanLine(List<Point> boundaryPoints, double pixelSize)
        {
            if (boundaryPoints.Count < 2)
                return boundaryPoints;

            // Closes the ring by appending to the caller's list, so the caller sees the extra
            // point.
            if (boundaryPoints[boundaryPoints.Count - 1] != boundaryPoints[0])
                boundaryPoints.Add(boundaryPoints[0]);

            // Each node pairs a cell-centre Y (key) with the X of a vertical edge (value).
            List<KeyValuePair<double, double>> list = getScanLineNodes(boundaryPoints, pixelSize);
            // Distinct scan-line Y values in ascending order; the keys were rounded to 5 decimals
            // when created, so equal rows from different edges group together.
            List<double> yPoints = (from nodes in list
                                    group nodes by nodes.Key
                                        into g
                                    orderby g.Key
                                    select g.Key).ToList();

            var points = new List<Point>();

            foreach (var lineY in yPoints)
            {
                var epsilon = 0.001;
                // Collects all edge X values on this row within 0.001 and sorts them so
                // consecutive pairs bound inside spans.
                var xPoints = (from nodes in list
                               where Math.Abs(nodes.Key - lineY) < epsilon
                               orderby nodes.Value
                               select nodes.Value).ToList();

                // Pairs (x0,x1), (x2,x3), and so on; an odd trailing X has no partner and is
                // dropped by the break below.
                for (int i = 0; i < xPoints.Count; i += 2)
                {
                    if (i == xPoints.Count - 1)
                        break;

                    // Convert.ToInt32 rounds to nearest with ties to even. Example: span 0 to 3
                    // with pixelSize 1 gives 3 cells, emitted at X 0.5, 1.5 and 2.5.
                    var pixelNo = Convert.ToInt32((xPoints[i + 1] - xPoints[i]) / pixelSize);

                    // do not include border points later on
                    for (int j = 0; j < pixelNo; j++)
                    {
                        points.Add(new Point(xPoints[i] + (j * pixelSize) + pixelSize / 2, lineY));
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// Rasterises an arbitrary polygon into cell-centre points on a grid anchored at 0, one
        /// scan line per cell row. Cancellation is checked between scan lines and between
        /// crossings, and an odd number of side changes on a line throws.
        /// </summary>
        public static System.Collections.Generic.List<Point> GetPointsWithinPolygonByScanLineOblique(List<Point> boundaryPoints, double cellSize, CancellationToken cancellationToken = default(CancellationToken))
        {
            var listOfPoints = new System.Collections.Generic.List<Point>();

            // Drops only a point equal to the one just added. After skipUpTo and the entry add,
            // addUpTo starts at that same currentPoint, so without this check the point would
            // appear twice.
            void addNewPoint(Point pt)
            {
                if (listOfPoints.Count == 0 || listOfPoints[listOfPoints.Count - 1] != pt)
                    listOfPoints.Add(pt);
            }

            // Returns an empty list for null input, fewer than three points, a non-positive cell
            // size or a zero-area triangle. The area check calls SignedPolygonArea, which may
            // remove repeated closing points from the caller's list.
            if (boundaryPoints == null || boundaryPoints.Count < 3 || cellSize <= 0 || (boundaryPoints.Count == 3 && PolygonMath.SignedPolygonArea(boundaryPoints) == 0))
            {
                return listOfPoints;
            }

            // Works on a new, cleaned list from here on, so the vertex rotation done by
            // WhereDoesLineCrossPolygon does not touch the caller's list; that rotation persists
            // from one scan line to the next.
            boundaryPoints = sanitisePolygonForGetScanLineNodesOblique(boundaryPoints);
            double maxY = boundaryPoints.Max(c => c.Y);
            double minY = boundaryPoints.Min(c => c.Y);

            // Bounds are snapped outward to the cell grid. Example: cellSize 2 and X from 3 to 9
            // give minX 2 and maxX 10.
            double minX = Math.Floor(boundaryPoints.Min(c => c.X) / cellSize) * cellSize;
            double minYExtent = Math.Floor(minY / cellSize) * cellSize;

            double maxX = Math.Ceiling(boundaryPoints.Max(c => c.X) / cellSize) * cellSize;
            double maxYExtent = Math.Ceiling(maxY / cellSize) * cellSize;
            List<(Point point, bool entry)> lineCrossingsForScanLine = new List<(Point, bool)>();
            List<(Point segmentStart, Point segmentEnd, bool entryAndExit)> coincidentSegmentsForLastScanLine = new List<(Point segmentStart, Point segmentEnd, bool entryAndExit)>();
            // Rows sit at cell centres and stop above maxY. Example: Y from 1 to 5 with cellSize 2
            // gives minYExtent 0 and maxYExtent 6, so rows fall at 1, 3 and 5, and 7 stops the
            // loop.
            for (double yActual = minYExtent + (cellSize / 2d); yActual < maxYExtent && yActual <= maxY; yActual += cellSize)
            {
                // The scan line extends 10 cells past the snapped bounds on both sides, so both of
                // its ends lie outside the polygon.
                Point scanLineStart = new Point(minX - (10 * cellSize), yActual);
                Point scanLineEnd = new Point(maxX + (10 * cellSize), yActual);

                cancellationToken.ThrowIfCancellationRequested();
                // Crossings come back sorted from left to right, each with a flag telling whether
                // the boundary changes side there. The out list holds boundary runs lying on the
                // row, or null when there are none.
                lineCrossingsForScanLine = PolygonMath.WhereDoesLineCrossPolygon(scanLineStart, scanLineEnd, boundaryPoints, out List<(Point segmentStart, Point segmentEnd, bool entryAndExit)> actualCoincidentSegmentsForLastScanLine);
                cancellationToken.ThrowIfCancellationRequested();

                //this mustn't be compared with our local representation... because we want to know if the underlying algorithm found any coincident segments
                coincidentSegmentsForLastScanLine = actualCoincidentSegmentsForLastScanLine ?? coincidentSegmentsForLastScanLine;

                // The line starts and ends outside the polygon, so side-changing crossings plus
                // side-changing coincident runs must be even. The previous row's list kept by ??
                // is always empty here, because the walk below removes every entry.
                if ((lineCrossingsForScanLine.Count(a => a.entry) + coincidentSegmentsForLastScanLine.Count(c => c.entryAndExit)) % 2 == 1)
                {
                    throw new Exception("An odd number of crossings indicate numerical instability");
                }

                // Rows that neither cross nor touch the boundary produce no points.
                if (coincidentSegmentsForLastScanLine.Any() || lineCrossingsForScanLine.Any())
                {
                    Point currentPoint;
                    // Positions are recomputed as startX + pixelCount * cellSize rather than
                    // accumulated, so rounding does not drift along a long row.
                    int pixelCount = 0;
                    bool inPoly = false;
                    // The local functions capture startX and currentPoint as variables, so the
                    // reassignments below are what they use; currentPoint must be set before
                    // either function is called.
                    var startX = minX + (cellSize / 2);

                    // Advances to the first cell centre at or beyond x without emitting anything.
                    void skipUpTo(double x)
                    {
                        while (currentPoint.X < x)
                        {
                            pixelCount++;
                            currentPoint.X = startX + pixelCount * cellSize;
                        }
                    }

                    // Emits every cell centre up to and including x, leaving currentPoint on the
                    // first centre past x.
                    void addUpTo(double x)
                    {
                        while (currentPoint.X <= x)
                        {
                            addNewPoint(currentPoint);
                            pixelCount++;
                            currentPoint.X = startX + pixelCount * cellSize;
                        }
                    }


                    if (!coincidentSegmentsForLastScanLine.Any())
                    {
                        //keep it simple.
                        // every pair of lines is doing something...
                        var firstBorderCrossing = lineCrossingsForScanLine[0];
                        // Starts on the centre of the cell holding the first crossing. Example:
                        // cellSize 2 and crossing at 5.3 give startX 5, then skipUpTo moves to 7,
                        // so the centre left of the entry is excluded.
                        startX = Math.Floor(firstBorderCrossing.point.X / cellSize) * cellSize + cellSize / 2;
                        currentPoint = new Point(startX, yActual);

                        while (lineCrossingsForScanLine.Count > 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var nextCrossingChange = lineCrossingsForScanLine[0];
                            // Outside the polygon: skip to the crossing, and if it changes side,
                            // emit the first centre at or after it immediately.
                            if (inPoly == false)
                            {
                                skipUpTo(nextCrossingChange.point.X);

                                if (nextCrossingChange.entry)
                                {
                                    addNewPoint(currentPoint);
                                }
                            }
                            else
                            {
                                // Inside the polygon, crossings that only touch the boundary are
                                // discarded until one that leaves is found; then every centre up
                                // to that exit is emitted.
                                while (lineCrossingsForScanLine.Count > 0)
                                {
                                    if (nextCrossingChange.entry == true)
                                        break;
                                    //basically if the next change is not what we expect we have to ignore it
                                    lineCrossingsForScanLine.RemoveAt(0);
                                    nextCrossingChange = lineCrossingsForScanLine[0];
                                }
                                addUpTo(nextCrossingChange.point.X);
                            }

                            lineCrossingsForScanLine.RemoveAt(0);
                            // Only side-changing crossings flip inPoly; touching ones leave it as
                            // is.
                            inPoly = inPoly ^ nextCrossingChange.entry;
                        }
                    }
                    else
                    {
                        //specific case handling to exclude walking on the segments that are walked over
                        bool crossingsRemaining = lineCrossingsForScanLine.Count > 0;
                        // This path handles rows where boundary edges lie along the scan line,
                        // merging crossings and coincident runs in X order.
                        bool coincidencesRemaining = coincidentSegmentsForLastScanLine.Count > 0;
                        double startXorig;
                        if (crossingsRemaining && coincidencesRemaining)
                        {
                            // The walk starts from whichever event comes first, the first crossing
                            // or the first run's start, snapped to its cell centre.
                            startXorig = Math.Floor(Math.Min(lineCrossingsForScanLine[0].point.X, coincidentSegmentsForLastScanLine[0].segmentStart.X) / cellSize) * cellSize + cellSize / 2;
                        }
                        else if (crossingsRemaining)
                        {
                            startXorig = Math.Floor(lineCrossingsForScanLine[0].point.X / cellSize) * cellSize + cellSize / 2;
                        }
                        else if (coincidencesRemaining)
                        {
                            startXorig = Math.Floor(coincidentSegmentsForLastScanLine[0].segmentStart.X / cellSize) * cellSize + cellSize / 2;
                        }
                        else
                        {
                            // Not reached while the enclosing check holds, since that check
                            // requires at least one of the two lists to be non-empty.
                            throw new Exception("Oblique scanline code coherency issue detected");
                        }
                        // Re-snapping a value that is already a cell centre leaves it unchanged.
                        // Example: cellSize 2 and 5 give floor(2.5)*2 + 1, which is 5 again.
                        startX = Math.Floor(startXorig / cellSize) * cellSize + cellSize / 2;
                        currentPoint = new Point(startX, yActual);

                        (Point point, bool entry) nextCrossingChange = (new Point(), false);
                        (Point segmentStart, Point segmentEnd, bool entryAndExit) nextCoincidentSegment = (new Point(), new Point(), false);

                        // Each pass consumes exactly one event from one of the lists, so the loop
                        // ends when both are empty.
                        while (lineCrossingsForScanLine.Count > 0 || coincidentSegmentsForLastScanLine.Count > 0)
                        {
                            crossingsRemaining = lineCrossingsForScanLine.Count > 0;
                            coincidencesRemaining = coincidentSegmentsForLastScanLine.Count > 0;

                            cancellationToken.ThrowIfCancellationRequested();


                            if (crossingsRemaining)
                            {
                                nextCrossingChange = lineCrossingsForScanLine[0];
                            }
                            if (coincidencesRemaining)
                            {
                                nextCoincidentSegment = coincidentSegmentsForLastScanLine[0];
                            }


                            // The crossing goes first only when it lies strictly before the run's
                            // start; on a tie the coincident run is handled first.
                            bool nextLineCrossingIsSooner = crossingsRemaining && (!coincidencesRemaining || nextCrossingChange.point.X < nextCoincidentSegment.segmentStart.X);

                            // While inside, fill up to the event: the crossing's X, or the far end
                            // of the run so that cells along it are included.
                            if (inPoly == true)
                                addUpTo(nextLineCrossingIsSooner ? nextCrossingChange.point.X : nextCoincidentSegment.segmentEnd.X);

                            if (nextLineCrossingIsSooner)
                            {
                                if (inPoly == false)
                                {
                                    skipUpTo(nextCrossingChange.point.X);

                                    if (nextCrossingChange.entry)
                                    {
                                        addNewPoint(currentPoint);
                                    }
                                }
                                lineCrossingsForScanLine.RemoveAt(0);
                            }
                            else
                            {
                                // While outside, a run on the row still gets its cells emitted
                                // from start to end, so boundary edges lying on the scan line
                                // produce points.
                                if (inPoly == false)
                                {
                                    skipUpTo(nextCoincidentSegment.segmentStart.X);
                                    addUpTo(nextCoincidentSegment.segmentEnd.X);
                                }
                                coincidentSegmentsForLastScanLine.RemoveAt(0);
                            }
                            // A run flips inPoly only when the boundary passes from one side of
                            // the row to the other across it; a run the boundary leaves on the
                            // same side it came from keeps the state.
                            inPoly = inPoly ^ (nextLineCrossingIsSooner ? nextCrossingChange.entry : nextCoincidentSegment.entryAndExit);
                        }
                    }
                }
            }
            return listOfPoints;
        }


        /// <summary>
        /// Builds a new list starting at vertex 0, keeping each later vertex unless it equals its
        /// successor or PolyLineUtils.IsColinear (tolerance 1e-07) finds it colinear with the last
        /// kept vertex and its successor. The successor of the last vertex is vertex 0, so a
        /// repeated closing point is dropped. Example: [A,B,C,D,A] gives [A,B,C,D]. Vertex 0 is
        /// kept even when colinear.
        /// </summary>
        static List<Point> sanitisePolygonForGetScanLineNodesOblique(IList<Point> unmodifiedBoundary)
        {
            // Zero or one point is returned as a new list.
            if (unmodifiedBoundary.Count <= 1)
                return unmodifiedBoundary.ToList();

            var list = new List<Point>() { unmodifiedBoundary[0] };
            var count = unmodifiedBoundary.Count;

            //this will get a cleaned boundary missing one vertex on the end
            for (int i = 1; i < count; i++)
            {
                // Compares against the last kept vertex, not the raw predecessor, so runs of
                // several colinear vertices collapse to their ends.
                var prev = list[list.Count - 1];
                var current = unmodifiedBoundary[i];
                var next = unmodifiedBoundary[(i + 1) % count];
                if (current != next && !PolyLineUtils.IsColinear(current, prev, next, 1e-07))
                    list.Add(current);
            }

            return list;
        }

        /// <summary>
        /// Detects a point lying on a horizontal edge (a neighbour with the same Y and a different
        /// X) and nudges its Y by 1e-9 toward one side. Indices wrap around the ring.
        /// </summary>
        static Point removeColinarityForPoint(IList<Point> polygon, int pointIndex)
        {
            Point test = polygon[pointIndex % polygon.Count];
            double cv = 0.000000001;
            var prev = polygon[(pointIndex - 1 + polygon.Count) % polygon.Count];
            var next = polygon[(pointIndex + 1) % polygon.Count];
            bool colinear = (prev.X != test.X && prev.Y == test.Y) || (next.X != test.X && next.Y == test.Y);

            if (colinear)
            {
                var prev2 = new Point(double.MaxValue, double.MaxValue);
                var next2 = prev2;
                var prevD = 0;
                var nextD = 0;
                // Searches outward both ways, up to about half the ring, for the nearest vertex
                // whose Y differs from the point; prevD and nextD record how many steps away each
                // was found.
                for (int i = 1; i < polygon.Count / 2d + 1; i++)
                {

                    prev = polygon[(pointIndex - i + polygon.Count) % polygon.Count];
                    next = polygon[(pointIndex + i) % polygon.Count];
                    // The MaxValue point is a not-found sentinel. If no differing vertex is found
                    // either way, both signs below come out -1 and the point is left unchanged.
                    if ((prev2 == new Point(double.MaxValue, double.MaxValue)) && prev.Y != test.Y)
                    {
                        prev2 = prev;
                        prevD = i;
                    }
                    if ((next2 == new Point(double.MaxValue, double.MaxValue)) && next.Y != test.Y)
                    {
                        next2 = next;
                        nextD = i;
                    }
                    if ((prev2 != new Point(double.MaxValue, double.MaxValue)) && (next2 != new Point(double.MaxValue, double.MaxValue)))
                    {
                        break;
                    }
                }
                //Calculate adjacent 
                var p = Math.Sign(test.Y - prev2.Y);
                var n = Math.Sign(test.Y - next2.Y);
                // Differing signs mean the ring passes from one side of the point's Y to the other
                // rather than turning back. The nudge goes toward prev2's side when next2 is
                // closer (prevD > nextD), otherwise toward next2's side, ties included.
                if (p != n)
                {
                    var sign = prevD > nextD ? p : n;
                    test = new Point(test.X, test.Y + (cv * sign) * -1);

                }
            }
            return test;
        }

        /// <summary>
        /// True when both ring neighbours of the point lie strictly above it, or both strictly
        /// below it; a neighbour at equal Y gives false. The point must be in the list, or this
        /// throws. The first occurrence is used. Example: neighbours at Y 0 and 0 around (1,-1)
        /// give true.
        /// </summary>
        static bool isPointLocalMinimaOrMaxima(IList<Point> boundaryPoints, Point point)
        {
            if (boundaryPoints.Contains(point) == false)
                throw new Exception("The point cannot be a minima or maxima in the boundary because it does not exist in the boundary?");


            // Closes the ring by appending to the caller's list.
            if (boundaryPoints[boundaryPoints.Count - 1] != boundaryPoints[0])
                boundaryPoints.Add(boundaryPoints[0]);

            var indexOfPoint = boundaryPoints.IndexOf(point);
            // For index 0 the predecessor is Count-2, because Count-1 now holds the closing copy
            // of vertex 0.
            var indexOfPrev = indexOfPoint == 0 ? boundaryPoints.Count - 2 : indexOfPoint - 1;
            var indexOfNext = indexOfPoint == boundaryPoints.Count - 1 ? 1 : indexOfPoint + 1;

            double y = point.Y;
            if (boundaryPoints[indexOfPrev].Y > y)
            {
                if (boundaryPoints[indexOfNext].Y > y)
                {
                    return true;
                }
            }

            if (boundaryPoints[indexOfPrev].Y < y)
            {
                if (boundaryPoints[indexOfNext].Y < y)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the closing point to the caller's list, then emits nodes only from edges of
        /// constant X. Horizontal edges and slanted edges produce nothing.
        /// </summary>
        static List<KeyValuePair<double, double>> getScanLineNodes(List<Point> boundaryPoints, double pixelSize)
        {
            List<KeyValuePair<double, double>> _Nodes = new List<KeyValuePair<double, double>>();

            if (boundaryPoints[boundaryPoints.Count - 1] != boundaryPoints[0])
                boundaryPoints.Add(boundaryPoints[0]);

            for (int j = 0; j < boundaryPoints.Count - 1; j++)
            {
                // only vertical line segments produce nodes
                // rasterization toward the pixel coordinates minimize this problem
                // not horizontal lines, they are considered on prev/next vert segment test

                if (boundaryPoints[j].X == boundaryPoints[j + 1].X)
                {
                    // we can have the line that goes up or down
                    var pixelNo = Convert.ToInt32(Math.Abs(boundaryPoints[j + 1].Y - boundaryPoints[j].Y) / pixelSize);
                    // coef follows the edge upward or downward. Example: edge (2,0)->(2,3) with
                    // pixelSize 1 gives 3 nodes at Y 0.5, 1.5 and 2.5, each with X 2.
                    var coef = Math.Sign(boundaryPoints[j + 1].Y - boundaryPoints[j].Y);
                    for (int i = 0; i < pixelNo; i++)
                    {
                        // Rounding to 5 decimals, away from zero at ties, makes the same row
                        // computed from different edges produce equal keys for grouping.
                        var currentY = Math.Round(boundaryPoints[j].Y + (coef * i) * pixelSize + coef * pixelSize / 2, 5, MidpointRounding.AwayFromZero);
                        _Nodes.Add(new KeyValuePair<double, double>(currentY, boundaryPoints[j].X));
                    }
                }
            }
            return _Nodes;
        }

        /// <summary>
        /// http://geomalgorithms.com/a01-_area.html
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static double PolygonArea(List<Point> points)
        {
            // Absolute area, so winding direction does not matter; this inherits
            // SignedPolygonArea's removal of repeated closing points from the list.
            return Math.Abs(SignedPolygonArea(points));
        }

        /// <summary>
        /// http://geomalgorithms.com/a01-_area.html
        /// </summary>
        /// <param name="points"></param>
        /// <returns></returns>
        public static double SignedPolygonArea(List<Point> points)
        {
            // Shoelace sum over all edges including the closing one. It is positive when vertices
            // go counter-clockwise with Y pointing up. Example: (0,0),(1,0),(1,1),(0,1) gives
            // terms 0, 1, 1 and 0, so the result is 2/2 = 1.
            var sum = 0.0;
            // Strips trailing copies of the first point from the caller's list so the closing edge
            // is not counted twice; a list of identical points shrinks to one and yields 0.
            while (points.Count > 1 && points[0] == points[points.Count - 1])
            {
                //don't multiply the 0 coord with itself
                points.RemoveAt(points.Count - 1);
            };
            if (points.Count <= 1)
            {
                return sum;
            }
            var next = 0;
            for (int prev = 0; prev < points.Count; prev++)
            {
                // The last vertex pairs with vertex 0 to form the closing edge.
                if (prev == points.Count - 1)
                {
                    next = 0;
                }
                else
                {
                    next = prev + 1;
                }
                sum += (points[prev].X * points[next].Y - points[next].X * points[prev].Y);
            }
            return sum / 2d;
        }

        /// <summary>
        /// Negative signed area means clockwise with Y up; zero area gives false. This also strips
        /// repeated closing points from the caller's list.
        /// </summary>
        public static bool WindingIsClockwise(this List<Point> points)
        {
            var signedArea = SignedPolygonArea(points);

            return signedArea < 0;
        }

        /// <summary>
        /// True if any coordinate is NaN or infinite; an empty sequence gives false.
        /// </summary>
        public static bool PolygonContainsInvalidPoints(IEnumerable<Point> points)
        {
            foreach (var p in points)
            {
                if (double.IsNaN(p.X) || double.IsInfinity(p.X) || double.IsNaN(p.Y) || double.IsInfinity(p.Y))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// http://stackoverflow.com/a/14998435
        /// </summary>
        public static List<Point> PointsWhereLineIntersectsPolygon(Point lineStart, Point lineEnd, IList<Point> polygon)
        {
            // Intersects an infinite line with every ring edge, including the closing edge.
            // Repeated closing points are removed from the caller's list first.
            if (polygon == null)
                throw new System.ArgumentNullException("polygon");

            var result = new List<Point>();
            while (polygon.Count > 1 && polygon[0] == polygon[polygon.Count - 1])
            {
                polygon.RemoveAt(polygon.Count - 1);
            };

            if (polygon.Count <= 1)
            {
                return result;
            }
            // Example: line (0,1)->(1,1) against square (0,0),(2,0),(2,2),(0,2) hits edges
            // (2,0)-(2,2) and (0,2)-(0,0), returning (2,1) and (0,1) in edge order; parallel edges
            // yield NaN and are skipped.
            for (int i = 0; i < polygon.Count; i++)
            {
                Point p = polygon[i];
                Point q = polygon[(i + 1) % polygon.Count];
                Point intersection = FindIntersectionOfLineWithLineSegment(lineStart, lineEnd, p, q);
                if (!double.IsNaN(intersection.X) && !double.IsNaN(intersection.Y))
                {
                    // A vertex lying on the line is returned by both edges that meet there, once
                    // as one edge's end and once as the next edge's start; comparison is exact
                    // equality of doubles.
                    if (result.Contains(intersection))
                    {
                        //it's either a "S" curve whose ends intersect the line... (1 2 3 4) and two of those points being 2 and 4 intersecting our line would suggest our polyline to intersect it twice. 
                        //or one of those points just being on the line... it's impossible to be sure which if we don't analyze there
                        if (!polygon.Contains(intersection))
                        {
                            result.Add(intersection);
                        }
                    }
                    else
                        result.Add(intersection);
                }
            }

            return result;
        }

        /// <summary>
        /// 2D cross product of the line direction with the vector to testPoint: positive on one
        /// side, negative on the other, zero on the line. Example: direction (1,0) from (0,0) to
        /// point (0,1) gives 1.
        /// </summary>
        static double vectorCrossForSidedness(Point lineStart, Vector lineDelta, Point testPoint)
        {
            //https://math.stackexchange.com/a/1324214/1422178
            Vector actorToCorner = testPoint - lineStart;
            return lineDelta.X * actorToCorner.Y - lineDelta.Y * actorToCorner.X;
        }

        /// <summary>
        /// Dot product, used only to order points by how far along lineDelta they lie; lineDelta is
        /// not normalised, so the values are not distances.
        /// </summary>
        static double vectorDotForOrdering(Vector a, Vector b)
        {
            return a.X * b.X + a.Y * b.Y;
        }

        /// <summary>
        /// Lists where the boundary meets the infinite line through lineStart and lineEnd, each
        /// with a flag that is true when the boundary really changes side there. Runs of boundary
        /// lying on the line go to coincidentSegments, which stays null when there are none. Both
        /// lists are sorted along the line direction. Example: square (0,0),(2,0),(2,2),(0,2) with
        /// line (-10,1)-&gt;(10,1) returns [(0,1),true] and [(2,1),true] and no runs.
        /// </summary>
        public static List<(Point point, Boolean entry)>
    WhereDoesLineCrossPolygon(Point lineStart, Point lineEnd, IList<Point> polygon, out List<(Point segmentStart, Point segmentEnd, Boolean entryAndExit)> coincidentSegments)
        {
            coincidentSegments = null;
            if (polygon == null)
                throw new System.ArgumentNullException("polygon");
            // Removes repeated closing points from the caller's list, then may rotate its
            // vertices, so the caller's list is changed in place.
            while (polygon.Count > 1 && polygon[0] == polygon[polygon.Count - 1])
            {
                polygon.RemoveAt(polygon.Count - 1);
            };


            var originalPolygonCount = polygon.Count;
            // Rotates the ring so that vertex 0 is not on the line, if such a vertex exists. A run
            // on the line then never wraps past the start, and the initial side sign is nonzero.
            // After originalPolygonCount rotations the order returns to the original.
            for (int i = 0; PolyLineUtils.IsColinear(polygon[0], lineStart, lineEnd, 0d) && i < originalPolygonCount; i++)
            {
                //if this is one and at the start of the list, we have a problem detecting the ordering 
                Point first = polygon[0];
                polygon.RemoveAt(0);
                polygon.Add(first);
            }

            var listOfPoints = new List<(Point point, Boolean entry)>();

            if (originalPolygonCount <= 1)
            {
                return listOfPoints;
            }
            // A zero-length line would make every side and ordering product zero, so its direction
            // is forced to (1,0).
            Vector lineDelta = lineEnd - lineStart;
            //in order to work, this needs to not be zeroed out!
            if (lineDelta.X == 0 && lineDelta.Y == 0)
            {
                lineDelta.X = 1;
            }

            // previousSign is the side of the last vertex seen off the line; lastColPoint is where
            // the current run on the line began.
            var previousSign = vectorCrossForSidedness(lineStart, lineDelta, polygon[0]);
            var prevIsCol = PolyLineUtils.IsColinear(polygon[0], lineStart, lineEnd, 0d);
            var lastColPoint = polygon[0];
            for (int iPolygonPoint = 0; iPolygonPoint < originalPolygonCount; iPolygonPoint++)
            {
                Point pFixed = polygon[iPolygonPoint];
                Point next = polygon[(iPolygonPoint + 1) % originalPolygonCount];


                // The edge is pFixed->next, with the closing edge reached by the modulo; thisSign
                // is next's side.
                double thisSign = vectorCrossForSidedness(lineStart, lineDelta, next);
                Point intersection = FindIntersectionOfLineWithLineSegment(lineStart, lineEnd, pFixed, next);

                // The boundary changes side only if the last off-line vertex and next are on
                // strictly opposite sides. Because previousSign skips vertices on the line, a pass
                // through a vertex or along a run is judged across it.
                var actualCross = thisSign != 0d && previousSign != 0d && (thisSign > 0d) ^ (previousSign > 0d);

                // NaN means the edge is parallel to the line or misses it; an edge lying along the
                // line also lands here, keeping the run going without moving lastColPoint.
                if (double.IsNaN(intersection.X) || double.IsNaN(intersection.Y))
                {
                    prevIsCol = PolyLineUtils.IsColinear(next, lineStart, lineEnd, 0d);
                }
                else if (prevIsCol)
                {
                    //last was colinear, either continue skipping, or if this is no longer colinear
                    //add the last col point as an entry/exit unless we are at the end...
                    //and add the new point as an end point with wether or not it's a doubling back turn-around.
                    if (thisSign != 0d)
                    {
                        prevIsCol = false;
                        // The run was a single vertex, so it becomes an ordinary point flagged by
                        // actualCross: true for a pass-through, false for a touch.
                        if (intersection == lastColPoint)
                        {
                            //just go in the same direction we went in before... never actually go off the line or count the row in
                            listOfPoints.Add((intersection, actualCross));
                        }
                        else
                        {
                            if (coincidentSegments == null)
                                coincidentSegments = new List<(Point segmentStart, Point segmentEnd, bool entryAndExit)>();
                            //as of now we're in an arbitary order... so let's clean that up
                            if ((lastColPoint - lineStart) * lineDelta < (intersection - lineStart) * lineDelta)
                                coincidentSegments.Add((lastColPoint, intersection, actualCross));
                            else
                                coincidentSegments.Add((intersection, lastColPoint, actualCross));
                        }
                    }
                    //otherwise loop for another point
                }
                else
                {
                    // The edge ends exactly on the line, so a run may start at next; it is
                    // recorded later, when the boundary leaves the line.
                    if (intersection == next)
                    {
                        prevIsCol = true;
                        lastColPoint = next;
                    }
                    else
                    {
                        // An edge crossing the line at an interior point always changes side, so
                        // the flag is true.
                        listOfPoints.Add((intersection, true));
                        prevIsCol = false;
                    }
                }
                if (thisSign != 0d)
                {
                    //don't reset when the point lies on the line
                    previousSign = thisSign;
                }
            }

            // Orders crossings from lineStart toward lineEnd by their projection on lineDelta.
            listOfPoints.Sort((a, b) => (vectorDotForOrdering(a.point - lineStart, lineDelta).CompareTo(vectorDotForOrdering(b.point - lineStart, lineDelta))));
            if (coincidentSegments != null)
            {
                coincidentSegments.Sort((a, b) => (vectorDotForOrdering(a.segmentStart - lineStart, lineDelta).CompareTo(vectorDotForOrdering(b.segmentStart - lineStart, lineDelta))));
            }
            return listOfPoints;
        }

        /// <summary>
        /// Nudges focus by 1e-9 in Y when it shares Y with a neighbour, moving it away from the
        /// other neighbour's side. Example: previous (0,1), focus (1,1) and next (2,0) give focus
        /// (1, 1+1e-9). If all three share Y, it moves up; if no neighbour shares its Y, it is
        /// returned unchanged.
        /// </summary>
        static Point removeColinarity(Point previous, Point focus, Point next)
        {
            double cv = 0.000000001;
            if (previous.Y == focus.Y)
            {
                var n = Math.Sign(focus.Y - next.Y);
                if (n == 0)
                    n = 1;
                focus = new Point(focus.X, focus.Y + cv * n);
            }
            else if (focus.Y == next.Y)
            {
                var p = Math.Sign(focus.Y - previous.Y);
                focus = new Point(focus.X, focus.Y + cv * p);
            }

            return focus;
        }

        /// <summary> Find the point of intersection between
        /// the lines p1 --> p2 and p3 --> p4. </summary>
        /// http://doswa.com/2009/07/13/circle-segment-intersectioncollision.html
        public static Point FindIntersectionOfLineWithLineSegment(Point start1, Point end1, Point start2, Point end2)
        {
            // Get the segments' parameters.
            double dx12 = end1.X - start1.X;
            // Treats start1->end1 as an infinite line (t1 is never range-checked) and start2->end2
            // as a closed segment (0 <= t2 <= 1). Returns a NaN point when the lines are parallel,
            // colinear ones included, or when the segment misses the line.
            double dy12 = end1.Y - start1.Y;
            double dx34 = end2.X - start2.X;
            double dy34 = end2.Y - start2.Y;

            // Solve for t1 and t2
            double denominator = (dy12 * dx34 - dx12 * dy34);

            // A zero denominator means the directions are parallel, so no single intersection
            // exists.
            if (denominator == 0)
                // The lines are paralell
                return new Point(double.NaN, double.NaN);

            double t2 =
                ((start2.X - start1.X) * dy12 + (start1.Y - start2.Y) * dx12)
                / -denominator;

            if (t2 < 0 || t2 > 1)
                return new Point(double.NaN, double.NaN);

            // Example: line (0,0)->(1,0) with segment (3,-1)->(3,1) gives denominator -2, t2 0.5
            // and t1 3, so the point is (3,0), beyond end1 because the first pair is an unbounded
            // line.
            double t1 =
                ((start1.X - start2.X) * dy34 + (start2.Y - start1.Y) * dx34)
                / denominator;

            // Find the point of intersection.
            return new Point(start1.X + t1 * dx12, start1.Y + t1 * dy12);
        }

        /// <summary> Find the point of intersection between
        /// the lines p1 --> p2 and p3 --> p4. </summary>
        /// http://doswa.com/2009/07/13/circle-segment-intersectioncollision.html
        public static double ProportionOfCrossingAlongFirstSegment(Point start1, Point end1, Point start2, Point end2)
        {
            // Get the segments' parameters.
            double dx12 = end1.X - start1.X;
            // Same solution, but returns t1 itself: 0 means start1, 1 means end1, and values
            // outside that lie beyond. The second segment is half-open, so a crossing exactly at
            // end2 returns NaN, and callers walking a path see a shared vertex only once.
            double dy12 = end1.Y - start1.Y;
            double dx34 = end2.X - start2.X;
            double dy34 = end2.Y - start2.Y;

            // Solve for t1 and t2
            double denominator = (dy12 * dx34 - dx12 * dy34);

            if (denominator == 0)
                // The lines are paralell
                return double.NaN;

            //t2 = 0 to 1 = "how far along the line segment does the placemnet on this line likely take place"
            double t2 =
                ((start2.X - start1.X) * dy12 + (start1.Y - start2.Y) * dx12)
                / -denominator;

            //t2 greater than 0 only proves that it came BEFORE the end of line 2
            if (t2 < 0 || t2 >= 1)
                return double.NaN;

            double t1 =
                    ((start1.X - start2.X) * dy34 + (start2.Y - start1.Y) * dx34)
                    / denominator;

            return t1;
        }

        /// <summary> Find the point of intersection between
        /// the lines p1 --> p2 and p3 --> p4. </summary>
        /// http://doswa.com/2009/07/13/circle-segment-intersectioncollision.html
        public static double ProportionOfCrossingAlongFirstSegment(XYZPoint start1, XYZPoint end1, XYZPoint start2, XYZPoint end2)
        {
            // Get the segments' parameters.
            double dx12 = end1.X - start1.X;
            // Same as the Point overload, using only X and Y of each XYZPoint, so Z plays no part.
            double dy12 = end1.Y - start1.Y;
            double dx34 = end2.X - start2.X;
            double dy34 = end2.Y - start2.Y;

            // Solve for t1 and t2
            double denominator = (dy12 * dx34 - dx12 * dy34);

            if (denominator == 0)
                // The lines are paralell
                return double.NaN;

            //t2 = 0 to 1 = "how far along the line segment does the placemnet on this line likely take place"
            double t2 =
                ((start2.X - start1.X) * dy12 + (start1.Y - start2.Y) * dx12)
                / -denominator;

            //t2 greater than 0 only proves that it came BEFORE the end of line 2
            if (t2 < 0 || t2 >= 1)
                return double.NaN;


            double t1 =
                    ((start1.X - start2.X) * dy34 + (start2.Y - start1.Y) * dx34)
                    / denominator;

            return t1;
        }


        /// <summary>
        /// Closes the caller's list by appending vertex 0 when needed, then tests pairs of
        /// non-adjacent edges for intersection.
        /// </summary>
        public static bool RingIsSelfIntersecting(List<Point> points)
        {
            if (points[0] != points[points.Count - 1])
                points.Add(points[0]);

            // Edge j runs from points[j] to points[j+1]; every ordered pair is tried, so each
            // unordered pair is tested twice.
            for (int j = 0; j < points.Count - 1; j++)
            {
                for (int k = 0; k < points.Count - 1; k++)
                {
                    // we cannot check the neighboring lines (they have common points)
                    if (j != k && j != k + 1 && j != k - 1)
                    {
                        // we cannot check the first and last
                        if (!(j == 0 && k == points.Count - 1))
                            if (!(k == 0 && j == points.Count - 1))
                                if (PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(points[j], points[j + 1], points[k], points[k + 1], true).HasValue)
                                    return true;
                    }
                }
            }
            return false;
        }

        /// <summary> Find the point of intersection between
        /// the lines p1 --> p2 and p3 --> p4. </summary>
        /// http://doswa.com/2009/07/13/circle-segment-intersectioncollision.html
        /// <returns>True if segments intersects anywhere</returns>
        public static bool LineSegmentsIntersect(Point start1, Point end1, Point start2, Point end2)
        {
            // Get the segments' parameters.
            double dx12 = end1.X - start1.X;
            // Both segments are half-open: a touch at start1 or start2 counts, at end1 or end2 it
            // does not. Parallel segments, overlapping colinear ones included, return false.
            double dy12 = end1.Y - start1.Y;
            double dx34 = end2.X - start2.X;
            double dy34 = end2.Y - start2.Y;

            // Solve for t1 and t2
            double denominator = (dy12 * dx34 - dx12 * dy34);

            if (denominator == 0)
                // The lines are paralell
                return false;

            double t1 =
                ((start1.X - start2.X) * dy34 + (start2.Y - start1.Y) * dx34)
                / denominator;
            // Example: (0,0)-(2,2) against (0,2)-(2,0) gives denominator 8 and t1 = t2 = 0.5, so
            // the result is true.
            double t2 =
                ((start2.X - start1.X) * dy12 + (start1.Y - start2.Y) * dx12)
                / -denominator;

            // The segments intersect iff 0 <= t1 < 1 and 0 <= t2 < 1.
            return (t1 >= 0 && t1 < 1 && t2 >= 0 && t2 < 1);
        }

        /// <summary>
        /// Builds a square grid of spacing gridWidth with a node on gridCenter and turned by
        /// gridBearing, and returns the nodes that fall inside the polygon by the even-odd test.
        /// </summary>
        public static List<Point> GetListOfGridVerticiesWithinPolygon(
            Point gridCenter, double gridWidth, double gridBearing, List<Point> polygon)
        {
            //get min and max x of the polygon after rotating back the provided bearing
            var rotatedBackPolygon = GeoCalcs.RotatePointsAroundPoint(polygon, gridCenter, gridBearing);
            // Bounding box of the polygon after rotating it about gridCenter by gridBearing.
            var xMin = double.MaxValue;
            var xMax = double.MinValue;
            var yMin = double.MaxValue;
            var yMax = double.MinValue;

            foreach (var point in rotatedBackPolygon)
            {
                xMin = Math.Min(xMin, point.X);
                xMax = Math.Max(xMax, point.X);
                yMin = Math.Min(yMin, point.Y);
                yMax = Math.Max(yMax, point.Y);
            }
            var xMinDiff = gridCenter.X - xMin;
            var xMaxDiff = xMax - gridCenter.X;
            var yMinDiff = gridCenter.Y - yMin;
            var yMaxDiff = yMax - gridCenter.Y;
            // Extents snap outward to whole spacings from gridCenter so that gridCenter stays a
            // node. Example: centre X 0, width 10 and rotated X from -12 to 25 give xMin -20 and
            // xMax 30, so xCount is 6.
            xMin = gridCenter.X - Math.Ceiling(xMinDiff / gridWidth) * gridWidth;
            xMax = gridCenter.X + Math.Ceiling(xMaxDiff / gridWidth) * gridWidth;
            yMin = gridCenter.Y - Math.Ceiling(yMinDiff / gridWidth) * gridWidth;
            yMax = gridCenter.Y + Math.Ceiling(yMaxDiff / gridWidth) * gridWidth;

            var xCount = 1 + Convert.ToInt32((xMax - xMin) / gridWidth);
            var yCount = 1 + Convert.ToInt32((yMax - yMin) / gridWidth);

            var unrotatedVerts = new List<Point>(xCount * yCount);
            for (int i = 0; i < xCount; i++)
            {
                for (int j = 0; j < yCount; j++)
                {
                    unrotatedVerts.Add(new Point(xMin + i * gridWidth, yMin + j * gridWidth));
                }
            }

            // Nodes are built in the rotated frame and turned with the negated bearing before
            // testing against the unrotated polygon.
            var rotatedVerts = GeoCalcs.RotatePointsAroundPoint(unrotatedVerts, gridCenter, -1 * gridBearing);

            // Outside nodes are gathered first and removed afterwards, because a list cannot be
            // modified while it is being enumerated.
            var shouldBeRemoved = new List<Point>();
            foreach (var vert in rotatedVerts)
            {
                if (!PointInPolygon(polygon, vert))
                {
                    shouldBeRemoved.Add(vert);
                }
            }
            foreach (var toRemove in shouldBeRemoved)
            {
                rotatedVerts.Remove(toRemove);
            }

            return rotatedVerts;
        }

        /// <summary>
        /// Counts containment as intersection: a vertex of either ring inside the other returns
        /// true before any edges are compared, so a ring lying wholly inside the other is caught.
        /// </summary>
        public static bool RingsIntersect(List<Point> ring1, List<Point> ring2)
        {
            // we check if the rings contains any points
            if (RingContainsAnyPoint(ring1, ring2))
                return true;
            if (RingContainsAnyPoint(ring2, ring1))
                return true;

            // we try if any segments intersects
            return RingSegmentsIntersect(ring1, ring2);
        }


        /// <summary>
        /// https://codereview.stackexchange.com/a/108903
        /// </summary>
        /// <param name="ring"></param>
        /// <param name="listOfPoints"></param>
        /// <returns></returns>
        public static bool RingContainsAnyPoint(List<Point> ring, List<Point> listOfPoints)
        {
            // Even-odd test per point, stopping at the first point inside; an empty point list
            // gives false.
            foreach (Point pt in listOfPoints)
            {
                if (PointInPolygon(ring, pt))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tests every edge of one ring against every edge of the other using closed copies, so the
        /// caller's lists are not changed.
        /// </summary>
        public static bool RingSegmentsIntersect(List<Point> ring1, List<Point> ring2)
        {
            // Create local copies of each input list.
            List<Point> _ring1 = new List<Point>(ring1.ToArray());
            List<Point> _ring2 = new List<Point>(ring2.ToArray());

            // Each copy is closed so the loop below includes the edge back to the first vertex.
            if (_ring1[0] != _ring1[_ring1.Count - 1])
                _ring1.Add(_ring1[0]);
            if (_ring2[0] != _ring2[_ring2.Count - 1])
                _ring2.Add(_ring2[0]);

            // Check each segment of each ring.
            for (int i = 0; i < _ring1.Count - 1; i++)
            {
                Point a1 = _ring1[i];
                Point a2 = _ring1[i + 1];
                for (int j = 0; j < _ring2.Count - 1; j++)
                {
                    if (true == PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(a1, a2, _ring2[j], _ring2[j + 1], true).HasValue)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
