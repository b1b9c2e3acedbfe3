/*
 * Holds the settings and results for turning a source polyline into elevation markers, serialized
 * as a layer and bound to the marker window. Setters raise property changes, and the editor reruns
 * its marker calculation when spacing, spacing type, label type or direction changes. SourceLayer
 * supplies the lines and SelectedSurfaces supply the elevations. ResultPointOverlay and
 * ShowNoMarkWarningMessage carry outcome state back to the window.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using GradeDesignProjectVariables;

namespace ControlPolylineToMarkers
{
    /// <summary>
    /// Chooses each marker's text in the editor. Measurement shows the marker's Z converted to the
    /// chosen length unit, Count shows its 1-based position within its own line, and None leaves it
    /// empty.
    /// </summary>
    public enum MarkerLabelTypes
    {
        Measurement,
        Count,
        None
    }

    public class PolylineToMarkersData : LayerVariables
    {
        public const string MAPPER_ID_PREFIX = "PolylineToMarkersOverlay";

        private ProjectVariables _projVars;
        private LayerVariables _sourceLayer;
        /// <summary>
        /// Passed as the height step to the vertical marker calculation when SpacingType is
        /// Vertical.
        /// </summary>
        private double _markerVerticalSpacing = 0.100;
        /// <summary>
        /// Distance between markers along the line when SpacingType is Horizontal; the editor
        /// raises values below 1 to 1.
        /// </summary>
        private double _markerHorizontalSpacing = 100;
        private OrientationTypes _spacingType = OrientationTypes.Vertical;
        private MarkerLabelTypes _labelType = MarkerLabelTypes.Count;

        private bool _reverseStartEnd;
        private List<ElevationLayerVariables> _selectedSurfaces;
        private PointOverlay _resultPointOverlay;
        private bool _showNoMarkWarningMessage;

        private int _utmZone = 0;
        private string _utmZoneNs = "S";
        private string _mapperId = null;

        public PolylineToMarkersData() : base()
        {
            OverlayEditor.InitializeProperties(this, "PolygonWidth");
        }

        public ProjectVariables ProjVars
        {
            get => _projVars;
            set
            {
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged(nameof(ProjVars));
                }
            }
        }

        public LayerVariables SourceLayer
        {
            get => _sourceLayer;
            set
            {
                if (_sourceLayer != value)
                {
                    _sourceLayer = value;
                    OnPropertyChanged(nameof(SourceLayer));
                }
            }
        }

        public PolylineOverlay SourcePolyline
        {
            // Null whenever the source layer is not a PolylineOverlay.
            get => _sourceLayer as PolylineOverlay;
        }

        public double MarkerVerticalSpacing
        {
            get => _markerVerticalSpacing;
            set
            {
                if (_markerVerticalSpacing != value)
                {
                    _markerVerticalSpacing = value;
                    OnPropertyChanged(nameof(MarkerVerticalSpacing));
                }
            }
        }

        public double MarkerHorizontalSpacing
        {
            get => _markerHorizontalSpacing;
            set
            {
                if (_markerHorizontalSpacing != value)
                {
                    _markerHorizontalSpacing = value;
                    OnPropertyChanged(nameof(MarkerHorizontalSpacing));
                }
            }
        }

        public OrientationTypes SpacingType
        {
            get => _spacingType;
            set
            {
                if (_spacingType != value)
                {
                    _spacingType = value;
                    OnPropertyChanged(nameof(SpacingType));
                }
            }
        }
        public MarkerLabelTypes LabelType
        {
            get => _labelType;
            set
            {
                if (_labelType != value)
                {
                    _labelType = value;
                    OnPropertyChanged(nameof(LabelType));
                }
            }
        }

        public bool ReverseStartEnd
        {
            get => _reverseStartEnd;
            set
            {
                // No equality check here, unlike most setters in this class, so assigning the same
                // value still raises a change and makes the editor recompute.
                _reverseStartEnd = value;
                OnPropertyChanged(nameof(ReverseStartEnd));
            }
        }

        /// <summary>
        /// Order matters: for each marker the editor takes the elevation from the first surface in
        /// this list that returns a value other than its grid's NullValue.
        /// </summary>
        public List<ElevationLayerVariables> SelectedSurfaces
        {
            get => _selectedSurfaces;
            set
            {
                if (_selectedSurfaces != value)
                {
                    _selectedSurfaces = value;
                    OnPropertyChanged(nameof(SelectedSurfaces));
                }
            }
        }

        public PointOverlay ResultPointOverlay
        {
            get => _resultPointOverlay;
            set
            {
                _resultPointOverlay = value;
                OnPropertyChanged(nameof(ResultPointOverlay));
            }
        }

        /// <summary>
        /// Not serialized. The editor sets it true only when vertical spacing produced no markers,
        /// and resets it to false on each completed run that had lines.
        /// </summary>
        [XmlIgnore]
        public bool ShowNoMarkWarningMessage
        {
            get => _showNoMarkWarningMessage;
            set
            {
                _showNoMarkWarningMessage = value;
                OnPropertyChanged(nameof(ShowNoMarkWarningMessage));
            }
        }

        public int UtmZone { get => _utmZone; set { _utmZone = value; OnPropertyChanged(nameof(UtmZone)); } }

        public string UtmNs { get => _utmZoneNs; set { _utmZoneNs = value; OnPropertyChanged(nameof(UtmNs)); } }

        /// <summary>
        /// Excluded from XML, so after loading the cached value is empty and is rebuilt from the
        /// loaded Id on first read.
        /// </summary>
        [XmlIgnore]
        override public string MapperId
        {
            get
            {
                // Built once on first read from the prefix and Id, so an Id that prints as 7 gives
                // PolylineToMarkersOverlay7. The value is then cached, and a later change of Id
                // does not alter it unless the setter replaces it.
                if (_mapperId == null)
                {
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                }
                return _mapperId;
            }
            set => _mapperId = value;
        }

        override protected BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

    }
}
