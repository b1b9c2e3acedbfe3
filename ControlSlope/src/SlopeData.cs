using ControlLayerManagement.Models;
using ControlOverlays;
using GradeDesignProjectVariables;
using Mapper;
using MapLib;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Xceed.Wpf.Toolkit;
using System.Xml.Serialization;



namespace ControlSlope
{
    /// <summary>
    /// Data for slope overlay.
    /// </summary>
    public class SlopeData : LayerVariables
    {
        public const string MAPPER_ID_PREFIX = "SlopeOverlay";

        private ProjectVariables _projVars;
        private RasterStore _resultRasterStore = null;
        private WriteableBitmap _resultBitmap;

        #region Constructors

        public SlopeData()
        {
            // Registers these three properties with the overlay editor base so that it tracks
            // them; other properties here are not passed to it.
            OverlayEditor.InitializeProperties(this, new string[] { nameof(OutputSurfaceLayer), nameof(PreprocessingSmoothingSteps), nameof(Opacity) });
        }

        #endregion


        #region Layer Variables

        /// <summary>
        /// Project variables. Source of the elevation layers.
        /// </summary>
        public ProjectVariables ProjVars
        {
            get { return _projVars; }
            set
            {
                if (_projVars != value)
                {
                    _projVars = value;
                    OnPropertyChanged(nameof(ProjVars));
                }
            }
        }

        /// <summary>
        /// Number of smoothing passes run before slope is computed. Zero skips smoothing, and the
        /// window slider limits it to 0..20.
        /// </summary>
        private int _preprocessingSmoothingSteps = 5;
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

        private bool _outputSurfaceLayer = true;
        public bool OutputSurfaceLayer
        {
            get { return _outputSurfaceLayer; }
            set { _outputSurfaceLayer = value; OnPropertyChanged(nameof(OutputSurfaceLayer)); }
        }

        public RasterStore ResultRasterStore
        {
            get { return _resultRasterStore; }
            set { _resultRasterStore = value; OnPropertyChanged(nameof(ResultRasterStore)); }
        }

        public WriteableBitmap ResultBitmap
        {
            get { return _resultBitmap; }
            set { _resultBitmap = value; OnPropertyChanged(nameof(ResultBitmap)); }
        }

        /// <summary>
        /// Defaults are zone 0 with hemisphere "S"; nothing in this class derives them from the
        /// source surfaces.
        /// </summary>
        private int _utmZone = 0;
        public int UtmZone
        {
            get { return _utmZone; }
            set
            {
                _utmZone = value;
                OnPropertyChanged(nameof(UtmZone));
            }
        }

        private string _utmZoneNs = "S";
        public string UtmNs
        {
            get { return _utmZoneNs; }
            set
            {
                _utmZoneNs = value;
                OnPropertyChanged(nameof(UtmNs));
            }
        }

        /// <summary>
        /// Built lazily from the prefix and Id, so "SlopeOverlay" plus an Id of 7 gives
        /// "SlopeOverlay7". Once built or set, it is kept even if Id changes later.
        /// </summary>
        private string _mapperId = null;
        [XmlIgnore]
        public override string MapperId
        { get { if (_mapperId == null) _mapperId = MAPPER_ID_PREFIX + Id.ToString(); return _mapperId; } set { _mapperId = value; } }

        /// <summary>
        /// The minimum of the two values, minth and maxth. Same for maximum.
        /// </summary>
        private double _diffMinimum = double.MinValue;
        public double DiffMinimum
        {
            get { return _diffMinimum; }
            set
            {
                if (_diffMinimum != value)
                {
                    _diffMinimum = value;

                    // When the minimum changes, we want the current "minth" value to remain
                    // in view in the slider range, and to clip the values smaller than it.
                    // So first test if the "minth" is less than the new minimum, and if so
                    // move the "minth" value up to the minimum.
                    if (DiffLowerValue < _diffMinimum)
                        DiffLowerValue = _diffMinimum;

                    OnPropertyChanged(nameof(DiffMinimum));
                }
            }
        }
        /// <summary>
        /// Lower clip threshold for the slope range. Raising DiffMinimum pushes it up so that it
        /// never sits below the minimum.
        /// </summary>
        private double _diffLowerValue = double.MinValue;
        public double DiffLowerValue
        {
            get { return _diffLowerValue; }
            set
            {
                if (_diffLowerValue != value)
                {
                    _diffLowerValue = value;
                    OnPropertyChanged(nameof(DiffLowerValue));
                }
            }
        }
        /// <summary>
        /// Upper clip threshold for the slope range. Lowering DiffMaximum pulls it down so that it
        /// never sits above the maximum.
        /// </summary>
        private double _diffHigherValue = double.MaxValue;
        public double DiffHigherValue
        {
            get { return _diffHigherValue; }
            set
            {
                if (_diffHigherValue != value)
                {
                    _diffHigherValue = value;
                    OnPropertyChanged(nameof(DiffHigherValue));
                }
            }
        }
        private double _diffMaximum = double.MaxValue;
        public double DiffMaximum
        {
            get { return _diffMaximum; }
            set
            {
                if (_diffMaximum != value)
                {
                    _diffMaximum = value;

                    // When the maximum changes, we want the current "maxth" value to remain
                    // in view in the slider range, and to clip the values higher than it.
                    // So first test if the "maxth" is grater than the new maximum, and if so
                    // move the "maxth" value down to the maximum.
                    if (DiffHigherValue > _diffMaximum)
                        DiffHigherValue = _diffMaximum;

                    OnPropertyChanged(nameof(DiffMaximum));
                }
            }
        }

        /// <summary>
        /// Chooses how slope values relative to the lower and higher thresholds are clipped. The
        /// window resets it to NoClip each time it loads.
        /// </summary>
        private RangeClipMode _currentRangeClipMode = RangeClipMode.NoClip;
        public RangeClipMode CurrentRangeClipMode
        {
            get { return _currentRangeClipMode; }
            set
            {
                if (_currentRangeClipMode != value)
                {
                    _currentRangeClipMode = value;
                    OnPropertyChanged(nameof(CurrentRangeClipMode));
                }
            }
        }

        #endregion


        #region Overrides

        /// <summary>
        /// Returns no thumbnail for this layer type.
        /// </summary>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        #endregion

        /// <summary>
        /// Returns every elevation layer flagged as an active real surface, which may be none.
        /// ProjVars must be set before this is called.
        /// </summary>
        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            return ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(
                l => l.IsActiveRealSurface).ToList();
        }

    }
}
