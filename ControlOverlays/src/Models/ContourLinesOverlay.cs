/*
 * Builds contour lines from an elevation grid layer, keeps them as UTM polylines, derives
 * smoothed, simplified and size-filtered versions with label positions, and draws or exports them
 * as a WPF drawing, thumbnail, KML, linework, shapefile features or CSV rows. CreateContours picks
 * the first active surface that has a value at the base point, computes levels aligned to
 * StartElevation and VerticalInterval, converts grid cells to UTM, and fills Contours with a
 * parallel list of elevations. simplifyContours and createLabels then derive _simplifiedContours,
 * _filteredContourElevations and _labels, which must stay index-aligned with each other. These
 * derived values are rebuilt eagerly when SmoothStrength, DPTolerance or MinContourSize change,
 * and lazily on the first read of SimplifiedContours. Every exporter reads SimplifiedContours
 * first and then indexes SimplifiedContourElevations with the same index. The vertex-editing
 * members of the geometry interface refuse all changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using CommonWindows;
using ControlLayerManagement.Models;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using MapLib;
using Shapes2DHelper;
using SharpKml.Dom;
using SurfaceLib.HelperCode;
using Colors = System.Windows.Media.Colors;
using DataColumn = System.Data.DataColumn;
using DataRow = System.Data.DataRow;
using KmlColor = SharpKml.Base.Color32;
using LineString = SharpKml.Dom.LineString;
using Point = System.Windows.Point;
using Polyline = System.Windows.Shapes.Polyline;
using Style = SharpKml.Dom.Style;


namespace ControlOverlays.Models
{
    /// <summary>
    /// Only members marked DataMember belong to the data contract; the simplified contours,
    /// filtered elevations, labels and cached extent are plain fields, so after loading they are
    /// rebuilt from Contours when first read.
    /// </summary>
    [DataContract]
    public class ContourLinesOverlay : LayerVariables, IGeometryLayer, IExportToKml, IExportAsLinework, IExportToShapefile, IExportToCsv, IDrawing
    {
        public const string MAPPER_ID_PREFIX = "ContourLinesOverlay";
        /// <summary>
        /// Apart from being the default start level, this value is also the divisor that scales
        /// DPTolerance into the Douglas-Peucker tolerance in simplifyContours.
        /// </summary>
        public const double DEFAULT_START_ELEVATION = 100D;
        public const double DEFAULT_VERTICAL_INTERVAL = 0.1;
        public const double MIN_CONTOUR_SIZE = 20.0;
        /// <summary>
        /// Contours whose extent is below this in both width and height get no label;
        /// getLabelPointAngle also uses it as the largest X distance at which a vertex can serve as
        /// the label point directly.
        /// </summary>
        public const double MIN_LABELED_CONTOUR_SIZE = 50.0;

        private Canvas _thumbviewCanvas;
        /// <summary>
        /// Reused across thumbview renders; PixelSize, GeoOrigin and GeoSize are reset on each call
        /// before any point is mapped.
        /// </summary>
        private readonly GeoToPixelTransform _geoToPixelTransform = new GeoToPixelTransform();
        private double _startElevation = DEFAULT_START_ELEVATION;

        /// <summary>
        /// Parallel to Contours: entry i is the elevation of polyline i.
        /// </summary>
        private List<double> _contourElevations = new List<double>();
        /// <summary>
        /// Parallel to _simplifiedContours, not to Contours, because the size filter drops
        /// polylines together with their elevations.
        /// </summary>
        private List<double> _filteredContourElevations = new List<double>();

        ElevationLayerVariables _selectedSurface;
        LayerVariablesCollection _elevationLayers;
        double _verticalInterval;
        Point _basePointUtm = new Point();
        ContourLabelType _labelsType;
        List<ContourLabel> _labels;
        /// <summary>
        /// Null means not yet computed; the SimplifiedContours getter fills it on first read.
        /// </summary>
        List<Point[]> _simplifiedContours;
        Brush _lineBrush;
        /// <summary>
        /// Bumped by the StartElevation, VerticalInterval, BasePointUtm and TextSize setters and
        /// exposed through StateCounter.
        /// </summary>
        protected volatile int _stateCounter;
        int _utmZone;
        /// <summary>
        /// Hemisphere letter; _utmZoneNs joins it with the zone number for coordinate conversion.
        /// </summary>
        string _utmZoneNs_ = "S";
        double _smoothStrength;
        double _dPTolerance;

        /// <summary>
        /// A simplified contour is dropped when both its width and its height are below this value
        /// in UTM units.
        /// </summary>
        double _minContourSize = 20;
        double _textSize = 10;

        /// <summary>
        /// Raw polylines in UTM coordinates as produced by CreateContours, before any smoothing or
        /// filtering.
        /// </summary>
        [DataMember]
        public List<Point[]> Contours { get; set; } = new List<Point[]>();

        /// <summary>
        /// PositiveOnly and IndexOffset change only the numbers produced by GetContourIndex.
        /// </summary>
        bool _positiveOnly;
        int _indexOffset;

        Color _lineColor = Colors.Black;
        double _lineThickness = 1;

        public ContourLinesOverlay()
        {
            _displayName = "Contour Lines";
            OverlayEditor.InitializeProperties(this, "LabelsType", "LineColor", "LineThickness", "TextSize");
        }


        /// <summary>
        /// Stores the inputs only; no contours exist until CreateContours is called.
        /// </summary>
        public ContourLinesOverlay(LayerVariablesCollection elevationLayers,
            Point basePoint, double startElevation, double verticalInterval)
            : this()
        {
            _basePointUtm = basePoint;
            _elevationLayers = elevationLayers;
            _startElevation = startElevation;
            _verticalInterval = verticalInterval;
        }

        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get { return _elevationLayers; }
            set { setValue(ref _elevationLayers, value, nameof(ElevationLayers)); }
        }

        [DataMember]
        public double StartElevation
        {
            get { return _startElevation; }
            set
            {
                // The equality check keeps an unchanged value from bumping _stateCounter or
                // raising a change event.
                if (_startElevation == value) return;
                _startElevation = value;
                _stateCounter++;
                OnPropertyChanged(nameof(StartElevation));
            }
        }

        [DataMember]
        public double VerticalInterval
        {
            get { return _verticalInterval; }
            set
            {
                if (_verticalInterval == value) return;
                _verticalInterval = value;
                _stateCounter++;
                OnPropertyChanged(nameof(VerticalInterval));
            }
        }

        [DataMember]
        public Point BasePointUtm
        {
            get { return _basePointUtm; }
            set
            {
                // Unlike the other setters there is no equality check, so every assignment bumps
                // _stateCounter and raises the event.
                _basePointUtm = value;
                _stateCounter++;
                OnPropertyChanged(nameof(BasePointUtm));
            }
        }

        [DataMember]
        public ContourLabelType LabelsType
        {
            get { return _labelsType; }
            set
            {
                if (_labelsType == value) return;
                _labelsType = value;
                OnPropertyChanged(nameof(LabelsType));
            }
        }

        /// <summary>
        /// Replacing this list does not rebuild the simplified contours or labels; they keep using
        /// whatever they were derived from.
        /// </summary>
        [DataMember]
        public List<double> ContourElevations
        {
            get { return _contourElevations; }
            set
            {
                _contourElevations = value;
                OnPropertyChanged(nameof(ContourElevations));
            }
        }

        [XmlIgnore]
        public List<double> SimplifiedContourElevations
        {
            get
            {
                // Reading SimplifiedContours is done only for its side effect: when nothing is
                // cached yet it runs simplifyContours, which reassigns _filteredContourElevations.
                // If simplified contours are already cached, this read does not recompute them.
                if (_filteredContourElevations == null || _filteredContourElevations.Count == 0)
                {
                    //make sure that the filtered list is created
                    List<Point[]> contours = SimplifiedContours;
                }

                return _filteredContourElevations;
            }
        }

        [XmlIgnore]
        public List<ContourLabel> Labels
        {
            get
            {
                // C# evaluates arguments left to right, so SimplifiedContours is read (and may
                // fill _filteredContourElevations) before that field is passed, keeping both lists
                // in step.
                if (_labels == null)
                {
                    _labels = createLabels(SimplifiedContours, _filteredContourElevations);
                }

                return _labels;
            }
        }


        [XmlIgnore]
        public List<Point[]> SimplifiedContours
        {
            get
            {
                // simplifyContours returns null when there are no raw contours, so with an empty
                // overlay this check runs the work again on every read.
                if (_simplifiedContours == null)
                {
                    _simplifiedContours = simplifyContours();
                    _labels = createLabels(_simplifiedContours, _filteredContourElevations);
                    // The counts are computed from _simplifiedContours, so bindings are told to
                    // re-read them once it is filled.
                    OnPropertyChanged(nameof(ContourLinesCount));
                    OnPropertyChanged(nameof(ContourPointsCount));
                }

                return _simplifiedContours;
            }
        }

        [XmlIgnore]
        public int ContourLinesCount
        {
            get
            {
                // Reads the cached field only, so the count stays 0 until something has triggered
                // simplification.
                if (_simplifiedContours != null) return _simplifiedContours.Count;

                return 0;
            }
        }
        [XmlIgnore]
        public int ContourPointsCount
        {
            get
            {
                if (_simplifiedContours == null) return 0;

                int count = 0;
                foreach (Point[] poly in _simplifiedContours)
                {
                    count += poly.Length;
                }

                return count;
            }
        }

        [DataMember]
        public Color LineColor
        {
            get { return _lineColor; }
            set
            {
                if (_lineColor != value)
                {
                    _lineColor = value;
                    // Clearing the cached brush makes LineBrush build a new one with the new color
                    // on its next read.
                    _lineBrush = null;
                    OnPropertyChanged(nameof(LineColor));
                }
            }
        }
        [XmlIgnore]
        public Brush LineBrush => _lineBrush ?? (_lineBrush = new SolidColorBrush(_lineColor));

        [DataMember]
        public double LineThickness
        {
            get { return _lineThickness; }
            set
            {
                if (_lineThickness != value)
                {
                    _lineThickness = value;
                    OnPropertyChanged(nameof(LineThickness));
                }
            }
        }

        [XmlIgnore]
        public int StateCounter => _stateCounter;

        [DataMember]
        public int UtmZone
        {
            get { return _utmZone; }
            set
            {
                if (_utmZone != value)
                {
                    _utmZone = value;
                    OnPropertyChanged(nameof(UtmZone));
                }
            }
        }

        [DataMember]
        public string UtmNs
        {
            get { return _utmZoneNs_; }
            set
            {
                if (_utmZoneNs_ != value)
                {
                    _utmZoneNs_ = value;
                    OnPropertyChanged(nameof(UtmNs));
                }
            }
        }

        [XmlIgnore]
        string _utmZoneNs => $"{_utmZone}{_utmZoneNs_}";

        [DataMember]
        public double SmoothStrength
        {
            get { return _smoothStrength; }
            set
            {
                if (_smoothStrength != value)
                {
                    _smoothStrength = value;
                    // Simplified contours and labels are rebuilt at once rather than cleared, so
                    // the count events raised below report fresh values.
                    _simplifiedContours = simplifyContours();
                    _labels = createLabels(_simplifiedContours, _filteredContourElevations);
                    OnPropertyChanged(nameof(SmoothStrength));
                    OnPropertyChanged(nameof(ContourLinesCount));
                    OnPropertyChanged(nameof(ContourPointsCount));
                }
            }
        }

        [DataMember]
        public double DPTolerance
        {
            get { return _dPTolerance; }
            set
            {
                if (_dPTolerance != value)
                {
                    _dPTolerance = value;
                    // Same eager rebuild as SmoothStrength, because the tolerance changes which
                    // vertices survive.
                    _simplifiedContours = simplifyContours();
                    _labels = createLabels(_simplifiedContours, _filteredContourElevations);
                    OnPropertyChanged(nameof(DPTolerance));
                    OnPropertyChanged(nameof(ContourLinesCount));
                    OnPropertyChanged(nameof(ContourPointsCount));
                }
            }
        }

        [DataMember]
        public double MinContourSize
        {
            get { return _minContourSize; }
            set
            {
                if (_minContourSize != value)
                {
                    _minContourSize = value;
                    // Same eager rebuild, because the threshold changes which polylines survive
                    // the size filter.
                    _simplifiedContours = simplifyContours();
                    _labels = createLabels(_simplifiedContours, _filteredContourElevations);
                    OnPropertyChanged(nameof(MinContourSize));
                    OnPropertyChanged(nameof(ContourLinesCount));
                    OnPropertyChanged(nameof(ContourPointsCount));
                }
            }
        }

        [DataMember]
        public double TextSize
        {
            get { return _textSize; }
            set
            {
                if (_textSize == value) return;
                _textSize = value;
                _stateCounter++;
                OnPropertyChanged(nameof(TextSize));
            }
        }

        /// <summary>
        /// Plain auto-property without change notification; GetContourIndex reads it to switch the
        /// index scheme.
        /// </summary>
        [DataMember]
        public bool VellezoStyleLabelling { get; set; }

        [DataMember]
        public bool PositiveOnly
        {
            get { return _positiveOnly; }
            set
            {
                if (_positiveOnly == value) return;
                _positiveOnly = value;
                OnPropertyChanged(nameof(PositiveOnly));
            }
        }

        [DataMember]
        public int IndexOffset
        {
            get { return _indexOffset; }
            set
            {
                if (_indexOffset == value) return;
                _indexOffset = value;
                OnPropertyChanged(nameof(IndexOffset));
            }
        }

        [XmlIgnore]
        public bool HaveContours => Contours != null && Contours.Count > 0;

        string _mapperId;

        Rect _contoursExtent_ = new Rect();

        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                if (_mapperId == null)
                {
                    // Built lazily from the prefix and Id; a value assigned through the setter
                    // replaces it.
                    _mapperId = MAPPER_ID_PREFIX + Id;
                }
                return _mapperId;
            }
            set
            {
                _mapperId = value;
            }
        }

        [XmlIgnore]
        Rect _contoursExtent
        {
            get
            {
                // An X of exactly 0 is treated as not yet computed, so a zero extent, which
                // getContoursExtent returns for no contours, is recomputed on every read.
                // CreateContours assigns the field directly.
                if (_contoursExtent_.X == 0) _contoursExtent_ = getContoursExtent();
                return _contoursExtent_;
            }
        }

        /// <summary>
        /// Returns the cached bitmap first; otherwise it returns null when a size is zero, the
        /// editor is not a ContourLinesOverlayEditor, or no simplified contours are cached. It
        /// reads the field, not the property, so it never triggers simplification.
        /// </summary>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            BitmapSource thumbview = GetCachedThumbview(width, height);
            if (thumbview != null) return thumbview;

            if (width == 0 || height == 0) return null;

            // The canvas is reused, so its previous children must be cleared before drawing again.
            if (_thumbviewCanvas == null) _thumbviewCanvas = new Canvas { SnapsToDevicePixels = true };
            else _thumbviewCanvas.Children.Clear();

            if (!(Editor is ContourLinesOverlayEditor)) return null; // Editor control not yet fully loaded

            // Aspect ratio of the target, for example 200 by 100 pixels gives 2.0, used to widen
            // or heighten the geographic extent to fit.
            double pixelRatio = (double)width / height;
            _geoToPixelTransform.PixelSize = new Size(width, height);

            Rect extent = _contoursExtent;

            Point utmLowerLeft = new Point(extent.X, extent.Y);
            Point utmUpperRight = new Point(extent.X + extent.Width, extent.Y + extent.Height);

            //this gets an adjusted extent with the expected aspect ratio, and applies overlay scales
            //it has 10% margin around th data set
            _geoToPixelTransform.GeoOrigin = Utility.GetAdjustedExtent(utmLowerLeft, utmUpperRight, pixelRatio, scaleExtent: 1.1, out var adjExtent);
            _geoToPixelTransform.GeoSize = adjExtent;

            if (_simplifiedContours == null) return null;

            foreach (var points in _simplifiedContours)
            {
                Polyline line = new Polyline();

                foreach (Point p in points)
                {
                    Point pp = _geoToPixelTransform.GetPixelCoordinate(p);
                    line.Points.Add(pp);
                }

                line.Stroke = LineBrush;
                // Lines are drawn at half the configured thickness to suit the small thumbnail.
                line.StrokeThickness = LineThickness * 0.5;

                _thumbviewCanvas.Children.Add(line);
            }

            thumbview = Utility.RenderToBitmap(_thumbviewCanvas, new Size(width, height));

            if (thumbview != null) SetCacheThumbview(thumbview);

            return thumbview;
        }


        /// <summary>
        /// Walks the layers in order and returns the first active real surface that yields a value
        /// at the location, with that value in elevation; both results are null when no layer
        /// qualifies.
        /// </summary>
        public ElevationLayerVariables FindElevation(Point location, out double? elevation)
        {
            elevation = null;
            if (ElevationLayers == null || ElevationLayers.Count == 0) return null;

            for (int i = 0, iMax=ElevationLayers.Count; i < iMax; i++)
            {
                if (!(ElevationLayers[i] is ElevationLayerVariables elevLayer)) continue;
                if (!elevLayer.IsActiveRealSurface) continue;

                elevation = elevLayer.GetElevation(location, true);
                if (elevation.HasValue) return elevLayer;
            }

            return null;
        }

        public double? SuggestInterval()
        {
            _selectedSurface = FindElevation(_basePointUtm, out var elevation);
            if (_selectedSurface == null) return null;

            // Returns null when no surface covers the base point; otherwise the surface's
            // elevation range and 10 are passed to StatsHelpers.CalculateStepSize.
            return CommonLib.HelperCode.StatsHelpers.CalculateStepSize(_selectedSurface.GridLayer.Stats.Range, 10);
        }

        /// <summary>
        /// Clears Contours first, so every early false return leaves the overlay without raw
        /// contours. On success it fills Contours, the elevation lists, simplified contours, labels
        /// and the extent, then raises the count events.
        /// </summary>
        public bool CreateContours()
        {
             Contours = null;

            _selectedSurface = FindElevation(_basePointUtm, out var elevation);
            if (_selectedSurface == null) return false;

            // The zone and hemisphere of the chosen surface are stored because all later lat/lon
            // conversions and projections use them.
            UtmZone = _selectedSurface.GridLayer.UtmZone;
            UtmNs = _selectedSurface.GridLayer.UtmNS;

            SerializableGridLayer gl = _selectedSurface.GridLayer;

            double verticalInterval = VerticalInterval;
            // The level loop below advances by this interval, so zero or a negative value would
            // never reach the maximum.
            if (verticalInterval <= 0) return false;

            double minimum = gl.Stats.Minimum;
            double maximum = gl.Stats.Maximum;

            double startElevation;
            // Counts whole intervals between StartElevation and the grid minimum so the first
            // level stays aligned with StartElevation. Example: start 100, minimum 37, interval 10
            // gives floor(63/10) = 6 and a first level of 100 - 60 = 40.
            if (StartElevation >= minimum)
            {
                startElevation = Math.Floor((StartElevation - minimum) / verticalInterval);
            }
            else
            {
                // Start below the minimum, for example start 20, minimum 37, interval 10:
                // -floor(17/10) = -1, so the first level is 20 + 10 = 30, which the loop below
                // skips as under 37 before adding 40.
                startElevation = -Math.Floor((minimum - StartElevation) / verticalInterval);
            }

            double drivingStartElevation = StartElevation - startElevation * verticalInterval;

            var contourValues = new List<double>();

            // Every level has the form StartElevation plus a whole number of intervals and lies
            // between the grid minimum and maximum.
            for (double z = drivingStartElevation; z <= maximum; z += verticalInterval)
            {
                if (z < minimum) continue;
                contourValues.Add(z);
            }

            // Each tuple holds one level's elevation and its polyline in grid cell coordinates; no
            // polylines at all is reported as failure.
            var contours2 = ElevationGridToContours.CreateVectorContours(_selectedSurface.GridLayer, contourValues);
            if (contours2 is null || !contours2.Any()) return false;

            var elevationsList = new List<double>(contours2.Count);
            var polylines2 = new List<Point[]>(contours2.Count);

            // The grid envelope and pixel size convert cell coordinates to UTM below.
            Rect extent = _selectedSurface.GridLayer.Envelope;

            double pixelSize = _selectedSurface.GridLayer.PixelSize;
            double halfPixelSize = pixelSize / 2;

            // Bounds of every converted point, stored afterwards as the contour extent.
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;

            double centerX = extent.X + extent.Width / 2;

            for (int i = 0; i < contours2.Count; i++)
            {
                var tuple = contours2[i];
                double tupleElevation = tuple.Item1;
                List<Point> geogPoints = tuple.Item2;
                int geogCount = geogPoints.Count;
                // An empty polyline is skipped together with its elevation, keeping both lists
                // parallel.
                if (geogCount == 0) continue;

                double minDeltaX, minCenterDistance = double.MaxValue;

                var pts = new List<Point>(geogCount);

                for (int iPoint = 0; iPoint < geogCount; iPoint++)
                {
                    Point pGrid = geogPoints[iPoint];

                    // Cell coordinates map to cell centres: with envelope X 500000 and pixel size
                    // 2, cell X 10 gives 500000 + 20 + 1 = 500021. Grid Y counts down from the top
                    // edge, so northing is measured down from extent.Y + extent.Height.
                    double easting = extent.X + pGrid.X * pixelSize + halfPixelSize;
                    double northing = extent.Y + extent.Height - pGrid.Y * pixelSize - halfPixelSize;

                    if (easting < minX) minX = easting;
                    if (easting > maxX) maxX = easting;
                    if (northing < minY) minY = northing;
                    if (northing > maxY) maxY = northing;

                    Point p = new Point(easting, northing);
                    pts.Add(p);

                    minDeltaX = Math.Abs(centerX - easting);

                    if (minDeltaX < minCenterDistance)
                    {
                        minCenterDistance = minDeltaX;
                    }
                }

                polylines2.Add(pts.ToArray());
                elevationsList.Add(tupleElevation);
            }

            Contours = polylines2;
            // Both elevation fields refer to the same list here; simplifyContours gives the
            // filtered field its own list only when it applies the size filter.
            _contourElevations = elevationsList;
            _filteredContourElevations = elevationsList;
            _simplifiedContours = simplifyContours();
            _labels = createLabels(_simplifiedContours, _filteredContourElevations);

            // The extent is set directly so the lazy _contoursExtent getter does not have to
            // recompute it.
            _contoursExtent_ = new Rect(minX, minY, maxX - minX, maxY - minY);

            OnPropertyChanged(nameof(ContourLinesCount));
            OnPropertyChanged(nameof(ContourPointsCount));
            OnPropertyChanged(nameof(HaveContours));

            return true;
        }

        private Rect getContoursExtent()
        {
            if (Contours == null || Contours.Count == 0)
            {
                // A zero rectangle is what the _contoursExtent getter treats as not yet computed.
                return new Rect(0, 0, 0, 0);
            }

            return getExtent(Contours);
        }

        /// <summary>
        /// Axis-aligned bounding box over all points of all polylines.
        /// </summary>
        private static Rect getExtent(List<Point[]> contours)
        {
            Rect extent = new Rect(0, 0, 0, 0);

            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;

            for (int i = 0; i < contours.Count; i++)
            {
                var points = contours[i];
                for (int j = 0; j < points.Length; j++)
                {
                    double px = points[j].X, py = points[j].Y;

                    if (px < minX) minX = px;
                    if (px > maxX) maxX = px;
                    if (py < minY) minY = py;
                    if (py > maxY) maxY = py;
                }
            }

            extent.X = minX;
            extent.Width = maxX - minX;
            extent.Y = minY;
            extent.Height = maxY - minY;

            return extent;
        }

        /// <summary>
        /// Axis-aligned bounding box of a single polyline, used for the size filter and the label
        /// threshold.
        /// </summary>
        private static Rect getExtent(Point[] points)
        {
            Rect extent = new Rect(0, 0, 0, 0);

            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;

            for (int i = 0; i < points.Length; i++)
            {
                double px = points[i].X, py = points[i].Y;

                if (px < minX) minX = px;
                if (px > maxX) maxX = px;
                if (py < minY) minY = py;
                if (py > maxY) maxY = py;
            }

            extent.X = minX;
            extent.Width = maxX - minX;
            extent.Y = minY;
            extent.Height = maxY - minY;

            return extent;
        }

        /// <summary>
        /// Runs three stages in order: optional smoothing, optional Douglas-Peucker reduction, then
        /// the size filter. It resets _filteredContourElevations to _contourElevations and replaces
        /// it only when filtering. With smoothing and tolerance both zero, the Contours list itself
        /// passes on to the filter.
        /// </summary>
        private List<Point[]> simplifyContours()
        {
            if (Contours == null || Contours.Count == 0) return null;

            //initialize the filtered contours list
            _filteredContourElevations = _contourElevations;

            List<Point[]> smoothed;

            //do smoothing if specified
            if (SmoothStrength == 0 & DPTolerance == 0)
            {
                smoothed = Contours;
            }
            else
            {
                // Scales the user tolerance by 5/100, so a DPTolerance of 2 gives a tolerance of
                // 0.1 UTM units.
                var tolerance = DPTolerance * 5 / DEFAULT_START_ELEVATION;
                // Number of smoothing passes, rounded half away from zero: 2.5 gives 3 passes.
                var smoothingFactor = Convert.ToInt32(Math.Round(SmoothStrength, 0, MidpointRounding.AwayFromZero));
                smoothed = new List<Point[]>(Contours.Count);

                for (int i = 0; i < Contours.Count; i++)
                {
                    Point[] points = Contours[i];
                    // Each polyline is copied so that smoothing and reduction never alter the raw
                    // Contours.
                    Point[] newPoints = new Point[points.Length];
                    Array.Copy(points, newPoints, points.Length);

                    if (points.Length >= 3)
                    {
                        for (int iSmooth = 0; iSmooth < smoothingFactor; iSmooth++)
                        {
                            // Endpoints stay fixed, and the pass updates in place, so each new
                            // point already sees its smoothed predecessor. Example: Y values 0, 4,
                            // 0 give a middle value of 0 + 2 + 0 = 2 after one pass.
                            for (int index = 1; index < newPoints.Length - 1; index++)
                            {
                                //weight the point with the next and previous points: 0.25 for the points at index-1 and index+1, and 0.5 for the point at index
                                newPoints[index] = new Point(newPoints[index - 1].X * 0.25 + newPoints[index].X * 0.5 + newPoints[index + 1].X * 0.25, newPoints[index - 1].Y * 0.25 + newPoints[index].Y * 0.5 + newPoints[index + 1].Y * 0.25);

                            }
                        }
                    }

                    // Short polylines of three points or fewer are never reduced.
                    if (tolerance > 0 && points.Length > 3)
                    {
                        //find out if it's a ring, only do a ring reduction if the first and last points are the same, a regular reduction will cause the last point on a ring to be removed
                        if (newPoints.First() == newPoints.Last())
                        {
                            newPoints = LineSimplifier.DouglasPeuckerRingReduction(newPoints.ToList(), tolerance).ToArray();
                        }
                        else
                        {
                            newPoints = LineSimplifier.DouglasPeuckerReduction(newPoints.ToList(), tolerance).ToArray();
                        }
                    }

                    smoothed.Add(newPoints);
                }
            }

            // Filtering runs only when a threshold is set and the elevations line up one-to-one
            // with the polylines, so each kept polyline can carry its own elevation.
            if (MinContourSize > 0 && _contourElevations.Count == smoothed.Count) //only filter if min size is set, and filtered list exists
            {
                var filtered = new List<Point[]>();
                _filteredContourElevations = new List<double>();

                //filter on cutoff (if specified)
                for (int i = 0; i < smoothed.Count; i++)
                {
                    Point[] points = smoothed[i];
                    Rect ptsExtent = getExtent(points);

                    //ignore contours smaller than the min contour size
                    if (ptsExtent.Width < MinContourSize && ptsExtent.Height < MinContourSize) continue;

                    filtered.Add(points);
                    // Adding the elevation at the same index keeps _filteredContourElevations
                    // parallel to the filtered list.
                    _filteredContourElevations.Add(_contourElevations[i]);
                }

                smoothed = filtered;
            }

            return smoothed;
        }

        /// <summary>
        /// Returns null when there are no contours or the elevation count differs from the contour
        /// count. Labels are computed in parallel and added under a lock, so their order does not
        /// follow contour order; each label carries its own elevation instead. Contours smaller
        /// than MIN_LABELED_CONTOUR_SIZE in both directions get no label.
        /// </summary>
        private List<ContourLabel> createLabels(List<Point[]> contours, List<double> elevations)
        {
            if (contours == null || contours.Count == 0) return null;
            if (elevations == null || elevations.Count != contours.Count) return null;

            //create a list of potential labels to be added, used to do a parallel for loop
            var newlabels = new List<ContourLabel>(contours.Count);

            int count = contours.Count;

            Parallel.For(0, count, i =>
            {
                var thisLine = contours[i];

                Rect ptsExtent = getExtent(thisLine);

                //ignore really small contours
                if (ptsExtent.Width >= MIN_LABELED_CONTOUR_SIZE || ptsExtent.Height >= MIN_LABELED_CONTOUR_SIZE)
                {
                    // The horizontal centre of the polyline's bounding box is the X the label
                    // should sit closest to.
                    double centerX = ptsExtent.X + ptsExtent.Width / 2;

                    //find the segment of the line that includes the current mid point in its X range, then get the center point for it, and the angle of the line
                    Point ptCenter = getLabelPointAngle(thisLine, centerX, out double angle_, out double minDist);

                    lock (newlabels)
                    {
                        newlabels.Add(new ContourLabel()
                        {
                            Elevation = elevations[i],
                            LabelPoint = ptCenter,
                            LabelAngle = angle_
                        });
                    }
                }
            });

            return newlabels;
        }

        /// <summary>
        /// Chooses the vertex whose X is closest to centerX (the first one on ties), then compares
        /// the directions of its incoming and outgoing segments. If they agree within 5 degrees and
        /// the vertex is close enough, it keeps the vertex and uses the direction from its previous
        /// to its next neighbour. Otherwise it returns the midpoint of whichever adjacent segment
        /// has its midpoint X nearer to centerX, with that segment's angle.
        /// </summary>
        private Point getLabelPointAngle(Point[] points, double centerX, out double angle, out double bestCenterDistance)
        {
            bestCenterDistance = double.MaxValue;
            angle = 0;
            Point result = new Point();

            double dist;
            int index = -1;
            for (int i = 0; i < points.Length; i++)
            {
                var pt2 = points[i];
                dist = Math.Abs(centerX - pt2.X);

                if (dist < bestCenterDistance)
                {
                    result = pt2;
                    index = i;
                    bestCenterDistance = dist;
                }
            }

            if (points.Length == 1)
            {
                //no angles so just return the point
                return result;
            }

            //figure out the angle between this point and its neighbors
            int pBefore = index - 1;
            // At the first vertex pBefore equals index, so angle1 stays NaN; the same happens to
            // angle2 at the last vertex.
            if (pBefore < 0) pBefore = 0;

            int pAfter = index + 1;
            if (pAfter >= points.Length) pAfter = points.Length - 1;

            //angle from pBefore to center
            double angle1 = double.NaN;
            if (index > pBefore)
            {
                double deltaX, deltaY;
                //base point
                deltaX = result.X - points[pBefore].X; //center pt
                deltaY = result.Y - points[pBefore].Y; //center pt
                angle1 = UnitConversions.Rad2Deg(Math.Atan2(deltaY, deltaX));
                // Angles are shifted into 0 to 360 before comparison; a pair such as 359 and 1
                // still differs by 358 and takes the segment-midpoint branch.
                if (angle1 < 0) angle1 += 360; //normalize angles for comparisons below
            }

            //angle from center to pAfter
            double angle2 = double.NaN;
            if (index < pAfter)
            {
                double deltaX, deltaY;
                deltaX = points[pAfter].X - result.X; //center pt
                deltaY = points[pAfter].Y - result.Y; //center pt
                angle2 = UnitConversions.Rad2Deg(Math.Atan2(deltaY, deltaX));
                if (angle2 < 0) angle2 += 360; //normalize angles for comparisons below
            }

            //normalize a NaN angle to its counterpart
            if (double.IsNaN(angle1)) angle1 = angle2;
            else if (double.IsNaN(angle2)) angle2 = angle1;

            //only use the non-adjusted center point if the direction is unchanged (difference between angles is less than 5-degrees AND the line hugs the label center at least a bit (closer than the minimum labeled contour size)
            if (Math.Abs(angle1 - angle2) < 5 && bestCenterDistance < MIN_LABELED_CONTOUR_SIZE)
            {
                double deltaX, deltaY;
                deltaX = points[pAfter].X - points[pBefore].X; //center pt
                deltaY = points[pAfter].Y - points[pBefore].Y; //center pt
                angle = UnitConversions.Rad2Deg(Math.Atan2(deltaY, deltaX));
            }
            else //adjust the reported center to be aligned with the angle of the line (probably because the line takes a sharp change in direction, or there is a small number of points)
            {
                // Midpoints of the incoming and outgoing segments; the one nearer centerX in X
                // becomes the label point.
                double pointCenterx1 = (points[pBefore].X + result.X) / 2;
                double pointCenterx2 = (result.X + points[pAfter].X) / 2;

                double deltaXToCenter1 = Math.Abs(centerX - pointCenterx1);
                double deltaXToCenter2 = Math.Abs(centerX - pointCenterx2);

                if (deltaXToCenter1 <= deltaXToCenter2)
                {
                    angle = angle1;
                    result.X = pointCenterx1;
                    result.Y = (points[pBefore].Y + result.Y) / 2;
                    bestCenterDistance = deltaXToCenter1;
                }
                else
                {
                    angle = angle2;
                    result.X = pointCenterx2;
                    result.Y = (result.Y + points[pAfter].Y) / 2;
                    bestCenterDistance = deltaXToCenter2;
                }
            }

            return result;
        }
        /// <summary>
        /// Returns null for ContourLabelType.None, so callers get no text.
        /// </summary>
        public string FormatLabel(double elevation)
        {
            switch (LabelsType)
            {
                case ContourLabelType.Altitude: return Utility.FormatDistance(elevation);
                case ContourLabelType.LineIndex: return GetContourIndex(elevation).ToString("F0");
                case ContourLabelType.None:
                default:
                    return null;
            }
        }

        /// <summary>
        /// Standard scheme: with StartElevation 100 and interval 10, elevation 130 gives index 3,
        /// before IndexOffset is added.
        /// </summary>
        public int GetContourIndex(double elevation)
        {
            // Vellezo style counts down from the end of ContourElevations, so the last elevation
            // gets index 1. It needs an exact double match, and otherwise falls through to the
            // interval formula.
            if (VellezoStyleLabelling && ContourElevations.Contains(elevation))
            {
                // Example: distinct levels 40, 50 and 60; elevation 60 sits at position 2, giving
                // 3 - 2 = 1.
                var levels = ContourElevations.Distinct().ToList();
                return levels.Count - levels.IndexOf(elevation);
            }

            int contourIndex;
            // PositiveOnly counts from the lowest labelled elevation instead of StartElevation:
            // with lowest label 40 and interval 10, elevation 60 gives index 2.
            if (PositiveOnly && Labels.Any())
                contourIndex = (int)Math.Round((elevation - Labels.Min(num => num.Elevation)) / VerticalInterval);
            else
                contourIndex = (int)Math.Round((elevation - StartElevation) / VerticalInterval);

            contourIndex += IndexOffset;

            return contourIndex;
        }

        /// <summary>
        /// Builds one shared line style, with its id derived from startStyleId, and one placemark
        /// per simplified contour, named by FormatLabel and referencing that style.
        /// </summary>
        public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
        {
            Style contourStyle;

            // KmlColor takes alpha, blue, green, red in that order, which is why the WPF channels
            // are passed reversed.
            styles = new List<Style>
            {
                (contourStyle = new Style
                {
                    Id = "contourStyle" + startStyleId.ToString(),
                    Line = new LineStyle
                    {
                        Color = new KmlColor(LineColor.A, LineColor.B, LineColor.G, LineColor.R),
                        Width = LineThickness,
                        LabelVisibility = true
                    },
                    Label = new LabelStyle
                    {
                        Color = new KmlColor(255, 255, 255, 255),
                        Scale = 1
                    }
                })
            };

            Folder folder;
            folder = new Folder()
            {
                Name = string.IsNullOrEmpty(DisplayName) ? "Contours" : DisplayName
            };

            var lines = SimplifiedContours; //call it just once

            // The zone string is computed once for all points of every line.
            string zoneNumNs = _utmZoneNs;

            for (int i = 0; lines != null && i < lines.Count; i++)
            {
                var line = lines[i];
                // Same index as the polyline, because SimplifiedContourElevations is parallel to
                // SimplifiedContours.
                double elevation = SimplifiedContourElevations[i];
                double lat = 0, lon = 0;

                var lineString = new LineString { Coordinates = new CoordinateCollection(), AltitudeMode = AltitudeMode.ClampToGround };

                foreach (Point point in line)
                {
                    //convert from UTM to lat/lon
                    CoordsConvert.IUTM2LatLon(point.Y, point.X, zoneNumNs, ref lat, ref lon);
                    // Each vertex carries the contour elevation as its altitude, although the line
                    // string is set to clamp to the ground.
                    var pt = new SharpKml.Base.Vector(lat, lon, elevation);
                    lineString.Coordinates.Add(pt);
                }

                var placemark = new Placemark
                {
                    Name = FormatLabel(elevation),
                    StyleUrl = new Uri("#" + contourStyle.Id, UriKind.Relative),
                    Geometry = lineString
                };

                folder.AddFeature(placemark);
            }

            return folder;
        }

        /// <summary>
        /// Lazily yields one linework path per simplified contour with the contour elevation as Z
        /// for every vertex; all paths share the overlay's name, color and width.
        /// </summary>
        IEnumerable<LineworkPath> IExportAsLinework.ExportAsLinework()
        {
            for (int i = 0; SimplifiedContours != null && i < SimplifiedContours.Count; i++)
            {
                double altitude = SimplifiedContourElevations[i];
                var utmDatumPointsWithAltitude = SimplifiedContours[i].Select(p => new XYZPoint<double>(p.X, p.Y, altitude)).ToList();

                yield return new LineworkPath() { Label = base.DisplayName, LineColor = LineColor, Width = LineThickness, Path = utmDatumPointsWithAltitude };
            }
        }

        /// <summary>
        /// When the caller passes null, creates a line feature set with four columns and a
        /// projection chosen by the export mode; an existing set is appended to unchanged, so
        /// several layers can share it. Rows are written by column position 0 to 3, so the column
        /// order defined here must match the writes below.
        /// </summary>
        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {
            if (featureSet == null)
            {
                featureSet = new FeatureSet(FeatureType.Line);

                featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));

                featureSet.DataTable.Columns.Add(new DataColumn("Elevation", typeof(double)));
                featureSet.DataTable.Columns.Add(new DataColumn("LineIndex", typeof(int)));
                featureSet.DataTable.Columns.Add(new DataColumn("Color", typeof(string)));

                if (csvExportMode == CsvExportMode.LatLon) featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                else if (csvExportMode == CsvExportMode.Utm) featureSet.Projection = LayerVariables.GetUTMProjectionInfo(UtmZone, UtmNs);
                else throw new NotSupportedException($"Whelp! We don't seem to support this here: {csvExportMode}");

                featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Regular;
            }

            var features = new List<IFeature>();

            var contours2 = SimplifiedContours;
            string zoneNumNs = $"{UtmZone}{UtmNs}";
            for (int i = 0; contours2 != null && i < contours2.Count; i++)
            {
                var points= contours2[i];
                double elevation = SimplifiedContourElevations[i];

                IFeature feature;
                DotSpatial.Topology.LineString ls;

                // Lat/lon export converts each UTM point through the zone string; UTM export
                // passes the points through as they are.
                ls = new DotSpatial.Topology.LineString(csvExportMode == CsvExportMode.LatLon ? LayerVariables.GetShapeCoordinatesLatLon(zoneNumNs, points) : LayerVariables.GetShapeCoordinates(points));

                feature = featureSet.AddFeature(ls);

                DataRow row;
                row = feature.DataRow;

                row.BeginEdit();
                row[featureSet.DataTable.Columns[0]] = DisplayName;
                row[featureSet.DataTable.Columns[1]] = elevation;
                // The LineIndex column depends on VellezoStyleLabelling, PositiveOnly and
                // IndexOffset, not on LabelsType.
                row[featureSet.DataTable.Columns[2]] = GetContourIndex(elevation);
                row[featureSet.DataTable.Columns[3]] = LayerVariables.FormatColor(LineColor);
                row.EndEdit();

                features.Add(feature);
            }

            return features;
        }

        /// <summary>
        /// Gets the strings as a CSV
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode,//: the convention to which coordinates should be converted ("UTM" or "Latitude/Longitude")
            ProjectionInfo pi,
            char delimiter = ',', //: the delimiter used to separate columns in the csv data
            bool includeHeaders = true,
            bool useCultureInvariantNumbers = false
            )
        {
            // Lazily yields one row per vertex as X, Y and elevation, with an empty string between
            // contours; the header and projection parameters are not read here. An unsupported
            // mode throws only once enumeration reaches a point.
            string contourLineName = string.Empty;

            string utmNsZone = $"{UtmZone}{UtmNs}";
            double lat = 0, lon = 0;
            var contours2 = SimplifiedContours;
            for (int i = 0; contours2 != null && i < contours2.Count; i++)
            {
                var points = contours2[i];
                double elevation = SimplifiedContourElevations[i];

                //output a line to indicate a new contour line -->
                if (i > 0) yield return string.Empty;

                foreach (var p in points)
                {
                    if (csvExportMode == CsvExportMode.LatLon) //output lat/lon
                    {
                        // CoordsConvert.IUTM2LatLon takes northing before easting, as in the KML
                        // export.
                        CoordsConvert.IUTM2LatLon(p.Y, p.X, utmNsZone, ref lat, ref lon);

                        //lat is 2nd column (Y), lon is 1st column (X)
                        contourLineName = useCultureInvariantNumbers
                            ? FormattableString.Invariant($"{lon}{delimiter}{lat}{delimiter}{elevation}")
                            : $"{lon}{delimiter}{lat}{delimiter}{elevation}";
                        yield return contourLineName;
                    }
                    else if (csvExportMode == CsvExportMode.Utm) //output utm
                    {
                        // With useCultureInvariantNumbers the numbers use a period as the decimal
                        // mark whatever the current culture is.
                        contourLineName = useCultureInvariantNumbers
                            ? FormattableString.Invariant($"{p.X}{delimiter}{p.Y}{delimiter}{elevation}")
                            : $"{p.X}{delimiter}{p.Y}{delimiter}{elevation}";
                        yield return contourLineName;
                    }
                    else
                    {
                        throw new NotSupportedException($"Whelp! We don't seem to support this here: {csvExportMode}");
                    }
                }
            }
        }

        /// <summary>
        /// Draws all simplified contours as open figures in one StreamGeometry stroked by a single
        /// pen, then adds each label as a separate black text geometry when a label type is
        /// selected. Pen thickness is LineThickness times the editor's pixel width, or times 1 when
        /// the editor is not an OverlayEditor. Every drawing is frozen before being returned.
        /// </summary>
        public Drawing GetDrawing()
        {
            DrawingGroup dg = new DrawingGroup();

            var contours = SimplifiedContours;
            if (contours == null || contours.Count == 0)
                return dg;

            var geom = new StreamGeometry();

            using (var ctx = geom.Open())
            {
                foreach (var points in contours)
                {
                    //skip any polyline with less than 2 points
                    if (points.Length < 2) continue;
                    // Figures are unfilled and left open; a ring still closes visually because its
                    // first and last points coincide.
                    ctx.BeginFigure(points[0], false, false);
                    // Every point after the first becomes a line segment target.
                    var moveToPoints = new Point[points.Length - 1];
                    Array.Copy(points, 1, moveToPoints, 0, moveToPoints.Length);
                    ctx.PolyLineTo(moveToPoints, isStroked: true, isSmoothJoin: true);
                }
            }

            var d = new GeometryDrawing() { Geometry = geom };

            double pixelWidth = Editor is OverlayEditor se ? se.GetPixelWidth() : 1;
            double thickness = LineThickness * pixelWidth;

            d.Pen = new Pen(LineBrush, thickness) { LineJoin = PenLineJoin.Bevel };

            d.Freeze();
            dg.Children.Add(d);

            var labels = Labels;
            if (labels != null && labels.Count > 0 && LabelsType != ContourLabelType.None)
            {
                for (int i = 0; i < labels.Count; i++)
                {
                    var tuple = labels[i];
                    if (tuple == null) continue;

                    // A label X of exactly 0 is treated as having no usable position and is
                    // skipped.
                    if (tuple.LabelPoint.X == 0) continue; //some don't have a label point (e.g. really small contours)

                    double elevation = tuple.Elevation;
                    var geometry = LineOverlay.CreateTextGeometry(FormatLabel(elevation), tuple.LabelPoint, TextSize, Utility.GetTextAngle(tuple.LabelAngle), pixelWidth);

                    d = new GeometryDrawing() { Geometry = geometry };
                    d.Brush = Brushes.Black;

                    d.Freeze();
                    dg.Children.Add(d);
                }
            }

            // A frozen drawing cannot be modified and can be used from other threads.
            dg.Freeze();

            return dg;
        }

        /// <summary>
        /// Flattens all simplified contours into one point list; lineIndices holds the offset where
        /// each contour starts. Example: lengths 3 and 5 give offsets 0 and 3 and eight points in
        /// total.
        /// </summary>
        public List<Point> GetPolylines(out List<int> lineIndices)
        {
            lineIndices = null;
            var contours = SimplifiedContours;
            if (contours == null || contours.Count == 0)
                return null;

            lineIndices = new List<int>(contours.Count);
            List<Point> retVal = new List<Point>();

            int count = 0;
            for (int i = 0; i < contours.Count; i++)
            {
                lineIndices.Add(count);

                var points = contours[i];
                retVal.AddRange(points);

                count += points.Length;
            }

            return retVal;
        }

        public bool InsertVertex(int insertAfter, int insertBefore, Point point)
        {
            // Contour vertices cannot be edited by hand; this and the vertex methods below report
            // no change.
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
            return new GeometryState();
        }

        public void ApplyGeometryState(GeometryState state)
        {
            // Geometry states cannot be applied to generated contours.
            throw new NotSupportedException();
        }

        public GeometryValidityErrors IsGeometryValid()
        {
            return GeometryValidityErrors.None;
        }

        public Point GetVertex(int vertex)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// DefaultIfEmpty supplies one empty array when the list is empty, so the sum is 0.
        /// </summary>
        public int VertexCount => SimplifiedContours == null ? 0 : SimplifiedContours.DefaultIfEmpty(new Point[0]).Sum(p => p.Length);

        public override string TypeAndName
        {
            get
            {
                // The display name is shown in quotes when set; otherwise only the type name is
                // returned.
                if (!string.IsNullOrEmpty(DisplayName))
                    return $"Contour lines \"{DisplayName}\"";
                return "Contour lines";
            }
        }
    }
}
