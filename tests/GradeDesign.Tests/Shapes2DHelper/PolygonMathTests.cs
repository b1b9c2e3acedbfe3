/*
 * Exercises PolygonMath and LineSimplifier on small hand-made shapes with known answers. Some
 * calls are given a copy of the ring, so a call that changes the list it gets cannot alter the
 * ring used by later asserts.
 */
using System.Collections.Generic;
using System.Windows;
using Shapes2DHelper;
using Xunit;

namespace GradeDesign.Tests.Shapes2DHelper
{
    public class PolygonMathTests
    {
        [Fact]
        public void AreaWindingAndContainmentOfASquareWithANotch()
        {
            // An L shape (a 10 x 10 square less its 5 x 5 top-right corner), counter-clockwise with Y up.
            var ring = new List<Point> { new Point(0, 0), new Point(10, 0), new Point(10, 5), new Point(5, 5), new Point(5, 10), new Point(0, 10) };

            // The 10 x 10 square is 100, less 25 for the missing corner, gives 75.
            Assert.Equal(75, PolygonMath.PolygonArea(new List<Point>(ring)), 9);
            Assert.False(new List<Point>(ring).WindingIsClockwise());
            var reversed = new List<Point>(ring);
            reversed.Reverse();
            Assert.True(reversed.WindingIsClockwise());

            Assert.True(ring.PointInPolygon(new Point(2, 8)));
            // (8, 8) lies in the removed top-right quarter, inside the bounding box but outside
            // the L, so it tests the notch and not just the bounds.
            Assert.False(ring.PointInPolygon(new Point(8, 8)));
            Assert.False(ring.PointInPolygon(new Point(11, 2)));
        }

        [Fact]
        public void DouglasPeuckerDropsOnlyPointsWithinTheTolerance()
        {
            var line = new List<Point> { new Point(0, 0), new Point(1, 0.01), new Point(2, 0), new Point(3, 5), new Point(4, 0) };

            // The chord (0,0)-(4,0) keeps (3,5), which is 5 away. (2,0) is about 1.7 from
            // (0,0)-(3,5) and stays, while (1,0.01) is only 0.01 from (0,0)-(2,0) and is dropped.
            var reduced = line.DouglasPeuckerReduction(0.1);

            Assert.Equal(new[] { new Point(0, 0), new Point(2, 0), new Point(3, 5), new Point(4, 0) }, reduced);
        }

        [Fact]
        public void ColinearRemovalKeepsARingOfTwoEqualPoints()
        {
            var ring = new List<Point> { new Point(3, 4), new Point(3, 4) };

            Assert.Equal(new[] { new Point(3, 4), new Point(3, 4) }, LineSimplifier.RemoveColinearPointsFromRing(ring));
        }
    }
}
