using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonLib.HelperCode;

namespace ControlMassFlow
{
	/// <summary>
	/// The flow pass of WindowMassFlow, apart from the window.
	/// </summary>
	internal static class MassFlowStep
	{
		static readonly int[] _xOffset = new int[] { -1, -1, -1, 0, 0, 1, 1, 1 };
		static readonly int[] _yOffset = new int[] { -1, 0, 1, -1, 1, -1, 0, 1 };

		/// <summary>
		/// Runs one flow pass over the shuffled interior pixels. Chunks run in parallel and write
		/// to neighbouring cells of the same shared grid without locks, so the result of a pass can
		/// depend on thread timing.
		/// </summary>
		internal static double[,] AdvanceOneStep(List<Point<int>> listOfPixels, double[,] waterGrid, double[,] elevationGrid, double nullValue)
		{
			int rows = elevationGrid.GetLength(0);
			int cols = elevationGrid.GetLength(1);

			int processorCount = Environment.ProcessorCount;

			// The chunk size is the pixel count divided by the processor count. Partitioner.Create
			// throws if the range size is zero or less, so this requires at least as many non-null
			// interior pixels as there are processors.
			var rangePartitioner = Partitioner.Create(0, listOfPixels.Count, (listOfPixels.Count / processorCount));

			// First set the sides of the water grid to 0.0
			for (int x = 0; x < rows; x++)
			{
				waterGrid[x, 0] = 0.0d;
				waterGrid[x, cols - 1] = 0.0d;
			}
			for (int y = 0; y < cols; y++)
			{
				waterGrid[0, y] = 0.0d;
				waterGrid[rows-1, y] = 0.0d;
			}

			Parallel.ForEach(rangePartitioner, (chunkRange, loopState) =>
			{
				for (int i = chunkRange.Item1; i < chunkRange.Item2; i++)
				{
					var point = listOfPixels[i];
					int px = point.X;
					int py = point.Y;

					if (waterGrid[px, py] != 0.0d)
						spillWaterFromPixel(waterGrid, elevationGrid, px, py, nullValue);
				}
			});

			return waterGrid;
		}

		private static void spillWaterFromPixel(double[,] waterGrid, double[,] elevationGrid, int x, int y, double nullValue)
		{
			if (waterGrid[x, y] > 0.0d)
			{
				var surroundingPixels = getSurroundingPixels(waterGrid, elevationGrid, x, y, nullValue);
				if ((surroundingPixels != null) && (surroundingPixels.Count > 0))
					distributeToPixels(waterGrid, elevationGrid, surroundingPixels, x, y, nullValue);
			}
		}

		/// <summary>
		/// List is sorted by surface height starting with lowest
		/// </summary>
		/// <param name="waterGrid"></param>
		/// <param name="elevationGrid"></param>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="nullValue"></param>
		/// <returns></returns>
		private static List<Tuple<int, double>> getSurroundingPixels(double[,] waterGrid, double[,] elevationGrid, int x, int y, double nullValue)
		{
			// Look at 8 surrounding pixels
			// Spill if all are lower in elevation or (lower + water depth)
			// These 8 surrounding pixels are addressable in two ways.  The first is in the up (-y), down(+y), left(-x), right(+x) fashion.
			// The second is based on the intuitive name given to the offset arrays of xOffset and yOffset, where the array values are applied in order.
			double startHeight = elevationGrid[x, y] + waterGrid[x, y];
			var listOfPixels = new List<Tuple<int, double>>(8);

			int idx;
			// look at upLeft, up, upRight, left, right, downLeft, down, downRight
			for (int i = 0; i < 8; i++)
			{
				int newX = x + _xOffset[i];
				int newY = y + _yOffset[i];

				double newPixelSurface = elevationGrid[newX, newY];
				// If any neighbour lies outside the data, this cell's water is removed from the
				// field and counts as drained. Returning null tells the caller not to distribute
				// anything.
				if (newPixelSurface == nullValue)
				{
					waterGrid[x, y] = 0.0d;
					return null;
				}
				double newHeight = newPixelSurface + waterGrid[newX, newY];
				if (startHeight > newHeight)
				{
					bool inserted = false;
					if (listOfPixels.Count > 0)
					{
						// This is an insertion sort on neighbour height. Neighbours of equal
						// height keep their offset order, because insertion happens only in front
						// of a strictly higher entry.
						for (idx = 0; idx < listOfPixels.Count; idx++)
						{
							if (newHeight < listOfPixels[idx].Item2)
							{
								listOfPixels.Insert(idx, Tuple.Create(i, newHeight));
								inserted = true;
								break;
							}
						}
					}
					if (!inserted)
						listOfPixels.Add(Tuple.Create(i, newHeight));
				}
			}
			return listOfPixels;
		}

		private static void distributeToPixels(double[,] waterGrid, double[,] elevationGrid, List<Tuple<int, double>> surroundingPixels, int x, int y, double nullValue)
		{
			// We have a list of surrounding pixels sorted by surface height starting with the lowest.
			int pixelCount = surroundingPixels.Count;
			for (int i = 0; i < pixelCount; i++)
			{
				int surroundingPixel;

				// On the last neighbour there is no higher level to fill up to. Either the
				// remaining water is used up somewhere inside the group, or it rises above every
				// neighbour and is then shared evenly among the group and this cell.
				if (i == (pixelCount - 1))
				{
					// This is a special case.  The last pixel is higher than or equal to all above, so this pixel needs to catch all the rest of the water.
					if (((elevationGrid[x, y] - surroundingPixels[i].Item2) * (i + 1)) - waterGrid[x, y] >= 1E-8)
					{
						// The water level is going to stop in the middle of the remaining pixels.  We can take the easy way out and distribute the remaining
						// water evenly across all the remaining pixels.  That amount goes onto all pixels with a one step iteration.
						double waterToBeDistributed = waterGrid[x, y] / (i + 1);

						// Distribute to remaining pixels
						for (int j = 0; j < i + 1; j++)
						{
							surroundingPixel = surroundingPixels[j].Item1;
							waterGrid[x + _xOffset[surroundingPixel], y + _yOffset[surroundingPixel]] += waterToBeDistributed;
						}
						waterGrid[x, y] = 0.0d;
					}
					else
					{
						// The water level is going to be taller than all the remaining pixels.  We have to calculate where the interim level is.  No problem, it's easy.
						// Since we are at the end of the pixel list, there are i + 2 pixels for the water to flow into.  We have a sorted list, so we know that each pixel
						// after this one is equal to or higher than the previous pixel.  We can start calculating from the current pixel location to just under the surface
						// level of the pixel we are looking at.
						// The amount of water that will be evenly distributed above the current pixel and all other remaining pixels will be x.
						double depthOfWaterAboveHighestPixel = elevationGrid[x, y] - (elevationGrid[x + _xOffset[surroundingPixels[i].Item1], y + _yOffset[surroundingPixels[i].Item1]] +
							waterGrid[x + _xOffset[surroundingPixels[i].Item1], y + _yOffset[surroundingPixels[i].Item1]]);
						// Once every neighbour is filled up to this cell's level, the water left
						// over is spread over i + 2 cells: the i + 1 neighbours plus this cell.
						// For example, 0.5 of water with two neighbours and a 0.1 gap gives (0.5 -
						// 0.1 * 2) / 3 = 0.1, so each neighbour gets 0.1 + 0.1 and this cell keeps
						// 0.1.
						double remainingWater = ((waterGrid[x, y] - (depthOfWaterAboveHighestPixel * (i + 1)))) / (i + 2);
						waterGrid[x, y] = remainingWater;
						double waterToBeDistributed = depthOfWaterAboveHighestPixel + remainingWater;
						// Distribute to the rest.
						for (int j = 0; j < i + 1; j++)
						{
							surroundingPixel = surroundingPixels[j].Item1;
							waterGrid[x + _xOffset[surroundingPixel], y + _yOffset[surroundingPixel]] += waterToBeDistributed;
						}						
					}
				}
				else
				{
					// Neighbours whose heights differ by no more than 1E-8 are treated as level.
					// In that case nothing moves and the group simply widens on the next pass. The
					// same tolerance keeps floating-point noise from starting another round of
					// distribution.
					if (surroundingPixels[i + 1].Item2 - surroundingPixels[i].Item2 > 1E-8)
					{
						// the next height is greater than the current temp height, so we need to take all the water and distribute that depth to all the 
						// pixels that are below this value (and that is i + 1 pixels).
						double waterToBeDistributed = (surroundingPixels[i + 1].Item2 - surroundingPixels[i].Item2) * (i + 1);
						if (waterGrid[x, y] - waterToBeDistributed >= 1E-8)
						{
							// the water grid will be as high or higher than the level of the next surrounding pixel to our right.  Subtract that level, then start again.
							var equalDepthsForAllPixels = waterToBeDistributed / (i + 1);

							// Distribute to lower pixels
							for (int j = 0; j < i + 1; j++)
							{
								surroundingPixel = surroundingPixels[j].Item1;
								waterGrid[x + _xOffset[surroundingPixel], y + _yOffset[surroundingPixel]] += equalDepthsForAllPixels;
							}						
							waterGrid[x, y] -= waterToBeDistributed;
							// The recursion starts again from a freshly sorted neighbour list,
							// because the heights have just changed. Each call takes a positive
							// amount from this cell or empties it, and the 1E-8 tolerances keep
							// the remainder from shrinking without end.
							spillWaterFromPixel(waterGrid, elevationGrid, x, y, nullValue);
							return; // We know this pixel no longer has water in it, so there's nothing left to do.
						}
						else
						{
							// not enough water left at the current pixel to distribute the heights called for, spread what is left evenly to all the lower pixels and get out.
							// just divide by i + 1, since that means the number of pixels lower plus itself gets what water is left in this pixel.
							waterToBeDistributed = waterGrid[x, y] / (i + 1);

							// Distribute to lower pixels
							for (int j = 0; j < i + 1; j++)
							{
								surroundingPixel = surroundingPixels[j].Item1;
								waterGrid[x + _xOffset[surroundingPixel], y + _yOffset[surroundingPixel]] += waterToBeDistributed;
							}						
							waterGrid[x, y] = 0.0d; // didn't have enough to continue distributing, so distribute what is left.
							return;
						}
					}
				}
				if (waterGrid[x, y] == 0.0d) // Nothing left to distribute.
					break;
			}
		}
	}
}
