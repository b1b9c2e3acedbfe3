/*
 * Handles the project lifecycle of the grade design control: Save As, setting up a new or loaded
 * project, reacting to project property changes, asking to save, and shutdown. Setup happens in
 * two steps. The overload that takes a ProjectVariables replaces ProjVars and resets the action
 * manager, and the parameterless overload then binds the layer tabs, editors and mapper to
 * ProjVars. The rest handles layer-tab switching, merging layers, building print maps, and keeping
 * map tools and overlay-editor selection modes from being active together. Most methods share
 * ProjVars, ActionManager, _activeOverlayEditor and _activeToolButton, and several completion
 * handlers reset them.
 */
using ControlGradeDesign.Actions.Boundaries;
using ControlGradeDesign.Actions.Overlays;
using ControlGradeDesign.Actions.Regions;
using static ControlGradeDesign.Commands;
using ControlGradeDesign.HelperClasses;
using ControlGradeDesign.Windows;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlSlope;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.Win32;
using NGettext;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using GradeDesignProjectVariables;
using JdEicHelpers;
using MapLib;
using static MapLib.SerializableGridLayer;
using MapperToolbar;
using Messaging;
using static ControlGradeDesign.HelperClasses.CustomRoutedCommands;
using static NGettext.Wpf.Translation;
using Telemetry = CommonLib.Telemetry;
using Mapper;
using Mapper.HelperCode;
using ControlOverlays;
using ControlOverlays.Models;
using WinForms = System.Windows.Forms;
using ScriptableActions;
using GlobalLib;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for ctrlGradeDesign.xaml
    /// </summary>
    public partial class ctrlGradeDesign : NotifyableUserControl
    {
        /// <summary>
        /// Shows a Save As dialog and writes the project compressed. Returns false in preview mode,
        /// when the dialog is cancelled, or when writing or anything around it fails; returns
        /// true otherwise, and the file is then added to the recent list.
        /// </summary>
        private bool saveProjectAs()
        {
            // Preview mode never writes a file, so this returns before any dialog is shown.
            if (IsInPreviewMode)
                return false;

            string filename;
            try
            {
                // The suggested name drops the folder and extension of the current file, so
                // "C:\jobs\field.pctgdp" is offered as "field". AddExtension restores ".pctgdp"
                // when the first filter is chosen.
                filename = ProjVars.Filename == null ? "saved project.pctgdp" : Path.GetFileNameWithoutExtension(ProjVars.Filename);

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = filename,
                    Filter = "project files (*.pctgdp)|*.pctgdp|All files (*.*)|*.*",
                    AddExtension = true,
                    FilterIndex = 1,
                    RestoreDirectory = true,
                    OverwritePrompt = true
                };

                // The remembered folder is used only if it still exists; otherwise the dialog
                // picks its own starting folder.
                if (Directory.Exists(GlobalSettings.LastSeenPctgdpPath))
                    dlg.InitialDirectory = GlobalSettings.LastSeenPctgdpPath;

                // Show save file dialog box
                bool? result = dlg.ShowDialog(this.GetLogicalParent<Window>());

                // Process save file dialog box results
                if (result != true)
                    return false;

                // The inner try separates file-writing errors, which get specific messages, from
                // failures in the dialog or setup, which reach the outer catch.
                filename = dlg.FileName;
                try
                {
                    // The folder is remembered before writing, so the next dialog opens there even
                    // if this save fails.
                    GlobalSettings.LastSeenPctgdpPath = Path.GetDirectoryName(filename);
                    // Save As always writes the compressed format, whatever the project held
                    // before.
                    ProjVars.Compressed = true;
                    ProjVars.Save(filename);
                    ProjVars.SetModifiedFlag();
                }
                catch (Exception ex)
                {
                    if (ex is GridSerializerException gex)
                    {
                        // The serializer exception carries the grid that failed, so the matching
                        // elevation layer is looked up to put its display name in the message. The
                        // name is null if no layer owns that grid.
                        var elevationLayerVariablese = ProjVars.ElevationLayers.OfType<ElevationLayerVariables>().FirstOrDefault(e => e.GridLayer == gex.SerializableGridLayer);
                        MessageBox.Show(_parentWindow, 
                            "One of the layers (" + elevationLayerVariablese?.DisplayName, 
                            "Saving file failed");
                    }
                    else if (ex is UnauthorizedAccessException)
                    {
                        // Access denied is treated as a read-only or finalized project, and the
                        // user is pointed to a new filename.
                        MessageBox.Show(_parentWindow, 
                            ex.Message + Environment.NewLine +"Try saving the file to a new filename using 'Save As'",
                            "Is this a finalized project?");
                    }
                    else if (ex is IOException)
                    {
                        MessageBox.Show(_parentWindow, 
                            ex.Message + Environment.NewLine +"Try saving the file to a new path using 'Save As'",
                            "Saving file failed");
                    }
                    else
                    {
                        // Only errors of an unexpected type are also sent to telemetry; the known
                        // file errors are shown to the user only.
                        MessageBox.Show(_parentWindow, ex.Message);
                        Telemetry.TrackException(ex, outermost: false);
                    }
                    return false;
                }
                // The modified flag is cleared only after the inner save has finished without an
                // exception.
                ProjVars.ResetModifiedFlag();
                Notifier.Info("Project saved.");
            }
            catch (Exception ex)
            {
                // This catches failures outside the file write itself, for example while building
                // or showing the dialog.
                MessageBox.Show(_parentWindow, ex.Message, "There was a problem saving the project. :-(");
                Telemetry.TrackException(ex, outermost: false);
                return false;
            }

            // Only a save that succeeded reaches this point, so the recent-files list never gets a
            // path that was not written.
            if (!string.IsNullOrEmpty(filename))
                ctrlRecentFileList.InsertFile(filename);

            return true;
        }

        /// <summary>
        /// Replaces the current project with projectVars, or with a new blank project when it is
        /// null. It also closes the 3D viewer and the water simulation, disposes the old ProjVars
        /// and resets the main action manager. Change tracking is off for the whole setup and is
        /// turned back on in the finally block. The parameterless overload must run afterwards to
        /// bind the UI.
        /// </summary>
        private void initializeProject(ProjectVariables projectVars, bool startAutosave, bool askForProjectTypeIfRequired = true)
        {

            try
            {
                close3DViewer();
                closeSurfaceWaterSimulation();

                // Blank inputProject if required

                if (projectVars == null)
                {
                    // A blank project gets default group names and the print logo settings from
                    // the global settings. IdHandler is reset so new layer ids start again for the
                    // empty project.
                    projectVars = new ProjectVariables();
                    projectVars.IgnoreIsModifiedChanges = true;

                    // Layer group names

                    projectVars.BoundaryLayers.Name = "Boundaries";
                    projectVars.ElevationLayers.Name = "Elevations";
                    projectVars.RegionLayers.Name = "Regions";
                    projectVars.OverlayLayers.Name = "Overlays";

                    projectVars.PrintVariables.LogoText = GlobalSettings.PrintVariables.LogoText;
                    projectVars.PrintVariables.LogoFilename = GlobalSettings.PrintVariables.LogoFilename;

                    IdHandler.Reset();
                }
                else
                {
                    // A loaded project also ignores modifications during setup, so changes made
                    // while it is attached do not mark it as modified.
                    projectVars.IgnoreIsModifiedChanges = true;
                }

                WindowReport.ProjectVar = projectVars;

                // Saving is blocked globally while in preview mode.
                GlobalProperties.DisallowSave = IsInPreviewMode;

                // Create new inputProject

                ProjVars?.Dispose();
                // The old project is disposed before the new one takes its place, so nothing keeps
                // using the replaced instance.
                ProjVars = projectVars;

                ActionManager = _mainActionManager;

                // Resetting clears the undo history of the previous project, so undo cannot act on
                // layers that no longer exist.
                ActionManager.Reset();
                
                // Autosave runs only when the caller asks for it; otherwise the new project keeps
                // its own AutoSavePeriod.
                if (startAutosave)
                    ProjVars.AutoSavePeriod = AUTOSAVE_PERIOD;
            }
            finally
            {
                projectVars.IgnoreIsModifiedChanges = false;
            }
        }

        /// <summary>
        /// Second step of setup: binds ProjVars to the UI and relies on ProjVars having been set by
        /// the other overload. Change tracking is suppressed and the modified flag is cleared, so
        /// binding and editor creation leave the project unmodified.
        /// </summary>
        private void initializeProject()
        {
            
            try
            {
                ProjVars.IgnoreIsModifiedChanges = true;

                ProjVars.ResetModifiedFlag();

                // The layers need to be set into the layer control as data contexts since they contain lists of layers.

                layersTabControl.BoundariesTabItem.DataContext = ProjVars.BoundaryLayers;
                // Each tab's DataContext is a whole layer collection, so the tab's list binds to
                // that group's layers.
                layersTabControl.ElevationsTabItem.DataContext = ProjVars.ElevationLayers;
                layersTabControl.RegionsTabItem.DataContext = ProjVars.RegionLayers;
                layersTabControl.OverlaysTabItem.DataContext = ProjVars.OverlayLayers;

                // Add new layers to match contents of overlay

                synchronizeGeometryEditors(ProjVars.BoundaryLayers, _boundaryEditors, false);
                // Creates map editors for every boundary, region and overlay layer already in the
                // project, then loads the elevation layers into the mapper.
                synchronizeGeometryEditors(ProjVars.RegionLayers, _regionEditors, false);
                synchronizeOverlayEditors(ProjVars.OverlayLayers, false);

                synchronizeMapperWithLayerList(ProjVars.ElevationLayers, false, true);

                // From here on, replacing a layer collection or changing the filename or modified
                // state updates the editors or raises the filename event.
                ProjVars.PropertyChanged += onProjVarsPropertyChanged;
                
                // The view is fitted to the extent of the data just loaded.
                mapper.ZoomToFullExtent(false);

                updateLayerSelectionProperties();
            }
            finally
            {
                ProjVars.IgnoreIsModifiedChanges = false;
            }
        }

        /// <summary>
        /// Keeps the map editors and the window title in step with ProjVars. Replacing the boundary
        /// or region collection rebuilds those editors at the active-editor Z-index, and replacing
        /// the overlay collection rebuilds the overlay editors.
        /// </summary>
        private void onProjVarsPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Elevation layer changes are ignored here on purpose.
                case nameof(ProjVars.ElevationLayers):
                    // Don't do anything
                    break;
                case nameof(ProjVars.BoundaryLayers):
                    synchronizeGeometryEditors(ProjVars.BoundaryLayers, _boundaryEditors, false, editorIndex: ACTIVE_EDITOR_Z_INDEX);
                    break;
                case nameof(ProjVars.RegionLayers):
                    synchronizeGeometryEditors(ProjVars.RegionLayers, _regionEditors, false, editorIndex: ACTIVE_EDITOR_Z_INDEX);
                    break;
                case nameof(ProjVars.OverlayLayers):
                    synchronizeOverlayEditors(ProjVars.OverlayLayers, false);
                    break;

                // Synchronize project filename

                case nameof(ProjVars.Filename):
                case nameof(ProjVars.IsModified):
                    // The filename event is raised only on the UI thread. A Filename or IsModified
                    // change raised from another thread passes through without raising it.
                    lock (this)
                    {
                        if (Dispatcher.CheckAccess())
                            RaiseProjectFilenameChangedEvent();
                    }
                    break;
            }
        }

        /// <summary>
        /// Asks to save a modified project. Returns false when the user cancels or the save fails,
        /// so the caller should not go on closing. With stopAutoSaver set, autosave is stopped and
        /// the backup file is deleted once the user has decided.
        /// </summary>
        public bool CheckSaveProject(bool stopAutoSaver = false)
        {
            // In preview mode nothing can be saved, so the user only confirms discarding their
            // work. OK means go ahead.
            if (IsInPreviewMode)
                return MessageBox.Show(_parentWindow, "You are in preview mode. Nothing will be saved. Are you sure you want to do this?",
                    "Exiting...", MessageBoxButton.OKCancel) == MessageBoxResult.OK;

            if (ProjVars != null)
            {
                if (ProjVars.IsModified)
                {
                    var result = MessageBox.Show(
                                        _parentWindow, 
                                        "Project was modified. Would you like to save it?", 
                                        "Save Project",
                                        MessageBoxButton.YesNoCancel);

                    // Cancel keeps the project open. Yes saves and goes on only if the save
                    // succeeds. No goes on without saving.
                    if (result == MessageBoxResult.Cancel)
                        return false; // don't close, return without doing anything

                    if (result == MessageBoxResult.Yes)
                        if (!saveProject())
                            return false; // don't close performSave failed
                }

                // A disposed project is skipped, so its autosave settings and backup file are not
                // touched.
                if (stopAutoSaver && !ProjVars.Disposed)
                {
                    ProjVars.AutoSavePeriod = 0;
                    ProjVars.DeleteBackupFile();
                }

                return true;
            }

            // Without a project there is nothing to save, so closing can go ahead.
            return true;
        }

        /// <summary>
        /// Returns true when the application may close. The _performedShutdown flag makes repeat
        /// calls return true at once.
        /// </summary>
        public async Task<bool> Shutdown()
        {
            // Don't try to close the application twice

            if (_performedShutdown)
                return true;

            // Answering Yes to wait for the report upload cancels this shutdown by returning
            // false.
            if (WindowReport.IsUploadingReport)
                if (MessageBoxHelper.ShowResult(
                    _("Report has not been sent yet. Would you like to wait?"),
                    _("Alert"), button: MessageBoxButton.YesNo) == MessageBoxResult.Yes)

                    return false;


            // While a save is still running, this polls once a second. The first check comes after
            // 1 s and count is raised after each later check, so the prompt appears when count
            // reaches 4, after about 4 s. Each return inside the using block still disposes the
            // busy indicator status.
            if (ProjVars.IsSaving)
                using (BusyIndicationStatus.Start("Saving current project"))
                {
                    var count = 1;
                    await Task.Delay(1000);
                    while (ProjVars.IsSaving)
                    {
                        if (count >= 4)
                        {
                            Telemetry.TrackTrace("tried to exit T3D during saving", SeverityLevel.Information);
                            // If the user confirms, the result is returned straight away without
                            // the save-changes check below.
                            return MessageBoxHelper.ShowResult(_("SOLRORA Design is still saving your project file. If you exit now, your work will be lost.") +Environment.NewLine +
                                                                _("Do you really want to exit?"),
                                _("Alert"), button: MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                        }

                        count++;
                        await Task.Delay(1000);
                    }

                    // Reached when the save finished within the polling window.
                    BusyIndicationStatus.ShowBusyIndicator = false;
                }

            // Expect the caller to handle performSave where required

            if (!CheckSaveProject(true))
                return false;

            // Shutdown is marked as done only after every check has allowed it.
            _performedShutdown = true;
            return true;
        }

        /// <summary>
        /// When a different layer tab is picked, this resets tool and editor state so that tools
        /// tied to the previous tab do not stay active.
        /// </summary>
        private void onLayerTabSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            int index = layersTabControl.SelectedIndex;

            // Uncheck active tool button

            if (_activeToolButton != null && _activeToolButton != buttonCreateSweepSurface && _activeToolButton != buttonSurfaceProfile &&
                _activeToolButton != buttonCreateAutodrains && _activeToolButton != buttonExportControlFile && _activeToolButton != buttonCreatePlaneOfBestFit &&
                _activeToolButton != buttonTransformSurface && _activeToolButton != buttonWarpSurface && !(_activeOverlayEditor is ContourBankEditor))
            {
                // The listed surface tools, and an active contour bank editor, stay checked across
                // tab changes; any other active tool button is unchecked.
                uncheckActiveToolButton();
            }

            // Reset Geometry Editor active tool button

            if (_activeGeometryToolButton != null)
                _activeGeometryToolButton.IsChecked = false;
            // Multi-split buttons are always released, since they belong to a particular layer
            // tab.
            ctrlMultiSplitRegionButton.IsChecked = false;
            ctrlMultiSplitBoundaryButton.IsChecked = false;

            // Adjust editor Z-indexes

            switch (index)
            {
                // The editors of the selected tab get ACTIVE_EDITOR_Z_INDEX, and the other
                // geometry group goes back to its own index, so the active editors are drawn and
                // hit-tested on top.
                case (int)TabItemType.Boundaries:
                    setZIndex(_regionEditors, REGIONS_Z_INDEX);
                    setZIndex(_boundaryEditors, ACTIVE_EDITOR_Z_INDEX);
                    break;
                case (int)TabItemType.Regions:
                    setZIndex(_boundaryEditors, BOUNDARIES_Z_INDEX);
                    setZIndex(_regionEditors, ACTIVE_EDITOR_Z_INDEX);
                    break;
                // Elevation and overlay tabs leave the editor Z-indexes as they are.
                case (int)TabItemType.Elevations:
                    break;
                case (int)TabItemType.Overlays:
                    break;
            }

            // The cursor goes back to the default so a pan or zoom cursor does not carry over to
            // the new tab.
            mapper.TypeOfCursor = MappingCursorType.Default;
            updateLayerSelectionProperties();
        }

        /// <summary>
        /// Gives every editor in the list the same Z-index; an empty list does nothing.
        /// </summary>
        private void setZIndex(List<GeometryEditor2> editors, int zIndex)
        {
            foreach (GeometryEditor2 editor in editors)
                editor.ZIndex = zIndex;
        }

        /// <summary>
        /// Flattens points into interleaved X,Y values. For example, [(1,2),(3,4)] becomes
        /// [1,2,3,4]. A null input gives null and an empty array gives an empty array.
        /// </summary>
        private double[] pointsToDoubles(Point[] points)
        {
            if (points == null)
                return null;

            int nPoints = points.Length;
            var xys = new double[nPoints * 2];
            int index = 0;
            for (int p = 0; p < nPoints; p++)
            {
                var point = points[p];
                xys[index++] = point.X;
                xys[index++] = point.Y;
            }

            return xys;
        }

        /// <summary>
        /// Returns the geometry editor only when exactly one layer is selected and that layer is
        /// active. Otherwise, or when its editor is not a GeometryEditor2, it returns null.
        /// </summary>
        private GeometryEditor2 getSelectedGeometryEditor(LayerVariablesCollection layers)
        {
            var selectedLayers = layers.GetSelected();

            if (selectedLayers.Count != 1)
                return null;

            if (!selectedLayers[0].IsActive)
                return null;

            return selectedLayers[0].Editor as GeometryEditor2;
        }

        /// <summary>
        /// Same single-active-selection rule as for geometry layers, but for overlays. A polyline
        /// overlay that carries contour bank data returns that data's editor instead of its own.
        /// </summary>
        private OverlayEditor getSelectedOverlayEditor()
        {
            var selectedLayers = ProjVars.OverlayLayers.GetSelected();

            if (selectedLayers.Count != 1)
                return null;

            if (!selectedLayers[0].IsActive)
                return null;

            var layer = selectedLayers[0];

            // Special Thing that must be done

            if (layer is PolylineOverlay persistThisPolylineOverlay)
            {
                // A contour bank editor is created when the data has none. The new instance is not
                // kept here, and the returned editor is read back from the data's Editor property.
                if (persistThisPolylineOverlay.HackyContoursOverlay is ContourBankData actuallyContourBankData)
                {
                    if (actuallyContourBankData.Editor == null)
                        new ContourBankEditor(mapper, actuallyContourBankData);

                    // Links the contour data back to the polyline overlay it is stored in.
                    actuallyContourBankData.PersistOverlaylayer = persistThisPolylineOverlay;
                    return actuallyContourBankData.Editor as OverlayEditor;
                }
            }

            // Normal thing

            return layer.Editor as OverlayEditor;
        }

        /// <summary>
        /// Calls Update on each active overlay editor whose layer is linked to surfaces, so they
        /// follow changes in the elevation grids. Null, inactive and unlinked layers are skipped.
        /// </summary>
        private void updateElevationGrids()
        {
            foreach (LayerVariables layer in ProjVars.OverlayLayers)
            {
                if (layer != null && layer.IsActive && layer.LinkedToSurfaces)
                {
                    if (layer.Editor is OverlayEditor editor)
                        editor.Update();
                }
            }
        }

        


        /// <summary>
        /// Compares exact runtime types, so a subclass counts as a different type. A null or empty
        /// list gives false, and a single layer gives true.
        /// </summary>
        private bool areSameType(List<LayerVariables> layers)
        {
            if (layers == null || layers.Count == 0)
                return false;

            var firstLayersType = layers[0].GetType();
            for (int i = 1; i < layers.Count; i++)
            {
                if (layers[i].GetType() != firstLayersType)
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Merges boundary layers through the undoable action manager. When the merge is refused,
        /// the validity error is explained and the user may retry with the checks turned off; that
        /// retry calls this method again with ignoreGeometryValidity set to true.
        /// </summary>
        private void mergeBoundaries(List<LayerVariables> layers, bool ignoreGeometryValidity = false)
        {

            // The cast throws if any layer in the list is not a BoundaryLayerVariables, so callers
            // must pass only boundary layers.
            UndoableAction action = new MergeBoundaries(
                ProjVars.BoundaryLayers, (BoundaryLayerVariables[])layers.Cast<BoundaryLayerVariables>().ToArray(), ignoreGeometryValidity);
            
            if (!ActionManager.Execute(action))
            {
                var merge = ((MergeBoundaries)action).MergeErrors;
                string error = "";
                // The error text comes from the validity error found during the merge. A value not
                // listed leaves the message empty before the question.
                switch (merge)
                {
                    case CommonLib.HelperCode.GeometryValidityErrors.None:
                        error = "The selected layers cannot be merged because... we're not sure why because :-|";
                        break;
                    case CommonLib.HelperCode.GeometryValidityErrors.SelfIntersection:
                        error = "The selected layers cannot be merged because there is some self intersection activity going on.";
                        break;
                    case CommonLib.HelperCode.GeometryValidityErrors.Overlap:
                        error = "The selected layers cannot be merged because there is some overlap activity going on.";
                        break;
                    case CommonLib.HelperCode.GeometryValidityErrors.InternalRing:
                        error = "We can see there are some issues with internal rings.";
                        break;
                    case CommonLib.HelperCode.GeometryValidityErrors.Winding:
                        error = "We can see there are some issues with this boundary data due to winding direction.";
                        break;
                }
                
                // If the retry with checks off fails as well, the same prompt is shown again.
                if (MessageBox.Show(_parentWindow, error +
                        " Do you want to proceed without geometry validity checks? (Weirdness may ensue).",
                        "Merge Layers",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                    mergeBoundaries(layers, true);
            }
        }

        /// <summary>
        /// Region merges run with validity checks on and cannot be retried here; a failure is
        /// reported as an overlap.
        /// </summary>
        private void mergeRegions(List<LayerVariables> layers)
        {

            UndoableAction action = new MergeRegions(
                ProjVars.RegionLayers, (RegionLayerVariables[])layers.Cast<RegionLayerVariables>().ToArray(), false);
            
            if (!ActionManager.Execute(action))
            {
                MessageBox.Show(_parentWindow, "Selected layers cannot be merged because they overlap.",
                    "Merge Layers",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Point overlay merges give only a warning beep when the action manager refuses them.
        /// </summary>
        private void mergePointLabels(List<LayerVariables> layers)
        {
            UndoableAction action = new MergePoints(ProjVars.OverlayLayers, (PointOverlay[])layers.Cast<PointOverlay>().ToArray());

            if (!ActionManager.Execute(action))
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
        }

        /// <summary>
        /// Line overlay merges are handled the same way as point merges.
        /// </summary>
        private void mergeLineLabels(List<LayerVariables> layers)
        {
            UndoableAction action = new MergeLines(ProjVars.OverlayLayers, (LineOverlay[])layers.Cast<LineOverlay>().ToArray());

            if (!ActionManager.Execute(action))
                Beeper.Beep(WARNING_BEEP_FREQUENCY, WARNING_BEEP_DURATION);
        }

        /// <summary>
        /// Rebuilds a print map from the project's active layers. It clears the map, copies the UTM
        /// zone, adds the elevation rasters, then creates editors for boundaries, regions and
        /// overlays on the print map. Layers are added in that order.
        /// </summary>
        public void AddLayersToPrintMap(MapControl mapControl, List<DiscreteColorTableEntry> colorTableList)
        {
            mapControl.DeleteAllLayers();

            mapControl.Visibility = Visibility.Visible;

            mapControl.UTMZone = ProjVars.UtmZone;
            mapControl.UTMNS = ProjVars.UtmNs;

            // Add layer data

            var elevationLayerVariables = ProjVars.ElevationLayers.GetActive().Cast<ElevationLayerVariables>().ToList();
            
            // Elevation layers are added in the reverse of their active order, so the first active
            // layer is added last.
            if (elevationLayerVariables.Count > 0)
                foreach (var layer in elevationLayerVariables.Reverse<ElevationLayerVariables>())
                {
                    // Need to give the overlay a unique name
                    var layerName = layer.MapperId;
                    var envelope = layer.GridLayer.Envelope;
                    

                    // Depth-to-refusal and tomographic surfaces are drawn with the given thematic
                    // colour table. Other surfaces, and all surfaces when no table is given, use
                    // the layer's own elevation bitmap.
                    if (colorTableList != null 
                        && (layer.SurfaceType == SurfaceType.DepthToRefusal || layer.SurfaceType == SurfaceType.Tomographic))
                    {
                        var template = layer.GridLayer.ToRasterStore("Serialized Grid");
                        template.ColorTableList = colorTableList;

                        var wbmp = template.CreateBitmapUsingThematicColors();
                        mapControl.AddRasterData(layerName, envelope, wbmp);
                    }
                    else
                    {
                        // The layer's opacity is divided by 100 before it is passed to the map.
                        mapControl.AddRasterData(layerName, envelope, layer.ElevationBitmap);
                    }

                    // Set opacity to that of the map

                    mapControl.SetLayerOpacity(layerName, layer.Opacity / 100);
                }

            // The editors are created for their effect on the print map; the instances are not
            // kept here.
            foreach (var layer in ProjVars.BoundaryLayers.GetActive())
                new GeometryEditor2(mapControl, layer);

            foreach (var layer in ProjVars.RegionLayers.GetActive())
                new GeometryEditor2(mapControl, layer);
            
            foreach (var layer in ProjVars.OverlayLayers.GetActive())
                createOverlayEditor(mapControl, layer);
        }

        /// <summary>
        /// Shows a single layer on a cleared print map and fills one part polygon with the given
        /// brush. A null partPolygon is passed to SetPolygonFill as it is. The editor is returned
        /// so the caller can adjust it further.
        /// </summary>
        public GeometryEditor2 AddLayerToPrintMap(MapControl mapControl, LayerVariables layer, Brush fill, RegionPolygon partPolygon = null)
        {
            mapControl.DeleteAllLayers();

            mapControl.Visibility = Visibility.Visible;

            mapControl.UTMZone = ProjVars.UtmZone;
            mapControl.UTMNS = ProjVars.UtmNs;

            // Add layer data

            var layerEditor = new GeometryEditor2(mapControl, layer);
            layerEditor.SetPolygonFill(partPolygon, fill);

            return layerEditor;
        }

        /// <summary>
        /// Turning on the left-click surface selection tool cancels whatever selection or editing
        /// mode the active overlay tool had, so only one of them reacts to clicks. When no such
        /// editor is active, the tool button is unchecked instead.
        /// </summary>
        private void onSurfaceSelectionToolSelected(object sender, EventArgs args)
        {
            if (RegionSelectButtons.IsSelectionToolActive)
            {
                if (_activeOverlayEditor is ControlPlaneOfBestFit.PlaneOfBestFitEditor)
                    ((_activeOverlayEditor as ControlPlaneOfBestFit.PlaneOfBestFitEditor).Layer as ControlPlaneOfBestFit.PlaneOfBestFitData).SelectionMode
                        = ControlPlaneOfBestFit.SelectionMode.None;
                else if (_activeOverlayEditor is ControlOverlays.SurfaceSweepTool.SweepSurfaceEditor)
                    (_activeOverlayEditor as ControlOverlays.SurfaceSweepTool.SweepSurfaceEditor).StopEditingDrain();
                else if (_activeOverlayEditor is ControlTransformSurface.TransformSurfaceEditor tse)
                    (tse.Layer as ControlTransformSurface.SurfaceTransform).SelectionMode = ControlTransformSurface.SelectionMode.None;
                // WarpSurface uses right-click instead
                else if (_activeToolButton != null)
                    _activeToolButton.IsChecked = false;

                if (_activeGeometryToolButton != null)
                    _activeGeometryToolButton.IsChecked = false;
            }
        }
        
        /// <summary>
        /// Pan and zoom first clear any selection mode through onMapperToolSelected, then set the
        /// cursor.
        /// </summary>
        private void pan_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            onMapperToolSelected();
            mapper.TypeOfCursor = MappingCursorType.Pan;
        }

        private void zoom_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            onMapperToolSelected();
            mapper.TypeOfCursor = MappingCursorType.Magnifier;
        }

        /// <summary>
        /// Fits the whole data extent; unlike pan and zoom, it does not change selection modes or
        /// the cursor.
        /// </summary>
        private void zoomAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mapper.ZoomToFullExtent(false);
        }

        /// <summary>
        /// Turns off the selection tool, the cursor override and any overlay selection mode before
        /// a mapper tool is used. Contour bank and autodrain editors keep their tool button
        /// checked; other tools without a special case lose it.
        /// </summary>
        private void onMapperToolSelected()
        {
            RegionSelectButtons.DeactivateSelectionTool();

            mapper.TypeOfCursorOverride = null;

            // Selection mode can be for surface ROIs, surface sweeps, and transform surfaces
            if (_activeOverlayEditor is ControlPlaneOfBestFit.PlaneOfBestFitEditor)
                ((_activeOverlayEditor as ControlPlaneOfBestFit.PlaneOfBestFitEditor).Layer as ControlPlaneOfBestFit.PlaneOfBestFitData).SelectionMode
                    = ControlPlaneOfBestFit.SelectionMode.None;
            else if (_activeOverlayEditor is ControlOverlays.SurfaceSweepTool.SweepSurfaceEditor)
                _activeOverlayEditor.EditMode = OverlayEditMode.None;
            else if (_activeOverlayEditor is ControlTransformSurface.TransformSurfaceEditor tse)
                (tse.Layer as ControlTransformSurface.SurfaceTransform).SelectionMode = ControlTransformSurface.SelectionMode.None;
            // WarpSurface uses right-click instead
            else if (!(_activeOverlayEditor is ContourBankEditor)
                && !(_activeOverlayEditor is ControlOverlays.AutodrainsTool.AutodrainsEditor)
                && _activeToolButton != null)
                _activeToolButton.IsChecked = false;

            // The geometry tool button is released in every case.
            if (_activeGeometryToolButton != null)
                _activeGeometryToolButton.IsChecked = false;
        }

        /// <summary>
        /// This handler and the three below enforce the same rule in the other direction: when an
        /// overlay tool enters its own selection or edit mode, the left-click selection tool is
        /// turned off.
        /// </summary>
        private void onBestFitDataPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Changes are ignored unless the plane-of-best-fit editor is the active overlay
            // editor.
            if (!(_activeOverlayEditor is ControlPlaneOfBestFit.PlaneOfBestFitEditor editor))
                return;

            // Deactivate any left-click selection mode from the right-click selection tools
            if (args.PropertyName == nameof(ControlPlaneOfBestFit.PlaneOfBestFitData.SelectionMode)
                && (editor.Layer as ControlPlaneOfBestFit.PlaneOfBestFitData).SelectionMode
                != ControlPlaneOfBestFit.SelectionMode.None)
            {
                RegionSelectButtons.DeactivateSelectionTool();
            }
        }

        /// <summary>
        /// Only a change in the sweep editor's EditMode to a value other than None matters here.
        /// </summary>
        private void onDrainsDataPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Deactivate any left-click selection mode from the right-click selection tools
            if (_activeOverlayEditor is ControlOverlays.SurfaceSweepTool.SweepSurfaceEditor
                && args.PropertyName == nameof(ControlOverlays.SurfaceSweepTool.SweepSurfaceEditor.EditMode)
                && _activeOverlayEditor.EditMode != OverlayEditMode.None)
            {
                RegionSelectButtons.DeactivateSelectionTool();
            }
        }

        private void onSurfaceTransformPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Deactivate any left-click selection mode from the right-click selection tools
            if (_activeOverlayEditor is ControlTransformSurface.TransformSurfaceEditor editor
                && args.PropertyName == nameof(ControlTransformSurface.SurfaceTransform.SelectionMode)
                && (editor.Layer as ControlTransformSurface.SurfaceTransform).SelectionMode
                != ControlTransformSurface.SelectionMode.None)
            {
                RegionSelectButtons.DeactivateSelectionTool();
            }
        }

        private void onSurfaceWarpPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // Warp uses right-click selection, so only its SelectionMode change to a value other
            // than None is acted on.
            if (!(_activeOverlayEditor is ControlWarpSurface.WarpSurfaceEditor editor))
                return;

            // Deactivate any left-click selection mode from the right-click selection tools
            if (args.PropertyName == nameof(ControlWarpSurface.SurfaceWarp.SelectionMode)
                && (editor.Layer as ControlWarpSurface.SurfaceWarp).SelectionMode
                != ControlWarpSurface.SelectionMode.None)
            {
                RegionSelectButtons.DeactivateSelectionTool();
            }
        }

        /// <summary>
        /// Completion handlers uncheck their tool button. Plane of best fit, sweep surface, contour
        /// banks and surface profile also switch ActionManager back to the main manager.
        /// </summary>
        private void onPlaneOfBestFitCompleted(object sender)
        {
            ActionManager = _mainActionManager;
            buttonCreatePlaneOfBestFit.IsChecked = false;
        }

        private void onSweepSurfaceCompleted(object sender)
        {
            ActionManager = _mainActionManager;
            buttonCreateSweepSurface.IsChecked = false;
        }

        private void onContourBankCompleted(object sender)
        {
            ActionManager = _mainActionManager;
            buttonCreateContourBanks2.IsChecked = false;
        }

        /// <summary>
        /// Transform, warp and the analysis tools below only uncheck their button and leave
        /// ActionManager as it is.
        /// </summary>
        private void onTransformSurfaceCompleted(object sender)
        {
            buttonTransformSurface.IsChecked = false;
        }

        private void onWarpSurfaceCompleted(object sender)
        {
            buttonWarpSurface.IsChecked = false;
        }

        private void onSurfaceProfileCompleted(object sender)
        {
            ActionManager = _mainActionManager;
            buttonSurfaceProfile.IsChecked = false;
        }

        private void onDepressionsCompleted(object sender)
        {
            buttonDepressions.IsChecked = false;
        }

        private void onDepressionsFillCompleted(object sender)
        {
            buttonDepressionsFill.IsChecked = false;
        }

        private void onLandscapeChangeCompleted(object sender)
        {
            buttonLandscapeChange.IsChecked = false;
        }

        private void onAccumulatedFlowCompleted(object sender)
        {
            buttonAccumulateFlow.IsChecked = false;
        }

        private void onWatershedsCompleted(object sender)
        {
            buttonWatersheds.IsChecked = false;
        }

        private void onWetnessIndexCompleted(object sender)
        {
            buttonWetnessIndex.IsChecked = false;
        }
    }
}
