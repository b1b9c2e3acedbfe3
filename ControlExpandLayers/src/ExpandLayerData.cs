/*
 * Holds the settings, source surface and computed raster for one expand or contract operation, as
 * a bindable object shared by the editor and its window. Setting the project variables lists the
 * project's active real elevation layers and picks the selected one, or else the first, as the
 * surface to work on. The editor reads the distance, method flags, kernel size and altitude range,
 * writes the result raster and switches CanApply off and on around a run. The window then reads
 * the result to build a new layer. The editor reacts to changes of the surface and opacity through
 * property-changed notifications.
 */
using System.Collections.Generic;
using System.Linq;
using CommonLib;
using ControlLayerManagement.Models;
using System.Windows.Media.Imaging;
using MapLib;
using System.Xml.Serialization;
using CommonLib.HelperCode;

namespace ControlExpandLayers
{
    /// <summary>
    /// Derives from LayerVariables, so the editor reaches it as its Layer and the window gets it as
    /// its DataContext.
    /// </summary>
    public class ExpandLayerData : LayerVariables
    {
        #region Fields

        /// <summary>
        /// MapperId is built from this prefix plus the layer Id, for example Id 7 gives
        /// "ExpandLayerOverlay7".
        /// </summary>
        public const string MAPPER_ID_PREFIX = "ExpandLayerOverlay";

        GradeDesignProjectVariables.ProjectVariables _projVars;

        ElevationLayerVariables _surfaceLayer;
        double _expandBy;
        bool _outputNewSurface = true;

        /// <summary>
        /// In every Cache attribute here, the argument is the same value the backing field starts
        /// with.
        /// </summary>
        [Cache(true)]
        public bool UseNaturalMethod { get => _useNaturalMethod; set => setValue(ref _useNaturalMethod, value); }
        bool _useNaturalMethod = true;

        /// <summary>
        /// The editor checks UseNaturalMethod first, then UseTrendMethod, and falls back to
        /// nearest-edge filling when both are false, so if both are true the natural method wins.
        /// </summary>
        [Cache(false)]
        public bool UseTrendMethod { get => _useTrendMethod; set => setValue(ref _useTrendMethod, value); }
        bool _useTrendMethod;

        /// <summary>
        /// Given in map units: the editor divides it by the cell width and uses at least 1 cell, so
        /// 30 with 10-unit cells gives a 3-cell kernel.
        /// </summary>
        [Cache(30)]
        public double KernelSize { get => _kernelSize; set => setValue(ref _kernelSize, value); }
        double _kernelSize = 30;

        double _temporaryOpacity = 100;
        RasterStoreFast _resultRasterStore;
        bool _canApply = true;
        /// <summary>
        /// MaxValue and MinValue mark an unset range; while they stay at these values the editor
        /// colours the result from the raster's own minimum and maximum.
        /// </summary>
        double _altitudeMin = double.MaxValue;
        double _altitudeMax = double.MinValue;
        int _utmZone;
        private string _utmZoneNs = "S";
        private string _mapperId;
        #endregion

        public ExpandLayerData()
        {
            ControlOverlays.OverlayEditor.InitializeProperties(this,
                                                           "ExpandBy",
                                                           "OutputNewSurface",
                                                           "TemporaryOpacity"
                                                           );
        }

        #region Properties

        public GradeDesignProjectVariables.ProjectVariables ProjVars
        {
            get
            {
                return _projVars;
            }
            set
            {
                if (_projVars != value)
                {
                    _projVars = value;
                    // ActiveSurfaces is announced before SurfaceLayer is reassigned, so bindings
                    // see the new list before the new selection.
                    OnPropertyChanged("ProjVars");
                    // dependent properties
                    OnPropertyChanged("ActiveSurfaces");
                    // Assigning a different surface raises SurfaceLayer, which makes the editor
                    // cancel any running job and drop the previous result.
                    SurfaceLayer = GetSelectedOrFirstActiveSurface(ActiveSurfaces);
                }
            }
        }

        public List<ElevationLayerVariables> ActiveSurfaces
        {
            get
            {
                // Builds a fresh list on every read and needs ProjVars to be set.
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
                // Compared by reference, so only assigning another object raises the change that
                // resets the editor's result.
                if (_surfaceLayer != value)
                {
                    _surfaceLayer = value;
                    OnPropertyChanged("SurfaceLayer");
                }
            }
        }

        /// <summary>
        /// The sign chooses the operation: a positive value expands the surface and a negative one
        /// contracts it. The editor snaps it to whole cells, rounding up, so 25 with 10-unit cells
        /// gives 30 and -25 gives -20.
        /// </summary>
        [Cache(0)]
        public double ExpandBy
        {
            get
            {
                return _expandBy;
            }
            set
            {
                if (_expandBy != value)
                {
                    _expandBy = value;
                    OnPropertyChanged("ExpandBy");
                }
            }
        }

        [Cache(true)]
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

        [Cache(100)]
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

        /// <summary>
        /// Unlike the other setters this raises a change even when the same value is assigned
        /// again.
        /// </summary>
        public RasterStoreFast ResultRasterStore
        {
            get
            {
                return _resultRasterStore;
            }
            set
            {
                _resultRasterStore = value;
                OnPropertyChanged("ResultRasterStore");
            }
        }

        /// <summary>
        /// Turned off by the editor when a calculation starts and back on when it ends, unless the
        /// window is closing.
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

        [XmlIgnore()]
        public double AltitudeMin
        {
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

        [XmlIgnore()]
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

        [XmlIgnore()]
        public override string MapperId
        {
            get
            {
                // Built once on first read from the Id at that moment; a value assigned through
                // the setter takes its place.
                if (_mapperId == null)
                    _mapperId = MAPPER_ID_PREFIX + Id;

                return _mapperId;
            }
            set
            {
                _mapperId = value;
            }
        }
        #endregion

        /// <summary>
        /// No thumbnail is produced for this layer type.
        /// </summary>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(l => l.IsActiveRealSurface).ToList();
        }

        public ElevationLayerVariables GetSelectedOrFirstActiveSurface(List<ElevationLayerVariables> surfaces)
        {
            // A null or empty list gives no surface, which makes the editor's Update return
            // without doing anything.
            if (surfaces == null || surfaces.Count == 0) return null;
            foreach (ElevationLayerVariables layer in surfaces)
            {
                // The first selected layer in list order wins; if none is selected, the first
                // layer is used.
                if (layer.IsSelected) return layer;
            }

            return surfaces[0];
        }
    }
}
