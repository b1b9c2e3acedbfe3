using AgGateway.ADAPT.ApplicationDataModel.LoggedData;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommonLib.HelperCode;
using NGettext.Wpf;
using System.Windows;
using AgGateway.ADAPT.ApplicationDataModel.Shapes;
using MapLib;
using System.Data;
using static NGettext.Wpf.Translation;
using static System.Environment;
using static System.Math;

namespace ImportHelpers
{
    public class AdaptImportHelper
    {
        static List<string> tryFindJD_Folder(string path)
        {
            string[] dirs = null;
            if (!Directory.Exists(path)) throw new DirectoryNotFoundException(_("The directory you are attempting to access does not exist?"));
            var folders = new List<string>();
            // When the chosen folder is itself JD-Data, its parent is returned, because data is
            // read from the folder that contains JD-Data and no search is needed.
            if (path.EndsWith("\\JD-Data", StringComparison.OrdinalIgnoreCase)) folders.Add(Directory.GetParent(path).FullName);
            else
            {
                try
                {
                    RunWith.RetryOn<UnauthorizedAccessException>(() =>
                    {
                        // Matches can sit at any depth, so one selection can yield several dataset
                        // roots. The EndsWith check below keeps only exact JD-Data names.
                        dirs = Directory.GetDirectories(path, "JD-Data", SearchOption.AllDirectories); //we want all sub Dirs here (to gather all JD-data folders)
                    }, 0, 2u);
                    foreach (var item in dirs)
                        if (item.EndsWith("\\JD-Data", StringComparison.OrdinalIgnoreCase))
                            folders.Add(Directory.GetParent(item).FullName);
                }
                catch (UnauthorizedAccessException uException)
                {
                    // This is rethrown as DirectoryNotFoundException because the caller only
                    // catches that type and turns its message into the returned error.
                    throw new DirectoryNotFoundException(_("An error occurred whilst reading '{0}'", path) + NewLine + _("Check your access authority for the directory") + NewLine + uException.Message);
                }
            }
            if (folders.Count == 0)
            {
                string str = _("There does not appear to be any valid ADAPT data.");
                // The hint about the folder name is added only when the user did not pick a
                // JD-Data folder directly.
                if (!path.EndsWith("\\JD-Data", StringComparison.OrdinalIgnoreCase)) str += NewLine + _("The folder name must be JD-Data. Please select the correct folder again.");
                throw new DirectoryNotFoundException(str);
            }
            return folders;
        }

        /// <summary>
        /// The method has no await, so it runs synchronously on the calling thread even though it
        /// returns a Task.
        /// </summary>
        public static async Task<(string error, IList<(string Name, OperationData Data)> dataList)> importElevationFromADAPT(string path, ProgressChangedEventHandler progressChanged = null)
        {
            List<(string Name, OperationData Data)> results = new List<(string Name, OperationData Data)>(); //each entry holds the name of the dataset together with its operation data
            List<string> paths;
            try
            {
                paths = tryFindJD_Folder(path); //check to see if there is "JD-Data" present and find all (if any) instances, generating error messages if it fails to find one.
            }
            catch (DirectoryNotFoundException ex)
            {
                return (ex.Message, null);
            }
            string err_str = string.Empty;//this built to throw a number of different error conditions as detailed below,
            if (paths.Count > 1) //the intent is to show the user each of the detected error conditions at the same time, since they often co-occur
            {
                err_str += _("Multiple {0} subfolders ({1}) were found in the selected folder. Select a specific {0} folder if that is not intended. ", "JD-Data", paths.Count) + NewLine + _("Details: ");
            }
            // This prefix is followed by the failing location in every error branch below, which
            // means err_str is only meaningful when a location fails. On success, null is returned
            // and this text is discarded.
            err_str += _("An error occurred whilst reading ");
            foreach (string loc in paths)
            {
                try
                {
                    results.AddRange(JdAdaptHelpers.AdaptHelpers.GetOperationData(loc, progressChanged));
                }
                catch (FileLoadException)  //very occasionally it fails if the folder name containing the JD-Data folder also ends in JD-Data
                {
                    err_str += "\"" + loc + "\"" + NewLine + _("Data is not loaded when the folder containing the JD-Data folder also ends with 'JD-Data'. Change the outer folder name and try again.");
                    // Each failure returns straight away with the results gathered from earlier
                    // locations, so later locations are not read and the caller gets partial data
                    // together with an error.
                    return (err_str, results);
                }
                catch (Exception exception)
                {
                    err_str += "\"" + loc + "\"" + NewLine;
                    if (!(exception is TypeInitializationException) && !Directory.Exists(Path.Combine(loc, "Gen4"))) //a TypeInitializationException or a 'Gen4' folder leads to the temporary copy below instead
                    {
                        err_str += _("We suggest you try removing your media then trying again.{0}Detail: {1}", NewLine, exception.Message);
                        return (err_str, results);
                    }
                    else //this error is often caused if there is a folder named 'Gen4' in the same directory as the ADAPT data we are trying to import. To resolve this the files are copied to a temporary location and read from there.
                    {
                        try
                        {
                            // The temporary folder is cleared first so files from an earlier
                            // import are not read together with this one, since the whole
                            // temporary folder is passed to the reader.
                            FileHelpers.DeleteUsingRecycleBin(GlobalProperties.JdDataImportTempFolder);
                            FileHelpers.CopyFiles(Path.Combine(loc, "JD-Data"), Path.Combine(GlobalProperties.JdDataImportTempFolder, "JD-Data"), true);
                            results.AddRange(JdAdaptHelpers.AdaptHelpers.GetOperationData(GlobalProperties.JdDataImportTempFolder, progressChanged));
                        }
                        catch (IOException)
                        {
                            err_str += _("Could not create temporary copy.") + NewLine + _("Please check whether the path is being used by another process.") + NewLine + Path.Combine(loc, "JD-Data");
                            return (err_str, results);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            err_str += _("Failed to prepare temporary location.") + NewLine + _("Access to this file is denied.") + NewLine + Path.Combine(GlobalProperties.JdDataImportTempFolder, "JD-Data");
                            return (err_str, results);
                        }
                        catch (Exception second_exception)
                        {
                            // The exception message is joined into the format string before the
                            // arguments are applied. A brace in that message could therefore break
                            // the formatting.
                            err_str += _("Having the folder {0} in the same directory causes an import error. Please copy the {1} folder to another place and import from there." + NewLine + NewLine + second_exception.Message, "'Gen4'", "'JD-Data'");
                            return (err_str, results);
                        }
                    }
                }
            }
            return (null, results);
        }

        public static async Task<List<(string name, PointsStore data)>> importElevationFromADAPTOperationData(IList<(string Name, OperationData Data)> dataList, int uTMZone, string uTMNS, ProgressChangedEventHandler progressChanged = null)
        {
            return await Task.Run(() =>
            {
                var points = new List<XYZPoint>();
                System.Windows.Point lastCoord = new(0, 0);
                PointsStore store = null;
                int j = 0;
                List<(string name, PointsStore data)> pointsStoresList = new List<(string name, PointsStore data)>();
                foreach ((string Name, OperationData Data) OD in dataList)
                {
                    var dataName = OD.Name;
                    var data = OD.Data;
                    j++;
                    var s_msg = $"Processing {j} of {dataList.Count} data models";
                    progressChanged?.Invoke(null, new ProgressChangedEventArgs(Convert.ToInt32(100d * j / dataList.Count), s_msg));
                    // The delegate itself can be null, and in that case the dataset produces no
                    // store at all.
                    if (data.GetSpatialRecords != null) //GetSpatialRecords can be null
                    {
                        var spatialRecords = data.GetSpatialRecords?.Invoke();
                        points = new List<XYZPoint>();
                        // The last kept coordinate is reset for each dataset, so the first point
                        // with Z of every dataset is always kept, because its distance from (0,0)
                        // in UTM metres is far above 2 m.
                        lastCoord = new(0, 0);
                        foreach (var sr in spatialRecords ?? Enumerable.Empty<SpatialRecord>())
                        {
                            if (sr.Geometry is AgGateway.ADAPT.ApplicationDataModel.Shapes.Point point)
                            {
                                // A zone of zero or less means the caller did not supply one. It
                                // is then taken from the first point record and reused for every
                                // later dataset, including the hemisphere from the sign of Y.
                                if (uTMZone <= 0)
                                {
                                    uTMZone = CoordsConvert.GetUtmZone(new System.Windows.Point(point.X, point.Y));
                                    uTMNS = point.Y < 0 ? "S" : "N";
                                }
                                if (point.Z != null)
                                {
                                    System.Windows.Point currCoord = CoordsConvert.ConvertLlToUtm(new System.Windows.Point(point.X, point.Y), uTMZone, uTMNS);
                                    // The threshold is compared against a squared distance, so 4
                                    // means points closer than 2 m to the last kept point are
                                    // skipped. Example: a step of 1.5 m gives 2.25, which is
                                    // dropped, while 2.5 m gives 6.25, which is kept.
                                    if (GeoCalcs.DistanceSquared(currCoord, lastCoord) > 4) //2m above
                                    {
                                        points.Add(new XYZPoint(currCoord.X, currCoord.Y, point.Z.Value));
                                        lastCoord = currCoord;
                                    }
                                }
                            }
                        }
                        if (points.Count > 0)
                        {
                            store = new PointsStore() { UTMZone = uTMZone, UTMNS = uTMNS, Points = points };
                            // The count in the name is the number of spatial records read, not the
                            // number of points kept after filtering. The spatial records are
                            // enumerated again here.
                            pointsStoresList.Add((dataName + " [" + spatialRecords.Count() + " records]", store));
                        }
                    }
                }

                //get rid of sites and missions with zero elevation - issue often results in a large patch of zero elevation, but in some instances zero values occur within an otherwise valid data set
                if (pointsStoresList.Count > 0)
                {
                    List<(string name, PointsStore data)> pointsStoresWithNoPoints = new List<(string, PointsStore)>(); //only the zero points are removed from each pointstore; records left without points are removed as a whole
                    // Every store in the list has at least one point, because empty stores are
                    // never added above. The minimum over all stores is only a quick check to skip
                    // the clean-up pass when no Z is exactly zero.
                    var min = pointsStoresList.Min(p => p.data.ZStats.Minimum);
                    if (min == 0)
                    {
                        foreach (var record in pointsStoresList)
                        {
                            var name = record.name; var pst = record.data;
                            if (pst.ZStats.Minimum == 0)
                            {
                                //get rid of problem points
                                pst.Points.RemoveAll(x => x.Z == 0);
                                //if points remaining, update stats
                                if (pst.Points.Count > 0)
                                {
                                    // Reassigning the same list back to Points is kept so the
                                    // setter runs again after RemoveAll; the following comment
                                    // says this updates the stats, and RemoveAll alone does not go
                                    // through the setter.
                                    pst.Points = pst.Points;
                                }
                                else //if no points remain mark the record for removal
                                {
                                    pointsStoresWithNoPoints.Add((name, pst));
                                }
                            }
                        }
                        if (pointsStoresWithNoPoints.Count > 0)
                            pointsStoresList.RemoveAll(l => pointsStoresWithNoPoints.Contains(l));
                    }
                }
                // The result is sorted by display name. That name includes the raw record count,
                // so two datasets with the same name sort by that suffix.
                return pointsStoresList.OrderBy(psl => psl.name).ToList();

            });
        }
    }
}
