// Stand-in for DotSpatial.Projections.Reproject (DotSpatial) written for this project: reprojects points
// between two ProjectionInfo systems by handing on to ProjNET (an orthographic system's plane is
// worked out here on the sphere of its ellipsoid's equatorial radius, as DotSpatial does).
using System;
using System.Collections.Concurrent;
using ProjNet.CoordinateSystems.Transformations;

namespace DotSpatial.Projections
{
    public static class Reproject
    {
        private static readonly CoordinateTransformationFactory Factory = new CoordinateTransformationFactory();
        private static readonly ConcurrentDictionary<string, MathTransform> Transforms = new ConcurrentDictionary<string, MathTransform>();

        /// <summary>
        /// Reprojects in place the x,y pairs xy[2i], xy[2i+1] and heights z[i] (z may be null) for i from
        /// startIndex to startIndex + numPoints - 1.
        /// </summary>
        public static void ReprojectPoints(double[] xy, double[] z, ProjectionInfo source, ProjectionInfo dest, int startIndex, int numPoints)
        {
            var sourceSystem = source.ToProjNet();
            var destSystem = dest.ToProjNet();
            var key = sourceSystem.WKT + "|" + destSystem.WKT;
            // Each pair of systems, keyed by their well-known text, gets one ProjNET transform
            // that is built on first use and kept for later calls; DotSpatial does this arithmetic
            // with its own code.
            var transform = Transforms.GetOrAdd(key, _ => Factory.CreateFromCoordinateSystems(sourceSystem, destSystem).MathTransform);

            for (int i = startIndex; i < startIndex + numPoints; i++)
            {
                double x = xy[i * 2], y = xy[i * 2 + 1], h = z == null ? 0 : z[i];
                if (source.IsOrthographic)
                    OrthographicInverse(source, ref x, ref y);
                transform.Transform(ref x, ref y, ref h);
                if (dest.IsOrthographic)
                    OrthographicForward(dest, ref x, ref y);
                xy[i * 2] = x;
                xy[i * 2 + 1] = y;
                if (z != null)
                    z[i] = h;
            }
        }

        private static void OrthographicForward(ProjectionInfo projection, ref double x, ref double y)
        {
            double radius = projection.GeographicInfo.Datum.Spheroid.EquatorialRadius;
            double lam = ToRadians(x - (projection.CentralMeridian ?? 0));
            double phi = ToRadians(y), phi0 = ToRadians(projection.LatitudeOfOrigin ?? 0);
            double e = radius * Math.Cos(phi) * Math.Sin(lam);
            double n = radius * (Math.Cos(phi0) * Math.Sin(phi) - Math.Sin(phi0) * Math.Cos(phi) * Math.Cos(lam));
            x = (e + projection.FalseEasting) / projection.Unit.Meters;
            y = (n + projection.FalseNorthing) / projection.Unit.Meters;
        }

        private static void OrthographicInverse(ProjectionInfo projection, ref double x, ref double y)
        {
            double radius = projection.GeographicInfo.Datum.Spheroid.EquatorialRadius;
            double e = x * projection.Unit.Meters - projection.FalseEasting;
            double n = y * projection.Unit.Meters - projection.FalseNorthing;
            double phi0 = ToRadians(projection.LatitudeOfOrigin ?? 0);
            double rho = Math.Sqrt(e * e + n * n);
            double phi = phi0, lam = 0;
            if (rho > 0)
            {
                double c = Math.Asin(Math.Min(1, rho / radius));
                phi = Math.Asin(Math.Cos(c) * Math.Sin(phi0) + n * Math.Sin(c) * Math.Cos(phi0) / rho);
                lam = Math.Atan2(e * Math.Sin(c), rho * Math.Cos(c) * Math.Cos(phi0) - n * Math.Sin(c) * Math.Sin(phi0));
            }
            x = lam * 180 / Math.PI + (projection.CentralMeridian ?? 0);
            y = phi * 180 / Math.PI;
        }

        private static double ToRadians(double degrees) => degrees * Math.PI / 180;
    }

    public static class ProjCloneableEM
    {
        /// <summary>Returns a copy made by the item's Clone.</summary>
        public static T Copy<T>(this T original) where T : ICloneable
        {
            return (T)original.Clone();
        }
    }
}
