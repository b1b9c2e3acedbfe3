using ControlLayerManagement;
using ControlOverlays;
using ControlOverlays.Models;
using ControlRegionSelection;
using ControlTransformSurface;
using ControlWheelTrackDesigner;
using GradeDesignProjectVariables;
using JdEicHelpers;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using ScriptableActions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Diagnostics.CodeAnalysis;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using CommonWindows.HelperCode;
using ControlDesignSurfaceStats;
using GlobalLib;
using Mapper.Layers;
using ControlExpandLayers;
using ControlGradeDesign.Actions.Layers;
using ControlGradeDesign.Actions.Overlays;
using ControlGradeDesign.Actions.Regions;
using ControlGradeDesign.Actions.Surfaces;
using ControlGradeDesign.HelperCode;
using ControlGradeDesign.Windows;
using ControlPolylineOffset;
using Mapper;
using ControlPolylineToMarkers;
using ControlPolylineToPolygon;
using ControlAccumulatedFlow;
using ControlFlowPath;
using ControlTordaraLayerBrowser;
using Messaging;
using ControlRegionBlending;
using Microsoft.Win32.SafeHandles;

namespace ControlGradeDesign
{
  public partial class ctrlGradeDesign : NotifyableUserControl
  {
    #region Properties / fields

    public static ctrlGradeDesign Instance { get; private set; }
    public ActionManager ActionManager { get; private set; }
    public ctrlRegionSelectButtons CtrlRegionSelectButtons { get; }

    public BusyStatus BusyIndicationStatus
    {
      get { return _busyIndicationStatus; }
      set { setValue(ref _busyIndicationStatus, value); }
    }

    /// <summary>
    /// Busy indicator, use I.Progress if available, otherwise pass in BusyStatus.Generic
    /// </summary>
    /// <value>The status of the busy overlay.</value>
    public BusyStatus BusyOverlayStatus
    {
      get { return (BusyStatus)GetValue(BusyOverlayStatusProperty); }
      set { SetValue(BusyOverlayStatusProperty, value); }
    }
    /// <summary>
    /// Gets or sets the global properties
    /// </summary>
    public GlobalProperties Settings
    {
      get { return (GlobalProperties)GetValue(SettingsProperty); }
      set { SetValue(SettingsProperty, value); }
    }

    /// <summary>
    /// Gets or sets a value indicating if any surface is selected
    /// </summary>
    public bool IsOneSurfaceSelected
    {
      get { return (bool)GetValue(IsOneSurfaceSelectedProperty); }
      set { SetValue(IsOneSurfaceSelectedProperty, value); }
    }

    /// <summary>
    /// Gets or sets a value indicating if there are computed elevations
    /// </summary>
    public bool HaveElevations
    {
      get { return (bool)GetValue(HaveElevationsProperty); }
      set { SetValue(HaveElevationsProperty, value); }
    }

    /// <summary>
    /// Gets or sets a value indicating if there are active real elevations
    /// </summary>
    public bool HaveActiveRealElevations
    {
      get { return (bool)GetValue(HaveActiveRealElevationsProperty); }
      set { SetValue(HaveActiveRealElevationsProperty, value); }
    }

    /// <summary>
    /// Gets or sets a value indicating if there are active base elevations
    /// </summary>
    public bool HaveActiveBaseElevations
    {
      get { return (bool)GetValue(HaveActiveBaseElevationsProperty); }
      set { SetValue(HaveActiveBaseElevationsProperty, value); }
    }

    /// <summary>
    /// Gets or sets a value indicating if there are active difference layers
    /// </summary>
    public bool HaveDifferences
    {
      get { return (bool)GetValue(HaveDifferencesProperty); }
      set { SetValue(HaveDifferencesProperty, value); }
    }

    /// <summary>
    /// Gets or sets a value indicating if there are boundaries
    /// </summary>
    public bool HaveBoundaries
    {
      get { return (bool)GetValue(HaveBoundariesProperty); }
      set { SetValue(HaveBoundariesProperty, value); }
    }

    /// <summary>
    /// Gets or sets a value indicating if there are active boundaries
    /// </summary>
    public bool HaveActiveBoundaries
    {
      get { return (bool)GetValue(HaveActiveBoundariesProperty); }
      set { SetValue(HaveActiveBoundariesProperty, value); }
    }

    /// <summary>
    /// Gets or sets a value indicating if there are regions
    /// </summary>
    public bool HaveRegions
    {
      get { return (bool)GetValue(HaveRegionsProperty); }
      set { SetValue(HaveRegionsProperty, value); }
    }

    /// <summary>
    /// Gets or sets a value indicating if there are active regions
    /// </summary>
    public bool HaveActiveRegions
    {
      get { return (bool)GetValue(HaveActiveRegionsProperty); }
      set { SetValue(HaveActiveRegionsProperty, value); }
    }

    /// <summary>
    /// Gets or sets a value indicating if a layer is selected and active
    /// </summary>
    public bool IsOneLayerSelectedAndActive
    {
      get { return (bool)GetValue(IsOneLayerSelectedAndActiveProperty); }
      set { SetValue(IsOneLayerSelectedAndActiveProperty, value); }
    }

    /// <summary>
    /// Gets or sets a value indicating if working in UTM mode. Otherwise, in meters mode
    /// </summary>
    public bool ShowCoordsAsUtm
    {
      get { return (bool)GetValue(ShowCoordsAsUtmProperty); }
      set { SetValue(ShowCoordsAsUtmProperty, value); }
    }

    public Point CursorLocation
    {
      get
      {
        return (Point)GetValue(CursorLocationProperty);
      }
      set
      {
        SetValue(CursorLocationProperty, value);
      }
    }

    public List<Tuple<string, string>> ListOfLayerCursorValues
    {
      get
      {
        return (List<Tuple<string, string>>)GetValue(ListOfLayerCursorValuesProperty);
      }
      set
      {
        SetValue(ListOfLayerCursorValuesProperty, value);
      }
    }

    public Visibility SeeInDebugOnly
    {
      get
      {
#if DEBUG
        return Visibility.Visible;
#else
        return Visibility.Collapsed;
#endif
      }
    }

    public bool IsInPreviewMode
    {
      get
      {
        return (bool)GetValue(IsInPreviewModeProperty);
      }
      set
      {
        SetValue(IsInPreviewModeProperty, value);
      }
    }

    public Permissions Permissions
    {
      get { return (Permissions)GetValue(UserPermissionsProperty); }
      set { SetValue(UserPermissionsProperty, value); }
    }


    bool getIsInPreviewMode()
    {
        var credentialsWindow = new CredentialsWindow {
          // Show modally
          Owner = _parentWindow
        };

        var preview = !credentialsWindow.ShowDialogIfRequired();
        if (!preview && WebHelpers.CheckOnlineProperly())
        {
          Task.Run(async () =>
          {
            var unregistered = await Permissions.QueryUnregistered();

            if (unregistered.HasValue)
            {
              var shouldBlockSaving = unregistered.Value;
              CommonWindows.HelperCode.DispatcherHelper.RunOnUI(
                () => IsInPreviewMode = shouldBlockSaving);
            }
          });
        }

        if (ProjVars != null) // delay loading project
          GlobalProperties.DisallowSave = preview;
        return preview;
    }

    /// <summary>
    ///   Gets or sets the project variables object.
    /// </summary>
    /// <value> The project variables. </value>
    public ProjectVariables ProjVars
    {
      get { return (ProjectVariables)GetValue(ProjVarsProperty); }
      set { SetValue(ProjVarsProperty, value); }
    }

    /// <summary>
    ///   Handles the ProjVarsPropertyChanged event of the ControlGradeDesign control.
    ///   Calls <see cref="initializeProject" /> when new value is set
    /// </summary>
    /// <param name="dobj">The DependencyObject.</param>
    /// <param name="e"> The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data. </param>
    private static void onProjVarsPropertyChanged(DependencyObject dobj,
    DependencyPropertyChangedEventArgs e)
    {
      if (e.OldValue != e.NewValue) // workaround for initialization bug
      {
        var ctrlGradeDesign = (ctrlGradeDesign)dobj;
        ctrlGradeDesign.initializeProject();
      }
    }

    /// <summary>
    /// Default Project location if the user does not configure the Options
    /// not configured.
    /// </summary>
    public string DefaultProjectLocation
    {
      get
      {
        if (string.IsNullOrEmpty(_defaultProjectLocation))
        {
          _defaultProjectLocation = @"C:\SOLRORA Data\SOLRORA Design\Projects";
          if (!Directory.Exists(_defaultProjectLocation))
          {
            Directory.CreateDirectory(_defaultProjectLocation);
            Thread.Sleep(100);
          }
          var info = new DirectoryInfo(_defaultProjectLocation);
          _defaultProjectLocation = info.FullName;
        }
        return _defaultProjectLocation;
      }
      set { _defaultProjectLocation = value; }
    }

    public IMessage LastLogEntry
    {
      get { return (IMessage)GetValue(LastLogEntryProperty); }
      set { SetValue(LastLogEntryProperty, value); }
    }

    public List<string> LayerActionList
    {
      get
      {
        if (_layerActionList == null)
        {
          _layerActionList = Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => t.IsClass
            && t.Namespace == "ControlGradeDesign.Actions.Layers")
            .Select(t => t.ToString()).ToList();
        }
        return _layerActionList;
      }
    }

    public ControlGradeDesign.HelperCode.Settings GlobalSettings
    {
      get
      {
        return (ControlGradeDesign.HelperCode.Settings)GetValue(GlobalSettingsProperty);
      }
      set { SetValue(GlobalSettingsProperty, value); }
    }
    private void loadGlobalSettings()
    {
      try
      {
        GlobalSettings = ControlGradeDesign.HelperCode.Settings.Load();

        { // back fill for upgrade
          if (GlobalSettings == null)
            GlobalSettings = new ControlGradeDesign.HelperCode.Settings();
        }

      }
      catch (Exception ex)
      {
        Telemetry.TrackException(ex, true);
        MessageBoxHelper.Show(
"Error reading global settings." + Environment.NewLine + "Your settings (such as units [meters/feet]) will have been reset. Go and update them to prevent this error reoccurring");
      }
    }

    private void saveGlobalSettings()
    {
      try
      {
        GlobalSettings.Save();
      }
      catch (Exception ex)
      {
        MessageBox.Show(_parentWindow, "Error saving global settings:  " + ex.Message);
      }
    }

    #endregion // props
    #region Overlay commands

    // Overlay Polyline
    
    private void overlayCreatePolyline_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      var poly = e.Parameter as PolylineOverlay;

      var points = new double[poly.Vertices.Count * 2];
      var n = 0;
      foreach (var vertex in poly.Vertices)
      {
        points[n++] = vertex.X;
        points[n++] = vertex.Y;
      }

      var createPolyline =
        new Actions.Overlays.CreatePolyline(ProjVars.OverlayLayers, points, null)
        {
          NewLayer = poly
        };

      ProjVars.OverlayLayers.ClearSelection();

      var actionOk =  ActionManager.Execute(createPolyline);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
      }
      else
      {
        poly.IsSelected = true;
        buttonOverlayEdit.IsChecked = true;
      }

      updateLayerSelectionProperties();
    }

    private void overlayCreatePolyline_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.IsUtmZoneDefined;
    }

    // Overlay Polygon

    private void overlayCreatePolygon_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      var polygon = e.Parameter as PolygonOverlay;

      var points = new double[polygon.Vertices.Count * 2];
      var n = 0;
      foreach (var vertex in polygon.Vertices)
      {
        points[n++] = vertex.X;
        points[n++] = vertex.Y;
      }

      var createPoly =
        new Actions.Overlays.CreatePolygon(ProjVars.OverlayLayers, points)
        {
          NewLayer = polygon
        };

      ProjVars.OverlayLayers.ClearSelection();

      var actionOk = ActionManager.Execute(createPoly);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
      }
      else
      {
        polygon.IsSelected = true;
        buttonOverlayEdit.IsChecked = true;
      }

      updateLayerSelectionProperties();
    }

    private void overlayCreateDam_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      var dam = e.Parameter as DamOverlay;

      var points = new double[dam.Vertices.Count * 2];
      var n = 0;
      foreach (var vertex in dam.Vertices)
      {
        points[n++] = vertex.X;
        points[n++] = vertex.Y;
      }

      var createDam =
        new Actions.Overlays.CreateDam(ProjVars.OverlayLayers, points, dam.UtmZone,
        dam.UtmNs)
        {
          NewLayer = dam
        };

      ProjVars.OverlayLayers.ClearSelection();

      var actionOk = ActionManager.Execute(createDam);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
      }
      else
      {
        dam.IsSelected = true;
        buttonOverlayEdit.IsChecked = true;
        // Keep create dam tool active to allow building the dam
        _activeToolButton = buttonOverlayDam;
      }

      updateLayerSelectionProperties();
    }
    
    private void overlayCreatePolygon_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.IsUtmZoneDefined;
    }
    
    private void overlayCreateDam_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.IsUtmZoneDefined;
    }

    private void overlayCreateABLines_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      var abline = e.Parameter as ABLinesOverlay;

      var createABLines =
        new Actions.Overlays.CreateABLines(ProjVars.OverlayLayers, abline.PointAUtm.X,
        abline.PointAUtm.Y, abline.PointBUtm.X, abline.PointBUtm.Y, abline.SwathWidth,
        abline.AreaLengthB, abline.AreaWidthRight, abline.UtmZone, abline.UtmNs)
        {
          NewLayer = abline
        };

      ProjVars.OverlayLayers.ClearSelection();

      var actionOk = ActionManager.Execute(createABLines);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
      }
      else
      {
        abline.IsSelected = true;
        buttonOverlayEdit.IsChecked = true;
      }

      updateLayerSelectionProperties();
    }

    private void overlayCreateABLines_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.IsUtmZoneDefined;
    }

    // Overlay Elevations Grid
    private void overlayCreateElevationsGrid_Executed(object sender,
      ExecutedRoutedEventArgs e)
    {
      var grid = e.Parameter as ElevationsGridOverlay;

      var createElevGrid =
        new CreateElevationsGrid(ProjVars.OverlayLayers, ProjVars.ElevationLayers,
        grid.Center.X, grid.Center.Y, grid.CellSize, grid.Angle, grid.AreaLength,
        grid.AreaWidth)
        {
          NewLayer = grid
        };

      ProjVars.OverlayLayers.ClearSelection();

      var actionOk = ActionManager.Execute(createElevGrid);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
      }
      else
      {
        grid.IsSelected = true;
        buttonOverlayEdit.IsChecked = true;
      }

      updateLayerSelectionProperties();
    }

    private void overlayCreateElevationsGrid_CanExecute(object sender,
      CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.IsUtmZoneDefined;
    }

    // Overlay Slopes Grid
    private void overlayCreateSlopesGrid_Executed(object sender,
      ExecutedRoutedEventArgs e)
    {
      var sgrid = e.Parameter as SlopesGridOverlay;

      var slopeGrid =
        new CreateSlopesGrid(ProjVars.OverlayLayers, ProjVars.ElevationLayers,
        sgrid.Center.X, sgrid.Center.Y, sgrid.CellSize, sgrid.Angle, sgrid.AreaLength,
        sgrid.AreaWidth)
        {
          NewLayer = sgrid
        };

      ProjVars.OverlayLayers.ClearSelection();

      var actionOk = ActionManager.Execute(slopeGrid);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
      }
      else
      {
        sgrid.IsSelected = true;
        buttonOverlayEdit.IsChecked = true;
      }

      updateLayerSelectionProperties();
    }

    private void overlayCreateSlopesGrid_CanExecute(object sender,
      CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.IsUtmZoneDefined;
    }

    // Overlay Contour Lines
    private void overlayCreateContourLines_Executed(object sender,
      ExecutedRoutedEventArgs e)
    {
      var lines = e.Parameter as ContourLinesOverlay;

      var createLines =
        new CreateContourLines(ProjVars.OverlayLayers, ProjVars.ElevationLayers,
        lines.BasePointUtm.X, lines.BasePointUtm.Y, lines.StartElevation,
        lines.VerticalInterval)
        {
          NewLayer = lines
        };

      ProjVars.OverlayLayers.ClearSelection();

      var actionOk = ActionManager.Execute(createLines);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
      }
      else
      {
        lines.IsSelected = true;
        buttonOverlayEdit.IsChecked = true;
      }

      updateLayerSelectionProperties();
    }

    private void overlayCreateContourLines_CanExecute(object sender,
      CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.IsUtmZoneDefined;
    }

    // Overlay FlowPaths
    private void overlayFlowPaths_Executed(object sender,
      ExecutedRoutedEventArgs e)
    {
      var flowPath = e.Parameter as FlowPathOverlay;

      var createFlowPath =
        new Actions.Overlays.CreateFlowPaths(ProjVars.OverlayLayers,
          ProjVars.ElevationLayers, flowPath.BasePoint.X, flowPath.BasePoint.Y,
          flowPath.SeedPointGridSize)
        {
          NewLayer = flowPath
        };

      ProjVars.OverlayLayers.ClearSelection();

      var actionOk = ActionManager.Execute(createFlowPath);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
      }
      else
      {
        flowPath.IsSelected = true;
        buttonOverlayEdit.IsChecked = true;
      }

      updateLayerSelectionProperties();
    }

    private void overlayFlowPaths_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.IsUtmZoneDefined;
    }
    private void overlayCreateSlopeIndicator_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      var indicator = e.Parameter as SlopeIndicator;

      var createIndicator =
        new CreateSlopeIndicator(ProjVars.OverlayLayers,
        ProjVars.ElevationLayers, indicator.BasePointUtm.X, indicator.BasePointUtm.Y,
        indicator.Heading, indicator.AreaSize, indicator.UtmZone, indicator.UtmNs)
        {
          NewLayer = indicator
        };

      ProjVars.OverlayLayers.ClearSelection();
      var actionOk = ActionManager.Execute(createIndicator);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
      }
      else
      {
        indicator.IsSelected = true;
        buttonOverlayEdit.IsChecked = true;
      }

      updateLayerSelectionProperties();
    }

    private void overlayCreateSlopeIndicator_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.IsUtmZoneDefined;
    }
    #endregion // Overlay commands

    #region Selection Commands

    private void surfaceSelectPolygonArea_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      var selection = e.Parameter as Tuple<List<Point>, SelectionType>;
      var indices = selection.Item1;
      var selectionType = selection.Item2;
      var points = new double[indices.Count * 2];
      var n = 0;
      foreach (var point in indices)
      {
        points[n++] = point.X;
        points[n++] = point.Y;
      }

      var selectPoly = new SelectPolygonArea(ProjVars.ElevationLayers, points, selectionType);

      var actionOk = ActionManager.Execute(selectPoly);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
      }
    }

    private void surfaceSelectRectangleArea_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      var selection = e.Parameter as Tuple<Rect, SelectionType>;

      var rect = selection.Item1;
      var selectionType = selection.Item2;
      var selectRect =
        new SelectRectangleArea(ProjVars.ElevationLayers, rect.X, rect.Y,
        rect.Width, rect.Height, selectionType);

      var actionOk = ActionManager.Execute(selectRect);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
      }
    }

    private void surfaceSelectAll_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      var convertLayers = new Actions.Surfaces.SelectAll(ProjVars.ElevationLayers, false);
      var actionOk = ActionManager.Execute(convertLayers);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
      }
    }

    private void surfaceSelectAll_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.ElevationLayers.GetActive().Count > 0;
    }

    private void surfaceSelectAllInclBackground_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      var convertLayers = new Actions.Surfaces.SelectAll(ProjVars.ElevationLayers, true);
      var actionOk = ActionManager.Execute(convertLayers);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
      }
    }

    private void surfaceSelectNone_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      var selectNone = new Actions.Surfaces.SelectNone(ProjVars.ElevationLayers);
      var actionOk = ActionManager.Execute(selectNone);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
      }
    }

    private void surfaceSelectNone_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.ElevationLayers.GetActive().Count > 0;
    }

    private void surfaceSelectInvert_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      var convertLayers = new Actions.Surfaces.SelectInvert(ProjVars.ElevationLayers);
      var actionOk = ActionManager.Execute(convertLayers);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
      }
    }

    private void surfaceSelectInvert_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.ElevationLayers.GetActive().Count > 0;
    }
    private void surfaceSelectFieldEdge_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      int fieldEdgeBuffer = RegionSelectButtons.EdgeSelectBuffer;
      var action = new SelectFieldEdge(ProjVars.ElevationLayers, fieldEdgeBuffer);

      var actionOk = ActionManager.Execute(action);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
      }
    }
    private void surfaceSelectFieldEdge_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.ElevationLayers.GetActive().Count > 0;
    }
    private void surfaceSelectionExpand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      int selectionAmount = RegionSelectButtons.ExpandSelectionAmount;
      var action = new SelectionExpand(ProjVars.ElevationLayers, selectionAmount);

      var actionOk = ActionManager.Execute(action);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
      }
    }
    private void surfaceSelectionExpand_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.ElevationLayers.GetActive().Count > 0;
    }

    private void surfaceSelectionContract_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      int selectionAmount = RegionSelectButtons.ContractSelectionAmount;
      var action = new SelectionContract(ProjVars.ElevationLayers, selectionAmount);

      var actionOk = ActionManager.Execute(action);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
      }
    }
    private void surfaceSelectionContract_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.ElevationLayers.GetActive().Count > 0;
    }

    private void surfaceSelectionCollapseToField_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      var action = new SelectionCollapseToField(ProjVars.ElevationLayers);

      var actionOk = ActionManager.Execute(action);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
      }
    }
    private void surfaceSelectionCollapseToField_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = (ProjVars != null) && ProjVars.ElevationLayers.GetActive().Count > 0;
    }

    private void surfaceSelectMagicWandArea_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      var clickPoint = (e.Parameter as Tuple<Point, SelectionType>).Item1;
      var selectionType = (e.Parameter as Tuple<Point, SelectionType>).Item2;

      var selectMagicWand = new SelectMagicWandArea(ProjVars.ElevationLayers, clickPoint.X, clickPoint.Y, selectionType);

      var actionOk = ActionManager.Execute(selectMagicWand);
      if (!actionOk)
      {
        Beeper.Beep(WARNING_BEEP_FREQUENCY, 200);
      }
    }

    #endregion // Selection commands
  }
}
