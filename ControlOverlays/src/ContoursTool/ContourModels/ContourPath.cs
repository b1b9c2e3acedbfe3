/*
 * Records an ordered run of 3D points together with a parallel list of their X/Y projections and a
 * running min/max box on each axis. Add and RemoveAt keep both lists at the same indices and keep
 * the box current, so callers that change Path or Path2D directly bypass both rules.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;

namespace ControlOverlays.ContoursTool.ContourModels
{

    public class ContourPath
    {
        readonly List<Point> _path2D;

        /// <summary>
        /// A path always starts with one point, so every bound begins equal to that point's
        /// coordinate.
        /// </summary>
        public ContourPath(XYZPoint initialPoint)
        {
            Path = new List<XYZPoint> { initialPoint };
            _path2D = new List<Point> { new Point(initialPoint.X, initialPoint.Y) };
            MinX = initialPoint.X;
            MaxX = initialPoint.X;
            MinY = initialPoint.Y;
            MaxY = initialPoint.Y;
            MinZ = initialPoint.Z;
            MaxZ = initialPoint.Z;
        }

        public List<XYZPoint> Path { get; }

        public List<Point> Path2D => _path2D;

        public int Count => Path.Count;

        public void Add(XYZPoint point)
        {
            Path.Add(point);
            Path2D.Add(new Point(point.X, point.Y));
            // Appending can only widen the box, so each axis is compared with its current extreme
            // rather than rescanned.
            if (point.X > MaxX) MaxX = point.X;
            if (point.Y > MaxY) MaxY = point.Y;
            if (point.Z > MaxZ) MaxZ = point.Z;
            if (point.X < MinX) MinX = point.X;
            if (point.Y < MinY) MinY = point.Y;
            if (point.Z < MinZ) MinZ = point.Z;
        }

        public void RemoveAt(int index)
        {
            var removePoint = Path[index];
            Path.RemoveAt(index);
            Path2D.RemoveAt(index);

            // A bound is rescanned only when the removed point sat on it; removing X 5 from X
            // values 2, 5, 5 rescans and keeps MaxX at 5. Removing the last point leaves Path
            // empty, and Min then throws InvalidOperationException.
            if (removePoint.X == MinX)
                MinX = Path.Min(p => p.X);
            if (removePoint.X == MaxX)
                MaxX = Path.Max(p => p.X);

            if (removePoint.Y == MinY)
                MinY = Path.Min(p => p.Y);
            if (removePoint.Y == MaxY)
                MaxY = Path.Max(p => p.Y);

            if (removePoint.Z == MinZ)
                MinZ = Path.Min(p => p.Z);
            if (removePoint.Z == MaxZ)
                MaxZ = Path.Max(p => p.Z);
        }

        public double MinX { get; private set; }
        public double MaxX { get; private set; }
        public double MinY { get; private set; }
        public double MaxY { get; private set; }


        public double MinZ { get; private set; }
        public double MaxZ { get; private set; }
    }
}
