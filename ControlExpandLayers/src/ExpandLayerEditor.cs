/*
 * Runs the expand or contract job for the current surface on a worker thread and shows the result
 * as a temporary raster layer on the map. Update converts the chosen surface to a raster, rounds
 * the distance to whole cells, then either pads the extent and fills the new null cells or nulls
 * cells near the data edge. The result is stored in the shared data object and drawn on the UI
 * thread. Starting a job cancels the one before it through the shared busy status. A closing flag
 * set by the window keeps a job that finishes late from drawing anything or re-enabling Apply.
 * Changes to the surface or opacity clear or restyle the temporary layer.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlOverlays;
using Mapper;
using Mapper.HelperCode;
using MapLib;

namespace ControlExpandLayers
{
    public class ExpandLayerEditor : OverlayEditor
    {
        #region Constants

        /// <summary>
        /// Name of the temporary map layer, used to add, restyle and delete the preview.
        /// </summary>
        public const string EXPANDED_LAYER_NAME = "Expanded Surface Layer (Temporary)";

        #endregion

        /// <summary>
        /// Volatile because the window's thread sets it while the worker thread reads it in the
        /// finally block.
        /// </summary>
        private volatile bool _isClosing;

        public ExpandLayerEditor(MapControl mapper, ExpandLayerData layer) : base(mapper, layer)
        {
        }

        #region OverlayEditor

        ExpandLayerData _data => Layer as ExpandLayerData;

        #endregion

        #region Generic methods

        public override MappingCursorType CreateCursor => MappingCursorType.Default;
        public override MappingCursorType EditCursor => MappingCursorType.Default;

        public override async void Update()
        {
            // Resets the flag so the same editor can run again after a previous close.
            _isClosing = false;
            if (_data.SurfaceLayer == null) return;
            await Task.Run(() => expandContract());
        }

        private void expandContract()
        {
            // Cancels any job still running before a new one starts, so only the latest settings
            // produce a result.
            _data.BusyStatus.Cancel();
            _data.CanApply = false;

            var raster = _data.SurfaceLayer.GridLayer.ToRasterStore("Serialized Grid");
            BitmapSource resultBitmap = null;
            // Rounds the distance away from zero for expansion and toward zero for contraction, in
            // whole cells: with 10-unit cells, 25 gives 30 and -25 gives -20. A distance of 0
            // leads to the contracting branch with a 0-cell distance.
            var size = Math.Ceiling(_data.ExpandBy / raster.CellWidth) * raster.CellWidth;
            var searchStatus = size > 0 ? "Expanding" : "Contracting";
            using (_data.BusyStatus.Start(searchStatus))
            {
                var ct = _data.BusyStatus.CancellationToken;
                try
                {
                    double[,] grid;
                    if (size > 0)
                    {
                        // Grows the envelope by the rounded distance on every side, so 30 units
                        // adds 60 to both width and height.
                        var extent = raster.Envelope;
                        extent.X -= size;
                        extent.Width += 2 * size;
                        extent.Y -= size;
                        extent.Height += 2 * size;
                        raster = raster.GetPaddedSurface<RasterStoreFast>(extent);
                        ct.ThrowIfCancellationRequested();

                        if (_data.UseNaturalMethod)
                            grid = GridHelpers.SetNullValuesToTrendValue(raster.Grid, raster.NullValue, size / raster.CellWidth, true, 0, worker_ProgressChanged, ct);
                        else if (_data.UseTrendMethod)
                        {
                            var kernelSize = Math.Max(1, _data.KernelSize / raster.CellWidth);
                            grid = GridHelpers.SetNullValuesToTrendValue(raster.Grid, raster.NullValue, size / raster.CellWidth, false, kernelSize, worker_ProgressChanged, ct);
                        }
                        else
                            grid = GridHelpers.SetNullValuesToNearestEdgeValue(raster.Grid, raster.NullValue, size / raster.CellWidth, worker_ProgressChanged, ct);

                        ct.ThrowIfCancellationRequested();
                    }
                    else
                    {
                        // The distance is negated so the helper gets a positive cell count, so -20
                        // over 10-unit cells nulls 2 cells in from the edge.
                        grid = GridHelpers.SetValuesToNullNearEdge(raster.Grid, raster.NullValue, -1 * size / raster.CellWidth, worker_ProgressChanged, ct);
                        ct.ThrowIfCancellationRequested();
                    }

                    raster.Grid = grid;

                    ct.ThrowIfCancellationRequested();
                    _data.ResultRasterStore = raster;

                    var zMin = _data.AltitudeMin;
                    if (zMin == double.MaxValue)
                        zMin = raster.ZStatistics.Minimum;

                    var zMax = _data.AltitudeMax;
                    if (zMax == double.MinValue)
                        zMax = raster.ZStatistics.Maximum;

                    resultBitmap = raster.CreateBitmapUsingContinuousColors(new DataStatistics() { Minimum = zMin, Maximum = zMax });
                }
                catch(OperationCanceledException)
                {
                    // Clears the cancelled state so the busy status can be used by the next run.
                    _data.BusyStatus.IsCancelled = false;
                }
                catch(Exception e)
                {
                    Telemetry.TrackException(e);
                }
                finally
                {
                    // A job that ends after the window began closing leaves the map and CanApply
                    // untouched.
                    if (!_isClosing)
                    {
                        if (resultBitmap != null && MapControl != null)
                        {
                            // Map layers are changed on the UI thread at Send priority, and only
                            // when a bitmap was produced, so a cancelled or failed run draws
                            // nothing.
                            DispatcherHelper.RunOnUI(() =>
                            {
                                MapControl.AddRasterData(EXPANDED_LAYER_NAME, raster.Envelope, resultBitmap);
                                // Opacity is kept as a percentage, so 50 becomes 0.5.
                                MapControl.SetLayerOpacity(EXPANDED_LAYER_NAME, _data.TemporaryOpacity / 100);
                            }, System.Windows.Threading.DispatcherPriority.Send); 
                        }

                        _data.CanApply = true;
                    }
                }
            }
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            _data.BusyStatus.BusyIndicatorProgressValue = e.ProgressPercentage;
        }

        #endregion

        #region Cleanup

        public override void Clear()
        {
            MapControl?.DeleteRasterLayer(EXPANDED_LAYER_NAME);
        }

        #endregion

        #region Properties

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

            switch (args.PropertyName)
            {
                case "SurfaceLayer":
                    // A new surface makes any running or finished result stale, so the job is
                    // cancelled and the preview removed.
                    _data.BusyStatus.Cancel();
                    _data.ResultRasterStore = null;
                    MapControl?.DeleteRasterLayer(EXPANDED_LAYER_NAME);
                    break;
                case "TemporaryOpacity":
                    MapControl?.SetLayerOpacity(EXPANDED_LAYER_NAME, _data.TemporaryOpacity / 100);
                    break;
            }
        }

        #endregion

        #region Window

        public override Window CreateControlWindow()
        {
            return new WindowExpandLayerControls()
            {
                DataContext = Layer,
                Owner = ParentWindow
            };
        }

        #endregion

        #region OnClosed

        public void OnClosing()
        {
            _isClosing = true;
            // Sets the flag before cancelling, so the worker's finally block sees it and skips
            // drawing.
            _data.BusyStatus.Cancel();
            _data.BusyStatus.ShowBusyIndicator = false;
        }

        #endregion

        #region Apply

        public void Calculate()
        {
            if (!_isClosing)
            {
                // Drops the old result and preview before recomputing, so a failed or cancelled
                // run cannot leave the previous result in place.
                _data.ResultRasterStore = null;
                MapControl?.DeleteRasterLayer(EXPANDED_LAYER_NAME);
                Update(); 
            }
        }

        #endregion
    }
}
