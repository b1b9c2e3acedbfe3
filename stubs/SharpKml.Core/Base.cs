// Stand-in for SharpKml.Base (SharpKml.Core) written for this project: Vector, Color32, and the Parser
// and Serializer that read and write KML 2.2 text with System.Xml.Linq.
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using SharpKml.Dom;

namespace SharpKml.Base
{
    /// <summary>A KML coordinate.</summary>
    public class Vector
    {
        public Vector(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public Vector(double latitude, double longitude, double altitude)
            : this(latitude, longitude)
        {
            Altitude = altitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Altitude { get; set; }
    }

    /// <summary>A KML colour, written as aabbggrr.</summary>
    public struct Color32
    {
        public Color32(byte alpha, byte blue, byte green, byte red)
        {
            Alpha = alpha;
            Blue = blue;
            Green = green;
            Red = red;
        }

        public byte Alpha { get; }
        public byte Blue { get; }
        public byte Green { get; }
        public byte Red { get; }

        public uint Abgr => ((uint)Alpha << 24) | ((uint)Blue << 16) | ((uint)Green << 8) | Red;

        public static Color32 Parse(string value)
        {
            var abgr = uint.Parse(value.Trim().TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color32((byte)(abgr >> 24), (byte)(abgr >> 16), (byte)(abgr >> 8), (byte)abgr);
        }

        public override string ToString() => Abgr.ToString("x8", CultureInfo.InvariantCulture);
    }

    /// <summary>Reads KML text into elements; elements this build does not know are skipped.</summary>
    public class Parser
    {
        public Element Root { get; private set; }

        public void Parse(Stream input) => Root = KmlXml.Read(XDocument.Load(input).Root);

        public void Parse(Stream input, bool namespaces) => Parse(input);

        public void Parse(TextReader input) => Root = KmlXml.Read(XDocument.Load(input).Root);

        /// <summary>Parses KML text; elements are matched by name whatever their namespace.</summary>
        public void ParseString(string xml, bool namespaces) => Root = KmlXml.Read(XDocument.Parse(xml).Root);
    }

    /// <summary>Writes elements as KML text.</summary>
    public class Serializer
    {
        public string Xml { get; private set; }

        public void Serialize(Element root)
        {
            var writer = new Utf8StringWriter();
            using (var xml = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = false }))
                KmlXml.Document(root).Save(xml);
            Xml = writer.ToString();
        }

        private sealed class Utf8StringWriter : StringWriter
        {
            public Utf8StringWriter()
                : base(CultureInfo.InvariantCulture)
            {
            }

            public override System.Text.Encoding Encoding => new System.Text.UTF8Encoding(false);
        }
    }
}
