using System.ComponentModel;
using System.Threading.Tasks;
using ControlLandscapeChange;
using Xunit;

namespace GradeDesign.Tests.ControlLandscapeChange
{
    public class LandscapeChangeTests
    {
        private const double NULL = -9999;

        [Fact]
        public void EachCellIsComparedWithTheMeanAroundItWithinTheRadius()
        {
            // 100 m cells at 10 with a 1 m mound in the middle and a null corner; the window's
            // default radius of 250 m reaches the 21 cells within 2.5 cells.
            var grid = new double[9, 9];
            for (int x = 0; x < 9; x++)
                for (int y = 0; y < 9; y++)
                    grid[x, y] = 10;
            grid[4, 4] = 11;
            grid[0, 0] = NULL;

            // The window's defaults: sampled average, mean minus cell.
            var change = LandscapeChangeGrid.Calculate(grid, 9, 9, NULL, 100, 250, false, false, (s, a) => { }, new ParallelOptions());
            // The other settings: exhaustive average, cell minus mean.
            var abovePositive = LandscapeChangeGrid.Calculate(grid, 9, 9, NULL, 100, 250, true, true, (s, a) => { }, new ParallelOptions());

            Assert.Equal(-20.0 / 21, change[4, 4], 9);
            Assert.Equal(1.0 / 21, change[4, 6], 9);
            // Three cells away the mound is out of reach.
            Assert.Equal(0, change[4, 7], 9);
            // The null neighbour is left out of the mean, and a null cell stays null.
            Assert.Equal(0, change[1, 0], 9);
            Assert.Equal(NULL, change[0, 0]);
            Assert.Equal(20.0 / 21, abovePositive[4, 4], 9);
            Assert.Equal(-1.0 / 21, abovePositive[4, 6], 9);
        }
    }
}
