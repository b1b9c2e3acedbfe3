/*
 * Builds a concave outline of a 2D point set. GenerateHull sorts and de-duplicates the points,
 * takes their closed convex hull and puts every other point into a Grid. concave then splits hull
 * edges longer than the concavity length by inserting a nearby inner point, and repeats the pass
 * until nothing more is inserted. The hull list, the Grid and the set of edge keys already
 * searched to the size limit are changed in place across the recursive passes.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;



namespace MapLib.ConcaveHull
{
    /// <summary>
    /// Computes a concave hull of a point set
    /// </summary>
    public class ConcaveHull
    {
        /// <summary>
        /// Cosine of 90 degrees in radians: a candidate must see the edge under an angle below 90
        /// degrees at both ends, so it lies beside the edge rather than beyond one end.
        /// </summary>
        private static readonly double MAX_CONCAVE_ANGLE_COS = Math.Cos(90d / (180d / Math.PI));
        /// <summary>
        /// Search boxes stop growing at this fraction of the set's bounding box, e.g. 60 by 30 for
        /// a 100 by 50 set.
        /// </summary>
        private static readonly double MAX_SEARCH_BBOX_SIZE_PERCENT = 0.6d;
        public ConcaveHull()
        {
        }

        /// <summary>
        /// Hull points and their convex hull must not contain  duplicates
        /// </summary>
        public static List<Point> GenerateHull(IEnumerable<Point> points, double concavity, CancellationToken cancellationToken = default)
        {
            List<Point> p = new List<Point>(points);
            List<Point> convex = new List<Point>();
            List<Point> concaveHull = new List<Point>();
            List<Point> innerPoints = new List<Point>();
            Size occArea;
            Size maxSearchArea;
            double maxSqEdgeLen = concavity;

            // Inputs for which CountIsLesserThan(4) holds come back as a plain copy: unsorted, not
            // de-duplicated and not closed.
            if (points.CountIsLesserThan(4))
            {
                concaveHull = p.Select(v => new Point(v.X, v.Y)).ToList();
            }
            else
            {
                // Sorting puts equal points side by side for filterDuplicates and gives the convex
                // hull scan its ordered input.
                p = p.OrderBy(pt => pt.X).ThenBy(pt => pt.Y).ToList();

                p = filterDuplicates(p);
                cancellationToken.ThrowIfCancellationRequested();

                occArea = occupiedArea(p);
                cancellationToken.ThrowIfCancellationRequested();

                maxSearchArea = new Size(occArea.Width * MAX_SEARCH_BBOX_SIZE_PERCENT, occArea.Height * MAX_SEARCH_BBOX_SIZE_PERCENT);

                // The hull comes back closed, its last point equal to the first, so concave treats
                // each consecutive pair as an edge. GetConvexHull also reverses p in place; later
                // code only uses which points p holds.
                convex = ConvexHull.GetConvexHull(p, cancellationToken);
                // Hull points are matched by exact coordinates and kept out of the grid.
                innerPoints = p.Where(pt => convex.IndexOf(pt) < 0).ToList();

                // Cell side is the bounding box area per point, rounded up: 200 points in a 100 by
                // 50 box give 5000 / 200 = 25.
                double cellSize = Math.Ceiling(1.0 / (p.Count / (occArea.Width * occArea.Height)));
                concaveHull = concave(convex, Math.Pow(maxSqEdgeLen, 2), maxSearchArea,
                    new Grid(innerPoints, cellSize), new HashSet<string>(), cancellationToken);
            }
            return concaveHull;
        }

        private static Size occupiedArea(List<Point> pointset)
        {
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;

            for (int i = pointset.Count - 1; i >= 0; i--)
            {
                if (pointset[i].X < minX)
                {
                    minX = pointset[i].X;
                }
                if (pointset[i].Y < minY)
                {
                    minY = pointset[i].Y;
                }

                if (pointset[i].X > maxX)
                {
                    maxX = pointset[i].X;
                }
                if (pointset[i].Y > maxY)
                {
                    maxY = pointset[i].Y;
                }
            }

            return new Size(maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Grows a box around each long edge until midPoint finds a candidate or the box reaches
        /// the limit in both directions. It then inserts the candidate between the edge's ends and
        /// removes it from the grid. Every pass that inserts also removes a grid point, so the
        /// recursion stops once no grid point qualifies.
        /// </summary>
        private static List<Point> concave(
            List<Point> convex,
            double maxSqEdgeLen,
            Size maxSearchBBoxSize,
            Grid grid,
            HashSet<string> edgeSkipList,
            CancellationToken cancellationToken = default)
        {
            Point[] node;
            string key;
            double scaleFactor;
            double[] bBox;
            double w, h;
            Point? foundPoint;
            bool edgeNeedsReCheck = false;

            for (int i = 0; i < convex.Count - 1; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                node = new[] { convex[i], convex[i + 1]};
                key = node[0].X.ToString() + "," + node[0].Y.ToString() + "," + node[1].X.ToString()  + "," + node[1].Y.ToString();

                if (sqLength(node[0], node[1]) < maxSqEdgeLen || edgeSkipList.Contains(key))
                {
                    continue;
                }

                // ExtendBbox widens the previous box each time, so scale factors 0, 1, 2, 3 give
                // margins of 0, 1, 3 and 6 cells.
                scaleFactor = 0;
                bBox = bBoxAround(node);
                do
                {
                    bBox = grid.ExtendBbox(bBox, scaleFactor);
                    w = bBox[2] - bBox[0];
                    h = bBox[3] - bBox[1];
                    foundPoint = midPoint(node, grid.RangePoints(bBox), convex);
                    scaleFactor += 1;
                } while (foundPoint == null && (maxSearchBBoxSize.Width > w || maxSearchBBoxSize.Height > h));

                // Edges searched to the full limit are recorded, whether or not a point was found,
                // and are skipped in later passes.
                if (w >= maxSearchBBoxSize.Width && h >= maxSearchBBoxSize.Height)
                {
                    edgeSkipList.Add(key);
                }

                if (foundPoint != null)
                {
                    // The next iteration checks the new second half of the split edge. The first
                    // half waits for the next pass, which edgeNeedsReCheck triggers.
                    convex.Insert(i + 1, (Point)foundPoint);
                    grid.RemovePoint((Point)foundPoint);
                    edgeNeedsReCheck = true;
                }
            }

            if (edgeNeedsReCheck)
            {
                return concave(convex, maxSqEdgeLen, maxSearchBBoxSize, grid, edgeSkipList, cancellationToken);
            }

            return convex;
        }

        /// <summary>
        /// Keeps the first of each run of equal neighbours, so it removes every duplicate only in
        /// sorted input: (1,1), (1,1), (2,0) becomes (1,1), (2,0).
        /// </summary>
        private static List<Point> filterDuplicates(List<Point> pointset)
        {
            var outputList = new List<Point>();
            if (pointset.Any())
            {
                outputList.Add(pointset[0]);
            }

            for (int i = 1; i < pointset.Count(); i++)
            {
                var point = pointset[i];
                var prevPoint = pointset[i - 1];
                if ((prevPoint.X != point.X || prevPoint.Y != point.Y))
                {
                    outputList.Add(point);
                }
            }

            return outputList;
        }

        private static double sqLength(Point a, Point b)
        {
            return Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2);
        }

        private static double[] bBoxAround(Point[] edge)
        {
            return new[] { Math.Min(edge[0].X, edge[1].X), Math.Min(edge[0].Y, edge[1].Y), Math.Max(edge[0].X, edge[1].X), Math.Max(edge[0].Y, edge[1].Y) };
        }

        /// <summary>
        /// Cosine of the angle at o between the rays to a and b. If a or b equals o the result is
        /// NaN, which fails every comparison in midPoint.
        /// </summary>
        private static double cos(Point o, Point a, Point b)
        {
            var aShifted = new Point(a.X - o.X, a.Y - o.Y);
            var bShifted = new Point(b.X - o.X, b.Y - o.Y);
            var sqALen = sqLength(o, a);
            var sqBLen = sqLength(o, b);

            return (aShifted.X * bShifted.X + aShifted.Y * bShifted.Y) / Math.Sqrt(sqALen * sqBLen);
        }

        // check if the edge (segment) intersects
        // with pointset edges
        private static bool intersect(Point[] segment, List<Point> pointset)
        {
            Point p0, p1;
            Point[] seg2;
            int seg2Index;
            for (seg2Index = 0; seg2Index < pointset.Count - 1; seg2Index++)
            {
                p0 = pointset[seg2Index];
                p1 = pointset[seg2Index + 1];
                // Ring edges that start or end at the segment's first point touch it there and do
                // not count as crossings.
                if (segment[0].X == p0.X && segment[0].Y == p0.Y)
                {
                    continue;
                }

                if (segment[0].X == p1.X && segment[0].Y == p1.Y)
                {
                    continue;
                }

                seg2 = new[] { p0, p1 };
                if (Intersect.Intersects(segment, seg2))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the inner point that sees the edge under acute angles at both ends and whose two
        /// new edges cross no hull edge, or null. A later candidate wins only if both its cosines
        /// are larger, so a point that is better at just one end does not replace the current
        /// choice.
        /// </summary>
        private static Point? midPoint(Point[] edge, List<Point> innerPoints, List<Point> convex)
        {
            double angle1Cos;
            double angle2Cos;
            Point? midPointInfo = null;
            double maxAngle1Cos = MAX_CONCAVE_ANGLE_COS;
            double maxAngle2Cos = MAX_CONCAVE_ANGLE_COS;

            for (int i = 0; i < innerPoints.Count; i++)
            {
                angle1Cos = cos(edge[0], edge[1], innerPoints[i]);
                angle2Cos = cos(edge[1], edge[0], innerPoints[i]);

                if (angle1Cos > maxAngle1Cos &&
                    angle2Cos > maxAngle2Cos &&
                    !intersect(new[] { edge[0], innerPoints[i]},convex) &&
                    !intersect(new[] { edge[1], innerPoints[i]},convex)
                    )
                {
                    maxAngle1Cos = angle1Cos;
                    maxAngle2Cos = angle2Cos;
                    midPointInfo = innerPoints[i];
                }
            }

            return midPointInfo;
        }
    }
}
