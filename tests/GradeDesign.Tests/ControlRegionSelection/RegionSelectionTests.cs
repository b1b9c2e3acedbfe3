using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MapLib;
using Xunit;

namespace GradeDesign.Tests.ControlRegionSelection
{
    public class RegionSelectionTests
    {
        [Fact]
        public void PolygonSelectsTheCellsWhoseCentresItHolds()
        {
            // Six columns by four rows of 1 m cells; rows count down from the top of the envelope.
            var grid = new double[6, 4];
            var envelope = new Rect(0, 0, 6, 4);
            var region = new List<Point> { new Point(1, 1), new Point(3, 1), new Point(3, 3), new Point(1, 3) };

            var bits = RasterMorphs.GetPolygonBitArrayByScanline(grid, envelope, region);

            var selected = Enumerable.Range(0, bits.Length).Where(i => bits[i]).ToList();
            Assert.Equal(new[] { 1 * 6 + 1, 1 * 6 + 2, 2 * 6 + 1, 2 * 6 + 2 }, selected);
        }
    }
}
