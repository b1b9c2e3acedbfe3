/*
 * Keeps a layer of labelled map points stored in UTM coordinates. The layer's zone and hemisphere
 * (UtmZone, UtmNs) are shared by every coordinate conversion. The importers convert shapefile,
 * KML, DXF, CSV, PctXyz and benchmark-file points into Items. When the layer has no zone yet, most
 * importers let the first converted point fix it. The same items are exported as KML placemarks,
 * shapefile features, CSV lines or marker copies, and are rendered both as a frozen WPF drawing
 * and as a cached thumbnail bitmap. Moving a point re-reads its height from ElevationLayers unless
 * its value is locked. SelectedItem and ElevationsSourceMode changes bump a state counter so
 * appearance-only edits can be detected.
 */
using CommonLib.HelperCode;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using Mapper;
using MapLib;
using netDxf.Entities;
using Shapes;
using Shapes2DHelper;
using SharpKml.Dom;
using SharpKml.Dom.GX;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using ScriptableActions;
using TrimbleDotGpsLib.Multiplane;
using Point = System.Windows.Point;
using Geometry = System.Windows.Media.Geometry;
using Style = SharpKml.Dom.Style;

namespace ControlOverlays.Models {
  /// <summary>
  /// Point-label layer. Items is the data contract's payload; the zone fields travel with it so
  /// stored UTM locations can be turned back into latitude and longitude.
  /// </summary>
  [DataContract]
  public class PointOverlay : LayerVariables, IGeometryLayer, IExportToKml, IExportAsMarkers,
    IExportToShapefile, IImportShapefile, IImportKml, IImportDxf, IExportToCsv, IImportCsv, IImportPctxyz, IDrawing {

    /// <summary>
    /// Prefix of the default MapperId; the layer's Id is appended to it, so the id is unique per
    /// layer.
    /// </summary>
    public const string MAPPER_ID_PREFIX = "PointLabelOverlay";

    /// <summary>
    /// Created once by CreateThumbview and cleared on every call, so thumbnails reuse one canvas
    /// instead of building a new visual tree each time.
    /// </summary>
    private Canvas _thumbviewCanvas;
    /// <summary>
    /// Not serialized; it must be assigned again after loading before GetElevation can return
    /// anything.
    /// </summary>
    private LayerVariablesCollection _elevationLayers;
    private ElevationsGridSourceMode _elevationsSourceMode;

    /// <summary>
    /// Null until first read; MapperId fills it lazily or takes an explicit value from its setter.
    /// </summary>
    private string _mapperId;

    /// <summary>This is a list of the label points to be displayed</summary>
    [DataMember] public ObservableCollection<PointLabel> Items { get; private set; } = new ObservableCollection<PointLabel>();


    /// <summary>
    /// -1 marks "no zone yet". ConverterToUtm, ImportPctxyzShapes and
    /// ImportMultiplaneBenchmarkPoints treat any value &lt;= 0 as unset, while the XYZPoint
    /// importer only treats negative values that way.
    /// </summary>
    private int _utmZone = -1;
    private string _utmZoneNs = "S";

    /// <summary>
    /// Reused by every CreateThumbview call. Its pixel size, origin and geographic size are reset
    /// before any point is projected.
    /// </summary>
    private readonly GeoToPixelTransform _geoToPixelTransform = new GeoToPixelTransform();

    private PointLabel _selectedItem;




    /// <summary>
    /// Sets the default name and links the layer to surfaces before the editor initializes the two
    /// listed properties.
    /// </summary>
    public PointOverlay() {
      _displayName = "Points";
      LinkedToSurfaces = true;
      OverlayEditor.InitializeProperties(this, new string[] { nameof(ElevationsSourceMode), nameof(LinkedToSurfaces) });
    }

    /// <summary>
    /// Zone and hemisphere are set before the item is added, so the point is interpreted in that
    /// zone from the start. AddItem also makes it the selected item.
    /// </summary>
    public PointOverlay(Point point, double value, string label, int utmZone, string utmNs) : this() {
      UtmZone = utmZone;
      UtmNs = utmNs;
      AddItem(point, value, label);
    }



    /// <summary>UTM zone of the points</summary>
    [DataMember]
    public int UtmZone {
      get { return _utmZone; }
      set {
        _utmZone = value;
        OnPropertyChanged(nameof(UtmZone));
      }
    }

    /// <summary>UTM zone hemisphere of the points</summary>
    [DataMember]
    public string UtmNs {
      get { return _utmZoneNs; }
      set {
        _utmZoneNs = value;
        OnPropertyChanged(nameof(UtmNs));
      }
    }

    /// <summary>Elevation layers to use when computing the height of point labels</summary>
    [XmlIgnore]
    public LayerVariablesCollection ElevationLayers {
      get { return _elevationLayers; }
      set {
        // Only a different collection raises the change event; assigning the same instance again
        // is silent.
        if (_elevationLayers != value) {
          _elevationLayers = value;
          OnPropertyChanged(nameof(ElevationLayers));
        }
      }
    }

    /// <summary>How to apply the elevation layers when determining heights</summary>
    [DataMember]
    public ElevationsGridSourceMode ElevationsSourceMode {
      get { return _elevationsSourceMode; }
      set {
        _elevationsSourceMode = value;
        // Changing the mode alters how heights are chosen without touching Items, so the counter
        // is bumped to mark the visual change.
        _stateCounter++;
        OnPropertyChanged(nameof(ElevationsSourceMode));
      }
    }

    /// <summary>Unique id of the overlay (used by the mapper control to track items on screen)</summary>
    [XmlIgnore]
    public override string MapperId {
      get {
        // Built once from the prefix and Id, e.g. Id 7 gives "PointLabelOverlay7". Later Id
        // changes are not reflected, and a value assigned through the setter is kept as is.
        if (_mapperId == null) {
          _mapperId = MAPPER_ID_PREFIX + this.Id.ToString();
        }
        return _mapperId;
      }
      set {
        _mapperId = value;
      }
    }


    /// <summary>Selected item (point label)</summary>
    [XmlIgnore]
    public PointLabel SelectedItem {
      get {
        // With nothing selected, the getter falls back to the last item and stores it without
        // raising a change event. Reading the property can therefore change the selection
        // silently.
        if (_selectedItem == null && Items.Count > 0) {
          _selectedItem = Items[Items.Count - 1];
        }

        return _selectedItem;
      }
      set {
        // Re-assigning the current item returns early, so it neither bumps the state counter nor
        // raises an event.
        if (_selectedItem == value) {
          return;
        }
        _selectedItem = value;
        _stateCounter++;
        OnPropertyChanged(nameof(SelectedItem));
      }
    }

    /// <summary>For changes that do affect the appearance of the shapes but not the data, it's hard to track
    /// whether we have reverted to a previous state without manually tracking these changes.</summary>
    [XmlIgnore]
    public int StateCounter {
      get {
        return _stateCounter;
      }
    }
    /// <summary>For changes that do affect the appearance of the shapes but not the data, it's hard to track
    /// whether we have reverted to a previous state without manually tracking these changes.</summary>
    protected volatile int _stateCounter = 0;

    /// <summary>
    /// Order matters here. A cached bitmap for the same size wins first. A zero size yields null.
    /// The canvas is emptied before the editor check, so even a null result leaves no stale shapes.
    /// The geo-to-pixel transform must be fully set before the loop projects any point.
    /// </summary>
    protected override BitmapSource CreateThumbview(int width, int height) {
      var cached = GetCachedThumbview(width, height);
      if (cached != null) {
        return cached;
      }
      if (width == 0 || height == 0) { return null; }
      if (_thumbviewCanvas == null) {
        _thumbviewCanvas = new Canvas() { SnapsToDevicePixels = true };
      }
      _thumbviewCanvas.Children.Clear();
      if (!(Editor is PointOverlayEditor)) {
        return null;
      }

      // For example, 200 by 100 pixels gives an aspect of 2.0, which is passed on so the fitted
      // extent matches the bitmap's shape.
      double aspect = (double)width / (double)height;

      _geoToPixelTransform.PixelSize = new System.Windows.Size(width, height);
      Point min, max;
      getExtentPoints(out min, out max);
      // A single point, or several at the same spot, gives a zero-size extent. Widening each side
      // by 100 units turns it into a 200 by 200 box so the scaling has something to fit.
      if (min == max) {
        min.X -= 100;
        min.Y -= 100;
        max.X += 100;
        max.Y += 100;
      }
      _geoToPixelTransform.GeoOrigin = Utility.GetAdjustedExtent(min, max, aspect, 1.5, out var geoSize);
      _geoToPixelTransform.GeoSize = geoSize;

      // A lone point gets text at 0.8 of its editor size; with several points the text shrinks to
      // 0.5 so labels crowd less.
      double size2 = this.Items.Count == 1 ? 0.8 : 0.5;
      foreach (var item in Items) {
        var p = _geoToPixelTransform.GetPixelCoordinate(item.Location);

        var path = Utility.CreateTextPath(p, item.Label, OverlayEditor.PointsToUnits(item.TextSize) * size2, Colors.Black);
        _thumbviewCanvas.Children.Add(path);
        // The dot is 3 pixels wide; shifting it left and up by 1.5 centers it on the projected
        // point.
        var ellipse = new System.Windows.Shapes.Ellipse() { Width = 3.0, Height = 3.0 };
        Canvas.SetLeft(ellipse, p.X - 1.5);
        Canvas.SetTop(ellipse, p.Y - 1.5);
        ellipse.Fill = new SolidColorBrush(item.SymbolColor);
        _thumbviewCanvas.Children.Add(ellipse);
      }
      var thumbview = Utility.RenderToBitmap(_thumbviewCanvas, new System.Windows.Size(width, height));
      // Only a successful render is cached, so a failed one is tried again on the next call.
      if (thumbview != null) {
        SetCacheThumbview(thumbview);
      }
      return thumbview;
    }


    /// <summary>
    /// Bounding box of all item locations. With no items, bottomLeft stays at (MaxValue, MaxValue)
    /// and topRight at (MinValue, MinValue).
    /// </summary>
    private void getExtentPoints(out Point bottomLeft, out Point topRight) {
      double left = double.MaxValue;
      double bottom = double.MaxValue;
      double right = double.MinValue;
      double top = double.MinValue;
      foreach (var item in Items) {
        var p = item.Location;
        if (p.X < left) { left = p.X; }
        if (p.X > right) { right = p.X; }
        if (p.Y < bottom) { bottom = p.Y; }
        if (p.Y > top) { top = p.Y; }
      }
      bottomLeft = new Point(left, bottom);
      topRight = new Point(right, top);
    }

    /// <summary>
    /// The vertex index is the item index; feature is not used. Unless the item's value is locked,
    /// its height is re-read from the elevation layers at the new spot, and a spot with no
    /// elevation gives 0. An index outside Items returns false and changes nothing.
    /// </summary>
    public bool MoveVertex(int vertex, int feature, Point coordinates) {
      if (vertex >= 0 && vertex < Items.Count) {
        var item = Items[vertex];
        item.Location = coordinates;
        if (!item.ValueIsLocked) {
          var elev = GetElevation(coordinates);
          item.Value = !elev.HasValue ? 0 : elev.Value;
        }
        return true;
      } else {
        return false;
      }
    }



    /// <summary>
    /// Points cannot be added through vertex editing; AddItem and RemoveItem are the way to change
    /// the list.
    /// </summary>
    public bool AddVertex(Point coordinates, int segment) {
      throw new NotSupportedException();
    }

    public bool InsertVertex(int vertex1, int vertex2, Point newPoint) {
      throw new NotSupportedException();
    }

    public bool DeleteVertex(int index) {
      throw new NotSupportedException();
    }

    /// <summary>
    /// The layer keeps no geometry snapshot, so this returns null and ApplyGeometryState does
    /// nothing.
    /// </summary>
    public GeometryState GetGeometryState() {
      return null;
    }

    public void ApplyGeometryState(GeometryState state) {
    }

    /// <summary>
    /// A set of independent points has no shape to be invalid, so every check reports None.
    /// </summary>
    public CommonLib.HelperCode.GeometryValidityErrors IsGeometryValid() {
      return CommonLib.HelperCode.GeometryValidityErrors.None;
    }

    /// <summary>Vertex index</summary>
    /// <param name="vertex">The index of the point</param>
    public Point GetVertex(int vertex) {
      // An index outside Items yields (0,0) instead of an exception. Callers cannot tell that
      // result apart from a real point at the origin.
      if (vertex >= 0 && vertex < Items.Count) {
        return Items[vertex].Location;
      } else {
        return new Point(0, 0);
      }
    }



    /// <summary>
    /// Goes through the three-argument AddItem so the copy gets change forwarding and becomes
    /// selected. Only the style fields listed here are then copied onto it.
    /// </summary>
    public PointLabel AddItem(PointLabel itemToCopyFrom) {
      var item = AddItem(itemToCopyFrom.Location, itemToCopyFrom.Value, itemToCopyFrom.Label);
      item.Symbol = itemToCopyFrom.Symbol;
      item.SymbolColor = itemToCopyFrom.SymbolColor;
      item.SymbolSize = itemToCopyFrom.SymbolSize;
      item.TextSize = itemToCopyFrom.TextSize;
      item.ValueIsLocked = itemToCopyFrom.ValueIsLocked;
      item.IsSubregionTitle = itemToCopyFrom.IsSubregionTitle;
      return item;
    }

    public Point ConverterToLl(Point coordinates) {
      // Zone text is the number followed by the hemisphere, e.g. 33 and "N" give "33N".
      string zone = $"{UtmZone}{UtmNs}";
      double lat = 0, lon = 0;
      // Northing (Y) is passed before easting (X). The result comes back as X = longitude and Y =
      // latitude.
      CoordsConvert.IUTM2LatLon(coordinates.Y, coordinates.X, zone, ref lat, ref lon);
      return new Point(lon, lat);
    }

    public Point ConverterToUtm(double lat_Y, double lon_X) {
      // A layer without a zone takes the zone of the first point converted. Every later point is
      // then projected into that same zone, even if it lies in a neighbouring one.
      if (UtmZone <= 0) {
        var t = CoordsConvert.GetUtmZoneWithNS(lat_Y, lon_X);
        UtmZone = t.Item1;
        UtmNs = t.Item2;
      }
      return CoordsConvert.ConvertLlToUtm(lat_Y, lon_X, UtmZone, UtmNs);
    }


    /// <param name="location">UTM coordinates</param>
    /// <param name="value">Measured in meters</param>
    public PointLabel AddItem(Point location, double value, string label) {
      var item = new PointLabel() {
        Location = location,
        Value = value,
        Label = label
      };
      // Each item's property names are raised again as the overlay's own, so bindings on the layer
      // see edits made to single labels.
      item.PropertyChanged += (sender, e) => {
        OnPropertyChanged(e.PropertyName);
      };
      Items.Add(item);
      // Selecting the new item also bumps the state counter through the SelectedItem setter.
      SelectedItem = item;
      OnPropertyChanged(nameof(Items));
      return item;
    }

    /// <summary>A bulk add mechanism</summary>
    /// <param name="locations">An array of UTM coordinates</param>
    /// <param name="labels">An array of labels</param>
    public void AddItems(List<Point> locations, List<string> labels) {
      // The two lists pair up by index, so any difference in length is refused before anything is
      // added.
      if (locations.Count != labels.Count) {
        throw new Exception("Locations and labels must match!");
      }
      for (int i = 0; i < locations.Count; i++) {
        var item = new PointLabel() {
          Location = locations[i],
          Label = labels[i]
        };
        item.PropertyChanged += (sender, e) => {
          OnPropertyChanged(e.PropertyName);
        };
        Items.Add(item);
      }
      OnPropertyChanged(nameof(Items));
    }

    /// <summary>
    /// After a removal the selection moves to the last remaining item, or to null when the list is
    /// empty.
    /// </summary>
    public bool RemoveItem(PointLabel item) {
      if (Items.Contains(item)) {
        Items.Remove(item);
        if (Items.Count == 0) {
          SelectedItem = null;
        } else {
          SelectedItem = Items[Items.Count - 1];
        }
        OnPropertyChanged(nameof(Items));
        // Raised even when the setter already raised it, so listeners always see the selection
        // event after the Items event.
        OnPropertyChanged(nameof(SelectedItem));
        return true;
      } else {
        return false;
      }
    }

    /// <summary>Clears the label list</summary>
    public void Clear() {
      // The collection is replaced rather than emptied. Anything still holding the old instance
      // keeps seeing the old items, which is why the Items notification follows.
      Items = new ObservableCollection<PointLabel>();
      SelectedItem = null;
      OnPropertyChanged(nameof(Items));
      OnPropertyChanged(nameof(SelectedItem));
    }

    public int VertexCount => Items.Count;

    /// <summary>
    /// Searches every point layer for labels inside the polygon. The first label marked as a
    /// subregion title returns at once. Otherwise the first label found inside, in layer and item
    /// order, supplies the title. With no label inside the area the result is null. For example,
    /// labels A (plain) then B (title) inside the area give "B".
    /// </summary>
    public static string FindAreaTitle(IEnumerable<LayerVariables> layers, List<Point> area) {
      PointLabel candidateTitle = null;
      foreach (var pointsOverlay in layers.OfType<PointOverlay>()) {
        foreach (var ptLabel in pointsOverlay.Items.Where((ptLabel) => PolygonMath.PointInPolygon(area, ptLabel.Location))) {
          if (ptLabel.IsSubregionTitle) {
            return ptLabel.Label;
          } else {
            if (candidateTitle == null) {
              candidateTitle = ptLabel;
            }
          }
        }
      }
      if (candidateTitle == null) {
        return null;
      } else {
        return candidateTitle.Label;
      }
    }


    /// <summary>
    /// Builds one KML style per item, with ids numbered up from startStyleId. For example, a start
    /// of 5 with three items gives pointStyle5 to pointStyle7, so a caller adding several layers
    /// must pass the next free id each time. The styles are returned separately for the caller to
    /// place in the document, and each placemark refers to its style as a relative "#id" link.
    /// </summary>
    public Folder GetKmlFeatures(int startStyleId, out List<Style> styles) {
      var folder = new Folder();
      folder.Name = String.IsNullOrEmpty(DisplayName) ? "Points" : DisplayName;

      styles = new List<Style>();

      string zone = $"{UtmZone}{UtmNs}";
      double lat = 0, lon = 0;
      for (int i = 0; i < Items.Count; i++) {
        var label = Items[i];
        var style = new Style() { Id = $"pointStyle{startStyleId++}" };


        var labelStyle = new LabelStyle();
        labelStyle.Color = new SharpKml.Base.Color32(255, 255, 255, 255);
        // KML label scale is relative to a 12-point base, e.g. a TextSize of 24 becomes a scale of
        // 2. readStyle multiplies by 12 to undo this.
        labelStyle.Scale = label.TextSize / 12;
        style.Label = labelStyle;

        var s = style;

        string url = null;
        // Icon scale starts at SymbolSize / 8 and each symbol then applies its own factor. For
        // example, a Box of size 10 exports 1.25 × 0.6 = 0.75. readStyle reverses this as 0.75 × 8
        // / 0.6 = 10.
        double iconSize = label.SymbolSize / 8;
        switch (label.Symbol) {
          case PointTypes.None:
            url = "http://maps.google.com/mapfiles/kml/pal2/icon26.png";
            // A symbol of None still gets an icon style, but with scale 0 so nothing shows beside
            // the label.
            iconSize = 0;
            break;
          case PointTypes.Circle:
            url = "http://maps.google.com/mapfiles/kml/pal2/icon26.png";
            iconSize *= 0.6;
            break;
          case PointTypes.Box:
            url = "http://maps.google.com/mapfiles/kml/shapes/square.png";
            iconSize *= 0.6;
            break;
          case PointTypes.Triangle:
            url = "http://maps.google.com/mapfiles/kml/shapes/triangle.png";
            iconSize *= 0.6;
            break;
          case PointTypes.Cross:
            url = "http://maps.google.com/mapfiles/kml/shapes/open-diamond.png";
            iconSize *= 0.8;
            break;
          case PointTypes.Plus:
            url = "http://maps.google.com/mapfiles/kml/shapes/star.png";
            iconSize *= 0.65;
            break;
        }
        // A symbol value not handled by the switch leaves url null, so the style carries only the
        // label part.
        if (url != null) {
          var iconStyle = new IconStyle {
            Icon = new IconStyle.IconLink(new Uri(url)),
            Scale = iconSize,
            Color = new SharpKml.Base.Color32(label.SymbolColor.A,
            label.SymbolColor.B, label.SymbolColor.G, label.SymbolColor.R)
          };

          s.Icon = iconStyle;
        }

        styles.Add(s);

        var styleUrl = new Uri("#" + s.Id, UriKind.Relative);

        var pm = new Placemark { StyleUrl = styleUrl };
        pm.Name = label.Label;
        CoordsConvert.IUTM2LatLon(label.Location.Y, label.Location.X, zone, ref lat, ref lon);
        // The Vector is built as latitude, longitude, altitude, with the label's value in meters
        // as the altitude.
        pm.Geometry = new SharpKml.Dom.Point { Coordinate = new SharpKml.Base.Vector(lat, lon, label.Value) };
        folder.AddFeature(pm);
      }
      return folder;
    }

    /// <summary>
    /// The feature set is built only when the caller passes null. Later calls with the same
    /// reference append rows, so several layers can share one set, and the first call fixes its
    /// schema and projection. The seven columns are created in the same order as the DataRow
    /// indices 0 to 6 filled below.
    /// </summary>
    public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode) {
      if (featureSet == null) {
        featureSet = new FeatureSet(FeatureType.Point);
        featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
        featureSet.DataTable.Columns.Add(new DataColumn("Label", typeof(string)));
        featureSet.DataTable.Columns.Add(new DataColumn("Symbol", typeof(int)));
        featureSet.DataTable.Columns.Add(new DataColumn("SymbolSize", typeof(double)));
        featureSet.DataTable.Columns.Add(new DataColumn("Color", typeof(string)));
        featureSet.DataTable.Columns.Add(new DataColumn("PartTitle", typeof(bool)));
        featureSet.DataTable.Columns.Add(new DataColumn("Value", typeof(double)));
        if (csvExportMode == CsvExportMode.LatLon) {
          featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
        } else if (csvExportMode == CsvExportMode.Utm) {
          featureSet.Projection = LayerVariables.GetUTMProjectionInfo(UtmZone, UtmNs);
        } else {
          // Only LatLon and Utm exports are possible; any other mode is refused before anything is
          // added.
          throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
        }
        featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Regular;
      }
      var shapes = new List<IFeature>();
      string zone = $"{UtmZone}{UtmNs}";
      double lat = 0, lon = 0;
      for (int i = 0; i < Items.Count; i++) {
        PointLabel label = Items[i];

        DotSpatial.Topology.Point pt;
        if (csvExportMode == CsvExportMode.LatLon) {
          CoordsConvert.IUTM2LatLon(label.Location.Y, label.Location.X, zone, ref lat, ref lon);
          // In LatLon mode the feature's X is longitude and its Y is latitude.
          pt = new DotSpatial.Topology.Point(lon, lat);
        } else if (csvExportMode == CsvExportMode.Utm) {
          pt = new DotSpatial.Topology.Point(label.Location.X, label.Location.Y);
        } else {
          throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
        }
        var feature = featureSet.AddFeature(pt);
        feature.DataRow.BeginEdit();
        feature.DataRow[0] = DisplayName;
        feature.DataRow[1] = label.Label;
        feature.DataRow[2] = (int)label.Symbol;
        feature.DataRow[3] = label.SymbolSize;
        feature.DataRow[4] = LayerVariables.FormatColor(label.SymbolColor);
        feature.DataRow[5] = label.IsSubregionTitle;
        // Values are written in the chosen length units. ImportShapes divides by the same factor
        // to get meters back.
        feature.DataRow[6] = Units.Meters2ChosenLengthUnits(label.Value);
        feature.DataRow.EndEdit();
        shapes.Add(feature);
      }
      return shapes;
    }

    /// <summary>
    /// The set is reprojected to WGS 1984 when possible. Otherwise its extent must already fit
    /// within ±180 by ±90, or it is refused as having an unknown coordinate system. Each coordinate
    /// of each feature becomes one label, so a multipoint feature yields several labels sharing
    /// that row's attributes. Items is emptied first; the count returned is the number of labels
    /// added.
    /// </summary>
    public int ImportShapes(IFeatureSet featureSet) {
      ProjectionInfo wgs1984 = KnownCoordinateSystems.Geographic.World.WGS1984;
      if (featureSet.CanReproject) {
        featureSet.Reproject(wgs1984);
      } else {
        if (!((Math.Abs(featureSet.Extent.MaxX) <= 180) && (Math.Abs(featureSet.Extent.MinX) <= 180) && (Math.Abs(featureSet.Extent.MaxY) <= 90) && (Math.Abs(featureSet.Extent.MinY) <= 90))) {
          throw new Exception("Unknown coordinate system.");
        }
      }
      DataTable dataTable = featureSet.DataTable;
      // Each attribute is looked up under several possible column names, so files from other tools
      // with "Name" or "Colour" columns still map.
      DataColumn labelCol = Import.FindColumn(dataTable.Columns, "Label", "Name", "Text");
      DataColumn colorCol = Import.FindColumn(dataTable.Columns, "Color", "Colour");
      DataColumn symbCol = Import.FindColumn(dataTable.Columns, "Symbol");
      DataColumn symbSizeCol = Import.FindColumn(dataTable.Columns, "SymbolSize", "Size");
      DataColumn partTitleCol = Import.FindColumn(dataTable.Columns, "PartTitle");
      DataColumn valueCol = Import.FindColumn(dataTable.Columns, "Value");

      Items.Clear();

      int count = 0;
      foreach (var feature in featureSet.Features) {
        var row = feature.DataRow;
        foreach (var pt in feature.Coordinates) {
          double x = pt.X;
          double y = pt.Y;
          // Y is passed as latitude and X as longitude. The first point also fixes the layer's
          // zone when it has none.
          Point loc = ConverterToUtm(y, x);
          var label = new PointLabel() {
            Location = loc,
            Label = Import.ReadString(row, labelCol),
            Symbol = Import.ReadSymbol(row, symbCol),
            SymbolSize = Import.ReadSymbolSize(row, symbSizeCol),
            SymbolColor = Import.ReadColor(row, colorCol),
            IsSubregionTitle = Import.ReadBool(row, partTitleCol),
            Value = Import.ReadDouble(row, valueCol) / Units.Meters2ChosenLengthUnits(1.0),
            ValueIsLocked = true
          };
          AddItem(label);
          count++;
        }
      }

      return count;
    }

    /// <summary>
    /// Only KML point geometries are read; their names come from the parent placemark, and styles
    /// are applied separately through ReadStyle. Items are added straight to the list, so unlike
    /// AddItem no change forwarding is attached, SelectedItem is left alone and no Items
    /// notification is raised.
    /// </summary>
    public int ImportShapes(IEnumerable<Element> elements) {
      var pts = elements.OfType<SharpKml.Dom.Point>();

      Items.Clear();

      int importCounter = 0;
      foreach (var pt in pts) {
        var label = new PointLabel() {
          Location = ConverterToUtm(pt.Coordinate.Latitude, pt.Coordinate.Longitude),
          ValueIsLocked = pt.Coordinate.Altitude != null,
          Value = pt.Coordinate.Altitude.GetValueOrDefault()
        };
        if (pt.Parent is Placemark pm) {
          label.Label = pm.Name;
        }
        Items.Add(label);
        importCounter++;
      }

      return importCounter;
    }

    /// <summary>
    /// A placemark that links a style is matched by id against the shared styles. For example,
    /// "#pointStyle5" is trimmed to "pointStyle5". Without a link, its first inline style is used.
    /// An empty link returns false without applying anything.
    /// </summary>
    public bool ReadStyle(Placemark placemark, IEnumerable<Style> styles, PointLabel pointLabel) {
      if (placemark.StyleUrl != null) {
        var styleId = placemark.StyleUrl.ToString();
        if (String.IsNullOrEmpty(styleId)) {
          return false;
        }
        styleId = styleId.Trim('#');
        var style = styles.Where((s) => s.Id == styleId).FirstOrDefault();
        return readStyle(style, pointLabel);
      } else {
        return readStyle(placemark.Styles.FirstOrDefault() as Style, pointLabel);
      }
    }

    /// <summary>
    /// Undoes the scaling done by GetKmlFeatures: label scale × 12 gives TextSize and icon scale ×
    /// 8 gives SymbolSize, both clamped to the editor's range. The SymbolSize is then divided by
    /// the factor of the symbol recognised from the icon link. Returns true only when an icon style
    /// exists; a label-only style still sets the text size but returns false.
    /// </summary>
    private bool readStyle(Style style, PointLabel pointLabel) {
      if (style != null) {
        if (style.Label != null) {
          if (style.Label.Scale.HasValue) {
            pointLabel.TextSize = style.Label.Scale.Value * 12;
            if (pointLabel.TextSize < 0) {
              pointLabel.TextSize = 0;
            } else if (pointLabel.TextSize > OverlayEditor.MaxTextSize) {
              pointLabel.TextSize = OverlayEditor.MaxTextSize;
            }
          }
        }
        if (style.Icon != null) {
          if (style.Icon.Scale.HasValue) {
            pointLabel.SymbolSize = style.Icon.Scale.Value * 8;
            if (pointLabel.SymbolSize < 0) {
              pointLabel.SymbolSize = 0;
            } else if (pointLabel.SymbolSize > OverlayEditor.MaxSymbolSize) {
              pointLabel.SymbolSize = OverlayEditor.MaxSymbolSize;
            }
          }
          if (style.Icon.Color.HasValue) {
            var iconColor = style.Icon.Color.Value;
            // SharpKml keeps the channels by name, so they are read back into WPF's ARGB order
            // here.
            pointLabel.SymbolColor = Color.FromArgb(
              iconColor.Alpha, iconColor.Red, iconColor.Green, iconColor.Blue);
          }
          if (style.Icon.Icon != null && style.Icon.Icon.Href != null) {
            // The link is lowercased before comparison, so differences in case still match. An
            // unknown icon leaves the symbol and the unscaled size as read.
            var iconHref = style.Icon.Icon.Href.ToString().ToLower();
            if (iconHref == "http://maps.google.com/mapfiles/kml/pal2/icon26.png") {
              pointLabel.Symbol = PointTypes.Circle;
              pointLabel.SymbolSize /= 0.6;
            } else if (iconHref == "http://maps.google.com/mapfiles/kml/shapes/square.png") {
              pointLabel.Symbol = PointTypes.Box;
              pointLabel.SymbolSize /= 0.6;
            } else if (iconHref == "http://maps.google.com/mapfiles/kml/shapes/triangle.png") {
              pointLabel.Symbol = PointTypes.Triangle;
              pointLabel.SymbolSize /= 0.6;
            } else if (iconHref == "http://maps.google.com/mapfiles/kml/shapes/open-diamond.png") {
              pointLabel.Symbol = PointTypes.Cross;
              pointLabel.SymbolSize /= 0.8;
            } else if (iconHref == "http://maps.google.com/mapfiles/kml/shapes/star.png") {
              pointLabel.Symbol = PointTypes.Plus;
              pointLabel.SymbolSize /= 0.65;
            }
          }
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// A lazy iterator, so nothing runs until enumeration. An unsupported mode therefore throws
    /// only when the first item is reached, after the header line. The header names four columns,
    /// but rows without a label have only three fields.
    /// </summary>
    public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', 
      bool includeHeaders = true, bool useCultureInvariantNumbers = false) {
      string zone = $"{UtmZone}{UtmNs}";
      double lat = 0, lon = 0;
      var culture = useCultureInvariantNumbers || CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == delimiter.ToString()
        ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
      if (includeHeaders) {
        yield return string.Join(delimiter.ToString(), "X", "Y", "Value", "Label");
      }
      for (int i = 0; i < Items.Count; i++) {
        PointLabel label = Items[i];
        // System.Windows.Point is a struct, so replacing X and Y here changes a copy and leaves
        // the stored UTM location as it is.
        var loc = label.Location;
        if (csvExportMode == CsvExportMode.LatLon) {
          CoordsConvert.IUTM2LatLon(loc.Y, loc.X, zone, ref lat, ref lon);
          loc.X = lon;
          loc.Y = lat;
        } else if (csvExportMode != CsvExportMode.Utm) {
          throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
        }
        // Numbers use the invariant culture when asked, or when the current decimal separator
        // equals the delimiter. Double quotes inside a label become single quotes so the quoted
        // field stays well formed.
        string exportedLine = loc.X.ToString(culture) + delimiter.ToString()
          + loc.Y.ToString(culture) + delimiter.ToString() + Units.Meters2ChosenLengthUnits(label.Value).ToString(culture);
        if (!string.IsNullOrEmpty(label.Label)) {
          exportedLine += delimiter.ToString();
          var quotedLabel = $"\"{label.Label.Replace('"', '\'')}\"";
          exportedLine += quotedLabel;
        }
        yield return exportedLine;
      }
    }

    /// <summary>
    /// Reads comma-separated lines of longitude, latitude, optional value and optional label, which
    /// is the shape GetCsvString writes in LatLon mode with a comma delimiter. A read failure is
    /// swallowed and reported the same way as an empty file. Items is emptied only after the file
    /// has been read.
    /// </summary>
    public int ImportShapes(string filePath) {
      string[] text = null;
      try {
        text = File.ReadAllLines(filePath);
      } catch {;}
      if (text == null || text.Length == 0) { throw new Exception("file is empty"); }
      Items.Clear();
      int importCounter = 0;
      foreach (string line in text) {
        if (!string.IsNullOrEmpty(line)) {
          string[] numbs = line.Split(',');
          double x, y;
          // Lines whose first two fields do not parse as numbers in the current culture are
          // skipped, such as a header line "X,Y,Value,Label".
          if (numbs.Length >= 2 && double.TryParse(numbs[0], out x) && double.TryParse(numbs[1], out y)) {
            PointLabel label = new PointLabel() {
              Location = ConverterToUtm(y, x)
            };
            if (numbs.Length >= 3) {
              // An unparsable value field leaves 0, which is still stored as a locked value.
              double.TryParse(numbs[2], out var v);
              label.Value = v / Units.Meters2ChosenLengthUnits(1.0);
              label.ValueIsLocked = true;
            }
            if (numbs.Length >= 4) {
              label.Label = ParameterDictionary.Dequote(numbs[3].ToString());
            }
            this.AddItem(label);
            importCounter++;
          }
        }
      }
      return importCounter;
    }

    /// <summary>
    /// Each point's X and Y become the location unchanged, and its Z becomes a locked value with no
    /// unit conversion. The first point sets the zone only when UtmZone is negative. A null or
    /// empty list throws before Items is cleared.
    /// </summary>
    public int ImportShapes(List<CommonLib.HelperCode.XYZPoint> points) {
      if (points == null || points.Count == 0) { throw new Exception("couldn't find any points"); }
      Items.Clear();
      int importCounter = 0;
      foreach (CommonLib.HelperCode.XYZPoint pt in points) {
        if (UtmZone < 0) {
          UtmZone = CoordsConvert.GetUtmZone(pt.Y, pt.X);
          UtmNs = CoordsConvert.GetUtmNS(pt.Y, pt.X);
        }
        PointLabel label = new PointLabel() {
          Location = pt.ToPoint()
        };
        label.Value = pt.Z;
        label.ValueIsLocked = true;
        if (pt.Tag != null) {
          label.Label = pt.Tag.ToString();
        }
        AddItem(label);
        importCounter++;
      }
      return importCounter;
    }

    /// <summary>
    /// Does not clear Items, so imported points are appended. Each point gets only a location; no
    /// value or label is taken from the file.
    /// </summary>
    public int ImportPctxyzShapes(string filePath) {
      //NOTE: Shapes points are written like PctXyz points, but reading them
      //requires import data PctXyz code directly, rather than the import shapes code.
      var pctXyz = CommonLib.HelperCode.XYZPointHelpers.LoadPctXyzList(filePath);
      CoordsConvert cc = null;
      string zone = null;
      string destNs = null;
      // The points are reprojected only when the file names a zone that differs from the layer's.
      // Latitude and longitude serve as the step between the two zones. A layer without a zone
      // takes over the file's zone first.
      if (UtmZone <= 0) {
        UtmZone = pctXyz.UtmZone;
        UtmNs = pctXyz.UtmNS;
      }
      // Conversion happens only when the file names a zone that differs from the layer's, e.g. a
      // file in 15N read into a layer in 14N. A file without a zone is taken as already matching.
      bool doConvert = pctXyz.UtmZone > 0 && (pctXyz.UtmZone != UtmZone || pctXyz.UtmNS != UtmNs);
      if (doConvert) {
        zone = pctXyz.UtmZone.ToString() + pctXyz.UtmNS;
        cc = new CoordsConvert() { UTMZone = UtmZone };
      }
      int importCounter = 0;
      foreach (var pt in pctXyz.XYZPoints) {
        double x = pt.X;
        double y = pt.Y;
        double lat = 0, lon = 0;
        if (doConvert) {
          CoordsConvert.IUTM2LatLon(y, x, zone, ref lat, ref lon);
          // Writes the converted northing and easting back into y and x in the layer's zone.
          cc.ILatLon2UTM(lat, lon, ref y, ref x, ref destNs);
        }
        PointLabel label = new PointLabel() {
          Location = new Point(x, y)
        };
        AddItem(label);
        importCounter++;
      }

      return importCounter;
    }

    /// <summary>
    /// The points are appended to Items without clearing it. The point store is used only to give a
    /// zone to a layer that has none. Each point's latitude and longitude are then projected into
    /// the layer's zone, and its altitude is kept as a locked value.
    /// </summary>
    public int ImportMultiplaneBenchmarkPoints(string filePath) {
      var mpPoints = TrimbleMultiplaneHelpers.LoadBenchmarks(filePath);
      var pointStore = TrimbleMultiplaneHelpers.GetPointStoreFromMultiplanePoints(mpPoints);

      if (UtmZone <= 0) {
        UtmZone = pointStore.UTMZone;
        UtmNs = pointStore.UTMNS;
      }
      int importCounter = 0;
      foreach (var pt in mpPoints) {
        PointLabel label = new PointLabel() {
          Location = ConverterToUtm(pt.Latitude, pt.Longitude),
          Value = pt.Altitude,
          ValueIsLocked = true,
          Label = pt.Name
        };
        AddItem(label);
        importCounter++;
      }

      return importCounter;
    }

    #region IDrawing implementation

    /// <summary>
    /// Symbol and text sizes are multiplied by the editor's pixel width, or by 1 when no
    /// OverlayEditor is attached. Every drawing is frozen, which makes it read-only and usable from
    /// other threads. A symbol of None has no geometry, so only its text is drawn.
    /// </summary>
    public System.Windows.Media.Drawing GetDrawing() {
      var drawing = new DrawingGroup();
      var editor = Editor as OverlayEditor;
      var pixelWidth = editor?.GetPixelWidth() ?? 1.0;
      foreach (PointLabel label in Items) {
        // Computed even when no symbol is drawn, because it also sets the text offset below as
        // half the symbol size.
        double size = OverlayEditor.PointsToUnits(label.SymbolSize);
        var geom = CreateSymbolGeometry(label.Location, label.Symbol, size, pixelWidth);
        GeometryDrawing d = new GeometryDrawing();
        if (geom != null) {
          d.Geometry = geom;
          // Calculate thickness of the symbol's outline
          double thickness = (label.Symbol == PointTypes.Cross || label.Symbol == PointTypes.Plus)
            ? label.SymbolSize / 5.0
            : label.SymbolSize <= 3 ? 0.0 : 0.5;
          if (label.Symbol == PointTypes.Cross || label.Symbol == PointTypes.Plus) {
            d.Pen = new System.Windows.Media.Pen(new SolidColorBrush(label.SymbolColor), thickness * pixelWidth);
          } else {
            d.Pen = new System.Windows.Media.Pen(Brushes.Black, thickness * pixelWidth);
            d.Brush = new SolidColorBrush(label.SymbolColor);
          }
          d.Freeze();
          drawing.Children.Add(d);
        }
        if (!string.IsNullOrEmpty(label.Label)) {
          var textGeom = LineOverlay.CreateTextGeometry(label.Label, label.Location, label.TextSize, 0.0, pixelWidth, 0.2, size / 2.0);
          d = new GeometryDrawing() { Geometry = textGeom };
          d.Brush = System.Windows.Media.Brushes.Black;
          d.Freeze();
          drawing.Children.Add(d);
        }
      }
      drawing.Freeze();
      return drawing;
    }

    /// <summary>
    /// Symbol types not listed here, including None, return null, and callers then draw no symbol.
    /// </summary>
    public static Geometry CreateSymbolGeometry(Point location, PointTypes symbolType, double size, double pixelSize = 1.0) {
      switch (symbolType) {
        case PointTypes.Circle:
          return CreateSymbolCircleGeometry(location, size, pixelSize);
        case PointTypes.Box:
          return CreateSymbolRectGeometry(location, size, pixelSize);
        case PointTypes.Triangle:
          return CreateSymbolTriangleGeometry(location, size, pixelSize);
        case PointTypes.Cross:
          return CreateSymbolCrossGeometry(location, size, pixelSize);
        case PointTypes.Plus:
          return CreateSymbolPlusGeometry(location, size, pixelSize);
        default:
          return null;
      }
    }

    public static Geometry CreateSymbolCircleGeometry(Point location, double size, double pixelSize = 1.0) {
      // Size is scaled first so the square bounding the circle is centered on the location.
      size *= pixelSize;
      return new EllipseGeometry(new Rect(location.X - size / 2.0, location.Y - size / 2.0, size, size));
    }

    public static Geometry CreateSymbolRectGeometry(Point location, double size, double pixelSize = 1.0) {
      size *= pixelSize;
      return new RectangleGeometry(new Rect(location.X - size / 2.0, location.Y - size / 2.0, size, size));
    }

    public static Geometry CreateSymbolTriangleGeometry(Point center, double size, double pixelSize = 1.0) {
      size *= pixelSize;
      var cX = center.X;
      var cY = center.Y;
      // Equilateral triangle height is size × √3 / 2. For example, size 10 gives height 8.66, so
      // the base sits 4.33 below the center and the apex 4.33 above it on the Y axis.
      double height = size * 1.7320508075688772 / 2.0;
      var p1 = new Point(cX - size / 2.0, cY - height / 2.0);
      var p2 = new Point(cX, cY + height / 2.0);
      var p3 = new Point(cX + size / 2.0, cY - height / 2.0);
      StreamGeometry geometry = new StreamGeometry();
      using (StreamGeometryContext context = geometry.Open()) {
        // The figure is closed, so the third edge back to p1 needs no LineTo.
        context.BeginFigure(p1, true /* is filled */, true /* is closed */);
        context.LineTo(p2, true /* is stroked */, false /* is smooth join */);
        context.LineTo(p3, true /* is stroked */, false /* is smooth join */);
      }
      return geometry;
    }

    /// <summary>
    /// Two separate open diagonals. They have no fill, so they show only through a pen, which is
    /// why GetDrawing strokes them in the symbol color.
    /// </summary>
    public static Geometry CreateSymbolCrossGeometry(Point center, double size, double pixelSize = 1.0) {
      size *= pixelSize;
      var cX = center.X;
      var cY = center.Y;
      Point p1 = new Point(cX - size / 2.0, cY - size / 2.0);
      Point p2 = new Point(cX + size / 2.0, cY + size / 2.0);
      Point p3 = new Point(cX - size / 2.0, cY + size / 2.0);
      Point p4 = new Point(cX + size / 2.0, cY - size / 2.0);
      StreamGeometry geometry = new StreamGeometry();
      using (StreamGeometryContext context = geometry.Open()) {
        context.BeginFigure(p1, false /* is filled */, false /* is closed */);
        context.LineTo(p2, true /* is stroked */, false /* is smooth join */);
        context.BeginFigure(p3, false /* is filled */, false /* is closed */);
        context.LineTo(p4, true /* is stroked */, false /* is smooth join */);
      }
      return geometry;
    }

    /// <summary>
    /// Two separate open strokes, one vertical and one horizontal, crossing at the center and each
    /// as long as size.
    /// </summary>
    public static Geometry CreateSymbolPlusGeometry(Point center, double size, double pixelSize = 1.0) {
      size *= pixelSize;
      var cX = center.X;
      var cY = center.Y;
      Point p1 = new Point(cX, cY - size / 2.0);
      Point p2 = new Point(cX, cY + size / 2.0);
      Point p3 = new Point(cX - size / 2.0, cY);
      Point p4 = new Point(cX + size / 2.0, cY);
      StreamGeometry geometry = new StreamGeometry();
      using (StreamGeometryContext context = geometry.Open()) {
        context.BeginFigure(p1, false /* is filled */, false /* is closed */);
        context.LineTo(p2, true /* is stroked */, false /* is smooth join */);
        context.BeginFigure(p3, false /* is filled */, false /* is closed */);
        context.LineTo(p4, true /* is stroked */, false /* is smooth join */);
      }
      return geometry;
    }

    #endregion

    #region IImportDxf implementation

    /// <summary>
    /// Empties Items, then turns DXF points and text entities into labels with black Plus symbols
    /// of size 4. The Z value of each is kept as a locked value. Items are added directly, without
    /// the forwarding and selection AddItem provides. Because the list was emptied first, the
    /// returned count equals the number of imported entities.
    /// </summary>
    public int ImportShapes(IEnumerable<EntityObject> elements) {
      // Points
      Items.Clear();
      IEnumerable<netDxf.Entities.Point> pts = elements.OfType<netDxf.Entities.Point>();
      foreach (var pt in pts) {
        PointLabel label = new PointLabel() {
          Location = new System.Windows.Point(pt.Position.X, pt.Position.Y),
          ValueIsLocked = true,
          Value = pt.Position.Z,
          Symbol = PointTypes.Plus,
          SymbolColor = Colors.Black,
          SymbolSize = 4
        };
        Items.Add(label);
      }

      // Text (which is like a placemark but allows for labels)
      IEnumerable<Text> texts = elements.OfType<Text>();
      foreach (var txt in texts) {
        PointLabel label = new PointLabel() {
          Label = txt.Value ?? txt.Handle ?? txt.Layer.Handle,
          Location = new System.Windows.Point(txt.Position.X, txt.Position.Y),
          ValueIsLocked = true,
          Value = txt.Position.Z,
          Symbol = PointTypes.Plus,
          SymbolColor = Colors.Black,
          SymbolSize = 4,
          TextRotation = txt.Rotation
        };
        Items.Add(label);
      }

      return Items.Count;
    }

    #endregion


    public override string TypeAndName {
      get {
        if (!string.IsNullOrEmpty(DisplayName)) {
          return string.Format("Point labels \"{0}\"", DisplayName);
        } else {
          return @"Point labels";
        }
      }
    }

    /// <summary>
    /// Only active elevation layers that are not overlays are asked, and in SelectedLayers mode
    /// they must also be selected. TopLayer mode returns the first non-null answer in collection
    /// order. In the other modes every qualifying layer is asked in turn and the last one's answer
    /// is returned. Null means no layers or no answer.
    /// </summary>
    public double? GetElevation(System.Windows.Point location) {
      var layers = ElevationLayers;
      var mode = ElevationsSourceMode;
      if (layers == null || layers.Count == 0) {
        return null;
      }
      double? answer = null;
      for (int i = 0, n = layers.Count; i < n; i++) {
        var ok = layers[i] as ElevationLayerVariables;
        if (ok != null && ok.IsActive && !ok.IsOverlay && (mode != ElevationsGridSourceMode.SelectedLayers || ok.IsSelected)) {
          answer = ok.GetElevation(location, true);
          if (answer != null && mode == ElevationsGridSourceMode.TopLayer) {
            return answer;
          }
        }
      }
      return answer;
    }
    
    #region IExportAsMarkers implementaton

    /// <summary>
    /// Returns new PointLabel objects, so changing a marker does not touch Items. Only label,
    /// location, value and symbol are copied, and each value is locked.
    /// </summary>
    public IEnumerable<PointLabel> ExportMarkers() {
      var markers = new List<PointLabel>();
      foreach (var item in Items) {
        markers.Add(new PointLabel() {
          Label = item.Label,
          Location = item.Location,
          Value = item.Value,
          ValueIsLocked = true,
          Symbol = item.Symbol
        });
      }
      return markers;
    }

    #endregion

  }
}
