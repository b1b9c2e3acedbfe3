/*
 * Turns the checked state of the grade-design toolbar's toggle buttons into the one active map
 * tool. onActiveToolChecked resets the cursor and calls uncheckActiveToolButton. It then walks an
 * if/else chain in which each branch builds one of three things: a geometry editor with an
 * EditState, an overlay editor with its data model and completion handler, or a child window. The
 * chosen editors are written into the shared fields _activeGeometryEditor and
 * _activeOverlayEditor, and their modes are changed only when they differ. initTool is the shared
 * path for the simple drawing tools and copies its ref arguments in and out around
 * ActivateOverlayEditor.
 */
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Media3D;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using CommonWindows.HelperCode;
using ControlAccumulatedFlow;
using ControlAspect;
using ControlBustGilgais;
using ControlCombineSurfaces;
using ControlDesignSurfaceStats;
using ControlDepressions;
using ControlDepressionsBreach;
using ControlDepressionsFill;
using ControlDifferenceSurface;
using ControlDirectionalDepressions;
using ControlDirectionalSlope;
using ControlExpandLayers;
using ControlFlowPath;
using ControlLandscapeChange;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlLoadTciProject;
using ControlLoadTciProject.HelperCode;
using ControlOverlays;
using ControlOverlays.AutodrainsTool;
using ControlOverlays.HaulsTool;
using ControlOverlays.Models;
using ControlOverlays.SurfaceSweepTool;
using ControlTordaraLayerBrowser;
using ControlPlaneOfBestFit;
using ControlPolylineOffset;
using ControlPolylineToMarkers;
using ControlPolylineToPolygon;
using ControlProfile;
using ControlRegionBlending;
using ControlRegionSelection;
using ControlResampleLayers;
using ControlSlope;
using ControlTransformSurface;
using ControlWarpSurface;
using ControlWatersheds;
using ControlWettingFront;
using ControlWetnessIndex;
using ControlWheelTracks;
using ControlWheelTrackDesigner;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using static ControlGradeDesign.GeometryEditor2;
using GlobalLib;
using GradeDesignProjectVariables;
using MapLib;
using MapLib.Design_Tools;
using Mapper.HelperCode;
using Messaging;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using LayerVariables = ControlLayerManagement.Models.LayerVariables;

namespace ControlGradeDesign
{
  public partial class ctrlGradeDesign : NotifyableUserControl
  {
    /// <summary>
    /// Runs when the tool selection changes. The two pairs of locals below collect the outcome of
    /// the chain, and a branch that leaves them at null and None clears the matching active editor
    /// at the end. Because the chain uses else-if, if several buttons report checked, only the
    /// earliest one in this order is set up.
    /// </summary>
    private void onActiveToolChecked()
    {
      // One ZIndex shared by every analysis and surface-processing editor below. The simple
      // drawing tools pass setZIndex as true to initTool instead of using this value.
      const int Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW = 1000100;

      // Builds an edit-completed handler that unchecks the given button, so finishing the tool's
      // editor also releases its toolbar button. It is used by the expand and shift surface tools.
      OverlayEditor.EditCompletedHandler getButtonUnchecker(ToggleButton button)
      {
        return (s) =>
        {
          button.IsChecked = false;
        };
      }

      // Both the override and the base cursor are reset, so a cursor set by the previous tool does
      // not carry into the next one.
      mapper.TypeOfCursorOverride = mapper.TypeOfCursor = MappingCursorType.Default;

      // Defaults to no geometry editor and no mode. Branches that never assign these, such as the
      // window tools and failed checks, end up clearing the active geometry editor in the tail
      // block.
      GeometryEditor2 editor = null;
      EditState editMode = EditState.None;

      // Same default on the overlay side: unless a branch assigns an editor, _activeOverlayEditor
      // becomes null at the end.
      OverlayEditor overlayEditor = null;
      OverlayEditMode overlayEditMode = OverlayEditMode.None;

      // Called before any button is read, so the chain below sees the button state left after this
      // call.
      uncheckActiveToolButton();

      // Cuts regions. The shared drawing editor is pointed at the region layers, and the boundary
      // cut below points it at the boundary layers.
      if (buttonRegionSlice.IsChecked == true)
      {
        editMode = EditState.Cut;
        _drawingEditor.TargetLayersCollection = ProjVars.RegionLayers;
        editor = _drawingEditor;
        _activeGeometryToolButton = buttonRegionSlice;
      }
      else if (ctrlMultiSplitRegionButton.IsChecked == true)
      {
        // The multi-split button configures no editor here. Leaving both editor and overlay editor
        // unset makes the tail clear both active editors.
        editMode = EditState.None;
        editor = null;
      }
      else if (buttonRegionGeometryEdit.IsChecked == true)
      {
        // getSelectedGeometryEditor looks for an editor among the region layers; a null result
        // means nothing can be edited.
        editor = getSelectedGeometryEditor(ProjVars.RegionLayers);

        if (editor == null)
        {
          // On failure the user gets a warning beep and the button is unchecked. editMode stays
          // None and editor stays null, so the active geometry editor is cleared below.
          Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
          buttonRegionGeometryEdit.IsChecked = false;
        }
        else
        {
          editMode = EditState.Edit;
          _activeGeometryToolButton = buttonRegionGeometryEdit;
        }
      }
      else if (buttonRegionGeometryNew.IsChecked == true)
      {
        editMode = EditState.NewGeometry;
        editor = _drawingEditor;
        // New regions and new boundaries both draw with the shared _drawingEditor; only the line
        // colour differs between the two branches.
        _drawingEditor.LineColor = GeometryEditor2.REGION_LINE_COLOR;
        _activeGeometryToolButton = buttonRegionGeometryNew;
      }
      else if (buttonBoundarySlice.IsChecked == true)
      {
        // Same Cut mode as the region slice, but aimed at the boundary layers.
        editMode = EditState.Cut;
        _drawingEditor.TargetLayersCollection = ProjVars.BoundaryLayers;
        editor = _drawingEditor;
        _activeGeometryToolButton = buttonBoundarySlice;
      }
      else if (ctrlMultiSplitBoundaryButton.IsChecked == true)
      {
        // Like the region multi-split, nothing is configured here, so both active editors are
        // cleared at the end.
        editMode = EditState.None;
        editor = null;
      }
      else if (buttonBoundaryGeometryEdit.IsChecked == true)
      {
        // Mirrors the region edit branch against the boundary layers: a null editor means beep and
        // uncheck, otherwise Edit mode.
        editor = getSelectedGeometryEditor(ProjVars.BoundaryLayers);

        if (editor == null)
        {
          Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
          buttonBoundaryGeometryEdit.IsChecked = false;
        }
        else
        {
          editMode = EditState.Edit;
          _activeGeometryToolButton = buttonBoundaryGeometryEdit;
        }
      }
      else if (buttonBoundaryGeometryNew.IsChecked == true)
      {
        editMode = EditState.NewGeometry;
        editor = _drawingEditor;
        _drawingEditor.LineColor = GeometryEditor2.BOUNDARY_LINE_COLOR;
        _activeGeometryToolButton = buttonBoundaryGeometryNew;
      }
      else if (buttonOverlayEdit.IsChecked == true)
      {
        // Overlay editing works only through the overlay editor, so the geometry editor is cleared
        // explicitly.
        editor = null;
        // getSelectedOverlayEditor supplies the editor for the selected overlay; a null result
        // leads to the beep and uncheck below.
        overlayEditor = getSelectedOverlayEditor();

        if (overlayEditor == null)
        {
          Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
          buttonOverlayEdit.IsChecked = false;
        }
        else
        {
          if (overlayEditor.Layer is DamOverlay dam)
          {
            // A dam gets the current elevation and overlay collections. Its OldSweepLine is
            // rebuilt from its vertices with Z set to 0, e.g. vertex (100, 200) becomes
            // Point3D(100, 200, 0).
            dam.ElevationLayers = ProjVars.ElevationLayers;
            dam.OverlayLayers = ProjVars.OverlayLayers;
            dam.OldSweepLine.Points = dam.Vertices.Select(p => new Point3D(p.X, p.Y, 0)).ToList();
          }
          else if (overlayEditor.Layer is ContourBankData bank)
          {
            // An existing SelectedSurface is kept. Only when it is null is the surface found under
            // the start lines used.
            bank.SelectedSurface = bank.SelectedSurface ?? bank.FindSurfaceUnderStartLines();
          }

          // Sweep, contour bank and dam overlays need at least one elevation layer. Every other
          // overlay type goes into Edit mode even with no surfaces loaded.
          if (!ProjVars.ElevationLayers.Any() &&
              (overlayEditor.Layer is SweepSurfaceOverlay || overlayEditor.Layer is ContourBankData || overlayEditor.Layer is DamOverlay))
          {
            MessageBox.Show("We can't run this tool without any surfaces to apply to");
            buttonOverlayEdit.IsChecked = false;
          }
          else
          {
            overlayEditMode = OverlayEditMode.Edit;
            _activeToolButton = buttonOverlayEdit;

            // Hooks completion of the editor to unchecking the edit button, so finishing an edit
            // releases the toolbar button.
            overlayEditor.EditCompletedEvent += (s) =>
            {
              buttonOverlayEdit.IsChecked = false;
            };
          }
        }
      }
      else if (buttonOverlayPointNew.IsChecked == true)
      {
        // Drawing tools create a fresh overlay in Create mode through initTool. Point, polyline,
        // grid, contour, slope-indicator and flow-path overlays receive the elevation layers;
        // line, circle, strip, polygon and AB-lines overlays do not.
        initTool(buttonOverlayPointNew, new PointOverlayEditor(mapper, new PointOverlay { ElevationLayers = ProjVars.ElevationLayers }),
                 true, OverlayEditMode.Create, ref editor, ref overlayEditor, ref overlayEditMode);
      }
      else if (buttonOverlayLineNew.IsChecked == true)
      {
        initTool(buttonOverlayLineNew, new LineOverlayEditor(mapper, new LineOverlay()), true, OverlayEditMode.Create, ref editor, ref overlayEditor, ref overlayEditMode);
      }
      else if (buttonOverlayCircleNew.IsChecked == true)
      {
        initTool(buttonOverlayCircleNew, new CircleOverlayEditor(mapper, new CircleOverlay()), true, OverlayEditMode.Create, ref editor, ref overlayEditor, ref overlayEditMode);
      }
      else if (buttonOverlayStripNew.IsChecked == true)
      {
        initTool(buttonOverlayStripNew, new StripOverlayEditor(mapper, new StripOverlay()), true, OverlayEditMode.Create, ref editor, ref overlayEditor, ref overlayEditMode);
      }
      else if (buttonOverlayPolylineNew.IsChecked == true)
      {
        initTool(buttonOverlayPolylineNew, new PolylineOverlayEditor(mapper, new PolylineOverlay { ElevationLayers = ProjVars.ElevationLayers }),
                 true, OverlayEditMode.Create, ref editor, ref overlayEditor, ref overlayEditMode);
      }
      else if (buttonOverlayPolygonNew.IsChecked == true)
      {
        initTool(buttonOverlayPolygonNew, new PolygonOverlayEditor(mapper, new PolygonOverlay()), true, OverlayEditMode.Create, ref editor, ref overlayEditor, ref overlayEditMode);
      }
      else if (buttonOverlayABLinesNew.IsChecked == true)
      {
        initTool(buttonOverlayABLinesNew, new ABLinesOverlayEditor(mapper, new ABLinesOverlay()), true, OverlayEditMode.Create, ref editor, ref overlayEditor, ref overlayEditMode);
      }
      else if (buttonOverlayElevationsGridNew.IsChecked == true)
      {
        initTool(buttonOverlayElevationsGridNew, new ElevationsGridOverlayEditor(mapper, new ElevationsGridOverlay { ElevationLayers = ProjVars.ElevationLayers }),
                 true, OverlayEditMode.Create, ref editor, ref overlayEditor, ref overlayEditMode);
      }
      else if (buttonOverlaySlopesGridNew.IsChecked == true)
      {
        initTool(buttonOverlaySlopesGridNew, new SlopesGridOverlayEditor(mapper, new SlopesGridOverlay { ElevationLayers = ProjVars.ElevationLayers }),
                 true, OverlayEditMode.Create, ref editor, ref overlayEditor, ref overlayEditMode);
      }
      else if (buttonOverlayContoursNew.IsChecked == true)
      {
        // Contour lines also get BusyOverlayStatus, so the overlay has a busy indicator to report
        // to.
        initTool(buttonOverlayContoursNew,
                 new ContourLinesOverlayEditor(mapper, new ContourLinesOverlay { ElevationLayers = ProjVars.ElevationLayers, BusyStatus = BusyOverlayStatus }),
                 true, OverlayEditMode.Create, ref editor, ref overlayEditor, ref overlayEditMode);
      }
      else if (buttonSlopeIndicatorNew.IsChecked == true)
      {
        // The slope indicator is constructed with ProjVars.UtmZone and ProjVars.UtmNs as well as
        // the elevation layers.
        initTool(buttonSlopeIndicatorNew, overlayEditor = new SlopeIndicatorEditor(mapper, new SlopeIndicator(ProjVars.UtmZone, ProjVars.UtmNs) { ElevationLayers = ProjVars.ElevationLayers }),
                 true, OverlayEditMode.Create, ref editor, ref overlayEditor, ref overlayEditMode);
      }
      else if (buttonFlowPathsNew.IsChecked == true)
      {
        // Flow paths carry UtmZone, UtmNs and BusyOverlayStatus in addition to the elevation
        // layers.
        initTool(buttonFlowPathsNew,
                 new FlowPathEditor(mapper, new FlowPathOverlay { ElevationLayers = ProjVars.ElevationLayers, UtmZone = ProjVars.UtmZone, UtmNs = ProjVars.UtmNs, BusyStatus = BusyOverlayStatus }),
                 true, OverlayEditMode.Create, ref editor, ref overlayEditor, ref overlayEditMode);
      }
      else if (buttonWheelTracksNew.IsChecked == true)
      {
        // Wheel tracks need exactly one selected overlay, and it must be a polyline or AB lines.
        // Two selected polylines, or one selected polygon, both fail this test.
        var overlays = ProjVars.OverlayLayers.GetSelected();

        if (overlays.Count == 1 && (overlays[0] is PolylineOverlay || overlays[0] is ABLinesOverlay))
        {
          var overlay = overlays[0];
          var data = new WheelTracksData {ProjVars = ProjVars, UtmZone = ProjVars.UtmZone, UtmNs = ProjVars.UtmNs, SourceLayer = overlay, BusyStatus = BusyOverlayStatus};
          // Starts in Edit mode rather than Create, with the selected overlay passed in the model
          // as SourceLayer.
          initTool(buttonWheelTracksNew, new WheelTracksEditor(mapper, data), true, OverlayEditMode.Edit, ref editor, ref overlayEditor, ref overlayEditMode);

          ((WheelTracksEditor) overlayEditor).EditCompletedEvent += (s) =>
          {
            buttonWheelTracksNew.IsChecked = false;
          };
        }
        else
        {
          // The failing case only unchecks the button, without the warning beep used by the
          // geometry edit branches.
          buttonWheelTracksNew.IsChecked = false;
        }
      }
      else if (buttonCreatePlaneOfBestFit.IsChecked == true)
      {
        editor = null;

        // Property changes on the plane-of-best-fit data go to onBestFitDataPropertyChanged, and
        // completion goes to onPlaneOfBestFitCompleted.
        var data = new PlaneOfBestFitData
        {
          ProjVars = ProjVars,
          BusyStatus = BusyOverlayStatus
        };

        data.PropertyChanged += onBestFitDataPropertyChanged;

        overlayEditor = new PlaneOfBestFitEditor(mapper, data);
        ((PlaneOfBestFitEditor) overlayEditor).EditCompletedEvent += onPlaneOfBestFitCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonCreatePlaneOfBestFit;

        // Deactivates the region selection tool as this editor starts. Several surface tool
        // branches below make the same call; the depression, flow and terrain-analysis branches do
        // not.
        RegionSelectButtons.DeactivateSelectionTool();

        // A new ActionManager is created for this tool. The sweep surface, contour bank and
        // surface profile branches do the same.
        ActionManager = new ScriptableActions.ActionManager();
      }
      else if (buttonDesignSurfaceStats.IsChecked == true)
      {
        editor = null;

        var data = new DesignSurfaceStatistics
        {
          ProjVars = ProjVars,
        };

        overlayEditor = new DesignSurfaceStatsEditor(mapper, data) {ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW};
        overlayEditor.EditCompletedEvent += onDesignSurfaceStatsCompleted;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonDesignSurfaceStats;

        RegionSelectButtons.DeactivateSelectionTool();
      }
      else if (buttonAnalyzeHauls.IsChecked == true)
      {
        editor = null;

        // The hauls analysis takes the elevation layers plus one difference layer obtained from
        // getSingleDifferenceLayer.
        var data = new AnalyzeHaulsData
        {
          ElevationLayers = ProjVars.ElevationLayers,
          DifferenceLayer = getSingleDifferenceLayer(false)
        };

        overlayEditor = new AnalyzeHaulsEditor(mapper, data) {ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW};
        overlayEditor.EditCompletedEvent += onAnalyzeHaulsCompleted;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonAnalyzeHauls;

        RegionSelectButtons.DeactivateSelectionTool();
      }
      else if (buttonCreateAutodrains.IsChecked == true)
      {
        editor = null;

        // Autodrains need at least one elevation layer with IsActiveRealSurface set. A project
        // with only inactive surfaces shows the message and unchecks the button.
        if (!ProjVars.ElevationLayers.Any(elv => elv.IsActiveRealSurface))
        {
          MessageBox.Show("Please import or activate a surface to create autodrains.");
          buttonCreateAutodrains.IsChecked = false;
        }
        else
        {
          var data = new AutodrainsData(ProjVars.ElevationLayers, ProjVars.OverlayLayers, BusyOverlayStatus);

          overlayEditor = new AutodrainsEditor(mapper, data);
          _activeOverlayEditor = overlayEditor;
          overlayEditor.EditCompletedEvent += onAutodrainsCompleted;
          overlayEditMode = OverlayEditMode.Edit;
          overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;

          _activeToolButton = buttonCreateAutodrains;

          RegionSelectButtons.DeactivateSelectionTool();
        }
      }
      else if (buttonCreateSweepSurface.IsChecked == true)
      {
        editor = null;

        if (!ProjVars.ElevationLayers.Any())
        {
          MessageBox.Show("We can't run this tool without any surfaces to apply to");
          buttonCreateSweepSurface.IsChecked = false;
        }
        else
        {
          ControlLayerManagement.Models.LayerVariables sourceOverlay = null;

          // _createFromOverlay is a one-shot request. It is cleared whether or not a source was
          // found, so the next activation starts without a source unless the flag is set again.
          if (_createFromOverlay)
          {
            var overlays = ProjVars.OverlayLayers.GetSelected();
            // Exactly one selected overlay becomes the source. With zero or several selected,
            // sourceOverlay stays null.
            if (overlays.Count == 1)
            {
              sourceOverlay = overlays[0];
            }

            _createFromOverlay = false;
          }

          // The as cast yields null when the selected overlay does not implement
          // IExportAsLinework, so the constructor then gets null, just as when no overlay was
          // selected.
          var data = new SweepSurfaceOverlay(BusyIndicationStatus, sourceOverlay as IExportAsLinework, _simplifyPolylineWhenCreatingDrainsFromOverlay)
          {
            ElevationLayers = ProjVars.ElevationLayers, OverlayLayers = ProjVars.OverlayLayers, BusyStatus = BusyOverlayStatus
          };

          // The balance settings are filled by CacheUtil.PopulateFromCache before the editor is
          // created from this data.
          CacheUtil.PopulateFromCache(data.Balance);

          // Property changes on the sweep data go to onDrainsDataPropertyChanged.
          data.PropertyChanged += onDrainsDataPropertyChanged;

          overlayEditor = new SweepSurfaceEditor(mapper, data);
          overlayEditor.EditCompletedEvent += onSweepSurfaceCompleted;
          overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
          overlayEditMode = OverlayEditMode.Edit;

          _activeToolButton = buttonCreateSweepSurface;

          RegionSelectButtons.DeactivateSelectionTool();

          ActionManager = new ScriptableActions.ActionManager();
        }
      }
      else if (buttonOverlayDam.IsChecked == true)
      {
        // With no elevation layers, both the dam button and the overlay edit button are unchecked.
        if (!ProjVars.ElevationLayers.Any())
        {
          MessageBox.Show("We can't run this tool without any surfaces to apply to");
          buttonOverlayDam.IsChecked = false;
          buttonOverlayEdit.IsChecked = false;
        }
        else
        {
          editor = null;

          ControlLayerManagement.Models.LayerVariables sourceOverlay = null;

          if (_createFromOverlay)
          {
            var overlays = ProjVars.OverlayLayers.GetSelected();
            if (overlays.Count == 1)
            {
              sourceOverlay = overlays[0];
            }

            _createFromOverlay = false;
          }

          // The dam is created as a temporary layer. Its constructor gets true where the sweep
          // surface passes _simplifyPolylineWhenCreatingDrainsFromOverlay.
          var data = new DamOverlay(BusyIndicationStatus, sourceOverlay as IExportAsLinework, true)
          {
            ElevationLayers = ProjVars.ElevationLayers,
            OverlayLayers = ProjVars.OverlayLayers,
            IsTemporaryLayer = true
          };

          CacheUtil.PopulateFromCache(data.Balance);

          overlayEditor = new DamOverlayEditor(mapper, data);

          // The tool starts in Edit mode when the new dam already has sweep-line points, and in
          // Create mode otherwise. The comparison with true maps a null SweepLine or null Points
          // to Create.
          overlayEditMode = data.SweepLine?.Points?.Any() == true ? OverlayEditMode.Edit : OverlayEditMode.Create;

          // Completion unchecks both buttons that this branch touches.
          overlayEditor.EditCompletedEvent += (s) =>
          {
            buttonOverlayDam.IsChecked = false;
            buttonOverlayEdit.IsChecked = false;
          };

          _activeToolButton = buttonOverlayDam;
        }
      }
      else if(buttonCreateContourBanks2.IsChecked == true)
      {
        // Contour banks copy the control's IsInPreviewMode. No surface check is made here, unlike
        // the overlay edit path for existing banks.
        var data = new ContourBankData
        {
          ElevationLayers = ProjVars.ElevationLayers,
          OverlayLayers = ProjVars.OverlayLayers,
          IsInPreviewMode = this.IsInPreviewMode
        };

        // The compaction ratio comes from a fresh DirtBalancingOptions filled from the cache. Only
        // that one value is copied into the bank statistics.
        DirtBalancingOptions options = new DirtBalancingOptions();
        CacheUtil.PopulateFromCache(options);
        data.Stats.CompactionRatio = options.CompactionRatio;

        overlayEditor = new ContourBankEditor(mapper, data);
        overlayEditor.EditCompletedEvent += onContourBankCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;
        _activeToolButton = buttonCreateContourBanks2;

        RegionSelectButtons.DeactivateSelectionTool();

        ActionManager = new ScriptableActions.ActionManager();
      }
      else if (buttonCreateDifferenceSurface.IsChecked == true)
      {
        // Window-based tools leave editor and overlayEditor at their null defaults, so both active
        // editors are cleared at the end while the child window carries the tool.
        var data = new WindowDifferenceSurfaceModel
        {
          ElevationLayers = ProjVars.ElevationLayers,
          MapControl = mapper,
          BusyStatus = BusyOverlayStatus
        };

        WindowDifferenceSurface window = new WindowDifferenceSurface(data)
        {
          Owner = _parentWindow
        };
        // The window is owned by _parentWindow and kept in _activeChildWindow. Its closing is
        // handled by onDifferenceSurfaceClosed.
        _activeChildWindow = window;

        window.Closed += onDifferenceSurfaceClosed;

        openWindow(window, false);

        _activeToolButton = buttonCreateDifferenceSurface;
      }
      else if (buttonCreateCombinationSurface.IsChecked == true)
      {
        // Same window pattern as the difference surface, except the model takes the whole ProjVars
        // in place of the elevation layers.
        var data = new WindowCombineSurfacesModel
        {
          ProjVars = ProjVars,
          MapControl = mapper,
          BusyStatus = BusyOverlayStatus
        };

        WindowCombineSurfaces window = new WindowCombineSurfaces(data)
        {
          Owner = _parentWindow
        };
        _activeChildWindow = window;

        window.Closed += onCombineSurfacesClosed;

        openWindow(window, false);

        _activeToolButton = buttonCreateCombinationSurface;
      }
      else if (buttonTransformSurface.IsChecked == true)
      {
        editor = null;

        // Transform and warp follow one pattern: the model's property changes and the editor's
        // completion are wired to their own handlers, then the editor gets the tool ZIndex and
        // Edit mode.
        var data = new SurfaceTransform {ProjVars = ProjVars};

        data.PropertyChanged += onSurfaceTransformPropertyChanged;

        overlayEditor = new TransformSurfaceEditor(mapper, data);
        overlayEditor.EditCompletedEvent += onTransformSurfaceCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonTransformSurface;

        RegionSelectButtons.DeactivateSelectionTool();
      }
      else if (buttonWarpSurface.IsChecked == true)
      {
        editor = null;

        var data = new SurfaceWarp { ProjVars = ProjVars };

        data.PropertyChanged += onSurfaceWarpPropertyChanged;

        overlayEditor = new WarpSurfaceEditor(mapper, data);
        overlayEditor.EditCompletedEvent += onWarpSurfaceCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonWarpSurface;

        RegionSelectButtons.DeactivateSelectionTool();
      }
      else if (buttonExportControlFile.IsChecked == true)
      {
        // FileType is set to TCI before CacheUtil.PopulateFromCache runs on the same model.
        var data = new ExportControlFileModel
        {
          ProjVars = ProjVars,
          MapControl = mapper,
          BusyStatus = BusyOverlayStatus,
          FileType = HelperCode.ExportFileType.TCI,
        };

        CacheUtil.PopulateFromCache(data);

        WindowExportControlFile window = new WindowExportControlFile(data)
        {
          Owner = _parentWindow
        };
        _activeChildWindow = window;

        window.Closed += onExportControlFileClosed;

        openWindow(window, false);

        _activeToolButton = buttonExportControlFile;
      }
      else if (buttonSurfaceProfile.IsChecked == true)
      {
        editor = null;

        var data = new ProfileData { ElevationLayers = ProjVars.ElevationLayers };

        // _showPolylineProfile is another one-shot flag. When set, the selected overlays that
        // implement IExportAsLinework are passed as the profile lines; otherwise null is passed.
        // Either way the flag is then cleared.
        var lines = _showPolylineProfile ? ProjVars.OverlayLayers.GetSelected<IExportAsLinework>() : null;
        data.SetLines(mapper, lines);
        _showPolylineProfile = false;

        overlayEditor = new ProfileEditor(mapper, data);
        ((ProfileEditor) overlayEditor).EditCompletedEvent += onSurfaceProfileCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonSurfaceProfile;

        RegionSelectButtons.DeactivateSelectionTool();

        ActionManager = new ScriptableActions.ActionManager();
      }
      else if (buttonDepressions.IsChecked == true)
      {
        // The analysis branches from here on share one shape: a data model holding ProjVars and
        // usually BusyOverlayStatus, an editor in Edit mode at the tool ZIndex, and a per-tool
        // completion handler.
        editor = null;

        var data = new DepressionsData {ProjVars = ProjVars, BusyStatus = BusyOverlayStatus};

        overlayEditor = new DepressionsEditor(mapper, data);
        ((DepressionsEditor) overlayEditor).EditCompletedEvent += onDepressionsCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonDepressions;
      }
      else if (buttonDepressionsFill.IsChecked == true)
      {
        editor = null;

        var data = new DepressionsFillData {ProjVars = ProjVars, BusyStatus = BusyOverlayStatus};

        overlayEditor = new DepressionsFillEditor(mapper, data);
        ((DepressionsFillEditor) overlayEditor).EditCompletedEvent += onDepressionsFillCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonDepressionsFill;
      }
      else if (buttonLandscapeChange.IsChecked == true)
      {
        editor = null;

        var data = new LandscapeChangeData {ProjVars = ProjVars, BusyStatus = BusyOverlayStatus};

        overlayEditor = new LandscapeChangeEditor(mapper, data);
        ((LandscapeChangeEditor) overlayEditor).EditCompletedEvent += onLandscapeChangeCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonLandscapeChange;
      }
      else if (buttonAccumulateFlow.IsChecked == true)
      {
        editor = null;

        var data = new AccumulatedFlowData { ProjVars = ProjVars, BusyStatus = BusyOverlayStatus };

        overlayEditor = new AccumulatedFlowEditor(mapper, data);
        ((AccumulatedFlowEditor) overlayEditor).EditCompletedEvent += onAccumulatedFlowCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonAccumulateFlow;
      }
      else if (buttonWettingFront.IsChecked == true)
      {
        editor = null;

        // Wetting front data gets no BusyStatus, unlike the neighbouring analysis tools.
        var data = new WettingFrontData { ProjVars = ProjVars };

        overlayEditor = new WettingFrontEditor(mapper, data);
        ((WettingFrontEditor) overlayEditor).EditCompletedEvent += onWettingFrontCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonWettingFront;
      }
      else if (buttonExpandSurface.IsChecked == true)
      {
        editor = null;

        // Expand, shift, breach and gilgais models also receive AltitudeRangeMin and
        // AltitudeRangeMax from this control.
        var data = new ExpandLayerData
        {
          ProjVars = ProjVars,
          AltitudeMin = AltitudeRangeMin,
          AltitudeMax = AltitudeRangeMax,
          BusyStatus = BusyOverlayStatus,
        };

        // Completion is wired through getButtonUnchecker, so finishing the expand tool only
        // unchecks its button.
        overlayEditor = new ExpandLayerEditor(mapper, data);
        ((ExpandLayerEditor)overlayEditor).EditCompletedEvent += getButtonUnchecker(buttonExpandSurface);
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonExpandSurface;
      }
      else if (buttonShiftSurface.IsChecked == true)
      {
        editor = null;

        // The shift model takes the elevation layers directly as Elevations rather than the whole
        // ProjVars.
        var data = new ShiftLayerData
        {
          Elevations = ProjVars.ElevationLayers,
          AltitudeMin = AltitudeRangeMin,
          AltitudeMax = AltitudeRangeMax,
          BusyStatus = BusyOverlayStatus,
        };

        overlayEditor = new ShiftLayerEditor(mapper, data);
        ((ShiftLayerEditor)overlayEditor).EditCompletedEvent += getButtonUnchecker(buttonShiftSurface);
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonShiftSurface;
      }
      else if (buttonResampleSurface.IsChecked == true)
      {
        editor = null;

        var data = new ResampleLayerData { ProjVars = ProjVars, BusyStatus = BusyOverlayStatus };

        overlayEditor = new ResampleLayerEditor(mapper, data);
        // Resample and region blending subscribe on the base OverlayEditor reference without
        // casting to the concrete editor type.
        overlayEditor.EditCompletedEvent += onResampleLayerCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonResampleSurface;
      }
      else if (buttonRegionBlending.IsChecked == true)
      {
        editor = null;

        var data = new RegionBlendingData { ProjVars = ProjVars, BusyStatus = BusyOverlayStatus };

        overlayEditor = new RegionBlendingEditor(mapper, data);
        overlayEditor.EditCompletedEvent += onRegionBlendingCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonRegionBlending;
      }
      else if (buttonDepressionsBreach.IsChecked == true)
      {
        editor = null;

        var data = new DepressionsBreachData
        {
          ProjVars = ProjVars,
          AltitudeMin = AltitudeRangeMin,
          AltitudeMax = AltitudeRangeMax,
          BusyStatus = BusyOverlayStatus
        };

        overlayEditor = new DepressionsBreachEditor(mapper, data);
        ((DepressionsBreachEditor)overlayEditor).EditCompletedEvent += onDepressionsBreachCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonDepressionsBreach;
      }
      else if (buttonBustGilgais.IsChecked == true)
      {
        editor = null;

        var data = new BustGilgaisData
        {
          ProjVars = ProjVars,
          AltitudeMin = AltitudeRangeMin,
          AltitudeMax = AltitudeRangeMax,
          BusyStatus = BusyOverlayStatus
        };

        overlayEditor = new BustGilgaisEditor(mapper, data);
        ((BustGilgaisEditor)overlayEditor).EditCompletedEvent += onBustGilgaisCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;

        _activeToolButton = buttonBustGilgais;
      }
      else if (buttonWatersheds.IsChecked == true)
      {
        // Watersheds, wetness index, aspect, slope and both directional tools repeat the analysis
        // pattern with only the data, editor and handler types changing.
        editor = null;
        var data = new WatershedsData { ProjVars = ProjVars, BusyStatus = BusyOverlayStatus };
        overlayEditor = new WatershedsEditor(mapper, data);
        ((WatershedsEditor)overlayEditor).EditCompletedEvent += onWatershedsCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;
        _activeToolButton = buttonWatersheds;
      }
      else if (buttonWetnessIndex.IsChecked == true)
      {
        editor = null;
        var data = new WetnessIndexData { ProjVars = ProjVars, BusyStatus = BusyOverlayStatus };
        overlayEditor = new WetnessIndexEditor(mapper, data);
        ((WetnessIndexEditor)overlayEditor).EditCompletedEvent += onWetnessIndexCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;
        _activeToolButton = buttonWetnessIndex;
      }
      else if (buttonAspect.IsChecked == true)
      {
        editor = null;
        var data = new AspectData { ProjVars = ProjVars, BusyStatus = BusyOverlayStatus };
        overlayEditor = new AspectEditor(mapper, data);
        ((AspectEditor)overlayEditor).EditCompletedEvent += onAspectCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;
        _activeToolButton = buttonAspect;
      }
      else if (buttonSlope.IsChecked == true)
      {
        editor = null;
        var data = new SlopeData { ProjVars = ProjVars, BusyStatus = BusyOverlayStatus };
        overlayEditor = new SlopeEditor(mapper, data);
        ((SlopeEditor)overlayEditor).EditCompletedEvent += onSlopeCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;
        _activeToolButton = buttonSlope;
      }
      else if (buttonDirectionalSlope.IsChecked == true)
      {
        editor = null;
        var data = new DirectionalSlopeData { ProjVars = ProjVars, BusyStatus = BusyOverlayStatus };
        overlayEditor = new DirectionalSlopeEditor(mapper, data);
        ((DirectionalSlopeEditor)overlayEditor).EditCompletedEvent += onDirectionalSlopeCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;
        _activeToolButton = buttonDirectionalSlope;
      }
      else if (buttonDirectionalDepressions.IsChecked == true)
      {
        editor = null;
        var data = new DirectionalDepressionsData { ProjVars = ProjVars, BusyStatus = BusyOverlayStatus };
        overlayEditor = new DirectionalDepressionsEditor(mapper, data);
        ((DirectionalDepressionsEditor)overlayEditor).EditCompletedEvent += onDirectionalDepressionsCompleted;
        overlayEditor.ZIndex = Z_INDEX_LOWER_OVERLAY_TOOL_WINDOW;
        overlayEditMode = OverlayEditMode.Edit;
        _activeToolButton = buttonDirectionalDepressions;
      }


      // With no matching branch, editor is null and the active geometry editor is cleared. The
      // previous editor is not touched here, so it keeps whatever mode it had.
      if (editor != _activeGeometryEditor)
      {
        _activeGeometryEditor = editor;
      }

      // Mode is written only on change. Going from region slice to boundary slice keeps
      // _drawingEditor in Cut, so EditMode is not written again; going from region slice to new
      // region changes Cut to NewGeometry.
      if (_activeGeometryEditor != null && _activeGeometryEditor.EditMode != editMode)
      {
        _activeGeometryEditor.EditMode = editMode;
      }

      if (overlayEditor != _activeOverlayEditor)
      {
        _activeOverlayEditor = overlayEditor;
        // A trace is sent on each change of overlay editor. When the tool is closed, overlayEditor
        // is null and the interpolation prints an empty id.
        Telemetry.TrackTrace($"open editor : {overlayEditor?.Layer?.MapperId}");
      }

      // The mode and the key-up handler are applied together, and only when the mode differs.
      // keyUpToUncheckTool is therefore attached whenever an editor is moved into a new mode.
      if (_activeOverlayEditor != null && _activeOverlayEditor.EditMode != overlayEditMode)
      {
        _activeOverlayEditor.EditMode = overlayEditMode;
        _activeOverlayEditor.setKeyUpEvent(keyUpToUncheckTool);
      }
    }

    /// <summary>
    /// Starts a drawing tool through ActivateOverlayEditor: newEditor becomes the overlay editor in
    /// the given mode (lifted above the other tool layers when setZIndex is set), no geometry editor
    /// stays active, and button becomes the active tool button so the next tool unchecks it.
    /// </summary>
    private void initTool(ToggleButton button, OverlayEditor newEditor, bool setZIndex, OverlayEditMode mode,
                          ref GeometryEditor2 editor, ref OverlayEditor overlayEditor, ref OverlayEditMode overlayEditMode)
    {
      // The three caller locals are copied into a cx, passed by ref to ActivateOverlayEditor, and
      // copied back afterwards. This way the caller's editor, overlayEditor and overlayEditMode
      // see whatever that call changed.
      var state = new cx { editor = editor, overlayEditor = overlayEditor, overlayEditMode = overlayEditMode };
      ActivateOverlayEditor(button, newEditor, setZIndex, mode, ref state);
      editor = state.editor;
      overlayEditor = state.overlayEditor;
      overlayEditMode = state.overlayEditMode;
    }
  }
}
