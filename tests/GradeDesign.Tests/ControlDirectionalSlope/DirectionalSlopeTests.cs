using System.Threading;
using System.Threading.Tasks;
using SurfaceLib.HelperCode;
using Xunit;

namespace GradeDesign.Tests.ControlDirectionalSlope
{
    public class DirectionalSlopeTests
    {
        private const double NULL = -9999;

        // The editor's calculation: smoothed grid, its null value and pixel size, the window's
        // bearing, "m" units and the back-slope choice; the result comes back by event.
        private static double[,] directionalSlope(double[,] grid, double direction, bool backSlopesNegative)
        {
            var e2d = new ElevationGridToDirectionalSlope(grid, NULL, 2);
            var done = new ManualResetEventSlim();
            e2d.ProcessingCompletededEvent += (s, a) => done.Set();
            // Started off the test's synchronisation context, so the worker completes on the pool.
            Task.Run(() => e2d.CreateSlopeSurface(direction, "m", backSlopesNegative)).Wait();
            Assert.True(done.Wait(10000));
            return e2d.DirectionalSlopeGrid;
        }

        [Fact]
        public void SlopeAlongTheBearingIsTheFallAndAcrossItIsNone()
        {
            // 2 m cells falling 0.04 m per cell to the east (2 %), level north-south.
            var grid = new double[25, 25];
            for (int x = 0; x < 25; x++)
                for (int y = 0; y < 25; y++)
                    grid[x, y] = 100 - 0.04 * x;
            grid[0, 0] = NULL;

            var along = directionalSlope(grid, 90, false);
            var across = directionalSlope(grid, 0, false);
            var against = directionalSlope(grid, 270, true);

            Assert.Equal(2, along[12, 12], 9);
            Assert.Equal(0, across[12, 12], 9);
            // Looking up the fall with back slopes negative gives the same slope below zero.
            Assert.Equal(-2, against[12, 12], 9);
            Assert.Equal(NULL, along[0, 0]);
        }
    }
}
