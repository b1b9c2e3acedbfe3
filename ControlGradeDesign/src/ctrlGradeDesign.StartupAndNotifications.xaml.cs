/*
 * Wires up the grade design control at startup and keeps the map, layer tabs, tool buttons and 3D
 * viewer in step with project changes reported through Notifier. The constructor subscribes to
 * notifier, mapper, key and lifecycle events and loads the global settings. The Loaded handler
 * then sets up an empty project and opens either the boot project or a chosen backup, once.
 * onNotifierSystem reads the sending action's type and target collection to decide which mapper
 * synchronization, selection check, grid refresh or viewer update runs. Menu and command handlers
 * show child windows through openWindow, which makes Escape close each of them.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlDepressions;
using ControlGradeDesign.Windows;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlMassFlow;
using ControlOverlays;
using ControlOverlays.AutodrainsTool;
using ControlOverlays.SurfaceSweepTool;
using ControlOverlays.Models;
using ControlWatersheds;
using ControlWettingFront;
using ScriptableActions;
using ControlWheelTracks;
using GradeDesignProjectVariables;
using Mapper;
using Messaging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;


namespace ControlGradeDesign
{
    public partial class ctrlGradeDesign : NotifyableUserControl
    {
        # region Properties
        private readonly List<GeometryEditor2> _boundaryEditors = new List<GeometryEditor2>();
        private readonly List<GeometryEditor2> _regionEditors = new List<GeometryEditor2>();
        private readonly List<OverlayEditor> _overlayEditors = new List<OverlayEditor>();
        private bool _simplifyPolylineWhenCreatingDrainsFromOverlay = true;
        private BusyStatus _busyIndicationStatus = new BusyStatus();
        /// <summary>
        /// Altitude range handed to updateElevationLayerBitmap when a design elevation layer is
        /// added. It starts inverted, with the minimum at Double.MaxValue and the maximum at
        /// Double.MinValue (the most negative double), so until it is set the minimum lies above
        /// the maximum.
        /// </summary>
        public double AltitudeRangeMin { get; private set; } = Double.MaxValue;
        public double AltitudeRangeMax { get; private set; } = Double.MinValue;
        /// <summary>
        /// Resolved next to the running assembly: with the assembly in folder X this is
        /// X\Resources\PrintTemplates\GdStatsPrintPage.xaml. The public setter lets callers point
        /// it elsewhere.
        /// </summary>
        public string StatsTemplatePath { get; set; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Resources\PrintTemplates\GdStatsPrintPage.xaml";
        public string MapTemplatePath { get; set; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Resources\PrintTemplates\GdMapPrintPage.xaml";
        public ctrlGradeDesign()
        {
            // Instance is assigned before InitializeComponent, so it already refers to this
            // control while the XAML-declared children are being constructed.
            Instance = this;

            InitializeComponent();

            // XAML-named elements such as RegionSelectButtons are only assigned inside
            // InitializeComponent, so this copy has to come after that call.
            CtrlRegionSelectButtons = this.RegionSelectButtons;

            /* define instances */
            _mainActionManager = new ActionManager(); 

            /* define instance variables */
            ScriptableActions.Action.ActionsBaseNamespace = ControlGradeDesign.Actions.Info.Namespace;

            /* bind commands */
            bindCommands();

            /* recent files menu click */
            ctrlRecentFileList.MenuClick += new EventHandler<RecentFileList.MenuClickEventArgs>(
                delegate (object s, RecentFileList.MenuClickEventArgs e)
                {
                    onRecentFileOpen(e.Filepath);
                });

            /* add Logging handlers */
            Notifier.InfoNotification += onNotifierInfo;
            Notifier.SystemNotification += onNotifierSystem;
            Notifier.ErrorNotification += onNotifierError;
            // Warnings share the error handler, so both are marshalled synchronously to the UI
            // thread and end up in LastLogEntry.
            Notifier.WarningNotification += onNotifierError;

            /* ..and configure logging */
            Notifier.ConfigureLog4net(Process.GetCurrentProcess().MainModule.FileName + ".config", Notifier.DefaultLogFolder);

            /* add Mapper handlers */
            mapper.OnMouseMoveEvent += new Mapper.MapControl.OnMouseMoveHandler(mapper_OnMouseMoveEvent);
            mapper.OnMouseLeaveEvent += new Mapper.MapControl.OnMouseLeaveHandler(mapper_OnMouseLeaveEvent);
            mapper.MeasurementChangedEvent += new MapControl.MeasurementChangedEventHandler(mapper_MeasurementChangedEvent);

            /* add busy indicator bindings */
            busyIndicator.DataContext = BusyIndicationStatus;

            /* bind ViewModel */
            RootGrid.DataContext = this;

            _drawingEditor = new GeometryEditor2(mapper, null);

            // The static default is set here, so overlay editors that read it afterwards take
            // GUIDES_Z_INDEX.
            ControlOverlays.OverlayEditor.DEFAULT_Z_INDEX = GUIDES_Z_INDEX;

            //Layer tabs
            layersTabControl.BoundariesTabItem.TabItemType = TabItemType.Boundaries;
            layersTabControl.ElevationsTabItem.TabItemType = TabItemType.Elevations;
            layersTabControl.RegionsTabItem.TabItemType = TabItemType.Regions;
            layersTabControl.OverlaysTabItem.TabItemType = TabItemType.Overlays;
            layersTabControl.SelectionChanged += onLayerTabSelectionChanged;

            // The Loaded handler removes itself when done, so project initialization runs only on
            // the first load even if the control is loaded again.
            this.Loaded += ctrlGradeDesign_Loaded;
            this.DataContextChanged += ctrlGradeDesign_DataContextChanged;
            this.Initialized += ctrlGradeDesign_Initialized;
            this.IsVisibleChanged += ctrlGradeDesign_IsVisibleChanged;
            this.SourceUpdated += ctrlGradeDesign_SourceUpdated;
            this.Unloaded += ctrlGradeDesign_Unloaded;
            // Global settings are written back when the UI dispatcher starts shutting down, the
            // counterpart of the three load calls below.
            this.Dispatcher.ShutdownStarted += dispatcher_ShutdownStarted;
            loadGlobalSettings();
            loadGlobalMeasurementSettings();
            loadGlobalColorSchemeSettings();

            // List of quips on quit screen - use plain text in XAML is not compatible with quotes so this is here instead
            textBlockQuip.Text = HelperCode.Quips.GetRandomQuip();

            Settings = GlobalProperties.Instance;
            // Escape pressed anywhere in this control steps tool modes back; see
            // keyUpToUncheckTool.
            KeyUp += keyUpToUncheckTool;
        }

        /// <summary>
        /// Escape unwinds in two steps. With a cursor override active, such as adding points, the
        /// first press only clears the override. A second press, now with no override, unchecks the
        /// active geometry tool button through onActiveToolUnchecked.
        /// </summary>
        private void keyUpToUncheckTool(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (mapper.TypeOfCursorOverride != null)
                {
                    mapper.TypeOfCursorOverride = null; // if it's in ADD_POINTS mode cancel back to normal first                    
                }
                else
                {
                    onActiveToolUnchecked(_activeGeometryToolButton, null);
                }
            }
        }

        /// <summary>
        /// openWindow attaches this to every window it shows, so Escape closes that window. The
        /// sender is expected to be the Window itself; any other sender makes win null and nothing
        /// happens.
        /// </summary>
        private void keyUpToClose(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                var win = sender as Window;
                win?.Close();
            }
        }

        private void dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            saveGlobalSettings();
        }
        #endregion

        #region ControlEvents
        private void ctrlGradeDesign_Unloaded(object sender, RoutedEventArgs e)
        {
        }
        private void ctrlGradeDesign_SourceUpdated(object sender, DataTransferEventArgs e)
        {
        }
        private void ctrlGradeDesign_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
        private void ctrlGradeDesign_Initialized(object sender, EventArgs e)
        {
        }
        private void ctrlGradeDesign_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion

        #region Logging
        /// <summary>
        /// Log entries can arrive from worker threads. Off the UI thread, the handler re-queues
        /// itself with BeginInvoke and returns at once; the queued call then runs on the UI thread
        /// and stores the entry in LastLogEntry.
        /// </summary>
        private void onNotifierInfo(IMessage logEntry)
        {


            // delegate this to back to main thread if it's from a delegate thread!    
            if (!Dispatcher.CheckAccess())
            {
                OnNotifyDelegate d = onNotifierInfo;
                Dispatcher.BeginInvoke(d, logEntry);
            }
            else
            {
                LastLogEntry = logEntry;
            }
        }

        /// <summary>
        /// Unlike onNotifierInfo this uses Dispatcher.Invoke, so a worker thread reporting an error
        /// or warning blocks until the UI thread has stored the entry in LastLogEntry.
        /// </summary>
        private void onNotifierError(IMessage logEntry)
        {
            // delegate this to back to main thread if it's from a delegate thread!    
            if (!Dispatcher.CheckAccess())
            {
                OnNotifyDelegate d = onNotifierError;
                Dispatcher.Invoke(d, logEntry);
            }
            else
            {
                LastLogEntry = logEntry;
            }
        }



        /// <summary>
        /// Reacts to notifications raised by scriptable actions, classifying the sender by checking
        /// its runtime type against the action type lists. If the sender is not a
        /// ScriptableActions.Action, senderAction is null, the target collection resolves to null
        /// and the synchronization branch below is skipped.
        /// </summary>
        private void onNotifierSystem(IMessage logEntry)
        {
            var senderAction = logEntry.Sender as ScriptableActions.Action;
            var senderType = senderAction?.GetType();
            var isLayerCollectionChangingAction = LAYERCOLLECTIONCHANGINGACTIONS.Contains(senderType);
            var isLayerSelectionChangingAction = LAYERSELECTIONCHANGINGACTIONS.Contains(senderType);

            // Only these three subtypes run the mapper synchronization; any other subtype goes
            // straight to the selection update after the switch.
            switch (logEntry.Subtype)
            {
                case MessageSubtype.Updated:
                case MessageSubtype.ActionExecuted:
                case MessageSubtype.Contextuated:


                    // get call info

                    // layer collection changed?
                    var layers = senderAction?.TargetCollection as ControlLayerManagement.Models.LayerVariablesCollection;
                    var layer = senderAction?.TargetItem as LayerVariables;
                    var isLayerReorderingAction = LAYERREORDERINGACTIONS.Contains(senderType);
                    var isLayerItemChangingAction = LAYERITEMCHANGINGACTIONS.Contains(senderType);
                    var isAddDesignElevationAction = senderAction as Actions.Layers.AddDesignElevationLayer != null;
                    var isLayerOpenAction = LAYEROPENACTIONS.Contains(senderType);

                    // a collection was changed
                    if (layers != null)
                    {
                        // needs mapper synch to show...
                        if (layers == ProjVars.RegionLayers)
                        {
                            // Region and boundary lists are resynchronized for any action on them.
                            // checkLayerSelection then moves the geometry editor to the single
                            // selected active layer, or stops editing.
                            synchronizeMapperWithLayerList(layers, isLayerReorderingAction);
                            checkLayerSelection(ProjVars.RegionLayers);
                        }
                        else if (layers == ProjVars.BoundaryLayers)
                        {
                            synchronizeMapperWithLayerList(layers, isLayerReorderingAction);
                            checkLayerSelection(ProjVars.BoundaryLayers);
                        }
                        else if (layers == ProjVars.ElevationLayers)
                        {
                            // Elevation layers take one of two paths. Actions that change the
                            // collection resynchronize the whole list, while actions that change a
                            // single item resync only that layer.
                            if (isLayerCollectionChangingAction)
                            {
                                // A true result is treated as surfaces having been added or
                                // removed, which refreshes the 3D viewer and the active
                                // depression, wetting front or watershed tool.
                                if (synchronizeMapperWithLayerList(layers, isLayerReorderingAction))
                                {
                                    // surfaces were added or removed - refresh 3D viewer
                                    onSurfaceListChanged();
                                }
                                else if (isAddDesignElevationAction)
                                {
                                    // Some special treatment in case of design surfaces, which needs to be colored at
                                    // the time of creation
                                    var elevationLayer = senderAction.TargetItem as ElevationLayerVariables;

                                    // A design elevation layer is coloured straight away from the
                                    // current AltitudeRangeMin and AltitudeRangeMax, and then only
                                    // that layer is sent to the 3D viewer. The == true test treats
                                    // a null layer, one whose TargetItem is not
                                    // ElevationLayerVariables, as inactive.
                                    if (elevationLayer?.IsActive == true)
                                    {
                                        updateElevationLayerBitmap(elevationLayer, AltitudeRangeMin, AltitudeRangeMax);
                                        update3DViewerLayer(elevationLayer);
                                    }
                                }
                            }
                            else if (isLayerItemChangingAction)
                            {
                                synchronizeMapperWithLayerItem(layers, layer);
                            }

                            // Grids are refetched after both collection and selection changes,
                            // including collection changes whose list synchronization returned
                            // false.
                            if (isLayerCollectionChangingAction || isLayerSelectionChangingAction)
                            {
                                // go fetch new grids
                                updateElevationGrids();
                            }
                        }
                        else if (layers == ProjVars.OverlayLayers)
                        {
                            // Overlay lists are always resynchronized. For every action except
                            // MoveLayerAt, the overlay editor is then matched to the selection.
                            synchronizeMapperWithLayerList(layers, isLayerReorderingAction);

                            // Workaround code for problem where tool switches to its last selected layer from clicking
                            // on the empty layer list
                            if (senderType.Name != "MoveLayerAt")
                            {
                                checkOverlaysSelection();
                            }
                        }
                        // Opening layers zooms the map to its full extent, after the
                        // synchronization above, whichever of the four collections was targeted.
                        if (isLayerOpenAction)
                        {
                            mapper.ZoomToFullExtent();
                        }
                    }

                    // Only executed actions are echoed as info messages, not updates or
                    // contextuations, and only when the action allows it. The message carries the
                    // action's script text.
                    if (logEntry.Subtype == MessageSubtype.ActionExecuted && senderAction.InfoNotificationEnabled)
                    {
                        Notifier.Info("Executed " + senderAction.Script);
                    }

                    break;
            }

            // handle layer selection change
            if (isLayerSelectionChangingAction || isLayerCollectionChangingAction)
            {
                // Runs for every subtype, including ones the switch ignores, whenever the action
                // type is in the selection-changing or collection-changing lists.
                updateLayerSelectionProperties();
            }
        }
        #endregion

        #region LayerManagement
        /// <summary>
        /// Called when elevation synchronization reports added or removed surfaces. Because of the
        /// if/else chain, only the active overlay editor is refreshed, and only when it is one of
        /// these three kinds; any other editor is left alone.
        /// </summary>
        private void onSurfaceListChanged()
        {
            // any changes to elevation layer collection updates the 3d viewer layers
            update3DViewerLayers();

            // And any overlay tools that needs updating when surface layers changes
            if (_activeOverlayEditor is DepressionsEditor d)
            {
                d.Update();
            }
            else if (_activeOverlayEditor is WettingFrontEditor wf)
            {
                wf.Update();
            }
            else if (_activeOverlayEditor is WatershedsEditor w)
            {
                w.Update();
            }
        }

        /// <summary>
        /// Recomputes the flags for the currently visible layers tab only; tab indexes 0 to 3 are
        /// Elevations, Boundaries, Regions and Overlays. Flags that belong to other tabs keep their
        /// previous values until that tab is shown and this runs again. An index outside 0 to 3
        /// changes nothing and traces an empty tab name.
        /// </summary>
        private void updateLayerSelectionProperties()
        {
            if (ProjVars == null)
            {
                return;
            }

            string tab = string.Empty;

            List<LayerVariables> selected;
            switch (layersTabControl.SelectedIndex)
            {
                case 0: // Elevations is selected  
                    selected = ProjVars.ElevationLayers.GetSelected();
                    // With two of three elevation layers selected this is false. The elevations
                    // tab sets this flag rather than IsOneLayerSelectedAndActive, so the latter
                    // keeps its value from the last other tab.
                    IsOneSurfaceSelected = selected.Count == 1;
                    HaveElevations = ProjVars.ElevationLayers.Count > 0;

                    HaveActiveRealElevations = GetActiveRealElevations().Count() > 0;
                    HaveActiveBaseElevations = GetActiveBaseElevations().Count() > 0;
                    HaveDifferences = HasActiveDifferences();

                    tab = "LAYERS_TAB_ELEVATIONS";
                    break;

                case 1: // Boundaries is selected
                    selected = ProjVars.BoundaryLayers.GetSelected();
                    // A single selected layer that is inactive still gives false, so this needs
                    // exactly one selected layer that is also active.
                    IsOneLayerSelectedAndActive = selected.Count == 1 && selected[0].IsActive;
                    HaveBoundaries = ProjVars.BoundaryLayers.Count > 0;
                    HaveActiveBoundaries = ProjVars.BoundaryLayers.GetActive().Count > 0;
                    tab = "LAYERS_TAB_BOUNDARIES";
                    break;

                case 2: // Regions is selected                
                    selected = ProjVars.RegionLayers.GetSelected();
                    IsOneLayerSelectedAndActive = selected.Count == 1 && selected[0].IsActive;
                    HaveRegions = ProjVars.RegionLayers.Count > 0;
                    HaveActiveRegions = ProjVars.RegionLayers.GetActive().Count > 0;
                    tab = "LAYERS_TAB_REGIONS";
                    break;

                case 3: // Overlays is selected                
                    selected = ProjVars.OverlayLayers.GetSelected();
                    // The overlays tab sets only this flag, which editGuide_CanExecute combines
                    // with tab index 3.
                    IsOneLayerSelectedAndActive = selected.Count == 1 && selected[0].IsActive;
                    tab = "LAYERS_TAB_OVERLAYS";
                    break;
            }

            Telemetry.TrackTrace("Layer tap index is changed to " + tab);
        }

        /// <summary>
        /// Returns the active elevation layers whose surface type is OriginalSurface, as a new
        /// list. HaveActiveRealElevations and the mass flow window are built from it.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveRealElevations()
        {
            return ProjVars.ElevationLayers.GetActive().Cast<ElevationLayerVariables>().
                Where(e => e.SurfaceType == SurfaceType.OriginalSurface).ToList();
        }

        public List<ElevationLayerVariables> GetActiveBaseElevations()
        {
            return ProjVars.ElevationLayers.GetActive().Cast<ElevationLayerVariables>().
                Where(e => e.SurfaceType == SurfaceType.OriginalSurface).ToList();
        }

        /// <summary>
        /// True when at least one layer in the elevation collection is both active and a
        /// DifferenceSurface. OfType skips entries that are not ElevationLayerVariables instead of
        /// throwing.
        /// </summary>
        public bool HasActiveDifferences()
        {
            return ProjVars.ElevationLayers.
                OfType<ElevationLayerVariables>().
                Where(e => e.IsActive && e.SurfaceType == SurfaceType.DifferenceSurface).
                CountIsGreaterOrEqualTo(1);
        }
        /// <summary>
        /// Keeps the active geometry editor on the one selected, active layer of the given list.
        /// With no active editor, or no layer on it, nothing changes and false is returned. Exactly
        /// one active selection returns true, moving edit mode from the old editor to the selected
        /// layer's editor when they differ. Zero, several, or an inactive selection stops editing,
        /// unchecks the region and boundary edit buttons and returns false.
        /// </summary>
        private bool checkLayerSelection(LayerVariablesCollection layers)
        {
            if (_activeGeometryEditor == null) return false;
            if (_activeGeometryEditor.Layer == null) return false;

            var selected = layers.GetSelected();

            if (selected.Count == 1 && selected[0].IsActive)
            {
                if (selected[0] != _activeGeometryEditor.Layer)
                {
                    _activeGeometryEditor.EditMode = GeometryEditor2.EditState.None;   // clear editing of the previous layer
                    _activeGeometryEditor = selected[0].Editor as GeometryEditor2;
                    _activeGeometryEditor.EditMode = GeometryEditor2.EditState.Edit;
                }
                return true;
            }

            _activeGeometryEditor.EditMode = GeometryEditor2.EditState.None;   // clear editing of whatever layer
            if (buttonRegionGeometryEdit.IsChecked == true)
            {
                buttonRegionGeometryEdit.IsChecked = false;
            }
            if (buttonBoundaryGeometryEdit.IsChecked == true)
            {
                buttonBoundaryGeometryEdit.IsChecked = false;
            }

            return false;
        }
        /// <summary>
        /// Matches the active overlay editor to the overlay selection. Nothing is done when there
        /// is no active editor, or when the active editor is an AutodrainsEditor.
        /// </summary>
        private void checkOverlaysSelection()
        {
            // If we are dealing with a new ContourBank that shares much of the code with WheelTracks then exit here because nothing should be done
            if (_activeOverlayEditor == null || _activeOverlayEditor is AutodrainsEditor)
            {
                return;
            }
            var selected = ProjVars.OverlayLayers.GetSelected();

            if (selected.Count == 1 && selected[0].IsActive)
            {
                if (selected[0] != _activeOverlayEditor.Layer)
                {
                    // Wheel track, sweep surface and contour bank editors stay on their own layer
                    // when a different overlay is selected.
                    if (_activeOverlayEditor is WheelTracksEditor w || _activeOverlayEditor is SweepSurfaceEditor s || 
                        _activeOverlayEditor is ContourBankEditor)
                    {
                        return;
                    }

                    _activeOverlayEditor.EditMode = OverlayEditMode.None;
                    if (_activeOverlayEditor != null && _activeOverlayEditor.EditMode != OverlayEditMode.None)
                    {
                        return;
                    }

                    LayerVariables layerVar = selected[0];
                    // An overlay layer without an editor leaves the current editor in place, with
                    // its edit mode already set to None.
                    if (layerVar.Editor == null)
                    {
                        return;
                    }

                    // If we are selecting a polyline that has a linked hacky editor data enable that instead.
                    if (layerVar is PolylineOverlay polylineOverlay && polylineOverlay.HackyContoursOverlay is ContourBankData hackyContourbankData)
                    {
                        // The linked data gets a contour bank editor if it has none yet. The
                        // active editor is then read from the data's Editor property, not from the
                        // polyline layer.
                        if (hackyContourbankData.Editor == null)
                        {
                            new ContourBankEditor(mapper, hackyContourbankData);
                        }

                        // On the surface the Persist layer is the simple polyline but the contains the underlying hacky data overlay
                        hackyContourbankData.PersistOverlaylayer = polylineOverlay;
                        // A surface already chosen is kept; only when none is set is one looked up
                        // under the start lines.
                        hackyContourbankData.SelectedSurface = hackyContourbankData.SelectedSurface 
                            ?? hackyContourbankData.FindSurfaceUnderStartLines();
                        _activeOverlayEditor = hackyContourbankData.Editor as OverlayEditor;
                    }
                    else
                    {
                        _activeOverlayEditor = selected[0].Editor as OverlayEditor;
                    }

                    ((ToggleButton)buttonOverlayEdit).IsChecked = true;
                }
            }
            else if (selected.Count <= 1) //when > 1 items are selected the active edit layer shouldn't be finished
            {
                // Reached with no selection or with one inactive layer: editing ends and the edit
                // button is unchecked. Two or more selected layers fall through this test and
                // leave editing as it is.
                _activeOverlayEditor.EditMode = OverlayEditMode.None;
                ((ToggleButton)buttonOverlayEdit).IsChecked = false;
            }
        }
        #endregion

        #region commands
        /// <summary>
        /// Runs once, on first load. It places the parameter cache file in the global settings
        /// folder and sets up an empty project. It then opens the boot project, remembering that
        /// project's folder as the last seen one, or offers any backup files when no boot project
        /// is given. Finally the handler unsubscribes itself.
        /// </summary>
        public void ctrlGradeDesign_Loaded(object sender, RoutedEventArgs args)
        {
            CacheUtil.CacheFileLocation = Path.Combine(GlobalProperties.Instance.GlobalSettingsPath, "Parameter Cache.json");
            // CoerceValue re-runs the preview-mode property's coercion now that the control is
            // loaded.
            CoerceValue(IsInPreviewModeProperty);

            ProjectVariables dummyV = null;
            initializeProject(dummyV, true, false);

            if (!String.IsNullOrEmpty(ProjectToLoadOnBoot))
            {
                GlobalSettings.LastSeenPctgdpPath = Path.GetDirectoryName(ProjectToLoadOnBoot);
                OpenFile(ProjectToLoadOnBoot);
            }
            else
            {
                checkForBackupFiles();
            }

            this.Loaded -= ctrlGradeDesign_Loaded;
        }

        /// <summary>
        /// Creates the activity log for the current user name. A log that fails its validity check
        /// shows a warning and returns false; otherwise any existing log file is posted and true is
        /// returned.
        /// </summary>
        [Obsolete("Legacy, not used anymore")]
        private bool initializeActivityLog()
        {
            _activityLog = new ActivityLog("GD Activity", Settings.Username);
            if (!_activityLog.ActivityLogIsValid())
            {
                MessageBox.Show(_parentWindow,
                    "Your activity log has become corrupted. This is very bad because it means that our poor " +
                    "developers won't get to eat! Please contact your Brightfield Grading dealer and get this" +
                    " fixed ASAP. Otherwise we will have to starve them and possibly beat them with sticks. " +
                    "Although that is a lot of fun, it's not good for their productivity.",
                    "Crumbs!",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return false;
            }
            if (_activityLog.LogFileExists())
            {
                _activityLog.PostLogFile();
            }
            return true;
        }

        /// <summary>
        /// Returns false both when the backup search returns null and when it returns an empty
        /// sequence.
        /// </summary>
        private bool backupFilesExist()
        {
            var backupFiles = ProjectVariables.FindBackupFiles();
            if (backupFiles == null)
            {
                return false;
            }
            return backupFiles.Any();
        }

        /// <summary>
        /// When backups exist, the backup manager is shown modally over the parent window. Only a
        /// true dialog result opens the chosen backup, and a failure while opening is tracked and
        /// reported in a message box instead of propagating.
        /// </summary>
        private void checkForBackupFiles()
        {
            if (backupFilesExist())
            {
                var backupFileManager = new BackupFileManager(ProjectVariables.FindBackupFiles())
                {
                    Owner = _parentWindow
                };
                bool? result = openWindow(backupFileManager, showDialog: true);
                if (result == true)
                {
                    try
                    {
                        OpenFile(backupFileManager.SelectedBackup.FullName);
                    }
                    catch (Exception e)
                    {
                        Telemetry.TrackException(e);
                        MessageBox.Show(_parentWindow, "Project opening failed: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the parent window only when the asynchronous Shutdown reports true; a false
        /// result keeps the application open.
        /// </summary>
        private async void menuItemExit_Click(object sender, RoutedEventArgs e)
        {
            if (await Shutdown())
                _parentWindow.Close();
        }
        private void menuItemShowActionLog_Click(object sender, RoutedEventArgs args)
        {
            Telemetry.TrackFunctionUsage("Settings", "ActionLog");
            var actionsLog = new ActionsLog(ActionManager)
            {
                Owner = _parentWindow
            };
            // The log window is modeless, so focus is handed back to the main window when it
            // closes.
            actionsLog.Closed += ((objectsender, arg) => { focusMainWindow(); });
            openWindow(actionsLog, showDialog: false);
        }
        private void menuItemEditUnits_Click(object sender, RoutedEventArgs args)
        {
            Telemetry.TrackFunctionUsage("Settings", "Units");
            var myWindow = new WindowEditUnits()
            {
                Owner = _parentWindow
            };
            openWindow(myWindow, showDialog: true);

            // Cancelled is read after ShowDialog has returned, and the unit settings are saved
            // only when the dialog was not cancelled.
            if (!myWindow.Cancelled)
            {
                saveGlobalMeasurementSettings();
            }
        }
        private void menuItemEditColors_Click(object sender, RoutedEventArgs e)
        {
            Telemetry.TrackFunctionUsage("Settings", "Colors");
            var wind = new WindowEditColors()
            {
                Owner = _parentWindow
            };
            openWindow(wind, showDialog: true);

            // As with units, the colour scheme is persisted only when the dialog was confirmed.
            if (!wind.Cancelled)
            {
                saveGlobalColorSchemeSettings();
            }
        }
        /// <summary>
        /// Leaves preview mode: the forced-preview flag on CredentialsWindow is cleared before
        /// IsInPreviewMode is reset.
        /// </summary>
        private void menuItemExitPreviewMode_Click(object sender, RoutedEventArgs args)
        {
            CredentialsWindow.ForcePreview = false;

            IsInPreviewMode = false;
        }

        private void menuItemEditCredentials_Click(object sender, RoutedEventArgs args)
        {
            Telemetry.TrackFunctionUsage("Settings", "Credentials");
            var myWindow = new ControlGradeDesign.Windows.CredentialsWindow
            {
                Owner = _parentWindow
            };
            openWindow(myWindow, showDialog: true);

            // Preview mode follows the credentials check made after the dialog closes: invalid
            // credentials switch it on, and permissions are set from the returned expiry date
            // together with that mode.
            IsInPreviewMode = !CredentialsWindow.CredentialsAreValid(out DateTime expDate);
            Permissions.SetFor(expDate, IsInPreviewMode);
            // Saving is blocked or allowed here only while a project exists; with no project,
            // DisallowSave keeps its current value.
            if (ProjVars != null)
            {
                GlobalProperties.DisallowSave = IsInPreviewMode;
            }
        }

        /// <summary>
        /// Keeps a single 3D viewer. An open viewer is only restored if it is minimized. Otherwise
        /// a new one is built on the elevation layer collection and shown modelessly, and its
        /// Closed handler clears the field so the next command creates a fresh window.
        /// </summary>
        private void show3DViewer_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Telemetry.TrackFunctionUsage("Visualization Tools", "3DView");

            if (_3dViewerWindow != null)
            {
                if (_3dViewerWindow.WindowState == WindowState.Minimized)
                {
                    _3dViewerWindow.WindowState = WindowState.Normal;
                }
            }
            else
            {
                _3dViewerWindow = new ThreeDWindow(ProjVars.ElevationLayers)
                {
                    Owner = _parentWindow
                };
                _3dViewerWindow.Closed += ((objectsender, args) =>
                {
                    _3dViewerWindow = null; focusMainWindow();
                });
                openWindow(_3dViewerWindow, false);
            }
        }

        /// <summary>
        /// Shows a window after attaching keyUpToClose; removing the handler first stops it being
        /// attached twice when the same window passes through here again. Returns the ShowDialog
        /// result for modal windows, and null for modeless windows or a null window.
        /// </summary>
        private bool? openWindow(Window win, bool showDialog)
        {
            bool? result = null;
            if (win == null)
                return result;
            win.KeyUp -= keyUpToClose;
            win.KeyUp += keyUpToClose;

            if (showDialog)
            {
                result = win.ShowDialog();
            }
            else
            {
                win.Show();
            }
            return result;
        }
        /// <summary>
        /// Enabled only when HaveActiveRealElevations is set, a flag that
        /// updateLayerSelectionProperties refreshes only while the Elevations tab is selected.
        /// </summary>
        private void show3DViewer_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            bool canDo = false;

            if (ProjVars != null && ProjVars.ElevationLayers != null)
            {
                canDo = HaveActiveRealElevations;
            }

            e.CanExecute = canDo;
        }


        /// <summary>
        /// The mass flow window gets a new collection built from the active original-surface layers
        /// at this moment, so layers activated later are not added to it. Its owner is the parent
        /// window, which is how closeSurfaceWaterSimulation finds it later.
        /// </summary>
        private void showWaterFlowViewer_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Telemetry.TrackFunctionUsage("Visualization Tools", "SurfaceWaterFlow");
            var windowMassFlow = new WindowMassFlow();
            windowMassFlow.Closed += ((objectsender, args) => { windowMassFlow = null; focusMainWindow(); });
            windowMassFlow.Owner = _parentWindow;
            windowMassFlow.Settings = Settings;
            List<ElevationLayerVariables> ll = GetActiveRealElevations();
            windowMassFlow.Layers = new ObservableCollection<ElevationLayerVariables>(ll);

            openWindow(windowMassFlow, false);

        }

        private void showWaterFlowViewer_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = HaveActiveRealElevations;
        }

        /// <summary>
        /// Any checked tool button is released before the overlay edit button is checked.
        /// </summary>
        private void editGuide_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            uncheckActiveToolButton(); 
            ((ToggleButton)buttonOverlayEdit).IsChecked = true;
        }
        /// <summary>
        /// Clears the remembered tool button after unchecking it, so a second call does nothing.
        /// </summary>
        private void uncheckActiveToolButton()
        {
            if (_activeToolButton != null)
            {
                _activeToolButton.IsChecked = false;
                _activeToolButton = null;
            }
        }
        /// <summary>
        /// Index 3 is the Overlays tab, so overlay editing needs that tab visible and exactly one
        /// active overlay selected.
        /// </summary>
        private void editGuide_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            bool canDo = layersTabControl.SelectedIndex == 3;

            e.CanExecute = canDo && IsOneLayerSelectedAndActive;
        }

        // These methods exist to share access to _3dViewerWindow with the ActionList opening it.
        private void update3DViewerLayers()
        {
            if (_3dViewerWindow != null)
            {
                _3dViewerWindow.Update();
            }
        }

        private void update3DViewerLayer(ElevationLayerVariables layer)
        {
            if (_3dViewerWindow != null)
            {
                _3dViewerWindow.Update(layer);
            }
        }

        /// <summary>
        /// The field is cleared here as well as in the Closed handler, so it ends up null whichever
        /// way the window goes away.
        /// </summary>
        private void close3DViewer()
        {
            if (_3dViewerWindow != null)
            {
                _3dViewerWindow.Close();
                _3dViewerWindow = null;
            }
        }

        /// <summary>
        /// Closes every owned window that is a mass flow window; showWaterFlowViewer makes the
        /// parent window their owner. Other owned windows stay open.
        /// </summary>
        private void closeSurfaceWaterSimulation()
        {
            foreach (Window window in _parentWindow.OwnedWindows)
            {
                if (window is WindowMassFlow wmf)
                {
                    window.Close();
                }
            }
        }
        #endregion
    }
}
