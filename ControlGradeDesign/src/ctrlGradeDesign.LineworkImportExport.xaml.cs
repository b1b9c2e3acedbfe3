/*
 * Exports selected overlay linework to DXF and imports linework from RCD folders, shapefiles and
 * LandXML files into the layer collections of ProjVars. Each feature is a routed-command pair.
 * CanExecute decides availability by comparing the command parameter, by reference, with the
 * ProjVars layer collections. Executed collects the user's choices through dialogs. Export builds
 * a netDxf document directly, while each import wraps its inputs in an action (ImportKml,
 * ImportShapefile or ImportLandXml) run through ActionManager.Execute, and a successful run
 * resynchronises the map with the overlay layer list. Errors are caught per command, shown in a
 * message box and, in most paths, reported to Telemetry.
 */
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using CommonWindows;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using static ControlOverlays.Import;
using ControlOverlays.Models;
using ControlOverlays.SurfaceSweepTool;
using GradeDesignProjectVariables;
using MapLib;
using OxyPlot;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using This = ControlGradeDesign;
using ControlGradeDesign.Windows;
using ControlGradeDesign.HelperCode;
using System.Diagnostics;
using ControlGradeDesign.Actions.Overlays;
using ScriptableActions;
using NGettext.Wpf;
using static NGettext.Wpf.Translation;
using NGettext;
using Ookii.Dialogs.Wpf;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using static CommonLib.HelperCode.Units;
using VectorStructures;
using ControlTordaraLayerBrowser;
using System.Drawing;
using ControlLayerManagement;
using System.Runtime.ConstrainedExecution;
using System.Runtime;
using System.Security;
using ControlGradeDesign;
using CommonLib;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for ctrlGradeDesign.xaml
    /// </summary>
    public partial class ctrlGradeDesign
    {
        /// <summary>
        /// Turns the selected marker, polyline and contour layers into named, coloured 3D point
        /// lists, asks for a target file and writes one DXF with one polyline entity per list plus
        /// the marker entities. If no qualifying layer is selected or the dialog is cancelled,
        /// nothing happens.
        /// </summary>
        private void layerExportToDxfLines_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // CanExecute enables this command only when the parameter is ProjVars.OverlayLayers,
            // so this cast is expected to yield that collection.
            LayerVariablesCollection layerCategory = e.Parameter as LayerVariablesCollection;

            // GetSelected is filtered separately for each category, so a layer matching more than
            // one test, such as a polyline overlay that also implements IExportAsMarkers, lands in
            // more than one list.
            var allSelectedMarkerLayers = layerCategory.GetSelected().Where(l => l is IExportAsMarkers).ToList();
            var allSelectedMarkers = allSelectedMarkerLayers.Select(l => l as IExportAsMarkers).ToList();
            var allSelectedPolylineLayers = layerCategory.GetSelected().Where(l => l is PolylineOverlay).ToList();
            var allSelectedContourLayers = layerCategory.GetSelected().Where(l => l is ContourLinesOverlay).ToList();

            // The order markers, then polylines, then contours decides which layer counts as first
            // when the default file name and the DXF layer name are chosen below.
            var allOverlayVars = allSelectedMarkerLayers.Concat(allSelectedPolylineLayers).Concat(allSelectedContourLayers).ToList();

            if (allOverlayVars.Count() > 0)
            {
                int layersProcessed = 0;

                // Each tuple is (entity name, line colour, vertices with Z) and describes exactly
                // one DXF polyline.
                List<Tuple<string, System.Windows.Media.Color, List<XYZPoint>>> allPolylinesAndContoursToExport =
                    new List<Tuple<string, System.Windows.Media.Color, List<XYZPoint>>>();

                if (allSelectedPolylineLayers.Count > 0)
                {
                    if (allSelectedPolylineLayers.Any())
                    {
                        foreach (var l in allSelectedPolylineLayers)
                        {
                            layersProcessed += 1;
                            PolylineOverlay polys = l as PolylineOverlay;

                            // Every polyline index of the overlay becomes its own entry, and empty
                            // point lists are skipped so no zero-vertex polyline is written.
                            for (int i = 0, c = polys.PolylineIndices.Count; i < c; i++)
                            {
                                var points = polys.GetPolylinePointsWithZ(i).ToList();
                                if (points != null && points.Any())
                                {
                                    string name = "";
                                    // Sweep surface polylines keep their own per-polyline name and
                                    // get a suffix only when the helper decides one is needed.
                                    // Other overlays always get the layer name plus a suffix. Both
                                    // pass i + 1 and a limit of 20 characters, so the third
                                    // polyline (i = 2) gets suffix number 3.
                                    if (polys is SweepSurfaceOverlay)
                                    {
                                        name = FileIoHelpers.RestrictNameLengthAndAddSuffixIfNeeded((polys as SweepSurfaceOverlay).GetPolylineName(i), i + 1, 20);
                                    }
                                    else
                                    {
                                        name = FileIoHelpers.RestrictNameLengthAndAlwaysAddSuffix(polys.DisplayName, i + 1, 20);
                                    }
                                    allPolylinesAndContoursToExport.Add(Tuple.Create(name, polys.LineColor, points));
                                }
                            }
                        }
                    }
                }
                if (allSelectedContourLayers.Count > 0)
                {
                    // create polyline layers from contour paths
                    List<Tuple<string, System.Windows.Media.Color, List<XYZPoint>>> everyContourWithItsProperties = new List<Tuple<string, System.Windows.Media.Color, List<XYZPoint>>>();
                    // Contour paths are 2D, so the elevation stored at the same index in
                    // SimplifiedContourElevations becomes the Z of every vertex of that contour.
                    foreach (LayerVariables l in allSelectedContourLayers)
                    {
                        layersProcessed += 1;
                        ContourLinesOverlay contours = l as ContourLinesOverlay;

                        for (int i = 0, c = contours.ContourLinesCount; i < c; i++)
                        {
                            // With the null-conditional, a null SimplifiedContours gives null
                            // points and the contour is skipped rather than indexed.
                            // ContourLinesCount bounds the index into both the path and elevation
                            // lists.
                            List<System.Windows.Point> points = contours.SimplifiedContours?[i].ToList();
                            if (points != null && points.Count > 0)
                            {
                                double contourElevation = contours.SimplifiedContourElevations[i];
                                // The name is the 1-based index, then the elevation converted from
                                // meters to the chosen length units and rounded to one decimal,
                                // then the unit abbreviation. For example, index 0 at 12.34 m with
                                // meters chosen gives "1 - 12.3" plus the abbreviation. The vertex
                                // Z itself stays in meters, matching the elevation-units comment
                                // written into the file.
                                string polylineDesc = (i + 1).ToString() + " - " + Math.Round(Meters2ChosenLengthUnits(contours.SimplifiedContourElevations[i]), 1).ToString() + CurrentLengthUnitAbbreviation();
                                everyContourWithItsProperties.Add(Tuple.Create(polylineDesc, contours.LineColor,
                                    points.Select(x => new XYZPoint(x.X, x.Y, contourElevation)).ToList()));
                            }
                        }
                    }
                    allPolylinesAndContoursToExport.AddRange(everyContourWithItsProperties);
                }

                // The project file name without extension is the fallback. It is replaced by the
                // layer's display name only when exactly one layer is exported and that name is
                // not empty.
                string defaultFileName = Path.GetFileNameWithoutExtension(ProjVars.Filename);
                if (allOverlayVars.Count() == 1 && !string.IsNullOrEmpty(allOverlayVars.First().DisplayName))
                {
                    defaultFileName = FileIoHelpers.MakeValidFileName(allOverlayVars.First().DisplayName + ".dxf");
                }

                var saveFileDlg = new Microsoft.Win32.SaveFileDialog()
                {
                    FileName = defaultFileName,
                    Filter = "DXF files (*.dxf)|*.dxf|All files (*.*)|*.*",
                    AddExtension = true,
                    FilterIndex = 1,
                    RestoreDirectory = true,
                    OverwritePrompt = true
                };
                // Building, saving and the success prompt all sit inside the try, so any failure
                // there shows the failure message instead of leaving the handler.
                if (saveFileDlg.ShowDialog() == true)
                {
                    try
                    {
                        Telemetry.TrackFunctionUsage("Export", "DXFLines",
                            new string[] { "LayerType", getLayerTypeAsString(layerCategory) });

                        // The document comments record the projection as UTM zone number followed
                        // by the hemisphere value, and state that elevations are in meters.
                        var doc = new netDxf.DxfDocument();
                        doc.Comments.AddRange(new List<string>()
                        {
                            "Created in SOLRORA Design.",
                            "www.solrora.com",
                            "Projection: " + ProjVars.UtmZone.ToString() + ProjVars.UtmNs,
                            "Elevation Units: Meters"
                        });

                        // The DXF layer names cannot have special characters in it, so cannot give polylines a working name.
                        netDxf.Tables.Layer dxfLayer = new netDxf.Tables.Layer(allOverlayVars.First().DisplayName);

                        // Assign the color of the first polyline to the entire layer.
                        if (allPolylinesAndContoursToExport.Any())
                        {
                            // The layer takes the colour of the first list entry, and polylines
                            // are added before contours. Each entity below still carries its own
                            // colour.
                            var firstPolyLine = allPolylinesAndContoursToExport[0];
                            dxfLayer.Color = new netDxf.AciColor(firstPolyLine.Item2.R, firstPolyLine.Item2.G, firstPolyLine.Item2.B);
                        }

                        // All entries become open polylines on the one shared DXF layer, so every
                        // exported overlay ends up on a single layer named after the first
                        // selected layer.
                        foreach (var plinfo in allPolylinesAndContoursToExport)
                        {
                            // Draw each polyline.
                            netDxf.Entities.Polyline polyline = new netDxf.Entities.Polyline
                            {
                                Color = new netDxf.AciColor(plinfo.Item2.R, plinfo.Item2.G, plinfo.Item2.B),
                                IsClosed = false,
                                IsVisible = true,
                                Linetype = new netDxf.Tables.Linetype(plinfo.Item1, plinfo.Item1)
                            };

                            // Each entity's name travels in a linetype whose name and description
                            // are both that name. The entity is then attached to the shared layer.
                            polyline.Layer = dxfLayer;

                            foreach (XYZPoint p in plinfo.Item3)
                            {
                                polyline.Vertexes.Add(new netDxf.Entities.PolylineVertex(p.X, p.Y, p.Z));
                            }

                            doc.AddEntity(polyline);
                        }

                        // Marker layers are converted by WindowExportDxf.getMarkers and added
                        // after all polylines.
                        var markers = WindowExportDxf.getMarkers(allSelectedMarkers);
                        foreach (var markerEntity in markers)
                        {
                            doc.AddEntity(markerEntity);
                        }

                        // Once the file is saved, the prompt repeats the UTM projection and, on
                        // Yes, opens the containing folder by passing its directory path to
                        // Process.Start.
                        doc.Save(saveFileDlg.FileName);
                        string userMessage = Path.GetFileName(saveFileDlg.FileName) + " created." + Environment.NewLine +
                                "Projection = UTM" + ProjVars.UtmZone.ToString() + ProjVars.UtmNs + Environment.NewLine +
                                "Would you like to browse the folder where the export file was saved?";

                        if (MessageBox.Show(_parentWindow, userMessage, "Export to DXF Succeeded", MessageBoxButton.YesNo,
                            MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                        {
                            Process.Start(Path.GetDirectoryName(saveFileDlg.FileName));
                        }
                    }
                    catch (Exception ex)
                    {
                        Telemetry.TrackException(ex, false);
                        MessageBox.Show(_parentWindow, "Export to DXF has failed: " + ex.Message, "Export to DXF", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
        }

        /// <summary>
        /// Disabled in preview mode. Otherwise enabled only for ProjVars.OverlayLayers with at
        /// least one selected polyline, contour or marker layer, the same three categories the
        /// export collects.
        /// </summary>
        private void layerExportToDxfLines_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            if (IsInPreviewMode)
            {
                e.CanExecute = false;
                return;
            }
            var layers = e.Parameter as LayerVariablesCollection;
            bool canExport = false;
            if (ProjVars != null && layers == ProjVars.OverlayLayers)
                canExport = ProjVars.OverlayLayers.GetSelected().Where(l => l is PolylineOverlay || l is ContourLinesOverlay
                                || l is IExportAsMarkers).ToList().Count > 0;
            e.CanExecute = canExport;
        }

        /// <summary>
        /// Maps a collection to a telemetry label by reference comparison. Any collection other
        /// than the region, boundary or overlay collections, for example the elevation layers, is
        /// reported as "Surface".
        /// </summary>
        private string getLayerTypeAsString(LayerVariablesCollection layers)
        {
            string layerType = "Surface";
            if (layers == ProjVars.RegionLayers)
            {
                layerType = LayerType.Region.ToString();
            }
            else if (layers == ProjVars.BoundaryLayers)
            {
                layerType = LayerType.Boundary.ToString();
            }
            else if (layers == ProjVars.OverlayLayers)
            {
                layerType = LayerType.Overlay.ToString();
            }
            return layerType;
        }

        /// <summary>
        /// Asks for the RCD folder, prefilling the last used path when it still exists on disk,
        /// then hands the folder and the target collection to loadRcdCurves.
        /// </summary>
        private void layerImportRcdCurves_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            var browseDialog = new VistaFolderBrowserDialog()
            {
                Description = "Select the John Deere RCD folder to import from." + Environment.NewLine + "This folder must be named 'RCD'.",
                ShowNewFolderButton = false
            };

            if (!string.IsNullOrEmpty(GlobalSettings.LastUsedRcdPath) && Directory.Exists(GlobalSettings.LastUsedRcdPath))
            {
                browseDialog.SelectedPath = GlobalSettings.LastUsedRcdPath;
            }

            if (browseDialog.ShowDialog() != true)
            {
                return;
            }

            // The choice is stored before loading, so the folder is remembered even if the import
            // later fails or is cancelled.
            GlobalSettings.LastUsedRcdPath = browseDialog.SelectedPath;

            // this should work pretty well, worst case scenario is that it would have trouble sending boundaries/regions to overlays (and
            // vice versa) - which is prevented already
            var layers = e.Parameter as LayerVariablesCollection;
            loadRcdCurves(browseDialog.SelectedPath, layers);

            // Usage is tracked whenever the target collection is non-empty after loading, whether
            // or not this import added anything. The label is always Overlay, the only collection
            // CanExecute allows.
            if (layers.Count > 0)
            {
                Telemetry.TrackFunctionUsage("Import", "RcdCurves",
                            new string[] { "LayerType", LayerType.Overlay.ToString() });
            }
        }

        private void layerImportRcdCurves_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            var layers = e.Parameter as LayerVariablesCollection;
            // RCD curves can only be imported into the overlay layers.
            e.CanExecute = ProjVars != null && layers == ProjVars.OverlayLayers;
        }

        /// <summary>
        /// Shows WindowImportCurves modally for the folder. That window leaves a temporary KML in
        /// TempImportKmlFile, which is then inspected and imported through an ImportKml action. The
        /// busy status started here is reset by the final call after the block.
        /// </summary>
        private void loadRcdCurves(string rcdFolder, LayerVariablesCollection layers)
        {
            if (!Directory.Exists(rcdFolder))
            {
                MessageBox.Show(rcdFolder, "Sorry, the path does not exist");
                return;
            }

            // The status is started as determinate and switched to indeterminate straight away.
            BusyIndicationStatus.Start("Processing RCD", indeterminate: false);
            BusyIndicationStatus.IsIndeterminate = true;

            var importRcdCurvesWindow = new WindowImportCurves(rcdFolder, IsInPreviewMode)
            {
                Owner = _parentWindow,
                ShowInTaskbar = true
            };

            importRcdCurvesWindow.ShowDialog();

            // Everything below works on the temporary KML written by the curves window; the file
            // is deleted on every path through this block that does not throw.
            if (!importRcdCurvesWindow.IsCancelled)
            {
                try
                {
                    // The layer type defaults to Boundary and becomes Region or Overlay by
                    // reference equality with the ProjVars collections. From
                    // layerImportRcdCurves_Executed only the overlay collection arrives.
                    var layerType = LayerType.Boundary;

                    if (layers == ProjVars.RegionLayers)
                    {
                        layerType = LayerType.Region;
                    }
                    else if (layers == ProjVars.OverlayLayers)
                    {
                        layerType = LayerType.Overlay;
                    }

                    // A null result from GetKmlInfo is turned into an exception, so the catch
                    // reports it like any other import failure.
                    var spatialFileInfo = GetKmlInfo(importRcdCurvesWindow.TempImportKmlFile);
                    if (spatialFileInfo == null)
                    {
                        throw new Exception("unsupported file format");
                    }

                    bool createSeparateLayerForEachPolygon = false;

                    // The one-layer-per-polygon question is asked only for boundary or region
                    // targets with more than one polygon. No combines them into one layer, and
                    // overlay imports leave the flag false.
                    if (layerType != LayerType.Overlay)
                    {
                        if (spatialFileInfo.PolygonCount > 1)
                        {
                            string message = string.Format("A total of {0} valid polygons were found in your KML file. Would you like to create a separate layer for each one? (If you press 'No' all polygons will be combined in a single layer).", spatialFileInfo.PolygonCount);
                            var createLayerPerPolygon = MessageBox.Show(_parentWindow, message, "Import KML", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                            // Cancel, the zero-polygon return and the UTM zone return each delete
                            // the temporary KML and reset the busy status before leaving.
                            if (createLayerPerPolygon == MessageBoxResult.Cancel)
                            {
                                File.Delete(importRcdCurvesWindow.TempImportKmlFile);
                                BusyIndicationStatus.FinishAndResetCancelled();
                                return;
                            }
                            if (createLayerPerPolygon == MessageBoxResult.Yes)
                            {
                                createSeparateLayerForEachPolygon = true;
                            }
                        }

                    }

                    // do not allow rcd files to be exported as multipath
                    if (layerType == LayerType.Boundary || layerType == LayerType.Region)
                    {
                        // Boundary and region targets need at least one polygon. With zero, a
                        // warning is shown and the import stops.
                        if (spatialFileInfo.PolygonCount < 1)
                        {
                            string message = string.Format("No valid polygons were found in your KML file. Please check it and try again.", spatialFileInfo.PolygonCount);
                            MessageBox.Show(_parentWindow, message, "Import KML", MessageBoxButton.OK, MessageBoxImage.Warning);
                            File.Delete(importRcdCurvesWindow.TempImportKmlFile);
                            BusyIndicationStatus.FinishAndResetCancelled();
                            return;
                        }
                    }

                    // getImportUtmZone picks a zone from those found in the file and returns the
                    // hemisphere through utmNS. Zero or below is treated as no usable zone, and
                    // this method then ends without a message of its own.
                    var utmZone = getImportUtmZone(spatialFileInfo.UtmZones, out string utmNS);
                    if (utmZone <= 0)
                    {
                        File.Delete(importRcdCurvesWindow.TempImportKmlFile);
                        BusyIndicationStatus.FinishAndResetCancelled();
                        return;
                    }
                    var command = new ImportKml(layers, (int)(layerType), importRcdCurvesWindow.TempImportKmlFile, utmZone, utmNS, createSeparateLayerForEachPolygon);
                    // After a successful action, the map is resynchronised against the overlay
                    // layer list whichever collection was the target.
                    if (ActionManager.Execute(command))
                    {
                        synchronizeMapperWithLayerList(ProjVars.OverlayLayers, false);
                    }

                    File.Delete(importRcdCurvesWindow.TempImportKmlFile);
                }
                catch (Exception ex)
                {
                    // This error box is shown without an owner window, unlike the other messages
                    // here.
                    MessageBox.Show("Failed to import paths." + Environment.NewLine + Environment.NewLine + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            // Reached after a cancelled curves window, a completed import or a caught exception,
            // so the busy indicator is reset in each of those cases.
            BusyIndicationStatus.FinishAndResetCancelled();
        }

        /// <summary>
        /// Imports a shapefile into the collection given as parameter, choosing Boundary, Region or
        /// Overlay the same way as the RCD import. No busy indicator is used here, so early returns
        /// have nothing to reset.
        /// </summary>
        private void layerImportShapefile_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDlg = new Microsoft.Win32.OpenFileDialog()
            {
                Filter = "Shapefiles (*.shp)|*.shp|All files (*.*)|*.*",
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
            };

            if (openFileDlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var layers = e.Parameter as LayerVariablesCollection;
                var layerType = LayerType.Boundary;

                if (layers == ProjVars.RegionLayers)
                {
                    layerType = LayerType.Region;
                }
                else if (layers == ProjVars.OverlayLayers)
                {
                    layerType = LayerType.Overlay;
                }

                SpatialFileInfo spatialFileInfo = GetShapefileInfo(openFileDlg.FileName);
                bool createSeparateLayerForEachPolygon = false;

                if (layerType != LayerType.Overlay)
                {
                    // The per-polygon question is also asked when the file has no polygons but
                    // more than one line. In that case the message reports a count of 0.
                    if (spatialFileInfo.PolygonCount > 1 || (spatialFileInfo.PolygonCount == 0 && spatialFileInfo.LineCount > 1))
                    {
                        string message = string.Format("A total of {0} valid polygons were found in your shapefile. Would you like to create a separate layer for each one? (If you press 'No' all polygons will be combined in a single layer).", spatialFileInfo.PolygonCount);
                        var createLayerPerPolygon = MessageBox.Show(_parentWindow, message, "Import Shapefile", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                        if (createLayerPerPolygon == MessageBoxResult.Cancel)
                        {
                            // Cancel ends the command before telemetry or any import.
                            return;
                        }
                        if (createLayerPerPolygon == MessageBoxResult.Yes)
                        {
                            createSeparateLayerForEachPolygon = true;
                        }
                    }

                }

                // do not allow shapefiles to be exported as multipath
                if (layerType == LayerType.Boundary || layerType == LayerType.Region)
                {
                    // Unlike the RCD path, lines alone are enough for boundary and region targets.
                    // Only a file with neither polygons nor lines is refused.
                    if (spatialFileInfo.PolygonCount < 1 && spatialFileInfo.LineCount < 1)
                    {
                        MessageBox.Show(_parentWindow, "No valid polygons were found in your shapefile. Please check it and try again.", "Import Shapefile", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                // A missing zone here produces a translated message, unlike the silent return in
                // the RCD path.
                var utmZone = getImportUtmZone(spatialFileInfo.UtmZones, out string utmNS);
                if (utmZone <= 0)
                {
                    MessageBoxHelper.Show(_("This shapefile doesn't have UTM zone data."), _("Import Shapefile"));
                    return;
                }

                // Usage is recorded only after every check has passed and before the action runs,
                // so it also counts executions that fail afterwards.
                Telemetry.TrackFunctionUsage("Import", "Shapefile",
                        new string[] { "LayerType", layerType.ToString() });

                var command = new ImportShapefile(layers, (int)(layerType), openFileDlg.FileName, utmZone, utmNS, createSeparateLayerForEachPolygon);
                if (ActionManager.Execute(command))
                {
                    synchronizeMapperWithLayerList(ProjVars.OverlayLayers, false);
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex, true);

                string message = string.Format("Shapefile import has failed: {0}", ex.Message);
                MessageBox.Show(_parentWindow, message, "Import Shapefile Failed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Enabled for every collection except the elevation layers.
        /// </summary>
        private void layerImportShapefile_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            var layers = e.Parameter as LayerVariablesCollection;
            e.CanExecute = ProjVars != null && layers != ProjVars.ElevationLayers;   // all category of layers or design surface layers - EXCEPT Elevation Layers
        }

        /// <summary>
        /// Reads the projection from the LandXML file, or asks the user for one when it cannot be
        /// read. It then uses the pixel size of the first elevation layer (or 2 if there are none)
        /// as the Z-axis multiplier and runs ImportLandXml.
        /// </summary>
        private void layerImportLandXml_Executed(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDlg = new Microsoft.Win32.OpenFileDialog()
            {
                Filter = "LandXmlfiles (*.xml)|*.xml|All files (*.*)|*.*",
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
            };

            if (openFileDlg.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var layers = e.Parameter as LayerVariablesCollection;
                // CanExecute enables this command only for the boundary collection, so the type
                // stays Boundary.
                var layerType = LayerType.Boundary;

                if (layers == ProjVars.BoundaryLayers)
                {
                    layerType = LayerType.Boundary;
                }

                // preview projection
                var prevProj = LandXmlSurfacesReader.PreviewProjection(openFileDlg.FileName);

                // when wasn't able to preview it, ask if user wants to select a projection
                if (prevProj == null)
                {
                    var selectProjectionWindow = new WindowSelectProjection(null)
                    {
                        Owner = _parentWindow
                    };
                    // The projection window is preset to the project's UTM zone and hemisphere, so
                    // confirming it unchanged imports in the project projection.
                    selectProjectionWindow.SetProjectionToUtm(ProjVars.UtmZone, ProjVars.UtmNs);
                    selectProjectionWindow.ShowDialog();
                    // Cancelling the projection choice ends the command before any busy status or
                    // import starts.
                    if (selectProjectionWindow.IsCancelled) { return; }
                    prevProj = selectProjectionWindow.GetSelectedProjectionInfo();
                }

                // elevation layer or 2
                double defaultElevationZAxisMultiplier = 2;
                // With no elevation layers, the multiplier stays at 2. Otherwise it is the grid
                // pixel size of the first ElevationLayerVariables in the collection.
                if (ProjVars.ElevationLayers.Any())
                {
                    defaultElevationZAxisMultiplier = ProjVars.ElevationLayers.OfType<ElevationLayerVariables>().First().GridLayer.PixelSize;
                }

                // otherwise let's process
                using (BusyIndicationStatus.Start("Importing LandXml", indeterminate: true))
                {
                    // The busy status is disposed when the using block exits, so it ends before
                    // the catch below shows any error.
                    var command = new ImportLandXml(layers, (int)(layerType), openFileDlg.FileName, prevProj, defaultElevationZAxisMultiplier);
                    if (ActionManager.Execute(command))
                    {
                        synchronizeMapperWithLayerList(ProjVars.OverlayLayers, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex, true);

                string message = string.Format("LandXml import has failed: {0}", ex.Message);
                MessageBox.Show(_parentWindow, message, "Import LandXml Failed", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void layerImportLandXml_CanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            var layers = e.Parameter as LayerVariablesCollection;
            // LandXML import is offered only for the boundary collection.
            e.CanExecute = ProjVars != null && layers == ProjVars.BoundaryLayers;
        }


    }
}
