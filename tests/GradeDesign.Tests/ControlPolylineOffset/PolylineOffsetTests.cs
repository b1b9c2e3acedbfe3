/*
 * Offsets a straight polyline running east from x = 0 to x = 100 by 10 m to each side, reduces
 * each single copy, and checks that the left copy lies along y = 10 and the right along y = -10.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using Shapes2DHelper;
using Xunit;

namespace GradeDesign.Tests.ControlPolylineOffset
{
    public class PolylineOffsetTests
    {
        [Fact]
        public void OffsetLiesAtTheDistanceOnTheChosenSide()
        {
            // As the editor: the window's default distance 10, one copy, then simplified at 0.01.
            var line = new List<Point> { new Point(0, 0), new Point(50, 0), new Point(100, 0) };

            // Single() fails the test unless asking for one copy returns exactly one offset line.
            var left = PolylineHelpers.OffsetPolylineMultipleTimes(line, 10, Handedness.Left, 1).Single().DouglasPeuckerReduction(0.01);
            var right = PolylineHelpers.OffsetPolylineMultipleTimes(line, 10, Handedness.Right, 1).Single().DouglasPeuckerReduction(0.01);

            // Travelling east, left is north.
            Assert.All(left, p => Assert.Equal(10, p.Y, 9));
            Assert.All(right, p => Assert.Equal(-10, p.Y, 9));
            // The ends stay level with the input's first and last points at x = 0 and x = 100,
            // neither extended nor cut back.
            Assert.Equal(0, left.First().X, 9);
            Assert.Equal(100, left.Last().X, 9);
        }
    }
}
