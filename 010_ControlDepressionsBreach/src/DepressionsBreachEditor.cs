using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Xceed.Wpf.Toolkit;
using Mapper.HelperCode;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using SurfaceLib.HelperCode;
using MapLib;
using CommonLib.HelperCode;
using Mapper;
using CommonLib;
using ControlLayerManagement.Models;
using System.Threading;
using ControlOverlays;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ControlDepressionsBreach
{
    /// <summary>
    /// Runs the breach on a BackgroundWorker and shows the result as a temporary raster layer named
    /// BREACHED_LAYER_NAME.
    /// </summary>
    public class DepressionsBreachEditor : OverlayEditor
    {
        public const string BREACHED_LAYER_NAME = "Depressions Breach Layer (Temporary)";

        #region Fields

        private volatile bool _isClosing;
        /// <summary>
        /// Cached per surface, so repeated runs on the same surface keep modifying the same grid.
        /// Breaches from earlier runs stay in it.
        /// </summary>
        private readonly Dictionary<ElevationLayerVariables, RasterStoreFast> _rasterStores = new Dictionary<ElevationLayerVariables, RasterStoreFast>();
        private BackgroundWorker _worker;

        #endregion
        public DepressionsBreachEditor(MapControl mapper, DepressionsBreachData layer)
             : base(mapper, layer)
        {
        }

        #region Methods

        public override MappingCursorType CreateCursor
        {
            get
            {
                return MappingCursorType.Default;
            }
        }

        public override MappingCursorType EditCursor
        {
            get
            {
                return MappingCursorType.Default;
            }
        }

        /// <summary>
        /// Clears the closing flag so a new run's completion is shown again after an earlier
        /// OnClosing.
        /// </summary>
        public override void Update()
        {
            this._isClosing = false;
        	var data = this.Layer as DepressionsBreachData;
            if (data.SurfaceLayer == null)
            {
                return;
            }

            this.breachDepressions(data);
        }

        private void breachDepressions(DepressionsBreachData data)
        {
            // Apply stays disabled until the worker completes, whether it succeeded, was cancelled
            // or failed.
            data.CanApply = false;

            // Get existing or create new serialized grid but keep in dictionary.
            if (!this._rasterStores.TryGetValue(data.SurfaceLayer, out var result))
            {
                result = data.SurfaceLayer.GridLayer.ToRasterStore("Serialized Grid");
                this._rasterStores.Add(data.SurfaceLayer, result);
            }
            
            var nullValue = result.NullValue;
            BitmapSource resultBitmap = null;

            // Worker thread.
            var worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.WorkerReportsProgress = true;
            worker.DoWork += (s, args) =>
            {
                try
                {
                    if (!DepressionsBreaching.Breach(result, nullValue, data.BusyStatus, worker))
                    {
                        return;
                    }

                    data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();

                    // Published before the colour range is computed, so the result is set even if
                    // cancellation happens afterwards.
                    data.ResultRasterStore = result;

                    // Set minimum and maximum values.
                    var altitudeMin = data.AltitudeMin;
                    // The colour range only ever widens across runs, so the previews stay
                    // comparable. The data's stored min and max are never written back here.
                    if (altitudeMin == double.MaxValue)
                    {
                        altitudeMin = result.ZStatistics.Minimum;
                    }

                    if (altitudeMin > result.ZStatistics.Minimum)
                    {
                        altitudeMin = result.ZStatistics.Minimum;
                    }

                    var altitudeMax = data.AltitudeMax;
                    if (altitudeMax == double.MinValue)
                    {
                        altitudeMax = result.ZStatistics.Maximum;
                    }

                    if (altitudeMax < result.ZStatistics.Maximum)
                    {
                        altitudeMax = result.ZStatistics.Maximum;
                    }

                    data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
                    resultBitmap = result.CreateBitmapUsingContinuousColors(new DataStatistics { Minimum = altitudeMin, Maximum = altitudeMax });
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception e)
                {
                    Telemetry.TrackException(e);
                }
            };

            // Runs on the UI thread, which is the only place the map may be changed. _worker is
            // cleared first so Calculate can start again.
            worker.RunWorkerCompleted += (s, args) =>
            {
                data.BusyStatus.ShowBusyIndicator = false;
                this._worker = null;
                // After OnClosing the result is dropped. CanApply then stays false.
                if (this._isClosing)
                {
                    return;
                }

                // Show the temporary results
                if (resultBitmap != null) 
                {
                    this.MapControl.AddRasterData(BREACHED_LAYER_NAME, result.Envelope, resultBitmap);
                    this.MapControl.SetLayerOpacity(BREACHED_LAYER_NAME, data.TemporaryOpacity / 100.0);
                }

                data.CanApply = true;
            };

            worker.ProgressChanged += (s, args) =>
            {
                // Zero and 100 are treated as "unknown" and show an indeterminate bar; the stage
                // messages are reported at 0.
                if ((args.ProgressPercentage > 0) && (args.ProgressPercentage < 100))
                {
                    data.BusyStatus.IsIndeterminate = false;
                    data.BusyStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
                }
                else
                {
                    data.BusyStatus.IsIndeterminate = true;
                }

                if (args.UserState != null)
                {
                    data.BusyStatus.BusyIndicatorText = args.UserState.ToString();
                }
            };

            this._worker = worker;
            data.BusyStatus.Start("Processing...");
            worker.RunWorkerAsync();
        }

        public override void Clear()
        {
            this.MapControl.DeleteRasterLayer(BREACHED_LAYER_NAME);
        }

        /// <summary>
        /// A new surface invalidates the current result and preview. Opacity changes apply live, as
        /// a percentage divided by 100.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

        	var data = Layer as DepressionsBreachData;
            switch (args.PropertyName)
            {
                case "SurfaceLayer":
                        data.ResultRasterStore = null;
                        this.MapControl.DeleteRasterLayer(BREACHED_LAYER_NAME);
                    break;
                case "TemporaryOpacity":
                    this.MapControl.SetLayerOpacity(BREACHED_LAYER_NAME, data.TemporaryOpacity / 100.0);
                    break;
                default:
                    break;
            }
        }

        public override Window CreateControlWindow()
        {
            // Initialised here rather than in the data constructor, so these three reset each time
            // the window is created.
            OverlayEditor.InitializeProperties(this.Layer as DepressionsBreachData, "OutputNewSurface", "OutputBreachPaths", "MinimumBreachPathLength");
            var win = new WindowDepressionsBreachControls()
            {
                DataContext = this.Layer,
                Owner = this.ParentWindow,
            };

            return win;
        }

        /// <summary>
        /// Sets the flag first so a completion that is already racing skips touching the map.
        /// Cancellation reaches the work through BusyStatus's token; CancelAsync alone is not
        /// checked by the work.
        /// </summary>
        public void OnClosing()
        {
            this._isClosing = true;
            if (this._worker != null)
            {
                this._worker.CancelAsync();
            }

            this.Layer.BusyStatus.Cancel();
            this.Layer.BusyStatus.ShowBusyIndicator = false;
        }

        /// <summary>
        /// Ignored while a run is in progress. Otherwise the old result and preview are cleared
        /// before a fresh run.
        /// </summary>
        public void Calculate()
        {
            if (this._worker != null)
            {
                return;
            }

            var data = this.Layer as DepressionsBreachData;
            data.ResultRasterStore = null;
            this.MapControl.DeleteRasterLayer(BREACHED_LAYER_NAME);

            this.Update();
        }

        #endregion
    } 
}
