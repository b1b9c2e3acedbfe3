/*
 * Handles the routed commands that bring layer data into the project from external files: KML/KMZ,
 * Trimble Multiplane text, DXF linework, FieldLevel XML, Ezigrade, CSV and PCTXYZ. Most Executed
 * handlers follow the same path: pick a file, map the target collection to a LayerType, optionally
 * inspect the file and ask the user questions, resolve a UTM zone, then run an import action
 * through ActionManager and resync the mapper on success. The Ezigrade handlers instead read the
 * file themselves and hand the loaded layers to an ImportLayers action. Each CanExecute companion
 * requires a loaded ProjVars and limits which collection the command serves. Failures go to
 * Telemetry and to a message box owned by _parentWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Xml;
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using CommonWindows;
using CommonWindows.HelperCode;
using ControlFlowPath;
using ControlGradeDesign.Actions.Layers;
using ControlGradeDesign.Actions.Overlays;
using ControlGradeDesign.HelperCode;
using ControlGradeDesign.Windows;
using ControlLayerManagement.Models;
using ControlMultiSlice;
using ControlOverlays;
using static ControlOverlays.Import;
using ControlOverlays.Models;
using ControlRegionSelection;
using DotSpatial.Projections;
using GradeDesignProjectVariables;
using LASzip.Net;
using MapperToolbar;
using Messaging;
using netDxf;
using netDxf.Entities;
using Ookii.Dialogs.Wpf;
using OxyPlot;
using ScriptableActions;
using TrimbleDotGpsLib;
using TwoDTree;
using VectorStructures;

namespace ControlGradeDesign
{
    /// <summary>
    ///     Interaction logic for ctrlGradeDesign.xaml
    /// </summary>
    public partial class ctrlGradeDesign : NotifyableUserControl
    {
        /// <summary>
        /// Reads a summary of the KML/KMZ before changing anything, so it can ask about splitting
        /// and reject boundary or region imports that contain no polygons. The geometry itself is
        /// read later by the ImportKml action run through ActionManager.
        /// </summary>
        private void layerImportKml_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // FilterIndex is 1-based, so 1 preselects the Kml entry. Multiselect is left at its
            // default, so only one file can be picked.
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
                                 {
                                     Filter =
                                         "Kml files (*.kml)|*.kml|Kmz files (*.kmz)|*.kmz|All files (*.*)|*.*",
                                     AddExtension = true,
                                     FilterIndex = 1,
                                     RestoreDirectory = true
                                 };

            // ShowDialog returns bool?, so comparing with true treats both false and null as a
            // cancel: nothing is imported and no telemetry is recorded.
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // The target collection is the command parameter, compared by reference against
                // the project's collections. RegionLayers maps to Region, OverlayLayers to
                // Overlay, and anything else, including null when the parameter is not a
                // LayerVariablesCollection, stays Boundary.
                LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
                LayerType                layerType    = LayerType.Boundary;
                if (layerVarsCol == ProjVars.RegionLayers)
                {
                    layerType = LayerType.Region;
                }
                else if (layerVarsCol == ProjVars.OverlayLayers)
                {
                    layerType = LayerType.Overlay;
                }

                // The summary supplies PolygonCount and UtmZones. A null result means the format
                // was not recognised; throwing turns that into a failure dialog that shows the
                // message text.
                SpatialFileInfo kmlInfo = ControlOverlays.Import.GetKmlInfo(openFileDialog.FileName);
                if (kmlInfo == null)
                {
                    throw new ExceptionTelemetryIgnored("Unsupported file format");
                }

                // The split question is asked only for boundary or region targets with more than
                // one polygon. Example: 4 polygons into RegionLayers asks; Yes sets splitPolygons,
                // No combines them into one layer, and Cancel ends before any import. Overlays
                // never split.
                bool splitPolygons = false;
                if (layerType != LayerType.Overlay && kmlInfo.PolygonCount > 1)
                {
                    string message = $@"A total of {kmlInfo.PolygonCount} valid polygons were found in your KML file. Would you like to create a separate layer for each one? (If you press 'No' all polygons will be combined in a single layer).";
                    var    result  = MessageBox.Show(
                                                     _parentWindow,
                                                     message,
                                                     "Import KML",
                                                     MessageBoxButton.YesNoCancel,
                                                     MessageBoxImage.Question);

                    if (result == MessageBoxResult.Cancel)
                    {
                        return;
                    }

                    if (result == MessageBoxResult.Yes)
                    {
                        splitPolygons = true;
                    }
                }

                // The split prompt is skipped when the count is 1 or less, so a zero-polygon file
                // reaches this check. Overlays bypass it and go on to the import even with
                // PolygonCount 0.
                if (layerType == LayerType.Boundary ||
                    layerType == LayerType.Region)
                {
                    if (kmlInfo.PolygonCount < 1)
                    {
                        string message = $@"No valid polygons were found in your KML file. Please check it and try again.";
                        MessageBox.Show(
                                        _parentWindow,
                                        message,
                                        "Import KML",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Warning);
                        return;
                    }
                }

                string utmZoneString;
                // The helper chooses a zone from the zones found in the file and also returns a
                // zone string through the out parameter. A result of zero or less ends the import
                // here without any message from this method.
                int    importUtmZone = getImportUtmZone(kmlInfo.UtmZones, out utmZoneString);
                if (importUtmZone <= 0)
                {
                    return;
                }

                // Usage is recorded only after every prompt has been passed, so abandoned imports
                // are not counted.
                Telemetry.TrackFunctionUsage("Import", "Kml", "LayerType", layerType.ToString());
                // The layer type is passed as the enum's int value, and the zone comes from the
                // file rather than from the project.
                var importKmlAction = new ImportKml(
                                                    layerVarsCol,
                                                    (int) layerType,
                                                    openFileDialog.FileName,
                                                    importUtmZone,
                                                    utmZoneString,
                                                    splitPolygons);

                // Execute reports whether the action ran. The mapper is resynced only on true, and
                // always against OverlayLayers, whichever collection the import targeted.
                if (ActionManager.Execute(importKmlAction))
                {
                    synchronizeMapperWithLayerList(
                                                   ProjVars.OverlayLayers);
                }
            }
            catch (Exception ex) when (ex is XmlException || ex is InvalidOperationException)
            {
                // Only XmlException and InvalidOperationException reach this branch, through the
                // exception filter. They are reported as a malformed file, with true passed to
                // TrackException and the file name logged. Every other exception falls through to
                // the generic catch below.
                Telemetry.TrackException(ex, true);
                Telemetry.Info($"KML Import failed: Filename = {openFileDialog.FileName}", null);
                MessageBox.Show(
                                _parentWindow,
                                $"KML import has failed: It looks like the file itself is invalid. Are you sure it's a valid KML/KMZ?\n\n\"{ex.Message}\"",
                                "Import KML",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Catches everything else, including the "Unsupported file format" thrown above,
                // and shows the exception message.
                Telemetry.TrackException(ex);
                string message = $@"KML import has failed: {ex.Message}";
                MessageBox.Show(
                                _parentWindow,
                                message,
                                "Import KML",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Enabled whenever a project is loaded and the target is not the elevation collection. A
        /// null parameter passes as well, because null is not ElevationLayers. A null ProjVars
        /// short-circuits before any collection is read.
        /// </summary>
        private void layerImportKml_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
            e.CanExecute = ProjVars != null && layerVarsCol != ProjVars.ElevationLayers;
        }

        /// <summary>
        /// Does no file inspection and asks no questions. The Multiplane text is parsed entirely
        /// inside ImportMultiplaneBoundary.
        /// </summary>
        private void layerImportMultiplaneBoundary_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
                                 {
                                     Filter = "Trimble Multiplane text files (*.txt)|*.txt|All files (*.*)|*.*",
                                     AddExtension = true,
                                     FilterIndex = 1,
                                     RestoreDirectory = true
                                 };

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
                LayerType                layerType    = LayerType.Boundary;
                if (layerVarsCol == ProjVars.RegionLayers)
                {
                    layerType = LayerType.Region;
                }
                else if (layerVarsCol == ProjVars.OverlayLayers)
                {
                    layerType = LayerType.Overlay;
                }

                // The zone and hemisphere come from the project settings (UtmZone, UtmNs), not
                // from the file, so getImportUtmZone is not involved here.
                Telemetry.TrackFunctionUsage("Import", "Trimble Multiplane", "LayerType", layerType.ToString());
                var importMultiplaneAction = new ImportMultiplaneBoundary(
                                                                          layerVarsCol,
                                                                          (int) layerType,
                                                                          openFileDialog.FileName,
                                                                          ProjVars.UtmZone,
                                                                          ProjVars.UtmNs);
                // As with KML, the mapper is resynced against OverlayLayers only when the action
                // reports that it ran.
                if (ActionManager.Execute(importMultiplaneAction))
                {
                    synchronizeMapperWithLayerList(
                                                   ProjVars.OverlayLayers);
                }
            }
            catch (Exception ex)
            {
                // Every exception from the action, including parse failures, lands here and is
                // shown with its message.
                Telemetry.TrackException(ex);
                string message = $"KML import has failed: {ex.Message} \n\n Please check your file again.";
                MessageBox.Show(
                                _parentWindow,
                                message,
                                "Import KML",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The same gate as KML: any loaded-project target except the elevation collection.
        /// </summary>
        private void layerImportMultiplaneBoundary_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
            e.CanExecute = ProjVars != null && layerVarsCol != ProjVars.ElevationLayers;
        }

        /// <summary>
        /// DXF has no built-in coordinate system, so the user picks a projection before the file is
        /// read. Open polylines can also be offered for closing into polygons, and both choices are
        /// passed to the ImportDxfLinework action.
        /// </summary>
        private void layerImportDxfLinework_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
                                 {
                                     Filter = "DXF linework files (*.dxf)|*.dxf|All files (*.*)|*.*",
                                     AddExtension = true,
                                     FilterIndex = 1,
                                     RestoreDirectory = true
                                 };

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            // The dialog starts preset to the project's UTM zone and hemisphere. It runs before
            // the try block, so cancelling it returns without reading the file, and exceptions
            // raised by the dialog are not handled by the catch below.
            WindowSelectProjection selectProjection = new WindowSelectProjection();
            selectProjection.SetProjectionToUtm(ProjVars.UtmZone, ProjVars.UtmNs);
            selectProjection.ShowDialog();
            if (selectProjection.IsCancelled)
            {
                return;
            }
            // A dialog that closes without a selection also ends the command quietly.
            ProjectionInfo selectedProjection = selectProjection.GetSelectedProjectionInfo();
            if (selectedProjection == null)
            {
                return;
            }

            try
            {
                LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
                LayerType                layerType    = LayerType.Boundary;
                if (layerVarsCol == ProjVars.RegionLayers)
                {
                    layerType = LayerType.Region;
                }
                else if (layerVarsCol == ProjVars.OverlayLayers)
                {
                    layerType = LayerType.Overlay;
                }

                Telemetry.TrackFunctionUsage("Import", "DXFLinework", "LayerType", layerType.ToString());

                // The summary supplies PolygonCount, PolyLineCount and UtmZones. A null result is
                // turned into an exception so that the catch below reports it.
                SpatialFileInfo dxfInfo = ControlOverlays.Import.GetDxfInfo(openFileDialog.FileName);
                if (dxfInfo == null)
                {
                    throw new Exception("unsupported file format");
                }

                bool splitPolygons = false;
                bool convertLines  = false;
                // Only Yes sets convertLines. Unlike the split prompt that follows, both No and
                // Cancel leave it false and the import carries on.
                if (layerType != LayerType.Overlay && dxfInfo.PolyLineCount > 0)
                {
                    string message = $@"One or more polylines were found in your DXF file. Would you like to attempt to close these and import them as polygons?";
                    if (MessageBox.Show(
                                        _parentWindow,
                                        message,
                                        "Import DXF linework",
                                        MessageBoxButton.YesNoCancel,
                                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        convertLines = true;
                    }
                }

                // Converted polylines count as potential polygons. Example: 2 polygons and 3
                // polylines give 5 when conversion was accepted, and 2 when it was declined.
                var potentialPolygonCount = (dxfInfo.PolygonCount + (convertLines ? dxfInfo.PolyLineCount : 0));
                // Unlike KML, this split question is also asked for overlay targets whenever more
                // than one potential polygon exists.
                if (potentialPolygonCount > 1)
                {
                    string message = $@"A total of {potentialPolygonCount} potential polygons were found in your DXF file. Would you like to create a separate layer for each one? (If you press 'No' all polygons will be combined in a single layer).";
                    var    result  = MessageBox.Show(
                                                     _parentWindow,
                                                     message,
                                                     "Import DXF linework",
                                                     MessageBoxButton.YesNoCancel,
                                                     MessageBoxImage.Question);

                    if (result == MessageBoxResult.Cancel)
                    {
                        return;
                    }

                    if (result == MessageBoxResult.Yes)
                    {
                        splitPolygons = true;
                    }
                }

                // A polyline-only file whose conversion was declined has a count of 0, so boundary
                // and region imports stop here with a warning. Overlays continue.
                if (layerType == LayerType.Boundary ||
                    layerType == LayerType.Region)
                {
                    if (potentialPolygonCount < 1)
                    {
                        string message = $@"No valid polygons were found in your DXF file. Please check it and try again.";
                        MessageBox.Show(
                                        _parentWindow,
                                        message,
                                        "Import DXF linework",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Warning);
                        return;
                    }
                }

                string utmZoneString;
                // Resolves the zone the same way as the KML import; zero or less ends the command
                // without a message from this method.
                int    importUtmZone = getImportUtmZone(dxfInfo.UtmZones, out utmZoneString);
                if (importUtmZone <= 0)
                {
                    return;
                }

                // The busy indicator is disposed when the using block exits, whether the action
                // finishes or throws.
                using (BusyIndicationStatus.Start("Importing DXF"))
                {
                    // This action takes the LayerType enum itself, along with both the chosen
                    // projection and the resolved zone.
                    var importDxfLinework =
                        new ImportDxfLinework(
                                              layerVarsCol,
                                              layerType,
                                              openFileDialog.FileName,
                                              selectedProjection,
                                              importUtmZone,
                                              utmZoneString,
                                              splitPolygons,
                                              convertLines);
                    // The result of Execute is not checked, and the mapper is not resynced after
                    // this import.
                    ActionManager.Execute(
                                          importDxfLinework);
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                string message = $@"DXF linework import has failed: {ex.Message}";
                MessageBox.Show(
                                _parentWindow,
                                message,
                                "Import DXF linework",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The same gate as KML and Multiplane boundaries.
        /// </summary>
        private void layerImportDxfLinework_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
            e.CanExecute = ProjVars != null && layerVarsCol != ProjVars.ElevationLayers;
        }

        /// <summary>
        /// Section lines always become overlays. The file is parsed inside the action using the
        /// project's UTM zone and hemisphere.
        /// </summary>
        private void layerImportFieldLevelXmlSectionLines_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
                                 {
                                     Filter = "FieldLevel.xml files (*.xml)|*.xml|All files (*.*)|*.*",
                                     AddExtension = true,
                                     FilterIndex = 1,
                                     RestoreDirectory = true
                                 };

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
                // The type is fixed at Overlay, matching CanExecute, which allows only the overlay
                // collection.
                LayerType                layerType    = LayerType.Overlay;

                Telemetry.TrackFunctionUsage("Import", "FieldLevelXml", "LayerType", layerType.ToString());

                var importFieldLevelXmlSectionLines =
                    new ImportFieldLevelXmlSectionLines(
                                                        layerVarsCol,
                                                        (int) layerType,
                                                        openFileDialog.FileName,
                                                        ProjVars.UtmZone,
                                                        ProjVars.UtmNs);
                if (ActionManager.Execute(importFieldLevelXmlSectionLines))
                {
                    synchronizeMapperWithLayerList(
                                                   ProjVars.OverlayLayers);
                }
            }
            catch (Exception ex)
            {
                // The second argument is true only for XmlException, matching the KML handler,
                // which passes true for its malformed-file exceptions.
                Telemetry.TrackException(ex, ex is XmlException);
                string message = $@"FieldLevel XML section lines import has failed: {ex.Message}";
                MessageBox.Show(
                                _parentWindow,
                                message,
                                "Import FieldLevel XML section lines",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Enabled only when the target is the overlay collection of a loaded project.
        /// </summary>
        private void layerImportFieldLevelXmlSectionLines_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
            e.CanExecute = ProjVars != null && layerVarsCol == ProjVars.OverlayLayers;
        }

        /// <summary>
        /// The Ezigrade file is loaded here rather than inside an action. Only region (field)
        /// layers are kept, and they are added through an ImportLayers action.
        /// </summary>
        private void layerImportEzigradeFields_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
                                 {
                                     Filter = "Ezigrade files (*.ezigrade)|*.ezigrade|All files (*.*)|*.*",
                                     AddExtension = true,
                                     FilterIndex = 1,
                                     RestoreDirectory = true
                                 };

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;

                // Setting the owner keeps the projection dialog modal over the parent window.
                WindowSelectProjection selectProjection = new WindowSelectProjection
                                                          {
                                                              Owner = _parentWindow
                                                          };

                selectProjection.SetProjectionToUtm(ProjVars.UtmZone, ProjVars.UtmNs);
                selectProjection.ShowDialog();
                if (selectProjection.IsCancelled)
                {
                    // The cancel path calls FinishAndResetCancelled on the busy status before
                    // returning; the projection dialog here sits inside the try, unlike the DXF
                    // one.
                    BusyIndicationStatus.FinishAndResetCancelled();
                    return;
                }

                ProjectionInfo selectedProjection = selectProjection.GetSelectedProjectionInfo();

                // The reader is given the project's UTM zone before loading, and then the
                // projection the user chose.
                var ezigradeReader = new EzigradeReader();
                ezigradeReader.SetUtmZone(ProjVars.UtmZone, ProjVars.UtmNs);
                List<LayerVariables> layers = ezigradeReader.LoadLayers(openFileDialog.FileName, selectedProjection, double.NaN);
                // Everything except RegionLayerVariables is discarded. An empty result shows a
                // notice and returns before any action runs or any telemetry is recorded.
                layers = layers.Where(L => L is RegionLayerVariables).ToList();
                if (!layers.Any())
                {
                    MessageBox.Show(
                                    _parentWindow,
                                    "No fields in selected Ezigrade file",
                                    "Ezigrade Import",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                Telemetry.TrackFunctionUsage("Import", "Ezigrade", "LayerType", LayerType.Region.ToString());

                // ImportLayers receives the whole project and the filtered list. On success, the
                // region collection is resynced with the mapper.
                var importFieldsAction = new ImportLayers(ProjVars, layers);
                if (ActionManager.Execute(importFieldsAction))
                {
                    synchronizeMapperWithLayerList(
                                                   ProjVars.RegionLayers);
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                string message = $@"Ezigrade import has failed: {ex.Message}";
                MessageBox.Show(
                                _parentWindow,
                                message,
                                "Ezigrade Import",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Enabled only when the target is the region collection of a loaded project.
        /// </summary>
        private void layerImportEzigradeFields_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
            e.CanExecute = ProjVars != null && layerVarsCol == ProjVars.RegionLayers;
        }

        /// <summary>
        /// This is async void because it is an event handler. Because the import is awaited inside
        /// the try, exceptions from the returned task are still caught below.
        /// </summary>
        private async void layerImportCsv_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
                                 {
                                     Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                                     AddExtension = true,
                                     FilterIndex = 1,
                                     RestoreDirectory = true
                                 };

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
                // The layer type here feeds only the telemetry call; the collection itself is what
                // is passed to the import.
                LayerType                layerType    = LayerType.Boundary;
                if (layerVarsCol == ProjVars.RegionLayers)
                {
                    layerType = LayerType.Region;
                }
                else if (layerVarsCol == ProjVars.OverlayLayers)
                {
                    layerType = LayerType.Overlay;
                }

                // The options window supplies the CSV type and line width. Closing it without a
                // true result ends the command.
                ImportCsvWindow importCsvWindow = new ImportCsvWindow();
                if (importCsvWindow.ShowDialog() != true)
                {
                    return;
                }

                CsvType csvType = importCsvWindow.CsvType;
                // The width stays 0 unless the type is Polyline and a real-unit width was
                // requested. A Point import, for example, gets 0 even if a width was typed in.
                double  lineWidth = 0;
                if (csvType == CsvType.Polyline && importCsvWindow.UseRealUnitWidth)
                {
                    lineWidth = importCsvWindow.LineWidth;
                }

                Telemetry.TrackFunctionUsage("Import", "CSV", "LayerType", layerType.ToString(), "CSVType",
                                             csvType.ToString());
                // FileNames holds the single chosen file because Multiselect is not enabled. The
                // two boolean arguments are passed through unchanged.
                await importElevationFromCsvAsync(openFileDialog.FileNames.ToList(), csvType, false, true, lineWidth,
                                                  layerVarsCol);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                string message = $@"CSV import has failed: {ex.Message}";
                MessageBox.Show(
                                _parentWindow,
                                message,
                                "Import CSV",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Enabled only when the target is the overlay collection of a loaded project.
        /// </summary>
        private void layerImportCsv_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
            e.CanExecute = ProjVars != null && layerVarsCol == ProjVars.OverlayLayers;
        }

        /// <summary>
        /// Resolves the UTM zone from the file first and then reuses the CSV options window, so the
        /// zone choice comes before the geometry-type choice.
        /// </summary>
        private void layerImportPctxyz_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
                                 {
                                     Filter = "PCTXYZ files (*.pctxyz)|*.pctxyz|All files (*.*)|*.*",
                                     AddExtension = true,
                                     FilterIndex = 1,
                                     RestoreDirectory = true
                                 };

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
                LayerType                layerType    = LayerType.Boundary;
                if (layerVarsCol == ProjVars.RegionLayers)
                {
                    layerType = LayerType.Region;
                }
                else if (layerVarsCol == ProjVars.OverlayLayers)
                {
                    layerType = LayerType.Overlay;
                }

                // Unlike the KML and DXF summaries, this result is used directly, without a null
                // check.
                SpatialFileInfo pctxyzInfo = ControlOverlays.Import.GetPctxyzInfo(openFileDialog.FileName);

                string utmZoneString;
                // A zone of zero or less ends the command before the options window opens.
                int    importUtmZone = getImportUtmZone(pctxyzInfo.UtmZones, out utmZoneString);
                if (importUtmZone <= 0)
                {
                    return;
                }

                // Cancelling the options window ends the command after the zone has been chosen.
                ImportCsvWindow importCsvWindow = new ImportCsvWindow();
                if (importCsvWindow.ShowDialog() != true)
                {
                    return;
                }

                CsvType csvType = importCsvWindow.CsvType;
                double  lineWidth = 0;
                // The same width rule as CSV: nonzero only for Polyline with a real-unit width.
                if (csvType == CsvType.Polyline && importCsvWindow.UseRealUnitWidth)
                {
                    lineWidth = importCsvWindow.LineWidth;
                }

                Telemetry.TrackFunctionUsage("Import", "PCTXYZ", "LayerType", layerType.ToString(), "CSVType",
                                             csvType.ToString());
                // The action receives the resolved zone and zone string together with the CSV type
                // and width.
                var importPctxyzAction = new ImportPctxyz(layerVarsCol,
                                                          (int) layerType,
                                                          openFileDialog.FileName,
                                                          importUtmZone,
                                                          utmZoneString,
                                                          csvType,
                                                          lineWidth);
                // On success, the mapper is resynced against OverlayLayers.
                if (ActionManager.Execute(importPctxyzAction))
                {
                    synchronizeMapperWithLayerList(ProjVars.OverlayLayers);
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                string message = $@"PCTXYZ import has failed: {ex.Message}";
                MessageBox.Show(
                                _parentWindow,
                                message,
                                "Import PCTXYZ",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Enabled only when the target is the overlay collection of a loaded project.
        /// </summary>
        private void layerImportPctxyz_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
            e.CanExecute = ProjVars != null && layerVarsCol == ProjVars.OverlayLayers;
        }

        /// <summary>
        /// Benchmarks are read from a Multiplane text file by the action, using the project's zone
        /// and hemisphere.
        /// </summary>
        private void layerImportMultiplaneBenchmarks_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
                                 {
                                     Filter = "Trimble Multiplane text files (*.txt)|*.txt|All files (*.*)|*.*",
                                     AddExtension = true,
                                     FilterIndex = 1,
                                     RestoreDirectory = true
                                 };

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                // Given the overlay-only CanExecute, this chain normally resolves to Overlay when
                // the command is invoked through an enabled source.
                LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
                LayerType                layerType    = LayerType.Boundary;
                if (layerVarsCol == ProjVars.RegionLayers)
                {
                    layerType = LayerType.Region;
                }
                else if (layerVarsCol == ProjVars.OverlayLayers)
                {
                    layerType = LayerType.Overlay;
                }

                Telemetry.TrackFunctionUsage("Import", "TrimbleMultiplaneBenchmarks", "LayerType", layerType.ToString());
                var action = new ImportMultiplaneBenchmarks(layerVarsCol,
                                                            (int) layerType,
                                                            openFileDialog.FileName,
                                                            ProjVars.UtmZone,
                                                            ProjVars.UtmNs);
                // The mapper is resynced only when the action reports that it ran.
                if (ActionManager.Execute(action))
                {
                    synchronizeMapperWithLayerList(ProjVars.OverlayLayers);
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                string message = $@"Trimble Multiplane import has failed: {ex.Message}";
                MessageBox.Show(
                                _parentWindow,
                                message,
                                "Import Multiplane",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Enabled only when the target is the overlay collection of a loaded project.
        /// </summary>
        private void layerImportMultiplaneBenchmarks_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
            e.CanExecute = ProjVars != null && layerVarsCol == ProjVars.OverlayLayers;
        }

        /// <summary>
        /// Loads the Ezigrade file here, keeps guide linework and points, and optionally merges the
        /// polylines before adding them through ImportLayers.
        /// </summary>
        private void layerImportEzigradeGuides_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
                                 {
                                     Filter = "Ezigrade files (*.ezigrade)|*.ezigrade|All files (*.*)|*.*",
                                     AddExtension = true,
                                     FilterIndex = 1,
                                     RestoreDirectory = true
                                 };

            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;

                WindowSelectProjection selectProjection = new WindowSelectProjection
                                                          {
                                                              Owner = _parentWindow
                                                          };

                selectProjection.SetProjectionToUtm(ProjVars.UtmZone, ProjVars.UtmNs);
                selectProjection.ShowDialog();
                if (selectProjection.IsCancelled)
                {
                    // As in the fields import, cancelling the projection dialog resets the busy
                    // status before returning.
                    BusyIndicationStatus.FinishAndResetCancelled();
                    return;
                }

                ProjectionInfo selectedProjection = selectProjection.GetSelectedProjectionInfo();

                var ezigradeReader = new EzigradeReader();
                ezigradeReader.SetUtmZone(ProjVars.UtmZone, ProjVars.UtmNs);
                List<LayerVariables> layers = ezigradeReader.LoadLayers(openFileDialog.FileName, selectedProjection, double.NaN);
                // Only PolylineOverlay and PointOverlay layers are kept; every other layer type in
                // the file is dropped.
                layers = layers.Where(L => L is PolylineOverlay || L is PointOverlay).ToList();
                // Polylines are counted on the filtered list. An empty list then stops the import
                // with a notice before the merge question is asked.
                var polylineCount = layers.Count(L => L is PolylineOverlay);
                if (!layers.Any())
                {
                    MessageBox.Show(
                                    _parentWindow,
                                    "No guides in selected Ezigrade file",
                                    "Ezigrade Import",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                    return;
                }

                // The merge question appears only when more than one polyline is present; a single
                // polyline is imported as is.
                if (polylineCount > 1)
                {
                    string message = $"There are {polylineCount} polylines being imported. \nWould you like to merge them?";
                    // The icon reflects the count: 3 polylines show Information, while 12 (more
                    // than 10) show Warning.
                    MessageBoxImage icon = polylineCount > 10 ? MessageBoxImage.Warning : MessageBoxImage.Information;
                    var result = MessageBox.Show(
                                    _parentWindow,
                                    message,
                                    "Ezigrade Import",
                                    MessageBoxButton.YesNo,
                                    icon);
                    if (result == MessageBoxResult.Yes)
                    {
                        // ConsolidateLinework returns a new list that replaces the filtered one;
                        // answering No leaves each polyline as its own layer.
                        layers = EzigradeReader.ConsolidateLinework(layers);
                    }
                }

                Telemetry.TrackFunctionUsage("Import", "Ezigrade", "LayerType", LayerType.Overlay.ToString());

                // ImportLayers receives the project and the (possibly merged) list; on success the
                // overlay collection is resynced.
                var importGuidesAction = new ImportLayers(ProjVars, layers);
                if (ActionManager.Execute(importGuidesAction))
                {
                    synchronizeMapperWithLayerList(ProjVars.OverlayLayers);
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                string message = $@"Ezigrade import has failed: {ex.Message}";
                MessageBox.Show(
                                _parentWindow,
                                message,
                                "Ezigrade Import",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Enabled only when the target is the overlay collection of a loaded project.
        /// </summary>
        private void layerImportEzigradeGuides_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            LayerVariablesCollection layerVarsCol = e.Parameter as LayerVariablesCollection;
            e.CanExecute = ProjVars != null && layerVarsCol == ProjVars.OverlayLayers;
        }
    }
}
