/*
 * Labels each non-null cell of an elevation grid with a watershed number by letting rain run
 * downhill. GetWatersheds scans cells in row-major order and, from each cell without a zone,
 * follows FindSteepestDescentNeighbour step by step, labelling the path with a new zone number. If
 * the path reaches a cell that already has a zone, the whole path takes that zone and no new
 * number is used. SetSameLevelNeighboursZone then spreads each path cell's zone over connected
 * cells of equal height, all through the shared zones grid.
 */
using System.Collections.Generic;
using MapLib;

namespace ControlWatersheds
{
    public class WatershedsRainfall : IWatershedSegmentation
    {
        public double[,] GetWatersheds(double[,] grid, double nullValue, int startZone = 0)
        {
            // Dimension 0 is the column (x) and dimension 1 the row (y), so cells are read as
            // grid[x, y].
            int numCols = grid.GetUpperBound(0) + 1;
            int numRows = grid.GetUpperBound(1) + 1;

            // Zone numbers must stay different from nullValue, because nullValue in zones is how
            // unassigned cells are recognised.
            double zone = startZone;
            double neighbourZone;

            // initialize the grid with the null value
            double[,] zones = MapLib.GridHelpers.InitializeGridWithValue<double>(numCols, numRows, nullValue);

            PointI peak;

            List<PointI> slopeArea = new List<PointI>();

            for (int y = 0; y < numRows; ++y)
            {
                for (int x = 0; x < numCols; ++x)
                {
                    if (grid[x, y] == nullValue) { continue; }

                    // Cells already labelled by an earlier path or flood fill are skipped, so each
                    // cell starts at most one path.
                    if (zones[x, y] != nullValue) { continue; }

                    zones[x, y] = zone;
                    slopeArea.Clear();
                    slopeArea.Add(new PointI(x, y));

                    int currentX = x;
                    int currentY = y;
                    bool joinedToZone = false;

                    // The loop ends at a local minimum or flat, where no neighbour is strictly
                    // lower. Elevation falls at every step, so a path cannot revisit its own
                    // cells.
                    while (FindSteepestDescentNeighbour(grid, zones, nullValue, currentX, currentY,
                                                        out peak))
                    {

                        neighbourZone = zones[peak.X, peak.Y];

                        if (neighbourZone == nullValue)
                        {
                            zones[peak.X, peak.Y] = zone;
                            slopeArea.Add(peak);
                            currentX = peak.X;
                            currentY = peak.Y;
                        }
                        else
                        {
                            // new zone is already in a zone so backtrack results to join in this new zone
                            foreach (PointI sde in slopeArea)
                            {
                                zones[sde.X, sde.Y] = neighbourZone;
                            }
                            joinedToZone = true;
                            break;
                        }
                    }

                    // The flood fill runs after the final zone is known, so a joined path spreads
                    // the neighbour's zone, not the unused new one.
                    foreach (PointI p in slopeArea)
                    {
                        SetSameLevelNeighboursZone(grid, zones, nullValue, p.X, p.Y);
                    }

                    if (!joinedToZone)
                    {
                        zone += 1.0;
                    }
                }
            }
            return zones;
        }

        /// <summary>
        /// Returns true with the steepest-draining cell among the in-grid, non-null neighbours that
        /// are strictly lower than the centre. When it returns false, result stays (0, 0). The
        /// zones grid is passed in but not read.
        /// </summary>
        public static bool FindSteepestDescentNeighbour(double[,] grid, double[,] zones, double nullValue,
                                                        int col, int row, out PointI result)
        {
            result = new PointI(0, 0);

            double center = grid[col, row];

            if (center == nullValue) { return false; }

            int numCols = grid.GetUpperBound(0) + 1;
            int numRows = grid.GetUpperBound(1) + 1;
            double maxSlope = double.MinValue;
            double neighbour;
            double slope;
            bool found = false;

            int tileCol;
            int tileRow;

            for (int ny = -1; ny <= 1; ++ny)
            {
                for (int nx = -1; nx <= 1; ++nx)
                {
                    if (nx == 0 && ny == 0) { continue; }

                    tileCol = col + nx;
                    tileRow = row + ny;

                    // this uses Moore Neighbourhood - all eight cells that surround the center cell
                    if (tileCol >= 0 && tileCol < numCols && tileRow >= 0 && tileRow < numRows)
                    {
                        neighbour = grid[tileCol, tileRow];

                        if (neighbour != nullValue)
                        {
                            slope = center - neighbour;

                            if (slope > 0)
                            {
                                // Diagonal drops are divided by the square root of two, the
                                // diagonal distance, so that they compete as gradients. From 10,
                                // an orthogonal 9 gives 1, but a diagonal 8.5 gives 1.5 / 1.414 ≈
                                // 1.06 and wins.
                                if (nx != 0 && ny != 0)
                                {
                                    slope /= 1.4142135623730951;
                                }

                                // The strict comparison keeps the first neighbour in scan order
                                // (top-left first) on a tie.
                                if (slope > maxSlope)
                                {
                                    maxSlope = slope;
                                    result.X = tileCol;
                                    result.Y = tileRow;
                                    found = true;
                                }
                            }
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Breadth-first fill from (col, row), with the list used as a queue through RemoveAt(0).
        /// It gives zones[col, row] to every unzoned cell reachable through neighbours of exactly
        /// the start cell's elevation. Null cells, cells that already have a zone and cells of a
        /// different height stop the spread.
        /// </summary>
        public static void SetSameLevelNeighboursZone(double[,] grid, double[,] zones, double nullValue,
                                                      int col, int row)
        {
            double center = grid[col, row];
            double neighbour;
            double zone = zones[col, row];

            int numCols = grid.GetUpperBound(0) + 1;
            int numRows = grid.GetUpperBound(1) + 1;

            int neighbourX;
            int neighbourY;

            List<PointI> stack = new List<PointI>
            {
                new PointI(col, row)
            };

            while (stack.Count > 0)
            {
                PointI p = stack[0];
                stack.RemoveAt(0);
                col = p.X;
                row = p.Y;

                for (int y = -1; y <= 1; ++y)
                {
                    for (int x = -1; x <= 1; ++x)
                    {
                        if (y == 0 && x == 0) { continue; }

                        neighbourX = col + x;
                        neighbourY = row + y;

                        if (neighbourX >= 0 && neighbourX < numCols && neighbourY >= 0 && neighbourY < numRows)
                        {
                            neighbour = grid[neighbourX, neighbourY];
                            if (neighbour != nullValue && neighbour == center && zones[neighbourX, neighbourY] == nullValue)
                            {
                                // Setting the zone before queueing stops a cell from being queued
                                // twice.
                                zones[neighbourX, neighbourY] = zone;
                                stack.Add(new PointI(neighbourX, neighbourY));
                            }
                        }
                    }
                }
            }
        }
    }
}
