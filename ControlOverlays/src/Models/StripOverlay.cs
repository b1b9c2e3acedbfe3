/*
 * Models a strip as two parallel lines of equal length: a baseline centred on Origin and a top
 * line offset from it by Width. Every corner and the width point are recomputed on demand from
 * Origin, Length, Width and Bearing, so the setters change only those values and each consumer
 * derives fresh geometry when it runs. Thumbnail rendering, KML, shapefile, CSV, linework and WPF
 * drawing exports all read the same derived corners. The vertex methods let an editor drag the
 * origin, the baseline end or the width point, and they turn each drag back into these stored
 * values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media;
using CommonLib.HelperCode;
using ControlLayerManagement;
using SharpKml.Base;
using SharpKml.Dom;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ControlLayerManagement.Models;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using MapLib;
using System.Data;
using System.Xml.Serialization;
using Shapes2DHelper;
using Point = System.Windows.Point;
using Style = SharpKml.Dom.Style;
using LineString = DotSpatial.Topology.LineString;
using Geometry = System.Windows.Media.Geometry;


namespace ControlOverlays.Models
{
  /// <summary>
  /// Only members marked DataMember are serialized, so the derived corner points, the cached brush
  /// and the mapper ID are rebuilt after loading rather than stored.
  /// </summary>
  [DataContract]
  public class StripOverlay : LayerVariables, IGeometryLayer, IExportToKml, IExportAsLinework, IExportToShapefile, IExportToCsv, IDrawing
  {
    // Mapper's ID must start with this string
    public const string MAPPER_ID_PREFIX = "StripOverlay";

    // Index of the origin vertex
    // Index of the rotation vertex
    public const int VERTEX_INDEX_ORIGIN = 0;
    public const int VERTEX_INDEX_ROTATION = 1;
    /// <summary>
    /// Index of the vertex placed at WidthPoint; MoveVertex turns a drag of it into a new Width,
    /// and GetVertex returns WidthPoint for it.
    /// </summary>
    public const int VERTEX_INDEX_WIDTH = 2;


    /// <summary>
    /// Reused by every thumbview render; CreateThumbview resets its origin, geo size and pixel size
    /// before each use.
    /// </summary>
    private readonly GeoToPixelTransform _geoToPixelTransform = new GeoToPixelTransform();
    /// <summary>
    /// Created on first use and cleared at the start of each render, so a thumbview never holds
    /// paths from an earlier render.
    /// </summary>
    private Canvas _thumbviewCanvas;
    private double _length;
    private double _width;
    /// <summary>
    /// Midpoint of the baseline and the start of the width measurement; every derived point is
    /// computed relative to it.
    /// </summary>
    private Point _origin;
    private double _bearing;
    private Color _lineColor = Colors.Blue;
    private Brush _lineBrush;
    private double _lineThickness = 2;
    private bool _arrowAtStart = true;
    private bool _arrowAtEnd = true;
    /// <summary>
    /// Joined with _utmZone into zone strings such as "33S", which the KML, shapefile and CSV
    /// exports pass to coordinate conversion.
    /// </summary>
    private string _utmZoneNs = "S";
    private int _utmZone;


    public StripOverlay()
    {
      _displayName = "Strip";
      // Passes the names of the properties the editor should initialize; Length, Origin and
      // Bearing are not among them.
      OverlayEditor.InitializeProperties(this, nameof(Width), nameof(LineColor),
                                         nameof(LineThickness), nameof(ArrowAtStart), nameof(ArrowAtEnd));
    }


    /// <summary>
    /// Chains to the default constructor so the display name and editor property setup run before
    /// the geometry fields are assigned.
    /// </summary>
    public StripOverlay(Point origin, double length, double width, double bearing) : this()
    {
      _origin = origin;
      _length = length;
      _width = width;
      _bearing = bearing;
    }


    [DataMember]
    public double Length
    {
      get { return _length; }
      set
      {
        _length = value;
        OnPropertyChanged(nameof(Length));
      }
    }


    [DataMember]
    public double Width
    {
      get { return _width; }
      set
      {
        _width = value;
        OnPropertyChanged(nameof(Width));
      }
    }


    [DataMember]
    public Point Origin
    {
      get { return _origin; }
      set
      {
        _origin = value;
        OnPropertyChanged(nameof(Origin));
      }
    }


    [DataMember]
    public double Bearing
    {
      get { return _bearing; }
      set
      {
        _bearing = value;
        OnPropertyChanged(nameof(Bearing));
      }
    }


    [DataMember]
    public Color LineColor
    {
      get { return _lineColor; }
      set
      {
        // Returning early on an unchanged color keeps the cached brush and raises no change
        // notification.
        if (_lineColor == value) {
          return;
        }

        _lineColor = value;
        // Dropping the cached brush makes LineBrush build a new one from the updated color on its
        // next read.
        _lineBrush = null;
        OnPropertyChanged(nameof(LineColor));
      }
    }


    /// <summary>
    /// Builds the SolidColorBrush lazily from the current color and reuses it until LineColor
    /// changes.
    /// </summary>
    [XmlIgnore]
    public Brush LineBrush { get { return _lineBrush ?? (_lineBrush = new SolidColorBrush(_lineColor)); } }


    [DataMember]
    public double LineThickness
    {
      get { return _lineThickness; }
      set
      {
        _lineThickness = value;
        OnPropertyChanged(nameof(LineThickness));
      }
    }


    /// <summary>
    /// Get the arrow flag at the start
    /// </summary>
    [DataMember]
    public bool ArrowAtStart
    {
      get { return _arrowAtStart; }
      set
      {
        _arrowAtStart = value;
        OnPropertyChanged(nameof(ArrowAtStart));
      }
    }


    /// <summary>
    /// Get the arrow flag at the end
    /// </summary>
    [DataMember]
    public bool ArrowAtEnd
    {
      get { return _arrowAtEnd; }
      set
      {
        _arrowAtEnd = value;
        OnPropertyChanged(nameof(ArrowAtEnd));
      }
    }


    /// <summary>
    /// The two baseline endpoints both lie Length / 2 from the origin, with angle arguments that
    /// differ by 180, which centres the baseline on Origin. For example, with Bearing 30 the angles
    /// are 240 here and 60 for BaselineEnd.
    /// </summary>
    [XmlIgnore]
    public Point BaselineStart { get { return Utility.RotatePointDeg(_origin, Length / 2, 90 - Bearing + 180); } }


    /// <summary>
    /// The rotation vertex sits here, so MoveVertex doubles the distance from the origin when this
    /// point is dragged.
    /// </summary>
    [XmlIgnore]
    public Point BaselineEnd { get { return Utility.RotatePointDeg(_origin, Length / 2, 90 - Bearing); } }


    /// <summary>
    /// The top line repeats the baseline construction around WidthPoint instead of Origin, so it
    /// stays parallel to the baseline and equal in length.
    /// </summary>
    [XmlIgnore]
    public Point ToplineStart { get { return Utility.RotatePointDeg(WidthPoint, Length / 2, 90 - Bearing + 180); } }


    [XmlIgnore]
    public Point ToplineEnd { get { return Utility.RotatePointDeg(WidthPoint, Length / 2, 90 - Bearing); } }


    /// <summary>
    /// The angle argument 180 - Bearing is 90 greater than the baseline's 90 - Bearing, which
    /// offsets the top line sideways from the baseline by Width.
    /// </summary>
    [XmlIgnore]
    public Point WidthPoint { get { return Utility.RotatePointDeg(_origin, Width, 180 - Bearing); } }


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


    #region Mapper stuff

    private string _mapperId;

    /// <summary>
    /// Get/set the ID used by Mapper for this StripOverlay.
    /// </summary>
    /// <remarks>Mapper requires unique, consistent IDs for each shape so updates work correctly.</remarks>
    [XmlIgnore]
    public override string MapperId
    {
      get
      {
        // The ID is built once from the prefix and Id and then cached. Assigning null through the
        // setter makes the next read rebuild it.
        if (_mapperId == null)
          _mapperId = MAPPER_ID_PREFIX + Id.ToString();
        return _mapperId;
      }

      set { _mapperId = value; }
    }

    #endregion


    protected override BitmapSource CreateThumbview(int width, int height)
    {
      // See if the image is already cached
      BitmapSource bitmapSource = GetCachedThumbview(width, height);
      // The cache is checked before the size is validated, so a cached image is returned even when
      // the requested size is zero.
      if (bitmapSource != null)
        return bitmapSource;

      // Exit if no width/height are available
      if (width == 0 || height == 0)
        return null;

      // Ensure we have a canvas
      if (_thumbviewCanvas == null)
        _thumbviewCanvas = new Canvas { SnapsToDevicePixels = true };
      _thumbviewCanvas.Children.Clear();

      // Get the overlay editor
      StripOverlayEditor editor = Editor as StripOverlayEditor;
      // Thumbviews need the measurement styling from a StripOverlayEditor; without one, no image
      // is produced after the canvas has already been cleared.
      if (editor == null)
        return null;

      // Setup transform to render the features
      Point baselineStart = BaselineStart;
      Point baselineEnd = BaselineEnd;
      Point topLineStart = ToplineStart;
      Point topLineEnd = ToplineEnd;
      double targetAspectRatio = (double)width / height;
      Size areaSize;
      // The extent is fitted around all four corners to the target aspect ratio, so the geo area
      // maps onto the pixel area without distortion.
      _geoToPixelTransform.GeoOrigin = Utility.GetAdjustedExtent(new List<Point> { baselineStart, baselineEnd, topLineStart, topLineEnd }, targetAspectRatio, 1.1, out areaSize);
      _geoToPixelTransform.GeoSize = areaSize;
      _geoToPixelTransform.PixelSize = new Size(width, height);

      // Draw the line geometry
      Point startPoint = _geoToPixelTransform.GetPixelCoordinate(baselineStart);
      Point endPoint = _geoToPixelTransform.GetPixelCoordinate(baselineEnd);
      // Both strip lines use the overlay's own arrow flags, color and thickness, while the width
      // measurement below uses the editor's measurement styling with arrows at both ends.
      Path baselinePath = Utility.CreateArrowPath(startPoint, endPoint, ArrowAtStart, ArrowAtEnd, 10, LineColor, LineThickness, DashStyles.Solid, true);

      startPoint = _geoToPixelTransform.GetPixelCoordinate(topLineStart);
      endPoint = _geoToPixelTransform.GetPixelCoordinate(topLineEnd);
      Path topLinePath = Utility.CreateArrowPath(startPoint, endPoint, ArrowAtStart, ArrowAtEnd, 10, LineColor, LineThickness, DashStyles.Solid, true);

      // Draw the measurement
      startPoint = _geoToPixelTransform.GetPixelCoordinate(WidthPoint);
      endPoint = _geoToPixelTransform.GetPixelCoordinate(Origin);
      Path measurementPath = Utility.CreateArrowPath(startPoint, endPoint, true, true, 6, editor.MeasurementColor, editor.MeasurementThickness, editor.MeasurementDashStyle, true);

      // Create the measurement label
      Point textPosition = _geoToPixelTransform.GetPixelCoordinate(Utility.GetCenter(Origin, WidthPoint));
      // The label sits at the midpoint between Origin and WidthPoint. It is rotated to match the
      // direction of the width measurement and shows the formatted Width.
      double textAngle = Utility.GetTextAngle(AngleCalcs.GetVectorDirectionsInDegree(WidthPoint, Origin));
      Path measurementLabelPath = Utility.CreateTextPath(textPosition, Utility.FormatDistance(Width), editor.MeasurementTextSize * 0.8, editor.MeasurementTextColor, null, textAngle, 7.0);

      // Assemble the overall result
      _thumbviewCanvas.Children.Add(measurementPath);
      _thumbviewCanvas.Children.Add(baselinePath);
      _thumbviewCanvas.Children.Add(topLinePath);
      _thumbviewCanvas.Children.Add(measurementLabelPath);

      // Get the bitmap
      bitmapSource = Utility.RenderToBitmap(_thumbviewCanvas, new Size(width, height));

      // Cache the thumbview
      if (bitmapSource != null)
        SetCacheThumbview(bitmapSource);

      return bitmapSource;
    }


    #region IGeometryLayer

    /// <summary>
    /// Index 0 moves the whole strip because every derived point follows Origin. Index 1
    /// recalculates Length and Bearing, and index 2 changes only Width. Any other index returns
    /// false and leaves the strip unchanged.
    /// </summary>
    public bool MoveVertex(int vertex, int feature, Point coordinates)
    {
      if (vertex == VERTEX_INDEX_ORIGIN)
        Origin = coordinates;
      else if (vertex == VERTEX_INDEX_ROTATION) {
        // The dragged point becomes BaselineEnd, which lies half the length from the origin. A
        // drag to a point 50 units away therefore gives Length 100, and Bearing = 90 - angle
        // reverses the 90 - Bearing used by BaselineEnd.
        double length = Utility.GetDistanceAngle(Origin, coordinates, out double bearing);
        Length = length * 2;
        Bearing = 90 - bearing;
      }
      else if(vertex == VERTEX_INDEX_WIDTH) {
        // This is the other vertex movement, which can change the strip width
        Width = (Origin - coordinates).Length;
      }
      else {
        return false;
      }

      return true;
    }


    public bool AddVertex(Point coordinates, int segment)
    {
      // The strip always has exactly three vertices, so adding, inserting or deleting vertices is
      // rejected with an exception.
      throw new NotSupportedException();
    }


    public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
    {
      throw new NotSupportedException();
    }


    public bool DeleteVertex(int index)
    {
      throw new NotSupportedException();
    }


    public GeometryState GetGeometryState()
    {
      return null;
    }


    public void ApplyGeometryState(GeometryState state)
    {
    }


    public GeometryValidityErrors IsGeometryValid()
    {
      return GeometryValidityErrors.None;
    }


    /// <summary>
    /// Return the vertex coordinates of the given index
    /// </summary>
    /// <remarks>Cannot take other parameters because we don't know what the caller will do with them, especially maybe label positions</remarks>
    /// <param name="vertex"></param>
    /// <returns></returns>
    public Point GetVertex(int vertex)
    {
      if (vertex == VERTEX_INDEX_ORIGIN)
        return Origin;
      if (vertex == VERTEX_INDEX_ROTATION)
        return BaselineEnd;
      if (vertex == VERTEX_INDEX_WIDTH)
        return WidthPoint;

      // An index outside the three known vertices yields (0, 0) rather than an exception.
      return new Point(0, 0);
    }

    /// <summary>
    /// Matches the three indices handled by GetVertex and MoveVertex.
    /// </summary>
    public int VertexCount { get { return 3; } }

    #endregion


    #region IExportToKml

    /// <summary>
    /// Returns a folder with three placemarks: both strip lines share the line style, and the width
    /// measurement uses the labelled distance style. Both styles go back through the out list, and
    /// callers must place them in the KML document so the "#id" style URLs resolve. Both style IDs
    /// end in startStyleId.
    /// </summary>
    public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
    {
      // Create a horizontal style
      Style HStyle = new Style
      {
        Id = "lineStyle" + startStyleId.ToString(),
        Line = new LineStyle
        {
          Color = new Color32(LineColor.A, LineColor.B, LineColor.G, LineColor.R),
          Width = LineThickness,
          LabelVisibility = false,
        }
      };

      // Create a distance style
      Style DStyle = new Style
      {
        Id = "distanceStyle" + startStyleId.ToString(),
        Line = new LineStyle
        {
          Color = new Color32(LineColor.A, LineColor.B, LineColor.G, LineColor.R),
          Width = 0.25,
          LabelVisibility = true
        },
        Label = new LabelStyle
        {
          Color = new Color32(255, 255, 255, 255),      // opaque white
          Scale = 1.0
        }
      };

      styles = new List<Style> { HStyle, DStyle };

      // Create the overall placemark - used for selections
      Folder folder = new Folder { Name = String.IsNullOrEmpty(DisplayName) ? "Strip/corridor" : DisplayName };

      // Create the vertex text
      string zone = String.Format("{0}{1}", UtmZone, UtmNs);

      // Create the horizontal line
      Uri styleUrl = new Uri("#" + HStyle.Id, UriKind.Relative);
      Placemark placemark = new Placemark {StyleUrl = styleUrl, };
      placemark.Geometry = CreateKmlLineString(new List<Point> {BaselineStart, BaselineEnd}, zone);
      placemark.Name = "Line 1";
      folder.AddFeature(placemark);

      placemark = new Placemark { StyleUrl = styleUrl };
      placemark.Geometry = CreateKmlLineString(new List<Point> { ToplineStart, ToplineEnd }, zone);
      placemark.Name = "Line 2";
      folder.AddFeature(placemark);

      // Create the distance measurement
      styleUrl = new Uri("#" + DStyle.Id, UriKind.Relative);
      placemark = new Placemark { StyleUrl = styleUrl };
      placemark.Geometry = CreateKmlLineString(new List<Point> { WidthPoint, Origin }, zone);
      // The measurement placemark is named with the formatted width, and its style shows that name
      // as a label.
      placemark.Name = Utility.FormatDistance(Width);
      folder.AddFeature(placemark);

      return folder;
    }

    #endregion


    #region IExportToShapefile, IExportToCsv

    /// <summary>
    /// The feature set is passed by ref so one set can collect several overlays. Its columns and
    /// projection are set up only when it is first created here. A later call on an existing set
    /// reuses that projection, and any mode other than LatLon is then treated as UTM.
    /// </summary>
    public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
    {
      if (featureSet == null) {
        featureSet = new FeatureSet(FeatureType.Line);
        featureSet.DataTable.Columns.Add(new System.Data.DataColumn("Layer", typeof(string)));
        featureSet.DataTable.Columns.Add(new System.Data.DataColumn("Width", typeof(double)));
        featureSet.DataTable.Columns.Add(new System.Data.DataColumn("Length", typeof(double)));
        featureSet.DataTable.Columns.Add(new System.Data.DataColumn("Color", typeof(string)));
        featureSet.DataTable.Columns.Add(new System.Data.DataColumn("StartArrow", typeof(bool)));
        featureSet.DataTable.Columns.Add(new System.Data.DataColumn("EndArrow", typeof(bool)));

        // Setup the CSV or Shape format
        if (csvExportMode == CsvExportMode.LatLon) {
          featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
        }
        else if (csvExportMode == CsvExportMode.Utm) {
          featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
        }
        else {
          // The mode check runs only while the feature set is being created; an existing set skips
          // it.
          throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
        }

        featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Regular;
      }

      // Create the coordinates
      string zone = String.Format("{0}{1}", UtmZone, UtmNs);
      // LatLon mode converts the UTM corner points with the zone string, while other modes pass
      // the stored coordinates through unchanged.
      LineString lineString1 =
        new LineString(csvExportMode == CsvExportMode.LatLon
                         ? GetShapeCoordinatesLatLon(zone, new[] {BaselineStart, BaselineEnd})
                         : GetShapeCoordinates(new[] {BaselineStart, BaselineEnd}));
      LineString lineString2 =
        new LineString(csvExportMode == CsvExportMode.LatLon
                         ? GetShapeCoordinatesLatLon(zone, new[] {ToplineStart, ToplineEnd})
                         : GetShapeCoordinates(new[] {ToplineStart, ToplineEnd}));

      List<LineString> lineStrings = new List<LineString> {lineString1, lineString2};
      // Both strip lines form one multi-line feature, so each strip adds one data row; the width
      // measurement is not exported.
      MultiLineString multiLineString = new MultiLineString(lineStrings);

      // Add the finished shape to the featureset
      IFeature feature = featureSet.AddFeature(multiLineString);

      // Add in the data values
      feature.DataRow.BeginEdit();
      // Row indices follow the order in which the columns were added when the set was created:
      // Layer, Width, Length, Color, StartArrow, EndArrow.
      feature.DataRow[0] = DisplayName;
      feature.DataRow[1] = Width;
      feature.DataRow[2] = Length;
      feature.DataRow[3] = FormatColor(LineColor);
      feature.DataRow[4] = ArrowAtStart;
      feature.DataRow[5] = ArrowAtEnd;
      feature.DataRow.EndEdit();

      return new List<IFeature> { feature };
    }


    /// <summary>
    /// Yields the baseline and then the top line as two-point paths that share the label, color and
    /// thickness. Corner points are read only when the sequence is enumerated.
    /// </summary>
    IEnumerable<LineworkPath> IExportAsLinework.ExportAsLinework()
    {
      // Create a path for the left line
      LineworkPath line = new LineworkPath
      {
        Label = DisplayName,
        LineColor = LineColor,
        Width = LineThickness
      };

      line.Path = new List<XYZPoint<double>>
      {
        new XYZPoint(BaselineStart.X, BaselineStart.Y),
        new XYZPoint(BaselineEnd.X, BaselineEnd.Y)
      };

      yield return line;

      // Create a path for the right line
      LineworkPath line2 = new LineworkPath {Label = DisplayName, LineColor = LineColor, Width = LineThickness };

      line2.Path = new List<XYZPoint<double>>
      {
        new XYZPoint(ToplineStart.X, ToplineStart.Y),
        new XYZPoint(ToplineEnd.X, ToplineEnd.Y)
      };

      yield return line2;
    }


    /// <summary>
    /// Yields four lines of "X&lt;delimiter&gt;Y", in the order baseline start, baseline end, top
    /// start, top end. Because this is an iterator, nothing runs, and an unsupported mode does not
    /// throw, until the result is enumerated.
    /// </summary>
    public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
    {
      string zone = String.Format("{0}{1}", UtmZone, UtmNs);

      // Handle the export mode
      Point[] points;
      if (csvExportMode == CsvExportMode.LatLon) {
        double lat = 0.0, lon = 0.0;
        Point ptbs = BaselineStart;
        Point ptbe = BaselineEnd;
        Point ptls = ToplineStart;
        Point ptle = ToplineEnd;

        // The conversion takes northing (Y) before easting (X). Writing longitude into X and
        // latitude into Y makes each output line read longitude then latitude.
        CoordsConvert.IUTM2LatLon(ptbs.Y, ptbs.X, zone, ref lat, ref lon);
        ptbs.X = lon;
        ptbs.Y = lat;

        CoordsConvert.IUTM2LatLon(ptbe.Y, ptbe.X, zone, ref lat, ref lon);
        ptbe.X = lon;
        ptbe.Y = lat;

        CoordsConvert.IUTM2LatLon(ptls.Y, ptls.X, zone, ref lat, ref lon);
        ptls.X = lon;
        ptls.Y = lat;

        CoordsConvert.IUTM2LatLon(ptle.Y, ptle.X, zone, ref lat, ref lon);
        ptle.X = lon;
        ptle.Y = lat;

        points = new[] { ptbs, ptbe, ptls, ptle };
      }
      else if (csvExportMode == CsvExportMode.Utm) {
        points = new[] { BaselineStart, BaselineEnd, ToplineStart, ToplineEnd };
      }
      else {
        throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
      }

      foreach (Point pt in points) {

        // The invariant culture gives a fixed decimal format; otherwise numbers follow the current
        // culture's formatting.
        IFormatProvider provider = useCultureInvariantNumbers ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.CurrentCulture;
        string ret = pt.X.ToString(provider) + delimiter + pt.Y.ToString(provider);
        yield return ret;
      }
    }

    #endregion


    #region IDrawing

    public System.Windows.Media.Drawing GetDrawing()
    {
      DrawingGroup drawing = new DrawingGroup();

      // Create the baseline
      OverlayEditor oe = Editor as OverlayEditor;
      // With no OverlayEditor, or when it returns null, a pixel width of 1 is used.
      double pixelWidth = oe?.GetPixelWidth() ?? 1;
      Geometry baselineGeom = LineOverlay.CreateLineGeometry(BaselineStart, BaselineEnd, pixelWidth, ArrowAtStart, ArrowAtEnd, 10.0);

      GeometryDrawing gm = new GeometryDrawing { Geometry = baselineGeom };         // don't need a fill, because we always just set the line
      // The pen thickness is multiplied by the same pixel width passed to CreateLineGeometry, so
      // line and arrow sizing scale together.
      double adjustedThickness = LineThickness * pixelWidth;
      gm.Pen = new Pen(LineBrush, adjustedThickness);
      gm.Freeze();
      drawing.Children.Add(gm);


      // Create the top path
      Geometry topLineGeom = LineOverlay.CreateLineGeometry(ToplineStart, ToplineEnd, pixelWidth, ArrowAtStart, ArrowAtEnd, 10.0);
      // The top line reuses the baseline's pen; that pen was frozen along with gm, so sharing it
      // between the two drawings is allowed.
      GeometryDrawing gm2 = new GeometryDrawing { Geometry = topLineGeom, Pen = gm.Pen };
      gm2.Freeze();
      drawing.Children.Add(gm2);
      
      // We're done! Freeze it for performance and return
      drawing.Freeze();
      return drawing;
    }

    #endregion


    /// <summary>
    /// Returns the four corners as one flat list, with lineIndices holding the start index of each
    /// polyline in it: here {0, 2}, so points 0–1 form the baseline and 2–3 the top line.
    /// </summary>
    public List<Point> GetPolylines(out List<int> lineIndices)
    {
      lineIndices = null;

      // Create the geometry
      List<Point[]> polylines = new List<Point[]>(2) { new[] { BaselineStart, BaselineEnd }, new[] { ToplineStart, ToplineEnd } };
      if (polylines == null || polylines.Count == 0)
        return null;

      // Create and fill the overall list of points and linestring indices
      lineIndices = new List<int>(polylines.Count);
      List<Point> allPoints = new List<Point>();
      int pointOffset = 0;
      for (int lineNum = 0; lineNum < polylines.Count; lineNum++) {
        // Each offset is recorded before that polyline's points are appended, so it points at the
        // polyline's first point.
        lineIndices.Add(pointOffset);
        Point[] pts = polylines[lineNum];
        allPoints.AddRange(pts);
        pointOffset += pts.Length;
      }

      return allPoints;
    }


    #region Misc/boilerplate

    /// <summary>
    /// Falls back to the bare type label when no display name is set.
    /// </summary>
    public override string TypeAndName
    {
      get
      {
        if (!String.IsNullOrEmpty(DisplayName)) {
          return $"Strip guide \"{DisplayName}\"";
        }

        return $"Strip guide";
      }
    }
    

    #endregion
  }
}
