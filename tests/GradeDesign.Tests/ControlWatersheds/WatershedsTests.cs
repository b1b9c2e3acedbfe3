using System.Linq;
using ControlWatersheds;
using Xunit;

namespace GradeDesign.Tests.ControlWatersheds
{
    public class WatershedsTests
    {
        [Fact]
        public void TwoValleysGiveTwoWatersheds()
        {
            // Valleys along columns 2 and 6, a ridge on column 4, all falling gently to the south.
            var grid = new double[9, 6];
            for (int x = 0; x < 9; x++)
                for (int y = 0; y < 6; y++)
                    grid[x, y] = (x == 0 || x == 8 ? 5 : System.Math.Abs(System.Math.Abs(x - 4) - 2)) + 0.1 * y;

            // Solneto is the tool's default method.
            var zones = new WatershedsSolneto().GetWatersheds(grid, -9999);

            Assert.Equal(2, zones.Cast<double>().Distinct().Count());
            for (int y = 0; y < 6; y++)
            {
                Assert.Equal(zones[0, 0], zones[2, y]);
                Assert.Equal(zones[8, 0], zones[6, y]);
            }
            Assert.NotEqual(zones[2, 0], zones[6, 0]);
        }

        [Fact]
        public void ImmersionDrawsAWatershedLineOnTheRidgeBetweenTwoValleys()
        {
            // Valleys along columns 2 and 6, a ridge on column 4, all falling gently to the south.
            var grid = new double[9, 6];
            for (int x = 0; x < 9; x++)
                for (int y = 0; y < 6; y++)
                    grid[x, y] = (x == 0 || x == 8 ? 5 : System.Math.Abs(System.Math.Abs(x - 4) - 2)) + 0.1 * y;

            var zones = new WatershedsImmersion().GetWatersheds(grid, -9999);

            // Zero marks a watershed line; the ridge cells separate the two basins.
            for (int y = 0; y < 6; y++)
                Assert.Equal(0, zones[4, y]);
            Assert.NotEqual(zones[2, 0], zones[6, 0]);
            Assert.True(zones[2, 0] > 0 && zones[6, 0] > 0);
        }
    }
}
