/*
 * Grows or shrinks closed polygons with Clipper's ClipperOffset. Points are scaled to integers
 * because Clipper works on IntPoint, and they are scaled back on return.
 */
using ClipperLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CommonLib.HelperCode
{
    public static class PolygonUtils
    {
        public static List<Point> OffsetPolygon(IEnumerable<Point> polygon, double distance, JoinType joinType = JoinType.jtRound)
        {
            return OffsetPolygon(new IEnumerable<Point>[] { polygon }, distance, joinType)[0];
        }
        public static List<List<Point>> OffsetPolygon(IEnumerable<IEnumerable<Point>> polygon, 
				double distance, JoinType joinType = JoinType.jtRound)
        {
            // Scaling by 10000 keeps about four decimal places, e.g. 1.5 becomes 15000. The
            // distance is scaled the same way so that it matches.
            double doubleMultiplier = 10000;
            // The miter limit is 2 and the arc tolerance is 0.25 in scaled units, i.e. 0.000025 in
            // caller units.
            ClipperOffset clipperOffset = new ClipperOffset(2.0, 0.25);
            foreach (var poly in polygon)
            {
                var intPolygon = poly.Select(p => new IntPoint(p.X * doubleMultiplier, p.Y * doubleMultiplier)).ToList();
                clipperOffset.AddPath(intPolygon, joinType, EndType.etClosedPolygon);
            }
            var solution = new List<List<IntPoint>>();
            // A positive distance expands the polygons and a negative one shrinks them.
            clipperOffset.Execute(ref solution, distance * doubleMultiplier);
            return solution.Select(path => path.Select(p => new Point(p.X / doubleMultiplier, p.Y / doubleMultiplier)).ToList()).ToList();
        }
    }
}
