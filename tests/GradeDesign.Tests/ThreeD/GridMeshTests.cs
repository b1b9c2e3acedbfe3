using System.Linq;
using System.Windows;
using ThreeD;
using Xunit;

namespace GradeDesign.Tests.ThreeD
{
    public class GridMeshTests
    {
        [Fact]
        public void GridBecomesMeshOfCellCentresWithHoleAtNullCell()
        {
            // 3 columns x 2 rows of 10 m cells from (100, 200); the middle cell of the lower row is null.
            const double nullValue = -9999;
            var grid = new double[3, 2];
            grid[0, 0] = 10; grid[1, 0] = 11; grid[2, 0] = 12;
            grid[0, 1] = 13; grid[1, 1] = nullValue; grid[2, 1] = 15;

            var mesh = GridMesh.FromGrid(grid, new Point(100, 200), new Size(30, 20), nullValue, 10);

            // Five vertices; the first at the top-left cell centre, the last at the lower-right one.
            Assert.Equal(15, mesh.Positions.Length);
            Assert.Equal(new[] { 105d, 215d, 0d }, mesh.Positions.Take(3));
            Assert.Equal(new[] { 125d, 205d, 5d }, mesh.Positions.Skip(12));
            Assert.Equal(new[] { 2.5 / 3, 0.75 }, mesh.TextureCoordinates.Skip(8));
            // Each square touching the null cell keeps only the triangle of its three valid corners.
            Assert.Equal(new[] { 0, 3, 1, 1, 4, 2 }, mesh.TriangleIndices);
            Assert.Equal(10, mesh.MinValue);
            Assert.Equal(15, mesh.MaxValue);
        }
    }
}
