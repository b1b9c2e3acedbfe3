using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using Mapper.HelperCode;
using Shapes2DHelper;
using Xunit;

namespace GradeDesign.Tests.Mapper
{
    public class MapperTests
    {
        [Fact]
        public void CoordConverterMapsUtmToScreenForExtentZoomAndHeading()
        {
            // 1000 m by 500 m shown on 1000 by 500 pixels: one metre a pixel, Y flipped.
            var pixels = new Rect(0, 0, 1000, 500);
            var converter = new CoordConverter(pixels, new Rect(500000, 6000000, 1000, 500), 0);
            Assert.Equal(new Point(250, 400), converter.RealToPixel_Point(new Point(500250, 6000100)));
            Assert.Equal(new Point(500250, 6000100), converter.PixelToReal_Point(new Point(250, 400)));
            Assert.Equal(new Rect(250, 400, 100, 50), converter.RealToPixel_Rect(new Rect(500250, 6000050, 100, 50)));

            // Zoomed out to twice the extent about the same centre: two metres a pixel.
            var zoomedOut = new CoordConverter(pixels, new Rect(499500, 5999750, 2000, 1000), 0);
            Assert.Equal(new Point(375, 325), zoomedOut.RealToPixel_Point(new Point(500250, 6000100)));
            Assert.Equal(new Size(50, 25), zoomedOut.RealToPixel_Size(new Size(100, 50)));

            // With east up, a point east of the centre is drawn straight above it.
            var square = new CoordConverter(new Rect(0, 0, 500, 500), new Rect(0, 0, 500, 500), 90);
            var east = square.RealToPixel_Point(new Point(350, 250));
            Assert.Equal(250, east.X, 6);
            Assert.Equal(150, east.Y, 6);
            var back = square.PixelToReal_Point(east);
            Assert.Equal(350, back.X, 6);
            Assert.Equal(250, back.Y, 6);
        }

        [Fact]
        public void AbLinesRepeatAtTheSpacingAcrossTheArea()
        {
            // A north-running AB line through x = 0, 10 m apart, over an area from x = -25 to 25.
            var definition = new KeyValuePair<Point[], double>(new[] { new Point(0, 0), new Point(0, 10) }, 10);
            var lines = AbLines.GetAbLinesFromAbLinesDefinition(definition, new Rect(-25, 0, 50, 100)).ToList();

            Assert.Equal(new double[] { -20, -10, 0, 10, 20 }, lines.Select(l => System.Math.Round(l[0].X, 9)).OrderBy(x => x));
            Assert.All(lines, l => Assert.Equal(new[] { 0d, 100d }, l.Select(p => System.Math.Round(p.Y, 9)).OrderBy(y => y)));

            // A diagonal line is clipped to the area: the one through the centre runs corner to
            // corner.
            var diagonal = new KeyValuePair<Point[], double>(new[] { new Point(0, 0), new Point(1, 1) }, 10);
            var clipped = AbLines.GetAbLinesFromAbLinesDefinition(diagonal, new Rect(0, 0, 20, 20)).ToList();
            Assert.Equal(3, clipped.Count);
            Assert.Contains(clipped, l => (l[0] - new Point(0, 0)).Length < 1e-9 && (l[1] - new Point(20, 20)).Length < 1e-9);
        }

        [Fact]
        public void AbLinesNeedAnAreaASpacingAndTwoDistinctPoints()
        {
            var ab = new[] { new Point(0, 0), new Point(0, 10) };
            Assert.Empty(AbLines.GetAbLinesFromAbLinesDefinition(new KeyValuePair<Point[], double>(ab, 10), Rect.Empty));
            Assert.Empty(AbLines.GetAbLinesFromAbLinesDefinition(new KeyValuePair<Point[], double>(ab, 0), new Rect(0, 0, 10, 10)));
            var same = new[] { new Point(5, 5), new Point(5, 5) };
            Assert.Empty(AbLines.GetAbLinesFromAbLinesDefinition(new KeyValuePair<Point[], double>(same, 10), new Rect(0, 0, 10, 10)));
        }

        [Fact]
        public void MeasurementFiguresForARulerPath()
        {
            // The ruler path east 100 m then north 50 m, as the measurement layer reads it.
            var path = new List<Point> { new Point(1000, 2000), new Point(1100, 2000), new Point(1100, 2050) };

            Assert.Equal(150, PolyLineUtils.Length(path), 9);
            // The UTM bearing is that of the last leg only.
            Assert.Equal(0, GeoCalcs.Points2Bearing(path[1], path[2]), 9);
            // The area treats the open path as closed back to its start.
            Assert.Equal(2500, PolygonMath.PolygonArea(new List<Point>(path)), 9);
        }
    }
}
