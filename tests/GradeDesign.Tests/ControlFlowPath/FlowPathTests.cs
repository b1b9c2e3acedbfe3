using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using MapLib;
using Xunit;

namespace GradeDesign.Tests.ControlFlowPath
{
    public class FlowPathTests
    {
        [Fact]
        public void APathFromAPointRunsDownhillToTheEdge()
        {
            // 2 m cells over 20 x 20 m, falling 1 m a cell to the east, with a shallow valley
            // along row 5.
            var grid = new double[10, 10];
            for (int x = 0; x < 10; x++)
                for (int y = 0; y < 10; y++)
                    grid[x, y] = 20 - x + 0.1 * System.Math.Abs(y - 5);
            var envelope = new Rect(0, 0, 20, 20);

            var path = (List<Point>)Assembly.Load("ControlFlowPath").GetType("ControlFlowPath.FlowPathTracer").GetMethod("CreateFlowPath", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { grid, envelope, -9999.0, 2.0, new Point(3, 11) });

            Assert.Equal(new Point(3, 11), path[0]);
            var heights = path.Select(p => RasterMorphs.GetRasterValue(grid, envelope, -9999, p.X, p.Y)).ToList();
            for (int i = 1; i < path.Count; i++)
                Assert.True(heights[i] < heights[i - 1]);
            // It ends in the last column, at the east edge.
            Assert.Equal(19, path.Last().X, 9);
        }
    }
}
