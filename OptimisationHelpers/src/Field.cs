using System.Collections.Generic;

namespace OptimisationHelpers
{
    /// <summary>
    /// A grid of heights in [row, col] with its pixel sizes. A cell holding NullValue has no height.
    /// </summary>
    public class Field
    {
        public Field(double[,] grid, double pixelSizeX, double pixelSizeY, double nullValue)
        {
            Elevations = grid;
            PixelSizeX = pixelSizeX;
            PixelSizeY = pixelSizeY;
            NullValue = nullValue;
        }

        public double[,] Elevations { get; }
        public double PixelSizeX { get; }
        public double PixelSizeY { get; }
        public double NullValue { get; }
        public int Rows => Elevations.GetLength(0);
        public int Cols => Elevations.GetLength(1);

        public double? this[int row, int col]
        {
            get
            {
                var value = Elevations[row, col];
                return value == NullValue ? (double?)null : value;
            }
            set => Elevations[row, col] = value ?? NullValue;
        }

        public static Field MakeFlatField(int rows, int cols, double? value, double pixelSizeX, double pixelSizeY, double nullValue)
        {
            var grid = new double[rows, cols];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    grid[i, j] = value ?? nullValue;
            return new Field(grid, pixelSizeX, pixelSizeY, nullValue);
        }

        /// <summary>
        /// Turns a solution vector back into the change in height of each cell: a fixed cell changes to its fixed
        /// height, a cut column lowers its cell and a fill column raises it. Cells without height get the null value.
        /// </summary>
        public static double[,] ConstructCutFill(double[] solution, List<(OmniVarType vType, int row, int col)> index, Field fixedPixels, Field field)
        {
            var result = new double[field.Rows, field.Cols];
            for (int i = 0; i < field.Rows; i++)
                for (int j = 0; j < field.Cols; j++)
                {
                    var height = field[i, j];
                    var fixedHeight = fixedPixels?[i, j];
                    result[i, j] = height == null ? field.NullValue : (fixedHeight - height.Value) ?? 0;
                }
            for (int k = 0; k < index.Count; k++)
            {
                var (vType, row, col) = index[k];
                result[row, col] += vType == OmniVarType.cut ? -solution[k] : solution[k];
            }
            return result;
        }
    }
}
