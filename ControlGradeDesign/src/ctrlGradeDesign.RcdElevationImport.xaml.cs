/*
 * Imports elevation data into the grade design control from John Deere RCD folders and from
 * surface files read through elevation readers. For RCD data, a picked folder is resolved to one
 * or more RCD directories. A background worker lists the stream aliases and the user chooses some.
 * A second worker then imports elevations one folder at a time, calling itself again for each
 * remaining folder and collecting the logs. The last step opens a surfacing window whose
 * ImportSurfaceEvent adds the elevation layer, and an optional path overlay, through
 * ActionManager. The shared BusyIndicationStatus carries progress text and the user's cancel
 * request between the UI and each worker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using CommonLib;
using CommonWindows;
using CommonWindows.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using DotSpatial.Projections;
using JdEicHelpers;
using MapLib;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign;

/// <summary>
/// Interaction logic for ctrlGradeDesign.xaml
/// </summary>
public partial class ctrlGradeDesign : NotifyableUserControl
{
    #region rcd

    /// <summary>
    /// Shows the operation names sorted alphabetically with multi-select, then returns every tuple
    /// whose name was picked, so duplicate names all come back; returns null for an empty input
    /// list, a cancelled dialog or an empty selection.
    /// </summary>
    private IEnumerable<(string Operation, OperationData Data)> chooseAdaptDataToImport(IList<(string Operation, OperationData Data)> data)
    {
        if (data.Count > 0)
        {
            var window = new WindowSelectSingleItemFromList(data.Select(i => i.Operation).OrderBy(i => i).ToList())
            {
                MustSelectAtLeastOne = true,
                Title = "Select the operations you want to import from.",
                ListBoxSelectionMode = SelectionMode.Extended,
                Owner = _parentWindow
            };
            window.ShowDialog();
            if (!window.IsCancelled && window.ListSelections.Count > 0)
            {
                // The Where query is deferred, so it reads window.ListSelections each time the
                // caller enumerates the result.
                return data.Where(tuple => window.ListSelections.Contains(tuple.Operation));
            }
        }
        return null;
    }

    /// <summary>
    /// Asks for a folder, pre-selecting the last used RCD path only while that directory still
    /// exists, and remembers the new choice before importing from it.
    /// </summary>
    private void importElevationFromRcd()
    {

        var dialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog
        {
            Description = "Select the John Deere RCD folder to import from." + Environment.NewLine + "This folder must be named 'RCD'.",
            ShowNewFolderButton = false
        };
        if (!string.IsNullOrEmpty(GlobalSettings.LastUsedRcdPath) && Directory.Exists(GlobalSettings.LastUsedRcdPath))
        {
            dialog.SelectedPath = GlobalSettings.LastUsedRcdPath;
        }

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Saved as soon as a folder is chosen, so the next dialog opens there even if the import
        // below finds nothing or fails.
        GlobalSettings.LastUsedRcdPath = dialog.SelectedPath;

        importElevationFromRcd(dialog.SelectedPath);
    }
    /// <summary>
    /// Resolves a path to RCD folders in one of three ways: the path is itself an RCD folder,
    /// exactly one RCD subfolder exists under it, or the user picks among several.
    /// </summary>
    private void importElevationFromRcd(string path)
    {
        if (Directory.Exists(path))
        {
            var diPick = new DirectoryInfo(path);
            // Upper-casing with the invariant culture makes "rcd" or "Rcd" match as well, and such
            // a folder goes straight to alias selection without any search.
            if (diPick.Name.ToUpperInvariant() == "RCD")
            {
                getLogStreamAliasesFromRcdInBackgroundWorker(new List<DirectoryInfo> { diPick });
                return;
            }

            var rcdSubDirs = new string[] { };
            try
            {
                // Searches the whole tree below the path for directories named RCD; an exception
                // anywhere in the walk aborts the entire search rather than skipping the failing
                // branch.
                rcdSubDirs = Directory.GetDirectories(path, "RCD", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                MessageBox.Show(_parentWindow, string.Format("The search for RCD folders failed: {0}", ex.ToString()));
                return;
            }

            if (rcdSubDirs.Length == 0)
            {
                MessageBox.Show(_parentWindow,
                                "I couldn't find an \'RCD\' folder in the place you asked me to look?");
                return;
            }
            else if (rcdSubDirs.Length == 1)
            {
                // A single match is handled exactly like picking the RCD folder directly, so the
                // user still chooses stream aliases.
                diPick = new DirectoryInfo(rcdSubDirs[0]);
                getLogStreamAliasesFromRcdInBackgroundWorker(new List<DirectoryInfo> { diPick });
                return;
            }

            // With several matches the user picks folders, and those go straight to the elevation
            // import with no alias filter, skipping the alias-selection step.
            var window = new WindowSelectSingleItemFromList(rcdSubDirs.ToList())
            {
                MustSelectAtLeastOne = true,
                Title = "Select the RCD folders you want to import from.",
                ListBoxSelectionMode = SelectionMode.Extended,
                Owner = _parentWindow
            };
            window.ShowDialog();
            if (!window.IsCancelled)
            {
                importElevationFromRcdInBackgroundWorker(window.ListSelections.Select(l => new DirectoryInfo(l)).OrderBy(di => di.Name).ToList());
            }
        }
        else
        {
            MessageBox.Show(_parentWindow,
                            "The directory you are attempting to access does not exist?");
        }
    }

    // Runs to collect the aliases of the streams in the RCD.
    private void getLogStreamAliasesFromRcdInBackgroundWorker(List<DirectoryInfo> directoryInfoList, List<Tuple<LogMetadata, List<List<string>>>> existingLogs = null)
    {
        // Cancellation and progress are enabled so the busy indicator can show the reader's
        // progress messages and relay the user's cancel request.
        BackgroundWorker worker = new BackgroundWorker
        {
            WorkerSupportsCancellation = true,
            WorkerReportsProgress = true
        };

        // IsCancelled is cleared first so that a cancel left over from an earlier run does not
        // stop this one at its first progress report.
        BusyIndicationStatus.BusyIndicatorText = "Examining RCD...";
        BusyIndicationStatus.ShowBusyIndicator = true;
        BusyIndicationStatus.IsCancelled = false;
        BusyIndicationStatus.AllowCancel = true;

        // Takes the first directory and removes it from the caller's list, so the list is changed
        // in place; any further directories in it are not read by this method.
        var directoryInfo = directoryInfoList[0];
        directoryInfoList.RemoveAt(0);

        worker.DoWork += (s, args) =>
        {
            try
            {
                // The reader's progress callback runs on the worker thread and is forwarded
                // through ReportProgress, so the busy indicator is only touched in the
                // ProgressChanged handler; the expected result is a List<string> of aliases.
                var rawStreams = LogHelpers.ImportLogStreamAliasesFromRcd(directoryInfo, _hostID, false, (sender, state) => { worker.ReportProgress(state.ProgressPercentage, state.UserState); });

                args.Result = rawStreams;
            }
            catch (Exception ex)
            {
                // The exception is stored as the result instead of being rethrown, so args.Error
                // stays null and the final else branch shows its message.
                Telemetry.TrackException(ex, true);
                args.Result = ex;
            }
        };

        worker.ProgressChanged += (s, args) =>
        {
            BusyIndicationStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
            BusyIndicationStatus.BusyIndicatorText = args.UserState.ToString();

            // The UI flag is only checked when a progress report arrives, and CancelAsync is
            // requested just once, because CancellationPending is already true after the first
            // request.
            if (!worker.CancellationPending && BusyIndicationStatus.IsCancelled)
            {
                worker.CancelAsync();
            }
        };
        worker.RunWorkerCompleted += (s, args) =>
        {
            BusyIndicationStatus.ShowBusyIndicator = false;

            // Cancelled is only true when DoWork set args.Cancel, which this DoWork never does.
            if (args.Cancelled)
            {
                // do nothing
            }
            else if (args.Error != null)
            {
                MessageBox.Show(_parentWindow,
                                args.Error.Message);
            }
            else if (args.Result is List<string>)
            {
                var wshcRawStreamsMassEdit = args.Result as List<string>;
                // Sorted in place so the aliases appear alphabetically, and all of them are
                // preselected when the window loads.
                wshcRawStreamsMassEdit.Sort();
                var window = new WindowSelectSingleItemFromList(wshcRawStreamsMassEdit)
                {
                    ListBoxSelectionMode = SelectionMode.Extended,
                    SelectionWindowTitle = "RCD Contents",
                    PromptText = "Select data to import from " + directoryInfo.FullName,
                    SelectAllOnLoad = true,
                    MustSelectAtLeastOne = true,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = _parentWindow
                };
                window.ShowDialog();
                // A false DialogResult or an empty selection ends the flow; otherwise the
                // elevation import starts for this same directory, with no earlier logs and the
                // chosen aliases as a filter.
                if (window.DialogResult == false)
                {
                    // cancelled out
                }
                else if (window.ListSelections == null ||
                         window.ListSelections.Count <= 0)
                {
                    // nothing selected
                }
                else
                {
                    // so try again and pass along those streams we were checking on
                    importElevationFromRcdInBackgroundWorker(new List<DirectoryInfo> { directoryInfo }, null, window.ListSelections);
                }
            }
            else
            {
                var sb = new StringBuilder(_("The result from the RCD import was unexpected...."));
                // Only an Exception stored by the catch above adds a reason line; any other result
                // type gets just the generic text.
                if ((args.Result as Exception) is Exception ex)
                {
                    sb.Append(Environment.NewLine + _("Reason: ") + Environment.NewLine + ex.Message);
                }
                MessageBox.Show(_parentWindow, sb.ToString());
            }
            BusyIndicationStatus.IsCancelled = false;
            BusyIndicationStatus.AllowCancel = false;
        };

        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Imports elevations for the first directory in the list, optionally limited to the given
    /// aliases, and adds them to existingLogs, which carries the logs gathered so far from one call
    /// to the next.
    /// </summary>
    private void importElevationFromRcdInBackgroundWorker(List<DirectoryInfo> directoryInfoList, 
                                                          List<Tuple<LogMetadata, List<List<string>>>> existingLogs = null, 
                                                          List<string> aliases = null)
    {
        BackgroundWorker worker = new BackgroundWorker
        {
            WorkerSupportsCancellation = true,
            WorkerReportsProgress = true
        };

        BusyIndicationStatus.BusyIndicatorText = "Importing from RCD...";
        BusyIndicationStatus.ShowBusyIndicator = true;
        BusyIndicationStatus.IsCancelled = false;
        BusyIndicationStatus.AllowCancel = true;

        // As with the alias scan, the directory is taken off the shared list, so each chained call
        // sees one directory fewer until the list is empty.
        var directoryInfo = directoryInfoList[0];
        directoryInfoList.RemoveAt(0);

        worker.DoWork += (s, args) =>
        {
            try
            {
                // The busy indicator's cancellation token is passed to the reader as well, so the
                // read can stop between progress reports and not only through CancelAsync.
                var logs = LogHelpers.ImportElevationsFromRcd(directoryInfo.FullName, _hostID, aliases, false, BusyIndicationStatus.CancellationToken, (sender, state) =>
                {
                    worker.ReportProgress(state.ProgressPercentage, state.UserState);
                });

                // A null result counts as cancelled only when a cancel was requested; a null
                // result without one is stored, and the completion handler then shows the
                // unexpected-result message.
                if (logs == null && worker.CancellationPending == true)
                {
                    args.Cancel = true;
                    return;
                }
                else
                {
                    args.Result = logs;
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                // Unlike the alias scan, a stored exception here reaches the generic
                // unexpected-result message without its text.
                args.Result = ex;
            }
        };
        worker.ProgressChanged += (s, args) =>
        {
            BusyIndicationStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
            BusyIndicationStatus.BusyIndicatorText = args.UserState.ToString();

            if (!worker.CancellationPending && BusyIndicationStatus.IsCancelled)
            {
                worker.CancelAsync();
            }
        };
        worker.RunWorkerCompleted += (s, args) =>
        {
            BusyIndicationStatus.ShowBusyIndicator = false;

                if (args.Cancelled)
                {
                    // do nothing
                }
                else if (args.Error != null)
                {
                    MessageBox.Show(_parentWindow,
                                    args.Error.Message);
                }
                else if (args.Result is List<Tuple<LogMetadata, List<List<string>>>>)
                {
                    // Example: with three folders where the first two yield nothing, the chain
                    // keeps going and the notice appears only when the third is also empty and no
                    // earlier folder gave logs.
                    var wshcLogs = args.Result as List<Tuple<LogMetadata, List<List<string>>>>;
                    // Only when no folder in the chain yielded any data is the empty notice shown;
                    // otherwise the chain carries on with the remaining folders.
                    if (wshcLogs.Count == 0 && directoryInfoList.Count == 0 && (existingLogs == null || existingLogs.Count == 0))
                    {
                        MessageBox.Show(_parentWindow, "No valid data could be found in this RCD folder.");
                    }
                    else
                    {
                        // The first folder's list becomes the accumulator, and later folders' logs
                        // are appended to that same list.
                        if (existingLogs == null)
                        {
                            existingLogs = wshcLogs;
                        }
                        else
                        {
                            existingLogs.AddRange(wshcLogs);
                        }

                        // The chained call passes the shortened list and the accumulator but no
                        // aliases, so folders after the first are imported with no alias filter.
                        if (directoryInfoList.Count > 0)
                        {
                            importElevationFromRcdInBackgroundWorker(directoryInfoList, existingLogs);
                        }
                        else
                        {
                            // Logs are ordered by their metadata, from grower and farm down to
                            // task and crop, before the user picks which ones to turn into a
                            // surface.
                            var window = new Windows.WindowSurfaceAndImportRcdContents(existingLogs.OrderBy(o => o.Item1.Grower).
                                                                                                    ThenBy(o => o.Item1.Farm).
                                                                                                    ThenBy(o => o.Item1.Field).
                                                                                                    ThenBy(o => o.Item1.Season).
                                                                                                    ThenBy(o => o.Item1.MachineType).
                                                                                                    ThenBy(o => o.Item1.Machine).
                                                                                                    ThenBy(o => o.Item1.MachineModel).
                                                                                                    ThenBy(o => o.Item1.MachineOperator).
                                                                                                    ThenBy(o => o.Item1.MachineOperator).
                                                                                                    ThenBy(o => o.Item1.Task).
                                                                                                    ThenBy(o => o.Item1.Crop).
                                                                                                    ToList());
                            // The surface is only added to the project when the window raises
                            // ImportSurfaceEvent, which the handler below processes.
                            window.ImportSurfaceEvent += windowSurfaceFromPoints_ImportSurfaceEvent;
                            window.Owner = Window.GetWindow(this);
                            // The window gets the project's UTM zone and hemisphere only when the
                            // project already has a zone (greater than zero); otherwise it keeps
                            // its own values.
                            if (ProjVars.UtmZone > 0)
                            {
                                window.UTMZone = ProjVars.UtmZone;
                                window.UTMNS = ProjVars.UtmNs;
                            }
                            window.ShowDialog();
                        }
                    }
                }
                else
                {
                    MessageBox.Show(_parentWindow, "The result from the RCD import was unexpected....");
                }
        
            BusyIndicationStatus.IsCancelled = false;
            BusyIndicationStatus.AllowCancel = false;
        };

        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Builds an elevation layer from the surfacer's raster of the window that raised the event,
    /// and for RCD data also builds an overlay of the driven paths, then imports both as layers.
    /// </summary>
    private void windowSurfaceFromPoints_ImportSurfaceEvent(object sender, Windows.ImportSurfaceEventArgs importSurfaceEventArgs)
    {

        PolylineOverlay overlayLayer = null;
        string sourceFile = "not yet set";

        RasterStoreFast rsfElevations = null;
        if (sender is Windows.WindowSurfaceAndImportRcdContents)
        {
            var window = sender as Windows.WindowSurfaceAndImportRcdContents;
            sourceFile = "RCD Data File";
            rsfElevations = window.pointsSurfacer.SurfaceRasterStore;

            // The overlay is built from the surfacer's polylines and only when at least one
            // exists, so windows without path data add only the elevation layer.
            if (window.pointsSurfacer.Polylines != null && window.pointsSurfacer.Polylines.Count > 0)
            {
                // the overlay shouldn't be applied from the converted
                // polyline points otherwise there could be a LOT of undetected
                // tiny polylines
                overlayLayer = new PolylineOverlay()
                {
                    DisplayName = "Imported paths",
                    UtmZone = rsfElevations.UTMZone,
                    UtmNs = rsfElevations.UTMNS,
                    ShowDistances = false,
                    ShowAngles = false,
                    ShowSlopes = false,
                    UseRealUnitWidth = false
                };
                // Vertices is a flat list, and PolylineIndices records where each polyline starts
                // in it; for example, polylines of 3, 1 and 4 points (the single point doubled to
                // 2) give starts 0, 3 and 5 and nine vertices.
                var indicesOutIndex = 0;
                foreach (var vectorsPoly in window.pointsSurfacer.Polylines)
                {
                    // Empty polylines are skipped entirely and get no start index.
                    if (vectorsPoly.Count > 0)
                    {
                        overlayLayer.PolylineIndices.Add(indicesOutIndex);
                        if (vectorsPoly.Count == 1)
                        {
                            // A one-point polyline is given a copy of its point so every stored
                            // polyline has at least two vertices; this also changes the surfacer's
                            // own list.
                            vectorsPoly.Add(vectorsPoly.First()); // dupe the last one because I need to mimic other apps' ways and because I don't want to consume these in the threshold
                        }

                        foreach (var point in vectorsPoly)
                        {
                            overlayLayer.Vertices.Add(point);
                            indicesOutIndex += 1;
                        }
                    }
                }
                overlayLayer.IsActive = true;
            }
        }
        else if (sender is Windows.WindowSurfaceElevationPoints)
        {
            var window = sender as Windows.WindowSurfaceElevationPoints;
            sourceFile = "CSV Point Data";
            rsfElevations = window.pointsSurfacer.SurfaceRasterStore;
        }

        // The raster is taken as being in meters, whichever window supplied it.
        var elevationLayer = new ElevationLayerVariables(rsfElevations)
        {
            DisplayName = "Elevations",
            SourceFile = sourceFile,
            DataUnits = "METERS"
        };
        // Layers are added through ActionManager, and the map is only synchronised with the
        // elevation layers when that action succeeds.
        var addElevationFromPointsCommand = new Actions.Layers.ImportLayers(ProjVars, new List<LayerVariables> { elevationLayer });

        if (ActionManager.Execute(addElevationFromPointsCommand))
        {
            synchronizeMapperWithLayerList(ProjVars.ElevationLayers);
        }

        // The overlay is imported as a separate action after the elevation layer, whether or not
        // that first action succeeded.
        if (overlayLayer != null)
        {
            var addOverlayLayerCommand = new Actions.Layers.ImportLayers(ProjVars, new List<LayerVariables> { overlayLayer });
            if (ActionManager.Execute(addOverlayLayerCommand))
            {
                synchronizeMapperWithLayerList(ProjVars.OverlayLayers);
            }
        }

        // The zoom and the success message follow whatever the results of the two Execute calls
        // were.
        mapper.ZoomToFullExtent();
        MessageBox.Show(_parentWindow,
                        "The elevation surface was successfully imported. " +
                        "You can go ahead and import more fields if you have more data...",
                        "",
                        MessageBoxButton.OK,
                        MessageBoxImage.Asterisk);
    }

    #endregion rcd

    #region import elevations

    /// <summary>
    /// Reads an elevation file with the given reader inside a busy scope, first settling the
    /// projection, then either imports a TCI file directly or leaves reading and layer creation to
    /// ImportElevationsWindow.
    /// </summary>
    private async Task importElevationFromSurface(IElevationsReader reader, string filename, ProgressChangedEventHandler progressChanged)
    {
        using (BusyIndicationStatus.Start("Loading elevations"))
        {
            ProjectionInfo projInfo = null;
            if (reader is LandXmlSurfacesReader)
            {
                // A LandXML file may carry its own projection; it is read here so that the dialog
                // below is only needed when none was found.
                projInfo = LandXmlSurfacesReader.PreviewProjection(filename);
            }

            // DXF meshes, faces and gridded points, Ezigrade files and LandXML files without a
            // projection all need the user to choose one.
            if (reader is DxfPolyFaceMeshReader || reader is Dxf3dFacesReader || reader is DxfGriddedPointsReader || (reader is LandXmlSurfacesReader && projInfo == null) || reader is EzigradeReader)
            {
                var window = new WindowSelectProjection
                {
                    Owner = _parentWindow
                };
                window.ShowDialog();
                if (window.IsCancelled)
                {
                    // A cancelled projection choice resets the busy status and returns before
                    // anything is read.
                    BusyIndicationStatus.FinishAndResetCancelled();
                    return;
                }

                projInfo = window.GetSelectedProjectionInfo();
                // LandXML also takes its elevation units from the dialog, but only when the
                // projection had to be asked for.
                if (reader is LandXmlSurfacesReader rdr)
                {
                    rdr.ElevationUnits = window.Data.ElevationUnits;
                }
            }

            // The zone and hemisphere are copied into locals before the reads start, so the
            // background read works with the values as they were when the import began.
            var projectUtmZone = ProjVars.UtmZone;
            var projectUtmNs = ProjVars.UtmNs;
            try
            {
                if (reader is TciReader)
                {
                    // The TCI read runs on the thread pool with a NaN pixel size, since the file
                    // already holds its own grids.
                    var newElevations = await Task.Run(() =>
                    {
                        return (reader as TciReader).ReadElevationsAndOtherStuffIntoLayers(filename, FloatingPointPrecision, projectUtmZone, projectUtmNs, projInfo,
                            double.NaN, // the TCI file holds its grids; no pixel size is used
                            progressChanged,
                            BusyIndicationStatus.CancellationToken);
                    });

                    // A null result ends the import silently, without adding layers or zooming.
                    if (newElevations == null)
                    {
                        return;
                    }

                    // The first existing elevation layer is compared with the first new one; for
                    // example, existing 1 m cells against new 2 m cells give a warning that
                    // advises resampling, but the import still goes ahead.
                    var possibleGrids = ProjVars.ElevationLayers?.OfType<ElevationLayerVariables>()?.FirstOrDefault();
                    if (possibleGrids != null)
                    {
                        var existingPixelSize = possibleGrids.GridLayer.PixelSize;
                        var newPixelSize = newElevations.OfType<ElevationLayerVariables>().First().GridLayer.PixelSize;
                        if (existingPixelSize != newPixelSize)
                        {
                            CommonLib.HelperCode.MessageBoxHelper.Show($"{_("The imported layers' pixel size ({0}m) does not match with existing layers ({1}m).", existingPixelSize, newPixelSize)}" +
                                Environment.NewLine +
                                $"{_("We strongly recommend you resampling it after import.")}" +
                                Environment.NewLine +
                                "Surface Design Tools - Resample All Layers",
                                _("Alert"));
                        }
                    }

                    var addNewElevationsCommand = new Actions.Layers.ImportLayers(ProjVars, newElevations);
                    if (ActionManager.Execute(addNewElevationsCommand))
                    {
                        synchronizeMapperWithLayerList(ProjVars.ElevationLayers);
                    }
                    mapper.ZoomToFullExtent();
                }
                else
                {
                    // The pixel size stays NaN when the project has no elevation layers; otherwise
                    // the first layer's pixel size is passed to the import window.
                    var pixelSize = double.NaN;
                    if (ProjVars.ElevationLayers.Any())
                    {
                        pixelSize = ProjVars.ElevationLayers.OfType<ElevationLayerVariables>().First().GridLayer.PixelSize;
                    }
                    // The window calls this delegate with its own progress handler and the pixel
                    // size it settles on, so the actual read happens inside the dialog; its
                    // results come back through dialog_ImportSurfaceEvent.
                    var iif = new ImportElevationsWindow(
                        (pcech, pixlSize) =>
                        {
                            return reader.ReadElevationsAndOtherStuffIntoLayers(filename, FloatingPointPrecision, projectUtmZone, projectUtmNs, projInfo, pixlSize, pcech, BusyIndicationStatus.CancellationToken);
                        },
                        reader,
                        ProjVars.UtmZone,
                        ProjVars.UtmNs,
                        pixelSize)
                    {
                        Owner = _parentWindow
                    };
                    iif.ImportSurfaceEvent += dialog_ImportSurfaceEvent;
                    // Any result other than true just returns here, because all layer handling
                    // happens through the window's event.
                    if (iif.ShowDialog() != true)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from either branch are shown and tracked, and the busy scope is still
                // closed when the using block ends.
                MessageBox.Show(_parentWindow, ex.Message,
                    "Elevations Import",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
                Telemetry.TrackException(ex, true);
            }
        }
    }

    /// <summary>
    /// Disables the import command only when its parameter reads "DXF" in any letter case; every
    /// other parameter leaves it enabled.
    /// </summary>
    private void layerImportElevations_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        if (e.Parameter.ToString().ToUpperInvariant() == "DXF")
        {
            e.CanExecute = false;
            return;
        }
        e.CanExecute = true;
    }



    #endregion import elevations

}
