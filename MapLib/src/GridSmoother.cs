/*
 * Smooths a raster grid with moving windows of growing odd size, each pass built from the pass two
 * sizes smaller. The constructor reads the grid from the raster store and shifts it by its mean
 * into floats, with float.MaxValue marking null cells. It stores that grid under key (1, 0).
 * Smooth queues window sizes 3, 5, and so on up to the requested size, and processNextGrid takes
 * them in order. smoothGrid computes each size on a BackgroundWorker whose completion stores the
 * result under (size, weight factor) and calls processNextGrid again. Requests made while sizes
 * remain queued wait in a second list, and progress goes out through SmoothingUpdatedEvent.
 */
using CommonLib.HelperCode;
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

namespace MapLib
{
    public class GridSmoother<T> where T : RasterStore, new()
    {
        public GridSmoother(T rasterStore)
        {
            GC.Collect();

            _nullValue = rasterStore.NullValue;

            OriginalRasterstore = rasterStore;

            SmoothedGridStore = new Dictionary<Tuple<int, double>, float[,]>();
            WeightFactor = 0;

            var origGrid = rasterStore.GetGrid();
            // Offset is the mean of all non-null cells, and subtracting it keeps the float values
            // near zero. Example: cells 10 and 20 plus one null cell give an offset of 15 and
            // stored floats -5, 5 and float.MaxValue.
            Offset = computeOffset(origGrid, _nullValue);
            var convertedGrid = convertGrid(origGrid);

            // Window size 1 stands for the unsmoothed grid, and WeightFactor is 0 here, so the
            // base grid lives under (1, 0.0), the key that Smooth copies from.
            SmoothedGridStore[Tuple.Create(1, WeightFactor)] = convertedGrid;
            // Width and height stay fixed for the smoother's life, and every later grid is
            // allocated at this size.
            _gridWidth = SmoothedGridStore[Tuple.Create(1, WeightFactor)].GetLength(0);
            _gridHeight = SmoothedGridStore[Tuple.Create(1, WeightFactor)].GetLength(1);
        }

        /// <summary>
        /// Null cells become float.MaxValue, the sentinel that every smoothing routine skips; other
        /// cells are stored as value minus Offset.
        /// </summary>
        float[,] convertGrid(double[,] grid)
        {
            var width = grid.GetLength(0);
            var height = grid.GetLength(1);

            float[,] convertedGrid = new float[width, height];

            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    if (grid[i, j] == _nullValue)
                    {
                        convertedGrid[i, j] = float.MaxValue;
                    }
                    else
                    {
                        convertedGrid[i, j] = Convert.ToSingle(grid[i, j] - Offset);
                    }
                }
            }

            return convertedGrid;
        }

        /// <summary>
        /// Reverses the other overload: float.MaxValue turns back into the store's null value, and
        /// other cells get Offset added back as doubles.
        /// </summary>
        double[,] convertGrid(float[,] grid)
        {
            var width = grid.GetLength(0);
            var height = grid.GetLength(1);

            double[,] convertedGrid = new double[width, height];

            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    if (grid[i, j] == float.MaxValue)
                    {
                        convertedGrid[i, j] = _nullValue;
                    }
                    else
                    {
                        convertedGrid[i, j] = Convert.ToDouble(grid[i, j] + Offset);
                    }
                }
            }

            return convertedGrid;
        }

        /// <summary>
        /// Mean of the cells that differ from nullValue, used as the shift for the float grids.
        /// </summary>
        double computeOffset(double[,] grid, double nullValue)
        {
            var count = 0;
            var sum = 0.0;

            var width = grid.GetLength(0);
            var height = grid.GetLength(1);

            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    if (grid[i, j] != nullValue)
                    {
                        count++;
                        sum += grid[i, j];
                    }
                }
            }

            return sum / count;
        }

        private readonly int _gridWidth;
        private readonly int _gridHeight;
        private readonly double _nullValue;

        public double Offset
        {
            get;
            set;
        }

        public double WeightFactor
        {
            get;
            set;
        }

        /// <summary>
        /// smoothGrid for size 3 starts from key (1, factor), so that key must exist for each
        /// factor. When the factor changes, the base grid from (1, 0.0) is put there, and both keys
        /// share the same array.
        /// </summary>
        public void Smooth(int movingWindowDimension, double weightFactor)
        {
            if (WeightFactor != weightFactor)
            {
                WeightFactor = weightFactor;

                if (!SmoothedGridStore.ContainsKey(Tuple.Create(1, WeightFactor)))
                {
                    SmoothedGridStore.Add(Tuple.Create(1, WeightFactor), SmoothedGridStore[Tuple.Create(1, 0.0)]);
                }
                else
                {
                    SmoothedGridStore[Tuple.Create(1, WeightFactor)] = SmoothedGridStore[Tuple.Create(1, 0.0)];
                }
            }

            // Sizes are forced to be odd and at least 3: 2 becomes 3, and 8 becomes 7.
            if (movingWindowDimension < 3) { movingWindowDimension = 3; }
            if (movingWindowDimension % 2 == 0) { movingWindowDimension--; }

            // A non-empty list means a chain is still running, so the request waits and is picked
            // up once the list empties.
            if (_dimensionsToProcess.Count > 0)
            {
                _dimensionsToProcessWaiting.Add(movingWindowDimension);
                return;
            }

            // Each size is built from the size two below it, so all odd sizes up to the target are
            // queued; a target of 7 queues 3, 5 and 7.
            for (int i = 3; i <= movingWindowDimension; i += 2)
            {
                _dimensionsToProcess.Add(i);
            }

            processNextGrid();
        }

        readonly List<int> _dimensionsToProcess = new List<int>();
        readonly List<int> _dimensionsToProcessWaiting = new List<int>();

        /// <summary>
        /// Steps the chain one size at a time. Sizes already stored for the current factor are
        /// skipped by recursion; otherwise the first size is removed and handed to smoothGrid,
        /// whose completion handler calls back here. When the list is empty, it starts the next
        /// waiting request or reports completion at 100 percent.
        /// </summary>
        void processNextGrid()
        {
            if (_dimensionsToProcess.Count == 0)
            {
                if (_dimensionsToProcessWaiting.Count > 0)
                {
                    checkDimensionsToProcessWaiting();
                }
                else
                {
                    raiseSmoothingUpdatedEvent(new SmoothingEventArgs("Moving Window Complete", 100));
                }
                return;
            }

            // The message names the next size and the last queued size, for example "Moving Window
            // 3 of 7", at 0 percent.
            raiseSmoothingUpdatedEvent(new SmoothingEventArgs("Moving Window " + _dimensionsToProcess[0] + " of " + (_dimensionsToProcess[_dimensionsToProcess.Count - 1]), 0));

            if (SmoothedGridStore.Keys.Contains(Tuple.Create(_dimensionsToProcess[0], WeightFactor)))
            {
                _dimensionsToProcess.RemoveAt(0);
                processNextGrid();
                return;
            }

            var dimension = _dimensionsToProcess[0];
            _dimensionsToProcess.RemoveAt(0);
            smoothGrid(dimension, WeightFactor);
        }

        void checkDimensionsToProcessWaiting()
        {
            if (_dimensionsToProcessWaiting.Count > 0)
            {
                var waitingDimension = _dimensionsToProcessWaiting[0];
                _dimensionsToProcessWaiting.RemoveAt(0);
                // Waiting requests are replayed with the current WeightFactor, not with any factor
                // that was in force when they were queued.
                Smooth(waitingDimension, WeightFactor);
            }
        }

        /// <summary>
        /// Keyed by (window size, weight factor); the values are offset float grids with
        /// float.MaxValue in null cells.
        /// </summary>
        public Dictionary<Tuple<int, double>, float[,]> SmoothedGridStore { get; set; }

        /// <summary>
        /// Returns the grid in the store's original units, and the Dictionary indexer throws
        /// KeyNotFoundException for a key that has not been computed yet.
        /// </summary>
        public double[,] GetSmoothedGridStore(Tuple<int, double> index)
        {
            return convertGrid(SmoothedGridStore[index]);
        }

        public T OriginalRasterstore
        {
            get;
            set;
        }

        /// <summary>
        /// Builds the grid for one size from the stored grid two sizes smaller with the same
        /// factor. If that grid is absent, the size is dropped and the chain moves on.
        /// </summary>
        void smoothGrid(int movingWindowDimension, double weightFactor)
        {
            float avg;

            if (!SmoothedGridStore.Keys.Contains(Tuple.Create(movingWindowDimension - 2, weightFactor)))
            {
                if (_dimensionsToProcess.Contains(movingWindowDimension))
                {
                    _dimensionsToProcess.Remove(movingWindowDimension);
                }
                processNextGrid();
                return;
            }

            var startGrid = SmoothedGridStore[Tuple.Create(movingWindowDimension - 2, weightFactor)];
            var endGrid = new float[_gridWidth, _gridHeight];

            // The previous pass counts as the mean of the inner square, so the new value weights
            // it by the inner cell count and weights the ring average by the ring's cell count.
            // For size 5 that gives inner 9, total 25, ring 16 and range 2. A center of 2 with a
            // ring average of 4.5 then gives (2*9 + 4.5*16)/25 = 3.6.
            var startGridCount = Convert.ToInt32(Math.Pow((movingWindowDimension - 2), 2));
            var totalGridCount = Convert.ToInt32(Math.Pow(movingWindowDimension, 2));
            var outsideGridCount = totalGridCount - startGridCount;
            var range = (movingWindowDimension - 1) / 2;

            // The min and max of the start grid, with float.MaxValue passed to DataStatistics,
            // feed the weights of the weighted average.
            var stats = new DataStatistics(startGrid, float.MaxValue);

            var min = Convert.ToSingle(stats.Minimum);
            var max = Convert.ToSingle(stats.Maximum);

            // DoWork runs on a thread-pool thread; RunWorkerCompleted stores the result and
            // continues the chain, and ProgressChanged forwards progress as events.
            var worker = new BackgroundWorker() { WorkerReportsProgress = true };
            worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                SmoothedGridStore[Tuple.Create(movingWindowDimension, weightFactor)] = args.Result as float[,];
                processNextGrid();
            };

            worker.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                for (int i = 0; i < _gridWidth; i++)
                {
                    for (int j = 0; j < _gridHeight; j++)
                    {

                        // Null cells stay null in every pass.
                        if (startGrid[i, j].CompareTo(float.MaxValue) == 0)
                        {
                            endGrid[i, j] = float.MaxValue;
                            continue;
                        }

                        if (weightFactor == 0.0)
                        {
                            avg = averageOutsideRing(startGrid, i, j, range);
                        }
                        else
                        {
                            avg = averageOutsideRingWithWeights(startGrid, i, j, range, min, max, weightFactor);
                        }

                        // NaN means the ring held no usable cell, so the previous value is carried
                        // over unchanged.
                        if (double.IsNaN(avg))
                        {
                            endGrid[i, j] = startGrid[i, j];
                        }
                        else
                        {
                            endGrid[i, j] = (float)((startGrid[i, j] * startGridCount + avg * outsideGridCount) / totalGridCount);
                        }
                    }
                    // Reports the share of columns finished, labelled "Grid Scan".
                    worker.ReportProgress(Convert.ToInt32(100 * i / (_gridWidth - 1)), "Grid Scan");
                }
                args.Result = endGrid;
            };

            worker.ProgressChanged += delegate (object s, ProgressChangedEventArgs args)
            {
                raiseSmoothingUpdatedEvent(new SmoothingEventArgs(args.UserState.ToString(), args.ProgressPercentage));
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Averages only the cells on the square's border at distance range from (x, y). That is
        /// the whole columns i = x ± range, and for the columns in between only rows y ± range.
        /// Cells outside the grid or equal to float.MaxValue are skipped, so with range 1 these are
        /// up to the eight neighbours. Returns NaN when no cell counts.
        /// </summary>
        float averageOutsideRing(float[,] grid, int x, int y, int range)
        {
            float avg = 0;
            int count = 0;

            for (int i = x - range; i <= x + range; i++)
            {
                if (i > -1 && i < _gridWidth)
                {
                    if (i == x - range || i == x + range)
                    {
                        for (int j = y - range; j <= y + range; j++)
                        {
                            if (j > -1 && j < _gridHeight)
                            {
                                if (grid[i, j].CompareTo(float.MaxValue) != 0)
                                {
                                    avg += grid[i, j];
                                    count++;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (y - range > -1 && grid[i, y - range].CompareTo(float.MaxValue) != 0)
                        {
                            avg += grid[i, y - range];
                            count++;
                        }
                        if (y + range < _gridHeight && grid[i, y + range].CompareTo(float.MaxValue) != 0)
                        {
                            avg += grid[i, y + range];
                            count++;
                        }
                    }
                }
            }

            if (count == 0) { return float.NaN; }
            return avg / count;
        }

        /// <summary>
        /// Walks the same ring as averageOutsideRing but weights each cell. A positive factor
        /// weights by distance above min, and a negative factor by distance below max. Example: min
        /// 0, max 10 and factor 10 give scaleFactor 1 and breakpoint 10. Ring values 2 and 8 then
        /// get weights 0.2 and 0.8, so the result is (0.4 + 6.4) / 1.0 = 6.8 rather than 5. A ring
        /// whose weights sum to zero returns NaN.
        /// </summary>
        float averageOutsideRingWithWeights(float[,] grid, int x, int y, int range, float min, float max, double weightFactor)
        {
            float avg = 0;
            float sumOfWeights = 0;
            var isPositiveWeighting = Math.Sign(weightFactor) >= 0;
            var scaleFactor = weightFactor / 10;
            var weightBreakPoint = (max - min) / (float)scaleFactor;
            var weight = 1.0f;

            for (int i = x - range; i <= x + range; i++)
            {
                if (i > -1 && i < _gridWidth)
                {
                    if (i == x - range || i == x + range)
                    {
                        for (int j = y - range; j <= y + range; j++)
                        {
                            if (j > -1 && j < _gridHeight)
                            {
                                if (grid[i, j].CompareTo(float.MaxValue) != 0)
                                {
                                    weight = isPositiveWeighting ? (grid[i, j] - min) / weightBreakPoint : (max - grid[i, j]) / weightBreakPoint;
                                    avg += weight * grid[i, j];
                                    sumOfWeights += weight;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (y - range > -1 && grid[i, y - range].CompareTo(float.MaxValue) != 0)
                        {
                            weight = isPositiveWeighting ? (grid[i, y - range] - min) / weightBreakPoint : (max - grid[i, y - range]) / weightBreakPoint;
                            avg += weight * grid[i, y - range];
                            sumOfWeights += weight;
                        }
                        if (y + range < _gridHeight && grid[i, y + range].CompareTo(float.MaxValue) != 0)
                        {
                            weight = isPositiveWeighting ? (grid[i, y + range] - min) / weightBreakPoint : (max - grid[i, y + range]) / weightBreakPoint;
                            avg += weight * grid[i, y + range];
                            sumOfWeights += weight;
                        }
                    }
                }
            }

            if (sumOfWeights == 0) { return float.NaN; }
            var result = avg / sumOfWeights;

            if (result > max || result < min)
            {
                System.Console.WriteLine(max + " " + result);
            }

            return result;
        }

        #region Events:

        public delegate void SmoothingUpdatedHandler(object sender, SmoothingEventArgs e);
        public event SmoothingUpdatedHandler SmoothingUpdatedEvent;

        #endregion

        /// <summary>
        /// Skips raising the event when no handler is subscribed.
        /// </summary>
        void raiseSmoothingUpdatedEvent(SmoothingEventArgs smoothingEventArgs)
        {
            if (SmoothingUpdatedEvent != null)
            {
                SmoothingUpdatedEvent(this, smoothingEventArgs);
            }
        }
    }

    /// <summary>
    /// Carries the activity text and percentage sent with SmoothingUpdatedEvent.
    /// </summary>
    public class SmoothingEventArgs : EventArgs
    {
        public SmoothingEventArgs(string activity, int percentCompleted)
        {
            Activity = activity;
            PercentCompleted = percentCompleted;
        }

        public string Activity
        {
            get;
            set;
        }
        public int PercentCompleted
        {
            get;
            set;
        }
    }
}
