using CommonLib.HelperCode;
using MapLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace ControlLandscapeChange
{
	/// <summary>
	/// The local relief grid that the landscape change editor shows.
	/// </summary>
	public static class LandscapeChangeGrid
	{
		/// <summary>
		/// Each non-null cell's height minus the mean of the non-null cells within the radius (the
		/// reverse unless above-plane is positive); null cells stay null.
		/// </summary>
		public static double[,] Calculate(double[,] grid, int numCols, int numRows, double nullVal, double resultCellsize, double radiusMeters,
			bool performExhaustiveAverage, bool calculateAbovePlaneAsPositive, ProgressChangedEventHandler progressChanged, ParallelOptions options)
		{
			var outputGrid = GridHelpers.InitializeGridWithValue(numCols, numRows, nullVal);

			//create the list of offsets to average for the decimated version
			List<Tuple<int, int>> pointsToAverage = null;
			// A null offset list selects the exhaustive branch below.
			if (performExhaustiveAverage == false)
			{
				pointsToAverage = createListOfPointsToAverageOffsets(radiusMeters, resultCellsize);
			}

			var rowsCalculated = 0;

			//compute "rounding" square boundaries in pixels to bound the averaging search box for each point
			double radiusSquaredPixels = Math.Pow(radiusMeters / resultCellsize, 2);
			// Holds the negative bound, e.g. radius 250 and cell width 10 give -25, so offsets run
			// -25..25.
			var radiusCeilPixels = -1 * Convert.ToInt32(Math.Ceiling(radiusMeters / resultCellsize));
			var radiusCeilPixelsNeg = -1 * radiusCeilPixels;

			// Loop through every raster cell to compute the average of the circular area around the cell
			// null cells stay null
			if (pointsToAverage == null)
			{

				for (var col = 0; col < numCols; col++)
				{
					options.CancellationToken.ThrowIfCancellationRequested();
					var averageTmp = 0d;
					var averageCount = 0;
					for (var row = 0; row < numRows; row++)
					{
						options.CancellationToken.ThrowIfCancellationRequested();
						if (grid[col, row] == nullVal)
						{
							outputGrid[col, row] = nullVal;
							continue;
						}

						averageTmp = 0d;
						averageCount = 0;
						//the normal version that averages.. so search.
						for (var currOffsetX = radiusCeilPixels; currOffsetX <= radiusCeilPixelsNeg; currOffsetX++)
						{
							for (var currOffsetY = radiusCeilPixels; currOffsetY <= radiusCeilPixelsNeg; currOffsetY++)
							{
								options.CancellationToken.ThrowIfCancellationRequested();
								// Strict less-than, so cells exactly on the circle are
								// excluded and the centre cell is always included.
								if (((currOffsetX * currOffsetX) + (currOffsetY * currOffsetY)) < radiusSquaredPixels)
								{
									var neighborColTmp = col + currOffsetX;
									var neighborRowTmp = row + currOffsetY;

									if (neighborColTmp >= 0 && neighborRowTmp >= 0 &&
										neighborColTmp < numCols && neighborRowTmp < numRows)
									{
										var gridValue = grid[neighborColTmp, neighborRowTmp];

										if (gridValue != nullVal)
										{
											averageTmp += gridValue;
											averageCount++;
										}
									}
								}
							}
						}
						//time to set our calc'd value
						if (calculateAbovePlaneAsPositive == true)
						{
							// The centre cell is non-null and within the radius, so
							// averageCount is at least 1 here.
							outputGrid[col, row] = grid[col, row] - averageTmp / averageCount;
						}
						else
						{
							outputGrid[col, row] = averageTmp / averageCount - grid[col, row];
						}
					}
					rowsCalculated++;
					// The outer loop runs over columns, so progress counts columns despite the
					// variable name; e.g. 50 of 200 gives 25.
					progressChanged.Report(Convert.ToInt32(100 * rowsCalculated / numCols));
				}
			}
			else//otherwise we have pre-made a list of indicies to check.. so do those
			{
				var neighborColTmp = 0;
				var neighborRowTmp = 0;
				for (var col = 0; col < numCols; col++)
				{
					var averageTmp = 0d;
					var averageCount = 0;
					for (var row = 0; row < numRows; row++)
					{
						options.CancellationToken.ThrowIfCancellationRequested();
						if (grid[col, row] == nullVal)
						{
							outputGrid[col, row] = nullVal;
							continue;
						}

						averageTmp = 0d;
						averageCount = 0;
						//decimated version
						foreach (var offsetTmp in pointsToAverage)
						{
							options.CancellationToken.ThrowIfCancellationRequested();
							neighborColTmp = col + offsetTmp.Item1;
							neighborRowTmp = row + offsetTmp.Item2;

							if (neighborColTmp >= 0 && neighborRowTmp >= 0 &&
								neighborColTmp < numCols && neighborRowTmp < numRows &&
								grid[neighborColTmp, neighborRowTmp] != nullVal)
							{
								averageTmp += grid[neighborColTmp, neighborRowTmp];
								averageCount++;
							}
						}
						//time to set our calc'd value
						if (calculateAbovePlaneAsPositive == true)
						{
							outputGrid[col, row] = grid[col, row] - averageTmp / averageCount;
						}
						else
						{
							outputGrid[col, row] = averageTmp / averageCount - grid[col, row];
						}
					}
					rowsCalculated++;
					progressChanged.Report(Convert.ToInt32(100 * rowsCalculated / numCols));
				}
			}
			return outputGrid;
		}

		private static List<Tuple<int, int>> createListOfPointsToAverageOffsets(double radius, double pixelSize)
		{
			var output = new List<Tuple<int, int>>();
			var radiusSquaredPixels = Math.Pow(radius / pixelSize, 2);
			var radiusCeilPixels = -1 * Convert.ToInt32(Math.Ceiling(radius / pixelSize));
			var radiusCeilPixelsNeg = -1 * radiusCeilPixels;
			//we begin our new and faster computation (hopefully)
			var decimationFactor = Math.Max(1, Convert.ToInt32(radiusCeilPixelsNeg / 20.0));
			//skip decimationFactor pixels along x
			for (var currOffsetX = radiusCeilPixels; currOffsetX <= radiusCeilPixelsNeg; currOffsetX += decimationFactor)
			{
				//then jump decimation factor so it cycles around though all x's
				var startY = radiusCeilPixels + currOffsetX / decimationFactor % decimationFactor;
				for (var currOffsetY = startY; currOffsetY <= radiusCeilPixelsNeg; currOffsetY += decimationFactor)
				{
					if (((currOffsetX * currOffsetX) + (currOffsetY * currOffsetY)) < radiusSquaredPixels)
					{
						output.Add(new Tuple<int, int>(currOffsetX, currOffsetY));
					}
				}
			}

			return output;
		}
	}
}
