/*
 * Fits a radial basis function interpolant with an added plane to values at scattered 2-D control
 * points, then evaluates it at any point. Compile builds a square system whose first n rows hold
 * kernel values between all control points, followed by 1, X and Y. The last three rows hold the
 * transposed 1, X, Y columns. Compile solves that system by matrix inversion, storing n kernel
 * weights and three plane coefficients. GetValue and GetValues depend on the state Compile leaves,
 * so Compile must run first.
 */
using System;
using System.Linq;
using TopoLib.MatrixMath;
using CommonLib;
using System.Windows;

namespace SurfaceLib.HelperCode
{
    public class ThinPlate
    {
        /// <summary>
        /// Control points, solved weights (n kernel weights, then constant, X and Y coefficients),
        /// right-hand side and chosen kernel, all set by Compile.
        /// </summary>
        Point[] _centers;
        double[] _ws;
        double[] _ys;
        RadialBasisFunctions _rbf;

        /// <summary>
        /// Throws on mismatched or empty inputs; any failure while building or solving is sent to
        /// telemetry and rethrown.
        /// </summary>
        public void Compile(Point[] controlPoints, double[] values, RadialBasisFunctions radialBasisFunction)
        {
            _rbf = radialBasisFunction;
            if(controlPoints.Length != values.Length)
            {
                throw new Exception("There was a length mismatch with the controls points for warping");
            }
            if(controlPoints.Length == 0)
            {
                throw new Exception("There must be control points!");
            }
            try
            {
                _centers = controlPoints;
                // The three trailing entries stay zero, the right-hand side for the rows that pair
                // weights with the plane terms.
                _ys = new double[values.Length + 3];
                Array.Copy(values, _ys, values.Length);
                double[] linearHorizontal = new double[3];
                TopoLib.MatrixMath.Matrix transposed = new TopoLib.MatrixMath.Matrix(_centers.Length, 3);
                double[] basis = new double[_centers.Length + linearHorizontal.Length];
                TopoLib.MatrixMath.Matrix toInvert = new TopoLib.MatrixMath.Matrix(_centers.Length + 3, basis.Length);
                for (int i = 0; i < _centers.Length; i++)
                {
                    basis = new double[_centers.Length + linearHorizontal.Length];
                    linearHorizontal = new double[3];
                    linearHorizontal[0] = 1;
                    linearHorizontal[1] = _centers[i].X;
                    linearHorizontal[2] = _centers[i].Y;
                    for (int j = 0; j < _centers.Length; j++)
                    {
                        // The matrix is symmetric because each kernel depends only on the squared
                        // distance between its two points.
                        basis[j] = kernel(_centers[i], _centers[j],_rbf);
                    }
                    for (int j = 0; j < linearHorizontal.Length; j++)
                    {
                        transposed[i,j] = linearHorizontal[j];
                    }
                    Array.Copy(linearHorizontal, 0, basis, _centers.Length, linearHorizontal.Length);
                    for (int j = 0; j < basis.Length; j++)
                    {
                        toInvert[i,j] = basis[j];
                    }
                }

                TopoLib.MatrixMath.Matrix linearMatrix = transposed.Transpose();

                for (int i = 0; i < linearMatrix.RowCount; i++)
                {
                    for (int j = 0; j < linearMatrix.ColumnCount; j++)
                    {
                        // Appends the 1, X, Y rows below the kernel rows, which makes the system
                        // square at n + 3.
                        toInvert[_centers.Length + i, j] = linearMatrix[i, j];
                    }
                }

                _ws = solve(_ys, toInvert);
                Console.WriteLine(_ws);
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                Console.WriteLine(e.Message);
                throw;
            }
        }

        /// <summary>
        /// Solves for ws in b=Wx.
        /// </summary>
        private double[] solve(double[] b, Matrix x)
        {
            x = x.Invert();
            // Inverts the full system and multiplies it by the right-hand side turned into a
            // matrix.
            return (double[])Matrix.Multiply(x, (Matrix)b);
        }

        /// <summary>
        /// Returns the weighted sum of kernels to every control point, plus constant + X·a + Y·b
        /// from the last three weights.
        /// </summary>
        public double GetValue(Point point)
        {
            double value = 0;
            int index = 0;
            for (index = 0; index < _centers.Length; index++)
            {
                value +=  _ws[index] * kernel(point, _centers[index], _rbf);
            }
            value += _ws[_centers.Length];
            value += point.X * _ws[_centers.Length + 1];
            value += point.Y * _ws[_centers.Length + 2];
            return value;
        }

        public double[] GetValues(Point[] points)
        {
            return points.Select<Point, double>(p => { return GetValue(p); }).ToArray();
        }

        private double kernel(Point pnt1, Point pnt2, RadialBasisFunctions radialBasisFunction)
        {
            // Kernels take the squared distance directly; an unlisted kernel value yields 0 for
            // every pair.
            double r2 = distance2(pnt1, pnt2);
            switch (radialBasisFunction)
            {
                case RadialBasisFunctions.r2logr:
                    return kernel_r2logr(pnt1,pnt2,r2);
                case RadialBasisFunctions.r2logr2:
                    return kernel_r2logr2(pnt1,pnt2,r2);
                case RadialBasisFunctions.r2logrminus1:
                    return kernel_r2logrminus1(pnt1,pnt2,r2);
                default:
                    return 0;
            }
        }

        private double kernel_r2logr(Point pnt1, Point pnt2, double r2)
        {            
            // Returns 0 at zero distance, where the logarithm alone is undefined. Otherwise the
            // result is r²·ln r.
            if (r2 == 0) return 0;
            return r2 * Math.Log(Math.Sqrt(r2));
        }

        private double kernel_r2logr2(Point pnt1, Point pnt2, double r2)
        {
            if (r2 == 0) return 0;
            // r²·ln r², twice the r2logr kernel for the same points.
            return r2 * Math.Log(r2);
        }

        private double kernel_r2logrminus1(Point pnt1, Point pnt2, double r2)
        {
            if (r2 == 0) return 0;
            // r²·(ln r − 1).
            return r2 * (Math.Log(Math.Sqrt(r2)) - 1);
        }

        private double distance(Point point1, Point point2)
        {
            return Math.Sqrt(distance2(point1, point2));
        }

        private double distance2(Point point1, Point point2)
        {
            return ((point1.X - point2.X) * (point1.X - point2.X) + (point1.Y - point2.Y) * (point1.Y - point2.Y));
        }
    }
}
