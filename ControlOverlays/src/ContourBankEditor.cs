/*
 * Edits one contour bank layer on the map. It draws start lines, stop lines and their draggable
 * nodes, the contour paths with their stop-reason markers, profile indicators and water issue
 * shapes, and it turns node mouse events into vertex insert, delete and move commands. While the
 * control window is open, a recursive property-change listener sorts each changed property path
 * and schedules work through DispatcherTimer debouncers: path recalculation and redraw, auto-apply
 * of the design on a background task, rainfall accumulation followed by section hydraulics, and
 * stats text. Each debouncer pairs with a CancellationTokenSource that is created on window load
 * and cancelled and nulled on close. Applying builds an output raster from the sweep lines and
 * shows it as a temporary design surface with an optional cut/fill overlay. Persisting turns the
 * created layers into permanent ones.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlOverlays.ContoursTool.ContourModels;
using ControlOverlays.HelperCode;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using MapLib.Design_Tools;
using Microsoft.ApplicationInsights.DataContracts;
using NGettext.Wpf;
using ScriptableActions;
using Shapes;
using SurfaceLib;
using SurfaceLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using static ControlOverlays.HelperCode.ContourCalculations;
using ContourStopReason = ControlOverlays.HelperCode.ContourStopReason;

namespace ControlOverlays
{
    /// <summary>
    /// Bound to a single ContourBankData layer passed to the constructor. Map drawing, debounced
    /// recalculation and the apply/persist workflow all read and write that layer through the _data
    /// accessor.
    /// </summary>
    public class ContourBankEditor : OverlayEditor
    {
        /// <summary>
        /// Name of the red insert-vertex cross. Mouse handlers compare against it exactly, so it
        /// must differ from the "A, B, C" start node names and the "_n" stop node names.
        /// </summary>
        private const string POTENTIAL_NODE_NAME = "ContourBankPNode";
        private const string POTENTIAL_NODE_LAYER_NAME = "ContourBankPotentialNode";

        public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";
        public const string TEMP_CUTFILL_BALANCE_SURFACE_NAME = "Temporary Balance Cut/Fill Surface";

        /// <summary>
        /// Nodes whose names start with this prefix, or with GEOMETRY_POTENTIAL_NODE_NAME, are
        /// ignored by all three drag handlers. POTENTIAL_NODE_NAME begins with "Contour", not
        /// "PNode", so it is not caught by that prefix test.
        /// </summary>
        public static string GEOMETRY_NODE_PREXIF = "GNode";
        private const string GEOMETRY_POTENTIAL_NODE_NAME = "PNode";
        private static readonly Color START_LINE_COLOR = Colors.Blue;
        /// <summary>
        /// The same blue as START_LINE_COLOR at alpha 128 of 255, so start lines of unselected
        /// contour sets draw at about half opacity.
        /// </summary>
        private static readonly Color START_INACTIVE_LINE_COLOR = Color.FromArgb(128, 0, 0, 255);
        /// <summary>
        /// Interval in milliseconds handed to the redraw Throttle that drives drawContourLines and
        /// drawGuideLines.
        /// </summary>
        internal static readonly int REDRAW_MAP_DELAY_MILLIS = 40;
        /// <summary>
        /// Static, so the telemetry report about a null UserEnteredContourDistance is sent at most
        /// once per process, shared by every editor instance.
        /// </summary>
        private static bool _hasReportedNullUserDistance = false;

        /// <summary>
        /// Cached node objects for the selected set's start line. drawStartLineNodes reuses them
        /// while the point count is unchanged, and Clear sets this to null so the next draw
        /// rebuilds the layer.
        /// </summary>
        private List<DraggablePoint> _listOfStartDragpoints;
        /// <summary>
        /// Cached stop line nodes covering all stop lines in order. They are reused and rebuilt
        /// under the same rules as _listOfStartDragpoints.
        /// </summary>
        private List<DraggablePoint> _listOfStopDragpoints;

        /// <summary>
        /// Backing field for the lazily created _potentialNode. It is built once and then only
        /// moved.
        /// </summary>
        private DraggablePoint _potentialNode_;
        /// <summary>
        /// Map position of the visible insert cross. It is set by showPotentialNode and read when a
        /// left click inserts a vertex there.
        /// </summary>
        private Point _potentialPoint;
        /// <summary>
        /// Index in the combined vertex numbering (start line points first, then each stop line in
        /// order) after which a left click on the cross inserts. It is -1 when the cross is hidden.
        /// </summary>
        private int _potentialPointIndex;

        /// <summary>
        /// Cached cast of Layer. The _data getter recasts whenever Layer is no longer the same
        /// object as this cache.
        /// </summary>
        private ContourBankData _data_;
        private ContourBankData _data =>
            _data_ != Layer ? _data_ = Layer as ContourBankData : _data_;

        /// <summary>
        /// Four one-shot debouncers. Each handler stops its own timer first, so restarting a timer
        /// within its interval pushes the tick back, and a burst of changes yields a single tick.
        /// The Tag of the apply, rainfall and section hydraulics timers carries extra information
        /// to the next tick.
        /// </summary>
        private readonly DispatcherTimer _debouncedApplyDesign = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(0.5), IsEnabled = false };
        private readonly DispatcherTimer _debouncedRainfallAccumulator = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(0.5), IsEnabled = false };
        private readonly DispatcherTimer _debouncedSectionHydraulicDesign = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(0.25), IsEnabled = false };
        /// <summary>
        /// Throttles the stats text refresh. The 0.25 s interval restarts on every
        /// ThrottledUpdateSectionStats call.
        /// </summary>
        private readonly DispatcherTimer _throttledSectionStats = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(0.25), IsEnabled = false };

        /// <summary>
        /// The token sources below are null until OnControlWindowLoaded and are nulled again in
        /// OnControlWindowClosing. A null source makes the apply and rainfall ticks do nothing.
        /// </summary>
        private CancellationTokenSource? _rainfallAccumulatorCanceller;
        private CancellationTokenSource? _sectionHydraulicsCanceller;
        private CancellationTokenSource? _sectionStatsCanceller;

        /// <summary>
        /// Runs contour and guide line drawing on the UI thread with a cancellation token, using a
        /// REDRAW_MAP_DELAY_MILLIS interval. Kick() requests a redraw.
        /// </summary>
        private readonly Throttle _redrawDebouncer;
        private CancellationTokenSource? _autoApplyCanceller;
        /// <summary>
        /// Raises layerPropertyChangedRecursive with dotted property paths for changes anywhere
        /// below the layer. It is subscribed only while the control window is open.
        /// </summary>
        private readonly NotifyPropertyChangedRecursive<ContourBankData> _recursiveListener;

        /// <summary>
        /// Starts true so the first rainfall pass after water is enabled actually runs. The
        /// accumulation loop clears it at the start of each pass, and edits and errors set it
        /// again.
        /// </summary>
        private bool _dirtyHydraulics = true;
        public bool DirtyHydraulics
        {
            get => _dirtyHydraulics;
            private set => setValue(ref _dirtyHydraulics, value);
        }

        /// <summary>
        /// Property paths compared against the recursive listener's path. Those starting with "."
        /// are only tested with EndsWith, so they match for any owner. Most others are tested with
        /// ==, so only that exact path from ContourBankData matches.
        /// </summary>
        private readonly string _setContourPathLeft = "ContourBankData.ContourSet.Contour.PathLeft";
        private readonly string _setContourPathRight = "ContourBankData.ContourSet.Contour.PathRight";
        private readonly string _contourDataSurface = "ContourBankData.SelectedSurfaceRasterStore";
        private readonly string _contourSetContours = ".ContourSet.Contours";
        private readonly string _selectedContourSetProperty = "ContourBankData.ContourSet.SelectedContour";
        private readonly string _selectedContourProperty = "ContourBankData.SelectedContourSet";
        private readonly string _contourSweepFillVolume = "ContourBankData.ContourSet.Contour.SweepLineForContour.FillVolumeM3";
        private readonly string _contourSectionCount = ".Contour.SweepLine.Profiles";
        private readonly string _guidelinesProperty = "ContourBankData.ContourSet.Contour.SweepLine.SweepProfile.Guidelines";
        private readonly string _setHorizontalProperty = "ContourBankData.ContourSet.HorizontalStartingSteps";
        private readonly string _setContoursProperty = "ContourBankData.ContourSet.Contours";

        private readonly string _statsUseTabsProperty = "ContourBankData.ContoursStats.UseTabDelimiter";
        private readonly string _statsCompactionRatioProperty = "ContourBankData.ContoursStats.CompactionRatio";
        private readonly string _statsShowUnitsProperty = "ContourBankData.ContoursStats.ShowUnits";
        private readonly string _statsIncludeWaterProperty = "ContourBankData.ContoursStats.IncludeHydraulics";
        private readonly string _statsSampleDistanceProperty = "ContourBankData.ContoursStats.SampleDistance";

        /// <summary>
        /// One HorizontalStartingSteps value per contour set, index-aligned with ContourSets. It is
        /// used to spot which set's flag flipped since the last check.
        /// </summary>
        private bool[] _previouslyHorizontalOffsetValues = [];

        /// <summary>
        /// Button of the last node mouse-down: 0 left, 1 right, 2 neither, -1 before any press. The
        /// mouse-up handler uses it to ignore the release of a right-click delete.
        /// </summary>
        private int _lastDraggablePointMouseDownButton = -1;

        /// <summary>
        /// The recursive listener is created here but not subscribed until OnControlWindowLoaded,
        /// so edits made before the window loads schedule no recalculation.
        /// </summary>
        public ContourBankEditor(MapControl mapper, ContourBankData layer) : base(mapper, layer)
        {
            // The Throttle callback receives a token and marshals to the UI thread. Contour lines
            // are drawn before guide lines on each redraw.
            _redrawDebouncer = new Throttle(REDRAW_MAP_DELAY_MILLIS, token => {
                DispatcherHelper.RunOnUI(() => { 
                    drawContourLines(token);
                    drawGuideLines(token);
                });
            });

            _debouncedApplyDesign.Tick += debouncedApplyDesign_Elapsed;
            _debouncedRainfallAccumulator.Tick += debouncedHydraulicDesign_Elapsed;
            _debouncedSectionHydraulicDesign.Tick += debouncedSectionHydraulicDesign_Elapsed;
            _throttledSectionStats.Tick += throttledSectionStats_Elapsed;
            

            // Wraps the layer passed in. _data resolves to that same layer for the snapshot below,
            // because Layer was set by the base constructor.
            _recursiveListener = new NotifyPropertyChangedRecursive<ContourBankData>(layer);

            // Initial snapshot compared by tryToggleContourStartDistances. Without it, the first
            // flag change could not be detected.
            _previouslyHorizontalOffsetValues = _data.ContourSets.Select(set => set.HorizontalStartingSteps).ToArray();
        }

        /// <summary>
        /// Collapses repeated stats requests into one tick 0.25 s after the last call. Each call
        /// also cancels the previous stats token and creates a fresh one.
        /// </summary>
        public void ThrottledUpdateSectionStats()
        {
            _throttledSectionStats?.Stop();

            _sectionStatsCanceller?.Cancel();
            _sectionStatsCanceller?.Dispose();
            _sectionStatsCanceller = new CancellationTokenSource();

            _throttledSectionStats.Start();
        }

        /// <summary>
        /// One-shot tick. The stats text is only rebuilt while the stats window is open, so closed
        /// windows cost nothing.
        /// </summary>
        private void throttledSectionStats_Elapsed(object sender, EventArgs e)
        {
            _throttledSectionStats.Stop();
            try
            {
                if (_data.StatsWindowOpen)
                    UpdateSectionStatsInfo();
            }
            catch (OperationCanceledException){}
        }

        /// <summary>
        /// Runs the debounced auto-apply off the UI thread. A null _autoApplyCanceller means the
        /// control window has closed, so nothing is applied.
        /// </summary>
        private async void debouncedApplyDesign_Elapsed(object? sender, EventArgs e)
        {
            // Stops the timer so the tick fires once per burst. A later edit restarts it with a
            // new token.
            _debouncedApplyDesign.Stop();
            try
            {
                // Stats refresh is scheduled before the apply, so it runs on its own 0.25 s timer
                // regardless of how long the apply takes.
                if(_data.StatsWindowOpen)
                    ThrottledUpdateSectionStats();
                // Captures the token once. An edit arriving during the apply cancels this source
                // and creates a new one, which stops this run but leaves the next one unaffected.
                var autoApplyToken = _autoApplyCanceller?.Token;
                if (autoApplyToken is null)
                    return;
                // The scheduling path calls BusyStatus.Cancel before restarting this timer, so the
                // flag is cleared here. Otherwise the new run would start out marked as cancelled.
                _data.BusyStatus.IsCancelled = false;
                // The design runs on a pool thread. ConfigureAwait(false) keeps the rest of this
                // handler off the UI thread. Cancellation surfaces as OperationCanceledException
                // and is swallowed below.
                await Task.Run(() =>
                    applyContourDesign(autoApplyToken.Value)
                ).ConfigureAwait(false);
            }
            catch(OperationCanceledException)
            {}
        }

        /// <summary>
        /// Recomputes hydraulics in profiles and plots, then refreshes every display that depends
        /// on them. It runs on the UI thread because DispatcherTimer ticks there.
        /// </summary>
        private void debouncedSectionHydraulicDesign_Elapsed(object sender, EventArgs e)
        {
            _debouncedSectionHydraulicDesign.Stop();
            // Tag true requests the optimized, hydraulic-design-only calculation. It is reset to
            // false so that a later tick defaults to the full calculation unless a caller sets
            // true again.
            var opitimizedCalculation = _debouncedSectionHydraulicDesign.Tag is bool hydraulicDesignOnly && hydraulicDesignOnly;
            _debouncedSectionHydraulicDesign.Tag = false;
            try
            {
                // When the section canceller is null (window closed), the default token is used,
                // which can never be cancelled.
                _data.RecalculateHydraulicsInProfilesAndPlots(opitimizedCalculation, _sectionHydraulicsCanceller?.Token ?? default);
                // If rainfall accumulation is still running or its inputs changed, the water
                // solutions just computed are based on old accumulations, so every profile is
                // flagged stale.
                if(_data.IsUpdatingHydraulics || DirtyHydraulics)
                    markAllWaterSolutionsStale();
                // Redraws breach and erosion shapes, contour summaries, water stats, section stats
                // and profile indicators from the new results, in that order.
                mapHydraulicsIssues(_data.HydraulicsEnabled);
                updateContourSpecificStats();
                UpdateWaterStatsInfo();
                ThrottledUpdateSectionStats();
                UpdateMapProfileIndicators();
            }
            catch (OperationCanceledException){}
        }

        /// <summary>
        /// Runs rainfall accumulation on a pool thread and then schedules an optimized section
        /// hydraulics pass. The canceller test needs a non-null, uncancelled source: a null source
        /// gives null, which is not equal to false, so nothing runs after the window closes.
        /// </summary>
        private async void debouncedHydraulicDesign_Elapsed(object sender, EventArgs e)
        {
            _debouncedRainfallAccumulator.Stop();
            if (!_data.IsUpdatingHydraulics && _rainfallAccumulatorCanceller?.IsCancellationRequested == false)
            {
                // Set before the first await so that edits arriving meanwhile only mark
                // DirtyHydraulics instead of starting a second run (see the scheduling branch in
                // layerPropertyChangedRecursive).
                _data.IsUpdatingHydraulics = true;
                var cancelToken = _rainfallAccumulatorCanceller?.Token ?? default;
                try
                {
                    // Repeats while inputs changed during the previous await. Example: a start
                    // line drag during pass one sets DirtyHydraulics, so a second pass runs. With
                    // no surface, the flag is cleared and the loop ends after one pass.
                    while(DirtyHydraulics && _data.HydraulicsEnabled && !cancelToken.IsCancellationRequested)
                    {
                        DirtyHydraulics = false;
                        // The raster is converted on the UI thread before Task.Run, so the worker
                        // only sees this snapshot.
                        var rasterStore = _data.SelectedSurfaceRasterStore?.ToFastRaster();
                        cancelToken.ThrowIfCancellationRequested();

                        if (rasterStore is not null)
                        {
                            // Profiles are marked stale before the accumulations change. The
                            // section hydraulics tick scheduled afterwards recomputes them.
                            markAllWaterSolutionsStale();
                            await Task.Run(() => _data.UpdateRainfallAccumulations(rasterStore, cancelToken), cancelToken);
                            // Restarting with Tag true makes the next section tick run the
                            // optimized calculation, since only accumulations changed.
                            _debouncedSectionHydraulicDesign.Stop();
                            _debouncedSectionHydraulicDesign.Tag = true;
                            _debouncedSectionHydraulicDesign.Start();
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (DrainageValidationException ex)
                {
                    // On a validation error, water flow is switched off and left dirty.
                    // Re-enabling it then runs a full accumulation pass instead of reusing partial
                    // results.
                    DirtyHydraulics = true;
                    _data.HydraulicsEnabled = false;

                    // Cancels and recreates the rainfall token so that re-enabling water flow can
                    // schedule a new run.
                    cancelRainfallCalculations(true);

                    _data.IsUpdatingHydraulics = false;

                    Telemetry.TrackException(ex);
                    MessageBoxHelper.Show("Water Flow has been disabled because we encountered an error during calculations. To try again, re-enable water flow." + "\n\n" + ex.Message, "Error in water Flow");
                }
                finally
                {
                    // Always clears the running flag, including after cancellation, so the next
                    // tick's guard can pass.
                    _data.IsUpdatingHydraulics = false;
                }
            }
        }

        /// <summary>
        /// Central dispatcher for nested layer changes. propertyNames is a dotted path such as
        /// "ContourBankData.ContourSet.Contour.PathLeft". Several independent checks below can each
        /// fire for the same path, so one change may trigger a redraw, an auto-apply, a rainfall
        /// run and a stats refresh together.
        /// </summary>
        private void layerPropertyChangedRecursive(object s, string propertyNames)
        {
            //Listen to property changes on children of the layer

            if (propertyNames.Contains(nameof(LayerVariablesCollection)) ||
                propertyNames.EndsWith("EditSweepProfileNodesDirectly") ||
                propertyNames.EndsWith("WaterAnnotation") ||
                propertyNames.EndsWith("WaterShapes") ||
                propertyNames.EndsWith("BreachShapes") ||

                propertyNames.Contains(nameof(ContourBankData.BusyStatus) + ".") ||

                propertyNames.Contains("CutFillRatioDisplay") ||
                propertyNames.Contains(nameof(ContourBankData.IsApplyingUpdates)) ||
                propertyNames.Contains(nameof(ContourBankData.ElevationLayers)) ||
                propertyNames.Contains(nameof(ElevationLayerVariables)) ||
                propertyNames.Contains(nameof(ContourBankData.OverlayLayers)) ||
                propertyNames.EndsWith("HydraulicsIsEasilyErodible") ||
                propertyNames.EndsWith("ExampleMaximumFlowVelocity") ||
                propertyNames.EndsWith("LeftAccumulations") ||
                propertyNames.EndsWith("RightAccumulations"))
            {
                // Paths matched above are display, output or status properties, and several are
                // written by the work this method schedules (BusyStatus children,
                // IsApplyingUpdates, accumulations). Returning here keeps them from scheduling any
                // of the work below.
                return;
            }

            // Only the enable switch itself. The other three are water model parameters, and any
            // of the four counts as a hydraulics change.
            var togglingHydraulics = propertyNames.EndsWith(nameof(ContourBankData.HydraulicsEnabled));
            var hydraulicsChanging = togglingHydraulics ||
                propertyNames.EndsWith(nameof(ContourBankData.ManningsRoughness)) ||
                propertyNames.EndsWith(nameof(ContourBankData.MaxFlowVelocityMetersPerSecond)) ||
                propertyNames.EndsWith(nameof(ContourBankData.RainfallMetersPerHour));

            // True when the list of profiles on a contour's sweep line changes.
            var contourSectionCount = propertyNames.EndsWith(_contourSectionCount);

            // Any change to cross-section geometry: profile nodes, batters, curves, handles,
            // profile distance or prevailing slope. These require both a new design and new
            // section hydraulics.
            var contourSectionsChanging = propertyNames.EndsWith(".SweepProfile") ||
                contourSectionCount || 
                propertyNames.Contains("SweepNode") ||
                propertyNames.Contains("SweepBatter") ||
                propertyNames.Contains("ISweepCurve") ||
                propertyNames.Contains("BezierCurveConstrained") ||
                propertyNames.Contains("StraightCurve") ||
                (propertyNames.Contains("SweepProfile") && (
                    propertyNames.EndsWith("PrevailingSlope") ||
                    propertyNames.EndsWith("Distance") ||
                    propertyNames.EndsWith("Nodes") ||
                    propertyNames.EndsWith("BatterLeft") ||
                    propertyNames.EndsWith("BatterRight") ||
                    propertyNames.EndsWith("CurveLeft") ||
                    propertyNames.EndsWith("CurveRight") ||
                    propertyNames.EndsWith("HandleDeltaLeft") ||
                    propertyNames.EndsWith("HandleDeltaRight")
                ));
            

            // Exact match, so only the flag on a ContourSet directly under ContourBankData
            // triggers conversion of start distances between vertical and horizontal step meaning.
            if(propertyNames == _setHorizontalProperty)
            {
                //reset distance by %
                tryToggleContourStartDistances();
            }

            // A change of the selected surface raster affects paths, the design, hydraulics and
            // stats, so it is folded into several checks below.
            bool contourData = propertyNames.EndsWith(_contourDataSurface);

            // Inputs that shape the contour paths. Paths for all sets are recomputed
            // synchronously, then the map redraw is throttled and the profile indicators
            // debounced.
            if (propertyNames.EndsWith(".StartLine") ||
                propertyNames.EndsWith(".StopLines") ||
                propertyNames.EndsWith("SlopePercent") ||
                propertyNames.EndsWith("InitialContourDirection") ||
                propertyNames.EndsWith("KernelWidth") ||
                propertyNames.EndsWith("ReverseRightGrade") ||
                propertyNames.EndsWith(".Contour.StartDistance") || 
                propertyNames.EndsWith(_contourSetContours) ||
                contourData)
            {
                recalculatePaths();
                _redrawDebouncer.Kick();
                UpdateMapProfileIndicators();
            }

            if (propertyNames.EndsWith(".UserEnteredContourDistance"))
                UpdateMapProfileIndicators();

            if (propertyNames.EndsWith(_selectedContourSetProperty) || propertyNames.EndsWith(_selectedContourProperty))
                _redrawDebouncer.Kick();

            // Toggling auto-update on must trigger an apply, but the toggle itself does not
            // invalidate the design, so RequiresUpdate is left alone for it.
            bool setSpacing = propertyNames.EndsWith(".AutoUpdateChanges");

            // Design-affecting change: either flag the design as stale, or, with auto-update on,
            // cancel any running apply and restart the 0.5 s debounce.
            if (contourSectionsChanging || (propertyNames == _setContourPathRight) || (propertyNames == _setContourPathLeft) || contourData || setSpacing)//respond to autoUpdate
            {
                if(!setSpacing)
                    _data.RequiresUpdate = true;
                if (_data.AutoUpdateChanges)
                {
                    // The path that triggered the apply is kept on the timer for its tick.
                    _debouncedApplyDesign.Tag = propertyNames;
                    _debouncedApplyDesign.Stop();

                    // Cancels both the busy job and the previous auto-apply token, then creates a
                    // fresh source. An apply in progress is abandoned and only the latest edit is
                    // applied.
                    _data.BusyStatus.Cancel();
                    _autoApplyCanceller?.Cancel();
                    _autoApplyCanceller?.Dispose();
                    _autoApplyCanceller = new CancellationTokenSource();

                    _debouncedApplyDesign.Start();
                }
                else if(_data.StatsWindowOpen)
                    ThrottledUpdateSectionStats();
            }

            // Rainfall accumulation inputs: contour paths, the surface, the contour list, or water
            // flow being switched on.
            if ((propertyNames == _setContourPathRight) || 
                (propertyNames == _setContourPathLeft) || 
                contourData || 
                propertyNames == _setContoursProperty ||
                (togglingHydraulics && _data.HydraulicsEnabled))
            {
                // Turning water on does not mark anything dirty. If DirtyHydraulics is already
                // false, the accumulation loop skips its body and the existing accumulations are
                // kept.
                if (!togglingHydraulics)
                {
                    DirtyHydraulics = true;
                    markAllWaterSolutionsStale();
                }
                // Like the apply timer's Tag, this keeps the triggering path on the rainfall
                // timer.
                _debouncedRainfallAccumulator.Tag = propertyNames;
                // While a run is in progress, nothing is restarted. The running loop sees
                // DirtyHydraulics set above and does another pass. Otherwise the token is replaced
                // so the tick's guard passes, and the timer starts.
                if (_data.HydraulicsEnabled && !_data.IsUpdatingHydraulics)
                {
                    cancelRainfallCalculations(true);
                    _debouncedRainfallAccumulator.Start();
                }
            }

            // Exact fill volume path of a contour's sweep line: the contour summaries are rebuilt.
            if (propertyNames == _contourSweepFillVolume)
            {
                //Relay the fill volume to the parent
                updateContourSpecificStats();
            }

            // Geometry changes refresh summaries and geometry stats. A surface change counts only
            // when no rainfall run is in progress.
            if((propertyNames == _setContourPathRight) || (propertyNames == _setContourPathLeft) || (propertyNames == _setContoursProperty) || (contourData && !_data.IsUpdatingHydraulics))
            {
                updateContourSpecificStats();
                if (_data.StatsWindowOpen)
                    UpdateContoursGeometryStatsInfo();
            }
        
            // Schedules section hydraulics for water parameter changes (when water is on) or
            // section geometry changes. The timer only restarts when water is on, so with water
            // off this just stops a pending tick.
            if ((hydraulicsChanging && _data.HydraulicsEnabled) || contourSectionsChanging)
            {
                _debouncedSectionHydraulicDesign.Stop();
                // Keeps the optimized mode only if the pending tick already asked for it and this
                // change is a water parameter. Example: rainfall finished with Tag true, then a
                // ManningsRoughness edit keeps it true, but a SweepNode edit sets it false and
                // forces the full calculation.
                var optimizedCalculation = _debouncedSectionHydraulicDesign.Tag is bool hydraulicsChanging1 && hydraulicsChanging1;
                _debouncedSectionHydraulicDesign.Tag = optimizedCalculation && hydraulicsChanging;

                if (_data.HydraulicsEnabled)
                    _debouncedSectionHydraulicDesign.Start();
            }

            // Stats text is only rebuilt while the stats window is open. Each formatting option
            // refreshes the sections it affects.
            if (_data.StatsWindowOpen)
            {
                // Delimiter, units, compaction ratio and the water toggle affect every stats
                // section, so all four are rebuilt.
                if (propertyNames == _statsUseTabsProperty ||
                    propertyNames == _statsShowUnitsProperty ||
                    propertyNames == _statsCompactionRatioProperty ||
                    propertyNames == _statsIncludeWaterProperty)
                {
                    UpdateContoursGeometryStatsInfo();
                    UpdateCutFillStatsInfo();
                    UpdateWaterStatsInfo();
                    ThrottledUpdateSectionStats();
                }
            
                // Sample distance only affects the interpolated geometry text.
                if(propertyNames == _statsSampleDistanceProperty)
                {
                    UpdateContoursGeometryStatsInfo();
                }

                // A new selected surface changes the cut/fill comparison.
                if(propertyNames.EndsWith($".{nameof(ContourBankData.SelectedSurface)}"))
                {
                    UpdateCutFillStatsInfo();
                }

            }

            // Guidelines are drawn by the same throttled redraw as the contours.
            if(propertyNames == _guidelinesProperty)
                _redrawDebouncer.Kick();
        }

        /// <summary>
        /// Stops the rainfall debounce and cancels and disposes its token source. With
        /// mightRestart, a new source is created so a later tick can pass its guard. Otherwise the
        /// source stays null and rainfall cannot run until the window loads again.
        /// </summary>
        private void cancelRainfallCalculations(bool mightRestart = false)
        {
            _debouncedRainfallAccumulator.Stop();
            _rainfallAccumulatorCanceller?.Cancel();
            _rainfallAccumulatorCanceller?.Dispose();
            if(mightRestart)
                _rainfallAccumulatorCanceller = new CancellationTokenSource();
            else
                _rainfallAccumulatorCanceller = null;
        }

        /// <summary>
        /// Rebuilds the summary of every contour in every set against the current surface and water
        /// flag.
        /// </summary>
        private void updateContourSpecificStats()
        {
            foreach(var subset in _data.ContourSets)
            {
                foreach(var contour in subset.Contours)
                {
                    contour.UpdateSummary(_data.SelectedSurfaceRasterStore, _data.HydraulicsEnabled);
                }
            }
        }

        /// <summary>
        /// Without a surface, existing paths are left unchanged. Otherwise every set recomputes its
        /// paths against the surface and all stop lines.
        /// </summary>
        private void recalculatePaths()
        {
            var sourceRaster = _data.SelectedSurfaceRasterStore;
            if (sourceRaster != null)
            {
                foreach (var cSet in _data.ContourSets)
                {
                    cSet.UpdateContourPaths(sourceRaster, _data.StopLines);
                }
            }
        }

        /// <summary>
        /// When a set's HorizontalStartingSteps flag flips, each non-zero StartDistance is
        /// converted between the two meanings. Example: set 0 was false and is now true, so each
        /// non-zero distance goes through CalculateHorizontalDistance along that set's start line.
        /// Sets beyond the old snapshot's length, or with fewer than 2 start points, are not
        /// converted.
        /// </summary>
        private void tryToggleContourStartDistances()
        {
            var surfaceRaster = _data.SelectedSurfaceRasterStore;
            if(surfaceRaster != null)
            {
                for (var i = 0; i < _data.ContourSets.Count; i++)
                {
                    var currentSet = _data.ContourSets[i];
                    var startLine = currentSet.StartLine.ToList();

                    if(i < _previouslyHorizontalOffsetValues.Length && 
                        _previouslyHorizontalOffsetValues[i] != currentSet.HorizontalStartingSteps &&
                        startLine != null &&
                        startLine.Count >= 2)
                    {
                        // Zero distances are skipped, so a contour at the start line stays there.
                        foreach(var contour in currentSet.Contours.Where(c => c.StartDistance != 0))
                        {
                            if(currentSet.HorizontalStartingSteps)
                            {
                                contour.StartDistance = ContourCalculations.CalculateHorizontalDistance(
                                    contour.StartDistance,
                                    currentSet.IsUphill,
                                    surfaceRaster,
                                    startLine);
                            }
                            else
                            {
                                contour.StartDistance = ContourCalculations.CalculateVerticalDistance(
                                    contour.StartDistance,
                                    surfaceRaster,
                                    startLine);
                            }
                        }
                    }
                }
            }
            // The snapshot is refreshed even when no surface was available. A flip made without a
            // surface is therefore not converted later.
            _previouslyHorizontalOffsetValues = _data.ContourSets.Select(set => set.HorizontalStartingSteps).ToArray();
        }

        /// <summary>
        /// Flags the water solution of every profile on every contour as stale, so none of them
        /// count as current until hydraulics run again.
        /// </summary>
        private void markAllWaterSolutionsStale()
        {
            foreach (var contourSubSet in _data.ContourSets)
            {
                foreach (var contour in contourSubSet.Contours)
                {
                    foreach (var profile in contour.SweepLine.Profiles)
                    {
                        profile.staleWaterSolution = true;
                    }
                }
            }
        }

        /// <summary>
        /// Created on first use and then only moved by showPotentialNode. Shown and hidden through
        /// the opacity of its own layer.
        /// </summary>
        private DraggablePoint _potentialNode
        {
            get
            {
                if (_potentialNode_ == null)
                {
                    _potentialNode_ = new DraggablePoint
                    {
                        CenterUtm = new Point(0, 0),
                        DisplayName = false,
                        PointName = POTENTIAL_NODE_NAME,
                        PointToolTip = "Click to insert vertex at this location",
                        DraggablePointType = DraggablePointTypes.Cross,
                        FillColor = Colors.Red,
                        PixelWidth = 10.5,
                        PixelHeight = 10.5
                    };
                }
                return _potentialNode_;
            }
        }

        public override MappingCursorType CreateCursor => MappingCursorType.Cross;

        public override MappingCursorType EditCursor => MappingCursorType.Cross;

        /// <summary>
        /// Ignores geometry nodes. A left click on the insert cross inserts a vertex between
        /// _potentialPointIndex and the next index. On a real vertex, a right click deletes it and
        /// a left click starts a drag with an undo point.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            ContourBankData data = Layer as ContourBankData;

            var nodeName = dragData.Key;

            if (nodeName.StartsWith(GEOMETRY_NODE_PREXIF) || nodeName.StartsWith(GEOMETRY_POTENTIAL_NODE_NAME))
                return;

            bool leftButtonPressed = Mouse.LeftButton == MouseButtonState.Pressed;
            bool rightButtonPressed = Mouse.RightButton == MouseButtonState.Pressed;
            // Left wins when both buttons are down. The value is read again on mouse-up to skip
            // the release of a right-click delete.
            _lastDraggablePointMouseDownButton = leftButtonPressed ? 0 : rightButtonPressed ? 1 : 2;

            if (nodeName == POTENTIAL_NODE_NAME)
            {
                if (leftButtonPressed)
                {
                    // Insert uses the combined index from showPotentialNode. Example: a cross on
                    // start segment 1 inserts between vertices 1 and 2.
                    var newIndex = _potentialPointIndex;
                    var param = new Tuple<LayerVariables, int, int, Point>(data, newIndex, newIndex + 1, _potentialPoint);
                    Commands.InsertVertex.Execute(param, MapControl);
                }
            }
            else
            {
                // Negative means a stop node name whose number failed to parse. Nothing is done
                // for it.
                var dragIndex = getVertexIndex(nodeName);
                if (dragIndex < 0)
                    return;

                // Stop line nodes are named "_n". Every other name here is a start line vertex.
                var dragPnt = !nodeName.StartsWith("_");

                if (rightButtonPressed)
                {
                    // A start line keeps at least 2 points: deleting from a 2-point start line
                    // beeps and does nothing. Stop line vertices are deleted without this check.
                    if(dragPnt && data.CurrentStartLine.Count <= 2)
                    {
                        Beeper.Beep(470, 100);
                        return;
                    }
                    var param = new Tuple<LayerVariables, int>(data, dragIndex);
                    Commands.DeleteVertex.Execute(param, MapControl);
                }
                else
                {
                    // The undo point is the vertex position before the drag, read from the layer
                    // after the base handler has run.
                    base.MapControl_DraggablePointMouseDown(sender, dragData);
                    DragUndoPoint = data.GetVertex(dragIndex);
                }
            }
        }

        /// <summary>
        /// Moves the vertex live while dragging. The final argument true marks the move as in
        /// progress; mouse-up repeats the move with false.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            var nodeName = dragData.Key;

            // getVertexIndex runs before the prefix check below and throws on a blank node name.
            var dragIndex = getVertexIndex(nodeName);

            if (nodeName.StartsWith(GEOMETRY_NODE_PREXIF) || nodeName.StartsWith(GEOMETRY_POTENTIAL_NODE_NAME))
                return;

            var point = dragData.Value;

            MoveVertex(dragIndex, point.X, point.Y, true);
        }

        /// <summary>
        /// Completes a drag: the base handler runs, a surface is chosen when needed, then the
        /// vertex is moved again with false using the position stored in the layer.
        /// </summary>
        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            var nodeName = dragData.Key;

            var dragIndex = getVertexIndex(nodeName);

            if (nodeName.StartsWith(GEOMETRY_NODE_PREXIF) || 
                nodeName.StartsWith(GEOMETRY_POTENTIAL_NODE_NAME))
                return;

            if(nodeName == POTENTIAL_NODE_NAME)
                return;

            // On a right click, the vertex was already deleted on mouse-down, so the matching
            // release must not move anything.
            if (_lastDraggablePointMouseDownButton == 1)
                return;//Part of the right-click, 2-step click in draggable point mapping, on DOWN the points are deleted, remove the UP

            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);

            // Only after a start line vertex moves, and only when no surface is chosen yet, the
            // surface under the start lines is selected.
            if (!nodeName.StartsWith("_"))
                if(_data.SelectedSurface == null)
                    _data.SelectedSurface = _data.FindSurfaceUnderStartLines();

            // Reads back the stored vertex rather than the mouse position, so the final move uses
            // what the layer actually kept.
            var point = _data.GetVertex(dragIndex);

            MoveVertex(dragIndex, point.X, point.Y, false);
        }

        /// <summary>
        /// Return the index of the vertex represented by this node name.  
        /// Start line nodes is a capital letter -> A, B, C, ...
        /// Stop line nodes are an underscore -> _0, _1, _2, ...
        /// </summary>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        private int getVertexIndex(string nodeName)
        {
            // Names the layer never issues are rejected. Whitespace-only names throw instead of
            // returning -1.
            if (string.IsNullOrWhiteSpace(nodeName))
                throw new ArgumentException("point name can't be null or empty(Contour bank)", "nodeName");

            int dragIndex;

            // Stop node numbers are global across all stop lines and follow the selected set's
            // start line. Example: a 3-point start line and node "_2" give index 3 + 2 = 5.
            if (nodeName.StartsWith("_"))
            {
                var shiftBy = 0;
                if (_data.SelectedContourSet?.StartLine != null)
                    shiftBy = _data.SelectedContourSet.StartLine.Count;
                if (!int.TryParse(nodeName.TrimStart('_'), out var index))
                    return -1;

                dragIndex = shiftBy + index;
            }
            else
            {
                // Start line names map through ABCPointNames, the same scheme drawStartLineNodes
                // uses to name them.
                dragIndex = ABCPointNames.NameToIndex(nodeName);
            }

            return dragIndex;
        }

        /// <summary>
        /// The insert cross follows the mouse, snapping to the nearest potential point on a start
        /// or stop line.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            showPotentialNode(e.location_Real);
        }

        /// <summary>
        /// Handles direct layer property changes; nested paths go to layerPropertyChangedRecursive
        /// instead. Each case redraws the map layers that depend on that property.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

            switch (args.PropertyName)
            {
                case nameof(ContourBankData.ShowCutFillSurface):
                    showCutFillSurfaceIfRequired(_data.SelectedSurface, _data.ActiveDesignSurface);
                    break;
                case nameof(ContourBankData.CurrentStartLine):
                    drawStartLineNodes();
                    drawStartLines();
                    _redrawDebouncer.Kick();
                    UpdateMapProfileIndicators();
                    break;
                case nameof(ContourBankData.StopLines):
                    // Replacing stop lines clears undo/redo before the stop lines and their nodes
                    // are redrawn.
                    if(MapControl != null)
                        ControlLayerManagement.Commands.ResetUndoRedo.Execute(null, MapControl);
                    drawStopLines();
                    drawStopLinesNodes();
                    break;
                case nameof(ContourBankData.SelectedContourSet):
                    drawStartLineNodes();
                    UpdateMapProfileIndicators();
                    break;
                case nameof(ContourBankData.ContourSets):
                    drawStartLineNodes();
                    drawStartLines();
                    _redrawDebouncer.Kick();
                    UpdateMapProfileIndicators();
                    break;
            }
        }

        //Window and interaction 
        public override Window CreateControlWindow()
        {
            // The window's DataContext is the layer itself, so its bindings edit ContourBankData
            // directly.
            return new WindowContourBanks
            {
                DataContext = Layer,
                Owner = ParentWindow,
            };
        }

        /// <summary>
        /// True while a control window instance exists.
        /// </summary>
        public bool WindowOpen => ControlWindow is not null;

        /// <summary>
        /// Creates the rainfall, section hydraulics and auto-apply token sources and subscribes to
        /// nested changes. From here on, edits schedule recalculation.
        /// </summary>
        public void OnControlWindowLoaded()
        {
            _rainfallAccumulatorCanceller = new CancellationTokenSource();
            _recursiveListener.PropertyChangedRecursive += layerPropertyChangedRecursive;
            _sectionHydraulicsCanceller = new CancellationTokenSource();
            _autoApplyCanceller = new CancellationTokenSource();

            // Redraws, or for disabled water clears, the breach and erosion markers of the current
            // state.
            mapHydraulicsIssues(_data.HydraulicsEnabled);
            
            if(_data.HasBeenApplied)
            {
                //When re-editing, if we don't have complete data, reapply
                if (_data.HydraulicsEnabled && (DirtyHydraulics || !_data.HasCompleteWaterData))
                {
                    // Setting false then true raises two HydraulicsEnabled changes. The second
                    // reaches the rainfall scheduling branch of layerPropertyChangedRecursive with
                    // water on, which starts the accumulation debounce.
                    _data.HydraulicsEnabled = false; //Hack to force propertyChanged
                    _data.HydraulicsEnabled = true;
                }
            }
            else
            {
                // For a layer never applied, the three water parameters are initialized. These are
                // the same three that OnControlWindowClosing caches while water flow is on.
                OverlayEditor.InitializeProperties(_data,
                    nameof(ContourBankData.ManningsRoughness),
                    nameof(ContourBankData.RainfallMetersPerHour),
                    nameof(ContourBankData.MaxFlowVelocityMetersPerSecond));
            }
        }

        /// <summary>
        /// Unsubscribes first so no new work is scheduled. Then every token is cancelled, disposed
        /// and nulled. Ticks that fire later find null sources: the apply tick returns, and the
        /// rainfall guard fails.
        /// </summary>
        public void OnControlWindowClosing()
        {
            _recursiveListener.PropertyChangedRecursive -= layerPropertyChangedRecursive;
            cancelRainfallCalculations();
            
            _sectionHydraulicsCanceller?.Cancel();
            _sectionHydraulicsCanceller?.Dispose();
            _sectionHydraulicsCanceller = null;

            _autoApplyCanceller?.Cancel();
            _autoApplyCanceller?.Dispose();
            _autoApplyCanceller = null;

            _sectionStatsCanceller?.Cancel();
            _sectionStatsCanceller?.Dispose();
            _sectionStatsCanceller = null;

            // Drops the reference to the preview design layer. The layer itself is not deleted
            // here.
            _data.ActiveDesignSurface = null;

            
        // The three water parameters are cached only when water flow was on, so values from a run
        // with water off do not replace earlier ones.
        var cacheType = typeof(ContourBankData);
            if (_data.HydraulicsEnabled)
            {
                OverlayEditor.CacheLastEditedPropertyValue(cacheType, nameof(ContourBankData.ManningsRoughness), _data.ManningsRoughness);
                OverlayEditor.CacheLastEditedPropertyValue(cacheType, nameof(ContourBankData.RainfallMetersPerHour), _data.RainfallMetersPerHour);
                OverlayEditor.CacheLastEditedPropertyValue(cacheType, nameof(ContourBankData.MaxFlowVelocityMetersPerSecond), _data.MaxFlowVelocityMetersPerSecond);
            }
        }

        /// <summary>
        /// Full redraw: hides the insert cross, redraws lines and nodes directly, throttles contour
        /// and guide drawing, and debounces profile indicators.
        /// </summary>
        public override void Update()
        {
            ShowPotentialNode(false);
            drawStartLines();
            drawStopLines();
            _redrawDebouncer.Kick();
            drawStartLineNodes();
            drawStopLinesNodes();

            UpdateMapProfileIndicators();
        }

        private DispatcherTimer? _profileDebouncer;
        /// <summary>
        /// A new 50 ms timer at ApplicationIdle priority replaces and stops any pending one. A
        /// burst of calls therefore builds the indicators once, after input has settled.
        /// </summary>
        public void UpdateMapProfileIndicators()
        {
            _profileDebouncer?.Stop();
            _profileDebouncer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(50),
                DispatcherPriority.ApplicationIdle,
                mapUpdaterBody,
                Dispatcher.CurrentDispatcher);
            _profileDebouncer.Start();
        }

        /// <summary>
        /// Shapes5 is cleared on every call. With water on, breach and erosion paths are collected
        /// from every contour using one running id passed by ref, so ids stay unique across
        /// contours. With water off, the breach and erosion flags of every contour are reset.
        /// </summary>
        private void mapHydraulicsIssues(bool waterEnabled)
        {
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes5);

            if (waterEnabled)
            {
                var shapes5 = new List<IShape>();

                var cutId1 = 0;
                foreach (var contourSubSet in _data.ContourSets)
                {
                    foreach (var c in contourSubSet.Contours)
                    {
                        shapes5.AddAll(c.GetBreachAndErodePaths(contourSubSet.IsUphill, ref cutId1));
                    }
                }
                MapControl?.UpdateInteractiveShapes(MapperLayerNameShapes5, shapes5);
            }
            else
            {
                foreach (var contourSubSet in _data.ContourSets)
                {
                    foreach (var contour in contourSubSet.Contours)
                    {
                        contour.HasWaterBreach = false;
                        contour.HasWaterErosion = false;
                    }
                }
            }
        }

        /// <summary>
        /// Timer callback for UpdateMapProfileIndicators. It stops and nulls the timer before
        /// working, so a call made during the build schedules a fresh one.
        /// </summary>
        private void mapUpdaterBody(object? sender, EventArgs e)
        {
            if (_profileDebouncer is not null)
            {
                _profileDebouncer?.Stop();
                _profileDebouncer = null;

                // Shapes4 is cleared first. If the layer reports no contour lines, the map is left
                // empty and the prevailing slope is not refreshed.
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes4);
                var pathLists = _data.GetContourLines3D(out var resultGlobalBounds);
                if (pathLists == null || pathLists.Count == 0)
                    return;

                _data.SelectedSurfaceRasterStore.ToFastRaster();
                // Marker length is 30 screen pixels converted to map units, truncated, with a
                // minimum of 2. Example: at 0.5 m per pixel it is 15 m, and the sample points sit
                // 7 m either side (integer division of 15 by 2).
                var perpendicularlLineLength_real = (int)MapControl.CoordinateConverter.PixelToReal_Size(new Size(30, 0)).Width;
                perpendicularlLineLength_real = perpendicularlLineLength_real < 2 ? 2 : perpendicularlLineLength_real;

                var count = 0;
                var shapes4 = new List<IShape>();

                var currentContourSet = _data.SelectedContourSet;

                // Only contours of the selected set get indicators: a grey dot on the path and a
                // yellow line across it for each profile.
                foreach (var contour in currentContourSet.Contours)
                {
                    var sweepLine = contour.SweepLine;

                    var resultPoints = contour.GetPath(currentContourSet.IsUphill).Select(p => p.ToPoint3D()).Reverse().ToList();
                    // The reversed path is written into SweepLine.Points, so each indicator
                    // refresh also updates the sweep line geometry from the contour's current
                    // path.
                    var list = (sweepLine.Points = resultPoints).Select(p => p.ToPoint()).ToList();

                    if (list.CountIsGreaterOrEqualTo(2))
                    {
                        foreach (var sweepProfile in sweepLine.Profiles)
                        {
                            // Profiles store a user-entered distance. ContourSweepDistance
                            // converts it to a distance along this reversed path. A null entry
                            // counts as 0 and is reported once to telemetry.
                            var distance = ContourSweepDistance.Convert(contour, currentContourSet.IsUphill, sweepProfile.UserEnteredContourDistance ?? 0);
                            if (!_hasReportedNullUserDistance && sweepProfile.UserEnteredContourDistance == null)
                            {
                                Telemetry.TrackException(new NullReferenceException("UserEnteredContourDistance must not be null in Contours tool!"));
                                _hasReportedNullUserDistance = true;
                            }
                            sweepProfile.Distance = distance;
                            var nodes = sweepProfile.Nodes;

                            var totalLength = PolyLineUtils.Length(list);

                            // Profiles with no nodes, a negative distance, or a distance past the
                            // end are skipped. Both sides are truncated, so a length of 100.7 and
                            // a distance of 100.9 still draw.
                            if (!nodes.Any() || distance < 0 || Math.Truncate(distance) > Math.Truncate(totalLength))
                                continue;

                            // The marker spans from the leftmost node offset to the rightmost,
                            // clamped to include the centre line. Example: nodes at X = 3..8 give
                            // startX 0 and stopX 8.
                            var startX = nodes.First().X < 0 ? nodes.First().X : 0;
                            var stopX = nodes.Last().X > 0 ? nodes.Last().X : 0;
                            
                            // Two points half the marker length ahead and behind are rotated 90°
                            // about their midpoint, giving a segment perpendicular to the path.
                            // Its bearing sets the direction in which the node offsets are laid
                            // out from the on-line point.
                            var pt1Tmp = PolyLineUtils.PointAtDistanceAlongLine(list, distance + perpendicularlLineLength_real / 2);
                            var pt2Tmp = PolyLineUtils.PointAtDistanceAlongInfiniteLine(list, distance - perpendicularlLineLength_real / 2);

                            var startOfLine = ((pt2Tmp.ToVector() + pt1Tmp.ToVector()) / 2).ToPoint();
                            var onLine = PolyLineUtils.PointAtDistanceAlongInfiniteLine(list, distance);
                            pt1Tmp = pt1Tmp.RotatePointAroundPoint(startOfLine, 90);
                            pt2Tmp = pt2Tmp.RotatePointAroundPoint(startOfLine, 90);

                            var bearing = GeoCalcs.Points2Bearing(pt1Tmp, pt2Tmp);

                            var pt1 = onLine.MovePoint(bearing, startX);
                            var pt2 = onLine.MovePoint(bearing, stopX);

                            var brush = new SolidColorBrush(Color.FromArgb(155, 155, 155, 155));
                            // Ids come from one counter shared by all shapes in this layer, so
                            // every shape gets a distinct id.
                            shapes4.Add(new ShapeCircle(onLine, 5, brush, "") { Id = count++ });
                            shapes4.Add(new ShapeLine(pt1, pt2, Colors.Yellow, 2, DashStyles.Solid, PenLineCap.Flat, "profile" + sweepProfile.Name, count++));

                            // Only the selected contour gets profile labels, to keep the map
                            // readable when there are many contours.
                            if (contour == currentContourSet.SelectedContour)
                                shapes4.Add(new ShapeText(pt1, SweepProfile.DEFAULT_PROFILE_NAME + "@" + Units.FormatAsChosenLengthUnits(sweepProfile.UserEnteredContourDistance ?? 0, "0.##"), Colors.Black, "profileLabel" + count) { Id = count++ });
                        }

                        // Catchment area labels are placed at the far end of each side's path. The
                        // area for a side is the largest Y among data points with X <= 0 (left) or
                        // X >= 0 (right).
                        if (_data.HydraulicsEnabled)
                        {
                            if (contour.AccumulatedAreaDataUserUnits?.Count > 0)
                            {
                                // With ReverseRightGrade and results on both sides, the sign of
                                // SlopePercent picks one side: positive shows left, negative shows
                                // right, and zero shows neither.
                                var canShowLeftArea = contour.HasLeftResults && (!currentContourSet.ReverseRightGrade || !contour.HasRightResults || currentContourSet.SlopePercent > 0);
                                var canShowRightArea = contour.HasRightResults && (!currentContourSet.ReverseRightGrade || !contour.HasLeftResults || currentContourSet.SlopePercent < 0);

                                if(canShowLeftArea)
                                    addAreaText(contour.PathLeft2D.Last(), contour.AccumulatedAreaDataUserUnits.Max(pt => pt.X <= 0 ? pt.Y : null), contour.LeftStopReason);
                                if(canShowRightArea)
                                    addAreaText(contour.PathRight2D.Last(), contour.AccumulatedAreaDataUserUnits.Max(pt => pt.X >= 0 ? pt.Y : null), contour.RightStopReason);
                            }
                        }

                        // Skips the label while rainfall is running or stale, or when the side has
                        // no data. Max over nullable values is null when every value is null.
                        // Breach ends use a smaller offset (8) than other stop reasons (12).
                        void addAreaText(Point location, double? totalArea, ContourStopReason stopReason)
                        {
                            if(!_data.IsUpdatingHydraulics && !DirtyHydraulics && totalArea is not null)
                            {
                                var areaText = string.Format("{0:N2} {1}", totalArea, Units.CurrentAreaUnitAbbreviation());
                                shapes4.Add(new ShapeText(location, areaText, Colors.Navy, "catchmentArea" + count) {Id = count++, Offset = stopReason == ContourStopReason.Breach ? 8 : 12});
                            }
                        }
                    }
                }
                MapControl.UpdateInteractiveShapes(MapperLayerNameShapes4, shapes4);

                _data.RefreshPrevailingSlopeAndIsUphill(_data.SelectedContourSet);
            }
        }

        /// <summary>
        /// Draws one cross marker on Shapes6 at a distance along a contour, defaulting to the
        /// selected contour. A NaN distance clears the marker and returns early. The label shows
        /// the distance as given, while placement uses the converted distance.
        /// </summary>
        public void drawPositionMarker(string name, double dirtMarkerDistance, Contour? contour, Color? color = null)
        {
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes6);

            if (double.IsNaN(dirtMarkerDistance))
                return;
            
            // Same 30-pixel marker length, minimum 2, as in mapUpdaterBody.
            var perpendicularlLineLength_real = (int)MapControl.CoordinateConverter.PixelToReal_Size(new Size(30, 0)).Width;
            perpendicularlLineLength_real = perpendicularlLineLength_real < 2 ? 2 : perpendicularlLineLength_real;

            var id = 0;

            var shapes4 = new List<IShape>();

            var currentContourSet = _data.SelectedContourSet;
            contour ??= currentContourSet.SelectedContour;
            if (contour is not null)
            {
                var sweepLine = contour.SweepLine;

                var resultPoints = contour.GetPath(currentContourSet.IsUphill).Select(p => p.ToPoint3D()).Reverse().ToList();
                var list = (sweepLine.Points = resultPoints).Select(p => p.ToPoint()).ToList();

                if (list.CountIsGreaterOrEqualTo(2))
                {
                    // Distances past the end, or negative after conversion, clear the marker and
                    // return without refreshing the prevailing slope.
                    var dirtMarkerDistanceToUse = ContourSweepDistance.Convert(contour, currentContourSet.IsUphill, dirtMarkerDistance);

                    var totalLength = PolyLineUtils.Length(list);

                    if (dirtMarkerDistanceToUse < 0 || Math.Truncate(dirtMarkerDistanceToUse) > Math.Truncate(totalLength))
                        return;

                    // Unlike profile indicators, this marker always spans a fixed ± marker length
                    // across the path.
                    var startX = -perpendicularlLineLength_real;
                    var stopX = perpendicularlLineLength_real;

                    var pt1Tmp = PolyLineUtils.PointAtDistanceAlongLine(list, dirtMarkerDistanceToUse + perpendicularlLineLength_real / 2);
                    var pt2Tmp = PolyLineUtils.PointAtDistanceAlongInfiniteLine(list, dirtMarkerDistanceToUse - perpendicularlLineLength_real / 2);

                    var startOfLine = ((pt2Tmp.ToVector() + pt1Tmp.ToVector()) / 2).ToPoint();
                    var onLine = PolyLineUtils.PointAtDistanceAlongInfiniteLine(list, dirtMarkerDistanceToUse);
                    pt1Tmp = pt1Tmp.RotatePointAroundPoint(startOfLine, 90);
                    pt2Tmp = pt2Tmp.RotatePointAroundPoint(startOfLine, 90);

                    var bearing = GeoCalcs.Points2Bearing(pt1Tmp, pt2Tmp);

                    var pt1 = onLine.MovePoint(bearing, startX); 
                    var pt2 = onLine.MovePoint(bearing, stopX);

                    var brush = new SolidColorBrush(Color.FromArgb(155, 155, 155, 155));
                    shapes4.Add(new ShapeCircle(onLine, 5, brush, "") { Id = id++ });
                    shapes4.Add(new ShapeLine(pt1, pt2, color ?? Colors.Yellow, 2, DashStyles.Solid, PenLineCap.Flat, "MouseOverMarker", id++));
                    shapes4.Add(new ShapeText(pt1, name + "@" + Units.FormatAsChosenLengthUnits(dirtMarkerDistance, "0.##"), Colors.Black, "profileLabel" + id) { Id = id++ });
                }
                // Runs whenever a contour was found, so with fewer than 2 path points the layer is
                // updated to empty.
                MapControl.UpdateInteractiveShapes(MapperLayerNameShapes6, shapes4);
            }
            _data.RefreshPrevailingSlopeAndIsUphill(_data.SelectedContourSet);
        }

        /// <summary>
        /// Removes every layer this editor draws and drops the cached node lists. The next node
        /// draw then rebuilds the layers with SetDraggablePointsLayer.
        /// </summary>
        public override void Clear()
        {
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes4);
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes5);
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes6);
            MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
            MapControl?.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);

            _listOfStartDragpoints = null;
            _listOfStopDragpoints = null;
        }



        /// <summary>
        /// Layer stacking, bottom to top: start lines, stop lines, contours, water issues together
        /// with start nodes, profile indicators together with stop nodes, and the position marker.
        /// drawContourLines reapplies this on every redraw.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl?.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl?.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl?.SetLayerZIndex(MapperLayerNameShapes3, zIndex + 2);
            MapControl?.SetLayerZIndex(MapperLayerNameShapes4, zIndex + 4);
            MapControl?.SetLayerZIndex(MapperLayerNameShapes5, zIndex + 3);
            MapControl?.SetLayerZIndex(MapperLayerNameShapes6, zIndex + 5);
            MapControl?.SetLayerZIndex(MapperLayerNameNodes, zIndex + 3);
            MapControl?.SetLayerZIndex(MapperLayerNameNodes2, zIndex + 4);
        }

        /// <summary>
        /// Finds the nearest potential insert point on the start line, then on each stop line. A
        /// stop line wins only if it is strictly closer. The cross is shown when the distance is
        /// within POTENTIAL_NODE_VISIBILITY_DISTANCE.
        /// </summary>
        private void showPotentialNode(Point geoPosition, bool show = true)
        {
            if (!show)
            {
                ShowPotentialNode(false);
                return;
            }
            
            var pointToUse = new Point();
            var distanceToUse = 0.0;

            var indexOnLine = GetClosestPoint(geoPosition, _data.StartLinePotentialPoints, out var distance);
            if (indexOnLine >= 0)
            {
                pointToUse = _data.StartLinePotentialPoints[indexOnLine];
            }

            // Stop line indices are offset by the start line count plus the counts of earlier stop
            // lines. Example: a 3-point start line and stop lines of 4 and 2 points; nearest index
            // 1 on the second stop line gives 1 + 3 + 4 = 8.
            var previousLineCount = _data.CurrentStartLine?.Count ?? 0;
            foreach (ObservableCollection<Point> stopLine in _data.StopLines)
            {
                var potentialPoints = ContourBankData.GetPotentialPoints(stopLine);
                var idx = GetClosestPoint(geoPosition, potentialPoints, out var stopDistance);

                if (stopDistance < distance)
                {
                    pointToUse = potentialPoints[idx];
                    indexOnLine = idx + previousLineCount;
                    distance = stopDistance;
                }
                previousLineCount += stopLine.Count;
            }

            // Reset before the test, so a hidden cross always leaves the index at -1.
            _potentialPointIndex = -1;
            if (distance <= POTENTIAL_NODE_VISIBILITY_DISTANCE)
            {
                _potentialNode.CenterUtm = pointToUse;
                MapControl.UpdateDraggablePointsLayer(POTENTIAL_NODE_LAYER_NAME, new List<DraggablePoint> { _potentialNode }, true, false, 1);
                _potentialPoint = pointToUse;
                _potentialPointIndex = indexOnLine;
                ShowPotentialNode(true);
            }
            else
            {
                ShowPotentialNode(false);
            }
        }

        /// <summary>
        /// Hides the cross by opacity, so the layer and its node are kept for reuse.
        /// </summary>
        public void ShowPotentialNode(bool show)
        {
            MapControl?.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, show ? 1 : 0);
        }

        /// <summary>
        /// Update the lines displayed on the map
        /// </summary>
        private void drawStartLines()
        {
            // Any line redraw hides the insert cross; the next mouse move shows it again.
            ShowPotentialNode(false);

            // With no contour sets, this returns before the start line layer is replaced.
            if (_data.ContourSets.Count == 0)
            {
                return;
            }

            List<IShape> shapes = new ();

            var id = 0;
            foreach (var contourSet in _data.ContourSets)
            {
                var segment = contourSet.StartLine;
                if(segment != null)
                {
                    // Every set's start line is drawn, and the selected set is the fully opaque
                    // one.
                    var color = contourSet == _data.SelectedContourSet ? START_LINE_COLOR : START_INACTIVE_LINE_COLOR;
                    var startLine = new ShapePolyLine(segment.ToArray(), color, 2.5, DashStyles.Solid, PenLineCap.Flat, "Start Line", id++);
                    shapes.Add(startLine);
                }
            }

            MapControl?.SetInteractiveShapes(MapperLayerNameShapes, shapes);
        }

        private void drawStopLines()
        {
            ShowPotentialNode(false);

            // The layer is deleted before the early return, so removing the last stop line clears
            // it from the map.
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);

            if (_data.StopLines.Count == 0)
            {
                return;
            }

            List<IShape> shapes = new();
            var id = 0;
            foreach(var segment in _data.StopLines)
            {
                var stopLine = new ShapePolyLine(segment.ToArray(), Colors.Red, 2.5, DashStyles.Solid, PenLineCap.Flat, "Stop Line", id++);
                shapes.Add(stopLine);
            }

            MapControl?.SetInteractiveShapes(MapperLayerNameShapes2, shapes);
        }

        /// <summary>
        /// Draws draggable nodes for the selected set's start line only. A null selected set
        /// deletes the node layer. Nodes are reused when the point count is unchanged; when it
        /// changed, the layer is deleted and rebuilt.
        /// </summary>
        private void drawStartLineNodes()
        {
            if(_data.SelectedContourSet == null)
            {
                MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes);
                return;
            }
            
            //Start nodes
            var startLine = _data.SelectedContourSet.StartLine;

            if(startLine == null)
                return;

            var startCount = startLine.Count;
            // Replacing the list when the count changes keeps index i aligned with start line
            // point i in the update loop below.
            if (_listOfStartDragpoints == null)
            {
                _listOfStartDragpoints = new List<DraggablePoint>(startCount);// drop points might move, so recreate
            }
            else if (_listOfStartDragpoints.Count != startCount)
            {
                //Dirty start line
                MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes);
                _listOfStartDragpoints = new List<DraggablePoint>(startCount);
            }
            // Reused nodes only have their centres moved and are sent with
            // UpdateDraggablePointsLayer as a copy of the list. New ones are created with ABC
            // names and sent with SetDraggablePointsLayer.
            var lisPointExists = _listOfStartDragpoints.Count > 0;
            for (var i = 0; i < startLine.Count; i++)
            {
                if (lisPointExists)
                {
                   _listOfStartDragpoints[i].CenterUtm = startLine[i];
                }
                else
                {
                    _listOfStartDragpoints.Add(new DraggablePoint
                    {
                        DisplayName = true,
                        PointName = ABCPointNames.IndexToName(i),
                        CenterUtm = startLine[i],
                        PointToolTip = "Click and drag to alter the position of this point. Right-click to remove it.",
                        DraggablePointType = DraggablePointTypes.Cross,
                        FillColor = Colors.White,
                    });
                }
            }

            if (lisPointExists)
            {
                MapControl?.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_listOfStartDragpoints), true, true, 1.0);
            }
            else
            {
                MapControl?.SetDraggablePointsLayer(MapperLayerNameNodes, _listOfStartDragpoints, true, true, 1.0);
            }
        }

        /// <summary>
        /// Nodes for all stop lines form a single list named "_0", "_1", … in order across lines.
        /// Example: stop lines of 3 and 2 points give _0.._4, where "_3" is the first point of the
        /// second line. getVertexIndex offsets these by the start line count.
        /// </summary>
        private void drawStopLinesNodes()
        {
            //Stop nodes
            if(_data.StopLines.Count == 0)
            {
                MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
                return;
            }

            var count = 0;
            foreach(var stopList in _data.StopLines)
            {
                count += stopList.Count;
            }
            // Same reuse rule as the start nodes, keyed on the total point count over all stop
            // lines.
            if (_listOfStopDragpoints == null)
            {
                _listOfStopDragpoints = new List<DraggablePoint>(count); // drop points might move, so recreate
            }
            else if (_listOfStopDragpoints.Count != count)
            {
                MapControl?.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
                _listOfStopDragpoints = new List<DraggablePoint>(count);
            }

            var dragPointExists = _listOfStopDragpoints.Count > 0;
            var stopDraggablePointCount = 0;
            foreach(var segment in _data.StopLines)
            {
                for (var i = 0; i < segment.Count; i++)
                {
                    var index = stopDraggablePointCount + i;
                    if (dragPointExists)
                    {
                       _listOfStopDragpoints[index].CenterUtm = segment[i];
                    }
                    else
                    {
                        _listOfStopDragpoints.Add(new DraggablePoint
                        {
                            DisplayName = false, 
                            PointName = "_" + index.ToString(),
                            CenterUtm = segment[i],
                            PointToolTip = "Click and drag to alter the position of this point. Right-click to remove it.",
                            DraggablePointType = DraggablePointTypes.Cross,
                            FillColor = Colors.White,
                            BorderColor = Colors.Red,
                        });
                    }
                }

                stopDraggablePointCount += segment.Count;
            }

            if (dragPointExists)
            {
                MapControl?.UpdateDraggablePointsLayer(MapperLayerNameNodes2, new List<DraggablePoint>(_listOfStopDragpoints), true, true, 1.0);
            }
            else
            {
                MapControl?.SetDraggablePointsLayer(MapperLayerNameNodes2, _listOfStopDragpoints, true, true, 1.0);
            }
        }

        /// <summary>
        /// Guide lines are drawn by the layer data itself, using the same throttle token.
        /// </summary>
        private void drawGuideLines(CancellationToken token)
        {
            _data.DrawGuideLines(token);
        }


        /// <summary>
        /// Rebuilds Shapes3 from every set's contour shapes plus stop-reason markers. The token is
        /// checked between steps, so a newer Kick abandons an outdated build. With no contour
        /// shapes, the layer stays deleted and no markers are added.
        /// </summary>
        private void drawContourLines(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            SetZIndex(ZIndex);
            token.ThrowIfCancellationRequested();
            MapControl?.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            token.ThrowIfCancellationRequested();

            var shapes3 = new List<IShape>();

            int id = 0;
            foreach (var contourSet in _data.ContourSets)
            {
                token.ThrowIfCancellationRequested();

                var contourShapes = contourSet.GetContourShapes(contourSet == _data.SelectedContourSet);

                if(contourShapes is not null)
                    foreach(var shape in contourShapes)
                    {
                        // Forces ids to increase strictly across sets. Example: set one ids 1, 2,
                        // 3 and set two ids 1, 2 become 4, 5.
                        if (shape.Id <= id)
                            shape.Id = id + 1;
                        shapes3.Add(shape);
                        id = shape.Id;
                    }
            }
            
            if(shapes3.Count > 0)
            {
                // Marker ids start above the largest contour shape id, so markers never collide
                // with contour shapes.
                var id4 = shapes3.Max(shape => shape.Id) + 1;

                foreach (var contourSet in _data.ContourSets)
                {
                    foreach (var contour in contourSet.Contours)
                    {
                        token.ThrowIfCancellationRequested();
                        // A marker is placed only on sides the contour runs toward. Breach ends
                        // get none here; their shapes come from mapHydraulicsIssues.
                        if(contour.Direction == Handedness.Both || contour.Direction == Handedness.Right)
                            if(contour.RightStopReason != ContourStopReason.Breach)
                            {
                                var rightMarker = stopReasonToMarker(contour.RightStopReason, id4++);
                                if (rightMarker != null)
                                {
                                    var p = contour.PathRight?.LastOrDefault();
                                    if(p != null)
                                    {
                                        rightMarker.X = p.X;
                                        rightMarker.Y = p.Y;
                                        shapes3.Add(rightMarker);
                                    }
                                }
                            }
                        if(contour.Direction == Handedness.Left || contour.Direction == Handedness.Both)
                            if(contour.LeftStopReason != ContourStopReason.Breach)
                            {
                                var leftMarker = stopReasonToMarker(contour.LeftStopReason, id4++);
                                if (leftMarker != null)
                                {
                                    var p = contour.PathLeft?.LastOrDefault();
                                    if(p != null)
                                    {
                                        leftMarker.X = p.X;
                                        leftMarker.Y = p.Y;
                                        shapes3.Add(leftMarker);
                                    }
                                }
                            }
                    }
                }

                token.ThrowIfCancellationRequested();
                MapControl?.SetInteractiveShapes(MapperLayerNameShapes3, shapes3);
            }
        }

        /// <summary>
        /// Maps a stop reason to a 15-point marker. None, Breach and UnpassableRow give no marker.
        /// Each other named reason has its own symbol and colour, and any other value gets a yellow
        /// triangle.
        /// </summary>
        private ShapePoint? stopReasonToMarker(ContourStopReason outcome, int id)
        {
            switch(outcome)
            {
                case ContourStopReason.None:
                case ContourStopReason.Breach:
                case ContourStopReason.UnpassableRow:
                    //May come back - outer edge was reached
                    return null;
                case ContourStopReason.DryStart:
                    return new ShapePoint(PointTypes.ArrowDown, 15, Colors.Orange, id);
                case ContourStopReason.ImpassibleNeighborhood:
                    return new ShapePoint(PointTypes.Cross, 15, Colors.Gray, id);
                case ContourStopReason.StopPolyLine:
                    return new ShapePoint(PointTypes.Star, 15, Colors.Purple, id);
                case ContourStopReason.WaterErosion:
                    return new ShapePoint(PointTypes.Star, 15, Colors.Red, id);
                default:
                    // probably only an error case
                    return new ShapePoint(PointTypes.Triangle, 15, Colors.Yellow, id);
            }
        }

        /// <summary>
        /// Returns null without a selected surface or without any contour path. Otherwise the 2x2
        /// cell contour mask is added onto a clone of the surface raster.
        /// </summary>
        public RasterStore? GetCombinedDesignSurfaceRasterStore()
        {
            if (_data.SelectedSurface == null)
                return null;

            var createdContourRaster = createContourBanksLayer(_data.SelectedSurfaceRasterStore);

            if (createdContourRaster == null)
                return null;

            return _data.SelectedSurfaceRasterStore.Clone().OverlayRasterStoresByAddition(createdContourRaster);
        }

        /// <summary>
        /// Collects the non-empty path of every contour in every set, in each set's uphill or
        /// downhill direction. It returns null when there are none.
        /// </summary>
        private RasterStore? createContourBanksLayer(RasterStore raster)
        {
            //Create the contour lines
            var paths = new List<IReadOnlyList<XYZPoint>>();
            foreach (var contourSubSet in _data.ContourSets)
            {
                if (contourSubSet.Contours != null &&
                    contourSubSet.Contours.Count > 0)
                {
                    foreach (var contour in contourSubSet.Contours)
                    {
                        var points = contour.GetPath(contourSubSet.IsUphill);
                        if (points != null && points.Any())
                        {
                            paths.Add(points);
                        }
                    }
                }
            }

            if (paths.Count == 0)
                return null;

            var pointList = createPointsUsingBresenhamLines(paths, raster);

            return createRasterStoreUsingBresenhamLines(pointList, raster);
        }

        /// <summary>
        /// This uses the bresenham pixel drawing algorithm
        /// </summary>
        /// <param name="paths"></param>
        /// <param name="raster"></param>
        /// <returns></returns>
        private List<Point<int>> createPointsUsingBresenhamLines(List<IReadOnlyList<XYZPoint>> paths, RasterStore raster)
        {
            var allPoints = new HashSet<Point<int>>();

            Rect envelope = raster.Envelope;
            double[,] grid = raster.GetGrid();

            foreach (var path in paths)
            {
                for (int i = 0; i < path.Count - 1; i++)
                {
                    var start = path[i];
                    var end = path[i + 1];

                    var gridStart = envelope.GetGridLocation(grid, (Point)start);
                    var gridEnd = envelope.GetGridLocation(grid, (Point)end);

                    var pointsInLine = PolyLineUtils.GetPointsOnLine(gridStart.X, gridStart.Y, gridEnd.X, gridEnd.Y).ToList();

                    foreach (var point in pointsInLine)
                    {
                        if(!allPoints.Contains(point))
                            allPoints.Add(point);
                    }
                }
            }

            return allPoints.ToList();
        }

        /// <summary>
        /// Builds a grid the size of the raster filled with its null value and writes 1 around each
        /// point. The offsets run -1 and 0, so a point at (10,5) marks (9,4), (9,5), (10,4) and
        /// (10,5). Cells outside the grid are skipped.
        /// </summary>
        private RasterStore createRasterStoreUsingBresenhamLines(List<Point<int>> points, RasterStore raster)
        {
            var copy = raster.Clone();
            int columnCount = copy.ColumnCount;
            int rowCount = copy.RowCount;
            double nullValue = copy.NullValue;
            var gridNew = GridHelpers.InitializeGridWithValue(columnCount, rowCount, nullValue);

            foreach (var p in points)
            {
                for (int xDiff = -1; xDiff < 1; xDiff++)
                {
                    for (int yDiff = -1; yDiff < 1; yDiff++)
                    {
                        var x = p.X + xDiff;
                        var y = p.Y + yDiff;
                        if(x >= 0 && x < columnCount && y >= 0 && y < rowCount)
                        {
                            gridNew[x, y] = 1;
                        }
                        
                    }
                }
            }


            // The clone takes the new grid, display name and single discrete colour entry, so it
            // draws as a plain mask layer.
            copy.SetGrid(gridNew);
            copy.ContinuousColorTable = null;
            copy.ColorTableList = new List<DiscreteColorTableEntry>() { new DiscreteColorTableEntry(0, 2, 0, 0, 0, 255) };
            copy.RasterName = "Contour points";
            return copy;
        }

        /// <summary>
        /// Collects the surface and the sweep lines on the UI thread, then runs the sweep design on
        /// the calling thread. Only contours with left or right results contribute a sweep line.
        /// </summary>
        public static RasterStoreFast? GetOutputRasterStore(
            ContourBankData data,
            ProgressChangedEventHandler? progressUpdater = null, 
            CancellationToken cancellationToken = default)
        {
            RasterStoreFast? rasterStore = null;
            List<SweepLineForContour> sweepLines = new List<SweepLineForContour>();
            DispatcherHelper.RunOnUI(() => {
                rasterStore = data.SelectedSurfaceRasterStore?.ToFastRaster();
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var contourSubSet in data.ContourSets)
                {
                    foreach (var contour in contourSubSet.Contours)
                    {
                        if (contour.HasLeftResults || contour.HasRightResults)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            sweepLines.Add(contour.SweepLine);
                        }
                    }
                }
            });
            //Actually change the surface
            try
            {

                // detailsList is used in the same order as sweepLines, so entry i holds the cut
                // and fill volumes of sweep line i.
                var detailsList = SweepDesign.ApplyWithDetailedStats(
                    rasterStore, 
                    sweepLines, 
                    progressUpdater: progressUpdater,
                    cancellationToken: cancellationToken);
                for (var i = 0; i < sweepLines.Count; i++)
                {
                    sweepLines[i].CutVolumeM3 = detailsList[i].cutVolumeM3;
                    sweepLines[i].FillVolumeM3 = detailsList[i].fillVolumeM3;
                }

                // Calculate the cut fill ratio
                var (overallCutVolumeM3, _, overallFillVolumeM3, _) = SweepDesignResult.Merge(detailsList);

                cancellationToken.ThrowIfCancellationRequested();
                // Overall ratio is cut over fill, e.g. 120 m³ cut and 80 m³ fill give 1.5. With
                // zero fill, double division gives infinity, or NaN when cut is also zero.
                data.LatestCutFillRatio = overallCutVolumeM3 / overallFillVolumeM3;
            }
            catch (AggregateException ex)
            {
                // Validation failures arrive together. Each inner message becomes a bullet line in
                // one error box, and the raster is still returned.
                var sb = new StringBuilder();
                sb.Append("The contour design encountered these issues:");
                foreach (var ex1 in ex.InnerExceptions)
                {
                    sb.Append("\n • ");
                    sb.Append(ex1.Message);
                }
                MessageBoxHelper.Show(sb.ToString(), "Validation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return rasterStore;
        }

        /// <summary>
        /// Signed angle in degrees from direction pt1→pt2 to direction pt3→pt4, wrapped into [-180,
        /// 180]. Example: 170° then -170° give a raw difference of -340, which wraps to 20.
        /// </summary>
        public static double GetAngleDeg(Point pt1, Point pt2, Point pt3, Point pt4)
        {
            double initialAxis = Math.Atan2(pt2.Y - pt1.Y, pt2.X - pt1.X);
            double userAxis = Math.Atan2(pt4.Y - pt3.Y, pt4.X - pt3.X);

            double result = userAxis - initialAxis;

            result = UnitConversions.Rad2Deg(result);
            if (result < -180) result += 360;
            if (result > 180) result -= 360;

            return result;
        }

        /// <summary>
        /// Calculates the height of a point given the conditions around it
        /// </summary>
        /// <param name="bankHeight"></param>
        /// <param name="bankWidth"></param>
        /// <param name="symmetricBatterDistance"></param>
        /// <param name="centerElevation"></param>
        /// <param name="gridEnvelope"></param>
        /// <param name="grid"></param>
        /// <param name="nullValue"></param>
        /// <param name="gridNew"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="location"></param>
        /// <param name="drainCenterPoint"></param>
        /// <param name="perpDistance"></param>
        /// <returns></returns>
        public static bool CalcBankHeight(double bankHeight, double bankWidth, double symmetricBatterDistance, double centerElevation, 
            ref Rect gridEnvelope, double[,] grid, double nullValue, double[,] gridNew, 
            int x, int y, ref Point location, ref Point drainCenterPoint, double perpDistance)
        {
            

            // Crest elevation: bankHeight above the elevation at the drain centre.
            double desiredElevation = centerElevation + bankHeight;
            double diff;
            // Within half the bank width of the centre line, the cell gets bankHeight.
            if (perpDistance <= bankWidth / 2)
            {
                diff = bankHeight;
            }
            else
            {
                // rightSide is how far past the crest edge the cell lies. leftSide is how much
                // batter remains before the toe at bankWidth/2 + symmetricBatterDistance.
                var rightSide = perpDistance - bankWidth / 2;
                var leftSide = bankWidth / 2 + symmetricBatterDistance - perpDistance;

                // Scale factor from the drain centre through this cell out to the toe. Example:
                // bankWidth 4, batter 6 and perpDistance 5 give rightSide 3, leftSide 3 and factor
                // 8/5 = 1.6, so the ground is sampled 8 units out, at the toe.
                var percentTowardsEdge = (perpDistance + leftSide) / perpDistance;

                var searchLocation = drainCenterPoint.Interpolate(location, percentTowardsEdge);
                var searchValue = RasterMorphs.GetRasterValue(grid, gridEnvelope, nullValue, searchLocation.X, searchLocation.Y);

                // If the sample lands on a null cell, the reach is shortened one unit at a time,
                // down to zero. When the clamped point is still null, no height is set and false
                // is returned.
                while (searchValue == nullValue) // try again with a larger search distance to find a point intersecting the flow path
                {
                    if (leftSide == 0)
                        return false;
                    leftSide--;
                    if (leftSide < 0)
                        leftSide = 0;

                    percentTowardsEdge = (perpDistance + leftSide) / perpDistance;

                    searchLocation = drainCenterPoint.Interpolate(location, percentTowardsEdge);
                    searchValue = RasterMorphs.GetRasterValue(grid, gridEnvelope, nullValue, searchLocation.X, searchLocation.Y);
                }

                // Fraction of the batter already crossed. In the example, 3 / (3 + 3) = 0.5.
                var percentTowardsCenterNew = rightSide / (rightSide + leftSide);

                // Interpolates from crest elevation toward the sampled toe ground and subtracts
                // this cell's ground. In the example, the result is halfway between crest and toe
                // elevation, minus grid[x, y].
                diff = (desiredElevation + percentTowardsCenterNew * (searchValue - desiredElevation) - grid[x, y]);


            }

            // Merged into gridNew instead of written directly, so overlapping banks combine per
            // CalcHeightAtLocation.
            CalcHeightAtLocation(gridNew, x, y, diff, nullValue);

            return true;
        }

        /// <summary>
        /// Merges a height change into a cell. A null cell takes diff. Otherwise a non-negative
        /// diff replaces the value only if larger, and a negative diff only if smaller. Examples:
        /// val 2, diff 3 gives 3; val -1, diff 0.5 gives 0.5; val 2, diff -1 gives -1.
        /// </summary>
        public static void CalcHeightAtLocation(double[,] gridNew, int x, int y, double diff, double nullValue)
        {
            var val = gridNew[x, y];

            if (val == nullValue)
            {
                val = diff;
            }
            else
            {
                if (diff >= 0)
                {
                    if (diff > val)
                        val = diff;
                }
                else
                {
                    if (diff < val)
                        val = diff;
                }
            }
            gridNew[x, y] = val;
        }

        /// <summary>
        /// Builds a longitudinal dirt-balancing design from every contour's sweep line and adds it
        /// as a new design surface, with an optional cut/fill overlay. A stale design is applied
        /// first, with the busy indicator shown.
        /// </summary>
        public async Task ApplyDirtExport(bool isPreview, bool showCutFill = false)
        {
            if(_data.RequiresUpdate)
            {
                MessageBoxHelper.Show("We first need to generate a preview layer to work off. This is the same as if we were applying the design by clicking \"Now\"");
                await ApplyContourDesignAsync(true);
            }
            //update the dirt balancing surface
            if (_data.SelectedSurfaceRasterStore == null)
            {
                MessageBoxHelper.Show(Translation._("Select a surface layer to apply to first."));
                return;
            }

            // The design raster from the last apply. It is passed to the balance step and also
            // gates the cut/fill overlay below.
            var design = _data.ActiveDesignRaster;

            SweepLine currentSweepLine = _data.SelectedContourSet.SelectedContour.SweepLine;
            // Without a previous apply ratio, the balance targets 1.0.
            var cutFillRatio = _data.LatestCutFillRatio ?? 1.0;

            using (var taskHandle = _data.BusyStatus.Start("Balancing Dirt", true))
            {

                // Earlier balance layers are removed first, so only one balance result exists at a
                // time.
                DeleteDesignBalancePreviewSurfaces();

                // Crude implementation using just distances
                var queryData = _data.ContourSets.SelectMany(s => s.Contours.Select(c => c.SweepLine))
                    .Select(s => (s.Points2D, s.MaxDistance));
                 // Runs on a pool thread with the busy status progress handler and token, so the
                 // dialog shows progress and can cancel.
                 var result =
                     await Task.Run(() => LongitudinalBalance.Design(queryData,
                         _data.SelectedSurfaceRasterStore, design, cutFillRatio, _data.BusyStatus.ProgressChangedEventHandler, _data.BusyStatus.CancellationToken));


                //create a layer with the output
                var layer = _data.SelectedSurface.Clone();
                layer.SurfaceType = SurfaceType.DesignSurface;
                // A preview stays temporary; a non-preview result is added as a permanent layer.
                // Either way it is tracked in both created-surface lists so it can be deleted
                // later.
                layer.IsTemporaryLayer = isPreview;
                layer.DisplayName = "Contour Balanced Dirt Design";
                layer.GridLayer.Grid = result.Grid;
                layer.IsActive = true;

                _data.CreatedDesignSurfaces.Add(layer);
                _data.CreatedDesignBalanceSurfaces.Add(layer);
                ControlLayerManagement.Commands.LayerAddDesignElevation.Execute(new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer?>(layer, layer, 0, true, null), MapControl);
                _data.HasDesignBalanceLayer = true;


                // Any previous cut/fill overlays are removed, so with showCutFill false the map
                // shows none.
                DeleteCutFillSurfaces();

                if (showCutFill)
                {
                    // Without a prior design raster, no balance cut/fill overlay is drawn.
                    if (design == null)
                    {
                        return;
                    }
                    var cutFillLayer = ElevationLayerVariables.CreateDifferenceLayer(new[] {layer},new[] { _data.SelectedSurface }, out var _);
                    // Zero differences become null, so unchanged cells are left uncoloured in the
                    // overlay.
                    cutFillLayer.GridLayer.Grid = cutFillLayer.GridLayer.Grid.ReplaceValueInPlace(0, cutFillLayer.GridLayer.NullValue);
                    var cutFillBitmap = ElevationLayerVariables.CreateDifferenceBitmap(cutFillLayer);
                    MapControl.AddRasterData(TEMP_CUTFILL_BALANCE_SURFACE_NAME, cutFillLayer.GridLayer.Envelope, cutFillBitmap);
                    _data.HasCutFillBalanceLayer = true;
                }
            }
        }

        /// <summary>
        /// Apply the dirt movement to the input surface
        /// </summary>
        public async Task ApplyContourDesignAsync(bool showBusyIndicator, CancellationToken token = default)
        {
            // Stops whatever busy job is running, then clears the flag so this run does not start
            // out cancelled.
            _data.BusyStatus.Cancel();
            _data.BusyStatus.IsCancelled = false;
            var isCanceled = false;
            if (showBusyIndicator)
            {
                using (var taskHandle = _data.BusyStatus.Start("Applying contours", true))
                {
                    try
                    {
                        await Task.Run(() =>
                            applyContourDesign(token)
                        ).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException){}

                    // A cancelled apply leaves RequiresUpdate true, so the next apply or persist
                    // runs it again.
                    isCanceled = _data.BusyStatus.IsCancelled;
                    _data.RequiresUpdate = isCanceled; //If it's been canceled, we need to make sure to update next run
                }
                // The cancel state is set again once the busy handle is disposed, so callers such
                // as PersistChangesAsync read the outcome of this run.
                _data.BusyStatus.IsCancelled = isCanceled;
            }
            else
            {
                try
                {
                    await Task.Run(() =>
                                applyContourDesign(token)
                    ).ConfigureAwait(false);
                }
                catch (OperationCanceledException){}
            }
        }
        /// <summary>
        /// Runs on a pool thread. It builds the output raster, then on the UI thread replaces the
        /// preview layer and drops temporary polyline overlays. Nothing is done without a selected
        /// surface.
        /// </summary>
        private void applyContourDesign(CancellationToken token)
        {
            if(_data.SelectedSurface == null) //Must be a bug on startup. assert if we can
                return;

            // Cleared before the work starts, so an edit made during the apply sets it true again
            // and is not lost.
            _data.RequiresUpdate = false;
            _data.IsApplyingUpdates = true;

            // The linked token cancels on either the busy status or the caller's token, whichever
            // comes first.
            using var taskHandle = CancellationTokenSource.CreateLinkedTokenSource(_data.BusyStatus.CancellationToken, token);
            try
            {
                // Refreshed for all sets (null argument) before sweep lines are collected.
                _data.RefreshPrevailingSlopeAndIsUphill(null);
                var designRaster = GetOutputRasterStore(_data, _data.BusyStatus.ProgressChangedEventHandler, taskHandle.Token);
       
                // Layer changes run at Background priority on the UI thread, since they touch
                // bound collections and the map.
                DispatcherHelper.RunOnUI(() => {
                    showPreviewLayer(_data.ElevationLayers, _data.SelectedSurface, designRaster);

                    _data.OverlayLayers.RemoveAll(_data.CreatedDesignSurfaces.Where(s => s.IsTemporaryLayer && s is Models.PolylineOverlay));
                    _data.CreatedDesignSurfaces.RemoveAll(s => s.IsTemporaryLayer && s is Models.PolylineOverlay);

                    _redrawDebouncer.Kick();
                },
                System.Windows.Threading.DispatcherPriority.Background);
            }
            catch(OperationCanceledException) {}
            catch(Exception ex)
            {
                MessageBoxHelper.Show("An error has occurred during the design. Details: " + ex.Message);
                Telemetry.TrackException(ex);
            }
            finally
            {
                //Adding in a little grace just in case a task updates after the last expected data change  
                Thread.Sleep(100);
                // IsApplyingUpdates is cleared last, after the sleep, whatever the outcome.
                _data.IsApplyingUpdates = false;
            }
        }

        /// <summary>
        /// Replaces the current preview design with a layer built from designRaster. The new layer
        /// keeps the old one's display name, or derives one from the source name. The stats and
        /// cut/fill overlay are then refreshed.
        /// </summary>
        private void showPreviewLayer(
            LayerVariablesCollection elevationLayers, 
            ElevationLayerVariables sourceLayer,
            RasterStoreFast? designRaster)
        {
            if (sourceLayer == null)
                return; //Must be a bug on startup. assert if we can

            string? designName = null;

            if(_data.ActiveDesignSurface != null)
            {
                designName = _data.ActiveDesignSurface.DisplayName;
                // The old preview is found by NameOrId in the elevation layers; if it is not
                // found, nothing is deleted.
                var designLayerIndex = elevationLayers.IndexOf(elevationLayers.Where(l => l.NameOrId == _data.ActiveDesignSurface.NameOrId).FirstOrDefault());
                
                                //Delete previous design
                if (designLayerIndex != -1)
                {
                    // When OverlayEditor.IsInUnitTest is set, the layer is removed from the
                    // collection directly instead of through the LayerDelete command.
                    if (OverlayEditor.IsInUnitTest)
                        _data.ElevationLayers.Remove(_data.ActiveDesignSurface);
                    else
                        ControlLayerManagement.Commands.LayerDelete.Execute(new Tuple<LayerVariablesCollection, int>(elevationLayers, designLayerIndex), MapControl);
                }

                // Cleared even when designRaster is null, so a failed design leaves no active
                // preview.
                _data.ActiveDesignSurface = null;
            }

            if (designRaster != null)
            {
                //create a layer with the output
                var layer = sourceLayer.Clone();
                // ActiveDesignRaster is kept for ApplyDirtExport, which passes it to the balance
                // step.
                _data.ActiveDesignRaster = designRaster;
                layer.SurfaceType = SurfaceType.DesignSurface;
                layer.IsTemporaryLayer = true;
                layer.DisplayName = designName ?? formatOutputName(sourceLayer.DisplayName);
                layer.GridLayer.Grid = designRaster.Grid;
                layer.IsActive = true;

                _data.ActiveDesignSurface = layer;

                _data.CreatedDesignSurfaces.Add(_data.ActiveDesignSurface);

                if (OverlayEditor.IsInUnitTest)
                    _data.ElevationLayers.Add(_data.ActiveDesignSurface);
                else
                    ControlLayerManagement.Commands.LayerAddDesignElevation.Execute(new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer?>(_data.ActiveDesignSurface, _data.ActiveDesignSurface, 0, true, null), MapControl);
            }

            if (_data.StatsWindowOpen)
                UpdateCutFillStatsInfo();

            // Runs on every apply, so the overlay follows the latest design or disappears when
            // there is none.
            showCutFillSurfaceIfRequired(sourceLayer, _data.ActiveDesignSurface);
        }

        /// <summary>
        /// Always removes both cut/fill overlays, then redraws the design-versus-source difference
        /// only when ShowCutFillSurface is on and a design exists. A null difference is reported
        /// with each grid's size and non-null count, with -1 for anything missing.
        /// </summary>
        private void showCutFillSurfaceIfRequired(ElevationLayerVariables? source, ElevationLayerVariables? design)
        {
            DeleteCutFillSurfaces();
            if (!_data.ShowCutFillSurface || design == null)
                return;
            var layer = ElevationLayerVariables.CreateDifferenceLayer(new[] { design }, new[] { source }, out _);
            if (layer == null)
            {
                var designGrid = design?.GridLayer;
                var sourceGrid = source?.GridLayer;
                var designGridArray = designGrid?.Grid;
                var sourceGridArray = sourceGrid?.Grid;
                var designGridColumns = -1;
                var designGridRows = -1;
                var designGridNonNull = -1;
                if(designGridArray != null)
                {
                    designGridColumns = designGridArray.GetLength(0);
                    designGridRows = designGridArray.GetLength(1);
                    designGridNonNull = designGrid?.Stats?.Count ?? -1;
                }
                
                var sourceGridColumns = -1;
                var sourceGridRows = -1;
                var sourceGridNonNull = -1;
                if (sourceGridArray != null)
                {
                    sourceGridColumns = sourceGridArray.GetLength(0);
                    sourceGridRows = sourceGridArray.GetLength(1);
                    sourceGridNonNull = sourceGrid?.Stats?.Count ?? -1;
                }

                Telemetry.TrackEvent("Layer difference null in Contours"
                    , "design columns", designGridColumns.ToString()
                    , "design rows", designGridRows.ToString()
                    , "design non-nulls", designGridNonNull.ToString()
                    , "source columns", sourceGridColumns.ToString()
                    , "source rows", sourceGridRows.ToString()
                    , "source non-nulls", sourceGridNonNull.ToString()
                );
                return;
            }

            // Zeros become null so unchanged cells are left uncoloured.
            layer.GridLayer.Grid = layer.GridLayer.Grid.ReplaceValueInPlace(0, layer.GridLayer.NullValue);
            var bitmap = ElevationLayerVariables.CreateDifferenceBitmap(layer);
            MapControl.AddRasterData(TEMP_CUTFILL_SURFACE_NAME, layer.GridLayer.Envelope, bitmap);
        }

        /// <summary>
        /// Removes both the design and balance cut/fill rasters from the map and clears the balance
        /// flag.
        /// </summary>
        public void DeleteCutFillSurfaces()
        {
            MapControl?.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
            MapControl?.DeleteRasterLayer(TEMP_CUTFILL_BALANCE_SURFACE_NAME);
            _data.HasCutFillBalanceLayer = false;
        }
        /// <summary>
        /// Deletes the balance layers through the command, removes them from CreatedDesignSurfaces
        /// and empties the balance list. The flag is cleared even when the list is null.
        /// </summary>
        public void DeleteDesignBalancePreviewSurfaces()
        {
            if (_data.CreatedDesignBalanceSurfaces != null)
            {
                //Delete contour design balance layers on the map control
                ControlLayerManagement.Commands.LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(_data.ElevationLayers, _data.CreatedDesignBalanceSurfaces), MapControl);

                //Delete the balance layers from the created design surfaces list
                _data.CreatedDesignSurfaces.RemoveAll(_data.CreatedDesignBalanceSurfaces);
                _data.CreatedDesignBalanceSurfaces.Clear();
            }
            _data.HasDesignBalanceLayer = false;
        }

        /// <summary>
        /// Get rid of any layers besides the original surface and the centerline polyline
        /// </summary>
        public void DeleteDesignedSurfacesAndTemporaryOverlays()
        {
            // Runs only if some created layer is still in ElevationLayers. Applied layers fall
            // back to the newest permanent elevation surface and auto-update is turned off.
            // Unapplied ones lose every temporary layer along with the active and selected
            // surfaces. Both paths end by clearing the map layers.
            _data.DeleteTemporaryGuidesLayer();
            _data.HasDesignBalanceLayer = false;

            if (_data.CreatedDesignSurfaces.Any() && AnyCreatedLayer())
            {
                //Clear if applied, otherwise delete
                if (_data.HasBeenApplied)
                {
                    // Non-temporary entries exist only after PersistChangesAsync or a non-preview
                    // balance, so the last such elevation layer is the one to show again.
                    var newestSurface = _data.CreatedDesignSurfaces.Where(l => !l.IsTemporaryLayer && l is ElevationLayerVariables).LastOrDefault() as ElevationLayerVariables;
                    
                    //Ok, we're set up with the persist changes method. We want to remove the current, temporary
                    //surface and display the already-added, non-temporary surface. 
                    //If there is a non-temporary, keep it. Otherwise, remove the temporary.
                    ControlLayerManagement.Commands.LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(_data.ElevationLayers, _data.CreatedDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
                    ControlLayerManagement.Commands.LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(_data.OverlayLayers, _data.CreatedDesignSurfaces.Where(s => s.IsTemporaryLayer && s is Models.PolylineOverlay).ToList()), MapControl);

                    if (newestSurface != null)
                    {
                        ControlLayerManagement.Commands.LayerAddDesignElevation.Execute(new Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, MapLib.SerializableGridLayer?>(newestSurface, newestSurface, 0, true, null), MapControl);
                    }
                    _data.AutoUpdateChanges = false;
                }
                else
                {
                    // The tests don't like ControlLayerManagement.Commands.LayersDelete
                    if (OverlayEditor.IsInUnitTest)
                    {
                        // In unit tests, collections are edited directly instead of through
                        // LayersDelete.
                        _data.ElevationLayers.RemoveAll(_data.CreatedDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList());
                        _data.OverlayLayers.RemoveAll(_data.CreatedDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList());
                    }
                    else
                    {


                        ControlLayerManagement.Commands.LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(_data.ElevationLayers, _data.CreatedDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
                        ControlLayerManagement.Commands.LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(_data.OverlayLayers, _data.CreatedDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
                    }
                    _data.CreatedDesignSurfaces.Clear();
                    _data.ActiveDesignSurface = null;
                    _data.SelectedSurface = null;
                }
                Clear();
            }
        }

        /// <summary>
        /// True if any created surface still appears in ElevationLayers, matched by NameOrId. Null
        /// collections give false.
        /// </summary>
        public bool AnyCreatedLayer()
        {
            if (_data.ElevationLayers != null && _data.CreatedDesignSurfaces != null)
            {
                var enumerator = _data.CreatedDesignSurfaces.Select(l => l.NameOrId);

                foreach (var layerId in enumerator)
                {
                    if (_data.ElevationLayers.Where(l => l.NameOrId == layerId).Any())
                        return true;
                }
            }
            return false;
        }

        public async Task PersistChangesAsync()
        {
            //Complete the design, delete all the hidden/temprary surfaces and primitave lines, and
            //the makes it clear to the user that string lines no longer work.
            //Then, reset the layer that was being edited so they can't do it again.
            //Then set the design to the layer that was updated.
            if(_data.RequiresUpdate || !AnyCreatedLayer()) //This is just in cases where the user spam clicks now and then save
            {
                await ApplyContourDesignAsync(true);
                if(_data.BusyStatus.IsCancelled)
                    return;
            }

            _data.PersistGuidesLayer();

            // The current compaction ratio is written into the cached dirt balancing options, so
            // the balancing tool starts from it.
            var options = new DirtBalancingOptions();
            CacheUtil.PopulateFromCache(options);
            options.CompactionRatio = _data.Stats.CompactionRatio;
            CacheUtil.SaveCachableValues(options);

            // The contour polyline replaces the previously persisted overlay and any created
            // layers in OverlayLayers. It is inserted only after those deletions; it is itself in
            // CreatedDesignSurfaces, so inserting first would delete it again.
            var contourPolyline = _data.CreateHackyContourPolyline(_data.PersistOverlaylayer?.DisplayName);
            if (contourPolyline != null)
            {
                contourPolyline.IsActive = true;
                contourPolyline.IsTemporaryLayer = false;
                _data.CreatedDesignSurfaces.Add(contourPolyline);
                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                    ControlLayerManagement.Commands.LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(_data.OverlayLayers, _data.OverlayLayers.Where(l => l.Id == _data.PersistOverlaylayer.Id).ToList()), MapControl);
                    ControlLayerManagement.Commands.LayersDelete.Execute(new Tuple<LayerVariablesCollection, List<LayerVariables>>(_data.OverlayLayers, _data.CreatedDesignSurfaces), MapControl);
                    _data.OverlayLayers.Insert(0, contourPolyline);
                });
            }

            // Every created layer, including the polyline and the preview design, becomes
            // permanent.
            foreach (var l in _data.CreatedDesignSurfaces)
            {
                l.IsTemporaryLayer = false;
            }

            _data.HasBeenApplied = true;
            DeleteCutFillSurfaces(); //Remove cut/fill surfaces regardless of parameters

        }

        /// <summary>
        /// Example: "Farm DEM" becomes "Farm DEM Contoured". A name already containing "Contoured"
        /// is kept, and an empty name gets a default.
        /// </summary>
        private static string formatOutputName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "Contour Design Surface";
            if (!name.Contains("Contoured"))
                name += " Contoured";
            return name;
        }

        /// <summary>
        /// Builds two texts for the selected set: control points, and points interpolated at
        /// SampleDistance. The control point call passes NaN, which passes the guard in
        /// createContoursGeometrySummary because NaN &lt;= 0 is false.
        /// </summary>
        public void UpdateContoursGeometryStatsInfo()
        {
            var sep = _data.Stats.UseTabDelimiter ? "\t" : ",";
            _data.Stats.ControlPointText = 
                createContoursGeometrySummary(_data.SelectedContourSet.Contours, _data.SelectedSurfaceRasterStore, sep, _data.Stats.ShowUnits, false, _data.Stats.IncludeHydraulics, double.NaN);

            _data.Stats.InterpolatedPointText =
                createContoursGeometrySummary(_data.SelectedContourSet.Contours, _data.SelectedSurfaceRasterStore, sep, _data.Stats.ShowUnits, true, _data.Stats.IncludeHydraulics, _data.Stats.SampleDistance);
        }

        /// <summary>
        /// Difference statistics between the active design and the selected surface, followed by
        /// one line per contour with its ratio and cut/fill volumes. Unit suffixes appear only with
        /// ShowUnits. Without both surfaces, the text is null.
        /// </summary>
        public void UpdateCutFillStatsInfo()
        {
            var activeSurface = _data.ActiveDesignSurface;
            if (_data.SelectedSurface != null && activeSurface != null)
            {
                var delimiter = _data.Stats.UseTabDelimiter ? "\t" : ",";
                List<ElevationLayerVariables> sourceLayers = new() { _data.SelectedSurface };
                var diffLayer = ElevationLayerVariables.CreateDifferenceLayer(activeSurface, sourceLayers, out var _);
                _data.Stats.CutFillText = 
                    $"{ElevationLayerVariables.GetStatisticsText(diffLayer, activeSurface, _data.SelectedSurface, _data.Stats.CompactionRatio, null, delimiter, _data.Stats.ShowUnits)}" + 
                    $"Cut/Fill per contour:\n";
                var lengthUnits = _data.Stats.ShowUnits ? Units.CurrentLengthUnitAbbreviation() : string.Empty;
                var volumeUnits = _data.Stats.ShowUnits ? Units.CurrentSolidVolumeUnitAbbreviation() : string.Empty;

                // Note that ratio is based off cubic meters internally, so if just converting to CurrentXXXUnits,
                // ratios may differ if expanding vs shrinking
                _data.Stats.CutFillText += string.Join("\n",
                        _data.ContourSets
                            .SelectMany(set => set.Contours)
                            .Select(c => c.GetNameForStats(lengthUnits) + $" ratio: {delimiter}{c.SweepLine.RatioDisplay} {delimiter}({Units.CubicMeters2ChosenVolumeUnits(c.SweepLine.CutVolumeM3):N1}{volumeUnits}/{Units.CubicMeters2ChosenVolumeUnits(c.SweepLine.FillVolumeM3):N1}{volumeUnits})")
                    );

            }
            else
            {
                _data.Stats.CutFillText = null;
            }
        }

        /// <summary>
        /// Water settings in chosen units, then each contour's water summary with a blank line
        /// after every contour and every set. When water is off, a fixed message is shown instead.
        /// </summary>
        public void UpdateWaterStatsInfo()
        {
            if (_data.HydraulicsEnabled)
            {
                var showUnit = _data.Stats.ShowUnits;
                var delimiter = _data.Stats.UseTabDelimiter ? "\t" : ",";

                var sb = new StringBuilder();

                void appendDetail(string text, string value){ sb.Append(text).Append(": ").Append(delimiter).AppendLine(value); }

                var velocityUnits = showUnit ? Units.CurrentVelocityUnitAbbreviation() : string.Empty;
                var rainfallUnits = showUnit ? Units.CurrentWaterDepthUnitAbbreviation() + "/hr" : string.Empty;
                var chosenRainfall = Units.Meters2ChosenWaterDepthUnits(_data.RainfallMetersPerHour);
                var chosenErosion = Units.MetersPerSecond2ChosenVelocityUnits(_data.MaxFlowVelocityMetersPerSecond);

                sb.AppendLine("Water settings")
                    .AppendLine("==============");
                appendDetail("Rainfall intensity",
                    $"{chosenRainfall:N2}{rainfallUnits}");
                appendDetail("Erosion velocity",
                    $"{chosenErosion:N3}{velocityUnits}");
                appendDetail("Manning's roughness",
                    $"{_data.ManningsRoughness:N4}");
                sb.AppendLine();

                foreach (var set in _data.ContourSets)
                {
                    foreach (var c in set.Contours)
                    {
                        c.AppendWaterSummary(sb, delimiter, showUnit);
                        sb.AppendLine();
                    }
                    sb.AppendLine();
                }

                _data.Stats.WaterText = sb.ToString();
            }
            else
            {
                _data.Stats.WaterText = "Water flow is disabled.";
            }
        }

        /// <summary>
        /// Returns empty for a null list or a sample distance that is null, zero or negative.
        /// Otherwise each contour appends its geometry summary followed by a blank line.
        /// </summary>
        private static string createContoursGeometrySummary(
            IEnumerable<Contour>? contours,
            RasterStoreFast sourceRaster, 
            string delimiter, 
            bool showUnits,
            bool interpolate,
            bool withHydraulics,
            double? sampleDistance)
        {
            if ((sampleDistance ?? 0) <= 0 || contours is null)
                return string.Empty;

            var sb = new StringBuilder();
            foreach (var c in contours)
            {
                c.AppendGeometrySummary(sb, sourceRaster, delimiter, showUnits, interpolate, sampleDistance!.Value);
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Section summaries for every contour. Water figures are included only when water is on
        /// and complete.
        /// </summary>
        public void UpdateSectionStatsInfo()
        {
            var delimiter = _data.Stats.UseTabDelimiter ? "\t" : ",";

            var sb = new StringBuilder();
            foreach (var set in _data.ContourSets)
            {
                foreach (var c in set.Contours)
                {
                    c.AppendSectionSummary(sb, _data.HydraulicsEnabled && _data.HasCompleteWaterData, delimiter, _data.Stats.ShowUnits);
                    sb.AppendLine();
                }
                sb.AppendLine();
            }
            _data.Stats.SectionShapesText = sb.ToString();
        }
    }
}
