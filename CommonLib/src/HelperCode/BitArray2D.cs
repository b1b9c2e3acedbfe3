using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// A "2D" bit array. Internally it is a simple 1D BitArray whose index is translated.
    /// </summary>
    public class BitArray2D : IEnumerable<BitArray2D.XYValue>
    {
        /// <summary>
        /// Chooses the 1D layout: true means index = x * SizeY + y. Changing it after filling
        /// reinterprets the existing bits.
        /// </summary>
        public bool IsYMajor = true;

        public struct XYValue
        {
            public int X { get; }
            public int Y { get; }
            public bool Value { get; }

            public XYValue(int x, int y, bool value)
            {
                X = x;
                Y = y;
                Value = value;
            }
        }

        /// <exception cref="ArgumentOutOfRangeException">You tried to write to outside the bounds of this 2D array.</exception>
        public bool this[int rowX, int colY]
        {
            get
            {
                CheckIndicesWithinBounds(rowX, colY);
                return BitArray[getIndex(rowX, colY)];
            }
            set
            {
                CheckIndicesWithinBounds(rowX, colY);
                BitArray.Set(getIndex(rowX, colY), value);
            }
        }

        public bool this[Point<int> point]
        {
            get
            {
                CheckIndicesWithinBounds(point.X, point.Y);
                return BitArray[getIndex(point.X, point.Y)];
            }
            set
            {
                CheckIndicesWithinBounds(point.X, point.Y);
                BitArray.Set(getIndex(point.X, point.Y), value);
            }
        }

        /// <summary>
        /// This function throws an exception if the given indices are outside the bounds of this 2D array.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public void CheckIndicesWithinBounds(int x, int y)
        {
            // Must run before getIndex, since an out-of-range x or y can still map to a valid flat
            // index and silently hit another cell.
            if (x >= SizeX || y >= SizeY || x < 0 || y < 0)
                throw new ArgumentOutOfRangeException();
        }

        private int getIndex(int rowX, int colY)
        {
            // For a 3x4 grid, (2,1) maps to 2*4+1 = 9 when Y-major and 1*3+2 = 5 otherwise.
            if (IsYMajor)
                return rowX * SizeY + colY;
            else return colY * SizeX + rowX;
        }

        public BitArray2D(int xSize, int ySize, bool IsYMajorOrdered = true)
        {
            // xSize * ySize is not checked for overflow or negative values; BitArray rejects a
            // negative length.
            BitArray = new BitArray(xSize * ySize);
            SizeX = xSize;
            SizeY = ySize;
            IsYMajor = IsYMajorOrdered;
        }

        /// <exception cref="ArgumentOutOfRangeException">The actual size of the preexisting bit array doesn't match the given sizes for both dimensions.</exception>
        public BitArray2D(int xSize, int ySize, BitArray preexisting, bool IsYMajorOrdered = true)
        {
            // The preexisting array is kept by reference, so later writes through this object also
            // change it.
            if (preexisting.Length != xSize * ySize)
                throw new ArgumentOutOfRangeException(
                    "The given bit array doesn't have the correct length (columns x rows)");
            BitArray = preexisting;
            SizeX = xSize;
            SizeY = ySize;
            IsYMajor = IsYMajorOrdered;
        }
        // IEnumerable functions

        public IEnumerable<XYValue> AllValues
        {
            get
            {
                // Always yields x-outer, y-inner, whatever the storage order.
                for (var x = 0; x < SizeX; x++)
                for (var y = 0; y < SizeY; y++)
                    yield return new XYValue(x, y, this[x, y]);
            }
        }

        public IEnumerator<XYValue> GetEnumerator()
        {
            return AllValues.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return AllValues.GetEnumerator();
        }

        // End of IEnumerable

        public BitArray BitArray { get; }
        public int SizeX { get; }
        public int SizeY { get; }

        public BitArray2D And(BitArray2D value)
        {
            // Combines in place and returns this, so the argument must have the same length;
            // BitArray.And throws otherwise. Ordering flags are not compared.
            BitArray.And(value.BitArray);
            return this;
        }

        /// <summary>
        ///     Calculates the index of a column/row 2D array cast to a 1D array that's in row major order.
        /// </summary>
        /// <param name="numColumns">The number of columns.</param>
        /// <param name="numRows">The number of rows.</param>
        /// <param name="columnIndex">The X axis index.</param>
        /// <param name="rowIndex">The Y axis index.</param>
        public static uint GetRowMajorOrderIndex(int numColumns, int numRows, int columnIndex, int rowIndex)
        {
            // Throws a plain Exception, not ArgumentOutOfRangeException, so callers catching the
            // latter will miss it.
            if (columnIndex < 0 || columnIndex > numColumns - 1 || rowIndex < 0 || rowIndex > numRows - 1)
                throw new Exception("GetRowMajorOrderIndex Error: Your column or row index is out of bounds." +
                                    Environment.NewLine + Environment.NewLine +
                                    "numColumns: " + numColumns + Environment.NewLine +
                                    "numRows: " + numRows + Environment.NewLine +
                                    "columnIndex: " + columnIndex + Environment.NewLine +
                                    "rowIndex: " + rowIndex
                );

            return GetRowMajorOrderIndexWithoutBoundsChecks(numColumns, columnIndex, rowIndex);
        }

        /// <summary>
        ///     Calculates the index of a column/row 2D array cast to a 1D array that's in row major order. Unsafe version: no
        ///     bounds checking.
        /// </summary>
        /// <param name="numColumns">The number of columns.</param>
        /// <param name="columnIndex">The X axis index.</param>
        /// <param name="rowIndex">The Y axis index.</param>
        /// <remarks>Ensure the given indices are in bounds for the given lengths.</remarks>
        public static uint GetRowMajorOrderIndexWithoutBoundsChecks(int numColumns, int columnIndex, int rowIndex)
        {
            // Convert.ToUInt32 throws OverflowException if the product goes negative from int
            // overflow or negative inputs.
            return Convert.ToUInt32((rowIndex * numColumns) + columnIndex);
        }

        public string ToCsv(char separator = ',', bool headers = true, bool showFalse = false)
        {
            string cellString(int x, int y)
            {
                if (this[x, y])
                    return "T";
                if (showFalse)
                    return "F";
                return "";
            }

            var b = new StringBuilder();
            if (headers)
            {
                b.Append("Nb").Append(separator);
                // The last header and last cell are written outside the loop to avoid a trailing
                // separator; with SizeX of 0 this writes -1 and the cell call throws.
                for (var x = 0; x < SizeX - 1; x++)
                    b.Append(x).Append(separator);
                b.Append(SizeX - 1);
                b.AppendLine();
            }

            // Each CSV row is one y value and each column one x, so the output is transposed
            // relative to AllValues order.
            for (var y = 0; y < SizeY; y++)
            {
                if (headers)
                    b.Append(y).Append(separator);

                for (var x = 0; x < SizeX - 1; x++)
                    b.Append(cellString(x, y)).Append(separator);
                b.Append(cellString(SizeX - 1, y));
                b.AppendLine();
            }

            return b.ToString();
        }
    }
}
