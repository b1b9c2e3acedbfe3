/*
 * Creates, once, in the static initializer, one shared RoutedUICommand object per menu action.
 * Menu items and buttons use these fields as their Command, and WPF routes each call up the
 * element tree from the focused element to the first CommandBinding that names the same object. A
 * command with no binding on that route reports CanExecute false, so its menu entry is greyed out.
 * Every command comes from the same private factory, so its display text and name are both its
 * field name, and none carries a keyboard gesture.
 */
using System.Windows.Input;

namespace ControlGradeDesign.HelperClasses
{
    /// <summary>
    /// Routed commands of the layer, overlay and surface menus that no other part offers. Each is
    /// named after its handler pair in ctrlGradeDesign (layerExportToCsv_Executed /
    /// layerExportToCsv_CanExecute answer LayerExportToCsv).
    /// </summary>
    public static class CustomRoutedCommands
    {
        // Layer selection, activation and visibility
        public static readonly RoutedUICommand ActivateSelected = create(nameof(ActivateSelected));
        /// <summary>
        /// WPF matches bindings by object reference, not by the name string, so every field here is
        /// its own command, even where names look alike, such as ActiveAll beside ActivateSelected.
        /// </summary>
        public static readonly RoutedUICommand ActiveAll = create(nameof(ActiveAll));
        public static readonly RoutedUICommand ActiveNone = create(nameof(ActiveNone));
        public static readonly RoutedUICommand DeactivateSelected = create(nameof(DeactivateSelected));
        public static readonly RoutedUICommand SelectActive = create(nameof(SelectActive));
        public static readonly RoutedUICommand SelectInactive = create(nameof(SelectInactive));
        public static readonly RoutedUICommand SelectInvert = create(nameof(SelectInvert));
        public static readonly RoutedUICommand VisibilityAll = create(nameof(VisibilityAll));
        public static readonly RoutedUICommand VisibilityNone = create(nameof(VisibilityNone));
        /// <summary>
        /// VisibilitySetAll and VisibilityAll are separate objects, and each needs its own
        /// CommandBinding; binding one never enables the other.
        /// </summary>
        public static readonly RoutedUICommand VisibilitySetAll = create(nameof(VisibilitySetAll));

        // Surface selection
        public static readonly RoutedUICommand SurfaceSelectAll = create(nameof(SurfaceSelectAll));
        /// <summary>
        /// Its Executed handler builds Actions.Surfaces.SelectAll with true as the second argument,
        /// where the SurfaceSelectAll handler passes false. Both go through ActionManager.Execute
        /// and beep when it returns false.
        /// </summary>
        public static readonly RoutedUICommand SurfaceSelectAllInclBackground = create(nameof(SurfaceSelectAllInclBackground));
        /// <summary>
        /// The handler reads RegionSelectButtons.EdgeSelectBuffer each time the command runs, so a
        /// changed buffer applies to the next call with nothing rebuilt.
        /// </summary>
        public static readonly RoutedUICommand SurfaceSelectFieldEdge = create(nameof(SurfaceSelectFieldEdge));
        /// <summary>
        /// Like the other surface selection commands with a CanExecute handler, it is enabled only
        /// when ProjVars is set and ElevationLayers has at least one active layer.
        /// </summary>
        public static readonly RoutedUICommand SurfaceSelectInvert = create(nameof(SurfaceSelectInvert));
        public static readonly RoutedUICommand SurfaceSelectNone = create(nameof(SurfaceSelectNone));
        public static readonly RoutedUICommand SurfaceSelectionCollapseToField = create(nameof(SurfaceSelectionCollapseToField));
        /// <summary>
        /// The contract and expand handlers read RegionSelectButtons.ContractSelectionAmount and
        /// ExpandSelectionAmount when they run and pass the amount into the action they hand to
        /// ActionManager.
        /// </summary>
        public static readonly RoutedUICommand SurfaceSelectionContract = create(nameof(SurfaceSelectionContract));
        public static readonly RoutedUICommand SurfaceSelectionExpand = create(nameof(SurfaceSelectionExpand));

        // Import
        public static readonly RoutedUICommand LayerImportCsv = create(nameof(LayerImportCsv));
        /// <summary>
        /// Field order only groups the entries in the source; creation order has no effect on
        /// routing or on which binding answers.
        /// </summary>
        public static readonly RoutedUICommand LayerImportDxfLinework = create(nameof(LayerImportDxfLinework));
        public static readonly RoutedUICommand LayerImportElevations = create(nameof(LayerImportElevations));
        public static readonly RoutedUICommand LayerImportEzigradeFields = create(nameof(LayerImportEzigradeFields));
        public static readonly RoutedUICommand LayerImportEzigradeGuides = create(nameof(LayerImportEzigradeGuides));
        public static readonly RoutedUICommand LayerImportFieldLevelXmlSectionLines = create(nameof(LayerImportFieldLevelXmlSectionLines));
        public static readonly RoutedUICommand LayerImportKml = create(nameof(LayerImportKml));
        public static readonly RoutedUICommand LayerImportLandXml = create(nameof(LayerImportLandXml));
        public static readonly RoutedUICommand LayerImportMultiplaneBenchmarks = create(nameof(LayerImportMultiplaneBenchmarks));
        public static readonly RoutedUICommand LayerImportMultiplaneBoundary = create(nameof(LayerImportMultiplaneBoundary));
        public static readonly RoutedUICommand LayerImportPctxyz = create(nameof(LayerImportPctxyz));
        public static readonly RoutedUICommand LayerImportRcdCurves = create(nameof(LayerImportRcdCurves));
        public static readonly RoutedUICommand LayerImportShapefile = create(nameof(LayerImportShapefile));
        /// <summary>
        /// LayerOpen and LayerOpenAsOverlay are distinct objects, so a menu item wired to one never
        /// reaches the other's handlers.
        /// </summary>
        public static readonly RoutedUICommand LayerOpen = create(nameof(LayerOpen));
        public static readonly RoutedUICommand LayerOpenAsOverlay = create(nameof(LayerOpenAsOverlay));

        // Export
        public static readonly RoutedUICommand LayerExportPolylineToShapefileForTrimble = create(nameof(LayerExportPolylineToShapefileForTrimble));
        /// <summary>
        /// Each name comes from nameof, so renaming a field in C# keeps Text and Name in step with
        /// it. XAML that refers to the field through x:Static has to be renamed by hand.
        /// </summary>
        public static readonly RoutedUICommand LayerExportToCsv = create(nameof(LayerExportToCsv));
        public static readonly RoutedUICommand LayerExportToCsvGrid = create(nameof(LayerExportToCsvGrid));
        public static readonly RoutedUICommand LayerExportToDxf = create(nameof(LayerExportToDxf));
        public static readonly RoutedUICommand LayerExportToDxfLines = create(nameof(LayerExportToDxfLines));
        public static readonly RoutedUICommand LayerExportToGs3Rcd = create(nameof(LayerExportToGs3Rcd));
        public static readonly RoutedUICommand LayerExportToGuidanceLines = create(nameof(LayerExportToGuidanceLines));
        public static readonly RoutedUICommand LayerExportToJsonGrid = create(nameof(LayerExportToJsonGrid));
        public static readonly RoutedUICommand LayerExportToKml = create(nameof(LayerExportToKml));
        public static readonly RoutedUICommand LayerExportToLandXml = create(nameof(LayerExportToLandXml));
        public static readonly RoutedUICommand LayerExportToNormalizedTsvGrid = create(nameof(LayerExportToNormalizedTsvGrid));
        public static readonly RoutedUICommand LayerExportToRcdAerialImage = create(nameof(LayerExportToRcdAerialImage));
        public static readonly RoutedUICommand LayerExportToShapefile = create(nameof(LayerExportToShapefile));
        public static readonly RoutedUICommand LayerExportToTordara = create(nameof(LayerExportToTordara));
        public static readonly RoutedUICommand LayerExportToVectorShp = create(nameof(LayerExportToVectorShp));
        public static readonly RoutedUICommand LayerOpenInGoogleEarth = create(nameof(LayerOpenInGoogleEarth));

        // Layers
        public static readonly RoutedUICommand LayerAnalyzeHauls = create(nameof(LayerAnalyzeHauls));
        /// <summary>
        /// Text is the field name verbatim, for example LayerCreateFromSelectedBoundary, so a menu
        /// item that sets no Header of its own shows that camel-cased name as its label.
        /// </summary>
        public static readonly RoutedUICommand LayerChangeSelectedToDesign = create(nameof(LayerChangeSelectedToDesign));
        public static readonly RoutedUICommand LayerChangeSelectedToOriginal = create(nameof(LayerChangeSelectedToOriginal));
        public static readonly RoutedUICommand LayerChangeSelectedToOverlay = create(nameof(LayerChangeSelectedToOverlay));
        public static readonly RoutedUICommand LayerCleanSelected = create(nameof(LayerCleanSelected));
        public static readonly RoutedUICommand LayerCopySelected = create(nameof(LayerCopySelected));
        public static readonly RoutedUICommand LayerCreate = create(nameof(LayerCreate));
        public static readonly RoutedUICommand LayerCreateDamFromPolylines = create(nameof(LayerCreateDamFromPolylines));
        public static readonly RoutedUICommand LayerCreateFromBoundary = create(nameof(LayerCreateFromBoundary));
        public static readonly RoutedUICommand LayerCreateFromElevation = create(nameof(LayerCreateFromElevation));
        public static readonly RoutedUICommand LayerCreateFromOverlay = create(nameof(LayerCreateFromOverlay));
        public static readonly RoutedUICommand LayerCreateFromRegion = create(nameof(LayerCreateFromRegion));
        public static readonly RoutedUICommand LayerCreateFromSelectedBoundary = create(nameof(LayerCreateFromSelectedBoundary));
        public static readonly RoutedUICommand LayerCreateFromSelectedElevation = create(nameof(LayerCreateFromSelectedElevation));
        public static readonly RoutedUICommand LayerCreateMarkersAlongPolylines = create(nameof(LayerCreateMarkersAlongPolylines));
        public static readonly RoutedUICommand LayerCreateMergedPolylinesFromGuidePaths = create(nameof(LayerCreateMergedPolylinesFromGuidePaths));
        public static readonly RoutedUICommand LayerCreatePolygonsFromPolylines = create(nameof(LayerCreatePolygonsFromPolylines));
        public static readonly RoutedUICommand LayerCreatePolylinesFromGuidePaths = create(nameof(LayerCreatePolylinesFromGuidePaths));
        public static readonly RoutedUICommand LayerCreateSweepFromGuidePaths = create(nameof(LayerCreateSweepFromGuidePaths));
        public static readonly RoutedUICommand LayerCreateSweepFromGuidePathsWithoutSimplifying = create(nameof(LayerCreateSweepFromGuidePathsWithoutSimplifying));
        public static readonly RoutedUICommand LayerCreateWheelTracksFromGuidePaths = create(nameof(LayerCreateWheelTracksFromGuidePaths));
        public static readonly RoutedUICommand LayerDeleteSelected = create(nameof(LayerDeleteSelected));
        public static readonly RoutedUICommand LayerEdit = create(nameof(LayerEdit));
        public static readonly RoutedUICommand LayerMergeSelected = create(nameof(LayerMergeSelected));
        public static readonly RoutedUICommand LayerOffsetPolyline = create(nameof(LayerOffsetPolyline));
        public static readonly RoutedUICommand LayerShowProfile = create(nameof(LayerShowProfile));
        public static readonly RoutedUICommand ResetUndoRedo = create(nameof(ResetUndoRedo));

        /// <summary>
        /// Only the static field initializers call it, and it reads no static field, so it works
        /// whichever field is initialized first.
        /// </summary>
        private static RoutedUICommand create(string name)
        {
            // The arguments are text, name and owner type, in that order. No
            // InputGestureCollection is passed, so any shortcut key has to come from an
            // InputBinding.
            return new RoutedUICommand(name, name, typeof(CustomRoutedCommands));
        }
    }
}
