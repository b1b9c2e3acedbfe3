using System;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SharpKml.Base;
using SharpKml.Dom;
using DotSpatial.Data;
using DotSpatial.Topology;
using netDxf;
using netDxf.Entities;
using netDxf.Tables;
using System.Runtime.ExceptionServices;
using ControlLayerManagement;
using System.Xml.Serialization;
using ControlLayerManagement.Models;
using DotSpatial.Projections;
using System.Windows.Controls;
using CommonLib.HelperCode;
using TopoLib;
using Point = System.Windows.Point;
using Style = SharpKml.Dom.Style;


namespace ControlOverlays.Models
{
    /// <summary>
    /// Flow directions grid overlay
    /// </summary>
    [DataContract]
    public class SlopesGridOverlay : LayerVariables, IGeometryLayer, IExportToKml, IExportToShapefile, IExportToCsv, IDrawing
    {
        public const string MAPPER_ID_PREFIX = "SlopesGridOverlay";

        public static double MIN_CELL_SIZE = 25;
        public static int MAX_DECIMAL_PLACES = 6;

        public const int VERTEX_INDEX_CENTER = 0;
        public const int VERTEX_INDEX_CELL_SIZE = 1;
        public const int VERTEX_LENGTH = 2;
        public const int VERTEX_WIDTH = 3;
        public const int VERTEX_LENGTH2 = 4;
        public const int VERTEX_WIDTH2 = 5;

        private Canvas _thumbviewCanvas;
        private readonly GeoToPixelTransform _geoToPixelTransform = new GeoToPixelTransform();
        private readonly CoordsConvert _coordinateConversion = new CoordsConvert();

        private LayerVariablesCollection _elevationLayers;

        private Point _center;
        private int _utmZone;
        private double _areaWidth;
        private double _areaLength;
        private ElevationsGridSourceMode _elevationsSourceMode;

        private Brush _lineBrush;

        // Used to help prevent locking when rendering shapes in real-time by brute-force-and-ignorance
        protected volatile int _stateCounter;

        // Used to ensure a bunch of mappings that have the same number of input points are uniquely identified when they're filed
        private string _mapperId;

        #region Public fields

        private string _utmZoneNs_ = "S";

        private double _angle = 90; // default is west for a slope grid
        private double _cellSize = 50;
        private double _slopeAreaPercent = 50;
        private Color _lineColor = Colors.Blue;
        private double _lineThickness = 1;

        #endregion // Persisted fields

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public SlopesGridOverlay()
        {
            _displayName = "Flow Directions";
            LinkedToSurfaces = true;
            // Registers the properties that the overlay editor exposes for this layer.
            OverlayEditor.InitializeProperties(this, "Angle", "CellSize", nameof(ElevationsSourceMode), "LineColor", "LineThickness", "SlopeAreaPercent", nameof(LinkedToSurfaces));
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SlopesGridOverlay(LayerVariablesCollection elevationLayers, Point center, double cellSize, double angle, double areaLength, double areaWidth)
            : this()
        {
            _elevationLayers = elevationLayers;
            _center = center;
            _cellSize = cellSize;
            // This path bypasses the property setters, so the area size is not forced to two cells
            // and no change notices are raised.
            if (_cellSize < MIN_CELL_SIZE) _cellSize = MIN_CELL_SIZE;
            _angle = angle;
            _areaWidth = areaWidth;
            _areaLength = areaLength;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// The layers that we may use to calculate slopes (if selected as the source)
        /// </summary>
        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get => _elevationLayers;
            set
            {
                if (_elevationLayers == value) return;

                _elevationLayers = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Geographic point of the box' center
        /// </summary>
        [DataMember]
        public Point Center
        {
            get => _center;
            set
            {
                _center = value;
                // The state counter is bumped on every change that needs a redraw, so renderers
                // can compare counters instead of taking locks.
                _stateCounter++;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Projection zone with which the center is expressed
        /// </summary>
        [DataMember]
        public int UtmZone
        {
            get => _utmZone;
            set
            {
                _utmZone = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Projection zone's hemisphere identifier with which the center is expressed
        /// </summary>
        [DataMember]
        public string UtmNs
        {
            get => _utmZoneNs_;
            set
            {
                _utmZoneNs_ = value;
                OnPropertyChanged();
            }
        }

        [XmlIgnore]
        private string _utmZoneNs => $"{_utmZone}{_utmZoneNs_}";

        /// <summary>
        /// Rotation angle relative to north
        /// </summary>
        [DataMember]
        public double Angle
        {
            get => _angle;
            set
            {
                if (_angle == value) return;

                _angle = value;
                _stateCounter++;

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Cell size (U. S. survey feet)
        /// </summary>
        [DataMember]
        public double CellSize
        {
            get => _cellSize;
            set
            {
                // Clamps to MIN_CELL_SIZE. There is no equality check, so assigning the same value
                // still bumps the state counter and raises notifications.
                var cellSize = (value < MIN_CELL_SIZE ? MIN_CELL_SIZE : value);
                _cellSize = cellSize;

                // Growing the cell size also grows each area dimension to at least two cells, so
                // the grid always has a cell on each side of the center. Change notices for the
                // length and width are raised only for the dimension that actually changed.
                var hAreaExtended = false;
                if (_cellSize > _areaLength / 2)
                {
                    _areaLength = _cellSize * 2;
                    hAreaExtended = true;
                }

                var wAreaExtended = false;
                if (_cellSize > _areaWidth / 2)
                {
                    _areaWidth = _cellSize * 2;
                    wAreaExtended = true;
                }

                _stateCounter++;

                OnPropertyChanged();
                OnPropertyChanged(nameof(SlopeAreaSize));
                if (hAreaExtended) OnPropertyChanged(nameof(AreaLength));
                if (wAreaExtended) OnPropertyChanged(nameof(AreaWidth));
            }
        }

        /// <summary>
        /// Percentage of the grid cell size to use for calculating slopes
        /// </summary>
        [DataMember]
        public double SlopeAreaPercent
        {
            get => _slopeAreaPercent;
            set
            {
                _slopeAreaPercent = value;
                // Clamped to the range 0–100. A value of 0 still gives a 3x3-pixel slope window in
                // CalculateSlope.
                if (_slopeAreaPercent < 0)
                {
                    _slopeAreaPercent = 0;
                }
                else if (_slopeAreaPercent > 100)
                {
                    _slopeAreaPercent = 100;
                }

                _stateCounter++;

                OnPropertyChanged();
                OnPropertyChanged(nameof(SlopeAreaSize));
            }
        }

        /// <summary>
        /// Computed in real-world units using the <see cref="SlopeAreaPercent"/> and <see cref="CellSize"/>
        /// </summary>
        [XmlIgnore]
        public double SlopeAreaSize => CellSize * SlopeAreaPercent / 100;

        /// <summary>
        /// Width (U. S. survey feet)
        /// </summary>
        [DataMember]
        public double AreaWidth
        {
            get => _areaWidth;
            set
            {
                // The width may not be less than two cells. When the cell size later grows, the
                // CellSize setter enforces the same rule.
                var minSize = 2 * _cellSize;
                var areaWidth = (value < minSize ? minSize : value);
                _areaWidth = areaWidth;
                _stateCounter++;

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Length (U. S. survey feet)
        /// </summary>
        [DataMember]
        public double AreaLength
        {
            get => _areaLength;
            set
            {
                // The length may not be less than two cells. The CellSize setter keeps this rule
                // when the cell size changes.
                var minSize = 2 * _cellSize;
                var areaLength = (value < minSize ? minSize : value);
                _areaLength = areaLength;
                _stateCounter++;

                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Method by which we should determine which elevation layer to use for calculating slope
        /// </summary>
        [DataMember]
        public ElevationsGridSourceMode ElevationsSourceMode
        {
            get => _elevationsSourceMode;

            set
            {
                _elevationsSourceMode = value;
                _stateCounter++;
                OnPropertyChanged();
            }
        }

        #region LineBrush and its properties

        /// <summary>
        /// The color used to draw the lines 'n arrows
        /// </summary>
        [DataMember]
        public Color LineColor
        {
            get => _lineColor;

            set
            {
                if (_lineColor == value) return;

                _lineColor = value;
                _lineBrush = null;

                _stateCounter++;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A Brush based on the <see cref="LineColor"/> property
        /// </summary>
        [XmlIgnore]
        public Brush LineBrush
        {
            // The brush is created on demand and cached. Setting LineColor clears it so the next
            // read picks up the new colour.
            get { return _lineBrush ?? (_lineBrush = new SolidColorBrush(_lineColor)); }
        }

        #endregion

        /// <summary>
        /// The thickness used to draw the lines 'n arrows
        /// </summary>
        [DataMember]
        public double LineThickness
        {
            get => _lineThickness;

            set
            {
                if (_lineThickness == value) return;

                _lineThickness = value;
                _stateCounter++;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Indicates the current "state" of the instance.
        /// Updated whenever a value is changed that requires a redraw
        /// </summary>
        /// <remarks>
        /// This is implemented mostly to reduce the potential for collection-based locking from the real-time rendering.
        /// </remarks>
        [XmlIgnore]
        public int StateCounter => _stateCounter;

        /// <summary>
        /// Geographic point of the length-handle node a.k.a. the "length handle".
        /// </summary>
        [XmlIgnore]
        public Point LengthNodePoint => Utility.RotatePointDeg(Center, AreaLength / 2, 90 - Angle);

        /// <summary>
        /// Geographic point of the length-handle node a.k.a. the "length handle".
        /// </summary>
        [XmlIgnore]
        public Point LengthNodePoint2 => Utility.RotatePointDeg(Center, AreaLength / 2, 270 - Angle);

        /// <summary>
        /// Geographic point of the width-handle node a.k.a. the "width handle".
        /// </summary>
        [XmlIgnore]
        public Point WidthNodePoint => Utility.RotatePointDeg(Center, AreaWidth / 2, 180 - Angle);

        /// <summary>
        /// Geographic point of the width-handle node a.k.a. the "width handle".
        /// </summary>
        [XmlIgnore]
        public Point WidthNodePoint2 => Utility.RotatePointDeg(Center, AreaWidth / 2, 360 - Angle);

        /// <summary>
        /// Geographic point of the cell-size node a.k.a. the "cell size handle".
        /// </summary>
        [XmlIgnore]
        public Point CellSizeNodePoint => Utility.RotatePointDeg(Center, CellSize, 90 - Angle);

        /// <summary>
        /// Used as the Mapper/Layer "path" or ID; built from the layer id and a prefix
        /// </summary>
        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                // Built lazily from the prefix and Id, then cached. If Id changes after the first
                // read, the cached value is kept.
                return _mapperId ?? (_mapperId = MAPPER_ID_PREFIX + Id.ToString());
            }

            set { _mapperId = value; }
        }

        /// <summary>
        /// Gets the starting point of the "horizontal" center line
        /// </summary>
        [XmlIgnore]
        public Point HCenterLineStart
        {
            get
            {
                // The length line runs along the bearing 90 − Angle. The end point is at that
                // bearing, and the start point is the opposite one, at +180.
                var hAngle = 90 - Angle; // opposite starting direction
                return Utility.RotatePointDeg(Center, _areaLength / 2, hAngle + 180);
            }
        }

        /// <summary>
        /// Gets the ending point of the "horizontal" center line
        /// </summary>
        [XmlIgnore]
        public Point HCenterLineEnd
        {
            get
            {
                var hAngle = 90 - Angle; // opposite starting direction
                return Utility.RotatePointDeg(Center, _areaLength / 2, hAngle);
            }
        }

        /// <summary>
        /// Gets the starting point of the "vertical" center line
        /// </summary>
        [XmlIgnore]
        public Point VCenterLineStart
        {
            get
            {
                var hAngle = 90 - Angle; // opposite starting direction
                return Utility.RotatePointDeg(Center, _areaWidth / 2, hAngle + 90);
            }
        }

        /// <summary>
        /// Gets the ending point of the "vertical" center line
        /// </summary>
        [XmlIgnore]
        public Point VCenterLineEnd
        {
            get
            {
                var hAngle = 90 - Angle; // opposite starting direction
                return Utility.RotatePointDeg(Center, _areaWidth / 2, hAngle - 90);
            }
        }

        #endregion // Computed fields

        #region Private methods

        #region Thumbview

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            BitmapSource cachedBitmap = GetCachedThumbview(width, height);
            if (cachedBitmap != null) return cachedBitmap;

            if (width == 0 || height == 0) return null;

            if (_thumbviewCanvas == null) _thumbviewCanvas = new Canvas {SnapsToDevicePixels = true};

            _thumbviewCanvas.Children.Clear();

            // An empty canvas is left behind when the editor is not a slopes-grid editor, and
            // nothing is cached.
            if (!(Editor is SlopesGridOverlayEditor)) return null;

            var center = Center;
            var hAngle = 90 - Angle; // opposite starting direction
            var boxLengthLeftPoint = Utility.RotatePointDeg(center, _areaLength / 2, hAngle + 180);
            var boxLengthRightPoint = Utility.RotatePointDeg(center, _areaLength / 2, hAngle);

            var boxWidthLeftPoint = Utility.RotatePointDeg(center, _areaWidth / 2, hAngle + 90);
            var boxWidthRightPoint = Utility.RotatePointDeg(center, _areaWidth / 2, hAngle - 90);

            Utility.OffsetLine(boxLengthLeftPoint, boxLengthRightPoint, -_areaWidth / 2, hAngle + 90, out var hLeftStart, out var hLeftEnd);
            Utility.OffsetLine(boxLengthLeftPoint, boxLengthRightPoint, _areaWidth / 2, hAngle + 90, out var hRightStart, out var hRightEnd);

            // "width:height"
            var ratio = (double)width / height;
            _geoToPixelTransform.PixelSize = new Size(width, height);
            // The geographic extent is padded by a factor of 1.2 and shaped to the pixel aspect
            // ratio, so the box keeps its proportions inside the thumbnail.
            _geoToPixelTransform.GeoOrigin = Utility.GetAdjustedExtent(new List<Point>() { hLeftStart, hRightStart, hRightEnd, hLeftEnd }, ratio, 1.2, out var geoSize);
            _geoToPixelTransform.GeoSize = geoSize;

            var numberOfVLines = 0;
            var numberOfHLines = 0;
            if (CellSize > 0)
            {
                // The number of grid lines on each side of the center, rounded down. For example,
                // a 260 ft width with a 50 ft cell gives 2 per side, so 5 lines in total including
                // the center line.
                numberOfVLines = (int)Math.Floor(AreaWidth / 2 / CellSize);
                numberOfHLines = (int)Math.Floor(AreaLength / 2 / CellSize);
            }

            var numberOfVLinesTotal = 1 + (2 * numberOfVLines);
            var numberOfHLinesTotal = 1 + (2 * numberOfHLines);

            // Make the "horizontal" lines (i.e., parallel to the length-center line) 

            var distance = -numberOfHLines * CellSize;
            for (var i = 0; i < numberOfHLinesTotal; i++)
            {
                Utility.OffsetLine(boxWidthLeftPoint, boxWidthRightPoint, distance, hAngle, out var start, out var end);
                var start2 = _geoToPixelTransform.GetPixelCoordinate(start);
                var end2 = _geoToPixelTransform.GetPixelCoordinate(end);
                var path = Utility.CreateLinePath(start2, end2, Colors.LightGray, 0.5, DashStyles.Solid, true);
                _thumbviewCanvas.Children.Add(path);

                distance += CellSize;
            }

            // ..and the "vertical lines"

            var distance2 = -numberOfVLines * CellSize;
            for (var i = 0; i < numberOfVLinesTotal; i++)
            {
                Utility.OffsetLine(boxLengthLeftPoint, boxLengthRightPoint, distance2, hAngle + 90, out var start, out var end);

                var start2 = _geoToPixelTransform.GetPixelCoordinate(start);
                var end2 = _geoToPixelTransform.GetPixelCoordinate(end);
                var path = Utility.CreateLinePath(start2, end2, Colors.LightGray, 0.5, DashStyles.Solid, true);
                _thumbviewCanvas.Children.Add(path);

                var offsetPoint = Utility.GetCenter(start, end);

                // AAAAND Create the slope lines
                distance = -numberOfHLines * CellSize;
                for (var j = 0; j < numberOfHLinesTotal; j++)
                {
                    var midPoint = Utility.OffsetPoint(offsetPoint, distance, hAngle);
                    // Grid points with no covering surface simply get no arrow.
                    if (GetSlopeLineEndPoint(midPoint, out var endPoint))
                    {
                        var midPoint2 = _geoToPixelTransform.GetPixelCoordinate(midPoint);
                        var endPoint2 = _geoToPixelTransform.GetPixelCoordinate(endPoint);
                        path = Utility.CreateLinePath(midPoint2, endPoint2, LineColor, 1, DashStyles.Solid, true);
                        _thumbviewCanvas.Children.Add(path);
                    }

                    distance += CellSize;
                }


                distance2 += CellSize;
            }


            var render = Utility.RenderToBitmap(_thumbviewCanvas, new Size(width, height));

            if (render != null) SetCacheThumbview(render);

            return render;
        }
        #endregion

        #region IGeometryLayer

        /// <summary>
        /// Applies (updates) the vertex to the given coordinates.
        /// </summary>
        /// <param name="vertex">The vertex index</param>
        /// <param name="feature">The feature index - not used</param>
        /// <param name="coordinates">The new point</param>
        /// <returns>True if successful</returns>
        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            // The vertex indexes must match the VERTEX_ constants returned by GetVertex.
            // VertexCount counts all six handles.
            switch (vertex)
            {
                case VERTEX_INDEX_CENTER:
                    Center = coordinates;
                    break;

                case VERTEX_INDEX_CELL_SIZE:
                    // The cell size is the straight-line distance from the handle to the center.
                    // The setter applies the minimum.
                    var dist1 = (Center - coordinates).Length;
                    CellSize = dist1;

                    break;

                case VERTEX_LENGTH:
                {
                    // Only the primary length handle rotates the box. Dragging it sets Angle from
                    // the handle's bearing, normalized to [0, 360), and sets the length to twice
                    // the handle's distance from the center.
                    var dist = Utility.GetDistanceAngle(Center, coordinates, out var angle);
                    angle = 90 - angle;
                    if (angle < 0) angle += 360;
                    var angleChanged = false;
                    // The angle field is set directly so that the AreaLength setter runs first.
                    // The Angle change notice is raised only after the new length is in place.
                    if (_angle != angle)
                    {
                        _angle = angle;
                        _stateCounter++;
                        angleChanged = true;
                    }

                    AreaLength = dist * 2;

                    if(angleChanged) OnPropertyChanged(nameof(Angle));
                    break;
                }

                case VERTEX_LENGTH2:
                {
                    var dist = (Center - coordinates).Length;
                    AreaLength = dist * 2;

                    break;
                }

                case VERTEX_WIDTH:
                case VERTEX_WIDTH2:
                {
                    var dist = (Center - coordinates).Length;
                    AreaWidth = dist * 2;

                    break;
                }

                default: return false;
            }

            return true;
        }

        /// <summary>
        /// Add a vertex. Not supported.
        /// </summary>
        /// <param name="coordinates">The new point</param>
        /// <param name="segment">The segment after which the point will be inserted.</param>
        /// <returns>True if successful</returns>
        /// <exception cref="NotSupportedException">Not supported.</exception>
        public bool AddVertex(Point coordinates, int segment)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Inserts a vertex in a line. Not supported.
        /// </summary>
        /// <param name="vertex1">Vertex number of first node.</param>
        /// <param name="vertex2">Vertex number of second node.</param>
        /// <param name="newPoint">The new point.</param>
        /// <returns>True if sucessful.</returns>
        /// <exception cref="NotSupportedException">Not supported.</exception>
        public bool InsertVertex(int vertex1, int vertex2, Point newPoint)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletes a vertex. Not supported.
        /// </summary>
        /// <returns>True if succesful.</returns>
        /// <exception cref="NotSupportedException">Not supported.</exception>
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

        /// <summary>
        /// Indicates if the geometry is valid.
        /// </summary>
        /// <returns>Errors.</returns>
        public GeometryValidityErrors IsGeometryValid()
        {
            return new GeometryValidityErrors();
        }

        /// <summary>
        /// Get the absolute coordinates of a vertex.
        /// </summary>
        /// <param name="vertex">Vertex index</param>
        /// <returns>Point with absolute location</returns>
        public Point GetVertex(int vertex)
        {
            switch (vertex)
            {
                case VERTEX_INDEX_CENTER: return Center; // Box center
                case VERTEX_INDEX_CELL_SIZE: return CellSizeNodePoint;
                case VERTEX_LENGTH: return LengthNodePoint;
                case VERTEX_WIDTH: return WidthNodePoint;
                case VERTEX_LENGTH2: return LengthNodePoint2;
                case VERTEX_WIDTH2: return WidthNodePoint2;
                default: return new Point();
            }
        }

        /// <summary>
        /// Gets the number of vertexes in this line.
        /// </summary>
        public int VertexCount => 6;

        /// <summary>
        /// Returns the first layer, in collection order, that is active and has an elevation at the
        /// location. Overlay layers other than contours are skipped, and in SelectedLayers mode so
        /// are unselected layers. Returns null when nothing qualifies, so reordering the collection
        /// changes which surface drives the arrows.
        /// </summary>
        public ElevationLayerVariables GetSurfaceLayer(Point location)
        {
            // For the slope grid, the first surface that has an actual elevation at the specified location wins
            // This logic comes from the original slope grid, but may/should be updated to additional criteria

            var layers = ElevationLayers;
            var desiredLayerSource = ElevationsSourceMode;

            if (layers == null || layers.Count == 0) return null;

            var count = layers.Count;
            for (var i = 0; i < count; i++)
            {
                if (!(layers[i] is ElevationLayerVariables surfaceLayer)) continue;
                
                if(!surfaceLayer.IsActive) continue;

                // Of the overlays, only contour layers are used
                if (surfaceLayer.IsOverlay && surfaceLayer.SurfaceType != SurfaceType.Contours) continue;

                if (desiredLayerSource == ElevationsGridSourceMode.SelectedLayers && !surfaceLayer.IsSelected) continue;

                var elevation = surfaceLayer.GetElevation(location, true);
                if (!elevation.HasValue) continue;

                return surfaceLayer;
            }

            return null;
        }

        /// <summary>
        /// Returns the downhill bearing in degrees, or null when no surface covers the location.
        /// The percent slope along that bearing is written to the out parameter and is 0 when null
        /// is returned.
        /// </summary>
        public double? CalculateSlope(Point location, double areaSize, out double slope)
        {
            slope = 0;

            // A cell size of zero gives no slope. The CellSize setter never lets it drop below
            // MIN_CELL_SIZE, so this matters only if the field is set some other way.
            if (_cellSize == 0) return null;

            // Find the first surface layer with an elevation
            var layer = GetSurfaceLayer(location);
            if (layer == null) return null;

            // Compute pixels (number of neighbor cells) from this layer's resolution
            var cellSize = layer.GridLayer.PixelSize;

            // The window size in pixels is the slope area divided by the layer resolution. With a
            // 60 ft slope area on a 10 ft grid it is 6, which the next steps make 7.
            var pixelCount = (int) (areaSize / cellSize);

            // Need an odd number
            if ((pixelCount & 1) == 0) pixelCount++;

            // Need at least 3x3
            if (pixelCount < 3) pixelCount = 3;

            var coefficients = GridCalcs.PlaneCoefficientsAtPoint(layer.GridLayer.Grid, layer.GridLayer.Envelope, layer.GridLayer.NullValue, location, pixelCount);

            // Converts the plane gradient from per-pixel to per-unit terms by dividing by the
            // layer's pixel size; the x term is negated before the direction is taken, so it
            // changes the sign convention of the x axis.
            coefficients = new[] { coefficients[0] / cellSize * -1, coefficients[1] / cellSize, coefficients[2] };

            var azimuth = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(coefficients);

            // Convert bearing to traditional compass, where due north = 0°; could use the Bearing2Compass function, but we're dealing with raw slope/degrees here..
            var angle = 90 - azimuth;
            if (angle > 360) angle -= 360;
            else if (angle < -360) angle += 360;

            slope = PlaneCalcs.CalculatePercentSlopeAlongBearing(coefficients, azimuth);

            return angle;
        }

        public bool GetSlopeLineEndPoint(Point location, out Point endPoint)
        {
            return GetSlopeLineEndPoint(location, out endPoint, out var _, out var _);
        }

        public bool GetSlopeLineEndPoint(Point location, out Point endPoint, out double angle, out double slope)
        {
            var ang = CalculateSlope(location, SlopeAreaSize, out slope);
            if (!ang.HasValue)
            {
                angle = 0;
                endPoint = new Point();
                return false;
            }

            angle = ang.Value;

            // Ugly way to reduce "line length"
            var d = CellSize / 2;

            endPoint = Utility.RotatePointDeg(location, d, angle);
            return true;
        }

        #endregion

        #endregion // Private Methods

        #region Export to zip file

        /// <summary>
        /// A collection of the grid points, as tuples.
        /// Suitable for KML and shapes...
        /// </summary>
        [XmlIgnore]
        public List<Point> GridPoints
        {
            // The points are listed column by column: for each line across the width, every point
            // along the length. There are (2·floor(W/2/C)+1) × (2·floor(L/2/C)+1) points, all
            // centered on Center.
            get
            {
                var points = new List<Point>();

                var hCenterAngle = 90 - Angle; // opposite starting direction

                var hCenterLineStart = HCenterLineStart;
                var hCenterLineEnd = HCenterLineEnd;

                var vCenterLineStart = VCenterLineStart;
                var vCenterLineEnd = VCenterLineEnd;

                Utility.OffsetLine(hCenterLineStart, hCenterLineEnd, -AreaWidth / 2, hCenterAngle + 90, out var hLeftStart, out var _);

                var numberOfVLines = 0;
                var numberOfHLines = 0;
                if (CellSize > 0)
                {
                    numberOfVLines = (int)Math.Floor(AreaWidth / 2 / CellSize);
                    numberOfHLines = (int)Math.Floor(AreaLength / 2 / CellSize);
                }

                var numberOfVLinesTotal = 1 + (2 * numberOfVLines);
                var numberOfHLinesTotal = 1 + (2 * numberOfHLines);

                var distance = -numberOfVLines * CellSize;

                for (var i = 0; i < numberOfVLinesTotal; i++)
                {
                    Utility.OffsetLine(hCenterLineStart, hCenterLineEnd, distance, hCenterAngle + 90, out var start, out var end);

                    var distance2 = -numberOfHLines * CellSize;
                    var midPoint = Utility.GetCenter(start, end);

                    for (var j = 0; j < numberOfHLinesTotal; j++)
                    {
                        var pt = Utility.OffsetPoint(midPoint, distance2, hCenterAngle);

                        points.Add(pt);
                        distance2 += CellSize;
                    }

                    distance += CellSize;

                }

                return points;


            }
        }

        public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
        {
            var myStyle = new Style { Id = "lineStyle" + startStyleId};
            var ourLineStyle = new LineStyle
            {
                Color = new Color32(LineColor.A, LineColor.B, LineColor.G, LineColor.R),
                Width = LineThickness
            };

            myStyle.Line = ourLineStyle;
            var lineStyle = myStyle;
            styles = new List<Style> { lineStyle };

            var folder = new Folder { Name = string.IsNullOrEmpty(DisplayName) ? "Flow Directions" : DisplayName };

            var utmConvert = new CoordsConvert(); // for conversions
            var utmZoneNs = $"{UtmZone}{UtmNs}";
            var styleUrl = new Uri("#" + lineStyle.Id, UriKind.Relative);

            foreach (var point in GridPoints)
            {
                if(!GetSlopeLineEndPoint(point, out var endPoint, out var angle, out var slope)) continue;

                var vertices = new List<Point> { point, endPoint };

                var line = CreateKmlLineString(vertices, null, utmZoneNs);

                // Add an arrowhead;
                var arrowLength = CellSize / 6;
                if (arrowLength > 10) arrowLength = 10;
                else if (arrowLength < 2) arrowLength = 2;

                var ptAr = Utility.GetArrowPoints(point, endPoint, arrowLength, true);
                var arrow = CreateKmlLineString(new List<Point> { ptAr[2], endPoint, ptAr[3] }, null, utmZoneNs);

                var lines = new MultipleGeometry();
                lines.AddGeometry(line);
                lines.AddGeometry(arrow);

                var placemark = new Placemark { StyleUrl = styleUrl, Geometry = lines };

                folder.AddFeature(placemark);
            }

            return folder;
        }



        #endregion // Exports

        #region Export to shapefile

        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {
            // The feature set is built only on the first call. Later calls append to the one
            // passed in, and its projection and columns are kept as they are. The column order
            // (Layer, Angle, Slope) has to match the DataRow indexes below.
            if (featureSet == null)
            {
                featureSet = new FeatureSet(FeatureType.Line);
                featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
                featureSet.DataTable.Columns.Add(new DataColumn("Angle", typeof(double)));
                featureSet.DataTable.Columns.Add(new DataColumn("Slope", typeof(double)));

                if (csvExportMode == CsvExportMode.Utm)
                {
                    featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
                }
                else if (csvExportMode == CsvExportMode.LatLon)
                {
                    featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                }
                else
                {
                    throw new NotSupportedException($"Whelp! We don't seem to support this here: {csvExportMode}");
                }
                featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Regular;

            }

            var shapes = new List<IFeature>();
            var cvt = new CoordsConvert();
            var utmZone = $"{UtmZone}{UtmNs}";

            var latitude = 0d;
            var longitude = 0d;
            var latitude2 = 0d;
            var longitude2 = 0d;

            // Get the valid (geographic) gridPoints and for those that are valid, get the slopeLine as well;
            // create shapes from those

            foreach (var point in GridPoints)
            {
                if (!GetSlopeLineEndPoint(point, out var endPoint, out var angle, out var slope)) continue;

                // The compass bearing is turned back into a math angle folded into (-180, 180],
                // and the slope sign is flipped, before export. The CSV export applies the same
                // rules, so the two exports stay in agreement.
                angle = 90 - angle;
                if (angle > 180) angle -= 360;
                else if (angle < -180) angle += 360;

                slope *= -1;

                if (csvExportMode == CsvExportMode.LatLon)
                {
                    CoordsConvert.IUTM2LatLon(point.Y, point.X, utmZone, ref latitude, ref longitude);
                    CoordsConvert.IUTM2LatLon(endPoint.Y, endPoint.X, utmZone, ref latitude2, ref longitude2);
                }
                else if (csvExportMode == CsvExportMode.Utm)
                {
                    longitude = point.X;
                    latitude = point.Y;

                    longitude2 = endPoint.X;
                    latitude2 = endPoint.Y;
                }
                else
                {
                    throw new NotSupportedException($"Whelp! We don't seem to support this here: {csvExportMode}");
                }

                var lineString = new DotSpatial.Topology.LineString(new List<Coordinate> { new Coordinate(longitude, latitude), new Coordinate(longitude2, latitude2) });
                var f = featureSet.AddFeature(lineString);
                f.DataRow.BeginEdit();
                f.DataRow[0] = DisplayName;
                f.DataRow[1] = angle;
                f.DataRow[2] = slope;
                f.DataRow.EndEdit();

                shapes.Add(f);
            }

            return shapes;
        }

        #endregion // Tabular

        #region Export to CSV

        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            var cvt = new CoordsConvert();
            var utmZone = $"{UtmZone}{UtmNs}";

            var latitude = 0d;
            var longitude = 0d;

            if (includeHeaders)
            {
                var d = delimiter.ToString();
                yield return csvExportMode == CsvExportMode.LatLon
                    ? string.Join(d, "Longitude", "Latitude", "Angle", "Slope")
                    : string.Join(d, "Easting", "Northing", "Angle", "Slope");
            }

            foreach (var gridPoint in GridPoints)
            {
                var point = gridPoint;

                if (!GetSlopeLineEndPoint(point, out var endPoint, out var angle, out var slope)) continue;

                // Same angle folding and slope sign flip as the shapefile export. The two exports
                // must stay in step.
                angle = 90 - angle;
                if (angle > 180) angle -= 360;
                else if (angle < -180) angle += 360;

                slope *= -1;

                // The Point copy is changed in place, so in lat/long mode the first CSV column is
                // longitude and the second latitude. In projected mode the values are easting and
                // northing.
                if (csvExportMode == CsvExportMode.LatLon)
                {
                    CoordsConvert.IUTM2LatLon(point.Y, point.X, utmZone, ref latitude, ref longitude);

                    point.X = longitude;
                    point.Y = latitude;
                }
                else if (csvExportMode != CsvExportMode.Utm)
                {
                    throw new NotSupportedException($"Whelp! We don't seem to support this here: {csvExportMode}");
                }

                // Numbers use the invariant culture when requested, or when the current culture's
                // decimal separator matches the delimiter; otherwise the current culture.
                double[] values = { point.X, point.Y, angle, slope };
                var culture = useCultureInvariantNumbers || CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == delimiter.ToString()
                    ? CultureInfo.InvariantCulture
                    : CultureInfo.CurrentCulture;
                yield return string.Join(delimiter.ToString(), values.Select(v => v.ToString(culture)));
            }
        }

        #endregion // Export to CSV

        public Drawing GetDrawing()
        {
            var dg = new DrawingGroup();

            var editor = Editor as OverlayEditor;
            editor?.GetPixelWidth();

            var numberOfVLines = 0;
            var numberOfHLines = 0;
            if (CellSize > 0)
            {
                numberOfVLines = (int) Math.Floor(AreaWidth / 2 / CellSize);
                numberOfHLines = (int) Math.Floor(AreaLength / 2 / CellSize);
            }

            var hCenterAngle = 90 - Angle; // opposite starting direction

            var hCenterLineStart = HCenterLineStart;
            var hCenterLineEnd = HCenterLineEnd;

            var numberOfVLinesTotal = 1 + (2 * (int)Math.Floor(AreaWidth / 2 / CellSize));
            var numberOfHLinesTotal = 1 + (2 * (int)Math.Floor(AreaLength / 2 / CellSize));

            var distance = -numberOfVLines * CellSize;

            for (var i = 0; i < numberOfVLinesTotal; i++)
            {
                Utility.OffsetLine(hCenterLineStart, hCenterLineEnd, distance, hCenterAngle + 90, out var start, out var end);

                var startCenterPoint = Utility.GetCenter(start, end);

                var distance2 = -numberOfHLines * CellSize;

                for (var j = 0; j < numberOfHLinesTotal; j++)
                {
                    var point = Utility.OffsetPoint(startCenterPoint, distance2, hCenterAngle);

                    if (GetSlopeLineEndPoint(point, out var endPoint))
                    {
                        // Same arrowhead sizing as the KML export: cell size divided by 6, held
                        // between 2 and 10.
                        var l = CellSize / 6;
                        if (l > 10) l = 10;
                        else if (l < 2) l = 2;

                        var drawing = Utility.CreateArrowGeometry(point, endPoint, false, true, l, LineColor, LineThickness, DashStyles.Solid, true, 0, 0);
                        var gd = new GeometryDrawing { Geometry = drawing };
                        gd.Pen = new Pen(LineBrush, LineThickness);
                        // Freezing lets the drawing be handed to another thread for real-time
                        // rendering. The group itself is frozen after all children are added.
                        gd.Freeze();
                        dg.Children.Add(gd);
                    }

                    distance2 += CellSize;
                }

                distance += CellSize;

            }

            dg.Freeze();

            return dg;
        }

        #region Non-serialized public properties

        /// <summary>
        /// Text description of the layer type, used to populate the Type: textblock of the Properties dlg
        /// </summary>
        public override string TypeAndName => string.IsNullOrEmpty(DisplayName) ? "Flow directions grid" : $"Flow directions grid \"{DisplayName}\"";

        #endregion // Non-serialized properties
    }
}
