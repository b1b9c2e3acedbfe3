using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Polyline geometry on projected coordinates. Lengths and distances along lines are measured
    /// in plan (X and Y); Z, where there is one, is carried along by interpolation.
    /// </summary>
    public static class PolyLineUtils
    {
        #region Interpolation and distances

        /// <summary>
        /// The point at proportion t of the way from a to b (t outside 0..1 extrapolates).
        /// </summary>
        public static Point Interpolate(this Point a, Point b, double t)
        {
            return new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        public static Point3D Interpolate(this Point3D a, Point3D b, double t)
        {
            return new Point3D(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
        }

        private static XYZPoint interpolate(XYZPoint a, XYZPoint b, double t)
        {
            var result = new XYZPoint(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
            if (a.HasZ || b.HasZ)
            {
                result.Z = a.Z + (b.Z - a.Z) * t;
            }
            return result;
        }

        /// <summary>
        /// Plan distance, Z ignored.
        /// </summary>
        public static double DistanceBetween2D(this Point3D a, Point3D b)
        {
            return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        }

        /// <summary>
        /// Proportion t of the projection of p onto the line a-b, measured from a (0 at a, 1 at
        /// b, outside 0..1 beyond the ends). A zero-length segment gives 0.
        /// </summary>
        public static double ProportionOfDistanceAlongSegment(Point a, Point b, Point p)
        {
            double dX = b.X - a.X;
            double dY = b.Y - a.Y;
            double lengthSquared = dX * dX + dY * dY;
            return lengthSquared == 0 ? 0 : ((p.X - a.X) * dX + (p.Y - a.Y) * dY) / lengthSquared;
        }

        public static double ProportionOfDistanceAlongSegment(this (Point start, Point end) segment, Point p)
        {
            return ProportionOfDistanceAlongSegment(segment.start, segment.end, p);
        }

        /// <summary>
        /// The point of the segment a-b nearest to p.
        /// </summary>
        public static Point GetNearestPointOnLineSegment(Point a, Point b, Point p)
        {
            double t = ProportionOfDistanceAlongSegment(a, b, p);
            return Interpolate(a, b, Math.Max(0, Math.Min(1, t)));
        }

        /// <summary>
        /// Squared distance from p to the segment a-b.
        /// </summary>
        public static double DistanceOfPointToLineSquared(Point a, Point b, Point p)
        {
            return (p - GetNearestPointOnLineSegment(a, b, p)).LengthSquared;
        }

        /// <summary>
        /// Distance from p to the segment a-b, or to the infinite line through them when
        /// isSegment is false.
        /// </summary>
        public static double DistanceOfPointToLine(Point a, Point b, Point p, bool isSegment)
        {
            return isSegment ? Math.Sqrt(DistanceOfPointToLineSquared(a, b, p)) : Math.Sqrt(PerpendicularDistanceSquared(a, b, p));
        }

        /// <summary>
        /// Squared distance from p to the infinite line through a and b (to a itself when a and b
        /// are the same point).
        /// </summary>
        public static double PerpendicularDistanceSquared(Point lineStart, Point lineEnd, Point p)
        {
            double dX = lineEnd.X - lineStart.X;
            double dY = lineEnd.Y - lineStart.Y;
            double lengthSquared = dX * dX + dY * dY;
            if (lengthSquared == 0)
            {
                return (p - lineStart).LengthSquared;
            }
            double cross = dX * (p.Y - lineStart.Y) - dY * (p.X - lineStart.X);
            return cross * cross / lengthSquared;
        }

        public static double PerpendicularDistance2DSquared(XYZPoint lineStart, XYZPoint lineEnd, XYZPoint p)
        {
            return PerpendicularDistanceSquared(lineStart.ToPoint(), lineEnd.ToPoint(), p.ToPoint());
        }

        public static double PerpendicularDistance3DSquared(XYZPoint lineStart, XYZPoint lineEnd, XYZPoint p)
        {
            return PerpendicularDistance3DSquared(lineStart.ToPoint3D(), lineEnd.ToPoint3D(), p.ToPoint3D());
        }

        /// <summary>
        /// Squared distance in 3D from p to the infinite line through a and b.
        /// </summary>
        public static double PerpendicularDistance3DSquared(Point3D lineStart, Point3D lineEnd, Point3D p)
        {
            Vector3D line = lineEnd - lineStart;
            Vector3D toPoint = p - lineStart;
            double lengthSquared = line.LengthSquared;
            if (lengthSquared == 0)
            {
                return toPoint.LengthSquared;
            }
            return Vector3D.CrossProduct(line, toPoint).LengthSquared / lengthSquared;
        }

        /// <summary>
        /// True when point lies within threshold of the infinite line through prevPoint and
        /// nextPoint.
        /// </summary>
        public static bool IsColinear(Point point, Point prevPoint, Point nextPoint, double threshold)
        {
            return PerpendicularDistanceSquared(prevPoint, nextPoint, point) <= threshold * threshold;
        }

        /// <summary>
        /// Where segment a1-a2 crosses segment b1-b2, or null. With includeEnds a touch at an end
        /// of either segment counts; without it only a crossing strictly inside both does.
        /// Parallel segments give null.
        /// </summary>
        public static Point? FindIntersectionOfLineSegmentWithLineSegment(Point a1, Point a2, Point b1, Point b2, bool includeEnds)
        {
            double rX = a2.X - a1.X, rY = a2.Y - a1.Y;
            double sX = b2.X - b1.X, sY = b2.Y - b1.Y;
            double denominator = rX * sY - rY * sX;
            if (denominator == 0)
            {
                return null;
            }
            double qpX = b1.X - a1.X, qpY = b1.Y - a1.Y;
            double t = (qpX * sY - qpY * sX) / denominator;
            double u = (qpX * rY - qpY * rX) / denominator;
            bool inside = includeEnds
                ? t >= 0 && t <= 1 && u >= 0 && u <= 1
                : t > 0 && t < 1 && u > 0 && u < 1;
            return inside ? new Point(a1.X + t * rX, a1.Y + t * rY) : (Point?)null;
        }

        /// <summary>
        /// The unit vector at right angles to the step from at to ahead, on its right-hand side.
        /// </summary>
        public static Vector GetUnitSideStep(Point at, Point ahead)
        {
            var side = new Vector(ahead.Y - at.Y, at.X - ahead.X);
            side.Normalize();
            return side;
        }

        /// <summary>
        /// Adds point to the end of line. Where the new last segment crosses an earlier segment, the
        /// loop between them is cut out at the crossing first. A point equal to the last one is not
        /// added and gives false.
        /// </summary>
        public static bool AddPointWithoutLoops(List<Point> line, Point point)
        {
            if (line.Count > 0 && line[line.Count - 1] == point)
                return false;
            if (line.Count > 2)
            {
                var last = line[line.Count - 1];
                for (int i = 0; i < line.Count - 2; i++)
                {
                    if (FindIntersectionOfLineSegmentWithLineSegment(line[i], line[i + 1], last, point, false) is Point crossing)
                    {
                        line.RemoveRange(i + 1, line.Count - i - 1);
                        line.Add(crossing);
                        break;
                    }
                }
            }
            line.Add(point);
            return true;
        }

        #endregion

        #region Lengths and positions along a line

        public static double Length(this IEnumerable<Point> line)
        {
            double length = 0;
            Point? previous = null;
            foreach (var p in line)
            {
                if (previous.HasValue)
                {
                    length += (p - previous.Value).Length;
                }
                previous = p;
            }
            return length;
        }

        public static double Length(this IEnumerable<XYZPoint> line) => line.Select(p => p.ToPoint()).Length();

        public static double Length(this IEnumerable<Point3D> line) => line.ToPointsList().Length();

        public static double LengthOfPolyline(this IEnumerable<Point> line) => line.Length();

        public static double LengthOfPolyline(this IEnumerable<XYZPoint> line) => line.Length();

        public static double LengthOfPolyline(this IEnumerable<Point3D> line) => line.Length();


        public static List<Point> To2dPoints<T>(this IEnumerable<XYZPoint<T>> points)
        {
            return points.Select(p => p.ToPoint()).ToList();
        }

        /// <summary>
        /// Finds the segment holding the distance along the line and the proportion along it,
        /// clamped to the line's ends. Needs at least one point.
        /// </summary>
        private static (int segment, double t) locate(IList<Point> line, double distance)
        {
            if (line.Count < 2 || distance <= 0)
            {
                return (0, 0);
            }
            double walked = 0;
            for (int i = 0; i < line.Count - 1; i++)
            {
                double segmentLength = (line[i + 1] - line[i]).Length;
                if (walked + segmentLength >= distance)
                {
                    return (i, segmentLength == 0 ? 0 : (distance - walked) / segmentLength);
                }
                walked += segmentLength;
            }
            return (line.Count - 2, 1);
        }

        /// <summary>
        /// The point at the distance along the line; distances before the start or past the end
        /// give the first or last point.
        /// </summary>
        public static Point PointAtDistanceAlongLine(this IEnumerable<Point> line, double distance)
        {
            return line.PointAtDistanceAlongLine(distance, out _);
        }

        /// <summary>
        /// As PointAtDistanceAlongLine; segmentIndex is the index of the vertex starting the
        /// segment the point is on.
        /// </summary>
        public static Point PointAtDistanceAlongLine(this IEnumerable<Point> line, double distance, out int segmentIndex)
        {
            var points = line as IList<Point> ?? line.ToList();
            if (points.Count == 1)
            {
                segmentIndex = 0;
                return points[0];
            }
            var (segment, t) = locate(points, distance);
            segmentIndex = segment;
            return Interpolate(points[segment], points[segment + 1], t);
        }

        public static Point3D PointAtDistanceAlongLine(this IEnumerable<Point3D> line, double distance)
        {
            var points = line as IList<Point3D> ?? line.ToList();
            if (points.Count == 1)
            {
                return points[0];
            }
            var (segment, t) = locate(points.ToPointsList(), distance);
            return Interpolate(points[segment], points[segment + 1], t);
        }

        /// <summary>
        /// As PointAtDistanceAlongLine, but before the start or past the end the first or last
        /// segment is extended.
        /// </summary>
        public static Point PointAtDistanceAlongInfiniteLine(IEnumerable<Point> line, double distance)
        {
            var points = line as IList<Point> ?? line.ToList();
            if (points.Count < 2)
            {
                return points[0];
            }
            if (distance < 0)
            {
                double firstLength = (points[1] - points[0]).Length;
                return firstLength == 0 ? points[0] : Interpolate(points[0], points[1], distance / firstLength);
            }
            double total = points.Length();
            if (distance > total)
            {
                int last = points.Count - 1;
                double lastLength = (points[last] - points[last - 1]).Length;
                return lastLength == 0 ? points[last] : Interpolate(points[last], points[last - 1], (total - distance) / lastLength);
            }
            return points.PointAtDistanceAlongLine(distance);
        }

        /// <summary>
        /// Index of the vertex starting the segment that holds the distance along the line; a
        /// distance at or past the end gives the last vertex index (Count - 1).
        /// </summary>
        public static int GetLineSegmentIndexFromDistance(IList<Point> line, double distance)
        {
            double walked = 0;
            for (int i = 0; i < line.Count - 1; i++)
            {
                walked += (line[i + 1] - line[i]).Length;
                if (distance < walked)
                {
                    return i;
                }
            }
            return Math.Max(0, line.Count - 1);
        }

        /// <summary>
        /// Distance along the line from its start to the vertex at index.
        /// </summary>
        public static double DistanceToLineSegment(IList<Point> line, int index)
        {
            double walked = 0;
            for (int i = 0; i < index && i < line.Count - 1; i++)
            {
                walked += (line[i + 1] - line[i]).Length;
            }
            return walked;
        }

        /// <summary>
        /// Distance along the line to the point of the line nearest p. An empty line throws
        /// InvalidOperationException.
        /// </summary>
        public static double DistanceOfPointAlongLine(this IEnumerable<Point> line, Point p)
        {
            var points = line as IList<Point> ?? line.ToList();
            if (points.Count == 0)
            {
                throw new InvalidOperationException("The line has no points.");
            }
            var (nearest, _) = points.GetNearestPointAndSegmentOnLine(p, out int index);
            return DistanceToLineSegment(points, index) + (index < points.Count - 1 ? (nearest - points[index]).Length : 0);
        }

        /// <summary>
        /// Y on the line (points ordered by X) at x, by linear interpolation. segmentIndex is
        /// where the search starts and is left at the segment used; x outside the line takes the
        /// end value.
        /// </summary>
        public static double InterpolateForY(IList<Point> points, double x, ref int segmentIndex)
        {
            if (points.Count == 0)
            {
                return double.NaN;
            }
            if (x <= points[0].X)
            {
                segmentIndex = 0;
                return points[0].Y;
            }
            if (x >= points[points.Count - 1].X)
            {
                segmentIndex = Math.Max(0, points.Count - 2);
                return points[points.Count - 1].Y;
            }
            int i = Math.Max(0, Math.Min(segmentIndex, points.Count - 2));
            if (points[i].X > x)
            {
                i = 0;
            }
            while (i < points.Count - 2 && points[i + 1].X < x)
            {
                i++;
            }
            segmentIndex = i;
            double dX = points[i + 1].X - points[i].X;
            return dX == 0 ? points[i].Y : points[i].Y + (points[i + 1].Y - points[i].Y) * (x - points[i].X) / dX;
        }

        #endregion

        #region Nearest points

        /// <summary>
        /// The point of the line nearest p and the segment it lies on; indexOfStartOfSegment is the
        /// index of the segment's first vertex. A single point is its own segment.
        /// </summary>
        public static (Point pointOnLine, (Point start, Point end) segment) GetNearestPointAndSegmentOnLine(this IEnumerable<Point> line, Point p, out int indexOfStartOfSegment)
        {
            var points = line as IList<Point> ?? line.ToList();
            if (points.Count == 0)
            {
                throw new InvalidOperationException("The line has no points.");
            }
            if (points.Count == 1)
            {
                indexOfStartOfSegment = 0;
                return (points[0], (points[0], points[0]));
            }
            indexOfStartOfSegment = 0;
            Point best = points[0];
            double bestDistance = double.MaxValue;
            for (int i = 0; i < points.Count - 1; i++)
            {
                var candidate = GetNearestPointOnLineSegment(points[i], points[i + 1], p);
                double distance = (candidate - p).LengthSquared;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                    indexOfStartOfSegment = i;
                }
            }
            return (best, (points[indexOfStartOfSegment], points[indexOfStartOfSegment + 1]));
        }

        public static (Point pointOnLine, (Point start, Point end) segment) GetNearestPointAndSegmentOnLine(this IEnumerable<Point> line, Point p)
        {
            return line.GetNearestPointAndSegmentOnLine(p, out _);
        }

        public static (Point pointOnLine, (XYZPoint start, XYZPoint end) segment) GetNearestPointAndSegmentOnLine(this IEnumerable<XYZPoint> line, Point p, out int indexOfStartOfSegment)
        {
            var points = line as IList<XYZPoint> ?? line.ToList();
            var (nearest, _) = points.Select(q => q.ToPoint()).ToList().GetNearestPointAndSegmentOnLine(p, out indexOfStartOfSegment);
            int end = Math.Min(indexOfStartOfSegment + 1, points.Count - 1);
            return (nearest, (points[indexOfStartOfSegment], points[end]));
        }

        public static (Point start, Point end) GetNearestSegmentOfLine(this IEnumerable<Point> line, Point p, out int segmentIndex)
        {
            return line.GetNearestPointAndSegmentOnLine(p, out segmentIndex).segment;
        }

        public static Point GetNearestPointOnLine(this IEnumerable<Point> line, Point p)
        {
            return line.GetNearestPointAndSegmentOnLine(p, out _).pointOnLine;
        }

        /// <summary>
        /// Shortest distance from p to the line.
        /// </summary>
        public static double DistanceToLine(this IEnumerable<Point> line, Point p)
        {
            return (line.GetNearestPointOnLine(p) - p).Length;
        }

        public static double DistanceToLine(this IEnumerable<XYZPoint> line, Point p)
        {
            return DistanceToLine(line.Select(q => q.ToPoint()), p);
        }

        /// <summary>
        /// Every crossing of the two lines, with the segment of each line it lies on, in the order
        /// of the first line.
        /// </summary>
        public static IEnumerable<(Point point, (Point start, Point end) segment, (Point start, Point end) otherSegment)> FindIntersections(this IEnumerable<Point> line, IEnumerable<Point> other)
        {
            var points = line.ToList();
            var otherPoints = other.ToList();
            for (int i = 0; i < points.Count - 1; i++)
            {
                for (int j = 0; j < otherPoints.Count - 1; j++)
                {
                    var crossing = FindIntersectionOfLineSegmentWithLineSegment(points[i], points[i + 1], otherPoints[j], otherPoints[j + 1], true);
                    if (crossing.HasValue)
                    {
                        yield return (crossing.Value, (points[i], points[i + 1]), (otherPoints[j], otherPoints[j + 1]));
                    }
                }
            }
        }

        /// <summary>
        /// The first crossing of the two lines, or the default value when they do not cross.
        /// </summary>
        public static (Point point, (Point start, Point end) segment, (Point start, Point end) otherSegment) FindIntersection(this IEnumerable<Point> line, IEnumerable<Point> other)
        {
            return line.FindIntersections(other).FirstOrDefault();
        }

        #endregion

        #region Resampling and shaping

        /// <summary>
        /// The line with extra vertices so that no segment is longer than maxLength: a longer
        /// segment is cut into the fewest equal parts that fit.
        /// </summary>
        public static IEnumerable<Point> LimitSegmentLength(this IEnumerable<Point> line, double maxLength)
        {
            return limitSegmentLength(line, p => p, Interpolate, maxLength);
        }

        /// <summary>
        /// The original point objects are kept; the added ones are new points with Z
        /// interpolated.
        /// </summary>
        public static IEnumerable<XYZPoint> LimitSegmentLength(this IEnumerable<XYZPoint> line, double maxLength)
        {
            return limitSegmentLength(line, p => p.ToPoint(), interpolate, maxLength);
        }

        /// <summary>
        /// Added grid points are rounded to the nearest cell.
        /// </summary>
        public static IEnumerable<Point<int>> LimitSegmentLength(this IEnumerable<Point<int>> line, double maxLength)
        {
            return limitSegmentLength(line, p => p.ToPoint(),
                (a, b, t) => new Point<int>((int)Math.Round(a.X + (b.X - a.X) * t), (int)Math.Round(a.Y + (b.Y - a.Y) * t)), maxLength);
        }

        public static IEnumerable<Point3D> LimitSegmentLength(this IEnumerable<Point3D> line, double maxLength)
        {
            // Written out rather than through limitSegmentLength, so that no Point3D delegate joins
            // the class's shared lambda cache (every lambda here would then need the 3D types).
            bool first = true;
            Point3D previous = default;
            foreach (var current in line)
            {
                if (!first)
                {
                    int parts = maxLength > 0 ? (int)Math.Ceiling(previous.DistanceBetween2D(current) / maxLength) : 1;
                    for (int k = 1; k < parts; k++)
                    {
                        yield return Interpolate(previous, current, k / (double)parts);
                    }
                }
                yield return current;
                previous = current;
                first = false;
            }
        }

        private static IEnumerable<T> limitSegmentLength<T>(IEnumerable<T> line, Func<T, Point> toPoint, Func<T, T, double, T> interpolate, double maxLength)
        {
            bool first = true;
            T previous = default;
            foreach (var current in line)
            {
                if (!first)
                {
                    double length = (toPoint(current) - toPoint(previous)).Length;
                    int parts = maxLength > 0 ? (int)Math.Ceiling(length / maxLength) : 1;
                    for (int k = 1; k < parts; k++)
                    {
                        yield return interpolate(previous, current, k / (double)parts);
                    }
                }
                yield return current;
                previous = current;
                first = false;
            }
        }

        /// <summary>
        /// Smooths the line in place, first from start to end and then back, each point moving
        /// toward its already smoothed neighbour by the given proportion (0 leaves it, 1 snaps to
        /// the neighbour). The two end points stay.
        /// </summary>
        public static void SmoothPointsTwoWay(ref Point[] points, double forwardProportion, double backwardProportion)
        {
            if (points == null || points.Length < 3)
            {
                return;
            }
            var result = (Point[])points.Clone();
            for (int i = 1; i < result.Length - 1; i++)
            {
                result[i] = Interpolate(result[i], result[i - 1], forwardProportion);
            }
            for (int i = result.Length - 2; i > 0; i--)
            {
                result[i] = Interpolate(result[i], result[i + 1], backwardProportion);
            }
            points = result;
        }

        /// <summary>
        /// Cells crossed by the straight line between two grid cells, from the first to the last
        /// (Bresenham).
        /// </summary>
        public static IEnumerable<Point<int>> GetPointsOnLine(int x1, int y1, int x2, int y2)
        {
            int dX = Math.Abs(x2 - x1), stepX = x1 < x2 ? 1 : -1;
            int dY = -Math.Abs(y2 - y1), stepY = y1 < y2 ? 1 : -1;
            int error = dX + dY;
            int x = x1, y = y1;
            while (true)
            {
                yield return new Point<int>(x, y);
                if (x == x2 && y == y2)
                {
                    yield break;
                }
                int doubled = 2 * error;
                if (doubled >= dY)
                {
                    error += dY;
                    x += stepX;
                }
                if (doubled <= dX)
                {
                    error += dX;
                    y += stepY;
                }
            }
        }

        /// <summary>
        /// The outline of a band of the distance around the line (or, for a closed end type,
        /// around the polygon), as its largest ring. Worked at centimetre resolution.
        /// </summary>
        public static List<Point> GetBoundingPolygon(IEnumerable<Point> points, double distance, ClipperLib.EndType endType, CancellationToken cancellationToken = default)
        {
            const double scale = 100;
            var path = points.Select(p => new ClipperLib.IntPoint(Math.Round(p.X * scale), Math.Round(p.Y * scale))).ToList();
            cancellationToken.ThrowIfCancellationRequested();
            var offset = new ClipperLib.ClipperOffset();
            offset.AddPath(path, ClipperLib.JoinType.jtRound, endType);
            var solution = new List<List<ClipperLib.IntPoint>>();
            offset.Execute(ref solution, distance * scale);
            cancellationToken.ThrowIfCancellationRequested();
            var largest = solution.OrderByDescending(ring => Math.Abs(area(ring))).FirstOrDefault();
            return largest?.Select(p => new Point(p.X / scale, p.Y / scale)).ToList() ?? new List<Point>();
        }

        private static double area(List<ClipperLib.IntPoint> ring)
        {
            double sum = 0;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                sum += (double)ring[j].X * ring[i].Y - (double)ring[i].X * ring[j].Y;
            }
            return sum / 2;
        }

        #endregion

        #region Elevation along lines

        /// <summary>
        /// The first place along the line where the ground (from getElevation) reaches the
        /// elevation, found between the vertices whose elevations bracket it; segIndex is the
        /// vertex starting that segment. Null (and segIndex null) when it is never reached.
        /// </summary>
        public static Point? PolylineToPointFromElevation(IList<Point> line, double elevation, Func<Point, double?> getElevation, out int? segIndex)
        {
            segIndex = null;
            if (line == null || line.Count == 0)
            {
                return null;
            }
            double? previous = getElevation(line[0]);
            if (previous == elevation)
            {
                segIndex = 0;
                return line[0];
            }
            for (int i = 0; i < line.Count - 1; i++)
            {
                double? next = getElevation(line[i + 1]);
                if (previous.HasValue && next.HasValue && (previous.Value - elevation) * (next.Value - elevation) <= 0)
                {
                    segIndex = i;
                    return findElevationOnSegment(line[i], line[i + 1], previous.Value, elevation, getElevation);
                }
                previous = next;
            }
            return null;
        }

        /// <summary>
        /// Bisection between a (elevation startElevation) and b for the target elevation; where
        /// the ground has no value the midpoint is kept.
        /// </summary>
        private static Point findElevationOnSegment(Point a, Point b, double startElevation, double elevation, Func<Point, double?> getElevation)
        {
            double low = 0, high = 1;
            bool startBelow = startElevation < elevation;
            for (int k = 0; k < 40 && (b - a).Length * (high - low) > 1e-4; k++)
            {
                double middle = (low + high) / 2;
                double? value = getElevation(Interpolate(a, b, middle));
                if (!value.HasValue)
                {
                    break;
                }
                if (value.Value == elevation)
                {
                    return Interpolate(a, b, middle);
                }
                if ((value.Value < elevation) == startBelow)
                {
                    low = middle;
                }
                else
                {
                    high = middle;
                }
            }
            return Interpolate(a, b, (low + high) / 2);
        }

        /// <summary>
        /// Markers along the line each time the ground has risen or fallen by height since the
        /// last marker, starting with the first point that has an elevation. The ground is read
        /// every metre; places without an elevation are skipped.
        /// </summary>
        public static List<XYZPoint> PolylineToMarkersVertical(List<Point> line, double height, Func<Point, double?> getElevation)
        {
            var markers = new List<XYZPoint>();
            if (line == null || line.Count == 0 || height <= 0)
            {
                return markers;
            }
            double? lastElevation = null;
            foreach (var p in line.LimitSegmentLength(1.0))
            {
                var value = getElevation(p);
                if (!value.HasValue)
                {
                    continue;
                }
                if (!lastElevation.HasValue || Math.Abs(value.Value - lastElevation.Value) >= height)
                {
                    markers.Add(new XYZPoint(p.X, p.Y, value.Value));
                    lastElevation = value;
                }
            }
            return markers;
        }

        #endregion

        #region Point runs (GPS passes)

        /// <summary>
        /// Splits the points, in order, into runs wherever the plan gap between neighbours is
        /// more than breakDistance.
        /// </summary>
        public static List<List<XYZPoint>> GroupByDistance(IEnumerable<XYZPoint> points, double breakDistance)
        {
            var groups = new List<List<XYZPoint>>();
            List<XYZPoint> current = null;
            XYZPoint previous = null;
            double breakSquared = breakDistance * breakDistance;
            foreach (var p in points)
            {
                if (current == null || (p.ToPoint() - previous.ToPoint()).LengthSquared > breakSquared)
                {
                    current = new List<XYZPoint>();
                    groups.Add(current);
                }
                current.Add(p);
                previous = p;
            }
            return groups;
        }

        /// <summary>
        /// New points, each moved by shift along the direction of travel of its run (runs split
        /// as in GroupByDistance); a negative shift moves back. Z and Tag are kept.
        /// </summary>
        public static List<XYZPoint> ShiftLines(List<XYZPoint> points, double shift, double breakDistance)
        {
            var result = new List<XYZPoint>(points.Count);
            foreach (var run in GroupByDistance(points, breakDistance))
            {
                for (int i = 0; i < run.Count; i++)
                {
                    var p = run[i];
                    var direction = run.Count < 2 ? new Vector() : run[Math.Min(i + 1, run.Count - 1)].ToPoint() - run[Math.Max(i - 1, 0)].ToPoint();
                    if (direction.Length > 0)
                    {
                        direction.Normalize();
                    }
                    var moved = p.ToPoint() + direction * shift;
                    var shifted = p.HasZ ? new XYZPoint(moved.X, moved.Y, p.Z) : new XYZPoint(moved.X, moved.Y);
                    shifted.Tag = p.Tag;
                    result.Add(shifted);
                }
            }
            return result;
        }

        #endregion
    }
}
