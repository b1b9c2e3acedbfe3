/*
 * Computes a depression-filled copy of the project's active elevation surface and shows it on the
 * map as a temporary raster layer. Update gathers the source surface and caches it between runs.
 * fillDepressions then runs a priority flood on a BackgroundWorker: cells on the grid edge or
 * beside null cells seed a sorted bucket map, and the lowest bucket is drained again and again, so
 * each enclosed cell is raised to the lowest level at which it can spill out. On completion the
 * result is stored on DepressionsFillData and drawn, but _worker and _isClosing decide whether a
 * finished run's result is still wanted.
 */
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using CommonLib.HelperCode;
using GradeDesignProjectVariables;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using static MapLib.SerializableGridLayerHelpers;

namespace ControlDepressionsFill
{
    public class DepressionsFillEditor : OverlayEditor
    {
        public const string DEPRESSIONSFILL_LAYER_NAME = "Filled Depressions Layer (Temporary)";

        /// <summary>
        /// Source grid cached across Update calls and reset only by Update(true), so later runs
        /// reuse it instead of combining the surfaces again.
        /// </summary>
        private RasterStore _sourceRasterStore = null;
        /// <summary>
        /// Set by OnClosing and cleared by Update; the completion handler reads it to drop results
        /// once the window is closing.
        /// </summary>
        private volatile bool _isClosing = false;

        /// <summary>
        /// The most recently started worker; a completed run whose worker no longer matches this
        /// field is discarded.
        /// </summary>
        private BackgroundWorker _worker = null;
        public DepressionsFillEditor(MapControl mapper, DepressionsFillData layer)
            : base(mapper, layer)
        {
        }

   
        public RasterStore ResultRasterStore 
        {
            get { return (Layer as DepressionsFillData).ResultRasterStore; }
        }

        public override MappingCursorType CreateCursor { get { return MappingCursorType.Default; } }
        public override MappingCursorType EditCursor { get { return MappingCursorType.Default; } }


        public override void Update()
        {
            // Re-enables result display after an earlier OnClosing.
            _isClosing = false;

            var layer = Layer as DepressionsFillData;
            // Removes the previous map layer and results first, so nothing stale shows while the
            // new run works.
            Clear();
            layer.ResultRasterStore = null;
            layer.ResultBitmap = null;
            
            // Several active surfaces are merged into one grid. With none, no source exists and
            // the run below is skipped, which leaves the results null.
            if (_sourceRasterStore == null)
            {
                var elvActives = layer.GetActiveRealSurfaces();
                if (elvActives.Count > 1)
                {
                    var elvCombine = ElevationLayerVariables.CombineSurfaces(elvActives);
                    _sourceRasterStore = elvCombine.GridLayer.ToRasterStore();
                }
                else if (elvActives.Count == 1)
                {
                    _sourceRasterStore = elvActives[0].GridLayer.ToRasterStore();
                }
            }

            if (_sourceRasterStore != null)
            {
                fillDepressions(_sourceRasterStore);
            }
        }

        public void Update(bool surfacesChanged)
        {
            // Passing true drops the cached source, so the active surfaces are read again.
            if (surfacesChanged)
            {
                _sourceRasterStore = null;
            }

            Update();
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(DEPRESSIONSFILL_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var layer = Layer as DepressionsFillData;
            base.OnLayerPropertyChanged(sender, args);
            if (args.PropertyName == "Opacity")
            {
                // Opacity is divided by 100, so a value of 75 gives the map layer 0.75.
                MapControl.SetLayerOpacity(DEPRESSIONSFILL_LAYER_NAME, layer.Opacity / 100.0);
            }
        }

        public override Window CreateControlWindow()
        {
            return new WindowDepressionsFill
            {
                DataContext = Layer,
                Owner = ParentWindow,
            };
        }


        /// <summary>
        /// Buckets cells by elevation: each key holds a FIFO queue of cells at exactly that height,
        /// and SortedDictionary keeps the keys ascending, so the first key is the lowest pending
        /// level.
        /// </summary>
        private void sdInsert(SortedDictionary<double,Queue<Point<int>>> sd, double key, Point<int> point)
        {
            if (!sd.ContainsKey(key))
            {
                sd.Add(key, new Queue<Point<int>>());
            }
            sd[key].Enqueue(point);
        }

        private void fillDepressions(RasterStore rasterStoreSurface)
        {
            var data = Layer as DepressionsFillData;

            // Grids are indexed [column, row]. The output starts filled with the null value, so
            // cells the flood never writes keep it.
            double[,] gridSurface = rasterStoreSurface.GetGrid();
            int columnCount = rasterStoreSurface.ColumnCount;
            int rowCount = rasterStoreSurface.RowCount;
            double nullValue = rasterStoreSurface.NullValue;
            double pixelSize= rasterStoreSurface.CellWidth;
            double[,] grid = GridHelpers.InitializeGridWithValue(columnCount, rowCount, nullValue);

            //initialize the worker
            var worker = new BackgroundWorker() { WorkerSupportsCancellation = true, WorkerReportsProgress = true };

            ////////////////////////////////////Do the work in the background//////////////////////////////////////////////////////////////////
            worker.DoWork += (s, args) =>
            {
                int progress = 0;
                // Flat visited flags indexed row * columnCount + column; each cell is marked once,
                // so it is queued at most once.
                var visited=new BitArray(columnCount*rowCount);
                var sd = new SortedDictionary<double, Queue<Point<int>>>();

                //Initialize the Priority Queue with border cells
                for (int c = 0; c < columnCount; c++)
                {
                    for (int r = 0; r < rowCount; r++)
                    {
                        /*In addition, we will add any cells that have a neighbor that is a null value, but only if they are not themselves null*/
                        if (((c == 0 || r == 0 || c == columnCount - 1 || r == rowCount - 1) && gridSurface[c, r] != nullValue))
                        {
                            // Edge cells can drain off the grid, so they seed the flood at their
                            // own elevation.
                            sdInsert(sd, gridSurface[c, r], new Point<int>(c, r));
                            visited[r* columnCount +c] = true;
                            continue;
                        }

                        //If it is a null value (don't waste processing time on those cells)
                        if (gridSurface[c, r] == nullValue)
                        {
                            // Null cells are marked visited, so the flood never enters them and
                            // their output stays null.
                            visited[r * columnCount + c] = true;
                            continue;
                        }

                        //Check if it has a neighbor that is null...in which case add it to the queue.
                        if (gridSurface.GridTouchesANullValueCell(columnCount, rowCount, c, r, nullValue))
                        {
                            sdInsert(sd, gridSurface[c, r], new Point<int>(c, r));
                            visited[r * columnCount + c] = true;
                            continue;
                        }

                    }

                    // Integer percentage of columns scanned, reported only when it rises; for
                    // example, column 37 of 200 gives 18.
                    if (100 * c / columnCount > progress)
                    {
                        progress = 100 * c / columnCount;
                        worker.ReportProgress(progress, "Finding boundary...");
                    }
                }


                progress = 0;
                var counter = 0;
                int maxCount = sd.Count;
                while (sd.Count>0)
                {
                    // Takes the lowest pending level and removes its bucket. Cells added to this
                    // same queue below are drained before the next level starts.
                    var currentKey = sd.Keys.First();
                    var queue = sd[currentKey];
                    sd.Remove(currentKey);
           
                    while (queue.Count > 0)
                    {
                        var point = queue.Dequeue();
                        // The cell's output is the current level: its own height for a seed or a
                        // higher cell taken from the map, or the spill level for a cell reached
                        // from above.
                        grid[point.X, point.Y] = currentKey;

                        //Look at all of the neighbors
                        for (int xChange = -1; xChange <= 1; xChange++)
                        {
                            if ((point.X + xChange) < 0) { continue; }
                            if ((point.X + xChange) >= columnCount) { continue; }
                            for (int yChange = -1; yChange <= 1; yChange++)
                            {
                                if ((point.Y + yChange) < 0) { continue; }
                                if ((point.Y + yChange) >= rowCount) { continue; }
                                if ((xChange == 0) && (yChange == 0)) { continue; }


                                //If the neighbor has already been visited, ignore it.
                                if (visited[(point.Y + yChange) * columnCount + point.X + xChange])
                                {
                                    continue;

                                }

                                //If the neighbor is null ignore it, otherwise we want to check if it is higher than the priority queue
                                if (gridSurface[point.X + xChange, point.Y + yChange] != nullValue)
                                {

                                    //If our neighbor is lower or equal than the current key,
                                    //add it to the depth stack, if not add it to the PQ for depth checking later...
                                    if (gridSurface[point.X + xChange, point.Y + yChange] <= currentKey)
                                    {
                                         // Worked case: while level 8 is being drained, a neighbor
                                         // at 5 joins this queue and is written as 8, which fills
                                         // the pit to its spill height.
                                         queue.Enqueue(new Point<int>(point.X + xChange, point.Y + yChange));
                                    }
                                    else
                                    {
                                        // A higher neighbor waits in the map under its own
                                        // elevation. That key is above currentKey, so the cell
                                        // never lands in the bucket just removed.
                                        sdInsert(sd, gridSurface[point.X + xChange, point.Y + yChange], new Point<int>(point.X + xChange, point.Y + yChange));
                                    }

                                    //Increment the total amount of "locations/cells" in the Priority Queue
                                    maxCount++;
                           

                                }

                                //Add it to the visited
                                visited[(point.Y + yChange) * columnCount + point.X + xChange] = true;
                            }
                        }
                    }

                    // counter advances once per drained level, while maxCount starts at the seed
                    // count and grows with each newly found non-null neighbor.
                    if (100 * counter / maxCount > progress)
                    {
                        progress = 100 * counter / maxCount;
                        worker.ReportProgress(progress, "Flooding depressions...");
                    }
                    counter++;
                }

                progress = 0;
                // The filled grid reaches the completion handler through the event arguments.
                args.Result = grid;
            };
            ////////////////////////////////////The work is completed, do something with the result//////////////////////////////////////////////////////////////////

            worker.RunWorkerCompleted += (s, args) =>
            {
                // A newer run has replaced this worker, so this result is dropped.
                if (_worker != worker)
                {
                    return;
                }
                _worker = null;
                // After OnClosing the result is discarded instead of being drawn.
                if (_isClosing)
                {
                    return;
                }

                // The result copies the georeferencing and null value from the source, so it
                // overlays the same extent.
                var rasterstore = new RasterStore(RasterDataTypes.Double, "Filled Depressions")
                {
                    UTMNS = rasterStoreSurface.UTMNS,
                    UTMZone = rasterStoreSurface.UTMZone,
                    ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(),
                    Envelope = rasterStoreSurface.Envelope,
                    NullValue = nullValue
                };

                rasterstore.SetGrid((double[,])args.Result);
                data.ResultRasterStore = rasterstore;
                data.ResultBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors<RasterStore>(rasterstore);

                // Drawn under the same temporary name that Clear and the opacity handler use.
                MapControl.AddRasterData(DEPRESSIONSFILL_LAYER_NAME, data.ResultRasterStore.Envelope, data.ResultBitmap);
                MapControl.SetLayerOpacity(DEPRESSIONSFILL_LAYER_NAME, data.Opacity / 100.0);
            };
            ////////////////////////////////////Reporting the progress back to ProgressBar//////////////////////////////////////////////////////////////////

            worker.ProgressChanged += (s, args) =>
            {
            };

            // Starting a new run cancels the previous worker and takes its place, so only the
            // newest completion is used.
            if (_worker != null)
            {
                _worker.CancelAsync();
            }
            _worker = worker;
            worker.RunWorkerAsync();



        }

        public void OnClosing()
        {
            // Set before cancelling, so a run that still completes is discarded by the completion
            // handler.
            _isClosing = true;
            if (_worker != null)
            {
                _worker.CancelAsync();
            }
            Layer.BusyStatus.ShowBusyIndicator = false;
        }
    }
}
