// Stand-in for DotSpatial.Data (DotSpatial) written for this project: features, their shape index
// ranges and vertices, as the project reads them.
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DotSpatial.Topology;

namespace DotSpatial.Data
{
    public enum CoordinateType
    {
        Regular,
        M,
        Z
    }

    public struct Vertex
    {
        public double X;
        public double Y;

        public Vertex(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class Extent
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
    }

    /// <summary>One part (ring or line) of a shape; enumerates the part's current vertices.</summary>
    public class PartRange : IEnumerable<Vertex>
    {
        private readonly IList<Coordinate> _coordinates;

        internal PartRange(IList<Coordinate> coordinates, int partOffset)
        {
            _coordinates = coordinates;
            PartOffset = partOffset;
        }

        /// <summary>The index of the part's first vertex within its shape.</summary>
        public int PartOffset { get; }

        public int NumVertices => _coordinates.Count;

        public IEnumerator<Vertex> GetEnumerator() => _coordinates.Select(c => new Vertex(c.X, c.Y)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The parts of one shape (record) of a feature set.</summary>
    public class ShapeRange
    {
        internal ShapeRange(IBasicGeometry geometry, int recordNumber)
        {
            RecordNumber = recordNumber;
            Parts = new List<PartRange>();
            int offset = 0;
            foreach (var part in PartsOf(geometry))
            {
                Parts.Add(new PartRange(part, offset));
                offset += part.Count;
            }
        }

        /// <summary>The one-based record number of the shape in its file.</summary>
        public int RecordNumber { get; }

        public List<PartRange> Parts { get; }

        private static IEnumerable<IList<Coordinate>> PartsOf(IBasicGeometry geometry)
        {
            switch (geometry)
            {
                case Polygon polygon:
                    yield return polygon.Shell.Coordinates;
                    foreach (var hole in polygon.Holes)
                        yield return hole.Coordinates;
                    break;
                case MultiPoint multiPoint:
                    yield return multiPoint.Coordinates;
                    break;
                case BasicGeometryCollection collection:
                    foreach (var item in collection.Geometries)
                        foreach (var part in PartsOf(item))
                            yield return part;
                    break;
                default:
                    yield return geometry.Coordinates;
                    break;
            }
        }
    }

    public interface IFeature
    {
        IBasicGeometry BasicGeometry { get; }
        IList<Coordinate> Coordinates { get; }
        DataRow DataRow { get; set; }
        ShapeRange ShapeIndex { get; }
    }

    public class Feature : IFeature
    {
        private ShapeRange _shapeIndex;

        public Feature(IBasicGeometry geometry)
        {
            BasicGeometry = geometry;
        }

        internal int RecordNumber { get; set; }

        public IBasicGeometry BasicGeometry { get; }

        public IList<Coordinate> Coordinates => BasicGeometry.Coordinates;

        public DataRow DataRow { get; set; }

        public ShapeRange ShapeIndex => _shapeIndex ?? (_shapeIndex = new ShapeRange(BasicGeometry, RecordNumber));
    }

    public interface IFeatureList : IList<IFeature>
    {
    }

    public class FeatureList : List<IFeature>, IFeatureList
    {
    }
}
