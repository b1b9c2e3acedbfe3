/*
 * Checks that the convex hull of three copies of one point collapses to that single point.
 */
using System.Windows;
using MapLib;
using Xunit;

namespace GradeDesign.Tests.MapLib
{
    public class HullTests
    {
        [Fact]
        public void HullOfIdenticalPointsIsThatPoint()
        {
            var hull = ConvexHull.GenerateConvexHull(new[] { new Point(3, 4), new Point(3, 4), new Point(3, 4) });

            Assert.Equal(new[] { new Point(3, 4) }, hull);
        }
    }
}
