// Stand-in for EGIS.ShapeFileLib (Easy GIS .NET) written for this project: reads a shapefile's records
// as point arrays and its dBASE table as text fields, handing on to NetTopologySuite.IO.Esri.Shapefile.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using Esri = NetTopologySuite.IO.Esri;
using Nts = NetTopologySuite.Geometries;

namespace EGIS.ShapeFileLib
{
    /// <summary>The shape type codes of the shapefile format.</summary>
    public enum ShapeType
    {
        NullShape = 0,
        Point = 1,
        PolyLine = 3,
        Polygon = 5,
        MultiPoint = 8,
        PointZ = 11,
        PolyLineZ = 13,
        PolygonZ = 15,
        MultiPointZ = 18,
        PointM = 21,
        PolyLineM = 23,
        PolygonM = 25,
        MultiPointM = 28,
        MultiPatch = 31
    }

    public struct PointD
    {
        public double X;
        public double Y;

        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class ShapeFile : IDisposable
    {
        private readonly List<ReadOnlyCollection<PointD[]>> _records = new List<ReadOnlyCollection<PointD[]>>();

        public ShapeFile(string shapeFilePath)
        {
            using (var reader = Esri.Shapefile.OpenRead(shapeFilePath))
            {
                ShapeType = (ShapeType)(int)reader.ShapeType;
                while (reader.Read(out _))
                    _records.Add(new ReadOnlyCollection<PointD[]>(Parts(reader.Geometry).ToList()));
            }
            RenderSettings = new RenderSettings { DbfReader = new DbfReader(System.IO.Path.ChangeExtension(shapeFilePath, ".dbf")) };
        }

        public ShapeType ShapeType { get; }

        public RenderSettings RenderSettings { get; }

        public ShapeFileEnumerator GetShapeFileEnumerator() => new ShapeFileEnumerator(_records);

        public void Dispose()
        {
            RenderSettings.DbfReader.Dispose();
        }

        private static IEnumerable<PointD[]> Parts(Nts.Geometry geometry)
        {
            if (geometry == null || geometry.IsEmpty)
                yield break;
            switch (geometry)
            {
                case Nts.Point _:
                case Nts.MultiPoint _:
                    yield return geometry.Coordinates.Select(c => new PointD(c.X, c.Y)).ToArray();
                    break;
                case Nts.Polygon polygon:
                    yield return polygon.Shell.Coordinates.Select(c => new PointD(c.X, c.Y)).ToArray();
                    foreach (var hole in polygon.Holes)
                        yield return hole.Coordinates.Select(c => new PointD(c.X, c.Y)).ToArray();
                    break;
                case Nts.GeometryCollection collection:
                    foreach (var item in collection.Geometries)
                        foreach (var part in Parts(item))
                            yield return part;
                    break;
                default:
                    yield return geometry.Coordinates.Select(c => new PointD(c.X, c.Y)).ToArray();
                    break;
            }
        }
    }

    public class RenderSettings
    {
        public DbfReader DbfReader { get; internal set; }
    }

    /// <summary>Enumerates the records of a shapefile; each record is its parts as point arrays.</summary>
    public class ShapeFileEnumerator : IEnumerator<ReadOnlyCollection<PointD[]>>
    {
        private readonly List<ReadOnlyCollection<PointD[]>> _records;
        private int _index = -1;

        internal ShapeFileEnumerator(List<ReadOnlyCollection<PointD[]>> records)
        {
            _records = records;
        }

        public ReadOnlyCollection<PointD[]> Current => _records[_index];

        object IEnumerator.Current => Current;

        public bool MoveNext() => ++_index < _records.Count;

        public void Reset() => _index = -1;

        public void Dispose()
        {
        }
    }

    public class DbfFieldDesc
    {
        public string FieldName { get; internal set; }
    }

    public class DbfFileHeader
    {
        private readonly DbfFieldDesc[] _fields;

        internal DbfFileHeader(DbfFieldDesc[] fields)
        {
            _fields = fields;
        }

        public DbfFieldDesc[] GetFieldDescriptions() => _fields;
    }

    /// <summary>Reads a dBASE (.dbf) table; each record's fields are given as text.</summary>
    public class DbfReader : IDisposable
    {
        private readonly List<string[]> _records = new List<string[]>();

        public DbfReader(string filePath)
        {
            using (var reader = new Esri.Dbf.DbfReader(filePath))
            {
                DbfRecordHeader = new DbfFileHeader(reader.Fields.Select(f => new DbfFieldDesc { FieldName = f.Name }).ToArray());
                while (reader.Read(out _))
                    _records.Add(reader.Fields.Select(Text).ToArray());
            }
        }

        public DbfFileHeader DbfRecordHeader { get; }

        public string[] GetFields(int recordNumber) => (string[])_records[recordNumber].Clone();

        public void Dispose()
        {
        }

        /// <summary>
        /// Text is rebuilt from the parsed value rather than taken from the stored characters. A
        /// number loses the blank padding of its fixed-width dBASE field and is written in
        /// invariant culture. A date becomes yyyyMMdd, a logical becomes T or F, and a null value
        /// gives an empty string.
        /// </summary>
        private static string Text(DbfField field)
        {
            switch (field.Value)
            {
                case null: return string.Empty;
                case DateTime date: return date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                case bool logical: return logical ? "T" : "F";
                case IFormattable number: return number.ToString(null, CultureInfo.InvariantCulture);
                default: return field.Value.ToString();
            }
        }
    }
}
