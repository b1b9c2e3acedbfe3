/*
 * Holds a set of flow-path polylines in UTM map coordinates and turns them into a cached
 * thumbnail, a frozen WPF Drawing, KML placemarks, linework paths, shapefile line features and CSV
 * rows. The paths live in FlowPaths as lists of points, and every renderer and exporter reads that
 * list. Conversion to latitude/longitude joins UtmZone and UtmNs into one grid-zone string, such
 * as "33S". LineColor and LineThickness style every output, and the brush built from the colour is
 * cached until the colour changes. Separately, the elevation layers are searched for active real
 * surfaces, for example to find one that covers a given point.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using CommonLib;
using CommonLib.HelperCode;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using RectangleF = System.Windows.Rect;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using SharpKml.Dom;
using AltitudeMode = SharpKml.Dom.AltitudeMode;
using CoordinateType = DotSpatial.Data.CoordinateType;
using LineString = DotSpatial.Topology.LineString;
using Style = SharpKml.Dom.Style;

namespace ControlFlowPath
{
    [DataContract]
    public class FlowPathOverlay: LayerVariables, IGeometryLayer, IExportToKml, IExportAsLinework, IExportToShapefile, IExportToCsv,IDrawing
    {
        //***************************************************************************
        #region Constructors

        public const string MAPPER_ID_PREFIX = "FlowPathOverlay";
        /// <summary>
        /// Sets the display name and registers the four named properties with
        /// OverlayEditor.InitializeProperties, so the chained constructor below also runs this step
        /// first.
        /// </summary>
        public FlowPathOverlay()
        {
            DisplayName = "Flow Paths";
            OverlayEditor.InitializeProperties(this, new string[] {
                nameof(SeedPointGridSize),
                nameof(LineColor),
                nameof(LineThickness),
                nameof(PreprocessingSmoothingSteps),
            });
        }

        /// <summary>
        /// Chains to the parameterless constructor, then sets the fields directly, so no
        /// property-change notifications fire for these initial values.
        /// </summary>
        public FlowPathOverlay(LayerVariablesCollection elevationLayers, 
            Point basePoint,
            double seedPointGridSize): this()
        {
            _basePoint = basePoint;
            _elevationLayers = elevationLayers;
            _seedPointGridSize = seedPointGridSize;
        }
        

        #endregion Constructors

        /// <summary>
        /// Reused by every thumbnail render; its children are cleared and rebuilt each time.
        /// </summary>
        Canvas _thumbviewCanvas;
        
        /// <summary>
        /// Shared by thumbnail renders; its pixel size and geographic origin/size are overwritten
        /// on each call.
        /// </summary>
        private readonly GeoToPixelTransform _geoToPixelTransform = new GeoToPixelTransform();
        private LayerVariablesCollection _elevationLayers;
        private Point _basePoint;
        private List<List<Point>> _flowPaths;
        private Brush _lineBrush;
        private RasterStore _surfaceRasterStore;
        private int _utmZone;
        /// <summary>
        /// Default of 5 applies until the property is set.
        /// </summary>
        private int _preprocessingSmoothingSteps = 5;
        private string _mapperId;
        /// <summary>
        /// Cache behind the _pathsExtent property; a default Rect has X of 0, which marks it as not
        /// yet computed.
        /// </summary>
        private Rect _pathsExtent_;
        private double _seedPointGridSize = 50.0;
        private Color _lineColor = Colors.Black;
        private double _lineThickness = 1.0;
        /// <summary>
        /// Hemisphere letter appended to UtmZone when building grid-zone strings for coordinate
        /// conversion.
        /// </summary>
        private string _utmZoneNs = "S";
        private bool _canApply = true;
        
        
        //***************************************************************************
        #region Properties
        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get { return _elevationLayers; }
            set
            {
                if (_elevationLayers == value)
                    return;

                _elevationLayers = value;
                OnPropertyChanged("ElevationLayers");
            }
        }

        /// <summary>
        /// Has no [DataMember], so DataContract serialization does not persist this value, unlike
        /// SeedPointGridSize.
        /// </summary>
        public int PreprocessingSmoothingSteps
        {
            get
            {
                return _preprocessingSmoothingSteps;
            }
            set
            {
                if (_preprocessingSmoothingSteps != value)
                {
                    _preprocessingSmoothingSteps = value;
                    OnPropertyChanged(nameof(PreprocessingSmoothingSteps));
                }
            }
        }

        [DataMember]
        public double SeedPointGridSize
        {
            get { return _seedPointGridSize; }
            set
            {
                if (_seedPointGridSize != value)
                {
                    _seedPointGridSize = value;
                    OnPropertyChanged(nameof(SeedPointGridSize));
                }
            }
        }

        [DataMember]
        public Point BasePoint
        {
            get
            {
                return _basePoint;
            }
            set
            {
                _basePoint = value;
                OnPropertyChanged(nameof(BasePoint));
            }
        }

        [DataMember]
        public List<List<Point>> FlowPaths
        {
            get { return _flowPaths; }
            set
            {
                _flowPaths = value;
                OnPropertyChanged(nameof(FlowPaths));
            }
        }

        [DataMember]
        public Color LineColor
        {
            get { return _lineColor; }
            set
            {
                // Clearing the cached brush makes LineBrush build a new SolidColorBrush from the
                // new colour on its next read.
                _lineColor = value; _lineBrush = null;
                OnPropertyChanged(nameof(LineColor));
            }
        }

        [XmlIgnore]
        public Brush LineBrush
        {
            // Built lazily on first read and kept until LineColor changes, so all shapes drawn
            // meanwhile share one brush instance.
            get { return _lineBrush ?? (_lineBrush = new SolidColorBrush(_lineColor)); }
        }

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

        [XmlIgnore]
        public RasterStore SurfaceRasterStore
        {
            get
            {
                return _surfaceRasterStore;
            }
            set
            {
                if (_surfaceRasterStore != value)
                {
                    _surfaceRasterStore = value;
                    OnPropertyChanged("SurfaceRasterStore");
                }
            }
        }

        [DataMember]
        public int UtmZone
        {
            get
            {
                return _utmZone;
            }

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
                // Built lazily from the prefix and Id; for example, Id 7 gives "FlowPathOverlay7".
                // Setting the property to null brings back this default on the next read.
                if (_mapperId == null)
                    _mapperId = MAPPER_ID_PREFIX + Id;
                return _mapperId;
            }
            set { _mapperId = value; }
        }
        [XmlIgnore]
        internal Rect _pathsExtent
        {
            get
            {
                // Recomputes whenever the cached X is exactly 0. An extent whose minimum X really
                // is 0 is therefore recomputed on every read.
                if (_pathsExtent_.X == 0)
                    _pathsExtent_ = getExtent(FlowPaths);

                return _pathsExtent_;
            }
        }
        [XmlIgnore]
        public bool CanApply { get => _canApply; set
            {
                if (_canApply != value)
                {
                    _canApply = value;
                    OnPropertyChanged(nameof(CanApply));
                }
            } }
        public int VertexCount
        {
            get
            {
                // DefaultIfEmpty supplies one empty list when there are no paths, so Sum returns 0
                // instead of failing on an empty sequence.
                return FlowPaths.DefaultIfEmpty(new List<Point>()).Sum(p=>p.Count);
            }
        }
        #endregion Properties

        //***************************************************************************

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // get thumbview. width and height is size of onscreen canvas

            BitmapSource retVal = GetCachedThumbview(width, height);
            // A cached bitmap for this size short-circuits all rendering below.
            if (retVal != null)
                return retVal; // if we already have this, return it

            if (width == 0 || height == 0)
                return null;

            // The canvas is created once and kept in a field, so later calls only clear and refill
            // it.
            if (_thumbviewCanvas == null)
                _thumbviewCanvas = new Canvas()
                {
                    SnapsToDevicePixels = true
                }; // create only once

            var map = _thumbviewCanvas;
            map.Children.Clear();
            // The width-to-height ratio lets GetAdjustedExtent widen the geographic extent to the
            // canvas shape, with a 1.1 factor, so paths are not stretched.
            double ratio = width / (double)height;

            _geoToPixelTransform.PixelSize = new Size { Width = width, Height = height };
            if (FlowPaths != null)
            {
                var pe = _pathsExtent;
                var tl = new Point { X = pe.X, Y = pe.Y };
                var br = new Point { X = pe.X + pe.Width, Y = pe.Y + pe.Height };
                Size adjustedSize = default(Size);
                _geoToPixelTransform.GeoOrigin = Utility.GetAdjustedExtent(tl, br, ratio, 1.1, out adjustedSize);
                _geoToPixelTransform.GeoSize = adjustedSize;

                foreach (var path in FlowPaths)
                {
                    var shape = new System.Windows.Shapes.Polyline();
                    foreach (Point point in path)
                    {
                        Point pixelPoint = _geoToPixelTransform.GetPixelCoordinate(point);
                        shape.Points.Add(pixelPoint);
                    }
                    shape.Stroke = LineBrush;
                    // Thumbnail strokes are drawn at half the configured thickness.
                    shape.StrokeThickness = LineThickness * 0.5;
                    map.Children.Add(shape);
                }
            }

            // Only a non-null bitmap is cached, so a failed render is retried on the next request.
            retVal = Utility.RenderToBitmap(map, new Size(width, height));
            if (retVal != null)
                SetCacheThumbview(retVal);
            return retVal;
        }
        
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // Cast throws InvalidCastException if any layer in the collection is not an
            // ElevationLayerVariables.
            return ElevationLayers
                .Cast<ElevationLayerVariables>()
                .Where(el=>el.IsActiveRealSurface)
                .ToList()
                ;
        }

        public ElevationLayerVariables FindSurface(Point location)
        {
            if (ElevationLayers==null)
                return null;

            // Returns the first layer, in collection order, that is an active real surface and
            // yields an elevation at the location, so earlier layers take priority where surfaces
            // overlap.
            foreach (ElevationLayerVariables insctance in ElevationLayers)
                if (insctance.IsActiveRealSurface && insctance.GetElevation(location, true).HasValue)
                    return insctance;
            return null;
        }

        private static RectangleF getExtent(List<List<Point>> lines)
        {
            // Bounding box of all points. For example, points (2,5) and (7,1) give X=2, Y=1,
            // Width=5, Height=4.
            RectangleF retVal=new RectangleF(0,0,0,0);
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;

            // A null list is treated as having zero lines.
            for ( int loopTo = lines?.Count??0, i = 0; i < loopTo; i++)
            {
                var line = lines[i];
                for (int j = 0; j < line.Count; j++)
                {
                    var x = line[j].X;
                    var y = line[j].Y;
                    if (x < minX)
                        minX = x;
                    if (x > maxX)
                        maxX = x;
                    if (y < minY)
                        minY = y;
                    if (y > maxY)
                        maxY = y;
                }
            }
            retVal.X = minX;
            // With no points, minX stays double.MaxValue and maxX - minX overflows to negative
            // infinity; Math.Max clamps the width to 0, because a Rect rejects negative sizes.
            retVal.Width = Math.Max(0, maxX - minX);
            retVal.Y = minY;
            retVal.Height = Math.Max(0, maxY - minY);
            return retVal;
        }

        public Folder GetKmlFeatures(int startStyleId, out List<SharpKml.Dom.Style> styles)
        {
            Style lineStyle = new Style { Id = "lineStyle" + startStyleId };
            var newStyles = new List<Style>
            {
                new Style
                {
                    // The style id is "lineStyle" plus startStyleId, for example "lineStyle3", and
                    // the placemarks below refer to it as "#lineStyle3".
                    Id = "lineStyle" + startStyleId,
                    Line = new LineStyle()
                    {
                        Color = new SharpKml.Base.Color32(LineColor.A, LineColor.B, LineColor.G, LineColor.R),
                        Width = LineThickness,
                    }
                }
            };
            styles = newStyles;

            var folder = new Folder { Name = string.IsNullOrEmpty(this.DisplayName) ? "Flow Paths" : this.DisplayName };

            if (FlowPaths != null)
            {
                var lines = FlowPaths;
                for ( int loopTo = lines.Count, i = 0; i < loopTo; i++)
                {
                    // Paths with fewer than two points cannot form a KML LineString and are left
                    // out.
                    if (lines[i].Count >= 2)
                    {
                        var line = lines[i].ToArray();
                        double lat = 0;
                        double lon = 0;
                        var lineString = new SharpKml.Dom.LineString();
                        lineString.Coordinates = new CoordinateCollection();
                        lineString.AltitudeMode = AltitudeMode.ClampToGround;
                        foreach (var p in line)
                        {
                            // Passes the northing (Y) before the easting (X), plus the joined zone
                            // string. lat and lon are overwritten by reference for each point.
                            CoordsConvert.IUTM2LatLon(p.Y, p.X, $"{UtmZone}{UtmNs}", ref lat, ref lon);
                            SharpKml.Base.Vector vector = new SharpKml.Base.Vector(lat, lon);
                            lineString.Coordinates.Add(vector);
                        }
                        Placemark placemark = new Placemark();
                        placemark.StyleUrl = new Uri("#" + lineStyle.Id, System.UriKind.Relative);
                        placemark.Geometry = lineString;
                        folder.AddFeature(placemark);
                    }
                }
            }
            return folder;
        }

        IEnumerable<LineworkPath> IExportAsLinework.ExportAsLinework()
        {
            var lines = FlowPaths;
            // Yields lazily, so FlowPaths is read only when the caller starts enumerating.
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Count >= 2)
                {
                    // Each path of two or more points becomes one linework path carrying this
                    // overlay's label and colour.
                    yield return new LineworkPath()
                    {
                        Path = lines[i].Select(p => new XYZPoint<double>(p)).ToList(),
                        Label = String.IsNullOrEmpty(this.DisplayName) ? "Flow Paths" : this.DisplayName,
                        LineColor = this.LineColor,
                    };
                }
            }
            yield break;
        }

        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {
            // A new feature set gets the Layer and Color columns and a projection that matches the
            // export mode. A feature set passed in keeps its own projection and must already have
            // those columns at positions 0 and 1.
            if (featureSet == null)
            {
                featureSet = new FeatureSet(DotSpatial.Topology.FeatureType.Line);
                featureSet.DataTable.Columns.Add(new System.Data.DataColumn("Layer", typeof(string)));
                featureSet.DataTable.Columns.Add(new System.Data.DataColumn("Color", typeof(string)));
                if ( csvExportMode == CsvExportMode.LatLon)
                    featureSet.Projection = DotSpatial.Projections.KnownCoordinateSystems.Geographic.World.WGS1984;
                else if (csvExportMode == CsvExportMode.Utm) 
                    featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
                else
					throw new NotSupportedException("Whelp! We don't seem to support this here: "+ csvExportMode.ToString());
                featureSet.CoordinateType = CoordinateType.Regular;
            }
            var ch = new CoordsConvert();
            string utmGridZone = $"{UtmZone}{UtmNs}";

            List<IFeature> retVal = new List<IFeature>();

            var lines = FlowPaths;
            for ( int loopTo = lines.Count, i = 0; i < loopTo; i++)
            {
                if (lines[i].Count >= 2)
                {
                    // add line
                    LineString lineFs = new LineString(
                        csvExportMode==CsvExportMode.LatLon ? 
                        GetShapeCoordinatesLatLon(utmGridZone, lines[i]) : 
                        GetShapeCoordinates(lines[i]));
                    IFeature fsLine = featureSet.AddFeature(lineFs);
                    fsLine.DataRow.BeginEdit();
                    // Positions 0 and 1 correspond to the Layer and Color columns, in the order
                    // they were added.
                    fsLine.DataRow[0] = DisplayName;
                    fsLine.DataRow[1] = FormatColor(this.LineColor);
                    fsLine.DataRow.EndEdit();

                    retVal.Add(fsLine);
                }
            }
            return retVal;
        }

        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',',
            bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            if (FlowPaths == null)
                yield break;

            var ch = new CoordsConvert();
            string utmGridZone = $"{UtmZone}{UtmNs}";

			double lat = 0,lon=0;
            var lines = FlowPaths;
            for ( int loopTo = lines.Count, i = 0; i < loopTo; i++)
            {
                // An empty string between paths separates them as blank lines in the output, with
                // none before the first path.
                if (i > 0)
                    yield return string.Empty; // new line
                var line = lines[i];
                for (int j = 0; j < line.Count; j++)
                {
                    Point point = line[j];
					if (csvExportMode == CsvExportMode.LatLon)
					{
						// Converts each point from UTM and stores the result as X=longitude,
						// Y=latitude, so LatLon rows are written longitude first.
						CoordsConvert.IUTM2LatLon(point.Y, point.X, utmGridZone, ref lat, ref lon);
						point.X = lon;
						point.Y = lat;
					}
					else if (csvExportMode != CsvExportMode.Utm)
						throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                    
					// Numbers are formatted with the invariant culture when requested, otherwise
					// with the current culture. The header argument has no effect here.
					var culture = useCultureInvariantNumbers ? System.Globalization.CultureInfo.InvariantCulture : System.Globalization.CultureInfo.CurrentCulture;
					// Each point becomes one row with X before the delimiter and Y after it; UTM
					// mode writes the stored easting and northing.
					yield return string.Format(culture, "{0}{1}{2}", point.X, delimiter, point.Y);
                }
            }
        }

        public Drawing GetDrawing()
        {
            var lines = FlowPaths;
            // A null or empty path list produces no drawing at all.
            if (lines == null || lines.Count == 0)
                return null;

            StreamGeometry streamGeometry = new StreamGeometry();

            using (StreamGeometryContext geometryContext = streamGeometry.Open())
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    var line = lines[i];
                    if (line.Count >= 2)
                    {
                        // Each path starts an unfilled, open figure at its first point, then draws
                        // a polyline through the remaining points, which are copied into a new
                        // list without the first point.
                        geometryContext.BeginFigure(line[0], false, false);
                        var contextPoints = new List<Point>(line);
                        contextPoints.RemoveAt(0);

                        geometryContext.PolyLineTo(contextPoints, true, true);
                    }
                }
            }
            // Freezing makes the geometry and drawing immutable, which lets WPF share them across
            // threads.
            streamGeometry.Freeze();
            GeometryDrawing geometryDrawing = new GeometryDrawing
            {
                Geometry = streamGeometry
            };

            var editor = Editor as OverlayEditor;
            // Without an OverlayEditor, the pixel width falls back to 1, and LineThickness is then
            // used unscaled in map units.
            double pixelSize = editor != null ? editor.GetPixelWidth() : 1;
            double lineThickness = this.LineThickness * pixelSize;

            // Bevel joins keep the sharp bends of a flow path from producing long mitre spikes.
            geometryDrawing.Pen = new System.Windows.Media.Pen(this.LineBrush, lineThickness) { LineJoin = System.Windows.Media.PenLineJoin.Bevel };
            geometryDrawing.Freeze();

            return geometryDrawing;
        }

        public bool InsertVertex(int insertAfter, int insertBefore, Point point)
        {
            // Always returns false, so callers see the insertion as not performed.
            return false;
        }

        public bool AddVertex(Point coordinatesUtm, int feature)
        {
            return false;
        }

        public bool MoveVertex(int vertex, int feature, Point coordinatesUtm)
        {
            return false;
        }

        public bool DeleteVertex(int index)
        {
            return false;
        }

        public GeometryState GetGeometryState()
        {
            // Returns a new, empty GeometryState.
            return new GeometryState();
        }

        public void ApplyGeometryState(GeometryState state)
        {
            throw new NotImplementedException();
        }

        public GeometryValidityErrors IsGeometryValid()
        {
            // Reports no validity errors, whatever the path data.
            return GeometryValidityErrors.None;
        }

        public Point GetVertex(int vertex)
        {
            throw new NotImplementedException();
        }
    }
}
