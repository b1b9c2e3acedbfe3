/*
 * Computes a percent slope for each cell of an elevation grid, measured along a given direction,
 * and runs the work on a BackgroundWorker so the caller is not blocked. CreateSlopeSurface raises
 * the started event at once. The worker then fills a new grid in parallel by column while
 * reporting progress. On completion it stores the grid in DirectionalSlopeGrid, or null if the
 * work threw, and raises the completed event. Each cell's value comes from getSlope, which samples
 * elevation ahead of and behind the cell through getHeight.
 */
using CommonLib.HelperCode;
using System;
using System.ComponentModel;
using System.Windows;
using System.Threading.Tasks;

namespace SurfaceLib.HelperCode
{
    public class ElevationGridToDirectionalSlope
    {
        public event EventHandler ProcessingStartedEvent;
        public event EventHandler ProcessingCompletededEvent;
        public event EventHandler ProcessingProgressUpdateEvent;

        public ElevationGridToDirectionalSlope(double[,] grid, double nullValue, double pixelSize)
        {
            this.Grid = grid;
            // The first array index is the column (x) and the second is the row (y); all code here
            // indexes grid[x, y].
            ColumnCount = Grid.GetLength(0);
            RowCount = Grid.GetLength(1);
            this.NullValue = nullValue;
            this.PixelSize = pixelSize;
            this.DirectionalSlopeGrid = null;
            Progress = 0;
        }

        public double[,] Grid { get; set; }
        public double[,] DirectionalSlopeGrid { get; set; }
        public int ColumnCount { get; set; }
        public int RowCount { get; set; }
        public double NullValue { get; set; }
        public double PixelSize { get; set; }
        public int Progress { get; set; }
        public object Tag { get; set; }

        public void CreateSlopeSurface(double direction, string elevationUnits)
        {
            CreateSlopeSurface(direction, elevationUnits, true);
        }

        public void CreateSlopeSurface(double direction, string elevationUnits, bool calculateBackSlopesAsNegative)
        {
            Progress = 0;
            if (ProcessingStartedEvent != null)
            {
                ProcessingStartedEvent.Invoke(this, new EventArgs());
            }

            BackgroundWorker worker = new BackgroundWorker()
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            // Properties are copied into locals so the worker uses the values current at the call,
            // even if the properties are reassigned while it runs.
            double[,] grid = this.Grid;
            int columnCount = this.ColumnCount;
            int rowCount = this.RowCount;
            double nullValue = this.NullValue;
            double pixelSize = this.PixelSize;

            worker.DoWork += (s, args) =>
            {
                double elevationMultiplier = 1;
                // Feet input scales the finished percent value by the feet-to-meters factor; any
                // other unit string leaves the multiplier at 1.
                if(elevationUnits.ToUpperInvariant() == "FEET")
                {
                    elevationMultiplier = Units.FEET_TO_METERS_MULTIPLIER;
                }
                double[,] directionalSlopeGrid = new double[columnCount, rowCount];
                int currentProgress = 0;
                int colummsProcessed = 0;

                Parallel.For(0, columnCount, x =>
                {
                    for (int y = 0; y < rowCount; y++)
                    {
                        if (grid[x, y] == nullValue)
                        {
                            directionalSlopeGrid[x, y] = nullValue;
                        }
                        else
                        {
                            directionalSlopeGrid[x, y] = elevationMultiplier * getSlope(grid, x, y, columnCount, rowCount, nullValue, direction, pixelSize, calculateBackSlopesAsNegative);
                        }
                    }

                    // This uses integer math: with 400 columns, every fourth finished column
                    // raises the percentage by one. A report is sent only when the percentage
                    // passes the last one sent.
                    int percentProgress = Convert.ToInt32(100 * (++colummsProcessed) / columnCount); //throttle back the amount updates to the UI
                    if (percentProgress > currentProgress)
                    {
                        worker.ReportProgress(percentProgress);
                        currentProgress = percentProgress;
                    }
                });


                args.Result = directionalSlopeGrid;
            };

            // BackgroundWorker raises completion and progress on the synchronization context
            // captured at RunWorkerAsync, so these handlers run there and not on the parallel
            // threads.
            worker.RunWorkerCompleted += (s, args) =>
            {
                // Result is read only when there is no error, because reading it after a failure
                // would throw.
                this.DirectionalSlopeGrid = args.Error == null ? (double[,])args.Result : null;
                Progress = 100;
                if (ProcessingCompletededEvent != null)
                {
                    ProcessingCompletededEvent.Invoke(this, new EventArgs());
                }
            };

            worker.ProgressChanged += (s, args) =>
            {
                Progress = args.ProgressPercentage;
                if (ProcessingProgressUpdateEvent != null)
                {
                    ProcessingProgressUpdateEvent.Invoke(this, new EventArgs());
                }
            };

            worker.RunWorkerAsync();
        }

        private double getSlope(double[,] grid, int x, int y, int columnCount, int rowCount, double nullValue, double direction, double pixelSize, bool calculateBackSlopesAsNegative)
        {
            double returnValue = 0;

            // Both reaches start at 10 cells. getHeight may halve them and writes the shortened
            // reach back through ref, so the run length matches the cells actually sampled.
            double distanceBehindCalc = 10;
            double distanceInFrontCalc = 10;

            double elevationBehindCalc = getHeight(grid, x, y, columnCount, rowCount, nullValue, direction, ref distanceBehindCalc);
            double elevationInFrontCalc = getHeight(grid, x, y, columnCount, rowCount, nullValue, direction - 180, ref distanceInFrontCalc);

            // Equal samples give 0 without dividing. Otherwise the rise over the combined run is
            // expressed as a percent: samples of 100 and 105 at full 10-cell reaches with pixel
            // size 2 give 100 × 5 / 40 = 12.5. Without the negative flag, the absolute difference
            // is used instead.
            if (elevationBehindCalc != elevationInFrontCalc)
            {
                double distance = distanceInFrontCalc * pixelSize + distanceBehindCalc * pixelSize;

                if (calculateBackSlopesAsNegative)
                {
                    returnValue = 100 * (elevationInFrontCalc - elevationBehindCalc) / distance;
                }
                else
                {
                    returnValue = 100 * Math.Abs(elevationInFrontCalc - elevationBehindCalc) / distance;
                }
            }

            return returnValue;
        }

        private double getHeight(double[,] grid, int x, int y, int columnCount, int rowCount, double nullValue, double direction, ref double distance)
        {
            if (grid[x, y] == nullValue)
            {
                return nullValue;
            }
            // The row index is flipped to an upward y before moving and flipped back after
            // rounding. This applies the direction in a y-up frame while the array stays row-down.
            Point movedPoint = GeoCalcs.MovePoint(new Point(x, rowCount - 1 - y), direction, distance);
            int movedX = (int)Math.Round(movedPoint.X, 0, MidpointRounding.AwayFromZero);
            int movedY = rowCount - 1 - (int)Math.Round(movedPoint.Y, 0, MidpointRounding.AwayFromZero);
            // A landing outside the grid or on a null cell halves the reach and retries from the
            // centre cell, for example at 10, 5 and then 2.5 cells, until a valid cell is hit.
            while (movedX < 0 || movedX >= columnCount || movedY < 0 || movedY >= rowCount || grid[movedX, movedY] == nullValue)
            {
                distance = distance / 2;
                movedPoint = GeoCalcs.MovePoint(new Point(x, rowCount - 1 - y), direction, distance);
                movedX = (int)Math.Round(movedPoint.X, 0, MidpointRounding.AwayFromZero);
                movedY = rowCount - 1 - (int)Math.Round(movedPoint.Y, 0, MidpointRounding.AwayFromZero);
            }
            return grid[movedX, movedY];
        }
    }
}
