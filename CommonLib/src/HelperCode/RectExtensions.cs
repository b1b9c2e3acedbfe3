/*
 * Rect helpers for map geometry: a center point, and conversion of rectangles between
 * latitude-longitude and UTM by projecting the four corners through CoordsConvert and building a
 * box from the results.
 */
using System;
using System.Linq;
using System.Windows;

namespace CommonLib.HelperCode
{
    public static class RectExtensions
    {
        /// <summary>
        /// For example, Rect(10, 20, 4, 6) gives (12, 23).
        /// </summary>
        public static Point GetCenter(this Rect rect) => new Point(rect.Left + (rect.Width / 2), rect.Top + (rect.Height / 2));

        /// <summary>
        /// Converts a Lat-Lon rectangle to a UTM rectangle respecting rotated rectangles
        /// </summary>
        public static Rect ConvertToUtm(this Rect rectLatLon, int utmZone, string utmNs, Point? rotationPoint = null, double rotation = 0)
        {
            // Each corner is first turned about rotationPoint by rotation through
            // SphericalCoordCalcs, unless no point is given or the angle is 0, and then projected
            // to the given zone.
            Point ToUtm(Point LLUnrotated) => CoordsConvert.ConvertLlToUtm(rotationPoint == null || rotation == 0 ? LLUnrotated : SphericalCoordCalcs.HaversineRotatePointAroundPoint(LLUnrotated, (Point)rotationPoint, rotation), utmZone, utmNs);

            var bl = ToUtm(rectLatLon.BottomLeft);
            var br = ToUtm(rectLatLon.BottomRight);
            var tl = ToUtm(rectLatLon.TopLeft);
            var tr = ToUtm(rectLatLon.TopRight);

            var points = new[] { bl, br, tl, tr };

            // Taking the minimum and maximum over all four corners gives an axis-aligned box
            // around a possibly rotated shape, so it does not matter which WPF corner is called
            // Top or Bottom.
            double left = points.Min(p => p.X);
            double right = points.Max(p => p.X);
            double bottom = points.Min(p => p.Y);
            double top = points.Max(p => p.Y);

            return new Rect(left, bottom, right - left, top - bottom);
        }

        public static Rect ConvertToLL(this Rect rectLatLon, int utmZone, string utmNs)
        {
            var bl = CoordsConvert.ConvertUtmToLl(new Point(rectLatLon.X, rectLatLon.Y), utmZone, utmNs);
            var br = CoordsConvert.ConvertUtmToLl(new Point(rectLatLon.X + rectLatLon.Width, rectLatLon.Y), utmZone, utmNs);
            var tl = CoordsConvert.ConvertUtmToLl(new Point(rectLatLon.X, rectLatLon.Y + rectLatLon.Height), utmZone, utmNs);
            var tr = CoordsConvert.ConvertUtmToLl(new Point(rectLatLon.X + rectLatLon.Width, rectLatLon.Y + rectLatLon.Height), utmZone, utmNs);

            var left = Math.Min(bl.X, tl.X);
            var right = Math.Max(br.X, tr.X);
            var bottom = Math.Min(bl.Y, br.Y);
            var top = Math.Max(tl.Y, tr.Y);
            return new Rect(left, bottom, right - left, top - bottom);
        }
    }
}
