using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace CommonLib
{
    /// <summary>
    /// Polygon clean-up and offsetting on integer boundary points, handed on to Clipper2.
    /// </summary>
    public static class EditBoundaryMath
    {
        /// <summary>
        /// Splits a self-intersecting polygon into simple polygons (outer rings and holes).
        /// </summary>
        public static List<List<IntBoundaryPoint>> SimplifyPolygon(List<IntBoundaryPoint> poly, PolyFillType fillType = PolyFillType.pftEvenOdd)
        {
            var result = Clipper.Union(new Paths64 { toPath64(poly) }, toFillRule(fillType));
            return fromPaths64(result);
        }

        /// <summary>
        /// Grows (positive delta) or shrinks (negative delta) closed polygons; holes do the
        /// opposite. miterLimit caps mitred corners at that many times delta.
        /// </summary>
        public static List<List<IntBoundaryPoint>> OffsetPolygons(List<List<IntBoundaryPoint>> polys, double delta, JoinBoundaryType jointype, double miterLimit = 2)
        {
            var offset = new ClipperOffset(miterLimit);
            offset.AddPaths(new Paths64(polys.Select(toPath64)), toJoinType(jointype), EndType.Polygon);
            var result = new Paths64();
            offset.Execute(delta, result);
            return fromPaths64(result);
        }

        private static Path64 toPath64(List<IntBoundaryPoint> points)
        {
            return new Path64(points.Select(p => new Point64(p.X, p.Y)));
        }

        private static List<List<IntBoundaryPoint>> fromPaths64(Paths64 paths)
        {
            return paths.Select(path => path.Select(p => new IntBoundaryPoint(p.X, p.Y)).ToList()).ToList();
        }

        private static FillRule toFillRule(PolyFillType fillType)
        {
            switch (fillType)
            {
                case PolyFillType.pftNonZero: return FillRule.NonZero;
                case PolyFillType.pftPositive: return FillRule.Positive;
                case PolyFillType.pftNegative: return FillRule.Negative;
                default: return FillRule.EvenOdd;
            }
        }

        private static JoinType toJoinType(JoinBoundaryType joinType)
        {
            switch (joinType)
            {
                case JoinBoundaryType.jtSquare: return JoinType.Square;
                case JoinBoundaryType.jtRound: return JoinType.Round;
                default: return JoinType.Miter;
            }
        }
    }
}
