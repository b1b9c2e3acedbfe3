/*
 * Reads delimited text files of coordinates and elevations into a PointsStore of UTM points.
 * LoadPoints first calls GetUtmZonesOfMostEasterlyAndWesterlyPoints to scan the file for its range
 * of UTM zones, and asks the user to pick one when the range spans more than one zone. It then
 * reads the file again, turning each row into a point through GetXorY and a conversion to UTM that
 * depends on the coordinate type. The zone and hemisphere are fixed by the user's choice or the
 * first accepted row, and all later rows share them. The points are either returned as read or
 * averaged into a grid, giving one point per occupied cell. ColumnIsNumeric is a separate check
 * over the first lines of a file.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using DotSpatial.Projections;
using DotSpatialHelpers;
using MapLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using static CommonLib.HelperCode.CoordsConvert;

namespace ElevationCsvLib
{
    public class CsvHelpers
    {
        /// <summary>
        /// Returns null when the file is missing or the user cancels the zone choice. Otherwise it
        /// returns a PointsStore whose UTMZone and UTMNS come from that choice or the first
        /// accepted row. With performGridBasedThinning, points are added one per grid cell through
        /// AddPoint; without it, Points is set to every accepted point. Progress runs 0–80 while
        /// reading, 80–90 while binning and 90–100 while emitting cells.
        /// </summary>
        public static PointsStore LoadPoints(FileOpenDefinitions fileOpenDefinitions,
                                             bool normalizeToMeters = true,
                                             bool removeConsecutiveLocationDuplicates = true,
                                             bool performGridBasedThinning = true,
                                             ProgressChangedEventHandler progressChanged = null)
        {
            // Collects accepted points before they are either thinned into a grid or copied into
            // the store.
            HashSet<XYZPoint> allPoints = new HashSet<XYZPoint>();
            // Bounds of accepted points in output coordinates. They start inverted so that the
            // first point sets all four, and they define the extent of the thinning grid.
            double minY = double.MaxValue;
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            PointsStore points = null;
            // -1 means no zone is chosen yet. The user's choice or the first accepted row sets it,
            // and later rows reuse it.
            int utmZone = -1;
            string utmHemisphere = string.Empty;
            // Last accepted location, used to drop a row that repeats the previous point's X and
            // Y.
            System.Windows.Point prevPoint = default(System.Windows.Point);

            if (File.Exists(fileOpenDefinitions.Filename))
            {
                // if the file crosses utm zone boundaries ask user to choose.
                var utmZones = GetUtmZonesOfMostEasterlyAndWesterlyPoints(fileOpenDefinitions);
                // Item1 and Item2 are the smallest and largest zone numbers found. Equal values,
                // including -1 for no usable rows, skip the prompt.
                if (utmZones.Item1 != utmZones.Item2)
                {
                    MessageBox.Show("Your data appears to cross UTM zone boundaries! If data is not all in the same UTM zone headaches can ensue. Choose the zone you want this data in.", "Caution!");
                    // Offers every zone between the two, inclusive; for example, 17 and 19 give
                    // "17", "18" and "19".
                    var zones = Enumerable.Range(utmZones.Item1, utmZones.Item2 - utmZones.Item1 + 1).ToList().ConvertAll(x => x.ToString());
                    WindowSelectSingleItemFromList windowSelectSingleItemFromList = null;
                    bool windowIsCancelled = false;
                    // The dialog is shown on the UI thread through the dispatcher. The return
                    // inside only leaves the lambda, so the cancel flag carries the result out.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        windowSelectSingleItemFromList = new WindowSelectSingleItemFromList(zones)
                        {
                            SelectionWindowTitle = "Choose a UTM zone",
                            WindowStartupLocation = WindowStartupLocation.CenterScreen
                        };
                        windowSelectSingleItemFromList.ShowDialog();
                        if (windowSelectSingleItemFromList.IsCancelled)
                        {
                            windowIsCancelled = true;
                            return;
                        }

                        // The zone is set before any row is read, so the per-type code below keeps
                        // it instead of computing its own. The hemisphere is still empty at this
                        // point.
                        utmZone = Convert.ToInt32(windowSelectSingleItemFromList.ListSelection);
                    });

                    if (windowIsCancelled)
                    {
                        // points is still null here, so a cancelled choice returns null.
                        return points;
                    }
                }

                // EPSG 4326 is WGS84 latitude/longitude. It is used to find the zone and
                // hemisphere of Other coordinates.
                ProjectionInfo input_projection = ProjectionInfo.FromEpsgCode(4326);
                // Built once from the zone and hemisphere of the first Other row, then reused for
                // all later rows.
                ProjectionInfo UTM_Projection = null;

                // One converter serves every WGS84 row. Its UTMZone is set before each conversion
                // so that all points land in the same zone.
                CoordsConvert cc = new CoordsConvert();
                double utmX = double.MinValue, utmY = double.MinValue;
                string zone = string.Empty;

                points = new PointsStore()
                {
                    ZNames = new List<string>()
                };

                // Entries of the form "<n" set a floor, and the largest n wins, so "<0" and "<-5"
                // together exclude elevations below 0. An entry that is only "<", or whose number
                // fails to parse, is ignored, which leaves negative infinity and excludes nothing.
                double excludeValuesLessThan = double.NegativeInfinity;
                if (fileOpenDefinitions.ZValuesToExclude.Where(v => v.Trim().StartsWith("<") && v.Trim().Length > 1).Count() > 0)
                {
                    foreach (var s in fileOpenDefinitions.ZValuesToExclude.Where(v => v.Trim().StartsWith("<") && v.Trim().Length > 1).Select(v => v.Trim().Substring(1).Trim()).ToList())
                    {
                        if (double.TryParse(s, out double result))
                        {
                            if (result > excludeValuesLessThan)
                            {
                                excludeValuesLessThan = result;
                            }
                        }
                    }
                }

                // Entries of the form ">n" set a ceiling in the same way, with the smallest n
                // winning. Positive infinity excludes nothing.
                double excludeValuesGreaterThan = double.PositiveInfinity;
                if (fileOpenDefinitions.ZValuesToExclude.Where(v => v.Trim().StartsWith(">") && v.Trim().Length > 1).Count() > 0)
                {
                    foreach (var s in fileOpenDefinitions.ZValuesToExclude.Where(v => v.Trim().StartsWith(">") && v.Trim().Length > 1).Select(v => v.Trim().Substring(1).Trim()).ToList())
                    {
                        if (double.TryParse(s, out double result))
                        {
                            if (result < excludeValuesGreaterThan)
                            {
                                excludeValuesGreaterThan = result;
                            }
                        }
                    }
                }

                // File size in bytes, used as the denominator of the reading progress.
                var totalLength = new FileInfo(fileOpenDefinitions.Filename).Length;

                int badPointsSkipped = 0;
                int lineCount = 0;

                using (StreamReader sr = File.OpenText(fileOpenDefinitions.Filename))
                {
                    // Index of the first data row: the ignored lines plus one for a header. Blank
                    // lines count towards it, because lineCount grows for them too.
                    int currentIndex = fileOpenDefinitions.NumberOfLinesToIgnore + (fileOpenDefinitions.HasHeaderRow ? 1 : 0);
                    string s = null;
                    // With merging on, repeated delimiters yield no empty fields, so column
                    // indexes count only non-empty fields.
                    StringSplitOptions stringSplitOptions = fileOpenDefinitions.MergeConsecutiveDelimiters ?
                        StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None;

                    while ((s = sr.ReadLine()) != null)
                    {
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            if (lineCount >= currentIndex)
                            {
                                string[] values = s.Split(new[] { fileOpenDefinitions.FieldDelimiter }, stringSplitOptions);

                                string xHemisphere = string.Empty, yHemisphere = string.Empty;
                                // With hemisphere columns, xHemisphere holds the latitude column's
                                // text and is passed with the Y value. yHemisphere holds the
                                // longitude column's text and is passed with X.
                                if (fileOpenDefinitions.HemisphereIndicator == ImportHemisphereIndicator.FromColumn)
                                {
                                    xHemisphere = values[fileOpenDefinitions.LatitudeHemisphereIndex].Trim();
                                    yHemisphere = values[fileOpenDefinitions.LongitudeHemisphereIndex].Trim();
                                }

                                // An empty X or Y field counts as a bad row.
                                if (string.IsNullOrWhiteSpace(values[fileOpenDefinitions.XIndex]) || string.IsNullOrWhiteSpace(values[fileOpenDefinitions.YIndex]))
                                {
                                    badPointsSkipped++;
                                }
                                else
                                {
                                    var x = GetXorY(values[fileOpenDefinitions.XIndex],
                                                    fileOpenDefinitions.CoordinateType,
                                                    fileOpenDefinitions.DegreesFormat, yHemisphere);
                                    var y = GetXorY(values[fileOpenDefinitions.YIndex],
                                                    fileOpenDefinitions.CoordinateType,
                                                    fileOpenDefinitions.DegreesFormat, xHemisphere);
                                    // For WGS84 input, a point at exactly 0,0 is taken as a failed
                                    // degree conversion and skipped, along with NaN results from
                                    // GetXorY.
                                    bool dms2ddConvertError = fileOpenDefinitions.CoordinateType == ImportCoordinateType.WGS84 &&
                                                              x == 0 && y == 0;
                                    if (double.IsNaN(x) || double.IsNaN(y) || dms2ddConvertError)
                                    {
                                        badPointsSkipped++;
                                    }
                                    else
                                    {
                                        // This applies only when thinning is off. A row with fewer
                                        // than three fields is rebuilt from its first two fields
                                        // plus "0", and ZIndex becomes 2 if it was -1. That change
                                        // is made on the passed definitions object, so later rows
                                        // and later calls read column 2.
                                        if (values.Length < 3 && !performGridBasedThinning)
                                        {
                                            // if no z column assume elevation of 0 and add a 3 column with value 0.
                                            values = new string[] { values[0], values[1], "0" };
                                            if (fileOpenDefinitions.ZIndex == -1)
                                            {
                                                fileOpenDefinitions.ZIndex = 2;
                                            }
                                        }

                                        bool exclude = false;
                                        double elevation = 0;
                                        string pointName = string.Empty;
                                        // With ZIndex at -1, the point keeps elevation 0 and no
                                        // name, and no exclusion test is made.
                                        if (fileOpenDefinitions.ZIndex >= 0)
                                        {
                                            // A Z field that TypeHelpers.IsValidDouble rejects
                                            // marks the row as bad and moves straight to the next
                                            // line.
                                            if (!TypeHelpers.IsValidDouble(values[fileOpenDefinitions.ZIndex], out elevation, false))
                                            {
                                                badPointsSkipped++;
                                                continue;
                                            }

                                            // The field after Z, if there is one, becomes the
                                            // point's name, with surrounding double quotes
                                            // removed.
                                            if (values.Length > fileOpenDefinitions.ZIndex + 1)
                                            {
                                                pointName = values[fileOpenDefinitions.ZIndex + 1].Trim(new char[] { '"' });
                                            }

                                            // A value is excluded when it is below the floor,
                                            // above the ceiling, or when its default ToString text
                                            // equals an exclusion entry; for example, the entry
                                            // "-9999" matches an elevation of -9999. Excluded rows
                                            // are not counted as bad.
                                            if (excludeValuesLessThan > elevation || excludeValuesGreaterThan < elevation ||
                                                fileOpenDefinitions.ZValuesToExclude.Contains(elevation.ToString()))
                                            {
                                                exclude = true;
                                            }
                                        }

                                        // Excluded rows add no point and move neither prevPoint
                                        // nor the bounds.
                                        if (!exclude)
                                        {
                                            switch (fileOpenDefinitions.CoordinateType)
                                            {
                                                case ImportCoordinateType.WGS84:
                                                    // Without a user-chosen zone, the first accepted row
                                                    // sets the zone from its latitude and longitude, and
                                                    // the hemisphere from the sign of its latitude.
                                                    if (utmZone == -1)
                                                    {
                                                        utmZone = IGetUtmZone(y, x);
                                                        utmHemisphere = y < 0 ? "S" : "N";
                                                    }

                                                    // Covers a zone chosen by the user, which leaves the
                                                    // hemisphere unset until this first row.
                                                    if (utmHemisphere == "")
                                                    {
                                                        utmHemisphere = y < 0 ? "S" : "N";
                                                    }

                                                    cc.UTMZone = utmZone;

                                                    switch (fileOpenDefinitions.DegreesFormat)
                                                    {
                                                        case ImportDegreesFormat.DD: break;
                                                        case ImportDegreesFormat.DM: break;
                                                        case ImportDegreesFormat.DMS: break;
                                                        case ImportDegreesFormat.TopconDMS: break;
                                                    }
                                                    // Latitude y and longitude x go in. Northing and
                                                    // easting come back in utmY and utmX and replace y
                                                    // and x.
                                                    cc.ILatLon2UTM(y, x, ref utmY, ref utmX, ref zone);
                                                    y = utmY;
                                                    x = utmX;
                                                    break;

                                                case ImportCoordinateType.UTM:
                                                    // UTM rows keep their values as read; only the zone
                                                    // and hemisphere are fixed here, either from the
                                                    // manual settings or from the first row.
                                                    if (utmZone == -1)
                                                    {
                                                        if (fileOpenDefinitions.UtmZoneChoice == ImportUtmZoneChoice.Manual)
                                                        {
                                                            // A manual choice takes the zone and hemisphere from
                                                            // the definitions without reading any column.
                                                            utmZone = fileOpenDefinitions.ManualUtmZone;
                                                            utmHemisphere = fileOpenDefinitions.ManualUtmHemisphere;
                                                        }
                                                        else
                                                        {
                                                            // Only the first row's zone column is read. All
                                                            // later rows reuse that zone and its hemisphere,
                                                            // taken from the latitude hemisphere column when
                                                            // one is set, else the manual hemisphere.
                                                            utmZone = Convert.ToInt32(values[fileOpenDefinitions.UtmZoneIndex]);
                                                            utmHemisphere = fileOpenDefinitions.HemisphereIndicator == ImportHemisphereIndicator.FromColumn ?
                                                                xHemisphere : fileOpenDefinitions.ManualUtmHemisphere;
                                                        }
                                                    }

                                                    // Sets the converter's zone, but UTM coordinates
                                                    // pass through unchanged.
                                                    cc.UTMZone = utmZone;
                                                    break;

                                                case ImportCoordinateType.Other:
                                                    // The first Other row, or the first one after a
                                                    // user-chosen zone, is reprojected to WGS84 to find
                                                    // the zone and hemisphere. These then fix
                                                    // UTM_Projection for every later row.
                                                    if (utmZone == -1 || utmHemisphere == "")
                                                    {
                                                        var reprojectedPointWgs84 = DotSpatialReprojectHelpers.Reproject(new XYZPoint(x, y, 0),
                                                                                                                         fileOpenDefinitions.CustomCoordinateSystem,
                                                                                                                         input_projection);
                                                        if (utmZone == -1)
                                                        {
                                                            utmZone = IGetUtmZone(reprojectedPointWgs84.Y, reprojectedPointWgs84.X);
                                                        }

                                                        utmHemisphere = reprojectedPointWgs84.Y < 0 ? "S" : "N";
                                                        // When the user picked a zone, utmZone is not -1 but
                                                        // the hemisphere is still empty. This branch still
                                                        // runs, keeps the picked zone, and takes the
                                                        // hemisphere from the first point.
                                                        UTM_Projection = ProjectionInfo.FromEpsgCode(ProjectionHelpers.GetWgs84UtmEpgsNumberFromZoneAndHemisphere(utmZone, utmHemisphere));
                                                    }

                                                    // Each Other row is reprojected straight from its
                                                    // custom system into the shared UTM projection.
                                                    var reprojectedPointWAnyCoordinateSystem = DotSpatialReprojectHelpers.Reproject(new XYZPoint(x, y, 0),
                                                                                                                                    fileOpenDefinitions.CustomCoordinateSystem,
                                                                                                                                    UTM_Projection);
                                                    y = reprojectedPointWAnyCoordinateSystem.Y;
                                                    x = reprojectedPointWAnyCoordinateSystem.X;
                                                    break;
                                            }

                                            // Only a row that repeats the immediately previous
                                            // accepted location is dropped, and it counts as bad.
                                            // The same location appearing later, after a different
                                            // point, is kept.
                                            if (removeConsecutiveLocationDuplicates && prevPoint.X == x && prevPoint.Y == y)
                                            {
                                                badPointsSkipped++;
                                            }
                                            else
                                            {
                                                // With normalisation on and a non-default Z unit,
                                                // elevations are converted to meters. A default unit
                                                // keeps the value in its file units.
                                                if (normalizeToMeters &&
                                                    fileOpenDefinitions.ZUnits != default(LengthTypes))
                                                {
                                                    // A ZUnits value outside the LengthTypes enum counts
                                                    // the row as bad and adds no point.
                                                    if (!Enum.IsDefined(typeof(LengthTypes), fileOpenDefinitions.ZUnits))
                                                    {
                                                        badPointsSkipped++;
                                                    }
                                                    else
                                                    {
                                                        var xyzNormalized = new XYZPoint(x, y, Units.AnyLengthUnits2Meters
                                                            (fileOpenDefinitions.ZUnits, elevation));
                                                        if (!string.IsNullOrEmpty(pointName))
                                                        {
                                                            xyzNormalized.Tag = pointName;
                                                        }

                                                        allPoints.Add(xyzNormalized);
                                                    }
                                                }
                                                else
                                                {
                                                    var xyz = new XYZPoint(x, y, elevation);
                                                    if (!string.IsNullOrEmpty(pointName))
                                                    {
                                                        xyz.Tag = pointName;
                                                    }

                                                    allPoints.Add(xyz); // want to keep original height in this case
                                                }

                                                // Updated only for rows that pass the duplicate
                                                // check, so the next comparison is against the last
                                                // location not dropped as a repeat.
                                                prevPoint.X = x;
                                                prevPoint.Y = y;

                                                // The bounds cover the converted UTM or reprojected
                                                // coordinates, not the input values.
                                                if (minX > x)
                                                {
                                                    minX = x;
                                                }

                                                if (maxX < x)
                                                {
                                                    maxX = x;
                                                }

                                                if (minY > y)
                                                {
                                                    minY = y;
                                                }

                                                if (maxY < y)
                                                {
                                                    maxY = y;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Reading progress maps 0–100 % of bytes consumed onto 0–80; for example,
                        // 500 of 1000 bytes gives round(50) × 0.8 = 40. The base stream position
                        // moves in the reader's buffer steps, so it can run ahead of the lines
                        // actually parsed.
                        lineCount++;
                        progressChanged?.Invoke(null,
                            new ProgressChangedEventArgs((int)(Math.Round((sr.BaseStream.Position / (double)totalLength) * 100.0, 0) * .8), null));
                    }
                }

                // The zone stays -1 and the hemisphere stays empty if no row set them.
                points.UTMZone = utmZone;
                points.UTMNS = utmHemisphere;

                if (badPointsSkipped != 0)
                {
                    // The total shown is lineCount, which also counts header, ignored and blank
                    // lines.
                    MessageBoxHelper.Show(string.Format("Non-numeric values were detected.\nSkipped {0} rows (of {1})", badPointsSkipped, lineCount), "Alert", null);
                }
            }
            else
            {
                // A missing file yields null. allPoints stays empty, so the thinning below adds
                // nothing.
                points = null;
                MessageBoxHelper.Show("File does not exist" + Environment.NewLine + fileOpenDefinitions.Filename, (Action<MessageBoxResult>)null);
            }

            // Thinning runs whether or not the file existed. With no points collected, points is
            // returned as it stands.
            if (performGridBasedThinning)
            {
                if (allPoints.Count > 0)
                {
                    // Builds a grid over the bounding box of all accepted points. r receives the
                    // grid's rectangle, which GetGridLocation and GridPoint2UTM then use to map
                    // between locations and cells.
                    Rect r = default(Rect);
                    double gridResolution = double.MaxValue;
                    var grid = GridHelpers.InitializeGridBasedOnBoundary(new List<System.Windows.Point>()
                    {
                        new System.Windows.Point(minX, minY),
                        new System.Windows.Point(minX, maxY),
                        new System.Windows.Point(maxX, maxY),
                        new System.Windows.Point(maxX, minY)
                    }, out r, gridResolution, 0.5);

                    var length0 = grid.GetLength(0);
                    // Number of points averaged into each cell so far; zero marks an empty cell.
                    uint[,] counts = new uint[length0, grid.GetLength(1)];

                    int count = 0;
                    foreach (XYZPoint point in allPoints)
                    {
                        try
                        {
                            var ndx = GridHelpers.GetGridLocation(r, grid, new System.Windows.Point(point.X, point.Y));
                            var count0 = counts[ndx.X, ndx.Y];
                            // The first point sets the cell value, and later ones update a running
                            // mean. For example, a mean of 10 over 2 points plus a Z of 16 gives
                            // (10 × 2 + 16) / 3 = 12.
                            if (count0 == 0)
                            {
                                grid[ndx.X, ndx.Y] = point.Z;
                            }
                            else
                            {
                                grid[ndx.X, ndx.Y] = (grid[ndx.X, ndx.Y] * count0 + point.Z) / (count0 + 1);
                            }

                            counts[ndx.X, ndx.Y] = count0 + 1;
                        }
                        catch (Exception e)
                        {
                            // A point whose cell lookup fails is logged and left out of the grid,
                            // and the loop continues.
                            Telemetry.TrackException(e);
                        }

                        count++;
                        // Binning progress fills 80–90; for example, 25 of 100 points gives 25 ×
                        // 0.1 + 80 = 82.5, which is cast to 82.
                        progressChanged?.Invoke(null,
                            new ProgressChangedEventArgs((int)(Math.Round((count / (double)allPoints.Count) * 100.0, 0) * .1 + 80), null));
                    }

                    // Each occupied cell becomes one point at its cell location with the averaged
                    // elevation. Names held in Tag are not carried over.
                    for (int x = 0; x < length0; x++)
                    {
                        for (int y = 0; y < grid.GetLength(1); y++)
                        {
                            if (counts[x, y] != 0)
                            {
                                var utmPoint = RasterMorphs.GridPoint2UTM(grid, r, x, y);
                                points.AddPoint(new XYZPoint(utmPoint.X, utmPoint.Y, grid[x, y]));
                            }
                        }

                        // Emitting progress fills 90–100 per grid column. With 10 columns, the
                        // last one reports round(90) × 0.1 + 90 = 99.
                        progressChanged?.Invoke(null,
                            new ProgressChangedEventArgs((int)(Math.Round((x / (double)length0) * 100.0, 0) * .1 + 90), null));
                    }
                }
            }
            else if (points != null)
            {
                // Without thinning, every accepted point is handed over as a list, in the set's
                // enumeration order.
                points.Points = allPoints.ToList();
            }

            return points;
        }

        /// <summary>
        /// Scans the file once and returns the smallest and largest UTM zone numbers of its usable
        /// rows. It returns (-1, -1) when the file is missing or no row gives a point. For UTM
        /// input, no zones are computed: any usable row sets both ends to ManualUtmZone. Row
        /// parsing mirrors LoadPoints, but failing rows are skipped silently.
        /// </summary>
        public static Tuple<int, int> GetUtmZonesOfMostEasterlyAndWesterlyPoints(FileOpenDefinitions fileOpenDefinitions)
        {
            // item1 = westerly utm zone; item2 = easterly utm zone
            Tuple<int, int> utmZoneExtents = Tuple.Create(-1, -1);

            // EPSG 4326 is the target for reprojecting Other rows to find their zone.
            ProjectionInfo wgs84 = ProjectionInfo.FromEpsgCode(4326);

            if (File.Exists(fileOpenDefinitions.Filename))
            {
                using (StreamReader sr = File.OpenText(fileOpenDefinitions.Filename))
                {
                    int lineNumber = 0;
                    int currentIndex = fileOpenDefinitions.NumberOfLinesToIgnore + (fileOpenDefinitions.HasHeaderRow ? 1 : 0);
                    string s = null;
                    StringSplitOptions stringSplitOptions = fileOpenDefinitions.MergeConsecutiveDelimiters ?
                        StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None;

                    // Unlike LoadPoints, an empty line ends the scan here, so rows after it are
                    // not considered.
                    while (!string.IsNullOrEmpty(s = sr.ReadLine()))
                    {
                        if (lineNumber >= currentIndex)
                        {
                            var values = s.Split(new[] { fileOpenDefinitions.FieldDelimiter }, stringSplitOptions);

                            string xHemisphere = string.Empty, yHemisphere = string.Empty;
                            if (fileOpenDefinitions.HemisphereIndicator == ImportHemisphereIndicator.FromColumn)
                            {
                                xHemisphere = values[fileOpenDefinitions.LatitudeHemisphereIndex].Trim();
                                yHemisphere = values[fileOpenDefinitions.LongitudeHemisphereIndex].Trim();
                            }

                            if (string.IsNullOrWhiteSpace(values[fileOpenDefinitions.XIndex]) ||
                                string.IsNullOrWhiteSpace(values[fileOpenDefinitions.YIndex]))
                            {
                                continue;
                            }

                            var x = GetXorY(values[fileOpenDefinitions.XIndex],
                                            fileOpenDefinitions.CoordinateType,
                                            fileOpenDefinitions.DegreesFormat,
                                            yHemisphere);
                            var y = GetXorY(values[fileOpenDefinitions.YIndex],
                                            fileOpenDefinitions.CoordinateType,
                                            fileOpenDefinitions.DegreesFormat,
                                            xHemisphere);
                            bool dms2ddConvertError = fileOpenDefinitions.CoordinateType == ImportCoordinateType.WGS84 &&
                                                      x == 0 && y == 0;
                            if (double.IsNaN(x) || double.IsNaN(y) || dms2ddConvertError)
                            {
                                continue;
                            }

                            switch (fileOpenDefinitions.CoordinateType)
                            {
                                case ImportCoordinateType.WGS84:
                                    int utmZone = IGetUtmZone(y, x);
                                    // The first usable point sets both ends; later points only
                                    // widen the range.
                                    if (utmZoneExtents.Item1 == -1)
                                    {
                                        utmZoneExtents = Tuple.Create(utmZone, utmZone);
                                    }
                                    else if (utmZone < utmZoneExtents.Item1)
                                    {
                                        utmZoneExtents = Tuple.Create(utmZone, utmZoneExtents.Item2);
                                    }
                                    else if (utmZone > utmZoneExtents.Item2)
                                    {
                                        utmZoneExtents = Tuple.Create(utmZoneExtents.Item1, utmZone);
                                    }
                                    break;

                                case ImportCoordinateType.UTM:
                                    utmZoneExtents = Tuple.Create(fileOpenDefinitions.ManualUtmZone, fileOpenDefinitions.ManualUtmZone);
                                    break;

                                case ImportCoordinateType.Other:
                                    var reprojectedPoint = DotSpatialReprojectHelpers.Reproject(new XYZPoint(x, y, 0),
                                                                                                fileOpenDefinitions.CustomCoordinateSystem,
                                                                                                wgs84);
                                    utmZone = IGetUtmZone(reprojectedPoint.Y, reprojectedPoint.X);
                                    if (utmZoneExtents.Item1 == -1)
                                    {
                                        utmZoneExtents = Tuple.Create(utmZone, utmZone);
                                    }
                                    else if (utmZone < utmZoneExtents.Item1)
                                    {
                                        utmZoneExtents = Tuple.Create(utmZone, utmZoneExtents.Item2);
                                    }
                                    else if (utmZone > utmZoneExtents.Item2)
                                    {
                                        utmZoneExtents = Tuple.Create(utmZoneExtents.Item1, utmZone);
                                    }
                                    break;
                            }
                        }

                        lineNumber++;
                    }
                }
            }
            else
            {
                // After the message, the method returns (-1, -1).
                MessageBox.Show("File does not exist" + Environment.NewLine + fileOpenDefinitions.Filename);
            }

            return utmZoneExtents;
        }

        /// <summary>
        /// Returns false as soon as a data row's field at index fails double.TryParse under the
        /// current culture. It returns true if every checked row parses, including when there are
        /// no data rows. Only the first 101 lines of the file are read, with header and ignored
        /// lines among them, so a bad value further down is not seen.
        /// </summary>
        public static bool ColumnIsNumeric(FileOpenDefinitions fileOpenDefinitions, int index)
        {
            using (StreamReader sr = File.OpenText(fileOpenDefinitions.Filename))
            {
                int currentIndex = 0;
                int testStart = fileOpenDefinitions.NumberOfLinesToIgnore + (fileOpenDefinitions.HasHeaderRow ? 1 : 0);
                string s = null;
                StringSplitOptions stringSplitOptions = fileOpenDefinitions.MergeConsecutiveDelimiters ?
                    StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None;

                while ((s = sr.ReadLine()) != null)
                {
                    if (currentIndex >= testStart)
                    {
                        if (!double.TryParse(s.Split(new[] { fileOpenDefinitions.FieldDelimiter }, stringSplitOptions)[index], out double result))
                        {
                            return false;
                        }
                    }

                    if (++currentIndex > 100)
                    {
                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Turns one coordinate field into a number. UTM and Other fields get a plain parse; WGS84
        /// fields become signed decimal degrees according to the given format. Any exception is
        /// logged to telemetry and becomes NaN, which callers treat as a bad row.
        /// </summary>
        public static double GetXorY(string value, ImportCoordinateType coordinateType, ImportDegreesFormat degreesFormat, string hemisphere)
        {
            double result = 0;
            try
            {
                switch (coordinateType)
                {
                    case ImportCoordinateType.WGS84:
                        int negativeMultiplier = 1;
                        // With no hemisphere passed in, a leading or trailing N, S, E or W is
                        // taken from the text; for example, "S33.5" and "33.5S" both give
                        // hemisphere S and value "33.5". A leading minus with no letter is
                        // recorded as S whatever the axis, which only serves to make the result
                        // negative.
                        if (hemisphere.Length == 0)
                        {
                            if (value.StartsWith("S", StringComparison.InvariantCultureIgnoreCase) || value.StartsWith("W", StringComparison.InvariantCultureIgnoreCase) ||
                                value.StartsWith("N", StringComparison.InvariantCultureIgnoreCase) || value.StartsWith("E", StringComparison.InvariantCultureIgnoreCase))
                            {
                                hemisphere = value.Substring(0, 1).ToUpper();
                                value = value.Substring(1).Trim();
                            }
                            else if (value.EndsWith("S", StringComparison.InvariantCultureIgnoreCase) || value.EndsWith("W", StringComparison.InvariantCultureIgnoreCase) ||
                                     value.EndsWith("N", StringComparison.InvariantCultureIgnoreCase) || value.EndsWith("E", StringComparison.InvariantCultureIgnoreCase))
                            {
                                hemisphere = value.Substring(value.Length - 1, 1).ToUpper();
                                value = value.Substring(0, value.Length - 1).Trim();
                            }

                            if (hemisphere.Length == 0 && value.StartsWith("-"))
                            {
                                hemisphere = "S";
                                value = value.Substring(1).Trim();
                            }
                        }

                        // Only exactly "S" or "W" negate the value. A hemisphere passed in from a
                        // column is compared as given, after the caller's Trim.
                        if (hemisphere == "S" || hemisphere == "W")
                        {
                            negativeMultiplier = -1;
                        }

                        switch (degreesFormat)
                        {
                            // For example, "S33.5" in DD gives -1 × 33.5 = -33.5.
                            case ImportDegreesFormat.DD:
                                result = negativeMultiplier * Convert.ToDouble(value);
                                break;
                            case ImportDegreesFormat.DM:
                                // DM does not apply the multiplier; the hemisphere text is passed
                                // to DM2DD instead.
                                result = (double)UnitConversions.DM2DD(value.ToString(), hemisphere);
                                break;
                            case ImportDegreesFormat.DMS:
                                result = negativeMultiplier * (double)UnitConversions.DMS2DD(value);
                                break;
                            case ImportDegreesFormat.TopconDMS:
                                result = negativeMultiplier * UnitConversions.TopconDMS2DD(value);
                                break;
                        }
                        break;

                    case ImportCoordinateType.UTM:
                        result = Convert.ToDouble(value);
                        break;

                    case ImportCoordinateType.Other:
                        result = Convert.ToDouble(value);
                        break;
                }
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e, true);
                Telemetry.Error(value + " : " + e.Message);
                return double.NaN;
            }

            return result;
        }
    }
}
