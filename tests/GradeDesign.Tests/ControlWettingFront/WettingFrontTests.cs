using System.ComponentModel;
using System.Reflection;
using Xunit;

namespace GradeDesign.Tests.ControlWettingFront
{
    public class WettingFrontTests
    {
        private static (double[,] marks, int count) mark(double[,] grid, double elevation, bool reversed)
        {
            var args = new object[] { grid, -9999.0, elevation, reversed, new BackgroundWorker { WorkerReportsProgress = true }, null };
            var marks = (double[,])Assembly.Load("ControlWettingFront").GetType("ControlWettingFront.WettingFrontGrid").GetMethod("MarkSubmerged", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            return (marks, (int)args[5]);
        }

        [Fact]
        public void TheFrontAdvancesWithTheElevationGiven()
        {
            // z = x + y on 4 x 3 cells, one null cell.
            var grid = new double[4, 3];
            for (int x = 0; x < 4; x++)
                for (int y = 0; y < 3; y++)
                    grid[x, y] = x + y;
            grid[0, 0] = -9999;

            var (low, lowCount) = mark(grid, 1, false);
            var (high, highCount) = mark(grid, 3, false);

            Assert.Equal(2, lowCount);
            Assert.Equal(8, highCount);
            for (int x = 0; x < 4; x++)
                for (int y = 0; y < 3; y++)
                    Assert.Equal(grid[x, y] != -9999 && grid[x, y] <= 3 ? 1 : 255, high[x, y]);
            Assert.Equal(255, low[0, 0]);

            // Reversed, the cells at or above the elevation are marked instead.
            var (_, reversedCount) = mark(grid, 3, true);
            Assert.Equal(6, reversedCount);
        }
    }
}
