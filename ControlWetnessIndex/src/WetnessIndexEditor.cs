using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using Mapper.HelperCode;
using System;
using System.ComponentModel;
using System.Windows;

namespace ControlWetnessIndex
{
    public class WetnessIndexEditor : OverlayEditor
    {
        public const string WETNESS_INDEX_LAYER_NAME            = "Wetness Index Layer (Temporary)";

        /// <summary>
        /// The source grid and the smoothed grid are cached between runs, so that changing only the
        /// output type skips surface combining and smoothing.
        /// </summary>
        private RasterStore _sourceRasterStore;
        private double[,] _sourceGrid;

        private double[,] _smoothedSourceGrid;
        private volatile bool _isClosing;
        private BackgroundWorker _worker = null;


        /// <summary>
        /// Constructor for the wetness index layer editor
        /// </summary>
        /// <param name="mapper"></param>
        /// <param name="layer"></param>
        public WetnessIndexEditor(MapControl mapper, WetnessIndexData layer)
            : base(mapper, layer)
        {
        }


        //
        // Properties
        //
        public RasterStore ResultRasterStore => (Layer as WetnessIndexData).ResultRasterStore;



        public override MappingCursorType CreateCursor {
            get { return MappingCursorType.Default; }
        }

        public override MappingCursorType EditCursor {
            get { return MappingCursorType.Default; }
        }


        /// <summary>
        /// Edits the hillslope wetness layer based on the desired function.
        /// </summary>
        public override void Update()
        {
            // Clears a close flag left by an earlier session so that this run's result can be
            // shown.
            _isClosing = false;

            var layer = Layer as WetnessIndexData;
            // Removes the previous overlay before the new run starts, so a stale result is never
            // shown next to a newer setting.
            Clear();
            layer.ResultRasterStore = null;
            layer.ResultBitmap = null;

            // Wetness grid that will be made
            double[,] wetness = null;
            // The worker reads and fills its own copies of the cached grids; only the completion of
            // the latest run stores them back, on this thread, so a newer run never shares them.
            var sourceRasterStore = _sourceRasterStore;
            var sourceGrid = _sourceGrid;
            var smoothedSourceGrid = _smoothedSourceGrid;

            // Worker for running the script in the background
            BackgroundWorker worker = new BackgroundWorker {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };

            layer.BusyStatus.ShowBusyIndicator = true;
            layer.BusyStatus.BusyIndicatorProgressValue = 0;

            // Begin worker
            worker.DoWork += new DoWorkEventHandler((object sender, DoWorkEventArgs e) => {


                // Get real surfaces selected for overlay
                if (sourceRasterStore == null) {
                    layer.BusyStatus.BusyIndicatorText = "Preprocessing elevations...";

                    var activeRealSurfaces = layer.GetActiveRealSurfaces();
                    if (activeRealSurfaces.Count > 1) {
                        var source = ElevationLayerVariables.CombineSurfaces(activeRealSurfaces);
                        sourceRasterStore = source.GridLayer.ToRasterStore("Serialized Grid");
                    }
                    else if (activeRealSurfaces.Count == 1) {
                        sourceRasterStore = activeRealSurfaces[0].GridLayer.ToRasterStore("Serialized Grid");
                    }
                    sourceGrid = sourceRasterStore?.GetGrid();
                    // A new source makes any cached smoothing invalid.
                    smoothedSourceGrid = null;
                }
                if (sourceRasterStore == null) {
                    return;
                }

                if (smoothedSourceGrid == null) {

                    // Smoothing steps to reduce edge effects
                    var tempGrid = sourceGrid;
                    if (layer.PreprocessingSmoothingSteps > 0) {
                        layer.BusyStatus.BusyIndicatorText = "Smoothing elevations...";
                        for (var j = 0; j < layer.PreprocessingSmoothingSteps; j++) {
                            // Each pass feeds its result into the next; with 0 steps the
                            // unsmoothed source is used directly.
                            tempGrid = ElevationLayerVariables.Smooth(tempGrid, sourceRasterStore.NullValue, new System.Threading.CancellationToken());
                        }
                    }
                    smoothedSourceGrid = tempGrid;

                }

                // The depression filter is not applied here, so the smoothed grid goes straight to
                // the calculation.
                var filteredSourceGrid = smoothedSourceGrid;

                layer.BusyStatus.BusyIndicatorText = "Creating hillslope wetness index...";

                // Set the wetness grid to be shown based on the selected output
                switch (layer.WetnessOutput) {
                case WetnessOutputs.WetnessIndex:
                    wetness = WetnessIndex.GetWetnessIndex(filteredSourceGrid, sourceRasterStore.NullValue, false);
                    break;
                case WetnessOutputs.Slope:
                    wetness = ElevationLayerVariables.GetSlopeGrid(
                                        filteredSourceGrid,
                                        sourceRasterStore.NullValue,
                                        null,
                                        sourceRasterStore.CellWidth,
                                        double.MinValue,
                                        double.MaxValue,
                                        RangeClipMode.ClipExternal);
                    break;
                case WetnessOutputs.MaxSlopeDirection:
                    wetness = ElevationLayerVariables.GetMaxSlopeDirectionsGrid(
                                        filteredSourceGrid, 
                                        sourceRasterStore.NullValue);
                    break;
                case WetnessOutputs.CatchmentArea:
                    wetness = WetnessIndex.GetWetnessIndex(filteredSourceGrid, sourceRasterStore.NullValue, true);
                    break;
                }

            });


            // Run when complete
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((object sender, RunWorkerCompletedEventArgs e) => {
                if (_worker != worker)
                    return;
                layer.BusyStatus.ShowBusyIndicator = false;

                _worker = null;
                _sourceRasterStore = sourceRasterStore;
                _sourceGrid = sourceGrid;
                _smoothedSourceGrid = smoothedSourceGrid;
                // A result that arrives after the window has begun closing is thrown away rather
                // than drawn onto the map.
                if (_isClosing)
                    return;
                if (wetness == null)
                    return;

                // Copies zone, envelope and null value from the source so the overlay lines up
                // with it.
                RasterStore store = new RasterStore(RasterDataTypes.Single, "Wetness index (temp)") {
                    UTMNS = _sourceRasterStore.UTMNS,
                    UTMZone = _sourceRasterStore.UTMZone,
                    ContinuousColorTable = ColorTablesLib.DefaultGreyScaleContinuousColorTable(),
                    ColorTableList = null,
                    Envelope = _sourceRasterStore.Envelope,
                    NullValue = _sourceRasterStore.NullValue
                };
                store.SetGrid(wetness);
                layer.ResultRasterStore = store;

                layer.ResultBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors(layer.ResultRasterStore);
                MapControl.AddRasterData(WETNESS_INDEX_LAYER_NAME, layer.ResultRasterStore.Envelope, layer.ResultBitmap);
                MapControl.SetLayerOpacity(WETNESS_INDEX_LAYER_NAME, layer.Opacity / 100.0);
            });


            // Save worker as the instance variable worker
            if (_worker != null)
                _worker.CancelAsync();
            _worker = worker;

            // Run the background worker
            worker.RunWorkerAsync();
        }


        /// <summary>
        /// Updates the wetness index raster if the underlying detail layers have changed
        /// </summary>
        /// <param name="surfacesChanged">flag indicating that detail surface IsActive property
        /// has changed on one or more layers</param>
        public void Update(bool surfacesChanged)
        {
            if (_isClosing)
                return;
            // Active surfaces changed, so all three cached grids are dropped to force a full
            // rebuild.
            if (surfacesChanged) {
                _sourceRasterStore = null;
                _sourceGrid = null;
                _smoothedSourceGrid = null;
            }
            // The current worker is only asked to cancel and runs on, but on its own copies of
            // the caches.
            Update();
        }


        /// <summary>
        /// Deletes the raster layer created in update
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteRasterLayer(WETNESS_INDEX_LAYER_NAME);
        }


        /// <summary>
        /// Updates the layer based on the given property
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var layer = Layer as WetnessIndexData;
            base.OnLayerPropertyChanged(sender, args);

            switch (args.PropertyName) {
            // Only the opacity is changed; no recalculation is needed.
            case nameof(layer.Opacity):
                MapControl.SetLayerOpacity(WETNESS_INDEX_LAYER_NAME, layer.Opacity / 100.0);
                break;
            case nameof(layer.PreprocessingSmoothingSteps):
                // The source stays cached, but it will be smoothed again.
                _smoothedSourceGrid = null;
                Update();
                break;
            case nameof(layer.WetnessOutput):
                Update();
                break;
            }
        }



        /// <summary>
        /// Creates a new window for the wetness index editor
        /// </summary>
        /// <returns></returns>
        public override Window CreateControlWindow()
        {
            return new WindowWetnessIndex() {
                DataContext = Layer,
                Owner = ParentWindow
            };
        }


        /// <summary>
        /// Carries out what happens when the window is closing
        /// </summary>
        public void OnClosing()
        {
            // This must be set before cancelling so that RunWorkerCompleted skips drawing the map.
            _isClosing = true;
            if (_worker != null)
                _worker.CancelAsync();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }


    }


}
