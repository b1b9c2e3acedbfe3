/*
 * Implements the file, print and layer commands of the grade design control, and forwards mouse
 * events from a cursor panel to the map control. Every command pairs an Executed handler with a
 * CanExecute handler, and the CanExecute handler gates it on the current ProjVars, the layer
 * collection passed as the command parameter, and how many layers are selected. Opening a project
 * goes through OpenFile, whose background work reports back through the progress and completion
 * handlers here. Layer changes are wrapped in undoable actions and run through an action manager.
 * GlobalSettings.LastSeenPctgdpPath and the recent file list are shared by the open and
 * recent-file paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CommonLib;
using CommonLib.HelperCode;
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
using ControlGradeDesign.Actions.Boundaries;
using ControlGradeDesign.Actions.Layers;
using ControlGradeDesign.Windows;
using ControlLandscapeChange;
using ControlLayerManagement.Models;
using ControlLoadTciProject;
using ControlMultiSlice;
using ControlOverlays;
using ControlOverlays.Models;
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
using ControlWettingFront;
using ControlWetnessIndex;
using ControlWheelTrackDesigner;
using GlobalLib;
using GradeDesignProjectVariables;
using MapLib;
using Mapper;
using Messaging;
using ScriptableActions;
using MessageBoxHelper = CommonLib.HelperCode.MessageBoxHelper;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for ctrlGradeDesign.xaml
    /// </summary>
    public partial class ctrlGradeDesign : NotifyableUserControl
    {
        #region Global variables
        /// <summary>
        /// Opens a project chosen from the recent file list. A missing file is reported and dropped
        /// from the list, so it is not offered again.
        /// </summary>
        private void onRecentFileOpen(string filename)
        {
            if (!File.Exists(filename))
            {
                MessageBox.Show(_parentWindow, string.Format("File '{0}' cannot be found.", filename), "Open Recent File", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                ctrlRecentFileList.RemoveFile(filename);
                return;
            }

            // Check if current project has been saved. Give option to save if dirty.
            if (!CheckSaveProject()) return;

            // Stores the folder so the next Open dialog starts there (see fileOpen_Executed). This
            // runs only after the save check, so a cancelled save leaves the stored folder
            // unchanged.
            GlobalSettings.LastSeenPctgdpPath = Path.GetDirectoryName(filename);
            OpenFile(filename);
        }
        #endregion

        /// <summary>
        /// Raised after a project with a filename finishes loading. The null-conditional invoke in
        /// the raiser means having no subscribers is harmless.
        /// </summary>
        public event EventHandler OnProjectFilenameChangedEvent;

        protected virtual void RaiseProjectFilenameChangedEvent()
        {
            OnProjectFilenameChangedEvent?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Raised through RaiseProjectTypeChangedEvent. Like the filename event, it passes empty
        /// EventArgs, so handlers must read the new state from the control itself.
        /// </summary>
        public event EventHandler OnProjectTypeChangedEvent;

        protected virtual void RaiseProjectTypeChangedEvent()
        {
            OnProjectTypeChangedEvent?.Invoke(this, new EventArgs());
        }

        #region Mouse Event Routing

        // Route mouse events to the Image Mapper control. You need to have e.Handled = false in the mapper control for this to work right.
        // Alternative is to comment out the e.Handled line and just use this control and then forward events to handler.
        private void stackPanelMapperCursor_MouseDown(object sender, MouseButtonEventArgs e)
        {
            mapper.RaiseEvent(e);
        }

        private void stackPanelMapperCursor_MouseUp(object sender, MouseButtonEventArgs e)
        {
            mapper.RaiseEvent(e);
        }

        private void stackPanelMapperCursor_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            mapper.RaiseEvent(e);
        }

        private void stackPanelMapperCursor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mapper.RaiseEvent(e);
        }

        private void stackPanelMapperCursor_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            mapper.RaiseEvent(e);
        }

        private void stackPanelMapperCursor_MouseEnter(object sender, MouseEventArgs e)
        {
            mapper.RaiseEvent(e);
        }

        private void stackPanelMapperCursor_MouseLeave(object sender, MouseEventArgs e)
        {
            mapper.RaiseEvent(e);
        }

        private void stackPanelMapperCursor_MouseMove(object sender, MouseEventArgs e)
        {
            mapper.RaiseEvent(e);
        }

        #endregion

        #region File Handling Commands

        /// <summary>
        /// Marks a new project as unmodified, but only if startNewProject actually replaced the old
        /// one. startNewProject itself sets the modified flag, so any other caller of it gets a
        /// project that reads as modified.
        /// </summary>
        private void fileNew_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (startNewProject())
                ProjVars.ResetModifiedFlag();
        }

        /// <summary>
        /// Closes owned sub-windows, runs the optional save check, then swaps in a fresh project.
        /// Returns false if a window refuses to close or the user cancels saving.
        /// </summary>
        private bool startNewProject(bool requireSaveCheck = true)
        {
            // Each pass closes at most one owned window, then checks whether the window count
            // dropped. For example, with three owned windows, passes one to three each close one,
            // and pass four finds none and breaks. A window whose Close is cancelled leaves the
            // count unchanged, so the method returns false. The loop is capped at 20 passes.
            for (int loop = 0; loop < 20; loop++) // Make sure all subordinate windows get closed
            {
                int iCount = Application.Current.Windows.Count;
                bool bOwnerPresent = false;
                // Scans from the last window down and stops before index 0, so the window at index
                // 0 is never closed here. CredentialsWindow instances are also left open.
                for (int i = Application.Current.Windows.Count - 1; i > 0; i--)
                {
                    Window subWin = Application.Current.Windows[i];
                    if (subWin.Owner != null && !(subWin is CredentialsWindow))
                    {
                        bOwnerPresent = true;
                        subWin.Close();
                        break;
                    }
                }
                // If the count is unchanged, either no owned window remained, so the windows are
                // done, or one was found but did not close, so the whole operation is abandoned.
                if (Application.Current.Windows.Count == iCount)
                {
                    if (!bOwnerPresent) break;
                    else return false;
                }
            }

            // Check if current project has been saved. Give option to save if dirty.
            if (requireSaveCheck && !CheckSaveProject()) return false;
            // Holds on to the previous project so it can be disposed only after initializeProject
            // has set up the new one. This keeps the old instance alive during the switch.
            ProjectVariables prevProjectVars = ProjVars;
            initializeProject(null, true, true);
            ProjVars.SetModifiedFlag();
            prevProjectVars.Dispose();

            return true;
        }

        /// <summary>
        /// Shows the Open dialog after the save check. On cancel, the autosave period is set back
        /// to AUTOSAVE_PERIOD. On success, loading is handed to OpenFile.
        /// </summary>
        private void fileOpen_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Check if current project has been saved. Give option to save if dirty.
            if (!CheckSaveProject()) return;

            // Open file dialog
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                DefaultExt = ".pctgdp",
                Filter = "project files (*.pctgdp, *.project)|*.pctgdp;*.project|All files (*.*)|*.*",
                RestoreDirectory = true,
            };

            // Falls back to DefaultProjectLocation when no folder has been remembered yet or the
            // remembered folder no longer exists.
            if (!string.IsNullOrEmpty(GlobalSettings.LastSeenPctgdpPath) && Directory.Exists(GlobalSettings.LastSeenPctgdpPath))
                dlg.InitialDirectory = GlobalSettings.LastSeenPctgdpPath;
            else
                dlg.InitialDirectory = DefaultProjectLocation;

            if (dlg.ShowDialog() == true)
            {
                GlobalSettings.LastSeenPctgdpPath = Path.GetDirectoryName(dlg.FileName);
                OpenFile(dlg.FileName);
            } else
            {
                // Only the cancel path sets the autosave period here. The success path leaves it
                // to OpenFile and the load that follows.
                ProjVars.AutoSavePeriod = AUTOSAVE_PERIOD;
            }
        }

        private void manageAutoBackupsCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            checkForBackupFiles();
        }

        /// <summary>
        /// Enables the backup manager only when backupFilesExist reports backup files. This check
        /// runs whenever WPF re-queries the command.
        /// </summary>
        private void manageAutoBackupsCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = backupFilesExist();
        }

        /// <summary>
        /// Completion handler for the background project load. On error it shows the message and
        /// opens the backup check, so the user can recover from an autosave copy. Otherwise it
        /// installs the loaded ProjectVariables as the current project.
        /// </summary>
        private void onFileOpenCompleted(object sender, RunWorkerCompletedEventArgs args)
        {
            // Setting Cursor to null makes the control use its default cursor again.
            Cursor = null;
            if (args.Error != null)
            {
                var message = $"Project open failed. {args.Error.Message}";
                MessageBox.Show(_parentWindow, message, "File Open");

                checkForBackupFiles();
                return;
            }

            // The worker's Result is expected to be a ProjectVariables. It is used directly after
            // the as-cast.
            var projectVariable = args.Result as ProjectVariables;
            initializeProject(projectVariable, true, true);

            // make sure that a project that is loaded from AutoSave is not going to overwrite actual file.
            if (!string.IsNullOrEmpty(projectVariable.Filename) && Path.GetDirectoryName(projectVariable.Filename).Trim('\\') == ProjectVariables.BackupFolder.Trim('\\'))
            {
                // A project opened from the backup folder is detached from the backup file. The
                // old path is kept in SourceFilename, Filename is cleared, and the project is
                // marked modified, so Save As is forced and an ordinary Save cannot write back
                // into the backup folder. Trim('\\') removes leading and trailing backslashes, so
                // a trailing separator on either path does not stop the match.
                projectVariable.SourceFilename = projectVariable.Filename;
                projectVariable.Filename = null;
                projectVariable.SetModifiedFlag();

                if (saveProjectAs())
                {
                    try // to delete the temp file, but don't sweat it if it won't delete.
                    {
                        // The backup file is deleted only when Save As succeeded, which means the
                        // project now lives at a new path. Any failure to delete it is ignored.
                        File.Delete(projectVariable.SourceFilename);
                    }
                    catch { }
                }
            }

            progressbarStatusBar.Visibility = Visibility.Hidden;
            Notifier.Info("Project loaded.");

            // Filename is null when a backup load's Save As was cancelled. In that case the
            // project is not added to the recent list and no filename-changed event is raised.
            if (projectVariable.Filename != null)
            {
                ctrlRecentFileList.InsertFile(projectVariable.Filename);

                lock (this)
                {
                    // The event is raised only when already on the UI thread, inside a lock on
                    // this control. If CheckAccess fails, the event is skipped rather than
                    // marshalled.
                    if (Dispatcher.CheckAccess())
                        RaiseProjectFilenameChangedEvent();
                }
            }
        }

        /// <summary>
        /// Shows the status bar progress on the first report and then mirrors the worker's 0 to 100
        /// percentage.
        /// </summary>
        private void onFileOpenProgress(object sender, ProgressChangedEventArgs args)
        {
            if (progressbarStatusBar.Visibility != Visibility.Visible)
                progressbarStatusBar.Visibility = Visibility.Visible;
            progressbarStatusBar.Value = args.ProgressPercentage;
        }

        private void fileSave_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            saveProject();
        }

        private void fileSave_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Save is enabled only for an existing project that has unsaved changes, is not
            // read-only, and is not being viewed in preview mode.
            e.CanExecute = ProjVars != null && ProjVars.IsModified && !ProjVars.IsReadOnly && !IsInPreviewMode;
        }

        private void fileSaveAs_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            saveProjectAs();
        }

        private void fileSaveAs_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !IsInPreviewMode;
        }

        /// <summary>
        /// Checks that both the map and statistics templates exist and that the map has something
        /// in view, then opens the print window.
        /// </summary>
        private void print_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (!File.Exists(MapTemplatePath))
            {
                MessageBoxHelper.Show("Could not find a path to " + MapTemplatePath);
                return;
            }

            if (!File.Exists(StatsTemplatePath))
            {
                MessageBoxHelper.Show("Could not find a path to " + StatsTemplatePath);
                return;
            }

            // An empty ViewCoordinatesReal means the mapper has nothing in view, so printing stops
            // with a message before any window is built.
            if (mapper.ViewCoordinatesReal.IsEmpty)
            {
                MessageBoxHelper.Show("Could not find any data to print.");
                return;
            }
            MapPrintWindow mpw = new MapPrintWindow(this, MapTemplatePath, StatsTemplatePath);
            // The logo text and file are captured before the dialog, so any edits made while
            // printing can be detected afterwards.
            var logo = ProjVars?.PrintVariables?.LogoText;
            var logoFile = ProjVars?.PrintVariables?.LogoFilename;
            try
            {
                // The window is opened only when it is enabled after construction. A disabled
                // MapPrintWindow is dropped without a message.
                if (mpw.IsEnabled)
                {
                    Telemetry.TrackFunctionUsage("File", "Print");

                    // Modal, so the logo check below sees the edits made while printing.
                    openWindow(mpw, showDialog: true);

                    if (ProjVars.PrintVariables.LogoText != logo || ProjVars.PrintVariables.LogoFilename != logoFile)
                    {
                        // A changed logo is copied into GlobalSettings, so it becomes the default
                        // elsewhere, and the project is marked modified, so the change gets saved.
                        GlobalSettings.PrintVariables.LogoText = ProjVars.PrintVariables.LogoText;
                        GlobalSettings.PrintVariables.LogoFilename = ProjVars.PrintVariables.LogoFilename;
                        ProjVars.SetModifiedFlag();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the print window are reported to telemetry and shown to the user,
                // and are not rethrown.
                Telemetry.TrackException(ex);
                MessageBox.Show(_parentWindow, ex.Message, "Issue while printing");
            }
        }

        private void print_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !IsInPreviewMode;
        }

        #endregion

        #region Layer Handling

        #region Layer Open

        /// <summary>
        /// Only the boundary collection is actually opened. Any other collection, including
        /// elevation layers that CanExecute also enables, gets a not-supported message.
        /// </summary>
        private void layerOpen_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            if (layersCollection == null)
                return;

            if (layersCollection == ProjVars.BoundaryLayers)
                openBoundaryLayer(layersCollection);
            else
                MessageBox.Show("Sorry, we don't support this option yet.");
        }

        private void layerOpen_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            var enabled = ProjVars != null && (layersCollection == ProjVars.BoundaryLayers || layersCollection == ProjVars.ElevationLayers);
            e.CanExecute = enabled;
        }
        #endregion

        #region Open as Overlay

        /// <summary>
        /// Imports an image as an overlay when invoked on the elevation collection. Other
        /// collections do nothing.
        /// </summary>
        private void layerOpenAsOverlay_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            if (layersCollection == null)
                return;

            if (layersCollection == ProjVars.ElevationLayers)
            {
                try
                {
                    Telemetry.TrackFunctionUsage("Import", "Overlay", "LayerType", getLayerTypeAsString(layersCollection));

                    openOverlayLayer(layersCollection);
                }
                catch (Exception ex)
                {
                    var message = ex.Message;
                    // Overflow and out-of-memory errors get an extra hint that the image may be
                    // too large. The exception is then shown and not rethrown.
                    if (ex is OverflowException || ex is OutOfMemoryException)
                        message += Environment.NewLine + "Maybe it's too big to import";

                    MessageBox.Show(message, "Failed to open overlay image");
                }
            }
        }

        private void layerOpenAsOverlay_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            var enabled = ProjVars != null && layersCollection == ProjVars.ElevationLayers;
            e.CanExecute = enabled;
        }

        #endregion

        #region Create Layer

        private void layerCreate_Executed(object sender, ExecutedRoutedEventArgs e)
        {
        }

        private void layerCreate_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        #endregion

        #region Create from Boundary

        /// <summary>
        /// Passes null as the source boundary, so createRegionLayerFromBoundary works without a
        /// preselected one.
        /// </summary>
        private void layerCreateFromBoundary_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            createRegionLayerFromBoundary(layersCollection, null);
        }

        private void layerCreateFromBoundary_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            var enabled = ProjVars != null && layersCollection == ProjVars.RegionLayers;
            e.CanExecute = enabled;
        }

        private void layerCreateFromSelectedBoundary_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            // Uses the selected boundary layer only when exactly one is selected. With zero or
            // several selected, the command does nothing, matching its CanExecute.
            var boundaryLayers = ProjVars.BoundaryLayers.GetSelected();
            if (boundaryLayers.Count == 1)
            {
                Telemetry.TrackFunctionUsage("Design", "CreateRegionFromSelectedBoundary");

                createRegionLayerFromBoundary(layersCollection, boundaryLayers[0] as BoundaryLayerVariables);
            }
        }

        private void layerCreateFromSelectedBoundary_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var found = false;
            var layersCollection = e.Parameter as LayerVariablesCollection;
            if (ProjVars != null && layersCollection == ProjVars.RegionLayers)
            {
                var boundaryLayers = ProjVars.BoundaryLayers.GetSelected();
                found = boundaryLayers.Count == 1;
            }
            e.CanExecute = found;
        }

        #endregion

        #region Create Boundary From Region/Surface

        /// <summary>
        /// With exactly one layer selected, makes a boundary from it. A region collection uses the
        /// region path, and any other collection is treated as elevation. CanExecute limits the
        /// parameter to those two collections.
        /// </summary>
        private void layerCreateBoundaryFromSelected_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            var selectedLayers = layersCollection.GetSelected();
            if (selectedLayers.Count == 1)
            {
                if (layersCollection == ProjVars.RegionLayers)
                {
                    Telemetry.TrackFunctionUsage("Design", "CreateBoundaryFromSelectedRegion");
                    createBoundaryLayerFromRegion(ProjVars.BoundaryLayers, selectedLayers[0] as RegionLayerVariables);
                }
                else
                {
                    Telemetry.TrackFunctionUsage("Design", "CreateBoundaryFromSelectedSurface");
                    createBoundaryLayerFromElevation(ProjVars.BoundaryLayers, selectedLayers[0] as ElevationLayerVariables);
                }
            }
        }

        private void layerCreateBoundaryFromSelected_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var found = false;
            var layersCollection = e.Parameter as LayerVariablesCollection;
            if (ProjVars != null)
            {
                if (layersCollection == ProjVars.RegionLayers || layersCollection == ProjVars.ElevationLayers)
                {
                    var selectedLayers = layersCollection.GetSelected();
                    found = selectedLayers.Count == 1;
                }
            }
            e.CanExecute = found;
        }

        #endregion

        #region Create Region From Boundary/Surface

        /// <summary>
        /// Mirror of the boundary command: a selected boundary or elevation layer becomes a new
        /// region layer in ProjVars.RegionLayers.
        /// </summary>
        private void layerCreateRegionFromSelected_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            var selectedLayers = layersCollection.GetSelected();
            if (selectedLayers.Count == 1)
            {
                if (layersCollection == ProjVars.BoundaryLayers)
                {
                    Telemetry.TrackFunctionUsage("Design", "CreateRegionFromSelectedBoundary");
                    createRegionLayerFromBoundary(ProjVars.RegionLayers, selectedLayers[0] as BoundaryLayerVariables);
                }
                else
                {
                    Telemetry.TrackFunctionUsage("Design", "CreateRegionFromSelectedSurface");
                    createRegionLayerFromElevation(ProjVars.RegionLayers, selectedLayers[0] as ElevationLayerVariables);
                }
            }
        }

        private void layerCreateRegionFromSelected_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var found = false;
            var layersCollection = e.Parameter as LayerVariablesCollection;
            if (ProjVars != null)
            {
                if (layersCollection == ProjVars.BoundaryLayers || layersCollection == ProjVars.ElevationLayers)
                {
                    var selectedLayers = layersCollection.GetSelected();
                    found = selectedLayers.Count == 1;
                }
            }
            e.CanExecute = found;
        }

        #endregion

        #region Open Overlay Tab

        /// <summary>
        /// Switches the layers tab control to the tab named by a LayerTab parameter. A parameter
        /// that is not a LayerTab is ignored, and an unmapped enum value throws
        /// InvalidOperationException.
        /// </summary>
        private void changeLayerTabIndex_Executed(object sender, ExecutedRoutedEventArgs e)
        {

            if (e.Parameter is LayerTab tab)
            {
                layersTabControl.SelectedIndex = tab switch
                {
                    LayerTab.Elevation => LAYERS_TAB_ELEVATIONS,
                    LayerTab.Boundaries => LAYERS_TAB_BOUNDARIES,
                    LayerTab.Regions => LAYERS_TAB_REGIONS,
                    LayerTab.Overlays => LAYERS_TAB_OVERLAYS,
                    _ => throw new System.InvalidOperationException("That layer tab doesn't exist." + tab.ToString())
                };
            }
        }

        private void changeLayerTabIndex_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        #endregion

        #region Create from Surface Command

        /// <summary>
        /// Sends the region collection to createRegionLayerFromElevation and the boundary
        /// collection to createBoundaryLayerFromElevation, with no preselected source. Any other
        /// collection is ignored.
        /// </summary>
        private void layerCreateFromElevation_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            if (layersCollection == ProjVars.RegionLayers)
                createRegionLayerFromElevation(layersCollection, null);
            else if (layersCollection == ProjVars.BoundaryLayers)
                createBoundaryLayerFromElevation(layersCollection, null);
        }

        private void layerCreateFromElevation_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            var enabled = ProjVars != null && (layersCollection == ProjVars.RegionLayers || layersCollection == ProjVars.BoundaryLayers);
            e.CanExecute = enabled;
        }

        private void layerCreateFromSelectedElevation_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            var elevationLayers = ProjVars.ElevationLayers.GetSelected();
            // eLayer is null unless exactly one elevation layer is selected. CanExecute requires
            // exactly one, so null reaches the create methods only if the command is run without
            // that check.
            var eLayer = elevationLayers.Count == 1 ? elevationLayers[0] as ElevationLayerVariables : null;
            if (layersCollection == ProjVars.RegionLayers)
            {
                createRegionLayerFromElevation(layersCollection, eLayer);
                Telemetry.TrackFunctionUsage("Design", "CreateRegionFromSelectedSurface");
            }
            else if (layersCollection == ProjVars.BoundaryLayers)
            {
                createBoundaryLayerFromElevation(layersCollection, eLayer);
                Telemetry.TrackFunctionUsage("Design", "CreateBoundaryFromSelectedSurface");
            }
        }

        private void layerCreateFromSelectedElevation_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            var enabled = false;
            if (ProjVars != null)
            {
                if (layersCollection == ProjVars.RegionLayers ||
                    layersCollection == ProjVars.BoundaryLayers)
                {
                    enabled = ProjVars.ElevationLayers.GetSelected().Count == 1;
                }
            }
            e.CanExecute = enabled;
        }

        #endregion

        #region Create from Region Command

        /// <summary>
        /// Builds a boundary from the first selected region. Executed accepts any non-zero count,
        /// but CanExecute only enables the command for exactly one selected region.
        /// </summary>
        private void layerCreateFromRegion_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            var regionLayers = ProjVars.RegionLayers.GetSelected();
            if (regionLayers.Count > 0)
            {
                Telemetry.TrackFunctionUsage("Design", "CreateBoundaryFromSelectedRegion");
                createBoundaryLayerFromRegion(layersCollection, regionLayers[0] as RegionLayerVariables);
            }
        }

        private void layerCreateFromRegion_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            // ProjVars may be null here, so the region count is read only when it is set.
            var numRegionsSelected = ProjVars?.RegionLayers.GetSelected().Count();
            // numRegionsSelected is an int?. When it is null, comparing it with 1 gives false, so
            // the command stays disabled without any extra check.
            var enabled = ProjVars != null && layersCollection == ProjVars.BoundaryLayers && numRegionsSelected == 1;
            e.CanExecute = enabled;
        }

        #endregion

        #region Create from Overlay Command

        /// <summary>
        /// Turns the single selected overlay into a boundary through an undoable
        /// CreateBoundaryFromOverlay action. The action also gets the project's UTM zone and
        /// hemisphere flag.
        /// </summary>
        private void layerCreateFromOverlay_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            if (layersCollection == ProjVars.BoundaryLayers)
            {
                var overlayLayers = ProjVars.OverlayLayers.GetSelected();
                if (overlayLayers.Count == 1)
                {
                    Telemetry.TrackFunctionUsage("Design", "CreateBoundaryFromOverlay");
                    var layerVars = overlayLayers[0];

                    UndoableAction action = new CreateBoundaryFromOverlay(ProjVars.BoundaryLayers, layerVars, ProjVars.UtmZone, ProjVars.UtmNs);

                    // A false result from Execute is reported as a self-crossing polygon. That is
                    // the only failure message this command gives.
                    if (!ActionManager.Execute(action))
                    {
                        MessageBox.Show(_parentWindow, "Boundary cannot be created from polygon which crosses itself.", "Create Boundary", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }
            }
        }

        private void layerCreateFromOverlay_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var layersCollection = e.Parameter as LayerVariablesCollection;
            var enabled = false;
            if (ProjVars != null && layersCollection == ProjVars.BoundaryLayers)
            {
                var overlayLayers = ProjVars.OverlayLayers.GetSelected();
                if (overlayLayers.Count == 1)
                {
                    var layerVars = overlayLayers[0];
                    // Only dam, polygon and circle overlays can become boundaries. Any other
                    // overlay type leaves the command disabled.
                    enabled = layerVars is DamOverlay || layerVars is PolygonOverlay || layerVars is CircleOverlay;
                }
            }
            e.CanExecute = enabled;
        }

        #endregion

        #region Add Design Elevation Layer

        /// <summary>
        /// Expects a tuple of design layer, existing layer, insert index, an undo flag and optional
        /// undo data. A parameter of any other type leaves item null.
        /// </summary>
        private void layerAddDesignElevation_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var item = e.Parameter as Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer>;
            var designLayer = item.Item1;
            var existingLayer = item.Item2;
            var layerIndex = item.Item3;
            var addUndoMemento = item.Item4;
            var undoLayer = item.Item5;

            var action = (UndoableAction)new AddDesignElevationLayer(ProjVars.ElevationLayers, designLayer, existingLayer, layerIndex)
            {
                // UndoEnabled comes from the caller, so the caller decides whether this addition
                // creates an undo step.
                UndoEnabled = addUndoMemento,
            };

            if (undoLayer is not null)
            {
                // Supplying a stored grid layer pre-loads the action's undo data before it runs.
                // When it is null, the action keeps whatever undo data it has by default.
                action.SetUndoData(undoLayer);
            }

            _mainActionManager.Execute(action);
        }

        #endregion

        #region Editing Layers

        /// <summary>
        /// Enters geometry edit mode by checking the edit toggle button that belongs to the
        /// boundary, region or overlay collection.
        /// </summary>
        private void layerEdit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var coll = e.Parameter as LayerVariablesCollection;
            if (coll == ProjVars.BoundaryLayers)
                buttonBoundaryGeometryEdit.IsChecked = true;
            else if (coll == ProjVars.RegionLayers)
                buttonRegionGeometryEdit.IsChecked = true;
            else if (coll == ProjVars.OverlayLayers)
                buttonOverlayEdit.IsChecked = true;
        }

        private void layerEdit_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var coll = e.Parameter as LayerVariablesCollection;
            // Editing needs a defined UTM zone as well as one of the three editable collections.
            var enabled = ProjVars != null && ProjVars.IsUtmZoneDefined && (coll == ProjVars.BoundaryLayers || coll == ProjVars.RegionLayers || coll == ProjVars.OverlayLayers);
            e.CanExecute = enabled;
        }

        #endregion

        #region Delete Layer

        /// <summary>
        /// Deletes one layer by index through _mainActionManager. The parameter must be a tuple of
        /// collection and index, and anything else is ignored.
        /// </summary>
        private void layerDelete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var item = e.Parameter as Tuple<LayerVariablesCollection, int>;
            if (item != null)
            {
                var col = item.Item1;
                var layerIndex = item.Item2;
                if (col != null)
                {
                    UndoableAction action = new DeleteLayerAt(col, layerIndex);
                    _mainActionManager.Execute(action);
                }
            }
        }

        private void layersDelete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var item = e.Parameter as Tuple<LayerVariablesCollection, List<LayerVariables>>;
            if (item != null)
            {
                var col = item.Item1;
                var layersToDelete = item.Item2;
                if (col != null)
                {
                    // The list is copied to an array, so later changes to the caller's list do not
                    // affect the action.
                    UndoableAction action = new DeleteLayers(col, layersToDelete.ToArray());
                    ActionManager.Execute(action);
                }
            }
        }

        private void layerDeleteSelected_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var col = e.Parameter as LayerVariablesCollection;
            // An empty selection or a non-collection parameter returns before the confirmation
            // prompt is shown.
            var indices = col?.GetSelectedIndices();
            if (indices == null || indices.Length == 0) return;

            // MessageBoxResult.None is passed as the default result, so only an explicit Yes goes
            // on to delete.
            if (MessageBoxHelper.ShowResult("Delete all selected items? You could lose a lot of work.", "Danger!", MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation, MessageBoxResult.None) != MessageBoxResult.Yes)
                return;

            // All selected indices are removed by one DeleteLayersAt action, so a single undo
            // restores them all.
            UndoableAction action = new DeleteLayersAt(col, indices);
            ActionManager.Execute(action);
        }

        private void layerDeleteSelected_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var col = e.Parameter as LayerVariablesCollection;
            e.CanExecute = col != null && col.GetSelected().Count > 0;
        }

        #endregion

        #endregion
    }
}
