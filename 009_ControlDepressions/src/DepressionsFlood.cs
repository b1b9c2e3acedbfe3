using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommonLib.HelperCode;
using MapLib;

namespace ControlDepressions
{
    /// <summary>
    /// The priority flood of DepressionsEditor, apart from the editor.
    /// </summary>
    internal static class DepressionsFlood
    {
        /// <summary>
        /// Groups cells that share an exact elevation into one FIFO bucket, keeping the dictionary
        /// ordered by elevation.
        /// </summary>
        private static void sdInsert(SortedDictionary<double, Queue<Point<int>>> sd, double key, Point<int> point)
        {
            if (!sd.ContainsKey(key))
            {
                sd.Add(key, new Queue<Point<int>>());
            }
            sd[key].Enqueue(point);
        }

        /// <summary>
        /// The worker's part of DepressionsEditor.createDepressions2: the grid of depths (null
        /// where nothing ponds) and the greatest depth in it.
        /// </summary>
        internal static double[,] FloodDepressions(double[,] gridSurface, int columnCount, int rowCount, double nullValue, bool calculateDepressionsAsNegative, bool calculateNonDepressionsAsZero, bool limitDepressions, double minimumDepressionDepth, BackgroundWorker worker, out double maximumDepthEncountered)
        {
            // Starts as all nulls; only cells the flood reaches receive a spill elevation.
            double[,] grid = GridHelpers.InitializeGridWithValue(columnCount, rowCount, nullValue);

            int percentComplete = 0;

            // One bit per cell, index b * columnCount + a, marking cells already queued so
            // none is processed twice.
            BitArray contains = new BitArray(columnCount * rowCount);

            #region construct SortedDictionary and bitarray with boundary elements

            SortedDictionary<double, Queue<Point<int>>> sd1 = new SortedDictionary<double, Queue<Point<int>>>();

            for (int a = 0; a < columnCount; a++)
            {
                for (int b = 0; b < rowCount; b++)
                {
                    // Edge cells and cells next to nulls act as outlets where water can drain
                    // away. Null cells are marked but never queued.
                    if (a == 0 || b == 0 || a == columnCount - 1 || b == rowCount - 1)
                    {
                        // we assume that we want to include edge cells in the parking lot for 'spilling'
                        if (gridSurface[a, b] != nullValue)
                        {
                            sdInsert(sd1, gridSurface[a, b], new Point<int>(a, b));
                            contains[b * columnCount + a] = true;
                        }
                        else
                        {
                            contains[b * columnCount + a] = true;
                        }
                    }
                    else
                    {
                        if (gridSurface[a, b] == nullValue)
                        {
                            contains[b * columnCount + a] = true;
                        }
                        else if (GridHelpers.GridTouchesANullValueCell(gridSurface, columnCount, rowCount, a, b, nullValue))
                        {
                            sdInsert(sd1, gridSurface[a, b], new Point<int>(a, b));
                            contains[b * columnCount + a] = true;
                        }

                    }
                }
                if ((100 * a / columnCount) > percentComplete)
                {
                    percentComplete = (100 * a / columnCount);
                    worker.ReportProgress(percentComplete, "Finding boundary...");
                }
            }

            #endregion

            #region flood boundary methodically over visitedBitArray

            percentComplete = 0;

            int j = 0;
            int sorteddictionaryCount = sd1.Count;

            while (sd1.Count > 0)
            {
                // Always takes the lowest pending elevation; this ordering is what makes each
                // filled value the minimum spill height.
                double currentElevation = sd1.Keys.First();

                Queue<Point<int>> proposedFloodQueue = sd1[currentElevation];

                sd1.Remove(currentElevation);

                while (proposedFloodQueue.Count > 0)
                {
                    Point<int> p = proposedFloodQueue.Dequeue();

                    // A cell takes the water level of the bucket it is drained from, not its
                    // own ground height.
                    grid[p.X, p.Y] = currentElevation;

                    for (int x = -1; x <= 1; ++x)
                    {
                        // minimize the calls to check constraints, since we use them so frequently
                        if (p.X + x >= 0 && p.X + x < columnCount)
                        {
                            for (int y = -1; y <= 1; ++y)
                            {
                                if (p.Y + y >= 0 && p.Y + y < rowCount)
                                {
                                    if (x != 0 || y != 0) //don't add the Node itself only it's neighbors
                                    {
                                        if (!contains[(p.Y + y) * columnCount + (p.X + x)])
                                        {
                                            if (gridSurface[p.X + x, p.Y + y] != nullValue)
                                            {
                                                // A neighbour at or below the current level lies
                                                // inside the pond and fills at this level in the
                                                // same pass; a higher neighbour becomes a new bucket
                                                // at its own ground height.
                                                if (gridSurface[p.X + x, p.Y + y] <= currentElevation)
                                                {
                                                    Point<int> newPoint = new Point<int>(p.X + x, p.Y + y);
                                                    proposedFloodQueue.Enqueue(newPoint);
                                                }
                                                else
                                                {
                                                    sdInsert(sd1, gridSurface[p.X + x, p.Y + y], new Point<int>(p.X + x, p.Y + y));
                                                }

                                                sorteddictionaryCount++;
                                            }
                                            contains[(p.Y + y) * columnCount + (p.X + x)] = true;

                                        }
                                    }

                                }
                            }
                        }
                    }
                }

                // sorteddictionaryCount keeps growing as cells are found, so this percentage
                // is only approximate and can drop below earlier values.
                if ((100 * j / sorteddictionaryCount) > percentComplete)
                {
                    percentComplete = (100 * j / sorteddictionaryCount);
                    worker.ReportProgress(percentComplete, "Flooding depressions...");
                }
                j++;

            }

            #endregion


            percentComplete = 0;
            // With the default false, sign is -1, so depth = -(ground - water) comes out
            // positive; e.g. water 101.5 over ground 101.2 gives 0.3.
            int sign = calculateDepressionsAsNegative ? 1 : -1;
            var minimumAllowedDepressionDepth = limitDepressions ? minimumDepressionDepth : 0;
            double maximumDepressionDepthEncountered = 0;

            for (int a = 0; a < columnCount; a++)
            {
                for (int b = 0; b < rowCount; b++)
                {
                    if (grid[a, b] != nullValue)
                    {
                        // Cells at their own spill level have a difference of 0 and are always
                        // excluded; with filtering, shallower ponds are excluded too, e.g.
                        // 0.08 under a 0.1 limit.
                        if ((grid[a, b] - gridSurface[a, b] <= minimumAllowedDepressionDepth)) 
                        {
                            // if we are saving depth as a relative/negative value, and this is zero because the conditions 
                            // are met, we want to give the grid value a null value. 
                            grid[a, b] = calculateNonDepressionsAsZero ? 0.0 : nullValue;
                        }
                        else
                        {
                            grid[a, b] = sign * (gridSurface[a, b] - grid[a, b]);
                            var abs = Math.Abs(grid[a, b]);
                            if (abs > maximumDepressionDepthEncountered)
                                maximumDepressionDepthEncountered = abs;
                        }
                    }
                }
                if ((100 * a / columnCount) > percentComplete)
                {
                    percentComplete = (100 * a / columnCount);
                    worker.ReportProgress(percentComplete, "Isolating depressions...");
                }
            }

            // Written on the worker thread and read in the completed handler after the work ends.
            maximumDepthEncountered = maximumDepressionDepthEncountered;
            return grid;
        }
    }
}
