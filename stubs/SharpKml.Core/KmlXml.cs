// Stand-in for SharpKml (SharpKml.Core) written for this project: the KML 2.2 reading and writing helpers
// shared by the element classes (System.Xml.Linq; elements are matched by local name).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using SharpKml.Base;

namespace SharpKml.Dom
{
    internal static class KmlXml
    {
        public static readonly XNamespace Kml = "http://www.opengis.net/kml/2.2";
        public static readonly XNamespace Gx = "http://www.google.com/kml/ext/2.2";
        public static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";

        public static XDocument Document(Element root)
        {
            var xml = ToXml(root);
            xml.SetAttributeValue(XNamespace.Xmlns + "gx", Gx.NamespaceName);
            xml.SetAttributeValue(XNamespace.Xmlns + "atom", Atom.NamespaceName);
            return new XDocument(new XDeclaration("1.0", "utf-8", null), xml);
        }

        public static XElement ToXml(Element element)
        {
            var xml = new XElement(element.XmlName);
            element.Write(xml);
            return xml;
        }

        /// <summary>Reads a root element: kml, a feature, a geometry or a style.</summary>
        public static Element Read(XElement xml)
        {
            if (xml == null)
                return null;
            if (xml.Name.LocalName == "kml")
                return Load(new Kml(), xml);
            return (Element)ReadFeature(xml) ?? (Element)ReadGeometry(xml) ?? ReadStyleSelector(xml);
        }

        public static T Load<T>(T element, XElement xml) where T : Element
        {
            element.Read(xml);
            return element;
        }

        public static Feature ReadFeature(XElement xml)
        {
            switch (xml.Name.LocalName)
            {
                case "Document": return Load(new Document(), xml);
                case "Folder": return Load(new Folder(), xml);
                case "Placemark": return Load(new Placemark(), xml);
                case "GroundOverlay": return Load(new GroundOverlay(), xml);
                // Only Document, Folder, Placemark and GroundOverlay are recognised, so other KML
                // features such as NetworkLink, ScreenOverlay or PhotoOverlay give null here.
                // SharpKml's parser builds its own element classes for those.
                default: return null;
            }
        }

        public static Geometry ReadGeometry(XElement xml)
        {
            switch (xml.Name.LocalName)
            {
                case "Point": return Load(new Point(), xml);
                case "LineString": return Load(new LineString(), xml);
                case "LinearRing": return Load(new LinearRing(), xml);
                case "Polygon": return Load(new Polygon(), xml);
                case "MultiGeometry": return Load(new MultipleGeometry(), xml);
                // Only these five geometry kinds are read, so a Model element gives null here.
                // SharpKml has a Model class and parses it.
                default: return null;
            }
        }

        public static StyleSelector ReadStyleSelector(XElement xml)
        {
            switch (xml.Name.LocalName)
            {
                case "Style": return Load(new Style(), xml);
                case "StyleMap": return Load(new StyleMapCollection(), xml);
                default: return null;
            }
        }

        public static XElement Child(XElement xml, string localName)
            => xml.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

        public static IEnumerable<XElement> Children(XElement xml, string localName)
            => xml.Elements().Where(e => e.Name.LocalName == localName);

        public static string Text(XElement xml, string localName) => Child(xml, localName)?.Value.Trim();

        public static double? Double(XElement xml, string localName)
        {
            var text = Text(xml, localName);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : (double?)null;
        }

        public static int? Int(XElement xml, string localName)
        {
            var text = Text(xml, localName);
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : (int?)null;
        }

        public static bool? Bool(XElement xml, string localName)
        {
            var text = Text(xml, localName);
            if (text == null)
                return null;
            return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static Color32? Color(XElement xml, string localName)
        {
            var text = Text(xml, localName);
            return string.IsNullOrEmpty(text) ? (Color32?)null : Color32.Parse(text);
        }

        public static Uri Uri(XElement xml, string localName)
        {
            var text = Text(xml, localName);
            return text == null ? null : new Uri(text, UriKind.RelativeOrAbsolute);
        }

        public static T? Enum<T>(XElement xml, string localName) where T : struct
        {
            var text = Text(xml, localName);
            return System.Enum.TryParse(text, true, out T value) ? value : (T?)null;
        }

        public static void Add(XElement xml, XName name, object value)
        {
            if (value == null)
                return;
            string text;
            switch (value)
            {
                case bool flag: text = flag ? "1" : "0"; break;
                case double number: text = number.ToString("R", CultureInfo.InvariantCulture); break;
                case IFormattable formattable when !(value is System.Enum): text = formattable.ToString(null, CultureInfo.InvariantCulture); break;
                case System.Enum item:
                    text = item.ToString();
                    text = char.ToLowerInvariant(text[0]) + text.Substring(1);
                    break;
                case Uri uri: text = uri.OriginalString; break;
                default: text = value.ToString(); break;
            }
            xml.Add(new XElement(name, text));
        }

        public static void Add(XElement xml, Element child)
        {
            if (child != null)
                xml.Add(ToXml(child));
        }

        public static IEnumerable<Vector> ParseCoordinates(string text)
        {
            foreach (var tuple in text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = tuple.Split(',');
                if (parts.Length < 2)
                    continue;
                var vector = new Vector(
                    double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture),
                    double.Parse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture));
                if (parts.Length > 2 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var altitude))
                    vector.Altitude = altitude;
                yield return vector;
            }
        }

        public static string FormatCoordinate(Vector vector)
        {
            var text = vector.Longitude.ToString("R", CultureInfo.InvariantCulture) + "," + vector.Latitude.ToString("R", CultureInfo.InvariantCulture);
            if (vector.Altitude.HasValue)
                text += "," + vector.Altitude.Value.ToString("R", CultureInfo.InvariantCulture);
            return text;
        }
    }
}
