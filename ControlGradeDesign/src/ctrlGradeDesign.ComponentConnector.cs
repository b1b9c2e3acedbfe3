using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using CommonWindows.HelperCode;
using ControlLayerManagement;
using GlobalLib;
using Xceed.Wpf.Toolkit;

namespace ControlGradeDesign
{
    public partial class ctrlGradeDesign : NotifyableUserControl, System.Windows.Markup.IComponentConnector
    {

        /// <summary>
        /// Connects the named elements and event handlers of the layout.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes")]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        [System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    this.gradeDesignCtrl = ((ControlGradeDesign.ctrlGradeDesign)(target));
                    return;
                case 2:
                    ((System.Windows.Input.CommandBinding)(target)).CanExecute += new System.Windows.Input.CanExecuteRoutedEventHandler(this.manageAutoBackupsCommandCanExecute);
                    ((System.Windows.Input.CommandBinding)(target)).Executed += new System.Windows.Input.ExecutedRoutedEventHandler(this.manageAutoBackupsCommandHandler);
                    return;
                case 3:
                    this.busyIndicator = ((Xceed.Wpf.Toolkit.BusyIndicator)(target));
                    return;
                case 4:
                    this.RootGrid = ((System.Windows.Controls.Grid)(target));
                    return;
                case 5:
                    this.canvasOverlay = ((System.Windows.Controls.Canvas)(target));
                    return;
                case 6:
                    this.MainMenu = ((System.Windows.Controls.Menu)(target));
                    return;
                case 7:
                    this.menuItemFile = ((System.Windows.Controls.MenuItem)(target));
                    return;
                case 8:
                    this.menuItemOpen = ((System.Windows.Controls.MenuItem)(target));
                    return;
                case 9:
                    this.checkboxOptIntoEarlyAccess = ((System.Windows.Controls.CheckBox)(target));
                    this.checkboxOptIntoEarlyAccess.Click += new System.Windows.RoutedEventHandler(this.checkboxOptIntoEarlyAccess_Checked);
                    return;
                case 10:
                    this.menuItemIsInPreview = ((System.Windows.Controls.MenuItem)(target));
                    this.menuItemIsInPreview.Click += new System.Windows.RoutedEventHandler(this.menuItemExitPreviewMode_Click);
                    return;
                case 11:
                    this.ctrlRecentFileList = ((RecentFileList)(target));
                    return;
                case 12:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemExit_Click);
                    return;
                case 13:
                    this.menuItemEditUnits = ((System.Windows.Controls.MenuItem)(target));
                    this.menuItemEditUnits.Click += new System.Windows.RoutedEventHandler(this.menuItemEditUnits_Click);
                    return;
                case 14:
                    this.menuItemEditColors = ((System.Windows.Controls.MenuItem)(target));
                    this.menuItemEditColors.Click += new System.Windows.RoutedEventHandler(this.menuItemEditColors_Click);
                    return;
                case 15:
                    this.menuItemEditCredentials = ((System.Windows.Controls.MenuItem)(target));
                    this.menuItemEditCredentials.Click += new System.Windows.RoutedEventHandler(this.menuItemEditCredentials_Click);
                    return;
                case 16:
                    this.menuItemShowActionLog = ((System.Windows.Controls.MenuItem)(target));
                    this.menuItemShowActionLog.Click += new System.Windows.RoutedEventHandler(this.menuItemShowActionLog_Click);
                    return;
                case 17:
                    this.menuLayers = ((System.Windows.Controls.MenuItem)(target));
                    return;
                case 18:
                    this.MenuItemGuides = ((System.Windows.Controls.MenuItem)(target));
                    return;
                case 19:
                    this.MenuItemGuidesLayer = ((System.Windows.Controls.MenuItem)(target));
                    return;
                case 20:
                    this.MenuItemGuidesLayerEdit = ((System.Windows.Controls.MenuItem)(target));
                    return;
                case 21:
                    this.checkBoxSimplify = ((System.Windows.Controls.CheckBox)(target));
                    return;
                case 22:
                    this.MenuGuideImport = ((System.Windows.Controls.MenuItem)(target));
                    return;
                case 23:
                    this.MenuImportCsv = ((System.Windows.Controls.MenuItem)(target));
                    return;
                case 24:
                    this.MenuItemGuidesSelect = ((System.Windows.Controls.MenuItem)(target));
                    return;
                case 25:
                    this.MenuItemGuidesSelectAll = ((System.Windows.Controls.MenuItem)(target));
                    return;
                case 26:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuReport_Click);
                    return;
                case 27:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemChangeLog_Click);
                    return;
                case 28:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemFixFileAssociations_Click);
                    return;
                case 29:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemShowDotNetStatus_Click);
                    return;
                case 30:
                    this.buttonDiagnosticData = ((System.Windows.Controls.Button)(target));
                    this.buttonDiagnosticData.Click += new System.Windows.RoutedEventHandler(this.buttonDiagnosticData_Click);
                    return;
                case 31:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemFacebookPts_Click);
                    return;
                case 32:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemTwitterPts_Click);
                    return;
                case 33:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemHelpTwitterSOLRORADesign_Click);
                    return;
                case 34:
                    ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.menuItemHelpAbout_Click);
                    return;
                case 35:
                    this.mappertoolbar = ((MapperToolbar.controlToolBar)(target));
                    this.mappertoolbar.ToolClickedEvent += new MapperToolbar.controlToolBar.OnToolClickedHandler(this.mappertoolbar_ToolClickedEvent);
                    return;
                case 36:
                    this.RegionSelectButtons = ((ControlRegionSelection.ctrlRegionSelectButtons)(target));
                    this.RegionSelectButtons.ToolSelected += new System.EventHandler(this.onSurfaceSelectionToolSelected);
                    return;
                case 37:
                    this.buttonExportControlFile = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonExportControlFile)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonExportControlFile)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 38:
                    this.buttonSurfaceProfile = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonSurfaceProfile)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ButtonBase)(this.buttonSurfaceProfile)).Click += new System.Windows.RoutedEventHandler(this.activeMinimizedToolWindow);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonSurfaceProfile)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 39:
                    this.buttonImportElevationFromTci = ((System.Windows.Controls.Button)(target));
                    return;
                case 40:
                    this.buttonImportElevationFromRcd = ((System.Windows.Controls.Button)(target));
                    return;
                case 41:
                    this.buttonWettingFront = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonWettingFront)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonWettingFront)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 42:
                    this.toolbarSurfaceDesignTools = ((System.Windows.Controls.ToolBar)(target));
                    return;
                case 43:
                    this.buttonCreatePlaneOfBestFit = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonCreatePlaneOfBestFit)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonCreatePlaneOfBestFit)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 44:
                    this.buttonTransformSurface = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonTransformSurface)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonTransformSurface)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 45:
                    this.buttonWarpSurface = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonWarpSurface)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonWarpSurface)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 46:
                    this.buttonCreateCombinationSurface = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonCreateCombinationSurface)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonCreateCombinationSurface)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 47:
                    this.buttonExpandSurface = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonExpandSurface)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonExpandSurface)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 48:
                    this.buttonShiftSurface = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonShiftSurface)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonShiftSurface)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 49:
                    this.buttonResampleSurface = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonResampleSurface)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonResampleSurface)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 50:
                    this.buttonRegionBlending = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonRegionBlending)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonRegionBlending)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 51:
                    this.buttonCreateDifferenceSurface = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonCreateDifferenceSurface)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonCreateDifferenceSurface)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 52:
                    this.buttonDesignSurfaceStats = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonDesignSurfaceStats)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonDesignSurfaceStats)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 53:
                    this.buttonAnalyzeHauls = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonAnalyzeHauls)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonAnalyzeHauls)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 54:
                    this.toolbarDrainageTools = ((System.Windows.Controls.ToolBar)(target));
                    return;
                case 55:
                    this.buttonDepressionsFill = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonDepressionsFill)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonDepressionsFill)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 56:
                    this.buttonDepressionsBreach = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonDepressionsBreach)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonDepressionsBreach)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 57:
                    this.buttonBustGilgais = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonBustGilgais)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonBustGilgais)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 58:
                    this.buttonOverlayDam = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayDam)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayDam)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 59:
                    this.buttonCreateSweepSurface = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonCreateSweepSurface)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ButtonBase)(this.buttonCreateSweepSurface)).Click += new System.Windows.RoutedEventHandler(this.activeMinimizedToolWindow);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonCreateSweepSurface)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 60:
                    this.buttonCreateAutodrains = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonCreateAutodrains)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonCreateAutodrains)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 61:
                    this.buttonCreateContourBanks2 = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonCreateContourBanks2)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ButtonBase)(this.buttonCreateContourBanks2)).Click += new System.Windows.RoutedEventHandler(this.activeMinimizedToolWindow);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonCreateContourBanks2)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 62:
                    this.buttonDepressions = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonDepressions)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonDepressions)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 63:
                    this.buttonDirectionalDepressions = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonDirectionalDepressions)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonDirectionalDepressions)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 64:
                    this.buttonWatersheds = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonWatersheds)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonWatersheds)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 65:
                    this.buttonAccumulateFlow = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonAccumulateFlow)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonAccumulateFlow)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 66:
                    this.buttonWetnessIndex = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonWetnessIndex)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonWetnessIndex)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 67:
                    this.buttonAspect = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonAspect)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonAspect)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 68:
                    this.buttonSlope = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonSlope)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonSlope)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 69:
                    this.buttonDirectionalSlope = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonDirectionalSlope)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonDirectionalSlope)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 70:
                    this.buttonLandscapeChange = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonLandscapeChange)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonLandscapeChange)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 71:
                    this.buttonChooseCreateTool = ((System.Windows.Controls.Button)(target));
                    return;
                case 72:
                    this.stackPanelCreateButtons = ((System.Windows.Controls.StackPanel)(target));
                    return;
                case 73:
                    this.buttonBoundaryGeometryNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonBoundaryGeometryNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonBoundaryGeometryNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 74:
                    this.buttonCreatePointToPoint = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    return;
                case 75:
                    this.buttonCreateRectangle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    return;
                case 76:
                    this.buttonCreateCircle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    return;
                case 77:
                    this.buttonCreateFreehand = ((System.Windows.Controls.Primitives.ToggleButton)(target));
                    return;
                case 78:
                    this.gridChooseCreateTool = ((System.Windows.Controls.Grid)(target));
                    return;
                case 79:
                    this.buttonBoundaryGeometryEdit = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonBoundaryGeometryEdit)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonBoundaryGeometryEdit)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 80:
                    this.buttonBoundarySlice = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonBoundarySlice)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonBoundarySlice)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 81:
                    this.ctrlMultiSplitBoundaryButton = ((ControlMultiSlice.ctrlMultiSplitButton)(target));
                    this.ctrlMultiSplitBoundaryButton.ApplyMultiSliceEvent += new ControlMultiSlice.ctrlMultiSplitButton.ApplyMultiSliceHandler(this.ctrlMultiSplitBoundaryButton_Apply);
                    this.ctrlMultiSplitBoundaryButton.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    this.ctrlMultiSplitBoundaryButton.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 82:
                    this.buttonShowInGoogleEarth = ((System.Windows.Controls.Button)(target));
                    return;
                case 83:
                    this.buttonRegionGeometryNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonRegionGeometryNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonRegionGeometryNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 84:
                    this.buttonRegionGeometryEdit = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonRegionGeometryEdit)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonRegionGeometryEdit)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 85:
                    this.buttonRegionSlice = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonRegionSlice)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonRegionSlice)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 86:
                    ((ControlMultiSlice.ctrlMultiSliceButton)(target)).ApplyMultiSliceEvent += new ControlMultiSlice.ctrlMultiSliceButton.ApplyMultiSliceHandler(this.ctrlMultiSplitRegionButton_Apply);
                    return;
                case 87:
                    this.ctrlMultiSplitRegionButton = ((ControlMultiSlice.ctrlMultiSplitButton)(target));
                    this.ctrlMultiSplitRegionButton.ApplyMultiSliceEvent += new ControlMultiSlice.ctrlMultiSplitButton.ApplyMultiSliceHandler(this.ctrlMultiSplitRegionButton_Apply);
                    this.ctrlMultiSplitRegionButton.Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    this.ctrlMultiSplitRegionButton.Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 88:
                    this.buttonOverlayEdit = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayEdit)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayEdit)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 89:
                    this.buttonOverlayPointNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayPointNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayPointNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 90:
                    this.buttonOverlayLineNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayLineNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayLineNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 91:
                    this.buttonOverlayCircleNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayCircleNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayCircleNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 92:
                    this.buttonOverlayStripNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayStripNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayStripNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 93:
                    this.buttonOverlayPolylineNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayPolylineNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayPolylineNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 94:
                    this.buttonOverlayPolygonNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayPolygonNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayPolygonNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 95:
                    this.buttonOverlayABLinesNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayABLinesNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayABLinesNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 96:
                    this.buttonOverlayElevationsGridNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayElevationsGridNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayElevationsGridNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 97:
                    this.buttonOverlaySlopesGridNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlaySlopesGridNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlaySlopesGridNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 98:
                    this.buttonOverlayContoursNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayContoursNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonOverlayContoursNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 99:
                    this.buttonSlopeIndicatorNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonSlopeIndicatorNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonSlopeIndicatorNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 100:
                    this.buttonFlowPathsNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonFlowPathsNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonFlowPathsNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 101:
                    this.buttonWheelTracksNew = ((GlobalLib.UncheckableRadioButton)(target));
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonWheelTracksNew)).Checked += new System.Windows.RoutedEventHandler(this.onActiveToolChecked);
                    ((System.Windows.Controls.Primitives.ToggleButton)(this.buttonWheelTracksNew)).Unchecked += new System.Windows.RoutedEventHandler(this.onActiveToolUnchecked);
                    return;
                case 102:
                    this.layersTabControl = ((ControlLayerManagement.LayersTabControl)(target));
                    return;
                case 103:
                    this.stackPanelEmptyMapMessage = ((System.Windows.Controls.StackPanel)(target));
                    return;
                case 104:
                    ((System.Windows.Controls.Image)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.twitterSOLRORADesign_MouseDown);
                    return;
                case 105:
                    ((System.Windows.Controls.TextBlock)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.twitterSOLRORADesign_MouseDown);
                    return;
                case 106:
                    this.textBlockQuip = ((System.Windows.Controls.TextBlock)(target));
                    return;
                case 107:
                    this.mapper = ((Mapper.MapControl)(target));
                    return;
                case 108:
                    this.MapOverlayGrid = ((System.Windows.Controls.Grid)(target));
                    return;
                case 109:
                    this.stackPanelMapperCursor = ((System.Windows.Controls.StackPanel)(target));
                    this.stackPanelMapperCursor.MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.stackPanelMapperCursor_MouseDown);
                    this.stackPanelMapperCursor.MouseEnter += new System.Windows.Input.MouseEventHandler(this.stackPanelMapperCursor_MouseEnter);
                    this.stackPanelMapperCursor.MouseLeave += new System.Windows.Input.MouseEventHandler(this.stackPanelMapperCursor_MouseLeave);
                    this.stackPanelMapperCursor.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.stackPanelMapperCursor_MouseLeftButtonDown);
                    this.stackPanelMapperCursor.MouseMove += new System.Windows.Input.MouseEventHandler(this.stackPanelMapperCursor_MouseMove);
                    this.stackPanelMapperCursor.MouseUp += new System.Windows.Input.MouseButtonEventHandler(this.stackPanelMapperCursor_MouseUp);
                    this.stackPanelMapperCursor.MouseWheel += new System.Windows.Input.MouseWheelEventHandler(this.stackPanelMapperCursor_MouseWheel);
                    return;
                case 110:
                    this.stackPanelMapperContextMenu = ((System.Windows.Controls.ContextMenu)(target));
                    return;
                case 111:
                    this.menuItemShowUtm = ((System.Windows.Controls.MenuItem)(target));
                    return;
                case 112:
                    this.menuItemShowLl = ((System.Windows.Controls.MenuItem)(target));
                    return;
                case 113:
                    this.progressbarStatusBar = ((System.Windows.Controls.ProgressBar)(target));
                    return;
            }
            this._contentLoaded = true;
        }
    }
}
