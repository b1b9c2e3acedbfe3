/*
 * Computes a slope raster from the active real elevation surfaces and shows it on the map as a
 * temporary raster layer. Update removes the old layer, then runs a background worker that picks
 * or combines the source surfaces, smooths their grid a set number of times, and calls
 * GetSlopeGrid with the layer's thresholds and clip mode. The completion handler, raised on the
 * thread that started the worker, builds a RasterStore, a bitmap and the map layer. The source
 * layer, raw grid and smoothed grid are cached in fields between runs and are reused unless
 * Update(bool) or a change in smoothing steps resets them.
 */
using ControlLayerManagement.Models;
using ControlOverlays;
using Mapper;
using MapLib;
using System.Linq;
using System.Threading;
using System.Windows;
using System.ComponentModel;
using Size = System.Windows.Size;

namespace ControlSlope
{
    /// <summary>
    /// Editor for slope overlay.
    /// </summary>
    public class SlopeEditor : OverlayEditor
    {
        /// <summary>
        /// Key for adding, deleting and setting the opacity of the map raster layer.
        /// </summary>
        public const string SLOPE_LAYER_NAME = "Slope Layer (Temporary)";

        // Private variables

        private ElevationLayerVariables _sourceLayer = null;
        private double[,] _sourceGrid;                             // Grid of elevations created from the source layer
        private double[,] _smoothedSourceGrid;                     // Smoothed grid of elevations created from the source layer
        /// <summary>
        /// Set by OnClosing. While it is set, Update(bool) does nothing, and a completing run still
        /// stores its cache but draws nothing. Update clears it.
        /// </summary>
        private volatile bool _isClosing = false;
        /// <summary>
        /// Worker of the latest run. The completion handler of any older worker finds a mismatch
        /// and discards its output.
        /// </summary>
        private BackgroundWorker _worker = null;

        public RasterStore ResultRasterStore
        { get { return ((SlopeData)Layer).ResultRasterStore; } }

        /// <summary>
        /// Create a slope editor.
        /// </summary>
        /// <param name="mapper">Map control for displaying results.</param>
        /// <param name="layer">Layer data that owns this editor.</param>
        public SlopeEditor(MapControl mapper, SlopeData layer)
            : base(mapper, layer)
        {
        }

        public override Mapper.HelperCode.MappingCursorType CreateCursor { get { return Mapper.HelperCode.MappingCursorType.Default; } }

        public override Mapper.HelperCode.MappingCursorType EditCursor { get { return Mapper.HelperCode.MappingCursorType.Default; } }

        /// <summary>
        /// The cached fields are copied into locals so the worker works only on its own copies.
        /// Only the completion handler of the newest worker writes them back. Starting a run while
        /// another is busy leaves the older one running, but its result is ignored.
        /// </summary>
        public override void Update()
        {
            _isClosing = false;
            var data = Layer as SlopeData;
            Clear();

            data.ResultRasterStore = null;      // Clear results while working.
            data.ResultBitmap = null;

            double[,] slope = null;
            ElevationLayerVariables sourceLayer = _sourceLayer;
            double[,] sourceGrid = _sourceGrid;
            double[,] smoothedSourceGrid = _smoothedSourceGrid;
            BackgroundWorker worker = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true,
            };

            data.BusyStatus.ShowBusyIndicator = true;
            data.BusyStatus.BusyIndicatorProgressValue = 0;
            worker.DoWork += (sender, e) =>
            {
                // A null source means the cache is empty or was reset by Update(true). Two or more
                // active surfaces are combined, one is used directly, and with none slope stays
                // null, so nothing is drawn.
                if (sourceLayer == null)
                {
                    data.BusyStatus.BusyIndicatorText = "Preprocessing elevations...";
                    var layers = data.GetActiveRealSurfaces();
                    if (layers.Count > 1)
                    {
                        sourceLayer = ElevationLayerVariables.CombineSurfaces(layers);
                    }
                    else if (layers.Count == 1)
                    {
                        sourceLayer = layers[0];
                    }
                    if (sourceLayer == null)
                    {
                        return; // No layers defined, so no slope is computed.
                    }

                    sourceGrid = sourceLayer.GridLayer.Grid;
                    // A newly chosen source makes any earlier smoothed grid stale.
                    smoothedSourceGrid = null;
                }
                // Each pass smooths the previous pass's output. With 5 steps, Smooth runs five
                // times; with 0 steps the raw grid is used unchanged.
                if (smoothedSourceGrid == null)
                {
                    // A default token never signals, so every smoothing pass runs to the end.
                    CancellationToken cancellationToken = new CancellationToken();
                    double[,] tempGrid = sourceGrid;
                    if (data.PreprocessingSmoothingSteps > 0)
                    {
                        data.BusyStatus.BusyIndicatorText = "Smoothing elevations...";
                        for (int i = 0; i < data.PreprocessingSmoothingSteps; i++)
                        {
                            tempGrid = ElevationLayerVariables.Smooth(tempGrid, sourceLayer.GridLayer.NullValue, cancellationToken);
                        }
                    }

                    smoothedSourceGrid = tempGrid;
                }
                data.BusyStatus.BusyIndicatorText = "Calculating slope...";
                // Thresholds and clip mode are read from the layer when the worker reaches this
                // line, not when Update was called.
                slope = ElevationLayerVariables.GetSlopeGrid(smoothedSourceGrid, sourceLayer.GridLayer.NullValue, null, sourceLayer.GridLayer.PixelSize, data.DiffLowerValue, data.DiffHigherValue, data.CurrentRangeClipMode, true, false, false);
            };
            worker.RunWorkerCompleted += (sender, e) =>
            {
                // A newer Update has replaced this worker, so this result is discarded.
                if (_worker != worker)
                    return;
                data.BusyStatus.ShowBusyIndicator = false;
                _worker = null;
                // The cache is stored even when closing or when no slope was produced, so the next
                // run can skip surface selection and smoothing.
                _sourceLayer = sourceLayer;
                _sourceGrid = sourceGrid;
                _smoothedSourceGrid = smoothedSourceGrid;
                if (_isClosing)
                    return;
                if (slope == null)
                {
                    return;
                }

                // Georeference and null value come from the source layer, so the slope grid lines
                // up cell for cell with the elevations.
                var oRasterStore = new RasterStore(RasterDataTypes.Double, SLOPE_LAYER_NAME)
                {
                    UTMNS = _sourceLayer.GridLayer.UtmNS,
                    UTMZone = _sourceLayer.GridLayer.UtmZone,
                    ContinuousColorTable = MapLib.ColorTablesLib.SelectedContinuousColorTable(),
                    Envelope = _sourceLayer.GridLayer.Envelope,
                    NullValue = _sourceLayer.GridLayer.NullValue,
                    DataUnits = "Degrees",
                };

                oRasterStore.SetGrid(slope);
                data.ResultRasterStore = oRasterStore;

                data.ResultBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors<RasterStore>(oRasterStore);

                // Both bounds still at their initial extremes means no range was set yet, so they
                // are seeded from the first result. For slopes from 0 to 42, setting DiffMaximum
                // to 42 first pulls DiffHigherValue down to 42. Setting DiffMinimum to 0 then
                // lifts DiffLowerValue up to 0.
                if (data.DiffMaximum == double.MaxValue && data.DiffMinimum == double.MinValue)
                {
                    data.DiffMaximum = data.ResultRasterStore.ZStatistics.Maximum;
                    data.DiffMinimum = data.ResultRasterStore.ZStatistics.Minimum;
                    data.DiffHigherValue = data.DiffMaximum;
                    data.DiffLowerValue = data.DiffMinimum;
                }

                MapControl.AddRasterData(SLOPE_LAYER_NAME, data.ResultRasterStore.Envelope, data.ResultBitmap);
                // Opacity is a percentage and the map takes a fraction, so 75 becomes 0.75.
                MapControl.SetLayerOpacity(SLOPE_LAYER_NAME, data.Opacity / 100d);
            };

            _worker = worker;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// surfacesChanged drops the source layer and smoothed grid so the next run selects the
        /// surfaces again. The stale _sourceGrid is replaced once a new source is chosen.
        /// </summary>
        public void Update(bool surfacesChanged)
        {
            if (_isClosing)
            {
                return;
            }
            if (surfacesChanged)
            {
                _sourceLayer = null;
                _smoothedSourceGrid = null;
            }
            Update();
        }

        public override void Clear()
        {
            MapControl.DeleteRasterLayer(SLOPE_LAYER_NAME);
        }


        /// <summary>
        /// A new smoothing-step count drops only the smoothed grid, so the cached raw grid is
        /// smoothed again without reselecting surfaces. An opacity change only restyles the
        /// existing layer, with no new computation.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            var data = Layer as SlopeData;

            base.OnLayerPropertyChanged(sender, args);

            switch (args.PropertyName)
            {
                case nameof(SlopeData.PreprocessingSmoothingSteps):
                    _smoothedSourceGrid = null;
                    Update();
                    break;

                case nameof(SlopeData.Opacity):
                    MapControl.SetLayerOpacity(SLOPE_LAYER_NAME, data.Opacity / 100d);
                    break;
            }
        }

        public override Window CreateControlWindow()
        {
            // The window binds to the layer data and is owned by the parent window.
            return new WindowSlope() { DataContext = Layer, Owner = ParentWindow, };
        }

        /// <summary>
        /// DoWork never reads CancellationPending, so a running worker still finishes. Its
        /// completion handler stores the cache, but _isClosing keeps it from drawing.
        /// </summary>
        public void OnClosing()
        {
            _isClosing = true;
            if (_worker != null)
                _worker.CancelAsync();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }

    }
}
