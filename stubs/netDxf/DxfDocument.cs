// Stand-in for netDxf (the DXF library by Daniel Carvajal) written for this project: DxfDocument with
// real ASCII DXF reading (LAYER table; LINE, LWPOLYLINE, POLYLINE/VERTEX/SEQEND as 3D polyline, 2D
// polyline or polyface mesh, CIRCLE, ARC, POINT, TEXT, 3DFACE) and writing (AutoCAD R12 ASCII DXF with
// comments, LTYPE and LAYER tables; POINT, TEXT, 3D POLYLINE and 3DFACE entities). Entity coordinates
// are taken as written: object coordinate systems (extrusion 210/220/230) are not transformed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using netDxf.Entities;
using netDxf.Tables;

namespace netDxf
{
    public class DxfDocument
    {
        readonly List<EntityObject> _entities = new List<EntityObject>();
        readonly Dictionary<string, Layer> _layers = new Dictionary<string, Layer>(StringComparer.OrdinalIgnoreCase);

        public List<string> Comments { get; } = new List<string>();

        public IEnumerable<Line> Lines => _entities.OfType<Line>();
        public IEnumerable<LwPolyline> LwPolylines => _entities.OfType<LwPolyline>();
        public IEnumerable<Polyline> Polylines => _entities.OfType<Polyline>();
        public IEnumerable<PolyfaceMesh> PolyfaceMeshes => _entities.OfType<PolyfaceMesh>();
        public IEnumerable<Circle> Circles => _entities.OfType<Circle>();
        public IEnumerable<Arc> Arcs => _entities.OfType<Arc>();
        public IEnumerable<Point> Points => _entities.OfType<Point>();
        public IEnumerable<Text> Texts => _entities.OfType<Text>();
        public IEnumerable<Face3d> Faces3d => _entities.OfType<Face3d>();

        public void AddEntity(EntityObject entity)
        {
            _entities.Add(entity);
        }

        #region reading

        public static DxfDocument Load(string file)
        {
            var lines = File.ReadAllLines(file);
            // This stub refuses binary DXF with NotSupportedException, unlike netDxf, which reads
            // binary DXF files. Any other file whose lines don't pair into integer group codes
            // fails below with FormatException.
            if (lines.Length > 0 && lines[0].StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
                throw new NotSupportedException("Binary DXF files cannot be read; save the drawing as ASCII DXF.");

            var pairs = new List<KeyValuePair<int, string>>(lines.Length / 2);
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                    throw new FormatException($"Invalid DXF group code '{lines[i]}' at line {i + 1} of {file}.");
                pairs.Add(new KeyValuePair<int, string>(code, lines[i + 1]));
            }

            var doc = new DxfDocument();
            string section = null;
            int index = 0;
            while (index < pairs.Count)
            {
                var pair = pairs[index];
                if (pair.Key != 0)
                {
                    index++;
                    continue;
                }
                string name = pair.Value.Trim();
                if (name == "SECTION")
                {
                    section = index + 1 < pairs.Count && pairs[index + 1].Key == 2 ? pairs[index + 1].Value.Trim() : null;
                    index += 2;
                }
                else if (name == "ENDSEC" || name == "EOF")
                {
                    section = null;
                    index++;
                }
                else if (section == "TABLES" && name == "LAYER")
                {
                    var data = readObject(pairs, ref index);
                    var layer = doc.getLayer(text(data, 2, "0"));
                    int color = integer(data, 62, 7);
                    layer.IsVisible = color >= 0;
                    layer.Color = readColor(data, Math.Abs(color));
                    layer.Handle = text(data, 5, null);
                }
                else if (section == "ENTITIES")
                {
                    doc.readEntity(name, pairs, ref index);
                }
                else
                {
                    index++;
                }
            }
            return doc;
        }

        void readEntity(string type, List<KeyValuePair<int, string>> pairs, ref int index)
        {
            var data = readObject(pairs, ref index);
            EntityObject entity = null;
            switch (type)
            {
                case "LINE":
                    entity = new Line { StartPoint = vector(data, 10), EndPoint = vector(data, 11) };
                    break;
                case "POINT":
                    var p = vector(data, 10);
                    entity = new Point(p.X, p.Y, p.Z);
                    break;
                case "CIRCLE":
                    entity = new Circle { Center = vector(data, 10), Radius = number(data, 40) };
                    break;
                case "ARC":
                    entity = new Arc { Center = vector(data, 10), Radius = number(data, 40), StartAngle = number(data, 50), EndAngle = number(data, 51) };
                    break;
                case "3DFACE":
                    entity = new Face3d(vector(data, 10), vector(data, 11), vector(data, 12), vector(data, 13));
                    break;
                case "TEXT":
                    int horizontal = integer(data, 72, 0), vertical = integer(data, 73, 0);
                    bool aligned = (horizontal != 0 || vertical != 0) && data.Any(d => d.Key == 11);
                    entity = new Text(text(data, 1, string.Empty), vector(data, aligned ? 11 : 10), number(data, 40))
                    {
                        Rotation = number(data, 50),
                        Alignment = horizontal == 1 && vertical == 1 ? TextAlignment.BottomCenter : TextAlignment.BaselineLeft
                    };
                    break;
                case "LWPOLYLINE":
                    var lw = new LwPolyline { IsClosed = (integer(data, 70, 0) & 1) != 0 };
                    foreach (var d in data)
                    {
                        if (d.Key == 10)
                            lw.Vertexes.Add(new LwPolylineVertex(parse(d.Value), 0));
                        else if (d.Key == 20 && lw.Vertexes.Count > 0)
                            lw.Vertexes[lw.Vertexes.Count - 1].Position = new Vector2(lw.Vertexes[lw.Vertexes.Count - 1].Position.X, parse(d.Value));
                        else if (d.Key == 42 && lw.Vertexes.Count > 0)
                            lw.Vertexes[lw.Vertexes.Count - 1].Bulge = parse(d.Value);
                    }
                    entity = lw;
                    break;
                case "POLYLINE":
                    var vertexes = new List<List<KeyValuePair<int, string>>>();
                    while (index < pairs.Count && pairs[index].Key == 0 && pairs[index].Value.Trim() == "VERTEX")
                        vertexes.Add(readObject(pairs, ref index));
                    if (index < pairs.Count && pairs[index].Key == 0 && pairs[index].Value.Trim() == "SEQEND")
                        readObject(pairs, ref index);
                    entity = buildPolyline(integer(data, 70, 0), number(data, 30), vertexes);
                    break;
            }
            if (entity == null)
                return;

            entity.Layer = getLayer(text(data, 8, "0"));
            int colorIndex = integer(data, 62, 256);
            entity.Color = readColor(data, colorIndex);
            entity.IsVisible = integer(data, 60, 0) == 0;
            entity.Handle = text(data, 5, null);
            _entities.Add(entity);
        }

        static EntityObject buildPolyline(int flags, double elevation, List<List<KeyValuePair<int, string>>> vertexes)
        {
            bool closed = (flags & 1) != 0;
            if ((flags & 64) != 0)
            {
                // Polyface mesh: vertex records carry flags 128 + 64, face records 128 alone with
                // their 1-based vertex indexes in groups 71 to 74.
                var positions = new List<PolyfaceMeshVertex>();
                var faces = new List<PolyfaceMeshFace>();
                foreach (var v in vertexes)
                {
                    int vertexFlags = integer(v, 70, 0);
                    if ((vertexFlags & 64) != 0)
                    {
                        var position = vector(v, 10);
                        positions.Add(new PolyfaceMeshVertex(position.X, position.Y, position.Z));
                    }
                    else if ((vertexFlags & 128) != 0)
                    {
                        var indexes = new[] { 71, 72, 73, 74 }.Select(code => (short)integer(v, code, 0)).Where(i => i != 0).ToArray();
                        faces.Add(new PolyfaceMeshFace(indexes));
                    }
                }
                return new PolyfaceMesh(positions.ToArray(), faces);
            }
            if ((flags & 16) != 0)
                return null; // polygon meshes are not read
            if ((flags & 8) != 0)
            {
                var polyline = new Polyline { IsClosed = closed };
                foreach (var v in vertexes)
                {
                    var position = vector(v, 10);
                    polyline.Vertexes.Add(new PolylineVertex(position.X, position.Y, position.Z) { Flags = (VertexTypeFlags)integer(v, 70, 0) });
                }
                return polyline;
            }
            // A 2D polyline is read as a lightweight polyline, as netDxf does.
            var lw = new LwPolyline { IsClosed = closed };
            foreach (var v in vertexes)
            {
                var position = vector(v, 10);
                lw.Vertexes.Add(new LwPolylineVertex(position.X, position.Y) { Bulge = number(v, 42) });
            }
            return lw;
        }

        Layer getLayer(string name)
        {
            if (!_layers.TryGetValue(name, out var layer))
            {
                layer = new Layer(name);
                _layers.Add(name, layer);
            }
            return layer;
        }

        static AciColor readColor(List<KeyValuePair<int, string>> data, int index)
        {
            int trueColor = integer(data, 420, -1);
            if (trueColor >= 0)
                return new AciColor((byte)((trueColor >> 16) & 255), (byte)((trueColor >> 8) & 255), (byte)(trueColor & 255));
            return new AciColor((short)index);
        }

        static List<KeyValuePair<int, string>> readObject(List<KeyValuePair<int, string>> pairs, ref int index)
        {
            var data = new List<KeyValuePair<int, string>>();
            index++;
            while (index < pairs.Count && pairs[index].Key != 0)
                data.Add(pairs[index++]);
            return data;
        }

        static string text(List<KeyValuePair<int, string>> data, int code, string missing)
        {
            foreach (var d in data)
                if (d.Key == code)
                    return d.Value.Trim();
            return missing;
        }

        static double parse(string value) => double.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

        static double number(List<KeyValuePair<int, string>> data, int code)
        {
            var value = text(data, code, null);
            return value == null ? 0 : parse(value);
        }

        static int integer(List<KeyValuePair<int, string>> data, int code, int missing)
        {
            var value = text(data, code, null);
            return value == null ? missing : int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        static Vector3 vector(List<KeyValuePair<int, string>> data, int code) => new Vector3(number(data, code), number(data, code + 10), number(data, code + 20));

        #endregion

        #region writing

        /// <summary>Writes the document as an AutoCAD R12 (AC1009) ASCII DXF file.</summary>
        public void Save(string file)
        {
            // This stub writes R12 (AC1009) with only POINT, TEXT, 3D POLYLINE and 3DFACE
            // entities. netDxf saves in the document's own version, AutoCAD 2000 or later, and
            // writes every entity type it models.
            var entityLayers = _entities.Select(e => e.Layer).Where(l => l != null);
            var layers = new List<Layer> { entityLayers.FirstOrDefault(l => l.Name == "0") ?? new Layer("0") };
            foreach (var layer in entityLayers)
                if (!layers.Any(l => string.Equals(l.Name, layer.Name, StringComparison.OrdinalIgnoreCase)))
                    layers.Add(layer);
            var linetypes = new List<Linetype> { new Linetype("CONTINUOUS", "Solid line") };
            foreach (var linetype in _entities.Select(e => e.Linetype).Where(t => t != null && !isByLayer(t)))
                if (!linetypes.Any(t => string.Equals(t.Name, linetype.Name, StringComparison.OrdinalIgnoreCase)))
                    linetypes.Add(linetype);

            var w = new StringBuilder();
            foreach (var comment in Comments)
                pair(w, 999, comment);
            pair(w, 0, "SECTION");
            pair(w, 2, "HEADER");
            pair(w, 9, "$ACADVER");
            pair(w, 1, "AC1009");
            pair(w, 0, "ENDSEC");

            pair(w, 0, "SECTION");
            pair(w, 2, "TABLES");
            pair(w, 0, "TABLE");
            pair(w, 2, "LTYPE");
            pair(w, 70, linetypes.Count);
            foreach (var linetype in linetypes)
            {
                pair(w, 0, "LTYPE");
                pair(w, 2, linetype.Name);
                pair(w, 70, 0);
                pair(w, 3, linetype.Description ?? string.Empty);
                pair(w, 72, 65);
                pair(w, 73, 0);
                pair(w, 40, 0.0);
            }
            pair(w, 0, "ENDTAB");
            pair(w, 0, "TABLE");
            pair(w, 2, "LAYER");
            pair(w, 70, layers.Count);
            foreach (var layer in layers)
            {
                pair(w, 0, "LAYER");
                pair(w, 2, layer.Name);
                pair(w, 70, 0);
                // A negative colour number marks a layer that is switched off.
                pair(w, 62, (layer.IsVisible ? 1 : -1) * (layer.Color == null || layer.Color.IsByLayer ? 7 : layer.Color.Index));
                pair(w, 6, "CONTINUOUS");
            }
            pair(w, 0, "ENDTAB");
            pair(w, 0, "ENDSEC");

            pair(w, 0, "SECTION");
            pair(w, 2, "ENTITIES");
            foreach (var entity in _entities)
                writeEntity(w, entity);
            pair(w, 0, "ENDSEC");
            pair(w, 0, "EOF");

            File.WriteAllText(file, w.ToString(), new UTF8Encoding(false));
        }

        static void writeEntity(StringBuilder w, EntityObject entity)
        {
            switch (entity)
            {
                case Point point:
                    writeHeader(w, "POINT", entity);
                    writeVector(w, 10, point.Position);
                    break;
                case Face3d face:
                    writeHeader(w, "3DFACE", entity);
                    writeVector(w, 10, face.FirstVertex);
                    writeVector(w, 11, face.SecondVertex);
                    writeVector(w, 12, face.ThirdVertex);
                    writeVector(w, 13, face.FourthVertex);
                    break;
                case Text text:
                    writeHeader(w, "TEXT", entity);
                    writeVector(w, 10, text.Position);
                    pair(w, 40, text.Height);
                    pair(w, 1, text.Value ?? string.Empty);
                    if (text.Rotation != 0)
                        pair(w, 50, text.Rotation);
                    if (text.Alignment == TextAlignment.BottomCenter)
                    {
                        pair(w, 72, 1);
                        writeVector(w, 11, text.Position);
                        pair(w, 73, 1);
                    }
                    break;
                case Polyline polyline:
                    writeHeader(w, "POLYLINE", entity);
                    pair(w, 66, 1);
                    writeVector(w, 10, new Vector3(0, 0, 0));
                    pair(w, 70, 8 | (polyline.IsClosed ? 1 : 0));
                    foreach (var vertex in polyline.Vertexes)
                    {
                        pair(w, 0, "VERTEX");
                        pair(w, 8, entity.Layer?.Name ?? "0");
                        writeVector(w, 10, vertex.Position);
                        pair(w, 70, (int)VertexTypeFlags.Polyline3dVertex);
                    }
                    pair(w, 0, "SEQEND");
                    pair(w, 8, entity.Layer?.Name ?? "0");
                    break;
                default:
                    // Lines, circles, arcs, lightweight polylines and polyface meshes reach this
                    // throw in the stub. netDxf writes all of them.
                    throw new NotSupportedException($"This DXF stand-in does not write {entity.GetType().Name} entities.");
            }
        }

        static void writeHeader(StringBuilder w, string type, EntityObject entity)
        {
            pair(w, 0, type);
            pair(w, 8, entity.Layer?.Name ?? "0");
            if (entity.Linetype != null && !isByLayer(entity.Linetype))
                pair(w, 6, entity.Linetype.Name);
            if (entity.Color != null && !entity.Color.IsByLayer)
                pair(w, 62, entity.Color.Index);
            if (!entity.IsVisible)
                pair(w, 60, 1);
        }

        static bool isByLayer(Linetype linetype) => string.Equals(linetype.Name, "ByLayer", StringComparison.OrdinalIgnoreCase);

        static void writeVector(StringBuilder w, int code, Vector3 v)
        {
            pair(w, code, v.X);
            pair(w, code + 10, v.Y);
            pair(w, code + 20, v.Z);
        }

        static void pair(StringBuilder w, int code, string value) => w.Append(code.ToString(CultureInfo.InvariantCulture).PadLeft(3)).Append("\r\n").Append(value).Append("\r\n");
        static void pair(StringBuilder w, int code, int value) => pair(w, code, value.ToString(CultureInfo.InvariantCulture));
        static void pair(StringBuilder w, int code, double value) => pair(w, code, value.ToString("0.0###############", CultureInfo.InvariantCulture));

        #endregion
    }
}
