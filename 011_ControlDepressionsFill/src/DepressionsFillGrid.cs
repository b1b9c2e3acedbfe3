using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommonLib.HelperCode;
using MapLib;

namespace ControlDepressionsFill
{
    /// <summary>
    /// The priority-flood fill of DepressionsFillEditor, apart from the editor.
    /// </summary>
    internal static class DepressionsFillGrid
    {
        /// <summary>
        /// Groups cells by elevation: each distinct height keeps a FIFO queue, and the sorted keys
        /// make the lowest height come out first.
        /// </summary>
        private static void sdInsert(SortedDictionary<double,Queue<Point<int>>> sd, double key, Point<int> point)
        {
            if (!sd.ContainsKey(key))
            {
                sd.Add(key, new Queue<Point<int>>());
            }
            sd[key].Enqueue(point);
        }

        /// <summary>
        /// The worker's part of DepressionsFillEditor.fillDepressions: the filled grid.
        /// </summary>
        internal static double[,] FillGrid(double[,] gridSurface, int columnCount, int rowCount, double nullValue, BackgroundWorker worker)
        {
            // Output grid starts all null, so null input cells stay null.
            double[,] grid = GridHelpers.InitializeGridWithValue(columnCount, rowCount, nullValue);

            int progress = 0;
            // Flat index r * columnCount + c. A cell is marked when first queued, so it is
            // queued at most once.
            var visited=new BitArray(columnCount*rowCount);
            var sd = new SortedDictionary<double, Queue<Point<int>>>();

            //Initialize the Priority Queue with border cells
            for (int c = 0; c < columnCount; c++)
            {
                for (int r = 0; r < rowCount; r++)
                {
                    /*In addition, we will add any cells that have a neighbor that is a null value, but only if they are not themselves null*/
                    if (((c == 0 || r == 0 || c == columnCount - 1 || r == rowCount - 1) && gridSurface[c, r] != nullValue))
                    {
                        sdInsert(sd, gridSurface[c, r], new Point<int>(c, r));
                        visited[r* columnCount +c] = true;
                        continue;
                    }

                    //If it is a null value (don't waste processing time on those cells)
                    if (gridSurface[c, r] == nullValue)
                    {
                        visited[r * columnCount + c] = true;
                        continue;
                    }

                    //Check if it has a neighbor that is null...in which case add it to the queue.
                    if (gridSurface.GridTouchesANullValueCell(columnCount, rowCount, c, r, nullValue))
                    {
                        sdInsert(sd, gridSurface[c, r], new Point<int>(c, r));
                        visited[r * columnCount + c] = true;
                        continue;
                    }

                }

                if (100 * c / columnCount > progress)
                {
                    progress = 100 * c / columnCount;
                    worker.ReportProgress(progress, "Finding boundary...");
                }
            }


            progress = 0;
            var counter = 0;
            int maxCount = sd.Count;
            while (sd.Count>0)
            {
                // Always takes the lowest remaining height, which is what makes each cell's
                // fill level the lowest spill height from an outlet.
                var currentKey = sd.Keys.First();
                var queue = sd[currentKey];
                sd.Remove(currentKey);
       
                while (queue.Count > 0)
                {
                    var point = queue.Dequeue();
                    // A cell reached from the queue for currentKey gets that key, raising
                    // cells that were lower than it.
                    grid[point.X, point.Y] = currentKey;

                    //Look at all of the neighbors
                    for (int xChange = -1; xChange <= 1; xChange++)
                    {
                        if ((point.X + xChange) < 0) { continue; }
                        if ((point.X + xChange) >= columnCount) { continue; }
                        for (int yChange = -1; yChange <= 1; yChange++)
                        {
                            if ((point.Y + yChange) < 0) { continue; }
                            if ((point.Y + yChange) >= rowCount) { continue; }
                            // Eight-connected neighbours, so diagonal gaps also count as
                            // outlets.
                            if ((xChange == 0) && (yChange == 0)) { continue; }


                            //If the neighbor has already been visited, ignore it.
                            if (visited[(point.Y + yChange) * columnCount + point.X + xChange])
                            {
                                continue;

                            }

                            //If the neighbor is null ignore it, otherwise we want to check if it is higher than the priority queue
                            if (gridSurface[point.X + xChange, point.Y + yChange] != nullValue)
                            {

                                //If our neighbor is lower or equal than the current key,
                                //add it to the depth stack, if not add it to the PQ for depth checking later...
                                if (gridSurface[point.X + xChange, point.Y + yChange] <= currentKey)
                                {
                                     queue.Enqueue(new Point<int>(point.X + xChange, point.Y + yChange));
                                }
                                else
                                {
                                    sdInsert(sd, gridSurface[point.X + xChange, point.Y + yChange], new Point<int>(point.X + xChange, point.Y + yChange));
                                }

                                //Increment the total amount of "locations/cells" in the Priority Queue
                                maxCount++;
                       

                            }

                            //Add it to the visited
                            visited[(point.Y + yChange) * columnCount + point.X + xChange] = true;
                        }
                    }
                }

                // Progress is approximate, since maxCount keeps growing as cells are queued
                // during the flood.
                if (100 * counter / maxCount > progress)
                {
                    progress = 100 * counter / maxCount;
                    worker.ReportProgress(progress, "Flooding depressions...");
                }
                counter++;
            }

            progress = 0;
            return grid;
        }
    }
}
