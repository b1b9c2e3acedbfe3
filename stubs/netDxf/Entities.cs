// Stand-in for netDxf (the DXF library by Daniel Carvajal) written for this project: the entities the
// project reads and writes, with only the members it uses.
using System;
using System.Collections.Generic;
using netDxf.Tables;

namespace netDxf.Entities
{
    public abstract class EntityObject : DxfObject
    {
        public Layer Layer { get; set; } = new Layer("0");
        public AciColor Color { get; set; } = AciColor.ByLayer;
        public Linetype Linetype { get; set; } = Linetype.ByLayer;
        public bool IsVisible { get; set; } = true;
    }

    public class Point : EntityObject
    {
        public Point(double x, double y, double z)
        {
            Position = new Vector3(x, y, z);
        }

        public Vector3 Position { get; set; }
    }

    public class Line : EntityObject
    {
        public Vector3 StartPoint { get; set; }
        public Vector3 EndPoint { get; set; }
    }

    public class Circle : EntityObject
    {
        public Vector3 Center { get; set; }
        public double Radius { get; set; }
    }

    public class Arc : EntityObject
    {
        public Vector3 Center { get; set; }
        public double Radius { get; set; }
        /// <summary>Degrees, counter-clockwise from the X axis.</summary>
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }

        /// <summary>
        /// As netDxf: precision vertexes from the start to the end angle, counter-clockwise, in a new
        /// open LwPolyline that takes this arc's layer, colour, linetype and visibility.
        /// </summary>
        public LwPolyline ToPolyline(int precision)
        {
            var polyline = new LwPolyline { Layer = Layer, Color = Color, Linetype = Linetype, IsVisible = IsVisible };
            double start = StartAngle * Math.PI / 180, end = EndAngle * Math.PI / 180;
            if (end < start)
                end += 2 * Math.PI;
            double delta = precision > 1 ? (end - start) / (precision - 1) : 0;
            for (int i = 0; i < precision; i++)
            {
                double angle = start + i * delta;
                polyline.Vertexes.Add(new LwPolylineVertex(Center.X + Radius * Math.Cos(angle), Center.Y + Radius * Math.Sin(angle)));
            }
            return polyline;
        }
    }

    public class LwPolylineVertex : ICloneable
    {
        public LwPolylineVertex(double x, double y)
        {
            Position = new Vector2(x, y);
        }

        public Vector2 Position { get; set; }
        public double Bulge { get; set; }

        public object Clone() => new LwPolylineVertex(Position.X, Position.Y) { Bulge = Bulge };
    }

    public class LwPolyline : EntityObject
    {
        public List<LwPolylineVertex> Vertexes { get; } = new List<LwPolylineVertex>();
        public bool IsClosed { get; set; }
    }

    [Flags]
    public enum VertexTypeFlags : short
    {
        SplineFrameControlPoint = 16,
        Polyline3dVertex = 32
    }

    public class PolylineVertex : DxfObject, ICloneable
    {
        public PolylineVertex(double x, double y, double z)
        {
            Position = new Vector3(x, y, z);
            Flags = VertexTypeFlags.Polyline3dVertex;
        }

        public Vector3 Position { get; set; }
        public VertexTypeFlags Flags { get; internal set; }

        public object Clone() => new PolylineVertex(Position.X, Position.Y, Position.Z) { Flags = Flags };
    }

    /// <summary>A 3D polyline (DXF POLYLINE with flag 8).</summary>
    public class Polyline : EntityObject
    {
        public List<PolylineVertex> Vertexes { get; } = new List<PolylineVertex>();
        public bool IsClosed { get; set; }
    }

    public class PolyfaceMeshVertex : DxfObject
    {
        public PolyfaceMeshVertex(double x, double y, double z)
        {
            Position = new Vector3(x, y, z);
        }

        public Vector3 Position { get; set; }
    }

    public class PolyfaceMeshFace : DxfObject
    {
        internal PolyfaceMeshFace(short[] vertexIndexes)
        {
            VertexIndexes = vertexIndexes;
        }

        /// <summary>1-based indexes into the mesh vertexes; negative for an invisible edge.</summary>
        public short[] VertexIndexes { get; }
    }

    public class PolyfaceMesh : EntityObject
    {
        internal PolyfaceMesh(PolyfaceMeshVertex[] vertexes, List<PolyfaceMeshFace> faces)
        {
            Vertexes = vertexes;
            Faces = faces;
        }

        public PolyfaceMeshVertex[] Vertexes { get; }
        public List<PolyfaceMeshFace> Faces { get; }
    }

    public class Face3d : EntityObject
    {
        public Face3d(Vector3 firstVertex, Vector3 secondVertex, Vector3 thirdVertex)
            : this(firstVertex, secondVertex, thirdVertex, thirdVertex)
        {
        }

        internal Face3d(Vector3 firstVertex, Vector3 secondVertex, Vector3 thirdVertex, Vector3 fourthVertex)
        {
            FirstVertex = firstVertex;
            SecondVertex = secondVertex;
            ThirdVertex = thirdVertex;
            FourthVertex = fourthVertex;
        }

        public Vector3 FirstVertex { get; set; }
        public Vector3 SecondVertex { get; set; }
        public Vector3 ThirdVertex { get; set; }
        public Vector3 FourthVertex { get; set; }
    }

    /// <summary>
    /// Only two alignments exist here. netDxf's TextAlignment also has the top, middle, bottom and
    /// baseline left, centre and right variants, plus Aligned, Middle and Fit.
    /// </summary>
    public enum TextAlignment
    {
        BaselineLeft,
        BottomCenter
    }

    public class Text : EntityObject
    {
        public Text(string text, Vector3 position, double height)
        {
            Value = text;
            Position = position;
            Height = height;
        }

        public string Value { get; set; }
        /// <summary>The insertion point, or the alignment point for any alignment but BaselineLeft.</summary>
        public Vector3 Position { get; set; }
        public double Height { get; set; }
        /// <summary>As netDxf: used only by the Fit and Aligned alignments, so never written here.</summary>
        public double Width { get; set; }
        /// <summary>Degrees.</summary>
        public double Rotation { get; set; }
        public TextAlignment Alignment { get; set; } = TextAlignment.BaselineLeft;
    }
}
