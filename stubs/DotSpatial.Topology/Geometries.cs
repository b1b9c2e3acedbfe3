// Stand-in for DotSpatial.Topology (DotSpatial) written for this project: the coordinate and geometry
// classes (point, line string, linear ring, polygon and their multi forms) with the members the project
// uses; shapefile reading and writing of them is in the DotSpatial.Data stand-in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DotSpatial.Topology
{
    public enum FeatureType
    {
        Unspecified,
        Point,
        Line,
        Polygon,
        MultiPoint
    }

    public class Coordinate
    {
        public Coordinate()
        {
        }

        public Coordinate(double x, double y)
        {
            X = x;
            Y = y;
        }

        public Coordinate(double x, double y, double z)
            : this(x, y)
        {
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; } = double.NaN;
        public double M { get; set; } = double.NaN;

        // As in DotSpatial, coordinates are equal when X and Y are.
        public override bool Equals(object obj) => obj is Coordinate other && other.X == X && other.Y == Y;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31);
        public static bool operator ==(Coordinate a, Coordinate b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Coordinate a, Coordinate b) => !(a == b);
    }

    public interface IBasicGeometry
    {
        string GeometryType { get; }
        IList<Coordinate> Coordinates { get; }
        int NumGeometries { get; }
        IBasicGeometry GetBasicGeometryN(int index);
    }

    public interface IGeometry : IBasicGeometry
    {
        Coordinate Coordinate { get; }
    }

    /// <summary>
    /// Only geometry type, coordinates and part access are given here; DotSpatial's geometries also
    /// carry envelopes, areas, lengths and spatial predicates, which are absent in this stub.
    /// </summary>
    public abstract class BasicGeometry : IGeometry
    {
        public abstract string GeometryType { get; }
        public abstract IList<Coordinate> Coordinates { get; }
        public virtual int NumGeometries => 1;
        public virtual IBasicGeometry GetBasicGeometryN(int index) => this;

        /// <summary>The first coordinate, or null for an empty geometry.</summary>
        public Coordinate Coordinate => Coordinates.FirstOrDefault();
    }

    public class Point : BasicGeometry
    {
        public Point(Coordinate coordinate)
        {
            Coordinate = coordinate;
        }

        public Point(double x, double y)
            : this(new Coordinate(x, y))
        {
        }

        public Point(double x, double y, double z)
            : this(new Coordinate(x, y, z))
        {
        }

        public new Coordinate Coordinate { get; }
        public double X => Coordinate.X;
        public double Y => Coordinate.Y;
        public double Z => Coordinate.Z;
        public double M => Coordinate.M;
        public override string GeometryType => "Point";
        public override IList<Coordinate> Coordinates => new[] { Coordinate };
    }

    public class LineString : BasicGeometry
    {
        private readonly List<Coordinate> _coordinates;

        public LineString(IEnumerable<Coordinate> coordinates)
        {
            _coordinates = coordinates.ToList();
        }

        public override string GeometryType => "LineString";
        public override IList<Coordinate> Coordinates => _coordinates;
        public int Count => _coordinates.Count;
        public Coordinate this[int index] => _coordinates[index];
    }

    public class LinearRing : LineString
    {
        public LinearRing(IEnumerable<Coordinate> coordinates)
            : base(coordinates)
        {
        }

        public override string GeometryType => "LinearRing";
    }

    public class Polygon : BasicGeometry
    {
        public Polygon(IEnumerable<Coordinate> shell)
            : this(new LinearRing(shell), null)
        {
        }

        public Polygon(LinearRing shell, LinearRing[] holes)
        {
            Shell = shell;
            Holes = holes ?? new LinearRing[0];
        }

        public LinearRing Shell { get; set; }
        public LinearRing[] Holes { get; set; }
        public override string GeometryType => "Polygon";

        public override IList<Coordinate> Coordinates
            => Shell.Coordinates.Concat(Holes.SelectMany(h => h.Coordinates)).ToList();

        /// <summary>The area-weighted centre of the polygon (shell less holes); null when the area is zero.</summary>
        public Point Centroid
        {
            get
            {
                double area = 0, cx = 0, cy = 0;
                foreach (var ring in new[] { Shell }.Concat(Holes))
                {
                    var c = ring.Coordinates;
                    double ringArea = 0, rx = 0, ry = 0;
                    for (int i = 0; i < c.Count; i++)
                    {
                        var p = c[i];
                        var q = c[(i + 1) % c.Count];
                        var cross = p.X * q.Y - q.X * p.Y;
                        ringArea += cross;
                        rx += (p.X + q.X) * cross;
                        ry += (p.Y + q.Y) * cross;
                    }
                    // Holes take away from the shell whatever their winding.
                    var sign = ring == Shell ? Math.Sign(ringArea) : -Math.Sign(ringArea);
                    area += sign * ringArea;
                    cx += sign * rx;
                    cy += sign * ry;
                }
                if (area == 0)
                    return null;
                return new Point(cx / (3 * area), cy / (3 * area));
            }
        }
    }

    public abstract class BasicGeometryCollection : BasicGeometry
    {
        protected BasicGeometryCollection(IEnumerable<BasicGeometry> geometries)
        {
            Geometries = geometries.ToArray();
        }

        public BasicGeometry[] Geometries { get; }
        public override int NumGeometries => Geometries.Length;
        public override IBasicGeometry GetBasicGeometryN(int index) => Geometries[index];
        public override IList<Coordinate> Coordinates => Geometries.SelectMany(g => g.Coordinates).ToList();
    }

    public class MultiPoint : BasicGeometryCollection
    {
        public MultiPoint(IEnumerable<Coordinate> coordinates)
            : base(coordinates.Select(c => new Point(c)))
        {
        }

        public override string GeometryType => "MultiPoint";
    }

    public class MultiLineString : BasicGeometryCollection
    {
        public MultiLineString(IEnumerable<LineString> lineStrings)
            : base(lineStrings)
        {
        }

        public override string GeometryType => "MultiLineString";
    }

    public class MultiPolygon : BasicGeometryCollection
    {
        public MultiPolygon(Polygon[] polygons)
            : base(polygons)
        {
        }

        public override string GeometryType => "MultiPolygon";
    }
}
