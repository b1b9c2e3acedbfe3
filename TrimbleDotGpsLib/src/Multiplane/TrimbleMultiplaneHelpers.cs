using System;
using System.IO;
using System.Windows;
using System.Linq;

using System.Collections.Generic;

using CommonLib;
using CommonLib.HelperCode.IO;
using CommonLib.Models;

using CommonWindows;

using CommonLib.HelperCode;
using MapLib;

namespace TrimbleDotGpsLib.Multiplane
{
    /// <summary>
    /// Static helpers that import a Multiplane survey file and turn each point's offsets from the
    /// master benchmark into latitude, longitude and elevation. The error count and last message
    /// are static, so one import's log is shared by every caller until the next reset.
    /// </summary>
    public class TrimbleMultiplaneHelpers
    {
        static int _errorCount = 0;
        static string _lastErrorMessage = string.Empty;

        /// <summary>
        /// Returns null when the file does not exist. The first line decides the format: a comma
        /// means the Topcon layout and is tested before tab, so a first line holding both is read
        /// as Topcon. The include flags only reach the Trimble reader.
        /// </summary>
        public static List<MultiplanePoint> LoadPoints(string filename, Func<HelperCode.MultiplaneInteraction, string, object> messageBoxer, bool includeBenchMarks = false, bool includeBoundary = true)
        {
            if (File.Exists(filename))
            {
                string fileIn;
                try { fileIn = FileIoHelpers.ReadFile(filename); } catch (IOException e) { throw new ExceptionTelemetryIgnored(e.Message, e); }
                // Empty entries are removed, so blank lines never count as data and never reach
                // the delimiter test.
                string[] dataLines = fileIn.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                if (dataLines.Length > 0 && dataLines[0].Contains(",")) return loadPointsTopcon(dataLines, messageBoxer);
                if (dataLines.Length > 0 && dataLines[0].Contains("\t")) return loadPointsTrimble(dataLines, messageBoxer, includeBenchMarks, includeBoundary);

                throw new ExceptionTelemetryIgnored("Tab or comma delimiters are expected in the first line of a MultiPlane file. These are not present.");
            }

            return null;
        }

        /// <summary>
        /// This is the default interaction callback. Query cases return the dialog result, which
        /// callers cast to MessageBoxResult or InputBoxLatLonResult, so a substitute callback must
        /// return those same types for each choice.
        /// </summary>
        public static object ShowMessageBox(HelperCode.MultiplaneInteraction choice, string customMessage)
        {
            switch (choice)
            {
                case HelperCode.MultiplaneInteraction.IsInMetersQuery:
                    return MessageBoxHelper.ShowResult("Is this Multiplane file in meters? (Press 'No' if the data is in feet)", "Units please!", MessageBoxButton.YesNo, MessageBoxImage.Question);
                case HelperCode.MultiplaneInteraction.IsBenchElevationQuery:
                    return MessageBoxHelper.ShowResult(customMessage, "MB has non-zero offset",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                case HelperCode.MultiplaneInteraction.NoMasterBenchMessage:
                    MessageBoxHelper.ShowResult("The first line of this file does not contain a Master Benchmark", "Hmmm. Something odd here.");
                    return null;
                case HelperCode.MultiplaneInteraction.MasterBenchValueQuery:
                    return WindowInputLatLon.Show("Please input the MB location for this file in WGS84 coordinates.", "Master Benchmark");
                default:
                    throw new ArgumentOutOfRangeException(nameof(choice));
            }
        }

        /// <summary>
        /// The master benchmark is included here because benchmarks are requested. Throws if
        /// LoadPoints returns null, either for a missing file or for a Trimble file with no master
        /// benchmark.
        /// </summary>
        public static List<MultiplanePoint> LoadBenchmarks(string filename) => LoadPoints(filename, ShowMessageBox, true, false).Where(p => p.PointType == MultiplanePointType.MasterBenchmark || p.PointType == MultiplanePointType.Benchmark).ToList();

        /// <summary>
        /// Given a Multiplane file it will return the boundary points, these are the points which are certain to be on the surface.
        /// Also this function will be fatal if there is no master benchmark.
        /// </summary>
        /// <param name="filename">The Multiplane file</param>
        /// <returns>The boundary points of this file.</returns>
        public static List<MultiplanePoint> LoadBoundary(string filename)
        {
            return LoadPoints(filename, ShowMessageBox, false, true).Where(p => p.PointType == MultiplanePointType.Boundary).ToList();
        }

        /// <summary>
        /// A utmZone of zero or less means "work it out": the zone and hemisphere come from the
        /// mean latitude and longitude of the boundary points and are written back to the caller.
        /// An empty boundary list makes Average throw.
        /// </summary>
        public static List<Point> LoadBoundaryInUtm(string filename, ref int utmZone, ref string utmNS)
        {
            var latLons = LoadBoundary(filename);
            if (utmZone <= 0)
            {
                var avgPoint = new Point(latLons.Average(p => p.Longitude), latLons.Average(p => p.Latitude));
                utmZone = CoordsConvert.GetUtmZone(avgPoint);
                utmNS = avgPoint.Y < 0 ? "S" : "N";
            }
            var eastingNorthings = new List<Point>(latLons.Count);
            foreach (var latLon in latLons)
            {
                eastingNorthings.Add(CoordsConvert.ConvertLlToUtm(new Point(latLon.Longitude, latLon.Latitude), utmZone));
            }
            return eastingNorthings;
        }


        /// <summary>
        /// Method to read contents of data files output by the Trimble MultiPlane
        /// software.
        /// </summary>
        static List<MultiplanePoint> loadPointsTrimble(string[] dataLines, Func<HelperCode.MultiplaneInteraction, string, object> messageBoxer, bool includeBenchMarks, bool includeBoundary)
        {
            List<MultiplanePoint> returnPoints = null;
            MultiplanePoint masterBenchMark = null;
            char delimiter = '\t';
            returnPoints = new List<MultiplanePoint>(dataLines.Length);
            resetFileImportErrorLog();

            double rotation = 0;
            if (dataLines.Length > 0)
            {
                // The grid rotation is read from the seventh space-separated word of the first
                // line. Zero means offsets are already aligned with north and east.
                rotation = getRotation(dataLines[0]);
            }
            for (int i = 0; i < dataLines.Length; i++)
            {
                var p = readPointFromString(dataLines[i], delimiter);
                if (p == null) continue;
                if (p.PointType == MultiplanePointType.MasterBenchmark)
                {
                    masterBenchMark = p;
                    if (includeBenchMarks)
                        returnPoints.Add(masterBenchMark);
                }
                else if (p.PointType == MultiplanePointType.Benchmark)
                {
                    if (includeBenchMarks)
                        returnPoints.Add(p);
                }
                else if (p.PointType == MultiplanePointType.Boundary)
                {
                    if (includeBoundary)
                        returnPoints.Add(p);
                }
                else
                {
                    // Internal and Unknown points are always kept, whatever the include flags say.
                    returnPoints.Add(p);
                }
            }

            showErrorLog();

            if (masterBenchMark != null)
            {
                var mb = masterBenchMark;
                var feetOrMetres = "ft";
                // 3.2808399 is feet per metre, so dividing a distance in feet by it gives metres.
                // For example, 100 ft / 3.2808399 = 30.48 m.
                var conversionFactor = 3.2808399; //This is the default. The conversion in and out of this is expected to be done in feet. It is that conversion function that chooses to store in meters so we undo that here.
                // The units question is asked only after every line has parsed and the error log
                // has been shown.
                var isInMeters = MessageBoxResult.Yes == (MessageBoxResult)messageBoxer(HelperCode.MultiplaneInteraction.IsInMetersQuery, "");
                if (isInMeters)
                {
                    conversionFactor = 1.0;
                    feetOrMetres = "m";
                }
                var mbOffsetX = mb.XOffset;
                var mbOffsetY = mb.YOffset;
                var mbOffsetZ = mb.ZOffset;
                var mbAltitude = mb.Altitude;

                var hasMbOffsets = false;

                // A non-zero MB height offset may really be the benchmark's absolute height. If
                // the user confirms that, it is not subtracted from the other points.
                if (mb.ZOffset != 0.0)
                {
                    var msg = "This file has a height offset of " + mb.ZOffset + feetOrMetres +
                              ". Is this the actual height at the benchmark rather than an offset?  (Press 'No' if unsure)";

                    hasMbOffsets = MessageBoxResult.Yes == (MessageBoxResult)messageBoxer(HelperCode.MultiplaneInteraction.IsBenchElevationQuery, msg);
                    if (hasMbOffsets)
                    {
                        // If we have offsets, zero out mbOffsetZ so adjusting to MB elevation doesn't do anything.
                        mbOffsetZ = 0.0;
                    }
                }

                // Master Benchmark location, translated by its offsets when there is a grid rotation
                var mbLocation = new Point(mb.Longitude, mb.Latitude);
                Point mbLocationTranslated = mbLocation;

                // If we have a grid rotation, assume that the MB offsets are in sheet coordinates -- grid would be rotated relative to sheets...
                if (rotation != 0)
                {
                    // With rotation, the MB offsets are applied once to move the origin, rather
                    // than being subtracted from every point. The bearing is Atan2(-x, -y), which
                    // points back from the offset towards the sheet origin.
                    double tranDistance = Math.Sqrt(mbOffsetX * mbOffsetX + mbOffsetY * mbOffsetY);
                    double tranBearing = UnitConversions.Rad2Deg(Math.Atan2(-mbOffsetX, -mbOffsetY));
                    mbLocationTranslated = SphericalCoordCalcs.VincentyDestination(mbLocation, tranBearing, tranDistance / conversionFactor);
                }

                foreach (MultiplanePoint p in returnPoints)
                {
                    // Without rotation the MB keeps its own coordinates and only its height is
                    // converted. With rotation it is processed like any other point, which moves it
                    // to its rotated position.
                    if (p.PointType == MultiplanePointType.MasterBenchmark && rotation == 0)
                    {
                        p.Altitude /= conversionFactor;
                        continue; // Its position is already at zero.
                    }
                    double newEasting = p.XOffset;
                    double newNorthing = p.YOffset;
                    // Heights are made relative to the MB offset, unless the user said that offset
                    // is the benchmark's absolute height, in which case mbOffsetZ was zeroed.
                    double newHeight = p.ZOffset - mbOffsetZ;

                    double newBearing;
                    if (rotation != 0)
                    {
                        // Assume that the rows are rotated relative to the sheets.  So, first rotate back to grid coordinates, then calculate the destination based off of the new MB.
                        newBearing = UnitConversions.Rad2Deg(Math.Atan2(newEasting, newNorthing)) + rotation;
                    }
                    else
                    {
                        // Adjust data point northings and eastings by subtracting master benchmarks offset - New Easting represents offset from MB in East direction
                        newEasting -= mbOffsetX;
                        // New Northing represents offset from MB in North direction
                        newNorthing -= mbOffsetY;
                        // Calutate bearing in degrees of new offset from new (0,0) Master Benchmark
                        newBearing = UnitConversions.Rad2Deg(Math.Atan2(newEasting, newNorthing));
                    }

                    // Calculate cartesian distance of the point from the new Master Benchmark
                    double newDistance = Math.Sqrt(newEasting * newEasting + newNorthing * newNorthing);

                    // Recalculate the latitude and longitude of the new offset point from the Master Benchmark location
                    Point p1 = SphericalCoordCalcs.VincentyDestination(mbLocationTranslated, newBearing, newDistance / conversionFactor);

                    // Assign new p to data table
                    p.Longitude = p1.X;
                    p.Latitude = p1.Y;
                    // Recalculate the elevation from the elevation of the Master Benchmark and the observed offset
                    p.Altitude = (mbAltitude + newHeight) / conversionFactor;
                }

                // Only restore [adjusted] height once we are completely done with it
                if (hasMbOffsets)
                {
                    // Runs after the loop so the per-point heights above use the unadjusted MB
                    // altitude.
                    masterBenchMark.Altitude += mb.ZOffset / conversionFactor;
                }

            }
            else
            {
                messageBoxer(HelperCode.MultiplaneInteraction.NoMasterBenchMessage, "");
                return null;
            }

            return returnPoints;
        }

        /// <summary>
        /// Reads the comma-delimited format, where the master benchmark must be the first valid
        /// line; otherwise it throws. If the MB position is missing, the user is asked for it. If
        /// that dialog is cancelled, the NaN values stay and spread into every converted point.
        /// </summary>
        public static List<MultiplanePoint> loadPointsTopcon(string[] dataLines, Func<HelperCode.MultiplaneInteraction, string, object> messageBoxer)
        {
            char delimiter = ',';
            var points = new List<MultiplanePoint>(dataLines.Length);
            resetFileImportErrorLog();
            for (var i = 0; i < dataLines.Length; i++)
            {
                var p = readPointFromString(dataLines[i], delimiter);
                if (p == null) continue;
                points.Add(p);
            }

            showErrorLog();

            if (points.Count != 0 && points[0].PointType == MultiplanePointType.MasterBenchmark)
            {
                if (double.IsNaN(points[0].Latitude) || double.IsNaN(points[0].Longitude) || double.IsNaN(points[0].Altitude))
                {
                    var inputBox = (InputBoxLatLonResult)messageBoxer(HelperCode.MultiplaneInteraction.MasterBenchValueQuery, "");
                    if (inputBox.OK)
                    {
                        points[0].Latitude = inputBox.Latitude;
                        points[0].Longitude = inputBox.Longitude;
                        points[0].Altitude = inputBox.Altitude;
                    }
                }
                return convertPointsTopcon(points, messageBoxer);
            }

            throw new ExceptionTelemetryIgnored("The first line of this file does not contain a Master Benchmark.");
        }

        static List<MultiplanePoint> convertPointsTopcon(List<MultiplanePoint> points, Func<HelperCode.MultiplaneInteraction, string, object> messageBoxer)
        {
            if (points[0].PointType == MultiplanePointType.MasterBenchmark)
            {
                MultiplanePoint mb = points[0];
                double conversionFactor = 3.2808399;
                if ((MessageBoxResult)messageBoxer(HelperCode.MultiplaneInteraction.IsInMetersQuery, "") == MessageBoxResult.Yes)
                    conversionFactor = 1.0;//If data is in meters we do not need to convert
                double mbOffsetX = mb.XOffset;
                double mbOffsetY = mb.YOffset;
                double mbOffsetZ = mb.ZOffset;

                //Master Benchmark location
                Point mbLocation = new Point(mb.Longitude, mb.Latitude);

                //Convert data table points from offsets to decimal degrees
                for (int i = 1; i < points.Count; i++)
                {
                    // This format adds the MB offsets, where the Trimble path subtracts them.
                    // Index 0 is the MB; only its height is converted, after the loop.
                    var e = points[i].XOffset + mbOffsetX;//reset the origin to be relative to the MB
                    var s = points[i].YOffset + mbOffsetY;//reset the origin to be relative to the MB
                    var h = points[i].ZOffset + mbOffsetZ;//reset the origin to be relative to the MB
                    var d = Math.Sqrt((e * e) + (s * s));//Cartesian distance of the point from the new Master Benchmark
                    var b = UnitConversions.Rad2Deg(Math.Atan2(e, s));//Calculate bearing in degrees of new offset from new (0,0) Master Benchmark
                    // The bearing is in degrees clockwise from north, because Atan2 takes (east,
                    // north). For example, e=10, s=0 gives 90°, due east.
                    Point p1 = SphericalCoordCalcs.VincentyDestination(mbLocation, b, d / conversionFactor);//Recalculate the latitude and longitude of the new offset point from the Master Benchmark location
                    points[i].Longitude = p1.X;//Assign new Lon to data table
                    points[i].Latitude = p1.Y;//Assign new Lat to data table
                    points[i].Altitude = (mb.Altitude + h) / conversionFactor;//Recalculate the elevation from the elevation of the Master Benchmark and the observed offset
                }
                mb.Altitude /= conversionFactor;
            }
            else
            {
                messageBoxer(HelperCode.MultiplaneInteraction.NoMasterBenchMessage, "");
                return null;
            }

            return points;
        }

        /// <summary>
        /// Creates a points store in UTM coordinates from the Multiplane points, leaving out the master benchmark.
        /// </summary>
        public static PointsStore GetPointStoreFromMultiplanePoints(List<MultiplanePoint> multiplanePoints)
        {
            PointsStore rval = null;
            int utmZone = -1;
            var utmLetters = string.Empty;
            // What utm zone does the data live in?
            var utmZones = GetUtmZonesOfMostEasterlyAndWesterlyPoints(multiplanePoints);

            if (utmZones.Item1 != utmZones.Item2)
            {
                MessageBox.Show("Your data appears to cross UTM zone boundaries! If data is not all in" +
                    " the same UTM zone headaches can ensue. Choose the zone you want this data in.", "Caution!");

                var box = new WindowSelectSingleItemFromList(Enumerable.Range(utmZones.Item1, utmZones.Item2 - utmZones.Item1 + 1).ToList().ConvertAll(x => x.ToString()))
                {
                    SelectionWindowTitle = "Choose a UTM zone",
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                box.ShowDialog();
                if (box.IsCancelled) return rval;
                utmZone = Convert.ToInt32(box.ListSelection);
            }
            else
            {
                utmZone = utmZones.Item1;
            }

            var o = new CoordsConvert { UTMZone = utmZone };
            double easting = double.MinValue, northing = double.MinValue;
            var utmLetter = string.Empty;
            rval = new PointsStore();
            rval = new PointsStore
            {
                UTMZone = utmZone,
                UTMNS = multiplanePoints[0].Latitude < 0 ? "S" : "N"
            };

            // shove all the grid points in the rval object.
            var points = new List<XYZPoint>(multiplanePoints.Count);
            foreach (var p in multiplanePoints)
            {
                if (p.PointType == MultiplanePointType.MasterBenchmark) continue;
                // Every point is projected in utmZone from above; the letter filled in by this
                // conversion is ignored.
                o.ILatLon2UTM(p.Latitude, p.Longitude, ref northing, ref easting, ref utmLetter);
                points.Add(new XYZPoint(easting, northing, p.Altitude));
            }
            rval.Points = points;

            return rval;
        }

        /// <summary>
        /// Returns the lowest and highest UTM zones in the list, or (-1, -1) for an empty list.
        /// Zone numbers that wrap at the antimeridian are compared only as plain integers.
        /// </summary>
        public static Tuple<int, int> GetUtmZonesOfMostEasterlyAndWesterlyPoints(List<MultiplanePoint> multiplanePoints)
        {
            var rval = Tuple.Create(-1, -1);
            foreach (var p in multiplanePoints)
            {
                var zone = CoordsConvert.IGetUtmZone(p.Latitude, p.Longitude);
                if (rval.Item1 == -1) rval = Tuple.Create(zone, zone);
                else if (zone < rval.Item1) rval = Tuple.Create(zone, rval.Item2);
                else if (zone > rval.Item2) rval = Tuple.Create(rval.Item1, zone);
            }

            return rval;
        }

        /// <summary>
        /// A line must have at least four non-blank fields: an integer point number, then three
        /// numbers. Failures go to the import error log, and the number is appended only when it is
        /// itself a valid integer.
        /// </summary>
        public static bool lineValidation(string[] vals)
        {
            if ((vals.Length < 4) ||
                (vals[0].Trim().Length == 0) ||
                (vals[1].Trim().Length == 0) ||
                (vals[2].Trim().Length == 0) ||
                (vals[3].Trim().Length == 0))
            {
                String logMsg = "It has an empty entry";

                if (vals.Length > 0 &&
                    vals[0].Trim().Length > 0 &&
                    IsNumeric(vals[0], true))
                {
                    logMsg += " (line: " + vals[0] + ")";
                }

                logMsg += ".";
                updateLastError(logMsg);

                return false;
            }

            //data validation. We need Number and Float/Integer format
            if (!IsNumeric(vals[0], true) ||
                !IsNumeric(vals[1], false) ||
                !IsNumeric(vals[2], false) ||
                !IsNumeric(vals[3], false))
            {
                String logMsg = "It has an invalid number";

                if (vals.Length > 0 &&
                    vals[0].Trim().Length > 0 &&
                    IsNumeric(vals[0], true))
                {
                    logMsg += " (line: " + vals[0] + ")";
                }

                logMsg += ".";
                updateLastError(logMsg);

                return false;
            }

            return true;
        }
        public static bool IsNumeric(string s, bool isInt)
        {
            if (isInt)
            {
                int val;
                // The extreme int and double values are rejected as well as values that fail to
                // parse.
                return int.TryParse(s.Trim(), out val) && val != int.MaxValue && val != int.MinValue;
            }

            double valDouble;
            // The parse uses the current culture, so the decimal separator depends on the
            // machine's settings.
            bool result = double.TryParse(s.Trim(), out valDouble);
            return result &&
                   (!double.IsInfinity(valDouble) && !double.IsNaN(valDouble)
                    && (valDouble != double.MaxValue && valDouble != double.MinValue));
        }
        public static void updateLastError(string errorMessage)
        {
            _errorCount++;
            _lastErrorMessage = errorMessage;
        }
        public static void resetFileImportErrorLog()
        {
            _errorCount = 0;
            _lastErrorMessage = string.Empty;
        }

        public static void showErrorLog()
        {
            if (_errorCount > 0)
            {
                CommonLib.HelperCode.MessageBoxHelper.Show($"We found {_errorCount} errors while importing data." + Environment.NewLine +
                   "For accurate result, please check your data validation" + Environment.NewLine +
                   "Last error message : " + Environment.NewLine +
                   _lastErrorMessage);
            }
        }

        public static int ErrorCount { get { return _errorCount; } }
        public static string LastErrorMessage { get { return _lastErrorMessage; } }

        /// <summary>
        /// Read a single point of Multiplane data
        /// </summary>
        public static MultiplanePoint readPointFromString(string line, char delimiter)
        {
            // Invalid lines return null and are skipped. A line that passes validation but still
            // fails to parse throws and aborts the whole import.
            var vals = line.Split(delimiter);
            var iArrCount = vals.Length;
            if (!lineValidation(vals)) return null;

            var number = 0;
            double easti = 0.0, north = 0.0, height = 0.0;
            var t = MultiplanePointType.Unknown;
            var name = string.Empty;
            var benchmarkLat = double.NaN;
            var benchmarkLon = double.NaN;
            var benchmarkElev = double.NaN;

            try
            {
                number = Convert.ToInt32(vals[0].Trim());
                easti = Convert.ToDouble(vals[1].Trim());
                north = Convert.ToDouble(vals[2].Trim());
                height = Convert.ToDouble(vals[3].Trim());
                // With only four fields the point is Internal. An empty fifth field makes it
                // Unknown.
                t = iArrCount > 4 ? getPointType(vals[4].Trim()) : MultiplanePointType.Internal;
                if (t == MultiplanePointType.MasterBenchmark)
                {
                    name = "MB";
                    var benchmarkOffset = 0.0;
                    // The benchmark text comes from the second-to-last field, but never before
                    // field 4. If getBenchmarkLocation returns null, the indexing throws and is
                    // reported as a parse failure.
                    var latLonArr = getBenchmarkLocation(vals[Math.Max(4, iArrCount - 2)].Trim(), out benchmarkOffset);
                    benchmarkLat = latLonArr[0]; //Latitude
                    benchmarkLon = latLonArr[1]; //Longitude
                    // With more than five fields the last field is the elevation. Otherwise the
                    // offset found in the benchmark text is used, which may be NaN.
                    benchmarkElev = vals.Length > 5 ? Convert.ToDouble(vals[iArrCount - 1].Trim()) : benchmarkOffset;
                }
                else if (t == MultiplanePointType.Benchmark)
                {
                    name = getBenchmarkName(line, delimiter);
                }
            }
            catch (Exception e)
            {
                Telemetry.TrackException(e);
                throw new Exception("Unable to parse the following line: " + Environment.NewLine + Environment.NewLine + line + Environment.NewLine + Environment.NewLine + e.Message);
            }

            return new MultiplanePoint(number, easti, north, height, t, benchmarkLat, benchmarkLon, benchmarkElev, name);
        }

        private static double getRotation(string type)
        {
            string[] words = type.Split(' ');
            double returnVar;
            if (words.Length >= 7 && words[6].TryParseDoubleInvariant(out returnVar))
            {
                return returnVar;
            }

            return 0.0;
        }


        /// <summary>
        /// Determines the identitiy of the point based on the text in the fifth field of the line of data from the Multiplane/2 output data.
        /// </summary>
        /// <param name="type">Text data for the contents of the datafield.</param>
        /// <returns>A PointType denoting the type of point.</returns>
        private static MultiplanePointType getPointType(string type)
        {
            if (string.IsNullOrEmpty(type)) return MultiplanePointType.Unknown;
            // Only the first word is used for the type, so "BM3 extra" is still treated as a
            // benchmark.
            var typeString = type.Split(' ')[0];// Rotation can be appended after a space so split.
            switch (typeString.Trim().ToUpperInvariant())
            {
                case "MB":
                    return MultiplanePointType.MasterBenchmark;
                case "B":
                    return MultiplanePointType.Boundary;
                case "I":
                    return MultiplanePointType.Internal;
                default:
                    // Checked after the exact codes, so "MB" never falls through to the benchmark
                    // case.
                    if (typeString.Trim().ToUpperInvariant().StartsWith("BM")) return MultiplanePointType.Benchmark;
                    break;
            }
            return MultiplanePointType.Unknown;
        }

        /// <summary>
        /// Returns the name of a benchmark/master benchmark. If not a benchmark returns an empty string.
        /// </summary>
        private static string getBenchmarkName(string line, char delimiter)
        {
            var vals = line.Split(delimiter);
            var t = getPointType(vals[4].Trim());
            if (t == MultiplanePointType.MasterBenchmark) return "MB";
            if (t == MultiplanePointType.Benchmark) return vals[4].Trim();
            return string.Empty;
        }

        /// <summary>
        /// Returns the location of the benchmark, otherwise return null.
        /// </summary>
        /// <param name="benchmarkString">The string contents for the benchmark as derived from the Multiplane file.</param>
        /// <param name="benchmarkOffset">The resulting benchmark offset value (double.NaN if not provided).</param>
        /// <returns>The latitude (index 0) ad longitude (index 1) values for the benchmark if valid.</returns>
        internal static double[] getBenchmarkLocation(string benchmarkString, out double benchmarkOffset)
        {
            var vals = benchmarkString.Split(' ');
            var iArrCount = vals.Length;
            double resultVal;
            if (iArrCount > 4 && double.TryParse(vals[iArrCount - 1], out resultVal))
            {
                // Exactly seven words gives an offset of zero, even when the last word parses as a
                // number.
                benchmarkOffset = iArrCount == 7 ? 0.0 : resultVal;
            }
            else
                benchmarkOffset = double.NaN;

            // The text is expected as lat / lon, optionally preceded by "MB". Fewer than three
            // words after the start, other than a single word, throws an index error.
            var start = vals.Length > 3 && string.Equals(vals[0], "MB", StringComparison.InvariantCulture) ? 1 : 0;

            if (vals.Length == 1) return new[] { double.NaN, double.NaN };
            if ((!string.IsNullOrEmpty(vals[start])) && vals[start + 1] == "/" && (!string.IsNullOrEmpty(vals[start + 2])))
                return new[] { UnitConversions.ColonSeparatedDMS2DD(vals[start]), UnitConversions.ColonSeparatedDMS2DD(vals[start + 2]) };
            return null; //LatLon values not valid
        }

    }
}
