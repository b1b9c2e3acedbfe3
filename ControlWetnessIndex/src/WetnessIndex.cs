/*
 * Computes a topographic wetness index, or a log catchment area, for an elevation grid indexed
 * [col, row]. Every valid cell starts with one unit of area. Cells are visited from highest to
 * lowest, and each sloping cell adds its accumulated area to one or two neighbours chosen by a
 * direction angle in degrees. Area and radian slope then give ln(area / tan(slope)), and cells
 * with a zero tangent end up at the grid's maximum.
 */
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ControlWetnessIndex
{
    public class WetnessIndex
    {
		private static int[]    DX                  = new int[] { -1,  0,  1, -1, 1, -1, 0, 1 };
		private static int[]    DY                  = new int[] { -1, -1, -1,  0, 0,  1, 1, 1 };
		private static double[] INFLOW_ANGLE_START  = new double[] { 0, 45, 90, 315, 135, 270, 225, 180};
		private static double[] INFLOW_ANGLE_END    = new double[] { 90, 135, 180, 45, 225, 360, 315, 270 };


		/// <summary>
		/// Returns a new grid the size of grid in which nullValue cells stay nullValue; with
		/// outputCatchmentArea set, each value is ln of the accumulated area instead.
		/// </summary>
		public static double[,] GetWetnessIndex(double[,] grid, double nullValue, bool outputCatchmentArea = false)
		{
			int cols = grid.GetUpperBound(0) + 1;
			int rows = grid.GetUpperBound(1) + 1;
			// Passed to the slope call and later read by DistributeAccumulation as each cell's
			// flow direction in degrees.
			var gridValid = MapLib.GridHelpers.InitializeGridWithValue<double>(cols, rows, nullValue);
			var gridValidNew = MapLib.GridHelpers.InitializeGridWithValue<double>(cols, rows, nullValue);
            // One unit of area per cell, so an accumulated value counts the cell itself plus the
            // shares passed into it.
            var result = MapLib.GridHelpers.InitializeGridWithValue<double>(cols, rows, 1.0);

            var slopes = ElevationLayerVariables.GetUnitSlopeGridInRadians(grid, nullValue, gridValid, false, false, false);
            var list = new List<Cell>(cols * rows);

            for (int row = 0; row < rows; row++) {
                for (int col = 0; col < cols; col++) {
					double height = grid[col, row];
					if (height != nullValue) {
                        list.Add(new Cell {
                            X = col,
                            Y = row,
                            Height = (float)height
                        });
                    }
                    else {
                        // Null cells never enter the list, and DistributeAccumulation adds nothing
                        // to a null target.
                        result[col, row] = nullValue;
                    }
                }
            }


            // Sort cells by height, lowest to largest
            list.Sort();

            // From largest to lowest
            for (int k = list.Count - 1; k >= 0; k--) {                
                // Going from the highest cell down means any higher cell that feeds this one has
                // already added its share; equal heights sort in no set order.
                Cell cell = list[k];

                // Skip flat cells
                if (slopes[cell.X, cell.Y] > 0) {
                    DistributeAccumulation(grid, result, gridValid, cell.X, cell.Y, nullValue);
                }
            }

            // Compute WI
            Parallel.For(0, rows, row => {
                // Each iteration reads and writes only its own row, so parallel rows never share a
                // cell.
                for (int col = 0; col < cols; col++) {

                    // Save
                    double area = result[col, row];
                    double slope = slopes[col, row];

                    if (outputCatchmentArea) {

                        // Natural log of area
                        if (area != nullValue)
                            result[col, row] = Math.Log(area);

                    } else if (area != nullValue && slope != nullValue) {

                        // The slope comes in radians; a slope of 45 degrees gives tan = 1, so
                        // WI = ln(area).
                        double tanSlope = Math.Tan(slope);
                        // Example: area 10 with tan(slope) 0.5 gives ln(20) ≈ 3.00; a zero tangent
                        // is marked -1 for the pass below.
                        double wi = (tanSlope != 0) ? Math.Log(area / tanSlope) : -1;

                        result[col, row] = wi;

                    }
                }
            });


            DataStatistics stats = new DataStatistics(result, nullValue);
            double max = stats.Maximum;
            Parallel.For(0, rows, row => {
                for (int col = 0; col < cols; col++) {
                    // Cells whose slope tangent was zero take the grid maximum, so flat ground
                    // shows the highest value.
                    if(result[col, row] == -1) {
                        result[col, row] = max;
                    }
                }
            });

            return result;
		}
	


        /// <summary>
        /// Adds a cell's current area to the neighbours on either side of its direction angle,
        /// split linearly by angle; the source cell keeps its own value.
        /// </summary>
        private static void DistributeAccumulation(double[,] grid, double[,] output, double[,] gridValid, int col, int row, double nullValue)
        {
            double area = output[col, row];
            if (area == nullValue || area == 0) {
                return;
            }


            double angle = gridValid[col, row];
            // A negative or null angle gives no direction, so nothing flows out.
            if (angle < 0 || angle == nullValue) {
                return;
            }

            double ratio1 = 0;
            double ratio2 = 0;
            int dax1=0, day1=0, dax2=0, day2=0;

			// Each 45 degree sector names two neighbours; angle 0 points to col + 1, 90 to row +
			// 1, 180 to col - 1 and 270 to row - 1.
			if (angle >= 0 && angle < 45) {
                // Linear split across the sector. The value set here is the share of neighbour 2,
                // at the sector's start angle, and is swapped below: an angle of 30 gives 1/3 to
                // neighbour 2 (at 0 degrees) and ratio1 = 2/3 to neighbour 1 (at 45 degrees).
                ratio1 = (45 - angle) / 45;
                dax1 = 1;
                day1 = 1;
                dax2 = 1;
                day2 = 0;
            }
            else if (angle >= 45 && angle < 90) {
                ratio1 = (90 - angle) / 45;
                dax1 = 0;
                day1 = 1;
                dax2 = 1;
                day2 = 1;
            }
            else if (angle >= 90 && angle < 135) {
                ratio1 = (135 - angle) / 45;
                dax1 = -1;
                day1 = 1;
                dax2 = 0;
                day2 = 1;
            }
            else if (angle >= 135 && angle < 180) {
                ratio1 = (180 - angle) / 45;
                dax1 = -1;
                day1 = 0;
                dax2 = -1;
                day2 = 1;
            }
            else if (angle >= 180 && angle < 225) {
                ratio1 = (225 - angle) / 45;
                dax1 = -1;
                day1 = -1;
                dax2 = -1;
                day2 = 0;
            }
            else if (angle >= 225 && angle < 270) {
                ratio1 = (270 - angle) / 45;
                dax1 = 0;
                day1 = -1;
                dax2 = -1;
                day2 = -1;
            }
            else if (angle >= 270 && angle < 315) {
                ratio1 = (315 - angle) / 45;
                dax1 = 1;
                day1 = -1;
                dax2 = 0;
                day2 = -1;
            }
            else if (angle >= 315 && angle <= 360) {
                ratio1 = (360 - angle) / 45;
                dax1 = 1;
                day1 = 0;
                dax2 = 1;
                day2 = -1;
            }
            // After the swap the shares sum to 1: an angle of 60 gives 2/3 to the diagonal (1, 1)
            // and 1/3 to (0, 1).
            ratio2 = ratio1;
            ratio1 = 1 - ratio2;
			int cx1 = col + dax1;
			int cy1 = row + day1;
            int cx2 = col + dax2;
            int cy2 = row + day2;

            int cols = grid.GetUpperBound(0) + 1;
            int rows = grid.GetUpperBound(1) + 1;

            // A share bound for a cell off the grid or holding nullValue is dropped, not
            // redirected.
            if (cx1 >= 0 && cx1 < cols && cy1 >= 0 && cy1 < rows && ratio1 > 0 && output[cx1, cy1] != nullValue) {
                output[cx1, cy1] += area * ratio1;
            }
            if (cx2 >= 0 && cx2 < cols && cy2 >= 0 && cy2 < rows && ratio2 > 0 && output[cx2, cy2] != nullValue)
                output[cx2, cy2] += area * ratio2;
        }
    }
}
