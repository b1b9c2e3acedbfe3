/*
 * Checks raster-to-polygon conversion by running private static steps of SaveAsVector through
 * reflection, in order: zone the grid into polygons in cell units, move them into real coordinates
 * from the raster envelope, then simplify them. The result is judged by polygon count and area,
 * not by exact vertices.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using MapLib;
using RasterToVector;
using Shapes2DHelper;
using Xunit;

namespace GradeDesign.Tests.RasterToVector
{
    public class SaveAsVectorTests
    {
        // The export's own steps, run as ExportShapefile runs them before writing the file.
        private static List<Polygon> step(string name, params object[] args) =>
            (List<Polygon>)typeof(SaveAsVector).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        [Fact]
        public void ATwoClassGridVectorizesToPolygonsCoveringTheGrid()
        {
            // 6 x 6 cells of 2 m: class 1 around a 2 x 2 block of class 2.
            var grid = new double[6, 6];
            for (int x = 0; x < 6; x++)
                for (int y = 0; y < 6; y++)
                    grid[x, y] = x >= 2 && x <= 3 && y >= 2 && y <= 3 ? 2 : 1;
            // A 12 x 12 envelope over 6 cells gives 2 m cells, so the grid covers 144 m2 and the 2
            // x 2 block of class 2 covers 16 m2.
            var raster = new RasterStoreFast { NullValue = -9999, Envelope = new Rect(100, 200, 12, 12), Grid = grid };

            var polygons = step("getZonedGridVertices", raster);
            polygons = step("convertGridCoordsToReal", raster, polygons);
            polygons = step("simplifyPolygons", polygons);

            Assert.Equal(2, polygons.Count);
            // With two polygons, class 2 at 16 m2 leaves 128 m2 for class 1, which is its outline
            // less the hole around the block.
            Assert.Equal(144, polygons.Sum(p => p.NetArea), 9);
            Assert.Equal(16, polygons.Single(p => p.Value == 2).NetArea, 9);
        }
    }
}
