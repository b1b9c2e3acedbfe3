// Stand-in for the Clipper v6 library (ClipperLib, Angus Johnson), written for this project:
// only the types and members the project calls. Offsetting is handed on to the served Clipper2 package.
using System.Collections.Generic;
using C2 = Clipper2Lib;

namespace ClipperLib
{
    public struct IntPoint
    {
        public long X;
        public long Y;

        public IntPoint(long X, long Y)
        {
            this.X = X;
            this.Y = Y;
        }

        // As in Clipper v6: the doubles are truncated to integers.
        public IntPoint(double x, double y)
        {
            X = (long)x;
            Y = (long)y;
        }
    }

    public enum JoinType { jtSquare, jtRound, jtMiter }

    public enum EndType { etClosedPolygon, etClosedLine, etOpenButt, etOpenSquare, etOpenRound }

    /// <summary>
    /// Empty in this stub: Clipper v6's Clipper class clips polygons through members such as
    /// AddPath, AddPaths and Execute, but this one has no members at all, so only ClipperOffset
    /// below does any geometry work.
    /// </summary>
    public class Clipper
    {
    }

    public class ClipperOffset
    {
        private readonly C2.ClipperOffset _offset;

        public ClipperOffset(double miterLimit = 2.0, double arcTolerance = 0.25)
        {
            _offset = new C2.ClipperOffset(miterLimit, arcTolerance);
        }

        public void AddPath(List<IntPoint> path, JoinType joinType, EndType endType)
        {
            var path64 = new C2.Path64(path.Count);
            foreach (var p in path)
                path64.Add(new C2.Point64(p.X, p.Y));
            _offset.AddPath(path64, ToJoinType(joinType), ToEndType(endType));
        }

        public void Execute(ref List<List<IntPoint>> solution, double delta)
        {
            solution.Clear();
            var paths = new C2.Paths64();
            _offset.Execute(delta, paths);
            foreach (var path in paths)
            {
                var result = new List<IntPoint>(path.Count);
                foreach (var p in path)
                    result.Add(new IntPoint(p.X, p.Y));
                solution.Add(result);
            }
        }

        private static C2.JoinType ToJoinType(JoinType joinType)
        {
            switch (joinType)
            {
                case JoinType.jtSquare: return C2.JoinType.Square;
                case JoinType.jtRound: return C2.JoinType.Round;
                default: return C2.JoinType.Miter;
            }
        }

        private static C2.EndType ToEndType(EndType endType)
        {
            switch (endType)
            {
                case EndType.etClosedPolygon: return C2.EndType.Polygon;
                case EndType.etClosedLine: return C2.EndType.Joined;
                case EndType.etOpenButt: return C2.EndType.Butt;
                case EndType.etOpenSquare: return C2.EndType.Square;
                default: return C2.EndType.Round;
            }
        }
    }
}
