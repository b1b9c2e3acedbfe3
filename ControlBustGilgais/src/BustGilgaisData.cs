/*
 * Holds the settings and results for busting gilgais as a layer object that can be saved as XML,
 * with each setter raising a property-change notification. Most setters compare the new value with
 * the stored one and call OnPropertyChanged. A few go through setValue and act on its result.
 * Assigning ProjVars rebuilds the list of active real elevation surfaces from the project and
 * picks the selected one, or else the first, as SurfaceLayer. Three slope-rate properties are
 * coupled, so setting one recomputes another. The altitude range, results flag, ratio text, mapper
 * id and project link are marked XmlIgnore and are not written to XML.
 */
using ControlLayerManagement.Models;
using GradeDesignProjectVariables;
using MapLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;

namespace ControlBustGilgais
{
    /// <summary>
    /// Serializable settings and state data layer. Stores user parameters for gilgai detection/fill
    /// (slope rate thresholds, minimum gilgai sizes, cross-section widths and grades, cut/fill ratio),
    /// computed results (height field) and display altitude range.
    /// </summary>
    public class BustGilgaisData : LayerVariables
    {
        /// <summary>
        /// MapperId joins this prefix with the layer's Id, so each instance gets its own overlay
        /// id.
        /// </summary>
        public const string MAPPER_ID_PREFIX = "BustGilgaisOverlay";
        
        // Not serialised...
        private GradeDesignProjectVariables.ProjectVariables _projVars = null;

        // Serialised:
        private ElevationLayerVariables _surfaceLayer = null;
        private bool _outputNewSurface = true;
        private MapLib.RasterStore _resultRasterStore = null;
        /// <summary>
        /// Exposed as CutFillRatio, so XML and bindings use that name rather than the field name.
        /// </summary>
        private double _compactionRatio = 1.2; //This is the gilgai bust ratio, ie between soil expansion and compaction


        private double _minimumGilgaiWidthMeters = 0.1;

        private double _minimumGilgaiAreaSqMeters = 0.1;

        private double _minimumGilgaiVolumeCuMeters = 0;

        private bool _symmetricCrossSection = true;

        /// <summary>
        /// The default BottomWidth of 4.0 equals the defaults BottomWidthLeft 2.0 plus
        /// BottomWidthRight 2.0. Nothing in this class keeps the combined values and the per-side
        /// values in step when one of them changes.
        /// </summary>
        private double _bottomWidth = 4.0; //both sides of center
        private double _bottomWidthLeft = 2.0;  //left side of center
        private double _bottomWidthRight = 2.0; //right side of center
        private double _bottomGrade = 2.0; //percent from bottom center to left or right side
        private double _bottomGradeLeft = 2.0; 
        private double _bottomGradeRight = 2.0;
        private double _batterGrade = 10.0; //percent from daylight edge to finish surface bottom outer edge
        private double _batterGradeLeft = 10.0; //percent from daylight edge to finish surface bottom outer edge
        private double _batterGradeRight = 10.0; //percent from daylight edge to finish surface bottom outer edge

        //Minimum drainage slope... next higher or lower upslope/downslope sections
        private double _minDrainSlopePercent = 0.005; // 0.005 = 0.5%

        /// <summary>
        /// Slope rate of change going from downslope to upslope (upper) and upslope to downslope.
        /// </summary>
        //Slope upper is steepness in going from downslope to upslope or upslope to downslope. The ideal is zero.
        private double _slopeRateUpperChangePerCent = 0.5; //0 <=> 10000 %/m

        //Distance (meters) over which the switching between up/down slope segments takes place.
        private double _slopeRateUpperDistanceMeters = 1.0; // 0.25 to 1000. Steepened distance in meters, about the switching point.

        /// <summary>
        /// Only recomputed when SlopeRateUpperChangePerCent or SlopeRateUpperDistanceMeters
        /// changes, so this starting value holds until one of them is set.
        /// </summary>
        private double _slopeRateUpperDeflection = 0.0075; 

        /// <summary>
        /// The range starts inverted, with min at Double.MaxValue and max at Double.MinValue (the
        /// most negative double), so until both are assigned, min is greater than max.
        /// </summary>
        private double _altitudeMin = Double.MaxValue;
        private double _altitudeMax = Double.MinValue;

        //--------------------- Serialised --------------------------

        /// <summary>
        /// Required by XML serqializer.
        /// </summary>
        public BustGilgaisData() { }

        /// <summary>
        /// Built fresh from ProjVars on every read. Later changes to the project's layers only
        /// appear when it is read again, for example after the ActiveSurfaces notification that the
        /// ProjVars setter raises.
        /// </summary>
        public List<ElevationLayerVariables> ActiveSurfaces => GetActiveRealSurfaces();

        [XmlIgnore]
        public ProjectVariables ProjVars { 
            get => _projVars;
            set { 
                if (_projVars != value)
                { 
                    _projVars = value; 
                    OnPropertyChanged("ProjVars");
                    // Both notifications are raised before SurfaceLayer is reassigned, so
                    // listeners see the new project before the surface selection changes.
                    OnPropertyChanged("ActiveSurfaces");
                    // Any earlier SurfaceLayer choice is replaced whenever the project changes. It
                    // becomes null when ProjVars is null or has no active real surfaces.
                    this.SurfaceLayer = GetSelectedOrFirstActiveSurface(this.ActiveSurfaces);
                }
            }
        }

        public ElevationLayerVariables SurfaceLayer
        {
            get => _surfaceLayer;
            set { 
                if (this._surfaceLayer != value)
                { 
                    this._surfaceLayer = value;
                    OnPropertyChanged("SurfaceLayer");
                }
            }
        }

        public bool OutputNewSurface
        {
            get => _outputNewSurface;
            set
            {
                if (this._outputNewSurface != value)
                {
                    this._outputNewSurface = value;
                    OnPropertyChanged("OutputNewSurface");
                }
            }
        }

        //Height field, same as the computed layer but not a color display layer overridden
        //by the input elevation layer.
        public MapLib.RasterStore ResultRasterStore { 
            // There is no equality check, so every assignment raises ResultRasterStore, even when
            // the same store is assigned again.
            get => _resultRasterStore; 
            set
            {
                this._resultRasterStore = value;
                OnPropertyChanged("ResultRasterStore");
            }
        }

        public double CutFillRatio
        { 
            get => this._compactionRatio;
            set { 
                if (this._compactionRatio != value)
                {
                    this._compactionRatio = value;
                    OnPropertyChanged("CutFillRatio");
                }
            }
        }

        public double MinimumGilgaiWidthMeters { 
            get => this._minimumGilgaiWidthMeters;
            set
            {
                if (this._minimumGilgaiWidthMeters != value)
                {
                    this._minimumGilgaiWidthMeters = value;
                    OnPropertyChanged("MinimumGilgaiWidthMeters");
                }
            }
        }

        public double MinimumGilgaiAreaSqMeters { 
            get => this._minimumGilgaiAreaSqMeters;
            set
            {
                if (this._minimumGilgaiAreaSqMeters != value)
                {
                    this._minimumGilgaiAreaSqMeters = value;
                    OnPropertyChanged("MinimumGilgaiAreaSqMeters");
                }
            }
        }

        public double MinimumGilgaiVolumeCuMeters
        {
            get => this._minimumGilgaiVolumeCuMeters;
            set
            {
                if (this._minimumGilgaiVolumeCuMeters != value)
                {
                    this._minimumGilgaiVolumeCuMeters = value;
                    OnPropertyChanged("MinimumGilgaiVolumeCuMeters");
                }
            }
        }

        public bool SymmetricCrossSection { 
            get => this._symmetricCrossSection;
            set
            {
                if (this._symmetricCrossSection != value)
                {
                    this._symmetricCrossSection = value;
                    OnPropertyChanged("SymmetricCrossSection");
                }
            }
        }

        public double BottomWidth
        {
            get => this._bottomWidth;
            // Unlike most neighbouring properties, this setter and BatterGrade's go through
            // setValue instead of an explicit compare and notify.
            set => setValue<double>(ref this._bottomWidth, value);
        }
        public double BottomWidthLeft { 
            get => this._bottomWidthLeft;
            set {
                if (this._bottomWidthLeft != value)
                {
                    this._bottomWidthLeft = value;
                    OnPropertyChanged("BottomWidthLeft");
                }
            }
        }
        public double BottomWidthRight { 
            get => this._bottomWidthRight;
            set
            {
                if (this._bottomWidthRight != value)
                {
                    this._bottomWidthRight = value;
                    OnPropertyChanged("BottomWidthRight");
                }
            }
        }
        public double BottomGrade { 
            get => this._bottomGrade;
            set
            {
                if (this._bottomGrade != value)
                {
                    this._bottomGrade = value;
                    OnPropertyChanged("BottomGrade");
                }
            }
        }
        public double BottomGradeLeft { 
            get => this._bottomGradeLeft;
            set
            {
                if (this._bottomGradeLeft != value)
                {
                    this._bottomGradeLeft = value;
                    OnPropertyChanged("BottomGradeLeft");
                }
            }
        }
        public double BottomGradeRight { 
            get => this._bottomGradeRight;
            set
            {
                if (this._bottomGradeRight != value)
                {
                    this._bottomGradeRight = value;
                    OnPropertyChanged("BottomGradeRight");
                }
            }
        }
        public double BatterGrade
        {
            get => this._batterGrade;
            set { 
                setValue<double>(ref this._batterGrade, value);
            }
        }
        public double BatterGradeLeft { 
            get => this._batterGradeLeft;
            set
            {
                if (this._batterGradeLeft != value)
                {
                    this._batterGradeLeft = value;
                    OnPropertyChanged("BatterGradeLeft");
                }
            }
        }
        public double BatterGradeRight { 
            get => this._batterGradeRight;
            set
            {
                if (this._batterGradeRight != value)
                {
                    this._batterGradeRight = value;
                    OnPropertyChanged("BatterGradeRight");
                }
            }
        }

        public double MinDrainSlopePercent { 
            get => this._minDrainSlopePercent; 
            set { 
                if (this._minDrainSlopePercent != value)
                {
                    this._minDrainSlopePercent = value;
                    OnPropertyChanged("MinDrainSlopePercent");
                }
            }
        }

        public double SlopeRateUpperChangePerCent { 
            get => this._slopeRateUpperChangePerCent;
            set
            {
                // The input is clamped to 0..10000 before it is stored. For example, -3 is stored
                // as 0 and 20000 as 10000. Only when setValue reports true is the deflection
                // recomputed as rate × distance / 800. For example, 0.5 %/m over 1.0 m gives
                // 0.000625.
                if (setValue<double>(ref this._slopeRateUpperChangePerCent, System.Math.Max(0.0, System.Math.Min(value, 10000.0))))
                {
                    this.SlopeRateUpperDeflection = (this.SlopeRateUpperChangePerCent * this.SlopeRateUpperDistanceMeters) / 800.0;
                }
            }
        }
        public double SlopeRateUpperDistanceMeters { 
            get => this._slopeRateUpperDistanceMeters;
            set 
            { 
                // Clamped to 0.25..1000. The lower bound keeps the divisor in the deflection
                // setter above zero. Changing the distance recomputes the deflection from the
                // current rate. That deflection's setter then derives the rate back as 800 ×
                // deflection / distance, which gives the same rate again, so the rate is kept and
                // the deflection scales with distance.
                if (setValue<double>(ref this._slopeRateUpperDistanceMeters, System.Math.Max(0.25, System.Math.Min(value, 1000.0))))
                {
                    this.SlopeRateUpperDeflection = (this.SlopeRateUpperChangePerCent * this.SlopeRateUpperDistanceMeters) / 800.0;
                };
            }
        }

        public double SlopeRateUpperDeflection { 
            get => this._slopeRateUpperDeflection;
            set { 
                // Setting the deflection directly keeps the distance and derives a new rate. For
                // example, 0.005 over 1.0 m gives 800 × 0.005 / 1.0 = 4 %/m, and 0.005 over 0.25 m
                // gives 16 %/m. The updates bounce between the properties only while setValue
                // returns true.
                if (setValue<double>(ref this._slopeRateUpperDeflection, value))
                {
                    this.SlopeRateUpperChangePerCent = ((400.0 * 2) * this.SlopeRateUpperDeflection) / SlopeRateUpperDistanceMeters; //.005 * 400 * 2 = 4  [=4/SlopeRateUpperDistanceMeters]
                }
            }
        }

        //----------------- Not Serialised... ------------

        [XmlIgnore]
        public double AltitudeMin { 
            get => _altitudeMin;
            set 
            { 
                if (this._altitudeMin != value)
                {
                    this._altitudeMin = value;
                    OnPropertyChanged("AltitudeMin");
                }
            }
        }

        [XmlIgnore]
        public double AltitudeMax { 
            get => _altitudeMax;
            set 
            { 
                if (this._altitudeMax != value)
                {
                    this._altitudeMax = value;
                    OnPropertyChanged("AltitudeMax");
                }
            }
        }

        private string _mapperId = null;

        [XmlIgnore]
        public override string MapperId {
            get {
                // Built once from Id on the first read and cached. A later change of Id does not
                // alter it unless MapperId is first set to null, which makes the next read rebuild
                // it.
                if (_mapperId == null)
                {
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                }
                return _mapperId;
            }
            set => _mapperId = value;
        }



        /// <summary>
        /// Kept only in memory. It is marked XmlIgnore, so a reloaded layer starts with this flag
        /// false.
        /// </summary>
        private bool _resultsIn = false;
        [XmlIgnore]
        public bool ResultsIn { 
            get => _resultsIn;
            set
            {
                if (_resultsIn != value)
                {
                    _resultsIn = value;
                    OnPropertyChanged("ResultsIn");
                }
            }
        }

        /// <summary>
        /// Held separately from CutFillRatio, and nothing in this class copies one into the other.
        /// </summary>
        private string _cutFillRatioText;
        [XmlIgnore]
        public string CutFillRatioText { 
            get => _cutFillRatioText;
            set
            {
                if (_cutFillRatioText != value)
                { 
                    _cutFillRatioText = value;
                    OnPropertyChanged("CutFillRatioText");
                }
            }
        }

        /// <summary>
        /// No thumbnail image is produced for this layer; the override returns null.
        /// </summary>
        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        public List<ElevationLayerVariables> GetActiveRealSurfaces()
        {
            // A null ProjVars or a null layer collection yields an empty list rather than null, so
            // callers such as GetSelectedOrFirstActiveSurface can count it safely.
            if (ProjVars?.ElevationLayers == null) return new List<ElevationLayerVariables>();

            var envLayers = ProjVars.ElevationLayers;

            // Cast throws InvalidCastException if any element in ElevationLayers is not an
            // ElevationLayerVariables. The filter keeps only layers whose IsActiveRealSurface is
            // true.
            return envLayers.Cast<ElevationLayerVariables>()
                .Where(l => l.IsActiveRealSurface).ToList();
        }

        public ElevationLayerVariables GetSelectedOrFirstActiveSurface(List<ElevationLayerVariables> surfaces)
        {
            // A null or empty list gives null, which the ProjVars setter then stores as
            // SurfaceLayer.
            if (surfaces == null || surfaces.Count == 0) return null;

            // Surfaces are checked in list order, so when several are selected the earliest one
            // wins.
            foreach (var l in surfaces)
            {
                if (l.IsSelected) return l;
            }

            //none selected, return first...
            return surfaces[0];

        }

    }
}
