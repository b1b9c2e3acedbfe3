using System.Collections.Generic;
using System.Windows;
using Shapes2DHelper;
using Xunit;

namespace GradeDesign.Tests.ControlPointsSelection
{
    public class PointsSelectionTests
    {
        [Fact]
        public void PointsInsideDrawnPolygonAreSelectedAndPointsInItsNotchAreNot()
        {
            // An L-shaped drawn boundary: its bounding box holds the notch, which the exact test must drop.
            var boundary = new List<Point> { new Point(0, 0), new Point(10, 0), new Point(10, 4), new Point(4, 4), new Point(4, 10), new Point(0, 10) };

            Assert.True(boundary.PointInPolygon(new Point(2, 8)));
            Assert.True(boundary.PointInPolygon(new Point(8, 2)));
            Assert.False(boundary.PointInPolygon(new Point(8, 8)));
            Assert.False(boundary.PointInPolygon(new Point(12, 2)));
        }
    }
}
