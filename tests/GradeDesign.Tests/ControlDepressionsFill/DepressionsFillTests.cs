using System.ComponentModel;
using System.Reflection;
using Xunit;

namespace GradeDesign.Tests.ControlDepressionsFill
{
    public class DepressionsFillTests
    {
        [Fact]
        public void APitIsRaisedToTheSpillLevelOfADiagonalOutlet()
        {
            // Rim at 10 and inner ring at 9; the pit at 4 drains only diagonally, over the pass at
            // 6 on [1,1] to the corner outlet at 5.
            var grid = new double[5, 5];
            for (int x = 0; x < 5; x++)
                for (int y = 0; y < 5; y++)
                    grid[x, y] = x == 0 || y == 0 || x == 4 || y == 4 ? 10 : 9;
            grid[2, 2] = 4;
            grid[1, 1] = 6;
            grid[0, 0] = 5;

            var filled = (double[,])Assembly.Load("ControlDepressionsFill").GetType("ControlDepressionsFill.DepressionsFillGrid").GetMethod("FillGrid", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { grid, 5, 5, -9999.0, new BackgroundWorker { WorkerReportsProgress = true } });

            for (int x = 0; x < 5; x++)
                for (int y = 0; y < 5; y++)
                    Assert.Equal(x == 2 && y == 2 ? 6 : grid[x, y], filled[x, y]);
        }
    }
}
