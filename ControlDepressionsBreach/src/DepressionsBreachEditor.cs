/*
 * Breaches depressions in an elevation surface on a BackgroundWorker and shows the result as a
 * temporary raster map layer. Update and Calculate both lead to breachDepressions. That method
 * takes the surface's RasterStoreFast, which is cached per surface layer, so later runs on the
 * same surface work on the grid already changed by earlier runs. The worker roughens flats once,
 * then repeats a pass until no depressions remain. Each pass fills and clumps the depressions,
 * traces a path for each outlet down into its clump and out to lower ground, and grades that path
 * into a steady descent. The finished store and a colored bitmap are published on completion, and
 * OnClosing and BusyStatus cancellation cut the work short.
 */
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
    public class DepressionsBreachEditor : OverlayEditor
    {
        /// <summary>
        /// The single layer name used to add, fade and delete the temporary result on the map.
        /// </summary>
        public const string BREACHED_LAYER_NAME = "Depressions Breach Layer (Temporary)";

        #region Fields

        /// <summary>
        /// Set by OnClosing and read by the completion handler, so a run that finishes after
        /// closing does not add a layer.
        /// </summary>
        private volatile bool _isClosing;
        /// <summary>
        /// Entries are only added here and never removed, so a surface's grid is converted once and
        /// then modified on every later run.
        /// </summary>
        private readonly Dictionary<ElevationLayerVariables, RasterStoreFast> _rasterStores = new Dictionary<ElevationLayerVariables, RasterStoreFast>();
        /// <summary>
        /// Non-null while a run is in progress, which lets Calculate ignore repeated requests.
        /// </summary>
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

        public override void Update()
        {
            // Clears the closing flag so the completion handler of this new run will show its
            // result.
            this._isClosing = false;
        	var data = this.Layer as DepressionsBreachData;
            // With no surface chosen nothing starts, so CanApply and the busy indicator keep their
            // current state.
            if (data.SurfaceLayer == null)
            {
                return;
            }

            this.breachDepressions(data);
        }

        private void breachDepressions(DepressionsBreachData data)
        {
            // Stays false until the completion handler runs without the closing flag set.
            data.CanApply = false;

            // Get existing or create new serialized grid but keep in dictionary.
            if (!this._rasterStores.TryGetValue(data.SurfaceLayer, out var result))
            {
                result = data.SurfaceLayer.GridLayer.ToRasterStore("Serialized Grid");
                this._rasterStores.Add(data.SurfaceLayer, result);
            }
            
            // Captured so the outward walk can treat no-data cells like the map edge.
            var nullValue = result.NullValue;
            BitmapSource resultBitmap = null;

            // Worker thread.
            var worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;
            worker.WorkerReportsProgress = true;
            // Paired by index, these give the eight neighbours of a cell, meaning every offset
            // from -1 to 1 except (0,0).
            var xOffset = new int[] { -1, -1, -1, 0, 0, 1, 1, 1 };
            var yOffset = new int[] { -1, 0, 1, -1, 1, -1, 0, 1 };
            worker.DoWork += (s, args) =>
            {
                try
                {
                    // Runs once, before any depression pass.
                    result.RoughenFlats();
                    var depressionsFound = true;
                    // Each pass changes the grid, so the next FillDepressions sees the breached
                    // surface. The loop ends only when a pass reports a non-empty message, or when
                    // it is cancelled.
                    while (depressionsFound)
                    {
                        if (data.BusyStatus.IsCancelled)
                        {
                            return;
                        }
                        worker.ReportProgress(0, "Finding depressions...");
                        var unfilled = result.FillDepressions((_sender, e) => worker.ReportProgress(e.ProgressPercentage, e.UserState), data.BusyStatus.CancellationToken);
                        data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
                        var (msg, outl) = result.GetDepressionsClumps(unfilled, (_sender, e) => worker.ReportProgress(e.ProgressPercentage, e.UserState));
                        // Only this exact message triggers a second attempt after flat-run clumps
                        // are eliminated. If EliminateFlatRunClumps returns false, the message
                        // stands and the loop ends.
                        if (msg == "No depressions were found!")
                        {
                            worker.ReportProgress(0, "Eliminating flats...");
                            if (result.EliminateFlatRunClumps())
                            {
                                worker.ReportProgress(0, "Finding depressions...");
                                unfilled = result.FillDepressions((_sender, e) => worker.ReportProgress(e.ProgressPercentage, e.UserState), data.BusyStatus.CancellationToken);
                                data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
                                (msg, outl) = result.GetDepressionsClumps(unfilled, (_sender, e) => worker.ReportProgress(e.ProgressPercentage, e.UserState));
                            }
                        }
                        var outline = outl;
                        // An empty message means clumps were found and must be breached. Any other
                        // text ends the loop.
                        if (!string.IsNullOrEmpty(msg))
                        {
                            depressionsFound = false;
                        }
                        else
                        {
                            var msgDepFound = "Breaching " + outl.ClumpMembers.Count.ToString() + " depressions...";
                            worker.ReportProgress(0, msgDepFound);
                            var grid = result.Grid;
                            if (string.IsNullOrEmpty(msg))
                            {
                                // Each entry pairs a clump index into ClumpMembers with a map
                                // location, which is converted into the outlet's grid cell.
                                foreach (var kvp in result.GetDepressionOutlets(unfilled, outline))
                                {
                                    data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
                                    var members = outline.ClumpMembers[kvp.Key];
                                    var start = result.Envelope.GetGridLocation(grid, kvp.Value);
                                    var breachPath = new List<Point<int>> { start };
                                    var currValue = grid[start.X, start.Y];
                                    var firstValue = currValue;
                                    var keepGoing = true;
                                    // The first walk descends from the outlet into its own clump,
                                    // one cell per step, until no member neighbour is at or below
                                    // the current best.
                                    while (keepGoing)
                                    {
                                        data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
                                        var newLocation = start; // default to the current location
                                        var newValue = currValue;
                                        keepGoing = false;
                                        for (var i = 0; i < 8; i++)
                                        {
                                            // make sure we're in bounds
                                            if ((start.X + xOffset[i] >= 0) && (start.Y + yOffset[i] >= 0) && (start.X + xOffset[i] < outline.ColumnCount) && (start.Y + yOffset[i] < outline.RowCount))
                                            {
                                                var neighbor = new Point<int>(start.X + xOffset[i], start.Y + yOffset[i]);
                                                var rowMajorIdx = BitArray2D.GetRowMajorOrderIndex(outline.ColumnCount, outline.RowCount, neighbor.X,
                                                    neighbor.Y);

                                                // The test uses <= against the running best. For
                                                // example, among member neighbours of 4, 3 and 3,
                                                // the later 3 in offset order is chosen.
                                                if ((grid[neighbor.X, neighbor.Y] <= newValue) && members.Contains((int) rowMajorIdx))
                                                {
                                                    newLocation = neighbor;
                                                    newValue = grid[newLocation.X, newLocation.Y];
                                                    keepGoing = true;
                                                }
                                            }
                                        }

                                        if (keepGoing)
                                        {
                                            // An equal-height step is lowered by 0.001, so a value
                                            // of 5.0 becomes 4.999. This keeps the walk moving
                                            // strictly downhill over flats.
                                            if (newValue == currValue)
                                            {
                                                grid[newLocation.X, newLocation.Y] -= 0.001; // guarantee that the new value is less than the current value
                                            }

                                            breachPath.Add(newLocation);
                                            start = newLocation;
                                            currValue = grid[newLocation.X, newLocation.Y];
                                            // After the loop ends, firstValue holds the value of
                                            // the lowest cell the walk reached inside the
                                            // depression.
                                            firstValue = currValue;
                                        }
                                        else if (breachPath.Count == 1) // we've backed our way into a corner
                                        {
                                            var minValue = double.MaxValue;
                                            var newStart = new Point<int>();
                                            for (var i = 0; i < 8; i++)
                                            {
                                                // make sure we're in bounds
                                                if ((start.X + xOffset[i] >= 0) && (start.Y + yOffset[i] >= 0) && (start.X + xOffset[i] < outline.ColumnCount) && (start.Y + yOffset[i] < outline.RowCount))
                                                {
                                                    var neighbor = new Point<int>(start.X + xOffset[i], start.Y + yOffset[i]);
                                                    var rowMajorIdx = BitArray2D.GetRowMajorOrderIndex(outline.ColumnCount, outline.RowCount, neighbor.X,
                                                        neighbor.Y);
                                                    if (members.Contains((int)rowMajorIdx))
                                                    {
                                                        if (grid[neighbor.X, neighbor.Y] < minValue)
                                                        {
                                                            minValue = grid[neighbor.X, neighbor.Y];
                                                            newStart = neighbor;
                                                        }
                                                    }
                                                }
                                            }

                                            grid[newStart.X, newStart.Y] = firstValue;
                                            breachPath.Add(newStart);
                                        }
                                    }

                                    if (breachPath.Count != 0)
                                    {
                                        // Now backup to a point where the surface is not elevated by the depression (or another)
                                        start = result.Envelope.GetGridLocation(grid, kvp.Value);
                                        var breachPath2 = new List<Point<int>> { start };
                                        currValue = grid[start.X, start.Y];
                                        keepGoing = true;
                                        var foundMapEdge = false;
                                        while (keepGoing)
                                        {
                                            data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
                                            var newLocation = start; // default to the current location
                                            var newValue = currValue;
                                            keepGoing = false;
                                            for (var i = 0; i < 8; i++)
                                            {
                                                // make sure we're in bounds
                                                if ((start.X + xOffset[i] < 0) || (start.Y + yOffset[i] < 0) || (start.X + xOffset[i] >= outline.ColumnCount) || (start.Y + yOffset[i] >= outline.RowCount))
                                                {
                                                    if (currValue > firstValue)
                                                    {
                                                        grid[start.X, start.Y] = firstValue;
                                                    }

                                                    keepGoing = false;
                                                    foundMapEdge = true;
                                                    break;
                                                }
                                                else
                                                {
                                                    var neighbor = new Point<int>(start.X + xOffset[i], start.Y + yOffset[i]);
                                                    if (!breachPath2.Contains(neighbor))
                                                    {
                                                        // A no-data neighbour ends the walk just as the map
                                                        // edge does, with the same lowering of the current
                                                        // cell.
                                                        if (grid[neighbor.X, neighbor.Y] == nullValue)
                                                        {
                                                            if (currValue > firstValue)
                                                            {
                                                                grid[start.X, start.Y] = firstValue;
                                                            }

                                                            keepGoing = false;
                                                            foundMapEdge = true;
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            var rowMajorIdx = BitArray2D.GetRowMajorOrderIndex(outline.ColumnCount, outline.RowCount, neighbor.X,
                                                                neighbor.Y);
                                                            // Only non-member cells that are strictly lower than
                                                            // the best so far qualify, so the walk stops when it
                                                            // reaches level or rising ground.
                                                            if (!members.Contains((int)rowMajorIdx) && (grid[neighbor.X, neighbor.Y] < newValue))
                                                            {
                                                                newLocation = neighbor;
                                                                newValue = grid[newLocation.X, newLocation.Y];
                                                                keepGoing = true;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // The edge flag is reset and the while loop is left at
                                            // once.
                                            if (foundMapEdge)
                                            {
                                                foundMapEdge = false;
                                                break;
                                            }
                                            else if (keepGoing)
                                            {
                                                if (newValue == currValue)
                                                {
                                                    grid[newLocation.X, newLocation.Y] -= 0.001; // guarantee that the new value is less than the current value
                                                }

                                                breachPath2.Add(newLocation);
                                                start = newLocation;
                                                currValue = grid[newLocation.X, newLocation.Y];
                                                // Once the path drops below the depression's bottom,
                                                // water can drain from here, so the walk stops.
                                                if (currValue < firstValue)
                                                {
                                                    break;
                                                }
                                            }
                                        }

                                        // Reversing makes the path run from the depression's
                                        // bottom to the outlet. The outward cells then follow,
                                        // skipping the outlet that both walks share.
                                        breachPath.Reverse();
                                        if (breachPath2.Count > 1)
                                        {
                                            breachPath.AddRange(breachPath2.Skip(1).ToList<Point<int>>());
                                        }

                                        // interpolate the breach path so that its values go
                                        // between the starting value (highest first point) 
                                        // and the end value (lowest last point).
                                        var startValue = grid[breachPath[0].X, breachPath[0].Y];
                                        var endValue = grid[breachPath[breachPath.Count - 1].X, breachPath[breachPath.Count - 1].Y];
                                        // Forces a fall along the path. For example, a start of 10
                                        // with an end of 10.5 becomes an end of 9.99.
                                        if (endValue >= startValue)
                                        {
                                            endValue = startValue - 0.01;
                                        }

                                        // Spreads the drop evenly along the path. For example,
                                        // with startValue=10, endValue=7 and 4 points, the increment is 1
                                        // and the cells become 9, 8 and 7. A single-point path
                                        // divides by zero, giving infinity, but the loop body then
                                        // never runs.
                                        var increment = (startValue - endValue) / (breachPath.Count - 1);
                                        var prevValue = startValue;
                                        foreach (var point in breachPath.Skip(1))
                                        {
                                            prevValue -= increment;
                                            grid[point.X, point.Y] = prevValue;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();

                    // Publishes the cached store object itself, so the dictionary entry and
                    // ResultRasterStore refer to the same grid.
                    data.ResultRasterStore = result;

                    // Set minimum and maximum values.
                    var altitudeMin = data.AltitudeMin;
                    // double.MaxValue marks an unset minimum, which is replaced by the result's
                    // own minimum.
                    if (altitudeMin == double.MaxValue)
                    {
                        altitudeMin = result.ZStatistics.Minimum;
                    }

                    // The range only widens. For example, an AltitudeMin of 100 with a result
                    // minimum of 95 gives 95.
                    if (altitudeMin > result.ZStatistics.Minimum)
                    {
                        altitudeMin = result.ZStatistics.Minimum;
                    }

                    var altitudeMax = data.AltitudeMax;
                    // double.MinValue marks an unset maximum. After this, the maximum is widened
                    // to the result's maximum in the same way.
                    if (altitudeMax == double.MinValue)
                    {
                        altitudeMax = result.ZStatistics.Maximum;
                    }

                    if (altitudeMax < result.ZStatistics.Maximum)
                    {
                        altitudeMax = result.ZStatistics.Maximum;
                    }

                    data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
                    // The bitmap is captured by the closure and read by the completion handler. If
                    // it is null, no layer is shown.
                    resultBitmap = result.CreateBitmapUsingContinuousColors(new DataStatistics { Minimum = altitudeMin, Maximum = altitudeMax });
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception e)
                {
                    // Both cancellation and other failures are absorbed here. resultBitmap may
                    // then stay null, yet the completion handler still sets CanApply to true.
                    Telemetry.TrackException(e);
                }
            };

            // BackgroundWorker raises this event through the synchronization context captured by
            // RunWorkerAsync, so it runs on the UI thread when started from there.
            worker.RunWorkerCompleted += (s, args) =>
            {
                data.BusyStatus.ShowBusyIndicator = false;
                // Clearing the worker lets Calculate start a new run.
                this._worker = null;
                if (this._isClosing)
                {
                    // After closing, no layer is added and CanApply stays false.
                    return;
                }

                // Show the temporary results
                if (resultBitmap != null) 
                {
                    this.MapControl.AddRasterData(BREACHED_LAYER_NAME, result.Envelope, resultBitmap);
                    // TemporaryOpacity is a percentage, so a value of 50 becomes 0.5.
                    this.MapControl.SetLayerOpacity(BREACHED_LAYER_NAME, data.TemporaryOpacity / 100.0);
                }

                data.CanApply = true;
            };

            worker.ProgressChanged += (s, args) =>
            {
                // A progress of 0 or 100 switches the indicator to indeterminate, and only values
                // from 1 to 99 show a bar.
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

            // The worker is stored before the run starts, so Calculate sees it as busy at once.
            this._worker = worker;
            data.BusyStatus.Start("Processing...");
            worker.RunWorkerAsync();
        }

        public override void Clear()
        {
            // Removes only the map layer. The cached grid and ResultRasterStore are left as they
            // are.
            this.MapControl.DeleteRasterLayer(BREACHED_LAYER_NAME);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

        	var data = Layer as DepressionsBreachData;
            switch (args.PropertyName)
            {
                // Changing the surface discards the shown result but does not start a new run.
                case "SurfaceLayer":
                        data.ResultRasterStore = null;
                        this.MapControl.DeleteRasterLayer(BREACHED_LAYER_NAME);
                    break;
                case "TemporaryOpacity":
                    // Fades the existing temporary layer using the same percentage scaling as the
                    // completion handler.
                    this.MapControl.SetLayerOpacity(BREACHED_LAYER_NAME, data.TemporaryOpacity / 100.0);
                    break;
                default:
                    break;
            }
        }

        public override Window CreateControlWindow()
        {
            OverlayEditor.InitializeProperties(this.Layer as DepressionsBreachData, "OutputNewSurface", "OutputBreachPaths", "MinimumBreachPathLength");
            // The window's DataContext is the layer data, so its controls bind directly to
            // DepressionsBreachData.
            var win = new WindowDepressionsBreachControls()
            {
                DataContext = this.Layer,
                Owner = this.ParentWindow,
            };

            return win;
        }

        public void OnClosing()
        {
            // Setting this first stops a completion that arrives later from showing a result.
            this._isClosing = true;
            if (this._worker != null)
            {
                this._worker.CancelAsync();
            }

            // The DoWork loop checks BusyStatus.IsCancelled and its CancellationToken, not the
            // worker's CancellationPending, so this call is what the worker code observes.
            this.Layer.BusyStatus.Cancel();
            this.Layer.BusyStatus.ShowBusyIndicator = false;
        }

        public void Calculate()
        {
            // A request made while a run is in progress is ignored.
            if (this._worker != null)
            {
                return;
            }

            var data = this.Layer as DepressionsBreachData;
            // Clears the previous result and its layer before starting again. The cached grid in
            // _rasterStores is kept, so the new run continues from it.
            data.ResultRasterStore = null;
            this.MapControl.DeleteRasterLayer(BREACHED_LAYER_NAME);

            this.Update();
        }

        #endregion
    } 
}
