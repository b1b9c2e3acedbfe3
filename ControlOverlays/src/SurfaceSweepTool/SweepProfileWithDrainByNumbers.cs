/*
 * Keeps a sweep profile's nodes in step with a small set of numeric settings: channel widths,
 * camber, batter grades, drain or road, and symmetry. Almost every setter also raises a change for
 * Guides, and the handler attached in the constructor reacts by rebuilding the nodes through
 * updateBasicProfile. It skips the rebuild when the profile is marked manually updated, when a
 * rebuild is already running, or while deserialization is underway. Guides draws the same geometry
 * as a dotted preview series, while updateBasicProfile writes it into the base profile's nodes and
 * batters and then caches the settings. Left-hand values are overwritten from the right ones
 * whenever symmetry is on.
 */
using CommonLib.HelperCode;
using MapLib.Design_Tools;
using Newtonsoft.Json;
using OxyPlot;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Xml.Serialization;

namespace ControlOverlays.SurfaceSweepTool
{
    /// <summary>
    /// This stores some shared settings that are commonly defined in global settings
    /// for my use, but should be copyable for others as well
    /// </summary>
    public class SweepProfileWithDrainByNumbers : SweepProfile, ICacheable
    {
        public SweepProfileWithDrainByNumbers() : base()
        {
            // Cached values are restored before the handler below is attached, so restoring them
            // does not trigger a rebuild.
            CacheUtil.RestoreFromCache(this);

            // Guards against re-entry: updateBasicProfile calls EnsureIsSymetricalIsEnforced,
            // whose setters raise Guides again and would otherwise recurse into this handler.
            bool isRefreshingSelectedSweepProfile = false;

            PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    // Nearly every setter lists Guides among its changed names, so this case fires
                    // for most setting edits, not only when Guides itself is raised.
                    case nameof(ManuallyUpdatedProfile):
                    case nameof(EditSweepProfileNodesDirectly):
                    case nameof(Guides):
                        if (!ManuallyUpdatedProfile && !isRefreshingSelectedSweepProfile && !_isDeserializing)
                        {
                            isRefreshingSelectedSweepProfile = true;
                            updateBasicProfile();
                            isRefreshingSelectedSweepProfile = false;
                        }
                        break;
                }
            };
        }

        public SweepProfileWithDrainByNumbers(IEnumerable<Point> points) : this()
        {
            // The given points are written to the nodes as they are, not derived from the width,
            // camber and batter settings.
            ReplaceNodesWith(points);
        }

        public SweepProfileWithDrainByNumbers(params Point[] points) : this(points.AsEnumerable())
        {
        }

        private bool _editSweepProfileNodesDirectly;

        public bool EditSweepProfileNodesDirectly
        {
            get => _editSweepProfileNodesDirectly;
            set => setValue(ref _editSweepProfileNodesDirectly, value);
        }

        private bool _manuallyUpdatedProfile;

        public bool ManuallyUpdatedProfile
        {
            get => _manuallyUpdatedProfile;
            set => setValue(ref _manuallyUpdatedProfile, value);
        }

        private bool _isDrain;

        [Cache(true)]
        public bool IsDrain
        {
            get => _isDrain;
            // Switching between drain and road also notifies IsRoad, which is derived from this
            // flag, and Guides, which triggers a rebuild.
            set => setValue(ref _isDrain, value, nameof(IsRoad), nameof(Guides));
        }

        public bool IsRoad => !IsDrain;

        private bool _isSymetrical;

        [Cache(true)]
        public bool IsSymmetrical
        {
            get => _isSymetrical; set => setValue(ref _isSymetrical, value, nameof(Guides));
        }

        /// <summary>
        /// Total width across both sides. Setting it splits the value evenly, e.g. 8 gives 4 on
        /// each side, and Guides is raised once after both halves are stored.
        /// </summary>
        public double ChannelWidth
        {
            get => ChannelWidthRight + ChannelWidthLeft;
            set
            {
                setValue(ref _widthLeft, value / 2.0, nameof(ChannelWidthLeft));
                setValue(ref _widthRight, value / 2.0, nameof(ChannelWidthRight));
                onPropertyChanged(nameof(Guides));
            }
        }

        private double _widthRight;

        [Cache(5)]
        public double ChannelWidthRight
        {
            get => _widthRight;
            set => setValue(ref _widthRight, value, nameof(Guides), nameof(ChannelWidth));
        }

        private double _widthLeft;

        [Cache(5)]
        public double ChannelWidthLeft
        {
            get => _widthLeft;
            set => setValue(ref _widthLeft, value, nameof(Guides), nameof(ChannelWidth));
        }

        private bool _lockBattersRight;

        [Cache(false)]
        public bool LockBattersRight { get => _lockBattersRight; set => setValue(ref _lockBattersRight, value, nameof(Guides)); }

        private bool _lockBattersLeft;

        [Cache(false)]
        public bool LockBattersLeft { get => _lockBattersLeft; set => setValue(ref _lockBattersLeft, value, nameof(Guides)); }

        private bool _useCamber;

        [Cache(true)]
        public bool UseCamber { get => _useCamber; set => setValue(ref _useCamber, value, nameof(Guides)); }

        private double _camberRight;

        [Cache(0)]
        public double CamberRightPercentage
        {
            get => _camberRight;
            set => setValue(ref _camberRight, value, nameof(Guides));
        }

        private double _camberLeft;

        [Cache(100)]
        public double CamberLeftPercentage
        {
            get => _camberLeft;
            set => setValue(ref _camberLeft, value, nameof(Guides));
        }

        private double _batterFillRight;

        [Cache(100)]
        public double BatterFillRightPercentage
        {
            get => _batterFillRight;
            set => setValue(ref _batterFillRight, value, nameof(Guides));
        }

        private double _batterCutRight;

        [Cache(100)]
        public double BatterCutRightPercentage
        {
            get => _batterCutRight;
            set => setValue(ref _batterCutRight, value, nameof(Guides));
        }

        private double _batterFillLeft;

        [Cache(100)]
        public double BatterFillLeftPercentage
        {
            get => _batterFillLeft;
            set => setValue(ref _batterFillLeft, value, nameof(Guides));
        }

        private double _batterCutLeft;

        [Cache(100)]
        public double BatterCutLeftPercentage
        {
            get => _batterCutLeft;
            set => setValue(ref _batterCutLeft, value, nameof(Guides));
        }



        /// <summary>
        /// Copies the right-hand width, cut grade, fill grade, batter lock and camber onto their
        /// left counterparts when symmetry is on. Each assignment goes through a setter that raises
        /// Guides.
        /// </summary>
        public void EnsureIsSymetricalIsEnforced()
        {
            if (IsSymmetrical)
            {
                ChannelWidthLeft = ChannelWidthRight;
                BatterCutLeftPercentage = BatterCutRightPercentage;
                BatterFillLeftPercentage = BatterFillRightPercentage;
                LockBattersLeft = LockBattersRight;
                CamberLeftPercentage = CamberRightPercentage;
            }
        }

        /// <summary>
        /// Fixed length of a locked batter leg, read once when the type is initialised from the
        /// MaxDistance of a SweepLine built with no profiles.
        /// </summary>
        private static readonly double MAXDISTANCELOCKBATTERS = new SweepLine((IEnumerable<SweepProfile>)null, false).MaxDistance;

        /// <summary>
        /// Not serialized, since it is rebuilt from the settings on every read.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public IEnumerable<Series> Guides
        {
            get
            {
                // Reading the preview also enforces symmetry, so a call to this getter can change
                // the left-hand settings.
                EnsureIsSymetricalIsEnforced();

                var line = new LineSeries();

                // construct the right side
                var pts = new System.Collections.Generic.List<Point>();
                // Camber applies only to roads with camber turned on, and the percentage is
                // negated so a positive value slopes the edge downward. E.g. 2% on the right gives
                // direction (1, -0.02), which is normalized and then scaled so the edge lies
                // ChannelWidthRight from the origin along that slope.
                var camber = IsRoad && UseCamber ? -CamberRightPercentage : 0;
                var v = camber == 0 ? new Vector(1, 0) : new Vector(1, camber / 100);
                v.Normalize();
                pts.Add((v * ChannelWidthRight).ToPoint());
                // A 0% grade is taken as a vertical wall rather than a flat line; otherwise the
                // slope is the percentage over a run of 1, so 100% rises at 45 degrees.
                var batterCutVector = BatterCutRightPercentage == 0 ? new Vector(0, 1) : new Vector(1, BatterCutRightPercentage / 100);
                batterCutVector.Normalize();
                // Preview legs are ChannelWidth/4 long but at least 1, e.g. a total width of 10
                // gives a 2.5 leg from the channel edge.
                pts.Add(batterCutVector * Math.Max(1, ChannelWidth / 4) + pts.Last());
                if (IsRoad)
                {
                    // The NaN point breaks the line, so the fill leg starts again from the channel
                    // edge instead of joining the top of the cut leg.
                    pts.Add(new Point(double.NaN, double.NaN));
                    pts.Add(pts[0]);
                    // The fill leg goes downward: a 0% grade gives a vertical drop, otherwise the
                    // slope is the negated percentage over a run of 1.
                    var batterFillVector = BatterFillRightPercentage == 0 ? new Vector(0, -1) : new Vector(1, -BatterFillRightPercentage / 100);
                    batterFillVector.Normalize();
                    pts.Add(batterFillVector * Math.Max(1, ChannelWidth / 4) + pts.Last());
                }

                var pts2 = new System.Collections.Generic.List<Point>();

                // The left side mirrors the right with X directions negated, so its points lie at
                // negative X.
                camber = IsRoad && UseCamber ? -CamberLeftPercentage : 0;
                var v2 = camber == 0 ? new Vector(-1, 0) : new Vector(-1, camber / 100);
                v2.Normalize();
                pts2.Add((v2 * ChannelWidthLeft).ToPoint());
                batterCutVector = BatterCutLeftPercentage == 0 ? new Vector(0, 1) : new Vector(-1, BatterCutLeftPercentage / 100);
                batterCutVector.Normalize();
                pts2.Add(batterCutVector * Math.Max(1, ChannelWidth / 4) + pts2.Last());
                if (IsRoad)
                {
                    pts2.Add(new Point(double.NaN, double.NaN));
                    pts2.Add(pts2[0]);
                    var batterFillVector = BatterFillLeftPercentage == 0 ? new Vector(0, -1) : new Vector(-1, -BatterFillLeftPercentage / 100);
                    batterFillVector.Normalize();
                    pts2.Add(batterFillVector * Math.Max(1, ChannelWidth / 4) + pts2.Last());
                }
                // Reversing puts the left points in outside-to-inside order, so the joined
                // sequence runs from the left outer end through the origin to the right outer end.
                pts2.Reverse();

                var pts3 = pts2.Concat(new[] { new Point(0, 0) }).Concat(pts);
                line.Points.AddRange((from pt in pts3 select new DataPoint(pt.X, pt.Y)));
                line.LineStyle = LineStyle.Dot;
                line.Color = OxyColors.Gray;
                line.Title = "Template";
                line.TrackerFormatString = "Guide\nX={xWithUnit}\nY={yWithUnit}";
                // The tracker format refers to xWithUnit and yWithUnit, so the series is fed the
                // items from ConvertToCustomDataPoint rather than plain DataPoints.
                line.ItemsSource = CtrlProfileSweeper.ConvertToCustomDataPoint(line.Points);

                return new LineSeries[] { line };
            }
        }

        /// <summary>
        /// Writes the settings into the base profile. Nodes run left edge, origin, right edge, with
        /// a cut leg added beyond an edge only for drains whose batters on that side are locked.
        /// Roads get no batter nodes and carry their batters only as the grades set afterwards.
        /// </summary>
        internal void updateBasicProfile()
        {
            EnsureIsSymetricalIsEnforced();
            var pts = new System.Collections.Generic.List<Point>();

            var camber = IsRoad && UseCamber ? -CamberRightPercentage : 0;
            var v2 = camber == 0 ? new Vector(1, 0) : new Vector(1, camber / 100);
            v2.Normalize();
            pts.Add((v2 * ChannelWidthRight).ToPoint());
            if (LockBattersRight && IsDrain)
            {
                var batterCutVector = BatterCutRightPercentage == 0 ? new Vector(0, 1) : new Vector(1, BatterCutRightPercentage / 100);
                batterCutVector.Normalize();
                // Locked legs use the fixed MAXDISTANCELOCKBATTERS length rather than the preview
                // length.
                pts.Add(batterCutVector * MAXDISTANCELOCKBATTERS + pts.Last());
            }

            var pts2 = new System.Collections.Generic.List<Point>();

            camber = IsRoad && UseCamber ? -CamberLeftPercentage : 0;
            var v = camber == 0 ? new Vector(-1, 0) : new Vector(-1, camber / 100);
            v.Normalize();
            pts2.Add((v * ChannelWidthLeft).ToPoint());
            if (LockBattersLeft && IsDrain)
            {
                var batterCutVector = BatterCutLeftPercentage == 0 ? new Vector(0, 1) : new Vector(-1, BatterCutLeftPercentage / 100);
                batterCutVector.Normalize();
                pts2.Add(batterCutVector * MAXDISTANCELOCKBATTERS + pts2.Last());
            }
            pts2.Reverse();

            var pts3 = pts2.Concat(new[] { new Point(0, 0) }).Concat(pts);
            ReplaceNodesWith(pts3);

            BatterLeft.CutGradePercentage = BatterCutLeftPercentage;
            BatterRight.CutGradePercentage = BatterCutRightPercentage;
            // Fill grades are applied only to roads; for a drain, the fill on both sides is set to
            // -90 instead.
            if (IsRoad)
            {
                BatterLeft.FillGradePercentage = BatterFillLeftPercentage;
                BatterRight.FillGradePercentage = BatterFillRightPercentage;
            }
            else
            {
                BatterLeft.Fill = BatterRight.Fill = -90;
            }

            // Settings are stored through CacheUtil after every rebuild; the constructor restores
            // them through the same utility.
            CacheUtil.CacheValues(this);
        }



        /// <summary>
        /// Set while a serializer populates this object, so the PropertyChanged handler does not
        /// rebuild nodes from partially restored settings.
        /// </summary>
        private bool _isDeserializing;
        /// <summary>
        /// This is executed prior to Serialization AFTER the default constructor is called
        /// </summary>
        /// <param name="context"></param>
        [OnDeserializing]
        internal void OnDeserializingMethod(StreamingContext context)
        {
            _isDeserializing = true;
        }

        /// <summary>
        /// This is executed after to Serialization
        /// </summary>
        /// <param name="context"></param>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Clearing the flag lets later setting changes rebuild the nodes again; no rebuild is
            // run here.
            _isDeserializing = false;
        }
    }
}
