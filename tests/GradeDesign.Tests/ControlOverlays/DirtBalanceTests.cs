using System.Collections.Generic;
using System.Windows;
using ControlOverlays.ContoursTool.ContourModels;
using MapLib;
using Xunit;

namespace GradeDesign.Tests.ControlOverlays
{
    public class DirtBalanceTests
    {
        [Fact]
        public void CellsAlongTheLineTakeTheDesignAndTheSideInExcessGivesBackItsShareOfTheImbalance()
        {
            // 1 m cells over 10 x 10 m, flat at 0; the line runs east along y = 5, so bands along
            // it are 2 m long.
            var elevation = new RasterStoreFast { Grid = new double[10, 10], Envelope = new Rect(0, 0, 10, 10) };
            var design = elevation.Clone();
            design[0, 4] = 1;    // fill beside the line in the first band
            design[1, 5] = 1;    // fill
            design[1, 4] = -0.5; // cut
            design[5, 0] = 2;    // fill, but 4.5 m from the line, outside its 2 m reach
            var line = new List<Point> { new Point(0, 5), new Point(10, 5) };

            var result = LongitudinalBalance.Design(line, 2, elevation, design, 1.0);

            // The band fills 2 and cuts 0.5, 1.5 too much fill: each fill cell gives back 1.5 / 2
            // of its change and the cut cell takes the design, so the band fills what it cuts.
            Assert.Equal(0.25, result[0, 4], 9);
            Assert.Equal(0.25, result[1, 5], 9);
            Assert.Equal(-0.5, result[1, 4], 9);
            Assert.Equal(0, result[5, 0], 9);
            // The inputs are left as they were.
            Assert.Equal(1, design[0, 4]);
            Assert.Equal(0, elevation[0, 4]);
        }
    }
}
