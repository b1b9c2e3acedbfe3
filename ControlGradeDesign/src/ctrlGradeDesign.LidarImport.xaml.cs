/*
 * Imports LIDAR point files and point lists that carry a projection, and turns each source into a
 * gridded elevation surface plus a set of cell-centre points in a WGS84 UTM zone. The reading and
 * binning run on BackgroundWorker threads, and the dialogs run in the completion handlers. For
 * LAS/LAZ files, readLasClassifications first counts point classes across the files and lets the
 * user pick some. It stores the picks on each LasDetails and then calls importAndFilterLidar,
 * which bins the accepted points so each cell keeps its lowest elevation.
 * importPointsWithProjection does the same binning for point lists already in memory. Each path
 * copies the UTM zone from ProjVars into locals, may derive it from the data on the worker, writes
 * it back on completion, asks the user if it is still unset, and then passes one
 * PointsStore/RasterStore pair per source to WindowSurfaceElevationPoints.
 */
using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using CommonWindows.HelperCode;
using ControlGradeDesign.HelperCode;
using ControlGradeDesign.Windows;
using ControlLayerManagement;
using ControlTordaraLayerBrowser;
using DotSpatial.Projections;
using DotSpatialHelpers;
using GlobalLib;
using GradeDesignProjectVariables;
using JdEicHelpers;
using LASzip.Net;
using MapLib;
using Ookii.Dialogs.Wpf;
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Media3D;
using VectorStructures;

namespace ControlGradeDesign
{
	public partial class ctrlGradeDesign : NotifyableUserControl
	{
        /// <summary>
        /// Builds one minimum-elevation grid per LAS/LAZ file, keyed by file path, keeping only
        /// points whose classification is in that file's ApprovedClassifications (all points when
        /// that list is null or empty). It then opens the surface window on the results.
        /// </summary>
        private void importAndFilterLidar(Dictionary<string, LasDetails> fileExtents)
        {
            // Copied into locals so the worker can derive a zone without touching ProjVars; the
            // values are written back only when the worker completes without error.
            var projVarsUtmZone = this.ProjVars.UtmZone;
            var projVarsUtmNs = this.ProjVars.UtmNs;

            var worker = new BackgroundWorker() { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
            worker.DoWork += delegate (object s, DoWorkEventArgs args)
            {
                var newData = new Dictionary<string, Tuple<PointsStore, RasterStore>>();

                foreach (var fileExtent in fileExtents)
                {
                    laszip reader = laszip.create();
                    ProjectionInfo projInfo = null;
                    var lasFile = fileExtent.Key;
                    var extent = fileExtent.Value.Extent;
                    var projInfoLas = fileExtent.Value.ProjInfo;

                    // the projection system used by the LIDAR if UTM
                    if (projVarsUtmZone <= 0)
                    {
                        // Runs only while no zone is known. The first file sets projVarsUtmZone,
                        // so later files skip this block and reuse that zone, and every file in
                        // one import lands in the same zone.
                        var projInfoWgs84 = ProjectionInfo.FromEpsgCode(4326);

                        // Centre of the extent in the file's own projection, e.g. X 500000 with
                        // Width 1000 gives a centre X of 500500.
                        var cent = new XYZPoint(extent.X + (extent.Width / 2), extent.Y + (extent.Height / 2), 0);

                        XYZPoint cent4326 = DotSpatialReprojectHelpers.Reproject(cent, projInfoLas, projInfoWgs84);

                        try
                        {
                            // The zone comes from the centre's longitude alone. An out-of-range
                            // longitude is rethrown with the value in the message so the user can
                            // check the source coordinate system.
                            projVarsUtmZone = ProjectionHelpers.GetWgs84UtmZoneNumber(cent4326.X);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            throw new Exception($"Check your coordinate system settings. The longitude value at the center of your data does not appear to be correct [longitude = {cent4326.X}].");
                        }

                        // Hemisphere from the sign of the latitude; a latitude of exactly 0 counts
                        // as north.
                        projVarsUtmNs = cent4326.Y < 0 ? "S" : "N";
                    }

                    var pointsStore = new PointsStore() { UTMZone = projVarsUtmZone, UTMNS = projVarsUtmNs };
                    // EPSG code of the WGS84 UTM projection for the chosen zone and hemisphere;
                    // all points of this file are reprojected into it.
                    projInfo = ProjectionInfo.FromEpsgCode(ProjectionHelpers.GetWgs84UtmEpgsNumberFromZoneAndHemisphere(projVarsUtmZone, projVarsUtmNs));

                    // All four corners are reprojected, because a rectangle in the source
                    // projection is generally not axis-aligned in UTM, and the new extent is the
                    // bounding box of these corners.
                    var values = DotSpatialReprojectHelpers.Reproject(
                    new List<XYZPoint>
                    {
                        new XYZPoint(extent.X, extent.Y),
                        new XYZPoint(extent.X, extent.Y + extent.Height),
                        new XYZPoint(extent.X + extent.Width, extent.Y + extent.Height),
                        new XYZPoint(extent.X + extent.Width,extent.Y)
                    }, projInfoLas, projInfo);

                    // Bounding box of the reprojected corners, e.g. corner X values 10, 12, 15 and
                    // 13 give X = 10 and Width = 5.
                    extent = new Rect(values.Min(p => p.X), values.Min(p => p.Y), values.Max(p => p.X) - values.Min(p => p.X), values.Max(p => p.Y) - values.Min(p => p.Y));

                    // create a new DEM for the measured point elevation values
                    var demNewRasterStore = new RasterStore(RasterDataTypes.Double, "LIDAR Grid");

                    // double.MaxValue is passed to the grid helper and is also the value later
                    // compared against to skip cells that never took an elevation.
                    var demResolutionMin = double.MaxValue;
                    double[,] dem = null;

                    var keepIncreasing_AttempToMakeGrid = true;
                    // Starting multiplier for the grid helper; each out-of-memory failure doubles
                    // it and retries.
                    var multiplier_LidarImportResolution = 0.5;

                    while (keepIncreasing_AttempToMakeGrid)
                    {
                        try
                        {
                            // extent is passed by ref, so the helper can replace it; the envelope
                            // and every later cell lookup use whatever value it leaves.
                            dem = GridHelpers.InitializeGridBasedonEnvelope(ref extent, demResolutionMin, multiplier_LidarImportResolution);
                            keepIncreasing_AttempToMakeGrid = false;
                        }
                        catch (OutOfMemoryException)
                        {
                            dem = null;
                            // The failed grid is dropped and a collection is forced so the retry
                            // does not compete with that memory.
                            System.GC.Collect();
                            keepIncreasing_AttempToMakeGrid = true;
                            // Sequence 0.5, 1, 2, 4 and so on, one step per failed attempt.
                            multiplier_LidarImportResolution *= 2;

                            // Ends the retries once doubling overflows to infinity, after about
                            // 1025 failures, instead of looping forever.
                            if (double.IsPositiveInfinity(multiplier_LidarImportResolution) || multiplier_LidarImportResolution >= double.MaxValue)
                            {
                                throw new Exception("Something has gone wrong with the lidar import extents, or the system has become memory constrained.");
                            }
                        }
                    }

                    // set the extent properties
                    demNewRasterStore.Envelope = extent;

                    // import the lidar
                    if (File.Exists(lasFile))
                    {
                        // Progress 0 resets the bar at the start of each file.
                        worker.ReportProgress(0, "Reading " + Path.GetFileName(lasFile));

                        // Resets the reader before opening; the compression flag is chosen from
                        // the extension and passed by ref to open_reader.
                        reader.clean();
                        var isCompressed = Path.GetExtension(lasFile).ToLowerInvariant() == ".laz";
                        reader.open_reader(lasFile, ref isCompressed);

                        // header
                        if (reader.header.vlrs != null && reader.header.vlrs.Count > 0)
                        {
                            // Writes the first variable-length record's description and user id to
                            // the console only; nothing else reads them.
                            Console.WriteLine(Encoding.Default.GetString(reader.header.vlrs[0].description));
                            Console.WriteLine(Encoding.Default.GetString(reader.header.vlrs[0].user_id));
                        }

                        long numberOfPoints = 0;
                        reader.get_number_of_point(ref numberOfPoints);
                        var offsetUtm = new double[2];
                        var offsetZ = new double[1];

                        var lastPercent = 0;
                        var currentPercent = 0;

                        // An empty approved list is turned into null, and the filter below treats
                        // null as accepting every class.
                        var allowedGroundClassifications = (fileExtents[lasFile].ApprovedClassifications?.Length ?? 0) == 0 ? null : fileExtents[lasFile].ApprovedClassifications;

                        for (int i = 0; i < numberOfPoints; i++)
                        {
                            reader.read_point();

                            // This code is used when filtering by point classification
                            if ((allowedGroundClassifications == null) || Array.IndexOf(allowedGroundClassifications, (uint)reader.point.classification) > -1)
                            {
                                // LAS stores scaled integers, so the real coordinate is offset
                                // plus scale times the integer, e.g. offset 500000, scale 0.01 and
                                // X 12345 give 500123.45.
                                offsetUtm[0] = reader.header.x_offset + (reader.header.x_scale_factor * reader.point.X);
                                offsetUtm[1] = reader.header.y_offset + (reader.header.y_scale_factor * reader.point.Y);

                                offsetZ[0] = reader.header.z_offset + (reader.header.z_scale_factor * reader.point.Z);

                                // Only the elevation is converted to metres here, e.g. 100 in a
                                // foot-based unit with Meters 0.3048 becomes 30.48; horizontal
                                // units are handled by the reprojection.
                                if (projInfoLas.Unit != null && projInfoLas.Unit.Meters != 1)
                                {
                                    offsetZ[0] = offsetZ[0] * projInfoLas.Unit.Meters;
                                }


                                // Reprojects one point (start index 0, count 1) in place, so
                                // afterwards offsetUtm holds the UTM coordinates used for the cell
                                // lookup.
                                Reproject.ReprojectPoints(offsetUtm, offsetZ, projInfoLas, projInfo, 0, 1);

                                var gridLocation = GridHelpers.GetGridLocation(extent, dem, new Point(offsetUtm[0], offsetUtm[1]));

                                // A negative index from GetGridLocation means the point lies
                                // outside the grid, so it is skipped.
                                if (gridLocation.X < 0 || gridLocation.Y < 0)
                                {
                                    // outside bounds of the map
                                    continue;
                                }

                                // Keeps the lowest elevation per cell, e.g. returns of 102.4,
                                // 101.9 and 103.0 in one cell leave 101.9.
                                if (offsetZ[0] < dem[gridLocation.X, gridLocation.Y])
                                {
                                    dem[gridLocation.X, gridLocation.Y] = offsetZ[0];
                                }
                            }

                            // Integer percent, e.g. point 2500 of 10000 gives 25. It is reported
                            // only when it rises, so a file produces about 100 progress events at
                            // most.
                            currentPercent = Convert.ToInt32((100.0 * i) / numberOfPoints);
                            if (currentPercent > lastPercent)
                            {
                                lastPercent = currentPercent;
                                worker.ReportProgress(lastPercent, $"Reading {Path.GetFileName(lasFile)}");
                            }
                        }

                        // assign the grid values and finalize the data
                        demNewRasterStore.SetGrid(dem);

                        // also add the DEM cell center points to the point array
                        for (int x = 0; x < dem.GetLength(0); x++)
                        {
                            for (int y = 0; y < dem.GetLength(1); y++)
                            {
                                // Cells still equal to demResolutionMin never took a point and are
                                // skipped; every other cell becomes one point at its cell centre.
                                if (dem[x, y] != demResolutionMin)
                                {
                                    var utm = RasterMorphs.GridPoint2UTM(dem, extent, x, y);
                                    pointsStore.AddPoint(new XYZPoint(utm.X, utm.Y, dem[x, y]));
                                }
                            }
                        }

                        pointsStore.UTMZone = projVarsUtmZone;
                        pointsStore.UTMNS = projVarsUtmNs;

                        // Keyed by file path; the keys come from the input dictionary, so no key
                        // repeats.
                        newData.Add(lasFile, new Tuple<PointsStore, RasterStore>(pointsStore, demNewRasterStore));
                    }

                    // Called once per input entry, whether or not the file existed.
                    reader.close_reader();
                }

                args.Result = newData;
            };

            worker.ProgressChanged += delegate (object s, ProgressChangedEventArgs args)
            {
                // Runs in the worker's progress event. The same handler pattern is used by every
                // worker in this class.
                this.BusyIndicationStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
                this.BusyIndicationStatus.BusyIndicatorText = args.UserState.ToString();

                // A cancel in the busy indicator is noticed only when the next progress report
                // arrives, and the CancellationPending check keeps CancelAsync from being called
                // again.
                if (!worker.CancellationPending && this.BusyIndicationStatus.IsCancelled)
                {
                    worker.CancelAsync();
                }
            };

            worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
            {
                // Clears the busy indicator on every outcome, including cancel and error.
                this.BusyIndicationStatus.FinishAndResetCancelled();

                if (!args.Cancelled)
                {
                    // Error is checked before Result, because reading Result after the work threw
                    // raises an exception.
                    if (args.Error != null)
                    {
                        System.Windows.MessageBox.Show(_parentWindow, $"Failed to import file.{Environment.NewLine}We recommend you check your file.{Environment.NewLine}{Environment.NewLine}Detail: {Environment.NewLine}{args.Error.Message}", "Error");
                        return;
                    }

                    // Publishes the zone the worker derived, or the unchanged original if none was
                    // derived.
                    this.ProjVars.UtmZone = projVarsUtmZone;
                    this.ProjVars.UtmNs = projVarsUtmNs;

                    var importData = args.Result as Dictionary<string, Tuple<PointsStore, RasterStore>>;

                    // The zone can still be unset here only if no file ran the derivation, e.g. an
                    // empty input dictionary.
                    if (this.ProjVars.UtmZone <= 0)
                    {
                        var utmZone = getImportUtmZone(new List<string>(), out string northSouth);

                        // check that we got a utm zone, else it was cancelled
                        if (utmZone <= 0)
                        {
                            System.Windows.MessageBox.Show(_parentWindow, "Sorry, we can't proceed here without a UTM zone!");
                            return;
                        }

                        this.ProjVars.UtmZone = utmZone;
                        this.ProjVars.UtmNs = northSouth;
                    }

                    // The surface window takes a list of (name, points, grid) triples, so the
                    // dictionary is flattened in its enumeration order.
                    var pointsAndGridElevationDataList = new List<Tuple<string, PointsStore, RasterStore>>();

                    foreach (var item in importData)
                    {
                        pointsAndGridElevationDataList.Add(new Tuple<string, PointsStore, RasterStore>(item.Key, item.Value.Item1, item.Value.Item2));
                    }

                    // start the window to encompass all the surfaces
                    var dlg = new ControlGradeDesign.Windows.WindowSurfaceElevationPoints(pointsAndGridElevationDataList, this.IsInPreviewMode)
                    {
                        SearchRadius = 5
                    };

                    // Subscribed only for the modal lifetime; unsubscribing after ShowDialog
                    // returns removes the dialog's reference to this control's handler.
                    dlg.ImportSurfaceEvent += windowSurfaceFromPoints_ImportSurfaceEvent;

                    dlg.Owner = Window.GetWindow(this);
                    dlg.UTMZone = this.ProjVars.UtmZone;
                    dlg.UTMNS = this.ProjVars.UtmNs;

                    dlg.ShowDialog();

                    dlg.ImportSurfaceEvent -= windowSurfaceFromPoints_ImportSurfaceEvent;

                    // Force memory reclamation after large LIDAR operations
                    Task.Run(() =>
                    {
                        // Runs on the thread pool so the UI is not blocked. The second collection
                        // reclaims objects released by finalizers that ran in between.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();
                    });
                }
            };

            // The busy indicator is configured before the worker starts so the first progress
            // report has something to update.
            this.BusyIndicationStatus.ShowBusyIndicator = true;
            this.BusyIndicationStatus.IsCancellable = true;
            this.BusyIndicationStatus.BusyIndicatorText = "Importing LIDAR";
            worker.RunWorkerAsync();
        }

		/// <summary>
		/// Counts points per classification across all existing files, shows the sorted counts for
		/// selection, and, if the user confirms, stores the choice on every LasDetails and starts
		/// importAndFilterLidar.
		/// </summary>
		private void readLasClassifications(Dictionary<string, LasDetails> lasDetails)
		{
			var worker = new BackgroundWorker() { WorkerSupportsCancellation = true, WorkerReportsProgress = true };

			worker.DoWork += delegate (object s, DoWorkEventArgs args)
			{
				// One combined tally for all files, keyed by class number, with no per-file
				// breakdown.
				var classificationCounts = new Dictionary<int, ulong>();

				foreach (var lasFile in lasDetails.Keys)
				{
					// Missing files are skipped without a message.
					if (!File.Exists(lasFile))
					{
						continue;
					}

					worker.ReportProgress(0, "Reading " + Path.GetFileName(lasFile));

					laszip reader = laszip.create();
					var isCompressed = Path.GetExtension(lasFile).ToLowerInvariant() == ".laz";
					reader.open_reader(lasFile, ref isCompressed);

					long numberOfPoints = 0;
					reader.get_number_of_point(ref numberOfPoints);

					for (long i = 0; i < numberOfPoints; i++)
					{
						// Cancellation is checked before every point, so a cancel stops within one
						// point of being noticed.
						if (worker.CancellationPending)
						{
							args.Cancel = true;
							break;
						}

						reader.read_point();

						int lasClass = reader.point.classification;
						// For a new class, TryGetValue leaves count at 0, so the first point
						// stores 1.
						classificationCounts.TryGetValue(lasClass, out ulong count);
						classificationCounts[lasClass] = count + 1;
					}

					// The reader is closed before the outer loop breaks, so a cancelled file is
					// still closed.
					reader.close_reader();

					if (args.Cancel)
					{
						break;
					}
				}

				// The partial tally is set even on cancel, but the completion handler ignores it
				// because Cancelled is true.
				args.Result = classificationCounts;
			};

			worker.ProgressChanged += delegate (object s, ProgressChangedEventArgs args)
			{
				this.BusyIndicationStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
				this.BusyIndicationStatus.BusyIndicatorText = args.UserState.ToString();

				if (!worker.CancellationPending && this.BusyIndicationStatus.IsCancelled)
				{
					worker.CancelAsync();
				}
			};

			worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
			{
				this.BusyIndicationStatus.FinishAndResetCancelled();

				if (!args.Cancelled)
				{
					if (args.Error != null)
					{
						System.Windows.MessageBox.Show(_parentWindow, $"Failed to read lidar file classifications.{Environment.NewLine}We recommend you check your file.{Environment.NewLine}{Environment.NewLine}Detail: {Environment.NewLine}{args.Error.Message}", "Error");
						return;
					}

					// Sorted by class number, so the list shows classes in ascending order.
					var classifications = new SortedDictionary<int, ulong>(args.Result as Dictionary<int, ulong>);

					var list = new List<LasCheckboxItem>();
					LasCheckboxItem item;

					foreach (var dicItem in classifications)
					{
						// Every class starts unchecked, and the dialog requires at least one
						// selection.
						item = new LasCheckboxItem() { Count = dicItem.Value, LasClass = dicItem.Key, IsChecked = false, LasClassName = getLasClassNameFromIndex(dicItem.Key) };
						list.Add(item);
					}

					var dlg = new WindowSelectLasClassifications(list)
					{
						SelectionWindowTitle = $"Choose point classes to import",
						WindowStartupLocation = WindowStartupLocation.CenterScreen,
						ListBoxSelectionMode = System.Windows.Controls.SelectionMode.Multiple,
						MustSelectAtLeastOne = true
					};

					dlg.ShowDialog();

					if (!dlg.IsCancelled)
					{
						var selectedClasses = dlg.ListSelections.Select(cb => cb.LasClass).ToList();

						foreach (var lasDetail in lasDetails)
						{
							// Each file gets the same combined tally as [class, count] pairs and
							// the same selection, since counts were not kept per file.
							lasDetail.Value.AvailableClassifications = classifications.Select(k => new ulong[] { (ulong)k.Key, k.Value }).ToList();
							lasDetail.Value.ApprovedClassifications = selectedClasses.Select(u => (uint)u).ToArray();
						}

						// Chains into the import worker, which shows the busy indicator again
						// itself.
						this.importAndFilterLidar(lasDetails);
					}
				}
			};

			this.BusyIndicationStatus.ShowBusyIndicator = true;
			this.BusyIndicationStatus.IsCancellable = true;
			this.BusyIndicationStatus.BusyIndicatorText = "Importing LIDAR";
			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Bins each in-memory point list into a minimum-elevation grid after reprojecting it to
		/// UTM. Lists that are empty after reprojection add no entry, and the results go to the
		/// surface window.
		/// </summary>
		private void importPointsWithProjection(List<Tuple<List<XYZPoint>, bool, string, ProjectionInfo>> pointsListWithProjection)
		{
			var projVarsUtmZone = this.ProjVars.UtmZone;
			var projVarsUtmNs = this.ProjVars.UtmNs;

			// Declared outside the worker and overwritten for each list, so they hold only the
			// current list's bounds.
			double minX = 0;
			double maxX = 0;
			double minY = 0;
			double maxY = 0;
			double minZ = 0;
			double maxZ = 0;

			var worker = new BackgroundWorker() { WorkerSupportsCancellation = true, WorkerReportsProgress = true };

			worker.DoWork += delegate (object s, DoWorkEventArgs args)
			{
				var importData = new List<Tuple<string, PointsStore, RasterStore>>();

				foreach (var pointsWithProjection in pointsListWithProjection)
				{
					var pointsStore = new PointsStore();
					var points = pointsWithProjection.Item1;
					var fileName = pointsWithProjection.Item3;
					var projInfoSource = pointsWithProjection.Item4;

					// create a new DEM for the measured point elevation values
					var demNewRasterStore = new RasterStore(RasterDataTypes.Double, "LIDAR Grid");

					if (projVarsUtmZone <= 0)
					{
						worker.ReportProgress(WARNING_BEEP_DURATION, "Reprojecting " + Path.GetFileName(fileName));

						var projInfoWgs84 = ProjectionInfo.FromEpsgCode(4326);

						// The zone centre is the mean of all points; only its X and Y affect the
						// zone and hemisphere.
						var cent = new XYZPoint(points.Average(p => p.X), points.Average(p => p.Y), points.Average(p => p.Z));

						XYZPoint cent4326 = DotSpatialReprojectHelpers.Reproject(cent, projInfoSource, projInfoWgs84);

						// There is no catch here, so an out-of-range longitude becomes the
						// worker's Error and is shown by the completion handler's message box.
						projVarsUtmZone = ProjectionHelpers.GetWgs84UtmZoneNumber(cent4326.X);
						projVarsUtmNs = cent4326.Y < 0 ? "S" : "N";

						pointsStore.UTMZone = projVarsUtmZone;
						pointsStore.UTMNS = projVarsUtmNs;
					}

					var projInfo = ProjectionInfo.FromEpsgCode(ProjectionHelpers.GetWgs84UtmEpgsNumberFromZoneAndHemisphere(projVarsUtmZone, projVarsUtmNs));
					// The whole list is reprojected at once; later steps use the reprojected copy.
					points = DotSpatialReprojectHelpers.Reproject(points, projInfoSource, projInfo);

					if (points.Count > 0)
					{
						minX = points.Min(p => p.X);
						maxX = points.Max(p => p.X);
						minY = points.Min(p => p.Y);
						maxY = points.Max(p => p.Y);
						minZ = points.Min(p => p.Z);
						maxZ = points.Max(p => p.Z);

						var extent = new Rect();
						var demResolutionMin = double.MaxValue;
						double[,] dem = null;

						var keepIncreasing_AttempToMakeGrid = true;
						var multiplier_LidarImportResolution = 0.5;

						while (keepIncreasing_AttempToMakeGrid)
						{
							try
							{
								// Boundary rectangle from the bounding box; the helper returns the
								// grid's extent through its out parameter.
								var boundary = new List<Point>
								{
									new Point(minX, minY),
									new Point(minX, maxY),
									new Point(maxX, maxY),
									new Point(maxX, minY)
								};

								dem = GridHelpers.InitializeGridBasedOnBoundary(boundary, out extent, demResolutionMin, multiplier_LidarImportResolution);
								keepIncreasing_AttempToMakeGrid = false;
							}
							catch (OutOfMemoryException)
							{
								keepIncreasing_AttempToMakeGrid = true;
								// Same doubling as the LAS path: 0.5, 1, 2 and so on, one step per
								// out-of-memory failure.
								multiplier_LidarImportResolution *= 2;
							}
						}

						// set the extent properties
						demNewRasterStore.Envelope = extent;

						// Per-cell point counts mark which cells received data, independent of
						// whatever values the grid starts with.
						var pointCounts = new uint[dem.GetLength(0), dem.GetLength(1)];

						var lastPercent = 0;
						var currentPercent = 0;

						for (int i = 0; i < points.Count; i++)
						{
							var gridLocation = GridHelpers.GetGridLocation(extent, dem, new Point(points[i].X, points[i].Y));
							var count = pointCounts[gridLocation.X, gridLocation.Y];

							// keep the lowest elevation in each cell
							if (count == 0)
							{
								// The first point in a cell sets its value outright, so the
								// minimum never compares against the grid's initial contents.
								dem[gridLocation.X, gridLocation.Y] = points[i].Z;
							}
							else if (points[i].Z < dem[gridLocation.X, gridLocation.Y])
							{
								dem[gridLocation.X, gridLocation.Y] = points[i].Z;
							}

							pointCounts[gridLocation.X, gridLocation.Y] = count + 1;

							// Same integer-percent scheme as the LAS path, e.g. point 50 of 200
							// reports 25.
							currentPercent = Convert.ToInt32((100.0 * i) / points.Count);
							if (currentPercent > lastPercent)
							{
								lastPercent = currentPercent;
								worker.ReportProgress(lastPercent, $"Filtering {Path.GetFileName(fileName)}");
							}
						}

						// assign the grid values and finalize the data
						demNewRasterStore.SetGrid(dem);

						// also add the DEM cell center points to the point array
						for (int x = 0; x < dem.GetLength(0); x++)
						{
							for (int y = 0; y < dem.GetLength(1); y++)
							{
								// Only cells that received at least one point become output
								// points.
								if (pointCounts[x, y] != 0)
								{
									var utm = RasterMorphs.GridPoint2UTM(dem, extent, x, y);
									pointsStore.AddPoint(new XYZPoint(utm.X, utm.Y, dem[x, y]));
								}
							}
						}

						pointsStore.UTMZone = projVarsUtmZone;
						pointsStore.UTMNS = projVarsUtmNs;

						importData.Add(Tuple.Create(fileName, pointsStore, demNewRasterStore));
					}
				}

				args.Result = importData;
			};

			worker.ProgressChanged += delegate (object s, ProgressChangedEventArgs args)
			{
				this.BusyIndicationStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
				this.BusyIndicationStatus.BusyIndicatorText = args.UserState.ToString();

				if (!worker.CancellationPending && this.BusyIndicationStatus.IsCancelled)
				{
					worker.CancelAsync();
				}
			};

			worker.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs args)
			{
				this.BusyIndicationStatus.FinishAndResetCancelled();

				if (!args.Cancelled)
				{
					if (args.Error != null)
					{
						// Shows only the exception message, without the longer wording used by the
						// LAS import.
						System.Windows.MessageBox.Show(_parentWindow, args.Error.Message);
						return;
					}

					this.ProjVars.UtmZone = projVarsUtmZone;
					this.ProjVars.UtmNs = projVarsUtmNs;

					var importData = args.Result as List<Tuple<string, PointsStore, RasterStore>>;

					// Nothing to show when every list was empty.
					if (importData.Count > 0)
					{
						if (this.ProjVars.UtmZone <= 0)
						{
							var utmZone = getImportUtmZone(new List<string>(), out string northSouth);

							// check that we got a utm zone, else it was cancelled
							if (utmZone <= 0)
							{
								System.Windows.MessageBox.Show(_parentWindow, "Sorry, we can't proceed here without a UTM zone!");
								return;
							}

							this.ProjVars.UtmZone = utmZone;
							this.ProjVars.UtmNs = northSouth;

							// The worker stamped the stores with its own zone, so they are updated
							// to the zone the user just chose.
							foreach (var item in importData)
							{
								item.Item2.UTMZone = this.ProjVars.UtmZone;
								item.Item2.UTMNS = this.ProjVars.UtmNs;
							}
						}

						// start the window to encompass all the surfaces
						var dlg = new ControlGradeDesign.Windows.WindowSurfaceElevationPoints(importData, this.IsInPreviewMode)
						{
							SearchRadius = 5
						};

						dlg.ImportSurfaceEvent += windowSurfaceFromPoints_ImportSurfaceEvent;

						dlg.Owner = Window.GetWindow(this);
						dlg.UTMZone = this.ProjVars.UtmZone;
						dlg.UTMNS = this.ProjVars.UtmNs;

						dlg.ShowDialog();

						dlg.ImportSurfaceEvent -= windowSurfaceFromPoints_ImportSurfaceEvent;
					}
				}
			};

			this.BusyIndicationStatus.ShowBusyIndicator = true;
			this.BusyIndicationStatus.IsCancellable = true;
			this.BusyIndicationStatus.BusyIndicatorText = "Importing LIDAR";
			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Prepares a worker that reads elevations from the logged data in the given directory
		/// through LogHelpers, using _hostID.
		/// </summary>
		private void runLoggedDataImportWorker(DirectoryInfo directoryInfo)
		{
			var worker = new BackgroundWorker() { WorkerSupportsCancellation = true, WorkerReportsProgress = true };
			worker.DoWork += delegate (object s, DoWorkEventArgs args)
			{
				try
				{
					var helper = new LogHelpers();
					var logDataPointList = helper.ImportElevationsFromSwmRcd(directoryInfo, _hostID);

					// A null result while cancellation is pending counts as cancelled; a null
					// without a pending cancel is passed on as the Result.
					if (logDataPointList == null && worker.CancellationPending)
					{
						args.Cancel = true;
					}
					else
					{
						args.Result = logDataPointList;
					}
				}
				catch (Exception ex)
				{
					// The exception is reported to Telemetry and stored as Result, so args.Error
					// stays null and the Result must be checked for an Exception.
					Telemetry.TrackException(ex);
					args.Result = ex;
				}
			};

			worker.ProgressChanged += delegate (object s, ProgressChangedEventArgs args)
			{
				this.BusyIndicationStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
				// Mirrors the other workers: updates the indicator and turns a user cancel into
				// CancelAsync at the next progress report.
				this.BusyIndicationStatus.BusyIndicatorText = args.UserState.ToString();

				if (!worker.CancellationPending && this.BusyIndicationStatus.IsCancelled)
				{
					worker.CancelAsync();
				}
			};
		}
	}
}
