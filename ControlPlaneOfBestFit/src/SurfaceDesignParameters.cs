/*
 * Holds the settings for designing a surface as change-notifying properties, most of them thin
 * wrappers that store a value through setValue so a bound view is told. Some setters keep related
 * values consistent. Choosing the design mode copies balancing values between the ordinary and
 * OmniFit option objects and decides whether the primary direction is set manually. Forced-slope
 * minimums and maximums push each other so the pair stays ordered, and the slope-rate change,
 * distance and deflection recompute one another. Read-only values derived from other settings are
 * announced by the setters they depend on, and several smoothing settings are clamped to fixed
 * ranges.
 */
namespace ControlPlaneOfBestFit {
    using System;
    using System.Linq;
    using System.Windows;
    using CommonLib;
    using CommonLib.HelperCode;
    using ControlPlaneOfBestFit;
    using CommonWindows.HelperCode;


    /// <summary>
    /// This class wraps the parameters used to design a surface
    /// </summary>
    public class SurfaceDesignParameters : NotifyPropertyChanged {
        /// <summary>
        /// Changed only through the SurfaceDesignTypeMode setter, which also copies balancing
        /// values and sets the manual-direction flag.
        /// </summary>
        private SurfaceDesignTypeMode _surfaceDesignTypeMode;
        /// <summary>
        /// Treated as degrees by CrossSlopeDirection, which adds 90 and wraps at 360.
        /// </summary>
        private double _slopeDirection;
        private PlaneOffsetType _planeOffsetType = PlaneOffsetType.Vertical;
        private DirectionalBestFitMethods _primaryBestFitMethod;
        private DirectionalBestFitMethods _secondaryBestFitMethod;
        private double _primaryForcedPercentSlope;
        private double _secondaryForcedPercentSlope;
        private bool _limitPrimarySlope;
        private bool _limitSecondarySlope;
        /// <summary>
        /// The four forced-slope bounds start at zero and are kept ordered by their setters, each
        /// of which moves the opposite bound when the new value would cross it.
        /// </summary>
        private double _primaryForcedPercentSlopeMin;
        private double _primaryForcedPercentSlopeMax;
        private double _secondaryForcedPercentSlopeMin;
        private double _secondaryForcedPercentSlopeMax;
        /// <summary>
        /// The ordinary and the OmniFit balancing options both start volumetric. The two are kept
        /// as separate objects so switching mode does not overwrite one with the other.
        /// </summary>
        private DirtBalancingOptions _balancing = new DirtBalancingOptions( DirtBalancing.Volumetric, false, true );
        /// <summary>
        /// Starts with the same balancing choice as _balancing, except that the third constructor
        /// argument is false here.
        /// </summary>
        private DirtBalancingOptions _balancingOmniFit = new DirtBalancingOptions( DirtBalancing.Volumetric, false, false );
        private bool _secondarySlopeCannotExceedPrimarySlope = true;
        private bool _manuallySetPrimaryDirection = false;
        private bool _useStrips = false;
        private bool _useStripLengths = false;
        private double _planeStripWidth = 100;
        private double _planeStripLength = 100;
        private double _segmentWidth = 4;
        private double _segmentLength = 20;
        /// <summary>
        /// With SlopeRangeMinimum this gives a starting range of 0.05 to 0.2.
        /// </summary>
        private double _slopeRangeMaximum = 0.2;
        private double _slopeRangeMinimum = 0.05;
        private bool _performPreliminarySideslopeAdjustment = false;
        private SequentialAdjustmentVariables _sequentialAdjustment;
        private bool _calculateOnlyCutsForMinMaxSlope = false;
        private bool _calculateStripCrossSlopeFits = false;
        /// <summary>
        /// Both MultiFit locks start unlocked.
        /// </summary>
        private LockableEnum _multiFitStartLock = LockableEnum.Unlocked;
        private LockableEnum _multiFitEndLock = LockableEnum.Unlocked;
        private bool _lpSolveSelected = true;
        private double _importExportVolume = 0;

        /// <summary>
        /// Each Limit flag from here on pairs with the value field that follows it. They are stored
        /// separately, so turning a limit off keeps its value for when it is turned back on.
        /// </summary>
        private bool _limitFillTotal = false;
        private double _fillTotalUpperVolume = 0;
        private bool _limitCutTotal = false;
        private double _cutTotalUpperVolume = 0;
        private bool _limitSlopeRate = false;
        private bool _limitCut = false;
        private double _cutUpperMetres = 0;
        private bool _limitFill = false;
        private double _fillUpperMetres = 0;
        /// <summary>
        /// These three slope-rate values are kept in step by their setters, with deflection =
        /// 0.00125 × change × distance.
        /// </summary>
        private double _slopeRateUpperChangePerCent = 0.5;
        private double _slopeRateUpperDistanceMeters = 1;
        private double _slopeRateUpperDeflection = 0.0075;
        /// <summary>
        /// Directional and cross slope limits start switched on: directional from 0 to 0.2, cross
        /// from -0.2 to 0.2.
        /// </summary>
        private bool _limitDirSlopeLower = true;
        private double _dirSlopeLowerPerCent;
        private bool _limitDirSlopeUpper = true;
        private double _dirSlopeUpperPerCent = 0.2;
        private bool _limitCrossSlopeLower = true;
        private double _crossSlopeLowerPerCent = -0.2;
        private bool _limitCrossSlopeUpper = true;
        private double _crossSlopeUpperPerCent = 0.2;
        private bool _limitHeightLower = false;
        private double _heightLowerMetres = 0;
        private bool _limitHeightUpper = false;
        private double _heightUpperMetres = 0;
        private bool _draftOmniFit = true;
        /// <summary>
        /// NonSerialized leaves this field out of serialization that honours the attribute. As a
        /// plain public field, setting it raises no change notification.
        /// </summary>
        [NonSerialized]
        public int? OverrideMaxPixels;
        private bool _expandAdvancedOmniFit = false;
        private bool _bustGilgais = false;
        private bool _useDirectionalSmoothing = false;
        private bool _useMaxSlopeSmooth = false;
        private double _maxSlope = 3;
        /// <summary>
        /// Starts at the top of the 0 to 1 range that its setter enforces.
        /// </summary>
        private double _slopeKillerAggression = 1;
        /// <summary>
        /// Starts inside the 2 to 100 range that its setter enforces.
        /// </summary>
        private double _regionSmoothingDistance = 10;
        /// <summary>
        /// Starts at the bottom of the 10 to 50 range that its setter enforces.
        /// </summary>
        private double _slopeKillerKernelSize = 10;
        private double _primarySmoothingStrength = 10F;
        private double _secondarySmoothingStrength = 10F;


        /// <summary>
        /// Get the surface design type mode
        /// </summary>
        public SurfaceDesignTypeMode SurfaceDesignTypeMode {
            get {
                return _surfaceDesignTypeMode;
            }
            set {
                // The copy runs before setValue because both tests compare the new value against
                // the old mode. Only a move into or out of OmniFit copies anything, so going from
                // PlaneOfBestFit to MultiFit leaves both option sets as they are.
                if ( value == SurfaceDesignTypeMode.OmniFit && _surfaceDesignTypeMode != SurfaceDesignTypeMode.OmniFit ) {
                    // switching TO
                    Balancing.CopyOnlyValuesTo( BalancingOmniFit );
                } else if ( value != SurfaceDesignTypeMode.OmniFit && _surfaceDesignTypeMode == SurfaceDesignTypeMode.OmniFit ) {
                    // switching FROM
                    BalancingOmniFit.CopyOnlyValuesTo( Balancing );
                }
                setValue( ref _surfaceDesignTypeMode, value );
                // Runs on every assignment, including one that repeats the current mode.
                Telemetry.TrackEvent( "SurfaceDesign", "Action", "Select", "Type", "DesignType", "Choice", value.ToString() );
                // Each known mode fixes ManuallySetPrimaryDirection. It is off for PlaneOfBestFit
                // and Duplicate, on for DirectionalPlaneOfBestFit, MultiFit and OmniFit, and
                // follows UseDirectionalSmoothing for Smooth. Any other mode leaves the flag as it
                // was.
                if ( _surfaceDesignTypeMode == SurfaceDesignTypeMode.PlaneOfBestFit ) {
                    ManuallySetPrimaryDirection = false;
                } else if ( _surfaceDesignTypeMode == SurfaceDesignTypeMode.DirectionalPlaneOfBestFit ) {
                    ManuallySetPrimaryDirection = true;
                } else if ( _surfaceDesignTypeMode == SurfaceDesignTypeMode.MultiFit ) {
                    ManuallySetPrimaryDirection = true;
                    // The mode is already stored at this point, so BalancingEffective resolves to
                    // the ordinary Balancing object here.
                    BalancingEffective.IsCompactionRatioSelected = true;
                } else if ( _surfaceDesignTypeMode == SurfaceDesignTypeMode.OmniFit ) {
                    ManuallySetPrimaryDirection = true;
                } else if ( _surfaceDesignTypeMode == SurfaceDesignTypeMode.Smooth ) {
                    ManuallySetPrimaryDirection = UseDirectionalSmoothing;
                } else if ( _surfaceDesignTypeMode == SurfaceDesignTypeMode.Duplicate ) {
                    ManuallySetPrimaryDirection = false;
                }
                // Only the ordinary Balancing object is updated, even when OmniFit is the active
                // mode.
                Balancing.CompactionShown = _surfaceDesignTypeMode != SurfaceDesignTypeMode.Duplicate;
                // The derived properties have no setters of their own, so naming them here is what
                // refreshes anything bound to them.
                onPropertyChanged( "SurfaceDesignTypeMode", "IsCutFillEnabledInOffset", "BalancingEffective" );
            }
        }

        /// <summary>
        /// Get or set the slop direction
        /// </summary>
        public double SlopeDirection {
            get {
                return _slopeDirection;
            }
            set {
                setValue( ref _slopeDirection, value );
                // CrossSlopeDirection is computed from this field, so it is announced alongside.
                onPropertyChanged( "SlopeDirection", "CrossSlopeDirection" );
            }
        }

        /// <summary>
        /// Gets the cross slope direction
        /// </summary>
        public double CrossSlopeDirection {
            get {
                // Adds a quarter turn and wraps once. For example, 300 gives 390, which becomes
                // 30, while 45 gives 135.
                if ( _slopeDirection + 90.0 >= 360.0 ) {
                    return ( ( _slopeDirection + 90.0 ) - 360.0 );
                } else {
                    return _slopeDirection + 90.0;
                }
            }
        }

        /// <summary>
        /// Gets if Cut Fill can be modified by set premix gradients
        /// </summary>
        public bool IsCutFillEnabledInOffset {
            get {
                // False in Duplicate and OmniFit modes and true in every other mode.
                return ( ( SurfaceDesignTypeMode != SurfaceDesignTypeMode.Duplicate ) && ( SurfaceDesignTypeMode != SurfaceDesignTypeMode.OmniFit ) );
            }
        }

        /// <summary>
        /// Get or set the Primary Best Fit method
        /// </summary>
        public DirectionalBestFitMethods PrimaryBestFitMethod {
            get {
                return _primaryBestFitMethod;
            }
            set {
                setValue( ref _primaryBestFitMethod, value );
            }
        }

        /// <summary>
        /// Get or set the Secondary Best Fit Method
        /// </summary>
        public DirectionalBestFitMethods SecondaryBestFitMethod {
            get {
                return _secondaryBestFitMethod;
            }
            set {
                setValue( ref _secondaryBestFitMethod, value );
            }
        }

        public PlaneOffsetType PlaneOffsetType {
            get {
                return _planeOffsetType;
            }
            set {
                setValue( ref _planeOffsetType, value );
            }
        }

        /// <summary>
        /// Gets the balancing options in effect for the current design type
        /// </summary>
        public DirtBalancingOptions BalancingEffective {
            get {
                // Chooses the option set by the current mode. Callers get the object itself, so
                // changes made through it land in whichever set is active.
                if ( SurfaceDesignTypeMode == SurfaceDesignTypeMode.OmniFit ) {
                    return BalancingOmniFit;
                } else {
                    return Balancing;
                }
            }
        }

        public DirtBalancingOptions Balancing {
            get {
                return _balancing;
            }
            set {
                // Also announces BalancingEffective, since it may now return the new object.
                setValue( ref _balancing, value, "Balancing", "BalancingEffective" );
            }
        }

        public DirtBalancingOptions BalancingOmniFit {
            get {
                return _balancingOmniFit;
            }
            set {
                // Also announces BalancingEffective, since it returns this object while in OmniFit
                // mode.
                setValue( ref _balancingOmniFit, value, "BalancingOmniFit", "BalancingEffective" );
            }
        }

        /// <summary>
        /// Get or set the Cut Fill Ratio
        /// </summary>
        public double CutFillRatio {
            get {
                // Reads from the active set, while the setter writes both sets, so the ratio
                // survives a mode switch.
                return BalancingEffective.CompactionRatio;
            }
            set {
                Balancing.CompactionRatio = value;
                BalancingOmniFit.CompactionRatio = value;
            }
        }

        public double PrimaryForcedPercentSlope {
            get {
                return _primaryForcedPercentSlope;
            }
            set {
                setValue( ref _primaryForcedPercentSlope, value );
            }
        }

        public double SecondaryForcedPercentSlope {
            get {
                return _secondaryForcedPercentSlope;
            }
            set {
                setValue( ref _secondaryForcedPercentSlope, value );
            }
        }

        public bool LimitPrimarySlope {
            get {
                return _limitPrimarySlope;
            }
            set {
                setValue( ref _limitPrimarySlope, value );
            }
        }

        public bool LimitSecondarySlope {
            get {
                return _limitSecondarySlope;
            }
            set {
                setValue( ref _limitSecondarySlope, value );
            }
        }

        public double PrimaryForcedPercentSlopeMin {
            get {
                return _primaryForcedPercentSlopeMin;
            }
            set {
                // Raising the maximum runs the Max setter, which calls back into this one. For
                // example, with min 0 and max 2, setting min to 3 makes Max 3. Its setter then
                // computes Min = Math.Min(3, 3) = 3, which is unchanged, so the exchange ends.
                if ( setValue( ref _primaryForcedPercentSlopeMin, value ) ) {
                    PrimaryForcedPercentSlopeMax = Math.Max( PrimaryForcedPercentSlopeMin, PrimaryForcedPercentSlopeMax );
                }
            }
        }

        public double PrimaryForcedPercentSlopeMax {
            get {
                return _primaryForcedPercentSlopeMax;
            }
            set {
                // Mirrors the Min setter. For example, with min 1 and max 5, setting max to 0.5
                // pulls min down to 0.5.
                if ( setValue( ref _primaryForcedPercentSlopeMax, value ) ) {
                    PrimaryForcedPercentSlopeMin = Math.Min( PrimaryForcedPercentSlopeMin, PrimaryForcedPercentSlopeMax );
                }
            }
        }

        public double SecondaryForcedPercentSlopeMin {
            get {
                return _secondaryForcedPercentSlopeMin;
            }
            set {
                // Same ordering rule as the primary pair, applied to the secondary bounds.
                if ( setValue( ref _secondaryForcedPercentSlopeMin, value ) ) {
                    SecondaryForcedPercentSlopeMax = Math.Max( SecondaryForcedPercentSlopeMin, SecondaryForcedPercentSlopeMax );
                }
            }
        }

        public double SecondaryForcedPercentSlopeMax {
            get {
                return _secondaryForcedPercentSlopeMax;
            }
            set {
                if ( setValue( ref _secondaryForcedPercentSlopeMax, value ) ) {
                    SecondaryForcedPercentSlopeMin = Math.Min( SecondaryForcedPercentSlopeMin, SecondaryForcedPercentSlopeMax );
                }
            }
        }

        public bool SecondarySlopeCannotExceedPrimarySlope {
            get {
                return _secondarySlopeCannotExceedPrimarySlope;
            }
            set {
                setValue( ref _secondarySlopeCannotExceedPrimarySlope, value );
            }
        }

        public bool ManuallySetPrimaryDirection {
            get {
                return _manuallySetPrimaryDirection;
            }
            set {
                setValue( ref _manuallySetPrimaryDirection, value );
            }
        }

        public bool UseStrips {
            get {
                return _useStrips;
            }
            set {
                setValue( ref _useStrips, value );
            }
        }

        public bool UseStripLengths {
            get {
                return _useStripLengths;
            }
            set {
                setValue( ref _useStripLengths, value );
            }
        }

        public double PlaneStripWidth {
            get {
                return _planeStripWidth;
            }
            set {
                setValue( ref _planeStripWidth, value );
            }
        }

        public double PlaneStripLength {
            get {
                return _planeStripLength;
            }
            set {
                setValue( ref _planeStripLength, value );
            }
        }

        public double SegmentWidth {
            get {
                return _segmentWidth;
            }
            set {
                setValue( ref _segmentWidth, value );
            }
        }

        public double SegmentLength {
            get {
                return _segmentLength;
            }
            set {
                setValue( ref _segmentLength, value );
            }
        }

        public double SlopeRangeMaximum {
            get {
                return _slopeRangeMaximum;
            }
            set {
                setValue( ref _slopeRangeMaximum, value );
            }
        }

        public double SlopeRangeMinimum {
            get {
                return _slopeRangeMinimum;
            }
            set {
                setValue( ref _slopeRangeMinimum, value );
            }
        }

        public bool PerformPreliminarySideslopeAdjustment {
            get {
                return _performPreliminarySideslopeAdjustment;
            }
            set {
                setValue( ref _performPreliminarySideslopeAdjustment, value );
            }
        }

        public SequentialAdjustmentVariables SequentialAdjustment {
            get {
                return _sequentialAdjustment;
            }
            set {
                // Stored directly rather than through setValue. The value must not be null,
                // because the next line dereferences it.
                _sequentialAdjustment = value;
                // Removing the handler before adding it keeps it attached once when the same
                // object is assigned again.
                _sequentialAdjustment.PerformSequentialAdjustmentChangedEvent -= new EventHandler( sequentialAdjustment_PerformSequentialAdjustmentChangedEvent );
                _sequentialAdjustment.PerformSequentialAdjustmentChangedEvent += new EventHandler( sequentialAdjustment_PerformSequentialAdjustmentChangedEvent );
                onPropertyChanged( "SequentialAdjustment" );
            }
        }

        /// <summary>
        /// A one-way rule: turning sequential adjustment on switches preliminary sideslope
        /// adjustment off, and turning it off changes nothing here.
        /// </summary>
        void sequentialAdjustment_PerformSequentialAdjustmentChangedEvent( object sender, EventArgs e ) {
            if ( _sequentialAdjustment.PerformSequentialAdjustment ) {
                PerformPreliminarySideslopeAdjustment = false;
            }
        }

        public bool CalculateOnlyCutsForMinMaxSlope {
            get {
                return _calculateOnlyCutsForMinMaxSlope;
            }
            set {
                setValue( ref _calculateOnlyCutsForMinMaxSlope, value );
            }
        }

        public bool CalculateStripCrossSlopeFits {
            get {
                return _calculateStripCrossSlopeFits;
            }
            set {
                setValue( ref _calculateStripCrossSlopeFits, value );
            }
        }

        public LockableEnum MultiFitStartLock {
            get {
                return _multiFitStartLock;
            }
            set {
                setValue( ref _multiFitStartLock, value );
            }
        }

        public LockableEnum MultiFitEndLock {
            get {
                return _multiFitEndLock;
            }
            set {
                setValue( ref _multiFitEndLock, value );
            }
        }

        /// <summary>
        /// Starts selected.
        /// </summary>
        public bool LPSolveSelected {
            get {
                return _lpSolveSelected;
            }
            set {
                setValue( ref _lpSolveSelected, value );
            }
        }

        public double ImportExportVolume {
            get {
                return _importExportVolume;
            }
            set {
                setValue( ref _importExportVolume, value );
            }
        }

        public bool LimitFillTotal {
            get {
                return _limitFillTotal;
            }
            set {
                setValue( ref _limitFillTotal, value );
            }
        }

        public double FillTotalUpperVolume {
            get {
                return _fillTotalUpperVolume;
            }
            set {
                setValue( ref _fillTotalUpperVolume, value );
            }
        }

        public bool LimitCutTotal {
            get {
                return _limitCutTotal;
            }
            set {
                setValue( ref _limitCutTotal, value );
            }
        }

        public double CutTotalUpperVolume {
            get {
                return _cutTotalUpperVolume;
            }
            set {
                setValue( ref _cutTotalUpperVolume, value );
            }
        }

        public bool LimitSlopeRate {
            get {
                return _limitSlopeRate;
            }
            set {
                setValue( ref _limitSlopeRate, value );
            }
        }

        public double SlopeRateUpperPerCent {
            get {
                // Change per metre of distance; for example, a change of 2 over 4 m gives 0.5.
                // Distance is clamped to at least 0.25, so the division never sees zero.
                return ( SlopeRateUpperChangePerCent / SlopeRateUpperDistanceMeters );
            }
            set {
                // Writes the field directly so the distance setter does not recompute deflection
                // with the old change. The change setter below then recomputes deflection with a
                // distance of 1. For example, setting 3 gives distance 1, change 3 and deflection
                // 0.00375, and the getter returns 3.
                _slopeRateUpperDistanceMeters = 1;
                SlopeRateUpperChangePerCent = value;
                // Distance was changed without setValue, so its notification is raised by hand.
                onPropertyChanged( "SlopeRateUpperDistanceMeters" );
            }
        }

        public double SlopeRateUpperChangePerCent {
            get {
                return _slopeRateUpperChangePerCent;
            }
            set {
                // Clamped to 0..10000 before it is stored, so -5 stores 0 and 20000 stores 10000.
                // Deflection is recomputed only when setValue returns true.
                if ( setValue( ref _slopeRateUpperChangePerCent, Math.Max( 0, Math.Min( value, 10000 ) ), "SlopeRateUpperChangePerCent", "SlopeRateUpperPerCent" ) ) {
                    // The deflection setter converts back with 800 × deflection / distance. Since
                    // 0.00125 × 800 = 1, that gives back the same change, so the chain does not
                    // keep altering the value.
                    SlopeRateUpperDeflection = 0.00125 * SlopeRateUpperChangePerCent * SlopeRateUpperDistanceMeters;
                }
            }
        }

        public double SlopeRateUpperDistanceMeters {
            get {
                return _slopeRateUpperDistanceMeters;
            }
            set {
                // Clamped to 0.25..10000, so 0.1 stores 0.25. Deflection is then recomputed from
                // the stored distance.
                if ( setValue( ref _slopeRateUpperDistanceMeters, Math.Max( 0.25, Math.Min( value, 10000 ) ) ) ) {
                    SlopeRateUpperDeflection = 0.00125 * SlopeRateUpperChangePerCent * SlopeRateUpperDistanceMeters;
                }
            }
        }

        public double SlopeRateUpperDeflection {
            get {
                return _slopeRateUpperDeflection;
            }
            set {
                // Converts back to a change per distance. For example, deflection 0.01 over
                // distance 4 gives 800 × 0.01 / 4 = 2. If the change setter clamps the result, say
                // a negative deflection giving 0, it rewrites deflection from the clamped change.
                if ( setValue( ref _slopeRateUpperDeflection, value ) ) {
                    SlopeRateUpperChangePerCent = 800 * SlopeRateUpperDeflection / SlopeRateUpperDistanceMeters;
                }
            }
        }

        /// <summary>
        /// Cut and fill depth limits, each a flag with a value in metres and both starting at off
        /// and 0.
        /// </summary>
        public bool LimitCut {
            get {
                return _limitCut;
            }
            set {
                setValue( ref _limitCut, value );
            }
        }

        public double CutUpperMetres {
            get {
                return _cutUpperMetres;
            }
            set {
                setValue( ref _cutUpperMetres, value );
            }
        }

        public bool LimitFill {
            get {
                return _limitFill;
            }
            set {
                setValue( ref _limitFill, value );
            }
        }

        public double FillUpperMetres {
            get {
                return _fillUpperMetres;
            }
            set {
                setValue( ref _fillUpperMetres, value );
            }
        }

        public bool LimitDirSlopeLower {
            get {
                return _limitDirSlopeLower;
            }
            set {
                setValue( ref _limitDirSlopeLower, value );
            }
        }

        public double DirSlopeLowerPerCent {
            get {
                return _dirSlopeLowerPerCent;
            }
            set {
                setValue( ref _dirSlopeLowerPerCent, value );
            }
        }

        public bool LimitDirSlopeUpper {
            get {
                return _limitDirSlopeUpper;
            }
            set {
                setValue( ref _limitDirSlopeUpper, value );
            }
        }

        public double DirSlopeUpperPerCent {
            get {
                return _dirSlopeUpperPerCent;
            }
            set {
                setValue( ref _dirSlopeUpperPerCent, value );
            }
        }

        public bool LimitCrossSlopeLower {
            get {
                return _limitCrossSlopeLower;
            }
            set {
                setValue( ref _limitCrossSlopeLower, value );
            }
        }

        public double CrossSlopeLowerPerCent {
            get {
                return _crossSlopeLowerPerCent;
            }
            set {
                setValue( ref _crossSlopeLowerPerCent, value );
            }
        }

        public bool LimitCrossSlopeUpper {
            get {
                return _limitCrossSlopeUpper;
            }
            set {
                setValue( ref _limitCrossSlopeUpper, value );
            }
        }

        public double CrossSlopeUpperPerCent {
            get {
                return _crossSlopeUpperPerCent;
            }
            set {
                setValue( ref _crossSlopeUpperPerCent, value );
            }
        }

        public bool LimitHeightLower {
            get {
                return _limitHeightLower;
            }
            set {
                setValue( ref _limitHeightLower, value );
            }
        }

        /// <summary>
        /// Height limits follow the same flag-and-value pattern, starting off at 0.
        /// </summary>
        public double HeightLowerMetres {
            get {
                return _heightLowerMetres;
            }
            set {
                setValue( ref _heightLowerMetres, value );
            }
        }

        public bool LimitHeightUpper {
            get {
                return _limitHeightUpper;
            }
            set {
                setValue( ref _limitHeightUpper, value );
            }
        }

        public double HeightUpperMetres {
            get {
                return _heightUpperMetres;
            }
            set {
                setValue( ref _heightUpperMetres, value );
            }
        }

        /// <summary>
        /// Starts on.
        /// </summary>
        public bool DraftOmniFit {
            get {
                return _draftOmniFit;
            }
            set {
                setValue( ref _draftOmniFit, value );
            }
        }

        public bool ExpandAdvancedOmniFit {
            get {
                return _expandAdvancedOmniFit;
            }
            set {
                setValue( ref _expandAdvancedOmniFit, value );
            }
        }

        public bool BustGilgais {
            get {
                return _bustGilgais;
            }
            set {
                setValue( ref _bustGilgais, value );
            }
        }

        public bool UseDirectionalSmoothing {
            get {
                return _useDirectionalSmoothing;
            }
            set {
                setValue( ref _useDirectionalSmoothing, value );
                // Mirrors the Smooth branch of the mode setter, so the manual-direction flag
                // follows this setting only while the mode is Smooth.
                if ( SurfaceDesignTypeMode == SurfaceDesignTypeMode.Smooth ) {
                    ManuallySetPrimaryDirection = value;
                }
            }
        }

        public bool UseMaxSlopeSmooth {
            get {
                return _useMaxSlopeSmooth;
            }
            set {
                setValue( ref _useMaxSlopeSmooth, value );
            }
        }

        public double MaxSlope {
            get {
                return _maxSlope;
            }
            set {
                setValue( ref _maxSlope, value );
            }
        }

        public double SlopeKillerAggression {
            get {
                return _slopeKillerAggression;
            }
            set {
                // Clamped into 0..1 before storing, so 1.5 stores 1 and -0.2 stores 0.
                if ( value < 0 ) {
                    value = 0;
                }
                if ( value > 1 ) {
                    value = 1;
                }
                setValue( ref _slopeKillerAggression, value );
            }
        }

        public double RegionSmoothingDistance {
            get {
                return _regionSmoothingDistance;
            }
            set {
                // Clamped into 2..100 before storing, so 1 stores 2 and 250 stores 100.
                if ( value < 2 ) {
                    value = 2;
                }
                if ( value > 100 ) {
                    value = 100;
                }
                setValue( ref _regionSmoothingDistance, value );
            }
        }

        public double SlopeKillerKernelSize {
            get {
                return _slopeKillerKernelSize;
            }
            set {
                // Clamped into 10..50 before storing, so 5 stores 10 and 75 stores 50.
                if ( value < 10 ) {
                    value = 10;
                }
                if ( value > 50 ) {
                    value = 50;
                }
                setValue( ref _slopeKillerKernelSize, value );
            }
        }

        public double PrimarySmoothingStrength {
            get {
                return _primarySmoothingStrength;
            }
            set {
                // Unlike the clamped smoothing settings above, the two smoothing strengths accept
                // any value.
                setValue( ref _primarySmoothingStrength, value );
            }
        }

        public double SecondarySmoothingStrength {
            get {
                return _secondarySmoothingStrength;
            }
            set {
                setValue( ref _secondarySmoothingStrength, value );
            }
        }
    }
}
