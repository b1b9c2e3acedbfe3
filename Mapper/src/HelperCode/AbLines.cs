using System;
using System.Collections.Generic;
using System.Windows;

namespace Mapper.HelperCode
{
    /// <summary>
    /// Guidance lines parallel to an AB line, repeated at a fixed spacing across an area.
    /// </summary>
    public static class AbLines
    {
        /// <summary>
        /// The key holds the points A and B, the value the perpendicular spacing. One line passes
        /// through A and the others follow at whole multiples of the spacing on both sides; each
        /// is returned as its start and end point where it crosses the area. An empty area, a
        /// spacing that is not positive or A equal to B gives no lines.
        /// </summary>
        public static IEnumerable<List<Point>> GetAbLinesFromAbLinesDefinition(KeyValuePair<Point[], double> abDefinition, Rect areaReal)
        {
            var lines = new List<List<Point>>();
            var pointA = abDefinition.Key[0];
            var direction = abDefinition.Key[1] - pointA;
            double spacing = abDefinition.Value;
            if (areaReal.IsEmpty || !(spacing > 0) || direction.Length == 0)
            {
                return lines;
            }
            direction.Normalize();
            var normal = new Vector(-direction.Y, direction.X);

            // The corners give the range of perpendicular distances from the AB line that the
            // area covers.
            var corners = new[] { areaReal.TopLeft, areaReal.TopRight, areaReal.BottomRight, areaReal.BottomLeft };
            double minDistance = double.MaxValue, maxDistance = double.MinValue;
            foreach (var corner in corners)
            {
                double distance = Vector.Multiply(corner - pointA, normal);
                minDistance = Math.Min(minDistance, distance);
                maxDistance = Math.Max(maxDistance, distance);
            }

            for (var i = (long)Math.Ceiling(minDistance / spacing); i <= (long)Math.Floor(maxDistance / spacing); i++)
            {
                var line = clipLineToRect(pointA + normal * (i * spacing), direction, areaReal);
                if (line != null)
                {
                    lines.Add(line);
                }
            }
            return lines;
        }

        /// <summary>
        /// Clips the endless line through origin along direction to the rectangle; null when it
        /// misses.
        /// </summary>
        private static List<Point> clipLineToRect(Point origin, Vector direction, Rect rect)
        {
            double tMin = double.MinValue, tMax = double.MaxValue;
            if (!clipAxis(origin.X, direction.X, rect.Left, rect.Right, ref tMin, ref tMax)
                || !clipAxis(origin.Y, direction.Y, rect.Top, rect.Bottom, ref tMin, ref tMax))
            {
                return null;
            }
            return new List<Point> { origin + direction * tMin, origin + direction * tMax };
        }

        private static bool clipAxis(double start, double step, double min, double max, ref double tMin, ref double tMax)
        {
            if (step == 0)
            {
                return start >= min && start <= max;
            }
            double t1 = (min - start) / step;
            double t2 = (max - start) / step;
            tMin = Math.Max(tMin, Math.Min(t1, t2));
            tMax = Math.Min(tMax, Math.Max(t1, t2));
            return tMin <= tMax;
        }
    }
}
