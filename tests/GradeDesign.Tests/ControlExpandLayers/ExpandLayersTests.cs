using System;
using System.Windows;
using MapLib;
using Xunit;

namespace GradeDesign.Tests.ControlExpandLayers
{
    public class ExpandLayersTests
    {
        private const double NULL = -9999;

        // A 4 x 3 plane z = 0.1 * easting + 0.2 * northing on 2 m cells from (1000, 5000).
        private static SerializableGridLayer plane()
        {
            var grid = new double[4, 3];
            for (int x = 0; x < 4; x++)
                for (int y = 0; y < 3; y++)
                    grid[x, y] = height(1000 + (x + 0.5) * 2, 5000 + 6 - (y + 0.5) * 2);
            return new SerializableGridLayer { Grid = grid, PixelSize = 2, Origin = new Point(1000, 5000), NullValue = NULL, UtmZone = 55, UtmNS = "S" };
        }

        private static double height(double easting, double northing) => 0.1 * easting + 0.2 * northing;

        [Fact]
        public void ExpandingGrowsTheEdgeBySetCellsFollowingTheSurfaceTrend()
        {
            // The editor's steps with the window's default (natural) method and 3 m to expand by,
            // which rounds up to two whole 2 m cells.
            var raster = plane().ToRasterStore("Serialized Grid");
            double expandBy = 3;
            var size = Math.Ceiling(expandBy / raster.CellWidth) * raster.CellWidth;
            var extent = raster.Envelope;
            extent.X -= size;
            extent.Width += 2 * size;
            extent.Y -= size;
            extent.Height += 2 * size;
            raster = raster.GetPaddedSurface<RasterStoreFast>(extent);
            raster.Grid = GridHelpers.SetNullValuesToTrendValue(raster.Grid, raster.NullValue, size / raster.CellWidth, true, 0);

            Assert.Equal(new Rect(996, 4996, 16, 14), raster.Envelope);
            Assert.Equal(8, raster.ColumnCount);
            Assert.Equal(7, raster.RowCount);
            // Two cells out from the west, north and south edges the plane carries on.
            for (int y = 2; y < 5; y++)
                Assert.Equal(height(997, 5009 - 2 * y), raster.Grid[0, y], 6);
            Assert.Equal(height(1003, 5009), raster.Grid[3, 0], 6);
            Assert.Equal(height(1003, 4997), raster.Grid[3, 6], 6);
            // The far corner is more than two cells from the data and stays empty.
            Assert.Equal(NULL, raster.Grid[0, 0]);
        }

        [Fact]
        public void ANegativeDistanceTakesCellsOffTheEdge()
        {
            // Contracting by 2 m on 2 m cells: the outer ring of data goes.
            var raster = plane().ToRasterStore("Serialized Grid");
            var size = Math.Ceiling(-2 / raster.CellWidth) * raster.CellWidth;
            var grid = GridHelpers.SetValuesToNullNearEdge(raster.Grid, raster.NullValue, -1 * size / raster.CellWidth);

            Assert.Equal(NULL, grid[0, 1]);
            Assert.Equal(NULL, grid[3, 1]);
            Assert.Equal(NULL, grid[1, 0]);
            Assert.Equal(raster.Grid[1, 1], grid[1, 1]);
            Assert.Equal(raster.Grid[2, 1], grid[2, 1]);
        }
    }
}
