/*
 * Turns a raster into a classified polygon shapefile. ConvertRasterStoreToShapefile shows a
 * classification dialog seeded from settings kept in static fields across calls. Applying the
 * dialog stores those settings and calls ExportShapefile, which turns the class breaks into value
 * ranges and starts a worker that builds a zone raster, optionally merges small zones and assigns
 * discrete colours. When that worker completes, the user picks a file name, per-value areas and
 * colours are computed, and a second worker vectorizes, converts to map coordinates, simplifies
 * and writes the shapefile. Progress goes through the shared static BusyStatus, which must be
 * assigned before any export runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.IO;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using MapLib;
using Shapes2DHelper;
using Microsoft.Win32;
using CommonLib;
using CommonLib.HelperCode;
using System.Diagnostics;
using Point = System.Windows.Point;
using Polygon = Shapes2DHelper.Polygon;

namespace RasterToVector
{
	public class SaveAsVector
	{
		#region Properties

		public static List<Point> ClassifiedZones { get; set; }
		/// <summary>
		/// These settings persist between calls, so the dialog reopens with the last applied
		/// classification. The field is null until the first conversion or export.
		/// </summary>
		private static ClassificationSettings _localClassificationSettings;
		/// <summary>
		/// Shared progress display, set by ConvertRasterStoreToShapefile and used without null
		/// checks by every export step.
		/// </summary>
		private static BusyStatus _busyStatus { get; set; } = null;

		#endregion

		#region Constructor

		public SaveAsVector()
		{
		}

		#endregion

		#region Permanent Methods

		/// <summary>
		/// Set up local classification settings with default values for the first classification.
		/// </summary>	
		private static void initializeLocalClassificationSettings()
		{
			// ClassBreaks is left unset here; callers fill it from RasterMorphs.FindClassBreaks
			// using these defaults.
			_localClassificationSettings = new ClassificationSettings()
			{
				ClassificationMethod = ClassificationMethods.EqualArea,
				IntervalForStdDev = 1,
				NumClassesForEqualArea = 8,
				NumClassesForEqualInterval = 8,
				RemoveSmallZones = true,
				MinimumZoneSize = 1000
			};
		}

		/// <summary>
		/// Given a RasterStore, lets the user classify the zones with optional removal of small zones before saving the results to a shapefile.
		/// </summary>
		/// <param name="rasterStore">RasterStore that needs to be classified and saved to a vector format</param>
		/// <param name="busyStatus">Busy status used to show progress</param>
		public static void ConvertRasterStoreToShapefile(RasterStore rasterStore, BusyStatus busyStatus)
		{
			_busyStatus = busyStatus;

			if (_localClassificationSettings == null)
			{
				initializeLocalClassificationSettings();
				// Breaks are computed only on the first run. Later runs reuse the breaks from the
				// last applied settings, even for a different raster.
				_localClassificationSettings.ClassBreaks = new System.Collections.ObjectModel.ObservableCollection<double>(RasterMorphs.FindClassBreaks(rasterStore, _localClassificationSettings.ClassificationMethod,
				_localClassificationSettings.IntervalForStdDev, _localClassificationSettings.NumClassesForEqualInterval, _localClassificationSettings.NumClassesForEqualArea,
				_localClassificationSettings.DistanceForSetBreaks));
			}

			WindowClassify classifyWindow = new WindowClassify(rasterStore, _localClassificationSettings);
			// Removing each handler before adding it keeps it subscribed at most once to this
			// window.
			classifyWindow.ApplyClassesEvent -= Window_ApplyClassesEvent;
			classifyWindow.CancelClassesEvent -= Window_CancelClassesEvent;
			classifyWindow.ApplyClassesEvent += Window_ApplyClassesEvent;
			classifyWindow.CancelClassesEvent += Window_CancelClassesEvent;
			// ShowDialog blocks until the dialog closes, but any export started from it goes on in
			// background workers after this method returns.
			classifyWindow.ShowDialog();
			// If the classification worker is still running, its progress handler turns the
			// indicator back on.
			_busyStatus.ShowBusyIndicator = false;
		}

		private static void Window_CancelClassesEvent(object sender, EventArgs e)
		{
			(sender as WindowClassify).CancelClassesEvent -= Window_CancelClassesEvent;
			_busyStatus.ShowBusyIndicator = false;
		}

		private static void Window_ApplyClassesEvent(object sender, EventArgs e)
		{
			var window = sender as WindowClassify;

			// Settings are copied field by field into a new object, so later edits in the window
			// do not alter the stored ones. When nothing differs, the stored object is kept.
			if (!classificationSettingsAreTheSame(_localClassificationSettings, window.CurrentClassificationSettings))
			{
				_localClassificationSettings = new ClassificationSettings() { ClassBreaks = new System.Collections.ObjectModel.ObservableCollection<double>() };
				foreach (var item in window.CurrentClassificationSettings.ClassBreaks)
				{
					_localClassificationSettings.ClassBreaks.Add(item);
				}
				_localClassificationSettings.ClassificationMethod = window.CurrentClassificationSettings.ClassificationMethod;
				_localClassificationSettings.IntervalForStdDev = window.CurrentClassificationSettings.IntervalForStdDev;
				_localClassificationSettings.MinimumZoneSize = window.CurrentClassificationSettings.MinimumZoneSize;
				_localClassificationSettings.NumClassesForEqualArea = window.CurrentClassificationSettings.NumClassesForEqualArea;
				_localClassificationSettings.NumClassesForEqualInterval = window.CurrentClassificationSettings.NumClassesForEqualInterval;
				_localClassificationSettings.RemoveSmallZones = window.CurrentClassificationSettings.RemoveSmallZones;
			}
			ExportShapefile(window.CurrentRasterStore);
		}

		/// <summary>
		/// Classifies the zones and optionally removes any zones under the minimum size before saving them to a shapefile.
		/// </summary>
		/// <param name="rasterStore">RasterStore to be classified.</param>
		public static void ExportShapefile(RasterStoreFast rasterStore)
		{

			// Defaults and breaks are filled in only when missing, so this export also works when
			// the dialog was never shown.
			setupClassBreaks(rasterStore);
			List<Point> classifiedZones = getClassifiedZones(_localClassificationSettings);
			createMorphTypesClassified(rasterStore, classifiedZones, _localClassificationSettings.RemoveSmallZones, _localClassificationSettings.MinimumZoneSize);
		}

		private static void setupClassBreaks(RasterStore rasterStore)
		{
			if (_localClassificationSettings == null)
			{
				initializeLocalClassificationSettings();
			}
			if (_localClassificationSettings.ClassBreaks == null)
			{
				_localClassificationSettings.ClassBreaks = new System.Collections.ObjectModel.ObservableCollection<double>(RasterMorphs.FindClassBreaks(rasterStore, _localClassificationSettings.ClassificationMethod,
				_localClassificationSettings.IntervalForStdDev, _localClassificationSettings.NumClassesForEqualInterval, _localClassificationSettings.NumClassesForEqualArea,
				_localClassificationSettings.DistanceForSetBreaks));
			}
		}

		private static List<Point> getClassifiedZones(ClassificationSettings classificationSettings)
		{
			List<Point> classifiedZones = new List<Point>();
			// Each zone is a Point used as a (low, high) value pair. No breaks gives one unbounded
			// zone, and n breaks give n + 1 zones: breaks 10 and 20 give (-∞,10), (10,20) and
			// (20,+∞). Breaks are taken in their stored order.
			if (classificationSettings.ClassBreaks.Count == 0)
			{
				classifiedZones.Add(new Point(double.NegativeInfinity, double.PositiveInfinity));
			}
			else
			{
				for (int i = 0; i < classificationSettings.ClassBreaks.Count; i++)
				{
					if (i == 0)
					{
						classifiedZones.Add(new Point(double.NegativeInfinity, classificationSettings.ClassBreaks[i]));
					}
					else
					{
						classifiedZones.Add(new Point(classificationSettings.ClassBreaks[i - 1], classificationSettings.ClassBreaks[i]));
					}
					// The last break also opens the top zone, which has no upper bound.
					if (i == classificationSettings.ClassBreaks.Count - 1)
					{
						classifiedZones.Add(new Point(classificationSettings.ClassBreaks[i], double.PositiveInfinity));
					}
				}
			}
			return classifiedZones;
		}

		private static void createMorphTypesClassified(RasterStoreFast rasterStore, List<Point> classifiedZones, bool removeSmallZones,
	double minimumZoneSize)
		{
			// The indicator is turned on before the worker starts so the UI shows activity during
			// the first step.
			_busyStatus.ShowBusyIndicator = true;
			_busyStatus.BusyIndicatorText = "Classifying...";
			BackgroundWorker worker = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

			worker.DoWork += delegate (object sender, DoWorkEventArgs e)
			{
				worker.ReportProgress(30, "Creating classes....");

				var classRaster = RasterMorphs.CreateMultipleZones(rasterStore, classifiedZones);
				if (removeSmallZones)
				{
					worker.ReportProgress(60, "Clumping zones....");
					ZoneConsolidatorOneShot zoneConsolidator =
						new ZoneConsolidatorOneShot(classRaster, ZoneConsolidationCuttofMethods.Absolute, minimumZoneSize);
					zoneConsolidator.StatusEvent += delegate (object senderZCO,  KeyValuePair<int, string> status)
					{
						worker.ReportProgress(status.Key, status.Value);
					};
					classRaster = zoneConsolidator.ConsolidateImmediate();
				}
				//Store the color table in the rastorStore
				if (rasterStore.ColorTableList == null || rasterStore.ColorTableList.Count == 0)
				{
					// A raster without its own colour table gets discrete colours derived from the
					// zone ranges. A raster that has a table passes the classified raster through
					// unchanged.
					e.Result = RasterMorphs.ConvertContinuousColorsToDiscreteColors(classRaster, classifiedZones);
				}
				else
				{
					e.Result = classRaster;
				}
			};

			worker.ProgressChanged += delegate (object sender, ProgressChangedEventArgs e)
			{
				// Turns the indicator back on if something cleared it while the work runs, such as
				// the reset after the classification dialog closes.
				if (!_busyStatus.ShowBusyIndicator)
				{
					_busyStatus.ShowBusyIndicator = true;
				}
				_busyStatus.BusyIndicatorText = e.UserState.ToString();
				_busyStatus.BusyIndicatorProgressValue = e.ProgressPercentage;
			};

			// BackgroundWorker raises this on the thread that called RunWorkerAsync, so the save
			// dialog and message boxes below appear on the UI thread.
			worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs e)
			{
				if (e.Error != null)
				{
					MessageBox.Show(e.Error.Message, "Classification failed");
					_busyStatus.ShowBusyIndicator = false;
				}
				else if (!e.Cancelled)
				{
					// An empty name means the save dialog was cancelled, which ends the run
					// without exporting.
					string filename = getShapefileName();
					if (!string.IsNullOrEmpty(filename))
					{
						// Areas and colours are computed on this thread from the classified raster
						// before the export worker starts.
						ExportShapefile((RasterStore)e.Result, calculatePolygonInfo((RasterStore)e.Result), filename);
					}
					else
					{
						_busyStatus.ShowBusyIndicator = false;
					}
				}
				else
				{
					_busyStatus.ShowBusyIndicator = false;
				}
			};
			worker.RunWorkerAsync();
		}

		private static List<PolygonInfo> calculatePolygonInfo(RasterStore rasterStore)
		{
			List<PolygonInfo> polygonInfo = new List<PolygonInfo>();
			// The sorted dictionary yields values in ascending order, so Ids run 1, 2, 3 and so on
			// from the smallest class value upwards.
			SortedDictionary<double, int> valuesSortedDict = new SortedDictionary<double, int>();
			double[,] grid = rasterStore.GetGrid();
			double nullValue = rasterStore.NullValue;
			int colCount = rasterStore.ColumnCount;
			int rowCount = rasterStore.RowCount;
			double cellSize;

			//Calculate areas for zones
			for (int c = 0; c < colCount; c++)
			{
				for (int r = 0; r < rowCount; r++)
				{
					// Double.CompareTo treats NaN as equal to NaN, so a NaN null value is still
					// excluded.
					if (grid[c, r].CompareTo(nullValue) != 0)
					{
						if (!valuesSortedDict.Keys.Contains(grid[c, r]))
						{
							valuesSortedDict.Add(grid[c, r], 1);
						}
						else
						{
							valuesSortedDict[grid[c, r]]++;
						}
					}
				}
			}
			int id = 1;

			// Area is the count of cells with a value times one cell's area: 40 cells of 10 × 10
			// give 4000. It is the total for that value across the whole raster, not per polygon.
			cellSize = (rasterStore.CellWidth * rasterStore.CellHeight);
			foreach (var key in valuesSortedDict.Keys)
			{
				PolygonInfo pInfo = new PolygonInfo()
				{
					Id = id,
					Value = key,
					Area = valuesSortedDict[key] * cellSize
				};
				polygonInfo.Add(pInfo);
				pInfo.Color = BitmapHelpers.GetColorFromRasterStore(rasterStore, key);
				id++;
			}

			return polygonInfo;
		}

		/// <summary>
		/// Saves the zones from a RasterStore to a shapefile.
		/// </summary>
		/// <param name="rasterStore">RasterStore to be saved to a vector shapefile.</param>
		public static void ExportShapefile(RasterStore rasterStore, List<PolygonInfo> listOfZones, string shapefileName)
		{
			if (!_busyStatus.ShowBusyIndicator)
			{
				_busyStatus.ShowBusyIndicator = true;
			}

			_busyStatus.ShowBusyIndicator = true;
			_busyStatus.BusyIndicatorText = "Exporting...";
			BackgroundWorker worker = new BackgroundWorker() { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
			worker.DoWork += (sender, e) =>
			{
				worker.ReportProgress(33, "Creating zone boundaries");
				// Each step returns a new list. A null result skips the remaining steps, but the
				// worker still reports Finished.
				List<Polygon> zonePolygons = getZonedGridVertices(rasterStore);
				if (zonePolygons != null)
				{
					worker.ReportProgress(44, "Converting grid coords");
					zonePolygons = convertGridCoordsToReal(rasterStore, zonePolygons);
					if (zonePolygons != null)
					{
						worker.ReportProgress(66, "Simplifying zone boundaries");
						zonePolygons = simplifyPolygons(zonePolygons);
						if (zonePolygons != null)
						{
							// Zone number and hemisphere suffix are joined, so a zone of 12 and a
							// suffix of N give 12N, which saveToShapefile appends to the UTM
							// projection name.
							string utmZoneNS = $"{rasterStore.UTMZone}{rasterStore.UTMNS}";
							saveToShapefile(shapefileName, zonePolygons, listOfZones, utmZoneNS);
							worker.ReportProgress(88, "Creating Shapefile DB");
						}
					}
				}

				worker.ReportProgress(100, "Finished");
				e.Result = null;

			};

			worker.RunWorkerCompleted += (s, args) =>
			{
				if (args.Cancelled)
				{
					Console.WriteLine("cancelled");
				}
				else if (args.Error != null)
				{
					// Exceptions from any step arrive here as args.Error, including the wrapped
					// ones from vectorizing and coordinate conversion.
					MessageBox.Show(args.Error.Message, "Export failed");
				}
				else if (MessageBox.Show("Would you like to browse the folder where the shapefile was saved?", "Export complete",
					MessageBoxButton.YesNo) == MessageBoxResult.Yes)
				{
					// Opens the folder containing the saved file with the shell's default handler.
					Process.Start(Path.GetDirectoryName(shapefileName));
				}
				// Cleared on every outcome: cancelled, failed or finished.
				_busyStatus.ShowBusyIndicator = false;
			};

			worker.ProgressChanged += (s, args) =>
			{
				_busyStatus.BusyIndicatorText = args.UserState.ToString();
				_busyStatus.BusyIndicatorProgressValue = args.ProgressPercentage;
			};
			worker.RunWorkerAsync();
		}

		/// <summary>
		/// Gets the polygon vertices as an array from an array of doubles.
		/// </summary>
		/// <param name="rasterStore">RasterStore that contains the zone information from which to get zone information.</param>
		private static List<Polygon> getZonedGridVertices(RasterStore rasterStore)
		{
			try
			{
				// Exceptions are recorded in telemetry and rethrown with a prefixed message and
				// the original as inner exception, so the export worker shows them.
				return ZoneVectorizer.Vectorize(rasterStore);
			}
			catch (Exception e)
			{
				Telemetry.TrackException(e);
				throw new Exception("Error vectorizing zones." + Environment.NewLine + e.Message, e);
			}
		}

		/// <summary>
		/// Converts zone coordinates from DEM coordinates to UTM.
		/// </summary>
		/// <param name="rasterStore">RasterStore that contains information defining the zones.</param>
		/// <param name="polygons">Polygon vertices that are in DEM coordinates that need to be converted to UTM coordinates.</param>
		private static List<Polygon> convertGridCoordsToReal(RasterStore rasterStore, List<Polygon> polygons)
		{
			try
			{
				List<Polygon> polygonsReal = new List<Polygon>();
				for (int i = 0; i < polygons.Count; i++)
				{
					// Id and Value are copied to the outer ring only, and inner rings carry
					// coordinates alone; saveToShapefile reads attributes from the outer polygon.
					Polygon realPolygon = new Polygon(convertGridIndicesToRealCoords(polygons[i].PolyCoords, rasterStore)) { Id = polygons[i].Id, Value = polygons[i].Value };
					foreach (var ring in polygons[i].InnerRings)
					{
						realPolygon.AddInnerRing(new Polygon(convertGridIndicesToRealCoords(ring.PolyCoords, rasterStore)));
					}
					polygonsReal.Add(realPolygon);
				}
				return polygonsReal;
			}
			catch (Exception e)
			{
				Telemetry.TrackException(e);
				throw new Exception("Error converting vectorized zone coordinates." + Environment.NewLine + e.Message, e);
			}
		}


		/// <summary>
		/// Simplify polygons to use the fewest vertices without changing their shape.
		/// </summary>
		/// <param name="zonePolygons">Vertices of polygons.</param>
		/// <returns>Simplified vertices.</returns>
		private static List<Polygon> simplifyPolygons(List<Polygon> zonePolygons)
		{
			// Colinear simplification is selected after the topology is established and before the
			// polygons are remade. The remade list replaces the input.
			PolygonSimplifier polygonSimplifier = new PolygonSimplifier(zonePolygons, 10);
			polygonSimplifier.EstablishTopology();
			polygonSimplifier.SimplificationMethod = SimplificationMethods.Colinear;
			zonePolygons = polygonSimplifier.RemakePolygons();
			return zonePolygons;
		}




		/// <summary>
		/// Utility function to convert DEM coordinates to real coordinates.
		/// </summary>
		/// <param name="coords">Vertices in DEM coordinates.</param>
		/// <param name="rasterStore">RasterStore defining the coordinates.</param>
		/// <returns>List of polygon vertices as UTM coordinates</returns>
		private static List<Point> convertGridIndicesToRealCoords(List<Point> coords, RasterStore rasterStore)
		{
			List<Point> utmPoints = new List<Point>();
			foreach (var geometry in coords)
			{
				// Grid indices map to cell centres: X grows rightwards from the envelope's left
				// edge, and Y falls from its top edge as the row index grows. With envelope X
				// 500000 and cell width 10, column 3 gives 500035. With an envelope top of 4001000
				// and cell height 10, row 0 gives 4000995.
				Point utmPoint = new Point(rasterStore.Envelope.X + (rasterStore.CellWidth / 2) + (geometry.X * rasterStore.CellWidth),
					(rasterStore.Envelope.Y + rasterStore.Envelope.Height) - (rasterStore.CellHeight / 2) - (geometry.Y * rasterStore.CellHeight));

				utmPoints.Add(utmPoint);
			}
			return utmPoints;
		}

		/// <summary>
		/// Checks to see if two instances of classification settings objects have the same values.
		/// </summary>
		/// <param name="c1">ClassificationSettings object</param>
		/// <param name="c2">ClassificationSettings object</param>
		/// <returns>Boolean defining if the two objects are the same.</returns>
		private static bool classificationSettingsAreTheSame(ClassificationSettings c1, ClassificationSettings c2)
		{
			if (c1.ClassificationMethod != c2.ClassificationMethod)
			{
				return false;
			}
			if (c1.IntervalForStdDev != c2.IntervalForStdDev)
			{
				return false;
			}
			if (c1.MinimumZoneSize != c2.MinimumZoneSize)
			{
				return false;
			}
			if (c1.NumClassesForEqualArea != c2.NumClassesForEqualArea)
			{
				return false;
			}
			if (c1.NumClassesForEqualInterval != c2.NumClassesForEqualInterval)
			{
				return false;
			}
			if (c1.RemoveSmallZones != c2.RemoveSmallZones)
			{
				return false;
			}
			// If either break list is null, the lists are not compared and the other fields
			// decide. Breaks are compared in order, so the same values in a different order count
			// as different.
			if (c1.ClassBreaks != null && c2.ClassBreaks != null)
			{
				if (c1.ClassBreaks.Count != c2.ClassBreaks.Count)
				{
					return false;
				}
				for (int i = 0; i < c1.ClassBreaks.Count; i++)
				{
					if (c1.ClassBreaks[i] != c2.ClassBreaks[i])
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		///  Generates a shapefile with all the zones.
		/// </summary>
		/// <param name="filename">Filename to be saved.</param>
		/// <param name="polygons">Collection of Shapes2DHelper.Polygon objects.</param>
		/// <param name="utmZoneNS">Coordinate reference system to use in this shapefile</param>
		private static void saveToShapefile(string filename, List<Polygon> polygons, List<PolygonInfo> listOfZones, string utmZoneNS)
		{
			var polyFeatures = new FeatureSet(FeatureType.Polygon);
			polyFeatures.DataTable.Columns.Add(new DataColumn("Id", typeof(int)));
			polyFeatures.DataTable.Columns.Add(new DataColumn("Value", typeof(string)));
			polyFeatures.DataTable.Columns.Add(new DataColumn("Area", typeof(string)));
			polyFeatures.DataTable.Columns.Add(new DataColumn("Color", typeof(string)));
			polyFeatures.CoordinateType = DotSpatial.Data.CoordinateType.Regular;

			// Coordinates are tagged with the caller's UTM zone, then reprojected to geographic
			// WGS84 before saving when the feature set supports it.
			polyFeatures.Projection = KnownCoordinateSystems.Projected.UtmWgs1984.GetProjection($"WGS1984UTMZone" + utmZoneNS);

			for (int i = 0; i < polygons.Count; i++)
			{
				List<DotSpatial.Topology.Coordinate> shellCoords = polygons[i].PolyCoords.Select(p => new DotSpatial.Topology.Coordinate(p.X, p.Y)).ToList();
				// Shell and hole rings are closed by appending the first coordinate when the
				// comparison finds it different from the last.
				if (shellCoords[0] != shellCoords[shellCoords.Count - 1])
				{
					shellCoords.Add(shellCoords[0]);
				}

				DotSpatial.Topology.Polygon polygon = new DotSpatial.Topology.Polygon(shellCoords);
				if (polygons[i].InnerRings.Count > 0)
				{
					List<DotSpatial.Topology.LinearRing> innerRings = new List<DotSpatial.Topology.LinearRing>();
					foreach (var innerRing in polygons[i].InnerRings)
					{
						var ring = new DotSpatial.Topology.LinearRing(innerRing.PolyCoords.Select(p => new DotSpatial.Topology.Coordinate(p.X, p.Y)));
						if (ring.Coordinates[0] != ring.Coordinates[ring.Count - 1])
						{
							ring.Coordinates.Add(ring[0]);
						}
						innerRings.Add(ring);
					}
					polygon.Holes = innerRings.ToArray();
				}

				var dotSpatialIFeature = polyFeatures.AddFeature(polygon);
				// Attributes are matched by exact class value, taking the first match. A polygon
				// with no matching entry keeps an empty row. Every polygon of one class shares
				// that class's Id and total Area.
				PolygonInfo pInfo = listOfZones.Where(z => z.Value == polygons[i].Value).FirstOrDefault();
				if (pInfo != null)
				{
					dotSpatialIFeature.DataRow.BeginEdit();
					dotSpatialIFeature.DataRow[0] = pInfo.Id;
					dotSpatialIFeature.DataRow[1] = pInfo.Value;
					dotSpatialIFeature.DataRow[2] = pInfo.Area;
					dotSpatialIFeature.DataRow[3] = pInfo.Color.ToString();
					dotSpatialIFeature.DataRow.EndEdit();
				}
			}
			if (polyFeatures != null)
			{
				var wgs84 = KnownCoordinateSystems.Geographic.World.WGS1984;
				if (polyFeatures.CanReproject)
				{
					polyFeatures.Reproject(wgs84);
				}
				// The second argument allows overwriting, matching the overwrite prompt shown in
				// the save dialog.
				polyFeatures.SaveAs(filename, true);
			}
		}

        /// <summary>
        /// Shows dialog to get the shapefile name to use to save the zones
        /// </summary>
        /// <returns>String filename of the shapefile name.</returns>
        private static string getShapefileName()
        {
            SaveFileDialog sfDialog = new SaveFileDialog
            {
                DefaultExt = ".shp",
                Filter = "Shapefiles (*.shp)|*.shp|All files (*.*)|*.*",
                AddExtension = true,
                OverwritePrompt = true
            };

            bool? result = sfDialog.ShowDialog();
            if (result == true)
            {
                //Get the name of the file
                return sfDialog.FileName;
            }
            // An empty string signals cancellation to the caller.
            return "";
        }
		#endregion
	
	}
}
