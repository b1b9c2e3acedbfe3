/*
 * Models an AB-line guidance overlay. Two UTM points, A and B, define a centre line. The line is
 * extended by AreaLengthA and AreaLengthB from the A–B midpoint and repeated sideways every
 * SwathWidth metres, out to AreaWidthLeft and AreaWidthRight. The UTM points are the stored state,
 * and latitude/longitude are cached values recomputed from them and the UTM zone. Edits on either
 * side pass through property setters and the PropertyChanged handler set up in the constructor,
 * which keep heading and area lengths consistent and bump a state counter. The map drawing,
 * thumbnail, KML, shapefile features, CSV rows, linework, markers and polylines all rebuild the
 * same line geometry from these properties, and the vertex methods expose A, B and four
 * length/width handles for interactive editing.
 */
using ControlLayerManagement.Models;
using CommonLib.HelperCode;
using MapLib;
using SharpKml.Dom;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Globalization;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Serialization;
using System.Data;
using DotSpatial.Data;
using System.Windows.Controls;
using SharpKml.Base;
using CommonWindows;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;
using Vector = System.Windows.Vector;
using Geometry = System.Windows.Media.Geometry;
using Style = SharpKml.Dom.Style;

namespace ControlOverlays.Models
{
    /// <summary>
    /// AB Lines control overlay
    /// </summary>
    [DataContract()]
    public class ABLinesOverlay : LayerVariables, IGeometryLayer, IExportToKml, IExportAsLinework, IExportAsMarkers, IExportToShapefile, IExportToCsv, IDrawing
    {
        /// <summary>
        /// Prepended to Id to build the default MapperId, so an overlay whose Id prints as 7 gets
        /// "ABLinesOverlay7".
        /// </summary>
        public const string MAPPER_ID_PREFIX = "ABLinesOverlay";

        /// <summary>
        /// Lower bound for SwathWidth. The setter turns any smaller value, including zero and
        /// negative ones, into 0.25.
        /// </summary>
        public double MIN_SWATH_WIDTH { get; } = 0.25;

        /// <summary>
        /// Default point AB size
        /// </summary>
        public const double DEFAULT_POINT_AB_SIZE = 8;

        #region Vertices

        // The vertex values ABLines 
        public const int VERTEX_INDEX_A = 0;
        /// <summary>
        /// A and B are the two handles that define the line. GetVertex and MoveVertex switch on
        /// these indices, and VertexCount reports six handles in total.
        /// </summary>
        public const int VERTEX_INDEX_B = 1;

        // The newly created line vertices for ABLines 
        public const int VERTEX_LENGTH_B = 2;
        /// <summary>
        /// Indices 2 to 5 are derived handles at the two ends and two sides of the area, computed
        /// from the midpoint, heading and area sizes rather than stored.
        /// </summary>
        public const int VERTEX_WIDTH_LEFT = 3;
        public const int VERTEX_LENGTH_A = 4;
        public const int VERTEX_WIDTH_RIGHT = 5;

        #endregion

        /// <summary>
        /// A thumbview canvas, used with RenderToBitmap
        /// </summary>
        private Canvas _thumbviewCanvas;

        /// <summary>
        /// Reused by CreateThumbview to map UTM metres into thumbnail pixels. Its origin,
        /// geographic size and pixel size are reset on every render.
        /// </summary>
        private readonly GeoToPixelTransform _geoToPixelTransform = new GeoToPixelTransform();

        /// <summary>
        /// Cached geographic coordinates of A. Null means not yet computed, and the
        /// PointALat/PointALon getters then fill them from PointAUtm.
        /// </summary>
        private double? _pointALat = null;
        private double? _pointALon = null;

        /// <summary>
        /// Position of A in UTM metres, which is what gets serialized. The origin (0,0) is treated
        /// as unset by updateHeading and the area-length setters.
        /// </summary>
        private Point _pointAUtm = new Point();

        private double? _pointBLat = null;
        private double? _pointBLon = null;

        private Point _pointBUtm = new Point();

        /// <summary>
        /// Zone 0 with hemisphere "S" is the starting state. Latitude/longitude are only computed
        /// once CoordsConvert.IsUtmZone accepts the zone.
        /// </summary>
        private int _utmZone = 0;
        private string _utmNs = "S";

        /// <summary>
        /// Compass-style heading of the A→B direction in degrees, wrapped into 0..360 by
        /// updateHeading. Geometry code turns it back into a math angle with 90 - Heading.
        /// </summary>
        private double _heading = 0;

        /// <summary>
        /// Spacing between neighbouring guide lines, and also the distance between the two
        /// half-width lines drawn at ±SwathWidth/2.
        /// </summary>
        private double _swathWidth = 100; // meter
        /// <summary>
        /// Side extents of the area from the centre line. Each side gets floor(width / SwathWidth)
        /// guide lines.
        /// </summary>
        private double _areaWidthLeft = 0.0; // meter
        private double _areaWidthRight = 0.0; // meter

        /// <summary>
        /// Cap on how far AreaLengthA or AreaLengthB may reach beyond half the A–B distance.
        /// </summary>
        private double _maxAreaLengthFromEdge = 10000; // meter

        /// <summary>
        /// Distances from the A–B midpoint to the start (towards A) and the end (towards B) of
        /// every line.
        /// </summary>
        private double _areaLengthA = 0.0; // meter
        private double _areaLengthB = 0.0; // meter

        private Color _lineColor = Colors.Blue;
        /// <summary>
        /// Built lazily from _lineColor by LineBrush and dropped when the colour or thickness
        /// changes.
        /// </summary>
        private Brush _lineBrush;
        private double _lineThickness = 2.0;

        private SwathDistanceFormat _swathDistanceFormat = SwathDistanceFormat.Distance;
        /// <summary>
        /// Passed to Utility.FormatDistance when labels show distances.
        /// </summary>
        private int _swathDistanceDecimalPlaces;

        /// <summary>
        /// State counter for changes
        /// </summary>
        protected volatile int _stateCounter;

        /// <summary>
        /// Sets the display name, binds the editor to the listed properties, and attaches the
        /// change handler that keeps UTM, latitude/longitude, heading and area lengths in step.
        /// </summary>
        public ABLinesOverlay() : base()
        {
            _displayName = "AB Lines";

            // Initialize the user control so that it uses the properties of this overlay model
            OverlayEditor.InitializeProperties(this, new string[]
            {
                "LineColor",
                "LineThickness",
                "SwathDistanceFormat",
                "SwathDistanceDecimalPlaces",
                "SwathWidth"
            });

            // Geographic edits are validated and pushed into UTM. Zone edits refresh the cached
            // geographic values. Changes that alter the picture increment _stateCounter.
            PropertyChanged += (object s, PropertyChangedEventArgs e) =>
            {
                switch (e.PropertyName)
                {
                    case "PointBLat":
                    case "PointBLon":
                        // X holds longitude and Y latitude. Reading PointBLon/PointBLat can itself
                        // fill a null backing field from PointBUtm, so the null test below only
                        // fails when no geographic value could be computed.
                        Point p = new Point(PointBLon, PointBLat);

                        if (_pointBLat != null && _pointBLon != null && SphericalCoordCalcs.IsValidLatLon(p))
                        {
                            // Calculate back and forth between UTM and Lat/Lon to detect invalid/wrong UTM zone/ns
                            Point utm = latLon2UTM(PointBLat, PointBLon);
                            if (!double.IsNaN(utm.X) && !double.IsNaN(utm.Y))
                            {
                                // Converts back with the same zone and hemisphere as the forward
                                // step, so a mismatch shows up as a position difference.
                                Point ll = CoordsConvert.ConvertUtmToLl(utm, UtmZone, UtmNs);

                                if (SphericalCoordCalcs.IsValidLatLon(ll))
                                {
                                    // Round-trip error in degrees. The edit is accepted only when
                                    // converting to UTM and back lands within 1e-7 of the entered
                                    // point; otherwise PointBUtm keeps its old value and the
                                    // entered latitude/longitude simply stay in the cache.
                                    Double d = (ll - p).Length;

                                    if (d < 0.0000001)
                                    {
                                        // Setting PointBUtm overwrites the B lat/lon cache with
                                        // values recomputed from the new UTM point and raises its
                                        // own change notification.
                                        PointBUtm = utm;

                                        // Heading follows the new point. Area lengths are then
                                        // re-clamped because their minimum depends on the A–B
                                        // distance.
                                        updateHeading();
                                        checkAreaLength();
                                    }
                                }
                            }
                        }
                        // Counted whether or not the entry was accepted, so listeners redraw in
                        // either case.
                        _stateCounter++;
                        break;
                    case "PointALat":
                    case "PointALon":

                        // Same round-trip validation as for B. Accepting it moves only A, so the
                        // heading and the A–B distance change, unlike a MoveVertex drag of A.
                        p = new Point(PointALon, PointALat);

                        if (_pointALat != null && _pointALon != null && SphericalCoordCalcs.IsValidLatLon(p))
                        {
                            // Calculate back and forth between UTM and Lat/Lon to detect invalid/wrong UTM zone/ns
                            Point utm = latLon2UTM(PointALat, PointALon);
                            if (!double.IsNaN(utm.X) && !double.IsNaN(utm.Y))
                            {
                                Point ll = CoordsConvert.ConvertUtmToLl(utm, UtmZone, UtmNs);

                                if (SphericalCoordCalcs.IsValidLatLon(ll))
                                {
                                    Double d = (ll - p).Length;

                                    if (d < 0.0000001)
                                    {
                                        // Setting PointAUtm refreshes the A lat/lon cache from the
                                        // converted point, so the following updateHeading already
                                        // sees the new A.
                                        PointAUtm = utm;

                                        updateHeading();
                                        checkAreaLength();
                                    }
                                }
                            }
                        }
                        _stateCounter++;
                        break;

                    // A new cap can shorten AreaLengthA/B, so both are run through their setters
                    // again.
                    case nameof(MaxAreaLengthFromEdge):

                        checkAreaLength();
                        break;

                    // UTM coordinates stay fixed when the zone or hemisphere changes. The
                    // geographic positions of A and B are recomputed for the new zone instead.
                    case nameof(UtmNs):
                    case nameof(UtmZone):
                        updateLatLonA();
                        updateLatLonB();
                        break;

                    // These change only what is rendered or labelled, so the counter is bumped for
                    // consumers of StateCounter.
                    case nameof(PointAUtm):
                    case nameof(PointBUtm):
                    case nameof(LineColor):
                    case nameof(Heading):
                    case nameof(AreaLengthA):
                    case nameof(AreaLengthB):
                    case nameof(AreaWidthRight):
                    case nameof(AreaWidthLeft):
                    case nameof(LineThickness):
                    case nameof(SwathWidth):
                    case nameof(SwathDistanceFormat):
                    case nameof(SwathDistanceDecimalPlaces):
                        _stateCounter++;
                        break;
                    default:
                        break;
                }
            };
        }

        /// <summary>
        /// areaWidth and areaLength are each split evenly: left and right, and the A and B ends.
        /// </summary>
        public ABLinesOverlay(Point pointAUtm, Point pointBUtm, double swathWidth, double areaLength, double areaWidth, int utmZone, string utmNs) : this()
        {
            // Both points are set first, so updateHeading (run by the PointBUtm setter) and the
            // length clamps see the real A–B distance.
            PointAUtm = pointAUtm;
            PointBUtm = pointBUtm;

            // Swath width goes before the area widths because their setters clamp to half the
            // current swath. For example, swath 20 and areaWidth 10 give 5 per side, which is
            // raised to 10.
            SwathWidth = swathWidth;
            AreaWidthRight = areaWidth / 2.0;
            AreaWidthLeft = areaWidth / 2.0;

            // AreaLengthB copies the already clamped A value. Both share the same minimum and cap,
            // so they end up equal. For example, with A and B 300 m apart and areaLength 100, each
            // half is 50, raised to the 150 minimum.
            AreaLengthA = areaLength / 2.0;
            AreaLengthB = _areaLengthA;

            // Converts the vector angle to a compass-style heading. An angle of 120 gives -30,
            // which is wrapped to 330.
            var angle = AngleCalcs.GetVectorDirectionsInDegree(PointAUtm, PointBUtm);
            Heading = 90 - angle;

            if (_heading < 0)
            {
                // Assigning Heading runs its setter, which places B again at its current distance
                // from A along the heading and so re-runs updateHeading.
                Heading += 360;
            }

            // Zone and hemisphere are set last. Their change handler then fills the lat/lon caches
            // of both points for that zone.
            UtmZone = utmZone;
            UtmNs = utmNs;
        }


        /// <summary>
        /// Setting only stores the value and raises PointALat; the constructor's handler decides
        /// whether PointAUtm follows. Reading computes the cache on first use; if no valid zone is
        /// set it stays null and 0 is returned.
        /// </summary>
        [XmlIgnore]
        public double PointALat
        {
            get
            {
                if (_pointALat == null) updateLatLonA();
                return _pointALat.GetValueOrDefault();
            }
            set
            {
                setValue(ref _pointALat, value, nameof(PointALat));
            }
        }

        [XmlIgnore]
        public double PointALon
        {
            get
            {
                if (_pointALon == null) updateLatLonA();
                return _pointALon.GetValueOrDefault();
            }
            set
            {
                setValue(ref _pointALon, value, nameof(PointALon));
            }
        }

        /// <summary>
        /// Stored position of A. Setting it refreshes the A lat/lon cache but not the heading,
        /// which is recomputed when PointBUtm is set, as MoveVertex does right after moving A.
        /// </summary>
        [DataMember()]
        public Point PointAUtm
        {
            get
            {
                return _pointAUtm;
            }
            set
            {
                setValue(ref _pointAUtm, value, nameof(PointAUtm));
                updateLatLonA();
            }
        }

        [XmlIgnore]
        public double PointBLat
        {
            get
            {
                if (_pointBLat == null) updateLatLonB();
                return _pointBLat.GetValueOrDefault();
            }
            set
            {
                setValue(ref _pointBLat, value, nameof(PointBLat));
            }
        }

        [XmlIgnore]
        public double PointBLon
        {
            get
            {
                if (_pointBLon == null) updateLatLonB();
                return _pointBLon.GetValueOrDefault();
            }
            set
            {
                setValue(ref _pointBLon, value, nameof(PointBLon));
            }
        }

        /// <summary>
        /// Setting B refreshes its lat/lon cache and recalculates Heading from A towards the new B.
        /// </summary>
        [DataMember()]
        public Point PointBUtm
        {
            get
            {
                return _pointBUtm;
            }
            set
            {
                setValue(ref _pointBUtm, value, nameof(PointBUtm));
                updateLatLonB();
                updateHeading();
            }
        }

        [DataMember()]
        public int UtmZone
        {
            get
            {
                return _utmZone;
            }
            set
            {
                setValue(ref _utmZone, value, nameof(UtmZone));
            }
        }

        [DataMember()]
        public string UtmNs
        {
            get
            {
                return _utmNs;
            }
            set
            {
                setValue(ref _utmNs, value, nameof(UtmNs));
            }
        }

        /// <summary>
        /// Zone number followed by hemisphere letter: zone 33 with "S" gives "33S", the form handed
        /// to the UTM to lat/lon conversions.
        /// </summary>
        [XmlIgnore]
        private string _utmZoneNs
        {
            get
            {
                return _utmZone.ToString() + _utmNs;
            }
        }

        /// <summary>
        /// Setting the heading rotates the line about A. B is moved to the same distance from A in
        /// math direction 90 - heading, so heading 0 puts B at math angle 90 from A.
        /// </summary>
        [DataMember()]
        public double Heading
        {
            get
            {
                return _heading;
            }
            set
            {
                setValue(ref _heading, value, nameof(Heading));

                // Current A–B distance, kept unchanged by the rotation.
                double c = (PointAUtm - PointBUtm).Length;

                Point p = Utility.RotatePointDeg(PointAUtm, c, 90 - _heading);

                // The PointBUtm setter then recomputes Heading from the moved point. It writes the
                // backing field directly, so this setter is not re-entered.
                PointBUtm = p;
            }
        }

        /// <summary>
        /// Values below MIN_SWATH_WIDTH are raised to it, so 0.1 or -5 become 0.25. After an actual
        /// change, each side narrower than one full swath is widened to exactly one swath, giving
        /// at least one guide line per side.
        /// </summary>
        [DataMember()]
        public double SwathWidth
        {
            get
            {
                return _swathWidth;
            }
            set
            {
                var swathWidth = value < MIN_SWATH_WIDTH ? MIN_SWATH_WIDTH : value;

                // If we managed to change the swath width, make sure area width left and right match the new swath width

                if (setValue(ref _swathWidth, swathWidth, nameof(SwathWidth)))
                {
                    if (AreaWidthLeft < SwathWidth)
                    {
                        AreaWidthLeft = SwathWidth;
                    }

                    if (AreaWidthRight < SwathWidth)
                    {
                        AreaWidthRight = SwathWidth;
                    }
                }
            }
        }

        /// <summary>
        /// Clamped to at least half the swath width, so the side reaches the half-width line. For
        /// example, swath 12 with value 4 gives 6. Below one full swath, no guide line is produced
        /// on that side.
        /// </summary>
        [DataMember()]
        public double AreaWidthLeft
        {
            get
            {
                return _areaWidthLeft;
            }
            set
            {
                // Uses the swath width current at the time of the call, so setting SwathWidth
                // before the side widths gives the expected clamp.
                double half = _swathWidth * 0.5;
                double width = value < half ? half : value;
                setValue(ref _areaWidthLeft, width, nameof(AreaWidthLeft));
            }
        }

        [DataMember()]
        public double AreaWidthRight
        {
            get
            {
                return _areaWidthRight;
            }
            set
            {
                double half = _swathWidth * 0.5;
                double width = value < half ? half : value;
                setValue(ref _areaWidthRight, width, nameof(AreaWidthRight));
            }
        }

        /// <summary>
        /// The A length
        /// </summary>
        [DataMember()]
        public double AreaLengthA
        {
            get
            {
                return _areaLengthA;
            }
            set
            {
                var minLengthA = (PointAUtm - PointBUtm).Length / 2;

                // A point at the origin counts as unset, so the minimum is dropped while the
                // points are still being initialised.
                if (PointAUtm.X == 0.0 && PointAUtm.Y == 0.0 || PointBUtm.X == 0.0 && PointBUtm.Y == 0.0)
                {
                    minLengthA = 0;
                }

                double length = value < minLengthA ? minLengthA : value;
                // The cap is measured beyond the minimum, not from the midpoint.
                length = length - minLengthA > MaxAreaLengthFromEdge ? minLengthA + MaxAreaLengthFromEdge : length;
                setValue(ref _areaLengthA, length, nameof(AreaLengthA));
            }
        }

        /// <summary>
        /// Changing the cap triggers checkAreaLength through the change handler, so existing
        /// lengths are re-clamped.
        /// </summary>
        [DataMember()]
        public double MaxAreaLengthFromEdge
        {
            get
            {
                return _maxAreaLengthFromEdge;
            }
            set
            {
                setValue(ref _maxAreaLengthFromEdge, value, nameof(MaxAreaLengthFromEdge));
            }
        }


        /// <summary>
        /// The B length
        /// </summary>
        [DataMember()]
        public double AreaLengthB
        {
            get
            {
                return _areaLengthB;
            }
            set
            {
                double minLengthB = (PointAUtm - PointBUtm).Length / 2;

                if (PointAUtm.X == 0.0 && PointAUtm.Y == 0.0 || PointBUtm.X == 0.0 && PointBUtm.Y == 0.0)
                {
                    minLengthB = 0;
                }

                double length = value < minLengthB ? minLengthB : value;
                length = length - minLengthB > MaxAreaLengthFromEdge ? minLengthB + MaxAreaLengthFromEdge : length;
                setValue(ref _areaLengthB, length, nameof(AreaLengthB));
            }
        }

        /// <summary>
        /// A changed colour drops the cached brush so LineBrush rebuilds it with the new colour.
        /// </summary>
        [DataMember()]
        public Color LineColor
        {
            get
            {
                return _lineColor;
            }
            set
            {
                if (setValue(ref _lineColor, value, nameof(LineColor)))
                {
                    _lineBrush = null;
                }
            }
        }

        /// <summary>
        /// Created on first read and reused until LineColor or LineThickness changes.
        /// </summary>
        [XmlIgnore]
        public Brush LineBrush
        {
            get
            {
                return (_lineBrush ?? (_lineBrush = new SolidColorBrush(_lineColor)));
            }
        }

        /// <summary>
        /// Base pen width. GetDrawing multiplies it by the editor's pixel width, the thumbnail uses
        /// half of it, and KML uses it directly or a quarter of it for the half-width lines.
        /// </summary>
        [DataMember()]
        public double LineThickness
        {
            get
            {
                return _lineThickness;
            }
            set
            {
                if (setValue(ref _lineThickness, value, nameof(LineThickness)))
                {
                    _lineBrush = null;
                }
            }
        }

        /// <summary>
        /// Chooses how FormatSwathDistance labels each guide line.
        /// </summary>
        [DataMember()]
        public SwathDistanceFormat SwathDistanceFormat
        {
            get
            {
                return _swathDistanceFormat;
            }
            set
            {
                setValue(ref _swathDistanceFormat, value, nameof(SwathDistanceFormat));
            }
        }

        [DataMember()]
        public int SwathDistanceDecimalPlaces
        {
            get
            {
                return _swathDistanceDecimalPlaces;
            }
            set
            {
                setValue(ref _swathDistanceDecimalPlaces, value, nameof(SwathDistanceDecimalPlaces));
            }
        }

        /// <summary>
        /// Read-only view of _stateCounter. A consumer can compare it with an earlier read to tell
        /// whether the overlay changed in a way that matters for display.
        /// </summary>
        [XmlIgnore]
        public int StateCounter
        {
            get
            {
                return _stateCounter;
            }
        }

        /// <summary>
        /// Handle at the B end of the area: the midpoint moved AreaLengthB along the A→B math
        /// direction, 90 - Heading.
        /// </summary>
        [XmlIgnore]
        public Point LengthNodeBPoint
        {
            get
            {
                return Utility.RotatePointDeg(Utility.GetCenter(PointAUtm, PointBUtm), AreaLengthB, 90 - Heading);
            }
        }

        /// <summary>
        /// Handle at the A end. 270 - Heading is the line direction plus 180, so it lies
        /// AreaLengthA behind the midpoint.
        /// </summary>
        [XmlIgnore]
        public Point LengthNodeAPoint
        {
            get
            {
                return Utility.RotatePointDeg(Utility.GetCenter(PointAUtm, PointBUtm), AreaLengthA, 270 - Heading);
            }
        }

        /// <summary>
        /// Left-side handle. 180 - Heading is the line direction plus 90, the same side that
        /// positive OffsetLine distances use elsewhere in this class.
        /// </summary>
        [XmlIgnore]
        public Point WidthNodeLeftPoint
        {
            get
            {
                return Utility.RotatePointDeg(Utility.GetCenter(PointAUtm, PointBUtm), AreaWidthLeft, 180 - Heading);
            }
        }

        /// <summary>
        /// Right-side handle. 360 - Heading is the line direction minus 90 plus a full turn,
        /// opposite the left handle.
        /// </summary>
        [XmlIgnore]
        public Point WidthNodeRightPoint
        {
            get
            {
                return Utility.RotatePointDeg(Utility.GetCenter(PointAUtm, PointBUtm), AreaWidthRight, 360 - Heading);
            }
        }

        /// <summary>
        /// Built lazily from MAPPER_ID_PREFIX and Id, then cached. An explicit set replaces it, and
        /// setting null makes the next read rebuild it.
        /// </summary>
        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                if (_mapperId == null)
                {
                    // Id is read only when building, so a later Id change does not alter an
                    // already built value.
                    _mapperId = MAPPER_ID_PREFIX + this.Id.ToString();
                }

                return _mapperId;
            }
            set
            {
                _mapperId = value;
            }
        }

        private string _mapperId = null;

        /// <summary>
        /// Renders a preview of A, B, the half-width lines, the centre line and the guide lines
        /// onto an off-screen canvas, converts it to a bitmap and caches it through the base class.
        /// </summary>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // Use cached image for this width and height, if possible 
            var bmpImg = base.GetCachedThumbview(width, height);
            // A cached image for this size is returned without redrawing.
            if (bmpImg != null)
            {
                return bmpImg;
            }

            // Prevent crash
            if (width == 0 || height == 0)
            {
                return null;
            }

            // Paint off screen on a Canvas, and convert the complete Canvas (if it fits...) to a 1:1 bitmap, using RenderTargetBitmap
            if (_thumbviewCanvas == null)
            {
                _thumbviewCanvas = new Canvas() { SnapsToDevicePixels = true };
            }

            // The canvas is reused between calls, so old shapes are removed first.
            _thumbviewCanvas.Children.Clear();

            // No thumbnail is produced without an ABLinesOverlayEditor, whose text size and colour
            // are used for the B label, or while either point has no valid latitude/longitude.
            ABLinesOverlayEditor editor = Editor as ABLinesOverlayEditor;

            if (editor == null ||
                !SphericalCoordCalcs.IsValidLatLon(PointALat, PointALon) ||
                !SphericalCoordCalcs.IsValidLatLon(PointBLat, PointBLon))
            {
                return null;
            }

            // UTM extent with margins, as square as possible (it's a Canvas, the ratio doesn't hurt rendering)

            Point centerA = Utility.GetCenter(PointAUtm, PointBUtm);

            // Converts the compass heading back to a math angle. The centre line runs from
            // AreaLengthA behind the midpoint to AreaLengthB ahead of it.
            double direction = 90 - Heading;

            Point centerLineStart = Utility.RotatePointDeg(centerA, AreaLengthA, direction + 180);
            Point centerLineEnd = Utility.RotatePointDeg(centerA, AreaLengthB, direction);

            // First, get the edge of the lines so that we know the exact extents

            Utility.OffsetLine(centerLineStart, centerLineEnd, -AreaWidthRight, direction + 90, out Point p1lh, out Point p1rh);
            // The right edge (negative offset) and the left edge (positive offset) give the four
            // area corners that fix the extent.
            Utility.OffsetLine(centerLineStart, centerLineEnd, AreaWidthLeft, direction + 90, out Point p2lh, out Point p2rh);

            // The pixel aspect ratio is handed to GetAdjustedExtent together with the corners and
            // 1.2. The extent it returns becomes the transform's origin and size.
            double ratio = (double)width / (double)height;

            _geoToPixelTransform.PixelSize = new Size(width, height);

            var points = new List<Point>
            {
                p1lh,
                p2lh,
                p2rh,
                p1rh
            };

            // Only the four corners decide the extent.
            _geoToPixelTransform.GeoOrigin = Utility.GetAdjustedExtent(points, ratio, 1.2, out Size geoSize);
            _geoToPixelTransform.GeoSize = geoSize;

            // Markers at A (5 px) and B (4 px) are centred by shifting their top-left corner by
            // half their size.
            Ellipse p1 = new Ellipse() { Width = 5, Height = 5 };
            Point p = _geoToPixelTransform.GetPixelCoordinate(PointAUtm);
            Canvas.SetLeft(p1, p.X - 2.5);
            Canvas.SetTop(p1, p.Y - 2.5);
            p1.Stroke = Brushes.LightBlue;
            p1.StrokeThickness = 0.5;

            // A's label uses a fixed size and black, while B's uses the editor's measurement text
            // size times 0.8 and its colour.
            var t1 = Utility.CreateTextPath(p, "A", 11.2, Colors.Black);

            Ellipse p2 = new Ellipse() { Width = 4, Height = 4 };
            p = _geoToPixelTransform.GetPixelCoordinate(PointBUtm);
            Canvas.SetLeft(p2, p.X - 2);
            Canvas.SetTop(p2, p.Y - 2);
            p2.Stroke = Brushes.LightBlue;
            p2.StrokeThickness = 0.5;

            var t2 = Utility.CreateTextPath(p, "B", editor.MeasurementTextSize * 0.8, editor.MeasurementTextColor);

            // Swath center line
            Utility.OffsetLine(centerLineStart, centerLineEnd, -SwathWidth / 2, direction + 90, out Point p1l, out Point p1r);
            // The half-width lines at ±SwathWidth/2 are offset in UTM first and converted to
            // pixels afterwards.
            p1l = _geoToPixelTransform.GetPixelCoordinate(p1l);
            p1r = _geoToPixelTransform.GetPixelCoordinate(p1r);

            Utility.OffsetLine(centerLineStart, centerLineEnd, SwathWidth / 2, direction + 90, out Point p2l, out Point p2r);
            p2l = _geoToPixelTransform.GetPixelCoordinate(p2l);
            p2r = _geoToPixelTransform.GetPixelCoordinate(p2r);

            // A zero head size with both arrow flags false draws a plain line. These use a dotted
            // style at half the line thickness.
            var m1 = Utility.CreateArrowPath(p1l, p1r, arrowAtStart: false, arrowAtEnd: false, arrowHeadSize: 0, LineColor, LineThickness * 0.5, DashStyles.Dot, true);
            var m2 = Utility.CreateArrowPath(p2l, p2r, arrowAtStart: false, arrowAtEnd: false, arrowHeadSize: 0, LineColor, LineThickness * 0.5, DashStyles.Dot, true);

            _thumbviewCanvas.Children.Add(p1);
            _thumbviewCanvas.Children.Add(t1);
            _thumbviewCanvas.Children.Add(p2);
            _thumbviewCanvas.Children.Add(t2);
            _thumbviewCanvas.Children.Add(m1);
            _thumbviewCanvas.Children.Add(m2);

            // Center line
            Path s = Utility.CreateArrowPath(_geoToPixelTransform.GetPixelCoordinate(centerLineStart), _geoToPixelTransform.GetPixelCoordinate(centerLineEnd), arrowAtStart: false, arrowAtEnd: false, arrowHeadSize: 0, LineColor, LineThickness * 0.5, DashStyles.Solid, true);
            _thumbviewCanvas.Children.Add(s);

            // floor(width / swath) full guide lines per side. For example, AreaWidthRight 250 and
            // SwathWidth 100 give lines at 100 and 200 m, and the remaining 50 m gets none.
            int stripCount = (int)Math.Floor(AreaWidthRight / SwathWidth);
            for (int i = 1; i <= stripCount; i++)
            {
                // Right-side lines use negative offsets.
                Utility.OffsetLine(centerLineStart, centerLineEnd, -i * SwathWidth, direction + 90, out p1l, out p1r);
                p1l = _geoToPixelTransform.GetPixelCoordinate(p1l);
                p1r = _geoToPixelTransform.GetPixelCoordinate(p1r);

                Path a = Utility.CreateArrowPath(p1l, p1r, arrowAtStart: false, arrowAtEnd: false, arrowHeadSize: 0, LineColor, LineThickness * 0.5, DashStyles.Solid, true);
                _thumbviewCanvas.Children.Add(a);
            }

            stripCount = (int)Math.Floor(AreaWidthLeft / SwathWidth);
            for (int i = 1; i <= stripCount; i++)
            {
                // Left-side lines use positive offsets.
                Utility.OffsetLine(centerLineStart, centerLineEnd, i * SwathWidth, direction + 90, out p2l, out p2r);
                p2l = _geoToPixelTransform.GetPixelCoordinate(p2l);
                p2r = _geoToPixelTransform.GetPixelCoordinate(p2r);

                Path a = Utility.CreateArrowPath(p2l, p2r, arrowAtStart: false, arrowAtEnd: false, arrowHeadSize: 0, LineColor, LineThickness * 0.5, DashStyles.Solid, true);
                _thumbviewCanvas.Children.Add(a);
            }

            // Final bitmap export
            bmpImg = Utility.RenderToBitmap(_thumbviewCanvas, new Size(width, height));

            // Only a successful render is cached, so a failed one is tried again on the next call.
            if (bmpImg != null)
            {
                base.SetCacheThumbview(bmpImg);
            }

            return bmpImg;
        }

        /// <summary>
        /// Applies a drag of one handle, given in UTM metres, and reports whether the index was
        /// handled. Unknown indices return false and change nothing.
        /// </summary>
        public bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            switch (vertex)
            {
                case VERTEX_INDEX_A:

                    // Dragging A translates the whole line: B gets the same offset, so heading and
                    // A–B distance are kept. Setting B last lets its setter recompute the heading
                    // once both points are in place.
                    double x = coordinates.X - PointAUtm.X;
                    double y = coordinates.Y - PointAUtm.Y;

                    PointAUtm = coordinates;
                    PointBUtm = new Point(PointBUtm.X + x, PointBUtm.Y + y);
                    break;
                case VERTEX_INDEX_B:
                    // Dragging B alone turns and stretches the line about A.
                    PointBUtm = coordinates;
                    break;
                case VERTEX_LENGTH_B:
                    {
                        // Only the distance from the A–B midpoint to the cursor is used, not its
                        // direction. The setter then clamps it, for instance to at least half the
                        // A–B distance.
                        var length = (Utility.GetCenter(PointAUtm, PointBUtm) - coordinates).Length;
                        AreaLengthB = length;

                        break;
                    }
                case VERTEX_LENGTH_A:
                    {
                        var length = (Utility.GetCenter(PointAUtm, PointBUtm) - coordinates).Length;
                        AreaLengthA = length;

                        break;
                    }
                case VERTEX_WIDTH_LEFT:
                    {
                        // The setter clamps this to at least half the swath width, for both width
                        // handles.
                        var length = (Utility.GetCenter(PointAUtm, PointBUtm) - coordinates).Length;
                        AreaWidthLeft = length;
                        break;
                    }
                case VERTEX_WIDTH_RIGHT:
                    {
                        var length = (Utility.GetCenter(PointAUtm, PointBUtm) - coordinates).Length;
                        AreaWidthRight = length;
                        break;
                    }
                default:
                    // Feature not supported
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Handles are fixed, so adding, inserting and deleting vertices throw
        /// NotSupportedException.
        /// </summary>
        public bool AddVertex(Point coordinates, int segment)
        {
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

        /// <summary>
        /// GetGeometryState returns null, ApplyGeometryState does nothing and IsGeometryValid
        /// returns None.
        /// </summary>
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
        /// Returns the UTM position for each of the six handle indices. Any other index yields
        /// (0,0).
        /// </summary>
        public Point GetVertex(int vertex)
        {
            switch (vertex)
            {
                case VERTEX_INDEX_A:
                    return PointAUtm;

                case VERTEX_INDEX_B:
                    return PointBUtm;
                case VERTEX_LENGTH_B:
                    return LengthNodeBPoint;
                case VERTEX_WIDTH_LEFT:
                    return WidthNodeLeftPoint;
                case VERTEX_LENGTH_A:
                    return LengthNodeAPoint;
                case VERTEX_WIDTH_RIGHT:
                    return WidthNodeRightPoint;
            }

            return new Point(0, 0);
        }

        #region Coordinates conversions

        /// <summary>
        /// Converts into the overlay's current zone and hemisphere rather than the zone the point
        /// falls in, which is what lets the round trip in the change handler expose a mismatch.
        /// </summary>
        private Point latLon2UTM(double lat, double lon)
        {
            return CoordsConvert.ConvertLlToUtm(lat, lon, UtmZone, UtmNs);
        }

        /// <summary>
        /// Refreshes the cached A latitude/longitude from PointAUtm. It writes the backing fields
        /// directly, so no change notification fires and the handler's validation is not re-run.
        /// Nothing happens for an invalid zone, and a NaN component leaves the earlier value in
        /// place.
        /// </summary>
        private void updateLatLonA()
        {
            if (CoordsConvert.IsUtmZone(UtmZone))
            {
                var lat = 0.0;
                var lon = 0.0;
                // Northing (Y) is passed before easting (X).
                CoordsConvert.IUTM2LatLon(PointAUtm.Y, PointAUtm.X, _utmZoneNs, ref lat, ref lon);

                if (!double.IsNaN(lat))
                {
                    _pointALat = lat;
                }
                if (!double.IsNaN(lon))
                {
                    _pointALon = lon;
                }
            }
        }

        /// <summary>
        /// Same as updateLatLonA, for point B.
        /// </summary>
        private void updateLatLonB()
        {
            if (CoordsConvert.IsUtmZone(UtmZone))
            {
                var lat = 0.0;
                var lon = 0.0;
                CoordsConvert.IUTM2LatLon(PointBUtm.Y, PointBUtm.X, _utmZoneNs, ref lat, ref lon);

                if (!double.IsNaN(lat))
                {
                    _pointBLat = lat;
                }
                if (!double.IsNaN(lon))
                {
                    _pointBLon = lon;
                }
            }

        }

        #endregion

        /// <summary>
        /// Re-calculate heading from changes to points A and B.
        /// </summary>
        private bool updateHeading()
        {
            if (PointAUtm == new Point() || PointBUtm == new Point()) return false; // Avoiding the transient heading value updates from XAML setting both vertices faster than the UI lib can handle...

            // A vector angle of 45 gives heading 45, and 180 gives -90, which is wrapped to 270
            // below.
            double hdg = 90 - AngleCalcs.GetVectorDirectionsInDegree(PointAUtm, PointBUtm);

            if (hdg < 0)
            {
                hdg += 360;
            }

            // Writes _heading through setValue rather than the Heading property, because that
            // setter would move B again and call back into this method.
            return setValue(ref _heading, hdg, nameof(Heading));
        }

        /// <summary>
        /// Re-assigns both lengths to themselves so their setters re-apply the minimum and the cap
        /// after the points or MaxAreaLengthFromEdge change.
        /// </summary>
        private void checkAreaLength()
        {
            // Skipped while either point still has an X of 0, the unplaced state.
            if (PointAUtm.X == 0.0 || PointBUtm.X == 0.0) return;

            AreaLengthA = AreaLengthA;
            AreaLengthB = AreaLengthB;
        }

        /// <summary>
        /// Labels a guide line, where a negative swathIndex means the right side and a positive one
        /// the left. In Distance mode, right lines print positive and left lines negative: with
        /// distance 20, index -2 gives FormatDistance(20) and index 2 gives FormatDistance(-20).
        /// LeftRightIndex gives "2R"/"2L", PlusMinusIndex gives "+2"/"-2", and None gives an empty
        /// string.
        /// </summary>
        public string FormatSwathDistance(double distance, int swathIndex)
        {
            switch (this.SwathDistanceFormat)
            {
                case SwathDistanceFormat.Distance:
                    return Utility.FormatDistance(distance * (swathIndex < 0 ? 1 : -1), SwathDistanceDecimalPlaces);
                case SwathDistanceFormat.LeftRightIndex:
                    return Math.Abs(swathIndex).ToString() + (swathIndex < 0 ? "R" : "L");
                case SwathDistanceFormat.PlusMinusIndex:
                    return (swathIndex < 0 ? "+" : "-") + Math.Abs(swathIndex).ToString();
                case SwathDistanceFormat.None:
                default:
                    return string.Empty;
            }
        }

        #region GetFeatures

        /// <summary>
        /// Gets the number of point handles with which this shape can be edited (excludes auxuliary shapes)
        /// </summary>
        public int VertexCount => 6;

        /// <summary>
        /// Builds a KML folder with the centre line, guide lines, both half-width lines and point
        /// placemarks for A and B, all converted from UTM with the overlay's zone. Three styles are
        /// returned through styles for the caller to add to the document, and placemarks refer to
        /// them by "#id".
        /// </summary>
        public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
        {
            // Styles
            var s1 = new Style { Id = "abLineStyle" + startStyleId.ToString() };
            // KML colours are stored as alpha, blue, green, red, so the WPF colour channels are
            // passed in that order. Ids end in startStyleId, so different start ids give distinct
            // style ids.
            s1.Line = new LineStyle
            {
                Color = new Color32(LineColor.A, LineColor.B, LineColor.G, LineColor.R),
                Width = LineThickness,
                LabelVisibility = true
            };
            s1.Label = new LabelStyle { Color = new Color32(255, 255, 255, 255), Scale = 1 };

            // Half-width lines use a quarter of the line thickness and hide their labels.
            var s2 = new Style { Id = "abHalfLineStyle" + startStyleId.ToString() };
            s2.Line = new LineStyle
            {
                Color = new Color32(LineColor.A, LineColor.B, LineColor.G, LineColor.R),
                Width = LineThickness / 4,
                LabelVisibility = false
            };

            // Point style for the A and B placemarks, with a slightly larger label than the lines.
            var s3 = new Style { Id = "abPointStyle" + startStyleId.ToString() };
            s3.Icon = new IconStyle
            {
                Icon = new IconStyle.IconLink(new Uri("http://maps.google.com/mapfiles/kml/shapes/placemark_circle.png", UriKind.Absolute))
            };
            s3.Label = new LabelStyle { Color = new Color32(255, 255, 255, 255), Scale = 1.2 };

            styles = new List<Style>() { s1, s2, s3 };

            // Container
            Folder folder = new Folder();
            // Falls back to a fixed name when DisplayName is null or empty.
            folder.Name = string.IsNullOrEmpty(DisplayName) ? "AB lines" : DisplayName;

            // Line: Center
            var utmZoneNs = _utmZoneNs;

            double lat = 0.0;
            double lon = 0.0;

            Uri u = new Uri("#" + s1.Id, UriKind.Relative);

            Point centerA = Utility.GetCenter(PointAUtm, PointBUtm);
            double angle = 90 - Heading;

            // p1r and p2r are the centre line's start and end, the same points other methods call
            // centerLineStart and centerLineEnd.
            Point p1r = Utility.RotatePointDeg(centerA, AreaLengthA, angle + 180);
            Point p2r = Utility.RotatePointDeg(centerA, AreaLengthB, angle);

            Placemark lp = new Placemark() { StyleUrl = u };
            // The centre line gets an empty name, so only guide lines carry distance labels.
            lp.Geometry = CreateKmlLineString(new List<Point> { p1r, p2r }, utmZoneNs);
            lp.Name = "";
            folder.AddFeature(lp);

            // Right lines are offset negatively and labelled with negative indices, left lines
            // positively, matching the sign rules of FormatSwathDistance.
            int stripCount = (int)Math.Floor(AreaWidthRight / SwathWidth);
            for (int i = 1; i <= stripCount; i++)
            {
                double distance = i * SwathWidth;
                Utility.OffsetLine(p1r, p2r, -distance, angle + 90, out Point p1l, out Point p2l);

                lp = new Placemark() { StyleUrl = u };
                lp.Geometry = CreateKmlLineString(new List<Point> { p1l, p2l }, utmZoneNs);
                lp.Name = FormatSwathDistance(distance, -i);
                folder.AddFeature(lp);
            }

            stripCount = (int)Math.Floor(AreaWidthLeft / SwathWidth);
            for (int i = 1; i <= stripCount; i++)
            {
                double distance = i * SwathWidth;
                Utility.OffsetLine(p1r, p2r, distance, angle + 90, out Point p1lh, out Point p2lh);

                lp = new Placemark() { StyleUrl = u };
                lp.Geometry = CreateKmlLineString(new List<Point> { p1lh, p2lh }, utmZoneNs);
                lp.Name = FormatSwathDistance(distance, i);
                folder.AddFeature(lp);
            }

            // Line: Swath center line
            Utility.OffsetLine(p1r, p2r, -SwathWidth / 2, angle + 90, out Point p1lhh, out Point p2lhh);

            // The half-width lines switch to the thinner s2 style.
            u = new Uri("#" + s2.Id, UriKind.Relative);

            lp = new Placemark() { StyleUrl = u };
            lp.Name = "Half width 1";
            lp.Geometry = CreateKmlLineString(new List<Point> { p1lhh, p2lhh }, utmZoneNs);
            folder.AddFeature(lp);

            Utility.OffsetLine(p1r, p2r, SwathWidth / 2, angle + 90, out Point p1rhh, out Point p2rhh);

            lp = new Placemark() { StyleUrl = u };
            lp.Name = "Half width 2";
            lp.Geometry = CreateKmlLineString(new List<Point> { p1rhh, p2rhh }, utmZoneNs);
            folder.AddFeature(lp);

            // Point: A and B
            u = new Uri("#" + s3.Id, UriKind.Relative);

            Placemark pA = new Placemark() { StyleUrl = u };
            pA.Name = "A";
            // lat and lon are overwritten by each conversion. SharpKml's Vector takes latitude
            // first, then longitude.
            CoordsConvert.IUTM2LatLon(PointAUtm.Y, PointAUtm.X, utmZoneNs, ref lat, ref lon);
            SharpKml.Dom.Point sPA = new SharpKml.Dom.Point() { Coordinate = new SharpKml.Base.Vector(lat, lon) };
            pA.Geometry = sPA;
            folder.AddFeature(pA);

            Placemark pB = new Placemark() { StyleUrl = u };
            pB.Name = "B";

            CoordsConvert.IUTM2LatLon(PointBUtm.Y, PointBUtm.X, utmZoneNs, ref lat, ref lon);
            SharpKml.Dom.Point sPB = new SharpKml.Dom.Point() { Coordinate = new SharpKml.Base.Vector(lat, lon) };

            pB.Geometry = sPB;
            folder.AddFeature(pB);

            return folder;
        }

        /// <summary>
        /// Adds the overlay's lines as DotSpatial line features, creating the feature set on first
        /// use with the columns Layer, Label, Distance, LineType and Color. Rows are filled by
        /// those column positions. LineType 0 marks the centre and guide lines, 1 the half-width
        /// lines and 2 the A–B segment.
        /// </summary>
        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {
            // On-demand initialization

            if (featureSet == null)
            {
                featureSet = new FeatureSet(DotSpatial.Topology.FeatureType.Line);
                featureSet.DataTable.Columns.Add(new System.Data.DataColumn("Layer", typeof(string)));
                featureSet.DataTable.Columns.Add(new System.Data.DataColumn("Label", typeof(string)));
                featureSet.DataTable.Columns.Add(new System.Data.DataColumn("Distance", typeof(double)));
                featureSet.DataTable.Columns.Add(new System.Data.DataColumn("LineType", typeof(int)));
                featureSet.DataTable.Columns.Add(new System.Data.DataColumn("Color", typeof(string)));

                // The projection is chosen only when the set is created here, so a set passed in
                // keeps its projection; the same mode should be used for every overlay added to
                // it. Modes other than LatLon and Utm throw, but only at creation.
                if (csvExportMode == CsvExportMode.LatLon)
                {
                    // Lat/lon output uses WGS 84 geographic coordinates.
                    featureSet.Projection = DotSpatial.Projections.KnownCoordinateSystems.Geographic.World.WGS1984;
                }
                else if (csvExportMode == CsvExportMode.Utm)
                {
                    // UTM projection for this overlay's zone and hemisphere.
                    featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
                }
                else
                {
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                }

                featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Regular;
            }

            List<IFeature> output = new List<IFeature>();

            Point centerA = Utility.GetCenter(PointAUtm, PointBUtm);

            double angle = 90 - Heading;

            Point centerLineStart = Utility.RotatePointDeg(centerA, AreaLengthA, angle + 180);
            Point centerLineEnd = Utility.RotatePointDeg(centerA, AreaLengthB, angle);

            // Same "zone plus hemisphere" string as _utmZoneNs, for the lat/lon coordinate helper.
            string utmZoneNs = $"{_utmZone}{_utmNs}";

            // Line: Center line

            DotSpatial.Topology.LineString ls = new DotSpatial.Topology.LineString(csvExportMode == CsvExportMode.LatLon ? GetShapeCoordinatesLatLon(utmZoneNs, centerLineStart, centerLineEnd) : GetShapeCoordinates(centerLineStart, centerLineEnd));

            // Centre line row, with an empty label and distance 0.
            IFeature feature = featureSet.AddFeature(ls);
            feature.DataRow.BeginEdit();
            feature.DataRow[0] = DisplayName;
            feature.DataRow[1] = "";
            feature.DataRow[2] = 0;
            feature.DataRow[3] = 0;
            feature.DataRow[4] = FormatColor(LineColor);
            feature.DataRow.EndEdit();
            output.Add(feature);

            int stripCount = (int)Math.Floor(AreaWidthRight / SwathWidth);
            for (int i = 1; i <= stripCount; i++)
            {
                double distance = i * SwathWidth;
                Utility.OffsetLine(centerLineStart, centerLineEnd, -distance, angle + 90, out Point p1l, out Point p2l);
                ls = new DotSpatial.Topology.LineString(csvExportMode == CsvExportMode.LatLon ? GetShapeCoordinatesLatLon(utmZoneNs, p1l, p2l) : GetShapeCoordinates(p1l, p2l));

                feature = featureSet.AddFeature(ls);
                feature.DataRow.BeginEdit();
                feature.DataRow[0] = DisplayName;
                feature.DataRow[1] = FormatSwathDistance(distance, -i);
                // Right lines store a positive Distance and left lines a negative one. With
                // SwathWidth 30, the second right line stores 60 and the second left line -60.
                feature.DataRow[2] = distance;
                feature.DataRow[3] = 0;
                feature.DataRow[4] = FormatColor(LineColor);
                feature.DataRow.EndEdit();
                output.Add(feature);
            }

            stripCount = (int)Math.Floor(AreaWidthLeft / SwathWidth);
            for (int i = 1; i <= stripCount; i++)
            {
                double distance = i * SwathWidth;
                Utility.OffsetLine(centerLineStart, centerLineEnd, distance, angle + 90, out Point p1lh, out Point p2lh);
                ls = new DotSpatial.Topology.LineString(csvExportMode == CsvExportMode.LatLon ? GetShapeCoordinatesLatLon(utmZoneNs, p1lh, p2lh) : GetShapeCoordinates(p1lh, p2lh));

                feature = featureSet.AddFeature(ls);
                feature.DataRow.BeginEdit();
                feature.DataRow[0] = DisplayName;
                feature.DataRow[1] = FormatSwathDistance(distance, i);
                feature.DataRow[2] = -distance;
                feature.DataRow[3] = 0;
                feature.DataRow[4] = FormatColor(LineColor);
                feature.DataRow.EndEdit();
                output.Add(feature);
            }

            // Line: Swath center line
            Utility.OffsetLine(centerLineStart, centerLineEnd, -SwathWidth / 2, angle + 90, out Point p1lhh, out Point p2lhh);
            ls = new DotSpatial.Topology.LineString(csvExportMode == CsvExportMode.LatLon ? GetShapeCoordinatesLatLon(utmZoneNs, p1lhh, p2lhh) : GetShapeCoordinates(p1lhh, p2lhh));

            feature = featureSet.AddFeature(ls);
            feature.DataRow.BeginEdit();
            feature.DataRow[0] = DisplayName;
            feature.DataRow[1] = null;
            // The half-width line at offset -SwathWidth/2 (right side) records +SwathWidth/2,
            // following the guide lines' sign rule. It has no label.
            feature.DataRow[2] = SwathWidth / 2;
            feature.DataRow[3] = 1;
            feature.DataRow[4] = FormatColor(LineColor);
            feature.DataRow.EndEdit();
            output.Add(feature);

            Utility.OffsetLine(centerLineStart, centerLineEnd, SwathWidth / 2, angle + 90, out Point p1rhh, out Point p2rhh);
            ls = new DotSpatial.Topology.LineString(csvExportMode == CsvExportMode.LatLon ? GetShapeCoordinatesLatLon(utmZoneNs, p1rhh, p2rhh) : GetShapeCoordinates(p1rhh, p2rhh));
            feature = featureSet.AddFeature(ls);
            feature.DataRow.BeginEdit();
            feature.DataRow[0] = DisplayName;
            feature.DataRow[1] = null;
            feature.DataRow[2] = -SwathWidth / 2;
            feature.DataRow[3] = 1;
            feature.DataRow[4] = FormatColor(LineColor);
            feature.DataRow.EndEdit();
            output.Add(feature);

            // The A–B segment itself, between the two defining points and not extended by the area
            // lengths.
            ls = new DotSpatial.Topology.LineString(csvExportMode == CsvExportMode.LatLon ? GetShapeCoordinatesLatLon(utmZoneNs, PointAUtm, PointBUtm) : GetShapeCoordinates(PointAUtm, PointBUtm));
            feature = featureSet.AddFeature(ls);
            feature.DataRow.BeginEdit();
            feature.DataRow[0] = DisplayName;
            feature.DataRow[1] = "AB";
            feature.DataRow[2] = 0;
            feature.DataRow[3] = 2;
            feature.DataRow[4] = FormatColor(LineColor);
            feature.DataRow.EndEdit();
            output.Add(feature);

            return output;
        }

        /// <summary>
        /// Emits each line from GetLines as a two-point path in UTM, sorted by X - Y of its first
        /// point. The label counter follows the sorted order, and " (center)" is added to the array
        /// GetLines put first, matched by reference.
        /// </summary>
        IEnumerable<LineworkPath> IExportAsLinework.ExportAsLinework()
        {
            List<Point[]> abLines = GetLines();

            int count = 1;

            foreach (Point[] l in abLines.OrderBy(a => a[0].X - a[0].Y))
            {
                yield return new LineworkPath()
                {
                    Label = $"AB Line {count++}" + (l == abLines[0] ? " (center)" : ""),
                    LineColor = LineColor,
                    Width = LineThickness,
                    Path = new List<XYZPoint<double>>()
                    {
                        new XYZPoint<double>(l[0].X, l[0].Y),
                        new XYZPoint<double>(l[1].X, l[1].Y)
                    }
                };
            }
        }

        /// <summary>
        /// Two labelled markers at A and B, in UTM metres.
        /// </summary>
        public IEnumerable<PointLabel> ExportMarkers()
        {
            yield return new PointLabel() { Label = "A", Location = PointAUtm };
            yield return new PointLabel() { Label = "B", Location = PointBUtm };
        }

        /// <summary>
        /// Extract all spatial data across all the AB lines as points.
        /// </summary>
        /// <param name="delimiter">(optional; <c>,</c> by default) The delimiter to use between the x and y values on each output string</param>
        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, DotSpatial.Projections.ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            // Runs lazily, so nothing is computed and an unsupported mode is not detected until
            // the sequence is enumerated. Each line yields two rows, its start and end point, in
            // the order centre, right lines, left lines, then the right and left half-width lines.
            Point centerA = Utility.GetCenter(PointAUtm, PointBUtm);
            double angle = 90 - Heading;

            Point centerLineStart = Utility.RotatePointDeg(centerA, AreaLengthA, angle + 180);
            Point centerLineEnd = Utility.RotatePointDeg(centerA, AreaLengthB, angle);

            // Main AB line

            {
                var p1 = centerLineStart;
                var p2 = centerLineEnd;

                switch (csvExportMode)
                {
                    case CsvExportMode.Utm:
                        break;
                    case CsvExportMode.LatLon:
                        // In LatLon mode both endpoints are projected with the current zone and
                        // hemisphere. In Utm mode they pass through unchanged.
                        Utility.ProjectLine(p1, p2, _utmZoneNs, out p1, out p2);
                        break;
                    default:
                        throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                }

                foreach (Point p in new Point[] { p1, p2 })
                {
                    // Numbers use the current culture unless invariant numbers are requested.
                    yield return formatCsvNumber(p.X, useCultureInvariantNumbers) + delimiter.ToString() + formatCsvNumber(p.Y, useCultureInvariantNumbers);
                }
            }

            // Right AB lines

            {
                // Same strip count and negative offsets as the other exporters, so the rows follow
                // the GetLines order after the centre line.
                int stripCount = (int)Math.Floor(AreaWidthRight / SwathWidth);
                for (int i = 1; i <= stripCount; i++)
                {
                    double distance = i * SwathWidth;
                    Utility.OffsetLine(centerLineStart, centerLineEnd, -distance, angle + 90, out Point p1l, out Point p2l);
                    var p1 = p1l;
                    var p2 = p2l;

                    switch (csvExportMode)
                    {
                        case CsvExportMode.Utm:
                            break;
                        case CsvExportMode.LatLon:
                            Utility.ProjectLine(p1, p2, _utmZoneNs, out p1, out p2);
                            break;
                        default:
                            throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                    }

                    foreach (Point p in new Point[] { p1, p2 })
                    {
                        yield return formatCsvNumber(p.X, useCultureInvariantNumbers) + delimiter.ToString() + formatCsvNumber(p.Y, useCultureInvariantNumbers);
                    }
                }
            }

            // Left lines

            {
                int stripCount = (int)Math.Floor(AreaWidthLeft / SwathWidth);
                for (int i = 1; i <= stripCount; i++)
                {
                    double distance = i * SwathWidth;
                    Utility.OffsetLine(centerLineStart, centerLineEnd, distance, angle + 90, out Point p1lh, out Point p2lh);
                    var p1 = p1lh;
                    var p2 = p2lh;

                    switch (csvExportMode)
                    {
                        case CsvExportMode.Utm:
                            break;
                        case CsvExportMode.LatLon:
                            Utility.ProjectLine(p1, p2, _utmZoneNs, out p1, out p2);
                            break;
                        default:
                            throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                    }

                    foreach (Point p in new Point[] { p1, p2 })
                    {
                        yield return formatCsvNumber(p.X, useCultureInvariantNumbers) + delimiter.ToString() + formatCsvNumber(p.Y, useCultureInvariantNumbers);
                    }
                }
            }

            // Half width lines

            {
                // The right half-width line comes first (negative offset), then the left, the same
                // order as in GetShapes.
                Utility.OffsetLine(centerLineStart, centerLineEnd, -SwathWidth / 2, angle + 90, out Point p1lhh, out Point p2lhh);
                {
                    var p1 = p1lhh;
                    var p2 = p2lhh;

                    switch (csvExportMode)
                    {
                        case CsvExportMode.Utm:
                            break;
                        case CsvExportMode.LatLon:
                            Utility.ProjectLine(p1, p2, _utmZoneNs, out p1, out p2);
                            break;
                        default:
                            throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                    }

                    foreach (Point p in new Point[] { p1, p2 })
                    {
                        yield return formatCsvNumber(p.X, useCultureInvariantNumbers) + delimiter.ToString() + formatCsvNumber(p.Y, useCultureInvariantNumbers);
                    }
                }

                Utility.OffsetLine(centerLineStart, centerLineEnd, SwathWidth / 2, angle + 90, out Point p1rhh, out Point p2rhh);
                {
                    var p1 = p1rhh;
                    var p2 = p2rhh;

                    switch (csvExportMode)
                    {
                        case CsvExportMode.Utm:
                            break;
                        case CsvExportMode.LatLon:
                            Utility.ProjectLine(p1, p2, _utmZoneNs, out p1, out p2);
                            break;
                        default:
                            throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode.ToString());
                    }

                    foreach (Point p in new Point[] { p1, p2 })
                    {
                        yield return formatCsvNumber(p.X, useCultureInvariantNumbers) + delimiter.ToString() + formatCsvNumber(p.Y, useCultureInvariantNumbers);
                    }
                }
            }
        }

        /// <summary>
        /// Invariant culture always uses '.' as the decimal separator. Otherwise the current
        /// culture decides, which in some cultures gives values such as "12,5".
        /// </summary>
        private static string formatCsvNumber(double value, bool useCultureInvariantNumbers)
        {
            return useCultureInvariantNumbers ? value.ToString(CultureInfo.InvariantCulture) : value.ToString();
        }

        /// <summary>
        /// Returns UTM endpoint pairs: the centre line first, then right guide lines from nearest
        /// to farthest, then left ones. The half-width lines and the A–B segment are not included.
        /// The list feeds GetPolylines and ExportAsLinework.
        /// </summary>
        public List<Point[]> GetLines()
        {
            List<Point[]> output = new List<Point[]>();

            Point centerA = Utility.GetCenter(PointAUtm, PointBUtm);

            double angle = 90 - Heading;

            Point centerLineStart = Utility.RotatePointDeg(centerA, AreaLengthA, angle + 180);
            Point centerLineEnd = Utility.RotatePointDeg(centerA, AreaLengthB, angle);

            // Line: Center line

            Point[] center = new Point[2] { centerLineStart, centerLineEnd };
            output.Add(center);
            int lineCount = 0;

            int stripCount = (int)Math.Floor(AreaWidthRight / SwathWidth);
            for (int i = 1; i <= stripCount; i++)
            {
                double distance = i * SwathWidth;
                Utility.OffsetLine(centerLineStart, centerLineEnd, -distance, angle + 90, out Point p1l, out Point p2l);

                Point[] line = new Point[2] { p1l, p2l };
                output.Add(line);
                lineCount++;
            }

            stripCount = (int)Math.Floor(AreaWidthLeft / SwathWidth);
            for (int i = 1; i <= stripCount; i++)
            {
                double distance = i * SwathWidth;
                Utility.OffsetLine(centerLineStart, centerLineEnd, distance, angle + 90, out Point p1lh, out Point p2lh);

                Point[] line = new Point[2] { p1lh, p2lh };
                output.Add(line);
                lineCount++;
            }

            return output;
        }

        #endregion

        /// <summary>
        /// Builds a frozen DrawingGroup in map (UTM) coordinates for the map view. zoomPixelRatio
        /// is the editor's pixel width, or 1 without an editor. Pen thickness and marker size are
        /// multiplied by it, and it is passed to the line and text geometry helpers, so sizes given
        /// in pixels become map units.
        /// </summary>
        public Drawing GetDrawing()
        {
            DrawingGroup visual = new DrawingGroup();

            OverlayEditor editor = Editor as OverlayEditor;

            double zoomPixelRatio = editor is null ? 1 : editor.GetPixelWidth();
            double pointSize = DEFAULT_POINT_AB_SIZE * zoomPixelRatio;

            Point centerA = Utility.GetCenter(PointAUtm, PointBUtm);

            double angle = 90 - Heading;

            Point p1r = Utility.RotatePointDeg(centerA, AreaLengthA, angle + 180);
            Point p2r = Utility.RotatePointDeg(centerA, AreaLengthB, angle);

            // Both half-width lines share one dashed pen at three quarters of the scaled
            // thickness.
            Utility.OffsetLine(p1r, p2r, -SwathWidth / 2, angle + 90, out Point p1lhh, out Point p2lhh);
            Geometry sictg1 = LineOverlay.CreateLineGeometry(p1lhh, p2lhh, zoomPixelRatio);
            GeometryDrawing sict1 = new GeometryDrawing() { Geometry = sictg1 };
            // Scaled thickness used by both pens.
            double sestThickness = LineThickness * zoomPixelRatio;
            Pen pen1 = new Pen(LineBrush, sestThickness * 0.75) { DashStyle = DashStyles.Dash };
            sict1.Pen = pen1;
            // Once frozen, a drawing can't change, and WPF can render it without tracking changes.
            sict1.Freeze();
            visual.Children.Add(sict1);

            Utility.OffsetLine(p1r, p2r, SwathWidth / 2, angle + 90, out Point p1rhh, out Point p2rhh);
            Geometry sictg2 = LineOverlay.CreateLineGeometry(p1rhh, p2rhh, zoomPixelRatio);
            GeometryDrawing sict2 = new GeometryDrawing() { Geometry = sictg2 };
            sict2.Pen = pen1;
            sict2.Freeze();
            visual.Children.Add(sict2);

            // Line: Center line
            Geometry g1 = LineOverlay.CreateLineGeometry(p1r, p2r, zoomPixelRatio);
            GeometryDrawing ls1 = new GeometryDrawing() { Geometry = g1 };
            // The centre line and all guide lines share one solid pen at full scaled thickness.
            Pen pen2 = new Pen(LineBrush, sestThickness);
            ls1.Pen = pen2;
            ls1.Freeze();
            visual.Children.Add(ls1);

            // One text angle, computed from the line direction, is used for every label, including
            // A and B.
            double textAngle = Utility.GetTextAngle(angle);

            int lineCount = 0;

            int stripCount = (int)Math.Floor(AreaWidthRight / SwathWidth);
            for (int i = 1; i <= stripCount; i++)
            {
                double distance = i * SwathWidth;
                Utility.OffsetLine(p1r, p2r, -distance, angle + 90, out Point p1l, out Point p2l);

                Geometry g2 = LineOverlay.CreateLineGeometry(p1l, p2l, zoomPixelRatio);
                GeometryDrawing ls2 = new GeometryDrawing() { Geometry = g2 };
                ls2.Pen = pen2; 

                ls2.Freeze();
                visual.Children.Add(ls2);

                // Distance labels sit where each guide line crosses the perpendicular through the
                // A–B midpoint, at size 10.
                Geometry lg3 = LineOverlay.CreateTextGeometry(FormatSwathDistance(distance, -i), Utility.OffsetPoint(centerA, -distance, angle + 90), 10, textAngle, zoomPixelRatio);
                GeometryDrawing ls5 = new GeometryDrawing() { Geometry = lg3, Brush = Brushes.Black };

                ls5.Freeze();
                visual.Children.Add(ls5);

                lineCount++;
            }


            stripCount = (int)Math.Floor(AreaWidthLeft / SwathWidth);
            for (int i = 1; i <= stripCount; i++)
            {
                double distance = i * SwathWidth;
                Utility.OffsetLine(p1r, p2r, distance, angle + 90, out Point p1lh, out Point p2lh);

                Geometry g2 = LineOverlay.CreateLineGeometry(p1lh, p2lh, zoomPixelRatio);
                GeometryDrawing ls2 = new GeometryDrawing() { Geometry = g2 };
                ls2.Pen = pen2;
  
                ls2.Freeze();
                visual.Children.Add(ls2);

                Geometry lg3 = LineOverlay.CreateTextGeometry(FormatSwathDistance(distance, i), Utility.OffsetPoint(centerA, distance, angle + 90), 10, textAngle, zoomPixelRatio);
                GeometryDrawing ls5 = new GeometryDrawing() { Geometry = lg3, Brush = Brushes.Black };

                ls5.Freeze();
                visual.Children.Add(ls5);

                lineCount++;
            }

            // Points: A and B

            {

                // Labels are added before the circles, so the circles are drawn over them where
                // they overlap.
                Geometry lg3 = LineOverlay.CreateTextGeometry("A", PointAUtm, 14, textAngle, zoomPixelRatio);
                GeometryDrawing ls5 = new GeometryDrawing() { Geometry = lg3, Brush = Brushes.Black };

                ls5.Freeze();
                visual.Children.Add(ls5);

                Geometry g = LineOverlay.CreateTextGeometry("B", PointBUtm, 14, textAngle, zoomPixelRatio);
                ls5 = new GeometryDrawing() { Geometry = g };
                ls5.Brush = Brushes.Black;
                ls5.Freeze();
                visual.Children.Add(ls5);

                // Circles are pointSize map units across and centred on A and B. A pixel width of
                // 0.5 m gives 8 × 0.5 = 4 m.
                EllipseGeometry geoA = new EllipseGeometry(new Rect(PointAUtm.X - pointSize / 2, PointAUtm.Y - pointSize / 2, pointSize, pointSize));
                GeometryDrawing eA = new GeometryDrawing() { Geometry = geoA };
                eA.Pen = new Pen(Brushes.Black, 1);
                eA.Brush = Brushes.LightBlue;
                eA.Freeze();
                visual.Children.Add(eA);

                EllipseGeometry geoB = new EllipseGeometry(new Rect(PointBUtm.X - pointSize / 2, PointBUtm.Y - pointSize / 2, pointSize, pointSize));
                GeometryDrawing eB = new GeometryDrawing() { Geometry = geoB };
                eB.Pen = new Pen(Brushes.Black, 1);
                eB.Brush = Brushes.LightBlue;
                eB.Freeze();
                visual.Children.Add(eB);
            }

            // The group is frozen last, after all children are in place, because a frozen group
            // can't take more children.
            visual.Freeze();

            return visual;
        }

        /// <summary>
        /// Flattens GetLines into one point list plus the start index of each line. Three two-point
        /// lines give six points and the indices 0, 2 and 4. lineIndices is left null when there
        /// are no lines.
        /// </summary>
        public List<Point> GetPolylines(out List<int> lineIndices)
        {
            lineIndices = null;

            List<Point[]> lines = this.GetLines();
            if (lines == null || lines.Count == 0)
                return null;

            lineIndices = new List<int>(lines.Count);
            List<Point> points = new List<Point>();

            int lastIndex = 0;

            for (int i = 0; i < lines.Count; i++)
            {
                // Each index is recorded before the line's points are appended, so it points at
                // that line's first point.
                lineIndices.Add(lastIndex);

                Point[] line = lines[i];
                points.AddRange(line);
                lastIndex += line.Length;
            }

            return points;
        }


        public override string TypeAndName
        {
            get
            {
                // Adds the display name in quotes when one is set, and gives the bare type text
                // otherwise.
                if (!string.IsNullOrEmpty(this.DisplayName))
                {
                    return $"AB lines guide \"{this.DisplayName}\"";
                }
                else
                {
                    return "AB lines guide";
                }
            }
        }
    }
}
