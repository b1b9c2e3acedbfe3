/*
 * Provides a small dense matrix of doubles with transpose, multiplication, Gauss-Jordan inversion
 * and conversions to and from a double[]. An inversion that meets a pivot too small relative to
 * the largest entry throws SingularMatrixException.
 */
using System;

namespace TopoLib.MatrixMath
{
    public class SingularMatrixException : Exception
    {
        public SingularMatrixException() : base("Invalid operation on a singular matrix.") { }
    }

    /// <summary>
    /// A dense matrix of doubles. A double[] converts to and from a one-column matrix.
    /// </summary>
    public class Matrix
    {
        /// <summary>
        /// Indexed [row, column] and stored row-major, a layout the double[] conversion relies on.
        /// </summary>
        private readonly double[,] _values;

        public Matrix(int rows, int columns)
        {
            _values = new double[rows, columns];
        }

        public int RowCount => _values.GetLength(0);
        public int ColumnCount => _values.GetLength(1);

        public double this[int row, int column]
        {
            get => _values[row, column];
            set => _values[row, column] = value;
        }

        public Matrix Transpose()
        {
            var result = new Matrix(ColumnCount, RowCount);
            for (int i = 0; i < RowCount; i++)
                for (int j = 0; j < ColumnCount; j++)
                    result[j, i] = this[i, j];
            return result;
        }

        /// <summary>The inverse, by Gauss-Jordan elimination with partial pivoting.</summary>
        /// <exception cref="SingularMatrixException">The matrix has no inverse (to rounding).</exception>
        public Matrix Invert()
        {
            int n = RowCount;
            if (n != ColumnCount)
                throw new InvalidOperationException("Only a square matrix has an inverse.");
            // Elimination runs on a copy, so inverting leaves this matrix unchanged; inverse
            // starts as the identity below and receives every row operation.
            var a = (double[,])_values.Clone();
            var inverse = new Matrix(n, n);
            // The largest absolute entry sets the tolerance for a zero pivot, so the test does not
            // depend on the matrix's units.
            double scale = 0;
            for (int i = 0; i < n; i++)
            {
                inverse[i, i] = 1;
                for (int j = 0; j < n; j++)
                    scale = Math.Max(scale, Math.Abs(a[i, j]));
            }
            for (int c = 0; c < n; c++)
            {
                int pivot = c;
                // Partial pivoting selects the row with the largest entry in this column at or
                // below c.
                for (int r = c + 1; r < n; r++)
                    if (Math.Abs(a[r, c]) > Math.Abs(a[pivot, c]))
                        pivot = r;
                // Written as a negated greater-than so a NaN pivot also throws. All zeros throw
                // because scale is 0. For [[1,2],[2,4]], scale is 4: column 0 pivots on row 1 and
                // clears row 1 to [0,0], so column 1's pivot 0 is not above 4e-12 and the method
                // throws.
                if (!(Math.Abs(a[pivot, c]) > 1e-12 * scale))
                    throw new SingularMatrixException();
                for (int j = 0; j < n; j++)
                {
                    (a[c, j], a[pivot, j]) = (a[pivot, j], a[c, j]);
                    (inverse[c, j], inverse[pivot, j]) = (inverse[pivot, j], inverse[c, j]);
                }
                // The pivot is read before the loop below, because that loop overwrites a[c, c]
                // with 1.
                double p = a[c, c];
                for (int j = 0; j < n; j++)
                {
                    a[c, j] /= p;
                    inverse[c, j] /= p;
                }
                // Gauss-Jordan clears the rows above as well as below, so no back-substitution is
                // needed; zero factors are skipped because they would change nothing.
                for (int r = 0; r < n; r++)
                {
                    double factor = a[r, c];
                    if (r == c || factor == 0) continue;
                    for (int j = 0; j < n; j++)
                    {
                        a[r, j] -= factor * a[c, j];
                        inverse[r, j] -= factor * inverse[c, j];
                    }
                }
            }
            return inverse;
        }

        public static Matrix Multiply(Matrix left, Matrix right)
        {
            if (left.ColumnCount != right.RowCount)
                throw new ArgumentException("The left matrix must have as many columns as the right one has rows.");
            var result = new Matrix(left.RowCount, right.ColumnCount);
            for (int i = 0; i < left.RowCount; i++)
                for (int j = 0; j < right.ColumnCount; j++)
                {
                    double sum = 0;
                    // Each result entry is the dot product of a left row and a right column.
                    for (int k = 0; k < left.ColumnCount; k++)
                        sum += left[i, k] * right[k, j];
                    result[i, j] = sum;
                }
            return result;
        }

        public static explicit operator Matrix(double[] column)
        {
            var result = new Matrix(column.Length, 1);
            for (int i = 0; i < column.Length; i++)
                result[i, 0] = column[i];
            return result;
        }

        /// <summary>The values row by row; for a one-column matrix, its column.</summary>
        public static explicit operator double[](Matrix matrix)
        {
            var result = new double[matrix.RowCount * matrix.ColumnCount];
            // BlockCopy copies bytes straight from the rectangular array's row-major storage,
            // hence the sizeof(double) factor. A 2×3 matrix yields row 0 followed by row 1, six
            // values in total.
            Buffer.BlockCopy(matrix._values, 0, result, 0, result.Length * sizeof(double));
            return result;
        }
    }
}
