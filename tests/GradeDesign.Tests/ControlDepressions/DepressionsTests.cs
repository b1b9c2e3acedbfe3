using System.ComponentModel;
using System.Reflection;
using Xunit;

namespace GradeDesign.Tests.ControlDepressions
{
    public class DepressionsTests
    {
        private const double NULL = -9999;

        // The editor's worker computation, with the window's defaults (depths positive, dry cells
        // null); filter and minimum depth as given.
        private static (double[,] depths, double maxDepth) flood(double[,] grid, bool filter, double minimumDepth)
        {
            var args = new object[] { grid, grid.GetLength(0), grid.GetLength(1), NULL, false, false, filter, minimumDepth, new BackgroundWorker { WorkerReportsProgress = true }, null };
            var depths = (double[,])Assembly.Load("ControlDepressions").GetType("ControlDepressions.DepressionsFlood").GetMethod("FloodDepressions", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            return (depths, (double)args[9]);
        }

        [Fact]
        public void PitsAreFoundWithTheirDepthAndVolumeAndShallowOnesCanBeFilteredOut()
        {
            // Ground at 10 with a pit 3 deep at [2,2] and one 0.05 deep at [4,2].
            var grid = new double[7, 5];
            for (int x = 0; x < 7; x++)
                for (int y = 0; y < 5; y++)
                    grid[x, y] = 10;
            grid[2, 2] = 7;
            grid[4, 2] = 9.95;

            var (depths, maxDepth) = flood(grid, false, 0.1);

            Assert.Equal(3, depths[2, 2], 9);
            Assert.Equal(0.05, depths[4, 2], 9);
            Assert.Equal(3, maxDepth, 9);
            double volume = 0;
            int cells = 0;
            foreach (var depth in depths)
                if (depth != NULL)
                {
                    volume += depth * 2 * 2;
                    cells++;
                }
            // 2 m cells.
            Assert.Equal(2, cells);
            Assert.Equal(12.2, volume, 9);

            // With the filter at its default 0.1 m, the shallow pit is dropped.
            var (filtered, _) = flood(grid, true, 0.1);
            Assert.Equal(3, filtered[2, 2], 9);
            Assert.Equal(NULL, filtered[4, 2]);
        }
    }
}
