using System.Windows;
using SurfaceLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.ControlWarpSurface
{
    public class WarpSurfaceTests
    {
        [Fact]
        public void TheWarpPassesThroughEveryControlPointAtItsOffset()
        {
            // The editor's nine control points (centre, handles A to D, then the corners AC, BC,
            // AD, BD) 20 m apart, with the window's default thin-plate function.
            var points = new[]
            {
                new Point(500, 500), new Point(520, 500), new Point(480, 500), new Point(500, 520), new Point(500, 480),
                new Point(520, 520), new Point(480, 520), new Point(520, 480), new Point(480, 480)
            };
            var offsets = new[] { 0.5, 0.2, -0.1, 0.3, 0, 0, 0, 0, 0 };
            var tps = new ThinPlate();
            tps.Compile(points, offsets, default(RadialBasisFunctions));

            for (int i = 0; i < points.Length; i++)
                Assert.Equal(offsets[i], tps.GetValue(points[i]), 9);
            // Between the centre and A the surface runs between their offsets.
            Assert.InRange(tps.GetValue(new Point(510, 500)), 0.2, 0.5);
        }
    }
}
