/*
 * Drives the watersheds overlay on the map: each Update starts a background run that builds an
 * elevation raster from the active surfaces, smooths it, fills depressions, segments it into zones
 * and, when done, adds the zone raster to the map. Intermediate results are cached in fields in
 * pipeline order (source raster, smoothed grid, filtered raster, segmenter), and clearing one
 * makes the next run rebuild it and the stages after it. The worker works on local copies of these
 * caches, and only the completion handler of the most recently started worker writes them back.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlLayerManagement;
using ControlOverlays;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using System.Threading;

namespace ControlWatersheds
{
    public class WatershedsEditor : OverlayEditor
    {
        public const string WATERSHEDS_LAYER_NAME = "Watersheds Layer (Temporary)";

        /// <summary>
        /// Cache of the raster built from the active surfaces; null makes the next run rebuild it
        /// from the project layers.
        /// </summary>
        RasterStore _sourceRasterStore;
        RasterStore _filteredSourceRasterStore;
        /// <summary>
        /// The smoothed grid derived from the source raster, and the grid of the depression-filled
        /// raster derived from the smoothed one.
        /// </summary>
        double[,] _filteredSourceGrid, _smoothedSourceGrid;
        /// <summary>
        /// Set by OnClosing and read by Update and the completion handler; volatile makes each read
        /// see the latest write.
        /// </summary>
        volatile bool _isClosing;
        /// <summary>
        /// The most recently started worker; a completion handler whose worker is no longer this
        /// one drops its result.
        /// </summary>
        BackgroundWorker _worker;
        IWatershedSegmentation _segmenter;
        /// <summary>
        /// Held for the whole DoWork body, so runs started in quick succession execute one after
        /// another rather than at once.
        /// </summary>
        readonly object _cacheLock = new object();

        #region Constructors

        public WatershedsEditor(MapControl mapper, WatershedsData layer) : base(mapper, layer)
        {
        }
        #endregion
        #region Properties

        public RasterStore ResultRasterStore
        {
            get { return ((WatershedsData)Layer).ResultRasterStore; }
        }

        /// <summary>
        /// Cursor used when creating a new layer.
        /// </summary>
        public override MappingCursorType CreateCursor
        {
            get { return MappingCursorType.Default; }
        }

        /// <summary>
        /// Cursor used when editing an existing layer.
        /// </summary>
        public override MappingCursorType EditCursor
        {
            get { return MappingCursorType.Default; }
        }

        #endregion

        #region OverlayEditor Members

        /// <summary>
        /// Cause the Watershed overlay to generate.
        /// </summary>
        public override void Update()
        {
            // Update is called again when an earlier worker may still be running; only the latest
            // run shows its result.
            _isClosing = false;
            var layer = Layer as WatershedsData;
            // The old map layer and old results are removed before the new run starts, so nothing
            // stale is shown while it works.
            Clear();
            layer.ResultRasterStore = null;
            layer.ResultBitmap = null;

            double[,] watershedsGrid = null;
            // The worker uses copies of the caches; only the latest run stores them back.
            RasterStore sourceRasterStore = _sourceRasterStore;
            RasterStore filteredSourceRasterStore = _filteredSourceRasterStore;
            double[,] filteredSourceGrid = _filteredSourceGrid, smoothedSourceGrid = _smoothedSourceGrid;
            IWatershedSegmentation segmenter = _segmenter;
            var worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            layer.BusyStatus.ShowBusyIndicator = true;
            layer.BusyStatus.BusyIndicatorProgressValue = 0;
            DoWorkEventHandler work = (sender, e) =>
            {
                // No source raster cached: rebuild it and drop the smoothed grid, which forces
                // smoothing and depression filling to run again on the new data.
                if (sourceRasterStore == null)
                {
                    layer.BusyStatus.BusyIndicatorText = "Preprocessing elevations...";
                    filteredSourceRasterStore = null;
                    List<ElevationLayerVariables> activeSurfaces = layer.GetActiveRealSurfaces();
                    // Several active surfaces are merged into one; with none, sourceRasterStore
                    // stays null, no segmentation happens and the completion handler adds no map
                    // layer.
                    if (activeSurfaces.Count > 1)
                    {
                        var combinedSurfaceLayer = ElevationLayerVariables.CombineSurfaces(activeSurfaces);
                        sourceRasterStore = combinedSurfaceLayer.GridLayer.ToRasterStore("Serialized Grid");
                    }
                    else if (activeSurfaces.Count == 1)
                    {
                        sourceRasterStore = activeSurfaces[0].GridLayer.ToRasterStore("Serialized Grid");
                    }
                    smoothedSourceGrid = null;
                }

                if (sourceRasterStore != null)
                {
                    double nullValue = sourceRasterStore.NullValue;

                    if (smoothedSourceGrid == null)
                    {
                        var inGrid = sourceRasterStore.GetGrid();
                        // Each pass feeds the previous pass's output into Smooth, so 5 steps
                        // smooth the grid five times; zero steps uses the source grid as is.
                        if (layer.PreprocessingSmoothingSteps > 0)
                        {
                            layer.BusyStatus.BusyIndicatorText = "Smoothing elevations...";
                            for (var i = 0; i < layer.PreprocessingSmoothingSteps; i++)
                            {
                                inGrid = ElevationLayerVariables.Smooth(inGrid, nullValue, new CancellationToken());
                            }
                        }
                        smoothedSourceGrid = inGrid;
                        // A new smoothed grid makes the cached filtered raster stale, so it is
                        // cleared here to be rebuilt below.
                        filteredSourceRasterStore = null;
                    }

                    if (filteredSourceRasterStore == null)
                    {
                        layer.BusyStatus.BusyIndicatorText = "Filtering depressions...";
                        // The clone keeps the source's georeference and null value while its grid
                        // is replaced with the smoothed one before filling.
                        filteredSourceRasterStore = sourceRasterStore.Clone<RasterStore>();
                        filteredSourceRasterStore.SetGrid(smoothedSourceGrid);
                        filteredSourceRasterStore = FillDepressions(filteredSourceRasterStore, layer.FilterDepressions, layer.MinDepressionsDepth);
                        filteredSourceGrid = filteredSourceRasterStore.GetGrid();
                    }

                    layer.BusyStatus.BusyIndicatorText = "Creating watershed zones...";
                    // The segmenter instance is reused across runs until SegmentationMethod
                    // changes and the cached one is cleared.
                    if (segmenter == null)
                    {
                        switch (layer.SegmentationMethod)
                        {
                            case SegmentationMethods.Immersion:
                                segmenter = new WatershedsImmersion();
                                break;
                            case SegmentationMethods.Rainfall:
                                segmenter = new WatershedsRainfall();
                                break;
                            case SegmentationMethods.Solneto:
                                segmenter = new WatershedsSolneto();
                                break;
                        }
                    }

                    // Segmentation itself reruns on every Update, on the filtered grid, with the
                    // source raster's null value.
                    watershedsGrid = segmenter.GetWatersheds(filteredSourceGrid, sourceRasterStore.NullValue);
                }
            };
            // One worker at a time, since a cached segmenter is not safe to share between threads.
            worker.DoWork += (s, a) => { lock (_cacheLock) work(s, a); };

            // BackgroundWorker raises this through the synchronization context captured by
            // RunWorkerAsync, which for a WPF window is its UI thread, so the field writes and map
            // calls below happen outside the worker.
            worker.RunWorkerCompleted += (sender, e) =>
            {
                // A newer run has started, so this result and its caches are outdated.
                if (_worker != worker)
                    return;
                layer.BusyStatus.ShowBusyIndicator = false;
                _worker = null;
                // Caches are written back before the closing and empty-result checks, so a run
                // whose result is not shown still keeps its work for the next Update.
                _sourceRasterStore = sourceRasterStore;
                _filteredSourceRasterStore = filteredSourceRasterStore;
                _filteredSourceGrid = filteredSourceGrid;
                _smoothedSourceGrid = smoothedSourceGrid;
                _segmenter = segmenter;
                if (_isClosing)
                    return;
                if (watershedsGrid == null)
                    return;

                // The zone raster copies projection zone, envelope and null value from the source
                // raster so it lines up with the elevation data on the map.
                RasterStore watershedsRasterStore = new RasterStore(RasterDataTypes.Int32, "Watersheds (temp)");
                watershedsRasterStore.UTMNS = sourceRasterStore.UTMNS;
                watershedsRasterStore.UTMZone = sourceRasterStore.UTMZone;
                watershedsRasterStore.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
                watershedsRasterStore.Envelope = sourceRasterStore.Envelope;
                watershedsRasterStore.NullValue = sourceRasterStore.NullValue;
                watershedsRasterStore.SetGrid(watershedsGrid);
                layer.ResultRasterStore = watershedsRasterStore;
                layer.ResultBitmap = watershedsRasterStore.CreateBitmapUsingContinuousColors();

                MapControl.AddRasterData(WATERSHEDS_LAYER_NAME, layer.ResultRasterStore.Envelope, layer.ResultBitmap);

                MapControl.SetLayerOpacity(WATERSHEDS_LAYER_NAME, layer.Opacity / 100);
            };
            // Recorded before the worker starts, so its completion handler sees itself as the
            // latest run unless Update is called again first.
            _worker = worker;
            worker.RunWorkerAsync();

        }

        /// <summary>
        /// Does nothing once closing. When surfaces changed, clearing the source raster also makes
        /// the worker drop the smoothed grid, so every stage is rebuilt.
        /// </summary>
        public void Update(bool surfacesChanged)
        {
            if (_isClosing) return;
            if (surfacesChanged)
            {
                _sourceRasterStore = null;
                _filteredSourceRasterStore = null;
            }

            Update();
        }

        /// <summary>
        /// Clear the Watershed overlay from the map.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteRasterLayer(WATERSHEDS_LAYER_NAME);
        }


        /// <summary>
        /// Updates the overlay when a layer property that affects it changes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var layer = Layer as WatershedsData;
            base.OnLayerPropertyChanged(sender, args);
            // Each setting clears only the cache it affects; for example, a new
            // MinDepressionsDepth keeps the source raster and smoothed grid and reruns only
            // filling and segmentation.
            switch (args.PropertyName)
            {
                case "FilterDepressions":
                    {
                        _filteredSourceRasterStore = null;
                        Update();
                        break;
                    }
                case "MinDepressionsDepth":
                    {
                        _filteredSourceRasterStore = null;
                        Update();
                        break;
                    }
                case "PreprocessingSmoothingSteps":
                    {
                        // Clearing the smoothed grid makes the worker also clear the filtered
                        // raster after smoothing again.
                        _smoothedSourceGrid = null;
                        Update();
                        break;
                    }
                case "SegmentationMethod":
                    {
                        _segmenter = null;
                        Update();
                        break;
                    }
                case "Opacity":
                    {
                        // Opacity only updates the existing map layer; the percentage is divided
                        // by 100 for SetLayerOpacity.
                        MapControl.SetLayerOpacity(WATERSHEDS_LAYER_NAME, layer.Opacity / 100);
                        break;
                    }
                default:
                    break;
            }
        }


#endregion

        /// <summary>
        /// Provide a custom control window for user to provide variables.
        /// </summary>
        /// <returns></returns>
        public override Window CreateControlWindow()
        {
            return new WindowWatersheds() { DataContext = Layer, Owner = ParentWindow };
        }

        public void OnClosing()
        {
            // The flag stops any completing run from adding its layer; CancelAsync only sets the
            // worker's cancellation request.
            _isClosing = true;
            if (_worker != null)
                _worker.CancelAsync();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }

        /// <summary>
        /// Fills depressions with a priority flood: cells on the raster edge or next to null cells
        /// seed a height-ordered boundary, the lowest pending height is expanded first, and every
        /// cell reached from it is raised to at least that height. A final pass keeps a raised
        /// height only where it exceeds the original by more than the depth limit, and the result
        /// is returned as a new raster with the input's georeference.
        /// </summary>
        public static RasterStore FillDepressions(RasterStore rasterStoreSurface, bool limitDepressions, double minimumDepressionDepth)
        {
            var inGrid = rasterStoreSurface.GetGrid();
            int cols = rasterStoreSurface.ColumnCount;
            int rows = rasterStoreSurface.RowCount;
            var nullValue = rasterStoreSurface.NullValue;
            // Cells never reached by the flood, including all null cells, keep the null value.
            var outGrid = GridHelpers.InitializeGridWithValue(cols, rows, nullValue);
            // A cell counts as visited once it is queued or known to be null; the bit index is row
            // * cols + column, while the grids are indexed [column, row].
            BitArray visited = new BitArray(cols * rows);
            // Maps each height to the queue of cells waiting at that height; the sorted keys make
            // Keys.First() the lowest pending height.
            SortedDictionary<double, Queue<Point<int>>> boundary = new SortedDictionary<double, Queue<Point<int>>>();

            for (var c = 0; c < cols; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    // Edge cells and cells beside a null cell are where filling starts, each
                    // entering the boundary at its own height.
                    if ((c == 0 || r == 0 || c == cols - 1 || r == rows - 1) && inGrid[c, r] != nullValue)
                    {
                        // all cells that touch the border of the raster are considered boundary
                        sdInsert(boundary, inGrid[c, r], new Point<int>(c, r));
                        visited[r * cols + c] = true;
                    }
                    else if (inGrid[c, r] == nullValue)
                    {
                        visited[r * cols + c] = true;
                        // ignore
                    }
                    else if (GridHelpers.GridTouchesANullValueCell(inGrid, cols, rows, c, r, nullValue))
                    {
                        // all cells that touch a null value cell (considered void) are boundary cells.
                        sdInsert(boundary, inGrid[c, r], new Point<int>(c, r));
                        visited[r * cols + c] = true;
                    }
                }
            }
            while (boundary.Count > 0)
            {
                // Takes the whole queue for the lowest height and removes its key; cells added to
                // this queue while it drains are handled in the same inner loop.
                var firstKey = boundary.Keys.First();
                var firstList = boundary[firstKey];
                boundary.Remove(firstKey);
                while (firstList.Count > 0)
                {
                    var current = firstList.Dequeue();
                    var currentHeight = firstKey;
                    // Every cell from this queue gets the queue's key as its height, not its own:
                    // a pit of height 3 reached from a rim of 5 is written as 5.
                    outGrid[current.X, current.Y] = currentHeight;
                    // The outer offset is added to the column (X) and the inner one to the row
                    // (Y); the centre cell itself is skipped.
                    for (int nbrY = -1; nbrY <= 1; nbrY++)
                    {
                        if (current.X + nbrY >= 0 && current.X + nbrY < cols)
                        {
                            for (int nbrX = -1; nbrX <= 1; nbrX++)
                            {
                                if (current.Y + nbrX >= 0 && current.Y + nbrX < rows)
                                {
                                    if (nbrY != 0 || nbrX != 0)
                                    {
                                        if (!visited[(current.Y + nbrX) * cols + current.X + nbrY])
                                        {
                                            if (inGrid[current.X + nbrY, current.Y + nbrX] != nullValue)
                                            {
                                                // Neighbours no higher than the current level join
                                                // this queue and are raised to it; higher ones wait
                                                // in the boundary at their own height, which is
                                                // always above firstKey, so the removed key is never
                                                // recreated.
                                                if (inGrid[current.X + nbrY, current.Y + nbrX] <= currentHeight)
                                                {
                                                    firstList.Enqueue(new Point<int>(current.X + nbrY, current.Y + nbrX));
                                                }
                                                else
                                                {
                                                    sdInsert(boundary, inGrid[current.X + nbrY, current.Y + nbrX], new Point<int>(current.X + nbrY, current.Y + nbrX));
                                                }
                                            }
                                            // Marked even when null, so each neighbour is examined
                                            // at most once.
                                            visited[(current.Y + nbrX) * cols + current.X + nbrY] = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // With limitDepressions false the limit is 0, so any raised cell keeps its fill. With
            // a limit of 0.1, a cell filled from 10.0 to 10.3 keeps 10.3, while one filled from
            // 10.25 to 10.3 goes back to 10.25; the test is made per cell.
            var minHeight = limitDepressions ? minimumDepressionDepth : 0;
            for (var c = 0; c < cols; c++)
            {
                for (var r = 0; r < rows; r++)
                {
                    if (outGrid[c, r] != nullValue &&
                        ((outGrid[c, r] - inGrid[c, r]) <= minHeight))
                        outGrid[c, r] = inGrid[c, r];
                }
            }
            // The result copies projection zone, envelope and null value from the input and uses
            // the currently selected color table.
            RasterStore rasterStoreResult = new RasterStore(RasterDataTypes.Int32, "FilledDepressions");
            rasterStoreResult.UTMNS = rasterStoreSurface.UTMNS;
            rasterStoreResult.UTMZone = rasterStoreSurface.UTMZone;
            rasterStoreResult.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
            rasterStoreResult.Envelope = rasterStoreSurface.Envelope;
            rasterStoreResult.NullValue = nullValue;
            rasterStoreResult.SetGrid(outGrid);
            return rasterStoreResult;
        }

        /// <summary>
        /// Appends the point to the queue for its height, creating that queue the first time the
        /// height appears; cells of equal height share one queue.
        /// </summary>
        private static void sdInsert(SortedDictionary<double, Queue<Point<int>>> sd, double key, Point<int> point)
        {
            if (!sd.ContainsKey(key))
            {
                sd.Add(key, new Queue<Point<int>>());
            }
            sd[key].Enqueue(point);
        }
    }
}
