using System.ComponentModel;
using System.Reflection;
using System.Windows;
using CommonLib.HelperCode;
using MapLib;
using Xunit;

namespace GradeDesign.Tests.ControlDepressionsBreach
{
    public class DepressionsBreachTests
    {
        // Breaching a real pit sets a colour table in SurfaceLib's depression clumps, which needs
        // WPF: only the branch that finds no depressions runs here.
        [Fact]
        public void ASurfaceWithoutPitsIsLeftAsItIs()
        {
            var grid = new double[7, 7];
            for (int x = 0; x < 7; x++)
                for (int y = 0; y < 7; y++)
                    grid[x, y] = 20 - x - 0.1 * y;
            var surface = new RasterStoreFast { NullValue = -9999, Envelope = new Rect(0, 0, 14, 14), Grid = (double[,])grid.Clone() };

            var done = (bool)Assembly.Load("ControlDepressionsBreach").GetType("ControlDepressionsBreach.DepressionsBreaching").GetMethod("Breach", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { surface, -9999.0, new BusyStatus(), new BackgroundWorker { WorkerReportsProgress = true } });

            Assert.True(done);
            Assert.Equal(grid, surface.Grid);
        }
    }
}
