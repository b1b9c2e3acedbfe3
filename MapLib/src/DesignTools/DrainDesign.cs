/*
 * Builds a drain-cut elevation surface. Each drain first gets its best-fit cut profiles and a mask
 * of the raster cells it touches. Every non-null source cell is then re-evaluated against the
 * drains whose masks cover it, and any changed elevation is written to the output raster. Drains
 * with ForceBatters are held apart and override the ordinary result when they are nearer. Columns
 * run one after another while the rows of each column run in parallel, and the cut and fill totals
 * are shared under a lock. GetNearestDrain picks the drain whose polyline lies closest to a point.
 */
using CommonLib;
using CommonLib.HelperCode;
using MapLib.Design_Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace MapLib.DesignTools
{
    public static class DrainDesign
    {
        /// <summary>
        /// Cut and fill volumes are summed elevation differences, multiplied by CellArea at the
        /// end, and the counts are numbers of changed cells. Only changed cells are written, so
        /// output cells whose elevation stays equal to the source keep whatever the output raster
        /// already held.
        /// </summary>
        public static (double cutVolume, double cutCells, double fillVolume, double fillCells) CreateDrainsSurface(RasterStoreFast sourceRaster, RasterStoreFast outputRaster, IEnumerable<DrainLine> drains, ProgressChangedEventHandler progressUpdated = null, CancellationToken cancellationToken = default)
        {
            // Any missing raster, or a null or empty drain list, logs a warning trace and returns
            // all zeros instead of throwing.
            if (drains == null || !drains.Any() || outputRaster == null || sourceRaster == null)
            {
                string message = "CreateDrainsSurface not enough info";
                Dictionary<string, string> properties = new()
                {
                    { "sourceRaster", sourceRaster?.ToString() ?? "null" },
                    { "outputRaster", outputRaster?.ToString() ?? "null" },
                    { "drains", drains?.ToString() ?? "null"},
                };
                Telemetry.TrackTrace(message, Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Warning, properties);
                return (0, 0, 0, 0);
            }
            List<(DrainLine, BitArray2D)> bitmasksNormalDrains = new();
            List<(DrainLine, BitArray2D)> bitmasksLockedBatters = new();

            foreach (DrainLine drain in drains)
            {
                var bottomWidth = drain.DrainBottomWidth;
                // Sets or clears this drain's MinCutProfile and MaxCutProfile from the source
                // raster before its mask is built.
                drain.populateMinMaxCut(sourceRaster);

                // Locked-batter drains go to a separate list and are resolved after all ordinary
                // drains; only the ordinary mask call receives the cancellation token.
                if (drain.ForceBatters)
                {
                    bitmasksLockedBatters.Add((drain, drain.getAffectedPixels(sourceRaster)));
                }
                else
                {
                    bitmasksNormalDrains.Add((drain, drain.getAffectedPixels(sourceRaster, cancellationToken)));
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            int columns = outputRaster.ColumnCount, rows = outputRaster.RowCount;
            double nullValue = outputRaster.NullValue, cutVolume = 0, fillVolume = 0;
            double max = rows * columns;
            int cutCells = 0;
            int fillCells = 0;
            // Guards cutVolume, fillVolume, cutCells and fillCells, which any parallel row
            // iteration may update.
            object totalsLock = new object();
            var po = new ParallelOptions()
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = Environment.ProcessorCount
            };
            // Columns run sequentially, each as a Parallel.For over its rows, and progress is
            // raised after each column finishes; the lambda captures x, which stays fixed until
            // that Parallel.For returns.
            for (int x = 0; x < columns; x++)
            {
                _ = Parallel.For(0, rows, po, y =>
                  {
                      po.CancellationToken.ThrowIfCancellationRequested();
                      //do the internals - what is the transform added to this point if it is on the drain face
                      Point p = sourceRaster.GridPoint2UTM(x, y);
                      double initial = sourceRaster.Grid[x, y];
                      // Null cells are skipped entirely and are never written or counted.
                      if (initial == nullValue) { return; }
                      // c holds the distance-like value of the drain that currently wins the cell;
                      // starting at double.MaxValue lets the first covering drain with a smaller
                      // c2 take over.
                      double minVal = initial, c = double.MaxValue;
                      foreach ((var d, var bits) in bitmasksNormalDrains)
                      {
                          po.CancellationToken.ThrowIfCancellationRequested();
                          if (bits[x, y])
                          {
                              // Each ordinary drain receives the current best value as input, but
                              // its result replaces it only when its reported c2 is smaller, so
                              // the drain with the smallest c2 wins, not the lowest elevation.
                              double val = d.GetVectorValue(sourceRaster, p, minVal, out double c2);
                              if (c > c2)
                              {
                                  minVal = val;
                                  c = c2;
                              }
                          }
                      }
                      DrainLine closestLockedBatterLine = null;
                      foreach ((var d, var bits) in bitmasksLockedBatters)
                      {
                          // Distance is computed for every locked drain, even when its mask
                          // excludes this cell. A locked drain wins only if it is strictly nearer
                          // than the ordinary winner's c2 and every earlier locked drain.
                          double c2 = PolyLineUtils.DistanceToLine(d.Points, p);
                          if (bits[x, y])
                          {
                              if (c > c2)
                              {
                                  c = c2;
                                  closestLockedBatterLine = d;
                              }
                          }
                      }
                      if (closestLockedBatterLine != null)
                      {
                          // The winning locked drain is evaluated once, starting from the ordinary
                          // drains' result.
                          minVal = closestLockedBatterLine.GetVectorValue(sourceRaster, p, minVal, out _);
                      }
                      // Unchanged cells leave here, so they are neither counted nor written.
                      if (minVal == initial) { return; }
                      // A lower result counts as cut and a higher one as fill, in elevation units
                      // per cell until scaled by CellArea below. Example: source 10.0 and result
                      // 9.2 add 0.8 to cutVolume and one to cutCells.
                      lock (totalsLock)
                      {
                          if (minVal < initial)//cut (remove elevation)
                          {
                              cutVolume += initial - minVal;
                              cutCells++;
                          }
                          else//fill (add elevation)
                          {
                              fillVolume += minVal - initial;
                              fillCells++;
                          }
                      }
                      // Written outside the lock; each iteration writes only its own cell.
                      outputRaster[x, y] = minVal;
                  });
                if (progressUpdated != null)
                {
                    // Example: 100 columns and 200 rows give max 20000; after column x = 50 this
                    // is floor((10000 + 100) / 20000 * 100) = 50.
                    double percentageComplete = Math.Floor(((x * rows) + columns) / max * 100);
                    progressUpdated(null, new ProgressChangedEventArgs((int)percentageComplete, null));
                }
            }
            cutVolume *= outputRaster.CellArea;
            fillVolume *= outputRaster.CellArea;
            // The colour table is built from the finished output raster, so it must follow all
            // writes.
            var ramp = ColorTablesLib.CreateColorTableListFromContinuousColorTable(outputRaster);
            outputRaster.ColorTableList = ramp;
            if (progressUpdated != null)
            {
                // The final 100% report carries the output raster as its UserState.
                progressUpdated(null, new ProgressChangedEventArgs(100, outputRaster));
            }
            return (cutVolume, cutCells, fillVolume, fillCells);
        }

        /// <summary>
        /// Ties go to the earliest drain because only a strictly smaller distance replaces the
        /// current pick; an empty sequence yields null.
        /// </summary>
        public static DrainLine GetNearestDrain(Point utmPoint, IEnumerable<DrainLine> drains, CancellationToken cancellationToken)
        {
            double min = double.MaxValue;
            DrainLine result = null;
            // A single drain is returned directly, skipping the distance calculation and the
            // cancellation check.
            if (drains.CountIs<DrainLine>(1))
            {
                return drains.Single();
            }
            foreach (DrainLine drain in drains)
            {
                cancellationToken.ThrowIfCancellationRequested();
                double dist = PolyLineUtils.DistanceToLine(drain.Points, utmPoint);
                if (min > dist)
                {
                    min = dist;
                    result = drain;
                }
            }
            return result;
        }

        /// <summary>
        /// For BestFit drains, every chainage point is lowered by BestFitMinCut and by
        /// BestFitMaxCut to build the two cut profiles; other create methods set both profiles to
        /// null.
        /// </summary>
        private static void populateMinMaxCut(this DrainLine drainLine, RasterStoreFast rasterStoreSource)
        {
            var pointsPlusChainage = drainLine.GetPointsAsChainage(rasterStoreSource);
            if (drainLine.CreateMethod == DrainCreateMethod.BestFit)
            {
                drainLine.MinCutProfile = pointsPlusChainage
                    .Select(d => new Point(d.X, d.Y - drainLine.BestFitMinCut))
                    .ToArray();
                drainLine.MaxCutProfile = pointsPlusChainage
                    .Select(d => new Point(d.X, d.Y - drainLine.BestFitMaxCut))
                    .ToArray();
            }
            else
            {
                drainLine.MinCutProfile = drainLine.MaxCutProfile = null;
            }
        }
    }
}
