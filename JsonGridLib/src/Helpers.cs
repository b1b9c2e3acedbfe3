using CommonLib.HelperCode;
using MapLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace JsonGridLib
{
    /// <summary>
    /// Grids here are indexed [column, row], and every walk goes row by row, columns fastest, to
    /// match the file layout.
    /// </summary>
    public class Helpers
    {
        /// <summary>
        /// Skipped null cells leave no separator behind them, so columns no longer line up unless
        /// includeNulls is set.
        /// </summary>
        public static string SerializeGridToString(double[,] grid, string columSeparator, string rowSeparator, double nullValue,
                                                    int precision = -1, bool includeNulls = false, double storedNullValue = double.NaN)
        {
            var cols = grid.GetLength(0);
            var rows = grid.GetLength(1);

            // The null marker is written with the invariant culture, and the default NaN gives
            // the text "NaN".
            var storedNullValueString = storedNullValue.ToString(CultureInfo.InvariantCulture);

            var buffer = new StringBuilder();

            for (var r = 0; r < rows; r++)
            {
                var sb = new StringBuilder();
                for (int c = 0; c < cols; c++)
                {
                    // Cells are compared with ==, so a NaN nullValue never matches and no cell is
                    // treated as null.
                    if (grid[c, r] == nullValue)
                    {
                        if (includeNulls)
                        {
                            sb.Append(storedNullValueString);
                            if (c < cols - 1) { sb.Append(columSeparator); }
                        }
                        continue;
                    }
                    // Without rounding, values keep the full default ToString text, written with
                    // the invariant culture.
                    sb.Append(precision >= 0 ? Math.Round(grid[c, r], precision, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) : grid[c, r].ToString(CultureInfo.InvariantCulture));
                    if (c < cols - 1) { sb.Append(columSeparator); }
                }
                // Trim removes the separator left after the last column when that column was a
                // skipped null, provided the separator is whitespace.
                buffer.Append(sb.ToString().Trim());
                if (r < rows - 1) { buffer.Append(rowSeparator); }
            }

            return buffer.ToString().Trim();
        }

        /// <summary>
        /// Flattens a 2d array into a 1d array writing out column by column and then row by row.
        /// Null cells are skipped, or written out as the storedNullValue when includeNulls is set.
        /// </summary>
        /// <param name="precision">Negative values are not honored for rounding.</param>
        public static double[] FlattenGrid(double[,] grid, double nullValue, int precision = -1, bool includeNulls = false, double storedNullValue = double.NaN)
        {
            var cols = grid.GetLength(0);
            var rows = grid.GetLength(1);

            var returnGrid = new List<double>(cols * rows);

            for (var r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (grid[c, r] == nullValue)
                    {
                        if (includeNulls)
                        {
                            // With includeNulls the output keeps one entry per cell, which is what
                            // the reader's unmasked path requires.
                            returnGrid.Add(storedNullValue);
                        }
                        continue;
                    }
                    returnGrid.Add(precision >= 0 ? Math.Round(grid[c, r], precision, MidpointRounding.AwayFromZero) : grid[c, r]);
                }
            }

            return returnGrid.ToArray();
        }

        /// <summary>
        /// Returns one '0' or '1' per cell in row-major order, matching the order of the values
        /// FlattenGrid leaves out.
        /// </summary>
        public static string GetNonNullBitmaskFromGrid(double[,] grid, double nullValue)
        {
            var cols = grid.GetLength(0);
            var rows = grid.GetLength(1);

            //initialize it with the capacity
            var mask = new StringBuilder(cols * rows);

            for (var r = 0; r < rows; r++)
            {
                for (var c = 0; c < cols; c++)
                {
                    mask.Append(grid[c, r] == nullValue ? "0" : "1");
                }
            }

            return mask.ToString();
        }
    }
}
