using System.ComponentModel;
using System.Reflection;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;
using SurfaceLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.ControlDepressionsBreach
{
    public class DepressionsBreachTests
    {
        // A plane falling 0.5 m a column to the east, with a pit 6.0 m deep at (3,3) that spills at 8.0 m;
        // the surface comes from a grid layer whose null value is left as it is, as the editor reads it.
        [Fact]
        public void APitIsBreachedToTheEastEdge()
        {
            var grid = new double[7, 7];
            for (int x = 0; x < 7; x++)
                for (int y = 0; y < 7; y++)
                    grid[x, y] = 10 - 0.5 * x;
            grid[3, 3] = 6.0;
            var surface = new SerializableGridLayer { Grid = grid, PixelSize = 2, Origin = new Point(0, 0) }.ToRasterStore();

            var done = (bool)Assembly.Load("ControlDepressionsBreach").GetType("ControlDepressionsBreach.DepressionsBreaching").GetMethod("Breach", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { surface, surface.NullValue, new BusyStatus(), new BackgroundWorker { WorkerReportsProgress = true } });

            Assert.True(done);
            var (message, _) = surface.GetDepressionsClumps(surface.FillDepressions());
            Assert.Equal("No depressions were found!", message);
            Assert.Equal(6.0, surface[3, 3]);
            // The channel runs east from the pit, each column's lowest cell next to the last below the pit's floor.
            int row = 3;
            for (int x = 4; x < 7; x++)
            {
                int last = row;
                for (int y = last - 1; y <= last + 1; y++)
                    if (surface[x, y] < surface[x, row])
                        row = y;
                Assert.True(surface[x, row] < 6.0, $"column {x} is {surface[x, row]} at its lowest");
            }
        }
    }
}
