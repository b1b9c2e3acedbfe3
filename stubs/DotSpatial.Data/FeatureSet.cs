// Stand-in for DotSpatial.Data FeatureSet / Shapefile (DotSpatial) written for this project: a set of
// features with an attribute table and a projection; shapefiles (.shp/.shx/.dbf/.prj) are read and
// written by handing on to NetTopologySuite.IO.Esri.Shapefile, reprojection to the DotSpatial.Projections
// stand-in.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using DotSpatial.Projections;
using DotSpatial.Topology;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;
using EsriShapefile = NetTopologySuite.IO.Esri.Shapefile;
using Nts = NetTopologySuite.Geometries;

namespace DotSpatial.Data
{
    public interface IFeatureSet : IDisposable
    {
        IFeatureList Features { get; }
        FeatureType FeatureType { get; }
        DataTable DataTable { get; }
        Extent Extent { get; }
        List<ShapeRange> ShapeIndices { get; }
        bool CanReproject { get; }
        void Reproject(ProjectionInfo targetProjection);
        void Close();
    }

    public class FeatureSet : IFeatureSet
    {
        private readonly FeatureList _features = new FeatureList();
        private List<ShapeRange> _shapeIndices;

        public FeatureSet()
        {
        }

        public FeatureSet(FeatureType featureType)
        {
            FeatureType = featureType;
        }

        public IFeatureList Features => _features;
        public FeatureType FeatureType { get; set; }
        public DataTable DataTable { get; } = new DataTable();
        public ProjectionInfo Projection { get; set; }
        public CoordinateType CoordinateType { get; set; }

        public bool CanReproject => Projection != null && Projection.IsValid;

        public List<ShapeRange> ShapeIndices => _shapeIndices ?? (_shapeIndices = _features.Select(f => f.ShapeIndex).ToList());

        public Extent Extent
        {
            get
            {
                var coordinates = _features.SelectMany(f => f.Coordinates).ToList();
                if (coordinates.Count == 0)
                    return new Extent();
                return new Extent
                {
                    MinX = coordinates.Min(c => c.X),
                    MinY = coordinates.Min(c => c.Y),
                    MaxX = coordinates.Max(c => c.X),
                    MaxY = coordinates.Max(c => c.Y)
                };
            }
        }

        /// <summary>
        /// This always reads the file as a shapefile, through ShapefileIo, whatever its extension.
        /// DotSpatial's FeatureSet.Open instead goes through its data manager, which opens any
        /// vector format that has a registered provider.
        /// </summary>
        public static IFeatureSet Open(string fileName) => Shapefile.OpenFile(fileName);

        public IFeature AddFeature(IBasicGeometry geometry)
        {
            var feature = new Feature(geometry) { RecordNumber = _features.Count + 1 };
            var row = DataTable.NewRow();
            DataTable.Rows.Add(row);
            feature.DataRow = row;
            _features.Add(feature);
            _shapeIndices?.Add(feature.ShapeIndex);
            return feature;
        }

        /// <summary>Reprojects every coordinate in place to the target projection, which then becomes the set's projection.</summary>
        public void Reproject(ProjectionInfo targetProjection)
        {
            var coordinates = _features.SelectMany(f => f.Coordinates).Distinct(ReferenceComparer.Instance).ToList();
            var xy = new double[coordinates.Count * 2];
            for (int i = 0; i < coordinates.Count; i++)
            {
                xy[i * 2] = coordinates[i].X;
                xy[i * 2 + 1] = coordinates[i].Y;
            }
            Projections.Reproject.ReprojectPoints(xy, null, Projection, targetProjection, 0, coordinates.Count);
            for (int i = 0; i < coordinates.Count; i++)
            {
                coordinates[i].X = xy[i * 2];
                coordinates[i].Y = xy[i * 2 + 1];
            }
            Projection = targetProjection;
        }

        public void SaveAs(string fileName, bool overwrite)
        {
            if (!overwrite && File.Exists(fileName))
                throw new IOException("The file '" + fileName + "' already exists.");
            ShapefileIo.Write(this, fileName);
        }

        public void Close()
        {
        }

        public void Dispose()
        {
            DataTable.Dispose();
        }

        private sealed class ReferenceComparer : IEqualityComparer<Coordinate>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(Coordinate a, Coordinate b) => ReferenceEquals(a, b);
            public int GetHashCode(Coordinate c) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(c);
        }
    }

    public class Shapefile : FeatureSet
    {
        public static Shapefile OpenFile(string fileName)
        {
            var shapefile = new Shapefile();
            ShapefileIo.Read(shapefile, fileName);
            return shapefile;
        }
    }

    /// <summary>Converts between the DotSpatial geometries and the NetTopologySuite shapefile reader and writer.</summary>
    internal static class ShapefileIo
    {
        private static readonly Nts.GeometryFactory Factory = new Nts.GeometryFactory();

        public static void Read(FeatureSet featureSet, string fileName)
        {
            var options = new ShapefileReaderOptions { GeometryBuilderMode = GeometryBuilderMode.IgnoreInvalidShapes };
            using (var reader = EsriShapefile.OpenRead(fileName, options))
            {
                featureSet.FeatureType = ToFeatureType(reader.ShapeType);
                featureSet.CoordinateType = HasZ(reader.ShapeType) ? CoordinateType.Z : HasM(reader.ShapeType) ? CoordinateType.M : CoordinateType.Regular;
                foreach (var field in reader.Fields)
                    featureSet.DataTable.Columns.Add(field.Name, ColumnType(field));
                var prjFile = Path.ChangeExtension(fileName, ".prj");
                featureSet.Projection = new ProjectionInfo();
                if (File.Exists(prjFile))
                {
                    // A .prj this build cannot read leaves the projection undefined (CanReproject false).
                    try
                    {
                        featureSet.Projection = ProjectionInfo.FromEsriString(File.ReadAllText(prjFile));
                    }
                    catch (Exception)
                    {
                    }
                }

                while (reader.Read(out var deleted))
                {
                    if (deleted || reader.Geometry == null || reader.Geometry.IsEmpty)
                        continue;
                    var feature = featureSet.AddFeature(FromNts(reader.Geometry));
                    for (int i = 0; i < reader.Fields.Count; i++)
                        feature.DataRow[i] = reader.Fields[i].Value ?? DBNull.Value;
                }
                featureSet.DataTable.AcceptChanges();
            }
        }

        public static void Write(FeatureSet featureSet, string fileName)
        {
            var options = new ShapefileWriterOptions(ToShapeType(featureSet.FeatureType, featureSet.CoordinateType));
            var names = new List<string>();
            foreach (DataColumn column in featureSet.DataTable.Columns)
            {
                // dBASE field names hold at most 10 characters.
                var name = column.ColumnName.Length > 10 ? column.ColumnName.Substring(0, 10) : column.ColumnName;
                names.Add(name);
                var type = column.DataType;
                if (type == typeof(string) || type == typeof(char) || type == typeof(Guid))
                    options.AddCharacterField(name, 254);
                else if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
                    options.AddNumericDoubleField(name);
                else if (type == typeof(byte) || type == typeof(short) || type == typeof(int) || type == typeof(ushort))
                    options.AddNumericInt32Field(name);
                else if (type == typeof(long) || type == typeof(uint))
                    options.AddNumericInt64Field(name);
                else if (type == typeof(bool))
                    options.AddLogicalField(name);
                else if (type == typeof(DateTime))
                    options.AddDateField(name);
                else
                    options.AddCharacterField(name, 254);
            }
            if (featureSet.Projection != null && featureSet.Projection.IsValid)
                options.Projection = featureSet.Projection.ToEsriString();

            using (var writer = EsriShapefile.OpenWrite(fileName, options))
            {
                foreach (var feature in featureSet.Features)
                {
                    writer.Geometry = ToNts(feature.BasicGeometry, featureSet.FeatureType);
                    for (int i = 0; i < names.Count; i++)
                    {
                        var value = feature.DataRow?[i];
                        writer.Fields[i].Value = value == null || value is DBNull ? null : FieldValue(writer.Fields[i], value);
                    }
                    writer.Write();
                }
            }
        }

        private static object FieldValue(DbfField field, object value)
        {
            switch (field)
            {
                case DbfCharacterField _: return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                case DbfNumericDoubleField _: return Convert.ToDouble(value);
                case DbfNumericInt32Field _: return Convert.ToInt32(value);
                case DbfNumericInt64Field _: return Convert.ToInt64(value);
                default: return value;
            }
        }

        private static Type ColumnType(DbfField field)
        {
            switch (field)
            {
                case DbfCharacterField _: return typeof(string);
                case DbfDateField _: return typeof(DateTime);
                case DbfLogicalField _: return typeof(bool);
                case DbfNumericInt32Field _: return typeof(int);
                case DbfNumericInt64Field _: return typeof(long);
                case DbfNumericDecimalField _: return typeof(decimal);
                default: return typeof(double);
            }
        }

        private static FeatureType ToFeatureType(ShapeType shapeType)
        {
            switch (shapeType)
            {
                case ShapeType.Point:
                case ShapeType.PointM:
                case ShapeType.PointZM:
                    return FeatureType.Point;
                case ShapeType.MultiPoint:
                case ShapeType.MultiPointM:
                case ShapeType.MultiPointZM:
                    return FeatureType.MultiPoint;
                case ShapeType.PolyLine:
                case ShapeType.PolyLineM:
                case ShapeType.PolyLineZM:
                    return FeatureType.Line;
                case ShapeType.Polygon:
                case ShapeType.PolygonM:
                case ShapeType.PolygonZM:
                    return FeatureType.Polygon;
                default:
                    return FeatureType.Unspecified;
            }
        }

        private static bool HasZ(ShapeType shapeType)
            => shapeType == ShapeType.PointZM || shapeType == ShapeType.MultiPointZM || shapeType == ShapeType.PolyLineZM || shapeType == ShapeType.PolygonZM;

        private static bool HasM(ShapeType shapeType)
            => shapeType == ShapeType.PointM || shapeType == ShapeType.MultiPointM || shapeType == ShapeType.PolyLineM || shapeType == ShapeType.PolygonM;

        private static ShapeType ToShapeType(FeatureType featureType, CoordinateType coordinateType)
        {
            bool z = coordinateType == CoordinateType.Z, m = coordinateType == CoordinateType.M;
            switch (featureType)
            {
                case FeatureType.Point: return z ? ShapeType.PointZM : m ? ShapeType.PointM : ShapeType.Point;
                case FeatureType.MultiPoint: return z ? ShapeType.MultiPointZM : m ? ShapeType.MultiPointM : ShapeType.MultiPoint;
                case FeatureType.Line: return z ? ShapeType.PolyLineZM : m ? ShapeType.PolyLineM : ShapeType.PolyLine;
                case FeatureType.Polygon: return z ? ShapeType.PolygonZM : m ? ShapeType.PolygonM : ShapeType.Polygon;
                default: throw new NotSupportedException("A feature set of type " + featureType + " cannot be saved as a shapefile.");
            }
        }

        private static IBasicGeometry FromNts(Nts.Geometry geometry)
        {
            switch (geometry)
            {
                case Nts.Point point:
                    return new Point(FromNts(point.CoordinateSequence, 0));
                case Nts.MultiPoint multiPoint:
                    return new MultiPoint(multiPoint.Geometries.Select(p => FromNts(((Nts.Point)p).CoordinateSequence, 0)));
                case Nts.LineString lineString:
                    return new LineString(FromNts(lineString.CoordinateSequence));
                case Nts.MultiLineString multiLineString:
                    var lines = multiLineString.Geometries.Select(g => new LineString(FromNts(((Nts.LineString)g).CoordinateSequence))).ToList();
                    return lines.Count == 1 ? (IBasicGeometry)lines[0] : new MultiLineString(lines);
                case Nts.Polygon polygon:
                    return FromNts(polygon);
                case Nts.MultiPolygon multiPolygon:
                    var polygons = multiPolygon.Geometries.Select(g => FromNts((Nts.Polygon)g)).ToArray();
                    return polygons.Length == 1 ? (IBasicGeometry)polygons[0] : new MultiPolygon(polygons);
                default:
                    throw new NotSupportedException("The shape " + geometry.GeometryType + " is not supported.");
            }
        }

        // Shapefile rings: the shell runs clockwise and holes counter-clockwise.
        private static Polygon FromNts(Nts.Polygon polygon)
        {
            var shell = new LinearRing(Oriented(polygon.Shell, true));
            var holes = polygon.Holes.Select(h => new LinearRing(Oriented(h, false))).ToArray();
            return new Polygon(shell, holes);
        }

        private static List<Coordinate> Oriented(Nts.LinearRing ring, bool clockwise)
        {
            var coordinates = FromNts(ring.CoordinateSequence);
            if (ring.NumPoints > 2 && NetTopologySuite.Algorithm.Orientation.IsCCW(ring.CoordinateSequence) == clockwise)
                coordinates.Reverse();
            return coordinates;
        }

        private static List<Coordinate> FromNts(Nts.CoordinateSequence sequence)
        {
            var coordinates = new List<Coordinate>(sequence.Count);
            for (int i = 0; i < sequence.Count; i++)
                coordinates.Add(FromNts(sequence, i));
            return coordinates;
        }

        private static Coordinate FromNts(Nts.CoordinateSequence sequence, int index)
        {
            return new Coordinate(sequence.GetX(index), sequence.GetY(index), sequence.HasZ ? sequence.GetZ(index) : double.NaN)
            {
                M = sequence.HasM ? sequence.GetM(index) : double.NaN
            };
        }

        private static Nts.Geometry ToNts(IBasicGeometry geometry, FeatureType featureType)
        {
            switch (featureType)
            {
                case FeatureType.Point:
                case FeatureType.MultiPoint:
                    var points = geometry.Coordinates.Select(c => Factory.CreatePoint(ToNts(c))).ToArray();
                    return featureType == FeatureType.Point && points.Length == 1 ? (Nts.Geometry)points[0] : Factory.CreateMultiPoint(points);
                case FeatureType.Line:
                    return Factory.CreateMultiLineString(new ShapeRange(geometry, 0).Parts
                        .Select(p => Factory.CreateLineString(PartCoordinates(geometry, p))).ToArray());
                case FeatureType.Polygon:
                    return Factory.CreateMultiPolygon(Polygons(geometry).Select(p => Factory.CreatePolygon(
                        Ring(p.Shell), p.Holes.Select(Ring).ToArray())).ToArray());
                default:
                    throw new NotSupportedException("A feature set of type " + featureType + " cannot be saved as a shapefile.");
            }
        }

        private static Nts.LinearRing Ring(LinearRing ring)
        {
            var coordinates = ring.Coordinates.Select(ToNts).ToList();
            if (!coordinates[0].Equals2D(coordinates[coordinates.Count - 1]))
                coordinates.Add(coordinates[0].Copy());
            return Factory.CreateLinearRing(coordinates.ToArray());
        }

        private static Nts.Coordinate[] PartCoordinates(IBasicGeometry geometry, PartRange part)
            => geometry.Coordinates.Skip(part.PartOffset).Take(part.NumVertices).Select(ToNts).ToArray();

        private static IEnumerable<Polygon> Polygons(IBasicGeometry geometry)
        {
            switch (geometry)
            {
                case Polygon polygon:
                    return new[] { polygon };
                case MultiPolygon multiPolygon:
                    return multiPolygon.Geometries.SelectMany(Polygons);
                default:
                    throw new NotSupportedException("A " + geometry.GeometryType + " cannot be saved in a polygon shapefile.");
            }
        }

        private static Nts.Coordinate ToNts(Coordinate c)
        {
            if (double.IsNaN(c.M))
                return double.IsNaN(c.Z) ? new Nts.Coordinate(c.X, c.Y) : new Nts.CoordinateZ(c.X, c.Y, c.Z);
            return new Nts.CoordinateZM(c.X, c.Y, double.IsNaN(c.Z) ? 0 : c.Z, c.M);
        }
    }
}
