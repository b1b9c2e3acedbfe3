using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.ControlPolylineToMarkers
{
    public class PolylineToMarkersTests
    {
        [Fact]
        public void VerticalSpacingPutsAMarkerAtEachRiseOfTheSpacing()
        {
            // Ground rising 1 m per 100 m and the window's default vertical spacing of 0.1 m:
            // a marker about every 10 m.
            var line = new List<Point> { new Point(0, 0), new Point(100, 0) };

            var markers = PolyLineUtils.PolylineToMarkersVertical(line, 0.100, p => p.X * 0.01);

            Assert.Equal(0, markers[0].X);
            Assert.InRange(markers.Count, 9, 11);
            for (int i = 1; i < markers.Count; i++)
            {
                Assert.InRange(markers[i].X - markers[i - 1].X, 9.999, 11.001);
                Assert.InRange(markers[i].Z - markers[i - 1].Z, 0.0999, 0.111);
            }

            // Off every surface no marker is made, which shows the window's warning.
            Assert.Empty(PolyLineUtils.PolylineToMarkersVertical(line, 0.100, p => null));
        }
    }
}
