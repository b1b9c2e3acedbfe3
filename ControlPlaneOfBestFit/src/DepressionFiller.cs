/*
 * Raises closed depressions in an elevation raster to their spill level with a priority flood,
 * then uses the raised copy to build a byte mask and clump lists of depressed cells and of pit or
 * flat cells, plus one outlet point per clump. FillDepressions comes first:
 * GetBinaryMapOfDepressions, GetDepressionsClumps and GetDepressionOutlets compare its output with
 * the original raster cell by cell. RoughenFlats and EliminateFlatRunClumps instead edit a raster
 * in place with random nudges from a fixed seed, so the same input gives the same edits. Grids are
 * indexed [column, row], while the tested and sinks masks use the index row * columnCount +
 * column.
 */
using CommonLib.HelperCode;
using MapLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml.Linq;

namespace ControlPlaneOfBestFit
{
    public static class DepressionFiller
    {
        /// <summary>
        /// Priority-flood fill. Every non-null edge cell and every cell beside a null cell is
        /// seeded under its elevation, then the lowest key is taken again and again and spread over
        /// 8-connected neighbours. A neighbour at or below that key joins the current level and is
        /// written with the key's value; a higher neighbour becomes a new seed under its own value.
        /// Example: seeds at 5 surround an interior 3; when level 5 is drained the 3 is reached and
        /// written as 5, while an interior 7 would be seeded under key 7. Results go to workGrid
        /// and are returned in a new store.
        /// </summary>
        public static RasterStore FillDepressions<RasterStore>(RasterStore raster, ProgressChangedEventHandler progressEvent, CancellationToken cancellationToken = default) where RasterStore : MapLib.RasterStore, new()
        {
            int columnCount = raster.ColumnCount;
            int rowCount = raster.RowCount;
            double nullValue = raster.NullValue;
            double cellWidth = raster.CellWidth;

            double[,] rawGrid = raster.GetGrid();

            // Neighbour tests read rawGrid, which is never written here, so every decision uses
            // original elevations while workGrid collects the filled ones.
            double[,] workGrid = rawGrid.CloneGrid();

            int lastProgress = 0;

            // One bit per cell; a set bit means the cell is null or already seeded or queued, so
            // each non-null cell enters a queue at most once.
            BitArray tested = new BitArray(columnCount * rowCount);

            // Keys are elevations in ascending order; cells of exactly equal elevation share one
            // FIFO queue through the Insert extension below.
            SortedDictionary<double, Queue<Point<int>>> boundaryCells = new SortedDictionary<double, Queue<Point<int>>>();

            #region generate boundary

            for (int x = 0; x < columnCount; x++)
            {
                for (int y = 0; y < rowCount; y++)
                {
                    double value = rawGrid[x, y];

                    // An edge cell has no outer neighbour, so a non-null one is a spill point and
                    // seeds the flood directly.
                    if (x == 0 || y == 0 || x == columnCount - 1 || y == rowCount - 1)
                    {
                        if (value != nullValue)
                        {
                            boundaryCells.Insert(value, new Point<int>(x, y));
                            tested[y * columnCount + x] = true;
                            continue;
                        }
                    }

                    // Null cells are marked so the flood never enters them; a non-null cell beside
                    // a null one is seeded just like an edge cell.
                    if (value == nullValue)
                    {
                        tested[y * columnCount + x] = true;
                    }
                    else if (rawGrid.GridTouchesANullValueCell(columnCount, rowCount, x, y, nullValue))
                    {
                        boundaryCells.Insert(value, new Point<int>(x, y));
                        tested[y * columnCount + x] = true;
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();
                // During seeding, progress is the percentage of columns scanned, raised only when
                // the integer percentage grows.
                if (100 * x / columnCount > lastProgress)
                {
                    lastProgress = (100 * x / columnCount);
                    if (progressEvent != null)
                    {
                        progressEvent.Invoke(null, new ProgressChangedEventArgs(lastProgress, "Finding boundary."));
                    }
                }
            }

            #endregion

            #region flood the depressions

            lastProgress = 0;

            int progressCounter = 0;
            // Starts at the number of distinct seed elevations, not seed cells, and grows by one
            // for each newly reached non-null cell, while progressCounter counts drained levels.
            // It is at least 1 inside the loop, since the loop only runs when there is a seed key
            // and the value only grows, so the division below cannot be by zero.
            int totalProgress = boundaryCells.Count;

            while (boundaryCells.Count > 0)
            {
                // SortedDictionary keys enumerate in ascending order, so First() is the lowest
                // open level.
                double currentCellElevation = boundaryCells.Keys.First();

                Queue<Point<int>> thisLevelQueue = boundaryCells[currentCellElevation];

                // The level is removed before it is drained; neighbours found while draining go
                // either into this same queue, being at or below the level, or under a strictly
                // higher key, so the removed key is never needed again.
                boundaryCells.Remove(currentCellElevation);

                while (thisLevelQueue.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    Point<int> thisLevelCell = thisLevelQueue.Dequeue();

                    // Every dequeued cell takes the level value: seeds keep their own elevation,
                    // and lower cells reached from them are raised to the spill level.
                    workGrid[thisLevelCell.X, thisLevelCell.Y] = currentCellElevation;

                    //check the neighbors or this cell to see if we have covered i yet.
                    for (int xOffset = -1; xOffset <= 1; xOffset++)
                    {
                        if (thisLevelCell.X + xOffset >= 0 && thisLevelCell.X + xOffset < columnCount)
                        {
                            for (int yOffset = -1; yOffset <= 1; yOffset++)
                            {
                                if (thisLevelCell.Y + yOffset >= 0 && thisLevelCell.Y + yOffset < rowCount)
                                {
                                    if (xOffset != 0 || yOffset != 0)
                                    {
                                        // Skips cells already seeded, queued or null; the bit is
                                        // set below for null neighbours too, although the first
                                        // pass already marked those.
                                        if (!tested[(thisLevelCell.Y + yOffset) * columnCount + thisLevelCell.X + xOffset])
                                        {
                                            if (rawGrid[thisLevelCell.X + xOffset, thisLevelCell.Y + yOffset] != nullValue)
                                            {
                                                // A cell at or below the level cannot drain lower
                                                // than it, so it is drained in this same pass, equal
                                                // elevations included.
                                                if (rawGrid[thisLevelCell.X + xOffset, thisLevelCell.Y + yOffset] <= currentCellElevation)
                                                {
                                                    //We are filling what could be a tie
                                                    thisLevelQueue.Enqueue(new Point<int>(thisLevelCell.X + xOffset, thisLevelCell.Y + yOffset));
                                                }
                                                else
                                                {
                                                    // A higher cell bounds the pool; it becomes a seed
                                                    // under its own elevation and is drained when that
                                                    // key becomes the lowest.
                                                    boundaryCells.Insert(rawGrid[thisLevelCell.X + xOffset, thisLevelCell.Y + yOffset], new Point<int>(thisLevelCell.X + xOffset, thisLevelCell.Y + yOffset));
                                                }
                                                totalProgress++;
                                            }
                                            tested[(thisLevelCell.Y + yOffset) * columnCount + thisLevelCell.X + xOffset] = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (100 * progressCounter / totalProgress > lastProgress)
                {
                    lastProgress = 100 * progressCounter / totalProgress;
                    if (progressEvent != null)
                    {
                        progressEvent.Invoke(null, new ProgressChangedEventArgs(lastProgress, "Flooding depressions."));
                    }
                }

                progressCounter++;
            }

            #endregion

            // Copies projection, envelope, colour table and null value from the input so the
            // filled grid overlays it and keeps the same null marker.
            RasterStore filledholes = new RasterStore();
            filledholes.RasterDataType = raster.RasterDataType;
            filledholes.RasterName = "Filled Depressions";
            filledholes.UTMNS = raster.UTMNS;
            filledholes.UTMZone = raster.UTMZone;
            filledholes.ContinuousColorTable = raster.ContinuousColorTable;
            filledholes.Envelope = raster.Envelope;
            filledholes.NullValue = raster.NullValue;

            filledholes.SetGrid(workGrid);

            if (progressEvent != null)
            {
                // The final report reuses the last percentage rather than 100.
                progressEvent.Invoke(null, new ProgressChangedEventArgs(lastProgress, "Fill depressions complete"));
            }

            return filledholes;
        }

        /// <summary>
        /// Marks as 1 each cell whose filled elevation exceeds the original by more than
        /// limitDepths; null cells and cells raised by no more than that get 255. Example: filled
        /// 12.5 over raw 12.0 is 0.5 deep, so it is 1 with a 0.3 limit and 255 with a 0.6 limit;
        /// with limitDepressions false any rise above zero counts. When no cell is marked it
        /// returns "No depressions were found!" and a null store, and BreachDepressions tests for
        /// that exact text.
        /// </summary>
        public static (string Error, RasterStore BinaryMapOfDepressions) GetBinaryMapOfDepressions<RasterStore>(RasterStore elevationRasterStore, RasterStore filledRasterStore, bool limitDepressions, double minimumDepressionDepth, ProgressChangedEventHandler progressEvent) where RasterStore : MapLib.RasterStore, new()
        {
            int columnCount = elevationRasterStore.ColumnCount;
            int rowCount = elevationRasterStore.RowCount;
            double nullValue = elevationRasterStore.NullValue;

            double[,] rawGrid = elevationRasterStore.GetGrid();
            double[,] workGrid = filledRasterStore!.GetGrid();

            int lastProgress = 0;

            var limitDepths = (limitDepressions) ? minimumDepressionDepth : 0;

            int depressionsFound = 0;
            for (int x = 0; x < columnCount; x++)
            {
                for (int y = 0; y < rowCount; y++)
                {
                    // The filled grid is compared with the elevation store's null value;
                    // FillDepressions copies that same null value into its output.
                    if (workGrid[x, y] == nullValue)
                    {
                        workGrid[x, y] = 255;
                    }
                    else if (workGrid[x, y] - rawGrid[x, y] <= limitDepths)
                    {
                        workGrid[x, y] = 255;
                    }
                    else
                    {
                        workGrid[x, y] = 1;
                        depressionsFound++;
                    }
                }

                if (100 * x / columnCount > lastProgress)
                {
                    lastProgress = 100 * x / columnCount;

                    if (progressEvent != null)
                    {
                        progressEvent.Invoke(null, new ProgressChangedEventArgs(lastProgress, "Isolating depressions..."));
                    }
                }
            }
            if (depressionsFound > 0)
            {
                RasterStore depressionsRaster = new RasterStore();
                // The mask is stored as a byte raster with a grey-scale table, matching its 1 and
                // 255 values.
                depressionsRaster.RasterDataType = RasterDataTypes.Byte;
                depressionsRaster.RasterName = "Depressions Layer";
                depressionsRaster.UTMNS = elevationRasterStore.UTMNS;
                depressionsRaster.UTMZone = elevationRasterStore.UTMZone;
                depressionsRaster.ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable();
                depressionsRaster.Envelope = elevationRasterStore.Envelope;

                depressionsRaster.SetGrid(workGrid);

                return ("", depressionsRaster);
            }

            return ("No depressions were found!", null!);
        }

        /// <summary>
        /// Builds the depression mask with no depth limit, groups the cells set in its non-null
        /// bitmask with ZoneClumperUsingBitArray, and keeps only the groups lying wholly inside
        /// that bitmask. A failed mask passes its message through unchanged, with a null list.
        /// </summary>
        public static (string Error, ClumpList Clumps) GetDepressionsClumps<RasterStore>(RasterStore elevationRasterStore, RasterStore filledRasterStore, ProgressChangedEventHandler progressEvent) where RasterStore : MapLib.RasterStore, new()
        {
            (string error, RasterStore depressionsGrid) = GetBinaryMapOfDepressions(elevationRasterStore, filledRasterStore, false, 0, progressEvent);
            if (string.IsNullOrEmpty(error))
            {
                int columnCount = depressionsGrid.ColumnCount;
                int rowCount = depressionsGrid.RowCount;
                double nullValue = depressionsGrid.NullValue;
                double[,] grid = depressionsGrid.GetGrid();

                BitArray nonNullValueMask = grid.GetNonNullBitmaskFromGrid(nullValue);

                var zoneID = ZoneClumperUsingBitArray.FindOriginalZonesByScanMethod(columnCount, rowCount, nonNullValueMask, out var zoneMembers, true);

                HashSet<int> flowOutPixels = new HashSet<int>();

                // A zone ID found at any cell whose mask bit is clear belongs to a zone that
                // reaches outside the depression cells; those IDs are collected and their member
                // entries removed, so the remaining zones have IDs that appear only at set cells.
                for (var x = 0; x < nonNullValueMask.Count; x++)
                {
                    if (!nonNullValueMask[x] && !flowOutPixels.Contains(zoneID[x]))
                    {
                        flowOutPixels.Add(zoneID[x]);
                    }
                }

                foreach (var location in flowOutPixels)
                {
                    zoneMembers.Remove(location);
                }


                return ("", new ClumpList(columnCount, rowCount, zoneID, zoneMembers));
            }
            return (error, null!);
        }

        /// <summary>
        /// Nudges every interior cell that exactly equals any of its 8 neighbours by a random
        /// amount in [-0.00001, 0.00001), rescanning the whole grid until a pass finds no exact
        /// tie. Edge rows and columns are only compared against, never changed. The result is
        /// written back through SetGrid.
        /// </summary>
        public static void RoughenFlats<RasterStore>(RasterStore elevationRasterStore) where RasterStore : MapLib.RasterStore, new()
        {
            int columnCount = elevationRasterStore.ColumnCount;
            int rowCount = elevationRasterStore.RowCount;
            double nullValue = elevationRasterStore.NullValue;

            double[,] grid = elevationRasterStore.GetGrid();

            // Read as pairs (rOffset[i], cOffset[i]), these list all 8 offsets of a 3x3 window;
            // the first is added to the column index and the second to the row index.
            int[] rOffset = new int[8] { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] cOffset = new int[8] { -1, 0, 1, -1, 1, -1, 0, 1 };

            bool foundPit = true;
            Random random = new Random(0);
            while (foundPit)
            {
                foundPit = false;
                for (int c = 1; c < columnCount - 1; c++)
                {
                    for (int r = 1; r < rowCount - 1; r++)
                    {
                        var elev = grid[c, r];
                        if (elev != nullValue)
                        {
                            for (int i = 0; i < 8; i++)
                            {
                                var otherElev = grid[c + rOffset[i], r + cOffset[i]];

                                // The break limits each cell to one nudge per pass; a tie it still
                                // has is caught on the next pass.
                                if ((otherElev != nullValue) && (otherElev == elev))
                                {
                                    grid[c, r] += ((random.NextDouble() * 2 - 1) / 100000);
                                    foundPit = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            elevationRasterStore.SetGrid(grid);
        }

        /// <summary>
        /// Raises every interior cell that has no null neighbour and no strictly lower neighbour, a
        /// pit or flat with no downhill step, by a random amount in [0, 0.001), repeating full
        /// passes until no such cell is found. Cells beside a null are skipped. Returns true if any
        /// cell was raised, which is what makes BreachDepressions refill and re-clump.
        /// </summary>
        public static bool EliminateFlatRunClumps<RasterStore>(RasterStore elevationRasterStore) where RasterStore : MapLib.RasterStore, new()
        {
            int columnCount = elevationRasterStore.ColumnCount;
            int rowCount = elevationRasterStore.RowCount;
            double nullValue = elevationRasterStore.NullValue;

            double[,] grid = elevationRasterStore.GetGrid();

            int[] rOffset = new int[8] { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] cOffset = new int[8] { -1, 0, 1, -1, 1, -1, 0, 1 };

            var retVal = false;
            var flatRunClumpFound = true;

            Random random = new Random(0);
            while (flatRunClumpFound)
            {
                flatRunClumpFound = false;
                if (columnCount > 2 && rowCount > 2)//a 1 or 2 pixel raster by definition will not contain a flatRunClump
                {
                    for (int c = 1; c < columnCount - 1; c++)
                    {
                        for (int r = 1; r < rowCount - 1; r++)
                        {
                            var elev = grid[c, r];
                            var foundHigher = false;
                            var foundNull = false;

                            if (elev != nullValue)
                            {
                                for (int i = 0; i < 8; i++)
                                {
                                    var otherElev = grid[c + rOffset[i], r + cOffset[i]];

                                    if (otherElev == nullValue)
                                    {
                                        foundNull = true;
                                        break;
                                    }
                                    // foundHigher is set when a neighbour is lower than this cell;
                                    // such a cell already has a downhill step and is left alone.
                                    if (otherElev < elev)
                                    {
                                        foundHigher = true;
                                        break;
                                    }
                                }

                                // Example: a cell at 10.0 whose neighbours are all 10.0 or higher
                                // is raised to somewhere in [10.0, 10.001); once it sits above a
                                // neighbour that stays at 10.0, it has a lower neighbour and later
                                // passes skip it.
                                if (!foundHigher && !foundNull)
                                {
                                    grid[c, r] += random.NextDouble() / 1000;
                                    retVal = true;
                                    flatRunClumpFound = true;
                                }
                            }
                        }
                    }
                }
            }

            elevationRasterStore.SetGrid(grid);

            return retVal;
        }

        /// <summary>
        /// Marks as sinks the interior non-null cells whose 8 neighbours are all non-null and none
        /// lower, groups them with ZoneClumperUsingBitArray and drops groups whose ID also appears
        /// at an unmarked cell, as GetDepressionsClumps does. When nothing is marked it returns "No
        /// flat runs were found!" with a null list.
        /// </summary>
        public static Tuple<string, ClumpList> GetFlatRunClumps<RasterStore>(RasterStore elevationRasterStore) where RasterStore : MapLib.RasterStore, new()
        {
            int columnCount = elevationRasterStore.ColumnCount;
            int rowCount = elevationRasterStore.RowCount;
            double nullValue = elevationRasterStore.NullValue;

            double[,] grid = elevationRasterStore.GetGrid();

            int[] rOffset = new int[8] { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] cOffset = new int[8] { -1, 0, 1, -1, 1, -1, 0, 1 };
            BitArray sinks = new BitArray(columnCount * rowCount, false);

            var sinkFound = false;

            if (columnCount > 2 && rowCount > 2)//a 1 or 2 pixel raster by definition will not contain a sink
            {
                for (int c = 1; c < columnCount - 1; c++)
                {
                    for (int r = 1; r < rowCount - 1; r++)
                    {
                        var elev = grid[c, r];
                        var foundNull = false;
                        if (elev != nullValue)
                        {
                            for (int i = 0; i < 8; i++)
                            {
                                var otherElev = grid[c + rOffset[i], r + cOffset[i]];

                                // One flag covers both a null neighbour and a lower one, so any
                                // cell that borders null or has a downhill step is excluded.
                                if (otherElev == nullValue || otherElev < elev)
                                {
                                    foundNull = true;
                                    break;
                                }

                            }

                        }
                        // A null cell also leaves foundNull false, so it is excluded here.
                        if (elev != nullValue && !foundNull)
                        {
                            sinks[r * columnCount + c] = true;
                            sinkFound = true;
                        }
                    }
                }
            }

            if (sinkFound)
            {

                var zoneID = ZoneClumperUsingBitArray.FindOriginalZonesByScanMethod(columnCount, rowCount, sinks, out var zoneMembers, true);

                HashSet<int> flowOutPixels = new HashSet<int>();

                for (var x = 0; x < sinks.Count; x++)
                {
                    if (!sinks[x] && !flowOutPixels.Contains(zoneID[x]))
                    {
                        flowOutPixels.Add(zoneID[x]);
                    }

                }

                foreach (var location in flowOutPixels)
                {
                    zoneMembers.Remove(location);
                }


                return new Tuple<string, ClumpList>("", new ClumpList(columnCount, rowCount, zoneID, zoneMembers));
            }
            return new Tuple<string, ClumpList>("No flat runs were found!", null!);
        }

        /// <summary>
        /// For each clump, looks at the 8 neighbours of every member that lie outside the clump and
        /// keeps those with the lowest filled elevation, which is the level where the filled pool
        /// spills. Remaining ties are broken by averaging the filled grid in growing windows around
        /// each candidate. Returns one point per clump ID, converted from grid position to map
        /// coordinates by RasterMorphs.GridPoint2UTM.
        /// </summary>
        public static Dictionary<int, Point> GetDepressionOutlets<RasterStore>(RasterStore elevationRasterStore, RasterStore filledRasterStore, ClumpList clumpList) where RasterStore : MapLib.RasterStore, new()
        {
            if (elevationRasterStore == null)
            {
                throw new ArgumentNullException(nameof(elevationRasterStore));
            }

            if (filledRasterStore == null)
            {
                throw new ArgumentNullException(nameof(filledRasterStore));
            }

            if (clumpList == null)
            {
                throw new ArgumentNullException(nameof(clumpList));
            }

            double[,] grid = elevationRasterStore.GetGrid();

            Rect envelope = elevationRasterStore.Envelope;
            double nulLValue = elevationRasterStore.NullValue;

            double[,] workGrid = filledRasterStore.GetGrid();

            Dictionary<int, Point> utmOutletLocations = new Dictionary<int, Point>(clumpList.ClumpMembers.Count);

            int[] rOffset = new int[] { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] cOffset = new int[] { -1, 0, 1, -1, 1, -1, 0, 1 };
            foreach (int clumpID in clumpList.ClumpMembers.Keys)
            {
                // A HashSet makes the test of whether a neighbour lies outside the clump a
                // constant-time lookup.
                HashSet<int> clumpMemberIDs = new HashSet<int>(clumpList.ClumpMembers[clumpID]);

                double lowestNeighboringValue = double.MaxValue;
                List<Point> potentialOutletUTMs = new List<Point>();

                foreach (int clumpMemberID in clumpMemberIDs)
                {
                    Point<int> memberLocation = GridHelpers.GetRowMajorOrderPoint(clumpList.ColumnCount, clumpList.RowCount, (uint)clumpMemberID);

                    for (int i = 0; i < 8; i++)
                    {
                        Point<int> location = new Point<int>(memberLocation.X + rOffset[i], memberLocation.Y + cOffset[i]);
                        // Row-major index of the neighbour, compared with member IDs to tell
                        // inside from outside.
                        var neighborOne = BitArray2D.GetRowMajorOrderIndex(clumpList.ColumnCount, clumpList.RowCount, location.X, location.Y);

                        // A strictly lower value restarts the candidate list, and an equal value
                        // adds to it. Example: outside neighbours at 8.2, 8.0 and 8.0 leave two
                        // candidates with lowestNeighboringValue 8.0.
                        if (!clumpMemberIDs.Contains((int)neighborOne) && workGrid[location.X, location.Y] <= lowestNeighboringValue)
                        {
                            if (workGrid[location.X, location.Y] < lowestNeighboringValue)
                            {
                                potentialOutletUTMs = new List<Point> { RasterMorphs.GridPoint2UTM(grid, envelope, memberLocation.X + rOffset[i], memberLocation.Y + cOffset[i]) };
                            }
                            else
                            {
                                potentialOutletUTMs.Add(RasterMorphs.GridPoint2UTM(grid, envelope, memberLocation.X + rOffset[i], memberLocation.Y + cOffset[i]));
                            }
                            lowestNeighboringValue = workGrid[location.X, location.Y];
                        }
                    }
                }

                // One outside cell can border several members; Distinct on the Point values drops
                // those repeats before tie-breaking.
                potentialOutletUTMs = potentialOutletUTMs.Distinct().ToList();

                if (potentialOutletUTMs.Count > 1)
                {
                    var distance = 1;
                    // Each call widens the averaging window by one pixel (3x3, then 5x5) until one
                    // candidate is left.
                    while (potentialOutletUTMs.Count > 1)
                    {
                        potentialOutletUTMs = getLowestAveragePoints(potentialOutletUTMs, workGrid, envelope, nulLValue, distance);
                        distance++;
                    }
                }

                utmOutletLocations.Add(clumpID, potentialOutletUTMs[0]);
            }

            return utmOutletLocations;
        }

        /// <summary>
        /// Averages the grid around each candidate and keeps the lowest; on equal averages the
        /// later candidate replaces the earlier, so the returned list holds at most one point.
        /// </summary>
        private static List<Point> getLowestAveragePoints(List<Point> utmLocations, double[,] grid, Rect envelope, double nullValue, int pixelDistance = 1)
        {
            List<Point> retVal = new List<Point>();
            var lowestAverage = double.MaxValue;
            foreach (Point utmLocation in utmLocations)
            {
                // A NaN average, from a window with no non-null cell, fails every <= test, so that
                // candidate is never kept.
                var average = averageAroundPixel(utmLocation, grid, envelope, pixelDistance, nullValue);
                if (average <= lowestAverage)
                {
                    if (average <= lowestAverage)
                    {
                        retVal = new List<Point> { utmLocation };
                    }
                    else
                    {
                        retVal.Add(utmLocation);
                    }
                    lowestAverage = average;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Converts the map point to a grid cell with GridHelpers.GetGridLocation and averages the
        /// non-null values in the (2 * pixelDistance + 1) square around it, clipped to the grid.
        /// Example: with pixelDistance 1, a corner cell covers 4 cells and an inner cell up to 9.
        /// </summary>
        private static double averageAroundPixel(Point utmLocation, double[,] grid, Rect envelope, int pixelDistance, double nullValue)
        {
            Point<int> location = GridHelpers.GetGridLocation(envelope, grid, utmLocation);
            var maxWidth = grid.GetLength(0);
            var maxHeight = grid.GetLength(1);
            var sum = 0.0;
            var count = 0;
            for (var r = -1 * pixelDistance; r <= pixelDistance; r++)
            {
                if (location.X + r >= 0 && location.X + r < maxWidth)
                {
                    for (var c = -1 * pixelDistance; c <= pixelDistance; c++)
                    {
                        if (location.Y + c >= 0 && location.Y + c < maxHeight)
                        {
                            if (grid[location.X + r, location.Y + c] != nullValue)
                            {
                                sum += grid[location.X + r, location.Y + c];
                                count++;
                            }
                        }
                    }
                }
            }

            // When no non-null cell is in the window, this is 0.0 / 0, which gives NaN.
            return sum / count;
        }

        /// <summary>
        /// Groups points by exact elevation: a new key starts a one-item queue and an existing key
        /// appends, so equal cells are drained in the order they were found.
        /// </summary>
        public static void Insert(this SortedDictionary<double, Queue<Point<int>>> sd, double key, Point<int> point)
        {
            if (!sd.ContainsKey(key))
            {
                sd.Add(key, new Queue<Point<int>>(new[] { point }));
            }
            else
            {
                sd[key].Enqueue(point);
            }
        }
    }
}
