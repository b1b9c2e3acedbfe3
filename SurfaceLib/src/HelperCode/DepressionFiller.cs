/*
 * Fills closed depressions in an elevation raster with a priority flood: cells on the raster edge
 * or beside null cells seed queues keyed by elevation, the lowest level is drained first, and each
 * unvisited neighbour either joins the current level and is raised to it, or waits at its own
 * higher elevation. FillDepressionsReturnFill is the working version and returns the filled raster
 * with the fill volume; three variants of the same flood, which mainly differ in how they find the
 * lowest pending key, are timed against it. The filled raster then feeds GetBinaryMapOfDepressions
 * and GetDepressionsClumps, which mark and group cells the flood raised, and GetDepressionOutlets,
 * which picks one spill point per group. RoughenFlats, EliminateFlatRunClumps and GetFlatRunClumps
 * work on interior cells that have no lower neighbour. The two Insert overloads and AddSorted
 * maintain the elevation-keyed queues.
 */
using CommonLib.HelperCode;
using MapLib;
using NGettext.Wpf;
using TopoLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;

namespace SurfaceLib.HelperCode
{
    public static class DepressionFiller
    {
        /// <summary>
        /// Extension entry point: runs FillDepressionsReturnFill and keeps only the filled raster
        /// in Item1, dropping the volume.
        /// </summary>
        public static RasterStoreFast FillDepressions(this RasterStoreFast raster,
           ProgressChangedEventHandler progressEvent = null, CancellationToken cancellationToken = default)
        {
            return FillDepressionsReturnFill(raster, progressEvent, cancellationToken).Item1;
        }

        /// <summary>
        /// try various methods of filling depressions and report times
        /// </summary>
        /// <param name="raster"></param>
        /// <param name="progressEvent"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static RasterStoreFast FillDepressions_FOR_HISTORICAL_TESTING_ONLY(RasterStoreFast raster,
            ProgressChangedEventHandler progressEvent = null, CancellationToken cancellationToken = default)
        {
            // Runs the four flood variants one after another on the same raster and prints their
            // times in the order Orig, current, DvNoSD, Stu; each run writes only into its own
            // clone of the grid, so the runs do not feed each other.
            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            long elapsedMilliseconds2 = 0;
            long elapsedMilliseconds3 = 0;
            long elapsedMilliseconds = 0;
            long elapsedMilliseconds4 = 0;
            sw.Restart();
            var returnv1 = FillDepressionsReturnFillOrig_FOR_HISTORICAL_TESTING_ONLY(raster, progressEvent, cancellationToken);
            sw.Stop();
            elapsedMilliseconds2 = sw.ElapsedMilliseconds;
            // Start, unlike Restart, resumes from the time already on the stopwatch, so
            // elapsedMilliseconds4 covers both the Orig run and the Stu run.
            sw.Start();
            var returnv = FillDepressionsReturnFillStu_FOR_HISTORICAL_TESTING_ONLY(raster, progressEvent, cancellationToken);
            sw.Stop();
            elapsedMilliseconds4= sw.ElapsedMilliseconds;
            sw.Restart();
            var returnv2 = FillDepressionsReturnFillDvNoSD_FOR_HISTORICAL_TESTING_ONLY(raster, progressEvent, cancellationToken); //assumes num keys is small small
            sw.Stop();
            elapsedMilliseconds3 = sw.ElapsedMilliseconds;

            sw.Restart();
            var backOurSelfs= FillDepressionsReturnFill(raster, progressEvent, cancellationToken);
            sw.Stop();
            elapsedMilliseconds = sw.ElapsedMilliseconds;
            Console.WriteLine("Time taken {0} {1} {2} {3}", elapsedMilliseconds2, elapsedMilliseconds, elapsedMilliseconds3, elapsedMilliseconds4);

            // Only the Stu variant's raster is returned; the other three results are produced just
            // for the timing line.
            return returnv.Item1;
        }

        /// <summary>
        /// Fill depressions: Based on steps in wang 2006 fig 1 left side (steps 1-4)
        /// </summary>
        /// <returns></returns>
        public static (RasterStoreFast, double) FillDepressionsReturnFillStu_FOR_HISTORICAL_TESTING_ONLY(RasterStoreFast raster,
           ProgressChangedEventHandler progressEvent = null, CancellationToken cancellationToken = default)
        {
            // Collects, per cell, how far the flood raised it above its original height; it is
            // multiplied by CellArea on return.
            double volume = 0;
            int columns = raster.ColumnCount;
            int rows = raster.RowCount;
            double nv = raster.NullValue;
            double cw = raster.CellWidth;
            var grid = raster.Grid;
            // Every visited cell is overwritten with its flood level, so null cells, which are
            // never visited, keep their original value.
            double[,] filledGrid = GridHelpers.CloneGrid(grid);
            int currentProgress = 0;
            // One bit per cell at index y * columns + x; a set bit means the cell is null or
            // already queued, so no non-null cell enters a queue twice.
            BitArray bitmarks = new BitArray(columns * rows, false);

            // Maps each elevation to a FIFO of cells waiting at that level; a plain Dictionary
            // keeps no order, so keyVals supplies the lowest key.
            Dictionary<double, Queue<(int, int)>> priority_queue = new Dictionary<double, Queue<(int, int)>>();

            //first check the boundaries and put the edge cells onto the priority queue
            //also find the next elevation up until one is not null
            string caption = Translation._("Finding boundary.");

            for (int x = 0; x < columns; x++)
            {
                //for each edge cell that is not null, add it to the priority queue
                for (int y = 0; y < rows; y++)
                {
                    var v = grid[x, y];
                    // Seeds: any non-null cell on the outer rows or columns is queued at its own
                    // elevation, since water can leave the raster there.
                    if ((x == 0 || y == 0 || x == columns - 1 || y == rows - 1) && v != nv)
                    {
                        priority_queue.Insert(v, (x, y));
                        bitmarks[y * columns + x] = true;
                        continue;
                    }
                    //initialize drain array to 0, nulls on edges stay zero
                    //these 0 values will not be part of the clump analysis, but can be
                    //drained out of to drain previously filled areas
                    if (v == nv)    //start from 0 dir to creat a clump of 0s that will not be in the flats
                    {
                        // Null cells are marked up front so the flood never enters them and they
                        // act as outside space.
                        bitmarks[y * columns + x] = true;
                    }
                    else if (GridHelpers.GridTouchesANullValueCell(grid, columns, rows, x, y, nv))
                    {
                        // An interior cell for which GridTouchesANullValueCell returns true is
                        // also a seed, so ground beside null holes drains into them as it does at
                        // the raster edge.
                        priority_queue.Insert(v, (x, y));
                        bitmarks[y * columns + x] = true;
                    }

                }
                cancellationToken.ThrowIfCancellationRequested();
                // Seeding progress is the share of columns scanned; an event is sent only when the
                // integer percentage grows, so at most about 100 are raised.
                if ((100 * x / columns) > currentProgress)
                {
                    currentProgress = 100 * x / columns;
                    progressEvent?.Invoke(null, new ProgressChangedEventArgs(currentProgress, caption));
                }
            }

            // Built once after seeding; from here on it must stay in step with the dictionary
            // keys, which is why every new key goes through AddSorted.
            List<double> keyVals = priority_queue.Keys.OrderBy(k => k).ToList();    //sorted list of the keys to the queue dictionary

            //while the queue not empty
            currentProgress = 0;
            int currentCount = 0;
            // Starts at the number of distinct seed elevations and grows by one for every
            // neighbour marked during the flood, while currentCount counts elevation levels taken
            // off; their ratio drives the percentage.
            int pqueueCount = priority_queue.Count;

            caption = Translation._("Flooding depressions");    //note no trailing spaces so some nice puntuation can be added later

            while (priority_queue.Count > 0)
            {
                // keyVals[0] is the lowest pending elevation. It is removed from both structures
                // before draining: any neighbour found while draining is at or below ele and joins
                // eleQueue, or above it and gets a higher key, so this key is not needed again.
                double ele = keyVals[0];
                Queue<(int x, int y)> eleQueue = priority_queue[ele];
                priority_queue.Remove(ele);
                keyVals.RemoveAt(0);
                //for each cell in the queue with current z
                //current ele is a constant here
                while (eleQueue.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Each dequeued cell takes the current level: a seed or a cell queued at its
                    // own height adds nothing, while a cell that joined this level from below is
                    // raised, e.g. ground at 3 drained at level 5 adds 2 to volume and is stored
                    // as 5.
                    var pt = eleQueue.Dequeue();
                    //drain already-found values to the current value
                    volume += ele - filledGrid[pt.x, pt.y];
                    filledGrid[pt.x, pt.y] = ele;

                    //for each neighbor
                    for (int x = Math.Max(0, pt.x - 1); x <= Math.Min(columns - 1, pt.x + 1); x++)
                    {
                        // The clamped ranges visit the 3x3 block around pt that lies inside the
                        // grid; the centre cell is included but skipped because its bit is already
                        // set.
                        for (int y = Math.Max(0, pt.y - 1); y <= Math.Min(rows - 1, pt.y + 1); y++)
                        {
                            int ind = y * columns + x;
                            //if not already filled
                            if (!bitmarks[ind]) //not already processed
                            {
                                var ne = grid[x, y];
                                // The bit is set as soon as the cell is first seen, so it is
                                // queued once even when several drained cells border it.
                                bitmarks[ind] = true;
                                //if not on border
                                if (ne != nv)
                                {
                                    //add it to the queue with z equal to max(ne, current elev)
                                    if (ne <= ele)
                                    {
                                        // A neighbour at or below the current level is reached
                                        // from this level and cannot drain lower, so it is handled
                                        // in this same pass at ele; this is what raises pits to
                                        // their spill height.
                                        eleQueue.Enqueue((x, y));
                                    }
                                    else if (priority_queue.Insert(ne, (x, y)))
                                    {
                                        // Insert returns true only when it created a new key, so
                                        // keyVals gains each elevation once; a neighbour whose
                                        // height already has a queue is simply appended to that
                                        // queue.
                                        keyVals.AddSorted(ne);
                                    }
                                    pqueueCount++;
                                }
                            }
                        }
                    }
                }
                // pqueueCount is at least 1 here, because the loop only runs when seeding created
                // at least one key.
                if ((100 * currentCount / pqueueCount) > currentProgress)
                {
                    currentProgress = 100 * currentCount / pqueueCount;
                    progressEvent?.Invoke(null, new ProgressChangedEventArgs(currentProgress, Translation._(caption + " " + currentProgress.ToString() + "%.")));
                }
                currentCount++;
            }

            // The result copies type, georeferencing, colour table and null value from the input,
            // takes the filled grid and gets a fixed name.
            RasterStoreFast fillRasterStore = new RasterStoreFast
            {
                RasterDataType = raster.RasterDataType,
                RasterName = "Filled Depressions",
                UTMNS = raster.UTMNS,
                UTMZone = raster.UTMZone,
                ContinuousColorTable = raster.ContinuousColorTable,
                Envelope = raster.Envelope,
                NullValue = raster.NullValue,
                Grid = filledGrid
            };
            progressEvent?.Invoke(null, new ProgressChangedEventArgs(currentProgress, Translation._("Fill depressions complete")));
            // Volume is in elevation units times CellArea; for example a total rise of 10 on cells
            // of area 4 gives 40.
            return (fillRasterStore, volume * raster.CellArea);
        }

        /// <summary>
        /// Fill depressions: Based on steps in wang 2006 fig 1 left side (steps 1-4)
        /// </summary>
        /// <returns></returns>
        public static (RasterStoreFast, double) FillDepressionsReturnFillOrig_FOR_HISTORICAL_TESTING_ONLY(RasterStoreFast raster,
          ProgressChangedEventHandler progressEvent = null, CancellationToken cancellationToken = default)
        {
            // Same flood as the Stu variant, but a SortedDictionary supplies the lowest key and
            // cells are held as Point<int>.
            double volume = 0;
            int columns = raster.ColumnCount;
            int rows = raster.RowCount;
            double nv = raster.NullValue;
            double cw = raster.CellWidth;
            // Reads the cells through GetGrid(), where the other variants use the Grid property.
            var grid = raster.GetGrid();
            double[,] filledGrid = GridHelpers.CloneGrid(grid);
            int currentProgress = 0;
            BitArray bitmarks = new BitArray(columns * rows);

            // SortedDictionary enumerates its keys in ascending order, so First() below yields the
            // lowest pending elevation without a separate sorted list.
            SortedDictionary<double, Queue<Point<int>>> priority_queue = new SortedDictionary<double, Queue<Point<int>>>();

            //first check the boundaries and put the edge cells onto the priority queue
            //also find the next elevation up until one is not null
            for (int x = 0; x < columns; x++)
            {
                //for each edge cell that is not null, add it to the priority queue
                for (int y = 0; y < rows; y++)
                {
                    var v = grid[x, y];
                    // Seeding follows the same rules as the Stu variant: non-null edge cells and
                    // non-null cells beside nulls are queued, and nulls are marked so they are
                    // never entered.
                    if ((x == 0 || y == 0 || x == columns - 1 || y == rows - 1) && v != nv)
                    {
                        priority_queue.Insert(v, new Point<int>(x, y));
                        bitmarks[y * columns + x] = true;
                        continue;
                    }
                    //initialize drain array to 0, nulls on edges stay zero
                    //these 0 values will not be part of the clump analysis, but can be
                    //drained out of to drain previously filled areas
                    if (v == nv)    //start from 0 dir to creat a clump of 0s that will not be in the flats
                    {
                        bitmarks[y * columns + x] = true;
                    }
                    else if (GridHelpers.GridTouchesANullValueCell(grid, columns, rows, x, y, nv))
                    {
                        priority_queue.Insert(v, new Point<int>(x, y));
                        bitmarks[y * columns + x] = true;
                    }

                }
                cancellationToken.ThrowIfCancellationRequested();
                if ((100 * x / columns) > currentProgress)
                {
                    currentProgress = 100 * x / columns;
                    progressEvent?.Invoke(null, new ProgressChangedEventArgs(currentProgress, "Finding boundary."));
                }
            }

            //while the queue not empty
            currentProgress = 0;
            int currentCount = 0;
            int pqueueCount = priority_queue.Count;
            while (priority_queue.Count > 0)
            {
                // The level is removed before draining, so neighbours above it always go in under
                // fresh or existing higher keys.
                double currentElevation = priority_queue.First().Key;
                Queue<Point<int>> currentElevationQueue = priority_queue[currentElevation];
                priority_queue.Remove(currentElevation);
                //for each cell in the queue with current z
                while (currentElevationQueue.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The dequeued cell is set to the level being drained; lower neighbours that
                    // joined this queue are raised to it here.
                    var pt = currentElevationQueue.Dequeue();
                    //drain already-found values to the current value
                    filledGrid[pt.X, pt.Y] = currentElevation;

                    //for each neighbor
                    for (int xInc = -1; xInc <= 1; xInc++)
                    {
                        // Explicit offset checks replace the clamped ranges of the other variants:
                        // offsets that leave the grid are skipped, and the xInc/yInc test excludes
                        // the centre cell.
                        if (pt.X + xInc >= 0 && pt.X + xInc < columns)
                        {
                            for (int yInc = -1; yInc <= 1; yInc++)
                            {
                                if (pt.Y + yInc >= 0 && pt.Y + yInc < rows)
                                {
                                    if (xInc != 0 || yInc != 0)
                                    {
                                        //if not already filled
                                        if (!bitmarks[(pt.Y + yInc) * columns + pt.X + xInc]) //not already processed
                                        {
                                            //if not on border
                                            if (grid[pt.X + xInc, pt.Y + yInc] != nv)
                                            {
                                                //add it to the queue with z equal to max(ne, current elev)
                                                if (grid[pt.X + xInc, pt.Y + yInc] <= currentElevation)
                                                {
                                                    currentElevationQueue.Enqueue(new Point<int>(pt.X + xInc, pt.Y + yInc));
                                                }
                                                else
                                                {
                                                    priority_queue.Insert(grid[pt.X + xInc, pt.Y + yInc], new Point<int>(pt.X + xInc, pt.Y + yInc));
                                                }
                                                pqueueCount++;
                                            }
                                            // The bit is set after the checks here rather than
                                            // before; the outcome matches the other variants
                                            // because nulls were already marked while seeding.
                                            bitmarks[(pt.Y + yInc) * columns + pt.X + xInc] = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if ((100 * currentCount / pqueueCount) > currentProgress)
                {
                    currentProgress = 100 * currentCount / pqueueCount;
                    // The percentage is built into the string before it is passed to
                    // Translation._.
                    progressEvent?.Invoke(null, new ProgressChangedEventArgs(currentProgress, Translation._("Flooding depressions " + currentProgress.ToString() + "%.")));
                }
                currentCount++;
            }

            RasterStoreFast fillRasterStore = new RasterStoreFast
            {
                RasterDataType = raster.RasterDataType,
                RasterName = "Filled Depressions",
                UTMNS = raster.UTMNS,
                UTMZone = raster.UTMZone,
                ContinuousColorTable = raster.ContinuousColorTable,
                Envelope = raster.Envelope,
                NullValue = raster.NullValue,
                Grid = filledGrid
            };
            progressEvent?.Invoke(null, new ProgressChangedEventArgs(currentProgress, Translation._("Fill depressions complete")));
            return (fillRasterStore, volume * raster.CellArea);
        }


        /// <summary>
        /// Fill depressions: Based on steps in depression walkthrough
        /// </summary>
        /// <returns></returns>
        public static (RasterStoreFast, double) FillDepressionsReturnFillDvNoSD_FOR_HISTORICAL_TESTING_ONLY(RasterStoreFast raster,
          ProgressChangedEventHandler progressEvent = null, CancellationToken cancellationToken = default)
        {
            // Same flood again, using a Dictionary with value tuples and no sorted key list.
            double volume = 0;
            int columns = raster.ColumnCount;
            int rows = raster.RowCount;
            double nv = raster.NullValue;
            double cw = raster.CellWidth;
            var grid = raster.Grid;
            double[,] filledGrid = GridHelpers.CloneGrid(grid);
            int currentProgress = 0;
            BitArray bitmarks = new BitArray(columns * rows, false);

            Dictionary<double, Queue<(int x, int y)>> priority_queue = new Dictionary<double, Queue<(int x, int y)>>();

            //first check the boundaries and put the edge cells onto the priority queue
            //also find the next elevation up until one is not null
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    var v = grid[x, y];
                    if ((x == 0 || y == 0 || x == columns - 1 || y == rows - 1) && v != nv)
                    {
                        priority_queue.Insert(v, (x, y));
                        bitmarks[y * columns + x] = true;
                        continue;
                    }
                    if (v == nv)
                    {
                        bitmarks[y * columns + x] = true;
                    }
                    else if (GridHelpers.GridTouchesANullValueCell(grid, columns, rows, x, y, nv))
                    {
                        priority_queue.Insert(v, (x, y));
                        bitmarks[y * columns + x] = true;
                    }

                }
                cancellationToken.ThrowIfCancellationRequested();
                if ((100 * x / columns) > currentProgress)
                {
                    currentProgress = 100 * x / columns;
                    progressEvent?.Invoke(null, new ProgressChangedEventArgs(currentProgress, Translation._("Finding boundary.")));
                }
            }
            //while the queue not empty
            currentProgress = 0;
            int currentCount = 0;
            int pqueueCount = priority_queue.Count;
            while (priority_queue.Count > 0)
            {
                // Min() scans every pending key at each level, so each level costs time in
                // proportion to the number of distinct elevations still queued.
                double minKey = priority_queue.Keys.Min();
                Queue<(int x, int y)> pointsQueue = priority_queue[minKey];

                priority_queue.Remove(minKey);
                while (pointsQueue.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var pt = pointsQueue.Dequeue();
                    //for each cell in the queue with current z
                    volume += minKey - filledGrid[pt.x, pt.y];
                    // As in the other variants, a seed adds nothing to volume and a cell that
                    // joined from below adds its rise to minKey.
                    filledGrid[pt.x, pt.y] = minKey;

                    for (int x = Math.Max(0, pt.x - 1); x <= Math.Min(columns - 1, pt.x + 1); x++)
                    {
                        for (int y = Math.Max(0, pt.y - 1); y <= Math.Min(rows - 1, pt.y + 1); y++)
                        {
                            {
                                int ind = y * columns + x;
                                if (!bitmarks[ind]) //not already processed
                                {
                                    var ne = grid[x, y];
                                    bitmarks[ind] = true;
                                    //boundary tests not necessary since nulls are treated as the bitmark
                                    if (ne != nv)
                                    {
                                        // At or below minKey joins the current pass; anything
                                        // higher waits under its own elevation.
                                        if (ne <= minKey)
                                        {
                                            pointsQueue.Enqueue((x, y));
                                        }
                                        else
                                        {
                                            priority_queue.Insert(ne, (x, y));
                                        }
                                        pqueueCount++;
                                    }
                                }
                            }
                        }
                    }
                }
                // Unlike the other variants, this caption carries no percentage; only the event's
                // progress value changes.
                if ((100 * currentCount / pqueueCount) > currentProgress)
                {
                    currentProgress = 100 * currentCount / pqueueCount;
                    progressEvent?.Invoke(null, new ProgressChangedEventArgs(currentProgress, Translation._("Flooding depressions.")));
                }
                currentCount++;
            }

            RasterStoreFast fillRasterStore = new RasterStoreFast
            {
                RasterDataType = raster.RasterDataType,
                RasterName = "Filled Depressions",
                UTMNS = raster.UTMNS,
                UTMZone = raster.UTMZone,
                ContinuousColorTable = raster.ContinuousColorTable,
                Envelope = raster.Envelope,
                NullValue = raster.NullValue,
                Grid = filledGrid
            };
            progressEvent?.Invoke(null, new ProgressChangedEventArgs(currentProgress, Translation._("Fill depressions complete")));
            return (fillRasterStore, volume * raster.CellArea);
        }


        /// <summary>
        /// Fill depressions: Based on steps in wang 2006 fig 1 left side (steps 1-4)
        /// </summary>
        /// <returns></returns>
        public static (RasterStoreFast, double) FillDepressionsReturnFill(RasterStoreFast raster,
           ProgressChangedEventHandler progressEvent = null, CancellationToken cancellationToken = default)
        {
            // Worked case: a 3x3 grid whose border is all 6 except one border cell at 4, with the
            // centre at 2. All eight border cells are seeds. Level 4 drains first, finds the
            // unmarked centre, 2 <= 4, so the centre joins that queue and is set to 4, adding 2.
            // Level 6 then finds nothing unmarked. The result has centre 4 and volume 2 *
            // CellArea.
            double volume = 0;
            int columns = raster.ColumnCount;
            int rows = raster.RowCount;
            double nv = raster.NullValue;
            double cw = raster.CellWidth;
            var grid = raster.Grid;
            // Cloning keeps the input raster's grid unchanged; only filledGrid receives flood
            // levels.
            double[,] filledGrid = GridHelpers.CloneGrid(grid);
            int currentProgress = 0;
            // All bits start clear; seeding sets them for nulls and seeds, and the flood sets them
            // for each neighbour it queues.
            BitArray bitmarks = new BitArray(columns * rows);

            // Elevation keys are compared exactly, so only bit-identical doubles share a queue.
            SortedDictionary<double, Queue<Point<int>>> priority_queue = new SortedDictionary<double, Queue<Point<int>>>();

            //first check the boundaries and put the edge cells onto the priority queue
            //also find the next elevation up until one is not null
            string caption = Translation._("Finding boundary.");

            for (int x = 0; x < columns; x++)
            {
                //for each edge cell that is not null, add it to the priority queue
                for (int y = 0; y < rows; y++)
                {
                    var v = grid[x, y];
                    // Non-null edge cells are seeds at their own height, and continue skips the
                    // null and near-null tests for them.
                    if ((x == 0 || y == 0 || x == columns - 1 || y == rows - 1) && v != nv)
                    {
                        priority_queue.Insert(v, new Point<int>(x, y));
                        bitmarks[y * columns + x] = true;
                        continue;
                    }
                    //initialize drain array to 0, nulls on edges stay zero
                    //these 0 values will not be part of the clump analysis, but can be
                    //drained out of to drain previously filled areas
                    if (v == nv)    //start from 0 dir to creat a clump of 0s that will not be in the flats
                    {
                        // Null cells get their bit so the flood never enters or fills them.
                        bitmarks[y * columns + x] = true;
                    }
                    else if (GridHelpers.GridTouchesANullValueCell(grid, columns, rows, x, y, nv))
                    {
                        // Interior cells next to a null cell drain outward as edge cells do, so
                        // holes in the data behave like the raster border.
                        priority_queue.Insert(v, new Point<int>(x, y));
                        bitmarks[y * columns + x] = true;
                    }

                }
                // Checked once per column while seeding and once per cell while flooding;
                // cancelling throws OperationCanceledException and no raster is returned.
                cancellationToken.ThrowIfCancellationRequested();
                if ((100 * x / columns) > currentProgress)
                {
                    currentProgress = 100 * x / columns;
                    progressEvent?.Invoke(null, new ProgressChangedEventArgs(currentProgress, caption));
                }
            }

            //while the queue not empty
            currentProgress = 0;
            int currentCount = 0;
            // pqueueCount starts at the number of distinct seed elevations and later grows by one
            // per neighbour queued, while currentCount counts levels; the percentage is
            // currentCount over pqueueCount.
            int pqueueCount = priority_queue.Count;

            caption = Translation._("Flooding depressions");

            while (priority_queue.Count > 0)
            {
                // First().Key is the smallest pending elevation; the whole level is taken off
                // before its cells are drained.
                double currentElevation = priority_queue.First().Key;
                Queue<Point<int>> currentElevationQueue = priority_queue[currentElevation];
                priority_queue.Remove(currentElevation);
                //for each cell in the queue with current z
                while (currentElevationQueue.Count > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var pt = currentElevationQueue.Dequeue();

                    //drain already-found values to the current value
                    volume += currentElevation - filledGrid[pt.X, pt.Y];
                    // Each cell is dequeued once, so its rise above the original is counted in
                    // volume exactly once.
                    filledGrid[pt.X, pt.Y] = currentElevation;

                    //for each neighbor
                    for (int xInc = -1; xInc <= 1; xInc++)
                    {
                        // Offsets that leave the grid are skipped, and xInc = yInc = 0 excludes
                        // the cell itself.
                        if (pt.X + xInc >= 0 && pt.X + xInc < columns)
                        {
                            for (int yInc = -1; yInc <= 1; yInc++)
                            {
                                if (pt.Y + yInc >= 0 && pt.Y + yInc < rows)
                                {
                                    if (xInc != 0 || yInc != 0)
                                    {
                                        //if not already filled
                                        if (!bitmarks[(pt.Y + yInc) * columns + pt.X + xInc]) //not already processed
                                        {
                                            //if not on border
                                            if (grid[pt.X + xInc, pt.Y + yInc] != nv)
                                            {
                                                //add it to the queue with z equal to max(ne, current elev)
                                                if (grid[pt.X + xInc, pt.Y + yInc] <= currentElevation)
                                                {
                                                    // Lower or equal neighbours are drained at
                                                    // currentElevation in this same pass, which is how a
                                                    // pit is raised to the level of the cell it was
                                                    // reached from.
                                                    currentElevationQueue.Enqueue(new Point<int>(pt.X + xInc, pt.Y + yInc));
                                                }
                                                else
                                                {
                                                    // Higher neighbours are queued at their own height
                                                    // and drained later without being raised.
                                                    priority_queue.Insert(grid[pt.X + xInc, pt.Y + yInc], new Point<int>(pt.X + xInc, pt.Y + yInc));
                                                }
                                                pqueueCount++;
                                            }
                                            // Null neighbours were already marked while seeding,
                                            // so marking here only stops non-null cells from being
                                            // queued twice.
                                            bitmarks[(pt.Y + yInc) * columns + pt.X + xInc] = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if ((100 * currentCount / pqueueCount) > currentProgress)
                {
                    currentProgress = 100 * currentCount / pqueueCount;
                    // The caption is translated once before the loop and the percentage is
                    // appended to it.
                    progressEvent?.Invoke(null, new ProgressChangedEventArgs(currentProgress, caption + " " + currentProgress.ToString() + "%."));
                }
                currentCount++;
            }

            RasterStoreFast fillRasterStore = new RasterStoreFast
            {
                RasterDataType = raster.RasterDataType,
                RasterName = "Filled Depressions",
                UTMNS = raster.UTMNS,
                UTMZone = raster.UTMZone,
                ContinuousColorTable = raster.ContinuousColorTable,
                Envelope = raster.Envelope,
                NullValue = raster.NullValue,
                Grid = filledGrid
            };
            progressEvent?.Invoke(null, new ProgressChangedEventArgs(currentProgress, Translation._("Fill depressions complete")));
            // Item2 is the summed rise times CellArea; it is 0 when no cell was raised.
            return (fillRasterStore, volume * raster.CellArea);
        }

        // from https://stackoverflow.com/questions/9155530/alternative-to-sortedlist-that-allows-duplicate-keys
        /// <summary>
        /// Adds a new item while maintaining the sort order
        /// </summary>
        public static void AddSorted<T>(this List<T> @this, T item) where T : IComparable<T>
        {
            // An empty list just takes the item.
            if (@this.Count == 0)
            {
                @this.Add(item);
                return;
            }
            // Fast path: an item not below the last element is appended, so a run of ascending
            // inserts never reaches the binary search.
            if (@this[@this.Count - 1].CompareTo(item) <= 0)
            {
                @this.Add(item);
                return;
            }
            // Fast path: an item not above the first element goes to the front.
            if (@this[0].CompareTo(item) >= 0)
            {
                @this.Insert(0, item);
                return;
            }
            // For [1,3,5] and item 4, BinarySearch misses and returns ~2, complemented back to 2,
            // so 4 is inserted before 5 giving [1,3,4,5]; an equal item is found directly and
            // inserted at its index, so duplicates are kept.
            int index = @this.BinarySearch(item);
            if (index < 0)
                index = ~index;
            @this.Insert(index, item);
        }


        /// <summary>
        /// Returns an empty message with a byte raster holding 1 for cells the fill raised by more
        /// than minDepth and 255 elsewhere, or a message and null when no cell qualifies.
        /// </summary>
        public static (string, RasterStoreFast) GetBinaryMapOfDepressions(RasterStoreFast elevationRasterStore, RasterStoreFast filledRasterStore,
            bool limitDepressions, double minimumDepressionDepth, ProgressChangedEventHandler progressEvent)
        {
            string errorInfo = "";
            int columns = elevationRasterStore.ColumnCount;
            int rows = elevationRasterStore.RowCount;
            double nv = elevationRasterStore.NullValue;
            // Cloned so the filled store is left untouched; the clone is rewritten in place and
            // becomes the returned grid.
            double[,] filledGrid = GridHelpers.CloneGrid(filledRasterStore.Grid);

            int currentProgress = 0;
            // Without limitDepressions the threshold is 0, so any cell raised at all counts.
            double minDepth = limitDepressions ? minimumDepressionDepth : 0;
            uint actualCount = 0;
            string caption = Translation._("Isolating depressions...");
            for (int x = 0; x < columns; x++)
            {
                for (int y = 0; y < rows; y++)
                {
                    if (filledGrid[x, y] == nv)
                    {
                        // Null cells go to 255, the same value as cells that are not depressions.
                        filledGrid[x, y] = 255;
                    }
                    else
                    {
                        // Example: filled 10.0 over ground 9.7 with minDepth 0.5 gives 0.3, not
                        // above 0.5, so the cell is 255.
                        if (filledGrid[x, y] - elevationRasterStore[x, y] <= minDepth)
                        {
                            filledGrid[x, y] = 255;
                        }
                        else
                        {
                            filledGrid[x, y] = 1;
                            // Counts marked cells only to decide whether a raster or a message is
                            // returned.
                            actualCount++;
                        }
                    }
                }

                if ((100 * x / columns) > currentProgress)
                {
                    currentProgress = 100 * x / columns;
                    progressEvent?.Invoke(null, new ProgressChangedEventArgs(currentProgress, caption));
                }
            }

            RasterStoreFast binaryMapOfDepressionsRasterStore = null;
            // With no marked cells the raster stays null and errorInfo carries the message.
            if (actualCount > 0)
            {
                binaryMapOfDepressionsRasterStore = new RasterStoreFast {
                    RasterDataType = RasterDataTypes.Byte,
                    RasterName = "Depressions Layer",
                    UTMNS = elevationRasterStore.UTMNS,
                    UTMZone = elevationRasterStore.UTMZone,
                    ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable(),
                    Envelope =  elevationRasterStore.Envelope,
                    Grid = filledGrid
                };
            }
            else
            {
                errorInfo = Translation._("No depressions were found!");
            }
            return (errorInfo, binaryMapOfDepressionsRasterStore);
        }

        /// <summary>
        /// currently does not hash the depressions, but this can be changed to get the depressions of interest
        /// </summary>
        /// <param name="binaryMapOfDepressionsRasterStore"></param>
        /// <returns></returns>
        public static (string, ClumpList) GetDepressionsClumps(
            this RasterStoreFast elevationRasterStore,
            RasterStoreFast filledRasterStore,
            ProgressChangedEventHandler reportProgress = null)
        {
            // Called with limitDepressions false and depth 0, so any cell the fill raised belongs
            // to a depression.
            var z = GetBinaryMapOfDepressions(elevationRasterStore, filledRasterStore, false, 0, reportProgress);
            var errMessage = z.Item1;
            var binaryMapOfDepressionsRasterStore = z.Item2;
            // An empty message means GetBinaryMapOfDepressions returned a raster.
            if (String.IsNullOrEmpty(errMessage))
            {
                RasterStoreFast depressionsRasterStore = binaryMapOfDepressionsRasterStore;
                int cols = depressionsRasterStore.ColumnCount;
                int rows = depressionsRasterStore.RowCount;
                double bv = depressionsRasterStore.NullValue;
                // The bitmask is built from the byte grid with that raster's NullValue, using
                // GetNonNullBitmaskFromGrid.
                BitArray depressionsRasterStoreBitMask = GridHelpers.GetNonNullBitmaskFromGrid(
                    depressionsRasterStore.Grid, bv);
                int[] cvals;

                Dictionary<int, List<int>> members;

                // cvals gives a clump number for each cell index, and members maps each clump
                // number to a list of ints that GetDepressionOutlets later reads as row-major cell
                // indices.
                cvals = ZoneClumperUsingBitArray.FindOriginalZonesByScanMethod(cols, rows, depressionsRasterStoreBitMask, out members, true);

                HashSet<int> nullClumpNums = new HashSet<int>();
                // Any clump number that appears on a cell whose bit is clear is collected, so only
                // clumps made wholly of set cells survive the removal below.
                for (int i = 0; i < depressionsRasterStoreBitMask.Count; i++)
                {
                    if (!depressionsRasterStoreBitMask[i] && !nullClumpNums.Contains(cvals[i]))
                    {
                        nullClumpNums.Add(cvals[i]);
                    }
                }
                //now remove those that have been identified as null-containing clumps
                foreach (var clumpNum in nullClumpNums)
                {
                    members.Remove(clumpNum);
                }

                // cvals still carries the removed clump numbers; only members is filtered.
                return ("", new(cols, rows, cvals, members));
            }
            return (errMessage, null);
        }

        /// <summary>
        /// copied from Topotools 1
        /// </summary>
        /// <param name="elevationRasterStore"></param>
        /// <returns></returns>
        public static void RoughenFlats(this RasterStoreFast elevationRasterStore)
        {
            // Works on the array from Grid and changes it in place, one pass after another, until
            // no interior non-null cell equals any of its eight neighbours.
            int columns = elevationRasterStore.ColumnCount;
            int rows = elevationRasterStore.RowCount;
            double nv = elevationRasterStore.NullValue;
            double[,] grid = elevationRasterStore.Grid;
            // xyc and xyr are read by the same index to give the eight neighbour offsets, with no
            // centre.
            int[] xyc = { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] xyr = { -1, 0, 1, -1, 1, -1, 0, 1 };
            //changed to rnd with fixed seed not to make apple program and mine differ
            Random Rand = new Random(0);
            // The generator uses seed 0, so the nudges come out the same on every run for the same
            // input.
            bool rerun = true;
            while (rerun)
            {
                rerun = false;

                // Edge rows and columns are never changed, though an interior cell equal to an
                // edge neighbour is still nudged.
                for (int x = 1; x < columns - 1; x++)
                {
                    for (int y = 1; y < rows - 1; y++)
                    {
                        var z = grid[x, y];
                        if (z != nv)
                        {
                            for (int k = 0; k < 8; k++)
                            {
                                double ve = grid[x + xyc[k], y + xyr[k]];
                                if (ve != nv && ve == z)
                                {
                                    // Adds a value in [-0.001, 0.001), e.g. NextDouble 0.75 gives
                                    // +0.0005; the break limits each cell to one nudge per pass,
                                    // and any nudge forces another pass.
                                    grid[x, y] += (Rand.NextDouble() * 2 - 1) / 1000;
                                    rerun = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

        }


        /// <summary>
        /// Raises, in place, every interior non-null cell that has neither a lower nor a null
        /// neighbour, repeating passes until none remain; returns true if any cell was changed.
        /// </summary>
        public static bool EliminateFlatRunClumps(this RasterStoreFast elevationRasterStore, CancellationToken cancellationToken = default)
        {
            int columns = elevationRasterStore.ColumnCount;
            int rows = elevationRasterStore.RowCount;
            double nv = elevationRasterStore.NullValue;
            double[,] grid = elevationRasterStore.Grid;
            int[] xyc = { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] xyr = { -1, 0, 1, -1, 1, -1, 0, 1 };
            bool gridAdjusted = false;

            bool rerun = true;
            //changed to rnd with fixed seed not to make apple program and mine differ
            Random Rand = new Random(0);
            while (rerun)
            {
                cancellationToken.ThrowIfCancellationRequested();
                rerun = false;
                // Grids with fewer than three rows or columns have no interior, so the first pass
                // changes nothing and the method returns false.
                if (columns > 2 && rows > 2)
                {
                    for (int x = 1; x < columns - 1; x++)
                    {
                        for (int y = 1; y < rows - 1; y++)
                        {
                            double z = grid[x, y];
                            bool criteriaFilled = false;
                            bool hasANullNeighbor = false;
                            if (z != nv)
                            {
                                // The scan stops at the first null or lower neighbour in offset
                                // order; either one leaves the cell alone.
                                for (int k = 0; k < 8; k++)
                                {
                                    double ve = grid[x + xyc[k], y + xyr[k]];
                                    if (ve == nv)
                                    {
                                        hasANullNeighbor = true;
                                        break;
                                    }
                                    if (ve < z)
                                    {
                                        criteriaFilled = true;
                                        break;
                                    }
                                }
                                cancellationToken.ThrowIfCancellationRequested();
                                if (!criteriaFilled && !hasANullNeighbor)
                                {
                                    // Raises by [0, 0.001), e.g. a cell at 5 whose neighbours are
                                    // all 5 or more becomes 5.0004 when NextDouble returns 0.4;
                                    // its neighbours may then lose their only equal-height
                                    // neighbour and qualify on the next pass.
                                    grid[x, y] += (Rand.NextDouble()) / 1000.0;
                                    gridAdjusted = true;
                                    rerun = true;
                                }
                            }
                        }
                    }
                }
            }
            // True when at least one cell was raised in any pass.
            return gridAdjusted;
        }

        /// <summary>
        /// Marks interior non-null cells with no lower and no null neighbour, which covers
        /// single-cell pits and flat runs, then groups the marked cells into clumps.
        /// </summary>
        public static Tuple<string, ClumpList> GetFlatRunClumps(RasterStoreFast elevationRasterStore)
        {
            int columns = elevationRasterStore.ColumnCount;
            int rows = elevationRasterStore.RowCount;
            double nv = elevationRasterStore.NullValue;
            int[] xyc = { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] xyr = { -1, 0, 1, -1, 1, -1, 0, 1 };
            BitArray loBitmark = new BitArray(columns * rows, false);
            bool notflat = false;
            if (columns > 2 && rows > 2)
            {
                for (int x = 1; x < columns - 1; x++)
                {
                    for (int y = 1; y < rows - 1; y++)
                    {
                        // Reads through the store's indexer instead of holding the Grid array.
                        double z = elevationRasterStore[x, y];
                        bool flatLo = false;
                        if (z != nv)
                        {
                            for (int nx = 0; nx < 8; nx++)
                            {
                                double eleNbr = elevationRasterStore[x + xyc[nx], y + xyr[nx]];
                                // flatLo set means a null or lower neighbour exists, which
                                // excludes the cell.
                                if (eleNbr == nv || eleNbr < z)
                                {
                                    flatLo = true;  //no way it is something with a neighbor
                                    break;
                                }
                            }
                        }
                        if (z != nv && !flatLo)
                        {
                            // Marked cells are the only ones the clumping treats as set; notflat
                            // records that at least one exists.
                            loBitmark[y * columns + x] = true;
                            notflat = true;
                        }
                    }
                }
            }
            if (notflat)
            {
                int[] cvals;
                Dictionary<int, List<int>> members;
                // Clumps the marked cells, then drops any clump number that also appears on an
                // unmarked cell, as in GetDepressionsClumps.
                cvals = ZoneClumperUsingBitArray.FindOriginalZonesByScanMethod(columns, rows, loBitmark, out members, true);
                HashSet<int> nullClumpNums = new HashSet<int>();
                for (int i = 0; i < loBitmark.Count; i++)
                {
                    if (!loBitmark[i] && !nullClumpNums.Contains(cvals[i]))
                    {
                        nullClumpNums.Add(cvals[i]);
                    }
                }
                //now remove those that have been identified as null-containing clumps
                foreach (var clumpNum in nullClumpNums)
                {
                    members.Remove(clumpNum);
                }


                return new("", new(columns, rows, cvals, members));
            }
            // Returned when no interior cell qualified, including grids too small to have an
            // interior.
            return new("No flat runs were found!", null);
        }

        /// <summary>
        /// For each clump, finds the neighbouring non-member cells with the lowest filled height
        /// and returns one of them per clump number, as a UTM point.
        /// </summary>
        public static Dictionary<int, System.Windows.Point> GetDepressionOutlets(this RasterStoreFast elevationRasterStore,
            RasterStoreFast filledRasterStore, ClumpList clumpList, CancellationToken cancellationToken = default,
            ProgressChangedEventHandler reportProgress = null)
        {
            if (elevationRasterStore is null)
            {
                throw new ArgumentNullException(nameof(elevationRasterStore));
            }
            if (filledRasterStore is null)
            {
                throw new ArgumentNullException(nameof(filledRasterStore));
            }
            if (clumpList is null)
            {
                throw new ArgumentNullException(nameof(clumpList));
            }

            Rect envelope = elevationRasterStore.Envelope;
            double nv = elevationRasterStore.NullValue;
            double[,] filledGrid = filledRasterStore.Grid;
            // Capacity is the clump count, since exactly one outlet is added per clump.
            Dictionary<int, System.Windows.Point> outlets = new(clumpList.ClumpMembers.Count);
            int total = clumpList.ClumpMembers.Count;
            int current = 0;
            int[] xDir = new int[] { -1, -1, -1, 0, 0, 1, 1, 1 };
            int[] yDir = new int[] { -1, 0, 1, -1, 1, -1, 0, 1 };

            foreach (var pointsArray in clumpList.ClumpMembers.Keys)
            {
                // A HashSet gives constant-time tests of whether a neighbour belongs to the clump.
                HashSet<int> points = clumpList.ClumpMembers[pointsArray].ToHashSet();
                // Starts at double.MaxValue so the first outside neighbour always becomes the
                // first candidate.
                double currMin = double.MaxValue;
                var outlet = new List<System.Windows.Point>();
                cancellationToken.ThrowIfCancellationRequested();
                foreach (int point in points)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // gridPoint is the cell's column and row, recovered from its packed index.
                    Point<int> gridPoint = GridHelpers.GetRowMajorOrderPoint(clumpList.ColumnCount, clumpList.RowCount, (uint)point);
                    for (int dir = 0; dir < 8; dir++)
                    {
                        Point<int> nbrPt = new(gridPoint.X + xDir[dir], gridPoint.Y + yDir[dir]);
                        uint nbrAsLong = BitArray2D.GetRowMajorOrderIndex(clumpList.ColumnCount, clumpList.RowCount, nbrPt.X, nbrPt.Y);
                        // Only neighbours outside the clump count; the filled grid is used, so the
                        // outlet is where the filled surface around the clump is lowest.
                        if (!points.Contains((int)nbrAsLong) && filledGrid[nbrPt.X, nbrPt.Y] <= currMin)
                        {
                            // A strictly lower neighbour replaces all earlier candidates; an equal
                            // one is added, so ties are collected for the narrowing step below.
                            if (filledGrid[nbrPt.X, nbrPt.Y] < currMin)
                            {
                                outlet = new List<System.Windows.Point> { RasterMorphs.GridPoint2UTM(elevationRasterStore, gridPoint.X + xDir[dir], gridPoint.Y + yDir[dir]) };
                            }
                            else // value == currMin
                            {
                                outlet.Add(RasterMorphs.GridPoint2UTM(elevationRasterStore, gridPoint.X + xDir[dir], gridPoint.Y + yDir[dir]));
                            }
                            currMin = filledGrid[nbrPt.X, nbrPt.Y];
                        }
                    }
                    // Progress is reported for every member cell but only advances once per clump,
                    // as current over total.
                    reportProgress?.Invoke(null, new ProgressChangedEventArgs(100 * current / total, null));
                }

                current++;
                // Distinct drops the same outside cell reached from several members, so real ties
                // remain only when different cells share the minimum.
                outlet = outlet.Distinct().ToList();
                if (outlet.Count > 1)
                {//narrow them down to find the lowest
                    int searchDistance = 1;
                    // Each round compares candidates by the mean of a window that grows by one
                    // cell per round; getLowestAveragePoints returns a single point, so the loop
                    // usually ends after one round.
                    while (outlet.Count > 1)
                    {
                        outlet = getLowestAveragePoints(outlet, filledGrid, envelope, nv, searchDistance);
                        searchDistance++;

                    }
                }
                // outlet[0] requires at least one outside neighbour to have been found for the
                // clump.
                outlets.Add(pointsArray, outlet[0]);
            }
            return outlets;
        }

        /// <summary>
        /// Keeps only the point whose window mean is at or below every earlier one; with &lt;=, a
        /// tie goes to the later point, and the list holds one point or none.
        /// </summary>
        private static List<System.Windows.Point> getLowestAveragePoints(List<System.Windows.Point> utmLocations, double[,] grid, Rect envelope,
            double nullValue, int pixelDistance = 1)
        {
            var retPts = new List<System.Windows.Point>();
            var minAv = double.MaxValue;
            foreach (var p in utmLocations)
            {
                var av = averageAroundPixel(p, grid, envelope, pixelDistance, nullValue);
                if (av <= minAv)
                {
                    retPts = new List<System.Windows.Point> { p };
                    minAv = av;
                }
            }
            return retPts;
        }
        private static double averageAroundPixel(System.Windows.Point utmLocation, double[,] grid, Rect envelope, int pixelDistance, double nullValue)
        {
            // GetGridLocation maps the UTM point back to a column and row of the grid.
            Point<int> p = GridHelpers.GetGridLocation(envelope, grid, utmLocation);
            int cols = grid.GetLength(0);
            int rows = grid.GetLength(1);
            double et = 0;
            int cnt = 0;
            // The window is a square of side 2 * pixelDistance + 1, clipped at the grid edges; at
            // a corner with pixelDistance 1 it covers 4 cells, not 9.
            for (int x = (-1 * pixelDistance); x <= pixelDistance; x++)
            {
                if (p.X + x >= 0 && p.X + x < cols)
                {
                    for (int y = (-1 * pixelDistance); y <= pixelDistance; y++)
                    {
                        if (p.Y + y >= 0 && p.Y + y < rows && grid[p.X + x, p.Y + y] != nullValue)
                        {
                            et += grid[p.X + x, p.Y + y];
                            cnt++;
                        }
                    }
                }
            }
            // The mean covers only the non-null cells inside the window.
            return et / cnt;
        }

        /// <summary>
        /// Adds value under key, creating the collection on first use; returns true only when the
        /// key was new, which the Stu variant uses to keep its sorted key list unique.
        /// </summary>
        public static bool Insert<k, val, collection> (this IDictionary<k, collection> sd, k key, val value)
           where collection : ICollection<val>, new()
        {
            if (!sd.ContainsKey(key))
            {
                // The collection initializer calls Add, which the ICollection<val> constraint
                // guarantees.
                sd.Add(key, new collection() { value });
                return true;
            }
            sd[key].Add(value);
            return false;
        }
        /// <summary>
        /// Queue&lt;T&gt; does not implement ICollection&lt;T&gt;, so it cannot meet the other
        /// overload's constraint; this overload covers the queue-valued dictionaries and enqueues
        /// instead of adding.
        /// </summary>
        public static bool Insert<k, val>(this IDictionary<k, Queue<val>> sd, k key, val value)
        {
            if (!sd.ContainsKey(key))
            {
                // A new key gets a queue holding just this value.
                sd.Add(key, new Queue<val>(new[] { value }));
                return true;
            }
            sd[key].Enqueue(value);
            return false;
        }
    }
}
