/*
 * Turns a Trimble grid's packed integer cells into usable elevations: the mask flags every cell
 * whose raw value is not NONE, and the grid array keeps only those flagged values, scaled by the
 * field's unit system, in row-major order. Both are built lazily on first read and then cached.
 * DoubleGrid walks the same order to rebuild a full column-by-row array, filling unflagged cells
 * with the null value.
 */
using System;
using System.Collections;
using TrimbleDotGpsLib.Trimble;
using CommonLib.HelperCode;

namespace TrimbleDotGpsLib
{
    public class GridHelper
    {
        /// <summary>
        /// Raw cell value meaning "no elevation"; only cells equal to it are left out of the mask.
        /// </summary>
        private const Int16 NONE = -0x8000; // 0b1000_0000_0000_0000; // -32_768. 'None' would be more CS-conventional, but using NONE for consistency with C++ & Java code.
        private BitArray _mask;
        private float[] _gridArray;

        public GridHelper(Grid grid, Int32[] gridData, Field field)
        {
            Grid = grid;
            GridData = gridData;
            Field = field;
            ColumnCount = grid.ColumnCount;
            RowCount = grid.RowCount;
        }

        public Int32 RowCount { get; set; }

        public Int32 ColumnCount { get; set; }

        public BitArray Mask
        {
            get
            {
                if (_mask == null)
                {
                    _mask = new BitArray((Int32)Grid.num_points);

                    for (int y = 0; y < RowCount; y++)
                    {
                        for (int x = 0; x < ColumnCount; x++)
                        {
                            // Cells are row-major, and the BitArray length comes from
                            // Grid.num_points, so it must cover RowCount * ColumnCount or this
                            // indexing throws.
                            _mask[(y * ColumnCount) + x] =
                                GridData[(y * ColumnCount) + x] != NONE;
                        }
                    }
                }
                return _mask;
            }
        }
        public Field Field { get; }

        public Grid Grid { get; }

        public Int32[] GridData { get; }

        public float[] GridArray
        {
            get
            {
                if (_gridArray == null)
                {
                    bool isMetric = (Field.IsMetric);
                    int j1 = 0;
                    _gridArray = new float[BitArrayExtensions.CountSetBits(Mask)];
                    for (int i1 = 0; i1 < Mask.Count; i1++)
                    {
                        if (Mask[i1])
                        {
                            // Metric raw 400 gives 1.0, otherwise raw 100 gives 1.0; values are
                            // packed densely, so j1 lags i1 after the first empty cell.
                            _gridArray[j1] = isMetric ? GridData[i1] * 0.0025f : GridData[i1] * 0.01f;
                            j1++;
                        }
                    }
                }
                return _gridArray;
            }
        }

        public double[,] DoubleGrid(double masterAlt, double scale, 
            double nullValue = double.MaxValue)
        {
            var doubleGrid = new double[ColumnCount, RowCount];
            int j = 0;
            for (int i = 0; i < RowCount; i++)
            {
                for (int k = 0; k < ColumnCount; k++)
                {
                    if (Mask[i * ColumnCount + k])
                    {
                        // j advances only on set bits, in the order GridArray was filled, keeping
                        // them aligned; row i is stored at RowCount - i - 1, so with 3 rows, data
                        // row 0 lands at index 2.
                        doubleGrid[k, RowCount - i - 1] = (masterAlt + GridArray[j]) * scale;
                        j++;
                    }
                    else
                    {
                        doubleGrid[k, RowCount - i - 1] = nullValue;
                    }
                }
            }

            return doubleGrid;
        }
    }
}
