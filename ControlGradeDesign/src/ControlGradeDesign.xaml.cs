using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using CommonWindows.HelperCode;
using ControlGradeDesign.Properties;
using ControlLayerManagement.Models;
using ControlLoadTciProject;
using ControlOverlays;
using ControlOverlays.HelperCode;
using DotSpatial.Data;
using DotSpatial.Projections;
using LASzip.Net;
using System.Text;
using MapLib;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Wpf;
using Microsoft.Win32;
using NGettext.Wpf;
using VelroRa.HelperCode;
using ControlGradeDesign.HelperCode;
using AgGateway.ADAPT.ApplicationDataModel.Logistics;
using ControlMultiSlice;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for ctrlGradeDesign.xaml
    /// </summary>
    public partial class ctrlGradeDesign : NotifyableUserControl
    {
        #region Import

        /// <summary>
        /// Opens the project picker for TCI files and imports the chosen project as a surface.
        /// ShowDialog on this window returns a path, and an empty string means nothing was chosen.
        /// </summary>
        private async Task openTctLoadWindow()
        {
            var windowLoadTciProject = new WindowLoadTciProject(Settings.TciPath);
            // Clearing the reference on close lets the window be released after use.
            windowLoadTciProject.Closed += (objectsender, args) =>
            {
                windowLoadTciProject = null;
            };
            windowLoadTciProject.KeyUp += keyUpToClose;
            windowLoadTciProject.Owner = _parentWindow;
            // The search runs before the dialog is shown, so the list is populated when it opens.
            windowLoadTciProject.applySearch();

            var LoadedTci = string.Empty;
            LoadedTci = windowLoadTciProject.ShowDialog();

            if (LoadedTci != string.Empty)
            {
                try
                {
                    await importElevationFromSurface(new TciReader(), LoadedTci, BusyIndicationStatus.ProgressChangedEventHandler);
                }
                catch (Exception exception)
                {
                    // DataException is treated as an expected input problem. It is shown to the
                    // user but not sent to telemetry.
                    if (!(exception is DataException))
                    {
                        Telemetry.TrackException(exception, true);
                    }

                    System.Windows.MessageBox.Show(_parentWindow, exception.Message, "Import Error", System.Windows.MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Command handler for all surface imports. The command parameter must parse to a
        /// SurfaceFileFormats name, and anything else is ignored.
        /// </summary>
        private async void layerImportElevations_ExecutedAsync(object sender, ExecutedRoutedEventArgs e)
        {
            if (!Enum.TryParse(e.Parameter as string, out SurfaceFileFormats fileFormat))
            {
                return;
            }

            Telemetry.TrackFunctionUsage("Import", fileFormat.ToString(), new[] { "LayerType", "Surface" });
            IElevationsReader elevationsReader = null;

            var dlg = new OpenFileDialog
            {
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true
            };

            // The first switch only chooses the file filter and, where one exists, a reader. The
            // second switch decides how the import actually runs.
            switch (fileFormat)
            {
                case SurfaceFileFormats.Dem:
                    dlg.Filter = "USGS DEM files (*.dem)|*.dem|All files (*.*)|*.*";
                    elevationsReader = new DemReader();
                    break;
                case SurfaceFileFormats.Srtm1:
                    dlg.Filter = "SRTM1 files (*.hgt)|*.hgt|All files (*.*)|*.*";
                    elevationsReader = new Srtm1DemReader();
                    break;
                case SurfaceFileFormats.Srtm3:
                    dlg.Filter = "SRTM3 files (*.hgt)|*.hgt|All files (*.*)|*.*";
                    elevationsReader = new Srtm3DemReader();
                    break;
                case SurfaceFileFormats.Srtm30:
                    dlg.Filter = "SRTM30 files (*.dem)|*.dem|All files (*.*)|*.*";
                    elevationsReader = new Srtm30DemReader();
                    break;
                case SurfaceFileFormats.Xyz:
                    dlg.Filter = "Generic XYZ files (*.xyz)|*.xyz|All files (*.*)|*.*";
                    elevationsReader = new XyzGridReader();
                    break;
                case SurfaceFileFormats.JsonGrid:
                    dlg.Filter = "JSONGrid files (*.jsongrid)|*.jsongrid|All files (*.*)|*.*";
                    elevationsReader = new JsonGridReader();
                    break;
                case SurfaceFileFormats.DxfGriddedPoints:
                    dlg.Filter = "DXF files (*.dxf)|*.dxf|All files (*.*)|*.*";
                    elevationsReader = new DxfGriddedPointsReader();
                    break;
                case SurfaceFileFormats.Dxf3dFaces:
                    dlg.Filter = "DXF files (*.dxf)|*.dxf|All files (*.*)|*.*";
                    elevationsReader = new Dxf3dFacesReader();
                    break;
                case SurfaceFileFormats.DxfPolyFaceMesh:
                    dlg.Filter = "DXF files (*.dxf)|*.dxf|All files (*.*)|*.*";
                    elevationsReader = new DxfPolyFaceMeshReader();
                    break;
                case SurfaceFileFormats.LandXMLSurfaces:
                    dlg.Filter = "LandXML files (*.xml)|*.xml|All files (*.*)|*.*";
                    elevationsReader = new HelperCode.LandXmlSurfacesReader();
                    break;
                case SurfaceFileFormats.Ezigrade:
                    dlg.Filter = "Ezigrade files (*.ezigrade)|*.ezigrade|All files (*.*)|*.*";
                    elevationsReader = new HelperCode.EzigradeReader();
                    break;
                case SurfaceFileFormats.Grd:
                    dlg.Filter = "Surfer grid files (*.grd)|*.grd|All files (*.*)|*.*";
                    elevationsReader = new SurferGridReader();
                    break;
                case SurfaceFileFormats.EsriAscii:
                    dlg.Filter = "Esri ASCII files (*.asc)|*.asc|All files (*.*)|*.*";
                    elevationsReader = new EsriAsciiGridReader();
                    break;
                case SurfaceFileFormats.UkLidar:
                    dlg.Filter = "UK LIDAR files (*.asc)|*.asc|All files (*.*)|*.*";
                    elevationsReader = new UkLidarGridReader();
                    break;
                // LAS has no reader object. It is handled by the extent, classification and
                // elevation pipeline below.
                case SurfaceFileFormats.Las:
                    dlg.Filter = "LASer file format (*.las/z)|*.las;*.laz|All files (*.*)|*.*";
                    break;
                case SurfaceFileFormats.Tordara:

                    dlg.Filter = "PCT Image files (*.tordara)|*.tordara|All files (*.*)|*.*";
                    // If the stored data root is missing, the user is asked to pick one. A null
                    // result means the choice was abandoned and the import stops before any dialog
                    // opens.
                    if (!Directory.Exists(Settings.VADataPath))
                    {
                        Settings.VADataPath = TordaraDataStorage.ChooseVaDataRoot(Settings.VADataPath);
                    }

                    if (Settings.VADataPath != null)
                    {
                        // The dialog starts in the last grower and farm's TordaRaMAGE folder, and
                        // only if that folder exists.
                        var initialpath = Path.Combine(Path.Combine(Settings.VADataPath, Settings.LastGrower), Settings.LastFarm, "TordaRaMAGE");
                        if (Directory.Exists(initialpath))
                        {
                            initialpath = new DirectoryInfo(initialpath).FullName;
                            dlg.InitialDirectory = initialpath;
                        }
                    }
                    else
                    {
                        return;
                    }

                    elevationsReader = new TordaraReader();


                    break;
                case SurfaceFileFormats.Tci:
                    // TCI projects use their own picker instead of the file dialog, so this case
                    // returns early.
                    await openTctLoadWindow();
                    return;                

                case SurfaceFileFormats.FieldLevelII:
                    dlg.Filter = "Trimble Field Level II files (*.gps)|*.gps|All files (*.*)|*.*";
                    elevationsReader = new DotGpsReader();
                    break;
                case SurfaceFileFormats.TciSurvey:
                    // This filter has no "All files" entry, so only .tci files can be picked.
                    dlg.Filter = "SOLRORA files (*.tci)|*.tci";
                    // no specific processing specified here - intercepted later to use code in TCI
                    break;
                case SurfaceFileFormats.CsvPoints:
                    dlg.Filter = "Delimited text files (*.csv, *.tsv, etc)|*.csv;*.tsv;*.txt|All files (*.*)|*.*";
                    break;
                case SurfaceFileFormats.ShpPoints:
                    dlg.Filter = "Shapefiles (*.shp)|*.shp;|All files (*.*)|*.*";
                    break;
                case SurfaceFileFormats.TrimbleMultiPlane:
                    dlg.Filter = "Trimble Multiplane text files (*.txt)|*.txt|All files (*.*)|*.*";
                    break;
                case SurfaceFileFormats.TrimbleFieldLevelXml:
                    dlg.Filter = "FieldLevel XML files (*.xml)|*.xml|All files (*.*)|*.*";
                    break;
                case SurfaceFileFormats.SrtmPoints:
                    dlg.Filter = "SRTM30 files (*.dem)|*.dem|All files (*.*)|*.*";
                    break;
            }

            // ADAPT, RCD and SWM RCD open their own choosers, so the dialog prepared above is not
            // shown for them.
            switch (fileFormat)
            {
                case SurfaceFileFormats.ADAPT:
                    importElevationFromADAPT();
                    break;
                case SurfaceFileFormats.Rcd:
                    importElevationFromRcd();
                    break;
                case SurfaceFileFormats.SwmRcd:
                    importElevationFromSwmRcd();
                    break;
                case SurfaceFileFormats.CsvPoints:
                    dlg.Multiselect = true;
                    if (dlg.ShowDialog() == true)
                    {
                        // Answering Yes enables grid-based thinning. The question is asked once
                        // for all selected files.
                        var value = MessageBox.Show(_parentWindow, "When importing a CSV file with silly high densities of data (like a LiDAR file) we can filter closely spaced points. " + System.Environment.NewLine + System.Environment.NewLine + "However, doing this removes linear structure and should not be done if you want to perform any inline-shifts. " + System.Environment.NewLine + System.Environment.NewLine + "Would you like to filter when importing? " + System.Environment.NewLine + System.Environment.NewLine + "Press No if unsure.", "Filter dense data?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
                        await importElevationFromCsvAsync(dlg.FileNames.ToList(), 0, value);
                    }
                    break;
                case SurfaceFileFormats.ShpPoints:
                    dlg.Multiselect = true;
                    if (dlg.ShowDialog() == true)
                    {
                        {
                            var value = MessageBox.Show(_parentWindow, "When importing a shapefile file with silly high densities of data (like a LiDAR file) we can filter closely spaced points. " + System.Environment.NewLine + System.Environment.NewLine + "However, doing this removes linear structure and should not be done if you want to perform any inline-shifts. " + System.Environment.NewLine + System.Environment.NewLine + "Would you like to filter when importing? " + System.Environment.NewLine + System.Environment.NewLine + "Press No if unsure.", "Filter dense data?", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
                            // The answer is passed straight through. Yes turns on grid thinning
                            // for every selected shapefile.
                            if(value == true)
                            {
                                await importElevationFromShpAsync(dlg.FileNames.ToList(),true);
                            }
                            else
                            {
                                await importElevationFromShpAsync(dlg.FileNames.ToList(),false);
                            }
                        }
                    }
                    break;
                case SurfaceFileFormats.Las:
                    dlg.Multiselect = true;
                    if (dlg.ShowDialog() == true)
                    {
                        importElevationFromLas(dlg.FileNames.ToList());
                    }
                    break;
                case SurfaceFileFormats.TrimbleMultiPlane:
                    dlg.Multiselect = true;
                    if (dlg.ShowDialog() == true)
                    {
                        importElevationFromTrimbleMultiplane(dlg.FileNames.ToList());
                    }
                    break;
                case SurfaceFileFormats.TciSurvey:
                    dlg.Multiselect = true;
                    if (dlg.ShowDialog() == true)
                    {
                        importElevationFromTciSurvey(dlg.FileNames.ToList());
                    }
                    break;
                case SurfaceFileFormats.TrimbleFieldLevelXml:
                    dlg.Multiselect = true;
                    if (dlg.ShowDialog() == true)
                    {
                        importElevationFromTrimbleFieldLevelXml(dlg.FileNames.ToList());
                    }
                    break;
                case SurfaceFileFormats.SrtmPoints:
                    dlg.Multiselect = true;
                    if (dlg.ShowDialog() == true)
                    {
                        importElevationFromSrtm30(dlg.FileNames.ToList());
                    }
                    break;
                // Formats that reach this branch use a single file and the reader picked in the
                // first switch.
                default:
                    if (dlg.ShowDialog() == true)
                    {
                        // A format with a filter but no reader gets a notice instead of an import.
                        if (elevationsReader == null)
                        {
                            System.Windows.MessageBox.Show(_parentWindow, "Format not yet supported." , "Elevations Import", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                            return;
                        }

                        // Check for a DotGps file and change to use the DotGpsReader, since it is Unreconstructed design data
                        if (elevationsReader is TciReader && dlg.FileName.EndsWith(".gps", StringComparison.InvariantCultureIgnoreCase))
                        {
                            elevationsReader = new DotGpsReader();
                        }

                        try
                        {
                            await importElevationFromSurface(elevationsReader, dlg.FileName, BusyIndicationStatus.ProgressChangedEventHandler);
                        }
                        catch (Exception exception)
                        {
                            if (!(exception is DataException))
                            {
                                Telemetry.TrackException(exception, true);
                            }

                            System.Windows.MessageBox.Show(_parentWindow, exception.Message, "Import Error", System.Windows.MessageBoxButton.OK);
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Imports CSV files as surface points (through the points-surface window) or, for a guide,
        /// as an overlay of the given CSV type added to layers; the column dialog, reading and
        /// both outcomes are done by OverlayManager_ImportCsvAction.
        /// </summary>
        private async Task importElevationFromCsvAsync(List<string> filenames, CsvType csvType, bool performGridBasedThinning,
            bool isGuide = false, double lineWidth = 0, LayerVariablesCollection layers = null)
        {
            await OverlayManager_ImportCsvAction(performGridBasedThinning, isGuide, csvType, lineWidth, layers, filenames);
        }

        /// <summary>
        /// Imports shapefile points by converting each file to a temporary CSV and passing those to
        /// the CSV importer. A non-null projectionInfo overrides the projection stored with each
        /// shapefile.
        /// </summary>
        private async Task importElevationFromShpAsync(List<string> filenames, bool performGridBasedThinning, ProjectionInfo projectionInfo = null)
        {
            // All files are checked before any is opened. One missing file aborts the whole batch.
            if (filenames == null || filenames.Count == 0)
            {
                System.Windows.MessageBox.Show(_parentWindow, "Wait, there are no files present?");
                return;
            }

            foreach (var filename in filenames)
            {
                if (!File.Exists(filename))
                {
                    System.Windows.MessageBox.Show(_parentWindow, $"The file {filename} does not appear to exist?", "That's interesting (in an annoying sort of way).");
                    return;
                }
            }

            var shapefilesDict = new Dictionary<string, Shapefile>();

            foreach (var filename in filenames)
            {
                try
                {
                    // When a projection has been supplied, the .prj file is moved aside so that
                    // opening the shapefile does not try to parse the projection that failed
                    // before.
                    if (projectionInfo != null)
                    {
                        var originalPath = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".prj");
                        var tempPath = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".prj_temp");
                        
                        // File.Move throws if the destination exists, so a leftover .prj_temp is
                        // deleted first.
                        if(File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }

                        if (File.Exists(originalPath))
                        {
                            File.Move(originalPath, Path.ChangeExtension(originalPath, ".prj_temp"));
                        }
                    }
					
                    // The open is retried if it runs out of memory.
                    var shapefile = RunWith.RetryIfRunsOutOfMemory(() => Shapefile.OpenFile(filename));
                    shapefilesDict.Add(filename, shapefile);
                    
                    // The .prj file is restored after opening, so the user's files are left as
                    // they were found.
                    if (projectionInfo != null)
                    {
                        var tempPath = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename) + ".prj_temp");
						
						if(File.Exists(tempPath))
						{							
							File.Move(tempPath, Path.ChangeExtension(tempPath, ".prj"));
						}
                    }
                }
                catch (ProjectionException exception)
                {
                    // Only the first failure asks for a projection. The whole batch is then rerun
                    // with the chosen projection, and cancelling abandons the import.
                    if (projectionInfo == null)
                    {
                        System.Windows.MessageBox.Show(_parentWindow, "We could not interpret the supplied projection. Please manually choose a projection.", exception.Message);

                        // present projection selector, and run this function again
                        var windowSelectProjection = new WindowSelectProjection(null);
                        windowSelectProjection.SetProjectionToUtm(ProjVars.UtmZone, ProjVars.UtmNs);
                        windowSelectProjection.ShowDialog();
                        if (windowSelectProjection.IsCancelled)
                        {
                            return;
                        }

                        var newProjectionInfo = windowSelectProjection.GetSelectedProjectionInfo();
                        if (newProjectionInfo != null)
                        {
                            await importElevationFromShpAsync(filenames, performGridBasedThinning, newProjectionInfo);
                        }
                        return;
                    }
                }
                catch (FileNotFoundException exception)
                {
                    Telemetry.TrackException(exception, true);

                    //missing dbf, shx, shp
                    var missings = new List<string>();

                    // This collects every missing sidecar file, so one message can list them all.
                    void CheckIfFileMissing(string path)
                    {
                        if (!File.Exists(path))
                        {
                            missings.Add(path);
                        }
                    }

                    CheckIfFileMissing(Path.ChangeExtension(filename, "SHP"));
                    CheckIfFileMissing(Path.ChangeExtension(filename, "SHX"));
                    CheckIfFileMissing(Path.ChangeExtension(filename, "DBF"));
                    var message = exception.Message;

                    if (missings.Any())
                    {
                        message = Translation._("Every Shapefile must contain at least three files (*.SHP, *.SHX, and *.DBF). These are missing:") +
                                  string.Join(string.Empty, missings.Select(path => "\n" + "• " + path));
                    }

                    System.Windows.MessageBox.Show(_parentWindow, message, "Incomplete Shapefile");
                 
                    return;
                }
                catch (Exception exception)
                {
                    // Known failure types are marked as expected for telemetry. Anything else is
                    // reported as unexpected.
                    var expected = exception is InvalidEsriFormatException
                                   || exception is FileNotFoundException  // Not sure what other errors might lead to this; but we want details about them
                                   || exception is IOException
                                   || exception is OutOfMemoryException;

                    Telemetry.TrackException(exception, expected);

                    // Running out of memory gets a friendlier message than the raw exception text.
                    if (exception is OutOfMemoryException)
                    {
                        System.Windows.MessageBox.Show(_parentWindow, $"Unable to load {string.Join(", ", filenames)} as it is too large. It might help to close other programs and try again.");
                         return;
                    }

                    System.Windows.MessageBox.Show(_parentWindow, exception.Message, "Problem with " + string.Join(", ", filenames));
                    return;
                }
            }

            //Convert all the shapefiles to CSV files in a shared temporary location (accessible by the csv importer function)

            var tempLocation = Path.GetTempPath();

            var csvFilenames = new List<string>();
            foreach (var filename in shapefilesDict.Keys)
            {
                try
                {
                    var shapefile = shapefilesDict[filename];
                    var csvFile = Path.Combine(tempLocation, Path.GetFileNameWithoutExtension(filename) + ".csv");
                    csvFilenames.Add(csvFile);
                    
                    // The user-chosen projection replaces whatever the shapefile carried, before
                    // any reprojection decision.
                    if (projectionInfo != null)
                    {
                        shapefile.Projection = projectionInfo;
                    }

                    // Projected data is converted to WGS84 latitude and longitude before it is
                    // written as CSV.
                    if (!shapefile.Projection.IsLatLon && shapefile.CanReproject)
                    {
                        shapefile.Reproject(KnownCoordinateSystems.Geographic.World.WGS1984);
                    }


                    // The CSV text is built fully in memory, then written in one go.
                    var csv = ShapeFileToCSV(shapefile);
                    File.WriteAllText(csvFile, csv);
                }
                catch (Exception exception)
                {
                    Telemetry.TrackException(exception, false);
                    System.Windows.MessageBox.Show(_parentWindow,
                        exception.Message,
                        "Problem with " + filename);
                    return;
                }
            }

            //Load all the CSVs from temp location.

            try
            {
                var isCsvGuide = false;
                // CSV type 0 and isCsvGuide false mark these files as plain point data.
                CsvType csvType = 0;

                await importElevationFromCsvAsync(csvFilenames,
                    csvType,
                    performGridBasedThinning,
                    isCsvGuide);

                // The temporary CSV files are removed only after the import has finished. A
                // failure at this point is only logged, because the import itself has already
                // completed.
                foreach (var filename in csvFilenames)
                {
                    File.Delete(filename);
                }
            }
            catch (Exception exception)
            {
                Telemetry.TrackException(exception, false);
                Console.WriteLine("Problem deleting temporary csv file for shapefile. Your import should still be successful. Error Message: " + exception.Message);
            }
        }

        /// <summary>
        /// Entry point for LAS/LAZ import. An empty selection is rejected before any background
        /// work starts.
        /// </summary>
        private void importElevationFromLas(List<string> filenames)
        {
            Telemetry.TrackFeature("Las", "Import");

            if (filenames == null || filenames.Count == 0)
            {
                System.Windows.MessageBox.Show(_parentWindow, "Wait, there are no files present?");
                return;
            }

            // Extents and geokeys, then a projection for each file; LasExtentJob goes on to the class reading.
            var job = new LasExtentJob { worker = new BackgroundWorker { WorkerSupportsCancellation = true, WorkerReportsProgress = true }, filenames = filenames, owner = this };
            job.worker.DoWork += job.DoWork;
            job.worker.ProgressChanged += job.ProgressChanged;
            job.worker.RunWorkerCompleted += job.RunWorkerCompleted;
            BusyIndicationStatus.Start("Importing from LAS", true);
            job.worker.RunWorkerAsync();
        }

        /// <summary>
        /// First stage of the LAS import. It collects the extent of every file on a background
        /// thread, then starts reading point classifications on the UI thread when the worker
        /// completes.
        /// </summary>
        private void readExtentsFromLas(List<string> filenames)
        {
            var worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            BusyIndicationStatus.Start("Importing from LAS");

            worker.DoWork += (sender, args) =>
            {
                var fileExtents = new Dictionary<string, LasDetails>();

                var worker2 = sender as BackgroundWorker;
                if (worker2 != null)
                {
                    var filecount = 0;
                    foreach (var lasFilename in filenames)
                    {
                        //Get extent of each LAS file
                        double minX, minY, minZ, maxX, maxY, maxZ;
                        // The geo keys are discarded here, so only the six bounds are kept for
                        // each file.
                        determineExtentOfLasData(lasFilename,
                            out minX, out minY, out minZ, out maxX, out maxY, out maxZ,
                            out _,
                            (lasFilePercentageComplete, message) =>
                            {
                                //show progress of the determining the extent of each file
                                var filePercent = (double)filecount / filenames.Count * 100;
                                filePercent += 1d / filenames.Count * lasFilePercentageComplete;
                                worker2.ReportProgress((int)filePercent, message);
                            });

                        // filecount must be incremented after the extent call, because the
                        // progress callback relies on it counting only finished files.
                        filecount++;
                        // Adding the same file name twice throws, so duplicate selections in the
                        // dialog would end the worker with an error.
                        fileExtents.Add(lasFilename, new LasDetails { Extent = new Rect(new Point(minX, minY), new Point(maxX, maxY)) });
                    }
                }
                
                args.Result = fileExtents;
            };

            worker.ProgressChanged += (sender, args) =>
                {
                    BusyIndicationStatus.Update("Importing from LAS", args.ProgressPercentage, (string)args.UserState, false);
                };
            
            //BackgroundWorker worker, displaying progress, handling errors
            worker.RunWorkerCompleted += (sender, args) =>
            {
                // Reading Result after a worker error would throw it again, so the error is shown
                // here instead.
                if (args.Error != null)
                {
                    BusyIndicationStatus.Stop();
                    Telemetry.TrackException(args.Error, false);
                    System.Windows.MessageBox.Show(_parentWindow, args.Error.Message, "Problem with " + string.Join(", ", filenames));
                    return;
                }

                // A null result becomes an empty dictionary, and then nothing more happens.
                var fileExtents = args.Result as Dictionary<string, LasDetails> ?? new Dictionary<string, LasDetails>();

                // The busy indicator is stopped before the next stage starts its own one.
                BusyIndicationStatus.Stop();

                if (fileExtents.Count == 0)
                {
                    return;
                }

                // Classification reading receives the extents, so extents are never re-read later
                // in the chain.
                readPointClassificationsFromLas(fileExtents);
            };

            worker.RunWorkerAsync();
        }
        
        /// <summary>
        /// Counts points per classification like readPointClassificationsFromLas, but shows no
        /// summary and goes straight on to readLasClassifications (class approval, then importAndFilterLidar).
        /// </summary>
        private void readPointClassesFromLas(Dictionary<string, LasDetails> lasDetails)
        {

            var worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            BusyIndicationStatus.Start("Reading point classes from LAS");

            worker.DoWork += (sender, args) =>
            {
                var noPoints = new Dictionary<int, long>();
                long noInterestingPoints = 0;

                var worker2 = sender as BackgroundWorker;
                if (worker2 != null)
                {
                    var filecount = 0;
                    foreach (var lasFile in lasDetails.Keys)
                    {
                        var filename = lasFile;

                        var isCompressed = Path.GetExtension(filename).ToLowerInvariant() == ".laz";

                        // Each file opens and releases its own laszip instance.
                        var laszip = LASzip.Net.laszip.create();

                        // clean the data-structure
                        laszip.clean();

                        // open the reader
                        if (laszip.open_reader(filename, ref isCompressed) != 0)
                        {
                            // oops, we got an error
                            var exceptionMessage = laszip.error;
                            laszip.close_reader();
                            throw new Exception(exceptionMessage);
                        }

                        long noPointsInFile = 0;
                        laszip.get_number_of_point(ref noPointsInFile);

                        int lastDecileComplete = 0;
                        {
                            int decileComplete;

                            for (var pointNo = 0; pointNo < noPointsInFile; pointNo++)
                            {
                                laszip.read_point();

                                if (laszip.point.classification != 2)
                                {
                                    noInterestingPoints++;
                                }

                                if (noPoints.ContainsKey(laszip.point.classification))
                                {
                                    noPoints[laszip.point.classification]++;
                                }
                                else
                                {
                                    noPoints.Add(laszip.point.classification, 1);
                                }

                                // Reporting happens once per decile of the points read.
                                decileComplete = Convert.ToInt32(10d * pointNo / noPointsInFile);

                                if (decileComplete > lastDecileComplete)
                                {
                                    lastDecileComplete = decileComplete;

                                    var lasFilePercentageComplete = Convert.ToInt32(100d * pointNo / noPointsInFile);
                                    var filePercent = (double)filecount / lasDetails.Count * 100;
                                    filePercent += 1d / lasDetails.Count * lasFilePercentageComplete;

                                    worker2.ReportProgress((int)filePercent, "Reading point classes from " + (Path.GetFileName(filename)));
                                }
                            }
                        }

                        filecount++;
                        laszip.close_reader();
                        laszip.destroy();
                    }
                }
                
                args.Result = new Dictionary<string, object>
                {
                    { "ptsperclass", noPoints},
                    { "interestingpts", noInterestingPoints },
                    { "totalpts", noPoints.Values.Sum() }
                };
            };

            worker.ProgressChanged += (sender, args) =>
                {
                    BusyIndicationStatus.Update("Reading point classes from LAS", args.ProgressPercentage, (string)args.UserState, false);
                };
            
            //BackgroundWorker worker, displaying progress, handling errors
            worker.RunWorkerCompleted += (sender, args) =>
            {
                BusyIndicationStatus.Stop();

                if (args.Result is Dictionary<string, object>)
                {
                    var resultDictionary = args.Result as Dictionary<string, object>;
                    var pointTotals = resultDictionary["ptsperclass"] as Dictionary<int, long>;

                    if (pointTotals != null)
                    {
                        //the default laz is 1, but we are going to treat unclassified as 2 in our software
                        if (pointTotals.First().Key < 10 && pointTotals.ContainsKey(1))
                        {
                            var newvalue = pointTotals[1];
                            pointTotals.Remove(1);

                            if (pointTotals.ContainsKey(2))
                            {
                                pointTotals[2] += newvalue;
                            }
                            else
                            {
                                pointTotals.Add(2, newvalue);
                            }
                        }

                        // Class approval and elevation reading start only when the class tallies were understood.
                        readLasClassifications(lasDetails);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(Application.Current.MainWindow,"Unable to understand point classifications - perhaps there are none?");
                    }
                }
            };

            worker.RunWorkerAsync();
        }

        
        /// <summary>
        /// Second stage of the LAS import. It counts points per classification across all files,
        /// shows a summary to the user, and folds the low classes into class 2 in the tallies.
        /// </summary>
        private void readPointClassificationsFromLas(Dictionary<string, LasDetails> lasDetails)
        {
            var worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            BusyIndicationStatus.Start("Reading point classifications from LAS");

            worker.DoWork += (sender, args) =>
            {
                var noPoints = new Dictionary<int, long>();
                long noInterestingPoints = 0;

                var worker2 = sender as BackgroundWorker;
                if (worker2 != null)
                {
                    var filecount = 0;
                    foreach (var lasFile in lasDetails.Keys)
                    {
                        var filename = lasFile;

                        var isCompressed = Path.GetExtension(filename).ToLowerInvariant() == ".laz";

                        var laszip = LASzip.Net.laszip.create();

                        // clean the data-structure
                        laszip.clean();

                        // open the reader
                        if (laszip.open_reader(filename, ref isCompressed) != 0)
                        {
                            // oops, we got an error
                            var exceptionMessage = laszip.error;
                            laszip.close_reader();
                            throw new Exception(exceptionMessage);
                        }

                        long noPointsInFile = 0;
                        laszip.get_number_of_point(ref noPointsInFile);

                        int lastDecileComplete = 0;
                        {
                            int decileComplete;

                            for (var pointNo = 0; pointNo < noPointsInFile; pointNo++)
                            {
                                laszip.read_point();

                                // "Interesting" counts every point not already in class 2, using
                                // the raw class value from the file.
                                if (laszip.point.classification != 2)
                                {
                                    noInterestingPoints++;
                                }

                                if (noPoints.ContainsKey(laszip.point.classification))
                                {
                                    noPoints[laszip.point.classification]++;
                                }
                                else
                                {
                                    noPoints.Add(laszip.point.classification, 1);
                                }

                                // Integer deciles control reporting, so progress updates about 10
                                // times per file at most.
                                decileComplete = Convert.ToInt32(10d * pointNo / noPointsInFile);

                                if (decileComplete > lastDecileComplete)
                                {
                                    lastDecileComplete = decileComplete;

                                    // Same per-file weighting as in the extent stage. For example,
                                    // with file 0 of 2 at 30%: 0 + 1/2*30 = 15.
                                    var lasFilePercentageComplete = Convert.ToInt32(100d * pointNo / noPointsInFile);
                                    var filePercent = (double)filecount / lasDetails.Count * 100;
                                    filePercent += 1d / lasDetails.Count * lasFilePercentageComplete;

                                    worker2.ReportProgress((int)filePercent, "Reading point classifications from " + (Path.GetFileName(filename)));
                                }
                            }
                        }

                        filecount++;
                        laszip.close_reader();
                        laszip.destroy();
                    }
                }
                
                // The three results are returned under fixed string keys. The completed handler
                // reads them back by those exact names.
                args.Result = new Dictionary<string, object>
                {
                    { "ptsperclass", noPoints},
                    { "interestingpts", noInterestingPoints },
                    { "totalpts", noPoints.Values.Sum() }
                };
            };

            worker.ProgressChanged += (sender, args) =>
                {
                    BusyIndicationStatus.Update("Reading point classifications from LAS", args.ProgressPercentage, (string)args.UserState, false);
                };
            
            //BackgroundWorker worker, displaying progress, handling errors
            worker.RunWorkerCompleted += (sender, args) =>
            {
                BusyIndicationStatus.Stop();

                if (args.Result is Dictionary<string, object>)
                {
                    var resultDictionary = args.Result as Dictionary<string, object>;
                    var pointTotals = resultDictionary?["ptsperclass"] as Dictionary<int, long>;

                    // These casts rely on the DoWork lambda having stored long values under these
                    // keys.
                    var noInterestingPoints2 = (long)resultDictionary["interestingpts"];
                    var noTotalPoints2 = (long)resultDictionary["totalpts"];

                    StringBuilder stringBuilder = new StringBuilder();
                    stringBuilder.AppendLine("No points: " + noTotalPoints2);
                    stringBuilder.AppendLine("No interesting points: " + noInterestingPoints2);
                    stringBuilder.AppendLine("Point classes: ");

                    Debug.Assert(pointTotals != null, nameof(pointTotals) + " != null");
                    foreach (var key in pointTotals.Keys)
                    {
                        // Each line shows class number, name, count and a quality marker derived
                        // from that count.
                        stringBuilder.AppendLine(key + " - " + getLasClassNameFromIndex(key) + ": " + pointTotals[key] + getLasPointQualityIndicator(pointTotals[key]));
                    }

                     // The summary is shown before any reclassification, so the user sees the raw
                     // class numbers from the file.
                     System.Windows.MessageBox.Show(stringBuilder.ToString(), "LiDAR Point Classifications for Open File");

                    if (pointTotals != null)
                    {
                        //the default laz is 1, but we are going to treat unclassified as 2 in our software
                        if (pointTotals.First().Key < 10 && pointTotals.ContainsKey(1))
                        {
                            var newvalue = pointTotals[1];
                            pointTotals.Remove(1);

                            if (pointTotals.ContainsKey(2))
                            {
                                pointTotals[2] += newvalue;
                            }
                            else
                            {
                                pointTotals.Add(2, newvalue);
                            }
                        }
                    }
                    else
                    {
                        System.Windows.MessageBox.Show("Unable to understand point classifications - perhaps there are none?");
                    }
                }
            };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Known names come from the lookup table. Unlisted values 23 to 63 are labelled reserved,
        /// 64 to 255 user definable, and anything else unknown.
        /// </summary>
        internal static string getLasClassNameFromIndex(int index)
        {
            if (DICT_LAS_CLASS_NAMES.TryGetValue(index, out var retVal))
            {
                return retVal;
            }
            if (index >= 23 && index < 64)
            {
                return $"Reserved ({index})";
            }

            if (index >= 64 && index <= 255)
            {
                return $"User Definable ({index})";
            }

            return $"Unknown ({index})";
        }

        /// <summary>
        /// Marks a class whose point count cannot make a surface on its own: at least three points
        /// are needed for one triangle. Enough points get no marker.
        /// </summary>
        internal static string getLasPointQualityIndicator(long pointCount)
        {
            return pointCount < 3 ? " (too few points for a surface)" : string.Empty;
        }

        /// <summary>
        /// Third stage of the LAS import. It reads points from each file, keeps at most one point
        /// per grid cell key, and turns each file into its own point-store layer.
        /// </summary>
#if false // no caller; needs PointsStoreRegionCollection, Mapper.Pointstore, a Message.Send bus and LayerType, which exist nowhere
        private void readElevationFromLas(Dictionary<string, LasDetails> fileExtents)
        {
            var projVarsUtmZone = ProjVars.UtmZone;
            var projVarsUtmNs = ProjVars.UtmNs;

            var worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            BusyIndicationStatus.Start("Importing from LAS");
            
            worker.DoWork += (sender, args) =>
            {
                var resultPointStores = new List<PointsStoreRegionCollection>();

                var worker2 = sender as BackgroundWorker;
                if (worker2 != null)
                {
                    var filecount = 0;
                    foreach (var lasFile in fileExtents.Keys)
                    {
                        var filename = lasFile;
                        var minX = fileExtents[lasFile].Extent.Left;
                        var minY = fileExtents[lasFile].Extent.Top;
                        var maxX = fileExtents[lasFile].Extent.Right;
                        var maxY = fileExtents[lasFile].Extent.Bottom;

                        var isCompressed = Path.GetExtension(filename).ToLowerInvariant() == ".laz";

                        // Each file gets its own laszip instance, which is closed and destroyed
                        // once that file has been read.
                        var laszip = LASzip.Net.laszip.create();

                        // clean the data-structure
                        laszip.clean();

                        // open the reader
                        if (laszip.open_reader(filename, ref isCompressed) != 0)
                        {
                            // An exception thrown inside DoWork does not reach the UI directly.
                            // BackgroundWorker passes it to RunWorkerCompleted as args.Error.
                            throw new Exception(laszip.error);
                        }

                        {
                            var finalpointstore = new Mapper.Pointstore();
                            double xdif = maxX - minX;
                            double ydif = maxY - minY;

                            long noPointsInFile = 0;
                            laszip.get_number_of_point(ref noPointsInFile);

                            int lastDecileComplete = 0;
                            {
                                int decileComplete;

                                for (var pointNo = 0; pointNo < noPointsInFile; pointNo++)
                                {
                                    laszip.read_point();

                                    // Rounding is applied to the scaled value before the offset is
                                    // added. X and Y keep 0.1 unit and Z keeps 0.01 unit. For
                                    // example, scale 0.001 and raw Z 12345 give 12.35 (before the
                                    // offset).
                                    double x = laszip.header.x_offset + Math.Round(laszip.header.x_scale_factor * laszip.point.X, 1);

                                    double y = laszip.header.y_offset + Math.Round(laszip.header.y_scale_factor * laszip.point.Y, 1);

                                    // The file extent is in scaled units, so the 100 x 100 cell key
                                    // is taken from the scaled x and y.
                                    short xcoord = (short)((x - minX) / xdif * 99);
                                    short ycoord = (short)((y - minY) / ydif * 99);

                                    var yx = ycoord * 100 + xcoord;

                                    //for now, taking first point only
                                    if (finalpointstore.dict.ContainsKey(yx))
                                    {
                                        continue;
                                    }

                                    double z = laszip.header.z_offset + Math.Round(laszip.header.z_scale_factor * laszip.point.Z, 2);

                                    var pointClassification = laszip.point.classification;
                                    // Every class below 10 is stored as 2, so the ground and low
                                    // classes become one class in the point store.
                                    if (pointClassification < 10)
                                    {
                                        pointClassification = 2;
                                    }

                                    finalpointstore.AddPoint(new[] { x, y, z, pointClassification }, yx, true);

                                    // Progress is reported once per tenth of the file, which keeps
                                    // cross-thread UI updates down to about 10 per file.
                                    decileComplete = Convert.ToInt32(10d * pointNo / noPointsInFile);
                                    if (decileComplete > lastDecileComplete)
                                    {
                                        lastDecileComplete = decileComplete;

                                        var lasFilePercentageComplete = (int)Math.Truncate(100d * pointNo / noPointsInFile);
                                        // Overall progress is the share of finished files plus
                                        // this file's share. For example, with file 2 of 4 at 50%:
                                        // 1/4*100 + 1/4*50 = 37.
                                        var filePercent = ((double)filecount / fileExtents.Count) * 100;
                                        filePercent += (1d / fileExtents.Count) * lasFilePercentageComplete;

                                        worker2.ReportProgress((int)filePercent, "Reading from LAS " + (Path.GetFileName(filename)));
                                    }
                                }
                            }

                            filecount++;
                            laszip.close_reader();
                            laszip.destroy();

                            resultPointStores.Add(new PointsStoreRegionCollection(finalpointstore));
                        }
                    }
                }
                
                args.Result = resultPointStores;
            };

            worker.ProgressChanged += (sender, args) =>
                {
                    BusyIndicationStatus.Update("Importing from LAS", args.ProgressPercentage, (string)args.UserState, false);
                };
            
            //BackgroundWorker worker, displaying progress, handling errors
            worker.RunWorkerCompleted += (sender, args) =>
            {
                BusyIndicationStatus.Stop();

                // The result is a list of point stores, one per input file, in the order
                // fileExtents was enumerated.
                if (args.Result is List<PointsStoreRegionCollection>)
                {
                    var loadedLayers = args.Result as List<PointsStoreRegionCollection>;

                    if (loadedLayers == null) return;

                    foreach (var loadedLayer in loadedLayers)
                    {
                        // Only the first layer of each collection is announced as a new layer.
                        // Every layer still gets its own analysis-results message.
                        var first = true;
                        foreach (var layer in loadedLayer.Layers)
                        {
                            // Points must be finalised before GetPointsStore is handed to the
                            // layer message.
                            layer.FinalisePoints();
                            if (first)
                            {
                                Message.Send("SET_NEW_LAYER", this,
                                    (LayerType) LayerType.unknown, layer.GetPointsStore(),
                                    Path.GetFileNameWithoutExtension(layer.fileName), isProcessed: true);
                            }

                            first = false;

                            // Zero counts and an empty AnalysisData are sent, so no filtering
                            // statistics are reported for LAS imports.
                            int tenKMeannRaw = 0;
                            int tenKMeannFiltered = 0;

                            Message.Send("SET_ANALYSIS_RESULTS", this, tenKMeannRaw, tenKMeannFiltered, new AnalysisData());
                        }
                    }
                }
            };

            worker.RunWorkerAsync();
        }
#endif

        /// <summary>
        /// Returns the bounding box and any GeoTIFF keys of one LAS/LAZ file. It prefers the header
        /// extent and falls back to scanning every point. progressReport is called only during that
        /// fallback scan.
        /// </summary>
        private void determineExtentOfLasData(string filename, out double minX, out double minY, out double minZ,
            out double maxX, out double maxY, out double maxZ, out LasGeoKeys lasGeoKeys,
            Action<int, string> progressReport)
        {
            var laszip = LASzip.Net.laszip.create();

            // clean the data-structure
            laszip.clean();

            // open the reader
            var isCompressed = Path.GetExtension(filename).ToLowerInvariant() == ".laz";
            long noPointsInFile = 0;

            // A non-zero return from open_reader signals failure. The reader is closed before the
            // library's error text is rethrown, so the native handle is not left open.
            if (laszip.open_reader(filename, ref isCompressed) != 0)
            {
                // oops, we got an error
                var exceptionMessage = laszip.error;
                laszip.close_reader();
                throw new Exception(exceptionMessage);
            }

            // This stays null when the file has no 34735 record. Callers must allow for a missing
            // geo key set.
            lasGeoKeys = null;
            foreach (var vlr in laszip.header.vlrs)
            {
                var user_id = Encoding.ASCII.GetString(vlr.user_id);
                var record_id = vlr.record_id;
                var description = Encoding.ASCII.GetString(vlr.description);
                var data = Encoding.ASCII.GetString(vlr.data);
                var reserved = vlr.reserved.ToString();
                Console.WriteLine(user_id);
                Console.WriteLine(record_id);
                Console.WriteLine(description);
                Console.WriteLine(data);
                Console.WriteLine(reserved);
                Console.WriteLine("--------------");

                // Record id 34735 is the GeoTIFF GeoKeyDirectoryTag. Its first 8 bytes are four
                // little-endian ushorts (key directory version, revision, minor revision, number
                // of keys), read here at offsets 0, 2, 4 and 6.
                if (record_id == 34735)
                {
                    lasGeoKeys = new LasGeoKeys
                    {
                        key_id = BitConverter.ToUInt16(vlr.data, 0),
                        tiff_tag_location = BitConverter.ToUInt16(vlr.data, 2),
                        count = BitConverter.ToUInt16(vlr.data, 4),
                        value_offset = BitConverter.ToUInt16(vlr.data, 6)
                    };

                    for (var keyCount = 0; keyCount < lasGeoKeys.value_offset; keyCount++)
                    {
                        // cutting out the key_id and value_offset fields to 'align' the wKeyID etc with the above
                        // keyID, TiffTagLocation, count, ValueOffset

                        var geoKey = new LasGeoKey()
                        {
                            wKeyID = BitConverter.ToUInt16(vlr.data, 8 + (keyCount * 8)),
                            wTIFFTagLocation = BitConverter.ToUInt16(vlr.data, 8 + (keyCount * 8) + 2),
                            wCount = BitConverter.ToUInt16(vlr.data, 8 + (keyCount * 8) + 4),
                            wValue_Offset = BitConverter.ToUInt16(vlr.data, 8 + (keyCount * 8) + 6)
                        };

                        lasGeoKeys.Keys.Add(geoKey);
                        Console.WriteLine(LasGeoKeys.GetKeyName(geoKey.wKeyID));
                    }
                }

                // Record 34736 (GeoDoubleParamsTag) is stored only if a 34735 record came earlier
                // in the VLR list. If the order is reversed, the doubles are dropped.
                if (record_id == 34736 && lasGeoKeys != null)
                {
                    var payload = vlr.data;
                    // The payload is packed 8-byte doubles. Integer division drops any trailing
                    // partial value, so a 20-byte payload yields 2 doubles.
                    var theArray = new double[payload.Length / 8];

                    for (var i = 0; i < theArray.Length; i++)
                    {
                        theArray[i] = BitConverter.ToDouble(payload, i * 8);
                    }

                    lasGeoKeys.GeoDoubleParamsTag = theArray;
                }

                // Record 34737 (GeoAsciiParamsTag) holds the ASCII strings that the geo keys refer
                // to. It also needs the 34735 record to come first.
                if (record_id == 34737 && lasGeoKeys != null)
                {
                    lasGeoKeys.GeoAsciiParamsTag = Encoding.ASCII.GetString(vlr.data);
                }
            }

            {
                // These sentinels mark "no extent yet". Each is the opposite extreme of its
                // comparison, so the first real value always replaces it.
                minX = double.MaxValue;
                minY = double.MaxValue;
                minZ = double.MaxValue;
                maxX = double.MinValue;
                maxY = double.MinValue;
                maxZ = double.MinValue;

                // The LAS header stores the file's bounding box in scaled real-world units. When
                // it is present it normally replaces all six sentinels and no point scan is
                // needed.
                if (laszip.header != null)
                {
                    minX = laszip.header.min_x;
                    minY = laszip.header.min_y;
                    minZ = laszip.header.min_z;
                    maxX = laszip.header.max_x;
                    maxY = laszip.header.max_y;
                    maxZ = laszip.header.max_z;
                }

                // The full point scan runs only if some bound is still a sentinel. A header whose
                // bounds are genuinely zero does not trigger it.
                if (minX == double.MaxValue || minY == double.MaxValue || minZ == double.MaxValue || maxX == double.MinValue || maxY == double.MinValue || maxZ == double.MinValue)
                {
                    // still don't have an extent?
                    progressReport.Invoke(0, $"Calculating extent {Path.GetFileName(filename)}");

                    var pointsStore = new PointsStore();
                    var pointData = new double[3];

                    {

                        // output the extended header information
                        if (laszip.header.vlrs != null && laszip.header.vlrs.Count > 0)
                        {
                            Console.WriteLine(Encoding.Default.GetString(laszip.header.vlrs[0].description));
                            Console.WriteLine(Encoding.Default.GetString(laszip.header.vlrs[0].user_id));
                        }

                        // how many points do we have?
                        laszip.get_number_of_point(ref noPointsInFile);

                        var lastPercentageComplete = 0;

                        for (var pointNo = 0; pointNo < noPointsInFile; pointNo++)
                        {
                            // read a point
                            laszip.read_point();

                            {
                                // Real coordinates come from the stored integer times the scale
                                // factor, plus the offset. For example, raw 123456 with scale 0.01
                                // and offset 500000 gives 501234.56.
                                var x = laszip.header.x_offset + (laszip.header.x_scale_factor * laszip.point.X);
                                var y = laszip.header.y_offset + (laszip.header.y_scale_factor * laszip.point.Y);
                                var z = laszip.header.z_offset + (laszip.header.z_scale_factor * laszip.point.Z);

                                if (minX > x) minX = x;
                                if (maxX < x) maxX = x;
                                if (minY > y) minY = y;
                                if (maxY < y) maxY = y;
                                if (minZ > z) minZ = z;
                                if (maxZ < z) maxZ = z;

                                // Progress is reported only when the whole percentage rises, so
                                // each file sends at most about 100 reports.
                                var percentageComplete = Convert.ToInt32(100d * pointNo / noPointsInFile);
                                if (percentageComplete > lastPercentageComplete)
                                {
                                    lastPercentageComplete = percentageComplete;
                                    {
                                        progressReport.Invoke(lastPercentageComplete,
                                            $"Reading {Path.GetFileName(filename)}");
                                    }
                                }
                            }
                        }
                    }
                }

                // close the reader
                laszip.close_reader();
            }
        }
        #endregion
    }
}
