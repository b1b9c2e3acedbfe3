/*
 * Keeps the user's unit and colour-scheme choices in XML files, shows the cursor position and the
 * value of the first active raster layer under the cursor, and joins routed commands to this
 * control's handlers. Each load method first copies a legacy file from the old
 * CommonApplicationData folder into the current settings folder if only the legacy copy exists. It
 * then deserializes the file and copies its fields into the MeasurementSettings or
 * ColorSchemeSettings singleton. Each save method does the reverse: it builds a settings object
 * from the singleton and overwrites the file. setLocationView calls
 * getTopMostElevationValueAtLocation on cursor moves, and bindCommands uses addCommand once for
 * each command/handler pair.
 */
using AgGateway.ADAPT.ApplicationDataModel.Logistics;
using AgGateway.ADAPT.ApplicationDataModel.Shapes;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using CommonWindows.HelperCode;
using ControlAccumulatedFlow;
using ControlAspect;
using ControlBustGilgais;
using ControlDepressions;
using ControlDepressionsBreach;
using ControlDepressionsFill;
using ControlDesignSurfaceStats;
using ControlDirectionalDepressions;
using ControlDirectionalSlope;
using ControlExpandLayers;
using ControlFlowPath;
using ControlLandscapeChange;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlLoadTciProject;
using ControlMultiSlice;
using ControlTordaraLayerBrowser;
using ControlPlaneOfBestFit;
using ControlPolylineOffset;
using ControlPolylineToMarkers;
using ControlPolylineToPolygon;
using ControlRegionBlending;
using ControlRegionSelection;
using ControlSlope;
using ControlTransformSurface;
using ControlWarpSurface;
using ControlWatersheds;
using ControlWetnessIndex;
using ControlWettingFront;
using ControlWheelTrackDesigner;
using GradeDesignProjectVariables;
using GlobalLib;
using Mapper.HelperCode;
using Mapper;
using MapLib;
using Messaging;
using Microsoft.ApplicationInsights.DataContracts;
using NGettext.Wpf;
using OxyPlot;
using OxyPlot.Wpf;
using ScriptableActions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Xml.Serialization;
using System.Windows.Input;
using Shapes;
using Environment = System.Environment;
using Point = System.Windows.Point;
using ControlGradeDesign.HelperClasses;
using ControlGradeDesign.HelperCode;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign
{
  public partial class ctrlGradeDesign : NotifyableUserControl
  {
    /// <summary>
    /// Fills MeasurementSettings.Instance from Units.xml in GlobalSettingsPath. If that file is
    /// missing, a legacy copy is migrated first. If neither file exists, the singleton keeps the
    /// values it already held and no message appears.
    /// </summary>
    private void loadGlobalMeasurementSettings()
    {
      // Older installs kept Units.xml under the shared application-data folder; this path is used
      // only as a one-way migration source.
      var commonAppDataLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLRORA", "SOLRORA Design");
      var legacyFile = Path.Combine(commonAppDataLocation, "Units.xml");
      var newFile = Path.Combine(GlobalProperties.Instance.GlobalSettingsPath, "Units.xml");
      try
      {
        //if we don't have a new file, but we have an old file, copy the old file to the new location

        if (!File.Exists(newFile) && File.Exists(legacyFile))
        {
          // The copy runs only when the new file is absent, so it never overwrites current
          // settings. The legacy file is left in place. If the destination folder doesn't exist,
          // File.Copy throws and the catch below reports it.
          File.Copy(legacyFile, newFile);
        }

        // The file is read only if it exists, so a first run with no settings anywhere is silent
        // rather than an error.
        if (File.Exists(newFile))
        {
          using (var reader = new StreamReader(newFile))
          {
            var serializer = new XmlSerializer(typeof(UnitsSettings));
            // Malformed XML makes Deserialize throw before any assignment, so the singleton is
            // never half-updated from a bad file. A null or wrong-typed result is skipped by the
            // pattern match.
            if (serializer.Deserialize(reader) is UnitsSettings measurements)
            {
              MeasurementSettings.Instance.AreaType = measurements.AreaType;
              MeasurementSettings.Instance.IrrigationVolumeType = measurements.IrrigationVolumeType;              
              MeasurementSettings.Instance.LengthType = measurements.LengthType;
              // The field names differ between the file and the singleton: the file's VolumeType
              // feeds SolidVolumeType, and saveGlobalMeasurementSettings maps it back the same
              // way.
              MeasurementSettings.Instance.SolidVolumeType = measurements.VolumeType;
              MeasurementSettings.Instance.WaterDepthType = measurements.WaterDepthType;
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Reached for I/O, migration or parse failures. The user is told, and the singleton keeps
        // whatever values it had before this call.
        Telemetry.TrackException(ex);
        MessageBox.Show("Error reading units settings:  " + ex.Message + "\nAll unit settings will be restored to their defaults");
        try
        {
          // Attaches the raw file text to the trace so the bad content can be inspected. The inner
          // try swallows a second failure, for example when the file couldn't be read or was never
          // created by the copy.
          Telemetry.TrackTrace("Invalid Unit Settings file", SeverityLevel.Verbose, new string[] { "File", File.ReadAllText(newFile) });
        }
        catch { }
      }
    }

    /// <summary>
    /// Writes the current MeasurementSettings singleton to Units.xml in GlobalSettingsPath, using
    /// the same field mapping as loadGlobalMeasurementSettings. It doesn't create the folder, so a
    /// missing folder surfaces as an exception in the general catch.
    /// </summary>
    private void saveGlobalMeasurementSettings()
    {
      var commonAppDataLocation = GlobalProperties.Instance.GlobalSettingsPath;
      try
      {
        var filePath = Path.Combine(commonAppDataLocation, "Units.xml");
        var serializer = new XmlSerializer(typeof(UnitsSettings));
        var measurements = new UnitsSettings
        {
          AreaType = MeasurementSettings.Instance.AreaType,
          IrrigationVolumeType = MeasurementSettings.Instance.IrrigationVolumeType,
          LengthType = MeasurementSettings.Instance.LengthType,
          VolumeType = MeasurementSettings.Instance.SolidVolumeType,
          WaterDepthType = MeasurementSettings.Instance.WaterDepthType
        };
        // StreamWriter creates the file or truncates an existing one, so the whole file is
        // replaced. Disposing the writer flushes it before the method returns.
        using (TextWriter writer = new StreamWriter(filePath))
        {
          serializer.Serialize(writer, measurements);
        }
      }
      catch (UnauthorizedAccessException unaEx)
      {
        Telemetry.TrackException(unaEx);
        // The message is built from translated strings and includes the folder path, so the user
        // knows which directory needs write access.
        MessageBoxHelper.Show(
        _("There was an error saving setting file.") + Environment.NewLine +
        _("Try updating the directory's write permissions.") + Environment.NewLine +
        commonAppDataLocation + Environment.NewLine + Environment.NewLine + unaEx.Message,
          _("Permissions Denied"), MessageBoxButton.OK);
      }
      catch (Exception ex)
      {
        Telemetry.TrackException(ex, false);
        // The message box is owned by the parent window so it stays in front of it, unlike the
        // unowned boxes used by the other settings methods.
        MessageBox.Show(this._parentWindow, "Error saving units settings:  " + ex.Message);
      }
    }

    /// <summary>
    /// Static, so it can run before any control exists. filePath names a folder, not a file: empty
    /// means GlobalSettingsPath, and otherwise the settings file is read from that folder. The
    /// legacy fallback always comes from the shared application-data folder.
    /// </summary>
    public static void loadGlobalColorSchemeSettings(string filePath = "")
    {
      var commonAppDataLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLRORA", "SOLRORA Design");
      var destPath = string.Empty;
      if (string.IsNullOrEmpty(filePath))
      {
        destPath = GlobalProperties.Instance.GlobalSettingsPath;
      }
      else
      {
        destPath = filePath;
      }
      // Both paths use the same COLORSCHEMESETTINGFILE name, so migration only changes the folder.
      var legacyFile = Path.Combine(commonAppDataLocation, COLORSCHEMESETTINGFILE);
      var newFile = Path.Combine(destPath, COLORSCHEMESETTINGFILE);
      try
      {
        //if we don't have a new file, but we have an old file, copy the old file to the new location
        if (!File.Exists(newFile) && File.Exists(legacyFile))
        {
          // Same one-way migration as the units file. It runs only when the destination lacks the
          // file, and with a caller-given folder the legacy file is copied there instead.
          File.Copy(legacyFile, newFile);
        }

        if (File.Exists(newFile))
        {
          using (var reader = new StreamReader(newFile))
          {
            var serializer = new XmlSerializer(typeof(ColorSettings));
            // As with units, nothing is assigned unless the whole document deserializes. A bad
            // file leaves ColorSchemeSettings unchanged.
            if (serializer.Deserialize(reader) is ColorSettings colors)
            {
              // The file's CutFillColor property maps to CutFillColorScheme; the other three names
              // match on both sides.
              ColorSchemeSettings.Instance.CutFillColorScheme = colors.CutFillColor;
              ColorSchemeSettings.Instance.SurfaceColorSchemeV2 = colors.SurfaceColorSchemeV2;
              ColorSchemeSettings.Instance.ZeroCutFillRange = colors.ZeroCutFillRange;
              ColorSchemeSettings.Instance.RegionLineColor = colors.RegionLineColor;
            }
          }
        }
      }
      catch (Exception ex)
      {
        // All read, copy and parse failures end here. Only a message is shown, so callers carry on
        // with the current colour scheme.
        Telemetry.TrackException(ex, false);
        MessageBox.Show("Error reading color settings:  " + ex.Message);
      }
    }

    /// <summary>
    /// Writes ColorSchemeSettings.Instance to COLORSCHEMESETTINGFILE. With no argument it targets
    /// GlobalSettingsPath and creates that folder if needed. With a folder argument the folder must
    /// already exist, or the write fails in the catch below.
    /// </summary>
    public static void saveGlobalColorSchemeSettings(string filePath = "")
    {
      var commonAppDataLocation = string.Empty;
      if (string.IsNullOrEmpty(filePath))
      {
        commonAppDataLocation = GlobalProperties.Instance.GlobalSettingsPath;
        if (!Directory.Exists(commonAppDataLocation))
        {
          // Creating the default folder here lets a first-ever save succeed. Failures from this
          // call, the serializer constructor or the settings object happen before the try and
          // reach the caller.
          Directory.CreateDirectory(commonAppDataLocation);
        }
      }
      else
      {
        commonAppDataLocation = filePath;
      }
      var filePathInCommon = Path.Combine(commonAppDataLocation, COLORSCHEMESETTINGFILE);
      var serializer = new XmlSerializer(typeof(ColorSettings));
      // A snapshot of the singleton is taken at this point. Changes made to the singleton after
      // this line are not written.
      var settings = new ColorSettings
      {
        CutFillColor = ColorSchemeSettings.Instance.CutFillColorScheme,
        SurfaceColorSchemeV2 = ColorSchemeSettings.Instance.SurfaceColorSchemeV2,
        ZeroCutFillRange = ColorSchemeSettings.Instance.ZeroCutFillRange,
        RegionLineColor = ColorSchemeSettings.Instance.RegionLineColor
      };
      try
      {
        // Overwrites any existing file completely. A failure part-way can leave a truncated file,
        // which the next load reports as a read error.
        using (TextWriter writer = new StreamWriter(filePathInCommon))
        {
          serializer.Serialize(writer, settings);
        }
      }
      catch (Exception ex)
      {
        Telemetry.TrackException(ex, false);
        MessageBox.Show("Error saving color settings:  " + ex.Message);
      }
    }

    /// <summary>
    /// Takes a cursor position in the project's UTM coordinates and updates two bound properties:
    /// CursorLocation for the position readout and ListOfLayerCursorValues for the layer readout.
    /// </summary>
    private void setLocationView(Point location)
    {
      stackPanelMapperCursor.Visibility = Visibility.Visible;

      //Gets locations in UTM or LatLon depending on config setting.
      //This information will be sent to the TabPanel to be displayed in the cursor position textbox
      if (ShowCoordsAsUtm)
      {
        // In UTM mode the raw projected point is shown unchanged.
        CursorLocation = location; //we have to set the value this way so that a property notification occurs. 
      }
      //Need to check whether we have valid UTM coordinate system being used
      else if (ProjVars.UtmZone > 0)
      {
        // The zone number is combined with ProjVars.UtmNs and passed to the converter. A zone of 0
        // or less means the project has no usable UTM system, so conversion is skipped.
        var latLon = CoordsConvert.ConvertUtmToLl(location, ProjVars.UtmZone + ProjVars.UtmNs);
        CursorLocation = latLon;//we have to set the value this way so that a property notification occurs. 
      }
      else
      {
        // With no usable UTM zone, (0, 0) is shown in place of a meaningless latitude/longitude.
        CursorLocation = new Point(0.0, 0.0); //since we don't have a valid UTM coordinate system, set it to empty
      }
      // Item1 is the layer name and is empty only when no active layer has data here. A
      // wheel-track hit returns a name with an empty value and still shows a row.
      var elevValue = getTopMostElevationValueAtLocation(location);
      if (elevValue.Item1.Length > 0)
      {
        ListOfLayerCursorValues = new List<Tuple<string, string>> { elevValue };
      }
      else
      {
        // Null clears the layer readout when the cursor is over no data, instead of leaving the
        // previous layer's value on screen.
        ListOfLayerCursorValues = null;
      }
    }


    /// <summary>
    /// Walks the active layers in list order and stops at the first one that covers the point and
    /// holds a non-null cell there. Returns (display name, formatted value), or two empty strings
    /// if no layer qualifies. Cast throws if an active item isn't an ElevationLayerVariables.
    /// </summary>
    private Tuple<string, string> getTopMostElevationValueAtLocation(Point utmLocation)
    {
      var theValue = string.Empty;
      var layerName = string.Empty;
      foreach (var layer in ProjVars.ElevationLayers.Where(l => l.IsActive).Cast<ElevationLayerVariables>())
      {
        var projWindow = layer.GridLayer.Envelope;
        // The bounds test is inclusive on every edge. With X = 1000 and Width = 500, cursor X
        // values from 1000 through 1500 count as inside.
        if (utmLocation.X >= projWindow.X && utmLocation.X <= projWindow.X + projWindow.Width &&
            utmLocation.Y >= projWindow.Y && utmLocation.Y <= projWindow.Y + projWindow.Height)
        {
          //we found the layer that the cursor is in. Now get the value that is there
          var rasterValue = RasterMorphs.GetRasterValue(layer.GridLayer.Grid, projWindow, layer.GridLayer.NullValue, utmLocation.X, utmLocation.Y);
          // A null cell means this layer has no data at the point. The loop then moves on to the
          // next active layer, so a lower layer can supply the value.
          if (rasterValue != layer.GridLayer.NullValue)
          {
            layerName = layer.DisplayName;
            switch (layer.SurfaceType)
            {
              case SurfaceType.WheelTrack:
                // Wheel-track layers report their name but no value.
                theValue = string.Empty;
                break;
              case SurfaceType.Zones:
                // Zone rasters show the zone number as a label, for example 3 becomes "Zone 3".
                theValue = "Zone " + rasterValue;
                break;
              case SurfaceType.Multislices:
                // N3 gives three decimals with culture group separators, so 12.3456 becomes
                // "12.346". No unit conversion is applied.
                theValue = string.Format("{0:N3}", rasterValue);
                break;
              case SurfaceType.AspectSurface:
                // Aspect is rounded to whole degrees, so 123.6 becomes "124°".
                theValue = rasterValue.ToString("F0") + "°";
                break;
              case SurfaceType.SlopeSurface:
                // Slope cells are shown as they are with a percent sign, so 0.5 becomes "0.500%".
                // No multiplication by 100 happens here.
                theValue = string.Format("{0:N3}%", rasterValue);
                break;
              case SurfaceType.Unknown:
                // For untyped layers, DataUnits decides the conversion. A missing unit is treated
                // as meters. Rounding is away from zero, so a converted 1.125 shows as 1.13, not
                // the banker's 1.12.
                if (string.IsNullOrEmpty(layer.DataUnits) || layer.DataUnits == "METERS")
                {
                  theValue = Math.Round(Units.Meters2ChosenLengthUnits(rasterValue), 2, MidpointRounding.AwayFromZero) + Units.CurrentLengthUnitAbbreviation();
                }
                else if (layer.DataUnits == "SQUAREMETERS")
                {
                  // Area rasters are converted from square meters to the user's chosen area unit
                  // and rounded the same way.
                  theValue = Math.Round(Units.SquareMeters2ChosenAreaUnits(rasterValue), 2, MidpointRounding.AwayFromZero) + Units.CurrentAreaUnitAbbreviation();
                }
                else
                {
                  // Any other unit string is shown after the raw value and a space, with no
                  // conversion, for example "4.5 KPA".
                  theValue = Math.Round(rasterValue, 2, MidpointRounding.AwayFromZero) + " " + layer.DataUnits;
                }
                break;
              case SurfaceType.HaulMap:
                // Haul maps are treated as cubic meters, converted to the chosen solid-volume unit
                // and shown with no decimals and no space before the abbreviation.
                theValue = string.Format("{0:N0}{1}", Units.CubicMeters2ChosenVolumeUnits(rasterValue), Units.CurrentSolidVolumeUnitAbbreviation());
                break;
              default:
                // Every other surface type, including original and design surfaces, is treated as
                // an elevation in meters and converted to the chosen length unit.
                theValue = Math.Round(Units.Meters2ChosenLengthUnits(rasterValue), 2, MidpointRounding.AwayFromZero) + Units.CurrentLengthUnitAbbreviation();
                break;
            }
            //now we know the value, and we can break this foreach loop
            break;
          }
        }
      }
      // When the loop finds nothing, both strings are still empty; setLocationView relies on that
      // to clear the readout.
      var retVal = Tuple.Create<string, string>(layerName, theValue);
      return retVal;
    }

    /// <summary>
    /// Adds one CommandBinding to this control's CommandBindings. Subscribing a null handler with
    /// += does nothing, so a null onCanExecute leaves the binding with only Executed. Calling this
    /// twice for the same command adds two bindings.
    /// </summary>
    private void addCommand(ICommand command, ExecutedRoutedEventHandler onExecuted, CanExecuteRoutedEventHandler onCanExecute)
    {
      var cb = new CommandBinding(command);
      cb.Executed += onExecuted;
      cb.CanExecute += onCanExecute;
      this.CommandBindings.Add(cb);
    }

    /// <summary>
    /// Joins every command the control handles to its handler pair. A null CanExecute leaves the
    /// command always enabled (WPF enables a binding that has only an Executed handler).
    /// </summary>
    private void bindCommands()
    {
      // File / project
      addCommand(ApplicationCommands.New, fileNew_Executed, null);
      addCommand(ApplicationCommands.Open, fileOpen_Executed, null);
      addCommand(ApplicationCommands.Save, fileSave_Executed, fileSave_CanExecute);
      addCommand(ApplicationCommands.SaveAs, fileSaveAs_Executed, fileSaveAs_CanExecute);
      addCommand(ApplicationCommands.Print, print_Executed, print_CanExecute);
      addCommand(ApplicationCommands.Help, help_Executed, null);
      addCommand(Commands.ImportPctgdpLayers, importPctgdpLayers_Executed, null);
      addCommand(Commands.MakeProjectFileReadOnly, makeProjectFileReadOnly_Executed, makeProjectFileReadOnly_CanExecute);
      addCommand(Commands.OnlineUpdate, onlineUpdate_Executed, null);
      addCommand(Commands.ExportTo, exportTo_Executed, exportTo_CanExecute);
      addCommand(Commands.ExportActiveToKml, exportActiveToKml_Executed, exportActiveToKml_CanExecute);

      // Undo / redo
      addCommand(ApplicationCommands.Undo, undo_Executed, undo_CanExecute);
      addCommand(ApplicationCommands.Redo, redo_Executed, redo_CanExecute);
      addCommand(Commands.UndoBeep, undoBeep_Executed, null);
      addCommand(Commands.RedoBeep, redoBeep_Executed, null);
      addCommand(ControlLayerManagement.Commands.ResetUndoRedo.Command, resetUndoRedo_Executed, null);

      // View
      addCommand(Commands.PanCommand, pan_Executed, null);
      addCommand(Commands.ZoomCommand, zoom_Executed, null);
      addCommand(Commands.ZoomAllCommand, zoomAll_Executed, null);
      addCommand(Commands.Show3DViewer, show3DViewer_Executed, show3DViewer_CanExecute);
      addCommand(Commands.ShowWaterFlowViewer, showWaterFlowViewer_Executed, showWaterFlowViewer_CanExecute);
      addCommand(Commands.EditGuideCommand, editGuide_Executed, editGuide_CanExecute);

      // Boundary and region geometry (GeometryEditor2) and overlay vertices (overlay editors)
      addCommand(Commands.RegionMoveVertex, geometryMoveVertex_Executed, null);
      addCommand(Commands.RegionInsertVertex, geometryInsertVertex_Executed, null);
      addCommand(Commands.RegionAddVertex, geometryAddVertex_Executed, null);
      addCommand(Commands.RegionDeleteVertex, geometryDeleteVertex_Executed, null);
      addCommand(Commands.RegionDeleteEdge, regionDeleteEdge_Executed, null);
      addCommand(Commands.RegionSplit, regionSplit_Executed, null);
      addCommand(Commands.RegionMultiSplit, regionMultiSplit_Executed, null);
      addCommand(Commands.RegionAddGeometry, regionAddGeometry_Executed, regionAddGeometry_CanExecute);
      // The overlay vertex commands reuse the four geometry vertex handlers bound to the region
      // commands above, so a change to one of those handlers affects both regions and overlays.
      addCommand(ControlOverlays.Commands.MoveVertex, geometryMoveVertex_Executed, null);
      addCommand(ControlOverlays.Commands.InsertVertex, geometryInsertVertex_Executed, null);
      addCommand(ControlOverlays.Commands.AddVertex, geometryAddVertex_Executed, null);
      addCommand(ControlOverlays.Commands.DeleteVertex, geometryDeleteVertex_Executed, null);
      // Only the overlay side has a separate command for pushing edited geometry parameters; the
      // region commands have no counterpart here.
      addCommand(ControlOverlays.Commands.UpdateGeometryParameters, updateGeometryParameters_Executed, null);

      // Overlays
      addCommand(ControlOverlays.Commands.CreatePoint, overlayCreatePoint_Executed, overlayCreatePoint_CanExecute);
      addCommand(ControlOverlays.Commands.DeletePoint, overlayDeletePoint_Executed, null);
      addCommand(ControlOverlays.Commands.CreateLine, overlayCreateLine_Executed, overlayCreateLine_CanExecute);
      addCommand(ControlOverlays.Commands.DeleteLine, overlayDeleteLine_Executed, null);
      addCommand(ControlOverlays.Commands.CreateCircle, overlayCreateCircle_Executed, overlayCreateCircle_CanExecute);
      addCommand(ControlOverlays.Commands.CreateStrip, overlayCreateStrip_Executed, overlayCreateStrip_CanExecute);
      addCommand(ControlOverlays.Commands.CreatePolyline, overlayCreatePolyline_Executed, overlayCreatePolyline_CanExecute);
      addCommand(ControlOverlays.Commands.CreatePolygon, overlayCreatePolygon_Executed, overlayCreatePolygon_CanExecute);
      addCommand(ControlOverlays.Commands.CreateDam, overlayCreateDam_Executed, overlayCreateDam_CanExecute);
      addCommand(ControlOverlays.Commands.CreateABLines, overlayCreateABLines_Executed, overlayCreateABLines_CanExecute);
      addCommand(ControlOverlays.Commands.CreateElevationsGrid, overlayCreateElevationsGrid_Executed, overlayCreateElevationsGrid_CanExecute);
      addCommand(ControlOverlays.Commands.CreateSlopesGrid, overlayCreateSlopesGrid_Executed, overlayCreateSlopesGrid_CanExecute);
      addCommand(ControlOverlays.Commands.CreateContourLines, overlayCreateContourLines_Executed, overlayCreateContourLines_CanExecute);
      addCommand(ControlOverlays.Commands.CreateSlopeIndicator, overlayCreateSlopeIndicator_Executed, overlayCreateSlopeIndicator_CanExecute);
      addCommand(ControlOverlays.Commands.CreateFlowPaths, overlayFlowPaths_Executed, overlayFlowPaths_CanExecute);

      // Surface selection
      addCommand(ControlRegionSelection.Commands.SelectPolygonArea, surfaceSelectPolygonArea_Executed, null);
      addCommand(ControlRegionSelection.Commands.SelectRectangleArea, surfaceSelectRectangleArea_Executed, null);
      addCommand(ControlRegionSelection.Commands.SelectMagicWandArea, surfaceSelectMagicWandArea_Executed, null);
      addCommand(CustomRoutedCommands.SurfaceSelectAll, surfaceSelectAll_Executed, surfaceSelectAll_CanExecute);
      // Same precondition as SurfaceSelectAll: some surface must be active.
      addCommand(CustomRoutedCommands.SurfaceSelectAllInclBackground, surfaceSelectAllInclBackground_Executed, surfaceSelectAll_CanExecute);
      addCommand(CustomRoutedCommands.SurfaceSelectNone, surfaceSelectNone_Executed, surfaceSelectNone_CanExecute);
      addCommand(CustomRoutedCommands.SurfaceSelectInvert, surfaceSelectInvert_Executed, surfaceSelectInvert_CanExecute);
      addCommand(CustomRoutedCommands.SurfaceSelectFieldEdge, surfaceSelectFieldEdge_Executed, surfaceSelectFieldEdge_CanExecute);
      addCommand(CustomRoutedCommands.SurfaceSelectionExpand, surfaceSelectionExpand_Executed, surfaceSelectionExpand_CanExecute);
      addCommand(CustomRoutedCommands.SurfaceSelectionContract, surfaceSelectionContract_Executed, surfaceSelectionContract_CanExecute);
      addCommand(CustomRoutedCommands.SurfaceSelectionCollapseToField, surfaceSelectionCollapseToField_Executed, surfaceSelectionCollapseToField_CanExecute);

      // Layer lists: selection, activation, visibility, order, names
      addCommand(ControlLayerManagement.Commands.SelectAll.Command, selectAll_Executed, selectAll_CanExecute);
      addCommand(ControlLayerManagement.Commands.SelectNone.Command, selectNone_Executed, selectNone_CanExecute);
      addCommand(ControlLayerManagement.Commands.SelectIndividual.Command, selectIndividual_Executed, selectIndividual_CanExecute);
      addCommand(CustomRoutedCommands.SelectActive, selectActive_Executed, selectActive_CanExecute);
      addCommand(CustomRoutedCommands.SelectInactive, selectInactive_Executed, selectInactive_CanExecute);
      addCommand(CustomRoutedCommands.SelectInvert, selectInvert_Executed, selectInvert_CanExecute);
      addCommand(ControlLayerManagement.Commands.ActivateIndividual.Command, activateIndividual_Executed, activateIndividual_CanExecute);
      addCommand(CustomRoutedCommands.ActivateSelected, activateSelected_Executed, activateSelected_CanExecute);
      addCommand(CustomRoutedCommands.DeactivateSelected, deactivateSelected_Executed, deactivateSelected_CanExecute);
      addCommand(CustomRoutedCommands.ActiveAll, activeAll_Executed, activeAll_CanExecute);
      addCommand(CustomRoutedCommands.ActiveNone, activeNone_Executed, activeNone_CanExecute);
      addCommand(ControlLayerManagement.Commands.VisibilitySet.Command, visibilitySet_Executed, visibilitySet_CanExecute);
      addCommand(CustomRoutedCommands.VisibilitySetAll, visibilitySetAll_Executed, visibilitySetAll_CanExecute);
      addCommand(CustomRoutedCommands.VisibilityAll, visibilityAll_Executed, visibilityAll_CanExecute);
      addCommand(CustomRoutedCommands.VisibilityNone, visibilityNone_Executed, visibilityNone_CanExecute);
      addCommand(ControlLayerManagement.Commands.ChangeLayerTabIndex.Command, changeLayerTabIndex_Executed, changeLayerTabIndex_CanExecute);
      addCommand(ControlLayerManagement.Commands.LayerMove.Command, layerMove_Executed, null);
      addCommand(ControlLayerManagement.Commands.LayerSetDisplayName.Command, layerSetDisplayName_Executed, layerSetDisplayName_CanExecute);

      // Layers: create, edit, delete, convert
      addCommand(CustomRoutedCommands.LayerCreate, layerCreate_Executed, layerCreate_CanExecute);
      addCommand(CustomRoutedCommands.LayerEdit, layerEdit_Executed, layerEdit_CanExecute);
      // Single- and multi-layer delete have no CanExecute handler and are always enabled;
      // LayerDeleteSelected below has its own precondition.
      addCommand(ControlLayerManagement.Commands.LayerDelete.Command, layerDelete_Executed, null);
      addCommand(ControlLayerManagement.Commands.LayersDelete.Command, layersDelete_Executed, null);
      addCommand(CustomRoutedCommands.LayerDeleteSelected, layerDeleteSelected_Executed, layerDeleteSelected_CanExecute);
      addCommand(CustomRoutedCommands.LayerCopySelected, layerCopySelected_Executed, layerCopySelected_CanExecute);
      addCommand(CustomRoutedCommands.LayerMergeSelected, layerMergeSelected_Executed, layerMergeSelected_CanExecute);
      addCommand(CustomRoutedCommands.LayerCleanSelected, layerCleanSelected_Executed, layerCleanSelected_CanExecute);
      addCommand(ControlLayerManagement.Commands.LayerAddDesignElevation.Command, layerAddDesignElevation_Executed, null);
      addCommand(CustomRoutedCommands.LayerChangeSelectedToDesign, layerChangeSelectedToDesign_Executed, layerChangeSelectedToDesign_CanExecute);
      addCommand(CustomRoutedCommands.LayerChangeSelectedToOriginal, layerChangeSelectedToOriginal_Executed, layerChangeSelectedToOriginal_CanExecute);
      addCommand(CustomRoutedCommands.LayerChangeSelectedToOverlay, layerChangeSelectedToOverlay_Executed, layerChangeSelectedToOverlay_CanExecute);
      addCommand(CustomRoutedCommands.LayerCreateFromBoundary, layerCreateFromBoundary_Executed, layerCreateFromBoundary_CanExecute);
      addCommand(CustomRoutedCommands.LayerCreateFromElevation, layerCreateFromElevation_Executed, layerCreateFromElevation_CanExecute);
      addCommand(CustomRoutedCommands.LayerCreateFromOverlay, layerCreateFromOverlay_Executed, layerCreateFromOverlay_CanExecute);
      addCommand(CustomRoutedCommands.LayerCreateFromRegion, layerCreateFromRegion_Executed, layerCreateFromRegion_CanExecute);
      addCommand(CustomRoutedCommands.LayerCreateFromSelectedBoundary, layerCreateFromSelectedBoundary_Executed, layerCreateFromSelectedBoundary_CanExecute);
      addCommand(CustomRoutedCommands.LayerCreateFromSelectedElevation, layerCreateFromSelectedElevation_Executed, layerCreateFromSelectedElevation_CanExecute);
      addCommand(ControlLayerManagement.Commands.LayerCreateBoundaryFromSelected.Command, layerCreateBoundaryFromSelected_Executed, layerCreateBoundaryFromSelected_CanExecute);
      addCommand(ControlLayerManagement.Commands.LayerCreateRegionFromSelected.Command, layerCreateRegionFromSelected_Executed, layerCreateRegionFromSelected_CanExecute);
      addCommand(CustomRoutedCommands.LayerShowProfile, layerShowProfile_Executed, layerShowProfile_CanExecute);
      addCommand(CustomRoutedCommands.LayerAnalyzeHauls, layerAnalyzeHauls_Executed, layerAnalyzeHauls_CanExecute);

      // Guides
      addCommand(CustomRoutedCommands.LayerCreatePolylinesFromGuidePaths, layerCreatePolylinesFromGuidePaths_Executed, layerCreatePolylinesFromGuidePaths_CanExecute);
      addCommand(CustomRoutedCommands.LayerCreateMergedPolylinesFromGuidePaths, layerCreateMergedPolylinesFromGuidePaths_Executed, layerCreateMergedPolylinesFromGuidePaths_CanExecute);
      addCommand(CustomRoutedCommands.LayerCreateSweepFromGuidePaths, layerCreateSweepFromGuidePaths_Executed, layerCreateSweepFromGuidePaths_CanExecute);
      // Same selection rule as the simplifying variant.
      addCommand(CustomRoutedCommands.LayerCreateSweepFromGuidePathsWithoutSimplifying, layerCreateSweepFromGuidePathsWithoutSimplifying_Executed, layerCreateSweepFromGuidePaths_CanExecute);
      addCommand(CustomRoutedCommands.LayerCreateWheelTracksFromGuidePaths, layerCreateWheelTracksFromGuidePaths_Executed, layerCreateWheelTracksFromGuidePaths_CanExecute);
      addCommand(CustomRoutedCommands.LayerCreateMarkersAlongPolylines, layerCreateMarkersAlongPolylines_Executed, layerCreateMarkersAlongPolylines_CanExecute);
      addCommand(CustomRoutedCommands.LayerCreatePolygonsFromPolylines, layerCreatePolygonsFromPolylines_Executed, layerCreatePolygonsFromPolylines_CanExecute);
      addCommand(CustomRoutedCommands.LayerCreateDamFromPolylines, layerCreateDamFromPolylines_Executed, layerCreateDamFromPolylines_CanExecute);
      addCommand(CustomRoutedCommands.LayerOffsetPolyline, layerOffsetPolyline_Executed, layerOffsetPolyline_CanExecute);

      // Import
      addCommand(CustomRoutedCommands.LayerImportElevations, layerImportElevations_ExecutedAsync, layerImportElevations_CanExecute);
      addCommand(CustomRoutedCommands.LayerOpen, layerOpen_Executed, layerOpen_CanExecute);
      addCommand(CustomRoutedCommands.LayerOpenAsOverlay, layerOpenAsOverlay_Executed, layerOpenAsOverlay_CanExecute);
      addCommand(CustomRoutedCommands.LayerImportCsv, layerImportCsv_Executed, layerImportCsv_CanExecute);
      addCommand(CustomRoutedCommands.LayerImportKml, layerImportKml_Executed, layerImportKml_CanExecute);
      addCommand(CustomRoutedCommands.LayerImportShapefile, layerImportShapefile_Executed, layerImportShapefile_CanExecute);
      addCommand(CustomRoutedCommands.LayerImportDxfLinework, layerImportDxfLinework_Executed, layerImportDxfLinework_CanExecute);
      addCommand(CustomRoutedCommands.LayerImportLandXml, layerImportLandXml_Executed, layerImportLandXml_CanExecute);
      addCommand(CustomRoutedCommands.LayerImportPctxyz, layerImportPctxyz_Executed, layerImportPctxyz_CanExecute);
      addCommand(CustomRoutedCommands.LayerImportRcdCurves, layerImportRcdCurves_Executed, layerImportRcdCurves_CanExecute);
      addCommand(CustomRoutedCommands.LayerImportMultiplaneBoundary, layerImportMultiplaneBoundary_Executed, layerImportMultiplaneBoundary_CanExecute);
      addCommand(CustomRoutedCommands.LayerImportMultiplaneBenchmarks, layerImportMultiplaneBenchmarks_Executed, layerImportMultiplaneBenchmarks_CanExecute);
      addCommand(CustomRoutedCommands.LayerImportFieldLevelXmlSectionLines, layerImportFieldLevelXmlSectionLines_Executed, layerImportFieldLevelXmlSectionLines_CanExecute);
      addCommand(CustomRoutedCommands.LayerImportEzigradeFields, layerImportEzigradeFields_Executed, layerImportEzigradeFields_CanExecute);
      addCommand(CustomRoutedCommands.LayerImportEzigradeGuides, layerImportEzigradeGuides_Executed, layerImportEzigradeGuides_CanExecute);

      // Export
      addCommand(CustomRoutedCommands.LayerExportToCsv, layerExportToCsv_Executed, layerExportToCsv_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportToCsvGrid, layerExportToCsvGrid_Executed, layerExportToCsvGrid_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportToNormalizedTsvGrid, layerExportToNormalizedTsvGrid_Executed, layerExportToNormalizedTsvGrid_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportToJsonGrid, layerExportToJsonGrid_Executed, layerExportToJsonGrid_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportToDxf, layerExportToDxf_Executed, layerExportToDxf_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportToDxfLines, layerExportToDxfLines_Executed, layerExportToDxfLines_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportToLandXml, layerExportToLandXml_Executed, layerExportToLandXml_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportToKml, layerExportToKml_Executed, layerExportToKml_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportToShapefile, layerExportToShapefile_Executed, layerExportToShapefile_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportToVectorShp, layerExportToVectorShp_Executed, layerExportToVectorShp_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportToTordara, layerExportToTordara_Executed, layerExportToTordara_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportToGuidanceLines, layerExportToGuidanceLines_Executed, layerExportToGuidanceLines_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportToRcdAerialImage, layerExportToRcdAerialImage_Executed, layerExportToRcdAerialImage_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportToGs3Rcd, LayerExportToGs3Rcd_Executed, LayerExportToGs3Rcd_CanExecute);
      addCommand(CustomRoutedCommands.LayerExportPolylineToShapefileForTrimble, layerExportPolylineToShapefileForTrimble_Executed, layerExportPolylineToShapefileTrimble_CanExecute);
      addCommand(CustomRoutedCommands.LayerOpenInGoogleEarth, layerOpenInGoogleEarth_Executed, layerOpenInGoogleEarth_CanExecute);
    }
  }
}
