/*
 * Checks the planar helpers, with X east and Y north in metres. It covers distance, bearing,
 * moving and rotating points, angle arithmetic, polyline length, position and nearest point,
 * resampling of 3D polylines, and segment intersection. Bearings run clockwise from north, so 90
 * is east, while rotation angles run counter-clockwise.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.CommonLib
{
    public class GeometryTests
    {
        [Fact]
        public void DistanceBearingAndMoveAgreeOnCompassBearings()
        {
            var start = new Point(1000, 2000);

            Assert.Equal(5, GeoCalcs.Distance(new Point(0, 0), new Point(3, 4)), 12);
            Assert.Equal(90, GeoCalcs.Points2Bearing(start, new Point(1010, 2000)), 9);
            // The point 10 m west and 10 m south lies at 180 + 45 = 225 degrees.
            Assert.Equal(225, GeoCalcs.Points2Bearing(start, new Point(990, 1990)), 9);

            // Moving 10√2 m on bearing 225 reverses that offset, landing on (990, 1990).
            var moved = GeoCalcs.MovePoint(start, 225, 10 * System.Math.Sqrt(2));
            Assert.Equal(990, moved.X, 9);
            Assert.Equal(1990, moved.Y, 9);

            // Positive angles turn counter-clockwise: north of the centre goes to west of it.
            var turned = GeoCalcs.RotatePointAroundPoint(new Point(1000, 2010), start, 90);
            Assert.Equal(990, turned.X, 9);
            Assert.Equal(2000, turned.Y, 9);
        }

        [Fact]
        public void AngleDifferencesTakeTheShorterWayAndWrap()
        {
            // The result is the signed shorter turn from the first angle to the second: 350 to 10
            // is +20 through north, and 10 to 350 is -20. The clockwise form gives 340 for 10 to
            // 350.
            Assert.Equal(20, AngleCalcs.DifferenceBetweenAngles(350, 10), 9);
            Assert.Equal(-20, AngleCalcs.DifferenceBetweenAngles(10, 350), 9);
            Assert.Equal(340, AngleCalcs.DifferenceBetweenAnglesInClockwiseDirection(10, 350), 9);
            Assert.Equal(270, AngleCalcs.NormalizeAngle0To360(-90), 9);
            // 350 + 15 = 365 wraps to 5.
            Assert.Equal(5, AngleCalcs.AngleAdd(350, 15), 9);
        }

        [Fact]
        public void PolylineLengthPositionAndNearestPoint()
        {
            var line = new List<Point> { new Point(0, 0), new Point(10, 0), new Point(10, 5) };

            Assert.Equal(15, line.LengthOfPolyline(), 12);

            // 12 m covers the 10 m first segment and 2 m of the second, giving (10, 2) on segment
            // index 1.
            var at12 = line.PointAtDistanceAlongLine(12, out int segment);
            Assert.Equal(new Point(10, 2), at12);
            Assert.Equal(1, segment);
            // Distances past the end clamp to the last point, while the infinite-line form extends
            // the first segment backwards to (-3, 0).
            Assert.Equal(new Point(10, 5), line.PointAtDistanceAlongLine(99));
            Assert.Equal(new Point(-3, 0), PolyLineUtils.PointAtDistanceAlongInfiniteLine(line, -3));

            // (-2 is below the first segment) (4, -2) projects onto the first segment at (4, 0),
            // which returns index 0 and that segment's end points.
            var (nearest, (start, end)) = line.GetNearestPointAndSegmentOnLine(new Point(4, -2), out int index);
            Assert.Equal(new Point(4, 0), nearest);
            Assert.Equal(0, index);
            Assert.Equal(new Point(10, 0), end);
            // (12, 3) is nearest to (10, 3) on the second segment, which lies 10 + 3 = 13 m along
            // the line.
            Assert.Equal(13, line.DistanceOfPointAlongLine(new Point(12, 3)), 12);
        }

        [Fact]
        public void ResamplingSplitsLongSegmentsEvenlyAndKeepsOriginalPoints()
        {
            var a = new XYZPoint(0, 0, 100);
            var b = new XYZPoint(10, 0, 110);
            var c = new XYZPoint(12, 0, 112);

            var resampled = new[] { a, b, c }.LimitSegmentLength(3).ToList();

            // 10 m in parts of at most 3 m gives 4 parts of 2.5 m; the 2 m segment stays whole.
            Assert.Equal(new[] { 0, 2.5, 5, 7.5, 10, 12 }, resampled.Select(p => p.X));
            // The point at 5 m takes Z halfway between 100 and 110.
            Assert.Equal(105, resampled[2].Z, 9);
            Assert.Same(b, resampled[4]);
            Assert.Equal(12, resampled.LengthOfPolyline(), 12);
        }

        [Fact]
        public void SegmentIntersectionHonoursTheEndPointRule()
        {
            var crossing = PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(new Point(0, 0), new Point(10, 10), new Point(0, 10), new Point(10, 0), true);
            Assert.Equal(new Point(5, 5), crossing.Value);

            // Touching at an end counts only when ends are included.
            Assert.NotNull(PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(new Point(0, 0), new Point(10, 0), new Point(10, 0), new Point(10, 5), true));
            Assert.Null(PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(new Point(0, 0), new Point(10, 0), new Point(10, 0), new Point(10, 5), false));
            // Parallel segments give null.
            Assert.Null(PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(new Point(0, 0), new Point(10, 0), new Point(0, 1), new Point(10, 1), true));
        }
    }
}
