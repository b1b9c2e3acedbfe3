/*
 * Holds the settings and results of the depression-breach overlay, and raises a change
 * notification when most properties are set. Setting ProjVars notifies ActiveSurfaces and picks
 * SurfaceLayer again from the project's active real elevation layers, preferring a selected one.
 * DepressionsBreachEditor reads SurfaceLayer, TemporaryOpacity and the altitude bounds, and writes
 * ResultRasterStore and CanApply around its background run. MapperId is the fixed prefix followed
 * by Id's text, built on first read.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using Mapper.HelperCode;
using CommonLib.HelperCode;
using Mapper;
using GradeDesignProjectVariables;
using System.Collections.Generic;
using System.Linq;
using ControlOverlays;
using ControlLayerManagement.Models;
using MapLib;
using System.Xml.Serialization;
using CommonLib;
using NGettext.Wpf;

namespace ControlDepressionsBreach
{
    /// <summary>
    /// Settings and result of the depression-breach overlay. Fields marked XmlIgnore are runtime
    /// state only and are not serialized.
    /// </summary>
    public class DepressionsBreachData : LayerVariables
    {
        /// <summary>
        /// MapperId is built by appending Id's text to this prefix.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "DepressionsBreachOverlay";

        #region Fields

        /// <summary>
        /// Assign this through ProjVars, because that setter is what picks SurfaceLayer again.
        /// </summary>
        private ProjectVariables _projVars;
        private ElevationLayerVariables _surfaceLayer;
        private double _expandBy;
        private bool _outputNewSurface = true;
        private bool _outputBreachPaths;
        /// <summary>
        /// Starts at 10, but the editor initialises it again, along with OutputNewSurface and
        /// OutputBreachPaths, each time it creates its control window.
        /// </summary>
        private double _minimumBreachPathLength = 10;
        /// <summary>
        /// This is a percentage from 0 to 100. The editor divides it by 100 to get the map layer
        /// opacity.
        /// </summary>
        private double _temporaryOpacity = 100;
        /// <summary>
        /// The editor's worker writes this after breaching. Changing the surface, or starting
        /// Calculate, sets it back to null.
        /// </summary>
        private RasterStore _resultRasterStore;
        /// <summary>
        /// The editor sets this false when a run starts and true when the run completes, unless the
        /// editor is closing.
        /// </summary>
        private bool _canApply = true;
        /// <summary>
        /// Sentinel values that mean "not set". The editor replaces them with the result's Z
        /// statistics the first time it runs.
        /// </summary>
        private double _altitudeMin = double.MaxValue;
        private double _altitudeMax = double.MinValue;
        /// <summary>
        /// The setters for the zone and the letter notify on every assignment, with no check for
        /// equality.
        /// </summary>
        private int _utmZone;
        private string _utmZoneNs = "S";

        /// <summary>
        /// Stays null until MapperId is first read or set.
        /// </summary>
        private string _mapperId;

        #endregion

        #region Constructors

        public DepressionsBreachData() : base()
        {
            // These three are initialised once for each data object. The editor's
            // CreateControlWindow initialises three others each time a window opens.
            OverlayEditor.InitializeProperties(this, "ExpandBy", "OutputNewSurface", "TemporaryOpacity");
        }

        #endregion

        #region Methods

        public ProjectVariables ProjVars
        {
            get
            {
                return _projVars;
            }
            set
            {
                // Assigning the same project again does nothing, so SurfaceLayer is not picked
                // again.
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged("ProjVars");
                    // ActiveSurfaces has no field behind it, so it is notified by hand: its getter
                    // rebuilds from ProjVars.
                    OnPropertyChanged(nameof(ActiveSurfaces));
                    // Changing the project re-picks the surface: the selected active one,
                    // otherwise the first. If there is none, this becomes null and Update then
                    // does nothing.
                    SurfaceLayer = GetSelectedOrFirstActiveSurface(ActiveSurfaces);
                }
            }
        }

        /// <summary>
        /// Returns a new list on every read and throws while ProjVars is null.
        /// </summary>
        public List<ElevationLayerVariables> ActiveSurfaces
        {
            get
            {
                return GetActiveRealSurfaces();
            }
        }

        public ElevationLayerVariables SurfaceLayer
        {
            get
            {
                return _surfaceLayer;
            }
            set
            {
                // Only a different object counts as a change. When one is assigned, the editor
                // clears ResultRasterStore and deletes the temporary raster layer.
                if (!object.ReferenceEquals(_surfaceLayer, value))
                {
                    _surfaceLayer = value;
                    OnPropertyChanged("SurfaceLayer");
                }
            }
        }

        public double ExpandBy
        {
            get
            {
                return _expandBy;
            }
            set
            {
                // Compares exact doubles, so any difference, however small, raises a notification.
                if (_expandBy != value)
                {
                    _expandBy = value;
                    OnPropertyChanged("ExpandBy");
                }
            }
        }

        public bool OutputNewSurface
        {
            get
            {
                return _outputNewSurface;
            }
            set
            {
                if (_outputNewSurface != value)
                {
                    _outputNewSurface = value;
                    OnPropertyChanged("OutputNewSurface");
                }
            }
        }

        public bool OutputBreachPaths
        {
            get
            {
                return _outputBreachPaths;
            }
            set
            {
                if (_outputBreachPaths != value)
                {
                    _outputBreachPaths = value;
                    OnPropertyChanged("OutputBreachPaths");
                }
            }
        }

        public double MinimumBreachPathLength
        {
            get
            {
                return _minimumBreachPathLength;
            }
            set
            {
                if (_minimumBreachPathLength != value)
                {
                    _minimumBreachPathLength = value;
                    OnPropertyChanged("MinimumBreachPathLength");
                }
            }
        }

        /// <summary>
        /// The editor pushes each change straight to the shown layer as TemporaryOpacity / 100, so
        /// 50 gives opacity 0.5.
        /// </summary>
        public double TemporaryOpacity
        {
            get
            {
                return _temporaryOpacity;
            }
            set
            {
                if (_temporaryOpacity != value)
                {
                    _temporaryOpacity = value;
                    OnPropertyChanged("TemporaryOpacity");
                }
            }
        }

        public RasterStore ResultRasterStore
        {
            get
            {
                return _resultRasterStore;
            }
            set
            {
                // Notifies even when the same store is assigned again.
                _resultRasterStore = value;
                OnPropertyChanged("ResultRasterStore");
            }
        }

        /// <summary>
        /// Runtime-only: the editor keeps Apply disabled while its worker runs.
        /// </summary>
        [XmlIgnore]
        public bool CanApply
        {
            get
            {
                return _canApply;
            }
            set
            {
                if (_canApply != value)
                {
                    _canApply = value;
                    OnPropertyChanged("CanApply");
                }
            }
        }

        [XmlIgnore]
        public double AltitudeMin
        {
            // The editor reads this and widens it with the result's minimum for colouring. For
            // example, a stored 12 and a result minimum of 9 colour from 9, but this value stays
            // 12.
            get
            {
                return _altitudeMin;
            }
            set
            {
                if (_altitudeMin != value)
                {
                    _altitudeMin = value;
                    OnPropertyChanged("AltitudeMin");
                }
            }
        }

        [XmlIgnore]
        public double AltitudeMax
        {
            get
            {
                return _altitudeMax;
            }
            set
            {
                if (_altitudeMax != value)
                {
                    _altitudeMax = value;
                    OnPropertyChanged("AltitudeMax");
                }
            }
        }

        public int UtmZone
        {
            get
            {
                return _utmZone;
            }
            set
            {
                _utmZone = value;
                OnPropertyChanged("UtmZone");
            }
        }

        public string UtmNs
        {
            get
            {
                return _utmZoneNs;
            }
            set
            {
                _utmZoneNs = value;
                OnPropertyChanged("UtmNs");
            }
        }

        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                if (_mapperId == null)
                {
                    // Built lazily from Id and cached, so a later change to Id does not change an
                    // ID that has already been read. An explicit set overrides it.
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                }
                return _mapperId;
            }

            set
            {
                _mapperId = value;
            }
        }

        /// <summary>
        /// Returns no thumbnail image for this overlay.
        /// </summary>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        /// <summary>
        /// Cast throws InvalidCastException if any project elevation layer is not an
        /// ElevationLayerVariables.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // Dereferences ProjVars with no null check, so it must only be called once ProjVars is
            // set.
            return this.ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }

        /// <summary>
        /// Returns null for a null or empty list. Otherwise it returns the first selected layer in
        /// list order, falling back to the first layer.
        /// </summary>
        public ElevationLayerVariables GetSelectedOrFirstActiveSurface(List<ElevationLayerVariables> surfaces)
        {
            if (surfaces == null || surfaces.Count == 0)
            {
                return null;
            }

            // Example: for [A, B selected, C selected] the result is B. With none selected, it is
            // A.
            foreach (var layer in surfaces)
            {
                if (layer.IsSelected)
                {
                    return layer;
                }
            }

            return surfaces[0];
        }

        #endregion
    }
}
