/*
 * Loads KML text or KMZ archives into SharpKml DOM objects, flattens container trees into
 * placemark lists, and builds point and line placemarks. GetKmlFromFile picks the route by
 * extension. A .kml file goes through OpenFile, which retries with a raw Parser pass when
 * KmlFile.Load yields no root. A .kmz file has its KML text read from the archive and parsed
 * through OpenFileByParsingKmlString. OpenFile reports load failures in a message box and returns
 * null, while the text-parsing and KMZ routes let file exceptions reach the caller.
 */
using CommonLib;
using SharpKml.Base;
using SharpKml.Dom;
using SharpKml.Engine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Point = System.Windows.Point;
using Vector = SharpKml.Base.Vector;

namespace SharpKmlHelpers
{
    public static class KmlIo
    {


        /// <summary>
        /// this will attempt to return a KmlFile object - presumably to be used to create  a Kml object to be opened elsweher
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static KmlFile OpenFile(string filename)
        {
            KmlFile kmlFile = null;
            try
            {
                // Any exception from opening or loading is sent to Telemetry, shown to the user,
                // and ends in null.
                using (TextReader rdr = File.OpenText(filename))
                {
                    kmlFile = KmlFile.Load(rdr);
                }
            }
            catch (Exception ex)
            {
                CommonLib.Telemetry.TrackException(ex, false);
                MessageBox.Show(ex.GetType() + "\n" + ex.Message);
                return null;
            }
            // A load that succeeds but recognizes no root element gets a second attempt that reads
            // the whole file and parses it directly.
            if (kmlFile.Root == null)
            {
                kmlFile = OpenFileByParsingText(filename);
                if (kmlFile == null || kmlFile.Root == null)
                {
                    return null;
                }
            }
            return kmlFile;
        }
        public static KmlFile OpenFileByParsingText(string filename)
        {
            Parser parser = new Parser() ;
            // Nothing here is wrapped in a try, so a missing or locked file throws to the caller.
            string kmlString = File.ReadAllText(filename);
            parser.ParseString(kmlString, false);
            KmlFile foundkmlFile = KmlFile.Create(parser.Root, true);

            if (foundkmlFile.Root == null)
            {
                MessageBox.Show("Unable to find any recognized Kml in the specified file: " + filename);
                return null;
            }
            return foundkmlFile;

        }
        public static KmlFile OpenFileByParsingKmlString(string kmlString)
        {
            KmlFile foundkmlFile = null;
            Parser parser = new Parser();
            parser.ParseString(kmlString, false);
            // When the parser finds no root at all, null is returned with no message. A message
            // appears only when a root exists but the created KmlFile exposes none.
            if (parser.Root != null)
            {
                foundkmlFile = KmlFile.Create(parser.Root, true);

                if (foundkmlFile.Root == null)
                {
                    MessageBox.Show("Unable to find any recognized Kml in the specified kml string" );
                    return null;
                }
            }
            return foundkmlFile;
        }
        /// <summary>
        /// adapted from sharpkml examples 
        /// This will attempt to return a Kml data set extracted from the passed filename
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static Kml GetKmlFromFile(string filename)
        {
            string ext = Path.GetExtension(filename);
            // Extension matching ignores case, so "Field.KMZ" takes the archive route; any other
            // extension, or none, returns null.
            if (string.Equals(ext, ".kml", StringComparison.OrdinalIgnoreCase))
            {
                return getKmlFromKmlFile(filename);
            }
            else if (string.Equals(ext, ".kmz", StringComparison.OrdinalIgnoreCase))
            {
                return getKmlFromKmzFile(filename);
            }
            return null;
        }

        private static Kml getKmlFromKmlFile(string filename)
        {
            KmlFile foundKmlFile = OpenFile(filename);
            if (foundKmlFile == null || foundKmlFile.Root == null)
            {
                return null;
            }
            // If the root element is not a Kml element, for example a bare Placemark, this cast
            // returns null.
            return foundKmlFile.Root as Kml;
        }

        private static Kml getKmlFromKmzFile(string filename)
        {
            Kml kml = null;

            // The stream is opened read-only and is disposed once the KML text has been read from
            // the archive and parsed.
            using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                string kmlString = KmzFile.Open(file).ReadKml() ;
                var foundsKmlFile = OpenFileByParsingKmlString(kmlString);
                if (foundsKmlFile != null)
                {
                    if (foundsKmlFile.Root == null )
                    {
                        // return null - no kml found
                    }
                    else
                    {
                        kml = foundsKmlFile.Root as Kml;
                    }

                }
            }

            return kml;
        }

        /// <summary>
        /// Extract all placemarks from main KML/KMZ feature
        /// Feature may  a placemark or a container full of placemarks, recursively called if container is found
        /// </summary>
        /// <param name="feature"></param>
        /// <returns></returns>
        public static List<Placemark> ExtractPlacemarks(Feature feature)
        {
            // The tree is walked depth-first in document order. A null feature, or one that is
            // neither a placemark nor a container (such as an overlay), contributes an empty list.
            List<Placemark> pmList = new List<Placemark>();
            Placemark pm = feature as Placemark;
            if (pm != null)
            {
                pmList.Add(pm);
            }
            else
            {
                Container container = feature as Container;
                if (container != null)
                {
                    foreach (Feature f in container.Features)
                    {
                        pmList.AddRange(ExtractPlacemarks(f));
                    }
                }
            }
            return pmList;
        }

        public static Placemark CreatePointPlacemark(Point location, string name, string styleUrl, List<Tuple<string, string>> extendedData = null)
        {
            // The style id becomes a relative same-document reference, so "red" turns into "#red".
            Placemark placemark = new Placemark() { Name = name, StyleUrl = new Uri("#" + styleUrl, UriKind.Relative) };
            // Vector takes latitude first, so the Point's Y becomes latitude and X becomes
            // longitude, matching the lat/lon Points that Boundaries produces.
            Geometry geometry = new SharpKml.Dom.Point()
            { Coordinate = new Vector(location.Y, location.X) };
            placemark.Geometry = geometry;
            
            // add extended data
            if (extendedData != null)
            {
                ExtendedData eData = new ExtendedData();
                // Each tuple becomes one Data entry, with Item1 as name and Item2 as value, in
                // list order. When the list is null, no ExtendedData is attached.
                foreach (Tuple<string, string> t in extendedData)
                {
                    Data d = new Data() { Name = t.Item1, Value = t.Item2 };
                    eData.AddData(d);
                }
                placemark.ExtendedData = eData;
            }

            return placemark;
        }

        public static Placemark CreatePolylinePlacemark(IEnumerable<Point> polyline, string name, string styleUrl)
        {
            Placemark placemark = new Placemark() { Name = name, StyleUrl = new Uri("#" + styleUrl, UriKind.Relative) };
            // The line is clamped to the ground and tessellated, so it follows the terrain between
            // vertices.
            LineString lineString = new LineString()
            {
                AltitudeMode = AltitudeMode.ClampToGround,
                Tessellate = true,
                Coordinates = new CoordinateCollection()
            };

            foreach (Point point in polyline)
            {
                // Uses the same latitude-first swap as CreatePointPlacemark.
                Vector v = new Vector(point.Y, point.X);
                lineString.Coordinates.Add(v);
            }

            placemark.Geometry = lineString;

            return placemark;
        }
    }
}
