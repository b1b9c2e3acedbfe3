/*
 * Holds the shared state of the grade design control: constants for warning tones, autosave,
 * z-index bands and layer tab positions, lists of action types grouped by how they affect layers,
 * editor and window fields, and the WPF dependency properties the control binds to. The static
 * constructor runs before any instance exists and passes ExtraTypes to ProjectVariables, so the
 * project serializer knows the layer and overlay models it may meet. Some dependency properties
 * get their value from coerce callbacks rather than storing what is set. Preview mode asks
 * getIsInPreviewMode, and the manual flags look for files on disk.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlDepressions;
using ControlExpandLayers;
using ControlFlowPath;
using ControlGradeDesign.Actions;
using ControlGradeDesign.Actions.Boundaries;
using ControlGradeDesign.Actions.Geometry;
using ControlGradeDesign.Actions.Layers;
using ControlGradeDesign.Actions.Overlays;
using ControlGradeDesign.Actions.Regions;
using ControlGradeDesign.Actions.Surfaces;
using ControlGradeDesign.HelperCode;
using ControlLandscapeChange;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlMultiSlice;
using ControlOverlays;
using ControlOverlays.Models;
using ControlTordaraLayerBrowser;
using ControlPolylineOffset;
using ControlPolylineToMarkers;
using ControlPolylineToPolygon;
using ControlRegionBlending;
using ControlRegionSelection;
using ControlSlope;
using ControlWheelTrackDesigner;
using GlobalLib;
using GradeDesignProjectVariables;
using JdEicHelpers;
using Mapper;
using MapperToolbar;
using MapLib;
using Messaging;
using netDxf;
using netDxf.Entities;
using OxyPlot;
using Ookii.Dialogs.Wpf;
using ScriptableActions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using TrimbleDotGpsLib;
using TwoDTree;
using VectorStructures;
using Xceed.Wpf.Toolkit;
using Path = System.IO.Path;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for ctrlGradeDesign.xaml
    /// </summary>
    public partial class ctrlGradeDesign : NotifyableUserControl
    {
#pragma warning disable CA2211 // Non-constant fields should not be visible
        /// <summary>
        /// Public const values are copied into any assembly that reads them at compile time, so
        /// changing them means rebuilding those callers too.
        /// </summary>
        public const int WARNING_BEEP_FREQUENCY = 470,
                         WARNING_BEEP_DURATION = 100;
        public const int AUTOSAVE_PERIOD = 150;
        /// <summary>
        /// Z-index bands from bottom to top: boundaries, regions, the active editor, guides, then
        /// tools. An offset under 100000 keeps an element inside its band. For example,
        /// REGIONS_Z_INDEX + 5 = 200005 still draws above boundaries and below the active editor at
        /// 300000.
        /// </summary>
        private const int BOUNDARIES_Z_INDEX = 100000,
                          REGIONS_Z_INDEX = 200000,
                          ACTIVE_EDITOR_Z_INDEX = 300000,
                          GUIDES_Z_INDEX = 400000,
                          TOOLS_Z_INDEX = 1000000;
        /// <summary>
        /// Zero-based tab indexes, one per layer kind. If the tabs are reordered, these values must
        /// be changed with them.
        /// </summary>
        private const int LAYERS_TAB_ELEVATIONS = 0,
                          LAYERS_TAB_BOUNDARIES = 1,
                          LAYERS_TAB_REGIONS = 2,
                          LAYERS_TAB_OVERLAYS = 3;
        /// <summary>
        /// Builds a new array on every get, so no caller can change a shared list. These are the
        /// layer variable and overlay model types handed to ProjectVariables, which is the usual
        /// way XmlSerializer is told about derived types it must read and write.
        /// </summary>
        [XmlIgnore]
        public static Type[] ExtraTypes { get => new Type[] {
            typeof(BoundaryLayerVariables),
            typeof(ElevationLayerVariables),
            typeof(RegionLayerVariables),
            typeof(CircleOverlay),
            typeof(ControlOverlays.Models.LineOverlay),
            typeof(StripOverlay),
            typeof(PointOverlay),
            typeof(PointLabel),
            typeof(LineLabel),
            typeof(PolylineOverlay),
            typeof(PolygonOverlay),
            typeof(DamOverlay),
            typeof(ContourBankData),
            typeof(ABLinesOverlay),
            typeof(ElevationsGridOverlay),
            typeof(SlopesGridOverlay),
            typeof(SlopeIndicator),
            typeof(ContourLinesOverlay),
            typeof(FlowPathOverlay),
            typeof(ControlOverlays.SurfaceSweepTool.SweepSurfaceOverlay) }; }
#pragma warning restore CA2211 // Non-constant fields should not be visible

        public event EventHandler RequestOnlineUpdateEvent;
        /// <summary>
        /// Fixed identifier, the same for every instance and every run.
        /// </summary>
        public static readonly Guid _hostID = new Guid("{c152f4c6-0838-4431-a189-66f1868a3162}");
        /// <summary>
        /// Routed command owned by this control type, so command bindings and gestures on
        /// ctrlGradeDesign resolve it. Its name and text are the same string.
        /// </summary>
        public static RoutedUICommand ManageAutoBackupsCommand = new RoutedUICommand("ManageAutoBackupsCommand", "ManageAutoBackupsCommand",typeof(ctrlGradeDesign));
        /// <summary>
        /// Action types grouped by their effect, so an action can be classed by checking its type
        /// against these arrays. One type can sit in several groups. Every entry of
        /// LAYEROPENACTIONS and LAYERREORDERINGACTIONS also appears in
        /// LAYERCOLLECTIONCHANGINGACTIONS. CreateBoundary, MergeRegions, MergeBoundaries,
        /// MergePoints and MergeLines are both collection-changing and geometry-editing. For
        /// example, a MoveLayer action matches both the collection list and the reordering list.
        /// </summary>
        private static readonly Type[] LAYERCOLLECTIONCHANGINGACTIONS = new Type[] { typeof(ActivateIndividual), typeof(ActivateIndividualAt),
                                                                                     typeof(ActivateSelected), typeof(ActiveAll), typeof(ActiveNone),
                                                                                     typeof(DeactivateSelected), typeof(DeleteLayer), typeof(DeleteLayerAt),
                                                                                     typeof(DeleteLayers), typeof(DeleteLayersAt), typeof(MoveLayer),
                                                                                     typeof(MoveLayerAt), typeof(OpenLayer), typeof(OpenLayers), typeof(CreateBoundary),
                                                                                     typeof(CreateBoundaryFromRegion), typeof(CreateBoundaryFromSurface), typeof(CreateBoundaryFromOverlay),
                                                                                     typeof(CreateRegionFromBoundary), typeof(CreateRegionFromSurface), typeof(CreateABLines), typeof(CreateCircle),
                                                                                     typeof(CreateContourLines), typeof(CreateElevationsGrid), typeof(CreateSlopesGrid), typeof(CreateLine),
                                                                                     typeof(CreatePoint), typeof(CreatePolygon), typeof(CreateDam), typeof(CreatePolyline), typeof(CreatePolylineFromOverlay),
                                                                                     typeof(CreateSlopeIndicator), typeof(CreateStrip), typeof(CreateFlowPaths), typeof(ImportShapefile), typeof(ImportKml),
                                                                                     typeof(ImportElevations), typeof(MergeRegions), typeof(MergeBoundaries), typeof(MergePoints), typeof(MergeLines), typeof(AddLayer), typeof(AddDesignElevationLayer) },
                                LAYEROPENACTIONS = new Type[]{ typeof(OpenLayer), typeof(OpenLayers), typeof(CreateBoundaryFromSurface), typeof(CreateBoundaryFromOverlay),
                                                               typeof(CreateRegionFromBoundary), typeof(CreateRegionFromSurface), typeof(ImportKml), typeof(ImportShapefile) },
                                LAYERITEMCHANGINGACTIONS = new Type[]
                                {
                                    typeof(VisibilityChange),
                                    typeof(VisibilitySet),
                                    typeof(VisibilitySetAll),
                                    typeof(VisibilitySetAt)
                                },
                                LAYERSELECTIONCHANGINGACTIONS = new Type[]
                                {
                                    typeof(SelectActive),
                                    typeof(SelectInactive),
                                    typeof(Actions.Layers.SelectAll),
                                    typeof(Actions.Layers.SelectNone),
                                    typeof(Actions.Layers.SelectInvert),
                                    typeof(SelectIndividual),
                                    typeof(SelectIndividualAt)
                                },
                                LAYERREORDERINGACTIONS = new Type[]
                                {
                                    typeof(MoveLayer),
                                    typeof(MoveLayerAt)
                                },
                                GEOMETRYEDITACTIONS = new Type[]
                                {
                                    typeof(MoveVertex),
                                    typeof(InsertVertex),
                                    typeof(AddVertex),
                                    typeof(DeleteVertex),
                                    typeof(DeleteEdge),
                                    typeof(SplitRegion),
                                    typeof(SplitBoundary),
                                    typeof(MultiSplitRegion),
                                    typeof(MultiSplitBoundary),
                                    typeof(CreateRegion),
                                    typeof(MergeRegions),
                                    typeof(CreateBoundary),
                                    typeof(MergeBoundaries),
                                    typeof(MergePoints),
                                    typeof(MergeLines),
                                    typeof(CleanRegions),
                                    typeof(CleanBoundaries)
                                };
        private string _defaultProjectLocation;

        #region Window Controls
        /// <summary>
        /// Readonly, so it can only be assigned during construction.
        /// </summary>
        private readonly ActionManager _mainActionManager;
        /// <summary>
        /// Volatile, so a read on any thread sees the latest write without a lock. This does not
        /// make a check followed by a set atomic.
        /// </summary>
        private volatile bool _performedShutdown;
        /// <summary>
        /// _activeGeometryEditor may be reassigned to whichever editor is in use. The readonly
        /// _drawingEditor below stays the same object for the control's lifetime.
        /// </summary>
        private GeometryEditor2 _activeGeometryEditor;
        private readonly GeometryEditor2 _drawingEditor;//For boundaries and regions
        private OverlayEditor _activeOverlayEditor;
        private ToggleButton _activeToolButton;
        private ToggleButton _activeGeometryToolButton;
        private Window _activeChildWindow;
        /// <summary>
        /// Names of the standard LAS point classification codes 0 to 22, keyed by the class code of
        /// a point. Codes 8 and 12 both map to "Reserved". A code above 22 has no entry, so the
        /// indexer would throw KeyNotFoundException for it, while TryGetValue returns false.
        /// </summary>
        private static readonly Dictionary<int, string>
            DICT_LAS_CLASS_NAMES =
            new Dictionary<int, string>()
            {
               { 0, "Created, never classified" },
               { 1, "Unclassified" },
               { 2, "Ground" },
               { 3, "Low Vegetation" },
               { 4, "Medium Vegetation" },
               { 5, "High Vegetation" },
               { 6, "Building" },
               { 7, "Low Point(noise)" },
               { 8, "Reserved" },
               { 9, "Water" },
               { 10, "Rail" },
               { 11, "Road Surface" },
               { 12, "Reserved" },
               { 13, "Wire – Guard(Shield)" },
               { 14, "Wire – Conductor(Phase)" },
               { 15, "Transmission Tower" },
               { 16, "Wire - Structure Connector(e.g.Insulator)" },
               { 17, "Bridge Deck" },
               { 18, "High Noise" },
               { 19, "Overhead Structure" },
               { 20, "Ignored Ground" },
               { 21, "Snow" },
               { 22, "Temporal Exclusion" }
            };
        private ThreeDWindow _3dViewerWindow;
        private bool _showPolylineProfile;
        private bool _createFromOverlay;
        /// <summary>
        /// How imported surfaces keep their grid cells in the project file: compact, as new
        /// elevation layers do.
        /// </summary>
        private SerializableGridLayer.GridStringFormats FloatingPointPrecision => SerializableGridLayer.GridStringFormats.Compact;
        /// <summary>
        /// Hosts of the active editor that CurrentOverlayMode asks in turn: the open points-surface
        /// window, a busy-indicator container and an overlay editor container. Null while none is
        /// open.
        /// </summary>
        private Windows.WindowSurfaceElevationPoints windowSurfaceFromPoints;
        private Container2D m_Window_BusyIndicator;
        private object overlayEditorContainer;
        #endregion Window Controls
        #region Constructor
        /// <summary>
        /// Runs once, before the first instance is created or any other static member is used. The
        /// message box font and the serializer's type list are therefore set before any control
        /// exists.
        /// </summary>
        static ctrlGradeDesign()
        {
            // A static setting, so it affects every message box shown through MessageBoxHelper,
            // not only this control's.
            MessageBoxHelper.FontSize = 16;

            // ProjectVariables receives the single array built by the getter. A new layer or
            // overlay model must be added to that list to be passed on here.
            ProjectVariables.ExtraTypes = ExtraTypes;
        }
        #endregion Constructor

        #region Properties        
        private CommonLib.ActivityLog _activityLog;
        #region Dependency Properties
        /**Dependency Properties*/
        public static readonly DependencyProperty BusyOverlayStatusProperty =
                    DependencyProperty.Register("BusyOverlayStatus", typeof(CommonLib.HelperCode.BusyStatus), typeof(ctrlGradeDesign), new UIPropertyMetadata(new CommonLib.HelperCode.BusyStatus()));

        /// <summary>
        /// Defaults to null, so anything bound to Settings gets nothing until a value is assigned.
        /// It holds CommonLib GlobalProperties, unlike GlobalSettings further down.
        /// </summary>
        public static readonly DependencyProperty SettingsProperty =
            DependencyProperty.Register("Settings", typeof(CommonLib.HelperCode.GlobalProperties), typeof(ctrlGradeDesign), new UIPropertyMetadata(null));

        /// <summary>
        /// The IsOne… and Have… flags below all start false and stay so until the control sets
        /// them.
        /// </summary>
        public static readonly DependencyProperty IsOneSurfaceSelectedProperty =
            DependencyProperty.Register("IsOneSurfaceSelected", typeof(bool), typeof(ctrlGradeDesign), new PropertyMetadata(false));

        public static readonly DependencyProperty HaveElevationsProperty =
            DependencyProperty.Register("HaveElevations", typeof(bool), typeof(ctrlGradeDesign), new PropertyMetadata(false));

        public static readonly DependencyProperty HaveActiveRealElevationsProperty =
            DependencyProperty.Register("HaveActiveRealElevations", typeof(bool), typeof(ctrlGradeDesign), new PropertyMetadata(false));

        public static readonly DependencyProperty HaveActiveBaseElevationsProperty =
            DependencyProperty.Register("HaveActiveBaseElevations", typeof(bool), typeof(ctrlGradeDesign), new PropertyMetadata(false));

        public static readonly DependencyProperty HaveDifferencesProperty =
            DependencyProperty.Register("HaveDifferences", typeof(bool), typeof(ctrlGradeDesign), new PropertyMetadata(false));

        public static readonly DependencyProperty HaveBoundariesProperty =
            DependencyProperty.Register("HaveBoundaries", typeof(bool), typeof(ctrlGradeDesign), new PropertyMetadata(false));

        public static readonly DependencyProperty HaveActiveBoundariesProperty =
            DependencyProperty.Register("HaveActiveBoundaries", typeof(bool), typeof(ctrlGradeDesign), new PropertyMetadata(false));

        public static readonly DependencyProperty HaveRegionsProperty =
                DependencyProperty.Register("HaveRegions", typeof(bool), typeof(ctrlGradeDesign), new PropertyMetadata(false));

        public static readonly DependencyProperty HaveActiveRegionsProperty =
                DependencyProperty.Register("HaveActiveRegions", typeof(bool), typeof(ctrlGradeDesign), new PropertyMetadata(false));

        public static readonly DependencyProperty IsOneLayerSelectedAndActiveProperty =
            DependencyProperty.Register("IsOneLayerSelectedAndActive", typeof(bool), typeof(ctrlGradeDesign), new PropertyMetadata(false));

        public static readonly DependencyProperty ShowCoordsAsUtmProperty =
            DependencyProperty.Register("ShowCoordsAsUtm", typeof(bool), typeof(ctrlGradeDesign), new UIPropertyMetadata(false));

        public static readonly DependencyProperty CursorLocationProperty =
            DependencyProperty.Register("CursorLocation", typeof(System.Windows.Point), typeof(ctrlGradeDesign), new UIPropertyMetadata(new System.Windows.Point(0, 0)));

        public static readonly DependencyProperty ListOfLayerCursorValuesProperty =
            DependencyProperty.Register("ListOfLayerCursorValues", typeof(List<Tuple<string, string>>), typeof(ctrlGradeDesign), new UIPropertyMetadata(new List<Tuple<string, string>>()));

        /// <summary>
        /// The changed callback does nothing. The coerce callback ignores the proposed value and
        /// returns getIsInPreviewMode(), so any SetValue is overridden by that result. The property
        /// only shows a new state when it is coerced again.
        /// </summary>
        public static readonly DependencyProperty IsInPreviewModeProperty =
            DependencyProperty.Register("IsInPreviewMode", typeof(bool), typeof(ctrlGradeDesign), new PropertyMetadata(default(bool), (s, e) => { },
                (s, e) => ((ctrlGradeDesign)s).getIsInPreviewMode()));

        /// <summary>
        /// Registered under the name "Permissions", not "UserPermissions", and bindings must use
        /// the registered name.
        /// </summary>
        public static readonly DependencyProperty UserPermissionsProperty =
            DependencyProperty.Register("Permissions", typeof(HelperCode.Permissions),
                typeof(ctrlGradeDesign), new PropertyMetadata(new HelperCode.Permissions()));

        /// <summary>
        /// Every change of ProjVars calls onProjVarsPropertyChanged with the old and new values.
        /// </summary>
        public static readonly DependencyProperty ProjVarsProperty =
            DependencyProperty.Register("ProjVars", typeof(GradeDesignProjectVariables.ProjectVariables), typeof(ctrlGradeDesign), new PropertyMetadata(null, onProjVarsPropertyChanged));

        public static readonly DependencyProperty LastLogEntryProperty =
            DependencyProperty.Register("LastLogEntry", typeof(IMessage), typeof(ctrlGradeDesign), new PropertyMetadata(null));

        /// <summary>
        /// Holds ControlGradeDesign.HelperCode.Settings. It starts with a Settings object built at
        /// registration rather than null, unlike the Settings property.
        /// </summary>
        public static readonly DependencyProperty GlobalSettingsProperty =
            DependencyProperty.Register("GlobalSettings", typeof(HelperCode.Settings),
                typeof(ctrlGradeDesign), new PropertyMetadata(new ControlGradeDesign.HelperCode.Settings()));

        /// <summary>
        /// A bare file name with no folder, so where it is found depends on the path it is combined
        /// with when read.
        /// </summary>
        public static readonly string COLORSCHEMESETTINGFILE = "Colors.xml";
        private List<string> _layerActionList;
        private Window _parentWindow_;
        #region Update Layer Version properties
        /// <summary>
        /// Registered with nameof(KnownManualFilenames), although the field is named
        /// KnownFilenamesProperty. IsLatestManualDownloaded treats the last entry as the newest
        /// manual, so a newer manual belongs at the end of the array.
        /// </summary>
        public static readonly DependencyProperty KnownFilenamesProperty = DependencyProperty.Register(
            nameof(KnownManualFilenames), typeof(string[]), typeof(ctrlGradeDesign),
            new PropertyMetadata(new string[] { "BETA-SOLRORA-Design-2-Manual.pdf", "SOLRORA-Design-Manual-v1.0.pdf", "SOLRORA-Design-User-Manual-V1.1.pdf" }));
        /// <summary>
        /// The coerce callback ignores the proposed value and returns true if any known manual
        /// exists under "../m/". That path is resolved against the current working directory, not
        /// the executable's folder. For example, with only the first file present this is true
        /// while IsLatestManualDownloaded is false. The files are checked again only when the
        /// property is coerced.
        /// </summary>
        public static readonly DependencyProperty IsManualDownloadedProperty = DependencyProperty.Register(
            nameof(IsManualDownloaded), typeof(bool), typeof(ctrlGradeDesign), new PropertyMetadata(false, null, coerceValueCallback: (s,e) => (s as ctrlGradeDesign).KnownManualFilenames.Any(k => File.Exists("../m/" + k))));
        /// <summary>
        /// Checks only the last known file name under "../m/". On an empty name array, Last() would
        /// throw InvalidOperationException.
        /// </summary>
        public static readonly DependencyProperty IsLatestManualDownloadedProperty = DependencyProperty.Register(
            nameof(IsLatestManualDownloaded), typeof(bool), typeof(ctrlGradeDesign), new PropertyMetadata(false, null, coerceValueCallback: (s, e) => (File.Exists("../m/" + (s as ctrlGradeDesign).KnownManualFilenames.Last()))));
        #endregion
        #endregion Dependency Properties
        #endregion Properties
    }
}
