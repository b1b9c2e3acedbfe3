/*
 * Resamples the project's elevation surfaces to the cell size in ResampleLayerData.ResampleBy and
 * writes the new grids back into the project layers. Update starts a BackgroundWorker: DoWork
 * resamples on a background thread, ProgressChanged puts each result into its layer on the thread
 * that started the worker, and RunWorkerCompleted shows a tally and closes the tool window. The
 * editor and WindowResampleLayerControls share the _worker and _isClosing state. Calculate will
 * not start a second run while _worker is set, and OnClosing cancels the run and stops the
 * completion handler from showing its message or closing the window. A run that completes without
 * a close needs _controlWindow, which CreateControlWindow sets.
 */
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper.HelperCode;
using Mapper;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;

namespace ControlResampleLayers
{
    /// <summary>
    /// Contains all of the information relating to the layer we are editing, in this case the WindowResampleLayerControls window
    /// </summary>
    public class ResampleLayerEditor : OverlayEditor
    {
        public override MappingCursorType CreateCursor
        {
            get { return MappingCursorType.Default; }
        }

        public override MappingCursorType EditCursor
        {
            get { return MappingCursorType.Default; }
        }

        /// <summary>
        /// Set by CreateControlWindow so the completion handler can close the window after a
        /// successful run.
        /// </summary>
        WindowResampleLayerControls _controlWindow;

        /// <summary>
        /// Written by Update and OnClosing and read in RunWorkerCompleted to tell a user close
        /// apart from a normal finish.
        /// </summary>
        volatile bool _isClosing;

        /// <summary>
        /// Non-null only while a run is in flight; Calculate uses it as a guard, and the completion
        /// handler clears it.
        /// </summary>
        BackgroundWorker _worker;

        public ResampleLayerEditor(MapControl mapper, ResampleLayerData layer)
            : base(mapper, layer)
        {
        }

        /// <summary>
        /// Instructions needed to update values on base layer
        /// </summary>
        public override void Update()
        {
            // Resets the flag so a window closed during an earlier run does not stop this run's
            // completion message.
            _isClosing = false;
            ResampleLayerData data = Layer as ResampleLayerData;
            if (data.ProjVars.ElevationLayers == null) return;

            resampleAllLayers(data);
        }

        /// <summary>
        /// The surface list is built once before the worker starts, so layers added during a run
        /// are not included in it.
        /// </summary>
        private void resampleAllLayers(ResampleLayerData data)
        {
            // Apply stays disabled until RunWorkerCompleted re-enables it, and it is re-enabled
            // only when the window is not closing.
            data.CanApply = false;
            BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
            data.BusyStatus.Start("Resizing surfaces");
            int count = 0;

            // If the query below throws, this empty list stays in place, so the worker runs no
            // iterations and reports all surfaces as done.
            var sourceSurfaces = new System.Collections.Generic.List<ElevationLayerVariables>();
            try
            {
                // Skips layers already at the target size and layers whose source colour is ARGB
                // bytes, so those are neither counted nor changed.
                sourceSurfaces = data.ProjVars.ElevationLayers.OfType<ElevationLayerVariables>()
                    .Where(layer => layer.GridLayer.PixelSize != (data.ResampleBy))
                    .Where(layer => !layer.SourceColorIsARGBByte)
                    .ToList();
            }
            catch (Exception messageException)
            {
                CommonLib.Telemetry.TrackException(messageException);
            }

            worker.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                foreach (var layer in sourceSurfaces)
                {
                    // count rises before each attempt, including attempts that throw, so it is the
                    // number of layers reached before the loop stopped.
                    int currentCount = ++count;
                    try
                    {
                        double originalElevationCellSize = layer.GridLayer.PixelSize;

                        SerializableGridLayer newGrid = layer.GridLayer.Resample(data.ResampleBy, "Serialized Grid");

                        // Smoothing is used only when the target cell is finer than the source.
                        // For example, going from 10 to 2 uses a kernel of 15 by 15, which is 1.5
                        // times the original cell size.
                        if (data.ResampleBy < originalElevationCellSize)
                        {
                            //Do light smoothing
                            newGrid.Grid = SurfaceLib.HelperCode.PlanarSmoothing.SmoothField(newGrid.Grid, newGrid.NullValue, new SurfaceLib.HelperCode.PlanarSmoothing.SmoothingKernel(data.ResampleBy, originalElevationCellSize * 1.5, originalElevationCellSize * 1.5), System.Threading.CancellationToken.None);
                        }                        

                        // Percent done is computed from attempts. With 3 layers, the second gives
                        // 100*2/3 = 66. The layer Id and new grid travel as UserState so the layer
                        // can be updated on the UI side.
                        worker.ReportProgress((int)(100.0 * currentCount / sourceSurfaces.Count), Tuple.Create(layer.Id, newGrid));
                    }
                    catch (Exception messageException)
                    {
                        CommonLib.Telemetry.TrackException(messageException);
                    }
                    // Cancellation is checked only after a layer finishes, so CancelAsync waits
                    // for the current resample to complete.
                    if (worker.CancellationPending) return;
                }

            };

            worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                data.BusyStatus.FinishAndResetCancelled();
                // Clearing _worker here lets Calculate start a new run.
                _worker = null;
                // On a user close, the message and the window Close call are skipped, because the
                // window is already closing.
                if (_isClosing) return;
                data.CanApply = true;
                // count equals the list size unless the loop stopped early after a cancellation.
                string msg = $"Successfully re-sampled {count} of {sourceSurfaces.Count} surfaces.";
                if (count == sourceSurfaces.Count)
                {
                    msg = $"Successfully re-sampled all surfaces.";
                }
                CommonLib.HelperCode.MessageBoxHelper.Show(msg);
                _controlWindow.Close();
            };


            // The grid is assigned here rather than in DoWork, so layer and thumbnail updates
            // happen on the thread that started the worker.
            worker.ProgressChanged += delegate (object s, ProgressChangedEventArgs args)
            {
                data.BusyStatus.BusyIndicatorProgressValue = args.ProgressPercentage;

                if (args.UserState != null)
                {
                    var resultLayer = args.UserState as Tuple<int, SerializableGridLayer>;
                    // Finds the layer by Id in the live project list. If that Id is no longer
                    // present, elevationLayer is null.
                    var elevationLayer = data.ProjVars.ElevationLayers.Where(el => el.Id == resultLayer.Item1).ToList().Cast<ElevationLayerVariables>().FirstOrDefault();
                    elevationLayer.GridLayer = resultLayer.Item2;
                    elevationLayer.UpdateThumbview();
                    
                }
            };
            // The field is set before RunWorkerAsync, so a Calculate call that arrives during the
            // run sees the guard.
            _worker = worker;
            // Kick off the asynchronous operation. BackgroundWorker.RunWorkerAsync will return
            // immediately.  
            worker.RunWorkerAsync();

        }

        public override void Clear()
        {
        }

        #region Events

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
        }

        #endregion

        #region Handle the tools window

        /// <summary>
        /// Creates the tools window specific to this tool
        /// </summary>
        /// <returns></returns>
        public override System.Windows.Window CreateControlWindow()
        {
            // The window binds to the layer data, and its owner is the map's parent window.
            return _controlWindow = new WindowResampleLayerControls { DataContext = Layer, Owner = ParentWindow };
        }

        /// <summary>
        /// Called from the window's Closing event. It flags the close first, so a completion that
        /// is already queued returns early, and then it requests cancellation.
        /// </summary>
        public void OnClosing()
        {
            _isClosing = true;
            if (_worker != null) _worker.CancelAsync();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }

        public void Calculate()
        {
            // Ignores Apply while a run is active, so two workers never write the same layers.
            if (_worker != null) return;
            Update();
        }
        #endregion
    }
}
