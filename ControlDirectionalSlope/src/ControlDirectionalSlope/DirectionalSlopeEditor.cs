using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using Mapper;
using MapLib;
using Mapper.HelperCode;
using ControlOverlays;
using ControlLayerManagement.Models;
using SurfaceLib;
using SurfaceLib.HelperCode;
using ControlLayerManagement.Commands;

namespace ControlDirectionalSlope
{
    /// <summary>
    /// Overlay editor class responsible for handling a directional slope overlay view.
    /// </summary>
    public class DirectionalSlopeEditor : OverlayEditor
    {

        #region Private fields

        /// <summary>
        /// Name of the temporary slope layer on the map.
        /// </summary>
        public const string SLOPE_LAYER_NAME = "Directional Slope Layer (Temporary)";

        /// <summary>
        /// Source surface.
        /// </summary>
        private ElevationLayerVariables _sourceLayer;

        /// <summary>
        /// Grid array of source elevations, raw or combined with other surfaces.
        /// </summary>
        private double[,] _sourceGrid;

        /// <summary>
        /// Source grid smoothed prior to the calculations.
        /// </summary>
        private double[,] _smoothedSourceGrid;

        /// <summary>
        /// Whether the parent window is closing.
        /// </summary>
        private volatile bool _isClosing;

        /// <summary>
        /// Background worker.
        /// </summary>
        private BackgroundWorker _worker;

        /// <summary>
        /// Helper object, providing services for converting an elevation surface to a directional slope surface.
        /// </summary>
        private ElevationGridToDirectionalSlope _e2d;
        #endregion


        #region Constructors

        public DirectionalSlopeEditor(MapControl mapper, DirectionalSlopeData layer )
            : base( mapper, layer )
        {
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Resulting slope surface, or null if not yet created.
        /// </summary>
        public RasterStore ResultRasterStore
        {
            get { return ((DirectionalSlopeData)Layer).ResultRasterStore; }
        }

        /// <summary>
        /// Not supported on overlay editor.
        /// </summary>
        public override MappingCursorType CreateCursor
        {
            get { return MappingCursorType.Default; }
        }

        /// <summary>
        /// Not supported on overlay editor.
        /// </summary>
        public override MappingCursorType EditCursor
        {
            get { return MappingCursorType.Default; }
        }

        #endregion


        #region Public methods

        /// <summary>
        /// Calculate the directional slope from the combined active real surfaces.
        /// </summary>
        public override void Update()
        {
            // Clears the closing flag so a new run is allowed after an earlier close or cancel.
            _isClosing = false;

            var layer = Layer as DirectionalSlopeData;
            Clear();

            // Drops the earlier result before the new run, so the window never adds a stale slope
            // surface while this run is in progress.
            layer.ResultRasterStore = null;
            layer.ResultBitmap = null;

            BackgroundWorker worker = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            layer.BusyStatus.ShowBusyIndicator = true;
            layer.BusyStatus.BusyIndicatorProgressValue = 0;

            // Main calculation, in separate thread.
            worker.DoWork +=
                (sender, e) =>
                {
                    // The combined source surface is cached between runs. It is rebuilt only when
                    // it is null, that is on the first run or after Update(true) resets it.
                    if (_sourceLayer == null)
                    {
                        layer.BusyStatus.BusyIndicatorText = "Preprocessing elevations...";
                        var surfacesToProcess = layer.GetActiveRealSurfaces();

                        if (surfacesToProcess.Count > 1)
                        {
                            // Several active surfaces are merged into one source. A single surface
                            // is used directly, and none leaves the source null.
                            _sourceLayer = ElevationLayerVariables.CombineSurfaces(surfacesToProcess);
                        }
                        else if (surfacesToProcess.Count == 1)
                        {
                            _sourceLayer = surfacesToProcess[0];
                        }

                        if (_sourceLayer == null)
                        {
                            // No source layer: we are finished.
                            return;
                        }

                        // Any new source makes the cached smoothed grid invalid, so the smoothing
                        // step below runs again.
                        _sourceGrid = _sourceLayer.GridLayer.Grid;
                        _smoothedSourceGrid = null;
                    }

                    // The smoothed grid is null after a source change or a change of the smoothing
                    // count. Otherwise the cached grid is reused and smoothing is skipped.
                    if (_smoothedSourceGrid == null)
                    { 
                        double[,] processedGrid = _sourceGrid;

                        // Smooth the source surface
                        if (layer.PreprocessingSmoothingSteps > 0)
                        {
                            layer.BusyStatus.BusyIndicatorText = "Smoothing elevations...";

                            // Each pass smooths the output of the pass before, so three steps mean
                            // three passes in a row. The token passed in is never cancelled, so
                            // the passes cannot be interrupted.
                            for (int i = 0; i < layer.PreprocessingSmoothingSteps; i++)
                            {
                                processedGrid = ElevationLayerVariables.Smooth(processedGrid, 
                                                                               _sourceLayer.GridLayer.NullValue, 
                                                                               new System.Threading.CancellationToken());
                            }
                        }

                        _smoothedSourceGrid = processedGrid;
                    }
                };

            // Callback when calculation is finished, back in UI thread.
            worker.RunWorkerCompleted +=
                (sender, e) =>
                {
                    // Runs on the UI thread. The slope calculation is started from here, so it
                    // begins on the UI thread and not on the worker.
                    // A run superseded by a newer Update leaves the calculation to that run.
                    if (_worker != worker)
                        return;
                    _worker = null;

                    // Stops if the window closed while the worker was running, or if no active
                    // surface was found.
                    if (_isClosing || _sourceLayer == null)
                    {
                        layer.BusyStatus.ShowBusyIndicator = false;
                        return;
                    }

                    calculate();
                };

            // Run the background worker to calculate the resulting slope surface.
            _worker = worker;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Calculate the slope surface.
        /// </summary>
        private void calculate()
        {
            var layer = Layer as DirectionalSlopeData;

            layer.BusyStatus.BusyIndicatorText = "Calculating slopes...";

            double[,] directionalSlope = null;

            _e2d = new ElevationGridToDirectionalSlope(_smoothedSourceGrid, _sourceLayer.GridLayer.NullValue, _sourceLayer.GridLayer.PixelSize);

            // Slope processing is done. Render the output.
            _e2d.ProcessingCompletededEvent += (sender2, args) =>
            {
                // Turns off the busy indicator before the early returns below, so it never stays
                // on after processing ends.
                layer.BusyStatus.ShowBusyIndicator = false;

                if (_isClosing) return;

                directionalSlope = _e2d.DirectionalSlopeGrid;

                if (directionalSlope == null) return;

                // The slope raster takes its envelope, UTM zone and null value from the source
                // grid, so it overlays the source exactly.
                var slopeSurfaceArray = new RasterStore(RasterDataTypes.Single, "DirectionalSlopeLayer")
                { Envelope = _sourceLayer.GridLayer.Envelope,
                  UTMNS = _sourceLayer.GridLayer.UtmNS,
                  UTMZone = _sourceLayer.GridLayer.UtmZone,
                  // Add colors, display slope points on visible layers
                  ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable(),
                  NullValue = _sourceLayer.GridLayer.NullValue};

                slopeSurfaceArray.SetGrid(directionalSlope);

                layer.ResultRasterStore = slopeSurfaceArray;

                // Display as a bitmap overlay
                layer.ResultBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors(layer.ResultRasterStore);

                MapControl.AddRasterData(SLOPE_LAYER_NAME, layer.ResultRasterStore.Envelope, layer.ResultBitmap);
                // Opacity on the layer runs from 0 to 100 and the map expects 0 to 1. For example,
                // 60 becomes 0.6.
                MapControl.SetLayerOpacity(SLOPE_LAYER_NAME, (double)layer.Opacity / 100);
            };

            // Starts the slope calculation. The result comes back through the completion handler
            // attached above.
            _e2d.CreateSlopeSurface(layer.SlopeDirection, "m", layer.BackSlopesNegative);
        }

        /// <summary>
        /// Create the overlay from the active layers.
        /// </summary>
        public void Update( bool surfacesChanged )
        {
            if (_isClosing) return;

            // Only a change in the set of surfaces discards the cached combined source.
            // Parameter-only updates reuse it.
            if (surfacesChanged)
            {
                // We need to recalculate the combined surfaces needed for slope calcs.
                _sourceLayer = null;
                _smoothedSourceGrid = null;
            }

            Update();
        }

        /// <summary>
        /// Remove the slope surface.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteRasterLayer(SLOPE_LAYER_NAME);
        }

        /// <summary>
        /// Properties of the layer changed.
        /// </summary>
        protected override void OnLayerPropertyChanged( object sender, PropertyChangedEventArgs args )
        {
            var props = Layer as DirectionalSlopeData;
            // The base handler runs first, then the cache invalidation or opacity change specific
            // to this editor.
            base.OnLayerPropertyChanged(sender, args);

            switch (args.PropertyName)
            {
                case "PreprocessingSmoothingSteps":
                    // Only smoothing needs recomputing from the cached source. The next Update
                    // reruns smoothing but not the combining of surfaces.
                    _smoothedSourceGrid = null;
                    break;
                case "Opacity":
                    // Change opacity on temp layer
                    MapControl.SetLayerOpacity(SLOPE_LAYER_NAME, (double)props.Opacity / 100);
                    break;
                default:
                    break;
            }
        }

        public override Window CreateControlWindow()
        {
            return new WindowDirectionalSlope() { DataContext = Layer, Owner = ParentWindow };
        }

        /// <summary>
        /// Window is closing.
        /// </summary>
        public void OnClosing()
        {
            // Makes the pending completion callbacks return early, so no overlay is added after
            // the window has gone.
            _isClosing = true;
            if (_worker != null)
            {
                _worker.CancelAsync();
            }

            Layer.BusyStatus.ShowBusyIndicator = false;

            // Note: does not clear surface layers.
        }

        #endregion
    }
}
