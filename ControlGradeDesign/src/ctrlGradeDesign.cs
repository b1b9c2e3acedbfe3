/*
 * Handles the routed commands that export layers from the grade design control, and the command
 * that brings layers in from another project file. Most export commands pair a CanExecute handler,
 * which checks preview mode and the current selection or active layers, with an Executed handler.
 * The Executed handler reads the LayerVariablesCollection passed as the command parameter, asks
 * the user where to write, and hands the work to LayerVariables or raster helpers. Export failures
 * are caught per command, sent to telemetry and shown in a message box owned by _parentWindow.
 * Project import runs in the background through ActionManager, and its completion callback
 * finishes the import.
 */
using System;
using System.Linq;
using System.IO;
using JdEicHelpers;
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using ControlGradeDesign.HelperCode;
using ControlGradeDesign.Actions.Overlays;
using ControlGradeDesign.Actions.Project;
using ControlGradeDesign.Actions.Layers;
using ControlGradeDesign.Windows;
using CommonWindows;
using GradeDesignProjectVariables;
using MapLib;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Xceed.Wpf.Toolkit.Primitives;
using System.Linq;
using Mapper;
using ElevationCsvLib;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for ctrlGradeDesign.xaml
    /// </summary>
    public partial class ctrlGradeDesign : NotifyableUserControl
    {
        #region Open/Saved Project Support

        /// <summary>
        /// Converts the single selected elevation layer's grid to a raster store and writes it as a
        /// vector shapefile, reporting progress through BusyIndicationStatus.
        /// </summary>
        private void layerExportToVectorShp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var currentLayerList = e.Parameter as LayerVariablesCollection;
            var selectedLayers = currentLayerList.GetSelected();
            if (selectedLayers.Count != 1)
            {
                return; //show an error or tell user to select only 1 layer
            }

            var currentElevationLayer = selectedLayers[0] as ElevationLayerVariables;
            if (currentElevationLayer == null)
            {
                return;
            }

            //1. Grab all raein data
            try
            {
                // Colour tables copied from the layer replace whatever the new raster store holds,
                // but only when the source ones are present. A list counts as present only when it
                // is non-empty.
                var runoff = currentElevationLayer.GridLayer.ToRasterStore("Serialized Grid");
                if (currentElevationLayer.SourceColorTableList != null && currentElevationLayer.SourceColorTableList.Count > 0)
                    runoff.ColorTableList = currentElevationLayer.SourceColorTableList;
                if(currentElevationLayer.SourceContinuousColorTable != null)
                    runoff.ContinuousColorTable = currentElevationLayer.SourceContinuousColorTable;
                // A generated magenta-to-green table is built only when the raster still lacks a
                // usable list or a continuous table, and only for difference surfaces. Any other
                // surface type keeps whatever it already has.
                if (runoff.ColorTableList == null || runoff.ColorTableList.Count==0 || runoff.ContinuousColorTable==null)
                {
                    if (currentElevationLayer.SurfaceType == SurfaceType.DifferenceSurface)
                    {
                        // The magnitude is the larger absolute Z extreme, so the table is
                        // symmetric about zero. For example, Maximum 2.5 and Minimum -4 give
                        // max(2.5, 4) = 4.
                        var minMagnitude = Math.Abs(runoff.ZStatistics.Maximum);
                        minMagnitude = Math.Max(minMagnitude, Math.Abs(runoff.ZStatistics.Minimum));
                        runoff.ColorTableList = MapLib.ColorTablesLib.CreateZeroBalancedColorTableListMagentaToGreen(minMagnitude, 10);
                        // The continuous table is derived from the list just assigned, so these
                        // two lines must stay in this order.
                        runoff.ContinuousColorTable = MapLib.ColorTablesLib.CreateContinuousColorTablesFromColorTableList(runoff);
                    }
                }

                CommonLib.Telemetry.TrackFunctionUsage("Export", "Shapefile", new[] { "LayerType", getLayerTypeAsString(currentLayerList) });
                // The indicator is raised before the conversion call so that the call can update
                // the progress value through the status object it receives.
                BusyIndicationStatus.ShowBusyIndicator = true;
                BusyIndicationStatus.BusyIndicatorText = "Exporting shapefile";
                BusyIndicationStatus.BusyIndicatorProgressValue = 0;
                RasterToVector.SaveAsVector.ConvertRasterStoreToShapefile(runoff, BusyIndicationStatus);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBox.Show(_parentWindow, "Export to Shapefile has failed: " + ex.Message, "Export to Shapefile", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                // On failure the busy indicator is cleared here, after the message box closes.
                BusyIndicationStatus.ShowBusyIndicator = false;
            }
        }

        /// <summary>
        /// Enables the shapefile command only outside preview mode, and only when the parameter is
        /// a layer collection whose selection is exactly one elevation layer. This is the same test
        /// the Executed handler repeats.
        /// </summary>
        private void layerExportToVectorShp_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (IsInPreviewMode)
            {
                e.CanExecute = false;
                return;
            }
            var currentLayerList = e.Parameter as LayerVariablesCollection;
            if (currentLayerList == null)
            {
                e.CanExecute = false;
                return;
            }
            var selectedLayers = currentLayerList.GetSelected();
            e.CanExecute = selectedLayers.Count == 1 && selectedLayers[0] is ElevationLayerVariables;
        }

        /// <summary>
        /// Renders the single selected elevation layer to a lat/lon bitmap and opens the aerial
        /// image export window with that bitmap and its geographic extent.
        /// </summary>
        private void layerExportToRcdAerialImage_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var currentLayerList = e.Parameter as LayerVariablesCollection;
            var selectedLayers = currentLayerList.GetSelected();
            if (selectedLayers.Count != 1)
            {
                return; //show an error or tell user to select only 1 layer
            }

            var currentElevationLayer = selectedLayers[0] as ElevationLayerVariables;
            if (currentElevationLayer == null)
            {
                return;
            }

            try
            {
                //1. Grab all raein data
                var runoff = currentElevationLayer.GridLayer.ToRasterStore("Serialized Grid");
                double minLat, maxLat, minLon, maxLon;
                // Source colour tables are used only if at least one of them exists. Otherwise
                // difference surfaces get the zero-balanced table built from the Z extremes, and
                // every other surface type gets the globally selected continuous table.
                if (currentElevationLayer.SourceContinuousColorTable == null && (currentElevationLayer.SourceColorTableList == null || currentElevationLayer.SourceColorTableList.Count==0))
                {
                    if (currentElevationLayer.SurfaceType == SurfaceType.DifferenceSurface)
                    {
                        var minMagnitude = Math.Abs(runoff.ZStatistics.Maximum);
                        minMagnitude = Math.Max(minMagnitude, Math.Abs(runoff.ZStatistics.Minimum));
                        runoff.ColorTableList = MapLib.ColorTablesLib.CreateZeroBalancedColorTableListMagentaToGreen(minMagnitude, 10);
                        runoff.ContinuousColorTable = MapLib.ColorTablesLib.CreateContinuousColorTablesFromColorTableList(runoff);
                    }
                    else
                        runoff.ContinuousColorTable = MapLib.ColorTablesLib.SelectedContinuousColorTable();
                }
                else
                {
                    // In this branch both source tables are assigned as they are, even if one of
                    // them is null or empty.
                    runoff.ContinuousColorTable = currentElevationLayer.SourceContinuousColorTable;
                    runoff.ColorTableList = currentElevationLayer.SourceColorTableList;
                }
                // The raster takes the layer's display name before it is rendered to a bitmap.
                runoff.RasterName = currentElevationLayer.DisplayName;
                // The out parameters return the bitmap's bounds in degrees. They feed the Rect
                // below as x = minLon, y = minLat, width and height. For example, lon 10..12 and
                // lat 45..46 give Rect(10, 45, 2, 1).
                var bitmapStream =
                    runoff.GetLlBitmapFromRasterStore(out maxLat, out minLat, out minLon, out maxLon);
                var windowExportAi = new WindowExportAerialImage(string.Empty, string.Empty, string.Empty,
                    new System.Drawing.Bitmap(bitmapStream),
                    new Rect(minLon, minLat, maxLon - minLon, maxLat - minLat), _hostID);
                CommonLib.Telemetry.TrackFunctionUsage("Export", "RcdAerialImage", new[] { "LayerType", getLayerTypeAsString(currentLayerList) });
                // The dialog is modal, so the success message appears only after the export window
                // closes.
                windowExportAi.ShowDialog();
                MessageBox.Show(_parentWindow, "RCD folder created.", "Export to Deere RCD Succeeded", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBox.Show(_parentWindow, "Export to RCD folder has failed: " + ex.Message, "Export to RCD folder", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void layerExportToRcdAerialImage_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (IsInPreviewMode)
            {
                e.CanExecute = false;
                return;
            }
            var currentLayerList = e.Parameter as LayerVariablesCollection;
            if (currentLayerList == null)
            {
                e.CanExecute = false;
                return;
            }
            var selectedLayers = currentLayerList.GetSelected();
            e.CanExecute = selectedLayers.Count == 1 && selectedLayers[0] is ElevationLayerVariables;
        }

        /// <summary>
        /// Writes the active layers of the given collection to a KMZ in a temp folder, under a
        /// user-chosen name, and opens it through GoogleEarthHelper.
        /// </summary>
        private void layerOpenInGoogleEarth_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var currentLayerList = e.Parameter as LayerVariablesCollection;
            var layersToUse = currentLayerList.GetActive();
            string suggestedName;
            // The suggested name is chosen by reference comparison against the project's four
            // layer collections. Any other collection falls through to the overlays/guides name.
            if (currentLayerList == ProjVars.ElevationLayers)
                suggestedName = "SOLRORA Design Surfaces";
            else if (currentLayerList == ProjVars.BoundaryLayers)
                suggestedName = "SOLRORA Design Boundaries";
            else if (currentLayerList == ProjVars.RegionLayers)
                suggestedName = "SOLRORA Design Regions";
            else
                suggestedName = "SOLRORA Design Overlays/Guides";
            var inputResult = WindowInput.Show("Name your layer:", "", suggestedName);
            // Cancelling the name prompt ends the command before anything is written or tracked.
            if (!inputResult.OK)
                return;
            try
            {
                Telemetry.TrackFunctionUsage("Design", "GoogleEarth");
                // The temp subfolder is created on demand, and a fresh GUID file name is used on
                // each call, so repeated opens never overwrite an earlier file.
                var tempPath = Path.Combine(Path.GetTempPath(), "SOLRORA Design");
                if (!Directory.Exists(tempPath))
                    Directory.CreateDirectory(tempPath);
                var tempKmzPath = Path.Combine(tempPath, Guid.NewGuid() + ".kmz");
                // Passing true requests KMZ output, matching the extension just chosen, and the
                // user's text becomes the layer name.
                LayerVariables.ExportToKml(tempKmzPath, layersToUse, true, inputResult.Text);
                GoogleEarthHelper.OpenFileInGoogleEarth(tempKmzPath);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex, true);
                MessageBox.Show(_parentWindow, "Could not open layer in Google Earth: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Disabled when the parameter is not a layer collection or when
        /// GlobalProperties.DisallowSave is set. Otherwise it defers to
        /// LayerVariables.CanExportToKml on the active layers. Unlike the other exports, preview
        /// mode is not checked here.
        /// </summary>
        private void layerOpenInGoogleEarth_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var currentLayerList = e.Parameter as LayerVariablesCollection;
            if (currentLayerList == null || GlobalProperties.DisallowSave)
            {
                e.CanExecute = false;
                return;
            }
            var layersToUse = currentLayerList.GetActive();
            e.CanExecute = LayerVariables.CanExportToKml(layersToUse);
        }

        /// <summary>
        /// Opens the modeless export control file window, seeded with the project, map control and
        /// busy status.
        /// </summary>
        private void exportTo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (IsInPreviewMode)
                return;
            if (!hasAnyLayers())
                return;

            // TCI is only the starting file type. The cache fill and the command parameter below
            // can both replace it.
            var dataModel = new ExportControlFileModel
            {
                ProjVars = ProjVars,
                MapControl = mapper,
                BusyStatus = BusyOverlayStatus,
                FileType = ExportFileType.TCI
            };

            // Cached values are applied after the defaults and before the parameter, so a valid
            // parameter has the final say on the file type.
            CacheUtil.PopulateFromCache(dataModel);

            // The parameter is parsed by its string form. A null parameter or text that names no
            // ExportFileType member leaves the type as it was.
            if (Enum.TryParse(e.Parameter?.ToString(), out ExportFileType parsedFileType))  
                dataModel.FileType = parsedFileType;
            
            var exportControlFileWindow = new WindowExportControlFile(dataModel) { Owner = _parentWindow };
            // The window is recorded as the active child and its Closed event is hooked before
            // Show, so onExportControlFileClosed runs whenever it is closed.
            _activeChildWindow = exportControlFileWindow;
            exportControlFileWindow.Closed += onExportControlFileClosed;
            exportControlFileWindow.Show();
            _activeToolButton = buttonExportControlFile;
        }

        private void exportTo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            getAllActiveLayers();
            e.CanExecute = !IsInPreviewMode && hasAnyLayers();
        }
        
        /// <summary>
        /// Saves every active layer across the project to a user-chosen KML or KMZ file, then
        /// offers to open the containing folder.
        /// </summary>
        private void exportActiveToKml_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var activeLayers = getAllActiveLayers();
            if (IsInPreviewMode || activeLayers.Count == 0)
                return;

            // The suggested name defaults to the project file name without extension. A single
            // active layer with a display name replaces it with that name plus ".kmz", passed
            // through MakeValidFileName.
            var filename = Path.GetFileNameWithoutExtension(ProjVars.Filename);
            if (activeLayers.Count == 1 && !string.IsNullOrEmpty(activeLayers[0].DisplayName))
                filename = FileIoHelpers.MakeValidFileName(activeLayers[0].DisplayName + ".kmz");
            var saveFileDialog = new SaveFileDialog
            {
                FileName = filename,
                Filter = "KML files (*.kmz, *.kml)|*.kmz;*.kml|All files (*.*)|*.*",
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true,
            };

            //opens save dialog and if the file name isn't ok, returns
            if (saveFileDialog.ShowDialog() != true)
                return;

            // The format follows the chosen name: a case-insensitive "kmz" ending writes KMZ, and
            // anything else writes plain KML.
            var exportKmz = saveFileDialog.FileName.EndsWith("kmz", StringComparison.InvariantCultureIgnoreCase);
            try
            {
                LayerVariables.ExportToKml(saveFileDialog.FileName, activeLayers, exportKmz);
                if (MessageBox.Show(_parentWindow, Path.GetFileName(saveFileDialog.FileName) + " created." + Environment.NewLine + "Would you like to browse the folder where the export file was saved?", "Export to Kml/Kmz Succeeded", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                    System.Diagnostics.Process.Start(Path.GetDirectoryName(saveFileDialog.FileName));
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBox.Show(_parentWindow, "Export to KML has failed: " + ex.Message, "Export to KML", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        private void exportActiveToKml_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (IsInPreviewMode)
            {
                e.CanExecute = false;
                return;
            }
            var activeLayers = getAllActiveLayers();
            e.CanExecute = LayerVariables.CanExportToKml(activeLayers);
        }

        /// <summary>
        /// Marks the project read-only after the user confirms with OK. Cancel leaves the flag
        /// untouched and records no telemetry.
        /// </summary>
        private void makeProjectFileReadOnly_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (MessageBox.Show(_parentWindow, "You will not be able to save this project again without giving it a new name.", "Finalize project", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                CommonLib.Telemetry.TrackFunctionUsage("File", "FinalizeProject");
                ProjVars.IsReadOnly = true;
            }
            return;
        }

        private void makeProjectFileReadOnly_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (ProjVars != null)
            {
                // Finalizing requires a project that has a file name, is not already read-only,
                // and is not in preview mode. A null ProjVars disables the command.
                e.CanExecute = !string.IsNullOrEmpty(ProjVars.Filename) && !ProjVars.IsReadOnly && !IsInPreviewMode;
                return;
            }
            e.CanExecute = false;
        }

        #endregion


        #region 16.0 Remove project/state management and boundary management

        #region Project/State management
        /// <summary>
        /// Lets the user pick a project file and starts loading it in the background. The rest of
        /// the import continues in onFileOpenForImportCompleted.
        /// </summary>
        private void importPctgdpLayers_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                DefaultExt = ".pctgdp",
                Filter = "project files (*.pctgdp, *.project)|*.pctgdp;*.project|All files (*.*)|*.*"
            };

            // The last-seen folder is used as the starting directory only if it still exists.
            if (Directory.Exists(GlobalSettings.LastSeenPctgdpPath))
                dlg.InitialDirectory = GlobalSettings.LastSeenPctgdpPath;
            if (dlg.ShowDialog() != true)
                return;

            // Open document
            // Load project file in the background
            var action = new ControlGradeDesign.Actions.Project.OpenProject(dlg.FileName) { InfoNotificationEnabled = false };
            // ExecuteAsync is given the completion callback that performs the import and the
            // shared progress callback. The busy indicator is raised right after starting, and the
            // completion callback lowers it.
            ActionManager.ExecuteAsync(action, onFileOpenForImportCompleted, onFileOpenProgress);
            BusyIndicationStatus.BusyIndicatorText = "Loading project...";
            BusyIndicationStatus.ShowBusyIndicator = true;
            return;

        }

        /// <summary>
        /// After attempting to open a project for import
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void onFileOpenForImportCompleted(object sender, RunWorkerCompletedEventArgs args)
        {
            // The busy indicator and status bar progress are hidden first, so they clear on every
            // outcome, including errors.
            BusyIndicationStatus.ShowBusyIndicator = false;
            progressbarStatusBar.Visibility = Visibility.Hidden;

            if (args.Error != null)
            {
                var s = string.Format("Project open failed. {0}", args.Error.Message);
                MessageBox.Show(_parentWindow, s, "Import Layers From Project");
                return;
            }

            var openedFile = args.Result as ProjectVariables;

            // A zone of zero or less means the opened project's UTM zone is undefined, and its
            // layers are refused.
            if(openedFile.UtmZone <=0)
            {
                var s = "Loaded project has undefined UTM zone.\nLayers cannot be imported.";
                MessageBox.Show(_parentWindow, s, "Import Layers From Project", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            // When the active project has a zone, both zone number and hemisphere must match. For
            // example, 15N into 15N passes, but 15N into 15S or 14N is refused.
            if(ProjVars.UtmZone > 0)    //active project has a defined UTM zone
            {
                if(ProjVars.UtmZone != openedFile.UtmZone || ProjVars.UtmNs != openedFile.UtmNs)
                {
                    var s = "Loaded project has layers in different UTM zone.\nLayers cannot be imported.";
                    MessageBox.Show(_parentWindow, s, "Import Layers From Project", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
            }


            var layerList = openedFile.AllLayers;
            var ilw = new ImportPctgdpLayersWindow(layerList);
            // The selection window marks layers through their IsSelected flags, which the next
            // filter reads. Cancelling ends the import.
            if (ilw.ShowDialog() != true)
                return;

            layerList = layerList.Where(l => l.IsSelected).ToList();   //Keep selected items

            if (layerList.Count == 0) return;

            // An active project without a zone adopts the opened project's zone and hemisphere.
            // This happens only after the user has picked at least one layer. For example, active
            // 0 and opened 15N make the active project 15N.
            if(ProjVars.UtmZone <=0)
            {
                ProjVars.UtmZone = openedFile.UtmZone;
                ProjVars.UtmNs = openedFile.UtmNs;
            }

            //Create an action to append new layers
            var action = new Actions.Layers.ImportLayers(ProjVars, layerList);

            // The map is resynchronized with all four layer collections only when the ImportLayers
            // action reports success.
            if (ActionManager.Execute(action))
            {
                synchronizeMapperWithLayerList(ProjVars.ElevationLayers);
                synchronizeMapperWithLayerList(ProjVars.BoundaryLayers);
                synchronizeMapperWithLayerList(ProjVars.RegionLayers);
                synchronizeMapperWithLayerList(ProjVars.OverlayLayers);
            }
        }
        private void onlineUpdate_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Raises the update request for whoever subscribed. The null-conditional call does
            // nothing when there are no subscribers.
            RequestOnlineUpdateEvent?.Invoke(this, new EventArgs());
        }
        #endregion

        #region Boundary/Region handling

        #region Exports

        /// <summary>
        /// Exports the selected layers that implement IExportToShapefile to one user-chosen
        /// shapefile in UTM coordinates. Other selected layers are silently skipped.
        /// </summary>
        private void layerExportToShapefile_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layerCollection = e.Parameter as LayerVariablesCollection;
            var selectedLayers = layerCollection.GetSelected().Where(d => d is IExportToShapefile).ToList();
            if (selectedLayers == null || !selectedLayers.Any())
                return;
            // The filtered list is reversed, so the export receives the layers in the opposite
            // order from GetSelected.
            selectedLayers.Reverse();
            // Configure save file dialog box
            var suggestedFilename = Path.GetFileNameWithoutExtension(ProjVars.Filename);
            // As with KML, a single named layer supplies the suggested file name with a ".shp"
            // extension. Otherwise the project file name is used.
            if (selectedLayers.CountIs(1) && !string.IsNullOrEmpty(selectedLayers.First().DisplayName))
                suggestedFilename = FileIoHelpers.MakeValidFileName(selectedLayers[0].DisplayName + ".shp");
            var saveFileDialog = new SaveFileDialog
            {
                FileName = suggestedFilename, //"ExportedToShapefile", // Default file name
                Filter = "Shapefiles (*.shp)|*.shp|All files (*.*)|*.*",
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true,
            };

            //opens save dialog and if the file name isn't ok, returns
            if (saveFileDialog.ShowDialog() != true)
                return;

            try
            {
                CommonLib.Telemetry.TrackFunctionUsage("Export", "Shapefile", new[] { "LayerType", getLayerTypeAsString(layerCollection) });
                // The final false is the same flag that the polyline export below passes as
                // isTrimble: true.
                LayerVariables.ExportToShapefile(saveFileDialog.FileName, selectedLayers.OfType<IExportToShapefile>(), CsvExportMode.Utm, false);
                MessageBoxHelper.Show("Selected layers were successfully exported", "Export to Shapefile");
            }
            catch (UnauthorizedAccessException)
            {
                // Permission failures get a fixed message and are not sent to telemetry.
                // IOExceptions are tracked with the extra flag and show their own message. Any
                // other exception is tracked normally.
                MessageBox.Show(_parentWindow, "Export to Shapefile failed as we don't have permission to write to that location. Try exporting to a different place.", "Export to Shapefile failed", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch (IOException ex)
            {
                Telemetry.TrackException(ex, true);
                MessageBox.Show(_parentWindow, ex.Message, "Export to Shapefile failed", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBox.Show(_parentWindow, "Export to shapefile has failed: " + ex.Message, "Export to Shapefile", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// This check passes every selected layer to CanExportToShapefile, while the Executed
        /// handler exports only the IExportToShapefile ones.
        /// </summary>
        private void layerExportToShapefile_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (IsInPreviewMode)
            {
                e.CanExecute = false;
                return;
            }
            var layerCollection = e.Parameter as LayerVariablesCollection;
            if (layerCollection == null)
            {
                e.CanExecute = false;
                return;
            }
            var activeLayers = layerCollection.GetSelected();
            e.CanExecute = LayerVariables.CanExportToShapefile(activeLayers);
        }

        /// <summary>
        /// Same layer filtering and reversal as the shapefile export, but the target path comes
        /// from WindowExportPolylineShapefileForTrimble, and the export runs with isTrimble set to
        /// true.
        /// </summary>
        private void layerExportPolylineToShapefileForTrimble_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layerCollection = e.Parameter as LayerVariablesCollection;
            var activeLayers = layerCollection.GetSelected().Where(l => l is IExportToShapefile).ToList();

            if (activeLayers.Count == 0)
                return;

            activeLayers.Reverse();

            var win = new WindowExportPolylineShapefileForTrimble { Owner = _parentWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            win.ShowDialog();
            // Nothing is written or tracked when the dialog reports that it was cancelled.
            if (win.IsCancelled == false)
            {
                try
                {
                    CommonLib.Telemetry.TrackFunctionUsage("Export", "ShapefileForTrimble", new[] { "LayerType", getLayerTypeAsString(layerCollection) });
                    LayerVariables.ExportToShapefile(win.FilePath, activeLayers.OfType<IExportToShapefile>(), CsvExportMode.Utm, isTrimble: true);
                    MessageBoxHelper.Show("Selected layers were successfully exported", "Export to Shapefile");
                }
                catch (UnauthorizedAccessException)
                {
                    MessageBox.Show(_parentWindow, "Export to Shapefile failed as we don't have permission to write to that location. Try exporting to a different place.", "Export to Shapefile failed", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                catch (IOException ex)
                {
                    Telemetry.TrackException(ex, true);
                    MessageBox.Show(_parentWindow, ex.Message, "Export to Shapefile failed", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                catch (Exception ex)
                {
                    Telemetry.TrackException(ex);
                    MessageBox.Show(_parentWindow, "Export to Shapefile has failed: " + ex.Message, "Export to Shapefile", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        private void layerExportPolylineToShapefileTrimble_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (IsInPreviewMode)
            {
                e.CanExecute = false;
                return;
            }
            var layerCollection = e.Parameter as LayerVariablesCollection;
            if (layerCollection == null)
            {
                e.CanExecute = false;
                return;
            }
            // Unlike the plain shapefile check, this filters to IExportToShapefile layers before
            // asking CanExportToShapefile, matching what Executed will export.
            var activeLayers = layerCollection.GetSelected().Where(l => l is IExportToShapefile).ToList();
            e.CanExecute = LayerVariables.CanExportToShapefile(activeLayers);
        }

        /// <summary>
        /// Writes all selected layers to a CSV after two dialogs: first the file path, then
        /// projection, delimiter, header and number-format options.
        /// </summary>
        private void layerExportToCsv_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layerCollection = e.Parameter as LayerVariablesCollection;
            var selectedLayers = layerCollection.GetSelected();
            if (selectedLayers.Count == 0)
                return;

            // Configure save file dialog box
            var suggestedFilename = Path.GetFileNameWithoutExtension(ProjVars.Filename);
            if (selectedLayers.Count == 1 && !string.IsNullOrEmpty(selectedLayers[0].DisplayName))
                suggestedFilename = FileIoHelpers.MakeValidFileName(selectedLayers[0].DisplayName + ".csv");
            var saveFileDialog = new SaveFileDialog
            {
                FileName = suggestedFilename, //"ExportedToCsv", // Default file name
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true,
            };

            //opens save dialog and if the file name isn't ok, returns
            if (saveFileDialog.ShowDialog() != true)
                return;

            // WGS84 is set as the window's starting projection before it is shown.
            var win = new WindowSelectProjectionForCsvOutput { ShowInTaskbar = true, Owner = _parentWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            win.SetProjectionToWgs84();

            win.ShowDialog();
            if (win.IsCancelled == false)
            {
                // Usage is tracked once the options are accepted, before the write is attempted,
                // so failed writes are counted too.
                CommonLib.Telemetry.TrackFunctionUsage("Export", "CSV", new[] { "LayerType", getLayerTypeAsString(layerCollection) });
                try
                {
                    var delimiter = ',';
                    // Maps the chosen delimiter option to its character. An unmapped value throws,
                    // and the general catch below reports it to the user.
                    switch (win.FileDelimiter)
                    {
                        case ImportFileDelimiters.Tab:
                            delimiter = '\t';
                            break;
                        case ImportFileDelimiters.Semicolon:
                            delimiter = ';';
                            break;
                        case ImportFileDelimiters.Comma:
                            delimiter = ',';
                            break;
                        case ImportFileDelimiters.Space:
                            delimiter = ' ';
                            break;
                        default:
                            throw new Exception("You can't get the delimiter " + win.FileDelimiter);
                    }

                    // Only the named-system mode passes projection info. Lat/lon and UTM pass
                    // null. A coordinate type outside these three cases writes nothing and shows
                    // no message.
                    switch (win.CoordinateSystemType)
                    {
                        case ScopedCoordinateSystemTypes.LatLon:
                            LayerVariables.ExportToCsv(saveFileDialog.FileName, selectedLayers, CsvExportMode.LatLon, null, delimiter: delimiter, includeHeaders: win.IncludeColumnHeaders, useCultureInvariantNumbers: win.ForceCultureInvariantNumberFormat);
                            break;
                        case ScopedCoordinateSystemTypes.Utm: 
                            LayerVariables.ExportToCsv(saveFileDialog.FileName, selectedLayers, CsvExportMode.Utm, null, delimiter: delimiter, includeHeaders: win.IncludeColumnHeaders, useCultureInvariantNumbers: win.ForceCultureInvariantNumberFormat);
                            break;
                        case ScopedCoordinateSystemTypes.NamedSystem:
                            LayerVariables.ExportToCsv(saveFileDialog.FileName, selectedLayers, CsvExportMode.NamedCoordinateSystem, win.GetSelectedProjectionInfo(), delimiter: delimiter, includeHeaders: win.IncludeColumnHeaders, useCultureInvariantNumbers: win.ForceCultureInvariantNumberFormat);
                            break;
                    }
                }
                catch (IOException ex)
                {
                    // IO failures show a hint about locked files or missing folders and are not
                    // sent to telemetry.
                    MessageBox.Show(_parentWindow, "Export to CSV has failed: It may be open in another program or the folder may no longer exist." + Environment.NewLine + ex.Message, "Export to CSV", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                catch (Exception ex)
                {
                    // NotSupportedException is still shown to the user but is kept out of
                    // telemetry.
                    if (ex is NotSupportedException == false)
                        Telemetry.TrackException(ex);
                    MessageBox.Show(_parentWindow, "Export to CSV has failed: " + ex.Message, "Export to CSV", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        #endregion
        #endregion
        

        #endregion
    }
}
