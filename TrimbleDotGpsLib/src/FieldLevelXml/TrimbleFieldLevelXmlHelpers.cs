/*
 * Reads field-level XML files and turns their survey points and section lines into
 * longitude/latitude points. These points are stored as local x/y/z offsets, and each is placed by
 * walking a bearing and distance from the origin's lon/lat. Each loader reads and deserializes the
 * file itself and returns null when the file does not exist. convertPoint is the shared step: it
 * subtracts the origin's GPS offset, then projects the horizontal remainder from the origin.
 * GetPointStoreFromFieldLevelXmlPoints can then pick a UTM zone, asking the user when the points
 * span several zones, and convert each point to UTM easting/northing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using CommonWindows;
using MapLib;

namespace TrimbleDotGpsLib.FieldLevelXml
{
    public class TrimbleFieldLevelXmlHelpers
    {
        /// <summary>
        /// Returns null for a missing file; otherwise returns a list of converted survey points,
        /// which is empty when the survey or its point array is absent.
        /// </summary>
        public static List<XYZPoint> LoadPoints(string filename)
        {
            var pointList = new List<XYZPoint>();
            if (File.Exists(filename))
            {
                field_level fieldLevel = FileIoHelpers.DeserializeFromString<field_level>(FileIoHelpers.ReadFile(filename));
                var masterBenchInLatLon = new XYZPoint(fieldLevel.origin.lon, fieldLevel.origin.lat, fieldLevel.origin.alt);
                var masterBenchOffset = new XYZPoint(fieldLevel.origin.gps_offset.x, fieldLevel.origin.gps_offset.y, fieldLevel.origin.gps_offset.z);
                // A factor of 1 leaves distances and heights unscaled, because convertPoint
                // divides by it.
                const double c_unitsConversionFactor = 1;

                if (fieldLevel.survey?.survey_points != null)
                {
                    foreach (var pt in fieldLevel.survey.survey_points.OrEmptyIfNull())
                    {
                        var point = new XYZPoint(pt.x, pt.y, pt.z);
                        pointList.Add(convertPoint(masterBenchInLatLon, masterBenchOffset, point, c_unitsConversionFactor));
                    }
                }
                return pointList;
            }
            return null;
        }

        /// <summary>
        /// Converts the same survey_points in the same way as LoadPoints. It also gives null for a
        /// missing file and an empty list when there is no survey.
        /// </summary>
        public static List<XYZPoint> LoadMarkers(string filename)
        {
            var pointList = new List<XYZPoint>();
            if (!File.Exists(filename))
            {
                return null;
            }

            field_level fieldLevel = FileIoHelpers.DeserializeFromString<field_level>(FileIoHelpers.ReadFile(filename));
            var masterBenchInLatLon = new XYZPoint(fieldLevel.origin.lon, fieldLevel.origin.lat, fieldLevel.origin.alt);
            var masterBenchOffset = new XYZPoint(fieldLevel.origin.gps_offset.x, fieldLevel.origin.gps_offset.y, fieldLevel.origin.gps_offset.z);
            
            if (fieldLevel.survey != null)
            {
                const double unitsConversionFactor = 1;

                foreach (var pt in fieldLevel.survey.survey_points.OrEmptyIfNull())
                {
                    var point = new XYZPoint(pt.x, pt.y, pt.z);
                    pointList.Add(convertPoint(masterBenchInLatLon, masterBenchOffset, point, unitsConversionFactor));
                }
            }
            return pointList;
        }

        public static List<SectionLine> LoadSectionLines(string filename)
        {
            if (File.Exists(filename))
            {
                return ReadOutSectionLines(FileIoHelpers.DeserializeFromString<field_level>(FileIoHelpers.ReadFile(filename)));
            }
            return null;
        }

        /// <summary>
        /// Takes an already deserialized document, so a caller holding one need not reread the
        /// file. Section lines whose point array is null are skipped, so the result can hold fewer
        /// entries than section_lines.
        /// </summary>
        public static List<SectionLine> ReadOutSectionLines(field_level fieldlevel)
        {
            var sectionLines = new List<SectionLine>();
            var masterBenchInLatLon = new XYZPoint(fieldlevel.origin.lon, fieldlevel.origin.lat, fieldlevel.origin.alt);
            var masterBenchOffset = new XYZPoint(fieldlevel.origin.gps_offset.x, fieldlevel.origin.gps_offset.y, fieldlevel.origin.gps_offset.z);
            if (fieldlevel.survey != null)
            {
                const double unitsConversionFactor = 1;

                foreach (var sectionLine in fieldlevel.survey.section_lines.OrEmptyIfNull())
                {
                    var trimbleSurveySectionLinePoints = sectionLine.pt;
                    if (trimbleSurveySectionLinePoints != null)
                    {
                        var xyzPoints = new List<XYZPoint>(trimbleSurveySectionLinePoints.Length);
                        foreach (var sectionLinePoint in trimbleSurveySectionLinePoints)
                        {
                            var point = new XYZPoint(sectionLinePoint.x, sectionLinePoint.y, sectionLinePoint.z);
                            xyzPoints.Add(convertPoint(masterBenchInLatLon, masterBenchOffset, point, unitsConversionFactor));
                        }
                        // Each line keeps its id and name, and its points stay in file order.
                        sectionLines.Add(new SectionLine(sectionLine.id, sectionLine.name, xyzPoints));
                    }
                }
            }
            return sectionLines;
        }

        /// <summary>
        /// Null is returned instead of an empty list in three cases: the file is missing, the
        /// designs array is absent or empty, or every entry is null.
        /// </summary>
        public static List<field_levelAutoslope_design> LoadAutoSlopeDesigns(string filename)
        {
            if (File.Exists(filename))
            {
                var fieldlevel = FileIoHelpers.DeserializeFromString<field_level>(FileIoHelpers.ReadFile(filename));
                if (fieldlevel.designs != null && fieldlevel.designs.Length > 0)
                {
                    var designs = fieldlevel.designs.Where(d => d != null).ToList();
                    if (designs.Count > 0)
                    {
                        return designs;
                    }
                    return null;
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Overwrites the passed point's X, Y and Z and returns that same instance. Afterwards X
        /// holds longitude, Y holds latitude and Z holds a relative height.
        /// </summary>
        private static XYZPoint convertPoint(XYZPoint masterBenchInLatLon, XYZPoint masterBenchOffset, XYZPoint point, double unitsConversionFactor)
        {
            // get the x,y of the "home" datum (what we used as the basis for our calculations when we generated the field level files)
            var x = masterBenchOffset.X;
            var y = masterBenchOffset.Y;
            var z = masterBenchOffset.Z;

            // The survey coordinates are taken relative to the origin's GPS offset before
            // projecting.
            var xrel = point.X - x;
            var yrel = point.Y - y;
            var zrel = point.Z - z;


            // Atan2 takes xrel first, so the angle is measured from the +y axis towards +x. For
            // example, xrel 3 and yrel 4 give a magnitude of 5 and a bearing of about 36.87
            // degrees.
            var maginitude = Math.Sqrt(xrel * xrel + yrel * yrel);
            var angle = UnitConversions.Rad2Deg(Math.Atan2(xrel, yrel));

            // The origin was built with lon in X and lat in Y, so the start point is passed as
            // (lon, lat).
            var distTo = new Point(masterBenchInLatLon.X, masterBenchInLatLon.Y); 
            var newPoint = SphericalCoordCalcs.VincentyDestination(distTo, angle, maginitude / unitsConversionFactor); 
            point.X = newPoint.X;
            point.Y = newPoint.Y;
            // Z is not placed on the origin's altitude; it stays the height difference from the
            // offset's z.
            point.Z = zrel / unitsConversionFactor;

            return point;
        }

        /// <summary>
        /// Returns null if the user cancels the zone choice. Otherwise it returns a store whose
        /// points are in UTM in a single zone, even when the data spans zones.
        /// </summary>
        public static PointsStore GetPointStoreFromFieldLevelXmlPoints(List<XYZPoint> fieldLevelPoints)
        {
            PointsStore ps = null;
            int zone = -1;
            var zones = GetUtmZonesOfMostEasterlyAndWesterlyPoints(fieldLevelPoints);
            //if the zones are different, ask which one user wants in return, 
            if (zones.Item1 != zones.Item2)
            {
                MessageBox.Show("Your data appears to cross UTM zone boundaries! If data is not all in the same UTM zone headaches can ensue. Choose the zone you want this data in.", "Caution!");
                // Every zone between the lowest and highest is offered, inclusive. For example,
                // zones 10 and 12 give the choices "10", "11" and "12".
                var windowSelectUtmZone = new WindowSelectSingleItemFromList(Enumerable.Range(zones.Item1, zones.Item2 - zones.Item1 + 1).ToList().ConvertAll(x => x.ToString()))
                {
                    SelectionWindowTitle = "Choose a UTM zone",
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                windowSelectUtmZone.ShowDialog();
                if (windowSelectUtmZone.IsCancelled)
                {
                    return ps;
                }
                zone = Convert.ToInt32(windowSelectUtmZone.ListSelection);
            }
            else
            {
                zone = zones.Item1;
            }


            var csc = new CoordsConvert { UTMZone = zone };
            double utmeasting = Double.MinValue;
            double utmnorthing = Double.MinValue;
            string error = string.Empty;

            // The N/S hemisphere is decided only by the sign of the first point's latitude, which
            // convertPoint left in Y.
            ps = new PointsStore {UTMZone = zone, UTMNS = fieldLevelPoints[0].Y < 0 ? "S" : "N"};

            var utmPoints = new List<XYZPoint>(fieldLevelPoints.Count);
            foreach (var point in fieldLevelPoints)
            {
                // Every point is projected in the chosen zone, and the returned error text is not
                // checked.
                csc.ILatLon2UTM(point.Y, point.X, ref utmnorthing, ref utmeasting, ref error);
                // The values left in the shared ref variables are read as this point's easting and
                // northing, and Z is carried over unchanged.
                utmPoints.Add(new XYZPoint(utmeasting, utmnorthing, point.Z));
            }
            ps.Points = utmPoints;
            return ps;
        }

        /// <summary>
        /// Returns the lowest and highest UTM zone over all points, as (lowest, highest). An empty
        /// list gives (-1, -1).
        /// </summary>
        public static Tuple<int, int> GetUtmZonesOfMostEasterlyAndWesterlyPoints(List<XYZPoint> fielLevelPoints)
        {
            var zones = new Tuple<int, int>(-1, -1);
            foreach (var point in fielLevelPoints)
            {
                var zone = CoordsConvert.IGetUtmZone(point.Y, point.X);
                // -1 marks "no point seen yet", so the first point sets both ends. For example,
                // zones 11, 10 and 12 give (11, 11), then (10, 11), then (10, 12).
                if (zones.Item1 == -1)
                {
                    zones = new Tuple<int, int>(zone, zone);
                }
                else if (zone < zones.Item1)
                {
                    zones = new Tuple<int, int>(zone, zones.Item2);
                }
                else if (zone > zones.Item2)
                {
                    zones = new Tuple<int, int>(zones.Item1, zone);
                }
            }
            return zones;
        }
    }
}
