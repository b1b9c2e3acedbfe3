/*
 * Writes a design layer and an original layer to a temporary file with DotGps, reads the file back
 * with ReadDotGps, and checks the card name, the bench position and altitude, and the grid values.
 * Both layers are 10 x 10 grids of 2 m cells in zone 56S, one filled with 101 and one with 0.25.
 * The file is deleted in a finally block whatever the outcome.
 */
using System.IO;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;
using TrimbleDotGpsLib;
using TrimbleDotGpsLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.TrimbleDotGpsLib
{
    public class DotGpsRoundTripTests
    {
        static SerializableGridLayer layer(double value)
        {
            var grid = new double[10, 10];
            for (int x = 0; x < 10; x++)
                for (int y = 0; y < 10; y++)
                    grid[x, y] = value;
            return new SerializableGridLayer { PixelSize = 2, Origin = new Point(500000, 6000000), UtmZone = 56, UtmNS = "S", Grid = grid };
        }

        [Fact]
        public void DesignWrittenAsDotGpsIsReadBackRelativeToTheBench()
        {
            // The bench is 10 m east and 10 m north of the layer origin, inside the 20 m square
            // the layers cover. It is converted to latitude and longitude because the save takes
            // the bench in that form.
            var benchLl = CoordsConvert.ConvertUtmToLl(new Point(500010, 6000010), "56S");
            var file = Path.GetTempFileName();
            try
            {
                var result = new DotGps().SaveDotGpsFile(file, layer(101), layer(0.25), new XYZPoint(benchLl.X, benchLl.Y, 100), false, cardName: "Test card");
                var contents = new ReadDotGps().Read(file, null);

                Assert.Equal(SaveDotGpsFileResults.Success, result);
                Assert.Equal("Test card", contents.Card.name);
                Assert.Equal(benchLl.X, contents.Field.MasterBench.X, 6);
                Assert.Equal(benchLl.Y, contents.Field.MasterBench.Y, 6);
                Assert.Equal(100, contents.Field.BenchAltMeters);
                // Both layers have the same size, so both grids must read back with the same
                // number of points.
                Assert.Equal(contents.Design.Grid.num_points, contents.Original.Grid.num_points);
                Assert.NotEmpty(contents.Design.GridArray);
                // Design heights come back relative to the bench: 101 less the bench altitude of
                // 100 is 1.
                Assert.All(contents.Design.GridArray, v => Assert.Equal(1.0, v, 3));
                // The original layer reads back at its written value of 0.25, with no bench
                // offset.
                Assert.All(contents.Original.GridArray, v => Assert.Equal(0.25, v, 3));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
