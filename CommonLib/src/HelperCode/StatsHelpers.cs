/*
 * Small numeric helpers that count repeated values, widen a grid to double and pick a rounded axis
 * step.
 */
namespace CommonLib.HelperCode {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    public static class StatsHelpers {
        /// <summary>
        /// Returns null for a null list, and otherwise maps each distinct value to the number of
        /// times it occurs.
        /// </summary>
        public static Dictionary<T, int> GetValueCounts<T>(List<T> list) {
            Dictionary<T, int> dict = null;
            if (list != null) {
                dict = new Dictionary<T, int>();
                foreach (T val in list) {
                    if (dict.ContainsKey(val)) {
                        dict[val] = dict[val] + 1;
                    } else {
                        dict.Add(val, 1);
                    }
                }
            }

            return dict;
        }

        public static double[,] ToDoubleGrid<T>(T[,] grid) where T : struct {
            int rows = grid.GetLength(0);
            int cols = grid.GetLength(1);
            double[,] newGrid = new double[rows, cols];

            for (int row = 0; row < rows; row++) {
                for (int col = 0; col < cols; col++) {
                    newGrid[row, col] = Convert.ToDouble(grid[row, col]);
                }
            }

            return newGrid;
        }

        /// <summary>
        /// Rounds range/targetSteps up to 1, 2, 5 or 10 times a power of ten. Example: range 37
        /// with 5 steps gives 7.4, scale 1 and rstep 7.4, so the step is 10. A zero range gives
        /// scale 0 and returns 0.
        /// </summary>
        public static double CalculateStepSize(double range, int targetSteps) {
            // use a positive range
            range = Math.Abs(range);

            double stepSize = range / Math.Max(1, Math.Abs(targetSteps));

            // determine the scale (nearest integer exponent of 10 <= lg(rawStep)
            double tscale = Math.Floor(Math.Log10(stepSize));
            double scale = Math.Pow(10, tscale);
            double rstep = scale == 0 ? 0 : stepSize / scale;

            // make nice from 1 to 10
            if (rstep > 5) {
                rstep = 10;
            } else if (rstep > 2) {
                rstep = 5;
            } else if (rstep > 1) {
                rstep = 2;
            } else {
                // Reached when rstep is at most 1, as for an exact power of ten or a zero range.
                // In that case rstep is kept as it is.
                if (Debugger.IsAttached) {
                    Debugger.Break();
                }
            }

            return rstep * scale;
        }
    }
}
