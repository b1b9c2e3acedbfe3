using AgGateway.ADAPT.ApplicationDataModel.Logistics;
using AgGateway.ADAPT.ApplicationDataModel.Shapes;
using CommonLib;
using CommonLib.ContourLines;
using CommonLib.HelperCode;
using CommonLib.Terrain;
using CommonLib.VectorStructures;
using CommonWindows;
using CommonWindows.HelperCode;
using ControlAccumulatedFlow;
using ControlAspect;
using Controls;
using ControlBulkBalingBackCalculate;
using ControlBulkBalingForward;
using ControlBustGilgais;
using ControlContour;
using ControlCutFillCalculatorV2;
using ControlDepressions;
using ControlDepressionsBreach;
using ControlDepressionsFill;
using ControlDesignSurfaceStats;
using ControlDiagnostics;
using ControlDirectionalDepressions;
using ControlDirectionalSlope;
using ControlExpandLayers;
using ControlFlowPath;
using ControlLandscapeChange;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using ControlLoadTciProject;
using ControlMultiSlice;
using ControlPaddock;
using ControlPaddockBorderCreator;
using ControlTordaraLayerBrowser;
using ControlPlaneOfBestFit;
using ControlPlanetBase;
using ControlPlanetBaseV2;
using ControlPolylineOffset;
using ControlPolylineRemoveKeepBoundary;
using ControlPolylineToMarkers;
using ControlPolylineToPolygon;
using ControlRegionBlending;
using ControlRegionSelection;
using ControlRegionSplit;
using ControlRollFront;
using ControlScourChecking;
using ControlSessions;
using ControlSimpleSessionData;
using ControlSlope;
using ControlSurfaceAreaVolumeCurve;
using ControlTransformSurface;
using ControlWarpSurface;
using ControlWatersheds;
using ControlWetLineApp;
using ControlWetnessIndex;
using ControlWettingFront;
using ControlWheelTrackDesigner;
using ControlWorkOrder;
using GradeDesignProjectVariables;
using GradeDesignWater;
using MapperToolbox;
using GlobalLib;
using GlobalLib.HelperCode;
using Mapper.HelperCode;
using Mapper;
using MapperDraw;
using MapLib;
using MapLib.HelperCode;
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
using ControlGradeDesign.HelperCode;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign
{
  public partial class ctrlGradeDesign : NotifyableUserControl
  {
    private void loadGlobalMeasurementSettings()
    {
      var commonAppDataLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLRORA", "SOLRORA Design");
      var legacyFile = Path.Combine(commonAppDataLocation, "Units.xml");
      var newFile = Path.Combine(GlobalProperties.Instance.GlobalSettingsPath, "Units.xml");
      try
      {
        //if we don't have a new file, but we have an old file, copy the old file to the new location

        if (!File.Exists(newFile) && File.Exists(legacyFile))
        {
          // File.Copy throws when the settings folder does not exist; this method never creates
          // it, so the catch block below handles that case.
          File.Copy(legacyFile, newFile);
        }

        if (File.Exists(newFile))
        {
          using (var reader = new StreamReader(newFile))
          {
            var serializer = new XmlSerializer(typeof(UnitsSettings));
            // A file that parses but does not yield UnitsSettings leaves the current unit settings
            // unchanged.
            if (serializer.Deserialize(reader) is UnitsSettings measurements)
            {
              MeasurementSettings.Instance.AreaType = measurements.AreaType;
              MeasurementSettings.Instance.IrrigationVolumeType = measurements.IrrigationVolumeType;              
              MeasurementSettings.Instance.LengthType = measurements.LengthType;
              MeasurementSettings.Instance.SolidVolumeType = measurements.VolumeType;
              MeasurementSettings.Instance.WaterDepthType = measurements.WaterDepthType;
            }
          }
        }
      }
      catch (Exception ex)
      {
        Telemetry.TrackException(ex);
        // No settings are changed when reading fails, so whatever values MeasurementSettings
        // already holds stay in use.
        MessageBox.Show("Error reading units settings:  " + ex.Message + "\nAll unit settings will be restored to their defaults");
        // Re-reading the file for telemetry may fail too, for example when it is the file itself
        // that is missing or locked, so any error here is ignored.
        try
        {
          Telemetry.TrackTrace("Invalid Unit Settings file", SeverityLevel.Verbose, new string[] { "File", File.ReadAllText(newFile) });
        }
        catch { }
      }
    }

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
        // StreamWriter overwrites any existing file; the settings folder is not created here,
        // unlike in saveGlobalColorSchemeSettings.
        using (TextWriter writer = new StreamWriter(filePath))
        {
          serializer.Serialize(writer, measurements);
        }
      }
      catch (UnauthorizedAccessException unaEx)
      {
        Telemetry.TrackException(unaEx);
        MessageBoxHelper.Show(
        _("There was an error saving setting file.") + Environment.NewLine +
        _("Try updating the directory's write permissions.") + Environment.NewLine +
        commonAppDataLocation + Environment.NewLine + Environment.NewLine + unaEx.Message,
          _("Permissions Denied"), MessageBoxButton.OK);
      }
      catch (Exception ex)
      {
        Telemetry.TrackException(ex, false);
        MessageBox.Show(this._parentWindow, "Error saving units settings:  " + ex.Message);
      }
    }

    public static void loadGlobalColorSchemeSettings(string filePath = "")
    {
      var commonAppDataLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SOLRORA", "SOLRORA Design");
      var destPath = string.Empty;
      // A null or empty filePath means the global settings folder is used; otherwise the file is
      // read from the given folder, and the legacy file is still copied into that folder when it
      // is missing there.
      if (string.IsNullOrEmpty(filePath))
      {
        destPath = GlobalProperties.Instance.GlobalSettingsPath;
      }
      else
      {
        destPath = filePath;
      }
      var legacyFile = Path.Combine(commonAppDataLocation, COLORSCHEMESETTINGFILE);
      var newFile = Path.Combine(destPath, COLORSCHEMESETTINGFILE);
      try
      {
        //if we don't have a new file, but we have an old file, copy the old file to the new location
        if (!File.Exists(newFile) && File.Exists(legacyFile))
        {
          File.Copy(legacyFile, newFile);
        }

        if (File.Exists(newFile))
        {
          using (var reader = new StreamReader(newFile))
          {
            var serializer = new XmlSerializer(typeof(ColorSettings));
            if (serializer.Deserialize(reader) is ColorSettings colors)
            {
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
        Telemetry.TrackException(ex, false);
        MessageBox.Show("Error reading color settings:  " + ex.Message);
      }
    }

    public static void saveGlobalColorSchemeSettings(string filePath = "")
    {
      var commonAppDataLocation = string.Empty;
      if (string.IsNullOrEmpty(filePath))
      {
        commonAppDataLocation = GlobalProperties.Instance.GlobalSettingsPath;
        // The folder is only created for the default location; a caller that passes a folder must
        // make sure it exists.
        if (!Directory.Exists(commonAppDataLocation))
        {
          Directory.CreateDirectory(commonAppDataLocation);
        }
      }
      else
      {
        commonAppDataLocation = filePath;
      }
      var filePathInCommon = Path.Combine(commonAppDataLocation, COLORSCHEMESETTINGFILE);
      var serializer = new XmlSerializer(typeof(ColorSettings));
      // The settings object is built outside the try block, so an exception thrown while reading
      // ColorSchemeSettings is not caught here.
      var settings = new ColorSettings
      {
        CutFillColor = ColorSchemeSettings.Instance.CutFillColorScheme,
        SurfaceColorSchemeV2 = ColorSchemeSettings.Instance.SurfaceColorSchemeV2,
        ZeroCutFillRange = ColorSchemeSettings.Instance.ZeroCutFillRange,
        RegionLineColor = ColorSchemeSettings.Instance.RegionLineColor
      };
      try
      {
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

    private void setLocationView(Point location)
    {
      stackPanelMapperCursor.Visibility = Visibility.Visible;

      //Gets locations in UTM or LatLon depending on config setting.
      //This information will be sent to the TabPanel to be displayed in the cursor position textbox
      if (ShowCoordsAsUtm)
      {
        // The property setter is used instead of the backing field so that bound views are
        // notified.
        CursorLocation = location; //we have to set the value this way so that a property notification occurs. 
      }
      //Need to check whether we have valid UTM coordinate system being used
      else if (ProjVars.UtmZone > 0)
      {
        // The zone number and the hemisphere value are joined into one argument for the
        // conversion.
        var latLon = CoordsConvert.ConvertUtmToLl(location, ProjVars.UtmZone + ProjVars.UtmNs);
        CursorLocation = latLon;//we have to set the value this way so that a property notification occurs. 
      }
      else
      {
        // A zone of zero or less means no usable UTM system, so 0,0 is shown in place of a lat/lon
        // that cannot be computed.
        CursorLocation = new Point(0.0, 0.0); //since we don't have a valid UTM coordinate system, set it to empty
      }
      var elevValue = getTopMostElevationValueAtLocation(location);
      // The tuple holds an empty layer name when no layer has data at the point, and the list is
      // then set to null rather than to an empty list.
      if (elevValue.Item1.Length > 0)
      {
        ListOfLayerCursorValues = new List<Tuple<string, string>> { elevValue };
      }
      else
      {
        ListOfLayerCursorValues = null;
      }
    }


    private Tuple<string, string> getTopMostElevationValueAtLocation(Point utmLocation)
    {
      var theValue = string.Empty;
      var layerName = string.Empty;
      // Only active elevation layers are checked, in the order ProjVars.ElevationLayers holds
      // them; the first one whose envelope contains the point and whose cell is not the null value
      // wins, so list order decides which layer is "topmost".
      foreach (var layer in ProjVars.ElevationLayers.Where(l => l.IsActive).Cast<ElevationLayerVariables>())
      {
        var projWindow = layer.GridLayer.Envelope;
        // The envelope test is inclusive on all four edges, so a point lying exactly on the right
        // or top boundary still counts as inside the layer.
        if (utmLocation.X >= projWindow.X && utmLocation.X <= projWindow.X + projWindow.Width &&
            utmLocation.Y >= projWindow.Y && utmLocation.Y <= projWindow.Y + projWindow.Height)
        {
          //we found the layer that the cursor is in. Now get the value that is there
          var rasterValue = RasterMorphs.GetRasterValue(layer.GridLayer.Grid, projWindow, layer.GridLayer.NullValue, utmLocation.X, utmLocation.Y);
          // A cell holding the layer's null value is treated as no data, so the search moves on to
          // the next layer beneath instead of reporting it.
          if (rasterValue != layer.GridLayer.NullValue)
          {
            layerName = layer.DisplayName;
            switch (layer.SurfaceType)
            {
              // Wheel track layers still report their layer name, but with an empty value string.
              case SurfaceType.WheelTrack:
                theValue = string.Empty;
                break;
              case SurfaceType.Zones:
                theValue = "Zone " + rasterValue;
                break;
              case SurfaceType.Multislices:
                theValue = string.Format("{0:N3}", rasterValue);
                break;
              case SurfaceType.Aspect:
                theValue = rasterValue.ToString("F0") + "°";
                break;
              case SurfaceType.Percent:
                theValue = string.Format("{0:N3}%", rasterValue);
                break;
              case SurfaceType.Generic:
                // Generic layers with no units set are treated as metres and converted to the
                // chosen length unit; for example 1.2345 m becomes 1.23 in metres, and midpoint
                // rounding goes away from zero, so 0.125 becomes 0.13.
                if (string.IsNullOrEmpty(layer.DataUnits) || layer.DataUnits == "METERS")
                {
                  theValue = Math.Round(Units.Meters2ChosenLengthUnits(rasterValue), 2, MidpointRounding.AwayFromZero) + Units.CurrentLengthUnitAbbreviation();
                }
                else if (layer.DataUnits == "SQUAREMETERS")
                {
                  theValue = Math.Round(Units.SquareMeters2ChosenAreaUnits(rasterValue), 2, MidpointRounding.AwayFromZero) + Units.CurrentAreaUnitAbbreviation();
                }
                else
                {
                  // Any other unit name is shown as it is, after the value, with no conversion.
                  theValue = Math.Round(rasterValue, 2, MidpointRounding.AwayFromZero) + " " + layer.DataUnits;
                }
                break;
              case SurfaceType.Volumes:
                // Volumes are shown with N0, so they appear as whole numbers with group
                // separators, for example 12,346 for 12345.6.
                theValue = string.Format("{0:N0}{1}", Units.CubicMeters2ChosenVolumeUnits(rasterValue), Units.CurrentSolidVolumeUnitAbbreviation());
                break;
              default:
                theValue = Math.Round(Units.Meters2ChosenLengthUnits(rasterValue), 2, MidpointRounding.AwayFromZero) + Units.CurrentLengthUnitAbbreviation();
                break;
            }
            //now we know the value, and we can break this foreach loop
            break;
          }
        }
      }
      var retVal = Tuple.Create<string, string>(layerName, theValue);
      return retVal;
    }

    /// <summary>
    /// Both handlers are attached to one binding on this control, so the command runs and is
    /// enabled only when it is routed through this control's element tree.
    /// </summary>
    private void addCommand(ICommand command, ExecutedRoutedEventHandler onExecuted, CanExecuteRoutedEventHandler onCanExecute)
    {
      var cb = new CommandBinding(command);
      cb.Executed += onExecuted;
      cb.CanExecute += onCanExecute;
      this.CommandBindings.Add(cb);
    }
  }
}
