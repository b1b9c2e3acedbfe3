// Stand-in for SharpKml.Dom (SharpKml.Core) written for this project: the KML elements the project builds
// and reads (features, containers, geometries, styles, ground overlays), each reading and writing its own
// KML 2.2 XML. Class names are those of SharpKml, since the project switches on them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SharpKml.Base;
using static SharpKml.Dom.KmlXml;

namespace SharpKml.Dom
{
    public enum AltitudeMode
    {
        ClampToGround,
        RelativeToGround,
        Absolute
    }

    public enum DisplayMode
    {
        Default,
        Hide
    }

    public enum StyleState
    {
        Normal,
        Highlight
    }

    public abstract class Element
    {
        public Element Parent { get; internal set; }

        internal abstract XName XmlName { get; }

        internal virtual IEnumerable<Element> Children => Enumerable.Empty<Element>();

        internal virtual void Read(XElement xml)
        {
        }

        internal virtual void Write(XElement xml)
        {
        }

        /// <summary>
        /// This only sets Parent, so a child that already has a parent is taken as is and then
        /// belongs to both; SharpKml instead throws InvalidOperationException when an element that
        /// already has a parent is added.
        /// </summary>
        protected T Adopt<T>(T child) where T : Element
        {
            if (child != null)
                child.Parent = this;
            return child;
        }
    }

    public abstract class KmlObject : Element
    {
        public string Id { get; set; }

        /// <summary>
        /// SharpKml's KmlObject also has TargetId, which this stub neither reads nor writes, so a
        /// targetId in the input is lost.
        /// </summary>
        internal override void Read(XElement xml) => Id = (string)xml.Attribute("id");

        internal override void Write(XElement xml)
        {
            if (Id != null)
                xml.SetAttributeValue("id", Id);
        }
    }

    public sealed class Kml : Element
    {
        private Feature _feature;

        public Feature Feature
        {
            get => _feature;
            set => _feature = Adopt(value);
        }

        internal override XName XmlName => KmlXml.Kml + "kml";

        internal override IEnumerable<Element> Children => Feature == null ? base.Children : new Element[] { Feature };

        internal override void Read(XElement xml) => Feature = xml.Elements().Select(ReadFeature).FirstOrDefault(f => f != null);

        internal override void Write(XElement xml) => Add(xml, Feature);
    }

    public sealed class Description : Element
    {
        public string Text { get; set; }

        internal override XName XmlName => KmlXml.Kml + "description";

        internal override void Read(XElement xml) => Text = xml.Value;

        internal override void Write(XElement xml) => xml.Value = Text ?? string.Empty;
    }

    public sealed class Data : KmlObject
    {
        public string Name { get; set; }
        public string Value { get; set; }

        internal override XName XmlName => KmlXml.Kml + "Data";

        /// <summary>
        /// This reads only the name attribute and the value element; SharpKml's Data also has
        /// DisplayName, so a displayName element is skipped here and missing when written back.
        /// </summary>
        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Name = (string)xml.Attribute("name");
            Value = KmlXml.Text(xml, "value");
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            if (Name != null)
                xml.SetAttributeValue("name", Name);
            Add(xml, KmlXml.Kml + "value", Value);
        }
    }

    public sealed class ExtendedData : Element
    {
        private readonly List<Data> _data = new List<Data>();

        public IEnumerable<Data> Data => _data;

        public void AddData(Data data) => _data.Add(Adopt(data));

        internal override XName XmlName => KmlXml.Kml + "ExtendedData";

        internal override IEnumerable<Element> Children => _data;

        internal override void Read(XElement xml)
        {
            // Only Data children are taken here, while SharpKml's ExtendedData also keeps
            // SchemaData, which this stub drops.
            foreach (var item in KmlXml.Children(xml, "Data"))
                AddData(Load(new Data(), item));
        }

        internal override void Write(XElement xml) => _data.ForEach(d => Add(xml, d));
    }

    public abstract class Feature : KmlObject
    {
        private readonly List<StyleSelector> _styles = new List<StyleSelector>();
        private Atom.Author _atomAuthor;
        private Description _description;
        private ExtendedData _extendedData;

        public string Name { get; set; }

        public Atom.Author AtomAuthor
        {
            get => _atomAuthor;
            set => _atomAuthor = Adopt(value);
        }

        public Description Description
        {
            get => _description;
            set => _description = Adopt(value);
        }

        public Uri StyleUrl { get; set; }

        public IEnumerable<StyleSelector> Styles => _styles;

        public ExtendedData ExtendedData
        {
            get => _extendedData;
            set => _extendedData = Adopt(value);
        }

        public bool? GXBalloonVisibility { get; set; }

        public void AddStyle(StyleSelector style) => _styles.Add(Adopt(style));

        internal override IEnumerable<Element> Children
            => new Element[] { AtomAuthor, Description }.Where(e => e != null).Concat(_styles).Concat(new Element[] { ExtendedData }.Where(e => e != null));

        /// <summary>
        /// Only name, atom:author, description, styleUrl, the style selectors, ExtendedData and
        /// gx:balloonVisibility are read; the other Feature children that SharpKml keeps, such as
        /// visibility, open, Snippet, Region and the time primitives, are dropped, so reading and
        /// then writing back loses them.
        /// </summary>
        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Name = KmlXml.Text(xml, "name");
            var author = KmlXml.Child(xml, "author");
            if (author != null)
                AtomAuthor = Load(new Atom.Author(), author);
            var description = KmlXml.Child(xml, "description");
            if (description != null)
                Description = Load(new Description(), description);
            StyleUrl = KmlXml.Uri(xml, "styleUrl");
            foreach (var style in xml.Elements().Select(ReadStyleSelector).Where(s => s != null))
                AddStyle(style);
            var extendedData = KmlXml.Child(xml, "ExtendedData");
            if (extendedData != null)
                ExtendedData = Load(new ExtendedData(), extendedData);
            GXBalloonVisibility = KmlXml.Bool(xml, "balloonVisibility");
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "name", Name);
            Add(xml, AtomAuthor);
            Add(xml, Description);
            Add(xml, KmlXml.Kml + "styleUrl", StyleUrl);
            _styles.ForEach(s => Add(xml, s));
            Add(xml, ExtendedData);
            Add(xml, Gx + "balloonVisibility", GXBalloonVisibility);
        }
    }

    public abstract class Container : Feature
    {
        private readonly List<Feature> _features = new List<Feature>();

        public IEnumerable<Feature> Features => _features;

        public void AddFeature(Feature feature) => _features.Add(Adopt(feature));

        internal override IEnumerable<Element> Children => base.Children.Concat(_features);

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            foreach (var feature in xml.Elements().Select(ReadFeature).Where(f => f != null))
                AddFeature(feature);
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            _features.ForEach(f => Add(xml, f));
        }
    }

    public sealed class Document : Container
    {
        internal override XName XmlName => KmlXml.Kml + "Document";
    }

    public sealed class Folder : Container
    {
        internal override XName XmlName => KmlXml.Kml + "Folder";
    }

    public sealed class Placemark : Feature
    {
        private Geometry _geometry;

        public Geometry Geometry
        {
            get => _geometry;
            set => _geometry = Adopt(value);
        }

        internal override XName XmlName => KmlXml.Kml + "Placemark";

        internal override IEnumerable<Element> Children => Geometry == null ? base.Children : base.Children.Concat(new Element[] { Geometry });

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Geometry = xml.Elements().Select(ReadGeometry).FirstOrDefault(g => g != null);
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, Geometry);
        }
    }

    public abstract class Overlay : Feature
    {
        private Icon _icon;

        public Color32? Color { get; set; }
        public int? DrawOrder { get; set; }

        public Icon Icon
        {
            get => _icon;
            set => _icon = Adopt(value);
        }

        internal override IEnumerable<Element> Children => Icon == null ? base.Children : base.Children.Concat(new Element[] { Icon });

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Color = KmlXml.Color(xml, "color");
            DrawOrder = KmlXml.Int(xml, "drawOrder");
            var icon = KmlXml.Child(xml, "Icon");
            if (icon != null)
                Icon = Load(new Icon(), icon);
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "color", Color);
            Add(xml, KmlXml.Kml + "drawOrder", DrawOrder);
            Add(xml, Icon);
        }
    }

    public sealed class GroundOverlay : Overlay
    {
        private LatLonBox _bounds;
        private GX.LatLonQuad _latLonQuad;

        public LatLonBox Bounds
        {
            get => _bounds;
            set => _bounds = Adopt(value);
        }

        public GX.LatLonQuad GXLatLonQuad
        {
            get => _latLonQuad;
            set => _latLonQuad = Adopt(value);
        }

        internal override XName XmlName => KmlXml.Kml + "GroundOverlay";

        internal override IEnumerable<Element> Children => base.Children.Concat(new Element[] { Bounds, GXLatLonQuad }.Where(e => e != null));

        /// <summary>
        /// Only the LatLonBox and gx:LatLonQuad are read; SharpKml's GroundOverlay also has
        /// Altitude and AltitudeMode, which are dropped here.
        /// </summary>
        internal override void Read(XElement xml)
        {
            base.Read(xml);
            var box = KmlXml.Child(xml, "LatLonBox");
            if (box != null)
                Bounds = Load(new LatLonBox(), box);
            var quad = KmlXml.Child(xml, "LatLonQuad");
            if (quad != null)
                GXLatLonQuad = Load(new GX.LatLonQuad(), quad);
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, Bounds);
            Add(xml, GXLatLonQuad);
        }
    }

    public sealed class LatLonBox : KmlObject
    {
        public double? North { get; set; }
        public double? South { get; set; }
        public double? East { get; set; }
        public double? West { get; set; }
        public double? Rotation { get; set; }

        internal override XName XmlName => KmlXml.Kml + "LatLonBox";

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            North = KmlXml.Double(xml, "north");
            South = KmlXml.Double(xml, "south");
            East = KmlXml.Double(xml, "east");
            West = KmlXml.Double(xml, "west");
            Rotation = KmlXml.Double(xml, "rotation");
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "north", North);
            Add(xml, KmlXml.Kml + "south", South);
            Add(xml, KmlXml.Kml + "east", East);
            Add(xml, KmlXml.Kml + "west", West);
            Add(xml, KmlXml.Kml + "rotation", Rotation);
        }
    }

    public sealed class Icon : KmlObject
    {
        public Uri Href { get; set; }

        internal override XName XmlName => KmlXml.Kml + "Icon";

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Href = KmlXml.Uri(xml, "href");
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "href", Href);
        }
    }

    public abstract class Geometry : KmlObject
    {
    }

    public sealed class CoordinateCollection : Element, ICollection<Vector>
    {
        private readonly List<Vector> _points = new List<Vector>();

        public CoordinateCollection()
        {
        }

        public int Count => _points.Count;
        public bool IsReadOnly => false;
        public void Add(Vector item) => _points.Add(item);
        public void Clear() => _points.Clear();
        public bool Contains(Vector item) => _points.Contains(item);
        public void CopyTo(Vector[] array, int arrayIndex) => _points.CopyTo(array, arrayIndex);
        public bool Remove(Vector item) => _points.Remove(item);
        public IEnumerator<Vector> GetEnumerator() => _points.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override XName XmlName => KmlXml.Kml + "coordinates";

        internal override void Read(XElement xml) => _points.AddRange(ParseCoordinates(xml.Value));

        internal override void Write(XElement xml) => xml.Value = string.Join("\n", _points.Select(FormatCoordinate));
    }

    public sealed class Point : Geometry
    {
        public Vector Coordinate { get; set; }
        public AltitudeMode? AltitudeMode { get; set; }

        internal override XName XmlName => KmlXml.Kml + "Point";

        /// <summary>
        /// Unlike SharpKml's Point, this has no Extrude, so an extrude element is dropped on
        /// reading.
        /// </summary>
        internal override void Read(XElement xml)
        {
            base.Read(xml);
            AltitudeMode = KmlXml.Enum<AltitudeMode>(xml, "altitudeMode");
            var coordinates = KmlXml.Text(xml, "coordinates");
            if (coordinates != null)
                Coordinate = ParseCoordinates(coordinates).FirstOrDefault();
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "altitudeMode", AltitudeMode);
            if (Coordinate != null)
                Add(xml, KmlXml.Kml + "coordinates", FormatCoordinate(Coordinate));
        }
    }

    /// <summary>The shared part of LineString and LinearRing.</summary>
    public abstract class LineGeometryBase : Geometry
    {
        private CoordinateCollection _coordinates;

        public CoordinateCollection Coordinates
        {
            get => _coordinates;
            set => _coordinates = Adopt(value);
        }

        public AltitudeMode? AltitudeMode { get; set; }
        public bool? Tessellate { get; set; }

        internal override IEnumerable<Element> Children => Coordinates == null ? base.Children : new Element[] { Coordinates };

        /// <summary>
        /// SharpKml's LineString and LinearRing also have Extrude, which this stub neither reads
        /// nor writes.
        /// </summary>
        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Tessellate = KmlXml.Bool(xml, "tessellate");
            AltitudeMode = KmlXml.Enum<AltitudeMode>(xml, "altitudeMode");
            var coordinates = KmlXml.Child(xml, "coordinates");
            if (coordinates != null)
                Coordinates = Load(new CoordinateCollection(), coordinates);
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "tessellate", Tessellate);
            Add(xml, KmlXml.Kml + "altitudeMode", AltitudeMode);
            Add(xml, Coordinates);
        }
    }

    public sealed class LineString : LineGeometryBase
    {
        internal override XName XmlName => KmlXml.Kml + "LineString";
    }

    public sealed class LinearRing : LineGeometryBase
    {
        internal override XName XmlName => KmlXml.Kml + "LinearRing";
    }

    public abstract class BoundaryBase : Element
    {
        private LinearRing _linearRing;

        public LinearRing LinearRing
        {
            get => _linearRing;
            set => _linearRing = Adopt(value);
        }

        internal override IEnumerable<Element> Children => LinearRing == null ? base.Children : new Element[] { LinearRing };

        internal override void Read(XElement xml)
        {
            var ring = KmlXml.Child(xml, "LinearRing");
            if (ring != null)
                LinearRing = Load(new LinearRing(), ring);
        }

        internal override void Write(XElement xml) => Add(xml, LinearRing);
    }

    public sealed class OuterBoundary : BoundaryBase
    {
        internal override XName XmlName => KmlXml.Kml + "outerBoundaryIs";
    }

    public sealed class InnerBoundary : BoundaryBase
    {
        internal override XName XmlName => KmlXml.Kml + "innerBoundaryIs";
    }

    public sealed class Polygon : Geometry
    {
        private readonly List<InnerBoundary> _inner = new List<InnerBoundary>();
        private OuterBoundary _outer;

        public OuterBoundary OuterBoundary
        {
            get => _outer;
            set => _outer = Adopt(value);
        }

        public IEnumerable<InnerBoundary> InnerBoundary => _inner;

        public AltitudeMode? AltitudeMode { get; set; }

        public void AddInnerBoundary(InnerBoundary inner) => _inner.Add(Adopt(inner));

        internal override XName XmlName => KmlXml.Kml + "Polygon";

        internal override IEnumerable<Element> Children => new Element[] { OuterBoundary }.Where(e => e != null).Concat(_inner);

        /// <summary>
        /// SharpKml's Polygon also has Extrude and Tessellate, and this one reads and writes
        /// neither, so those elements are lost.
        /// </summary>
        internal override void Read(XElement xml)
        {
            base.Read(xml);
            AltitudeMode = KmlXml.Enum<AltitudeMode>(xml, "altitudeMode");
            var outer = KmlXml.Child(xml, "outerBoundaryIs");
            if (outer != null)
                OuterBoundary = Load(new OuterBoundary(), outer);
            foreach (var inner in KmlXml.Children(xml, "innerBoundaryIs"))
                AddInnerBoundary(Load(new InnerBoundary(), inner));
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "altitudeMode", AltitudeMode);
            Add(xml, OuterBoundary);
            _inner.ForEach(i => Add(xml, i));
        }
    }

    public sealed class MultipleGeometry : Geometry
    {
        private readonly List<Geometry> _geometries = new List<Geometry>();

        public IEnumerable<Geometry> Geometry => _geometries;

        public void AddGeometry(Geometry geometry) => _geometries.Add(Adopt(geometry));

        internal override XName XmlName => KmlXml.Kml + "MultiGeometry";

        internal override IEnumerable<Element> Children => _geometries;

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            foreach (var geometry in xml.Elements().Select(ReadGeometry).Where(g => g != null))
                AddGeometry(geometry);
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            _geometries.ForEach(g => Add(xml, g));
        }
    }

    public abstract class StyleSelector : KmlObject
    {
    }

    public sealed class Style : StyleSelector
    {
        private BalloonStyle _balloon;
        private IconStyle _icon;
        private LabelStyle _label;
        private LineStyle _line;
        private PolygonStyle _polygon;

        public IconStyle Icon { get => _icon; set => _icon = Adopt(value); }
        public LabelStyle Label { get => _label; set => _label = Adopt(value); }
        public LineStyle Line { get => _line; set => _line = Adopt(value); }
        public PolygonStyle Polygon { get => _polygon; set => _polygon = Adopt(value); }
        public BalloonStyle Balloon { get => _balloon; set => _balloon = Adopt(value); }

        internal override XName XmlName => KmlXml.Kml + "Style";

        internal override IEnumerable<Element> Children => new Element[] { Icon, Label, Line, Polygon, Balloon }.Where(e => e != null);

        /// <summary>
        /// No ListStyle is read or kept here, unlike SharpKml's Style, which has a List property
        /// for it.
        /// </summary>
        internal override void Read(XElement xml)
        {
            base.Read(xml);
            var icon = KmlXml.Child(xml, "IconStyle");
            if (icon != null) Icon = Load(new IconStyle(), icon);
            var label = KmlXml.Child(xml, "LabelStyle");
            if (label != null) Label = Load(new LabelStyle(), label);
            var line = KmlXml.Child(xml, "LineStyle");
            if (line != null) Line = Load(new LineStyle(), line);
            var polygon = KmlXml.Child(xml, "PolyStyle");
            if (polygon != null) Polygon = Load(new PolygonStyle(), polygon);
            var balloon = KmlXml.Child(xml, "BalloonStyle");
            if (balloon != null) Balloon = Load(new BalloonStyle(), balloon);
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            foreach (var style in Children)
                Add(xml, style);
        }
    }

    /// <summary>A KML StyleMap: the style used for each style state.</summary>
    public sealed class StyleMapCollection : StyleSelector, IEnumerable<Pair>
    {
        private readonly List<Pair> _pairs = new List<Pair>();

        public void Add(Pair pair) => _pairs.Add(Adopt(pair));

        public IEnumerator<Pair> GetEnumerator() => _pairs.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override XName XmlName => KmlXml.Kml + "StyleMap";

        internal override IEnumerable<Element> Children => _pairs;

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            foreach (var pair in KmlXml.Children(xml, "Pair"))
                Add(Load(new Pair(), pair));
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            _pairs.ForEach(p => KmlXml.Add(xml, p));
        }
    }

    public sealed class Pair : KmlObject
    {
        private StyleSelector _selector;

        public StyleState? State { get; set; }
        public Uri StyleUrl { get; set; }

        public StyleSelector Selector
        {
            get => _selector;
            set => _selector = Adopt(value);
        }

        internal override XName XmlName => KmlXml.Kml + "Pair";

        internal override IEnumerable<Element> Children => Selector == null ? base.Children : new Element[] { Selector };

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            State = KmlXml.Enum<StyleState>(xml, "key");
            StyleUrl = KmlXml.Uri(xml, "styleUrl");
            Selector = xml.Elements().Select(ReadStyleSelector).FirstOrDefault(s => s != null);
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "key", State);
            Add(xml, KmlXml.Kml + "styleUrl", StyleUrl);
            Add(xml, Selector);
        }
    }

    public abstract class SubStyle : KmlObject
    {
    }

    public abstract class ColorStyle : SubStyle
    {
        public Color32? Color { get; set; }

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Color = KmlXml.Color(xml, "color");
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "color", Color);
        }
    }

    public sealed class LineStyle : ColorStyle
    {
        public double? Width { get; set; }
        public bool? LabelVisibility { get; set; }

        internal override XName XmlName => KmlXml.Kml + "LineStyle";

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Width = KmlXml.Double(xml, "width");
            LabelVisibility = KmlXml.Bool(xml, "labelVisibility");
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "width", Width);
            Add(xml, Gx + "labelVisibility", LabelVisibility);
        }
    }

    public sealed class PolygonStyle : ColorStyle
    {
        /// <summary>
        /// Only fill is kept; SharpKml's PolygonStyle also has Outline, and its ColorStyle has a
        /// ColorMode, and this stub reads or writes neither.
        /// </summary>
        public bool? Fill { get; set; }

        internal override XName XmlName => KmlXml.Kml + "PolyStyle";

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Fill = KmlXml.Bool(xml, "fill");
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "fill", Fill);
        }
    }

    public sealed class LabelStyle : ColorStyle
    {
        public double? Scale { get; set; }

        internal override XName XmlName => KmlXml.Kml + "LabelStyle";

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Scale = KmlXml.Double(xml, "scale");
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "scale", Scale);
        }
    }

    public sealed class IconStyle : ColorStyle
    {
        private IconLink _icon;

        public double? Scale { get; set; }

        public IconLink Icon
        {
            get => _icon;
            set => _icon = Adopt(value);
        }

        internal override XName XmlName => KmlXml.Kml + "IconStyle";

        internal override IEnumerable<Element> Children => Icon == null ? base.Children : new Element[] { Icon };

        /// <summary>
        /// Only scale and the Icon href are read: SharpKml's IconStyle also has Heading and
        /// Hotspot, which are dropped here, and an Icon element with no href is not kept. The
        /// IconLink is also built without Load, so the Icon element's id is not read.
        /// </summary>
        internal override void Read(XElement xml)
        {
            base.Read(xml);
            Scale = KmlXml.Double(xml, "scale");
            var icon = KmlXml.Child(xml, "Icon");
            var href = icon == null ? null : KmlXml.Uri(icon, "href");
            if (href != null)
                Icon = new IconLink(href);
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "scale", Scale);
            Add(xml, Icon);
        }

        /// <summary>The icon image of an IconStyle.</summary>
        public sealed class IconLink : KmlObject
        {
            public IconLink(Uri href)
            {
                Href = href;
            }

            public Uri Href { get; set; }

            internal override XName XmlName => KmlXml.Kml + "Icon";

            internal override void Write(XElement xml)
            {
                base.Write(xml);
                Add(xml, KmlXml.Kml + "href", Href);
            }
        }
    }

    public sealed class BalloonStyle : SubStyle
    {
        public Color32? BackgroundColor { get; set; }
        public Color32? TextColor { get; set; }
        public string Text { get; set; }
        public DisplayMode? DisplayMode { get; set; }

        internal override XName XmlName => KmlXml.Kml + "BalloonStyle";

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            BackgroundColor = KmlXml.Color(xml, "bgColor");
            TextColor = KmlXml.Color(xml, "textColor");
            Text = KmlXml.Text(xml, "text");
            DisplayMode = KmlXml.Enum<DisplayMode>(xml, "displayMode");
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            Add(xml, KmlXml.Kml + "bgColor", BackgroundColor);
            Add(xml, KmlXml.Kml + "textColor", TextColor);
            Add(xml, KmlXml.Kml + "text", Text);
            Add(xml, KmlXml.Kml + "displayMode", DisplayMode);
        }
    }
}

namespace SharpKml.Dom.Atom
{
    public sealed class Author : Element
    {
        /// <summary>
        /// Only the name is kept, whereas SharpKml's Atom Author also has Uri and Email, which are
        /// neither read nor written here.
        /// </summary>
        public string Name { get; set; }

        internal override XName XmlName => KmlXml.Atom + "author";

        internal override void Read(XElement xml) => Name = KmlXml.Text(xml, "name");

        internal override void Write(XElement xml) => KmlXml.Add(xml, KmlXml.Atom + "name", Name);
    }
}

namespace SharpKml.Dom.GX
{
    public sealed class LatLonQuad : KmlObject
    {
        private CoordinateCollection _coordinates;

        public CoordinateCollection Coordinates
        {
            get => _coordinates;
            set => _coordinates = Adopt(value);
        }

        internal override XName XmlName => KmlXml.Gx + "LatLonQuad";

        internal override IEnumerable<Element> Children => Coordinates == null ? base.Children : new Element[] { Coordinates };

        internal override void Read(XElement xml)
        {
            base.Read(xml);
            var coordinates = KmlXml.Child(xml, "coordinates");
            if (coordinates != null)
                Coordinates = KmlXml.Load(new CoordinateCollection(), coordinates);
        }

        internal override void Write(XElement xml)
        {
            base.Write(xml);
            KmlXml.Add(xml, Coordinates);
        }
    }
}
