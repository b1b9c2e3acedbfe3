/*
 * Carves drainage lines through closed depressions of an elevation raster so each depression can
 * flow out. BreachDepressions edits the given raster in place, repeating a cycle that fills,
 * clumps the depressed cells and finds each clump's outlet through DepressionFiller, then grades a
 * line of cells from the clump's low point through the outlet to lower ground outside. The cycle
 * ends when no depression clumps remain, and the carved lines come back as Breach records;
 * GetBreachedRasterStore runs the same on a clone.
 */
using CommonLib.HelperCode;
using MapLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;

namespace ControlPlaneOfBestFit
{
    public class GilgaiBustingHelpers
    {
        /// <summary>
        /// Uses a fixed drop of 0.00001; the Breach list is discarded and only the edited clone is
        /// returned.
        /// </summary>
        public static RasterStore GetBreachedRasterStore(RasterStore rasterStoreSource, ProgressChangedEventHandler progressChangedEventHandler, CancellationToken cancellationToken = default)
        {
            //Clone the raster store
            RasterStore breachedRasterStore = RasterMorphs.Clone(rasterStoreSource);

            //Run the breaching on the raster store
            BreachDepressions(breachedRasterStore, 0.00001, progressChangedEventHandler, cancellationToken);

            return breachedRasterStore;
        }

        /// <summary>
        /// perPixelDrop is taken off a cell whenever a walk steps onto a cell equal to the one it
        /// left, so the walk cannot step back.
        /// </summary>
        public static List<Breach> BreachDepressions(RasterStore raster, double perPixelDrop = 0.00001, ProgressChangedEventHandler reportProgress = null, CancellationToken cancellationToken = default)
        {

            if (raster == null)
            {
                throw new ArgumentNullException(nameof(raster));
            }

            List<Breach> breaches = new List<Breach>();
            double nullValue = raster.NullValue;

            if (reportProgress != null)
            {
                reportProgress.Invoke(null, new ProgressChangedEventArgs(0, "Starting breaching depressions"));
            }

            // Runs once, before any filling, to break exact ties between interior neighbours.
            DepressionFiller.RoughenFlats(raster);

            RasterStore filledholesRaster = null;
            bool moreDepressions = true;
            while (moreDepressions)
            {
                if (reportProgress != null)
                {
                    reportProgress.Invoke(null, new ProgressChangedEventArgs(0, "Finding depressions"));
                }

                filledholesRaster = DepressionFiller.FillDepressions(raster, reportProgress, cancellationToken);

                (string error, ClumpList clumpList) = DepressionFiller.GetDepressionsClumps(raster, filledholesRaster, reportProgress);

                // Matches the exact message that GetDepressionsClumps passes on from
                // GetBinaryMapOfDepressions. When nothing is depressed, pits and flats are raised
                // and the fill runs once more, which can reveal new depressions.
                if (error == "No depressions were found!")
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (reportProgress != null)
                    {
                        reportProgress.Invoke(null, new ProgressChangedEventArgs(0, "Eliminating flats"));
                    }

                    if (DepressionFiller.EliminateFlatRunClumps(raster))
                    {
                        if (reportProgress != null)
                        {
                            reportProgress.Invoke(null, new ProgressChangedEventArgs(0, "Finding depressions"));
                        }

                        filledholesRaster = DepressionFiller.FillDepressions(raster, reportProgress);

                        (error, clumpList) = DepressionFiller.GetDepressionsClumps(raster, filledholesRaster, reportProgress);
                    }
                }

                ClumpList clumps = clumpList;

                // A message still present means there are no clumps to breach; this is the loop's
                // only exit.
                if (!string.IsNullOrEmpty(error))
                {
                    moreDepressions = false;
                    continue;
                }
                cancellationToken.ThrowIfCancellationRequested();

                if (reportProgress != null)
                {
                    reportProgress.Invoke(null, new ProgressChangedEventArgs(0, $"Breaching {clumpList.ClumpMembers.Count} depressions."));
                }
                

                if (string.IsNullOrEmpty(error))
                {
                    Dictionary<int, Point> depressionOutlets = DepressionFiller.GetDepressionOutlets(raster, filledholesRaster, clumps);

                    double[,] demGrid = raster.GetGrid();

                    foreach (KeyValuePair<int, Point> clumpMap in depressionOutlets)
                    {
                        // Member IDs become grid points so the walks can test clump membership
                        // with Point<int> values.
                        List<Point<int>> clumpPixels = clumps.ClumpMembers[clumpMap.Key].Select(c => GridHelpers.GetRowMajorOrderPoint(raster.ColumnCount, raster.RowCount, (uint)c)).ToList();
                        // The outlet is the spill cell just outside the clump, chosen by
                        // GetDepressionOutlets and turned back into a grid position.
                        Point<int> clumpOutlet = GridHelpers.GetGridLocation(raster.Envelope, demGrid, clumpMap.Value);
                        Point<int> flowPixel = clumpOutlet;
                        List<Point<int>> outletLine = new List<Point<int>> { flowPixel };

                        var areNeighbors = true;
                        // Walks into the clump from the outlet, each step taking the in-clump
                        // neighbour with the lowest value at or below the current cell, the last
                        // one listed winning a tie, until no neighbour qualifies; outletLine then
                        // ends at the clump's low point.
                        while (areNeighbors)
                        {
                            var lowValue = demGrid[flowPixel.X, flowPixel.Y];

                            var foundNeighbor = false;
                            Point<int> lowPixel = new();
                            foreach (Point<int> neighbor in flowPixel.GetAllNeighbors(demGrid, raster.NullValue, raster.ColumnCount, raster.RowCount))
                            {
                                var neighborElevation = demGrid[neighbor.X, neighbor.Y];
                                if (neighborElevation <= lowValue && clumpPixels.Contains(neighbor))
                                {
                                    lowPixel = neighbor;
                                    foundNeighbor = true;
                                    lowValue = neighborElevation;
                                }
                            }
                            areNeighbors = foundNeighbor;
                            if (areNeighbors)
                            {
                                // Lowering a step onto an equal cell keeps the walk from returning
                                // to the cell it just left.
                                if (demGrid[lowPixel.X, lowPixel.Y] == demGrid[flowPixel.X, flowPixel.Y])
                                {
                                    demGrid[lowPixel.X, lowPixel.Y] -= perPixelDrop;
                                }
                                outletLine.Add(lowPixel);
                                flowPixel = lowPixel;
                            }
                        }

                        if (outletLine.Any())
                        {
                            flowPixel = clumpOutlet;
                            List<Point<int>> inletLine = new List<Point<int>> { flowPixel };

                            // The elevation where the inner walk ended is the level the outer walk
                            // must get below.
                            var startingElevation = demGrid[outletLine.Last().X, outletLine.Last().Y];

                            areNeighbors = true;
                            // Walks away from the clump from the outlet in the same way, stopping
                            // after the first cell lower than startingElevation or when no outside
                            // neighbour is at or below the current cell.
                            while (areNeighbors)
                            {
                                var lowValue = demGrid[flowPixel.X, flowPixel.Y];

                                var foundNeighbor = false;
                                Point<int> lowPixel = new();
                                foreach (Point<int> neighbor in flowPixel.GetAllNeighbors(demGrid, raster.NullValue, raster.ColumnCount, raster.RowCount))
                                {
                                    var neighborElevation = demGrid[neighbor.X, neighbor.Y];
                                    if (neighborElevation <= lowValue && !clumpPixels.Contains(neighbor))
                                    {
                                        lowPixel = neighbor;
                                        foundNeighbor = true;
                                        lowValue = neighborElevation;
                                    }
                                }
                                areNeighbors = foundNeighbor;
                                if (areNeighbors)
                                {
                                    inletLine.Add(lowPixel);
                                    // The stop test below uses the neighbour's value from before
                                    // any lowering, so a tie with startingElevation does not end
                                    // the walk.
                                    if (lowValue == demGrid[flowPixel.X, flowPixel.Y])
                                    {
                                        demGrid[lowPixel.X, lowPixel.Y] -= perPixelDrop;
                                    }
                                    if (startingElevation > lowValue)
                                    {
                                        break;
                                    }
                                    flowPixel = lowPixel;
                                }
                            }

                            // Reversed, the line runs from the low point to the outlet; Union
                            // appends the outer walk and drops the repeated outlet, so the line
                            // runs from the pool bottom to lower ground.
                            outletLine.Reverse();
                            var line = outletLine.Union(inletLine).ToList();

                            double elevHigh = demGrid[line[0].X, line[0].Y];
                            double elevLow = demGrid[line[line.Count - 1].X, line[line.Count - 1].Y];
                            // If the far end is not lower, it is treated as 0.01 below the start
                            // so the grade still falls; with a one-point line, Skip(1) writes
                            // nothing.
                            if (elevLow >= elevHigh)
                            {
                                elevLow = elevHigh - 0.01;
                            }

                            // Spreads the drop evenly along the line. Example: 5 points from 10.0
                            // to 9.6 give a step of 0.1, writing 9.9, 9.8, 9.7 and 9.6.
                            var elevDiff = (elevHigh - elevLow) / (line.Count - 1);
                            var dropElevation = elevHigh;
                            foreach (var point in line.Skip(1))
                            {
                                dropElevation -= elevDiff;
                                demGrid[point.X, point.Y] = dropElevation;
                            }

                            breaches.Add(new Breach { Line = line.Distinct().ToList(), ClumpPixels = clumpPixels.Count  });

                        }


                    }
                    // Every clump in this pass edits the same demGrid, so later walks see earlier
                    // cuts; the grid is written back once and the next pass refills from it.
                    raster.SetGrid(demGrid);
                }
            }
            if (reportProgress != null)
            {
                reportProgress.Invoke(null, new ProgressChangedEventArgs(100, "Done"));
            }
            return breaches;
        }

        /// <summary>
        /// Record of one carved line: ClumpPixels is the cell count of the breached clump, and Line
        /// holds the cells from its low point downstream.
        /// </summary>
        public class Breach
        {
            public int ClumpPixels { get; set; }
            public List<Point<int>> Line { get; set; }
        }
    }
}
