/*
 * Models a circle overlay stored as a UTM center point, a radius and the angle of a radius handle,
 * and converts it to the forms the rest of the program needs. Editing goes through two vertices,
 * the center and the radius point, and each change is reported through property notifications.
 * Every export (KML, shapefile, CSV, linework) samples the outline with GetCirclePoints and then
 * projects or formats those points. Thumbnails and the WPF drawing are built from the same center
 * and radius, and thumbnails are cached once rendered.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using Ctrl = System.Windows.Controls;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using MapLib;
using SharpKml.Dom;
using SharpKml.Base;
using Feature = DotSpatial.Data.Feature;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Polygon = DotSpatial.Topology.Polygon;
using Style = SharpKml.Dom.Style;

namespace ControlOverlays.Models
{
    /// <summary>
    /// Serialized through the DataMember properties below; members marked XmlIgnore are derived
    /// from them or hold cached objects.
    /// </summary>
    [DataContract]
    public class CircleOverlay : LayerVariables, IGeometryLayer, IExportToKml, IExportToShapefile, IExportToCsv, IExportAsLinework, IDrawing
    {
        public const string MAPPER_ID_PREFIX = "CircleOverlay";

        /// <summary>
        /// Vertex indices used by MoveVertex and GetVertex; with VertexCount they define the only
        /// two editable handles.
        /// </summary>
        public const int VERTEX_INDEX_CENTER = 0;
        public const int VERTEX_INDEX_RADIUS = 1;

        /// <summary>
        /// Reused across thumbnail renders; its children are cleared and rebuilt on each render
        /// that is not served from the cache.
        /// </summary>
        private Canvas _thumbviewCanvas;

        private Point _center;
        private float _radius;
        /// <summary>
        /// Direction of the radius handle in degrees, measured from the positive X axis toward
        /// positive Y, as RadiusPoint uses it.
        /// </summary>
        private double _angle;
        private bool _showArea = true;
        private Color _lineColor = Colors.Blue;
        /// <summary>
        /// Built lazily by LineBrush and reset to null whenever LineColor changes.
        /// </summary>
        private Brush _lineBrush;
        private float _lineThickness = 2;

        private int _utmZone;
        private string _utmZoneNs = "S";

        /// <summary>
        /// Shared by thumbnail rendering; its pixel size and geographic extent are reset on each
        /// render before any coordinate is converted.
        /// </summary>
        private readonly GeoToPixelTransform _geoToPixelTransform = new GeoToPixelTransform();

        private string _mapperId;

        public CircleOverlay()
        {
            _displayName = "Circle";
            OverlayEditor.InitializeProperties(this, "LineColor", "LineThickness");
        }

        public CircleOverlay(Point center, float radius)
            : this()
        {
            _center = center;
            _radius = radius;
        }

        /// <summary>
        /// Takes the radius as the distance from center to radiusPoint, and the handle angle from
        /// the same call through its out parameter.
        /// </summary>
        public CircleOverlay(Point center, Point radiusPoint)
            : this()
        {
            _center = center;
            _radius = (float)Utility.GetDistanceAngle(center, radiusPoint, out _angle);
        }

        [DataMember]
        public Point Center { get => _center; set => setValue(ref _center, value, nameof(Center)); }
        
        /// <summary>
        /// Edits the X field in place and raises both CenterUtmX and Center so bindings on either
        /// one refresh.
        /// </summary>
        public double CenterUtmX
        {
            get => Center.X;
            set
            {
                _center.X = value;
                OnPropertyChanged(nameof(CenterUtmX));
                OnPropertyChanged(nameof(Center));
            }
        }
        public double CenterUtmY
        {
            get => Center.Y;
            set
            {
                _center.Y = value;
                OnPropertyChanged(nameof(CenterUtmY));
                OnPropertyChanged(nameof(Center));
            }
        }

        [XmlIgnore]
        public double CenterLongitude
        {
            // Converts the UTM center to latitude/longitude with the zone string built from
            // UtmZone and UtmNs, for example 33 and "S" give "33S".
            get => CoordsConvert.ConvertUtmToLl(Center, UtmZone + UtmNs).X;
            // Converts back with the current latitude, so only the longitude changes.
            set => Center = CoordsConvert.ConvertLlToUtm(CenterLatitude, value);
        }

        [XmlIgnore]
        public double CenterLatitude
        {
            get => CoordsConvert.ConvertUtmToLl(Center, UtmZone + UtmNs).Y;
            set => Center = CoordsConvert.ConvertLlToUtm(value, CenterLongitude);
        }

        [DataMember]
        public float Radius { get => _radius; set => setValue(ref _radius, value, nameof(Radius)); }

        /// <summary>
        /// Derived from the radius each time; a radius of 10 gives about 314.16.
        /// </summary>
        [XmlIgnore]
        public double Area => _radius * _radius * Math.PI;

        [XmlIgnore]
        public string RadiusAsString
        {
            get
            {
                // Zero returns the literal "0" and skips the distance formatting.
                if (_radius == 0)
                    return "0";
                return Utility.FormatDistance(Radius);
            }
        }

        [DataMember]
        public double Angle { get => _angle; set { _angle = value; OnPropertyChanged(nameof(Angle)); } }

        [DataMember]
        public bool ShowArea { get => _showArea; set { _showArea = value; OnPropertyChanged(nameof(ShowArea)); } }

        [DataMember]
        public Color LineColor
        {
            get => _lineColor;
            set
            {
                // An unchanged color returns early, so no notification fires and the cached brush
                // stays valid.
                if (_lineColor == value)
                    return;
                _lineColor = value;
                _lineBrush = null;
                OnPropertyChanged(nameof(LineColor));
            }
        }

        [XmlIgnore]
        public Brush LineBrush => _lineBrush ??= new SolidColorBrush(_lineColor);

        [DataMember]
        public float LineThickness { get => _lineThickness; set { _lineThickness = value; OnPropertyChanged(nameof(LineThickness)); } }

        [XmlIgnore]
        public Point RadiusPoint
        {
            get
            {
                // Degrees to radians, then polar offset from the center. Center (100, 200), radius
                // 10, angle 90 gives about (100, 210).
                var angle = _angle / 180 * Math.PI;
                var x = _center.X + _radius * Math.Cos(angle);
                var y = _center.Y + _radius * Math.Sin(angle);
                return new Point(x, y);
            }
        }

        [DataMember]
        public int UtmZone { get => _utmZone; set { _utmZone = value; OnPropertyChanged(nameof(UtmZone)); } }
        
        [DataMember]
        public string UtmNs { get => _utmZoneNs; set { _utmZoneNs = value; OnPropertyChanged(nameof(UtmNs)); } }

        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                // Built on first read from the prefix and Id, then kept until the setter replaces
                // it.
                if (_mapperId == null)
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                return _mapperId;
            }

            set => _mapperId = value;
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // A cached bitmap for this size wins before any other check or drawing work.
            var bm = GetCachedThumbview(width, height);
            if (bm != null)
                return bm;

            if (width == 0 || height == 0)
                return null;

            _thumbviewCanvas ??= new Canvas
            {
                SnapsToDevicePixels = true
            };
            _thumbviewCanvas.Children.Clear();

            // Arrow and text styles come from the editor, so without a CircleOverlayEditor nothing
            // is drawn.
            if (!(Editor is CircleOverlayEditor e))
                return null;

            // aspect ratio of the thumbview
            var aspectRatio = width / (double)height;

            // adjust zoom
            _geoToPixelTransform.PixelSize = new Size(width, height);
            // Fits a geographic extent around the circle to the thumbnail's aspect ratio with a
            // factor of 1.4; the origin and size it yields must be set before any pixel conversion
            // below.
            _geoToPixelTransform.GeoOrigin = Utility.GetAdjustedExtent(Center, Radius, aspectRatio, 1.4, out Size geoSize);
            _geoToPixelTransform.GeoSize = geoSize;

            var p0 = _geoToPixelTransform.GetPixelCoordinate(Center);
            var p1 = _geoToPixelTransform.GetPixelCoordinate(RadiusPoint);

            // add arrow
            var arrow = Utility.CreateArrowPath(p0, p1, true, true, 6, e.MeasurementColor, e.MeasurementThickness, e.MeasurementDashStyle);

            // add circle
            var el = new Ellipse();
            var radiusPixels = _geoToPixelTransform.GetPixelLength(Radius);
            el.Width = radiusPixels * 2;
            el.Height = radiusPixels * 2;
            // Offsetting the top-left corner by the pixel radius centers the ellipse on the
            // center's pixel position.
            Ctrl.Canvas.SetLeft(el, p0.X - radiusPixels);
            Ctrl.Canvas.SetTop(el, p0.Y - radiusPixels);
            el.Stroke = LineBrush;
            el.StrokeThickness = LineThickness;

            // add measure text
            var pathText = Utility.CreateTextPath(Utility.GetCenter(p0, p1), Utility.FormatDistance(Radius), e.MeasurementTextSize * 0.8, e.MeasurementTextColor, angle: Utility.GetTextAngle(Angle));

            // Canvas draws later children on top, so the circle is drawn over the arrow and the
            // text over both.
            _thumbviewCanvas.Children.Add(arrow);
            _thumbviewCanvas.Children.Add(el);
            _thumbviewCanvas.Children.Add(pathText);

            bm = Utility.RenderToBitmap(_thumbviewCanvas, new Size(width, height));
            // Only a successfully rendered bitmap is cached; a null result is returned uncached.
            if (bm != null)
                SetCacheThumbview(bm);
            return bm;
        }

        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            // Moving the center keeps radius and angle, so the whole circle shifts and the radius
            // point follows it.
            if (vertex == VERTEX_INDEX_CENTER)
            {
                Center = coordinates;
                return true;
            }

            if (vertex == VERTEX_INDEX_RADIUS)
            {
                // The radius handle sets both length and direction from its distance and angle to
                // the current center.
                Radius = (float)Utility.GetDistanceAngle(Center, coordinates, out var angle);
                Angle = angle;
                return true;
            }

            return false;
        }

        public bool AddVertex(Point coordinates, int segment)
        {
            throw new NotImplementedException();
        }

        public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
        {
            throw new NotImplementedException();
        }

        public bool DeleteVertex(int index)
        {
            throw new NotImplementedException();
        }

        public GeometryState GetGeometryState() => null;
        
        public void ApplyGeometryState(GeometryState state)
        {
        }

        public GeometryValidityErrors IsGeometryValid() => GeometryValidityErrors.None;

        public Point GetVertex(int vertex)
        {
            if (vertex == VERTEX_INDEX_CENTER)
                return Center;
            
            if (vertex == VERTEX_INDEX_RADIUS)
                return RadiusPoint;

            // Any index other than the two handles yields the origin instead of throwing.
            return new Point(0, 0);
        }

        public int VertexCount => 2;

        public IEnumerable<Point> GetCirclePoints(double dAngle)
        {
            // A step at or below zero becomes 1 and one above 45 becomes 45. A step of 1 yields
            // 360 points for angles 0 to 359, and a step of 5 yields 72.
            if (dAngle <= 0)
                dAngle = 1;
            else if (dAngle > 45)
                dAngle = 45;

            var x0 = Center.X;
            var y0 = Center.Y;
            var r = Radius;
            // Points are produced lazily, and 360 itself is excluded, so callers add the first
            // point again to close the outline.
            for (double angle = 0; angle < 360; angle += dAngle)
            {
                var a = angle * Math.PI / 180;
                // Y is offset by minus the sine, so the sampled Y values mirror RadiusPoint's sign
                // convention.
                yield return new Point(x0 + Math.Cos(a) * r, y0 - Math.Sin(a) * Radius);
            }
        }

        public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
        {
            var folder = new Folder()
            {
                Name = string.IsNullOrEmpty(DisplayName) ? "Circle" : DisplayName,
            };

            var style = new Style() { Id = "lineStyle" + startStyleId++ };
            // KML colors are written in alpha, blue, green, red order, so the WPF channels are
            // passed in that order.
            style.Line = new LineStyle() { Color = new Color32(LineColor.A, LineColor.B, LineColor.G, LineColor.R), Width = LineThickness, LabelVisibility = false};
            style.Balloon = new BalloonStyle();
            styles = new List<Style>() { style };

            var utmCode = $"{UtmZone}{UtmNs}";

            // One-degree sampling plus the repeated first point gives a closed line of 361
            // coordinates.
            var coordinates = GetCirclePoints(1).ToList();
            coordinates.Add(coordinates[0]); // close path
            var lineString = CreateKmlLineString(coordinates, utmCode);

            var placemark = new Placemark()
            {
                StyleUrl = new Uri("#" + style.Id, UriKind.Relative),
                Geometry = lineString,
                Name = "Circle",
                Description = new Description() { Text = $"Radius: {Utility.FormatDistance(Radius)}\nArea: {Utility.FormatArea(Area, 1)}" },
            };
            // The balloon shows the same radius and area text as the placemark description.
            style.Balloon.Text = placemark.Description.Text;

            folder.AddFeature(placemark);

            return folder;
        }

        IEnumerable<LineworkPath> IExportAsLinework.ExportAsLinework()
        {
            // A coarser 5-degree step gives 72 points, 73 with the closing point.
            var coordinates = GetCirclePoints(5).Select(p=> new XYZPoint<double>(p)).ToList();
            coordinates.Add(coordinates[0]); // close path
            yield return new LineworkPath() { Label = DisplayName, LineColor = LineColor, Width = LineThickness, Path = coordinates };
        }

        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {
            // The feature set is created on the first call only, with Layer and Color columns and
            // a projection chosen by the export mode; later calls append polygons to it.
            if (featureSet == null)
            {
                featureSet = new FeatureSet(DotSpatial.Topology.FeatureType.Polygon);
                featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
                featureSet.DataTable.Columns.Add(new DataColumn("Color", typeof(string)));
                if (csvExportMode == CsvExportMode.LatLon)
                    featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                else if (csvExportMode == CsvExportMode.Utm)
                    featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
                else
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
                featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Regular;
            }

            var points = GetCirclePoints(1).ToList();

            var utmCode = $"{UtmZone}{UtmNs}";

            // LatLon mode projects the sampled UTM points to geographic coordinates; other modes
            // convert them as they are.
            var coordinates = csvExportMode == CsvExportMode.LatLon ? GetShapeCoordinatesLatLon(utmCode, points) : GetShapeCoordinates(points);
            coordinates.Add(coordinates[0]); // close path

            var polygon = new Polygon(coordinates);
            var feet = featureSet.AddFeature(polygon);

            // Column 0 holds the layer name and column 1 the formatted line color, matching the
            // columns added when the set was created.
            feet.DataRow.BeginEdit();
            feet.DataRow[0] = DisplayName;
            feet.DataRow[1] = FormatColor(LineColor);
            feet.DataRow.EndEdit();

            return new List<IFeature> { feet };
        }

        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            var utmCode = $"{UtmZone}{UtmNs}";
            double latitude = 0, longitude = 0;
            var culture = useCultureInvariantNumbers ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;

            // Because this method is an iterator, conversion and the unsupported-mode exception
            // happen only as the caller enumerates.
            var points = GetCirclePoints(1);

            foreach (var p in points)
            {
                if (csvExportMode == CsvExportMode.LatLon)
                {
                    CoordsConvert.IUTM2LatLon(p.Y, p.X, utmCode, ref latitude, ref longitude);
                    // Each line is longitude first, then latitude, joined by the delimiter and
                    // formatted with the chosen culture.
                    yield return longitude.ToString(culture) + delimiter.ToString() + latitude.ToString(culture);
                }
                else if (csvExportMode == CsvExportMode.Utm)
                {
                    yield return p.X.ToString(culture) + delimiter.ToString() + p.Y.ToString(culture);
                }
                else
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
            }
        }

        public Drawing GetDrawing()
        {
            // The ellipse geometry inscribed in the extent square is the circle itself.
            var g = new EllipseGeometry(GetExtent());
            var drawing = new GeometryDrawing { Geometry = g };
            double width = LineThickness;
            // With an OverlayEditor, the thickness is multiplied by its GetPixelWidth value;
            // otherwise the raw thickness is used.
            if (Editor is OverlayEditor e)
                width *= e.GetPixelWidth();
            drawing.Pen = new Pen(LineBrush, width);
            // Freezing makes the drawing immutable, so WPF can share it and use it from other
            // threads.
            drawing.Freeze();
            return drawing;
        }

        /// <summary>
        /// Bounding square of the circle; center (100, 200) with radius 10 gives a rect at (90,
        /// 190) of size 20 by 20.
        /// </summary>
        public Rect GetExtent() => new Rect(Center.X - Radius, Center.Y - Radius, Radius * 2, Radius * 2);

        /// <summary>
        /// Falls back to the plain type label when no display name is set.
        /// </summary>
        public override string TypeAndName => string.IsNullOrEmpty(DisplayName) ? "Circle guide" : $"Circle guide \"{DisplayName}\"";
    }
}
