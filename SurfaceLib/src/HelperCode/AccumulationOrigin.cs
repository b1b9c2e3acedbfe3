using System.Collections.Generic;
using System.Windows;

namespace SurfaceLib.HelperCode
{
    /// <summary>
    /// A path (map units, in the direction water runs along it) that flow is forced to follow,
    /// with the tag of whatever owns it. AccumulatedFlow.AccumulateWithForcedFlowPaths fills in
    /// the area gathered along it.
    /// </summary>
    public class AccumulationOrigin<T>
    {
        public AccumulationOrigin(T tag, bool isLeft, List<Point> path)
        {
            Tag = tag;
            IsLeft = isLeft;
            Path = path;
        }

        public T Tag { get; }

        public bool IsLeft { get; }

        public List<Point> Path { get; }

        public LinePositionAccumulation<T> AccumulatedAreas { get; internal set; }
    }
}
