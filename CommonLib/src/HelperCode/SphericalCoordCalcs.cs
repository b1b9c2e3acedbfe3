using System;
using System.Collections.Generic;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Distances, bearings and destinations on the earth. Points hold longitude in X and latitude
    /// in Y, in degrees; bearings are compass bearings in degrees and distances are in metres.
    /// The Vincenty methods work on the WGS 84 ellipsoid, the Haversine ones on a sphere of the
    /// mean earth radius.
    /// </summary>
    public static class SphericalCoordCalcs
    {
        public const double EarthMeanRadius = 6371008.8;
        private const double WGS84_A = 6378137.0;
        private const double WGS84_F = 1 / 298.257223563;
        private const double WGS84_B = WGS84_A * (1 - WGS84_F);

        private static double toRad(double degrees) => degrees * Math.PI / 180.0;
        private static double toDeg(double radians) => radians * 180.0 / Math.PI;

        public static bool IsValidLatLon(double latitude, double longitude)
        {
            return !double.IsNaN(latitude) && !double.IsNaN(longitude)
                && latitude >= -90 && latitude <= 90 && longitude >= -180 && longitude <= 180;
        }

        public static bool IsValidLatLon(Point ll)
        {
            return IsValidLatLon(ll.Y, ll.X);
        }

        /// <summary>
        /// Index of the first header that names a latitude ("lat", "latitude", ...), or -1.
        /// </summary>
        public static int IndexOfLatitudeString(List<string> headers)
        {
            return indexOfHeader(headers, "lat", "latitude", "lat_dd", "latitude_dd");
        }

        /// <summary>
        /// Index of the first header that names a longitude ("lon", "long", "lng", "longitude",
        /// ...), or -1.
        /// </summary>
        public static int IndexOfLongitudeString(List<string> headers)
        {
            return indexOfHeader(headers, "lon", "long", "lng", "longitude", "lon_dd", "longitude_dd");
        }

        private static int indexOfHeader(List<string> headers, params string[] names)
        {
            if (headers == null)
            {
                return -1;
            }
            for (int i = 0; i < headers.Count; i++)
            {
                var header = (headers[i] ?? string.Empty).Trim().Trim('"').ToLowerInvariant();
                if (Array.IndexOf(names, header) >= 0)
                {
                    return i;
                }
            }
            return -1;
        }

        public static double HaversineDistance(double lon1, double lat1, double lon2, double lat2)
        {
            double dLat = toRad(lat2 - lat1);
            double dLon = toRad(lon2 - lon1);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                       + Math.Cos(toRad(lat1)) * Math.Cos(toRad(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return EarthMeanRadius * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        /// <summary>
        /// Initial bearing, 0 to 360, of the great circle from the first point to the second.
        /// </summary>
        public static double HaversineBearing(double lon1, double lat1, double lon2, double lat2)
        {
            double phi1 = toRad(lat1);
            double phi2 = toRad(lat2);
            double dLon = toRad(lon2 - lon1);
            double y = Math.Sin(dLon) * Math.Cos(phi2);
            double x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(dLon);
            return AngleCalcs.NormalizeAngle0To360(toDeg(Math.Atan2(y, x)));
        }

        public static double HaversineBearing(Point from, Point to)
        {
            return HaversineBearing(from.X, from.Y, to.X, to.Y);
        }

        /// <summary>
        /// The point reached along the great circle from the start at the bearing.
        /// </summary>
        public static Point HaversineDestination(double lon, double lat, double bearing, double distance)
        {
            double phi1 = toRad(lat);
            double lambda1 = toRad(lon);
            double theta = toRad(bearing);
            double delta = distance / EarthMeanRadius;
            double phi2 = Math.Asin(Math.Sin(phi1) * Math.Cos(delta) + Math.Cos(phi1) * Math.Sin(delta) * Math.Cos(theta));
            double lambda2 = lambda1 + Math.Atan2(Math.Sin(theta) * Math.Sin(delta) * Math.Cos(phi1),
                                                  Math.Cos(delta) - Math.Sin(phi1) * Math.Sin(phi2));
            return new Point(AngleCalcs.NormalizeAngleMinus180To180(toDeg(lambda2)), toDeg(phi2));
        }

        /// <summary>
        /// Turns the point about the centre by the angle in degrees, counter-clockwise for a
        /// positive angle, keeping its great-circle distance from the centre.
        /// </summary>
        public static Point HaversineRotatePointAroundPoint(Point ll, Point centreLl, double angle)
        {
            double distance = HaversineDistance(centreLl.X, centreLl.Y, ll.X, ll.Y);
            if (distance == 0)
            {
                return ll;
            }
            double bearing = HaversineBearing(centreLl.X, centreLl.Y, ll.X, ll.Y);
            return HaversineDestination(centreLl.X, centreLl.Y, bearing - angle, distance);
        }

        public static double VincentyDistance(Point from, Point to)
        {
            return VincentyDistance(from, to, out _);
        }

        /// <summary>
        /// Geodesic distance between the points (Vincenty's inverse formula) and the initial
        /// bearing from the first to the second. Equal points give 0 and bearing 0; for nearly
        /// antipodal points, where the iteration does not settle, NaN.
        /// </summary>
        public static double VincentyDistance(Point from, Point to, out double initialBearing)
        {
            double L = toRad(to.X - from.X);
            double U1 = Math.Atan((1 - WGS84_F) * Math.Tan(toRad(from.Y)));
            double U2 = Math.Atan((1 - WGS84_F) * Math.Tan(toRad(to.Y)));
            double sinU1 = Math.Sin(U1), cosU1 = Math.Cos(U1);
            double sinU2 = Math.Sin(U2), cosU2 = Math.Cos(U2);

            double lambda = L, lambdaP;
            double sinLambda, cosLambda, sinSigma, cosSigma, sigma, sinAlpha, cosSqAlpha, cos2SigmaM;
            int iterations = 0;
            do
            {
                sinLambda = Math.Sin(lambda);
                cosLambda = Math.Cos(lambda);
                sinSigma = Math.Sqrt((cosU2 * sinLambda) * (cosU2 * sinLambda)
                                     + (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda) * (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda));
                if (sinSigma == 0)
                {
                    initialBearing = 0;
                    return 0;
                }
                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
                cosSqAlpha = 1 - sinAlpha * sinAlpha;
                // On the equator cosSqAlpha is 0.
                cos2SigmaM = cosSqAlpha != 0 ? cosSigma - 2 * sinU1 * sinU2 / cosSqAlpha : 0;
                double C = WGS84_F / 16 * cosSqAlpha * (4 + WGS84_F * (4 - 3 * cosSqAlpha));
                lambdaP = lambda;
                lambda = L + (1 - C) * WGS84_F * sinAlpha
                         * (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
            } while (Math.Abs(lambda - lambdaP) > 1e-12 && ++iterations < 200);

            if (iterations >= 200)
            {
                initialBearing = double.NaN;
                return double.NaN;
            }

            double uSq = cosSqAlpha * (WGS84_A * WGS84_A - WGS84_B * WGS84_B) / (WGS84_B * WGS84_B);
            double A = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
            double B = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));
            double deltaSigma = B * sinSigma * (cos2SigmaM + B / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)
                                - B / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));

            initialBearing = AngleCalcs.NormalizeAngle0To360(toDeg(Math.Atan2(cosU2 * sinLambda, cosU1 * sinU2 - sinU1 * cosU2 * cosLambda)));
            return WGS84_B * A * (sigma - deltaSigma);
        }

        /// <summary>
        /// The point reached from the start along the geodesic with the initial bearing
        /// (Vincenty's direct formula).
        /// </summary>
        public static Point VincentyDestination(Point start, double bearing, double distance)
        {
            double alpha1 = toRad(bearing);
            double sinAlpha1 = Math.Sin(alpha1), cosAlpha1 = Math.Cos(alpha1);
            double tanU1 = (1 - WGS84_F) * Math.Tan(toRad(start.Y));
            double cosU1 = 1 / Math.Sqrt(1 + tanU1 * tanU1), sinU1 = tanU1 * cosU1;
            double sigma1 = Math.Atan2(tanU1, cosAlpha1);
            double sinAlpha = cosU1 * sinAlpha1;
            double cosSqAlpha = 1 - sinAlpha * sinAlpha;
            double uSq = cosSqAlpha * (WGS84_A * WGS84_A - WGS84_B * WGS84_B) / (WGS84_B * WGS84_B);
            double A = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
            double B = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));

            double sigma = distance / (WGS84_B * A), sigmaP;
            double cos2SigmaM, sinSigma, cosSigma;
            int iterations = 0;
            do
            {
                cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
                sinSigma = Math.Sin(sigma);
                cosSigma = Math.Cos(sigma);
                double deltaSigma = B * sinSigma * (cos2SigmaM + B / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)
                                    - B / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
                sigmaP = sigma;
                sigma = distance / (WGS84_B * A) + deltaSigma;
            } while (Math.Abs(sigma - sigmaP) > 1e-12 && ++iterations < 200);

            double tmp = sinU1 * sinSigma - cosU1 * cosSigma * cosAlpha1;
            double phi2 = Math.Atan2(sinU1 * cosSigma + cosU1 * sinSigma * cosAlpha1,
                                     (1 - WGS84_F) * Math.Sqrt(sinAlpha * sinAlpha + tmp * tmp));
            double lambda = Math.Atan2(sinSigma * sinAlpha1, cosU1 * cosSigma - sinU1 * sinSigma * cosAlpha1);
            double C = WGS84_F / 16 * cosSqAlpha * (4 + WGS84_F * (4 - 3 * cosSqAlpha));
            double L = lambda - (1 - C) * WGS84_F * sinAlpha
                       * (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
            return new Point(AngleCalcs.NormalizeAngleMinus180To180(start.X + toDeg(L)), toDeg(phi2));
        }

        /// <summary>
        /// The point offset from the origin by x metres (east) and y metres (north) of a local
        /// grid that is turned clockwise by rotation degrees.
        /// </summary>
        public static Point VincentyOffsetPoint(Point origin, double x, double y, double rotation)
        {
            double distance = Math.Sqrt(x * x + y * y);
            if (distance == 0)
            {
                return origin;
            }
            double bearing = toDeg(Math.Atan2(x, y)) + rotation;
            return VincentyDestination(origin, AngleCalcs.NormalizeAngle0To360(bearing), distance);
        }
    }
}
