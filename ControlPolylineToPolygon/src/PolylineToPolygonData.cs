/*
 * Holds the settings and the result for turning a source layer's polylines into buffered polygons.
 * It stores the source layer, the band width, the end style, a selected surface, the resulting
 * PolygonOverlay and a UTM zone with its hemisphere letter. Every property setter calls
 * OnPropertyChanged, and the editor's OnLayerPropertyChanged recomputes the polygon when
 * PolygonWidth or PolygonTruncateEnds change. MapperId is built lazily from a fixed prefix plus
 * the layer Id.
 */
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlPolylineToPolygon
    {
    public class PolylineToPolygonData : LayerVariables
        {
        /// <summary>
        /// Prefix that the MapperId getter joins to Id.ToString() when no id has been assigned.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "PolylineToPolygonOverlay";
        
        private GradeDesignProjectVariables.ProjectVariables? _projVars;    // Project variables

        private LayerVariables? _sourceLayer;
        /// <summary>
        /// Full band width. The editor passes half of it to the offset, so the default of 10 gives
        /// an offset of 5 on each side of the line.
        /// </summary>
        private double _polygonWidth = 10;
        /// <summary>
        /// False gives squared ends that extend past the line endpoints (etOpenSquare). True cuts
        /// the band flat at the endpoints (etOpenButt).
        /// </summary>
        private bool _polygonTruncateEnds;
        
        private ElevationLayerVariables? _selectedSurface;
        private PolygonOverlay? _resultPolygonOverlay;
        private string _utmZoneNs = "S";
        private int _utmZone;

        private string? _mapperId;

        public PolylineToPolygonData()
            {
            OverlayEditor.InitializeProperties(this, new string[] {"PolygonWidth"});
            }

        public GradeDesignProjectVariables.ProjectVariables? ProjVars
            {
            get { return _projVars; }
            set
                {
                if (_projVars != value)
                    {
                    _projVars = value;
                    OnPropertyChanged("ProjVars");
                    }
                }
            }

        public LayerVariables? SourceLayer
            {
            get { return _sourceLayer; }
            set 
                {
                if (_sourceLayer != value)
                    {
                    _sourceLayer = value;
                    OnPropertyChanged("SourceLayer");
                    }
                }
            }

        /// <summary>
        /// Is null when no source is set or the source is not a PolylineOverlay. The editor's
        /// Update dereferences it with a null-forgiving operator, so a polyline source must be set
        /// before Update runs.
        /// </summary>
        public PolylineOverlay? SourcePolyline => _sourceLayer as ControlOverlays.Models.PolylineOverlay;

        public double PolygonWidth
            {
            get { return _polygonWidth; }
            set
                {
                // The equality check means that assigning the current width raises no event, so
                // the editor does not recompute.
                if (_polygonWidth != value)
                    {
                    _polygonWidth = value;
                    OnPropertyChanged("PolygonWidth");
                    }
                }
            }
        
        public bool PolygonTruncateEnds
            {
            get { return _polygonTruncateEnds; }
            set
                {
                if (_polygonTruncateEnds != value)
                    {
                    _polygonTruncateEnds = value;
                    OnPropertyChanged("PolygonTruncateEnds");
                    }
                }
            }
        
        public ElevationLayerVariables? SelectedSurface
            {
            get { return _selectedSurface; }
            set 
                {
                if (_selectedSurface != value)
                    {
                    _selectedSurface = value;
                    OnPropertyChanged("SelectedSurface");
                    }
                }
            }

        /// <summary>
        /// Raises the change event on every assignment, even an unchanged one. The editor sets this
        /// to null at the start of each Update and sets it again when the background run completes.
        /// </summary>
        public PolygonOverlay? ResultPolygonOverlay
            {
            get { return _resultPolygonOverlay; }
            set 
                {
                _resultPolygonOverlay = value;
                OnPropertyChanged("ResultPolygonOverlay");
                }
            }

        public int UtmZone
            {
            get { return _utmZone; }
            set
                {
                _utmZone = value;
                OnPropertyChanged("UtmZone");
                }
            }

        public string? UtmNs
            {
            get { return _utmZoneNs; }
            set
                {
                _utmZoneNs = value;
                OnPropertyChanged("UtmNs");
                }
            }

        
        /// <summary>
        /// Kept out of XML serialization, so after loading _mapperId is null and the first read
        /// rebuilds it from Id. If Id's text is 5, the result is "PolylineToPolygonOverlay5".
        /// </summary>
        [XmlIgnore]
        public override string? MapperId
            {
            get
                {
                if (_mapperId == null)
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                    
                return _mapperId;
                }

            // Assigning null makes the next read rebuild the id from the prefix and Id.
            set
                {
                _mapperId = value;
                }
            }
        
        /// <summary>
        /// Returns no thumbnail for this layer type.
        /// </summary>
        protected override BitmapSource? CreateThumbview(int width, int height)
            {
            return null;
            }
        }
    }
