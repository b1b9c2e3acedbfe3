/*
 * Computes a temporary wetting-front overlay for a WettingFrontData layer. The active real
 * surfaces are merged into a source raster and cached in _sourceRasterStore, and that step also
 * sets the layer's elevation range. A BackgroundWorker then marks each cell at or below the
 * elevation (at or above when Reversed), and the marked cells give the submerged area. On
 * completion the map layer is replaced and the raster, bitmap and area are stored on the data.
 * Elevation and Reversed changes rerun the calculation, and Update(true) rebuilds the cache.
 * _worker and _isClosing decide whether a finished run may touch the map.
 */
using CommonLib.HelperCode;
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using Mapper.HelperCode;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ControlWettingFront
{
    public class WettingFrontEditor : OverlayEditor
    {
        /// <summary>
        /// Name of the map layer this editor owns; Clear and each applied result delete it by this
        /// name before anything is re-added.
        /// </summary>
        public const string WETTING_FRONT_LAYER_NAME = "Wetting Front Layer (Temporary)";

        /// <summary>
        /// Reused across elevation and Reversed changes, so only Update(true) or an empty start
        /// makes Update rebuild it.
        /// </summary>
        private RasterStore _sourceRasterStore;

        /// <summary>
        /// Set by OnClosing and read by the completion handler on the UI thread; Update resets it
        /// to false, so a later Update applies results again.
        /// </summary>
        private volatile bool _isClosing;
        /// <summary>
        /// Newest worker started; completions from any other worker are ignored.
        /// </summary>
        private BackgroundWorker _worker;

        public WettingFrontEditor(MapControl mapper, WettingFrontData layer)
            : base(mapper, layer)
        { }

        public override MappingCursorType CreateCursor
        {
            get { return MappingCursorType.Default; }
        }
        public override MappingCursorType EditCursor
        {
            get { return MappingCursorType.Default; }
        }

        public override void Update()
        {
            _isClosing = false;

            var data = Layer as WettingFrontData;

            // The elevation range is recomputed only here, when the cache is rebuilt. Several
            // surfaces are merged with CombineSurfaces. With no active surfaces the cache stays
            // null, and the branch below removes the layer and the stored results.
            if (_sourceRasterStore == null)
            {
                var surfaces = updateSurfacesRange();

                if (surfaces.Count > 1)
                {
                    var combinedRasterLayer = ElevationLayerVariables.CombineSurfaces(surfaces);

                    _sourceRasterStore = combinedRasterLayer.GridLayer.ToRasterStore("Serialized Grid");
                }
                else if (surfaces.Count == 1)
                {
                    _sourceRasterStore = surfaces[0].GridLayer.ToRasterStore("Serialized Grid");
                }
            }

            if (_sourceRasterStore != null)
                createWettingFront(_sourceRasterStore, data.WettingFrontElevation, data.Reversed);
            else
            {
                Clear();

                data.ResultRasterStore = null;
                data.ResultBitmap = null;
            }
        }

        /// <summary>
        /// Pass true when the active surfaces have changed, so the cached source and the elevation
        /// range are rebuilt before recalculating.
        /// </summary>
        public void Update(bool surfacesChanged)
        {
            if (surfacesChanged)
                _sourceRasterStore = null;

            Update();
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(WETTING_FRONT_LAYER_NAME);
        }

        #region event handling

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

            var data = Layer as WettingFrontData;

            switch (args.PropertyName)
            {
                // Elevation and Reversed changes recompute the whole front, while an opacity
                // change only rescales the existing layer; for example, 75 becomes 0.75.
                case "WettingFrontElevation":
                    Update();
                    break;

                case "TemporaryOpacity":
                    MapControl.SetLayerOpacity(WETTING_FRONT_LAYER_NAME, data.TemporaryOpacity / 100);
                    break;

                case "Reversed":
                    Update();
                    break;

                default:
                    break;
            }
        }

        #endregion

        /// <summary>
        /// The window gets the layer as its DataContext, and through the layer's Editor it finds
        /// this editor again.
        /// </summary>
        public override Window CreateControlWindow()
        {
            return new WindowWettingFront()
            {
                DataContext = Layer,
                Owner = ParentWindow
            };
        }

        #region private methods

        private List<ElevationLayerVariables> updateSurfacesRange()
        {
            var data = Layer as WettingFrontData;

            List<ElevationLayerVariables> surfaces = data.GetActiveRealSurfaces();

            // determine the surface minimum and maximum range
            if (surfaces.Count > 0)
            {
                // Starting from the opposite extremes lets the first surface set both bounds;
                // surfaces spanning 10–40 and 25–60 give a range of 10 to 60. With no surfaces,
                // the data's range is left as it was.
                double minimum = double.MaxValue;
                double maximum = double.MinValue;

                foreach (var surface in surfaces)
                {
                    if (surface.GridLayer.Stats.Maximum > maximum)
                        maximum = surface.GridLayer.Stats.Maximum;
                    if (surface.GridLayer.Stats.Minimum < minimum)
                        minimum = surface.GridLayer.Stats.Minimum;
                }
                
                // The minimum is assigned before the maximum, and each setter may pull
                // WettingFrontElevation inside the new bounds.
                data.ElevationMinimum = minimum;
                data.ElevationMaximum = maximum;
            }


            return surfaces;
        }

        private void createWettingFront(RasterStore sourceSurface, double elevation, bool reversed)
        {
            var data = Layer as WettingFrontData;


            // The worker rewrites this copy's grid and color tables, so sourceSurface itself is
            // never modified and can be reused for the next run.
            RasterStore surface = RasterMorphs.Clone<RasterStore>(sourceSurface);

            BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };

            worker.DoWork += (s, args) =>
            {
                int progress = 0;

                int columnCount = surface.ColumnCount;
                int rowCount = surface.RowCount;
                int totalCellCount = rowCount * columnCount;
                double noDataValue = surface.NullValue;
                double[,] grid = surface.GetGrid();

                // Every cell starts at 255 and submerged cells become 1, so no-data cells and dry
                // cells keep 255.
                double[,] gridNew = GridHelpers.InitializeGridWithValue<double>(columnCount, rowCount, 255);
                
                int submergedPixels = 0;
                int processedCount = 0;

                // Columns run in parallel, so the shared counters are updated with Interlocked.
                Parallel.For(0, columnCount, (x) =>
                {
                    // skip the no data cells
                    for (int y = 0; y < rowCount; y++)
                    {
                        // No-data cells are never counted as submerged. Reversed flips the test
                        // from at-or-below to at-or-above the elevation.
                        if (grid[x, y] != noDataValue)
                        {
                            // make the pixel color black if the it's elevation is within the wetting front
                            if (reversed ? grid[x, y] >= elevation : grid[x, y] <= elevation)
                            {
                                gridNew[x, y] = 1;

                                Interlocked.Increment(ref submergedPixels);
                            }
                        }
                        Interlocked.Increment(ref processedCount);
                    }

                    // Progress counts processed cells across all columns; in a 200 by 100 grid,
                    // 5,000 processed cells report 25.
                    int currentProgress = 100 * processedCount / totalCellCount;
                    if (currentProgress > progress)
                    {
                        progress = currentProgress;
                        worker.ReportProgress(progress, "Calculating submerged region...");
                    }
                });

                surface.RasterDataType = RasterDataTypes.Int32;
                surface.SetGrid(gridNew);
                surface.ColorTableList = null;
                surface.ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable();

                // The submerged cell count times the area of one cell; 1,200 cells of 2 by 2 give
                // 4,800.
                var submergedArea = submergedPixels * surface.CellWidth * surface.CellHeight;

                args.Result = Tuple.Create(submergedArea, surface);
            };

            worker.RunWorkerCompleted += (s, args) =>
            {
                // A run superseded by a newer calculation leaves the map and data untouched.
                if (!ReferenceEquals(_worker, worker))
                    return;

                // This is the newest run and it has finished, so no worker is pending and
                // OnClosing has nothing to cancel.
                _worker = null;

                // A closing window or a failed DoWork leaves the previous layer and stored results
                // in place.
                if (_isClosing || args.Error != null)
                    return;

                Tuple<double, RasterStore> tuple = (Tuple<double, RasterStore>)args.Result;

                // delete old permanent surface (if it exists) and add it in a more traditional form (discrete color balls)
                MapControl.DeleteRasterLayer(WETTING_FRONT_LAYER_NAME);

                RasterStore result = tuple.Item2;
                result.ColorTableList = null;
                result.ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable();

                data.ResultRasterStore = result;
                // This same bitmap is what the map shows and what the window later uses as the
                // saved layer's ElevationBitmap.
                data.ResultBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors<RasterStore>(result);
                MapControl.AddRasterData(WETTING_FRONT_LAYER_NAME, result.Envelope, data.ResultBitmap);

                MapControl.SetLayerOpacity(WETTING_FRONT_LAYER_NAME, data.TemporaryOpacity / 100);

                data.SubmergedArea = tuple.Item1;
            };

            worker.ProgressChanged += (s, args) =>
            {
            };

            // Stored before the worker starts, so the completion handler's identity check already
            // sees this worker.
            _worker = worker;
            worker.RunWorkerAsync();
        }

        #endregion

        #region WettingFrontEditor Members

        /// <summary>
        /// Called from the window's Closing event. Because of _isClosing, a completion arriving
        /// after this call leaves the map and the data untouched.
        /// </summary>
        public void OnClosing()
        {
            _isClosing = true;

            if (_worker != null)
                _worker.CancelAsync();

            Layer.BusyStatus.ShowBusyIndicator = false;
        }
        #endregion

    }
}
