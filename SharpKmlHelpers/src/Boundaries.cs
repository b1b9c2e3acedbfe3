/*
 * Reads polygon rings from KML or KMZ files through KmlIo and returns them as arrays of
 * System.Windows.Point, with X as longitude and Y as latitude, optionally converted to UTM.
 * KmlIo.ExtractPlacemarks flattens the placemarks, polygons are picked from their geometry, and
 * getPointsFromLinearRing turns each LinearRing into one array. The UTM variants pass those
 * lat/lon arrays to convertArrayLlToUtm, which overwrites each array in place. The conversion
 * works either ring by ring or, through convertLlBoundariesToUtm, with one zone and hemisphere
 * taken from the first non-empty ring and reported back through ref parameters.
 */
using SharpKml.Base;
using SharpKml.Dom;
using System.Collections.Generic;
using System.Windows;
using Point = System.Windows.Point;
using Vector = SharpKml.Base.Vector;

namespace SharpKmlHelpers
{
    public static class Boundaries
    {
        /// <summary>
        /// Extract first boundary from KML/KMZ, and return as WGS84 lat/lon
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static Point[] GetFirstOuterBoundaryInLl(string filename )
        {
            SharpKml.Dom.Kml kml = KmlIo.GetKmlFromFile(filename);
            if (kml != null)
            {
                List<Placemark> placemarks = KmlIo.ExtractPlacemarks(kml.Feature);
                // Only a placemark whose geometry is itself a Polygon counts. Polygons inside a
                // MultipleGeometry and all inner boundaries are ignored, and null comes back when
                // the file can't be read or holds no such polygon.
                foreach (Placemark pm in placemarks)
                {
                    if (pm.Geometry != null)
                    {
                        SharpKml.Dom.Polygon poly = pm.Geometry as SharpKml.Dom.Polygon;
                        if (poly != null)
                        {
                            SharpKml.Dom.CoordinateCollection coords = poly.OuterBoundary.LinearRing.Coordinates;
                            Point[] boundary = new Point[coords.Count];
                            int i = 0;
                            foreach (Vector vect in coords)
                            {
                                // Longitude goes to X and latitude to Y, so a coordinate at
                                // latitude 51.5, longitude -0.1 becomes Point(-0.1, 51.5).
                                boundary[i] = new Point(vect.Longitude, vect.Latitude);
                                i += 1;
                            }
                            return boundary;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Extract all boundaries from KML/KMZ, and return as WGS84 lat/lon
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static List<Point[]> GetAllBoundariesInLl(string filename, bool includeInnerBoundaries = true)
        {
            // An unreadable file or one with an unsupported extension yields a null Kml, which the
            // overload below turns into an empty list rather than null.
            SharpKml.Dom.Kml kml = KmlIo.GetKmlFromFile(filename);
            return GetAllBoundariesInLl(kml, includeInnerBoundaries);


        }
        /// <summary>
        /// Rings are appended in placemark order, and each polygon's outer ring comes before its
        /// inner rings, so the list alone doesn't mark which arrays are holes.
        /// </summary>
        public static List<Point[]> GetAllBoundariesInLl(Kml kml, bool includeInnerBoundaries = true)
        {
            List<Point[]> pointsList = new List<Point[]>();

            if (kml != null)
            {
                foreach ( var pm in KmlIo.ExtractPlacemarks(kml.Feature) )
                {
                    if ( pm.Geometry != null )
                    {
                         Polygon poly;
                        // Matching on the full runtime type name picks only these two exact types;
                        // points, lines and any other geometry fall through and add nothing.
                        switch ( pm.Geometry.GetType().ToString() )
                        {
                            case "SharpKml.Dom.Polygon":

                                poly = pm.Geometry as Polygon;
                                if (poly != null)
                                {
                                    pointsList.AddRange( getBoundaryFromPolygon(poly, includeInnerBoundaries) );
                                }
                                break;

                            case "SharpKml.Dom.MultipleGeometry":
                                // Only direct Polygon children are read; a MultipleGeometry nested
                                // inside this one fails the cast and is skipped.
                                foreach (var geom in (pm.Geometry as MultipleGeometry).Geometry)
                                {
                                    poly = geom as Polygon;
                                    if (poly != null)
                                    {
                                        pointsList.AddRange(getBoundaryFromPolygon(poly, includeInnerBoundaries));
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            return pointsList;
        }
        private static List<Point[]> getBoundaryFromPolygon(Polygon polygon, bool includeInnerBoundaries = true)
        {
            List<Point[]> ptsList = new List<Point[]>();
            if (polygon != null)
            {
                // The outer boundary is read without a null check, so the polygon is expected to
                // carry an OuterBoundary with a LinearRing.
                ptsList.Add (getPointsFromLinearRing(polygon.OuterBoundary.LinearRing));
                if (includeInnerBoundaries )
                {
                    if ( polygon.InnerBoundary != null )
                    {
                        foreach ( var ibLinearRing in polygon.InnerBoundary )
                        {
                            // Inner boundaries without a LinearRing are skipped rather than added
                            // as empty arrays.
                            if (ibLinearRing.LinearRing != null)
                            {
                                ptsList.Add(getPointsFromLinearRing(ibLinearRing.LinearRing));
                            }
                        }
                    }
                        
                }
            }
            return ptsList;
        }
        private static Point[] getPointsFromLinearRing(LinearRing linearRing )
        {
            SharpKml.Dom.CoordinateCollection coords = linearRing.Coordinates;
            Point[] boundary = new Point[coords.Count];
            int i = 0;
            foreach (Vector vect in coords)
            {
                boundary[i] = new Point(vect.Longitude, vect.Latitude);
                i += 1;
            }
            return boundary;

        }
        /// <summary>
        /// Extract first boundary from KML/KMZ, and return as UTM Northings and Eastings
        /// </summary>
        /// <returns></returns>
        public static Point[] GetFirstOuterBoundaryInUtm(string filename, int utmZone = -1)
        {
            // The freshly built lat/lon array is converted in place; a null from the lookup passes
            // straight through.
            return convertArrayLlToUtm(GetFirstOuterBoundaryInLl(filename), utmZone);

        }



        /// <summary>
        /// Extract all boundaries from KML/KMZ, and return as UTM Northings and Eastings
        /// </summary>
        /// <returns></returns>
        public static List<Point[]> GetAllOuterBoundariesInUtm(string filename, int utmZone = -1)
        {
            // Inner rings are excluded here. Each ring is converted separately, so with the
            // default -1 every ring takes its zone from its own first point, and rings on either
            // side of a zone line can end up in different zones.
            List<Point[]> llBoundaryList = GetAllBoundariesInLl(filename, false);

            List<Point[]> utmBoundaryList = new List<Point[]>(llBoundaryList.Count);
            foreach( Point[] llArray in llBoundaryList)
            {
                Point[] utmArray = convertArrayLlToUtm(llArray, utmZone);
                utmBoundaryList.Add(utmArray);
            }
            return utmBoundaryList;

        }

        public static List<Point[]> GetAllInnerAndOuterBoundariesInUtm(string filename, int utmZone = -1 )
        {
            string utmNS = "";

            return GetAllInnerAndOuterBoundariesInUtm(filename, ref utmZone, ref utmNS);

        }
        public static List<Point[]> GetAllInnerAndOuterBoundariesInUtm(string filename, ref int utmZone, ref string utmNS)
        {
            // The hemisphere is cleared first because convertLlBoundariesToUtm uses it to tell
            // whether any ring supplied a first point.
            utmNS = "";
            return convertLlBoundariesToUtm(Boundaries.GetAllBoundariesInLl(filename, true), ref utmZone, ref utmNS );


        }
        public static List<Point[]> GetAllInnerAndOuterBoundariesInUtm(Kml kml, ref int utmZone, ref string utmNS)
        {
            utmNS = "";
            return convertLlBoundariesToUtm(Boundaries.GetAllBoundariesInLl(kml, true), ref utmZone, ref utmNS);
        }
        private static List<Point[]> convertLlBoundariesToUtm(List<Point[]> boundaryArraysLl, ref int utmZone, ref string utmNS)
        {
            List<Point[]> utmBoundaryList = new List<Point[]>(boundaryArraysLl.Count);

            if ( boundaryArraysLl.Count > 0 )
            {
                // find first non-empty point and get its original cotrdinates
                foreach ( Point[] ptArrayLl in boundaryArraysLl )
                {
                    if ( ptArrayLl.Length > 0 )
                    {
                        // A zone outside 1..60, such as the default -1 or 61, is replaced by the
                        // zone of the first point of the first non-empty ring. A valid zone such
                        // as 33 is kept, and the caller gets the chosen zone back through the ref
                        // parameter.
                        if ( utmZone <= 0 || utmZone > 60 )
                        {
                            utmZone = CommonLib.HelperCode.CoordsConvert.GetUtmZone( ptArrayLl[0] );
                        }
                        // The hemisphere follows the sign of that point's latitude: a Y of -33.9
                        // gives "S", while 0 or any positive value gives "N".
                        utmNS = ptArrayLl[0].Y < 0 ? "S" : "N";
                        break;
                    }
                }
                // if zone is set, convert 
                if ( string.IsNullOrEmpty( utmNS ) == false )
                {
                    // If every ring was empty, no hemisphere was set and the result stays an empty
                    // list. Otherwise all rings, empty ones included, are converted with the same
                    // zone.
                    foreach ( Point[] ptArrayLl in boundaryArraysLl )
                    {
                        Point[] utmArray = convertArrayLlToUtm(ptArrayLl, utmZone);
                        utmBoundaryList.Add(utmArray);
                    }
                }

            }
            return utmBoundaryList;


        }
        private static Point[] convertArrayLlToUtm(Point[] array, int utmZone = -1)
        {
            // The caller's array is overwritten and the same instance is returned. Only a zone of
            // exactly -1 triggers a lookup; any other value goes to ConvertLlToUtm as given.
            if (array != null && array.Length > 0)
            {
                for (int i = 0; i < array.Length; i++)
                {
                    // first time through, initialize zone
                    if (i == 0 && utmZone == -1)
                    {
                        // The zone is fixed once from the first point and reused, so every point
                        // in the array is converted in that zone.
                        utmZone = CommonLib.HelperCode.CoordsConvert.GetUtmZone(new Point(array[i].X, array[i].Y));
                    }
                    // now convert to our zone 
                    array[i] = CommonLib.HelperCode.CoordsConvert.ConvertLlToUtm(new Point(array[i].X, array[i].Y), utmZone, "");
                }
            }
            return array;
        }


    }
}
