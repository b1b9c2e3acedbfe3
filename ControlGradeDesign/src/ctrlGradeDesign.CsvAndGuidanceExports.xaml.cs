/*
 * Handles the grid's layer export commands, turning the layers selected in a
 * LayerVariablesCollection into CSV or TSV grid files, guidance curves or point-label exports.
 * Each export has a CanExecute handler that turns the command off in preview mode or when the
 * selection does not suit it, and an Executed handler that relies on that check having passed. The
 * grid exports ask for a file name with a SaveFileDialog and hand the file to
 * LayerVariables.ExportToCsvGrid. The guidance and point exports build curves or labels in
 * latitude/longitude and open WindowExportCurve, preset from GlobalSettings.LastGuidancePath.
 * Those saved settings are written back only when that window's OK is clicked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using Microsoft.Win32;

using CommonLib;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using JdEicHelpers;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using ControlGradeDesign.HelperCode;
using GradeDesignProjectVariables;
using ControlOverlays.SurfaceSweepTool;

namespace ControlGradeDesign
{
    public partial class ctrlGradeDesign : NotifyableUserControl
    {
        /// <summary>
        /// Enables the command only outside preview mode, when the parameter is a
        /// LayerVariablesCollection and LayerVariables.CanExportToCsv accepts its selected layers.
        /// </summary>
        private void layerExportToCsv_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (IsInPreviewMode)
                { e.CanExecute = false; return; }

            LayerVariablesCollection layerCollection = e.Parameter as LayerVariablesCollection;
            if (layerCollection == null) { e.CanExecute = false; return; }
            List<LayerVariables> checked_layers = layerCollection.GetSelected();
            e.CanExecute = LayerVariables.CanExportToCsv(checked_layers);
        }

        /// <summary>
        /// Expects the command parameter to be a LayerVariablesCollection, as the CanExecute
        /// handler requires before enabling the command; an empty selection ends the handler
        /// without showing a dialog.
        /// </summary>
        private void layerExportToCsvGrid_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            LayerVariablesCollection layerCollection = e.Parameter as LayerVariablesCollection;
            List<LayerVariables> checked_layers = layerCollection.GetSelected();
            if (checked_layers.Count == 0) { return; }
            
            // The suggested file name starts as the project file name without its extension; a
            // single selected layer with a display name replaces it, e.g. a layer named "North"
            // gives the name built from "North.csv".
            string originalName = Path.GetFileNameWithoutExtension(ProjVars.Filename);
            // Use layer name for CSVGrid export if only one layer is selected and is nonempty
            if (checked_layers.Count == 1 && !string.IsNullOrEmpty(checked_layers[0].DisplayName))
                originalName = FileIoHelpers.MakeValidFileName(checked_layers[0].DisplayName + ".csv");
            // OverwritePrompt makes the dialog confirm before an existing file is replaced, and
            // RestoreDirectory restores the process's current directory after the dialog closes.
            SaveFileDialog dlg = new SaveFileDialog()
            {
                FileName = originalName,
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true
            };
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // both end the export here.
            if (dlg.ShowDialog() != true) { return; }
            try
            {
                // Usage is recorded before the export runs, so an attempt is counted even if the
                // write then fails.
                Telemetry.TrackFunctionUsage("Export", "CSVGrid", new string[] { "LayerType", getLayerTypeAsString(layerCollection) });
                LayerVariables.ExportToCsvGrid(dlg.FileName, checked_layers, CsvExportMode.Grid, ',');
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBox.Show(_parentWindow, "Export to CSV has failed: " + ex.Message, "Export to CSV", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Applies the same checks as the plain CSV command: not in preview mode, a
        /// LayerVariablesCollection parameter and a selection that CanExportToCsv accepts.
        /// </summary>
        private void layerExportToCsvGrid_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (IsInPreviewMode)
            { e.CanExecute = false; return; }

            LayerVariablesCollection layerCollection = e.Parameter as LayerVariablesCollection;
            if (layerCollection == null) { e.CanExecute = false; return; }
            List<LayerVariables> checked_layers = layerCollection.GetSelected();
            e.CanExecute = LayerVariables.CanExportToCsv(checked_layers);
        }

        /// <summary>
        /// Follows the same steps as the CSV grid export but uses a .tsv name and filter and writes
        /// in NormalizedGrid mode with a tab separator.
        /// </summary>
        private void layerExportToNormalizedTsvGrid_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            LayerVariablesCollection layerCollection = e.Parameter as LayerVariablesCollection;
            List<LayerVariables> checked_layers = layerCollection.GetSelected();
            if (checked_layers.Count == 0) { return; }

            string originalName = Path.GetFileNameWithoutExtension(ProjVars.Filename);
            // Use layer name for TSVGrid export if only one layer is selected and is nonempty
            if (checked_layers.Count == 1 && !string.IsNullOrEmpty(checked_layers[0].DisplayName))
                originalName = FileIoHelpers.MakeValidFileName(checked_layers[0].DisplayName + ".tsv");
            SaveFileDialog dlg = new SaveFileDialog()
            {
                FileName = originalName,
                Filter = "TSV files (*.tsv)|*.tsv|All files (*.*)|*.*",
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true
            };
            if (dlg.ShowDialog() != true) { return; }
            try
            {
                // Recorded before the export, like the CSV grid case, so failed attempts are still
                // counted.
                Telemetry.TrackFunctionUsage("Export", "TSV", new string[] { "LayerType", getLayerTypeAsString(layerCollection) });
                LayerVariables.ExportToCsvGrid(dlg.FileName, checked_layers, CsvExportMode.NormalizedGrid, '\t');
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBox.Show(_parentWindow, "Export to TSV has failed: " + ex.Message, "Export to TSV", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Reuses CanExportToCsv, so the TSV command is enabled for exactly the selections the CSV
        /// commands accept.
        /// </summary>
        private void layerExportToNormalizedTsvGrid_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (IsInPreviewMode)
            { e.CanExecute = false; return; }

            LayerVariablesCollection layerCollection = e.Parameter as LayerVariablesCollection;
            if (layerCollection == null) { e.CanExecute = false; return; }
            List<LayerVariables> checked_layers = layerCollection.GetSelected();
            e.CanExecute = LayerVariables.CanExportToCsv(checked_layers);
        }

        /// <summary>
        /// Gathers the selected polyline and contour layers into named curves, converts the contour
        /// points to latitude/longitude and opens WindowExportCurve with them; nothing happens when
        /// neither kind of layer is selected.
        /// </summary>
        private void layerExportToGuidanceLines_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            LayerVariablesCollection layerCollection = e.Parameter as LayerVariablesCollection;
            List<LayerVariables> polylineLayers = layerCollection.GetSelected().Where((l) =>
            {
                return l is PolylineOverlay;
            }).ToList();
            List<LayerVariables> contourLayers = layerCollection.GetSelected().Where((l) =>
            {
                return l is ContourLinesOverlay;
            }).ToList();

            if (polylineLayers.Count > 0 || contourLayers.Count > 0)
            {
                int layerI = 0;

                // Each entry pairs a curve name with its points; polyline curves come first, in
                // layer then line order, and contour curves are appended after them.
                List<Tuple<string, List<XYZPoint>>> outCurves = new List<Tuple<string, List<XYZPoint>>>();
                if (polylineLayers.Count > 0)
                {
                    foreach (var lObj in polylineLayers)
                    {
                        layerI++;
                        PolylineOverlay polyLayer = lObj as PolylineOverlay;
                        // Loops over every polyline in the layer by index; lines that come back
                        // null or without points are skipped and add no curve.
                        int count = polyLayer.PolylineIndices.Count;
                        for (int i = 0; i < count; i++)
                        {
                            List<XYZPoint> line = polyLayer.GetPolylinePointsWithZ(i).ToList();
                            if (line != null && line.Any())
                            {
                                string polyName = "";

                                // Use special name function for the sweep surface since the polyline itself does not have a name property
                                if (polyLayer is SweepSurfaceOverlay)
                                {
                                    // Sweep surface lines take their name from GetPolylineName
                                    // with the 1-based line number as the suffix, limited to 20
                                    // characters with "unknown" as the fallback; other layers use
                                    // the layer's display name and always get the suffix.
                                    polyName = FileIoHelpers.RestrictNameLengthAndAddSuffixIfNeeded((polyLayer as SweepSurfaceOverlay).GetPolylineName(i), (i + 1), 20, "unknown");
                                }
                                else
                                {
                                    polyName = FileIoHelpers.RestrictNameLengthAndAlwaysAddSuffix(
                                   polyLayer.DisplayName, (i + 1), 20, "unknown");
                                }
                                outCurves.Add(Tuple.Create(polyName, line));
                            }
                        }
                    }
                }

                if (contourLayers.Count > 0)
                {
                    // Contours go into their own list first so that only their points are
                    // converted to latitude/longitude below before they join outCurves.
                    List<Tuple<string, List<XYZPoint>>> outCurvesContours = new List<Tuple<string, List<XYZPoint>>>();
                    foreach (LayerVariables lObj in contourLayers)
                    {
                        layerI++;

                        ContourLinesOverlay contourLayer = lObj as ContourLinesOverlay;
                        int countC = contourLayer.ContourLinesCount;

                        for (int i = 0; i < countC; i++)
                        {
                            // The null-conditional lookups let a missing SimplifiedContours
                            // collection or a null entry give a null line, which is skipped.
                            var line = contourLayer.SimplifiedContours?[i]?.ToList();
                            if (line != null && line.Count > 0)
                            {
                                double currentHeight = contourLayer.SimplifiedContourElevations[i];
                                // The name is the 1-based contour number and the elevation in the
                                // chosen length unit rounded to one decimal, e.g. index 0 at 12.34
                                // m with metres shown as "m" gives "1 - 12.3m".
                                string polyName = $"{i+1} - {Math.Round(Units.Meters2ChosenLengthUnits(contourLayer.SimplifiedContourElevations[i]),1)}{Units.CurrentLengthUnitAbbreviation()}";
                                // New XYZPoint objects are built with the contour's elevation as
                                // Z, so the in-place conversion below changes these copies and not
                                // the layer's simplified contour data.
                                outCurvesContours.Add(Tuple.Create(polyName,
                                    line.Select((p)=> new XYZPoint(p.X,p.Y,currentHeight)).ToList()));
                            }
                        }
                    }

                    // Contour lines are in UTM at this point in time and need to be converted to lat long, as AddLinesTsFileIo expects lat longs rather than UTM
                    foreach (var c in outCurvesContours)
                    {
                        for(int i =0;i<c.Item2.Count;i++)
                        {
                            // Only X and Y are replaced with the converted longitude/latitude
                            // values; Z keeps the contour elevation set above.
                            var ll = CoordsConvert.ConvertUtmToLl(c.Item2[i], ProjVars.UtmZone, ProjVars.UtmNs);
                            c.Item2[i].X = ll.X;
                            c.Item2[i].Y = ll.Y;
                        }
                    }

                    outCurves.AddRange(outCurvesContours);
                }

                // By default, export the layers to the current working path, but user has choice
                WindowExportCurve dlg = new WindowExportCurve(
                    GlobalSettings.LastGuidancePath.Client,
                    GlobalSettings.LastGuidancePath.Farm,
                    GlobalSettings.LastGuidancePath.Field,
                    outCurves, _hostID,
                    new List<string>() { "AB Curve", "Adaptive Curve", "Adaptive Curve (all in one)", "Ditch Tracks", "Levee Tracks" });

                // Default to the last options selected
                dlg.CurveType = GlobalSettings.LastGuidancePath.CurveType;
                // The display type, curve type and profile start from the last values saved in
                // GlobalSettings.LastGuidancePath.
                dlg.SystemType = GlobalSettings.LastGuidancePath.DisplayType;
                dlg.Profile = GlobalSettings.LastGuidancePath.Profile;
                dlg.CanChangeCurveType = true;
                dlg.Owner = this._parentWindow;
                // Switched off here so the window handles curves; the point-label export sets it
                // to true.
                dlg.PointLabelExport = false;

                dlg.ShowDialog();
                // Telemetry and the saved client, farm, field and curve settings are only updated
                // when the user confirms with OK.
                if (dlg.IsOkayClicked)
                {
                    Telemetry.TrackFunctionUsage("Export", "GuidanceLines", new string[] { "LayerType", getLayerTypeAsString(layerCollection) });

                    GlobalSettings.LastGuidancePath.updateValues(
                        dlg.Client,
                        dlg.Farm,
                        dlg.Field,
                        dlg.CurveType,
                        dlg.SystemType,
                        dlg.Profile);
                }
            }
        }

        /// <summary>
        /// Enabled only when the project allows guidance line export, preview mode is off, the
        /// parameter is the project's own OverlayLayers collection (compared by reference) and at
        /// least one selected layer is a polyline or contour overlay.
        /// </summary>
        private void layerExportToGuidanceLines_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (!ProjVars.CanExportGuidanceLines || IsInPreviewMode) { e.CanExecute = false; return; }

            LayerVariablesCollection layerCollection = e.Parameter as LayerVariablesCollection;

            bool canExport = false;
            if (ProjVars != default && layerCollection == ProjVars.OverlayLayers)
            {
                var selected = ProjVars.OverlayLayers.GetSelected().Where((l) =>
                  {
                      return l is PolylineOverlay || l is ContourLinesOverlay;
                  }).ToList();
                canExport = selected.Count > 0;
            }
            e.CanExecute = canExport;
        }

        /// <summary>
        /// Returns new PointLabel objects with the same text and locations converted from UTM to
        /// latitude/longitude; the input list is left as it is and an empty input gives an empty
        /// list.
        /// </summary>
        public List<PointLabel> getPointLabelsAsLl(List<PointLabel> pointLabels)
        {
            List<PointLabel> labelsLl = new List<PointLabel>();
            foreach (PointLabel l in pointLabels)
            {
                var label_LL = new PointLabel()
                {
                    Label = l.Label,
                    Location = CoordsConvert.ConvertUtmToLl(l.Location, ProjVars.UtmZone.ToString() + ProjVars.UtmNs.ToString()),
                };
                labelsLl.Add(label_LL);
            }
            return labelsLl;
        }

        /// <summary>
        /// Collects the labels of every selected point layer in latitude/longitude and opens
        /// WindowExportCurve in point-label mode; curve selections are ignored here.
        /// </summary>
        private void LayerExportToGs3Rcd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            LayerVariablesCollection layerCollection = e.Parameter as LayerVariablesCollection;
            var pointLayers = layerCollection.GetSelected().Where((l) =>
            {
                return l is PointOverlay;
            }).Select((l) =>
            {
                return l as PointOverlay;
            }).ToList();

            if (pointLayers.Count > 0)
            {
                // Stays empty, since this export sends its data through the label list given to
                // the window rather than through curves.
                List<Tuple<string, List<XYZPoint>>> outLines = new List<Tuple<string, List<XYZPoint>>>();

                List<PointLabel> labelsLL = new List<PointLabel>();
                foreach (var pL in pointLayers)
                {
                    // Labels from all selected point layers are appended into one list in layer
                    // order.
                    labelsLL.AddAll(getPointLabelsAsLl(pL.Items.ToList()));
                }

                // By default, export the layers to the current working path, but user has choice
                if (labelsLL.Count > 0)
                {
                    WindowExportCurve dlg = new WindowExportCurve(
                    GlobalSettings.LastGuidancePath.Client,
                    GlobalSettings.LastGuidancePath.Farm,
                    GlobalSettings.LastGuidancePath.Field,
                    outLines, _hostID,
                    new List<string>() { "AB Curve", "Adaptive Curve", "Adaptive Curve (all in one)", "Ditch Tracks", "Levee Tracks" }, labelsLL);

                    // Default to the last options selected
                    dlg.CurveType = GlobalSettings.LastGuidancePath.CurveType;
                    dlg.SystemType = GlobalSettings.LastGuidancePath.DisplayType;
                    dlg.Profile = GlobalSettings.LastGuidancePath.Profile;
                    dlg.CanChangeCurveType = true;
                    dlg.Owner = _parentWindow;
                    // Turns on the point-label export path for the window, which received the
                    // labels as its last constructor argument.
                    dlg.PointLabelExport = true;
                    dlg.ShowDialog();
                    // As with guidance lines, telemetry and the saved guidance settings change
                    // only when OK is clicked.
                    if (dlg.IsOkayClicked)
                    {
                        Telemetry.TrackFunctionUsage("Export", "GS3RCD", new string[] { "LayerType", getLayerTypeAsString(layerCollection) });

                        GlobalSettings.LastGuidancePath.updateValues(
                        dlg.Client,
                        dlg.Farm,
                        dlg.Field,
                        dlg.CurveType,
                        dlg.SystemType,
                        dlg.Profile);
                    }
                }
                else
                {
                    // Reached when the selected point layers hold no labels, so the user is told
                    // instead of being shown an empty export window.
                    MessageBoxHelper.Show($"Failed to find point labels.");
                }

            }
        }

        /// <summary>
        /// Uses the same project, preview and collection checks as the guidance line command but
        /// needs at least one selected PointOverlay.
        /// </summary>
        private void LayerExportToGs3Rcd_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            if (!ProjVars.CanExportGuidanceLines || IsInPreviewMode) { e.CanExecute = false; return; }

            LayerVariablesCollection layerCollection = e.Parameter as LayerVariablesCollection;
            bool canExport = false;
            if (ProjVars != default && layerCollection == ProjVars.OverlayLayers)
            {
                var selected = ProjVars.OverlayLayers.GetSelected().Where((l) =>
                {
                    return l is PointOverlay;
                }).ToList();
                canExport = selected.Count > 0;
            }
            e.CanExecute = canExport;
        }
    }
}
