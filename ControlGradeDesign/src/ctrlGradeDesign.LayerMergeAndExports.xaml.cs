/*
 * Command handlers for the layer panel of the grade-design control, each an Executed/CanExecute
 * pair that reads the LayerVariablesCollection passed as the command parameter and works on its
 * current selection. Merge, clean, copy and surface-type changes are wrapped in undoable action
 * objects run through ActionManager, with a warning beep when execution reports failure. The
 * export handlers (KML/KMZ, .tordara, DXF, LandXML, JsonGrid) pick a target through a save dialog
 * or a dedicated window, record usage in Telemetry, and report success or a caught exception in a
 * message box owned by _parentWindow. Every export command is disabled in preview mode. ProjVars
 * supplies the project's layer collections and file names, and Settings holds the data root and
 * the last grower, farm and field chosen for .tordara output.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Serialization;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using static CommonLib.Telemetry;
using CommonWindows.HelperCode;
using ControlGradeDesign.Actions.Boundaries;
using ControlGradeDesign.Actions.Layers;
using ControlGradeDesign.Actions.Overlays;
using ControlGradeDesign.Actions.Regions;
using ControlGradeDesign.Windows;
using ControlLayerManagement.Models;
using ControlTordaraLayerBrowser;
using GradeDesignProjectVariables;
using JdEicHelpers;
using JsonGridLib;
using MapLib;
using MapLib.Models;
using Microsoft.Win32;
using NGettext.Wpf;
using Ookii.Dialogs.Wpf;
using ControlOverlays.Models;
using VelroRa.HelperCode;
using VelroRa.HelperCode.FileComponents;
using ScriptableActions;
using System.Windows.Markup;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for ctrlGradeDesign.xaml
    /// </summary>
    public partial class ctrlGradeDesign : NotifyableUserControl
    {
        #region Command Handlers

        /// <summary>
        /// Merges selected spatial layers together:
        ///   - merges selected boundary layers
        ///   - merges selected region layers
        ///   - merges selected point overlays
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void layerMergeSelected_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The parameter is the collection whose selection is merged; any other parameter type
            // makes the handler do nothing.
            var layers = e.Parameter as LayerVariablesCollection;
            if (layers != null)
            {
                var selected = layers.GetSelected();
                // A mixed selection is refused before any work. CanExecute only enables this
                // command with two or more selected layers, so selected[0] below exists.
                if (!areSameType(selected))
                {
                    MessageBox.Show(_parentWindow, "Only layers of same type can be merged\n(points with points, lines with lines).", "Merge Layers", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                Telemetry.TrackFunctionUsage("Design", "MergeSelected");

                // The runtime type of the first layer chooses the merge. The comparison is by
                // exact type, so a subclass of one of these types falls through to the unsupported
                // message.
                var t = selected[0].GetType();
                if (t == typeof(BoundaryLayerVariables)) // Surface Boundary Merge
                {
                    mergeBoundaries(selected, false);
                }
                else if (t == typeof(RegionLayerVariables)) // Region Merge
                {
                    mergeRegions(selected);
                }
                else if (t == typeof(PointOverlay))
                {
                    mergePointLabels(selected);
                }
                else if (t == typeof(LineOverlay))
                {
                    mergeLineLabels(selected);
                }
                else
                {
                    MessageBox.Show(_parentWindow, "Merge operation is not supported for selected layer type.", "Merge Layers", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }
        /// <summary>
        /// Merging needs at least two layers, so the command stays disabled for zero or one
        /// selected layer or a parameter of another type.
        /// </summary>
        private void layerMergeSelected_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layers = e.Parameter as LayerVariablesCollection;
            e.CanExecute = layers != null && layers.GetSelected().Count >= 2;
        }

        /// <summary>
        /// Cleans the selected layers with a fixed precision of 0.001. The clean action is chosen
        /// by which project collection instance the parameter is.
        /// </summary>
        private void layerCleanSelected_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var collection = e.Parameter as LayerVariablesCollection;
            var selected = collection.GetSelected();
            var precision = 0.001;
            var result = false;
            // ReferenceEquals requires the parameter to be the very collection object held by
            // ProjVars; any other collection matches neither branch, result stays false and the
            // handler only beeps.
            if (ReferenceEquals(collection, ProjVars.RegionLayers))
            {
                UndoableAction action = new CleanRegions(ProjVars.RegionLayers, selected.Cast<RegionLayerVariables>().ToArray(), precision);
                result = ActionManager.Execute(action);
            }
            else if (ReferenceEquals(collection, ProjVars.BoundaryLayers))
            {
                UndoableAction action = new CleanBoundaries(ProjVars.BoundaryLayers, selected.Cast<BoundaryLayerVariables>().ToArray(), precision);
                result = ActionManager.Execute(action);
            }
            // The beep covers both a failed action and a collection that matched neither branch.
            if (!result)
            {
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);

            }
        }
        /// <summary>
        /// Enabled only with a project loaded, the parameter being its boundary or region
        /// collection, and at least one layer selected there.
        /// </summary>
        private void layerCleanSelected_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layers = e.Parameter as LayerVariablesCollection;
            var result = false;
            if (this.ProjVars != null)
            {
                if (ReferenceEquals(layers, this.ProjVars.BoundaryLayers) || ReferenceEquals(layers, this.ProjVars.RegionLayers))
                {
                    if (layers.GetSelected().Count >= 1)
                    {
                        result = true;
                    }
                }
            }
            e.CanExecute = result;
        }

        /// <summary>
        /// Adds a deep copy of each selected layer to the same collection, one undoable AddLayer
        /// action per copy.
        /// </summary>
        private void layerCopySelected_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var collection = e.Parameter as LayerVariablesCollection;
            var selected = collection.GetSelected();

            var result = false;
            
                // Do a deep copy, serializing and deserializing the object
            foreach (var newObject in selected.Select(s=>
            {
                // ExtraTypes is passed so the serializer can also write and read the additional
                // types it lists when they appear inside a layer.
                var serializer = new XmlSerializer(s.GetType(), ExtraTypes);
                using (var ms = new System.IO.MemoryStream())
                {
                    serializer.Serialize(ms, s);
                    // The stream is rewound so Deserialize reads from the start of what Serialize
                    // just wrote.
                    ms.Position = 0;
                    return (LayerVariables)serializer.Deserialize(ms);
                }
            }))
            {
                // Naming example: a layer shown as "Pond" is copied as "Copy Of Pond"; a null or
                // empty name gives "Copied Layer".
                newObject.DisplayName = string.IsNullOrEmpty(newObject.DisplayName) ? "Copied Layer" : "Copy Of " + newObject.DisplayName;
                // Index 0 places each copy at the start of the collection, so several copies end
                // up in reverse order of the selection.
                UndoableAction action = new AddLayer(collection, newObject, 0);
                result = ActionManager.Execute(action);
                if (!result)
                {
                    break;
                }
            }
            // result starts false, so an empty selection also beeps.
            if (!result)
            {
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
            }

        }
        /// <summary>
        /// CanExecute is only ever set to true here; for other parameters it keeps the event's
        /// default of false. No selection count is checked, so the command is enabled for these
        /// three collections even with nothing selected.
        /// </summary>
        private void layerCopySelected_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var param = e.Parameter as LayerVariablesCollection;
            if (ProjVars != null)
            {
                if (ReferenceEquals(param, ProjVars.BoundaryLayers) ||
                    ReferenceEquals(param, ProjVars.RegionLayers) ||
                    ReferenceEquals(param, ProjVars.OverlayLayers))
                {
                    e.CanExecute = true;
                }
            }
        }

        /// <summary>
        /// The action is built on ProjVars.ElevationLayers, not on the command parameter;
        /// CanExecute below checks the parameter's selection.
        /// </summary>
        private void layerChangeSelectedToDesign_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Telemetry.TrackFunctionUsage("Design", "ChangeSelectedToDesign");

            UndoableAction action = new ChangeSelectedSurfaceType(ProjVars.ElevationLayers, SurfaceType.DesignSurface);
            if (!ActionManager.Execute(action))
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
        }
        private void layerChangeSelectedToDesign_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // A null or non-collection parameter disables the command.
            var layers = e.Parameter as LayerVariablesCollection;
            if (layers == null)
            {
                e.CanExecute = false;
                return;
            }
            // Counts selected elevation layers that may become design surfaces; layers of other
            // kinds are ignored, and one match is enough to enable.
            var selected = layers.GetSelected();
            var count = 0;
            foreach (var selectedLayer in selected)
            {
                var elevation = selectedLayer as ElevationLayerVariables;
                if (elevation != null)
                {
                    // Allowed sources are original, unknown, and overlay only when DataUnits is
                    // exactly "METERS"; the string comparison is case-sensitive, so an overlay in
                    // any other units is not counted.
                    if (elevation.SurfaceType == SurfaceType.OriginalSurface ||
                        (elevation.SurfaceType == SurfaceType.OverlaySurface && elevation.DataUnits == "METERS") ||
                        elevation.SurfaceType == SurfaceType.Unknown)
                    {
                        count++;
                    }
                }
            }
            e.CanExecute = count > 0;
        }

        /// <summary>
        /// Same pattern as the design change, targeting the overlay surface type.
        /// </summary>
        private void layerChangeSelectedToOverlay_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Telemetry.TrackFunctionUsage("Design", "ChangeSelectedToOverlay");

            UndoableAction action = new ChangeSelectedSurfaceType(ProjVars.ElevationLayers, SurfaceType.OverlaySurface);
            if (!ActionManager.Execute(action))
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
        }
        private void layerChangeSelectedToOverlay_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // A null or non-collection parameter disables the command.
            var layers = e.Parameter as LayerVariablesCollection;
            if (layers == null)
            {
                e.CanExecute = false;
                return;
            }

            var selected = layers.GetSelected();
            var count = 0;
            foreach (var selectedLayer in selected)
            {
                var layer = selectedLayer as ElevationLayerVariables;
                if (layer != null)
                {
                    // Original and design surfaces qualify directly; an unknown surface qualifies
                    // only with DataUnits exactly "METERS". Layers already marked as overlay are
                    // not counted.
                    if (layer.SurfaceType == SurfaceType.OriginalSurface ||
                        layer.SurfaceType == SurfaceType.DesignSurface ||
                        (layer.SurfaceType == SurfaceType.Unknown && layer.DataUnits == "METERS"))
                    {
                        count++;
                    }
                }
            }
            e.CanExecute = count > 0;
        }

        /// <summary>
        /// Same pattern as the design change, targeting the original surface type.
        /// </summary>
        private void layerChangeSelectedToOriginal_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Telemetry.TrackFunctionUsage("Design", "ChangeSelectedToOriginal");

            UndoableAction action = new ChangeSelectedSurfaceType(ProjVars.ElevationLayers, SurfaceType.OriginalSurface);
            if (!ActionManager.Execute(action))
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
        }
        private void layerChangeSelectedToOriginal_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // A null or non-collection parameter disables the command.
            var layers = e.Parameter as LayerVariablesCollection;
            if (layers == null)
            {
                e.CanExecute = false;
                return;
            }
            var selected = layers.GetSelected();
            var count = 0;
            foreach (var selectedLayer in selected)
            {
                var layer = selectedLayer as ElevationLayerVariables;
                if (layer != null)
                {
                    // Design surfaces qualify, and overlays only in "METERS"; unknown and original
                    // surfaces are not counted.
                    if (layer.SurfaceType == SurfaceType.DesignSurface ||
                        (layer.SurfaceType == SurfaceType.OverlaySurface && layer.DataUnits == "METERS"))
                    {
                        count++;
                    }
                }
            }
            e.CanExecute = count > 0;
        }

        /// <summary>
        /// Exports the selected layers into one KML or KMZ file chosen by the user.
        /// </summary>
        private void layerExportToKml_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layers = e.Parameter as LayerVariablesCollection;
            var selected = layers.GetSelected();
            // An empty selection returns silently, before any dialog.
            if (selected.Count == 0)
            {
                return;
            }
            selected.Reverse();

            var fileName = Path.GetFileNameWithoutExtension(ProjVars.Filename);
            // Suggested name: one selected layer named "Field A" gives "Field A.kmz", passed
            // through MakeValidFileName; several layers or an empty name give "export.kmz".
            if (selected.Count == 1 && !string.IsNullOrEmpty(selected[0].DisplayName))
            {
                fileName = selected[0].DisplayName + ".kmz";
                fileName = FileIoHelpers.MakeValidFileName(fileName);
            }
            else
            {
                fileName = "export.kmz";
            }

            var saveDialog = new VistaSaveFileDialog
            {
                FileName = fileName,
                Filter = "kml/kmz (*.kml,*.kmz)|*.kml;*.kmz|kmz files (*.kmz)|*.kmz|kml files (*.kml)|*.kml|All files (*.*)|*.*",
                AddExtension = true,
                CheckFileExists = false,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true
            };
            if (saveDialog.ShowDialog() != true)
            {
                return;
            }

            // A path containing '#' is rejected with a message and the handler returns; the user
            // must run the command again.
            if (saveDialog.FileName.Contains('#') == true)
            {
                MessageBoxHelper.Show(Translation._("File name and path can't contain '#' (kml/kmz)" + Environment.NewLine +
                Translation._("Please try again."), new object[] { Translation._("Error") }), null);
                return;
            }
            
            fileName = saveDialog.FileName;
            // With no extension typed, the chosen filter decides it: "site" with filter 1
            // (kml/kmz) becomes "site.kml", and with any other filter, "All files" included,
            // becomes "site.kmz".
            if (string.IsNullOrEmpty(Path.GetExtension(fileName)))
            {
                fileName += (saveDialog.FilterIndex == 1 ? ".kml" : ".kmz");
            }
            // Case-insensitive suffix test, so "a.KMZ" sets the flag; every other name is passed
            // with isKmz false.
            var isKmz = fileName.EndsWith("kmz", StringComparison.InvariantCultureIgnoreCase);

            // Do the export...
            try
            {
                Telemetry.TrackFunctionUsage("Export", "Kml", "LayerType", getLayerTypeAsString(layers));
                LayerVariables.ExportToKml(fileName, selected, isKmz);
                if (MessageBox.Show(_parentWindow, Path.GetFileName(saveDialog.FileName) + " created." + Environment.NewLine + "Would you like to browse the folder where the export file was saved?",
                    "Export to Kml/Kmz Succeeded", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) == MessageBoxResult.Yes)
                {
                    // Starting a process on the folder path opens that folder in the Windows
                    // shell.
                    Process.Start(Path.GetDirectoryName(saveDialog.FileName));
                }
            }
            catch (Exception ex)
            {
                // Any exception from the export is recorded and shown to the user, not rethrown.
                Telemetry.TrackException(ex);
                MessageBox.Show(_parentWindow, "Export to KML has failed: " + ex.Message, "Export to KML", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
        private void layerExportToKml_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Export commands stay disabled in preview mode.
            if (IsInPreviewMode)
            {
                e.CanExecute = false;
                return;
            }

            var layers = e.Parameter as LayerVariablesCollection;
            if (layers == null)
            {
                e.CanExecute = false;
                return;
            }
            var selected = layers.GetSelected();
            // Beyond a valid parameter, whether the selection can be exported is decided entirely
            // by CanExportToKml.
            e.CanExecute = LayerVariables.CanExportToKml(selected);
        }

        /// <summary>
        /// Writes one selected elevation layer into a .tordara file inside the chosen grower and
        /// farm folder.
        /// </summary>
        private void layerExportToTordara_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layers = e.Parameter as LayerVariablesCollection;
            var selected = layers.GetSelected();
            // Anything but exactly one selected elevation layer returns silently, matching
            // CanExecute.
            if (selected.Count != 1)
            {
                return;
            }
            var layer = selected[0] as ElevationLayerVariables;
            if (layer == null)
            {
                return;
            }

            // When the stored data root is missing, the user is asked for one and the answer is
            // saved to Settings; the second check ends the handler silently if there is still no
            // such folder.
            if (!Directory.Exists(Settings.VADataPath))
            {
                Settings.VADataPath = TordaraDataStorage.ChooseVaDataRoot(Settings.VADataPath);
            }
            if (Directory.Exists(Settings.VADataPath))
            {
                var w = new WindowGffChooser(Settings.VADataPath)
                {
                    Owner = _parentWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                w.ShowDialog();
                // A cancelled chooser ends without changes. Otherwise grower, farm and field are
                // written to Settings before the save dialog, so they persist even if that dialog
                // is then cancelled.
                if (!w.IsCancelled)
                {
                    // they chose something to be saved to
                    var season = w.SelectedSeason;
                    Settings.LastGrower = w.SelectedGrower;
                    Settings.LastFarm = w.SelectedFarm;
                    Settings.LastField = w.SelectedField;

                    // Target folder is <data root>\<grower>\<farm>\TordaRaMAGE, built from the grower
                    // and farm just picked.
                    var startPath =
                        Path.Combine(Path.Combine(Settings.VADataPath, Settings.LastGrower), Settings.LastFarm, "TordaRaMAGE");
                    if (Directory.Exists(startPath))
                    {
                        startPath = new DirectoryInfo(startPath).FullName; // To get standard case correction, etc.
                    }
                    else
                    {
                        // If it doesn't exist create it first
                        Directory.CreateDirectory(startPath);
                    }

                    // Original and design surfaces are named "Elevation" in the suggested file
                    // name; other layers use their display name. Example: field "North", season
                    // "2020" gives "North - Elevation - 2020.tordara".
                    var layerName = layer.SurfaceType == SurfaceType.OriginalSurface ||
                                    layer.SurfaceType == SurfaceType.DesignSurface
                        ? "Elevation"
                        : layer.DisplayName;
                    var tryFilename = Settings.LastField + " - " + layerName + " - " + season;

                    // The dialog opens in the grower and farm folder prepared above, with the
                    // suggested name given a .tordara extension.
                    var dlg = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = "TORDARA files (*.tordara)|*.tordara|All files (*.*)|*.*",
                        AddExtension = true,
                        FilterIndex = 1,
                        RestoreDirectory = true,
                        OverwritePrompt = true,
                        InitialDirectory = startPath,
                        FileName = Path.ChangeExtension(tryFilename, ".tordara"),
                    };

                    if (dlg.ShowDialog() != true)
                    {
                        return;
                    }
                    var finalPath = dlg.FileName;

                    //  If file exits... send a warning...
                    if (File.Exists(finalPath))
                    {
                        // Any answer other than OK leaves the existing file untouched and ends the
                        // handler.
                        if (MessageBox.Show(_parentWindow, "The file you are saving to already exists." + Environment.NewLine +
                                            finalPath + Environment.NewLine +
                                            "Do you want to overwrite it?", "Careful sonny...",
                                MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                        {
                            return;
                        }
                    }

                    // Do the export...
                    try
                    {
                        Telemetry.TrackFunctionUsage("Export", "TordaRa", "LayerType", getLayerTypeAsString(layers));
                        // The layer's grid is converted into a raster store that is then given
                        // colour tables and a name.
                        var rs = SerializableGridLayerHelpers.ToRasterStore(layer.GridLayer, "Serialized Grid");
                        // Colour table rule: when the layer has neither a continuous table nor a
                        // non-empty table list, the currently selected continuous table is used;
                        // otherwise both source values are copied as they are, even if one of them
                        // is null.
                        if (layer.SourceContinuousColorTable == null &&
                            (layer.SourceColorTableList == null || layer.SourceColorTableList.Count == 0))
                        {
                            rs.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
                        }
                        else
                        {
                            rs.ContinuousColorTable = layer.SourceContinuousColorTable;
                            rs.ColorTableList = layer.SourceColorTableList;
                        }
                        rs.RasterName = layer.DisplayName;

                        // The file records the grower, farm and field from the chooser, the
                        // layer's display name, the season and the layer units (empty when null),
                        // marked as raw data and written with GZip compression.
                        TordaraWrite.CreateSingle(finalPath,
                            Settings.LastGrower,
                            Settings.LastFarm,
                            Settings.LastField,
                            "Exported from SOLRORA Design",
                            "Exported from SOLRORA Design",
                            null,
                            string.Empty,
                            layer.DisplayName,
                            season,
                            null,
                            layer.DataUnits ?? string.Empty,
                            DataDerivativeTypes.Raw,
                            rs,
                            TordaraCompressionMethods.GZipStream);

                        // Success is only reported once CreateSingle returns without throwing; any
                        // exception goes to the catch below.
                        MessageBox.Show(_parentWindow, finalPath + " created.", "Export to TORDARA Succeeded",
                            MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    catch (Exception ex)
                    {
                        Telemetry.TrackException(ex);
                        MessageBox.Show(_parentWindow, "Export to TORDARA has failed: " + ex.Message, "Export to TORDARA",
                            MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
        }
        /// <summary>
        /// Enabled only outside preview mode with exactly one selected layer that is an elevation
        /// layer.
        /// </summary>
        private void layerExportToTordara_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (IsInPreviewMode)
            {
                e.CanExecute = false;
                return;
            }
            var layers = e.Parameter as LayerVariablesCollection;
            if (layers == null)
            {
                e.CanExecute = false;
                return;
            }
            var selected = layers.GetSelected();
            e.CanExecute = selected.Count == 1 && selected[0] is ElevationLayerVariables;
        }

        /// <summary>
        /// Hands exactly one selected elevation layer to WindowExportDxf, which takes the export
        /// from there; any other selection returns silently.
        /// </summary>
        private void layerExportToDxf_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layers = e.Parameter as LayerVariablesCollection;
            var selected = layers.GetSelected();
            ElevationLayerVariables layer;
            if (selected.Count == 1)
            {
                layer = selected[0] as ElevationLayerVariables;
                if (layer == null)
                {
                    return;
                }
            }
            else
            {
                return;
            }

            // Usage is recorded when the window is opened, whether or not the user finishes the
            // export there.
            Telemetry.TrackFunctionUsage("Export", "DXF", "LayerType", getLayerTypeAsString(layers));

            var w = new WindowExportDxf {Owner = _parentWindow, ToExport = layer};
            w.ShowDialog();
        }
        /// <summary>
        /// Same enablement rule as the .tordara and JsonGrid exports: not in preview mode, one
        /// selected elevation layer.
        /// </summary>
        private void layerExportToDxf_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (IsInPreviewMode)
            {
                e.CanExecute = false;
                return;
            }
            var layers = e.Parameter as LayerVariablesCollection;
            if (layers == null)
            {
                e.CanExecute = false;
                return;
            }
            var selected = layers.GetSelected();
            e.CanExecute = selected.Count == 1 && selected[0] is ElevationLayerVariables;
        }

        /// <summary>
        /// Unlike the DXF export, several layers may go to LandXML at once.
        /// </summary>
        private void layerExportToLandXml_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layers = e.Parameter as LayerVariablesCollection;
            // Non-elevation layers in the selection are silently dropped; if none remain, nothing
            // happens.
            var selected = layers.GetSelected().Where(lv => lv is ElevationLayerVariables).ToList();

            if (selected.Any())
            {
                Telemetry.TrackFunctionUsage("Export", "LandXML", "LayerType", getLayerTypeAsString(layers));

                var w = new WindowExportLandXml()
                    {
                        Owner = _parentWindow,
                        ExportLayers = selected,
                        SourceFile = (ProjVars.Filename ?? ProjVars.AutosaveFilename)
                    };
                w.ShowDialog();
            }
        }
        /// <summary>
        /// Enabled outside preview mode when at least one selected layer is an elevation layer.
        /// </summary>
        private void layerExportToLandXml_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (IsInPreviewMode)
            {
                e.CanExecute = false;
                return;
            }
            var layers = e.Parameter as LayerVariablesCollection;
            if (layers != null)
            {
                var selected = layers.GetSelected();
                e.CanExecute = selected.Any(lv => lv is ElevationLayerVariables);
            }
            else
            {
                e.CanExecute = false;
            }
        }

        /// <summary>
        /// Writes one selected elevation layer to a .jsongrid file.
        /// </summary>
        private void layerExportToJsonGrid_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layers = e.Parameter as LayerVariablesCollection;
            var selected = layers.GetSelected();
            if (selected.Count != 1)
            {
                return;
            }
            var layer = selected[0] as ElevationLayerVariables;
            if (layer == null)
            {
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "JsonGrid files (*.jsongrid)|*.jsongrid|All files (*.*)|*.*",
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true,
            };

            if (dlg.ShowDialog() != true)
            {
                return;
            }
            var finalPath = dlg.FileName;
            // The extension is forced after the dialog closes, for example "grid.txt" becomes
            // "grid.jsongrid". The dialog's own overwrite prompt covered the name as typed, so the
            // check below confirms again for the final path.
            finalPath = Path.ChangeExtension(finalPath, ".jsongrid");

            //  If file exits... send a warning...
            if (File.Exists(finalPath))
            {
                if (MessageBox.Show(_parentWindow, "The file you are saving to already exists." + Environment.NewLine +
                                    finalPath + Environment.NewLine +
                                    "Do you want to overwrite it?", "Careful...",
                        MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                {
                    return;
                }
            }

            // Do the export...
            try
            {
                Telemetry.TrackFunctionUsage("Export", "JsonGrid", "LayerType", getLayerTypeAsString(layers));
                var rs = SerializableGridLayerHelpers.ToRasterStore(layer.GridLayer, "Serialized Grid");
                // Same colour table rule as the TORDARA export, so both formats show a layer the same
                // way.
                if (layer.SourceContinuousColorTable == null &&
                    (layer.SourceColorTableList == null || layer.SourceColorTableList.Count == 0))
                {
                    rs.ContinuousColorTable = ColorTablesLib.SelectedContinuousColorTable();
                }
                else
                {
                    rs.ContinuousColorTable = layer.SourceContinuousColorTable;
                    rs.ColorTableList = layer.SourceColorTableList;
                }
                rs.RasterName = layer.DisplayName;

                // The raster store carries the same colour tables and name as in the .tordara
                // export; the write happens only after any overwrite is confirmed.
                JsonGridWrite.Write(rs, finalPath);

                MessageBox.Show(_parentWindow, finalPath + " created.", "Export to JsonGrid Succeeded",
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBox.Show(_parentWindow, "Export to JsonGrid has failed: " + ex.Message, "Export to JsonGrid",
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
        /// <summary>
        /// Enabled outside preview mode with exactly one selected layer that is an elevation layer.
        /// </summary>
        private void layerExportToJsonGrid_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (IsInPreviewMode)
            {
                e.CanExecute = false;
                return;
            }
            var layers = e.Parameter as LayerVariablesCollection;
            if (layers == null)
            {
                e.CanExecute = false;
                return;
            }
            var selected = layers.GetSelected();
            e.CanExecute = selected.Count == 1 && selected[0] is ElevationLayerVariables;
        }

        #endregion
    }
}
