using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// The catchment area gathered along a path: X is the distance from the path's start, Y the
    /// area draining past that point, in ascending distance.
    /// </summary>
    public class LinePositionAccumulation<T>
    {
        private readonly List<Point> _areaByDistance;

        public LinePositionAccumulation(T tag, double length, List<Point> areaByDistance)
        {
            Tag = tag;
            Length = length;
            _areaByDistance = areaByDistance;
        }

        public T Tag { get; }

        public double Length { get; }

        /// <summary>
        /// Area at a distance along the path, interpolated between cells; before the first cell
        /// or past the last one it is the end value, 0 with no cells.
        /// </summary>
        public double GetAreaAt(double distance)
        {
            if (_areaByDistance.Count == 0)
            {
                return 0;
            }
            int segmentIndex = 0;
            return PolyLineUtils.InterpolateForY(_areaByDistance, distance, ref segmentIndex);
        }

        /// <summary>
        /// The areas against a signed distance, in ascending order of it. reverse measures the
        /// distance from the path's end; forward lays the path along negative distances (the left
        /// of a line walked out from 0), otherwise along positive ones; displacement is added.
        /// </summary>
        public List<Point> ToList(bool forward, double displacement, bool reverse)
        {
            return _areaByDistance
                .Select(p =>
                {
                    var distance = reverse ? Length - p.X : p.X;
                    return new Point((forward ? -distance : distance) + displacement, p.Y);
                })
                .OrderBy(p => p.X)
                .ToList();
        }
    }
}
