/*
 * Shows geometry in an external viewer by building KML text, writing it to a temporary .kml file
 * and starting that file. The lat/lon overloads build a Placemark holding either a single Point or
 * a red LineString. The UTM overloads first convert with CoordsConvert and then call the matching
 * lat/lon overload. The Rect overloads turn the rectangle into a closed five-vertex path. Every
 * route ends in OpenKMLInGoogleEarth and then OpenFileInGoogleEarth.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;

namespace CommonLib.HelperCode
{
    public static class GoogleEarthHelper
    {
        public static void OpenFileInGoogleEarth(string filename)
        {
            // Only the path is passed to Process.Start, so which program opens the file depends on
            // how the system handles that file type.
            Process.Start(filename);
        }



        public static void OpenKMLInGoogleEarth(string KML)
        {
            // Uses a fixed folder under the temp path; CreateDirectory does nothing if it already
            // exists, and the new GUID file name keeps concurrent calls from overwriting each
            // other's files.
            var dir = Path.Combine(Path.GetTempPath(), "SOLRORA Design");
            Directory.CreateDirectory(dir);

            var filename = Path.Combine(dir, Guid.NewGuid() + ".kml");
            File.WriteAllText(filename, KML);

            OpenFileInGoogleEarth(filename);

            // The file is deleted by a background task 30 seconds later, without being awaited, so
            // the viewer must have read it before then.
            Task.Delay(30000).ContinueWith(t => { File.Delete(filename); });
        }

        public static void OpenInGoogleEarth(this Point pointLatLon, string name = "Marker")
        {
            // KML lists coordinates as longitude,latitude,altitude, so X must hold longitude and Y
            // latitude. The invariant culture keeps the decimal separator a period, and name goes
            // into the XML exactly as given.
            OpenKMLInGoogleEarth(
"<?xml version=\"1.0\" encoding=\"UTF-8\"?><kml xmlns=\"http://www.opengis.net/kml/2.2\" xmlns:gx=\"http://www.google.com/kml/ext/2.2\" xmlns:kml=\"http://www.opengis.net/kml/2.2\" xmlns:atom=\"http://www.w3.org/2005/Atom\">"
+                "  <Placemark>\t\t<name>" + name + "</name>\t\t<Point>" + string.Format(CultureInfo.InvariantCulture,
"\t\t\t<coordinates>{0},{1},0</coordinates>", pointLatLon.X, pointLatLon.Y) +
                "\t\t</Point>\t</Placemark>" +
                "</kml>");
        }

        public static void OpenInGoogleEarth(this Point pointUtm, int utmZone, string utmNS = "n",
            string name = "Marker")
        {
            // Converts the UTM point using the zone number and utmNS, then reuses the lat/lon
            // overload.
            OpenInGoogleEarth(CoordsConvert.ConvertUtmToLl(pointUtm, utmZone, utmNS), name);
        }

        public static void OpenInGoogleEarth(this Point pointUtm, string UTMZoneAndNS, string name = "Marker")
        {
            OpenInGoogleEarth(CoordsConvert.ConvertUtmToLl(pointUtm, UTMZoneAndNS), name);
        }

        public static void OpenInGoogleEarth(this System.Collections.Generic.IEnumerable<Point> pointLatLon, string name = "Points")
        {
            // KML colours use aabbggrr order, so ff0000ff is opaque red. Tessellate makes the line
            // follow the terrain, and the points are written as space-separated X,Y,0 triples.
            OpenKMLInGoogleEarth(
"<?xml version=\"1.0\" encoding=\"UTF-8\"?><kml xmlns=\"http://www.opengis.net/kml/2.2\" xmlns:gx=\"http://www.google.com/kml/ext/2.2\" xmlns:kml=\"http://www.opengis.net/kml/2.2\" xmlns:atom=\"http://www.w3.org/2005/Atom\">"
+ "\t<Style id=\"line-style\">\t\t<LineStyle>\t\t\t<color>ff0000ff</color>\t\t</LineStyle>\t</Style>"
+ "  <Placemark>\t\t<styleUrl>#line-style</styleUrl>\t\t<name>" + name + "</name>\t\t<LineString>\t\t\t<color>ff0000ff</color> \t\t\t<tessellate>1</tessellate>\t\t\t<coordinates>" + string.Join(" ", pointLatLon.Select(p => string.Format(CultureInfo.InvariantCulture, "{0},{1},0", p.X, p.Y))) + "</coordinates>\t\t</LineString>\t</Placemark></kml>");
        }

        public static void OpenInGoogleEarth(this System.Collections.Generic.IEnumerable<Point> pointUtm, int utmZone, string utmNS = "n",
            string name = "Points")
        {
            OpenInGoogleEarth(pointUtm.ConvertUtmToLl(utmZone, utmNS), name);
        }

        public static void OpenInGoogleEarth(this System.Collections.Generic.IEnumerable<Point> pointUtm, string UTMZoneAndNS, string name = "Points")
        {
            OpenInGoogleEarth(pointUtm.ConvertUtmToLl(UTMZoneAndNS), name);
        }

        public static void OpenInGoogleEarth(this Rect rectLatLon, string name = "rect")
        {
            // TopLeft is repeated at the end so that the drawn line closes the rectangle.
            OpenInGoogleEarth(new[]
            {
                rectLatLon.TopLeft,
                rectLatLon.TopRight,
                rectLatLon.BottomRight,
                rectLatLon.BottomLeft,
                rectLatLon.TopLeft
            }, name);
        }

        public static void OpenInGoogleEarth(this Rect rectUtm, int utmZone, string utmNS = "n",
            string name = "rect")
        {
            // The corner ring is built first and then converted from UTM, keeping the same vertex
            // order as the lat/lon overload.
            OpenInGoogleEarth(new[]
            {
                rectUtm.TopLeft,
                rectUtm.TopRight,
                rectUtm.BottomRight,
                rectUtm.BottomLeft,
                rectUtm.TopLeft
            }.ConvertUtmToLl(utmZone, utmNS), name);
        }

        public static void OpenInGoogleEarth(this Rect rectUtm, string UTMZoneAndNS, string name = "rect")
        {
            OpenInGoogleEarth(new[]
            {
                rectUtm.TopLeft,
                rectUtm.TopRight,
                rectUtm.BottomRight,
                rectUtm.BottomLeft,
                rectUtm.TopLeft
            }.ConvertUtmToLl(UTMZoneAndNS), name);
        }
    }
}
