/*
 * Holds a drain or road centreline in plan, together with the settings used to design its
 * long-section, and turns that section into surface elevations. Points stores the plan vertices,
 * and a boolean Tag separates real vertices from interpolated ones. Whenever Points is replaced or
 * edited, the RealPoints and InterpolatedPoints views are rebuilt from it.
 * RecalculateDrainProfileFromSettings densifies Points, samples a surface along it with
 * GetPointsAsChainage, then fills DrainProfile by the linear, best-fit or multi-fit method.
 * GetVectorValue requires that profile to align one-to-one with Points, and interpolates it at the
 * nearest segment, adding the flat bottom and the batter slope. getAffectedPixels marks the raster
 * cells that fall inside the drain's buffered footprint.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;
using ClipperLib;
using CommonLib.HelperCode;
using Newtonsoft.Json;
using NGettext.Wpf;
using TwoDTree.Double;
using Shapes2DHelper;
using System.Xml.Serialization;

namespace MapLib
{
    /// <summary>
    /// Every setter goes through setValue, and its bool result is used as "the value changed" so
    /// that side effects fire only on a real change. Paired percent and ratio settings each write
    /// both backing fields, so either form can be set and read. Cache attributes give the defaults
    /// that the constructor restores.
    /// </summary>
    [Serializable]
    public class DrainLine : NotifyPropertyChanged, ICacheable
    {
        /// <summary>
        /// Static, so one value applies to every drain. It caps DrainBottomWidth and the batter
        /// offset width in getAffectedPixels. It is also the plan distance beyond which
        /// GetVectorValue leaves the existing value untouched.
        /// </summary>
        public static uint MAX_DRAIN_WIDTH { get; set; } = 100;

        private string _name;
        public string Name
        {
            get { return _name; }
            set
            {
                setValue(ref _name, value);
            }
        }

        private bool _isRoad;
        [Cache(false)]
        public bool IsRoad
        {
            get { return _isRoad; }
            set
            {
                // Only on an actual flip: the sign of BatterAngleDegrees depends on IsRoad, so its
                // notification is raised. The linear offset is mirrored, so an offset of 0.3
                // becomes -0.3, and flipping back restores it.
                if (setValue(ref _isRoad, value))
                {
                    onPropertyChanged("BatterAngleDegrees");
                    LinearOffset *= -1;
                }
            }
        }

        private double _multiFitCutFillRatio;
        [Cache(1.0d)]
        public double MultiFitCutFillRatio
        {
            get { return _multiFitCutFillRatio; }
            set
            {
                setValue(ref _multiFitCutFillRatio, value);
            }
        }

        private bool _isOkayForMultiFit;
        [Cache(true)]
        public bool DidMultiFitSucceed
        {
            get { return _isOkayForMultiFit; }
            set
            {
                setValue(ref _isOkayForMultiFit, value);
            }
        }

        /// <summary>
        /// Converts the batter percent to an angle with atan(percent/100). For example, 5% gives
        /// about 2.86 degrees, or -2.86 degrees for a road. GetVectorValue takes tan of this again,
        /// so the batter rises 0.05 per unit of distance for a drain and falls by that much for a
        /// road.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public double BatterAngleDegrees
        {
            get
            {
                if (BatterAnglePercentage != 0)
                    return (IsRoad ? -1 : 1) * UnitConversions.Rad2Deg(Math.Atan(BatterAnglePercentage / 100));
                // The 90 is only a placeholder. GetVectorValue skips the batter entirely when
                // BatterAnglePercentage is 0, so tan(90) is never evaluated there.
                return 90; // will never be exactly vertical, use an arbitrary large number to allow calculations to work to their optimal value
            }
        }
        private double _batterAngleRatio;
        /// <summary>
        /// Ratio, set internally from set PERCENT using UnitConversions.Percent2Ratio
        /// </summary>
        [Cache(20.0d)]
        public double BatterAngleRatio
        {
            get { return _batterAngleRatio; }
            set
            {
                // Writing the partner backing field directly, rather than its setter, keeps
                // percent and ratio consistent without the two setters calling each other
                // endlessly. The conversion itself is done by UnitConversions.
                setValue(ref _batterAngleRatio, value);
                setValue(ref _batterAnglePercentage, UnitConversions.Ratio2Percent(value));
                onPropertyChanged("BatterAngleDegrees");
            }
        }

        private double _batterAnglePercentage;
        [Cache(5)]
        public double BatterAnglePercentage
        {
            get { return _batterAnglePercentage; }
            set
            {
                // This mirrors BatterAngleRatio. Whichever of the two is set last determines both
                // values, and the derived degrees are notified because they depend on the percent.
                setValue(ref _batterAnglePercentage, value);

                setValue(ref _batterAngleRatio, UnitConversions.Percent2Ratio(value));

                onPropertyChanged("BatterAngleDegrees");
            }
        }

        private bool _batterAngleUse;
        [Cache(true)]
        public bool BatterAngleUse
        {
            get { return _batterAngleUse; }
            set
            {
                setValue(ref _batterAngleUse, value);
            }
        }

        private bool _forceBatters;
        [Cache(false)]
        public bool ForceBatters
        {
            get { return _forceBatters; }
            set
            {
                setValue(ref _forceBatters, value);
            }
        }

        private double _drainBottomWidth;
        /// <summary>
        /// With the default of -1, no distance can be below half the width. GetVectorValue then
        /// never uses the flat-bottom branch, and getAffectedPixels skips building
        /// BankBottomPolygon, because that needs a width above 0.
        /// </summary>
        [Cache(-1)]
        public double DrainBottomWidth
        {
            get { return _drainBottomWidth; }
            set
            {
                // Values are clamped rather than rejected, so 150 is stored as 100 with the
                // default cap.
                setValue(ref _drainBottomWidth, Math.Min(value, MAX_DRAIN_WIDTH));
                // This notifies unconditionally, even when the clamped value equals the stored one
                // and setValue therefore reported no change.
                onPropertyChanged(nameof(DrainBottomWidth));
            }
        }

        private AutoDrainLink _autoDrainLink;
        public AutoDrainLink AutoDrainLink
        {
            get { return _autoDrainLink; }
            set
            {
                // IsAutodrain is derived from this link being non-null, so a change of link must
                // also announce it.
                if (setValue(ref _autoDrainLink, value))
                    onPropertyChanged(nameof(IsAutodrain));
            }
        }
        /// <summary>
        /// The four kinds are not stored as one enum. A drain counts as driven only when it is not
        /// linked, not a pattern drain and not a manual drain.
        /// </summary>
        public bool IsDrivenDrain => !IsAutodrain && !IsPatternDrain && !IsManualDrain;
        public bool IsAutodrain => AutoDrainLink != null;

        private bool _isPatternDrain;
        public bool IsPatternDrain
        {
            get { return _isPatternDrain; }
            set { setValue(ref _isPatternDrain, value); }
        }

        private bool _isManualDrain;
        public bool IsManualDrain
        {
            get { return _isManualDrain; }
            set { setValue(ref _isManualDrain, value); }
        }

        /// <summary>
        /// Measured over RealPoints, so the points added by interpolation do not enter the length.
        /// </summary>
        public double DrainLength => RealPoints.LengthOfPolyline();

        /// <summary>
        /// Should always use this method to add/remove/edit Points
        /// Do not set value in a constructor
        /// Will call setValue and onPropertyChanged, and resubscribes collection changed events
        /// </summary>
        private ObservableCollection<XYZPoint> _points;
        /// <summary>
        /// The getter creates an empty collection through the setter, not the field, so the change
        /// handler and the derived lists are set up on first use as well.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<XYZPoint> Points
        {
            get { return _points ?? (Points = new ObservableCollection<XYZPoint>()); }
            set
            {
                // The handler is detached from the outgoing collection, so a replaced collection
                // can no longer rewrite this drain's derived lists.
                if (_points != null)
                    _points.CollectionChanged -= pointsCollectionChanged;
                setValue(ref _points, value);
                _points.CollectionChanged += pointsCollectionChanged;
                // These two lines partition the points by Tag. A point whose Tag is a bool false
                // is interpolated. Anything else, whether a bool true or no bool at all, counts as
                // real. Every point lands in exactly one list.
                _interpolatedPoints = value?.Where(point => point.Tag is bool && !(bool)point.Tag).ToList(); // TRUE IF POINTS ARE *NOT* INTERPOLATED
                _realPoints = value?.Where(point => !(point.Tag is bool) || (bool)point.Tag).ToList();          // TRUE IF POINTS ARE REAL (IN THE XML FILE)
                onPropertyChanged(nameof(Points), nameof(RealPoints), nameof(InterpolatedPoints));
                // Reading the two lock getters seeds each lock that is still NaN from the first or
                // last Z of the new points, so the multi-fit locks get defaults as soon as points
                // exist.
                double _ = this.MultiFitStartLock;
                _ = this.MultiFitEndLock;
            }
        }
        /// <summary>
        /// Handles in-place edits (add, remove, replace) that do not go through the Points setter,
        /// and recomputes the same real/interpolated partition.
        /// </summary>
        private void pointsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            var interpolatedPoints = _points?.Where(point => point.Tag is bool && !(bool)point.Tag).ToList();
            var realPoints = _points?.Where(point => !(point.Tag is bool) || (bool)point.Tag).ToList();
            // InterpolatedPoints is assigned only when its contents differ, which avoids a
            // property notification on every collection event. Real points are written to the
            // field, so no notification is raised for them here.
            if (InterpolatedPoints == null || !InterpolatedPoints.SequenceEqual(interpolatedPoints))
                InterpolatedPoints = interpolatedPoints;
            if (RealPoints == null || !RealPoints.SequenceEqual(realPoints))
                _realPoints = realPoints; // TRUE IF POINTS ARE REAL (IN THE XML FILE)
        }
        /// <summary>
        /// Setting this marks every passed point real: a false tag is switched to true on the given
        /// point objects themselves. The whole collection then replaces Points, which rebuilds both
        /// views. Reading it returns the list computed from the last Points change.
        /// </summary>
        [XmlIgnore]
        public virtual IEnumerable<XYZPoint> RealPoints
        {
            get { return _realPoints; }
            set
            {
                foreach (var p in value)
                {
                    if (p.Tag is bool tag && !tag)
                        p.Tag = true;
                }
                Points = value.ToObservable(); // calls CollectionChanged
            }
        }
        private IEnumerable<XYZPoint> _realPoints;
        // List<> since the interpolated points will be referenced frequently
        [JsonIgnore]
        public List<XYZPoint> InterpolatedPoints
        {
            // Only the collection-changed handler sets this through its setter. The Points setter
            // writes the field directly and sends its own notification.
            get { return _interpolatedPoints; }
            private set
            {
                setValue(ref _interpolatedPoints, value);
            }
        }
        private List<XYZPoint> _interpolatedPoints;

        private DrainCreateMethod _createMethod;
        [Cache(DrainCreateMethod.BestFit)]
        public DrainCreateMethod CreateMethod
        {
            get { return _createMethod; }
            set
            {
                setValue(ref _createMethod, value);
            }
        }

        private double _bestFitMinSlopeAsRatio;
        /// <summary>
        /// Best-fit slopes are negative when the profile must descend. CalculateBestFitDrain adds
        /// minSlope percent of the run to each step and lowers the previous point to within
        /// maxSlope percent of the next.
        /// </summary>
        [Cache(-500)]
        public double BestFitMinSlopeAsRatio
        {
            get { return _bestFitMinSlopeAsRatio; }
            set
            {
                setValue(ref _bestFitMinSlopeAsRatio, value);
                setValue(ref _bestFitMinSlopeAsPercent, UnitConversions.Ratio2Percent(value));
            }
        }

        private double _bestFitMinSlopeAsPercent;
        [Cache(-0.02)]
        public double BestFitMinSlopeAsPercent
        {
            get { return _bestFitMinSlopeAsPercent; }
            set
            {
                setValue(ref _bestFitMinSlopeAsPercent, value);
                setValue(ref _bestFitMinSlopeAsRatio, UnitConversions.Percent2Ratio(value));
            }
        }

        private double _bestFitMaxSlopeAsRatio;
        [Cache(-200)]
        public double BestFitMaxSlopeAsRatio
        {
            get { return _bestFitMaxSlopeAsRatio; }
            set
            {
                setValue(ref _bestFitMaxSlopeAsRatio, value);
                setValue(ref _bestFitMaxSlopeAsPercent, UnitConversions.Ratio2Percent(value));
            }
        }

        private double _bestFitMaxSlopeAsPercent;
        [Cache(-10)]
        public double BestFitMaxSlopeAsPercent
        {
            get { return _bestFitMaxSlopeAsPercent; }
            set
            {
                setValue(ref _bestFitMaxSlopeAsPercent, value);
                setValue(ref _bestFitMaxSlopeAsRatio, UnitConversions.Percent2Ratio(value));
            }
        }

        private double _bestFitMinCut;
        [Cache(0.00d)]
        public double BestFitMinCut
        {
            get { return _bestFitMinCut; }
            set
            {
                setValue(ref _bestFitMinCut, value);
            }
        }

        private double _bestFitMaxCut;
        [Cache(1.00d)]
        public double BestFitMaxCut
        {
            get { return _bestFitMaxCut; }
            set
            {
                setValue(ref _bestFitMaxCut, value);
            }
        }

        /// <summary>
        /// NaN means that no slope has been chosen yet. calculateLinearDrain then fits one from the
        /// surface and stores it, and later runs reuse that stored slope until it is set back to
        /// NaN.
        /// </summary>
        private double _linearSlopePercentage = double.NaN;
        public double LinearSlopePercentage
        {
            get { return _linearSlopePercentage; }
            set
            {
                setValue(ref _linearSlopePercentage, value);
                setValue(ref _linearSlopeRatio, UnitConversions.Percent2Ratio(value));
            }
        }

        private double _linearSlopeRatio;
        [JsonIgnore]
        [XmlIgnore]
        public double LinearSlopeRatio
        {
            get { return _linearSlopeRatio; }
            set
            {
                setValue(ref _linearSlopeRatio, value);
                setValue(ref _linearSlopePercentage, UnitConversions.Ratio2Percent(value));
            }
        }

        /// <summary>
        /// Added to the fitted intercept, so the whole linear profile shifts vertically by this
        /// amount. IsRoad flips its sign.
        /// </summary>
        private double _linearOffset;
        [Cache(0)]
        public double LinearOffset
        {
            get { return _linearOffset; }
            set
            {
                setValue(ref _linearOffset, value);
            }
        }

        /// <summary>
        /// NaN means unset. The getter then adopts the Z of the first point and stores it through
        /// the setter, so the value sticks. With no points it stays NaN.
        /// </summary>
        private double _multiFitStartLock = double.NaN;
        public double MultiFitStartLock
        {
            get
            {
                if (double.IsNaN(_multiFitStartLock))
                {
                    // The assignment also returns the value, so the first read both sets the lock
                    // and returns it.
                    if (Points.Count != 0)
                        return MultiFitStartLock = Points[0].Z;
                }

                return _multiFitStartLock;
            }
            set
            {
                setValue(ref _multiFitStartLock, value);
            }
        }

        private double _multiFitEndLock = double.NaN;
        public double MultiFitEndLock
        {
            get
            {
                if (double.IsNaN(_multiFitEndLock))
                {
                    // This mirrors MultiFitStartLock but uses the last point's Z.
                    if (Points.Count != 0)
                        return MultiFitEndLock = Points.Last().Z;
                }

                return _multiFitEndLock;
            }
            set
            {
                setValue(ref _multiFitEndLock, value);
            }
        }

        /// <summary>
        /// The lock type decides how CalculateMultiFitDrain turns the lock elevation into bounds.
        /// It is applied only when the matching ...ElevationUse flag is set.
        /// </summary>
        private LockEnum _multiFitStartLockType;
        [Cache(LockEnum.LesserThan)]
        public LockEnum MultiFitStartLockType
        {
            get { return _multiFitStartLockType; }
            set
            {
                setValue(ref _multiFitStartLockType, value);
            }
        }

        private LockEnum _multiFitEndLockType;
        [Cache(LockEnum.GreaterThan)]
        public LockEnum MultiFitEndLockType
        {
            get { return _multiFitEndLockType; }
            set
            {
                setValue(ref _multiFitEndLockType, value);
            }
        }

        /// <summary>
        /// The four multi-fit slope properties work in pairs: setting either the ratio or the
        /// percent rewrites both backing fields via UnitConversions.
        /// </summary>
        private double _multiFitMaxSlopeAsRatio;
        [Cache(200)]
        public double MultiFitMaxSlopeAsRatio
        {
            get { return _multiFitMaxSlopeAsRatio; }
            set
            {
                setValue(ref _multiFitMaxSlopeAsRatio, value);
                setValue(ref _multiFitMaxSlopeAsPercent, UnitConversions.Ratio2Percent(value));
            }
        }

        private double _multiFitMaxSlopeAsPercent;
        [Cache(10)]
        public double MultiFitMaxSlopeAsPercent
        {
            get { return _multiFitMaxSlopeAsPercent; }
            set
            {
                setValue(ref _multiFitMaxSlopeAsPercent, value);
                setValue(ref _multiFitMaxSlopeAsRatio, UnitConversions.Percent2Ratio(value));
            }
        }

        private double _multiFitMinSlopeAsRatio;
        [Cache(500)]
        public double MultiFitMinSlopeAsRatio
        {
            get { return _multiFitMinSlopeAsRatio; }
            set
            {
                setValue(ref _multiFitMinSlopeAsRatio, value);
                setValue(ref _multiFitMinSlopeAsPercent, UnitConversions.Ratio2Percent(value));
            }
        }

        private double _multiFitMinSlopeAsPercent;
        [Cache(0.02)]
        public double MultiFitMinSlopeAsPercent
        {
            get { return _multiFitMinSlopeAsPercent; }
            set
            {
                setValue(ref _multiFitMinSlopeAsPercent, value);
                setValue(ref _multiFitMinSlopeAsRatio, UnitConversions.Percent2Ratio(value));
            }
        }

        private bool _multiFitStartElevationUse;
        [Cache(false)]
        public bool MultiFitStartElevationUse
        {
            get { return _multiFitStartElevationUse; }
            set
            {
                setValue(ref _multiFitStartElevationUse, value);
            }
        }

        private bool _multiFitEndElevationUse;
        [Cache(false)]
        public bool MultiFitEndElevationUse
        {
            get { return _multiFitEndElevationUse; }
            set
            {
                setValue(ref _multiFitEndElevationUse, value);
            }
        }

        private double _optimizedMinDepth;
        [Cache(0)]
        public double OptimizedMinDepth
        {
            get { return _optimizedMinDepth; }
            set
            {
                setValue(ref _optimizedMinDepth, value);
            }
        }

        private double _optimizedOptimumDepth;
        [Cache(0)]
        public double OptimizedOptimumDepth
        {
            get { return _optimizedOptimumDepth; }
            set
            {
                setValue(ref _optimizedOptimumDepth, value);
            }
        }

        private double _optimizedMinSlopePercent;
        [Cache(0)]
        public double OptimizedMinSlopePercent
        {
            get { return _optimizedMinSlopePercent; }
            set
            {
                setValue(ref _optimizedMinSlopePercent, value);
            }
        }
        /// <summary>
        /// No backing field of its own. It reads and writes through OptimizedMinSlopePercent, so
        /// the percent is the only stored value.
        /// </summary>
        public double OptimizedMinSlopeRatio
        {
            get { return UnitConversions.Percent2Ratio(OptimizedMinSlopePercent); }
            set
            {
                OptimizedMinSlopePercent = UnitConversions.Ratio2Percent(value);
            }
        }

        private double _optimizedMaxSlopePercent;
        public double OptimizedMaxSlopePercent
        {
            get { return _optimizedMaxSlopePercent; }
            set
            {
                setValue(ref _optimizedMaxSlopePercent, value);
            }
        }
        public double OptimizedMaxSlopeRatio
        {
            get { return UnitConversions.Percent2Ratio(OptimizedMaxSlopePercent); }
            set
            {
                OptimizedMaxSlopePercent = UnitConversions.Ratio2Percent(value);
            }
        }

        private SmoothingIntensity _optimizedSlopeSmooth;
        [Cache(SmoothingIntensity.Low)]
        public SmoothingIntensity OptimizedSlopeSmooth
        {
            get { return _optimizedSlopeSmooth; }
            set
            {
                // The preset rate is applied only when the intensity actually changes. A rate set
                // directly afterwards is kept until the intensity is changed again. None gives
                // null, meaning no rate value.
                if (setValue(ref _optimizedSlopeSmooth, value))
                {
                    switch (value)
                    {
                        case SmoothingIntensity.None:
                            OptimizedMaxSlopeChangeRate = null;
                            break;
                        case SmoothingIntensity.Low:
                            OptimizedMaxSlopeChangeRate = 2;
                            break;
                        case SmoothingIntensity.Medium:
                            OptimizedMaxSlopeChangeRate = 0.5;
                            break;
                        case SmoothingIntensity.High:
                            OptimizedMaxSlopeChangeRate = 0.1;
                            break;
                    }
                }
            }
        }

        private double? _optimizedMaxSlopeChangeRate;
        public double? OptimizedMaxSlopeChangeRate
        {
            get { return _optimizedMaxSlopeChangeRate; }
            set
            {
                setValue(ref _optimizedMaxSlopeChangeRate, value);
            }
        }

        private bool _optimizedUseEndAt;
        [Cache(false)]
        public bool OptimizedUseEndAt
        {
            get { return _optimizedUseEndAt; }
            set
            {
                setValue(ref _optimizedUseEndAt, value);
            }
        }

        private double _optimizedEndAtDistance;
        [Cache(20)]
        public double OptimizedEndAtDistance
        {
            get { return _optimizedEndAtDistance; }
            set
            {
                setValue(ref _optimizedEndAtDistance, value);
            }
        }

        private double _optimizedEndAtDepth;
        public double OptimizedEndAtDepth
        {
            get { return _optimizedEndAtDepth; }
            set
            {
                setValue(ref _optimizedEndAtDepth, value);
            }
        }

        /// <summary>
        /// After recalculation X is chainage and Y is elevation, with one entry per point in
        /// Points. GetVectorValue throws if the counts differ.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public List<Point> DrainProfile
        {
            get { return _drainProfile; }
            set
            {
                setValue(ref _drainProfile, value);
            }
        }
        protected List<Point> _drainProfile;

        /// <summary>
        /// Provides a list of points defining the minimum cut profile for the drain. This is
        /// used to draw the drain profile in the width view panel.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public virtual Point[] MinCutProfile
        {
            // Plain storage that raises a notification; nothing in this class computes these
            // points.
            get { return _minCutProfile; }
            set
            {
                setValue(ref _minCutProfile, value);
            }
        }
        protected Point[] _minCutProfile;

        /// <summary>
        /// Provides a list of points defining the maximum cut profile for the drain. This is
        /// used to draw the drain profile in the width view panel.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public virtual Point[] MaxCutProfile
        {
            get { return _maxCutProfile; }
            set
            {
                setValue(ref _maxCutProfile, value);
            }
        }
        protected Point[] _maxCutProfile;

        private bool _minCutGuideUse;
        [Cache(false)]
        public bool MinCutGuideUse
        {
            get { return _minCutGuideUse; }
            set
            {
                setValue(ref _minCutGuideUse, value);
            }
        }

        private double _minCutGuide;
        [Cache(0d)]
        public double MinCutGuide
        {
            get { return _minCutGuide; }
            set
            {
                // Keeps MinCutGuide at or below MaxCutGuide. Setting the minimum to 2 while the
                // maximum is 1.5 raises the maximum to 2. That nested set finds min 2 not greater
                // than 2, so the recursion stops.
                setValue(ref _minCutGuide, value);
                // if max cut guide is less than set min guide, then it is reset to min
                if (MaxCutGuide < value)
                {
                    MaxCutGuide = value;
                }
            }
        }

        private bool _maxCutGuideUse;
        [Cache(false)]
        public bool MaxCutGuideUse
        {
            get { return _maxCutGuideUse; }
            set
            {
                setValue(ref _maxCutGuideUse, value);
            }
        }

        private double _maxCutGuide;
        [Cache(0d)]
        public double MaxCutGuide
        {
            get { return _maxCutGuide; }
            set
            {
                // This is the mirror of the MinCutGuide rule: a maximum set below the current
                // minimum pulls the minimum down to it.
                setValue(ref _maxCutGuide, value);
                // if min cut guide is greater than set max guide, then it is reset to max
                if (MinCutGuide > value)
                {
                    MinCutGuide = value;
                }
            }
        }

        /// <summary>
        /// RecalculateGoesUphillProperty writes this from DrainProfile. It is excluded from JSON,
        /// so JSON clones start with false.
        /// </summary>
        private bool _goesUphill;
        /// <summary>
        /// A Boolean which indicates if the drain is set up to go uphill (the finish
        /// is at a higher elevation than the start). This influences the way in which
        /// autodrains which contain the drain are designed.
        /// </summary>
        [JsonIgnore]
        public bool GoesUphill
        {
            get { return _goesUphill; }
            set
            {
                setValue(ref _goesUphill, value);
            }
        }

        [JsonIgnore]
        [XmlIgnore]
        private TwoDTree.Double.TwoDTree<int> _kDTree { get; set; }

        public DrainLine()
        {
            // The cache restore runs first. Anything the copy constructor sets afterwards
            // therefore overrides the restored values.
            CacheUtil.RestoreFromCache(this);
        }
        /// <summary>
        /// Only the name, deep copies of the points with their tags, and the autodrain link are
        /// copied. Every other setting comes from the cache restore, not from copyFrom.
        /// </summary>
        public DrainLine(DrainLine copyFrom) : this()
        {
            if (copyFrom != null)
            {
                Name = copyFrom.Name;
                if (copyFrom.Points != null)
                    Points = copyFrom.Points.Select(p =>
                    {
                        var newP = new XYZPoint(p.ToPoint3D());
                        newP.Tag = p.Tag;
                        return newP;
                    }).ToObservable();
                AutoDrainLink = copyFrom.AutoDrainLink;
            }
        }

        /// <summary>
        /// Finds the line's point on the line which is closest to the point given
        /// </summary>
        /// <param name="pointUtm">any point on the line</param>
        /// <returns>the nearest point</returns>
        public XYZPoint NearestPoint(Point pointUtm)
        {
            // This may densify Points and rebuild the index first. The result is the nearest
            // stored vertex, not a projection onto a segment.
            checkKDTree();

            return Points[_kDTree.Nearest(pointUtm.X, pointUtm.Y)];
        }

        public (Point pointOnLine, (XYZPoint, XYZPoint) lineSegment) GetNearestPointAndSegmentOnLine(Point pointUtm)
        {
            return GetNearestPointAndSegmentOnLine(pointUtm, out _);
        }
        public (Point pointOnLine, (XYZPoint, XYZPoint) lineSegment) GetNearestPointAndSegmentOnLine(Point pointUtm, out int indexOfStartOfSegment)
        {
            // NaN or infinite coordinates are rejected before the tree query, which could not give
            // a meaningful nearest index for them.
            if (double.IsNaN(pointUtm.X) || double.IsNaN(pointUtm.Y))
                throw new ArgumentOutOfRangeException(nameof(pointUtm), $"was NaN ({pointUtm})");
            if (double.IsInfinity(pointUtm.X) || double.IsInfinity(pointUtm.Y))
                throw new ArgumentOutOfRangeException(nameof(pointUtm), $"was infinity ({pointUtm})");
            checkKDTree();

            // Only the segments that touch the nearest vertex are tested. For nearestIndex 5 the
            // small list is Points[4..6], and a helper result of 1 (its second segment) becomes
            // absolute index 5. At index 0 the list is Points[0..1] with offset 0. At the last
            // vertex only the preceding segment remains.
            var nearestIndex = _kDTree.Nearest(pointUtm.X, pointUtm.Y);
            var list = new List<XYZPoint>(3);

            if (nearestIndex > 0)
                list.Add(Points[nearestIndex - 1]);
            list.Add(Points[nearestIndex]);
            if (nearestIndex != Points.Count - 1)
                list.Add(Points[nearestIndex + 1]);

            var result = list.GetNearestPointAndSegmentOnLine(pointUtm, out indexOfStartOfSegment);
            // The helper returns an index relative to the small list, so the position of the
            // small list's first point within Points is added to make it absolute.
            indexOfStartOfSegment += nearestIndex > 0 ? nearestIndex - 1 : nearestIndex;

            return result;
        }

        /// <summary>
        /// Interpolates Points to have even distances between adjacent points
        /// </summary>
        private void checkKDTree()
        {
            // The index is rebuilt when it is missing or its node count differs from Points.Count.
            // The count is the only test, so moving points without changing how many there are
            // keeps the existing index.
            if (_kDTree == null || _kDTree.NumberOfNodes != Points.Count)
            {
                _kDTree = new TwoDTree.Double.TwoDTree<int>();
                if (Points.Any())
                {
                    // Densifies to segments of at most 2 units before indexing. This can replace
                    // Points, and the loop runs afterwards, so each stored index refers to the new
                    // collection.
                    interpolatePoints(2.0);
                    for (int i = 0; i < Points.Count; i++)
                    {
                        var point = Points[i];
                        _kDTree.Insert(point.X, point.Y, i);
                    }
                }
            }
        }

        /// <summary>
        /// Set only by getAffectedPixels, and only when DrainBottomWidth is above 0. It holds the
        /// buffered bottom outline in plan as a closed ring, since the first point is repeated at
        /// the end.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public List<System.Windows.Point> BankBottomPolygon
        {
            get;
            set;
        }

        /// <summary>
        /// Splits at a plan distance along RealPoints. This drain keeps the part before the split,
        /// and a new drain named with " Split" gets the rest.
        /// </summary>
        public DrainLine SplitDrain(double splitDistance)
        {
            var points = RealPoints.ToList();
            var point3dList = points.Select(point => point.ToPoint3D()).ToList();
            var pointAtSplitPoint = point3dList.PointAtDistanceAlongLine(splitDistance);
            // The loop finds the vertex before the split. With real chainages 0, 10 and 25 and a
            // split at 12, the first prefix longer than 12 ends at index 2, so the vertex at 10 is
            // used. line1 is then 0, 10 and the split point; line2 is the split point and 25.
            var previousPoint = default(Point3D);
            // loop through points
            for (int i = 0; i < points.Count; i++)
            {
                // find segment
                if (point3dList.Take(i + 1).LengthOfPolyline() > splitDistance)
                {
                    previousPoint = points[Math.Max(0, i - 1)];
                    break;
                }
            }
            // If no prefix is longer than splitDistance, for example a split at or past the total
            // length, previousPoint stays default. The user is told and null is returned without
            // changing the drain.
            if (previousPoint == default)
            {
                MessageBoxHelper.Show(Translation._("Unable to split the drain due to an error. Please contact support"));
                return null;
            }
            // create the split point
            var pointAtSplitPointXYZPoint = new XYZPoint(pointAtSplitPoint);

            // create polyline using the split point and the points before it, reset Id and Real in each point
            var line1 = point3dList.Take(point3dList.IndexOf(previousPoint) + 1).Select(point => new XYZPoint(point)).ToList();

            // The same XYZPoint object ends line1 and starts line2.
            line1.Add(pointAtSplitPointXYZPoint);

            //create polyline using the split point and the points after it
            var line2 = point3dList.Skip(point3dList.IndexOf(previousPoint) + 1).Select(point => new XYZPoint(point)).ToList();
            // Going through the RealPoints setter tags every point as real. The new drain comes
            // from the copy constructor, so apart from name, points and link, its settings are
            // cache defaults rather than this drain's settings.
            line2.Insert(0, pointAtSplitPointXYZPoint);

            // set the points of this drain
            RealPoints = line1;

            // return the new drain with real points of the rest of the drain
            return new DrainLine(this)
            {
                Name = Name + " Split",
                RealPoints = line2,
            };
        }

        /// <summary>
        /// Clones each drain, and returns an observable collection of the clones
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public static ObservableCollection<DrainLine> CloneList(IEnumerable<DrainLine> source)
        {
            // Each clone is built with the copy constructor, so only names, points and autodrain
            // links carry over.
            if (source == null)
                return null;
            return source.Select((sourceDrainLine) => new DrainLine(sourceDrainLine))?.ToObservable();
        }

        /// <summary>
        /// Reverses the array of points, effectively reversing the direction of the
        /// drain.
        /// </summary>
        public virtual void ReversePoints()
        {
            // A new reversed collection goes through the Points setter, so the real/interpolated
            // views are rebuilt. DrainProfile is left as it was.
            if (Points == null)
                return;

            Points = Points.Reverse().ToObservable();
        }

        /// <summary>
        /// Recalculate the list of drain chainage / elevation points
        /// </summary>
        /// <param name="designRaster"></param>
        public void SetDrainProfileFromSurface(RasterStoreFast designRaster, bool alwaysDecreaseElevation = false, double minSlopePercent = 0)
        {
            // No real points means nothing to sample, so the method returns quietly. A null
            // raster, by contrast, throws.
            if (RealPoints == null)
            {
                return;
            }

            if (designRaster == null)
                throw new ArgumentNullException(nameof(designRaster));
            // Points is densified to half the raster cell size first, so the profile samples the
            // surface at least twice per cell along the line.
            interpolatePoints(designRaster);
            DrainProfile = GetPointsAsChainage(designRaster, alwaysDecreaseElevation, minSlopePercent).ToList();
        }
        private void interpolatePoints(RasterStoreFast raster)
        {
            // Example: cells 1 × 0.5 give a maximum segment length of 0.25.
            interpolatePoints(Math.Min(raster.CellWidth, raster.CellHeight) / 2.0);
        }

        protected virtual void interpolatePoints(double maxSegmentLength)
        {
            // If the densified list has as many points as Points already holds, nothing is done.
            // This is what stops repeated calls from rebuilding an already densified drain.
            var newPoints = RealPoints.LimitSegmentLength(maxSegmentLength).ToList();

            if (Points.Count == newPoints.Count)
                return;

            // The boolean tags set here are what the Points setter uses to split real points from
            // interpolated ones.
            RealPoints.MarkAllNewPointsWithBooleanTag(newPoints, false);
            // * NOTE: Not using property RealPoints, as that would set the tag to true, and the points are
            //		   already real, just with a new tag
            Points = newPoints.ToObservable();
        }

        /// <summary>
        /// Calculates the drain profiles by cut (max, min, preferred) and the profile of the drain itself.
        /// </summary>
        /// <param name="workingDesign">the design surface for which we are calculating profiles</param>
        /// <param name="previousDesign">the lower / prior surface, normally the original ground or prior FG layer</param>
        /// <param name="backupName"></param>
        public void RecalculateDrainProfileFromSettings(RasterStoreFast workingDesign, RasterStoreFast previousDesign, LengthTypes multiFitLengthType = LengthTypes.Meters, bool multiFitMessageAlarm = true, string backupName = null, CancellationToken cancellationToken = default)
        {
            // Densifies Points to the working raster, then samples it. Each creation method builds
            // DrainProfile from those samples, one entry per point.
            if (RealPoints == null)
                return;
            if (workingDesign == null)
                throw new ArgumentNullException(nameof(workingDesign));

            interpolatePoints(workingDesign);

            var surfaceDistancesAndValues = GetPointsAsChainage(workingDesign);

            switch (CreateMethod)
            {
                case DrainCreateMethod.Linear:
                    DrainProfile = calculateLinearDrain(surfaceDistancesAndValues, cancellationToken);
                    break;

                case DrainCreateMethod.BestFit:
                    // previousDesign is not null-checked. When it is null, GetPointsAsChainage
                    // uses each point's own Z as the previous surface.
                    var previousSurfaceDistancesAndValues = GetPointsAsChainage(previousDesign);
                    DrainProfile = CalculateBestFitDrain(IsRoad,
                        surfaceDistancesAndValues,
                        previousSurfaceDistancesAndValues,
                        BestFitMinSlopeAsPercent,
                        BestFitMaxSlopeAsPercent,
                        BestFitMinCut,
                        BestFitMaxCut,
                        cancellationToken).ToList();
                    break;

                case DrainCreateMethod.MultiFit:
                    // When a lock is off, the elevation becomes MinValue and the type null.
                    // CalculateMultiFitDrain maps a null type to no bounds, so that MinValue never
                    // reaches the solver.
                    var fitStartLock = MultiFitStartElevationUse ? MultiFitStartLock : double.MinValue;
                    var fitStartLockType = MultiFitStartElevationUse ? (LockEnum?)MultiFitStartLockType : null;
                    var fitEndLock = MultiFitEndElevationUse ? MultiFitEndLock : double.MinValue;
                    var fitEndLockType = MultiFitEndElevationUse ? (LockEnum?)MultiFitEndLockType : null;
                    var newProfileList = CalculateMultiFitDrain(surfaceDistancesAndValues,
                                                                fitStartLock,
                                                                fitStartLockType,
                                                                fitEndLock,
                                                                fitEndLockType,
                                                                MultiFitMaxSlopeAsPercent,
                                                                MultiFitMinSlopeAsPercent,
                                                                MultiFitCutFillRatio,
                                                                out bool result,
                                                                out string resultMessage,
                                                                multiFitLengthType,
                                                                cancellationToken).ToList();
                    // DrainProfile is replaced only on success. A failed fit keeps the previous
                    // profile, records the failure in DidMultiFitSucceed and can show the solver's
                    // message.
                    DidMultiFitSucceed = result;
                    if (result)
                    {
                        // One last cancel check before committing results to the object
                        cancellationToken.ThrowIfCancellationRequested();

                        DrainProfile = newProfileList;
                    }
                    else
                    {
                        if (multiFitMessageAlarm)
                            MessageBoxHelper.Show(Translation._("Couldn’t create a drain design for '{0}'.", Name ?? backupName)
                                                    + Environment.NewLine
                                                    + Translation._("Reason: ")
                                                    + Translation._(resultMessage),
                                                    Translation._("Multi fit design alert"));
                    }
                    break;
            }

        }

        /// <summary>
        /// Linear calcs
        /// </summary>
        /// <param name="surfaceDistancesAndValues"></param>
        protected List<Point> calculateLinearDrain(IEnumerable<Point> surfaceDistancesAndValues, CancellationToken cancellationToken)
        {
            // A null or empty sample set yields a null profile rather than an empty list.
            if (surfaceDistancesAndValues == null || !surfaceDistancesAndValues.Any())
                return null;

            var intercept = double.NaN;
            if (double.IsNaN(LinearSlopePercentage))
            {
                // The fit is on chainage against elevation, so the slope comes out as rise per
                // unit length. Slopes below 1e-7 in magnitude are snapped to exactly 0. The slope
                // is converted to a percent only after the intercept has been taken. Example:
                // slope -0.004, intercept 50 and offset 0.3 give -0.4%, and at chainage 100 the
                // profile is 49.9.
                var result = LineOfBestFit.GetLineOfBestFit(surfaceDistancesAndValues.ToList());
                LinearSlopePercentage = result.Slope;
                if (Math.Abs(LinearSlopePercentage) < 0.0000001)
                    LinearSlopePercentage = 0;

                intercept = result.Intercept + LinearOffset;

                LinearSlopePercentage = 100 * LinearSlopePercentage;
            }
            else
            {
                // ensure that slopes are accurate to the same level of precision
                var result = LineOfBestFit.GetLineOfBestFitWhenSlopeConstant(surfaceDistancesAndValues.ToList(), LinearSlopePercentage);
                // With a fixed slope only the intercept is fitted, and the offset is added the
                // same way as in the free fit.
                intercept = result.Intercept + LinearOffset;
            }
            // Cancellation is checked once, after fitting and before the profile list is built.
            cancellationToken.ThrowIfCancellationRequested();
            // The profile keeps each sample's chainage, and its elevation follows a straight line.
            return surfaceDistancesAndValues.Select(
                point => new Point(point.X, LinearSlopePercentage / 100 * point.X + intercept)).ToList();
        }

        /// <summary>
        /// Returns lines chainage and its values
        /// </summary>
        /// <param name="elevationRaster">The surface, or elevation raster to use in the calculation</param>
        /// <param name="alwaysDecreaseElevation"></param>
        /// <param name="minSlopePercent"></param>
        /// <returns>points with x=chainage, y=elevation</returns>
        public IEnumerable<Point> GetPointsAsChainage(RasterStoreFast elevationRaster = null, bool alwaysDecreaseElevation = false, double minSlopePercent = 0, CancellationToken cancellationToken = default)
        {
            // An iterator, so nothing runs until it is enumerated, and cancellation is checked as
            // each point is produced. With no points it yields nothing.
            if (Points?.Any() != true)
                yield break;

            double minSlopeFraction = 0.01 * minSlopePercent;

            var previousPoint = Points.First();
            var totalDistance = 0.0;
            var z = previousPoint.Z;
            if (elevationRaster != null)
            {
                // A surface value equal to the raster's NullValue falls back to the point's own Z.
                z = elevationRaster.GetRasterValueClosestQuad(previousPoint);
                if (z == elevationRaster.NullValue)
                    z = previousPoint.Z;
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The first output is always at chainage 0.
            yield return new Point(0, z.RoundToNearest());

            foreach (var point in Points.Skip(1))
            {
                var xDelta = point.X - previousPoint.X;
                var yDelta = point.Y - previousPoint.Y;
                // Chainage accumulates plan distance only; Z plays no part in it.
                var distance = Math.Sqrt(xDelta * xDelta + yDelta * yDelta);
                totalDistance += distance;
                z = point.Z;
                if (elevationRaster != null)
                {
                    z = elevationRaster.GetRasterValueClosestQuad(point);
                    if (z == elevationRaster.NullValue)
                        z = point.Z;
                }
                if (alwaysDecreaseElevation)
                {
                    // This caps z so that each step descends by at least distance × slope, and
                    // never by less than 1e-7. Example: previous Z 10, step 2 and 1% give at most
                    // 9.98.
                    z = Math.Min(z, previousPoint.Z - Math.Max(0.0000001, distance * minSlopeFraction));
                }

                yield return new Point(totalDistance.RoundToNearest(), z.RoundToNearest());
                // save z value for next iteration
                previousPoint = point;
                // The capped z is written into previousPoint, so the next cap chains from the
                // lowered elevation rather than from the surface.
                if (alwaysDecreaseElevation)
                    previousPoint.Z = z;
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Returns a raster-sized bit mask of the cells that lie inside the drain's plan footprint:
        /// the centreline buffered by half the bottom width plus the batter allowance.
        /// </summary>
        public BitArray2D getAffectedPixels(RasterStoreFast rasterStore, CancellationToken cancellationToken = default)
        {
            var result = rasterStore.MakeBitArray2D();
            // With fewer than two points there is no line to buffer, and the mask stays empty.
            if (Points.Count <= 1)
            {
                return result;
            }

            // Clipper works on integer coordinates. Scaling by 100 keeps two decimal places, and
            // the results are divided by the same factor on the way back.
            var doubleMultiplier = 100.0;
            var drainCenter = Points.Select(p => new IntPoint(p.X * doubleMultiplier, p.Y * doubleMultiplier)).ToList();
            // Get the exterior line around the drain (not the bottom width, just the outer boundaries)
            if (DrainBottomWidth > 0)
            {
                // ClipperOffset takes a miter limit of 2 and an arc tolerance of 0.25 scaled
                // units. An open path with round ends buffers the polyline, including rounded
                // caps.
                ClipperOffset co = new ClipperOffset(2d, 0.25d);
                co.AddPath(drainCenter, JoinType.jtRound, EndType.etOpenRound);
                List<List<IntPoint>> outer = new List<List<IntPoint>>();
                // The buffer is half the bottom width, scaled. It is at least 0.5 scaled units, so
                // very small widths still produce a ring.
                co.Execute(ref outer, Math.Max(DrainBottomWidth / 2 * doubleMultiplier, 0.5));
                // An empty result is reported to the user and then raised as cancellation, which
                // lets callers that handle cancellation stop the operation.
                if (outer.Count == 0)
                {
                    MessageBoxHelper.Show(Translation._("Drain Bottom Width is too small.") + Environment.NewLine + Translation._("Please use bigger Drain Bottom Width."), Translation._("Error"));
                    throw new OperationCanceledException();
                }
                BankBottomPolygon = outer[0].Select(p => new System.Windows.Point(p.X / doubleMultiplier, p.Y / doubleMultiplier)).ToList();
                BankBottomPolygon.Add(BankBottomPolygon.FirstOrDefault());
            }

            cancellationToken.ThrowIfCancellationRequested();

            // When batters are used, 100 units are added beyond the bottom edge, and the sum is
            // capped. For example, width 4 gives min(100, 2 + 100) = 100; without batters it gives
            // 2.
            var batterExtra = 100.0;
            if (!BatterAngleUse)
                batterExtra = 0;

            var batterWidth = Math.Min(MAX_DRAIN_WIDTH, (DrainBottomWidth / 2) + batterExtra);

            // Get the exterior line around the drain itself
            ClipperOffset clipperOffset = new ClipperOffset(2d, 0.25d);
            clipperOffset.AddPath(drainCenter, JoinType.jtRound, EndType.etOpenRound);
            List<List<IntPoint>> clipperOffsetResults = new List<List<IntPoint>>();
            // The same round-ended buffer as above, at the full footprint width.
            clipperOffset.Execute(ref clipperOffsetResults, batterWidth * doubleMultiplier);
            var optimisedOffsetPoints = clipperOffsetResults[0].Select(p => new System.Windows.Point(p.X / doubleMultiplier, p.Y / doubleMultiplier)).ToList();
            // optimise the number of points, further from the drain this is particularly optimised
            optimisedOffsetPoints = LineSimplifier.DouglasPeuckerRingReduction(optimisedOffsetPoints, 0.01);

            // Rasterise to locations rather than store points ... on screen its not visible
            foreach (Point<int> pointOnRaster in RasterMorphs.GridPointsInPolygonByScanLineOblique(rasterStore, optimisedOffsetPoints, cancellationToken))
            {
                // The scan-line routine yields the raster cells inside the simplified ring, and
                // each one is flagged true.
                result[pointOnRaster] = true;
            }
            return result;
        }

        /// <summary>
        /// Updates the existing elevation if the surface position (grid point) is within or on the boundary
        /// around the drain
        /// There may be some options in SO here: http://stackoverflow.com/questions/3814946/distance-between-two-polylines
        /// </summary>
        /// <param name="designRaster">Elevations of the surface</param>
        /// <param name="utmPoint">Point at which we want a drain valung</param>
        /// <param name="existingResult">the lower valued surface we want to update to (allows other drains to be updated to, and reuse this function)</param>
        /// <param name="closestDistance">the distance from the drain</param>
        /// <returns></returns>
        public double GetVectorValue(RasterStoreFast designRaster, System.Windows.Point utmPoint, double existingResult, out double closestDistance)
        {
            // The method needs DrainProfile to hold exactly one entry per point in Points. It must
            // therefore be recalculated after any change that alters the point count.
            if (designRaster == null)
                throw new ArgumentNullException(nameof(designRaster));
            if (Points == null)
                throw new ArgumentNullException(nameof(Points));
            if (DrainProfile == null || DrainProfile.Count != Points.Count)
                throw new Exception("Drain profile doesn't match expectations");

            // This uses the list extension over all of Points, not this class's tree-based
            // overload, so every segment is tested.
            var (pointOnLine, lineSegment) = Points.GetNearestPointAndSegmentOnLine(utmPoint, out int indexOfStartOfSegment);
            var (startEndPoints, endEndPoints) = lineSegment;

            closestDistance = (pointOnLine - utmPoint).Length;

            // Points beyond MAX_DRAIN_WIDTH, and batter cases that are switched off, return
            // existingResult unchanged.
            var result = existingResult;
            // is the pixel within the drain polygon?  If so, replace the design value with the drain value
            if (closestDistance <= MAX_DRAIN_WIDTH)
            {
                // are we before the first point, or following the last point?
                var percentageAlongSegment = startEndPoints == endEndPoints ? 0 : PolyLineUtils.ProportionOfDistanceAlongSegment(startEndPoints, endEndPoints, pointOnLine);
                // Linear interpolation of the profile along the nearest segment. Ends at 10 and
                // 9.8 with the point 25% along give 9.95. A zero-length segment uses the start
                // value.
                var bottomWidthElevation = DrainProfile[indexOfStartOfSegment].Y * (1 - percentageAlongSegment) + DrainProfile[indexOfStartOfSegment + 1].Y * percentageAlongSegment;
                if (closestDistance < DrainBottomWidth / 2)
                {
                    result = bottomWidthElevation;
                }
                else
                {
                    if (BatterAngleUse
                        && BatterAnglePercentage != 0)
                    {
                        // Example: 5% drain, bottom width 4, plan distance 5. batterDepth is 3,
                        // the rise is 0.15, so a bottom elevation of 9.95 gives 10.10.
                        var batterDepth = closestDistance - DrainBottomWidth / 2;

                        result = Math.Tan(UnitConversions.Deg2Rad(BatterAngleDegrees)) * batterDepth + bottomWidthElevation;

                        if (!ForceBatters)
                        {
                            // Unless batters are forced, a drain can only lower the existing value
                            // and a road can only raise it. Once the batter passes the existing
                            // surface, the existing value wins.
                            result = IsRoad ? Math.Max(result, existingResult) : Math.Min(result, existingResult);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Multi fit tangent algorithm, using iterative best fit algorithm with error threshold.
        /// </summary>
        /// <param name="surfaceDistancesAndValues"></param>
        /// <param name="startLock">start elevation</param>
        /// <param name="startLockType">how the start elevation is locked</param>
        /// <param name="endLock">end elevation</param>
        /// <param name="endLockType">how the end elevation is locked</param>
        /// <param name="maxSlope">max cuttings ratio</param>
        /// <param name="minSlope">max fill ratio</param>
        /// <param name="cutFillRatio">cutting and filling ratio</param>
        /// <param name="result">result cutting and filling bool</param>
        /// <param name="resultMessage">result cutting and filling message</param>
        /// <param name="lengthType">The length type the display in</param>
        /// <returns></returns>
        public static IEnumerable<Point> CalculateMultiFitDrain(IEnumerable<Point> surfaceDistancesAndValues, double startLock, LockEnum? startLockType,
            double endLock, LockEnum? endLockType, double maxSlope, double minSlope, double cutFillRatio, out bool result, out string resultMessage, LengthTypes lengthType, CancellationToken cancellationToken = default)
        {
            // Returns one fitted point per input sample. Samples that share a chainage with the
            // one before are fitted once and then reuse that value.
            var surfacePoints = surfaceDistancesAndValues.ToList();
            // new points
            List<Point> newPoints = new List<Point>();

            result = false;
            resultMessage = string.Empty;

            try
            {
                // set the default return empty message
                List<Point> pointsForFitting = new List<Point>();

                #region handle vertical segments, reduce duplicate records
                // Drops samples whose chainage equals the last kept one, so the solver sees one
                // elevation per chainage. Chainages 0, 2, 2 and 4 become 0, 2 and 4.
                var previousX = 0d;
                var i = 0;

                foreach (var surfaceDistanceAndValues in surfacePoints)
                {
                    if (i != 0 && previousX == surfaceDistanceAndValues.X)
                        continue;
                    pointsForFitting.Add(surfaceDistanceAndValues);
                    previousX = surfaceDistanceAndValues.X;
                    i++;
                }
                #endregion

                double[] testSurface = pointsForFitting.Select(p => p.Y).ToArray();

                // convert enum to lib enum
                OptimisationHelpers.DrainBalanceLimits.LengthTypes lib_lengthType = OptimisationHelpers.DrainBalanceLimits.LengthTypes.metric;
                try
                {
                    // The enum is mapped by name, and any name the solver's enum lacks falls back
                    // to metric.
                    lib_lengthType = (OptimisationHelpers.DrainBalanceLimits.LengthTypes)Enum.Parse(typeof(OptimisationHelpers.DrainBalanceLimits.LengthTypes), lengthType.ToString());
                }
                catch (Exception)
                {
                    lib_lengthType = OptimisationHelpers.DrainBalanceLimits.LengthTypes.metric;
                }

                // set the settings
                OptimisationHelpers.DrainBalanceLimits drainBalanceLimits = new OptimisationHelpers.DrainBalanceLimits()
                {
                    PointsCount = pointsForFitting.Count(),
                    DrainLengthM = pointsForFitting[pointsForFitting.Count - 1].X - pointsForFitting[0].X,
                    MaxSlopePerCent = maxSlope,
                    MinSlopePerCent = minSlope,
                    CutFillRatio = cutFillRatio,
                    LengthType = lib_lengthType,
                };

                // split the element into parts to fit to library
                switch (startLockType)
                {
                    // LesserThan becomes an upper bound only, GreaterThan a lower bound only, and
                    // EqualTo pins both. A null type leaves the start free.
                    case LockEnum.LesserThan:
                        drainBalanceLimits.MinStartElevationM = null;
                        drainBalanceLimits.MaxStartElevationM = startLock;
                        break;
                    case LockEnum.GreaterThan:
                        drainBalanceLimits.MinStartElevationM = startLock;
                        drainBalanceLimits.MaxStartElevationM = null;
                        break;
                    case LockEnum.EqualTo:
                        drainBalanceLimits.MinStartElevationM = startLock;
                        drainBalanceLimits.MaxStartElevationM = startLock;
                        break;
                    default:
                        drainBalanceLimits.MinStartElevationM = null;
                        drainBalanceLimits.MaxStartElevationM = null;
                        break;
                }

                switch (endLockType)
                {
                    // The end lock follows the same mapping as the start lock.
                    case LockEnum.LesserThan:
                        drainBalanceLimits.MinEndElevationM = null;
                        drainBalanceLimits.MaxEndElevationM = endLock;
                        break;
                    case LockEnum.GreaterThan:
                        drainBalanceLimits.MinEndElevationM = endLock;
                        drainBalanceLimits.MaxEndElevationM = null;
                        break;
                    case LockEnum.EqualTo:
                        drainBalanceLimits.MinEndElevationM = endLock;
                        drainBalanceLimits.MaxEndElevationM = endLock;
                        break;
                    default:
                        drainBalanceLimits.MinEndElevationM = null;
                        drainBalanceLimits.MaxEndElevationM = null;
                        break;
                }

                // fit the drain
                LpSolver.lpsolver solver = new LpSolver.lpsolver();

                // The solver returns one value per fitted point, and that value is added to the
                // surface elevation below. The callback reports the token's state to the solver,
                // so cancelling can stop it. result is filled by reference.
                double[] multiFit = new double[pointsForFitting.Count];
                multiFit = solver.BalanceDrain(testSurface, drainBalanceLimits, ref result, (number, message) => cancellationToken.IsCancellationRequested);

                int points_cur_idx = 0;
                int points_source_idx = 0;
                foreach (var surfaceDistanceAndValues in surfacePoints)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Rebuilds the full-length list. With chainages 0, 2, 2 and 4, the second 2
                    // repeats fitted point 1, so the output keeps four points that line up with
                    // the input.
                    if (points_cur_idx != 0 && surfacePoints[points_cur_idx - 1].X == surfaceDistanceAndValues.X)
                    {
                        // vertical point
                        if (surfacePoints[points_cur_idx - 1].X == surfaceDistanceAndValues.X)
                        {
                            newPoints.Add(new Point(pointsForFitting[points_source_idx - 1].X, pointsForFitting[points_source_idx - 1].Y + multiFit[points_source_idx - 1]));
                            points_cur_idx++;
                        }
                    }
                    else
                    {
                        newPoints.Add(new Point(pointsForFitting[points_source_idx].X, pointsForFitting[points_source_idx].Y + multiFit[points_source_idx]));
                        points_cur_idx++;
                        points_source_idx++;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                {
                    resultMessage = ex.InnerException.Message;
                }
                else
                {
                    resultMessage = Translation._(ex.Message);
                }
            }

            return newPoints;
        }

        /// <summary>
        /// Fits a profile to the given chainage and elevation points using depth and slope limits,
        /// and can taper the final stretch to a set depth. The output has the same count as the
        /// input.
        /// </summary>
        public static List<Point> CalculateOptimumDepthDrain(
            IEnumerable<Point> existingProfile, double? minDepth, double optimumDepth,
            double minSlopePercent, double maxSlopePercent, double? maxSlopeChangePercentPerMeter,
            bool endAtGivenDepth, double endAtDepth, double distanceToEndDepth,
            out bool isOptimal,
            CancellationToken cancellationToken = default)
        {
            var list = existingProfile?.ToList() ?? new List<Point>();
            var results = new List<Point>();
            // Zero or one point skips the solver and is reported as optimal. With endAtGivenDepth,
            // a single point's Y is replaced by endAtDepth itself.
            if (list.Count <= 1)
            {
                isOptimal = true;
                if (endAtGivenDepth && list.Count == 1)
                {
                    list[0] = new Point(list[0].X, endAtDepth);
                }
                return list;
            }
            isOptimal = false;

            #region handle vertical segments, reduce duplicate records
            var pointsForFitting = new List<Point>();
            var previousX = 0d;
            var i = 0;
            foreach (var surfaceDistanceAndValues in list)
            {
                if (i != 0 && previousX == surfaceDistanceAndValues.X)
                    continue;
                pointsForFitting.Add(surfaceDistanceAndValues);
                previousX = surfaceDistanceAndValues.X;
                i++;
            }
            #endregion

            // turn off optimisation if the minDepth parameter was set above the optimum
            if (minDepth.HasValue && minDepth > optimumDepth)
            {
                // The optimum is raised to the minimum depth, so the solver is never asked for an
                // optimum that is shallower than the minimum.
                optimumDepth = minDepth.Value;
            }
            var optimumSettings = new OptimisationHelpers.DrainOptimizerLimits
            {
                MinDepthM = minDepth,
                OptimumDepthM = optimumDepth,
                EndAtDepthM = endAtGivenDepth ? endAtDepth : (double?)null,
                DistanceToEndDepthM = distanceToEndDepth,
                MinSlopePerCent = minSlopePercent,
                MaxSlopePerCent = maxSlopePercent,
                MaxSlopeChangePercentPerMeter = maxSlopeChangePercentPerMeter,
            };

            var solver = new LpSolver.lpsolver();
            // The same duplicate-chainage reduction and re-expansion as in CalculateMultiFitDrain.
            // Here the full points, not just their elevations, go to the solver.
            var multiFit = solver.OptimizeDrain(pointsForFitting, optimumSettings, ref isOptimal, (number, message) => cancellationToken.IsCancellationRequested);
            var points_cur_idx = 0;
            var points_source_idx = 0;
            foreach (var surfaceDistanceAndValues in list)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (points_cur_idx != 0 && list[points_cur_idx - 1].X == surfaceDistanceAndValues.X)
                {
                    // vertical point
                    if (list[points_cur_idx - 1].X == surfaceDistanceAndValues.X)
                    {
                        results.Add(new Point(pointsForFitting[points_source_idx - 1].X, pointsForFitting[points_source_idx - 1].Y + multiFit[points_source_idx - 1]));
                        points_cur_idx++;
                    }
                }
                else
                {
                    points_source_idx++;
                    results.Add(new Point(pointsForFitting[points_source_idx - 1].X, pointsForFitting[points_source_idx - 1].Y + multiFit[points_source_idx - 1]));
                    points_cur_idx++;
                }
            }
            if (endAtGivenDepth)
            {
                // force set the last bit of the line to the depth, and then smooth it back through the range set by
                // distanceToEndDepth
                double lastX = list[list.Count - 1].X;
                // Points beyond lastX - distanceToEndDepth are re-laid on a straight line. The
                // line runs from the fitted value at startX to the last surface value minus
                // endAtDepth. Example: last surface 50, depth 1.5 and 49 at startX 80 with lastX
                // 100 give 48.75 at 90 and 48.5 at 100.
                double startX = lastX - distanceToEndDepth;
                int indexOfSegmentAtIntersection = 0;
                double intersectingY = PolyLineUtils.InterpolateForY(results, startX, ref indexOfSegmentAtIntersection);
                double endDifference = list[list.Count - 1].Y - endAtDepth;
                double startDifference = endDifference - intersectingY;
                // Indices into list and results match because the expansion above keeps the counts
                // equal. With distanceToEndDepth 0 no point lies beyond startX, so nothing
                // changes.
                for (var index = list.Count - 1; index >= 0 && list[index].X > startX; index--)
                {
                    results[index] = new Point(results[index].X, endDifference - (lastX - results[index].X) / distanceToEndDepth * startDifference);
                }
            }
            return results;
        }

        /// <summary>
        /// Implements greedy algorithm best fit algorithm between max and min slope constraints
        /// </summary>
        /// <param name="surfaceDistancesAndValues"></param>
        /// <param name="surfaceDistancesAndValuesPrevious"></param>
        /// <param name="minSlope"></param>
        /// <param name="maxSlope"></param>
        /// <param name="minCut"></param>
        /// <param name="maxCut"></param>
        /// <returns></returns>
        public static List<Point> CalculateBestFitDrain(bool isDrain, IEnumerable<Point> surfaceDistancesAndValues, IEnumerable<Point> surfaceDistancesAndValuesPrevious,
                                                   double minSlope, double maxSlope, double minCut, double maxCut, CancellationToken cancellationToken = default)
        {
            // Both lists are read by the same index, so the previous surface needs at least as
            // many samples as the working one. An empty working list returns an empty profile.
            var _surfaceDistancesAndValuesWorking = surfaceDistancesAndValues.ToList();
            var _surfaceDistancesAndValuesPrevious = surfaceDistancesAndValuesPrevious.ToList();
            // When the flag is true this takes the higher of the working value and previous minus
            // minCut, otherwise the lower. RecalculateDrainProfileFromSettings passes IsRoad as
            // the flag.
            double getMinCutElevation(int index)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (isDrain)
                    return Math.Max(_surfaceDistancesAndValuesWorking[index].Y, _surfaceDistancesAndValuesPrevious[index].Y - minCut);
                else
                    return Math.Min(_surfaceDistancesAndValuesWorking[index].Y, _surfaceDistancesAndValuesPrevious[index].Y - minCut);
            }
            if (_surfaceDistancesAndValuesWorking?.Any() != true)
                    return new List<Point>();

            //algorithm steps 1. apply min cut 
            var sdaList = new List<Point>(_surfaceDistancesAndValuesWorking.Count) { new Point(0, getMinCutElevation(0)) };
            // fwd min/max slope pass
            for (int i = 0; i < _surfaceDistancesAndValuesWorking.Count - 1; i++)
            {
                // Forward pass: each point is the lower of its min-cut elevation and the previous
                // point plus the run × minSlope%. Example: 10, run 2 and -1% cap the next point at
                // 9.98; a min-cut value of 9.99 therefore gives 9.98.
                var currElevation = sdaList[i].Y; // some elevation Z1
                var topAllowableSlope = getMinCutElevation(i + 1); // Z2 at the next step from Z1
                var xDiff = _surfaceDistancesAndValuesWorking[i + 1].X - _surfaceDistancesAndValuesWorking[i].X;
                var approvedMinSlope = currElevation + xDiff * minSlope / 100; // allowed min slope in %
                topAllowableSlope = topAllowableSlope <= approvedMinSlope ? topAllowableSlope : approvedMinSlope; // allowed top slope in %
                sdaList.Add(new Point(_surfaceDistancesAndValuesWorking[i + 1].X, topAllowableSlope));
            }
            // rev max skope pass
            for (int i = sdaList.Count - 1; i > 0; i--)
            {
                // Reverse pass: each earlier point is lowered to at most the later point minus run
                // × maxSlope%. With -10%, a later point of 9 and a run of 2, an earlier 9.5
                // becomes 9.2, limiting that drop to 10%.
                var currElevation = sdaList[i].Y;
                var xDiff = sdaList[i].X - sdaList[i - 1].X;
                var approvedMaxSlope = currElevation - xDiff * (maxSlope / 100); // allowed max slope in any direction
                var newElevation = sdaList[i - 1].Y >= approvedMaxSlope? approvedMaxSlope: sdaList[i - 1].Y;
                sdaList[i - 1] = new Point(sdaList[i - 1].X, newElevation);
            }

            // 3. honour the max cut by adjusting the final profile
            for (int i = 0; i < _surfaceDistancesAndValuesWorking.Count; i++)
            {
                // The max-cut rule runs last, so it takes precedence over both slope passes.
                // Previous 10, profile 8.5 and maxCut 1 lift the point to 9.
                var previous = _surfaceDistancesAndValuesPrevious[i].Y;
                var current = sdaList[i].Y;
                if (previous - current > maxCut)
                {
                    current = previous - maxCut;
                    sdaList[i] = new Point(sdaList[i].X, current);
                }
            }
            return sdaList;
        }

        /// <summary>
        /// Goes through the <see cref="DrainProfile"/> and determines if the drain profile has any sections
        /// which are higher than preceding sections of the drain
        /// </summary>
        public void RecalculateGoesUphillProperty()
        {
            // Fewer than two profile points count as not uphill.
            if (DrainProfile == null || !DrainProfile.Skip(1).Any())
            {
                GoesUphill = false;
                return;
            }
            var previous = DrainProfile.First();
            foreach (var point in DrainProfile.Skip(1))
            {
                // Any single rise between consecutive profile points is enough. The sequence 10,
                // 9.8, 9.9 is uphill at its third point.
                if (point.Y > previous.Y)
                {
                    GoesUphill = true;
                    return;
                }
                previous = point;
            }
            GoesUphill = false;
        }

        public override string ToString()
        {
            return Name;
        }

        public string ToStringForActivityLog()
        {
            // The length is taken over all of Points, interpolated points included. Create methods
            // other than the three handled below throw.
            var result = Translation._("Drain:") + " " + Name + Environment.NewLine
                       + Translation._("Type:") + " " + Translation._(CreateMethod.Description()) + Environment.NewLine
                       + Translation._("Length:") + " " + Units.FormatAsChosenLengthUnits(Points.Length(), "F2") + Environment.NewLine;
            switch (CreateMethod)
            {
                case DrainCreateMethod.BestFit:
                    result += Translation._("Min Slope:") + " " + (BestFitMinSlopeAsPercent).ToString("F2") + "%" + Environment.NewLine
                           + Translation._("Max Slope:") + " " + (BestFitMaxSlopeAsPercent).ToString("F2") + "%" + Environment.NewLine
                           + Translation._("Min Cut:") + " " + Units.FormatAsChosenLengthUnits(BestFitMinCut, "F2") + Environment.NewLine
                           + Translation._("Max Cut:") + " " + Units.FormatAsChosenLengthUnits(BestFitMaxCut, "F2") + Environment.NewLine
                    ;
                    break;
                case DrainCreateMethod.Linear:
                    result += Translation._("Slope:") + " " + (LinearSlopePercentage).ToString("F2") + "%" + Environment.NewLine
                           + Translation._("Offset:") + " " + Units.FormatAsChosenLengthUnits(LinearOffset, "F2")
                    ;
                    break;
                case DrainCreateMethod.MultiFit:
                    result += Translation._("Min Slope:") + " " + (MultiFitMinSlopeAsPercent).ToString("F2") + "%" + Environment.NewLine
                            + Translation._("Max Slope:") + " " + (MultiFitMaxSlopeAsPercent).ToString("F2") + "%" + Environment.NewLine
                            ;
                    if (MultiFitStartElevationUse)
                    {
                        result += Translation._("Start elevation was set to be {0} {1}", Translation._(MultiFitStartLockType.Description().ToLower()), Units.FormatAsChosenLengthUnits(MultiFitStartLock, "F2"));
                        result += Environment.NewLine;
                    }
                    // lock end 
                    if (MultiFitEndElevationUse)
                    {
                        result += Translation._("End elevation was set to be {0} {1}", Translation._(MultiFitEndLockType.Description().ToLower()), Units.FormatAsChosenLengthUnits(MultiFitEndLock, "F2"));
                        result += Environment.NewLine;
                    }
                    break;
                default:
                    throw new NotSupportedException();
            }

            // Lock backslope
            result += Translation._("Lock Backslope") + ": " + (ForceBatters ? "Yes" : "No") + Environment.NewLine;

            // Bottom width
            result += Translation._("Bottom Width") + ": " + Units.FormatAsChosenLengthUnits(DrainBottomWidth, "F2") + Environment.NewLine;

            return result;
        }

        /// <summary>
        /// Gives outside code a way to raise change notifications for a named property of this
        /// drain.
        /// </summary>
        public virtual void TriggerPropertyChanged(string propertyName)
        {
            onPropertyChanged(propertyName);
        }

        /// <summary>
        /// CreateMethod is copied first, and the branches test this drain's newly copied method, so
        /// only that method's settings are brought over. Bottom width and batter settings are
        /// copied for every method.
        /// </summary>
        public void CopySettingsFrom(DrainLine selected, bool multiFitElevationCopy, bool recalculateSlope)
        {
            this.CreateMethod = selected.CreateMethod;

            //common
            this.ForceBatters = selected.ForceBatters;

            //drain using best fit method
            if (this.CreateMethod == DrainCreateMethod.BestFit)
            {
                // The backing fields are written directly and announced together, so the setters
                // cannot recompute a partner field from a converted value.
                this._bestFitMinSlopeAsPercent = selected.BestFitMinSlopeAsPercent;
                this._bestFitMinSlopeAsRatio = selected.BestFitMinSlopeAsRatio;
                this._bestFitMaxSlopeAsPercent = selected.BestFitMaxSlopeAsPercent;
                this._bestFitMaxSlopeAsRatio = selected.BestFitMaxSlopeAsRatio;
                onPropertyChanged("BestFitMinSlopeAsPercent", "BestFitMaxSlopeAsPercent", "BestFitMaxSlopeAsRatio", "BestFitMinSlopeAsRatio");
                this.BestFitMinCut = selected.BestFitMinCut;
                this.BestFitMaxCut = selected.BestFitMaxCut;
                // This goes through the property. If the road flag differs, this drain's
                // LinearOffset is negated as a side effect.
                this.IsRoad = selected.IsRoad;
            }
            //drain using linear method
            else if (this.CreateMethod == DrainCreateMethod.Linear)
            {
                this.LinearOffset = selected.LinearOffset;
                // NaN makes the next linear calculation fit a fresh slope instead of reusing one.
                if (recalculateSlope)
                {
                    this.LinearSlopePercentage = double.NaN;
                }
                else
                {
                    this.LinearSlopePercentage = selected.LinearSlopePercentage;
                }
            }
            //drain using multi fit method
            else if (this.CreateMethod == DrainCreateMethod.MultiFit)
            {
                this.MultiFitCutFillRatio = selected.MultiFitCutFillRatio;
                // Each setter rewrites its partner field. The percent setters run last, so their
                // values decide both fields.
                this.MultiFitMaxSlopeAsRatio = selected.MultiFitMaxSlopeAsRatio;
                this.MultiFitMaxSlopeAsPercent = selected.MultiFitMaxSlopeAsPercent;
                this.MultiFitMinSlopeAsRatio = selected.MultiFitMinSlopeAsRatio;
                this.MultiFitMinSlopeAsPercent = selected.MultiFitMinSlopeAsPercent;
                if (multiFitElevationCopy)
                {
                    this.MultiFitStartElevationUse = selected.MultiFitStartElevationUse;
                    this.MultiFitEndElevationUse = selected.MultiFitEndElevationUse;
                    // The lock elevations are copied only with multiFitElevationCopy. The source's
                    // getters may seed their own NaN locks from their points while being read
                    // here.
                    this.MultiFitStartLock = selected.MultiFitStartLock;
                    this.MultiFitStartLockType = selected.MultiFitStartLockType;
                    this.MultiFitEndLock = selected.MultiFitEndLock;
                    this.MultiFitEndLockType = selected.MultiFitEndLockType;
                }
            }
            // Copied through the property, so the value is clamped to MAX_DRAIN_WIDTH again.
            this.DrainBottomWidth = selected.DrainBottomWidth;
            this._batterAngleUse = selected.BatterAngleUse;
            this._batterAnglePercentage = selected.BatterAnglePercentage;
            this._batterAngleRatio = selected.BatterAngleRatio;
            onPropertyChanged("BatterAngleRatio", "BatterAnglePercentage", "BatterAngleDegrees");
        }

        /// <summary>
        /// Handy shortcut to clone this object by serializing and deserializing it as JSON string.
        /// This is used instead of memberwise clone as we do not define all elements in the copy constructor
        /// when a new element is added in the future.
        /// </summary>
        /// <returns></returns>
        public DrainLine Clone()
        {
            // JSON-ignored members are not carried over: Points, InterpolatedPoints, DrainProfile,
            // BankBottomPolygon, GoesUphill and the cut profiles. The points travel via
            // RealPoints, so a clone holds only real points, all of them tagged real.
            var jsonString = JsonConvert.SerializeObject(this);
            return JsonConvert.DeserializeObject<DrainLine>(jsonString);
        }

        /// <summary>
        /// Handy shortcut to clone this object by serializing and deserializing it as JSON string.
        /// This is used instead of memberwise clone as we do not define all elements in the copy constructor
        /// when a new element is added in the future.
        /// </summary>
        /// <returns></returns>
        public T Clone<T>()
        {
            // The same JSON round trip as Clone, but deserialised as T, so T needs members that
            // match this drain's JSON names.
            var jsonString = JsonConvert.SerializeObject(this);
            return JsonConvert.DeserializeObject<T>(jsonString);
        }
    }
}
