using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using CommonLib.HelperCode;
using static CommonLib.HelperCode.PolyLineUtils;

namespace Shapes2DHelper
{
    /// <summary>
    /// A class to simplify nodes in a polygon or polyline while maintaining the general shape
    /// </summary>
    public static class LineSimplifier
    {
        /// <summary>
        /// Simplifies a polygon by calling the DouglasPeuckerReduction algorithm, checking the
        /// nodes around the start of the ring and closing the ring again.
        /// </summary>
        /// <param name="points">polygon points as a list of 2D points</param>
        /// <param name="tolerance">Distance within which nodes will be removed</param>
        /// <returns>A List of simplified polygon points</returns>
        public static List<Point> DouglasPeuckerRingReduction(List<Point> points, double tolerance)
        {
            // Fewer than three nodes cannot form a ring, so the input list itself is returned
            // unchanged and no closing point is added.
            if (points == null || points.Count < 3)
                return points;

            // The reduction drops a repeated closing point, so from here the list holds the ring
            // without its closing node.
            points = DouglasPeuckerReduction(points, tolerance);

            // With three nodes or fewer the ring would collapse if another node were dropped, so
            // the seam check is skipped.
            if (points.Count > 3)
            {
                // The reduction always keeps the first and last node, so a redundant node at the
                // seam of the ring survives. Running the last, second-to-last and first nodes as a
                // three-point line shows whether the last node is needed.
                var polyUp = DouglasPeuckerReduction(new List<Point>() { points[points.Count - 2], points[points.Count - 1], points[0] }, tolerance);
                // A result shorter than three means the middle of that triple, the last node, is
                // within tolerance of the line from the second-to-last node to the first.
                if (polyUp.Count < 3)
                {
                    points.RemoveAt(points.Count - 1);
                }
            }
            // The ring is closed again, so the result always ends with a copy of its first node,
            // even when the input was not closed.
            points.Add(points[0]);

            return points;
        }

        /// <summary>
        /// Simplifies a polyline by keeping the points that are the furthest apart.
        /// Any points that differ by less than the tolerance are removed.
        /// </summary>
        /// <param name="points">Polyline or polygon points as a list of 2D points</param>
        /// <param name="tolerance">Distance within which nodes will be removed</param>
        /// <returns>A List of simplified polyline or polygon points</returns>
        public static List<Point> DouglasPeuckerReduction(this IList<Point> points, double tolerance)
        {
            // Null stays null, and short inputs come back as a new list, so callers can change the
            // result without touching the input.
            if (points == null || points.Count < 3) return points?.ToList();

            // set first point
            Int32 firstPoint = 0;
            // set last point as last index of the input points array
            Int32 lastPoint = points.Count - 1;
            // Trailing copies of the first point are skipped so the far end is a distinct node.
            // For A,B,C,A the last index moves from 3 to 2, and the closing point is not in the
            // result. The guard stops at index 0 when every point is the same.
            while (lastPoint > 0 && points[firstPoint].Equals(points[lastPoint]))  //if the "ring" is closed move the last index point down one.
            {
                lastPoint--;
            }
            List<Int32> pointIndexsToKeep = new List<Int32>();

            //Add the first and last index to the points list
            //These points will always be in the list.
            pointIndexsToKeep.Add(firstPoint);
            // When all points are equal both indexes are 0, so index 0 is kept twice and the
            // result holds two copies of the first point.
            pointIndexsToKeep.Add(lastPoint);

            var depth = 0;
            // The tolerance is passed squared so the distance test can compare squared distances
            // without square roots. A tolerance of 0.5 becomes 0.25.
            douglasPeuckerReduction(points, firstPoint, lastPoint,
            tolerance * tolerance, ref pointIndexsToKeep, depth);
            List<Point> returnPoints = new List<Point>();
            // Indexes are added in recursion order, not position order, so they are sorted to
            // restore the order along the line.
            pointIndexsToKeep.Sort();
            foreach (var index in pointIndexsToKeep)
            {
                returnPoints.Add(points[index]);
            }
            return returnPoints;
        }

        /// <summary>
        /// Simplifies a polyline by keeping the points that are the furthest apart in the XY plane.
        /// Any points that differ by less than the tolerance are removed.
        /// </summary>
        /// <param name="points">Polyline or polygon points as a list of points</param>
        /// <param name="tolerance">Distance within which nodes will be removed</param>
        /// <returns>A List of simplified polyline or polygon points</returns>
        public static List<XYZPoint> DouglasPeuckerReduction2D(this IList<XYZPoint> points, double tolerance)
        {
            if (points == null || points.Count < 3)
                return points?.ToList();

            // set first point
            Int32 firstPoint = 0;
            // set last point as last index of the input points array
            Int32 lastPoint = points.Count - 1;
            // Unlike the 2D point overload, this loop has no lower bound in its condition, so the
            // check below on -1 is what ends it when all points are equal.
            while (points[firstPoint].Equals(points[lastPoint]))  //if the "ring" is closed move the last index point down one.
            {
                lastPoint--;
                if (lastPoint == -1)
                {
                    // Every point equals the first, so two copies of that point are returned as a
                    // zero-length line.
                    return new XYZPoint[] { points[0], points[1] }.ToList(); //line collapses to a single point. Return a line
                }
            }
            List<Int32> pointIndexsToKeep = new List<Int32>();

            //Add the first and last index to the points list
            //These points will always be in the list.
            pointIndexsToKeep.Add(firstPoint);
            pointIndexsToKeep.Add(lastPoint);

            var depth = 0;
            douglasPeuckerReduction2D(points, firstPoint, lastPoint,
            tolerance * tolerance, ref pointIndexsToKeep, depth);
            List<XYZPoint> returnPoints = new List<XYZPoint>();
            pointIndexsToKeep.Sort();
            foreach (var index in pointIndexsToKeep)
            {
                returnPoints.Add(points[index]);
            }
            return returnPoints;
        }

        /// <summary>
        /// Simplifies a polyline by keeping the points that are the furthest apart.
        /// Any points that differ by less than the tolerance are removed.
        /// </summary>
        /// <param name="points">Polyline or polygon points as a list of 3D points</param>
        /// <param name="tolerance">Distance within which nodes will be removed</param>
        /// <returns>A List of simplified polyline or polygon points</returns>
        public static List<Point3D> DouglasPeuckerReduction3D(this IList<Point3D> points, double tolerance)
        {
            if (points == null || points.Count < 3)
                return points?.ToList();

            // set first point
            Int32 firstPoint = 0;
            // set last point as last index of the input points array
            Int32 lastPoint = points.Count - 1;
            // The same closed-ring handling as the XYZPoint overloads applies here, using Point3D
            // equality on all three coordinates.
            while (points[firstPoint].Equals(points[lastPoint]))  //if the "ring" is closed move the last index point down one.
            {
                lastPoint--;
                if (lastPoint == -1)
                {
                    return new Point3D[] { points[0], points[1] }.ToList(); //line collapses to a single point. Return a line
                }
            }
            List<Int32> pointIndexsToKeep = new List<Int32>();

            //Add the first and last index to the points list
            //These points will always be in the list.
            pointIndexsToKeep.Add(firstPoint);
            pointIndexsToKeep.Add(lastPoint);

            var depth = 0;
            douglasPeuckerReduction3D(points, firstPoint, lastPoint,
            tolerance * tolerance, ref pointIndexsToKeep, depth);
            List<Point3D> returnPoints = new List<Point3D>();
            pointIndexsToKeep.Sort();
            foreach (var index in pointIndexsToKeep)
            {
                returnPoints.Add(points[index]);
            }
            return returnPoints;
        }

        /// <summary>
        /// Simplifies a polyline by keeping the points that are the furthest apart.
        /// Any points that differ by less than the tolerance are removed.
        /// </summary>
        /// <param name="points">Polyline or polygon points as a list of 3D points</param>
        /// <param name="tolerance">Distance within which nodes will be removed</param>
        /// <returns>A List of simplified polyline or polygon points</returns>
        public static List<XYZPoint> DouglasPeuckerReduction3D(this IList<XYZPoint> points, double tolerance)
        {
            if (points == null || points.Count < 3)
                return points?.ToList();

            // set first point
            Int32 firstPoint = 0;
            // set last point as last index of the input points array
            Int32 lastPoint = points.Count - 1;
            while (points[firstPoint].Equals(points[lastPoint]))  //if the "ring" is closed move the last index point down one.
            {
                lastPoint--;
                if (lastPoint == -1)
                {
                    return new XYZPoint[] { points[0], points[1] }.ToList(); //line collapses to a single point. Return a line
                }
            }
            List<Int32> pointIndexsToKeep = new List<Int32>();

            //Add the first and last index to the points list
            //These points will always be in the list.
            pointIndexsToKeep.Add(firstPoint);
            pointIndexsToKeep.Add(lastPoint);

            var depth = 0;
            douglasPeuckerReduction3D(points, firstPoint, lastPoint,
            tolerance * tolerance, ref pointIndexsToKeep, depth);
            List<XYZPoint> returnPoints = new List<XYZPoint>();
            pointIndexsToKeep.Sort();
            foreach (var index in pointIndexsToKeep)
            {
                returnPoints.Add(points[index]);
            }
            return returnPoints;
        }

        /// <summary>
        /// Finds the point furthest from the segment between the first and last point.
        /// If it lies beyond the tolerance it is kept and both halves are searched again.
        /// </summary>
        private static void douglasPeuckerReduction(IList<Point> points, Int32 firstPoint, Int32 lastPoint, double toleranceSquared, ref List<Int32> pointIndexsToKeep, int depth)
        {
            depth++;
            double maxDistance = 0;
            Int32 indexFarthest = 0;
            // The loop stops before lastPoint, and the point at firstPoint lies on the segment, so
            // in practice only the interior points can win.
            for (Int32 index = firstPoint; index < lastPoint; index++)
            {
                double distance = PolyLineUtils.PerpendicularDistanceSquared(points[firstPoint], points[lastPoint], points[index]);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    indexFarthest = index;
                }
            }
            // Strictly greater, so a point exactly at the tolerance distance is dropped. An index
            // of 0 means no interior point was farther than zero, which would be a collinear span.
            if (maxDistance > toleranceSquared && indexFarthest != 0)
            {
                //Add the largest point that exceeds the tolerance
                pointIndexsToKeep.Add(indexFarthest);
                // Both halves share the kept index as an end point, so each kept node is added
                // only once, as the farthest point of one span.
                douglasPeuckerReduction(points, firstPoint, indexFarthest, toleranceSquared, ref pointIndexsToKeep, depth);
                douglasPeuckerReduction(points, indexFarthest, lastPoint, toleranceSquared, ref pointIndexsToKeep, depth);
            }
        }

        /// <summary>
        /// Finds the point furthest in the XY plane from the segment between the first and last point.
        /// If it lies beyond the tolerance it is kept and both halves are searched again.
        /// </summary>
        private static void douglasPeuckerReduction2D(IList<XYZPoint> points, Int32 firstPoint, Int32 lastPoint, double toleranceSquared, ref List<Int32> pointIndexsToKeep, int depth)
        {
            depth++;
            double maxDistance = 0;
            Int32 indexFarthest = 0;
            for (Int32 index = firstPoint; index < lastPoint; index++)
            {
                XYZPoint start = points[firstPoint];
                XYZPoint end = points[lastPoint];
                XYZPoint current = points[index];
                // Only X and Y count here, so a node that differs only in height can still be
                // removed.
                double distance = PolyLineUtils.PerpendicularDistance2DSquared(start, end, current);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    indexFarthest = index;
                }
            }
            // The same keep rule as the 2D overload, with the distance measured in the XY plane
            // only.
            if (maxDistance > toleranceSquared && indexFarthest != 0)
            {
                //Add the largest point that exceeds the tolerance
                pointIndexsToKeep.Add(indexFarthest);
                douglasPeuckerReduction2D(points, firstPoint, indexFarthest, toleranceSquared, ref pointIndexsToKeep, depth);
                douglasPeuckerReduction2D(points, indexFarthest, lastPoint, toleranceSquared, ref pointIndexsToKeep, depth);
            }
        }

        /// <summary>
        /// Finds the point furthest from the segment between the first and last point.
        /// If it lies beyond the tolerance it is kept and both halves are searched again.
        /// </summary>
        private static void douglasPeuckerReduction3D(IList<Point3D> points, Int32 firstPoint, Int32 lastPoint, double toleranceSquared, ref List<Int32> pointIndexsToKeep, int depth)
        {
            depth++;
            double maxDistance = 0;
            Int32 indexFarthest = 0;
            for (Int32 index = firstPoint; index < lastPoint; index++)
            {
                double distance = PolyLineUtils.PerpendicularDistance3DSquared(points[firstPoint], points[lastPoint], points[index]);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    indexFarthest = index;
                }
            }
            // The same keep rule, with distance measured in full 3D.
            if (maxDistance > toleranceSquared && indexFarthest != 0)
            {
                //Add the largest point that exceeds the tolerance
                pointIndexsToKeep.Add(indexFarthest);
                douglasPeuckerReduction3D(points, firstPoint, indexFarthest, toleranceSquared, ref pointIndexsToKeep, depth);
                douglasPeuckerReduction3D(points, indexFarthest, lastPoint, toleranceSquared, ref pointIndexsToKeep, depth);
            }
        }

        /// <summary>
        /// Finds the point furthest from the segment between the first and last point.
        /// If it lies beyond the tolerance it is kept and both halves are searched again.
        /// </summary>
        private static void douglasPeuckerReduction3D(IList<XYZPoint> points, Int32 firstPoint, Int32 lastPoint, double toleranceSquared, ref List<Int32> pointIndexsToKeep, int depth)
        {
            depth++;
            double maxDistance = 0;
            Int32 indexFarthest = 0;
            for (Int32 index = firstPoint; index < lastPoint; index++)
            {
                double distance = PolyLineUtils.PerpendicularDistance3DSquared(points[firstPoint], points[lastPoint], points[index]);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    indexFarthest = index;
                }
            }
            if (maxDistance > toleranceSquared && indexFarthest != 0)
            {
                //Add the largest point that exceeds the tolerance
                pointIndexsToKeep.Add(indexFarthest);
                douglasPeuckerReduction3D(points, firstPoint, indexFarthest, toleranceSquared, ref pointIndexsToKeep, depth);
                douglasPeuckerReduction3D(points, indexFarthest, lastPoint, toleranceSquared, ref pointIndexsToKeep, depth);
            }
        }

        /// <summary>
        /// Removes colinear nodes from a polyline.
        /// Calls FindXYColinearPointsInLine()
        /// </summary>
        /// <param name="points">Polyline points as a list of 2D points</param>
        /// <returns>A List of polyline points without the colinear points</returns>
        public static List<Point> RemoveColinearPointsFromLine(List<Point> points)
        {
            List<Point> colinearPoints = FindXYColinearPointsInLine(points);
            if (colinearPoints.Count > 0)
            {
                //remove from list
                points.RemoveAll(delegate (Point elem) { return colinearPoints.Contains(elem); });
            }
            return points;
        }

        /// <summary>
        /// Removes colinear nodes from a polygon ring.
        /// Repeated end points are stripped first; they are added back only when no colinear points were found.
        /// Calls FindXYColinearPointsInRing()
        /// </summary>
        /// <param name="points">Polygon points as a list of 2D points</param>
        /// <returns>A List of polygon points without the colinear points</returns>
        public static List<Point> RemoveColinearPointsFromRing(List<Point> points)
        {
            bool endPtRemoved = false;
            // A single point or an empty list is returned as given.
            if (points.Count > 1)
            {
                //strip off extra point if it is there
                while (points.Count > 1 && points[0] == points[points.Count - 1])
                {
                    points.RemoveAt(points.Count - 1);
                    endPtRemoved = true;
                }

                List<Point> colinearPoints = FindXYColinearPointsInRing(points);
                if (colinearPoints.Count > 0)
                {
                    // Except also removes duplicate values, and the ring is returned open, without
                    // the closing point that was stripped.
                    return points.Except(colinearPoints).ToList();
                }
                else
                {
                    if (endPtRemoved)
                    {
                        // The closing point is only restored on this path, so callers get a closed
                        // ring back only when nothing was removed.
                        points.Add(points[0]); //if we removed an end point earlier because it was a repeat point - add it back to the end
                    }
                    return points;
                }
            }
            else
                return points;
        }

        /// <summary>
        /// Finds colinear points in a ring.  Three consecutive points are treated as colinear when they
        /// share the same X or the same Y value, rounded to two decimals.  The ring wraps around to the first point.
        /// </summary>
        /// <param name="points">Polygon points as a list of 2D points</param>
        /// <returns>A List of colinear points</returns>
        public static List<Point> FindXYColinearPointsInRing(List<Point> points)
        {
            List<Point> collinearPoints = new List<Point>();
            if (points.Count < 3)
            {
                return collinearPoints;
            }

            //the first point in the "triangle".  The point is to the "left" of the second point in the line.
            int P1idx = 0;
            Point Point1;

            int P2idx = 0;
            Point Point2;

            int P3idx = 0;
            Point Point3;

            var keepGoing = true;
            while (keepGoing)
            {
                P2idx++;
                P3idx = P2idx + 1;
                // When the third index passes the end it wraps to 0, so the last triple checks the
                // last node against the first. This also ends the loop.
                if (P3idx > points.Count - 1)
                {
                    P3idx = 0;
                    keepGoing = false;
                }
                Point1 = points[P1idx];
                Point2 = points[P2idx];
                Point3 = points[P3idx];

                //if three points share the same X or the same Y they are colinear
                if ((Math.Round(Point1.X, 2) == Math.Round(Point2.X, 2) && Math.Round(Point2.X, 2) == Math.Round(Point3.X, 2))
                    || (Math.Round(Point1.Y, 2) == Math.Round(Point2.Y, 2) && Math.Round(Point2.Y, 2) == Math.Round(Point3.Y, 2)))
                {
                    collinearPoints.Add(Point2);
                }
                else
                {
                    // The anchor only moves forward past a corner, so in a long straight run every
                    // middle point is tested against the same first point.
                    P1idx = P2idx;
                }
            }
            return collinearPoints;
        }

        /// <summary>
        /// This works like the ring version but stops at the last node without wrapping, so the
        /// first and last points are never reported.
        /// </summary>
        public static List<Point> FindXYColinearPointsInLine(List<Point> points)
        {
            List<Point> collinearPoints = new List<Point>();
            if (points.Count < 3)
            {
                return collinearPoints;
            }

            //the first point in the "triangle".  The point is to the "left" of the second point in the line.
            int P1idx = 0;
            Point Point1;

            int P2idx = 0;
            Point Point2;

            int P3idx = 0;
            Point Point3;

            while (true)
            {
                P2idx++;
                P3idx = P2idx + 1;
                if (P3idx > points.Count - 1)
                {
                    break;
                }
                Point1 = points[P1idx];
                Point2 = points[P2idx];
                Point3 = points[P3idx];

                //if three points share the same X or the same Y they are colinear
                if ((Math.Round(Point1.X, 2) == Math.Round(Point2.X, 2) && Math.Round(Point2.X, 2) == Math.Round(Point3.X, 2))
                    || (Math.Round(Point1.Y, 2) == Math.Round(Point2.Y, 2) && Math.Round(Point2.Y, 2) == Math.Round(Point3.Y, 2)))
                {
                    collinearPoints.Add(Point2);
                }
                else
                {
                    P1idx = P2idx;
                }
            }
            return collinearPoints;
        }
    }
}
