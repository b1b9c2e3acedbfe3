/*
 * Holds a list of labelled straight lines, each a LineLabel with start and end points in the UTM
 * zone given by UtmZone and UtmNs, and renders and exports them. Every add, remove or item
 * property change is raised again as a property change of the overlay, and SelectedItem together
 * with StateCounter records which line is being edited. Vertex editing treats each line as two
 * vertices, so line i owns vertices 2i and 2i+1. Map drawing goes through a frozen DrawingGroup
 * built by the static line and text geometry helpers, while the thumbnail is a Canvas rendered to
 * a cached bitmap. KML, shapefile, CSV and linework exports all read the same Items, and UtmZone
 * plus UtmNs select the projection for lat/lon output.
 */
using ControlLayerManagement.Models;
using MapLib;
using SharpKml.Dom;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;
using System.Xml.Serialization;
using System.Collections.Specialized;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using System.Data;
using System.Windows.Controls;
using System.Windows.Shapes;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Geometry = System.Windows.Media.Geometry;
using Style = SharpKml.Dom.Style;
using LineString = DotSpatial.Topology.LineString;

namespace ControlOverlays.Models
{
    [DataContract]
    public class LineOverlay : LayerVariables, IGeometryLayer, IExportToKml, IExportAsLinework, IExportToShapefile, IExportToCsv, IDrawing
    {
        /// <summary>
        /// The mapper id is this prefix followed by the layer Id, as built lazily in MapperId.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "LineLabelOverlay";
        /// <summary>
        /// The angle between each arrow barb and the line: PI/15 radians, which is 12 degrees on
        /// either side.
        /// </summary>
        public const double DEFAULT_ARROW_HEAD_ANGLE = Math.PI / 15.0;
        public const double DEFAULT_ARROW_HEAD_SIZE = 10.0;// pixels
        /// <summary>
        /// These match the low bit of a vertex index: even indices address a line's StartPoint and
        /// odd ones its EndPoint.
        /// </summary>
        public const int VERTEX_INDEX_START = 0;
        public const int VERTEX_INDEX_END = 1;

        /// <summary>
        /// The canvas is created once, then cleared and refilled on each thumbnail render that
        /// misses the cache.
        /// </summary>
        Canvas _thumbviewCanvas;
        /// <summary>
        /// Reused by every thumbnail render, with its pixel size and geographic window reset each
        /// time.
        /// </summary>
        readonly GeoToPixelTransform _geoToPixelTransform = new GeoToPixelTransform();
        readonly ObservableCollection<LineLabel> _items = new ObservableCollection<LineLabel>();
        private int _utmZone;
        /// <summary>
        /// The hemisphere letter used with _utmZone. For example, zone 33 with "S" becomes "33S" in
        /// the exports.
        /// </summary>
        string _utmZoneNs = "S";
        private string _mapperId;
        private LineLabel _selectedItem;

        /// <summary>
        /// This counter is incremented whenever SelectedItem changes to a different line, and
        /// StateCounter exposes it so that observers can detect a new selection.
        /// </summary>
        protected volatile int _stateCounter;

        public LineOverlay()
        {
            _displayName = "Lines";
            // Subscribing here lets OnItemsCollectionChanged attach item-level listeners to every
            // line added later.
            Items.CollectionChanged += OnItemsCollectionChanged;
        }

        public LineOverlay(Point startPoint, Point endPoint, string label, bool arrowAtStart, bool arrowAtEnd) : this()
        {
            AddItem(startPoint, endPoint, label, arrowAtStart, arrowAtEnd);
        }

        [DataMember]
        public ObservableCollection<LineLabel> Items
        {
            // The setter below discards its value, so this one collection instance, with its
            // CollectionChanged subscription, stays in place for the object's lifetime.
            get { return _items; }
            // Used by deserializer
            set { }
        }

        [DataMember]
        public int UtmZone
        {
            get { return _utmZone; }
            set
            {
                _utmZone = value;
                OnPropertyChanged(nameof(UtmZone));
            }
        }

        [DataMember]
        public string UtmNs
        {
            get { return _utmZoneNs; }
            set
            {
                _utmZoneNs = value;
                OnPropertyChanged(nameof(UtmNs));
            }
        }

        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                // The id is built on first read. Assigning null through the setter makes it
                // rebuild from the prefix and Id on the next read.
                if (_mapperId == null)
                {
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                }
                return _mapperId;
            }
            set
            {
                _mapperId = value;
            }
        }

        [XmlIgnore]
        public LineLabel SelectedItem
        {
            get
            {
                // When nothing is selected but lines exist, the getter falls back to the last
                // line. For example, with three lines it returns Items[2], and the field keeps
                // that value.
                if (_selectedItem == null && Items.Count > 0)
                {
                    _selectedItem = Items[Items.Count - 1];
                }
                return _selectedItem;
            }
            set
            {
                // Assigning the same line again returns early, so the counter and the change
                // notification only fire for a real change.
                if (_selectedItem == value)
                {
                    return;
                }
                _selectedItem = value;
                _stateCounter++;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }

        [XmlIgnore]
        public int StateCounter
        {
            get { return _stateCounter; }
        }

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // A cached bitmap for this size wins over redrawing. Zero-sized requests return null
            // before any drawing work is done.
            var bm = GetCachedThumbview(width, height);
            if (bm != null)
            {
                return bm;
            }

            if (width == 0 || height == 0)
            {
                return null;
            }

            if (_thumbviewCanvas == null)
            {
                _thumbviewCanvas = new Canvas();
                _thumbviewCanvas.SnapsToDevicePixels = true;
            }
            _thumbviewCanvas.Children.Clear();

            // The measurement colour, thickness, dash style and text size come from a
            // LineOverlayEditor. Without one, no thumbnail is produced.
            var options = ((Editor) as LineOverlayEditor);

            if (options == null)
            {
                return null;
            }

            // The aspect ratio of the target bitmap is passed so the geographic window fitted
            // around all endpoints matches the bitmap's shape. For example, 200x100 gives 2.0.
            double aspectRatio = (double)width / height;
            _geoToPixelTransform.PixelSize = new Size(width, height);
            getExtentPoints(out var minPoint, out var maxPoint);
            var geoExtent = Utility.GetAdjustedExtent(minPoint, maxPoint, aspectRatio, 1.5, out var adjustedMapSize);

            _geoToPixelTransform.GeoOrigin = geoExtent;
            _geoToPixelTransform.GeoSize = adjustedMapSize;
            // A single line is drawn larger: labels use 0.8 of their size with a 10-pixel arrow
            // head. With several lines, labels use 0.5 and arrow heads use 6 pixels (10 * 0.6).
            double arrowMultiplier = Items.Count == 1 ? .8 : .5;
            double arrowSize = Items.Count == 1 ? DEFAULT_ARROW_HEAD_SIZE : DEFAULT_ARROW_HEAD_SIZE * .6;

            foreach (var item in Items)
            {
                var a = _geoToPixelTransform.GetPixelCoordinate(item.StartPoint);
                var b = _geoToPixelTransform.GetPixelCoordinate(item.EndPoint);
                Utility.GetDistanceAngle(item.StartPoint, item.EndPoint, out var innerAngle);
                var path = Utility.CreateArrowPath(a, b, item.ArrowAtStart, item.ArrowAtEnd, arrowSize, item.LineColor, item.LineThickness);
                var mid = Utility.GetCenter(a, b);
                double textAngle = Utility.GetTextAngle(innerAngle);
                // Measurement decorations are shifted along this perpendicular to the text
                // direction, so they sit beside the line instead of on top of it.
                double perpAngle = textAngle + 90;
                var textPath = Utility.CreateTextPath(mid, item.Label, OverlayEditor.PointsToUnits(item.TextSize) * arrowMultiplier, Colors.Black, null, textAngle, DEFAULT_ARROW_HEAD_SIZE);
                double dist = Utility.GetDistanceAngle(item.StartPoint, item.EndPoint, out double angle);
                if (item.ShowDistance)
                {
                    // The dimension arrow has heads at both ends and is offset by -20 * multiplier
                    // along the perpendicular, which is -16 for one line and -10 for several.
                    var distArrowPath = Utility.CreateArrowPath(a, b, true, true, 6, options.MeasurementColor, options.MeasurementThickness, options.MeasurementDashStyle, offset: -20 * arrowMultiplier, offsetAngle: perpAngle);
                    _thumbviewCanvas.Children.Add(distArrowPath);
                    var meastxtPath = Utility.CreateTextPath(mid, Utility.FormatDistance(dist), options.MeasurementTextSize * arrowMultiplier, Colors.Black, null, textAngle, -12 * arrowMultiplier);
                    _thumbviewCanvas.Children.Add(meastxtPath);
                }
                // The line and its label are added after any measurement elements, so later
                // children draw on top within the canvas.
                _thumbviewCanvas.Children.Add(path);
                _thumbviewCanvas.Children.Add(textPath);
            }

            // Only a successfully rendered bitmap is cached, so a failed render is attempted again
            // on the next request.
            bm = Utility.RenderToBitmap(_thumbviewCanvas, new Size(width, height));
            if (bm != null)
            {
                SetCacheThumbview(bm);
            }

            return bm;
        }

        /// <summary>
        /// Computes the axis-aligned box around every start and end point. With no items the
        /// results stay at double.MaxValue for the minimum and double.MinValue for the maximum.
        /// </summary>
        private void getExtentPoints(out Point bottomLeft, out Point topRight)
        {
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (var item in Items)
            {
                var pt = item.StartPoint;
                if (pt.X < minX)
                {
                    minX = pt.X;
                }
                if (pt.X > maxX)
                {
                    maxX = pt.X;
                }
                if (pt.Y < minY)
                {
                    minY = pt.Y;
                }
                if (pt.Y > maxY)
                {
                    maxY = pt.Y;
                }
                pt = item.EndPoint;
                if (pt.X < minX)
                {
                    minX = pt.X;
                }
                if (pt.X > maxX)
                {
                    maxX = pt.X;
                }
                if (pt.Y < minY)
                {
                    minY = pt.Y;
                }
                if (pt.Y > maxY)
                {
                    maxY = pt.Y;
                }
            }
            bottomLeft = new Point(minX, minY);
            topRight = new Point(maxX, maxY);
        }

        #region IGeometryLayer members

        /// <summary>
        /// The vertex index encodes the line and the endpoint. For example, vertex 5 gives index 5
        /// &gt;&gt; 1 = 2 with the low bit set, so Items[2].EndPoint moves. Out-of-range indices
        /// change nothing and return false.
        /// </summary>
        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            int count = Items.Count * 2;
            if (vertex >= 0 && vertex < count)
            {
                int index = vertex >> 1;
                var item = Items[index];
                if ((vertex & 1) > 0)
                {
                    item.EndPoint = coordinates;
                }
                else
                {
                    item.StartPoint = coordinates;
                }
                return true;
            }
            return false;
        }

        public bool DeleteVertex(int index)
        {
            // Each line always keeps exactly two vertices, so removing, appending or inserting
            // vertices throws NotSupportedException.
            throw new NotSupportedException();
        }

        public bool AddVertex(Point coordinates, int segment)
        {
            throw new NotSupportedException();
        }

        public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
        {
            throw new NotSupportedException();
        }

        public GeometryState GetGeometryState()
        {
            // No geometry snapshot is produced here, and ApplyGeometryState below leaves the lines
            // unchanged.
            return null;
        }

        public void ApplyGeometryState(GeometryState state)
        {
        }

        /// <summary>
        /// Tests if the geometry is in a valid state
        /// </summary>
        /// <returns>Returns none if the geometry is valid, otherwise a combination of errors</returns>
        public GeometryValidityErrors IsGeometryValid()
        {
            return GeometryValidityErrors.None;
        }

        /// <summary>
        /// Uses the same encoding as MoveVertex: vertex &gt;&gt; 1 picks the line and the low bit
        /// picks the end. Any index outside 0..VertexCount-1 returns (0, 0) instead of throwing.
        /// </summary>
        public Point GetVertex(int vertex)
        {
            int count = Items.Count * 2;
            if (vertex >= 0 && vertex < count)
            {
                int index = vertex >> 1;
                var item = Items[index];
                return ((vertex & 1) > 0) ? item.EndPoint : item.StartPoint;
            }
            return new Point(0, 0);
        }
        #endregion IGeometryLayer members

        public LineLabel AddItem(LineLabel item)
        {
            // The passed instance is not added. A new LineLabel is created and its style fields
            // are copied over, so the caller's object stays outside the collection.
            var newItem = AddItem(item.StartPoint, item.EndPoint, item.Label, item.ArrowAtStart, item.ArrowAtEnd);
            newItem.TextSize = item.TextSize;
            newItem.LineColor = item.LineColor;
            newItem.LineThickness = item.LineThickness;
            newItem.ShowDistance = item.ShowDistance;
            return newItem;
        }

        /// <summary>
        /// Adds a new line to the workspace
        /// </summary>
        /// <param name="startPoint">Coordinate of the line start in the UTM grid of the workspace</param>
        /// <param name="endPoint">Coordinate of the line end in the UTM grid of the workspace</param>
        /// <param name="label">Text to label the line</param>
        /// <returns>The created LineLabel <see cref="LineLabel"/></returns>
        public LineLabel AddItem(Point startPoint, Point endPoint, string label)
        {
            var item = new LineLabel { StartPoint = startPoint, EndPoint = endPoint, Label = label };
            // Adding fires CollectionChanged, which subscribes to the new line's changes. The new
            // line then becomes the selection, which bumps StateCounter.
            Items.Add(item);
            SelectedItem = item;
            OnPropertyChanged(nameof(Items));
            return item;
        }

        public LineLabel AddItem(Point startPoint, Point endPoint, string label, bool arrowAtStart, bool arrowAtEnd)
        {
            var item = new LineLabel { StartPoint = startPoint, EndPoint = endPoint, Label = label, ArrowAtStart = arrowAtStart, ArrowAtEnd = arrowAtEnd };
            Items.Add(item);
            SelectedItem = item;
            OnPropertyChanged(nameof(Items));
            return item;
        }

        public bool RemoveItem(LineLabel item)
        {
            // Removing a line that is not in the list returns false and leaves the selection
            // untouched.
            if (!Items.Contains(item))
            {
                return false;
            }
            Items.Remove(item);
            // The selection moves to the last remaining line, or to null once the list is empty.
            SelectedItem = Items.Count > 0 ? Items[Items.Count - 1] : null;
            OnPropertyChanged(nameof(Items));
            return true;
        }

        protected void OnItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // CollectionChanged event is fired when working within the collection,
            // but we want to raise PropertyChanged event also when the changes are made
            // to the individual items
            if (args.Action == NotifyCollectionChangedAction.Remove)
            {
                // Detaching from removed lines keeps them from raising overlay property changes
                // after they leave the collection.
                foreach (LineLabel item in args.OldItems)
                {
                    item.PropertyChanged -= OnItemPropertyChanged;
                }
            }
            if (args.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (LineLabel item in args.NewItems)
                {
                    item.PropertyChanged += OnItemPropertyChanged;
                }
            }
        }

        protected virtual void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The item's property name is forwarded unchanged. For example, a line's LineColor
            // change reaches overlay listeners as "LineColor".
            base.OnPropertyChanged(e.PropertyName);
        }

        public int VertexCount
        {
            // Always twice the line count, matching the index range accepted by MoveVertex and
            // GetVertex.
            get { return Items.Count * 2; }
        }

        #region IExportToKml members

        /// <summary>
        /// Exports the overlay to Kml features to be saved to KMZ archive.
        /// </summary>
        /// <param name="startStyleId">The first kml style id to be used. Subsequent styles may use increasing number sequence.</param>
        /// <param name="styles">The kml styles used by the overlay.</param>
        /// <returns>Folder with kml features corresponding to overlay items.</returns>
        public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
        {
            var root = new Folder()
            {
                Name = string.IsNullOrEmpty(DisplayName) ? "Lines" : DisplayName,
            };

            styles = new List<Style>();
            // The zone string, such as "33S", is passed to CreateKmlLineString for each line.
            string zone = $"{UtmZone}{UtmNs}";

            for (int i = 0; i < Items.Count; i++)
            {
                var item = Items[i];

                // Each line gets its own style, and the id counter is advanced once per line.
                // Starting at 5 with three lines yields lineStyle5, lineStyle6 and lineStyle7.
                var styleline = new Style() { Id = $"lineStyle{startStyleId++}" };
                styleline.Line = new LineStyle
                {
                    Color = new SharpKml.Base.Color32(item.LineColor.A, item.LineColor.B, item.LineColor.G, item.LineColor.R),
                    Width = item.LineThickness,
                    LabelVisibility = true
                };
                styleline.Label = new LabelStyle
                {
                    Color = new SharpKml.Base.Color32(255, 255, 255, 255),
                    Scale = item.TextSize / 12,
                };
                var style = styleline;
                styles.Add(style);

                var styleUrl = new Uri("#" + style.Id, UriKind.Relative);

                var polygon = new Placemark { StyleUrl = styleUrl };

                polygon.Name = item.Label;
                if (item.ShowDistance)
                {
                    double dist = Utility.GetDistanceAngle(item.StartPoint, item.EndPoint, out var _);
                    polygon.Description = new Description()
                    {
                        Text = "Length: " + Utility.FormatDistance(dist)
                    };
                    // The balloon repeats the length text from the description, so clicking the
                    // placemark shows the measured distance.
                    style.Balloon = new BalloonStyle
                    {
                        DisplayMode = DisplayMode.Default,
                        BackgroundColor = new SharpKml.Base.Color32(255, 255, 255, 255),
                        TextColor = new SharpKml.Base.Color32(255, 0, 0, 0),
                        Text = polygon.Description.Text
                    };
                }

                polygon.Geometry = CreateKmlLineString(new List<Point>(2) { item.StartPoint, item.EndPoint }, zone);
                root.AddFeature(polygon);
            }
            return root;
        }

        #endregion IExportToKml members

        #region IExportToShapefile members

        /// <summary>
        /// Exports the overlay to a shape file.
        /// </summary>
        /// <param name="featureSet">The feature set where the shapes will be added. If the feature set is null, a new
        /// line feature set will be created in the projection corresponding to the <see cref="UtmZone"/>
        /// and <see cref="UtmNs"/> properties.</param>
        /// <returns>The feature set with shapes added.</returns>
        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {
            // A new feature set is only created when the caller passes null. Its five attribute
            // columns fix the order that the DataRow indices 0 to 4 below depend on, so a set
            // passed in must have the same leading columns.
            if (featureSet == null)
            {
                featureSet = new FeatureSet(FeatureType.Line);
                DataTable dt = featureSet.DataTable;
                dt.Columns.Add(new DataColumn("Layer", typeof(string)));
                dt.Columns.Add(new DataColumn("Label", typeof(string)));
                dt.Columns.Add(new DataColumn("Color", typeof(string)));
                dt.Columns.Add(new DataColumn("StartArrow", typeof(bool)));
                dt.Columns.Add(new DataColumn("EndArrow", typeof(bool)));

                // The export mode only decides the projection when the set is created here. Modes
                // other than LatLon and Utm throw at that point.
                if (csvExportMode == CsvExportMode.LatLon)
                {
                    featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                }
                else if(csvExportMode == CsvExportMode.Utm)
                {
                    featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
                }
                else
                {
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                }
                featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Regular;
            }

            var list = new List<IFeature>();

            string zone = $"{UtmZone}{UtmNs}";

            for (int i = 0; i < Items.Count; i++)
            {
                var item = Items[i];

                // LatLon mode converts the two UTM endpoints through the zone string. Any other
                // mode reaches GetShapeCoordinates, which can only happen when the caller supplied
                // an existing feature set.
                var line = new LineString(
                    csvExportMode == CsvExportMode.LatLon ?
                        GetShapeCoordinatesLatLon(zone, new Point[] { item.StartPoint, item.EndPoint })
                        : GetShapeCoordinates(new Point[] { item.StartPoint, item.EndPoint })
                    );
                var f = featureSet.AddFeature(line);
                // The attribute values are written between BeginEdit and EndEdit so the row is
                // updated as a single edit.
                f.DataRow.BeginEdit();
                f.DataRow[0] = DisplayName;
                f.DataRow[1] = item.Label;
                f.DataRow[2] = FormatColor(item.LineColor);
                f.DataRow[3] = item.ArrowAtStart;
                f.DataRow[4] = item.ArrowAtEnd;
                f.DataRow.EndEdit();

                list.Add(f);
            }

            return list;
        }

        #endregion IExportToShapefile members

        #region IExportAsLinework

        IEnumerable<LineworkPath> IExportAsLinework.ExportAsLinework()
        {
            // This is an explicit interface member and a lazy iterator: nothing is built until the
            // caller enumerates. Each path carries the overlay's DisplayName rather than the
            // line's own label.
            foreach (var item in Items ?? Enumerable.Empty<LineLabel>())
            {
                yield return new LineworkPath()
                {
                    Label = this.DisplayName,
                    LineColor = item.LineColor,
                    Width = item.LineThickness,
                    Path = new List<XYZPoint<double>>() {
                        new XYZPoint(item.StartPoint),
                        new XYZPoint(item.EndPoint)
                    }
                };
            }
        }

        #endregion IExportAsLinework

        #region IExportToCsv

        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            // Each line yields three strings: the start point with an optional quoted label, the
            // end point, and an empty separator line. Because this is an iterator, an unsupported
            // mode throws only during enumeration and only when there is at least one line.
            string utmZoneNs = $"{UtmZone}{UtmNs}";

            for (int i = 0; i < Items.Count; i++)
            {
                var item = Items[i];
                Point pt1 = item.StartPoint, pt2 = item.EndPoint;
                if (csvExportMode == CsvExportMode.LatLon)
                {
                    // In LatLon mode both endpoints are replaced by their projected values before
                    // formatting. Utm mode writes the stored coordinates as they are.
                    Utility.ProjectLine(pt1, pt2, utmZoneNs, out pt1, out pt2);
                }
                else if (csvExportMode != CsvExportMode.Utm)
                {
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                }
                //Add start point.................
                string line = string.Empty;
                // Numbers are formatted with the current culture unless invariant numbers are requested.
                var culture = useCultureInvariantNumbers ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
                line += pt1.X.ToString(culture);
                line += delimiter.ToString();
                line += pt1.Y.ToString(culture);
                if (!string.IsNullOrEmpty(item.Label))
                {
                    line += delimiter.ToString();
                    // Double quotes in the label become single quotes before it is wrapped in
                    // quotes. For example, He said "hi" is written as "He said 'hi'".
                    var txt = string.Format("\"{0}\"", item.Label.Replace('"', '\''));
                    line += txt;
                }
                yield return line;
                //..................Add End point
                line = pt2.X.ToString(culture);
                line += delimiter.ToString();
                line += pt2.Y.ToString(culture);
                yield return line;
                yield return string.Empty;
            }
        }

        #endregion IExportToCsv

        #region IDrawing

        public Drawing GetDrawing()
        {
            var group = new DrawingGroup();
            var editor = Editor as OverlayEditor;
            // The editor's pixel width scales pixel-based sizes into drawing units. Without an
            // OverlayEditor, one unit is treated as one pixel.
            double pixelWidth = (editor != null) ? editor.GetPixelWidth() : 1.0;

            foreach (var item in Items)
            {
                var linegeometry = CreateLineGeometry(item.StartPoint, item.EndPoint, pixelWidth, item.ArrowAtStart, item.ArrowAtEnd, DEFAULT_ARROW_HEAD_SIZE);
                // Line
                var linedrawing = new GeometryDrawing()
                {
                    Geometry = linegeometry,
                };
                // LineThickness is given in pixels, so it is multiplied by the pixel width. For
                // example, a thickness of 2 at a pixel width of 0.5 gives a pen width of 1.
                double lineWidth = item.LineThickness * pixelWidth;
                linedrawing.Pen = new Pen(item.LineBrush, lineWidth);
                // Each drawing and the group are frozen, which makes them immutable WPF objects
                // that can be shared and drawn without change tracking.
                linedrawing.Freeze();
                group.Children.Add(linedrawing);
                // Text
                if (!string.IsNullOrEmpty(item.Label))
                {
                    var center = Utility.GetCenter(item.StartPoint, item.EndPoint);
                    // The label is centred on the line's midpoint and rotated to the line's
                    // direction, with CreateTextGeometry applying its offset perpendicular to the
                    // text.
                    var textgeometry = CreateTextGeometry(item.Label, center, item.TextSize, Utility.GetTextAngle(item.StartPoint, item.EndPoint), pixelWidth);
                    var textdrawing = new GeometryDrawing()
                    {
                        Geometry = textgeometry,
                        Brush = Brushes.Black
                    };
                    textdrawing.Freeze();
                    group.Children.Add(textdrawing);
                }
            }
            group.Freeze();
            return group;
        }

        public static Geometry CreateLineGeometry(Point start, Point end, double pixelSize = 1.0, bool arrowAtStart = false, bool arrowAtEnd = false, double arrowHeadSize = DEFAULT_ARROW_HEAD_SIZE)
        {
            // Without arrows, a plain LineGeometry is enough. The StreamGeometry path below is
            // only needed to add barb figures.
            if (!(arrowAtStart || arrowAtEnd))
            {
                return new LineGeometry(start, end);
            }
            double dx = end.X - start.X;
            // The y difference is negated so the angle is measured with y pointing the other way.
            // The barb points below then subtract the sine term from y to match.
            double dy = -(end.Y - start.Y);
            double angle = Math.Atan2(dy, dx);
            double arrowPos1 = angle + DEFAULT_ARROW_HEAD_ANGLE;
            double arrowPos2 = angle - DEFAULT_ARROW_HEAD_ANGLE;
            // For a horizontal line from (0,0) to (100,0) with size 10 and pixelSize 1: cos 12
            // degrees * 10 is about 9.78 and sin 12 degrees * 10 is about 2.08. The start barbs
            // land at (9.78, -2.08) and (9.78, 2.08), and the end barbs at (90.22, 2.08) and
            // (90.22, -2.08).
            var delta = Math.Cos(arrowPos1) * arrowHeadSize * pixelSize;
            var delta2 = Math.Sin(arrowPos1) * arrowHeadSize * pixelSize;
            var end1Barb1 = new Point(start.X + delta, start.Y - delta2);
            var end1Barb2 = new Point(end.X - delta, end.Y + delta2);
            delta = Math.Cos(arrowPos2) * arrowHeadSize * pixelSize;
            delta2 = Math.Sin(arrowPos2) * arrowHeadSize * pixelSize;
            var end2Barb1 = new Point(start.X + delta, start.Y - delta2);
            var end2Barb2 = new Point(end.X - delta, end.Y + delta2);
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // Every figure is begun unfilled and open, so only stroked lines are produced.
                // Each arrow is its own figure, running barb, tip, barb.
                context.BeginFigure(start, false, false);
                context.LineTo(end, true, true);
                if (arrowAtStart)
                {
                    context.BeginFigure(end1Barb1, false, false);
                    context.LineTo(start, true, true);
                    context.LineTo(end2Barb1, true, true);
                }
                if (arrowAtEnd)
                {
                    context.BeginFigure(end1Barb2, false, false);
                    context.LineTo(end, true, true);
                    context.LineTo(end2Barb2, true, true);
                }
            }
            return geometry;
        }

        public static Geometry CreateTextGeometry(string text, Point center, double sizePoints, double angle = 0.0, double pixelSize = 1.0, double sizeRelativeOffset = 0.3, double absoluteOffset = 0)
        {
            // The point size is converted to pixels and then scaled by pixelSize into drawing
            // units, the same conversion used for line widths.
            double sizePixels = OverlayEditor.PointsToUnits(sizePoints) * pixelSize;
            var formattedText = new FormattedText(text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Arial"),
                sizePixels,
                Brushes.Black)
            {
                TextAlignment = TextAlignment.Center
            };
            // The text is laid out around the origin with centred alignment, so the later
            // transforms rotate it about its horizontal centre before moving it.
            var geometry = formattedText.BuildGeometry(new Point(0, 0));
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(1, -1)); // Flip the y axis
            angle = Utility.GetTextAngle(angle);
            transform.Children.Add(new RotateTransform(angle));
            // The text is pushed away from the centre along the direction 90 degrees from its own
            // angle. With sizePixels 20 and the default offsets, rel = 1.3 * 20 = 26, so at angle
            // 0 it shifts (0, 26).
            double angleRadian = (angle + 90) / 180.0 * Math.PI;
            double rel = (1 + sizeRelativeOffset) * sizePixels + absoluteOffset * pixelSize;
            double dx = rel * Math.Cos(angleRadian);
            double dy = rel * Math.Sin(angleRadian);
            transform.Children.Add(new TranslateTransform(center.X + dx, center.Y + dy)); // Move to final position
            geometry.Transform = transform;
            return geometry;
        }

        #endregion IDrawing

        public override string TypeAndName
        {
            get
            {
                // For example, a DisplayName of Roads gives Line labels "Roads", and an empty name
                // gives just Line labels.
                if (!string.IsNullOrEmpty(this.DisplayName))
                {
                    return "Line labels \"" + this.DisplayName + "\"";
                }
                return "Line labels";
            }
        }
    }
}
