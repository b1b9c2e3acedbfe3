/*
 * Turns the active elevation surfaces into a raster of depression depths and shows it as a
 * temporary map layer. Update builds or reuses a cached source raster, clears the previous result
 * and calls createDepressions. That method runs a priority flood on a BackgroundWorker: edge cells
 * and cells next to nulls seed an elevation-ordered SortedDictionary, the lowest bucket is drained
 * first, and each cell records the water level that reached it. A final pass subtracts the ground
 * from that level to get depths. The completion handler stores results on DepressionsData and
 * draws the bitmap, but only for the most recently started worker and not after OnClosing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using Mapper.HelperCode;
using Microsoft.Win32;

namespace ControlDepressions
{
    public class DepressionsEditor : OverlayEditor
    {
        /// <summary>
        /// Name of the map raster layer this editor creates, re-tints and deletes; every map call
        /// in this class uses it.
        /// </summary>
        public const string DEPRESSIONS_LAYER_NAME = "Depressions Layer (Temporary)";

        /// <summary>
        /// Cached input raster, reused across updates so that changing filter settings does not
        /// rebuild it; Update(true) discards it when the surfaces change.
        /// </summary>
        private RasterStore _sourceRasterStore;
        /// <summary>
        /// Set by OnClosing and reset by Update; read in the worker's completion handler to decide
        /// whether to publish.
        /// </summary>
        private volatile bool _isClosing;
        /// <summary>
        /// The only worker whose results may be published; an older worker that finishes later sees
        /// a mismatch and discards its output.
        /// </summary>
        private BackgroundWorker _worker;

        public DepressionsEditor(MapControl mapper, DepressionsData layer)
            : base(mapper, layer)
        {
        }

        public RasterStore ResultRasterStore
        {
            get { return (Layer as DepressionsData).ResultRasterStore; }
        }

        public override MappingCursorType CreateCursor
        {
            get { return default(MappingCursorType); }
        }

        public override MappingCursorType EditCursor
        {
            get { return default(MappingCursorType); }
        }

        public override void Update()
        {
            // Reopens publishing in case OnClosing ran earlier on this editor.
            _isClosing = false;

            var data = Layer as DepressionsData;

            // Removes the previous map layer and wipes the stored results first, so no stale
            // depths are shown while the new computation runs.
            Clear();

            data.ResultRasterStore = null;
            data.ResultBitmap = null;
            data.DepressionAreaM2 = 0;

            if (_sourceRasterStore == null)
            {
                var activeLayers = data.GetActiveRealSurfaces();
                // Several active surfaces are merged into one layer before conversion; with none,
                // the source stays null and Update ends with the results cleared.
                if (activeLayers.Count > 1)
                {
                    var layer = ElevationLayerVariables.CombineSurfaces(activeLayers);
                    _sourceRasterStore = SerializableGridLayerHelpers.ToRasterStore(layer.GridLayer, "Serialized Grid");
                }
                else if (activeLayers.Count == 1)
                {
                    _sourceRasterStore = SerializableGridLayerHelpers.ToRasterStore(activeLayers[0].GridLayer, "Serialized Grid");
                }
            }

            if (_sourceRasterStore != null )
            {
                // Asks for positive depths with non-depression cells left null; the minimum depth
                // applies only when filtering is on.
                createDepressions(_sourceRasterStore, false, false, data.FilterDepressions, data.MinDepressionsDepth);

            }
        }

        public void Update(bool surfacesChanged)
        {
            // A surface change invalidates the cached source raster, so Update rebuilds it from
            // the currently active layers.
            if (surfacesChanged)
            {
                _sourceRasterStore = null;
            }
            Update();
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(DEPRESSIONS_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var data = Layer as DepressionsData;// storing this auto-property in a local var, so it doesn't need to re-get backing var every time accessed in this method.

            base.OnLayerPropertyChanged(sender, args);

            switch (args.PropertyName)
            {
                // Either threshold setting recomputes the whole grid.
                case "FilterDepressions":
                case "MinDepressionsDepth":
                    Update();
                    break;
                case "Opacity":
                    // Opacity is kept as 0 to 100 on the layer but passed to the map as 0 to 1, so
                    // 75 becomes 0.75; this only re-tints and does not recompute.
                    MapControl.SetLayerOpacity(DEPRESSIONS_LAYER_NAME, data.Opacity / 100.0);
                    break;
            }
        }

        public override System.Windows.Window CreateControlWindow()
        {
            // The window binds to the layer itself and is owned by the editor's parent window.
            return new WindowDepressions
            {
                DataContext = Layer,
                Owner = ParentWindow
            };
        }

        private void sdInsert(SortedDictionary<double, Queue<Point<int>>> sd, double key, Point<int> point)
        {
            // Groups cells by exact elevation: the SortedDictionary keeps keys ascending, and each
            // Queue keeps cells of equal height in insertion order.
            if (!sd.ContainsKey(key))
            {
                sd.Add(key, new Queue<Point<int>>());
            }
            sd[key].Enqueue(point);
        }

        /// <summary>
        /// Returns right after starting the worker, so results appear only through the completion
        /// handler; grids are indexed [column, row].
        /// </summary>
        private void createDepressions(RasterStore rasterStoreSurface, bool calculateDepressionsAsNegative, bool calculateNonDepressionsAsZero, bool limitDepressions, double minimumDepressionDepth)
        {
            var data = Layer as DepressionsData;

            double[,] gridSurface = rasterStoreSurface.GetGrid();
            int columnCount = rasterStoreSurface.ColumnCount;
            int rowCount = rasterStoreSurface.RowCount;
            double nullValue = rasterStoreSurface.NullValue;
            double cellSize = rasterStoreSurface.CellWidth;
            // Starts all null; each cell the flood reaches gets the water level it was flooded at,
            // and unreached or null cells stay null.
            double[,] grid = GridHelpers.InitializeGridWithValue(columnCount, rowCount, nullValue);

            var worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };


            // Written by the worker and read by the completion handler, which runs after DoWork
            // finishes.
            double maximumDepthEncountered = 0;

            worker.DoWork += (s, args) =>
            {
                int percentComplete = 0;

                // One bit per cell, at index row * columnCount + column, marks cells already
                // seeded, queued or null, so each cell enters the flood at most once.
                BitArray contains = new BitArray(columnCount * rowCount);

                #region construct SortedDictionary and bitarray with boundary elements

                SortedDictionary<double, Queue<Point<int>>> sd1 = new SortedDictionary<double, Queue<Point<int>>>();

                for (int a = 0; a < columnCount; a++)
                {
                    for (int b = 0; b < rowCount; b++)
                    {
                        // Edge cells and interior cells touching a null cell are where water can
                        // drain away, so they seed the flood at their own elevation; null cells
                        // are only marked so the flood never enters them.
                        if (a == 0 || b == 0 || a == columnCount - 1 || b == rowCount - 1)
                        {
                            // we assume that we want to include edge cells in the parking lot for 'spilling'
                            if (gridSurface[a, b] != nullValue)
                            {
                                sdInsert(sd1, gridSurface[a, b], new Point<int>(a, b));
                                contains[b * columnCount + a] = true;
                            }
                            else
                            {
                                contains[b * columnCount + a] = true;
                            }
                        }
                        else
                        {
                            if (gridSurface[a, b] == nullValue)
                            {
                                contains[b * columnCount + a] = true;
                            }
                            else if (GridHelpers.GridTouchesANullValueCell(gridSurface, columnCount, rowCount, a, b, nullValue))
                            {
                                sdInsert(sd1, gridSurface[a, b], new Point<int>(a, b));
                                contains[b * columnCount + a] = true;
                            }

                        }
                    }
                    // Reports at most once per whole-percent step; with 400 columns, column 100
                    // sends 25.
                    if ((100 * a / columnCount) > percentComplete)
                    {
                        percentComplete = (100 * a / columnCount);
                        worker.ReportProgress(percentComplete, "Finding boundary...");
                    }
                }

                #endregion

                #region flood boundary methodically over visitedBitArray

                percentComplete = 0;

                int j = 0;
                int sorteddictionaryCount = sd1.Count;

                while (sd1.Count > 0)
                {
                    // Always takes the lowest remaining elevation, so the water level only rises
                    // as the flood moves inward from the outlets.
                    double currentElevation = sd1.Keys.First();

                    Queue<Point<int>> proposedFloodQueue = sd1[currentElevation];

                    // The bucket is removed before it is drained; lower or equal neighbours are
                    // appended to this same queue, so the loop below keeps draining it.
                    sd1.Remove(currentElevation);

                    while (proposedFloodQueue.Count > 0)
                    {
                        Point<int> p = proposedFloodQueue.Dequeue();

                        // For a seed or a higher neighbour this level is its own ground; for a
                        // lower neighbour it is the rim it was flooded from.
                        grid[p.X, p.Y] = currentElevation;

                        // Visits the eight neighbours, clipped at the grid edges.
                        for (int x = -1; x <= 1; ++x)
                        {
                            // minimize the calls to check constraints, since we use them so frequently
                            if (p.X + x >= 0 && p.X + x < columnCount)
                            {
                                for (int y = -1; y <= 1; ++y)
                                {
                                    if (p.Y + y >= 0 && p.Y + y < rowCount)
                                    {
                                        if (x != 0 || y != 0) //don't add the Node itself only it's neighbors
                                        {
                                            if (!contains[(p.Y + y) * columnCount + (p.X + x)])
                                            {
                                                if (gridSurface[p.X + x, p.Y + y] != nullValue)
                                                {
                                                    // A neighbour no higher than the current level
                                                    // floods at this level, so ground 9.7 next to a rim
                                                    // at 10.0 gets level 10.0; a higher neighbour waits
                                                    // in its own bucket until the flood rises to it.
                                                    if (gridSurface[p.X + x, p.Y + y] <= currentElevation)
                                                    {
                                                        Point<int> newPoint = new Point<int>(p.X + x, p.Y + y);
                                                        proposedFloodQueue.Enqueue(newPoint);
                                                    }
                                                    else
                                                    {
                                                        sdInsert(sd1, gridSurface[p.X + x, p.Y + y], new Point<int>(p.X + x, p.Y + y));
                                                    }

                                                    // Counts every non-null cell added, as the
                                                    // denominator of the flooding progress.
                                                    sorteddictionaryCount++;
                                                }
                                                // Null neighbours are marked too, so they are
                                                // skipped on later visits.
                                                contains[(p.Y + y) * columnCount + (p.X + x)] = true;

                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }

                    // j counts buckets drained while sorteddictionaryCount counts cells queued, so
                    // the reported progress is their ratio.
                    if ((100 * j / sorteddictionaryCount) > percentComplete)
                    {
                        percentComplete = (100 * j / sorteddictionaryCount);
                        worker.ReportProgress(percentComplete, "Flooding depressions...");
                    }
                    j++;

                }

                #endregion


                percentComplete = 0;
                // With sign -1, as Update requests, ground minus level (never positive for a
                // reached cell) becomes a positive depth.
                int sign = calculateDepressionsAsNegative ? 1 : -1;
                // Without filtering the threshold is 0, so cells whose level equals their ground
                // are also dropped.
                var minimumAllowedDepressionDepth = limitDepressions ? minimumDepressionDepth : 0;
                double maximumDepressionDepthEncountered = 0;

                for (int a = 0; a < columnCount; a++)
                {
                    for (int b = 0; b < rowCount; b++)
                    {
                        if (grid[a, b] != nullValue)
                        {
                            // With filtering at 0.1, ground 10.0 and level 10.3 give 0.3 and are
                            // kept as depth 0.3, while level 10.05 gives 0.05 and the cell is
                            // dropped.
                            if ((grid[a, b] - gridSurface[a, b] <= minimumAllowedDepressionDepth)) 
                            {
                                // if we are saving depth as a relative/negative value, and this is zero because the conditions 
                                // are met, we want to give the grid value a null value. 
                                grid[a, b] = calculateNonDepressionsAsZero ? 0.0 : nullValue;
                            }
                            else
                            {
                                grid[a, b] = sign * (gridSurface[a, b] - grid[a, b]);
                                var abs = Math.Abs(grid[a, b]);
                                if (abs > maximumDepressionDepthEncountered)
                                    maximumDepressionDepthEncountered = abs;
                            }
                        }
                    }
                    if ((100 * a / columnCount) > percentComplete)
                    {
                        percentComplete = (100 * a / columnCount);
                        worker.ReportProgress(percentComplete, "Isolating depressions...");
                    }
                }

                maximumDepthEncountered = maximumDepressionDepthEncountered;
                // The finished depth grid reaches the completion handler through args.Result.
                args.Result = grid;
            };

            worker.RunWorkerCompleted += (s, args) =>
            {
                // A later createDepressions call replaced _worker, so this run's output is dropped
                // and the newer run publishes instead.
                if (_worker != worker)
                {
                    return;
                }
                _worker = null;
                // After OnClosing nothing is added to the map.
                if (_isClosing)
                    return;

                // Copies the source's UTM zone, hemisphere and envelope so the result lines up
                // over the surface, and uses a water-depth color table for drawing.
                var depressionsRasterStore = new RasterStore(RasterDataTypes.Int32, "Depressions")
                {
                    UTMNS = rasterStoreSurface.UTMNS,
                    UTMZone = rasterStoreSurface.UTMZone,
                    ContinuousColorTable = ColorTablesLib.DefaultWaterDepthContinuousColorTable(),
                };

                depressionsRasterStore.Envelope = rasterStoreSurface.Envelope;
                depressionsRasterStore.NullValue = nullValue;
                depressionsRasterStore.SetGrid((double[,])args.Result);

                data.ResultRasterStore = depressionsRasterStore;

                //calculate area
                data.DepressionAreaM2 = depressionsRasterStore.ZStatistics.Count * depressionsRasterStore.CellArea;
                // Taken from the local the worker set, in the same units as the depths.
                data.MaxDepthEncountered = maximumDepthEncountered;

                // Kept on the data so the window can reuse it when it saves an output layer.
                data.ResultBitmap = depressionsRasterStore.CreateBitmapUsingContinuousColors();
                MapControl.AddRasterData(DEPRESSIONS_LAYER_NAME,data.ResultRasterStore.Envelope , data.ResultBitmap);
                
                // Applies the current opacity to the newly added layer.
                MapControl.SetLayerOpacity(DEPRESSIONS_LAYER_NAME, data.Opacity / 100.0);
            };

            worker.ProgressChanged += (s, args) =>
            {
            };
            // CancelAsync only requests cancellation of the previous worker; replacing _worker
            // below is what keeps that worker's output off the map.
            if (_worker != null)
            {
                _worker.CancelAsync();
            }
            _worker = worker;
            // BackgroundWorker runs the DoWork handler on a thread-pool thread.
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Called when editor window is closing, to ensure that no background operations are running. Background
        /// workers in this instance hold a reference to this editor.
        /// </summary>
        public void OnClosing()
        {
            // Checked by the completion handler and reset by the next Update.
            _isClosing = true;
            if (_worker != null)
                _worker.CancelAsync();
            // The busy indicator is hidden here, because a completion that arrives after this
            // point publishes nothing.
            Layer.BusyStatus.ShowBusyIndicator = false;
        }
    }
}
