/*
 * Static helpers for rasters held as double[,] arrays indexed [column, row], where row 0 is the
 * top (largest Y) of the envelope and a caller-chosen null value marks empty cells. The methods
 * convert between row-major cell indices, cells and world coordinates. On top of those conversions
 * they provide cell arithmetic, value replacement, smoothing, edge and zone extraction,
 * nearest-edge filling through a TwoDTree of edge cells, resampling, downsampling, text
 * serialization and cut/fill sums. Most methods return a new grid, usually pre-filled with the
 * null value through InitializeGridWithValue so that skipped cells stay null. The InPlace and
 * ReplaceIf* methods, RoundGridValues, ReplaceValuesInPlace and CreepGridInPlaceBySinglePixel
 * write into the array they are given, and most parallel loops split the work by column so each
 * iteration writes only its own column.
 */
using CommonLib.HelperCode;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using TwoDTree.Double;

namespace MapLib
{
	public static class GridHelpers
	{
		/// <summary>
		/// Paired offsets listing the eight neighbours of a cell, excluding (0,0); GetAllNeighbors
		/// reads XOFFSET[i] with YOFFSET[i], so it yields neighbours column by column from the
		/// left: (-1,-1), (-1,0), (-1,1), (0,-1), (0,1), (1,-1), (1,0), (1,1).
		/// </summary>
		private static readonly int[] XOFFSET = { -1, -1, -1, 0, 0, 1, 1, 1 };
		private static readonly int[] YOFFSET = { -1, 0, 1, -1, 1, -1, 0, 1 };

		/// <summary>
		/// Decodes a row-major index (index = y * numColumns + x) into a cell. For example, 4
		/// columns and index 9 give y = floor(9 / 4) = 2 and x = 9 - 2 * 4 = 1. An index that is
		/// not below numColumns * numRows throws, and the message lists all three inputs.
		/// </summary>
		public static Point<int> GetRowMajorOrderPoint(this int numColumns, int numRows, uint pointIndex)
		{
			if (pointIndex >= numColumns * numRows) { throw new Exception("GetRowMajorOrderPoint Error: Your point index is out of bounds." + Environment.NewLine + Environment.NewLine + "numColumns: " + numColumns.ToString() + Environment.NewLine + "numRows: " + numRows.ToString() + Environment.NewLine + "pointIndex: " + pointIndex.ToString()); }
			int y = (int)Math.Floor(pointIndex / (double)numColumns);
			return new Point<int>((int)(pointIndex - y * numColumns), y);
		}

		/// <summary>
		/// Same decoding without the range test, so an index past the last cell yields a row at or
		/// beyond numRows; numRows itself is never read. Callers must keep the index below
		/// numColumns * numRows.
		/// </summary>
		public static Point<int> GetRowMajorOrderPointWithoutBoundsChecks(int numColumns, int numRows, uint pointIndex)
		{
			int y = (int)Math.Floor(pointIndex / (double)numColumns);
			return new Point<int>((int)(pointIndex - y * numColumns), y);
		}
		/// <summary>
		/// Signed overload of the unchecked decoding; a negative index floors to a negative row,
		/// e.g. index -1 with 4 columns gives (3, -1).
		/// </summary>
		public static Point<int> GetRowMajorOrderPointWithoutBoundsChecks(int numColumns, int numRows, int pointIndex)
		{
			int y = (int)Math.Floor(pointIndex / (double)numColumns);
			return new Point<int>(pointIndex - y * numColumns, y);
		}
		/// <summary>
		/// Forwards its arguments unchanged to BitArray2D.GetRowMajorOrderIndex.
		/// </summary>
		[Obsolete("Moved to BitArray2D.GetRowMajorOrderIndex to encourage it's use")]
		public static uint GetRowMajorOrderIndex(int numColumns, int numRows, int columnIndex, int rowIndex)
		{
			return BitArray2D.GetRowMajorOrderIndex(numColumns, numRows, columnIndex, rowIndex);
		}
		/// <summary>
		/// Forwards unchanged to BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks; numRows is
		/// not needed because no range test is made.
		/// </summary>
		[Obsolete("Moved to BitArray2D.GetRowMajorOrderIndex to encourage it's use")]
		public static uint GetRowMajorOrderIndexWithoutBoundsChecks(int numColumns, int columnIndex, int rowIndex)
		{
			return BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(numColumns, columnIndex, rowIndex);
		}

		/// <summary>
		/// Reads the cell named by a row-major index, taking GetLength(0) as the column count, so
		/// an index outside the grid throws from GetRowMajorOrderPoint. The test is exact ==, under
		/// which a NaN null value never reports a cell as null.
		/// </summary>
		public static bool GridCellIsNull(double[,] grid, double nullValue, uint pointIndex)
		{
			Point<int> point = GetRowMajorOrderPoint(grid.GetLength(0), grid.GetLength(1), pointIndex);
			return (grid[point.X, point.Y] == nullValue);
		}

		/// <summary>
		/// Maps a world point to a [column, row] cell of a grid spread evenly over the envelope,
		/// with rows counted down from the top edge Y + Height. Math.Round with no mode rounds
		/// halves to even, so subtracting half a cell and rounding picks the containing cell. For
		/// example, X = 100, Width = 40 and 4 columns give 10-unit cells, and x = 127 gives (127 -
		/// 100 - 5) / 10 = 2.2, which is column 2. Points outside the envelope give negative or
		/// too-large indices with no clamping.
		/// </summary>
		public static Point<int> GetGridLocation<T>(this Rect envelope, T[,] grid, Point utmLocation)
		{
			double cellWidth = envelope.Width / grid.GetLength(0);
			double cellHeight = envelope.Height / grid.GetLength(1);
			// The right edge is pinned to the last column because the formula would give (140 -
			// 100 - 5) / 10 = 3.5 in the example above, which rounds to the even 4 and falls one
			// past the grid.
			int x = (utmLocation.X == envelope.X + envelope.Width) ? grid.GetLength(0) - 1 : (int)Math.Round((utmLocation.X - envelope.X - (cellWidth / 2d)) / cellWidth, 0);
			// The bottom edge (envelope.Y) is pinned to the last row for the same reason: the
			// formula would give rowCount - 0.5 there, which can round up to rowCount.
			int y = (utmLocation.Y == envelope.Y) ? grid.GetLength(1) - 1 : (int)Math.Round(((envelope.Y + envelope.Height) - utmLocation.Y - (cellHeight / 2d)) / cellHeight, 0);
			return new Point<int>(x, y);
		}

		/// <summary>
		/// Same mapping as the grid overload, but the column and row counts come from envelope size
		/// divided by pixelSize. Those counts are used only for the pinned right and bottom edges,
		/// and Convert.ToInt32 rounds a fractional count to the nearest integer.
		/// </summary>
		public static Point<int> GetGridLocation(this Rect envelope, double pixelSize, Point utmLocation)
		{
			int columns = Convert.ToInt32(envelope.Width / pixelSize);
			int rows = Convert.ToInt32(envelope.Height / pixelSize);
			int x = (utmLocation.X == envelope.X + envelope.Width) ? columns - 1 : (int)Math.Round((utmLocation.X - envelope.X - (pixelSize / 2d)) / pixelSize, 0);
			int y = (utmLocation.Y == envelope.Y) ? rows - 1 : (int)Math.Round(((envelope.Y + envelope.Height) - utmLocation.Y - (pixelSize / 2d)) / pixelSize, 0);
			return new Point<int>(x, y);
		}

		/// <summary>
		/// Returns nullValue instead of throwing when the point maps outside the grid; nullValue
		/// defaults to default(T), e.g. 0 for double.
		/// </summary>
		public static T GetGridValue<T>(Rect envelope, T[,] grid, Point utmLocation, T nullValue = default(T))
		{
			Point<int> point = GetGridLocation<T>(envelope, grid, utmLocation);
			if (!IsInbounds(grid, point)) { return nullValue; }
			return grid[point.X, point.Y];
		}

		/// <summary>
		/// Double-coordinate bounds test: any X in [0, columns - 1] passes, fractions included, so
		/// 2.7 passes in a 3-column grid while -0.1 and 2.1 fail.
		/// </summary>
		public static bool IsInbounds<T>(T[,] grid, Point point)
		{
			if (point.X < 0d || point.Y < 0d) { return false; }
			if (point.X > grid.GetLength(0) - 1 || point.Y > grid.GetLength(1) - 1) { return false; }
			return true;
		}
		/// <summary>
		/// False when either grid is null; otherwise compares only the two dimensions, not
		/// contents.
		/// </summary>
		public static bool AreGridsSameSize(double[,] grid1, double[,] grid2)
		{ return grid1 != null && grid2 != null && grid1.GetLength(0) == grid2.GetLength(0) && grid1.GetLength(1) == grid2.GetLength(1); }


		/// <summary>
		/// Integer bounds test used by GetGridValue and IsInBoundsAndNonNull.
		/// </summary>
		public static bool IsInbounds<T>(T[,] grid, Point<int> point)
		{
			if (point.X < 0 || point.Y < 0) { return false; }
			if (point.X > grid.GetLength(0) - 1 || point.Y > grid.GetLength(1) - 1) { return false; }
			return true;
		}

		/// <summary>
		/// Replaces each non-null cell with the mean of all cells that fall in its zone. A cell
		/// belongs to the first zone, in list order, whose Y is at least the cell value; only Y of
		/// each zone Point is read, so zones are expected in ascending Y. For example, zone Ys 10
		/// and 20 with values 5, 8, 15 and 25 give 6.5, 6.5, 15, and null for 25, which exceeds
		/// every zone. Null tests use CompareTo, which, unlike ==, treats NaN as equal to NaN, so a
		/// NaN null value is honoured here.
		/// </summary>
		public static double[,] QuantizeGrid(double[,] grid, double nullValue, List<Point> zones)
		{
			int rowCount = grid.GetLength(1);
			int columnCount = grid.GetLength(0);
			// Pre-filling with the null value keeps cells that match no zone, and null cells, null
			// in the output.
			double[,] newRasterGrid = InitializeGridWithValue(columnCount, rowCount, nullValue);
			List<DataStatistics> statsList = new List<DataStatistics>();
			// ConcurrentBag lets the parallel column workers add values for the same zone at once.
			List<ConcurrentBag<double>> valuesList = new List<ConcurrentBag<double>>();
			foreach (Point zone in zones)
			{
				valuesList.Add(new ConcurrentBag<double>());
				statsList.Add(new DataStatistics());
			}
			Parallel.For(0, columnCount, x =>
			{
				for (int y = 0; y < rowCount; y++)
				{
					double gridValue = grid[x, y];
					if (gridValue.CompareTo(nullValue) != 0)
					{
						for (int j = 0; j < zones.Count; j++)
						{
							if (gridValue <= zones[j].Y)
							{
								valuesList[j].Add(gridValue);
								// The zone index is parked in the output cell temporarily; the
								// third pass swaps it for that zone's mean.
								newRasterGrid[x, y] = j;
								break;
							}
						}
					}
				}
			});
			ConcurrentDictionary<int, double> meansList = new ConcurrentDictionary<int, double>();
			// Each iteration writes only statsList[i] and key i of meansList, so the zones can be
			// summarised in parallel.
			Parallel.For(0, zones.Count, i =>
			 {
				 statsList[i] = new DataStatistics(valuesList[i]);
				 meansList.TryAdd(i, statsList[i].Mean);
			 });
			Parallel.For(0, columnCount, x =>
			{
				for (int y = 0; y < rowCount; y++)
				{
					// This repeats the first pass's test, so exactly the cells that were given a
					// zone index are rewritten and unmatched cells keep the null value.
					if (grid[x, y].CompareTo(nullValue) == 0 || !zones.Any(zone => grid[x, y] <= zone.Y)) { continue; }
					else
					{
						newRasterGrid[x, y] = meansList[(int)newRasterGrid[x, y]];
					}
				}
			});
			return newRasterGrid;
		}

		/// <summary>
		/// Box-mean smoothing: each non-null cell becomes the mean of the non-null cells in a
		/// square window centred on it (see GetSmoothedGridValue), while null cells stay null. A
		/// kernelWidth of 1 or less returns the same array, not a copy.
		/// </summary>
		public static double[,] SmoothGrid(double[,] grid, double nullValue, int kernelWidth, ProgressChangedEventHandler progressEvent = null)
		{
			if (kernelWidth <= 1) { return grid; }
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			double[,] newGrid = InitializeGridWithValue(columnCount, rowCount, nullValue);
			int currentColumnCount = 0;
			int lastProgress = -1;
			Parallel.For(0, columnCount, x =>
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y] != nullValue) { newGrid[x, y] = GetSmoothedGridValue(grid, x, y, rowCount, columnCount, nullValue, kernelWidth); }
				}
				// Progress comes from the number of finished columns; the event fires only at
				// whole multiples of 5 percent above the last reported value, carrying the kernel
				// width in the user state text.
				int percentComplete = (int)Math.Round(100d * (++currentColumnCount) / columnCount, 0, MidpointRounding.AwayFromZero);
				if (percentComplete % 5 != 0 || percentComplete <= lastProgress) { return; }
				lastProgress = percentComplete;
				progressEvent?.Invoke(null, new ProgressChangedEventArgs(lastProgress, "SmoothGrid " + kernelWidth.ToString()));
			});
			return newGrid;
		}


		/// <summary>
		/// Sums target minus raw over cells that are non-null in targetGrid; only targetGrid is
		/// tested for nulls. Negative differences accumulate in cutVolume, which stays zero or
		/// negative, and positive ones in fillVolume. For example, differences -2, -1 and +3 give
		/// cut -3 and fill 3, so the ratio is 1.
		/// </summary>
		public static double CalculateCutFillRatio(double[,] rawGrid, double[,] targetGrid, double nullValue)
		{
			int columnCount = targetGrid.GetLength(0);
			int rowCount = targetGrid.GetLength(1);
			double difference;
			double currentValue;
			double cutVolume = 0d;
			double fillVolume = 0d;
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					currentValue = targetGrid[x, y];
					if (currentValue == nullValue) { continue; }
					difference = currentValue - rawGrid[x, y];
					if (difference < 0)
					{
						cutVolume += difference;
					}
					else if (difference > 0)
					{
						fillVolume += difference;
					}
				}
			}
			// Cut is never positive and fill never negative, so they are equal only when both are
			// zero; that case returns 1 rather than 0/0. Cut with no fill divides by zero and
			// Math.Abs turns the result into positive infinity.
			if (fillVolume == cutVolume) { return 1d; }
			return Math.Abs(cutVolume / fillVolume);
		}

		/// <summary>
		/// Replaces each interior non-null cell with the mean of itself and the non-null cells
		/// within pixel cells in both directions. The loops start at 1 and stop before the last
		/// index, so the outer ring of cells stays null in the result. A pixel value below 1
		/// returns the input array itself.
		/// </summary>
		public static double[,] GridSmoothingByAverage(double[,] grid, double nullValue, int pixel = 1)
		{
			if (pixel < 1) { return grid; }
			int xLength = grid.GetLength(0);
			int yLength = grid.GetLength(1);
			double[,] newGrid = InitializeGridWithValue(xLength, yLength, nullValue);
			double sumValue, currentValue;
			int countValue;
			for (int y = 1; y < yLength - 1; y++)
			{
				for (int x = 1; x < xLength - 1; x++)
				{
					currentValue = grid[x, y];
					sumValue = currentValue;
					countValue = 1;
					if (currentValue != nullValue)
					{
						for (int i = -pixel; i <= pixel; i++)
						{
							for (int j = -pixel; j <= pixel; j++)
							{
								if (i == 0 && j == 0) { continue; }
								int X = x + i;
								int Y = y + j;
								if (X < 0 || X >= xLength || Y < 0 || Y >= yLength) { continue; }
								if (grid[X, Y] == nullValue) { continue; }
								countValue++;
								// Running mean: after n values the mean is ((n - 1) * previous +
								// new) / n. For example, a centre of 4 with neighbours 6 and 8
								// gives (4 + 6) / 2 = 5, then (2 * 5 + 8) / 3 = 6.
								sumValue = ((countValue - 1) * sumValue + grid[X, Y]) / countValue;
							}
						}
						newGrid[x, y] = sumValue;
					}
				}
			}
			return newGrid;
		}

		/// <summary>
		/// Median of a non-empty array: it sorts a copy and averages the two middle entries, which
		/// are the same entry when the count is odd.
		/// </summary>
		static double median(double[] xs)
		{
			List<double> ys = xs.OrderBy(x => x).ToList();
			// For 4 values mid = 1.5, so the (int) casts pick indices 1 and (int)2.0 = 2; for 5
			// values mid = 2 and both picks are index 2.
			double mid = (ys.Count - 1) / 2.0;
			return (ys[(int)mid] + ys[(int)(mid + 0.5)]) / 2;
		}

		/// <summary>
		/// Median counterpart of GridSmoothingByAverage, with the same window, the same null
		/// skipping and the same null outer ring. Each window holds at least the centre value, so
		/// median never receives an empty array.
		/// </summary>
		public static double[,] GridSmoothingByMedian(double[,] grid, double nullValue, int pixel = 1)
		{
			if (pixel < 1) { return grid; }
			int xLength = grid.GetLength(0);
			int yLength = grid.GetLength(1);
			double[,] newGrid = InitializeGridWithValue(xLength, yLength, nullValue);

			for (int y = 1; y < yLength - 1; y++)
			{
				for (int x = 1; x < xLength - 1; x++)
				{
					if (grid[x, y] != nullValue)
					{
						List<double> neighbourPoints = new List<double> { grid[x, y] };       // start with the raw value
						for (int i = -pixel; i <= pixel; i++)
						{
							for (int j = -pixel; j <= pixel; j++)
							{
								if (i == 0 && j == 0) { continue; }
								int X = x + i;
								int Y = y + j;
								if (X < 0 || X >= xLength || Y < 0 || Y >= yLength) { continue; }
								if (grid[X, Y] == nullValue) { continue; }
								neighbourPoints.Add(grid[X, Y]);
							}
						}
						newGrid[x, y] = median(neighbourPoints.ToArray());
					}
				}
			}
			return newGrid;
		}

		/// <summary>
		/// Mean of the non-null cells in a kernelWidth-wide square centred on (x, y), with the
		/// window cropped at the grid edges. The window spans (kernelWidth - 1) / 2 cells each side
		/// in integer division, so 5 gives a 5x5 window and 4 gives 3x3. If every cell in the
		/// window is null the result is 0/0 = NaN; SmoothGrid calls this only for non-null centres,
		/// so it always has at least one value.
		/// </summary>
		public static double GetSmoothedGridValue(double[,] grid, int x, int y, int rowCount, int columnCount, double nullValue, int kernelWidth)
		{
			double sum = 0d;
			int totalNonNull = 0;
			int halfKernel = (kernelWidth - 1) / 2;
			int xStart = x - halfKernel;
			int yStart = y - halfKernel;
			int ixMax = x + halfKernel;
			int iyMax = y + halfKernel;
			for (int ix = xStart; ix <= ixMax; ix++)
			{
				if (ix >= 0 && ix < columnCount)
				{
					for (int iy = yStart; iy <= iyMax; iy++)
					{
						if (iy >= 0 && iy < rowCount)
						{
							if (grid[ix, iy] != nullValue)
							{
								sum += grid[ix, iy];
								totalNonNull++;
							}
						}
					}
				}
			}
			return sum / totalNonNull;
		}

		/// <summary>
		/// Feeds every non-null cell lying within kernelRadius of the centre into acc and returns
		/// acc's smoothed height at the centre. acc is shared across calls, so the Reset at the
		/// start is what keeps points from earlier calls out of this one.
		/// </summary>
		public static double GetTrendedGridValue(double[,] grid, int xCenter, int yCenter, int rowCount, int columnCount, Accumulator acc, double nullValue, double kernelRadius)
		{
			acc.Reset();
			// The box start truncates and the end uses Ceiling, both clamped to the grid, so the
			// box covers the circle. For example, centre 5 and radius 2.5 scan columns 2 to 8, and
			// the distance test then drops the corners.
			int xStart = Math.Max(0, (int)(xCenter - kernelRadius));
			int yStart = Math.Max(0, (int)(yCenter - kernelRadius));
			int ixMax = Math.Min(columnCount - 1, (int)Math.Ceiling(xCenter + kernelRadius));
			int iyMax = Math.Min(rowCount - 1, (int)Math.Ceiling(yCenter + kernelRadius));
			double radiusSquaredLimit = kernelRadius * kernelRadius;
			for (int ix = xStart; ix <= ixMax; ix++)
			{
				int diffXSquared = (ix - xCenter) * (ix - xCenter);
				for (int iy = yStart; iy <= iyMax; iy++)
				{
					if (grid[ix, iy] != nullValue)
					{
						// Squared distance against squared radius avoids a square root per cell.
						if (diffXSquared + ((iy - yCenter) * (iy - yCenter)) <= radiusSquaredLimit)
						{
							acc.AddPoint(ix, iy, grid[ix, iy]);
						}
					}
				}
			}
			return acc.SmoothedHeight(xCenter, yCenter);
		}

		/// <summary>
		/// Hollows out uniform regions: a non-null cell is nulled when all eight neighbours exist
		/// and hold exactly its value, so only region boundaries and the outermost ring survive.
		/// Tests read the untouched input while writes go to the copy, so nulling one cell never
		/// changes the outcome for its neighbours.
		/// </summary>
		public static double[,] SkeletonizeGrid(double[,] grid, double nullValue)
		{
			double[,] newGrid = new double[grid.GetLength(0), grid.GetLength(1)];
			// Buffer.BlockCopy counts bytes, hence Length * sizeof(double), and copies every cell
			// before the interior cells are nulled.
			Buffer.BlockCopy(grid, 0, newGrid, 0, grid.Length * sizeof(double));
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y] != nullValue && GridCellIsSurroundedByLikeCells(grid, columnCount, rowCount, x, y))
					{
						newGrid[x, y] = nullValue;
					}
				}
			}
			return newGrid;
		}

		/// <summary>
		/// Parallel form of SkeletonizeGrid with identical output, because every test reads the
		/// unmodified input grid and each column writes only its own cells of the copy.
		/// </summary>
		public static double[,] SkeletonizeGridParallel(double[,] grid, double nullValue)
		{
			double[,] newGrid = new double[grid.GetLength(0), grid.GetLength(1)];
			Buffer.BlockCopy(grid, 0, newGrid, 0, grid.Length * sizeof(double));
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			Parallel.For(0, columnCount, x =>
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y] != nullValue && GridCellIsSurroundedByLikeCells(grid, columnCount, rowCount, x, y))
					{
						newGrid[x, y] = nullValue;
					}
				}
			});
			return newGrid;
		}

		/// <summary>
		/// Keeps the outline of the non-null area: a non-null interior cell survives only if at
		/// least one of its eight neighbours is null. The loops skip the outermost ring, so
		/// non-null border cells always count as edges, and grids with fewer than 3 columns or rows
		/// come back as a plain copy. columnCount and rowCount must equal the grid's dimensions,
		/// because the copy moves grid.Length values into a columnCount by rowCount array.
		/// </summary>
		public static double[,] GetGridEdges(double[,] grid, int columnCount, int rowCount, double nullValue)
		{
			double[,] newGrid = new double[columnCount, rowCount];
			Buffer.BlockCopy(grid, 0, newGrid, 0, grid.Length * sizeof(double));
			if (columnCount > 2 && rowCount > 2)
			{
				Parallel.For(1, columnCount - 1, (x) =>
				{
					for (int y = 1; y < rowCount - 1; y++)
					{
						if (grid[x, y] != nullValue && !GridTouchesANullValueCell(grid, columnCount, rowCount, x, y, nullValue))
						{
							newGrid[x, y] = nullValue;
						}
					}
				});
			}
			return newGrid;
		}

		/// <summary>
		/// Builds a TwoDTree whose keys are the [column, row] positions of edge cells, as found by
		/// GetGridEdges, and whose values are the cell values. Nearest-edge lookups in the fill and
		/// erode methods below run against this tree.
		/// </summary>
		public static TwoDTree<double> GetKdTreeFromGridEdges(double[,] grid, int columnCount, int rowCount, double nullValue)
		{
			TwoDTree<double> kdTree = new TwoDTree<double>();
			grid = GetGridEdges(grid, columnCount, rowCount, nullValue);
			List<int> columns = new List<int>(Enumerable.Range(0, columnCount));
			List<int> rows = new List<int>(Enumerable.Range(0, rowCount));
			// The shuffled index lists make the nested loops insert the same set of edge cells in
			// a random order instead of sorted scan order.
			columns.Shuffle();
			rows.Shuffle();
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[columns[x], rows[y]] != nullValue)
					{
						kdTree.Insert(columns[x], rows[y], grid[columns[x], rows[y]]);
					}
				}
			}
			return kdTree;
		}

		/// <summary>
		/// Convex hull, in world coordinates, of the grid's non-null cells. Only edge cells from
		/// GetGridEdges are converted, since interior cells cannot be hull vertices, which keeps
		/// the point list short.
		/// </summary>
		public static List<Point> GetGridNonNullConvexHull(this double[,] grid, Rect envelope, double nullValue)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			double[,] edgeGrid = GetGridEdges(grid, columnCount, rowCount, nullValue);
			List<Point> points = new List<Point>(CalcNonNullCount(edgeGrid, nullValue));
			double envelopeWidth = envelope.Width;
			double envelopeHeight = envelope.Height;
			double cellWidth = envelopeWidth / columnCount;
			double cellHeight = envelopeHeight / rowCount;
			double envelopeX = envelope.X;
			double envelopeY = envelope.Y;
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (edgeGrid[x, y] != nullValue)
					{
						points.Add(RasterMorphs.GridPoint2UTM(cellWidth, cellHeight, envelopeX, envelopeY, envelopeWidth, envelopeHeight, x, y));
					}
				}
			}
			return ConvexHull.GenerateConvexHull(points);
		}

		/// <summary>
		/// Keeps only non-null cells that have at least one non-null neighbour, of their eight,
		/// with a strictly greater value; every other non-null cell becomes null. Tests read the
		/// input, so earlier nulling does not affect later cells.
		/// </summary>
		public static double[,] SetNullIfNotContactingAGreaterValueGrid(double[,] grid, double nullValue)
		{
			var stopwatch = Stopwatch.StartNew();
			double[,] newGrid = new double[grid.GetLength(0), grid.GetLength(1)];
			Buffer.BlockCopy(grid, 0, newGrid, 0, grid.Length * sizeof(double));
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y] != nullValue && !GridTouchesACellWithAGreaterValue(grid, x, y, nullValue))
					{
						newGrid[x, y] = nullValue;
					}
				}
			}
			stopwatch.Stop();
			return newGrid;
		}

		/// <summary>
		/// Fills each null cell with the value of its nearest edge cell, as long as that edge lies
		/// within pixelDistance, measured in cells. Null cells farther away stay null. Lookups use
		/// the tree built from the original grid, so filled cells never become new edges during the
		/// same call.
		/// </summary>
		public static double[,] SetNullValuesToNearestEdgeValue(double[,] grid, double nullValue, double pixelDistance, ProgressChangedEventHandler progressChanged = null, System.Threading.CancellationToken cancelToken = default(System.Threading.CancellationToken))
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			cancelToken.ThrowIfCancellationRequested();
			TwoDTree<double> kdTree = GetKdTreeFromGridEdges(grid, columnCount, rowCount, nullValue);
			cancelToken.ThrowIfCancellationRequested();
			double[,] newGrid = new double[columnCount, rowCount];
			Buffer.BlockCopy(grid, 0, newGrid, 0, grid.Length * sizeof(double));
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					cancelToken.ThrowIfCancellationRequested();
					if (grid[x, y] == nullValue)
					{
						var node = kdTree.NearestNode(x, y);
						// Distance is taken between cell indices, so pixelDistance is in cells
						// rather than world units.
						double distance = GeoCalcs.Distance(new Point(x, y), new Point(node.Point.X, node.Point.Y));
						if (distance <= pixelDistance)
						{
							newGrid[x, y] = node.Value;
						}
					}
				}
				// Reported after each column as x * 100 / columnCount, so the last report for 4
				// columns is 75 rather than 100.
				progressChanged?.Invoke(null, new ProgressChangedEventArgs((int)Math.Round(x * 100d / columnCount), null));
			}
			return newGrid;
		}

		/// <summary>
		/// Fills null cells near the data edge with trend-based values. With useNatural, a single
		/// pass gives every null cell within pixelDistance of an original edge the trend of the
		/// original grid inside a radius of twice that distance. Otherwise the fill grows outward
		/// ring by ring: pass k fills cells whose nearest original edge is at most k cells away,
		/// capped at pixelDistance. Those cells take the local trend of the previously filled grid
		/// plus the nearest edge's residual, scaled down with distance. Distances always come from
		/// the tree of the original edges, built once.
		/// </summary>
		public static double[,] SetNullValuesToTrendValue(double[,] grid, double nullValue, double pixelDistance, bool useNatural, double kernelSize, ProgressChangedEventHandler progressChanged = null, System.Threading.CancellationToken cancelToken = default(System.Threading.CancellationToken))
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			TwoDTree<double> kdTree = GetKdTreeFromGridEdges(grid, columnCount, rowCount, nullValue);
			cancelToken.ThrowIfCancellationRequested();
			// Needed only in the non-natural mode; it holds the grid as it stood at the start of
			// the current pass, so values filled during a pass are not used by trends computed in
			// that same pass.
			double[,] unsmoothedGrid = null;
			if (!useNatural)
			{
				unsmoothedGrid = new double[columnCount, rowCount];
				Buffer.BlockCopy(grid, 0, unsmoothedGrid, 0, grid.Length * sizeof(double));
			}
			cancelToken.ThrowIfCancellationRequested();
			double[,] newGrid = new double[columnCount, rowCount];
			Buffer.BlockCopy(grid, 0, newGrid, 0, grid.Length * sizeof(double));
			cancelToken.ThrowIfCancellationRequested();

			double maxKdSearchHalfCellDistance = 1d;
			// Passes expected for the progress scale: 1 in natural mode, otherwise
			// ceil(pixelDistance). For example, pixelDistance 2.5 runs passes with limits 1, 2 and
			// 2.5, and imax is 3.
			double imax = useNatural ? 1d : Math.Ceiling(pixelDistance);
			Accumulator acc = new Accumulator(nullValue);
			// Upper bound on the number of passes; the exit test near the end of the loop normally
			// ends it much sooner.
			for (int I = 0; I < 10000; I++)
			{
				for (int x = 0; x < columnCount; x++)
				{
					for (int y = 0; y < rowCount; y++)
					{
						cancelToken.ThrowIfCancellationRequested();
						// Reads newGrid, so cells filled in an earlier pass are no longer null and
						// are not filled again.
						if (newGrid[x, y] == nullValue)
						{
							var node = kdTree.NearestNode(x, y);
							double distance = GeoCalcs.Distance(new Point(x, y), new Point(node.Point.X, node.Point.Y));
							if (useNatural && distance <= pixelDistance)
							{
								double diagonalRadius = 2d * distance; // Don't look further than the diagonal
								newGrid[x, y] = GetTrendedGridValue(grid, x, y, rowCount, columnCount, acc, nullValue, diagonalRadius);
							}
							else if (!useNatural && distance <= maxKdSearchHalfCellDistance)
							{
								// The trend window reaches past the nearest edge by kernelSize
								// cells, so the fit also sees data beyond the edge.
								double searchRadius = distance + kernelSize;
								double trendedValue = GetTrendedGridValue(unsmoothedGrid, x, y, rowCount, columnCount, acc, nullValue, searchRadius);
								// Reuses acc as left by the GetTrendedGridValue call just above,
								// evaluating the same local fit at the nearest edge cell.
								double nodeSmoothedHeight = acc.SmoothedHeight((int)node.Point.X, (int)node.Point.Y);
								// The edge's residual from the fit fades linearly with distance;
								// for example, distance 1 with pixelDistance 3 keeps 2/3 of
								// (node.Value - fitted height).
								double trendCoefficient = 1d - (distance / pixelDistance);
								double smoothedDelta = (node.Value - nodeSmoothedHeight);
								trendedValue += (smoothedDelta * trendCoefficient);
								newGrid[x, y] = trendedValue;
							}
						}
					}
					progressChanged?.Invoke(null, new ProgressChangedEventArgs((int)Math.Round(100f * (I + (x / (float)columnCount)) / imax), null));
				}
				// Stops once the pass limit has reached pixelDistance, with a small tolerance for
				// floating error; natural mode always stops after its first pass.
				if ((maxKdSearchHalfCellDistance + 0.00000000001d >= pixelDistance) || useNatural) { break; }
				// Reset smoothed grid values to unsmoothed, because adding the old proximity trending effect in multiple passes obviously screws the results
				if (!useNatural)
				{
					// Copies this pass's results into the grid that the next pass's trends read
					// from.
					Buffer.BlockCopy(newGrid, 0, unsmoothedGrid, 0, grid.Length * sizeof(double));
				}
				cancelToken.ThrowIfCancellationRequested();
				// Widens the ring limit by one cell, but never past pixelDistance, so the last
				// pass uses exactly pixelDistance.
				maxKdSearchHalfCellDistance = Math.Min(maxKdSearchHalfCellDistance + 1, pixelDistance);
			}
			return newGrid;
		}

		/// <summary>
		/// Overwrites each listed pixel with the value of its nearest edge cell, found in a tree
		/// built from the input grid, regardless of distance and of whether the pixel was null. A
		/// selected pixel that is itself an edge cell keeps its own value, and a pixel outside the
		/// grid throws when indexed.
		/// </summary>
		public static double[,] SetSelectedPixelsToNearestEdgeValue(double[,] grid, double nullValue, Point<int>[] selectedPixels)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			TwoDTree<double> kdTree = GetKdTreeFromGridEdges(grid, columnCount, rowCount, nullValue);
			double[,] newGrid = new double[columnCount, rowCount];
			Buffer.BlockCopy(grid, 0, newGrid, 0, grid.Length * sizeof(double));
			for (int i = 0; i < selectedPixels.Length; i++)
			{
				var node = kdTree.NearestNode(selectedPixels[i].X, selectedPixels[i].Y);
				newGrid[selectedPixels[i].X, selectedPixels[i].Y] = node.Value;
			}
			return newGrid;
		}

		/// <summary>
		/// Erodes the data inward: every non-null cell whose nearest edge cell lies closer than
		/// pixelDistance cells becomes null. Edge cells are at distance 0, so they are always
		/// removed when pixelDistance is positive.
		/// </summary>
		public static double[,] SetValuesToNullNearEdge(double[,] grid, double nullValue, double pixelDistance, ProgressChangedEventHandler progressChanged = null, System.Threading.CancellationToken cancelToken = default(System.Threading.CancellationToken))
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			cancelToken.ThrowIfCancellationRequested();
			TwoDTree<double> kdTree = GetKdTreeFromGridEdges(grid, columnCount, rowCount, nullValue);
			cancelToken.ThrowIfCancellationRequested();
			double squaredDistance = pixelDistance * pixelDistance;
			double[,] newGrid = new double[columnCount, rowCount];
			Buffer.BlockCopy(grid, 0, newGrid, 0, grid.Length * sizeof(double));
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					cancelToken.ThrowIfCancellationRequested();
					if (grid[x, y] != nullValue)
					{
						var node = kdTree.NearestNode(x, y);
						// Compares squared distances to skip the square root; with pixelDistance
						// 2, a cell one step diagonally from an edge (2 < 4) is nulled, while one
						// two steps straight away (4 < 4 is false) survives.
						double distance = GeoCalcs.DistanceSquared(new Point(x, y), new Point(node.Point.X, node.Point.Y));
						if (distance < squaredDistance)
						{
							newGrid[x, y] = nullValue;
						}
					}
				}
				progressChanged?.Invoke(null, new ProgressChangedEventArgs((int)Math.Round(x * 100d / columnCount), null));
			}
			return newGrid;
		}

		/// <summary>
		/// Lists the cell-side segments where a non-null cell meets a strictly higher non-null
		/// 4-neighbour, tagged with the mean of the two values. Segments use cell-corner
		/// coordinates: cell (x, y) spans corners (x, y) to (x + 1, y + 1). Each qualifying
		/// boundary is emitted once, from the lower cell, and equal neighbours emit nothing. For
		/// example, cell (2,3) = 5 with a right neighbour of 7 gives (6, (3,3), (3,4)).
		/// </summary>
		public static List<Tuple<double, Point, Point>> GetEdgesContactingAGreaterValue(double[,] grid, double nullValue)
		{
			List<Tuple<double, Point, Point>> edges = new List<Tuple<double, Point, Point>>();
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			int[] xOffsets = { -1, 0, 1, 0 };
			int[] yOffsets = { 0, -1, 0, 1 };
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					double gridValue = grid[x, y];
					if (gridValue != nullValue)
					{
						for (int i = 0; i < 4; i++)
						{
							int neighborX = x + xOffsets[i];
							int neighborY = y + yOffsets[i];
							if (neighborX >= 0 && neighborX < columnCount && neighborY >= 0 && neighborY < rowCount && grid[neighborX, neighborY] != nullValue && grid[neighborX, neighborY] > gridValue)
							{
								double averageValue = (grid[neighborX, neighborY] + gridValue) / 2d;
								// The four cases walk the lower cell's sides in the corner order
								// left, top, right, bottom, so every segment has the lower cell on
								// the same side of it.
								switch (i)
								{
									case 0:
										edges.Add(Tuple.Create(averageValue, new Point(x, y + 1), new Point(x, y)));
										break;
									case 1:
										edges.Add(Tuple.Create(averageValue, new Point(x, y), new Point(x + 1, y)));
										break;
									case 2:
										edges.Add(Tuple.Create(averageValue, new Point(x + 1, y), new Point(x + 1, y + 1)));
										break;
									case 3:
										edges.Add(Tuple.Create(averageValue, new Point(x + 1, y + 1), new Point(x, y + 1)));
										break;
									default: continue;
								}
							}
						}
					}
				}
			}
			return edges;
		}

		/// <summary>
		/// Builds a null-filled grid and writes each (row-major index, value) pair into it. A later
		/// duplicate index overwrites an earlier one, and an index outside the grid throws from
		/// GetRowMajorOrderPoint.
		/// </summary>
		public static double[,] CreateGridFromListOfRowMajorOrderPointIndices(List<Tuple<uint, double>> list, int numColumns, int numRows, double nullValue)
		{
			double[,] grid = InitializeGridWithValue(numColumns, numRows, nullValue);
			foreach (Tuple<uint, double> item in list)
			{
				Point<int> point = GetRowMajorOrderPoint(numColumns, numRows, item.Item1);
				grid[point.X, point.Y] = item.Item2;
			}
			return grid;
		}

		/// <summary>
		/// Counts the distinct columns and distinct rows that the listed indices touch. For
		/// example, indices 1, 5 and 6 with 4 columns decode to (1,0), (1,1) and (2,1), which gives
		/// (2, 2).
		/// </summary>
		public static Tuple<int, int> CountColumnsAndRowsFromRowMajorOrderPointIndices(List<Tuple<uint, double>> list, int numColumns, int numRows)
		{
			List<int> xValuesFound = new List<int>();
			List<int> yValuesFound = new List<int>();
			foreach (Tuple<uint, double> item in list)
			{
				Point<int> point = GetRowMajorOrderPoint(numColumns, numRows, item.Item1);
				if (!xValuesFound.Contains(point.X))
				{
					xValuesFound.Add(point.X);
				}
				if (!yValuesFound.Contains(point.Y))
				{
					yValuesFound.Add(point.Y);
				}
			}
			return Tuple.Create(xValuesFound.Count, yValuesFound.Count);
		}

		/// <summary>
		/// True as soon as the listed cells span at least two columns and two rows, e.g. indices 0
		/// and 5 with 4 columns decode to (0,0) and (1,1). A list confined to one row or one column
		/// returns false.
		/// </summary>
		public static bool GridIs2DFromRowMajorOrderPointIndices(List<Tuple<uint, double>> list, int numColumns, int numRows)
		{
			List<int> xValuesFound = new List<int>();
			List<int> yValuesFound = new List<int>();
			foreach (Tuple<uint, double> item in list)
			{
				Point<int> point = GetRowMajorOrderPoint(numColumns, numRows, item.Item1);
				if (!xValuesFound.Contains(point.X))
				{
					xValuesFound.Add(point.X);
				}
				if (!yValuesFound.Contains(point.Y))
				{
					yValuesFound.Add(point.Y);
				}
				if (xValuesFound.Count > 1 && yValuesFound.Count > 1)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Writes 1 into every non-null cell and the null value everywhere else, so every cell of
		/// the fresh array is set.
		/// </summary>
		public static double[,] MakeGridBinary(double[,] grid, double nullValue)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			double[,] newGrid = new double[columnCount, rowCount];
			Parallel.For(0, columnCount, x =>
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y] == nullValue)
					{
						newGrid[x, y] = nullValue;
					}
					else
					{
						newGrid[x, y] = 1d;
					}
				}
			});
			return newGrid;
		}

		/// <summary>
		/// Allocates a grid with every cell set to initialValue. A T[,] is stored with the last
		/// index varying fastest, so newGrid[x, 0..rowCount-1] is one contiguous run of rowSize
		/// bytes. The fast path fills column 0 and then byte-copies it over each later column; for
		/// doubles with 3 columns and 4 rows, rowSize is 32 and the copies land at byte offsets 32
		/// and 64.
		/// </summary>
		public static T[,] InitializeGridWithValue<T>(int columnCount, int rowCount, T initialValue) where T : struct
		{
			if (!typeof(T).IsValueType) { throw new Exception("Error on InitializeGridWithValue: Must use a value type Sam!"); }
			T[,] newGrid = new T[columnCount, rowCount];
			int rowSize = Marshal.SizeOf(typeof(T)) * rowCount;
			// Buffer.BlockCopy takes int byte offsets, so grids larger than int.MaxValue bytes
			// fall back to setting each cell in a loop.
			if ((long)rowSize * columnCount > int.MaxValue)
			{
				for (int y = 0; y < rowCount; y++)
				{
					for (int x = 0; x < columnCount; x++)
					{
						newGrid[x, y] = initialValue;
					}
				}
			}
			else
			{
				for (int y = 0; y < rowCount; y++)
				{
					newGrid[0, y] = initialValue;
				}
				for (int x = 1; x < columnCount; x++)
				{
					// Buffer.BlockCopy accepts only arrays of primitive element types, so this
					// path suits grids of double, int and similar types.
					Buffer.BlockCopy(newGrid, 0, newGrid, x * rowSize, rowSize);
				}
			}
			return newGrid;
		}

		/// <summary>
		/// Tab-separated ToCsv output, which spreadsheet programs paste as columns.
		/// </summary>
		public static string ToExcel<T>(this T[,] grid, T nullValue, bool headers = true)
		{
			return ToCsv(grid, nullValue, '\t', headers);
		}

		public static string ToExcel(this RasterStore rasterStore, bool headers = true)
		{
			return ToCsv(rasterStore, '\t', headers);
		}

		/// <summary>
		/// Scans column by column from the left, top to bottom within a column, and returns the
		/// first non-null cell whose value passes the test, or null when none does.
		/// </summary>
		public static Point<int> FirstOrDefault(this double[,] grid, Func<double, bool> test, double nullValue)
		{
			int xCount = grid.GetLength(0);
			int yCount = grid.GetLength(1);
			for (int x = 0; x < xCount; x++)
			{
				for (int y = 0; y < yCount; y++)
				{
					double value = grid[x, y];
					if (value != nullValue && test(value))
					{
						return new Point<int>(x, y);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Combines every cell's hash in row-major order with the usual multiply-and-add scheme;
		/// unchecked lets the multiplication wrap instead of throwing. Equal grids give equal
		/// codes, but the dimensions are not hashed on their own.
		/// </summary>
		public static int GetContentHashCode(this double[,] grid)
		{
			unchecked
			{
				int result = 1598245916;
				for (int row = 0; row < grid.GetLength(1); row++)
				{
					for (int col = 0; col < grid.GetLength(0); col++)
					{
						result = result * -1521134295 + grid[col, row].GetHashCode();
					}
				}

				return result;
			}
		}

		public static string ToCsv(this RasterStore rasterStore, char separator = ',', bool headers = true)
		{
			// Uses the raster's Grid directly when it is a RasterStoreFast, and otherwise fetches
			// the grid through GetGrid.
			return ToCsv(((rasterStore as RasterStoreFast)?.Grid) ?? rasterStore.GetGrid(), rasterStore.NullValue, separator, headers);
		}

		/// <summary>
		/// Writes one text line per row. With headers, a first line "Nb" is followed by the column
		/// numbers, e.g. "Nb,0,1,2" for 3 columns, and each data line starts with its row number.
		/// Null cells become empty fields, there is no trailing separator, and values are written
		/// with ToString() in the current culture. EqualityComparer&lt;T&gt;.Default.Equals treats
		/// NaN as equal to NaN, so a NaN null value also prints as empty.
		/// </summary>
		public static string ToCsv<T>(this T[,] grid, T nullValue, char separator = ',', bool headers = true)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			string CellString(int x, int y)
			{
				var val = grid[x, y];
				return EqualityComparer<T>.Default.Equals(val, nullValue) ? "" : val.ToString();
			}
			StringBuilder sb = new StringBuilder();
			if (headers)
			{
				sb.Append("Nb").Append(separator);
				for (int x = 0; x < columnCount - 1; x++)
				{
					sb.Append(x).Append(separator);
				}
				sb.Append(columnCount - 1);
				sb.AppendLine();
			}
			for (int y = 0; y < rowCount; y++)
			{
				if (headers)
				{
					sb.Append(y).Append(separator);
				}
				for (int x = 0; x < columnCount - 1; x++)
				{
					sb.Append(CellString(x, y)).Append(separator);
				}
				sb.Append(CellString(columnCount - 1, y));
				sb.AppendLine();
			}
			return sb.ToString();
		}


		/// <summary>
		/// Maps non-null values linearly onto [0, 1] across mean plus or minus three standard
		/// deviations, clamping values outside that band. For example, mean 10 and SD 2 give a band
		/// of 4 to 16, so 13 becomes 9 / 12 = 0.75. With SD 0, a value equal to the mean meets val
		/// &lt;= min first and becomes 0, so the zero range is never divided by.
		/// </summary>
		public static double[,] NormalizeGrid(double[,] grid, double nullValue, DataStatistics dataStatistics)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			double[,] newGrid = new double[columnCount, rowCount];
			double nSD = dataStatistics.StandardDeviation;
			double nMean = dataStatistics.Mean;
			double min = nMean - 3d * nSD;
			double max = nMean + 3d * nSD;
			double range = max - min;
			Parallel.For(0, columnCount, x =>
			 {
				 for (int y = 0; y < rowCount; y++)
				 {
					 if (grid[x, y] == nullValue)
					 {
						 newGrid[x, y] = nullValue;
					 }
					 else
					 {
						 double val = grid[x, y];
						 if (val <= min) { val = 0d; }
						 else if (val >= max) { val = 1d; }
						 else { val = (val - min) / range; }
						 newGrid[x, y] = val;
					 }
				 }
			 });
			return newGrid;
		}

		/// <summary>
		/// Reads a cut/fill grid in which positive cells are fill and negative cells are cut.
		/// totalCut is returned as a positive magnitude, and the ratio is totalCut / (totalFill -
		/// import). For example, cells -3, 2 and 4 with import 1 give cut 3, fill 6 and ratio 3 / 5
		/// = 0.6. When fill equals the import, the result is NaN.
		/// </summary>
		public static double GridToCutFillRatio(double[,] cutFillGrid, double nullValue, out double totalCut, out double totalFill, double import = 0d)
		{
			totalCut = 0d;
			totalFill = 0d;
			for (int x = 0; x < cutFillGrid.GetLength(0); x++)
			{
				for (int y = 0; y < cutFillGrid.GetLength(1); y++)
				{
					double cellValue = cutFillGrid[x, y];
					if (cellValue != nullValue)
					{
						if (cellValue > 0d)
						{ totalFill = totalFill + cellValue; }
						else if (cellValue < 0d)
						{ totalCut = totalCut - cellValue; }
					}
				}
			}
			double fillLessImport = totalFill - import;
			if (fillLessImport != 0)
				return totalCut / fillLessImport;
			return double.NaN;
		}

		/// <summary>
		/// Returns only the ratio part of CompareAndGetCutFill.
		/// </summary>
		public static double CalculateCutFillRatio(double[,] rawGrid, double[,] targetGrid, double targetNullValue, double cutBias, double fillBias)
		{
			return CompareAndGetCutFill(rawGrid, targetGrid, targetNullValue, cutBias, fillBias).totalCutToFillRatio;
		}
		/// <summary>
		/// Like the unbiased CalculateCutFillRatio, but the target is first lowered by cutBias
		/// where raw is above it and by fillBias elsewhere. The biased target minus raw then
		/// decides cut or fill. cutTotal is returned as a negative sum, and the ratio is NaN when
		/// there is no fill.
		/// </summary>
		public static (double totalCutToFillRatio, double cutTotal, double fillTotal) CompareAndGetCutFill(double[,] rawGrid, double[,] targetGrid, double targetNullValue, double cutBias, double fillBias)
		{
			double cutVolume = 0d;
			double fillVolume = 0d;
			int columnCount = targetGrid.GetLength(0);
			int rowCount = targetGrid.GetLength(1);
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (targetGrid[x, y] == targetNullValue) { continue; }
					// For example, raw 10 and target 8 with cutBias 0.5 give 7.5 - 10 = -2.5 of
					// cut, and raw 5 and target 6 with fillBias 0.2 give 0.8 of fill. A fill bias
					// can flip the sign: raw 5 and target 5.1 with fillBias 0.2 count -0.1 as cut.
					double difference = ((rawGrid[x, y] > targetGrid[x, y]) ? targetGrid[x, y] - cutBias : targetGrid[x, y] - fillBias) - rawGrid[x, y];

					if (difference < 0)
					{
						cutVolume += difference;
					}
					else if (difference > 0)
					{
						fillVolume += difference;
					}
				}
			}
			if (fillVolume == 0) { return (double.NaN, cutVolume, fillVolume); }
			return (Math.Abs(cutVolume / fillVolume), cutVolume, fillVolume);
		}

		/// <summary>
		/// Converts every cell with Convert.ChangeType, so both types must be
		/// IConvertible-compatible. A double to int conversion rounds halves to even (2.5 becomes
		/// 2, 3.5 becomes 4) and throws on overflow.
		/// </summary>
		public static T[,] ConvertGridType<U, T>(U[,] grid)
		{
			int xLen = grid.GetLength(0);
			int yLen = grid.GetLength(1);
			T[,] newGrid = new T[xLen, yLen];
			for (int y = 0; y < yLen; y++)
			{
				for (int x = 0; x < xLen; x++)
				{
					newGrid[x, y] = (T)Convert.ChangeType(grid[x, y], typeof(T));
				}
			}
			return newGrid;
		}

		/// <summary>
		/// Resamples onto cells of size cellSize whose envelope is snapped outward to multiples of
		/// cellSize. Each new cell takes the value that RasterMorphs.GetRasterValue reports at its
		/// centre. Returns false, with a null grid and Rect.Empty, when the grid already has that
		/// cell size on both axes and an origin on those multiples.
		/// </summary>
		public static bool ResampleGrid(double[,] grid, Rect bBox, double nullValue, double cellSize, out double[,] newGrid, out Rect newBBox)
		{
			newBBox = Rect.Empty;
			newGrid = null;
			if (bBox.Width / grid.GetLength(0) == cellSize && bBox.Height / grid.GetLength(1) == cellSize && NumberIsAMultipleOfGridCellSize(bBox.X, cellSize) && NumberIsAMultipleOfGridCellSize(bBox.Y, cellSize)) { return false; }
			// Outward snapping: X = 3 and Width = 10 with cellSize 2 give xMin 2 and xMax ceil(13
			// / 2) * 2 = 14, so the new grid has 6 columns.
			double xMin = Math.Floor(bBox.X / cellSize) * cellSize;
			double yMin = Math.Floor(bBox.Y / cellSize) * cellSize;
			double xMax = Math.Ceiling((bBox.X + bBox.Width) / cellSize) * cellSize;
			double yMax = Math.Ceiling((bBox.Y + bBox.Height) / cellSize) * cellSize;
			newBBox = new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
			int newColumnCount = (int)((xMax - xMin) / cellSize);
			int newRowCount = (int)((yMax - yMin) / cellSize);
			newGrid = new double[newColumnCount, newRowCount];
			for (int x = 0; x < newColumnCount; x++)
			{
				for (int y = 0; y < newRowCount; y++)
				{
					// Row y is sampled at yMax - (y + 0.5) * cellSize because row 0 is the top
					// row.
					newGrid[x, y] = RasterMorphs.GetRasterValue(grid, bBox, nullValue, xMin + x * cellSize + cellSize / 2d, yMax - y * cellSize - cellSize / 2d);
				}
			}
			return true;
		}

		/// <summary>
		/// Interpolating resample that samples the source through
		/// RasterMorphs.GetRasterValueClosestQuad at each new cell's world point. Only the
		/// width-derived cell size is compared, so a grid whose cell height differs but whose width
		/// and origin already fit returns false. With neatXY the envelope snaps outward as in
		/// ResampleGrid; without it, the origin stays put and each size is rounded to the nearest
		/// whole number of new cells.
		/// </summary>
		public static bool ResampleGridInterpolated(double[,] grid, Rect bBox, double nullValue, double newCellSize, out double[,] newGrid, out Rect newBBox, bool neatXY = true)
		{
			newBBox = Rect.Empty;
			newGrid = null;
			double currentCellSize = bBox.Width / grid.GetLength(0);
			if (currentCellSize != newCellSize || !NumberIsAMultipleOfGridCellSize(bBox.X, newCellSize) || !NumberIsAMultipleOfGridCellSize(bBox.Y, newCellSize))
			{
				double xMin = bBox.X;
				double yMin = bBox.Y;
				double xMax = bBox.X + Math.Round(bBox.Width / newCellSize) * newCellSize;
				double yMax = bBox.Y + Math.Round(bBox.Height / newCellSize) * newCellSize;
				if (neatXY)
				{
					xMin = Math.Floor(bBox.X / newCellSize) * newCellSize;
					yMin = Math.Floor(bBox.Y / newCellSize) * newCellSize;
					xMax = Math.Ceiling((bBox.X + bBox.Width) / newCellSize) * newCellSize;
					yMax = Math.Ceiling((bBox.Y + bBox.Height) / newCellSize) * newCellSize;
				}
				newBBox = new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
				int newColumnCount = (int)((xMax - xMin) / newCellSize);
				int newRowCount = (int)((yMax - yMin) / newCellSize);
				newGrid = new double[newColumnCount, newRowCount];
				for (int x = 0; x < newColumnCount; x++)
				{
					for (int y = 0; y < newRowCount; y++)
					{
						Point utm = RasterMorphs.GridPoint2UTM(newGrid, newBBox, x, y);
						// The zero multiples of currentCellSize leave the sampled point exactly at
						// the point GridPoint2UTM returned.
						newGrid[x, y] = RasterMorphs.GetRasterValueClosestQuad(grid, bBox, nullValue, utm.X - 0d * currentCellSize, utm.Y + 0d * currentCellSize);
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sum of the non-null cells as computed by DataStatistics.
		/// </summary>
		internal static double SumGrid(double[,] orig, double nullValue)
		{
			DataStatistics dataStats = new DataStatistics(orig, nullValue);
			return dataStats.Sum;
		}

		/// <summary>
		/// Samples the source at the centre of each cell of a null-filled grid covering
		/// newEnvelope, through RasterMorphs.GetRasterValueClosestTriangle. Column and row counts
		/// are truncated the same way InitializeGridBasedonEnvelope truncates them, so the loops
		/// cover exactly the allocated cells.
		/// </summary>
		public static double[,] ResampleGridToNewEnvelope(double[,] grid, Rect envelope, double nullValue, Rect newEnvelope, double newCellSize)
		{
			double[,] newGrid = InitializeGridBasedonEnvelope(newEnvelope, nullValue, newCellSize);
			double currentCellSize = envelope.Width / grid.GetLength(0);
			int newColumnCount = (int)(newEnvelope.Width / newCellSize);
			int newRowCount = (int)(newEnvelope.Height / newCellSize);
			for (int x = 0; x < newColumnCount; x++)
			{
				for (int y = 0; y < newRowCount; y++)
				{
					newGrid[x, y] = RasterMorphs.GetRasterValueClosestTriangle(grid, envelope, currentCellSize, nullValue,
						newEnvelope.X + x * newCellSize + newCellSize / 2d, newEnvelope.Y + newEnvelope.Height - y * newCellSize - newCellSize / 2d);
				}
			}
			return newGrid;
		}

		/// <summary>
		/// True only when all eight neighbours exist and equal the centre exactly, so cells on the
		/// grid border always return false. Null cells are compared like any other value, which is
		/// why callers test for null before calling.
		/// </summary>
		public static bool GridCellIsSurroundedByLikeCells(double[,] grid, int columnCount, int rowCount, int x, int y)
		{
			for (int i = -1; i <= 1; i++)
			{
				for (int j = -1; j <= 1; j++)
				{
					if (i == 0 && j == 0) { continue; }
					int neighborX = x + i;
					int neighborY = y + j;
					// A neighbour outside the grid counts as different, which keeps border cells
					// in SkeletonizeGrid.
					if ((neighborX < 0) || (neighborX >= columnCount) || (neighborY < 0) || (neighborY >= rowCount)) { return false; }
					if (grid[x + i, y + j] != grid[x, y]) { return false; }
				}
			}
			return true;
		}

		/// <summary>
		/// True when any in-grid neighbour, of the eight, is non-null and strictly greater than the
		/// centre; neighbours off the grid are ignored.
		/// </summary>
		public static bool GridTouchesACellWithAGreaterValue(double[,] grid, int x, int y, double nullValue)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			for (int i = -1; i <= 1; i++)
			{
				for (int j = -1; j <= 1; j++)
				{
					if (i == 0 && j == 0) { continue; }
					int neighborX = x + i;
					int neighborY = y + j;
					if ((neighborX >= 0) && (neighborX < columnCount) && (neighborY >= 0) && (neighborY < rowCount))
					{
						if (grid[neighborX, neighborY] > grid[x, y] && grid[neighborX, neighborY] != nullValue)
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		public static bool IsOnGridBoundary(this double[,] grid, int columnCount, int rowCount, int x, int y, double nullValue)
		{
			// The border tests short-circuit first, so GridTouchesNullValueUnsafe only runs when
			// all eight neighbours exist. A border cell counts as boundary even when it has no
			// null neighbours.
			return x == columnCount - 1 || y == rowCount - 1 || x == 0 || y == 0 || GridTouchesNullValueUnsafe(grid, x, y, nullValue);
		}

		/// <summary>
		/// Checks all eight neighbours without bounds tests; x and y must be at least 1 and at most
		/// the last index minus 1, or indexing throws IndexOutOfRangeException.
		/// </summary>
		public static bool GridTouchesNullValueUnsafe(double[,] grid, int x, int y, double nullValue)
		{
			bool touchesNull = grid[x - 1, y - 1] == nullValue ||
				grid[x, y - 1] == nullValue ||
				grid[x + 1, y - 1] == nullValue ||

				grid[x - 1, y + 1] == nullValue ||
				grid[x, y + 1] == nullValue ||
				grid[x + 1, y + 1] == nullValue ||

				grid[x - 1, y] == nullValue ||
				grid[x + 1, y] == nullValue;
			return touchesNull;
		}

		/// <summary>
		/// Bounds-checked null-neighbour test: neighbours off the grid are skipped, so a border
		/// cell whose in-grid neighbours are all non-null returns false. GetGridEdges therefore
		/// never calls it for the outer ring and keeps that ring by default.
		/// </summary>
		public static bool GridTouchesANullValueCell(this double[,] grid, int columnCount, int rowCount, int x, int y, double nullValue)
		{
			for (int i = -1; i <= 1; i++)
			{
				for (int j = -1; j <= 1; j++)
				{
					if (i == 0 && j == 0) { continue; }
					int neighborX = x + i;
					int neighborY = y + j;
					if (neighborX >= 0 && neighborX < columnCount && neighborY >= 0 && neighborY < rowCount && grid[neighborX, neighborY] == nullValue)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Distinct non-null, non-NaN values sorted ascending.
		/// </summary>
		public static List<double> GetDistinctNonNullGridValues(double[,] grid, double nullValue)
		{
			List<double> distinctZones = new List<double>(GetDistinctNonNullGridValuesHashSet(grid, nullValue));
			distinctZones.Sort();
			return distinctZones;
		}

		public static bool IsInBoundsAndNonNull(this double[,] grid, double nullValue, Point<int> point)
		{
			if (!IsInbounds(grid, point)) { return false; }
			if (grid[point.X, point.Y] == nullValue) { return false; }
			return true;
		}

		/// <summary>
		/// Walks the segment from source to end, densified by PolyLineUtils.LimitSegmentLength with
		/// a limit of 0.5, with duplicate points removed. The walk starts from the end and returns
		/// the first point that is inside the grid and non-null. Throws InvalidOperationException
		/// when no such point exists, and ArgumentNullException for a null grid.
		/// </summary>
		public static Point<int> FindNonNullPointOnLine(this double[,] grid, double nullValue, Point<int> source, Point<int> end)
		{
			if (grid == null) { throw new ArgumentNullException(nameof(grid)); }
			foreach (Point<int> point in PolyLineUtils.LimitSegmentLength(new[] { source, end }, 0.5).Distinct().Reverse())
			{
				if (IsInBoundsAndNonNull(grid, nullValue, point)) { return point; }
			}
			throw new InvalidOperationException("Could not find a point on the grid");
		}

		public static Point<int> GetLowestNeighbor(Point<int> parent, double[,] gridSurface, double nullValue, int columnCount, int rowCount)
		{
			// OrderBy is a stable sort, so ties between equally low neighbours go to the earlier
			// one in XOFFSET order. With no non-null neighbour the result is default(Point<int>).
			// The lowest neighbour may still be higher than parent; the parent's own value is not
			// compared.
			var lowestNeighbor = GetAllNeighbors(parent, gridSurface, nullValue, columnCount, rowCount).OrderBy(neighbour => gridSurface[neighbour.X, neighbour.Y]).FirstOrDefault();
			return lowestNeighbor;
		}
		public static IEnumerable<Point<int>> GetAllNeighbors(this Point<int> point, double[,] gridSurface, double nullValue,
			int columnCount, int rowCount)
		{ return GetAllNeighbors(point.X, point.Y, gridSurface, nullValue, columnCount, rowCount); }
		/// <summary>
		/// Lazily yields the in-grid, non-null neighbours of (x, y) in the XOFFSET/YOFFSET order,
		/// so nothing is checked until the result is enumerated.
		/// </summary>
		public static IEnumerable<Point<int>> GetAllNeighbors(int x, int y, double[,] gridSurface, double nullValue,
			int columnCount, int rowCount)
		{ for (int i = 0; i < 8; i++)
		{
			var nx = x + XOFFSET[i];
			var ny = y + YOFFSET[i];
			if (nx >= 0 && nx < columnCount && ny >= 0 && ny < rowCount && gridSurface[nx, ny] != nullValue) yield return new Point<int>(nx, ny);
		}
		}


		/// <summary>
		/// True only when cellSize is exactly one of the sizes GetNearestAcceptableGridCellSize can
		/// return in nearest mode, which in practice means a power of two from 1/4 upward.
		/// </summary>
		public static bool GridCellSizeIsAcceptable(double cellSize)
		{
			return GetNearestAcceptableGridCellSize(cellSize, true) == cellSize;
		}
		//Acceptable grid cell sizes are 1/4, 1/2, 1, 2, 4 ...
		public static double GetNearestAcceptableGridCellSize(double cellSize, bool nearest = false)
		{
			double currSize = 1d / 4;
			while (currSize < cellSize)
			{
				currSize *= 2;
			}
			if (nearest && currSize != cellSize)
			{
				var high = currSize;
				var low = currSize / 2;
				if (cellSize - low < high - cellSize)
				{
					currSize = low;
				}
			}
			return currSize;
		}

		public static bool NumberIsAMultipleOfGridCellSize(double number, double pixelSize)
		{
			// Exact floating-point remainder test; for example, 10 % 2.5 is 0, so 10 counts as a
			// multiple of 2.5.
			return number % pixelSize == 0;
		}

		/// <summary>
		/// Unordered set of the non-null values, with NaN skipped even when it is not the null
		/// value.
		/// </summary>
		public static HashSet<double> GetDistinctNonNullGridValuesHashSet(double[,] grid, double nullValue)
		{
			HashSet<double> distinctZones = new HashSet<double>();
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y] != nullValue && !double.IsNaN(grid[x, y]))
					{
						if (!distinctZones.Contains(grid[x, y]))
						{
							distinctZones.Add(grid[x, y]);
						}
					}
				}
			}
			return distinctZones;
		}

		/// <summary>
		/// Stops scanning once maxCount distinct non-null values are collected. A maxCount of 0 or
		/// less is never met after the first increment, so the whole grid is scanned. NaN is not
		/// excluded; HashSet&lt;double&gt; stores it as a single entry because double.Equals treats
		/// NaN as equal to NaN.
		/// </summary>
		public static HashSet<double> GetDistinctNonNullGridValuesHashSetCountLimited(double[,] grid, double nullValue, int maxCount)
		{
			HashSet<double> distinctZones = new HashSet<double>();
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			int currentCount = 0;
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y] != nullValue)
					{
						if (!distinctZones.Contains(grid[x, y]))
						{
							distinctZones.Add(grid[x, y]);
							currentCount++;
							if (currentCount == maxCount)
							{
								return distinctZones;
							}
						}
					}
				}
			}
			return distinctZones;
		}

		/// <summary>
		/// Histogram of the non-null values: each distinct value maps to the number of cells
		/// holding it.
		/// </summary>
		public static Dictionary<double, int> GetDistinctNonNullGridValuesWithCount(double[,] grid, double nullValue)
		{
			Dictionary<double, int> distinctZones = new Dictionary<double, int>();
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y] != nullValue)
					{
						if (!distinctZones.ContainsKey(grid[x, y]))
						{
							distinctZones.Add(grid[x, y], 1);
						}
						else
						{
							distinctZones[grid[x, y]]++;
						}
					}
				}
			}
			return distinctZones;
		}

		/// <summary>
		/// Every distinct value, null included, in first-seen column-major order. List.Contains
		/// makes each check linear, so the cost grows with the number of distinct values times the
		/// cell count.
		/// </summary>
		public static List<double> GetListOfDistinctGridValues(double[,] grid)
		{
			List<double> distinctZones = new List<double>();
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (!distinctZones.Contains(grid[x, y]))
					{
						distinctZones.Add(grid[x, y]);
					}
				}
			}
			return distinctZones;
		}

		/// <summary>
		/// Parallel counterpart of GetListOfDistinctGridValues; the dictionary keys act as a
		/// concurrent set, and the list order is unspecified.
		/// </summary>
		public static List<double> GetListOfDistinctGridValuesParallel(double[,] grid)
		{
			ConcurrentDictionary<double, byte> values = new ConcurrentDictionary<double, byte>();
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			Parallel.For(0, columnCount, x =>
			{
				for (int y = 0; y < rowCount; y++)
				{
					values.TryAdd(grid[x, y], 0);
				}
			});
			return values.Keys.ToList();
		}

		/// <summary>
		/// Distinct values including the null value, collected into a set with constant-time
		/// membership checks.
		/// </summary>
		public static HashSet<double> GetHashSetOfDistinctGridValues(double[,] grid)
		{
			HashSet<double> distinctZones = new HashSet<double>();
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (!distinctZones.Contains(grid[x, y]))
					{
						distinctZones.Add(grid[x, y]);
					}
				}
			}
			return distinctZones;
		}

		/// <summary>
		/// Pairs each non-null value with its row-major index from BitArray2D. The scan is column
		/// by column, so the keys do not come out in ascending order.
		/// </summary>
		public static List<KeyValuePair<uint, double>> GetNonNullValuesAndPositions(this double[,] grid, double nullValue)
		{
			List<KeyValuePair<uint, double>> list = new List<KeyValuePair<uint, double>>();
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y] != nullValue)
					{
						list.Add(new KeyValuePair<uint, double>(BitArray2D.GetRowMajorOrderIndexWithoutBoundsChecks(columnCount, x, y), grid[x, y]));
					}
				}
			}
			return list;
		}

		/// <summary>
		/// True when every in-grid neighbour, of the eight, has the same bit as the cell at index
		/// in a row-major bit array. Offset ranges are clipped at the borders: with 4 columns and 3
		/// rows, index 0 only checks 1, 4 and 5, and index 11 only checks 6, 7 and 10.
		/// </summary>
		public static bool BitArrayIndexIsIsolated(BitArray bitArray, int columnCount, int rowCount, int index)
		{
			int startX = index % columnCount == 0 ? 0 : -1;
			int endX = index % columnCount == columnCount - 1 ? 0 : 1;
			int startY = index < columnCount ? 0 : -1;
			// Indices from columnCount * (rowCount - 1) up lie in the last row, so no downward
			// offset is tried.
			int endY = columnCount * (rowCount - 1) <= index ? 0 : 1;
			for (int xOffset = startX; xOffset <= endX; xOffset++)
			{
				for (int yOffset = startY; yOffset <= endY; yOffset++)
				{
					if (xOffset == 0 && yOffset == 0) { continue; }
					int newIndex = index + yOffset * columnCount + xOffset;
					if (bitArray[index] != bitArray[newIndex]) { return false; }
				}
			}
			return true;
		}

		/// <summary>
		/// Row-major bit mask with the listed indices set; duplicates are harmless, and an index at
		/// or beyond numColumns * numRows throws.
		/// </summary>
		public static BitArray GridIndicesToBitArray(int numColumns, int numRows, List<uint> gridIndices)
		{
			BitArray bitArray = new BitArray(numColumns * numRows);
			foreach (uint index in gridIndices)
			{
				bitArray.Set((int)index, true);
			}
			return bitArray;
		}

		public static BitArray GridIndicesToBitArray(int numColumns, int numRows, List<int> gridIndices)
		{
			BitArray bitArray = new BitArray(numColumns * numRows);
			foreach (int index in gridIndices)
			{
				bitArray.Set(index, true);
			}
			return bitArray;
		}

		/// <summary>
		/// Inclusive bounding box of the set bits, returned as Rect(xMin, yMin, xMax - xMin, yMax -
		/// yMin) in cell units. For example, set bits at (2,1) and (5,3) give Rect(2, 1, 3, 2), and
		/// a single set bit gives width and height 0. With no bits set the extremes stay at
		/// int.MaxValue and int.MinValue, and the negative width makes the Rect constructor throw.
		/// </summary>
		public static Rect BitArrayBounds(BitArray bitArray, int columnCount, int rowCount)
		{
			int xMin = int.MaxValue;
			int xMax = int.MinValue;
			int yMin = int.MaxValue;
			int yMax = int.MinValue;
			for (int y = 0; y < rowCount; y++)
			{
				int ny = y * columnCount;
				for (int x = 0; x < columnCount; x++)
				{
					if (bitArray[ny + x])
					{
						xMin = x < xMin ? x : xMin;
						xMax = x > xMax ? x : xMax;
						yMin = y < yMin ? y : yMin;
						yMax = y > yMax ? y : yMax;
					}
				}
			}
			return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
		}

		/// <summary>
		/// Selects the cells whose value is within tolerance of the clicked cell's value. Without
		/// contiguous, every such cell in the grid is selected. With it, the candidates are first
		/// cut down by CreateSingleZoneLimitedByPseudoContiguityWithPoint, then labelled into
		/// connected zones, and only the zone containing the clicked cell is kept.
		/// </summary>
		public static BitArray GetSelectedBitArrayUsingFlood(double[,] grid, Point<int> gridCoords, double tolerance, bool contiguous)
		{
			double value = grid[gridCoords.X, gridCoords.Y];
			if (!contiguous) { return CreateSingleZone(grid, value - tolerance, value + tolerance); }
			BitArray newBitArray = CreateSingleZoneLimitedByPseudoContiguityWithPoint(grid, value - tolerance, value + tolerance, gridCoords.X, gridCoords.Y);
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			Stopwatch sw = Stopwatch.StartNew();
			// Zone labelling is limited to the candidate bounding box, and zoneIds is read with
			// row-major indices.
			int[] zoneIds = ZoneClumperUsingBitArrayAndArrays.FindOriginalZonesByScanMethod(columnCount, rowCount, newBitArray, BitArrayBounds(newBitArray, columnCount, rowCount), out Dictionary<int, List<int>> zones);
			sw.Stop();
			Console.WriteLine("Using Arrays: " + sw.Elapsed.TotalSeconds.ToString());
			sw.Restart();
			// Row-major index of the clicked cell; its own value is always inside the range when
			// tolerance is not negative, so it belongs to one of the labelled zones.
			int zoneId = zoneIds[columnCount * gridCoords.Y + gridCoords.X];
			newBitArray = GridIndicesToBitArray(columnCount, rowCount, zones[zoneId]);
			return newBitArray;
		}

		/// <summary>
		/// Row-major bit mask that is true for each non-null cell.
		/// </summary>
		public static BitArray GetNonNullBitmaskFromGrid(this double[,] grid, double nullValue)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			BitArray bitArray = new BitArray(columnCount * rowCount);
			for (int y = 0; y < rowCount; y++)
			{
				int nextChunk = y * columnCount;
				for (int x = 0; x < columnCount; x++)
				{
					bitArray[nextChunk + x] = grid[x, y] != nullValue;
				}
			}
			return bitArray;
		}

		/// <summary>
		/// Writes zoneValue into cells whose value lies in the inclusive range [zoneMin, zoneMax]
		/// and nullValue elsewhere. Null cells are not treated specially, so a null value inside
		/// the range is also marked. Progress is reported in the same 5-percent steps as
		/// SmoothGrid.
		/// </summary>
		public static double[,] CreateSingleZone(double[,] grid, double zoneMin, double zoneMax, double zoneValue, double nullValue, ProgressChangedEventHandler progressEvent = null)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			double[,] newGrid = new double[columnCount, rowCount];
			int currentColumnCount = 0;
			int lastProgress = -1;
			Parallel.For(0, columnCount, x =>
			 {
				 for (int y = 0; y < rowCount; y++)
				 {
					 newGrid[x, y] = (grid[x, y] >= zoneMin && grid[x, y] <= zoneMax) ? zoneValue : nullValue;
				 }
				 int percentComplete = (int)Math.Round(100d * (++currentColumnCount) / columnCount, 0, MidpointRounding.AwayFromZero);
				 if (percentComplete % 5 != 0 || percentComplete <= lastProgress) { return; }
				 lastProgress = percentComplete;
				 progressEvent?.Invoke(null, new ProgressChangedEventArgs(lastProgress, "CreateSingleZone Progress"));
			 });
			return newGrid;

		}

		/// <summary>
		/// Row-major bit mask of the cells in the inclusive range [zoneMin, zoneMax], again with no
		/// null test.
		/// </summary>
		public static BitArray CreateSingleZone(double[,] grid, double zoneMin, double zoneMax)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			BitArray newZoneGrid = new BitArray(columnCount * rowCount);
			for (int y = 0; y < rowCount; y++)
			{
				int nextChunk = y * columnCount;
				for (int x = 0; x < columnCount; x++)
				{
					newZoneGrid.Set(nextChunk + x, ((grid[x, y] >= zoneMin) && (grid[x, y] <= zoneMax)));
				}
			}
			return newZoneGrid;
		}

		/// <summary>
		/// Narrows the in-range cells to a rectangle around the point. Rows are scanned downward
		/// and then upward from pointY until a row with no in-range cell is found; those stopping
		/// rows bound a band. Columns are then scanned right and left from pointX, within that
		/// band, until a column with no in-range cell. The result is the AND of both scans, so an
		/// in-range cell inside the rectangle survives even if it is not connected to the point,
		/// which is why GetSelectedBitArrayUsingFlood labels zones afterwards.
		/// </summary>
		public static BitArray CreateSingleZoneLimitedByPseudoContiguityWithPoint(double[,] grid, double zoneMin, double zoneMax, int pointX, int pointY)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			int smallestTopY = 0;
			int largestBottomY = rowCount - 1;
			BitArray newZoneGrid = new BitArray(columnCount * rowCount);
			bool rowContainsOnlyNull = false;
			for (int y = pointY; y < rowCount; y++)
			{
				int nextChunk = y * columnCount;
				rowContainsOnlyNull = false;
				for (int x = 0; x < columnCount; x++)
				{
					bool isInRange = (grid[x, y] >= zoneMin) && (grid[x, y] <= zoneMax);
					newZoneGrid.Set(nextChunk + x, isInRange);
					// The flag is set once the row holds any in-range cell; the scan stops at the
					// first row where it stays false.
					if (!rowContainsOnlyNull && isInRange) { rowContainsOnlyNull = true; }
				}
				if (!rowContainsOnlyNull)
				{
					// The stopping row, which has no in-range cell, becomes the band's lower
					// bound, so the column scan also reads that empty row. If no row stops the
					// scan, the band keeps its default of the last row.
					largestBottomY = y;
					break;
				}
			}
			rowContainsOnlyNull = false;
			if (pointY > 0)
			{
				for (int y = pointY - 1; y >= 0; y--)
				{
					int nextChunk = y * columnCount;
					rowContainsOnlyNull = false;
					for (int x = 0; x < columnCount; x++)
					{
						bool isInRange = (grid[x, y] >= zoneMin) && (grid[x, y] <= zoneMax);
						newZoneGrid.Set(nextChunk + x, isInRange);
						if (!rowContainsOnlyNull && isInRange) { rowContainsOnlyNull = true; }
					}
					if (!rowContainsOnlyNull)
					{
						smallestTopY = y;
						break;
					}
				}
			}
			// Separate mask for the column scan; columns outside the stopping points stay false
			// and so remove those cells in the final AND.
			BitArray verticalRange = new BitArray(columnCount * rowCount);
			bool columnContainsOnlyNull = false;
			for (int x = pointX; x < columnCount; x++)
			{
				columnContainsOnlyNull = false;
				for (int y = smallestTopY; y <= largestBottomY; y++)
				{
					bool isInRange = (grid[x, y] >= zoneMin) && (grid[x, y] <= zoneMax);
					verticalRange.Set(y * columnCount + x, isInRange);
					if (!columnContainsOnlyNull && isInRange) { columnContainsOnlyNull = true; }
				}
				if (!columnContainsOnlyNull) { break; }
			}
			columnContainsOnlyNull = false;
			if (pointX > 0)
			{
				for (int x = pointX - 1; x >= 0; x--)
				{
					columnContainsOnlyNull = false;
					for (int y = smallestTopY; y <= largestBottomY; y++)
					{
						bool isInRange = (grid[x, y] >= zoneMin) && (grid[x, y] <= zoneMax);
						verticalRange.Set(y * columnCount + x, isInRange);
						if (!columnContainsOnlyNull && isInRange) { columnContainsOnlyNull = true; }
					}
					if (!columnContainsOnlyNull) { break; }
				}
			}
			// BitArray.And modifies newZoneGrid in place and returns that same instance.
			return newZoneGrid.And(verticalRange);
		}

		/// <summary>
		/// Counts non-null cells in the half-open range [zoneMin, zoneMax), so a value equal to
		/// zoneMax is not counted.
		/// </summary>
		public static int CountCellsInRange(this double[,] grid, double zoneMin, double zoneMax, double nullValue)
		{
			int xLen = grid.GetLength(0);
			int yLen = grid.GetLength(1);
			int cellsInRange = 0;
			for (int y = 0; y < yLen; y++)
			{
				for (int x = 0; x < xLen; x++)
				{
					if (grid[x, y] != nullValue && grid[x, y] >= zoneMin && grid[x, y] < zoneMax)
					{
						cellsInRange++;
					}
				}
			}
			return cellsInRange;
		}

		/// <summary>
		/// Rounds each non-null cell in place, with halves going away from zero (e.g. 2.5 becomes 3
		/// at zero places), and returns the same array.
		/// </summary>
		public static double[,] RoundGridValues(double[,] grid, int decimalPlaces, double nullValue)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			Parallel.For(0, columnCount, x =>
							{
								for (int y = 0; y < rowCount; y++)
								{
									if (grid[x, y] != nullValue) { grid[x, y] = Math.Round(grid[x, y], decimalPlaces, MidpointRounding.AwayFromZero); }
								}
							});
			return grid;
		}

		/// <summary>
		/// Reads the grid from RasterStoreFast.Grid when available, otherwise through GetGrid, and
		/// crops it to the subset envelope.
		/// </summary>
		public static double[,] GetGridSubset<T>(this T rasterStore, Rect subsetEnvelope) where T : RasterStore, new()
		{
			return GetGridSubset((rasterStore as RasterStoreFast)?.Grid ?? rasterStore.GetGrid(), rasterStore.Envelope, subsetEnvelope);
		}
		/// <summary>
		/// Crops to the subset envelope by cutting whole cells from each side. Each offset is
		/// converted to cells with halves rounded away from zero, using a cell size taken from the
		/// width, so cells are treated as square. For example, X 0, Width 100 and 10 columns give
		/// 10-unit cells, and a subset at X 20 with Width 50 cuts 2 columns on the left and 3 on
		/// the right, leaving 5. A subset reaching outside the envelope gives negative cuts, and
		/// the copy then indexes outside the grid.
		/// </summary>
		public static double[,] GetGridSubset(double[,] grid, Rect envelope, Rect subsetEnvelope)
		{
			double cellSize = envelope.Width / grid.GetLength(0);

			double leftOffsetInMeters = subsetEnvelope.X - envelope.X;
			double rightOffsetInMeters = (envelope.X + envelope.Width) - (subsetEnvelope.X + subsetEnvelope.Width);
			double topOffsetInMeters = subsetEnvelope.Y - envelope.Y;
			double bottomOffsetInMeters = (envelope.Y + envelope.Height) - (subsetEnvelope.Y + subsetEnvelope.Height);

			int xMinCellsCut = (int)Math.Round(leftOffsetInMeters / cellSize, 0, MidpointRounding.AwayFromZero);
			int xMaxCellsCut = (int)Math.Round(rightOffsetInMeters / cellSize, 0, MidpointRounding.AwayFromZero);
			int yMinCellsCut = (int)Math.Round(topOffsetInMeters / cellSize, 0, MidpointRounding.AwayFromZero);
			int yMaxCellsCut = (int)Math.Round(bottomOffsetInMeters / cellSize, 0, MidpointRounding.AwayFromZero);

			int newColumnCount = grid.GetLength(0) - (xMinCellsCut + xMaxCellsCut);
			int newRowCount = grid.GetLength(1) - (yMaxCellsCut + yMinCellsCut);
			double[,] newGrid = new double[newColumnCount, newRowCount];
			for (int x = 0; x < newColumnCount; x++)
			{
				for (int y = 0; y < newRowCount; y++)
				{
					// yMaxCellsCut comes from the difference between the upper edges, and row 0 is
					// the top row, so the copy starts that many rows down.
					newGrid[x, y] = grid[x + xMinCellsCut, y + yMaxCellsCut];
				}
			}
			return newGrid;
		}

		/// <summary>
		/// Number of cells not equal to the null value.
		/// </summary>
		public static int CalcNonNullCount(double[,] grid, double nullValue)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			int count = 0;
			for (int y = 0; y < rowCount; y++)
			{
				for (int x = 0; x < columnCount; x++)
				{
					if (grid[x, y] != nullValue) { count++; }
				}
			}
			return count;
		}

		/// <summary>
		/// Single-precision counterpart of CalcNonNullCount.
		/// </summary>
		public static int GetNonNullCellCountFromGrid(float[,] grid, float nullValue)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			int count = 0;
			for (int y = 0; y < rowCount; y++)
			{
				for (int x = 0; x < columnCount; x++)
				{
					if (grid[x, y] != nullValue) { count++; }
				}
			}
			return count;
		}

		/// <summary>
		/// Share of the cells, among those non-null in both grids, where gridHigher is strictly
		/// above gridLower. With no such cells the result is 0 / 0 = NaN, and mismatched dimensions
		/// throw.
		/// </summary>
		public static double ProportionOfGridGreaterThanByArea(this double[,] gridHigher, double[,] gridLower, double nullValue)
		{
			double proportion;
			if (gridHigher.GetLength(0) == gridLower.GetLength(0) && gridHigher.GetLength(1) == gridLower.GetLength(1))
			{
				Int64 higherCount = 0;
				Int64 lowerCount = 0;
				Int64 equalCount = 0;
				int columnCount = gridHigher.GetLength(0);
				int rowCount = gridHigher.GetLength(1);
				for (int x = 0; x < columnCount; x++)
				{
					for (int y = 0; y < rowCount; y++)
					{
						if (gridHigher[x, y] == nullValue || gridLower[x, y] == nullValue) { continue; }
						if (gridHigher[x, y] > gridLower[x, y]) { higherCount++; }
						else if (gridHigher[x, y] < gridLower[x, y]) { lowerCount++; }
						else { equalCount++; }
					}
				}
				proportion = (double)higherCount / (higherCount + lowerCount + equalCount);
			}
			else
			{
				throw new Exception();
			}
			return proportion;
		}

		/// <summary>
		/// Sum of grid1 - grid2 over cells that are non-null in both grids and where grid1 is
		/// higher. For example, pairs (5,3) and (1,4) sum to 2. The result is in value units per
		/// cell; multiplying by the cell area gives a volume. Mismatched sizes throw with a message
		/// that reports both sizes.
		/// </summary>
		public static double UnitVolumeOfGridGreaterThan(this double[,] grid1, double[,] grid2, double nullValue)
		{
			if (grid1.GetLength(0) != grid2.GetLength(0) || grid1.GetLength(1) != grid2.GetLength(1))
			{
				throw new ArgumentException("Design and elevation grids were different sizes. This can be caused by a corrupt region design. To resolve, please redesign affected regions from the ‘Elevations’ surface. Redesigning from the ‘Design’ surface will not resolve the issue." + Environment.NewLine + $"Sizes are {grid1.GetLength(0)}×{grid1.GetLength(1)} vs {grid2.GetLength(0)}×{grid2.GetLength(1)}.");
			}
			double sum = 0d;

			int columnCount = grid1.GetLength(0);
			int rowCount = grid1.GetLength(1);
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					double value1 = grid1[x, y];
					double value2 = grid2[x, y];
					if (value1 == nullValue || value2 == nullValue) { continue; }
					if (value1 > value2)
					{
						sum = sum + (value1 - value2);
					}
				}
			}
			return sum;
		}

		/// <summary>
		/// Mirror of UnitVolumeOfGridGreaterThan that sums grid2 - grid1 where grid2 is higher, so
		/// the same pairs (5,3) and (1,4) give 3.
		/// </summary>
		public static double UnitVolumeOfGridLessThan(this double[,] grid1, double[,] grid2, double nullValue)
		{
			if (grid1.GetLength(0) != grid2.GetLength(0) || grid1.GetLength(1) != grid2.GetLength(1))
			{
				throw new Exception();
			}
			double sum = 0.0;

			int columnCount = grid1.GetLength(0);
			int rowCount = grid1.GetLength(1);
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					double value1 = grid1[x, y];
					double value2 = grid2[x, y];
					if (value1 == nullValue || value2 == nullValue) { continue; }
					if (value2 > value1)
					{
						sum = sum + (value2 - value1);
					}
				}
			}
			return sum;
		}

		/// <summary>
		/// Number of cells, non-null in both grids, where grid1 is strictly higher.
		/// </summary>
		public static int UnitAreaOfGridGreaterThan(double[,] grid1, double[,] grid2, double nullValue)
		{
			if (grid1.GetLength(0) != grid2.GetLength(0) || grid1.GetLength(1) != grid2.GetLength(1))
			{
				throw new Exception();
			}
			int sum = 0;
			int columnCount = grid1.GetLength(0);
			int rowCount = grid1.GetLength(1);
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					double value1 = grid1[x, y];
					double value2 = grid2[x, y];
					if (value1 == nullValue || value2 == nullValue) { continue; }
					if (value1 > value2)
					{
						sum = sum + 1;
					}
				}
			}
			return sum;
		}

		/// <summary>
		/// Number of cells, non-null in both grids, where grid2 is strictly higher.
		/// </summary>
		public static int UnitAreaOfGridLessThan(double[,] grid1, double[,] grid2, double nullValue)
		{
			if (grid1.GetLength(0) != grid2.GetLength(0) || grid1.GetLength(1) != grid2.GetLength(1))
			{
				throw new Exception();
			}
			int sum = 0;
			int columnCount = grid1.GetLength(0);
			int rowCount = grid1.GetLength(1);
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					double value1 = grid1[x, y];
					double value2 = grid2[x, y];
					if (value1 == nullValue || value2 == nullValue) { continue; }
					if (value2 > value1)
					{
						sum = sum + 1;
					}
				}
			}
			return sum;
		}

		/// <summary>
		/// New grid with constant added to each non-null cell; null cells stay null.
		/// </summary>
		public static double[,] AddValueToGrid(double[,] grid, double nullValue, double constant)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			double[,] gridNew = InitializeGridWithValue(columnCount, rowCount, nullValue);
			Parallel.For(0, columnCount, x =>
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y] == nullValue) { continue; }
					gridNew[x, y] = grid[x, y] + constant;
				}
			});
			return gridNew;
		}


		/// <summary>
		/// Adds constant to each non-null cell of the given array and returns that array;
		/// SetImportExport relies on this to shift a design grid.
		/// </summary>
		public static double[,] AddValueToGridInPlace(this double[,] grid, double nullValue, double constant)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			Parallel.For(0, columnCount, x =>
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y] != nullValue) { grid[x, y] += constant; }
				}
			});
			return grid;
		}

		/// <summary>
		/// Sums cell by cell wherever grid1 is non-null; null cells in grid1 stay null.
		/// </summary>
		public static double[,] AddGrids(double[,] grid1, double[,] grid2, double nullValue, bool treatNullsInGrid2AsZero = false)
		{
			int columnCount = grid1.GetLength(0);
			int rowCount = grid1.GetLength(1);
			if (columnCount != grid2.GetLength(0) || rowCount != grid2.GetLength(1)) { throw new Exception("AddGrids cannot be performed on grid with different dimensions."); }
			double[,] gridNew = InitializeGridWithValue(columnCount, rowCount, nullValue);
			Parallel.For(0, columnCount, x =>
			 {
				 for (int y = 0; y < rowCount; y++)
				 {
					 if (grid1[x, y] != nullValue)
					 {
						 // Only with the flag does a null grid2 cell count as zero; otherwise
						 // grid2's null value is added as an ordinary number.
						 if (treatNullsInGrid2AsZero && grid2[x, y] == nullValue)
						 {
							 gridNew[x, y] = grid1[x, y];
						 }
						 else
						 {
							 gridNew[x, y] = grid1[x, y] + grid2[x, y];
						 }
					 }
				 }
			 });
			return gridNew;
		}

		/// <summary>
		/// Difference grid1 - grid2 wherever both are non-null, and null elsewhere. SetImportExport
		/// reads positive results as fill and negative results as cut.
		/// </summary>
		public static double[,] SubtractGrids(double[,] grid1, double[,] grid2, double nullValue)
		{
			int columnCount = grid1.GetLength(0);
			int rowCount = grid1.GetLength(1);
			if (columnCount != grid2.GetLength(0) || rowCount != grid2.GetLength(1)) { throw new Exception("SubtractGrids cannot be performed on grid with different dimensions."); }
			double[,] gridNew = InitializeGridWithValue(columnCount, rowCount, nullValue);
			Parallel.For(0, columnCount, x =>
			{
				for (int y = 0; y < rowCount; y++)
				{
					double value1 = grid1[x, y];
					double value2 = grid2[x, y];
					if (value1 != nullValue && value2 != nullValue)
					{
						gridNew[x, y] = value1 - value2;
					}
				}
			});
			return gridNew;
		}

		/// <summary>
		/// New grid with each non-null cell multiplied by constant.
		/// </summary>
		public static double[,] MultiplyGridByValue(this double[,] grid, double nullValue, double constant)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			double[,] gridNew = InitializeGridWithValue(columnCount, rowCount, nullValue);
			Parallel.For(0, columnCount, x =>
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y] == nullValue) { continue; }
					gridNew[x, y] = grid[x, y] * constant;
				}
			});
			return gridNew;
		}

		/// <summary>
		/// Weighted blend where both grids are non-null; for example, a proportion of 0.25 with
		/// values 8 and 4 gives 0.25 * 8 + 0.75 * 4 = 5.
		/// </summary>
		public static double[,] InterpolateGrids(double[,] grid1, double[,] grid2, double proportionGrid1, double nullValue)
		{
			int columnCount = grid1.GetLength(0);
			int rowCount = grid1.GetLength(1);
			double proportionGrid2 = 1d - proportionGrid1;
			if (columnCount != grid2.GetLength(0) || rowCount != grid2.GetLength(1)) { throw new Exception("InterpolateGrids requires grids with the same dimensions."); }
			double[,] gridNew = InitializeGridWithValue(columnCount, rowCount, nullValue);
			Parallel.For(0, columnCount, x =>
			 {
				 for (int y = 0; y < rowCount; y++)
				 {
					 double value1 = grid1[x, y];
					 double value2 = grid2[x, y];
					 if (value1 != nullValue && value2 != nullValue)
					 {
						 gridNew[x, y] = (value1 * proportionGrid1) + (proportionGrid2 * value2);
					 }
				 }
			 });
			return gridNew;
		}

		/// <summary>
		/// Applies combiner only where both cells are non-null, so the delegate never sees the null
		/// value; it may be called from several threads at once.
		/// </summary>
		public static double[,] CombineGrids(double[,] grid1, double[,] grid2, double nullValue, Func<double, double, double> combiner)
		{
			int columnCount = grid1.GetLength(0);
			int rowCount = grid1.GetLength(1);
			if (columnCount != grid2.GetLength(0) || rowCount != grid2.GetLength(1))
			{ throw new Exception("CombineGrids requires grids with the same dimensions."); }
			double[,] gridNew = InitializeGridWithValue(columnCount, rowCount, nullValue);
			Parallel.For(0, columnCount, x =>
			 {
				 for (int y = 0; y < rowCount; y++)
				 {
					 double value1 = grid1[x, y];
					 double value2 = grid2[x, y];
					 if (value1 != nullValue && value2 != nullValue)
					 {
						 gridNew[x, y] = combiner(value1, value2);
					 }
				 }
			 });
			return gridNew;
		}

		/// <summary>
		/// In-place exact-match replacement; with ==, a NaN oldValue matches nothing, and a null
		/// cell is replaced if oldValue equals the null value.
		/// </summary>
		public static double[,] ReplaceValueInPlace(this double[,] grid, double oldValue, double newValue)
		{
			int xLen = grid.GetLength(0);
			int yLen = grid.GetLength(1);
			Parallel.For(0, xLen, x =>
			{
				for (int y = 0; y < yLen; y++)
				{
					if (grid[x, y] == oldValue) { grid[x, y] = newValue; }
				}
			});
			return grid;
		}

		/// <summary>
		/// In-place lookup replacement of each cell whose value is a key.
		/// </summary>
		public static double[,] ReplaceValuesInPlace(double[,] grid, Dictionary<double, double> newValues)
		{
			int xLen = grid.GetLength(0);
			int yLen = grid.GetLength(1);
			Parallel.For(0, xLen, x =>
			{
				for (int y = 0; y < yLen; y++)
				{
					foreach (KeyValuePair<double, double> valuePair in newValues)
					{
						if (grid[x, y] == valuePair.Key)
						{
							grid[x, y] = valuePair.Value;
							// Stopping after the first match means a cell mapped A to B is not
							// mapped again when B is also a key.
							break;
						}
					}
				}
			});
			return grid;
		}

		/// <summary>
		/// In place: non-null cells at or below the threshold are set to newValue.
		/// </summary>
		public static double[,] ReplaceIfValueLessOrEqualTo(this double[,] grid, double thresholdValue, double newValue, double nullValue)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			Parallel.For(0, columnCount, x =>
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y] != nullValue && grid[x, y] <= thresholdValue) { grid[x, y] = newValue; }
				}
			});
			return grid;
		}

		/// <summary>
		/// In place: non-null cells strictly below the threshold are set to newValue. The swapped
		/// local names still give GetLength(0) to the outer x loop.
		/// </summary>
		public static double[,] ReplaceIfValueLessThan(double[,] grid, double thresholdValue, double newValue, double nullValue)
		{
			int yLength = grid.GetLength(0);
			int xLength = grid.GetLength(1);
			Parallel.For(0, yLength, x =>
			{
				for (int y = 0; y < xLength; y++) { if (grid[x, y] != nullValue && grid[x, y] < thresholdValue) { grid[x, y] = newValue; } }
			});
			return grid;
		}

		/// <summary>
		/// In place: non-null cells strictly above the threshold are set to newValue.
		/// </summary>
		public static double[,] ReplaceIfValueGreaterThan(double[,] grid, double thresholdValue, double newValue, double nullValue)
		{
			int yLength = grid.GetLength(0);
			int xLength = grid.GetLength(1);
			Parallel.For(0, yLength, x =>
			 {
				 for (int y = 0; y < xLength; y++) { if (grid[x, y] != nullValue && grid[x, y] > thresholdValue) { grid[x, y] = newValue; } }
			 });
			return grid;
		}

		/// <summary>
		/// In place: non-null cells at or above the threshold are set to newValue.
		/// </summary>
		public static double[,] ReplaceIfValueGreaterOrEqualTo(this double[,] grid, double thresholdValue, double newValue, double nullValue)
		{
			int yLength = grid.GetLength(0);
			int xLength = grid.GetLength(1);
			Parallel.For(0, yLength, x =>
			{
				for (int y = 0; y < xLength; y++) { if (grid[x, y] != nullValue && grid[x, y] >= thresholdValue) { grid[x, y] = newValue; } }
			});
			return grid;
		}

		/// <summary>
		/// In place, with both bounds exclusive: with min 2 and max 5, values 3 and 4 are replaced
		/// but 2 and 5 are not.
		/// </summary>
		public static double[,] ReplaceIfValueIsWithinRange(double[,] grid, double thresholdValueMin, double thresholdValueMax, double newValue, double nullValue)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			Parallel.For(0, columnCount, x =>
			{
				for (int y = 0; y < rowCount; y++)
				{
					double currentVal = grid[x, y];
					if (currentVal != nullValue && grid[x, y] > thresholdValueMin && grid[x, y] < thresholdValueMax) { grid[x, y] = newValue; }
				}
			});
			return grid;
		}

		/// <summary>
		/// In place, with bounds kept: with min 2 and max 5, values 1 and 6 are replaced while 2
		/// through 5 stay.
		/// </summary>
		public static double[,] ReplaceIfValueIsOutsideRange(double[,] grid, double thresholdValueMin, double thresholdValueMax, double newValue, double nullValue)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			Parallel.For(0, columnCount, x =>
			{
				for (int y = 0; y < rowCount; y++)
				{
					double currentVal = grid[x, y];
					if (currentVal != nullValue && (grid[x, y] < thresholdValueMin || grid[x, y] > thresholdValueMax)) { grid[x, y] = newValue; }
				}
			});
			return grid;
		}

		/// <summary>
		/// New grid holding replaceValue where both grids are non-null and equal, grid1's value
		/// where both are non-null and differ, and null elsewhere.
		/// </summary>
		public static double[,] ReplaceValueIfSameInBothGrids(double[,] grid1, double[,] grid2, double nullValue, double replaceValue)
		{
			int columnCount = grid1.GetLength(0);
			int rowCount = grid1.GetLength(1);
			if (columnCount != grid2.GetLength(0) || rowCount != grid2.GetLength(1))
			{ throw new Exception("ReplaceValueIfSameInBothGrids cannot be performed on grids with different dimensions."); }
			double[,] gridNew = InitializeGridWithValue(columnCount, rowCount, nullValue);
			Parallel.For(0, columnCount, x =>
			 {
				 for (int y = 0; y < rowCount; y++)
				 {
					 double value1 = grid1[x, y];
					 double value2 = grid2[x, y];
					 if (value1 != nullValue && value2 != nullValue)
					 {
						 gridNew[x, y] = (value1 == value2) ? replaceValue : value1;
					 }
				 }
			 });
			return gridNew;
		}

		/// <summary>
		/// Places the old grid's non-null cells into a larger null-filled grid over newEnvelope at
		/// the old cell size. Each cell is moved through its world point from
		/// RasterMorphs.GridPoint2UTM and GetGridLocation. Cell sizes are read from the old width
		/// and height separately, and an old cell that maps outside the new grid throws when
		/// written.
		/// </summary>
		public static double[,] GetPaddedGrid(double[,] oldGrid, Rect oldEnvelope, Rect newEnvelope, double nullValue)
		{
			int oldColCount = oldGrid.GetLength(0);
			int oldRowCount = oldGrid.GetLength(1);
			double oldCellSize = oldEnvelope.Width / oldColCount;
			double oldRowSize = oldEnvelope.Height / oldRowCount;
			int newColCount = (int)(newEnvelope.Width / oldCellSize);
			int newRowCount = (int)(newEnvelope.Height / oldRowSize);
			double[,] newGrid = InitializeGridWithValue(newColCount, newRowCount, nullValue);
			for (int x = 0; x < oldColCount; x++)
			{
				for (int y = 0; y < oldRowCount; y++)
				{
					if (oldGrid[x, y] != nullValue)
					{
						Point utm = RasterMorphs.GridPoint2UTM(oldGrid, oldEnvelope, x, y);
						Point<int> point = GetGridLocation(newEnvelope, newGrid, utm);
						newGrid[point.X, point.Y] = oldGrid[x, y];
					}
				}
			}
			return newGrid;
		}

		/// <summary>
		/// Element copy of the grid with the same dimensions; the allocation and copy run inside
		/// RunWith.RetryIfRunsOutOfMemory.
		/// </summary>
		public static double[,] CloneGrid(this double[,] grid)
		{
			return RunWith.RetryIfRunsOutOfMemory(() =>
			{
				double[,] newGrid = new double[grid.GetLength(0), grid.GetLength(1)];
				Array.Copy(grid, newGrid, grid.Length);
				return newGrid;
			});
		}

		/// <summary>
		/// Histogram over the grid's own non-null minimum and maximum from DataStatistics.
		/// </summary>
		public static List<int> GridToBucketList(double[,] grid, double nullValue, int totalBuckets)
		{
			DataStatistics dataStats = new DataStatistics(grid, nullValue);
			return new List<int>(GridToBucketArray(grid, dataStats.Minimum, dataStats.Maximum, nullValue, totalBuckets));
		}

		public static List<int> GridToBucketList(double[,] grid, double min, double max, double nullValue, int totalBuckets)
		{
			return new List<int>(GridToBucketArray(grid, min, max, nullValue, totalBuckets));
		}

		/// <summary>
		/// Histogram of non-null values into totalBuckets equal-width buckets between min and max.
		/// Null tests use CompareTo, so a NaN null value is skipped. Values must lie within [min,
		/// max]; only the exact maximum is folded into the last bucket.
		/// </summary>
		public static int[] GridToBucketArray(double[,] grid, double min, double max, double nullValue, int totalBuckets)
		{
			int[] buckets = new int[totalBuckets];
			double bucketRange = (max - min) / totalBuckets;
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			for (int x = 0; x < columnCount; x++)
			{
				for (int y = 0; y < rowCount; y++)
				{
					if (grid[x, y].CompareTo(nullValue) != 0)
					{
						int index = 0;
						if (bucketRange > 0d)
						{
							// For example, min 0, max 10 and 5 buckets give a width of 2, so 3
							// lands in bucket 1 and 10 computes to 5, which is pulled back to 4.
							index = (int)((grid[x, y] - min) / bucketRange);
							if (index == totalBuckets) { index -= 1; }
						}

						buckets[index]++;
					}
					else
					{ continue; }
				}
			}
			return buckets;
		}

		/// <summary>
		/// Writes the grid to the console one line per row, including null values, between dashed
		/// marker lines that carry the name.
		/// </summary>
		public static void PrintGridToConsole(double[,] grid, string name)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("----------------- " + name);
			for (int y = 0; y < rowCount; y++)
			{
				bool added = false;
				for (int x = 0; x < columnCount; x++)
				{
					sb.Append(grid[x, y].ToString() + " ");
					added = true;
				}
				if (added) { sb.AppendLine(); }
			}
			sb.AppendLine("-----------------");
			Console.WriteLine(sb.ToString());
		}

		/// <summary>
		/// Like PrintGridToConsole but with null cells left out, so columns do not line up, and
		/// rows that are entirely null produce no line.
		/// </summary>
		public static void PrintGridToConsoleWithoutNulls(double[,] grid, double nullValue, string name)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("----------------- " + name);
			for (int y = 0; y < rowCount; y++)
			{
				bool added = false;
				for (int x = 0; x < columnCount; x++)
				{
					if (grid[x, y] != nullValue)
					{
						sb.Append(grid[x, y] + " ");
						added = true;
					}
				}
				if (added) { sb.AppendLine(); }
			}
			sb.AppendLine("-----------------");
			Console.WriteLine(sb.ToString());
		}

		/// <summary>
		/// Writes each cell with the invariant culture, follows every cell with the column
		/// separator, the last one included, and ends each row with the row separator. Null cells
		/// are written as empty text. For example, 2x2 cells 1, null / 3, 4 with "," and ";" give
		/// "1,,;3,4,;", the form DeserializeGridFromString expects.
		/// </summary>
		public static string SerializeGridToString(double[,] grid, string columSeparator, string rowSeparator, double nullValue)
		{
			int columnCount = grid.GetLength(0);
			int rowCount = grid.GetLength(1);
			StringBuilder sb = new StringBuilder();
			for (int y = 0; y < rowCount; y++)
			{
				StringBuilder sbRow = new StringBuilder();
				for (int x = 0; x < columnCount; x++)
				{
					if (grid[x, y] != nullValue)
					{
						sbRow.Append(grid[x, y].ToString(CultureInfo.InvariantCulture));
					}
					sbRow.Append(columSeparator);
				}
				sb.Append(sbRow.ToString());
				sb.Append(rowSeparator);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reverses SerializeGridToString: empty fields become nullValue and other fields parse
		/// with "." as the decimal separator. An empty string returns null.
		/// </summary>
		public static double[,] DeserializeGridFromString(string gridString, string columnSeparator, string rowSeparator, double nullValue)
		{
			double[,] grid = null;
			NumberFormatInfo provider = new NumberFormatInfo { NumberDecimalSeparator = "." };
			if (gridString.Length > 0)
			{
				int l = gridString.IndexOf(rowSeparator);
				if (l == -1)
				{
					// Input holding a single row without a row separator gets one appended, so the
					// row counts below still find one row.
					gridString = gridString + rowSeparator;
					l = gridString.IndexOf(rowSeparator);
				}

				// The column count is the number of column separators in the first row, which
				// matches the cell count because each cell carries its own separator; "1,,;3,4,;"
				// gives 2 columns and 2 rows.
				int columnCount = gridString.Substring(0, l).CountStringOccurrences(columnSeparator);
				int rowCount = gridString.CountStringOccurrences(rowSeparator);
				grid = new double[columnCount, rowCount];
				int startNextIndexBy = 0;
				string chunk;
				for (int y = 0; y < rowCount; y++)
				{
					int j = gridString.IndexOf(rowSeparator, startNextIndexBy);
					if (j > -1)
					{
						chunk = gridString.Substring(startNextIndexBy, j - startNextIndexBy);
					}
					else
					{
						chunk = gridString.Substring(startNextIndexBy);
					}
					// The next row starts after this chunk and its separator, so the same
					// separator is never found twice.
					startNextIndexBy = startNextIndexBy + chunk.Length + rowSeparator.Length;
					var splitString = chunk.Split(new[] { columnSeparator }, StringSplitOptions.None);
					for (int x = 0; x < columnCount; x++)
					{
						grid[x, y] = (splitString[x] == string.Empty) ? nullValue : Convert.ToDouble(splitString[x], provider);
					}
				}
			}
			return grid;
		}

		/// <summary>
		/// Takes the bounding box of the boundary points, snaps it outward to multiples of
		/// cellSize, returns that envelope through the out parameter, and allocates a null-filled
		/// grid of that size. Fewer than 3 points throw.
		/// </summary>
		public static double[,] InitializeGridBasedOnBoundary(List<Point> boundary, out Rect envelope, double nullValue, double cellSize)
		{
			if (boundary.Count < 3) { throw new Exception("Boundary must have at least 3 points to create a SerializableGridLayer"); }
			double xMin = boundary.Min(b => b.X);
			double xMax = boundary.Max(b => b.X);
			double yMin = boundary.Min(b => b.Y);
			double yMax = boundary.Max(b => b.Y);
			envelope = new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
			return InitializeGridBasedonEnvelope(ref envelope, nullValue, cellSize);
		}

		/// <summary>
		/// Snaps the envelope outward to multiples of cellSize, hands it back through ref, and
		/// allocates a grid of the snapped size filled with initialValue.
		/// </summary>
		public static double[,] InitializeGridBasedonEnvelope(ref Rect envelope, double initialValue, double cellSize)
		{
			envelope = GetAcceptableEnvelopeBasedonEnvelope(envelope, cellSize);
			return InitializeGridBasedonEnvelope(envelope, initialValue, cellSize);
		}

		/// <summary>
		/// Column and row counts are truncated, so an envelope that is not a whole number of cells
		/// loses its partial last column and row.
		/// </summary>
		public static double[,] InitializeGridBasedonEnvelope(Rect envelope, double initialValue, double cellSize)
		{
			int columnCount = (int)(envelope.Width / cellSize);
			int rowCount = (int)(envelope.Height / cellSize);
			return InitializeGridWithValue(columnCount, rowCount, initialValue);
		}

		/// <summary>
		/// Rounds the minimum corner down and the maximum corner up to multiples of cellSize. For
		/// example, X 3.2 with Width 5 and cellSize 2 becomes X 2 with Width 8.
		/// </summary>
		public static Rect GetAcceptableEnvelopeBasedonEnvelope(this Rect envelope, double cellSize)
		{
			double xMin = Math.Floor(envelope.X / cellSize) * cellSize;
			double yMin = Math.Floor(envelope.Y / cellSize) * cellSize;
			double xMax = Math.Ceiling((envelope.X + envelope.Width) / cellSize) * cellSize;
			double yMax = Math.Ceiling((envelope.Y + envelope.Height) / cellSize) * cellSize;
			return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
		}

		/// <summary>
		/// Checks that both rasters share envelope, null value and dimensions before shifting
		/// design toward the requested import/export volume.
		/// </summary>
		public static double SetImportExport(double importExportVolume, RasterStoreFast design, RasterStoreFast source)
		{
			// source should be on the same grid as design
			if (design.Envelope != source.Envelope) { throw new ArgumentException("The source and design grids address different areas"); }
			if (design.NullValue != source.NullValue) { throw new ArgumentException("The null values must match to be able to compare them"); }
			if (design.RowCount != source.RowCount ||
				design.ColumnCount != source.ColumnCount) { throw new ArgumentException("The grid must match to be able to compare them"); }
			return SetImportExport(importExportVolume, design.Grid, source.Grid, design.NullValue, design.CellWidth);
		}

		/// <summary>
		/// Checks envelope and null value, then shifts design using its PixelSize as the cell size.
		/// </summary>
		public static double SetImportExport(double importExportVolume, SerializableGridLayer design, SerializableGridLayer source)
		{
			if (design.Envelope != source.Envelope) { throw new ArgumentException("The source and design grids address different areas"); }
			if (design.NullValue != source.NullValue) { throw new ArgumentException("The null values must match to be able to compare them"); }
			return SetImportExport(importExportVolume, design.Grid, source.Grid, design.NullValue, design.PixelSize);
		}

		/// <summary>
		/// Cut/fill statistics come from design minus source over cells non-null in both.
		/// </summary>
		public static double SetImportExport(double importExportVolume, double[,] designGrid, double[,] sourceGrid, double nullValue, double cellSize)
		{
			DataStatistics cutFillStats = new DataStatistics(SubtractGrids(designGrid, sourceGrid, nullValue), nullValue);
			// positive cutFill values are filling, negative cutFill values are cutting)
			return SetImportExport(importExportVolume, designGrid, nullValue, cutFillStats, cellSize);
		}

		/// <summary>
		/// Finds the uniform height offset that brings the net fill volume to importExportVolume,
		/// then adds it in place to every non-null design cell and returns it. For example, cell
		/// size 2 (area 4), a net cut/fill sum of 10 over 30 cells and a target of 100 leave 100 -
		/// 40 = 60 to spread over 120 units of area, which gives 0.5. The new net is (10 + 30 *
		/// 0.5) * 4 = 100.
		/// </summary>
		public static double SetImportExport(double importExportVolume, double[,] designGrid, double nullValue, DataStatistics cutFillStats, double cellSize)
		{
			double cellArea = cellSize * cellSize;
			importExportVolume -= cutFillStats.Sum * cellArea;
			// Despite its name this holds the total plan area of the counted cells (count times
			// cell area), which is what turns a volume into a height.
			double nonNullDesignCells = cutFillStats.Count * cellArea;
			double offsetNecessary = importExportVolume / nonNullDesignCells;
			AddValueToGridInPlace(designGrid, nullValue, offsetNecessary);
			return offsetNecessary;
		}

		#region Grids

		/// <summary>
		/// Column and row counts of the grid.
		/// </summary>
		public static void GetSize(double[,] grid, out int columns, out int rows)
		{
			columns = grid.GetUpperBound(0) + 1;
			rows = grid.GetUpperBound(1) + 1;
		}

		public static double DownsampleCell(double[,] grid, int column, int row, int sampleSize, double nullValue)
		{
			return DownsampleCell(grid, column, row, sampleSize, sampleSize, nullValue);
		}
		/// <summary>
		/// Mean of the non-null cells in the window that starts at (columnStart, rowStart) and
		/// spans the given sample sizes, clipped to the grid; returns nullValue when the window has
		/// no data. The ends are computed before negative starts are clamped, so a window starting
		/// at -2 with size 5 covers only indices 0 to 2.
		/// </summary>
		public static double DownsampleCell(double[,] grid, int columnStart, int rowStart, int colSampleSize,
			int rowSampleSize, double nullValue)
		{
			double sum = 0;
			int count = 0;
			GetSize(grid, out int colMax, out int rowMax);
			int rowEnd = Math.Min(rowStart + rowSampleSize, rowMax);
			int colEnd = Math.Min(columnStart + colSampleSize, colMax);
			columnStart = Math.Max(0, columnStart);
			rowStart = Math.Max(0, rowStart);
			bool nullIsNaN = double.IsNaN(nullValue);
			for (int row = rowStart; row < rowEnd; row++)
			{
				for (int column = columnStart; column < colEnd; column++)
				{
					double thisCell = grid[column, row];
					// A NaN null value never matches ==, so it is skipped here explicitly.
					if (nullIsNaN && double.IsNaN(thisCell)) { continue; }
					if (thisCell == nullValue) { continue; }
					sum += thisCell;
					count++;
				}
			}
			if (count != 0)
			{
				return sum / count;
			}
			return nullValue;
		}


		/// <summary>
		/// Averages the grid down to (newCols + 1) by (newRows + 1) samples, with each output cell
		/// centred on original position col * colMax / newCols. The first and last outputs
		/// therefore sit on the grid edges. For example, 100 columns with sampleSize 4 give newCols
		/// 25 and 4-cell windows, and output column 25 averages only original columns 98 and 99.
		/// </summary>
		public static double[,] DownsampleGrid(double[,] inGrid, double sampleSize, double nullValue,
			System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			GetSize(inGrid, out int colMax, out int rowMax);
			cancellationToken.ThrowIfCancellationRequested();
			// At least 2 intervals, so the output is never smaller than 3x3.
			int newRows = Math.Max(2, (int)(rowMax / sampleSize));
			// Window size rounded up, so the windows together span every original row.
			int rowSampleSize = (rowMax + newRows - 1) / newRows;
			int newCols = Math.Max(2, (int)(colMax / sampleSize));
			int colSampleSize = (colMax + newCols - 1) / newCols;
			cancellationToken.ThrowIfCancellationRequested();
			double[,] newGrid = new double[newCols + 1, newRows + 1];
			for (int row = 0; row <= newRows; row++)
			{
				for (int col = 0; col <= newCols; col++)
				{
					cancellationToken.ThrowIfCancellationRequested();
					int ix = col * colMax / newCols - colSampleSize / 2;
					int jx = row * rowMax / newRows - rowSampleSize / 2;
					var value = DownsampleCell(inGrid, ix, jx, colSampleSize, rowSampleSize, nullValue);
					newGrid[col, row] = value;
				}
			}
			return newGrid;
		}

		/// <summary>
		/// Earlier blocked downsampling: newCols by newRows outputs, each averaging a window that
		/// starts at col * colMax / newCols rather than being centred there.
		/// </summary>
		public static double[,] DownsampleGridOld(double[,] inGrid, int sampleSize, double nullValue)
		{
			GetSize(inGrid, out int colMax, out int rowMax);
			int newRows = Math.Max(2, rowMax / sampleSize);
			int rowSampleSize = (rowMax + newRows - 1) / newRows;
			int newCols = Math.Max(2, colMax / sampleSize);
			int colSampleSize = (colMax + newCols - 1) / newCols;
			double[,] newGrid = new double[newCols, newRows];
			for (int row = 0; row < newRows; row++)
			{
				for (int col = 0; col < newCols; col++)
				{
					int ix = col * colMax / newCols;
					int jx = row * rowMax / newRows;
					var value = DownsampleCell(inGrid, ix, jx, colSampleSize, rowSampleSize, nullValue);
					newGrid[col, row] = value;
				}
			}
			return newGrid;
		}

		[Obsolete("Use LimitGridSize instead")]
		public static double[,] LimitGridSizeOld(double[,] grid, int maxCellCount, double nullValue)
		{
			int nonNullCount = CalcNonNullCount(grid, nullValue);
			if (nonNullCount > maxCellCount)
			{
				while (true)
				{
					double[,] testGrid = DownsampleGridOld(grid, 2, nullValue);
					int testCount = nonNullCount;
					nonNullCount = CalcNonNullCount(testGrid, nullValue);
					if (nonNullCount < maxCellCount)
					{
						if (Math.Abs(nonNullCount - maxCellCount) > Math.Abs(testCount - maxCellCount))
						{
							break;
						}
						grid = testGrid;
						break;
					}
					grid = testGrid;
				}
			}
			return grid;
		}

		/// <summary>
		/// Downsamples only when the non-null count exceeds maxCellCount, choosing the sample size
		/// in a single step instead of halving repeatedly. With creepBigger, four creep passes then
		/// spread data up to four cells into neighbouring nulls, on a clone if no downsampling
		/// happened so the caller's array is untouched.
		/// </summary>
		public static double[,] LimitGridSize(this double[,] grid, int maxCellCount, double nullValue, bool creepBigger = false,
			System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			GetSize(grid, out int colMax, out int rowMax);
			cancellationToken.ThrowIfCancellationRequested();
			int nonNullCount = GridHelpers.CalcNonNullCount(grid, nullValue);
			double[,] resultGrid = grid;
			if (maxCellCount < nonNullCount)
			{
				// n = c(l + b) / (l + 1)(b + 1)
				// c is the maxCellCount
				// l is the length of the grid, colMax
				// b is the height of the grid, rowMax
				// try using the quadradic formula
				double A = colMax * rowMax;
				// These are the coefficients of C s^2 + B s + A = 0, which comes from requiring
				// nonNullCount * (colMax / s + 1)(rowMax / s + 1) / (colMax * rowMax) =
				// maxCellCount. That models DownsampleGrid's output of newCols + 1 by newRows + 1
				// cells, with the non-null share kept unchanged.
				double B = colMax + rowMax;
				double C = 1 - ((maxCellCount * A) / nonNullCount);
				double D = B * B - 4 * C * A;
				if (D > 0)
				{
					// For example, a 100x100 grid with 10000 non-null cells and a limit of 2500
					// gives A = 10000, B = 200, C = -2499 and D = 1e8, so s = 0.5 * (-200 - 10000)
					// / -2499, about 2.04. Then 100 / 2.04 + 1 = 50, and 50 * 50 = 2500.
					double steps = 0.5d * (-B - Math.Sqrt(D)) / C;
					cancellationToken.ThrowIfCancellationRequested();
					// A factor of 1.05 or less would barely shrink the grid, so the original is
					// kept.
					if (steps > 1.05d)
					{
						resultGrid = DownsampleGrid(grid, steps, nullValue, cancellationToken);
					}
				}
			}
			// Each creep pass grows the data by at most one cell, so four passes extend it by up
			// to four cells.
			if (creepBigger)
			{
				// This creeps the grid edges towards the nulls.
				if (grid == resultGrid) { resultGrid = grid.CloneGrid(); }
				cancellationToken.ThrowIfCancellationRequested();
				GridHelpers.CreepGridInPlaceBySinglePixel(resultGrid, nullValue);
				cancellationToken.ThrowIfCancellationRequested();
				GridHelpers.CreepGridInPlaceBySinglePixel(resultGrid, nullValue);
				cancellationToken.ThrowIfCancellationRequested();
				GridHelpers.CreepGridInPlaceBySinglePixel(resultGrid, nullValue);
				cancellationToken.ThrowIfCancellationRequested();
				GridHelpers.CreepGridInPlaceBySinglePixel(resultGrid, nullValue);
			}
			return resultGrid;
		}

		/// <summary>
		/// Fills null cells from a non-null 4-neighbour, trying the previous cell in the inner
		/// loop, then the previous outer-loop line, then the next outer-loop line, then the next
		/// inner cell. The loop names are swapped relative to their bounds: row runs over
		/// GetLength(0) and col over GetLength(1), matching the [row, col] indexing.
		/// </summary>
		public static void CreepGridInPlaceBySinglePixel(double[,] grid, double nullValue)
		{
			// use the neighbouring cells to recreate any null cells
			int rowMax = grid.GetLength(1);
			int colMax = grid.GetLength(0);
			
			// above[col] records whether the cell at the same col in the previous outer-loop line
			// was non-null before this pass.
			List<bool> above = new List<bool>(rowMax);
			for (int i = 0; i < rowMax; i++) above.Add(false);

			for (int row = 0; row < colMax; row++)
			{
				bool west = false;
				bool havenorth = row + 1 < colMax;
				for (int col = 0; col < rowMax; col++)
				{
					if (grid[row, col] == nullValue)
					{
						// west and above are true only for cells that were already non-null, and
						// the other two sources have not been visited yet, so every fill copies a
						// value from before this pass.
						if (west) grid[row, col] = grid[row, col - 1];
						else if (above[col]) grid[row, col] = grid[row - 1, col];
						else if (havenorth && grid[row + 1, col] != nullValue) grid[row, col] = grid[row + 1, col];
						else if (col + 1 < rowMax && grid[row, col + 1] != nullValue) grid[row, col] = grid[row, col + 1];
						// else stay null and wait for next pass
						west = false;
						// Clearing both flags after a null cell, filled or not, stops a freshly
						// filled value from feeding the next cell, which limits each pass to one
						// cell of growth.
						above[col] = false;
					}
					else
					{
						west = true;
						above[col] = true;
					}
				}
			}
		}
		#endregion Grids

		/// <summary>
		/// Scores each non-null cell as 1 - distance / maxDistance, where distance runs from the
		/// cell's world point to the path. For example, maxDistance 50 and distance 20 give 0.6.
		/// The score is not clamped, so cells beyond maxDistance go negative (75 gives -0.5), while
		/// null cells get 0.
		/// </summary>
		public static float[,] MakeProximityMapByPath(float maxDistance, List<Point> path, RasterStoreFast raster,
			ProgressChangedEventHandler progressUpdater = null,
			System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
		{
			float inverse = 1f / maxDistance;
			int columns = raster.ColumnCount;
			int rows = raster.RowCount;
			double[,] grid = raster.Grid;
			double nullValue = raster.NullValue;
			float[,] proximityMap = new float[columns, rows];
			token.ThrowIfCancellationRequested();
			int lastPointerLocation = 0;
			int pointerLocation = 0;
			double oneOverLength = 1d / (columns * rows);
			for (int col = 0; col < columns; col++)
			{
				for (int row = 0; row < rows; row++)
				{
					if (grid[col, row] != nullValue)
					{
						Point location = RasterMorphs.GridPoint2UTM(raster, col, row);
						var d = PolyLineUtils.DistanceToLine(path, location);
						proximityMap[col, row] = 1 - (float)d * inverse;
					}
					else
					{
						proximityMap[col, row] = 0;
					}
					token.ThrowIfCancellationRequested();
					pointerLocation++;
					// Whole-percent progress over all cells, reported only when the percentage
					// increases.
					int percent = (int)(pointerLocation * oneOverLength * 100d);
					if (percent > lastPointerLocation)
					{
						progressUpdater?.Invoke(null, new ProgressChangedEventArgs(percent, null));
						lastPointerLocation = percent;
					}
				}
			}
			return proximityMap;
		}

		/// <summary>
		/// Builds a proximity map from path points, with distances in cells: maxDistance is divided
		/// by the raster's cell width. Each point scans a box reaching cellDistance / 2 cells on
		/// the low side and one more on the high side. Each scanned cell keeps the largest 1 -
		/// distance / cellDistance seen from any point, clamped to [0, 1]. For example, maxDistance
		/// 10 and cell width 2 give cellDistance 5, so a cell 2 cells from a point scores 0.6. Null
		/// raster cells are not treated specially.
		/// </summary>
		public static float[,] MakeProximityMapByPixels(float maxDistance, IEnumerable<Point> pointsOnPath, RasterStoreFast raster,
			System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
		{
			int columns = raster.ColumnCount;
			int rows = raster.RowCount;
			float[,] proximityMap = new float[columns, rows];
			float cellSize = (float)raster.CellWidth;
			float cellDistance = maxDistance / cellSize;
			float inverse = 1f / cellDistance;
			foreach (Point point in pointsOnPath)
			{
				Point<int> gridLoc = RasterMorphs.UTM2GridPoint(raster, point);
				double halfCell = cellDistance / 2;
				int xStart = Math.Max(0, (int)(gridLoc.X - halfCell));
				double xEnd = Math.Min(columns - 1, gridLoc.X + 1 + halfCell);
				int yStart = Math.Max(0, (int)(gridLoc.Y - halfCell));
				double yEnd = Math.Min(rows - 1, gridLoc.Y + 1 + halfCell);
				token.ThrowIfCancellationRequested();
				for (int i = xStart; i <= xEnd; i++)
				{
					int dx = i - gridLoc.X;
					dx *= dx;
					for (int j = yStart; j <= yEnd; j++)
					{
						int dy = j - gridLoc.Y;
						dy *= dy;
						float newDistance = 1 - (float)Math.Sqrt(dx + dy) * inverse;
						proximityMap[i, j] = Math.Max(0, Math.Min(1, Math.Max(newDistance, proximityMap[i, j])));
						token.ThrowIfCancellationRequested();
					}
				}
			}
			return proximityMap;
		}

		/// <summary>
		/// Crops away rows and columns that are entirely null by computing the inclusive bounding
		/// box of non-null cells and building the matching envelope. The grid is then resampled
		/// into that envelope with ResampleGridToNewEnvelope rather than copied. newOrigin is the
		/// new envelope's lower-left corner.
		/// </summary>
		public static void TrimEmptySpaceInGridLayer(double[,] grid, Rect envelope, double nullValue, double pixelSize,
			out double[,] newGrid, out Point newOrigin)
		{
			int minX = int.MaxValue;
			int minY = int.MaxValue;
			int maxX = int.MinValue;
			int maxY = int.MinValue;
			int rows = grid.GetLength(1);
			for (int x = 0; x < grid.GetLength(0); x++)
			{
				for (int y = 0; y < rows; y++)
				{
					if (grid[x, y] != nullValue)
					{
						if (x > maxX) { maxX = x; }
						if (y > maxY) { maxY = y; }
						if (x < minX) { minX = x; }
						if (y < minY) { minY = y; }
					}
				}
			}
			// Making the maxima exclusive turns them into widths: non-null columns 3 to 7 give a
			// width of 5 cells.
			maxX += 1;
			maxY += 1;
			// Row 0 is the top, so the new bottom edge sits (rows - maxY) cells above the old one.
			// For example, 10 rows with data in rows 2 to 5 give maxY 6, a bottom 4 cells up and a
			// height of 4 cells.
			Rect newEnvelope = new Rect(
				(envelope.X + (minX * pixelSize)),
				(envelope.Y + ((grid.GetLength(1) - maxY) * pixelSize)),
				((maxX - minX) * pixelSize),
				((maxY - minY) * pixelSize));
			newGrid = ResampleGridToNewEnvelope(grid, envelope, nullValue, newEnvelope, pixelSize);
			newOrigin = new Point(newEnvelope.X, newEnvelope.Y);
		}

		public static void TrimEmptySpaceInGridLayer(SerializableGridLayer layer, out double[,] newGrid, out Point newOrigin)
		{
			TrimEmptySpaceInGridLayer(layer.Grid, layer.Envelope, layer.NullValue, layer.PixelSize, out newGrid, out newOrigin);
		}

		/// <summary>
		/// True when the first column, last column, first row or last row is entirely null, meaning
		/// TrimEmptySpaceInGridLayer would shrink the grid. A grid with no rows or columns returns
		/// false.
		/// </summary>
		public static bool IsEmptySpaceInGridLayer(SerializableGridLayer layer)
		{
			double[,] grid = layer.Grid;
			double nullValue = layer.NullValue;
			int rows = grid.GetLength(1);
			int cols = grid.GetLength(0);
			bool emptySpace = false;
			if (cols > 0 && rows > 0)
			{
				int x = 0;
				emptySpace = true;
				for (int y = 0; y < rows; y++)
				{
					if (grid[x, y] != nullValue)
					{
						emptySpace = false;
					}
				}
				if (emptySpace) { return true; }
				x = cols - 1;
				emptySpace = true;
				for (int y = 0; y < rows; y++)
				{
					if (grid[x, y] != nullValue)
					{
						emptySpace = false;
					}
				}
				if (emptySpace) { return true; }
				int y2 = 0;
				emptySpace = true;
				for (int x2 = 0; x2 < cols; x2++)
				{
					if (grid[x2, y2] != nullValue)
					{
						emptySpace = false;
					}
				}
				if (emptySpace) { return true; }
				emptySpace = true;
				y2 = rows - 1;
				for (int x2 = 0; x2 < cols; x2++)
				{
					if (grid[x2, y2] != nullValue)
					{
						emptySpace = false;
					}
				}
			}
			return emptySpace;
		}

		/// <summary>
		/// Parallel scan for an interior cell whose eight neighbours are all non-null and none
		/// lower than it. A flat patch therefore counts, and the centre itself is not tested
		/// against the null value. Grids of 2 or fewer columns or rows return false at once.
		/// </summary>
		public static bool HasDepressions(this double[,] grid, double nullValue,
			System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
		{
			// a depression is when all 8 neighbors are at least as high as the point in the middle
			if (grid == null || grid.GetLength(0) <= 2 || grid.GetLength(1) <= 2) { return false; }

			int xLength = grid.GetLength(0);
			int yLength = grid.GetLength(1);
			// The options pass the cancellation token to Parallel.For, so cancellation surfaces as
			// OperationCanceledException.
			var opts = new ParallelOptions { CancellationToken = cancellationToken, MaxDegreeOfParallelism = Environment.ProcessorCount };
			bool depressionFound = false;
			Parallel.For(1, xLength - 1, opts, x =>
			{
				double above, aboveLeft, aboveRight;
				// Each column keeps a 3x3 window in locals and slides it one row at a time; six
				// cells are shifted and only the three cells of the new lower row are read per
				// step. Before the first step the window holds rows 0 and 1, and the first shift
				// makes row 0 the above row and row 1 the centre.
				double center = grid[x, 0], left = grid[x - 1, 0], right = grid[x + 1, 0];
				double below = grid[x, 1], belowLeft = grid[x - 1, 1], belowRight = grid[x + 1, 1];
				// The shared flag is only ever set to true, and each column's loop stops at its
				// next step once any column has set it.
				for (int y = 1; y < yLength - 1 && !depressionFound; y++)
				{
					above = center;
					aboveLeft = left;
					aboveRight = right;
					center = below;
					left = belowLeft;
					right = belowRight;

					below = grid[x, y + 1];
					belowLeft = grid[x - 1, y + 1];
					belowRight = grid[x + 1, y + 1];

					cancellationToken.ThrowIfCancellationRequested();

					// !(a < center) also holds when a is NaN, so NaN neighbours that are not the
					// null value do not rule a depression out.
					if (above != nullValue && !(above < center) && left != nullValue && !(left < center) && right != nullValue && !(right < center) && below != nullValue && !(below < center) && aboveLeft != nullValue && !(aboveLeft < center) && aboveRight != nullValue && !(aboveRight < center) && belowLeft != nullValue && !(belowLeft < center) && belowRight != nullValue && !(belowRight < center))
					{
						depressionFound = true;
					}
				}
			});
			return depressionFound;
		}
	}
}
