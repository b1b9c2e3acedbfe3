using System.Collections.Generic;
using System.Linq;
using ClipperLib;
using Xunit;

namespace GradeDesign.Tests.ControlPolylineToPolygon
{
    public class PolylineToPolygonTests
    {
        [Fact]
        public void ClosedPolylineBecomesABandOfTheWidthAlongIt()
        {
            // As the editor: coordinates scaled by 100, half the default width of 10 either side,
            // miter joins and square ends (ends not truncated).
            const double scale = 100;
            var ring = new List<IntPoint> { new IntPoint(0L, 0L), new IntPoint(10000L, 0L), new IntPoint(10000L, 10000L), new IntPoint(0L, 10000L), new IntPoint(0L, 0L) };
            var solution = new List<List<IntPoint>>();
            var offset = new ClipperOffset(2, 0.25);
            offset.AddPath(ring, JoinType.jtMiter, EndType.etOpenSquare);
            offset.Execute(ref solution, 10 / 2 * scale);

            // Signed areas: the outer ring 110 x 110 less the hole 90 x 90, i.e. perimeter times width.
            double area = solution.Sum(path => Enumerable.Range(0, path.Count)
                .Sum(i => ((double)path[i].X * path[(i + 1) % path.Count].Y - (double)path[(i + 1) % path.Count].X * path[i].Y) / 2)) / (scale * scale);
            Assert.Equal(2, solution.Count);
            Assert.Equal(400 * 10, area, 1);
        }
    }
}
