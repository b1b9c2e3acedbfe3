/*
 * Labels every non-null cell with a watershed number by growing each watershed upstream from the
 * lowest unprocessed cell. GetWatersheds asks FindLowestValue for the lowest cell not yet marked
 * in the shared PointBitArray and grows a breadth-first region from it.
 * FindHigherFlowStreamNeighbours admits a neighbour only if it is at least as high and its
 * steepest drop, found by FindSteepestDirections, points back into the current cell. The finished
 * region gets the next zone number, and the search repeats until no unprocessed non-null cell
 * remains, so each such cell ends up in exactly one zone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MapLib;

namespace ControlWatersheds
{
    // https://gisgeography.com/watershed-gis/#:~:text=GIS%20watershed%20modelling%20uses%20major,%2C%20area%2C%20and%20drainage).
    //
    //"For each station: go to the map cell where the station is located. You can always have a look at the raw data and the slope raster file to make sure that you are not making mistakes.
    //Starting from the map cell where the station is located, find the neighbouring cell that has higher flow accumulation, and is closer to the peak in terms of direction.
    //Go to that neighbouring cell and repeat the step above until you find the map cell which has highest flow accumulation.
    //This is the peak of the station's watershed.
    //Next, from the map cell where the peak has been identified run the hillslope algorithm below to generate the watershed."
    //From GeoBrain foundation funded by NASA. Refer to GeoBrain Lesson : Introduction to Watershed Delineation
    //Original project Title: MSU SGER: Geospatial Information Technology (GIT) Academy
    public class WatershedsSolneto : IWatershedSegmentation
    {
        public double[,] GetWatersheds(double[,] grid, double nullValue, int startZone = 0)
        {
            int numCols = grid.GetUpperBound(0) + 1;
            int numRows = grid.GetUpperBound(1) + 1;

            double[,] results = GridHelpers.InitializeGridWithValue<double>(numCols, numRows, nullValue);

            // Marks cells already claimed by a watershed. Both the lowest-cell search and the
            // neighbour search skip these cells, which is what lets the outer loop finish.
            PointBitArray processed = new PointBitArray(numCols, numRows);

            double zoneValue = startZone;
            List<PointI> zone = new List<PointI>();

            // minValue comes back as nullValue once no unprocessed non-null cell is left, and that
            // ends the loop.
            PointI point = FindLowestValue(grid, nullValue, out double minValue, processed);

            while (minValue != nullValue)
            {
                System.Console.WriteLine("starting " + zoneValue.ToString());
                Queue<PointI> queue = new Queue<PointI>();
                queue.Enqueue(point);
                zone.Add(point);
                // Cells are marked when they are queued, not when they are dequeued, so no cell
                // joins the region twice.
                processed.Set(point, true);
                do
                {
                    PointI p0 = queue.Dequeue();

                    List<PointI> flowStreamNeighbours =
                            FindHigherFlowStreamNeighbours(grid, nullValue, p0, processed);

                    if (flowStreamNeighbours.Count > 0)
                    {
                        foreach (PointI p in flowStreamNeighbours)
                        {
                            processed?.Set(p, true);
                            queue.Enqueue(p);
                            zone.Add(p);
                        }
                    }
                } while (queue.Count > 0);

                // A seed with no qualifying neighbours still forms a zone of one cell.
                foreach (PointI p in zone)
                {
                    results[p.X, p.Y] = zoneValue;
                }

                zoneValue += 1.0;
                System.Console.WriteLine("zoneValue " + zoneValue.ToString());
                point = FindLowestValue(grid, nullValue, out minValue, processed);
                // The same list is reused for the next zone, so it is cleared only after its cells
                // have been written.
                zone.Clear();
            }

            return results;
        }

        /// <summary>
        /// Scans rows in order for the smallest non-null value, skipping processed cells when the
        /// array is given. Ties keep the first cell found, because the comparison is strict. When
        /// nothing is left, minValue is set to nullValue and the returned point is (0, 0).
        /// </summary>
        public static PointI FindLowestValue(
            double[,] grid, double nullValue, out double minValue, PointBitArray processed = null)
        {
            int numCols = grid.GetUpperBound(0) + 1;
            int numRows = grid.GetUpperBound(1) + 1;
            minValue = double.MaxValue;

            double value;
            int bestX = 0;
            int bestY = 0;

            for (int y = 0; y < numRows; ++y)
            {
                for (int x = 0; x < numCols; ++x)
                {
                    value = grid[x, y];

                    if (value != nullValue)
                    {
                        if (processed != null && processed[x, y]) { continue; }

                        if (value < minValue)
                        {
                            minValue = value;
                            bestX = x;
                            bestY = y;
                        }
                    }
                }
            }

            if (minValue == double.MaxValue)
            {
                minValue = nullValue;
            }

            return new PointI(bestX, bestY);
        }

        /// <summary>
        /// Collects the unprocessed, non-null neighbours of position that drain into it. cell
        /// numbers the 3×3 window from 1 to 9, row by row from the top-left, with 5 as the centre.
        /// It is incremented before the centre check so that the numbering stays aligned.
        /// </summary>
        public static List<PointI> FindHigherFlowStreamNeighbours(
            double[,] grid, double nullValue, PointI position, PointBitArray processed = null)
        {
            double value = grid[position.X, position.Y];

            List<PointI> neighbours = new List<PointI>();

            if (value == nullValue)
            {
                return neighbours;
            }

            int numCols = grid.GetUpperBound(0) + 1;
            int numRows = grid.GetUpperBound(1) + 1;

            int centerX = position.X;
            int centerY = position.Y;

            int xNeighbour;
            int yNeighbour;
            double valueNeighbour;
            
            int cell = 0;
            for (int yOffset = -1; yOffset <= 1; ++yOffset)
            {
                for (int xOffset = -1; xOffset <= 1; ++xOffset)
                {
                    ++cell;
                    if (xOffset == 0 && yOffset == 0) { continue; }

                    xNeighbour = centerX + xOffset;
                    yNeighbour = centerY + yOffset;

                    if (xNeighbour >= 0 && xNeighbour < numCols &&
                        yNeighbour >= 0 && yNeighbour < numRows)
                    {
                        valueNeighbour = grid[xNeighbour, yNeighbour];

                        if (valueNeighbour != nullValue)
                        {
                            if (processed != null && processed[xNeighbour, yNeighbour]) { continue; }

                            // Only neighbours at least as high as the current cell qualify, so
                            // moving away from the seed the region only climbs or stays level.
                            if (valueNeighbour >= value)
                            {
                                PointI direction = new PointI(xNeighbour, yNeighbour);

                                HashSet<int> steepestDirections =
                                    FindSteepestDirections(grid, nullValue, direction);

                                // CELL_LINK gives the direction from the neighbour back to
                                // position: a neighbour in cell 1 (up-left) sees the centre in its
                                // own cell 9 (down-right). The neighbour is kept only if that is
                                // one of its steepest directions.
                                if (steepestDirections.Contains(CELL_LINK[cell]))
                                {
                                    neighbours.Add(direction);
                                }
                            }
                        }
                    }
                }
            }

            return neighbours;
        }

        /// <summary>
        /// Returns the 3×3 cell numbers (1 to 9, with 5 as the centre) of the neighbours that have
        /// the largest drop from center. It uses raw elevation differences with no diagonal
        /// scaling. The first pass finds the largest drop and the second collects every neighbour
        /// that matches it, so ties give several directions.
        /// </summary>
        private static HashSet<int> FindSteepestDirections(double[,] grid, double nullValue, PointI center)
        {
            HashSet<int> results = new HashSet<int>();

            double elevCenter = grid[center.X, center.Y];
            int col;
            int row;

            int numRows = grid.GetLength(1);
            int numCols = grid.GetLength(0);

            // Starting at zero means that when no neighbour is lower, equal-height neighbours (a
            // drop of exactly 0) count as steepest, so flat ground can still link cells.
            double maxSlope = 0.0;

            int cell = 0;
            for (int ny = -1; ny <= 1; ++ny)
            {
                for (int nx = -1; nx <= 1; ++nx)
                {
                    ++cell;
                    if (nx == 0 && ny == 0) { continue; }

                    col = center.X + nx;
                    row = center.Y + ny;

                    if (col >= 0 && col < numCols && row >= 0 && row < numRows)
                    {
                        double neighbour = grid[col, row];

                        if (neighbour != nullValue)
                        {
                            double drop = elevCenter - neighbour;
                            if (drop > maxSlope) { maxSlope = drop; }
                        }
                    }
                }
            }

            cell = 0;
            for (int ny = -1; ny <= 1; ++ny)
            {
                for (int nx = -1; nx <= 1; ++nx)
                {
                    ++cell;
                    if (nx == 0 && ny == 0) { continue; }

                    col = center.X + nx;
                    row = center.Y + ny;

                    if (col >= 0 && col < numCols && row >= 0 && row < numRows)
                    {
                        double neighbour = grid[col, row];

                        if (neighbour != nullValue)
                        {
                            if (elevCenter - neighbour == maxSlope)
                            {
                                results.Add(cell);
                            }
                        }
                    }
                }
            }

            return results;
        }
        /// <summary>
        /// The index is a cell number from 1 to 9, and the value is the opposite cell across the
        /// centre: 1 and 9, 2 and 8, 3 and 7, 4 and 6 swap. Index 0 and the centre 5 hold -1.
        /// </summary>
        private static int[] CELL_LINK = new int[10]
        {
            -1, // place holder for dumb index problem: en.wikipedia.org/wiki/Zero-based_numbering#One-based_indices
            9, 8, 7, 6,
            -1,
            4, 3, 2, 1
        };
    }
}
