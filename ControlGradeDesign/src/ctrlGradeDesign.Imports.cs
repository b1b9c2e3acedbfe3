using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Xml.Linq;
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using CommonWindows;
using ControlGradeDesign.HelperCode;
using ControlGradeDesign.Windows;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using DotSpatialHelpers;
using JdEicHelpers;
using MapLib;
using NGettext.Wpf;
using Ookii.Dialogs.Wpf;
using TrimbleDotGpsLib.FieldLevelXml;
using TrimbleDotGpsLib.HelperCode;
using TrimbleDotGpsLib.Multiplane;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign
{
    public partial class ctrlGradeDesign
    {
        /// <summary>
        /// Asks for every source's projection on the UI thread before any work starts, then
        /// reprojects all sources to the project's UTM zone on a background thread. Cancelling any
        /// one projection dialog abandons the whole import, and no points or bounds are changed.
        /// </summary>
#if false // never called; needs ProjectVariables.UpdateProjectVarsToBounds, which exists nowhere (ProjectVariables keeps no bounds)
        private void reprojectElevationFromLas(List<Tuple<List<XYZPoint>, bool, string>> pointsList)
        {
            // The zone and hemisphere are copied here, so the background thread uses the values
            // from when the import started, even if the project changes meanwhile.
            var projVarsUtmZone = ProjVars.UtmZone;
            var projVarsUtmNs = ProjVars.UtmNs;
            // These bounds are shared by all sources and captured by the worker lambda. They are
            // read only in RunWorkerCompleted, after DoWork has finished, so the two threads never
            // touch them at the same time.
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var minZ = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            var maxZ = double.MinValue;

            var pointsListWithProjection = new List<Tuple<List<XYZPoint>, bool, string, ProjectionInfo>>();
            foreach (var f in pointsList)
            {
                // Item2 marks a source whose coordinates are WGS84. It only picks what the dialog
                // selects first; the user's final choice in the dialog is what gets used.
                var isWgs84 = f.Item2;
                ProjectionInfo initialProjection = null;

                var importingLasProjection = new WindowSelectProjection(null)
                {
                    Owner = _parentWindow
                };

                // The dialog starts on WGS84 for flagged sources and on the project's UTM zone and
                // hemisphere for the rest.
                if (isWgs84)
                {
                    importingLasProjection.SetProjectionToWgs84();
                }
                else
                {
                    importingLasProjection.SetProjectionToUtm(projVarsUtmZone, projVarsUtmNs);
                }

                // Modal per source, so with three sources the user answers three dialogs in list
                // order.
                importingLasProjection.ShowDialog();
                if (importingLasProjection.IsCancelled)
                {
                    return;
                }

                initialProjection = importingLasProjection.GetSelectedProjectionInfo();

                pointsListWithProjection.Add(Tuple.Create(f.Item1, f.Item2, f.Item3, initialProjection));
            }

            BackgroundWorker worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };
            
            BusyIndicationStatus.BusyIndicatorText = "Importing from LAS...";
            BusyIndicationStatus.ShowBusyIndicator = true;
            BusyIndicationStatus.IsCancelled = false;
            BusyIndicationStatus.AllowCancel = true;
            worker.DoWork += (s, args) =>
            {
                // If the proj4 string fails to parse, the target stays a default ProjectionInfo
                // and the transform still runs against it.
                var utmProjInfo = new ProjectionInfo();
                // The string is built from the captured zone; a southern project adds " +south".
                // For zone 14 north the start is "+proj=utm +zone=14 +ellps=WGS84".
                if (CrsUtilities.TryParseProj4String(
                    DotSpatialReprojectHelpers.FormatProj4String(projVarsUtmZone, projVarsUtmNs),
                    out ProjectionInfo projInfo))
                {
                    utmProjInfo = projInfo;
                }

                foreach (var pointsWithProjection in pointsListWithProjection)
                {
                    var lasPoints = pointsWithProjection.Item1;
                    var isWgs84 = pointsWithProjection.Item2;
                    var initialProjection = pointsWithProjection.Item4;

                    // Copied into plain arrays because TransformInPlace works on double[] triples.
                    // Index i here matches index i in lasPoints, which the write-back below
                    // depends on.
                    var points = new List<double[]>();
                    foreach (var currentPoint in lasPoints)
                    {
                        points.Add(new[] { currentPoint.EasternFeet, currentPoint.NorthernFeet, currentPoint.ElevationM }); // We don't know whether these are points or vectors.
                    }


                    // The Z value goes in with each point, but the comment on this call records
                    // that no vertical scaling from elevation is intended.
                    foreach (var p in points) // no vertical scaling from elevation (z)
                    {
                        (p[0], p[1], p[2]) = DotSpatialReprojectHelpers.Reproject(p[0], p[1], p[2], initialProjection, utmProjInfo);
                    }

                    var foundMinX = false;
                    var foundMinY = false;
                    var foundMinZ = false;
                    var foundMaxX = false;
                    var foundMaxY = false;
                    var foundMaxZ = false;

                    // Writes the transformed values back into the caller's XYZPoint objects by
                    // index, so the caller's lists are reprojected in place. It also widens the
                    // shared bounds across every source.
                    for (var i = 0; i < points.Count; i++)
                    {
                        var p = points[i];
                        lasPoints[i].EasternFeet = p[0];
                        lasPoints[i].NorthernFeet = p[1];
                        lasPoints[i].ElevationM = p[2];


                        if (minX > p[0])
                        {
                            foundMinX = true;
                            minX = p[0];
                        }

                        if (minY > p[1])
                        {
                            foundMinY = true;
                            minY = p[1];
                        }

                        if (minZ > p[2])
                        {
                            foundMinZ = true;
                            minZ = p[2];
                        }

                        if (maxX < p[0])
                        {
                            foundMaxX = true;
                            maxX = p[0];
                        }

                        if (maxY < p[1])
                        {
                            foundMaxY = true;
                            maxY = p[1];
                        }

                        if (maxZ < p[2])
                        {
                            foundMaxZ = true;
                            maxZ = p[2];
                        }
                    }


                    // Debug.Assert checks only in debug builds; release builds skip them.
                    Debug.Assert(foundMinX && foundMinY && foundMinZ);
                    Debug.Assert(foundMaxX && foundMaxY && foundMaxZ);
                }

                // Cancellation is checked only after all sources have been transformed, so a
                // cancel request takes effect once the loop is done.
                if (worker.CancellationPending)
                {
                    args.Cancel = true;
                    return;
                }
            };

            worker.ProgressChanged += (s, args) => { BusyIndicationStatus.BusyIndicatorText = "Reprojecting LAS"; };

            worker.RunWorkerCompleted += (sender, e) =>
            {
                var wasCancelled = BusyIndicationStatus.FinishAndReportIfCancelled();

                // On error or cancel the project bounds are left as they were, even though points
                // may already have been rewritten in place.
                if (e.Error != null || wasCancelled)
                {
                    var messageText = "The attempt to reproject the LAS point cloud was cancelled.";
                    if (e.Error != null)
                    {
                        Telemetry.TrackException(e.Error);
                        messageText = ImportHelpers.Helpers.GetFormattedExceptionMessage("We encountered a problem reprojecting the LAS file.", e.Error, false);
                    }

                    var convertOk = MessageBox.Show(_parentWindow, messageText, "Issue reprojecting", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // Runs on the UI thread because the worker was started there. Uses the min and max
                // over all sources together, in the target UTM coordinates.
                ProjVars.UpdateProjectVarsToBounds(minX, minY, minZ, maxX, maxY, maxZ);
            };

            worker.RunWorkerAsync();
        }
#endif

        private void importElevationFromSwmRcd()
        {
            var dialog = new VistaFolderBrowserDialog
            {
                Description = _("Select the John Deere RCD folder to import from.") + Environment.NewLine
                                                                                   + _("This folder must be named 'RCD'."),
                ShowNewFolderButton = false
            };

            // Reuses the last RCD folder only if it still exists, so the dialog never opens on a
            // path that is gone.
            if (!string.IsNullOrEmpty(GlobalSettings.LastUsedRcdPath) && Directory.Exists(GlobalSettings.LastUsedRcdPath))
            {
                dialog.SelectedPath = GlobalSettings.LastUsedRcdPath;
            }

            var result = dialog.ShowDialog();
            if (result != true)
            {
                return;
            }

            // Remembered before validation, so a folder that fails the RCD name check is still
            // offered next time.
            GlobalSettings.LastUsedRcdPath = dialog.SelectedPath;
            importElevationFromSwmRcd(dialog.SelectedPath);
        }

        private void importElevationFromSwmRcd(string path)
        {
            // we have a RCD folder
            if (Directory.Exists(path))
            {
                var directoryInfo = new DirectoryInfo(path);
                // Make sure if this is a proper RCD folder
                if (directoryInfo.Name.ToUpperInvariant() == "RCD")
                {
                    importElevationFromSwmRcdInBackgroundWorker(directoryInfo);
                }
                else
                {
                    MessageBox.Show(_parentWindow, "You must choose a folder with the name 'RCD'.");
                }
            }
            else
            {
                MessageBox.Show(_parentWindow, "The directory you are attempting to access does not exist?");
            }
        }

        /// <summary>
        /// Starts the RCD import in the background with a cancellable busy indicator. The work and
        /// the completion handling are done by the two helper methods.
        /// </summary>
        private void importElevationFromSwmRcdInBackgroundWorker(DirectoryInfo directoryInfo)
        {
            var worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            BusyIndicationStatus.BusyIndicatorText = "Importing from RCD...";
            BusyIndicationStatus.ShowBusyIndicator = true;
            BusyIndicationStatus.IsCancelled = false;
            BusyIndicationStatus.AllowCancel = true;
            worker.DoWork += (s, args) => { importElevationFromSwmRcdBackgroundWorkerDoWork(directoryInfo, args, worker); };

            worker.ProgressChanged += (s, args) => { BusyIndicationStatus.BusyIndicatorText = "Importing from RCD"; };

            worker.RunWorkerCompleted += (sender, e) => { importElevationFromSwmRcdBackgroundWorkerRunWorkerCompleted(e); };

            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Reads the surface water management logs of the RCD folder. As in the RCD import, an
        /// exception is handed on as the result, and a null result counts as cancelled only when
        /// cancellation was asked for.
        /// </summary>
        private void importElevationFromSwmRcdBackgroundWorkerDoWork(DirectoryInfo directoryInfo, DoWorkEventArgs args, BackgroundWorker worker)
        {
            try
            {
                var helper = new LogHelpers();
                var logs = helper.ImportElevationsFromSwmRcd(directoryInfo, _hostID);

                if (logs == null && worker.CancellationPending)
                {
                    args.Cancel = true;
                }
                else
                {
                    args.Result = logs;
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                args.Result = ex;
            }
        }

        /// <summary>
        /// Shows the logs read from the RCD folder in the RCD contents window, from which the chosen
        /// ones are surfaced and imported.
        /// </summary>
        private void importElevationFromSwmRcdBackgroundWorkerRunWorkerCompleted(RunWorkerCompletedEventArgs args)
        {
            BusyIndicationStatus.ShowBusyIndicator = false;

            if (args.Cancelled)
            {
                // do nothing
            }
            else if (args.Error != null)
            {
                MessageBox.Show(_parentWindow, args.Error.Message);
            }
            else if (args.Result is List<Tuple<LogMetadata, List<List<string>>>> logs)
            {
                if (logs.Count == 0)
                {
                    MessageBox.Show(_parentWindow, "No valid data could be found in this RCD folder.");
                }
                else
                {
                    var window = new Windows.WindowSurfaceAndImportRcdContents(logs);
                    window.ImportSurfaceEvent += windowSurfaceFromPoints_ImportSurfaceEvent;
                    window.Owner = Window.GetWindow(this);
                    if (ProjVars.UtmZone > 0)
                    {
                        window.UTMZone = ProjVars.UtmZone;
                        window.UTMNS = ProjVars.UtmNs;
                    }
                    window.ShowDialog();
                    window.ImportSurfaceEvent -= windowSurfaceFromPoints_ImportSurfaceEvent;
                }
            }
            else
            {
                var sb = new StringBuilder(_("The result from the RCD import was unexpected...."));
                if (args.Result is Exception ex)
                {
                    sb.Append(Environment.NewLine + _("Reason: ") + Environment.NewLine + ex.Message);
                }
                MessageBox.Show(_parentWindow, sb.ToString());
            }

            BusyIndicationStatus.IsCancelled = false;
            BusyIndicationStatus.AllowCancel = false;
        }


        /// <summary>
        /// Builds CSV text with one row per exported coordinate. The header comes from the first
        /// feature, and every later row uses that same column set.
        /// </summary>
        public static string ShapeFileToCSV(Shapefile shapefile)
        {
            var sb = new StringBuilder();

            var writeM = false;
            var writeZ = false;
            var setColumnHeaders = true;
            // Only point, line and polygon shapefiles are accepted. Anything else throws before
            // any text is built.
            if (shapefile.FeatureType != FeatureType.Point
                && shapefile.FeatureType != FeatureType.Line
                && shapefile.FeatureType != FeatureType.Polygon
            )
            {
                throw new ExceptionTelemetryIgnored("We have not yet implemented the feature type " + shapefile.FeatureType.ToString().ToUpperInvariant());
            }

            // Entries that are not Feature instances are skipped, so they produce no rows and do
            // not affect the header.
            foreach (var feature in shapefile.Features.Where(f => f is Feature))
            {
                var currentFeature = (Feature)feature;
                var currentFeatureAttributes = getFeatureAttributes(currentFeature);

                IEnumerable<Coordinate> coordinates;
                switch (currentFeature.BasicGeometry)
                {
                    case DotSpatial.Topology.Point point:
                        coordinates = new[]
                        {
                            point.Coordinate
                        };
                        break;
                    case LineString lineString:
                        coordinates = lineString.Coordinates;
                        // writeM and writeZ are still false while the first feature is handled,
                        // because the header step sets them. From the second feature on, only a
                        // vertex without its own M or Z is given the line's first coordinate's,
                        // so each vertex keeps its own values.
                        foreach (var z in coordinates)
                        {
                            if (writeM && double.IsNaN(z.M))
                            {
                                z.M = lineString.Coordinate.M;
                            }

                            if (writeZ && double.IsNaN(z.Z))
                            {
                                z.Z = lineString.Coordinate.Z;
                            }
                        }

                        break;
                    // A polygon is exported as a single centroid row, not as its outline.
                    case Polygon polygon:
                        if (polygon.Centroid != null)
                        {
                            coordinates = new[]
                            {
                                polygon.Centroid.Coordinate
                            };

                            foreach (var coordinate in coordinates)
                            {
                                {
                                    if (writeM)
                                    {
                                        coordinate.M = polygon.Centroid.M;
                                    }

                                    if (writeZ)
                                    {
                                        coordinate.Z = polygon.Centroid.Z;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // When no centroid is available, the plain average of all ring
                            // coordinates is used. The closing point counts twice, so a square
                            // ring (0,0),(2,0),(2,2),(0,2),(0,0) gives X = 4/5 = 0.8, not 1.
                            var centroidCoordinate = new Coordinate(polygon.Coordinates.Average(c => c.X), polygon.Coordinates.Average(c => c.Y));
                            coordinates = new[]
                            {
                                centroidCoordinate
                            };

                            foreach (var coordinate in coordinates)
                            {
                                {
                                    if (writeM)
                                    {
                                        coordinate.M = polygon.Coordinates.Average(c => c.M);
                                    }

                                    if (writeZ)
                                    {
                                        coordinate.Z = polygon.Coordinates.Average(c => c.Z);
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        throw new ExceptionTelemetryIgnored("We have not yet implemented the geometry " + currentFeature.BasicGeometry.GeometryType.ToUpperInvariant());
                }

                // The M and Z columns appear only when the first coordinate of the first exported
                // feature has a value that is not NaN. Later features never add columns.
                if (setColumnHeaders)
                {
                    setColumnHeaders = false;
                    // The first two columns are named Longitude and Latitude whatever projection
                    // the shapefile is in; X and Y are written as they are.
                    sb.Append("Longitude,Latitude");

                    if (!double.IsNaN(coordinates.First().M))
                    {
                        writeM = true;
                        sb.Append(",PointM");
                    }

                    if (!double.IsNaN(coordinates.First().Z))
                    {
                        writeZ = true;
                        sb.Append(",PointZ");
                    }

                    // Attribute columns follow the data table's column order, which matches the
                    // value order that getFeatureAttributes returns.
                    foreach (var attribute in currentFeatureAttributes)
                    {
                        sb.Append("," + attribute.Name);
                    }

                    sb.Append(Environment.NewLine);
                }

                foreach (var coordinate in coordinates)
                {
                    // The invariant culture keeps '.' as the decimal separator. For example, 12.5
                    // is not written as "12,5", which would split into two CSV columns.
                    sb.Append(coordinate.X.ToString(CultureInfo.InvariantCulture) + ",").Append(coordinate.Y.ToString(CultureInfo.InvariantCulture));

                    if (writeM)
                    {
                        sb.Append("," + coordinate.M.ToString(CultureInfo.InvariantCulture));
                    }

                    if (writeZ)
                    {
                        sb.Append("," + coordinate.Z.ToString(CultureInfo.InvariantCulture));
                    }

                    foreach (var attribute in currentFeatureAttributes)
                    {
                        var featureValue = attribute.Value;
                        // Numeric attributes are passed through double and written in invariant
                        // culture. Other values are appended as they are, without quoting.
                        if (TypeHelpers.IsNumeric(attribute.Value))
                        {
                            featureValue = (attribute.Value as double? ?? double.Parse(attribute.Value.ToString())).ToString(CultureInfo.InvariantCulture);
                        }

                        sb.Append("," + featureValue);
                    }

                    sb.Append(Environment.NewLine);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns one attribute for each column of the feature's table, in column order, with its
        /// name, type and this row's value.
        /// </summary>
        private static List<FeatureAttribute> getFeatureAttributes(Feature currentFeature)
        {
            var currentFeatureAttributes = new List<FeatureAttribute>();
            var columnCount = currentFeature.DataRow.Table.Columns.Count;
            for (var j = 0; j < columnCount; j++)
            {
                var column = currentFeature.DataRow.Table.Columns[j];
                var columnName = column.ColumnName;
                var theDataType = column.DataType;
                var featureAttribute = new FeatureAttribute(columnName, theDataType, currentFeature.DataRow[column]);
                currentFeatureAttributes.Add(featureAttribute);
            }

            return currentFeatureAttributes;
        }

        /// <summary>
        /// Only the first file's existence gets an error message. Later missing files are skipped
        /// silently, and a failure in one file is reported before the loop moves on to the next.
        /// </summary>
        private void importElevationFromTciSurvey(List<string> filenames)
        {
            if (filenames == null || filenames.Count == 0)
            {
                MessageBox.Show(_parentWindow, "Wait, there are no files present?");
                return;
            }

            if (File.Exists(filenames[0]))
            {
                var pointSets = new List<Tuple<string, PointsStore, RasterStore>>();

                foreach (var filename in filenames)
                {
                    if (File.Exists(filename))
                    {
                        try
                        {
                            var surface = TciSurveyPointLoader.LoadPoints(filename);
                            if (surface != null)
                            {
                                if (surface.Count == 0)
                                {
                                    MessageBox.Show(_parentWindow, "Could not find any valid elevations in " + filename, ":-(");
                                    continue;
                                }

                                // One file can hold several surfaces. Each becomes its own entry,
                                // named as filename, "_" and the surface tag.
                                foreach (var points in surface)
                                {
                                    pointSets.Add(Tuple.Create(filename + "_" + points.Tag, points, (RasterStore)null));
                                }
                            }
                            else
                            {
                                MessageBox.Show(_parentWindow, "Are you sure this is a valid SOLRORA file? A null result was returned.", "Unexpected file type");
                            }
                        }
                        catch (Exception ex)
                        {
                            Telemetry.TrackException(ex);
                            MessageBox.Show(_parentWindow, "An explosion occurred while trying to read '" + filename + "'."
                                                                                                             + Environment.NewLine + Environment.NewLine + ex.Message, "Problem reading file", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                }
                // The picker opens only if at least one file produced points.
                if (pointSets.Count > 0)
                {
                    var frmSurf = new WindowSurfaceElevationPoints(pointSets, IsInPreviewMode);
                    frmSurf.ImportSurfaceEvent += windowSurfaceFromPoints_ImportSurfaceEvent;
                    frmSurf.Owner = Window.GetWindow(this);
                    // The picker is given a UTM zone only when the project already has one (zone >
                    // 0). Otherwise it keeps its own default.
                    if (ProjVars.UtmZone > 0)
                    {
                        frmSurf.UTMZone = ProjVars.UtmZone;
                        frmSurf.UTMNS = ProjVars.UtmNs;
                    }
                    frmSurf.ShowDialog();
                }
            }
            else
            {
                MessageBox.Show(_parentWindow, "The file '" + filenames[0] + "' does not appear to exist?");
            }
        }

        private void importElevationFromTrimbleMultiplane(List<string> filenames)
        {
            if (filenames == null || filenames.Count == 0)
            {
                MessageBox.Show(_parentWindow, "Wait, there are no files present?");
                return;
            }

            if (File.Exists(filenames[0]))
            {
                var pointSets = new List<Tuple<string, PointsStore, RasterStore>>();

                foreach (var filename in filenames)
                {
                    if (File.Exists(filename))
                    {
                        try
                        {
                            var points = TrimbleMultiplaneHelpers.LoadPoints(filename, TrimbleMultiplaneHelpers.ShowMessageBox);
                            if (points != null)
                            {
                                if (points.Count == 0)
                                {
                                    MessageBox.Show(_parentWindow, "Could not find any valid elevations in " + filename, ":-(");
                                    continue;
                                }

                                pointSets.Add(Tuple.Create(filename, TrimbleMultiplaneHelpers.GetPointStoreFromMultiplanePoints(points), (RasterStore)null));
                            }
                            else
                            {
                                MessageBox.Show(_parentWindow, "Are you sure this is a valid Multiplane type file? A null result was returned.", "Unexpected file type");
                            }
                        }
                        catch (Exception ex)
                        {
                            Telemetry.TrackException(ex);
                            MessageBox.Show(_parentWindow, "An explosion occurred while trying to read '" + filename + "'."
                                                                                                             + Environment.NewLine + Environment.NewLine + ex.Message, "Problem reading file", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                }
                if (pointSets.Count > 0)
                {
                    var frmSurf = new WindowSurfaceElevationPoints(pointSets, IsInPreviewMode);
                    frmSurf.ImportSurfaceEvent += windowSurfaceFromPoints_ImportSurfaceEvent;
                    frmSurf.Owner = Window.GetWindow(this);
                    // The shift-lines section is hidden for Multiplane imports only.
                    frmSurf.ShiftLinesSectionVisibility = Visibility.Collapsed;
                    if (ProjVars.UtmZone > 0)
                    {
                        frmSurf.UTMZone = ProjVars.UtmZone;
                        frmSurf.UTMNS = ProjVars.UtmNs;
                    }
                    frmSurf.ShowDialog();
                }
            }
            else
            {
                MessageBox.Show(_parentWindow, "The file '" + filenames[0] + "' does not appear to exist?");
            }
        }

        private void importElevationFromTrimbleFieldLevelXml(List<string> filenames)
        {
            if (filenames == null || filenames.Count == 0)
            {
                MessageBox.Show(_parentWindow, "Wait, there are no files present?");
                return;
            }

            if (File.Exists(filenames[0]))
            {
                var pointSets = new List<Tuple<string, PointsStore, RasterStore>>();

                foreach (var filename in filenames)
                {
                    if (File.Exists(filename))
                    {
                        try
                        {
                            // A FieldLevel file can supply survey points, section lines, or both.
                            // The "no valid elevations" message is shown only when neither of them
                            // produced anything.
                            var hasMinePoints = false;

                            var minePoints = TrimbleFieldLevelXmlHelpers.LoadPoints(filename);
                            if (minePoints != null)
                            {
                                if (minePoints.Count > 0)
                                {
                                    hasMinePoints = true;
                                    pointSets.Add(Tuple.Create(filename, TrimbleFieldLevelXmlHelpers.GetPointStoreFromFieldLevelXmlPoints(minePoints), (RasterStore)null));
                                }
                            }
                            else
                            {
                                MessageBox.Show(_parentWindow, "Are you sure this is a valid FieldLevel XML type file? A null result was returned.", "Unexpected file type");
                            }

                            var minePlan = TrimbleFieldLevelXmlHelpers.LoadSectionLines(filename);
                            if (minePlan != null)
                            {
                                foreach (var line in minePlan)
                                {
                                    // Skips null lines and lines with no points. Each remaining
                                    // line becomes a separate entry labelled with its name.
                                    if (!(line?.Line.Count > 0))
                                    {
                                        continue;
                                    }

                                    hasMinePoints = true;
                                    pointSets.Add(Tuple.Create($"{filename} (Line: {line.Name})", TrimbleFieldLevelXmlHelpers.GetPointStoreFromFieldLevelXmlPoints(line.Line), (RasterStore)null));
                                }
                            }
                            else
                            {
                                MessageBox.Show(_parentWindow, "Are you sure this is a valid FieldLevel XML type file? A null result was returned.", "Unexpected file type");
                            }

                            if (!hasMinePoints)
                            {
                                MessageBox.Show(_parentWindow, "Could not find any valid elevations in " + filename, ":-(");
                            }
                        }
                        catch (Exception ex)
                        {
                            Telemetry.TrackException(ex, true);
                            MessageBox.Show(_parentWindow, "An explosion occurred while trying to read '" + filename + "'"
                                                                                                             + " Could you please email support@company.example with the file attached?"
                                                                                                             + Environment.NewLine + Environment.NewLine + ex.Message, "Problem reading file", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                }

                if (pointSets.Count > 0)
                {
                    var frmSurf = new WindowSurfaceElevationPoints(pointSets, IsInPreviewMode);
                    frmSurf.ImportSurfaceEvent += windowSurfaceFromPoints_ImportSurfaceEvent;
                    frmSurf.Owner = Window.GetWindow(this);
                    if (ProjVars.UtmZone > 0)
                    {
                        frmSurf.UTMZone = ProjVars.UtmZone;
                        frmSurf.UTMNS = ProjVars.UtmNs;
                    }
                    frmSurf.ShowDialog();
                }
            }
            else
            {
                MessageBox.Show(_parentWindow, "The file '" + filenames[0] + "' does not appear to exist?");
            }
        }

        private void importElevationFromSrtm30(List<string> filenames)
        {
            if (filenames == null || filenames.Count == 0)
            {
                MessageBox.Show(_parentWindow, "Wait, there are no files present?");
                return;
            }

            if (File.Exists(filenames[0]))
            {
                var pointSets = new List<Tuple<string, PointsStore, RasterStore>>();

                foreach (var filename in filenames)
                {
                    if (File.Exists(filename))
                    {
                        try
                        {
                            // The loader returns points already in UTM, so no projection step is
                            // done here.
                            var points = SRTM.SrtmHelpers.LoadPointsInUtm(filename);
                            if (points != null)
                            {
                                if (points.NumberOfPoints == 0)
                                {
                                    MessageBox.Show(_parentWindow, "Could not find any valid elevations in " + filename, ":-(");
                                    continue;
                                }

                                pointSets.Add(Tuple.Create(filename, points, (RasterStore)null));
                            }
                            else
                            {
                                MessageBox.Show(_parentWindow, "Are you sure this is a valid SRTM30 type file? A null result was returned.", "Unexpected file type");
                            }
                        }
                        catch (Exception ex)
                        {
                            Telemetry.TrackException(ex);
                            MessageBox.Show(_parentWindow, "An explosion occurred while trying to read '" + filename + "'."
                                                                                                             + Environment.NewLine + Environment.NewLine + ex.Message, "Problem reading file", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                }
                if (pointSets.Count > 0)
                {
                    var frmSurf = new WindowSurfaceElevationPoints(pointSets, IsInPreviewMode);
                    frmSurf.ImportSurfaceEvent += windowSurfaceFromPoints_ImportSurfaceEvent;
                    frmSurf.Owner = Window.GetWindow(this);
                    if (ProjVars.UtmZone > 0)
                    {
                        frmSurf.UTMZone = ProjVars.UtmZone;
                        frmSurf.UTMNS = ProjVars.UtmNs;
                    }
                    frmSurf.ShowDialog();
                }
            }
            else
            {
                MessageBox.Show(_parentWindow, "The file '" + filenames[0] + "' does not appear to exist?");
            }
        }
        /// <summary>
        /// async void: exceptions thrown after an await are not returned to the caller. Both loads
        /// await helpers while the busy indicator is shown.
        /// </summary>
        private async void importElevationFromADAPT()
        {
            VistaFolderBrowserDialog dialog = new VistaFolderBrowserDialog
            {
                Description = "Select the John Deere ADAPT folder to import from." + Environment.NewLine
                              + "This folder must contain or be a folder named 'JD-Data'.",
                ShowNewFolderButton = false
            };

            if (!string.IsNullOrEmpty(GlobalSettings.LastUsedAdaptPath) && Directory.Exists(GlobalSettings.LastUsedAdaptPath))
            {
                dialog.SelectedPath = GlobalSettings.LastUsedAdaptPath;
            }

            var result = dialog.ShowDialog();
            if (result != true)
            {
                return;
            }

            // Remembered before the import runs, so a folder that fails to load is still offered
            // next time.
            GlobalSettings.LastUsedAdaptPath = dialog.SelectedPath;
            BusyIndicationStatus.Start("Examining JD-Data.");
            var (errorMessage, operationDatas) = await ImportHelpers.AdaptImportHelper.importElevationFromADAPT(dialog.SelectedPath, BusyIndicationStatus.ProgressChangedEventHandler);
            BusyIndicationStatus.FinishAndResetCancelled();

            if (!string.IsNullOrEmpty(errorMessage))
            {
                MessageBox.Show(_parentWindow, errorMessage, "Error reading data", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                // If the user selects nothing or closes the chooser, the method ends without a
                // message.
                var operationDataToImport = chooseAdaptDataToImport(operationDatas);
                if (operationDataToImport != null && operationDataToImport.Any())
                {
                    BusyIndicationStatus.Start("Examining JD-Data.");
                    var points = await ImportHelpers.AdaptImportHelper.importElevationFromADAPTOperationData(operationDataToImport.ToList(), ProjVars.UtmZone, ProjVars.UtmNs,
                        BusyIndicationStatus.ProgressChangedEventHandler);
                    BusyIndicationStatus.FinishAndResetCancelled();

                    if (points == null || !points.Any())
                    {
                        MessageBox.Show(_parentWindow, "Could not find any valid data");
                    }
                    else
                    {
                        var frmSurf = new WindowSurfaceElevationPoints(points, IsInPreviewMode);
                        frmSurf.ImportSurfaceEvent += windowSurfaceFromPoints_ImportSurfaceEvent;
                        frmSurf.Owner = Window.GetWindow(this);

                        // A project without a zone takes the zone and hemisphere of the first
                        // imported entry, so later imports use that zone.
                        if (ProjVars.UtmZone <= 0)
                        {
                            ProjVars.UtmZone = points[0].Item2.UTMZone;
                            ProjVars.UtmNs = points[0].Item2.UTMNS;
                        }

                        frmSurf.UTMZone = ProjVars.UtmZone;
                        frmSurf.UTMNS = ProjVars.UtmNs;

                        frmSurf.ShowDialog();
                        // Unsubscribed after the modal closes, so this window instance cannot
                        // raise imports into the control again.
                        frmSurf.ImportSurfaceEvent -= windowSurfaceFromPoints_ImportSurfaceEvent;
                    }
                }
            }
        }
    }
}
