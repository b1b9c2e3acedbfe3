/*
 * Models a draggable map overlay that measures terrain slope around a UTM base point, inside a
 * square area, along a chosen heading. CalculateSlope fits a plane to the first active elevation
 * grid under the base point and finds the steepest-slope direction. updateAngles then derives the
 * main-line slope along the heading, the side-line slope perpendicular to it, and the lengths and
 * directions of the three drawn lines. Setters and MoveVertex change the stored geometry, rerun
 * that calculation, increment _stateCounter and raise property-change events. GetDrawing,
 * GetKmlFeatures, GetShapes and GetCsvString all read the same derived end points and slopes, so
 * they reflect the latest CalculateSlope/updateAngles pass. Latitude and longitude are cached from
 * the UTM base point through UtmZone and UtmNs.
 */
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using Mapper;
using ScriptableActions;
using SharpKml.Dom;
using Shapes2DHelper;
using Newtonsoft.Json;
using OxyPlot.Series;
using SurfaceLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TopoLib;
using System.Xml.Serialization;
using Style = SharpKml.Dom.Style;
using LineString = DotSpatial.Topology.LineString;
using Point = System.Windows.Point;

namespace ControlOverlays.Models
{
    /// <summary>
    /// A draggable floating overlay that shows the slope in the direction of the heading.
    /// </summary>
    [DataContract]
    public class SlopeIndicator : LayerVariables, IGeometryLayer, IExportToKml, IExportToShapefile, IExportToCsv, IDrawing
    {
        #region constants

        /// <summary>
        /// Prefix that MapperId joins with Id when no mapper id has been assigned explicitly.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "SlopeIndicator";
        /// <summary>
        /// Smallest area, in square map units, that the constructor and the AreaSize setter accept;
        /// smaller values are raised to this, giving a 6 by 6 square.
        /// </summary>
        public const double MIN_AREA_SIZE = 36;
        /// <summary>
        /// Starting area, a 10 by 10 square. It also serves as the X and Y offset given to a newly
        /// separated indicator's base point.
        /// </summary>
        public const double DEFAULT_AREA_SIZE = 100;

        /// <summary>
        /// Grip indices used by MoveVertex and GetVertex: 0 is the base point, 1 the area-size
        /// corner, 2 the heading handle and 3 the separated indicator base. VertexCount reports 3
        /// or 4 depending on SeparatedIndicator.
        /// </summary>
        public const int VERTEX_BASE = 0;
        public const int VERTEX_AREA = 1;
        public const int VERTEX_HEADING = 2;
        public const int VERTEX_INDICATOR_BASE = 3;

        #endregion

        #region values

        /// <summary>
        /// Magnitude of the steepest slope found by CalculateSlope, in percent. The public Slope
        /// property negates it when updateAngles flipped the slope line.
        /// </summary>
        private double _slope = 0;
        /// <summary>
        /// Math-style angle, in degrees from 0 to 360, of the drawn slope line. It starts as
        /// SlopeAngle and is turned by 180 when that direction is more than 90 degrees away from
        /// the main line.
        /// </summary>
        private double _slopeLineAngle = 0;
        /// <summary>
        /// Set by updateAngles when the slope line was flipped by 180 degrees, so Slope changes
        /// sign to match the direction actually drawn.
        /// </summary>
        private bool _slopeAngleInverted = false;
        /// <summary>
        /// Three plane coefficients from CalculateSlope, already rescaled by pixel size. While
        /// null, updateAngles leaves the main and side slopes and the reference slope unchanged.
        /// </summary>
        private double[] _planeCoefficients = null;
        /// <summary>
        /// Largest absolute slope among the lines currently shown. The three line-length properties
        /// divide by it so the steepest shown line gets the full reference length.
        /// </summary>
        private double _relativeLengthsReferenceSlope = 0;

        private LayerVariablesCollection _elevationLayers;

        /// <summary>
        /// Either +90 or -90, chosen by updateAngles so the side line sits on the same side of the
        /// main line as the slope line.
        /// </summary>
        private double _sideAngle = -90;

        // Base point of the slope indicator. This is where its movable graphic is located
        private double? _basePointLat;
        /// <summary>
        /// Cached longitude. Both lat and lon stay null until updateLatLon succeeds or a setter
        /// assigns them.
        /// </summary>
        private double? _basePointLon;
        /// <summary>
        /// Authoritative position in UTM. The lat/lon fields are derived from it, and every end
        /// point is computed by rotating around it.
        /// </summary>
        private System.Windows.Point _basePointUtm;

        private bool _separatedIndicator = false;
        // Indicator base point. Only used when the indicator is separated from the movable graphic
        private System.Windows.Point _indicatorBasePoint;

        private bool _showAngle = true;

        /// <summary>
        /// Zone 0 until set. updateLatLon converts only when CoordsConvert.IsUtmZone accepts the
        /// zone.
        /// </summary>
        private int _utmZone = 0;
        private string _utmNs = "S";

        // The heading complementary to the angle that the main line of slope is drawn.
        private double _heading = 0.0;
        /// <summary>
        /// Area in square map units, not a side length. AreaWidthHeight takes the square root to
        /// get the side.
        /// </summary>
        private double _areaSize = DEFAULT_AREA_SIZE;

        private Color _lineColor = Colors.Blue;
        private Color _slopeLineColor = Colors.DarkRed;
        /// <summary>
        /// Lazily created from _lineColor by LineBrush. Setting it to null forces the next read to
        /// create a new brush.
        /// </summary>
        private Brush _lineBrush;
        private Brush _slopeLineBrush;
        private double _lineThickness = 2;
        private double _slopeLineThickness = 2;
        private bool _showLineLengthsRelativeToMain = true;
        private bool _showSideLine = true;
        private bool _showMainLine = true;
        private bool _showAreaRectangle = true;
        private bool _isPrintAreaSlope = false;
        /// <summary>
        /// Length in map units of the longest shown line, or of every line when relative lengths
        /// are off. MoveVertex overwrites it from the drag distance unless it is locked.
        /// </summary>
        private double _referenceLineLength = 200;
        private bool _referenceLineLengthLocked = false;
        private bool _hideMainSideLinesWhenNotEditing;
        private bool _hideMaxSlopeLine;

        /// <summary>
        /// Incremented every time the state of the overlay changes.
        /// </summary>
        protected volatile int _stateCounter = 0;
        /// <summary>
        /// Backing value for MapperId. It is built from MAPPER_ID_PREFIX and Id on first read when
        /// nothing has been assigned.
        /// </summary>
        private string _mapperId;

        /// <summary>
        /// Holds the map control most recently built by the _thumbviewMapControl getter for
        /// thumbnail rendering.
        /// </summary>
        private MapControl _thumbviewMapControl_;

        #endregion

        #region constructor

        /// <summary>
        /// Sets the default display name, marks the layer as linked to surfaces and passes
        /// OverlayEditor the names of the properties it should initialise for this overlay.
        /// </summary>
        public SlopeIndicator()
        {
            _displayName = "Slope";
            LinkedToSurfaces = true;
            OverlayEditor.InitializeProperties(this, "ShowAngle", "Heading", "AreaSize", "LineColor", "SlopeLineColor", "LineThickness", "SlopeLineThickness", "ShowLineLengthsRelativeToMain", "ReferenceLineLength", "ReferenceLineLengthLocked", "HideMainSideLinesWhenNotEditing", "HideMaxSlopeLine", "LinkedToSurfaces");
        }

        /// <summary>
        /// Chains to the default constructor first, then stores the UTM zone and hemisphere that
        /// later lat/lon conversions use.
        /// </summary>
        public SlopeIndicator(int utmZone, string utmNs)
            : this()
        {
            _utmZone = utmZone;
            _utmNs = utmNs;
        }

        /// <summary>
        /// Create a new slope symbol with the specified points /bearings
        /// </summary>
        /// <param name="elevationLayers">Maps we are calculating slope on</param>
        /// <param name="basePoint">UTM reference point.</param>
        /// <param name="heading">This is the bearing for the main line of the slope indicator.</param>
        /// <param name="areaSize">Area of the square the slope is calculated over</param>
        /// <param name="utmZone">UTM zone</param>
        /// <param name="utmNs">UTM N/S value</param>
        public SlopeIndicator(LayerVariablesCollection elevationLayers, System.Windows.Point basePoint, double heading, double areaSize, int utmZone, string utmNs)
            : this(utmZone, utmNs)
        {
            // Fields are assigned directly, so no slope is calculated and no events are raised
            // here. The slope stays zero until a setter, MoveVertex or an explicit CalculateSlope
            // call runs.
            _elevationLayers = elevationLayers;
            _basePointUtm = basePoint;
            _heading = heading;
            _areaSize = areaSize;
            // A requested area below MIN_AREA_SIZE is raised to it. For example, 20 becomes 36.
            if (_areaSize < MIN_AREA_SIZE)
                _areaSize = MIN_AREA_SIZE;
        }

        #endregion

        #region public properties

        /// <summary>
        /// Not serialized, so after deserialization the owner must assign the elevation layers
        /// before any slope can be calculated.
        /// </summary>
        [XmlIgnore]
        public LayerVariablesCollection ElevationLayers
        {
            get { return _elevationLayers; }
            set
            {
                // note intentionally not using a custom equals method because we really DO need to know if this is the EXACT instance
                if (ReferenceEquals(_elevationLayers, value))
                    return;
                _elevationLayers = value;
                // The slope is recalculated for the new surfaces before listeners are told the
                // property changed, so handlers already see the updated values.
                CalculateSlope();
                OnPropertyChanged(nameof(ElevationLayers));
            }
        }

        /// <summary>
        /// Indicator latitude when using lat lon mode.
        /// </summary>
        [XmlIgnore]
        public double BasePointLat
        {
            // Converted lazily. updateLatLon fills the field only when CoordsConvert.IsUtmZone
            // accepts UtmZone; otherwise the nullable stays empty and .Value throws
            // InvalidOperationException.
            get
            {
                if (!_basePointLat.HasValue)
                    updateLatLon();
                return _basePointLat.Value;
            }
            set
            {
                _basePointLat = value;
                // The UTM point is rebuilt from both cached coordinates, so the longitude must
                // already hold a value; .Value on an empty nullable throws.
                _basePointUtm = latLon2UTM(_basePointLat.Value, _basePointLon.Value);
                CalculateSlope();
                // The UTM point, slope and state counter change together so that drawing and
                // export see a consistent position.
                _stateCounter++;
                OnPropertyChanged(nameof(BasePointLat));
                OnPropertyChanged(nameof(BasePointUtm));
            }
        }

        /// <summary>
        /// Indicator longitude when using lat lon mode.
        /// </summary>
        [XmlIgnore]
        public double BasePointLon
        {
            get
            {
                if (!_basePointLon.HasValue)
                    updateLatLon();
                return _basePointLon.Value;
            }
            set
            {
                _basePointLon = value;
                // Same conversion as the latitude setter; here the latitude must already hold a
                // value.
                _basePointUtm = latLon2UTM(_basePointLat.Value, _basePointLon.Value);
                CalculateSlope();
                _stateCounter++;
                OnPropertyChanged(nameof(BasePointLon));
                OnPropertyChanged(nameof(BasePointUtm));
            }
        }

        /// <summary>
        /// Base point for the slope indicator. This is where its movable graphic is located
        /// </summary>
        [DataMember]
        public System.Windows.Point BasePointUtm
        {
            get
            {
                return _basePointUtm;
            }
            set
            {
                _basePointUtm = value;
                // Lat/lon are refreshed before the slope is recalculated and before the three
                // change events, so handlers for BasePointLat and BasePointLon read the new
                // position.
                updateLatLon();
                CalculateSlope();
                _stateCounter++;
                OnPropertyChanged(nameof(BasePointUtm));
                OnPropertyChanged(nameof(BasePointLat));
                OnPropertyChanged(nameof(BasePointLon));
            }
        }

        /// <summary>
        /// Whether the slope indicator should be separated from the movable graphic
        /// </summary>
        [DataMember]
        public bool SeparatedIndicator
        {
            get
            {
                return _separatedIndicator;
            }
            set
            {
                _separatedIndicator = value;
                // An X coordinate of 0 is treated as "never placed". A real indicator base at X =
                // 0 would be replaced with the default offset.
                if (_separatedIndicator && _indicatorBasePoint.X == 0.0)
                {
                    // We are separating the indicator but have never had a base point specified for it.
                    // Just choose something default without notifying that the property changed so outside
                    // code will always use our chosen default the first time they encounter an
                    // indicator with uninitiazlized base point coordinate
                    _indicatorBasePoint.X = _basePointUtm.X + DEFAULT_AREA_SIZE;
                    // For example, base (500000, 4100000) gives an indicator base of (500100,
                    // 4100100).
                    _indicatorBasePoint.Y = _basePointUtm.Y + DEFAULT_AREA_SIZE;
                }
                _stateCounter++;
                OnPropertyChanged(nameof(SeparatedIndicator));
            }
        }

        /// <summary>
        /// Base point of the slope indicator. Only used when the indicator is separated from the movable graphic
        /// </summary>
        [DataMember]
        public System.Windows.Point IndicatorBasePoint
        {
            get
            {
                return _indicatorBasePoint;
            }
            set
            {
                // Only the drawn position of the indicator lines moves; the slope is still sampled
                // at BasePointUtm, so nothing is recalculated.
                _indicatorBasePoint = value;
                _stateCounter++;
                OnPropertyChanged(nameof(IndicatorBasePoint));
            }
        }

        /// <summary>
        /// Whether to show angles for the main and side lines
        /// </summary>
        [DataMember]
        public bool ShowAngle
        {
            get { return _showAngle; }
            set
            {
                _showAngle = value;
                OnPropertyChanged(nameof(ShowAngle));
            }
        }

        /// <summary>
        /// UTM zone the layer is in.
        /// </summary>
        [DataMember]
        public int UtmZone
        {
            get { return _utmZone; }
            set
            {
                _utmZone = value;
                OnPropertyChanged(nameof(UtmZone));
                // The UTM point is kept as it is and reinterpreted in the new zone, so the cached
                // lat/lon change rather than the position.
                updateLatLon();
            }
        }

        /// <summary>
        /// UTM N/S value.
        /// </summary>
        [DataMember]
        public string UtmNs
        {
            get { return _utmNs; }
            set
            {
                _utmNs = value;
                OnPropertyChanged(nameof(UtmNs));
                updateLatLon();
            }
        }

        /// <summary>
        /// Zone number joined directly to the hemisphere letter, for example zone 33 with "S" gives
        /// "33S". This is the form updateLatLon passes to CoordsConvert.
        /// </summary>
        [XmlIgnore]
        private string _utmZoneNs => string.Format("{0}{1}", _utmZone, _utmNs);

        /// <summary>
        /// The direction of travel for the main angle of slope indicator slope. The heading here is complementary
        /// to the bearing angle of the slope measurement. So for example the "main line" heading
        /// of 0 degrees would cause the main line to go due north, in a measurement standpoint
        /// it's on a bearing of 90. Likewise, heading 90 is due east but measured bearing 0.
        /// </summary>
        [DataMember]
        public double Heading
        {
            get { return _heading; }
            set
            {
                // Returning early on an unchanged value avoids a recalculation and redundant
                // events when bindings write the same heading back.
                if (_heading == value)
                    return;
                _heading = value;
                // notify is false because this setter raises SlopeLineHeading and SideLineHeading
                // itself, together with Heading.
                updateAngles(false);
                _stateCounter++;
                OnPropertyChanged(nameof(Heading));
                OnPropertyChanged(nameof(SlopeLineHeading));
                OnPropertyChanged(nameof(SideLineHeading));
            }
        }

        /// <summary>
        /// Area of the square the slope is calculated over.
        /// </summary>
        [DataMember]
        public double AreaSize
        {
            get { return _areaSize; }
            set
            {
                // Below-minimum values are clamped, as in the constructor.
                _areaSize = value;
                if (_areaSize < MIN_AREA_SIZE)
                    _areaSize = MIN_AREA_SIZE;
                // When absolute lengths are in use and no reference length exists yet, one is
                // derived from the area. For example, an area of 100 gives sqrt(150), about 12.25.
                if (!_showLineLengthsRelativeToMain && _referenceLineLength == 0)
                    _referenceLineLength = Math.Sqrt(_areaSize * 1.5);
                // A new area changes how many grid cells the plane is fitted over, so the slope
                // must be recalculated.
                CalculateSlope();
                _stateCounter++;
                OnPropertyChanged(nameof(AreaSize));
            }
        }

        [XmlIgnore]
        public double AreaWidthHeight
        {
            // Side length of the square area. For example, 100 gives 10.
            get { return Math.Sqrt(_areaSize); }
        }

        [DataMember]
        public Color LineColor
        {
            get { return _lineColor; }
            set
            {
                if (_lineColor == value)
                    return;
                _lineColor = value;
                // The cached brush is dropped so LineBrush builds a new one in the new colour on
                // next read.
                _lineBrush = null;
                _stateCounter++;
                OnPropertyChanged(nameof(LineColor));
            }
        }

        [DataMember]
        public Color SlopeLineColor
        {
            get { return _slopeLineColor; }
            set
            {
                if (_slopeLineColor == value)
                    return;
                _slopeLineColor = value;
                // Drops the cached slope-line brush so SlopeLineBrush rebuilds it with the new
                // colour.
                _slopeLineBrush = null;
                _stateCounter++;
                OnPropertyChanged(nameof(SlopeLineColor));
            }
        }

        [XmlIgnore]
        public Brush LineBrush
        {
            // Built on first read and reused until a colour or thickness setter clears the cache.
            get { return _lineBrush ?? (_lineBrush = new SolidColorBrush(_lineColor)); }
        }

        [XmlIgnore]
        public Brush SlopeLineBrush
        {
            get { return _slopeLineBrush ?? (_slopeLineBrush = new SolidColorBrush(_slopeLineColor)); }
        }

        /// <summary>
        /// Thickness of the main and side lines.
        /// </summary>
        [DataMember]
        public double LineThickness
        {
            get { return _lineThickness; }
            set
            {
                if (_lineThickness == value)
                    return;
                _lineThickness = value;
                _lineBrush = null;
                _stateCounter++;
                OnPropertyChanged(nameof(LineThickness));
            }
        }

        /// <summary>
        /// Thickness of the slope line.
        /// </summary>
        [DataMember]
        public double SlopeLineThickness
        {
            get { return _slopeLineThickness; }
            set
            {
                if (_slopeLineThickness == value)
                    return;
                _slopeLineThickness = value;
                // This setter clears the main-line brush cache (_lineBrush); the slope-line brush
                // cache is left as is.
                _lineBrush = null;
                _stateCounter++;
                OnPropertyChanged(nameof(SlopeLineThickness));
            }
        }

        /// <summary>
        /// Whether to make lines relative in length to the main slope line
        /// </summary>
        [DataMember]
        public bool ShowLineLengthsRelativeToMain
        {
            get { return _showLineLengthsRelativeToMain; }
            set
            {
                // Only the line-length rule changes; slope values stay the same, so no
                // recalculation is needed.
                if (_showLineLengthsRelativeToMain == value)
                    return;
                _showLineLengthsRelativeToMain = value;
                _stateCounter++;
                OnPropertyChanged(nameof(ShowLineLengthsRelativeToMain));
            }
        }

        /// <summary>
        /// Whether to show the side/cross slope line
        /// </summary>
        [DataMember]
        public bool ShowSideLine
        {
            get { return _showSideLine; }
            set
            {
                if (_showSideLine == value)
                    return;
                _showSideLine = value;
                _stateCounter++;
                OnPropertyChanged(nameof(ShowSideLine));
            }
        }

        /// <summary>
        /// Whether to show slope of the main or heading line
        /// </summary>
        [DataMember]
        public bool ShowMainLine
        {
            get { return _showMainLine; }
            set
            {
                if (_showMainLine == value)
                    return;
                _showMainLine = value;
                _stateCounter++;
                OnPropertyChanged(nameof(ShowMainLine));
            }
        }

        /// <summary>
        /// Whether slope surface slope is what we would like to print on the area we
        /// are surrounded with. If we are currently surrounded by another that
        /// has this value set the program will go ahead and print that one instead.
        /// </summary>
        [DataMember]
        public bool IsPrintAreaSlope
        {
            get { return _isPrintAreaSlope; }
            set
            {
                // Changing this flag leaves _stateCounter as it is, because it affects only which
                // indicator FindAreaSlope picks, not the drawing.
                if (_isPrintAreaSlope != value)
                {
                    _isPrintAreaSlope = value;
                    OnPropertyChanged(nameof(IsPrintAreaSlope));
                }
            }
        }

        /// <summary>
        /// Whether to show the area square specified by AreaSize
        /// </summary>
        [DataMember]
        public bool ShowAreaRectangle
        {
            get { return _showAreaRectangle; }
            set
            {
                if (_showAreaRectangle == value)
                    return;
                _showAreaRectangle = value;
                _stateCounter++;
                OnPropertyChanged(nameof(ShowAreaRectangle));
            }
        }

        /// <summary>
        /// The length of the main slope indicator if not ShowLineLengthsRelativeToMain, otherwise, the reference length
        /// </summary>
        public double ReferenceLineLength
        {
            get { return _referenceLineLength; }
            set
            {
                _referenceLineLength = value;
                // Negative lengths are stored as 0, which collapses every drawn line onto the base
                // point.
                if (_referenceLineLength <= 0)
                    _referenceLineLength = 0;
                _stateCounter++;
                OnPropertyChanged(nameof(ReferenceLineLength));
            }
        }

        /// <summary>
        /// Whether the main line (or heading line) length is locked to ReferenceLineLength
        /// </summary>
        [DataMember]
        public bool ReferenceLineLengthLocked
        {
            get { return _referenceLineLengthLocked; }
            set
            {
                _referenceLineLengthLocked = value;
                _stateCounter++;
                OnPropertyChanged(nameof(ReferenceLineLengthLocked));
            }
        }

        /// <summary>
        /// Whether to hide any slope side indicators besides the slope indicator, unless that overlay is being actively edited
        /// </summary>
        [DataMember]
        public bool HideMainSideLinesWhenNotEditing
        {
            get { return _hideMainSideLinesWhenNotEditing; }
            set
            {
                _hideMainSideLinesWhenNotEditing = value;
                _stateCounter++;
                OnPropertyChanged(nameof(HideMainSideLinesWhenNotEditing));
            }
        }

        /// <summary>
        /// Whether to hide the slope indicator's slope line
        /// </summary>
        [DataMember]
        public bool HideMaxSlopeLine
        {
            get { return _hideMaxSlopeLine; }
            set
            {
                _hideMaxSlopeLine = value;
                _stateCounter++;
                OnPropertyChanged(nameof(HideMaxSlopeLine));
            }
        }

        /// <summary>
        /// Available for when you need to deepcheck whether something has changed.
        /// This field increments every time anything in the overlay changes,
        /// no guarantees as to whether it has been increased by 1 or multiple steps.
        /// </summary>
        [XmlIgnore]
        public int StateCounter
        {
            // Readers compare the value with one they stored earlier; any difference means
            // something changed, whatever the size of the step.
            get { return _stateCounter; }
        }

        /// <summary>
        /// UTM point of where the heading line ends.
        /// </summary>
        [XmlIgnore]
        public System.Windows.Point HeadingPoint
        {
            // The heading grip sits at the full reference length. 90 - Heading turns the compass
            // heading into the angle Utility.RotatePointDeg expects, so heading 0 becomes 90
            // (north) and heading 90 becomes 0 (east).
            get { return Utility.RotatePointDeg(_basePointUtm, _referenceLineLength, 90 - Heading); }
        }

        /// <summary>
        /// UTM point of where the area square ends.
        /// </summary>
        [XmlIgnore]
        public System.Windows.Point SizePoint
        {
            get
            {
                // Despite its name, this holds the full side length; the halving happens below.
                double halfWidHgt = AreaWidthHeight;
                // The area grip is the lower-right corner of the square, half a side to the east
                // and half a side to the south. For example, with an area of 100 it is at base +
                // (5, -5).
                return new System.Windows.Point(
                    _basePointUtm.X + halfWidHgt / 2,
                    _basePointUtm.Y - halfWidHgt / 2);
            }
        }

        /// <summary>
        /// UTM point of the main line of the slope indicator where it ends
        /// </summary>
        [XmlIgnore]
        public System.Windows.Point MainLineEndPoint
        {
            // Same direction as the heading grip, but the length is scaled by _mainLineLength, so
            // it can be shorter than the grip distance.
            get { return Utility.RotatePointDeg(_basePointUtm, _mainLineLength, 90 - Heading); }
        }

        /// <summary>
        /// UTM point of the side/cross line of the slope indicator where it ends
        /// </summary>
        [XmlIgnore]
        public System.Windows.Point SideLineEndPoint
        {
            get
            {
                // _sideAngle of plus or minus 90 turns the main-line angle a quarter turn toward
                // the side where the slope line lies.
                double angle = 90 - Heading + _sideAngle;
                return Utility.RotatePointDeg(_basePointUtm, _sideLineLength, angle);
            }
        }

        /// <summary>
        /// UTM point of the slope line of the slope indicator where it ends
        /// </summary>
        [XmlIgnore]
        public System.Windows.Point SlopeLineEndPoint
        {
            // _slopeLineAngle is already a math-style angle, so no 90-minus conversion is applied
            // here.
            get { return Utility.RotatePointDeg(_basePointUtm, _slopeLineLength, _slopeLineAngle); }
        }

        /// <summary>
        /// Bearing of the cross line of the slope indicator
        /// </summary>
        [XmlIgnore]
        public double SideLineHeading
        {
            get
            {
                // The compass bearing of the side line is heading minus _sideAngle, wrapped once
                // into range. For example, heading 10 with _sideAngle 90 gives -80, which becomes
                // 280.
                double ret = _heading - _sideAngle;
                if (ret < 0)
                    ret += 360;
                else if (ret > 360)
                    ret -= 360;
                return ret;
            }
        }

        [XmlIgnore]
        private double _mainLineLength
        {
            get
            {
                // m defaults to 1, so the line uses the full reference length when relative
                // lengths are off or when either slope is zero; this also prevents division by
                // zero.
                double m = 1;
                if (_showLineLengthsRelativeToMain)
                {
                    if (MainLineSlope != 0 && _relativeLengthsReferenceSlope != 0)
                    {
                        m = Math.Abs(MainLineSlope / _relativeLengthsReferenceSlope);
                    }
                }
                return _referenceLineLength * m;
            }
        }

        [XmlIgnore]
        private double _sideLineLength
        {
            get
            {
                double m = 1;
                if (_showLineLengthsRelativeToMain)
                {
                    if (SideLineSlope != 0 && _relativeLengthsReferenceSlope != 0)
                    {
                        // Same scaling as the main line, but using the side-line slope.
                        m = Math.Abs(SideLineSlope / _relativeLengthsReferenceSlope);
                    }
                }
                return _referenceLineLength * m;
            }
        }

        [XmlIgnore]
        private double _slopeLineLength
        {
            get
            {
                double m = 1;
                if (_showLineLengthsRelativeToMain)
                {
                    if (_slope != 0 && _relativeLengthsReferenceSlope != 0)
                    {
                        // The slope line is scaled by the steepest slope. When that slope is
                        // itself the reference, m is 1 and the line gets the full reference
                        // length.
                        m = Math.Abs(_slope / _relativeLengthsReferenceSlope);
                    }
                }
                return _referenceLineLength * m;
            }
        }

        /// <summary>
        /// Bearing of the slope line
        /// </summary>
        [XmlIgnore]
        public double SlopeLineHeading
        {
            get
            {
                // Turns the math angle back into a compass bearing. For example, 120 gives -30,
                // which is wrapped to 330.
                double h = (90 - _slopeLineAngle);
                h = h < 0 ? h + 360 : h;
                return h;
            }
        }

        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                // Built once from the prefix and Id and then reused until the setter replaces it.
                if (_mapperId == null)
                    _mapperId = MAPPER_ID_PREFIX + Id;
                return _mapperId;
            }
            set
            {
                _mapperId = value;
            }
        }

        [XmlIgnore]
        public double SlopeAngle { get; private set; }

        [XmlIgnore]
        public double Slope
        {
            get { return _slope * (_slopeAngleInverted ? -1 : 1); }
        }

        [XmlIgnore]
        public double MainLineSlope { get; private set; }

        /// <summary>
        /// Whether we are currently on any surface layer.
        /// </summary>
        [XmlIgnore]
        public bool IsOverSurface { get; private set; }

        [XmlIgnore]
        public double SideLineSlope { get; private set; }

        [XmlIgnore]
        private MapControl _thumbviewMapControl
        {
            get
            {
                // Every read builds a new map control and a new editor for it. As a side effect it
                // also sets _thumbviewEditor, which CreateThumbview checks right after reading
                // this property.
                _thumbviewMapControl_ = new MapControl
                {
                    UTMZone = UtmZone,
                    UTMNS = UtmNs
                };
                _thumbviewEditor = new SlopeIndicatorEditor(_thumbviewMapControl_, this, Editor as SlopeIndicatorEditor);
                return _thumbviewMapControl_;
            }
        }

        [XmlIgnore]
        private SlopeIndicatorEditor _thumbviewEditor { get; set; }

        /// <summary>
        /// Reported number of grips
        /// </summary>
        [XmlIgnore]
        public int VertexCount
        {
            // Three grips normally, four when the indicator lines are drawn away from the base
            // point and need their own handle.
            get { return SeparatedIndicator ? VERTEX_INDICATOR_BASE + 1 : VERTEX_INDICATOR_BASE; }
        }

        #endregion

        #region actions

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // A cached image of the same size is returned without any layout or rendering work.
            BitmapSource img = GetCachedThumbview(width, height);
            if (img != null)
                return img;

            // A zero size would give an empty RenderTargetBitmap, so no image is produced.
            if (width == 0 || height == 0)
                return null;

            if (Editor == null)
                return null;

            // Reading this property creates a new map control and assigns _thumbviewEditor, so
            // this read must come before the null check on _thumbviewEditor below.
            MapControl mControl = _thumbviewMapControl;

            if (_thumbviewEditor == null)
                return null;

            Size imgSize = new Size(width, height);
            // The first layout pass gives the control its real size, so the editor can draw into
            // it before the zoom is computed.
            mControl.Measure(imgSize);
            mControl.Arrange(new Rect(imgSize));
            mControl.UpdateLayout();
            _thumbviewEditor.Clear();
            _thumbviewEditor.Update(false);

            // Zooms out to 1.5 times the extent of the overlay's content, leaving a margin around
            // the indicator.
            mControl.ZoomToScaledExtent(1.5);

            // The layout is measured again so the zoom takes effect before the control is
            // rendered.
            mControl.Measure(imgSize);
            mControl.Arrange(new Rect(imgSize));
            mControl.UpdateLayout();

            // Renders at 96 DPI, so one bitmap pixel matches one device-independent unit of the
            // requested size.
            var bitmap = new RenderTargetBitmap((int)imgSize.Width, (int)imgSize.Height, 96, 96, PixelFormats.Default);
            bitmap.Render(mControl);

            img = bitmap;
            if (img != null)
                SetCacheThumbview(img);

            return img;
        }

        /// <summary>
        /// Moves a control point by index. An index of 0 is the base point. An index of 1 is the area size point.
        /// An index of 2 is the heading point. An index of 3 is the separated indicator base point.
        /// Any other index is not moved.
        /// </summary>
        /// <param name="vertex">Index of the control point.</param>
        /// <param name="feature"></param>
        /// <param name="coordinates">UTM point to move to.</param>
        public bool MoveVertex(int vertex, int feature, System.Windows.Point coordinates)
        {
            switch (vertex)
            {
                case VERTEX_BASE:
                    // Moving the base changes where the grid is sampled, so lat/lon and the slope
                    // are refreshed, as in the BasePointUtm setter.
                    _basePointUtm = coordinates;
                    updateLatLon();
                    CalculateSlope();
                    _stateCounter++;
                    OnPropertyChanged(nameof(BasePointUtm));
                    OnPropertyChanged(nameof(BasePointLat));
                    OnPropertyChanged(nameof(BasePointLon));
                    break;
                case VERTEX_HEADING:
                    double ang;
                    // Distance and angle are measured from the point where the lines are actually
                    // drawn: the indicator base when separated, otherwise the base point.
                    double value = Utility.GetDistanceAngle(_separatedIndicator ? _indicatorBasePoint : _basePointUtm, coordinates, out ang);

                    bool refLineLengthChanged = false;
                    // When the length is locked, dragging the handle only rotates the main line.
                    if (!_referenceLineLengthLocked)
                    {
                        _referenceLineLength = value;
                        refLineLengthChanged = true;
                    }

                    bool headingChanged = false;
                    if (_showMainLine)
                    {
                        // Converts the math angle back to a compass heading. For example, an angle
                        // of 30 gives 60, and 120 gives -30, which is wrapped to 330.
                        _heading = 90.0 - ang;
                        if (_heading < 0)
                            _heading += 360;
                        headingChanged = true;
                    }
                    // Called without a slope recalculation: the plane is the same, so only the
                    // line directions and the main and side slopes change.
                    updateAngles();
                    _stateCounter++;
                    if (headingChanged)
                        OnPropertyChanged(nameof(Heading));
                    if (refLineLengthChanged)
                        OnPropertyChanged(nameof(ReferenceLineLength));
                    break;
                case VERTEX_AREA:
                    // The grip sits half a side east and south of the base, so its distance is
                    // side/sqrt(2) and 2 * distance squared gives back side squared, the area. For
                    // example, a distance of 7.07 gives about 100.
                    value = (_basePointUtm - coordinates).Length;
                    // Unlike the AreaSize setter, this assignment applies no MIN_AREA_SIZE clamp.
                    _areaSize = 2.0 * value * value;
                    CalculateSlope();
                    _stateCounter++;
                    OnPropertyChanged(nameof(AreaSize));
                    break;
                case VERTEX_INDICATOR_BASE:
                    // Only the display position moves. The slope is still computed at the base
                    // point, so no recalculation happens.
                    _indicatorBasePoint = coordinates;
                    _stateCounter++;
                    OnPropertyChanged(nameof(IndicatorBasePoint));
                    break;
                default:
                    // Unknown indices leave the state unchanged and report failure.
                    return false;
            }
            return true;
        }

        public bool AddVertex(System.Windows.Point coordinates, int segment)
        {
            // The indicator has a fixed set of grips, so adding, inserting and deleting vertices
            // all throw.
            throw new NotSupportedException();
        }

        public bool InsertVertex(int vertex1, int vertex2, System.Windows.Point newPoint)
        {
            throw new NotSupportedException();
        }

        public bool DeleteVertex(int index)
        {
            throw new NotSupportedException();
        }

        public GeometryState GetGeometryState()
        {
            // Returns null and keeps no geometry snapshot; ApplyGeometryState below does nothing.
            return null;
        }

        public void ApplyGeometryState(GeometryState state)
        {
        }

        public GeometryValidityErrors IsGeometryValid()
        {
            return GeometryValidityErrors.None;
        }

        public System.Windows.Point GetVertex(int vertex)
        {
            // Each index matches the one MoveVertex handles, so a grip read here and then moved
            // returns to the same position.
            switch (vertex)
            {
                case VERTEX_BASE:
                    return BasePointUtm;
                case VERTEX_AREA:
                    return SizePoint;
                case VERTEX_HEADING:
                    return HeadingPoint;
                case VERTEX_INDICATOR_BASE:
                    return IndicatorBasePoint;
                default:
                    // Any other index yields the origin instead of throwing.
                    return new System.Windows.Point(0, 0);
            }
        }

        private System.Windows.Point latLon2UTM(double lat, double lon)
        {
            // Uses the current UtmZone and UtmNs, so both must be set before a lat/lon is
            // assigned.
            return CoordsConvert.ConvertLlToUtm(lat, lon, UtmZone, UtmNs);
        }

        private void updateLatLon()
        {
            // With a zone that is not accepted, the cached lat/lon keep their previous values, or
            // stay null.
            if (CoordsConvert.IsUtmZone(UtmZone))
            {
                double lat = 0.0, lon = 0.0;
                // This conversion takes northing before easting, hence Y before X.
                CoordsConvert.IUTM2LatLon(_basePointUtm.Y, _basePointUtm.X, _utmZoneNs, ref lat, ref lon);
                _basePointLat = lat;
                _basePointLon = lon;
            }
        }

        /// <summary>
        /// Calculates the slope over selected points. The slope will be positive if the
        /// bearing angle is in range of 0 to -90 or 180 to 270 at that point.
        /// The slope will be negative if the bearing angle is in range of -90 to 0 or 270 to 360.
        /// </summary>
        /// <returns></returns>
        public bool CalculateSlope()
        {
            // A zero area has no cells to fit a plane to, so the previous results are kept and
            // false is returned.
            if (_areaSize == 0)
                return false;
            Nullable<double> elevation;
            // Only the returned grid matters here; the elevation itself is not used beyond finding
            // a surface under the base point.
            ElevationLayerVariables grid = FindElevation(_basePointUtm, out elevation);
            if (grid == null)
            {
                // No surface under the base point. The previous slope values are left as they are,
                // but IsOverSurface makes the drawing and exports grey out or blank them.
                IsOverSurface = false;
                return false;
            }
            IsOverSurface = true;

            double ps = grid.GridLayer.PixelSize;
            // Number of grid cells across the area, forced to be odd so the window can centre on
            // the base point's cell. For example, side 10 and pixel size 1 gives 10, then 11; side
            // 6 and pixel size 2 gives 3.
            int n = (int)(AreaWidthHeight / ps);
            if ((n & 1) == 0)
                n++;

            _planeCoefficients = GridCalcs.PlaneCoefficientsAtPoint(
                grid.GridLayer.Grid,
                grid.GridLayer.Envelope,
                grid.GridLayer.NullValue,
                _basePointUtm,
                n);

            double ps2 = grid.GridLayer.PixelSize;
            // Rescales the first two coefficients from per-cell to per-map-unit by dividing by
            // pixel size, negating the first. The third coefficient is kept as it is.
            _planeCoefficients = new double[] { _planeCoefficients[0] / ps2 * -1, _planeCoefficients[1] / ps2, _planeCoefficients[2] };

            double maxSlopeBearing = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(_planeCoefficients);
            // SlopeAngle holds the steepest-slope direction as a math-style angle, 90 minus the
            // bearing, which updateAngles then normalises.
            SlopeAngle = 90.0 - maxSlopeBearing;
            _slope = PlaneCalcs.CalculatePercentSlopeAlongBearing(_planeCoefficients, maxSlopeBearing);
            // Runs with notification, so SlopeLineHeading and SideLineHeading listeners see the
            // new directions.
            updateAngles();
            return true;
        }

        private void updateAngles()
        {
            updateAngles(true);
        }

        private void updateAngles(bool notify)
        {
            // h is the main line's math angle in the range 0 to 360. For example, heading 0 gives
            // 90 and heading 120 gives -30, wrapped to 330.
            double h = (90 - _heading);
            h = h < 0 ? h + 360 : h;

            _slopeLineAngle = SlopeAngle;
            if (_slopeLineAngle < 0)
                _slopeLineAngle += 360;

            // Smallest angle between the main line and the steepest-slope direction, from 0 to
            // 180.
            double ang = Math.Abs(h - _slopeLineAngle);
            if (ang > 180)
                ang = 360 - ang;
            _slopeAngleInverted = false;
            // The slope line is kept within 90 degrees of the main line by flipping it downhill or
            // uphill and recording the sign change. For example, h 90 and slope angle 300 differ
            // by 150, so the line becomes 120 and is marked inverted.
            if (ang > 90)
            {
                _slopeLineAngle -= 180;
                _slopeAngleInverted = true;
            }
            if (_slopeLineAngle < 0)
                _slopeLineAngle += 360;

            // With the main line hidden, the heading follows the slope line, so the side line
            // still lies perpendicular to the drawn slope.
            if (!_showMainLine)
                _heading = 90 - _slopeLineAngle;

            // The signed difference picks the side. For example, slope angle 120 with h 90 gives
            // 30, so _sideAngle is +90 and the side line points to 180, on the slope line's side.
            // A difference of -30 gives -90.
            ang = _slopeLineAngle - h;
            if (ang <= 0)
            {
                if (ang < -180)
                    _sideAngle = 90;
                else
                    _sideAngle = -90;
            }
            else if (ang > 180)
                _sideAngle = -90;
            else
                _sideAngle = 90;

            if (_planeCoefficients != null)
            {
                MainLineSlope = _showMainLine
                    ? PlaneCalcs.CalculatePercentSlopeAlongBearing(_planeCoefficients, _heading)
                    : 0;
                // 90 - (h + _sideAngle) reduces to heading minus _sideAngle, the same bearing that
                // SideLineHeading reports before wrapping.
                SideLineSlope = _showSideLine
                    ? PlaneCalcs.CalculatePercentSlopeAlongBearing(_planeCoefficients, 90 - (h + _sideAngle))
                    : 0;

                double slp = Math.Abs(_slope);
                double sl1 = Math.Abs(MainLineSlope);
                double sl2 = Math.Abs(SideLineSlope);

                // The reference slope is the largest absolute slope among the lines shown. For
                // example, slope 10%, main 6% and side 8% give 10, so the main line is drawn at
                // 0.6 and the side line at 0.8 of the reference length.
                if (_showMainLine)
                {
                    _relativeLengthsReferenceSlope = Math.Max(slp, sl1);
                    if (_showSideLine)
                        _relativeLengthsReferenceSlope = Math.Max(_relativeLengthsReferenceSlope, sl2);
                }
                else if (_showSideLine)
                    _relativeLengthsReferenceSlope = Math.Max(slp, sl2);
                else
                    _relativeLengthsReferenceSlope = slp;
            }

            if (notify)
            {
                OnPropertyChanged(nameof(SlopeLineHeading));
                OnPropertyChanged(nameof(SideLineHeading));
            }
        }

        public ElevationLayerVariables FindElevation(System.Windows.Point location, out Nullable<double> elevation)
        {
            elevation = null;

            // With no layers, the method returns null, the elevation stays null, and
            // CalculateSlope treats the point as off-surface.
            if (ElevationLayers == null || ElevationLayers.Count == 0)
                return null;

            int n = ElevationLayers.Count;

            // Layers are searched in collection order. The first active real surface that returns
            // an elevation at the point wins, so an earlier layer hides any later ones at that
            // spot.
            for (int i = 0; i < n; i++)
            {
                ElevationLayerVariables lay = ElevationLayers[i] as ElevationLayerVariables;
                if (lay != null && lay.IsActiveRealSurface)
                {
                    elevation = lay.GetElevation(location, true);
                    if (elevation.HasValue)
                        return lay;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates a KML folder for exporting and returns the folder.
        /// </summary>
        /// <returns></returns>
        public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
        {
            // Four styles are built. Style 1 is for the main and side lines, style 2 for the slope
            // line, style 3 for text-only points, and style 4 is the grey style used when off a
            // surface. startStyleId keeps their ids unique when several overlays are exported into
            // one document.
            Style styleLine1 = new Style
            {
                Id = "slope1Style" + startStyleId,
                Line = new LineStyle
                {
                    Color = LineColor.ToKmlColor(),
                    Width = LineThickness,
                    LabelVisibility = true
                },
                Label = new LabelStyle
                {
                    Color = Utility.ColorWhite.ToKmlColor(),
                    Scale = 1
                }
            };

            Style styleLine2 = new Style
            {
                Id = "slope2Style" + startStyleId,
                Line = new LineStyle
                {
                    Color = SlopeLineColor.ToKmlColor(),
                    Width = SlopeLineThickness,
                    LabelVisibility = true
                },
                Label = new LabelStyle
                {
                    Color = Utility.ColorWhite.ToKmlColor(),
                    Scale = 1
                }
            };

            // An icon scale of 0 hides the placemark icon, so these points show only their label.
            Style styleLine3 = new Style
            {
                Id = "slope3Style" + startStyleId,
                Label = new LabelStyle
                {
                    Color = Utility.ColorWhite.ToKmlColor(),
                    Scale = 0.75
                },
                Icon = new IconStyle
                {
                    Scale = 0
                }
            };

            Style styleLine4 = new Style
            {
                Id = "slope4Style" + startStyleId,
                Line = new LineStyle
                {
                    Color = Colors.Gray.ToKmlColor(),
                    Width = LineThickness,
                    LabelVisibility = false
                }
            };

            // Styles are returned separately so the caller can add them to the KML document that
            // the style URLs below refer to by id.
            styles = new List<Style>
            {
                styleLine1,
                styleLine2,
                styleLine3,
                styleLine4,
            };

            // An empty display name falls back to a generic folder name.
            Folder ret = new Folder { Name = (String.IsNullOrEmpty(DisplayName) ? "Slope indicator" : DisplayName) };

            new CoordsConvert();
            string utmZoneNs = UtmZone + UtmNs;

            // Main and side lines are left out of the export when they are hidden outside editing;
            // the slope line is exported either way.
            bool showMainSideLines = !HideMainSideLinesWhenNotEditing;

            Uri slopeStyle1Uri = new Uri("#" + styleLine1.Id, UriKind.Relative);
            Uri slopeStyle4Uri = new Uri("#" + styleLine4.Id, UriKind.Relative);

            Placemark pm;

            if (showMainSideLines)
            {
                pm = new Placemark { StyleUrl = slopeStyle1Uri };
                pm.Geometry = CreateKmlLineString(new List<System.Windows.Point> { BasePointUtm, MainLineEndPoint }, utmZoneNs);
                // The label is a compass bearing worked out from the actual end point. For
                // example, a vector direction of 120 gives -30, which becomes 330.
                double direction = 90 - CommonLib.HelperCode.AngleCalcs.GetVectorDirectionsInDegree(BasePointUtm, MainLineEndPoint);
                if (direction < 0)
                    direction += 360;
                pm.Name = Utility.FormatAngleDeg(direction);
                // Off a surface the slope values have no meaning, so the line is greyed and left
                // unlabelled.
                if (!IsOverSurface)
                {
                    pm.Name = "";
                    pm.StyleUrl = slopeStyle4Uri;
                }
                ret.AddFeature(pm);
            }

            if (showMainSideLines)
            {
                pm = new Placemark { StyleUrl = slopeStyle1Uri };
                pm.Geometry = CreateKmlLineString(new List<System.Windows.Point> { BasePointUtm, SideLineEndPoint }, utmZoneNs);
                double direction = 90 - CommonLib.HelperCode.AngleCalcs.GetVectorDirectionsInDegree(BasePointUtm, SideLineEndPoint);
                if (direction < 0)
                    direction += 360;
                pm.Name = Utility.FormatAngleDeg(direction);
                if (!IsOverSurface)
                {
                    pm.Name = "";
                    pm.StyleUrl = slopeStyle4Uri;
                }
                ret.AddFeature(pm);
            }

            Uri slopeStyle2Uri = new Uri("#" + styleLine2.Id, UriKind.Relative);
            pm = new Placemark { StyleUrl = slopeStyle2Uri };
            // The slope line is added whether or not main and side lines are shown, labelled with
            // its compass bearing.
            pm.Geometry = CreateKmlLineString(new List<System.Windows.Point> { BasePointUtm, SlopeLineEndPoint }, utmZoneNs);
            pm.Name = Utility.FormatAngleDeg(SlopeLineHeading);
            if (!IsOverSurface)
            {
                pm.Name = "";
                pm.StyleUrl = slopeStyle4Uri;
            }
            ret.AddFeature(pm);

            Uri slopeStyle3Uri = new Uri("#" + styleLine3.Id, UriKind.Relative);
            if (showMainSideLines)
            {
                pm = new Placemark { StyleUrl = slopeStyle3Uri };
                pm.Geometry = CreateKmlPoint(MainLineEndPoint, utmZoneNs);
                // Slope values are negated for display, so the sign shown is the opposite of the
                // stored one.
                pm.Name = (IsOverSurface && ShowMainLine) && showMainSideLines ? Utility.FormatPercentage(-MainLineSlope, 2) : "";
                ret.AddFeature(pm);
            }

            if (showMainSideLines)
            {
                pm = new Placemark { StyleUrl = slopeStyle3Uri };
                pm.Geometry = CreateKmlPoint(SideLineEndPoint, utmZoneNs);
                pm.Name = (IsOverSurface && ShowSideLine) && showMainSideLines ? Utility.FormatPercentage(-SideLineSlope, 2) : "";
                ret.AddFeature(pm);
            }

            pm = new Placemark { StyleUrl = slopeStyle3Uri };
            pm.Geometry = CreateKmlPoint(SlopeLineEndPoint, utmZoneNs);
            // The steepest-slope label is blank when there is no surface under the base point.
            pm.Name = IsOverSurface ? Utility.FormatPercentage(-Slope, 2) : "";
            ret.AddFeature(pm);

            return ret;
        }

        /// <summary>
        /// Gets a list of lines for the shapefile
        /// </summary>
        /// <returns></returns>
        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {
            #region initialize featureSet

            // The feature set is created only on the first call. The caller passes the same
            // reference to later calls so several overlays append rows to one set with matching
            // columns.
            if (featureSet == null)
            {
                featureSet = new FeatureSet(DotSpatial.Topology.FeatureType.Line);
                featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
                featureSet.DataTable.Columns.Add(new DataColumn("Color", typeof(string)));
                featureSet.DataTable.Columns.Add(new DataColumn("Angle", typeof(double)));
                featureSet.DataTable.Columns.Add(new DataColumn("SlopePct", typeof(double)));
                // Only LatLon (WGS 84) and Utm are accepted; any other mode throws before any
                // feature is added.
                if (csvExportMode == CsvExportMode.LatLon)
                {
                    featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                }
                else if (csvExportMode == CsvExportMode.Utm)
                {
                    featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
                }
                else
                {
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                }
                featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Regular;
            }

            #endregion

            List<IFeature> ret = new List<IFeature>();

            bool showMainSideLines = !HideMainSideLinesWhenNotEditing;

            string utmZoneNs = $"{UtmZone}{UtmNs}";

            if (showMainSideLines)
            {
                double direction = 90 - CommonLib.HelperCode.AngleCalcs.GetVectorDirectionsInDegree(BasePointUtm, MainLineEndPoint);
                if (direction < 0)
                    direction += 360;
                // Coordinates are converted to lat/lon only in LatLon mode; otherwise the UTM
                // points are used as they are.
                LineString ls = new LineString(csvExportMode == CsvExportMode.LatLon ? LayerVariables.GetShapeCoordinatesLatLon(utmZoneNs, new System.Windows.Point[] { BasePointUtm, MainLineEndPoint }) : LayerVariables.GetShapeCoordinates(new System.Windows.Point[] { BasePointUtm, MainLineEndPoint }));

                IFeature newFeature = featureSet.AddFeature(ls);
                newFeature.DataRow.BeginEdit();
                newFeature.DataRow[0] = DisplayName;
                newFeature.DataRow[1] = FormatColor(LineColor);
                newFeature.DataRow[2] = direction;
                // The columns are Layer, Color, Angle and SlopePct, in that order. The slope is
                // negated as in the other exports, and written as 0 when off a surface.
                newFeature.DataRow[3] = IsOverSurface ? -MainLineSlope : 0;
                newFeature.DataRow.EndEdit();

                ret.Add(newFeature);
            }

            if (showMainSideLines)
            {
                double direction = 90 - CommonLib.HelperCode.AngleCalcs.GetVectorDirectionsInDegree(BasePointUtm, SideLineEndPoint);
                if (direction < 0)
                    direction += 360;
                LineString ls = new LineString(csvExportMode == CsvExportMode.LatLon ? LayerVariables.GetShapeCoordinatesLatLon(utmZoneNs, new System.Windows.Point[] { BasePointUtm, SideLineEndPoint }) : LayerVariables.GetShapeCoordinates(new System.Windows.Point[] { BasePointUtm, SideLineEndPoint }));

                IFeature newFeature = featureSet.AddFeature(ls);
                newFeature.DataRow.BeginEdit();
                newFeature.DataRow[0] = DisplayName;
                newFeature.DataRow[1] = FormatColor(LineColor);
                newFeature.DataRow[2] = direction;
                newFeature.DataRow[3] = IsOverSurface ? -SideLineSlope : 0;
                newFeature.DataRow.EndEdit();

                ret.Add(newFeature);
            }

            // The slope line is always exported, coloured with the slope-line colour and using its
            // stored compass bearing.
            LineString ls1 = new LineString(csvExportMode == CsvExportMode.LatLon ? LayerVariables.GetShapeCoordinatesLatLon(utmZoneNs, new System.Windows.Point[] { BasePointUtm, SlopeLineEndPoint }) : LayerVariables.GetShapeCoordinates(new System.Windows.Point[] { BasePointUtm, SlopeLineEndPoint }));

            IFeature newFeature2 = featureSet.AddFeature(ls1);
            newFeature2.DataRow.BeginEdit();
            newFeature2.DataRow[0] = DisplayName;
            newFeature2.DataRow[1] = FormatColor(SlopeLineColor);
            newFeature2.DataRow[2] = SlopeLineHeading;
            newFeature2.DataRow[3] = IsOverSurface ? -Slope : 0;
            newFeature2.DataRow.EndEdit();

            ret.Add(newFeature2);

            return ret;
        }

        /// <summary>
        /// Given a reference to a RegionLayerVariables and a RegionPolygon it searches for an enabled slope indicator
        /// and returns the one marked IsPrintAreaSlope, or just the first one found if no slope indicator was marked IsPrintAreaSlope
        /// </summary>
        /// <param name="layers"></param>
        /// <param name="areaLayer"></param>
        /// <param name="part"></param>
        /// <returns></returns>
        public static SlopeIndicator FindAreaSlope(IEnumerable<LayerVariables> layers, GeometryLayerVariables areaLayer, RegionPolygon part)
        {
            SlopeIndicator match = null;
            List<System.Windows.Point> points = null;
            // A region with a given part is tested against that part's polygon; any other layer
            // uses its own inside test.
            if (areaLayer is RegionLayerVariables && part != null)
                points = part.GetPointsList(areaLayer.Vertices);
            foreach (LayerVariables lay in layers)
            {
                SlopeIndicator newIndi = lay as SlopeIndicator;
                if (newIndi == null)
                    continue;
                bool isInside = points == null
                    ? areaLayer.IsPointInside(newIndi.BasePointUtm)
                    : PolygonMath.PointInPolygon(points, newIndi.BasePointUtm);
                if (!isInside)
                    continue;
                // The first indicator inside the area is kept as a fallback. A later one replaces
                // it only if it is marked IsPrintAreaSlope, and the search stops at the first
                // marked one.
                if (match == null)
                {
                    match = newIndi;
                    if (newIndi.IsPrintAreaSlope)
                        break;
                    continue;
                }
                if (!newIndi.IsPrintAreaSlope)
                    continue;
                match = newIndi;
                break;
            }
            // Returns null when no indicator lies inside the area.
            return match;
        }

        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            // As an iterator method, none of this runs, not even the unsupported-mode exception,
            // until the caller first enumerates the result.
            new CoordsConvert();
            string utmZoneNs = $"{UtmZone}{UtmNs}";
            double lat = 0, lon = 0;
            Point basePt = BasePointUtm;
            Point mainEndPt = MainLineEndPoint;
            Point sideEndPt = SideLineEndPoint;
            Point slopeEndPt = SlopeLineEndPoint;

            if(csvExportMode == CsvExportMode.LatLon)
            {
                // Each point is converted separately, and X and Y are swapped into longitude,
                // latitude order for the output.
                CoordsConvert.IUTM2LatLon(basePt.Y, basePt.X, utmZoneNs, ref lat, ref lon);
                basePt = new Point(lon, lat);
                CoordsConvert.IUTM2LatLon(mainEndPt.Y, mainEndPt.X, utmZoneNs, ref lat, ref lon);
                mainEndPt = new Point(lon, lat);
                CoordsConvert.IUTM2LatLon(sideEndPt.Y, sideEndPt.X, utmZoneNs, ref lat, ref lon);
                sideEndPt = new Point(lon, lat);
                CoordsConvert.IUTM2LatLon(slopeEndPt.Y, slopeEndPt.X, utmZoneNs, ref lat, ref lon);
                slopeEndPt = new Point(lon, lat);
            }
            else if(csvExportMode == CsvExportMode.Utm)
            {
                // do nothing this is all utm
            }
            else
            {
                throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
            }

            // The first row is the base point only. The slope, main and side rows that follow add
            // a heading and, when over a surface, a slope value. Numbers use the current culture
            // unless useCultureInvariantNumbers is set; pi is not read.
            IFormatProvider fp = useCultureInvariantNumbers ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
            yield return basePt.X.ToString(fp) + delimiter + basePt.Y.ToString(fp);
            yield return slopeEndPt.X.ToString(fp) + delimiter + slopeEndPt.Y.ToString(fp) + delimiter + SlopeLineHeading.ToString(fp) + (IsOverSurface ? delimiter + (-Slope).ToString(fp) : "");
            // Angles are computed from the UTM points even in LatLon mode, so the bearings do not
            // depend on the output coordinates.
            double value = 90.0 - CommonLib.HelperCode.AngleCalcs.GetVectorDirectionsInDegree(BasePointUtm, MainLineEndPoint);
            if (value < 0)
                value += 360;
            yield return mainEndPt.X.ToString(fp) + delimiter + mainEndPt.Y.ToString(fp) + delimiter + value.ToString(fp) + (IsOverSurface ? delimiter + (-MainLineSlope).ToString(fp) : "");
            value = 90.0 - CommonLib.HelperCode.AngleCalcs.GetVectorDirectionsInDegree(BasePointUtm, SideLineEndPoint);
            if (value < 0)
                value += 360;
            yield return sideEndPt.X.ToString(fp) + delimiter + sideEndPt.Y.ToString(fp) + delimiter + value.ToString(fp) + (IsOverSurface ? delimiter + (-SideLineSlope).ToString(fp) : "");
        }

        public System.Windows.Media.Drawing GetDrawing()
        {
            DrawingGroup dg = new DrawingGroup();

            System.Windows.Point basePoint = BasePointUtm;
            // When separated, every end point is shifted by the offset between the indicator base
            // and the base point, so the lines keep their shape but are drawn at the indicator
            // base.
            double seperateDiffX = 0;
            double seperateDiffY = 0;
            System.Windows.Point indBasePt = BasePointUtm;
            if (SeparatedIndicator)
            {
                seperateDiffX = IndicatorBasePoint.X - basePoint.X;
                seperateDiffY = IndicatorBasePoint.Y - basePoint.Y;
                indBasePt = IndicatorBasePoint;
            }

            bool showMainSideLines = !HideMainSideLinesWhenNotEditing;

            OverlayEditor ed = Editor as OverlayEditor;
            // Scales thickness and text by the editor's pixel width so they keep a constant
            // on-screen size. Without an OverlayEditor, the factor is 1.
            double pixelValue = ed != null ? ed.GetPixelWidth() : 1.0;
            double lineThickness = LineThickness * pixelValue;
            // Main and side lines are grey when there is no surface under the base point.
            var pen = new Pen(IsOverSurface ? LineBrush : Brushes.Gray, lineThickness);

            System.Windows.Point mainEndPt = new System.Windows.Point(MainLineEndPoint.X + seperateDiffX, MainLineEndPoint.Y + seperateDiffY);
            if (ShowMainLine && showMainSideLines)
            {
                var geom_Head = LineOverlay.CreateLineGeometry(indBasePt, mainEndPt, pixelValue);
                var brush_Head = new GeometryDrawing { Geometry = geom_Head, Pen = pen };
                // Frozen WPF drawings become read-only, which lets the finished group be frozen
                // and shared.
                brush_Head.Freeze();
                dg.Children.Add(brush_Head);
            }

            System.Windows.Point sideEndPt = new System.Windows.Point(SideLineEndPoint.X + seperateDiffX, SideLineEndPoint.Y + seperateDiffY);
            if (ShowSideLine && showMainSideLines)
            {
                var geom_Head = LineOverlay.CreateLineGeometry(indBasePt, sideEndPt, pixelValue);
                var brush_Head = new GeometryDrawing { Geometry = geom_Head, Pen = pen };
                brush_Head.Freeze();
                dg.Children.Add(brush_Head);
            }

            System.Windows.Point slopeEndPt = new System.Windows.Point(SlopeLineEndPoint.X + seperateDiffX, SlopeLineEndPoint.Y + seperateDiffY);
            // The slope line is drawn only over a surface, unlike the main and side lines.
            if (IsOverSurface)
            {
                var geom_Head = LineOverlay.CreateLineGeometry(indBasePt, slopeEndPt, pixelValue);
                var brush_Head = new GeometryDrawing { Geometry = geom_Head, Pen = new Pen(SlopeLineBrush, SlopeLineThickness * pixelValue) };
                brush_Head.Freeze();
                dg.Children.Add(brush_Head);
            }

            // TEXT

            System.Windows.Point mainEndPtText = new System.Windows.Point(MainLineEndPoint.X + seperateDiffX, MainLineEndPoint.Y + seperateDiffY);
            // Utility.GetTextAngle converts the line direction into the rotation used for the
            // label.
            double textAngleMain = Utility.GetTextAngle(AngleCalcs.GetVectorDirectionsInDegree(indBasePt, mainEndPt));
            if (IsOverSurface && ShowMainLine && showMainSideLines)
            {
                // The label gives the negated slope to three decimals followed by the heading in
                // brackets.
                var textGeom_Head = LineOverlay.CreateTextGeometry(
                    $"{Utility.FormatPercentage(-MainLineSlope, 3)} [{Utility.FormatAngleDeg(Heading)}]",
                    mainEndPtText, 12, textAngleMain, pixelValue, 0.3, 0);
                var textBrush_Head = new GeometryDrawing { Geometry = textGeom_Head };
                textBrush_Head.Brush = Brushes.Black;
                textBrush_Head.Freeze();
                dg.Children.Add(textBrush_Head);
            }

            System.Windows.Point sideEndPtText = new System.Windows.Point(SideLineEndPoint.X + seperateDiffX, SideLineEndPoint.Y + seperateDiffY);
            double textAngleSide = Utility.GetTextAngle(AngleCalcs.GetVectorDirectionsInDegree(indBasePt, sideEndPt));
            if (IsOverSurface && ShowSideLine && showMainSideLines)
            {
                var textGeom_Head = LineOverlay.CreateTextGeometry(
                    $"{Utility.FormatPercentage(-SideLineSlope, 3)} [{Utility.FormatAngleDeg(SideLineHeading)}]",
                    sideEndPtText, 12, textAngleSide, pixelValue, 0.3, 0);
                var textBrush_Head = new GeometryDrawing { Geometry = textGeom_Head };
                textBrush_Head.Brush = Brushes.Black;
                textBrush_Head.Freeze();
                dg.Children.Add(textBrush_Head);
            }

            System.Windows.Point slopeEndPtText = new System.Windows.Point(SlopeLineEndPoint.X + seperateDiffX, SlopeLineEndPoint.Y + seperateDiffY);
            double textAngleSlope = Utility.GetTextAngle(AngleCalcs.GetVectorDirectionsInDegree(indBasePt, slopeEndPt));
            if (IsOverSurface)
            {
                // The steepest-slope label shows its own bearing only when the main and side
                // lines, which carry the headings, are hidden.
                string str = Utility.FormatPercentage(-Slope, 3);
                var textGeom_Head = LineOverlay.CreateTextGeometry(
                    showMainSideLines ? str : $"{str} [{Utility.FormatAngleDeg(SlopeLineHeading)}]",
                    slopeEndPtText, 12, textAngleSlope, pixelValue, 0.3, 0);
                var textBrush_Head = new GeometryDrawing { Geometry = textGeom_Head };
                textBrush_Head.Brush = Brushes.Black;
                textBrush_Head.Freeze();
                dg.Children.Add(textBrush_Head);
            }

            // The whole group is frozen so callers receive an immutable drawing.
            dg.Freeze();

            return dg;
        }
        #endregion

        #region ToString

        /// <summary>
        /// A simple string to identify this class instance in menus and messages.
        /// </summary>
        public override string TypeAndName
        {
            get
            {
                // Used in menus and messages; an empty display name falls back to the plain type
                // label.
                if (!String.IsNullOrEmpty(DisplayName))
                    return String.Format("Slope indicator \"{0}\"", DisplayName);
                return "Slope indicator";
            }
        }

        #endregion
    }
}
