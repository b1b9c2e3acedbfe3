using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib.HelperCode;
using TopoLib.MatrixMath;

namespace TopoLib
{
    /// <summary>
    /// Least-squares planes through grid cells. Grids are [column, row] with rows counted southward, and the
    /// coefficients of a plane z = c0 * row + c1 * column + c2 come back as { c0, c1, c2 }, per cell.
    /// </summary>
    public class FitPlaneToGridCoefficients
    {
        /// <exception cref="SingularMatrixException">The cells are fewer than three or lie on one line.</exception>
        public double[] GetPlaneOfBestFitCoefficients(double[,] grid, double nullValue)
        {
            var points = new List<(double, double, double)>();
            for (int x = 0; x < grid.GetLength(0); x++)
                for (int y = 0; y < grid.GetLength(1); y++)
                    if (grid[x, y] != nullValue)
                        points.Add((x, y, grid[x, y]));
            return Fit(points);
        }

        /// <summary>Points are given as X = column and Y = row.</summary>
        public double[] GetPlaneOfBestFitCoefficients(List<XYZPoint> points)
        {
            return Fit(points.Select(p => (p.X, p.Y, p.Z)).ToList());
        }

        internal static double[] Fit(List<(double x, double y, double z)> points)
        {
            if (points.Count == 0)
                throw new SingularMatrixException();
            // Normal equations about the centroid, which keeps large grid indices well conditioned.
            double mx = points.Average(p => p.x), my = points.Average(p => p.y), mz = points.Average(p => p.z);
            var normal = new Matrix(2, 2);
            var rhs = new double[2];
            foreach (var (x, y, z) in points)
            {
                double dx = x - mx, dy = y - my, dz = z - mz;
                normal[0, 0] += dy * dy;
                normal[0, 1] += dy * dx;
                normal[1, 1] += dx * dx;
                rhs[0] += dy * dz;
                rhs[1] += dx * dz;
            }
            normal[1, 0] = normal[0, 1];
            var b = (double[])Matrix.Multiply(normal.Invert(), (Matrix)rhs);
            return new[] { b[0], b[1], mz - b[0] * my - b[1] * mx };
        }
    }

    public static class FitPlaneToGrid
    {
        /// <summary>
        /// Fits a plane to the grid's cells (coefficients as in FitPlaneToGridCoefficients) and returns the plane's
        /// height at every cell that has one.
        /// </summary>
        /// <exception cref="SingularMatrixException">The cells are fewer than three or lie on one line.</exception>
        public static double[,] GetPlaneOfBestFit(double[,] grid, ref double[] coefficients, double nullValue)
        {
            var c = new FitPlaneToGridCoefficients().GetPlaneOfBestFitCoefficients(grid, nullValue);
            var plane = new double[grid.GetLength(0), grid.GetLength(1)];
            for (int x = 0; x < grid.GetLength(0); x++)
                for (int y = 0; y < grid.GetLength(1); y++)
                    plane[x, y] = grid[x, y] == nullValue ? nullValue : c[0] * y + c[1] * x + c[2];
            coefficients = c;
            return plane;
        }

        /// <summary>
        /// The same for callers that take the coefficients with out (C# cannot overload on ref and out alone, hence
        /// the list type).
        /// </summary>
        public static double[,] GetPlaneOfBestFit(double[,] grid, out IList<double> coefficients, double nullValue)
        {
            double[] c = null;
            var plane = GetPlaneOfBestFit(grid, ref c, nullValue);
            coefficients = c;
            return plane;
        }
    }
}
