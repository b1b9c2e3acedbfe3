using System;
using System.Collections.Generic;
using System.Windows;

namespace ThreeD
{
    /// <summary>
    /// A triangle mesh of a grid without any WPF 3D types: one vertex per non-null cell centre,
    /// two triangles per square of four neighbouring vertices (one where a corner is null, none
    /// where more are). The grid is indexed [column, row] with row 0 at the top (north), as the
    /// map grids are.
    /// </summary>
    public class GridMesh
    {
        /// <summary>X, Y, Z of each vertex in turn; Z is the cell value less the base.</summary>
        public double[] Positions { get; private set; }

        /// <summary>U, V of each vertex in turn, 0..1 across the grid with V = 0 at the top.</summary>
        public double[] TextureCoordinates { get; private set; }

        /// <summary>Three vertex indices per triangle, counter-clockwise seen from above.</summary>
        public int[] TriangleIndices { get; private set; }

        /// <summary>Lowest and highest non-null cell values (NaN for a grid of nulls).</summary>
        public double MinValue { get; private set; }
        public double MaxValue { get; private set; }

        /// <param name="origin">Lower-left corner of the grid in scene units.</param>
        /// <param name="size">Width (columns) and height (rows) of the grid in scene units.</param>
        /// <param name="zBase">Value placed at Z = 0.</param>
        public static GridMesh FromGrid(double[,] grid, Point origin, Size size, double nullValue, double zBase)
        {
            int columns = grid.GetLength(0);
            int rows = grid.GetLength(1);
            double cellWidth = size.Width / columns;
            double cellHeight = size.Height / rows;
            var vertexIndex = new int[columns, rows];
            var positions = new List<double>();
            var textureCoordinates = new List<double>();
            double minValue = double.NaN, maxValue = double.NaN;
            int count = 0;
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    double value = grid[column, row];
                    if (double.IsNaN(value) || value == nullValue)
                    {
                        vertexIndex[column, row] = -1;
                        continue;
                    }
                    vertexIndex[column, row] = count++;
                    positions.Add(origin.X + (column + 0.5) * cellWidth);
                    positions.Add(origin.Y + size.Height - (row + 0.5) * cellHeight);
                    positions.Add(value - zBase);
                    textureCoordinates.Add((column + 0.5) / columns);
                    textureCoordinates.Add((row + 0.5) / rows);
                    if (!(value >= minValue)) minValue = value;
                    if (!(value <= maxValue)) maxValue = value;
                }
            }

            var triangles = new List<int>();
            for (int row = 0; row < rows - 1; row++)
            {
                for (int column = 0; column < columns - 1; column++)
                {
                    int topLeft = vertexIndex[column, row];
                    int topRight = vertexIndex[column + 1, row];
                    int bottomLeft = vertexIndex[column, row + 1];
                    int bottomRight = vertexIndex[column + 1, row + 1];
                    if (topLeft >= 0 && bottomLeft >= 0 && topRight >= 0)
                    {
                        triangles.AddRange(new[] { topLeft, bottomLeft, topRight });
                        if (bottomRight >= 0)
                        {
                            triangles.AddRange(new[] { topRight, bottomLeft, bottomRight });
                        }
                    }
                    else if (bottomRight >= 0)
                    {
                        // One corner is null: the other three make the only triangle, if they are all there.
                        if (topLeft < 0 && bottomLeft >= 0 && topRight >= 0)
                        {
                            triangles.AddRange(new[] { topRight, bottomLeft, bottomRight });
                        }
                        else if (topRight < 0 && topLeft >= 0 && bottomLeft >= 0)
                        {
                            triangles.AddRange(new[] { topLeft, bottomLeft, bottomRight });
                        }
                        else if (bottomLeft < 0 && topLeft >= 0 && topRight >= 0)
                        {
                            triangles.AddRange(new[] { topLeft, bottomRight, topRight });
                        }
                    }
                }
            }

            return new GridMesh
            {
                Positions = positions.ToArray(),
                TextureCoordinates = textureCoordinates.ToArray(),
                TriangleIndices = triangles.ToArray(),
                MinValue = minValue,
                MaxValue = maxValue
            };
        }
    }
}
