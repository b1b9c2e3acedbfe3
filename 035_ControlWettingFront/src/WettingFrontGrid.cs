using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using MapLib;

namespace ControlWettingFront
{
    /// <summary>
    /// The marking of WettingFrontEditor, apart from the editor.
    /// </summary>
    internal static class WettingFrontGrid
    {
        /// <summary>
        /// The worker's part of WettingFrontEditor.createWettingFront: 1 where the ground is at or
        /// below the wetting front elevation (at or above when reversed), 255 elsewhere.
        /// </summary>
        internal static double[,] MarkSubmerged(double[,] grid, double noDataValue, double elevation, bool reversed, BackgroundWorker worker, out int submergedPixels)
        {
            int progress = 0;

            int columnCount = grid.GetLength(0);
            int rowCount = grid.GetLength(1);
            // Can overflow int for very large grids, which would break the percentage below.
            int totalCellCount = rowCount * columnCount;

            double[,] gridNew = GridHelpers.InitializeGridWithValue<double>(columnCount, rowCount, 255);

            int submerged = 0;
            int processedCount = 0;

            Parallel.For(0, columnCount, (x) =>
            {
                // skip the no data cells
                for (int y = 0; y < rowCount; y++)
                {
                    if (grid[x, y] != noDataValue)
                    {
                        // make the pixel color black if the it's elevation is within the wetting front
                        if (reversed ? grid[x, y] >= elevation : grid[x, y] <= elevation)
                        {
                            gridNew[x, y] = 1;

                            Interlocked.Increment(ref submerged);
                        }
                    }
                    Interlocked.Increment(ref processedCount);
                }

                // processedCount is read after the column finishes, so the percentage reflects
                // all columns done so far, not this column's index.
                int currentProgress = 100 * processedCount / totalCellCount;
                if (currentProgress > progress)
                {
                    progress = currentProgress;
                    worker.ReportProgress(progress, "Calculating submerged region...");
                }
            });
            submergedPixels = submerged;
            return gridNew;
        }
    }
}
