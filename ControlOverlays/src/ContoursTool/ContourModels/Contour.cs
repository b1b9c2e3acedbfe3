/*
 * Holds one traced contour and works out its cross-section hydraulics. The contour is two XYZ
 * polylines that leave a shared start point, one to the left and one to the right. Their 2D
 * projections and lengths are cached and used as a signed distance axis: negative values lie on
 * the left path and positive values on the right. A sweep line of cross-section profiles lies
 * along that axis. The surface is sampled to give each profile a prevailing cross slope.
 * Hydraulics are run over the sorted profiles to fill plot series in metric and user units, which
 * pickOvers turns into breach and erosion segments and the Append* methods turn into text reports.
 */
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using MapLib;
using MapLib.Design_Tools;
using Newtonsoft.Json;
using OxyPlot;
using Shapes;
using SurfaceLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using ContourStopReason = ControlOverlays.HelperCode.ContourStopReason;

namespace ControlOverlays.ContoursTool.ContourModels
{
    /// <summary>
    /// Most setters go through the inherited setValue and pass the names of dependent properties
    /// along with their own, so cached values such as lengths, user distances and section
    /// navigation flags are announced together with the field that drives them.
    /// </summary>
    public class Contour : NotifyPropertyChangedRecursive
    {
        /// <summary>
        /// Meters added to a profile's mapped distance before the accumulated area is read in
        /// RecalculateHydraulicsInProfilesAndPlots; at zero the lookup uses the mapped distance
        /// unchanged.
        /// </summary>
        public const double AREA_ACCUMULATION_DISTANCE_ERROR = 0; // meters
        private double _startDistance;
        private Handedness _direction;
        /// <summary>
        /// Raw right path; its first point is the shared start point, so joining it to the left
        /// path must drop one duplicate.
        /// </summary>
        List<XYZPoint>                  _pathRight;
        /// <summary>
        /// Lazily built XY projection of _pathRight; null means it must be rebuilt on the next read
        /// of PathRight2D.
        /// </summary>
        ReadOnlyCollection<System.Windows.Point>     _pathRight2D;
        /// <summary>
        /// Cached length of _pathRight2D; null forces PathRight2DLength to recompute it from the
        /// polyline on next read.
        /// </summary>
        private double? _pathRight2DLength;
        List<XYZPoint>                  _pathLeft;
        ReadOnlyCollection<System.Windows.Point>     _pathLeft2D;
        private double? _pathLeft2DLength;
        private ContourStopReason _leftStopReason;
        private ContourStopReason _rightStopReason;
        private LinePositionAccumulation<Contour> _leftAccumulations;
        private LinePositionAccumulation<Contour> _rightAccumulations;
        /// <summary>
        /// Meters. Profiles more than this far from the path ends or from the start point cause
        /// synthetic profiles to be added, and it is also the fallback half-width for slope
        /// sampling when a section's nodes share one X.
        /// </summary>
        private const double MAX_DISTANCE_UNCOVERED = 10;
        private bool _hasWaterBreach;
        private bool _hasWaterErosion;

        /// <summary>
        /// Plot series in the user's chosen units. X is the signed distance along the contour and Y
        /// is a quantity converted from metric, so each list must be reconverted when the
        /// measurement settings change.
        /// </summary>
        private List<DataPoint> _accumulationDataUserUnits;
        private List<DataPoint> _capacityDataUserUnits;
        private List<DataPoint> _velocityDataUserUnits;
        private List<DataPoint> _erosionLimitDataUserUnits;
        private List<DataPoint> _channelBottomDataUserUnits;
        private List<DataPoint> _channelWaterLevelDataUserUnits;
        private List<DataPoint> _channelTopDataUserUnits;
        private List<DataPoint> _waterSlopeDataUserUnits;
        private List<DataPoint> _accumulatedAreaDataUserUnits;
        private List<DataPoint> _accumulatedAreaLocalUserUnits;
        private List<DataPoint> _accumulatedFlowLocalUserUnits;
        /// <summary>
        /// The four LastUsed* fields record which units the *UserUnits series were built in, and
        /// RefreshContourHydraulicsUnits converts from them to the current settings.
        /// </summary>
        [XmlIgnore]
        public AreaTypes LastUsedAreaType;
        public LengthTypes LastUsedLengthType = LengthTypes.Meters;
        public LiquidVolumeTypes LastUsedIrrigationType = LiquidVolumeTypes.MegaLiters;
        public VelocityUnitTypes LastUsedVelocityType;

        /// <summary>
        /// Metric (meters, square meters, meters per second) series keyed by signed distance;
        /// pickOvers compares these pairs to find breach and erosion intervals.
        /// </summary>
        private List<System.Windows.Point> _accumulatedAreaDataMetric;
        private List<System.Windows.Point> _capacityAreaDataMetric;
        private List<System.Windows.Point> _velocityDataMetric;
        private List<System.Windows.Point> _erosionLimitDataMetric;
        private List<DataPoint> _capacityAreaDataUserUnits;

        /// <summary>
        /// Each time SelectedContourByNumbers is announced, the newly selected profile data gets
        /// SelectedContourChanged attached; that handler detaches itself from profile data once it
        /// is no longer selected, so only the current selection drives updates.
        /// </summary>
        public Contour()
        {
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SelectedContourByNumbers))
                {
                    var ch = SelectedContourByNumbers;
                    if (ch != null)
                        ch.PropertyChanged += SelectedContourChanged;
                }
            };

            // On a fresh object the backing field is still null, so every new contour starts with
            // one default profile at distance 0 whose Tag carries its own ContourProfileByNumbers.
            if (SweepLine == null)
            {
                // Initial sweep line: just a single section
                SweepLine = new SweepLineForContour(
                    new ObservableCollection<SweepProfile> { new ContourProfileByNumbers().UpdateSweepProfile(new SweepProfile { UserEnteredContourDistance = 0, Tag = new ContourProfileByNumbers() }) },
                    false);
            }
        }

        /// <summary>
        /// Chains to the parameterless constructor so the default sweep line and selection handler
        /// exist before start distance and direction are set.
        /// </summary>
        public Contour(double startDistance, Handedness handedness)
            : this()
        {
            StartDistance = startDistance;
            Direction = handedness;
        }

        /// <summary>
        /// How many meters along the A-to-B polyline is this contour?
        /// </summary>
        public double StartDistance
        {
            get { return _startDistance; }
            set { setValue(ref _startDistance, value); }
        }

        /// <summary>
        /// Which way does this contour go from its StartPoint?
        /// </summary>
        public Handedness Direction
        {
            get { return _direction; }
            set { setValue(ref _direction, value); }
        }

        /// <summary>
        /// Right-hand-side's path in XYZ. The first entry is the contour's start point.
        /// </summary>
        public List<XYZPoint> PathRight
        {
            get { return _pathRight; }
            set
            {
                // Replaces the path only when its contents differ, so reassigning equal points
                // keeps the cached 2D projection and length; a null on either side always counts
                // as a change.
                if (_pathRight == null || value == null || !(_pathRight.SequenceEqual(value)))
                {
                    setValue(ref _pathRight, value, nameof(PathRight), nameof(HasRightResults));
                    // Clearing the projection also nulls the cached length through the private
                    // setter, so both are rebuilt lazily from the new path.
                    PathRight2D = null;
                }
            }
        }

        /// <summary>
        /// Right-hand-side's path in XY.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyCollection<System.Windows.Point> PathRight2D
        {
            get 
            {
                // Builds the projection on first read and stores it through the private setter,
                // which also resets the cached length; if PathRight is null the result stays null
                // and is retried on each read.
                return _pathRight2D ?? (PathRight2D = PathRight?.Select(p => p.ToPoint()).ToList().AsReadOnly());
            }
            private set
            {
                setValue(ref _pathRight2D, value);
                setValue<double?>(ref _pathRight2DLength, null, nameof(PathRight2DLength));
            }
        }

        /// <summary>
        /// Length in meters of PathRight2D.
        /// </summary>
        [XmlIgnore]
        public double PathRight2DLength
        {
            // Computes and caches the polyline length on first read; the setter also announces
            // RightUserDistance, which is derived from this value.
            get { return _pathRight2DLength ?? (PathRight2DLength = PolyLineUtils.Length(PathRight2D)); }
            set { setValue<double?>(ref _pathRight2DLength, value, nameof(PathRight2DLength), nameof(RightUserDistance)); }
        }

        /// <summary>
        /// Left-hand-side's path in XYZ. The first entry is the contour's start point.
        /// </summary>
        public List<XYZPoint> PathLeft
        {
            // Mirrors PathRight: the value is replaced only on a content change, and the 2D cache
            // and length are then invalidated.
            get { return _pathLeft; }
            set
            {
                if (_pathLeft == null || value == null || !(_pathLeft.SequenceEqual(value)))
                {
                    setValue(ref _pathLeft, value, nameof(PathLeft), nameof(HasLeftResults));
                    PathLeft2D = null;
                }
            }
        }

        /// <summary>
        /// Left-hand-side's path in XY.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyCollection<System.Windows.Point> PathLeft2D
        {
            get 
            {
                // Lazy XY projection of PathLeft, cached until PathLeft changes; null when
                // PathLeft is null.
                return _pathLeft2D ?? (PathLeft2D = PathLeft?.Select(p => p.ToPoint()).ToList().AsReadOnly());
            }
            private set
            {
                setValue(ref _pathLeft2D, value);
                setValue<double?>(ref _pathLeft2DLength, null, nameof(PathLeft2DLength));
            }
        }

        /// <summary>
        /// Length in meters of PathLeft2D.
        /// </summary>
        [XmlIgnore]
        public double PathLeft2DLength
        {
            // Cached left length; the setter also announces LeftUserDistance, the negative of this
            // value.
            get { return _pathLeft2DLength ?? (PathLeft2DLength = PolyLineUtils.Length(PathLeft2D)); }
            set { setValue<double?>(ref _pathLeft2DLength, value, nameof(PathLeft2DLength), nameof(LeftUserDistance)); }
        }

        /// <summary>
        /// The complete contour path.
        /// </summary>
        public IReadOnlyList<XYZPoint> GetPath(bool isUphill)
        {
            // For Both, one path is reversed and the other appended minus its first point, because
            // both paths begin at the shared start point. Example uphill: right [S,R1,R2] and left
            // [S,L1] give [R2,R1,S,L1]. A result of one point or fewer becomes an empty list.
            if (Direction == Handedness.Both /* includes isUphill*/ )
            {
                List<XYZPoint> path;
                if (isUphill)
                {
                    path = PathRight.OrEmptyIfNull().ToList();
                    path.Reverse();
                    path.AddRange(PathLeft.OrEmptyIfNull().Skip(1));

                    return path.Count <= 1
                        ? new List<XYZPoint>()
                        : path;
                }
                else
                {
                    // Downhill order runs from the left end through the start point to the right
                    // end, the reverse of the uphill case.
                    path = PathLeft.OrEmptyIfNull().ToList();
                    path.Reverse();
                    path.AddRange(PathRight.OrEmptyIfNull().Skip(1));

                    return path.Count <= 1
                        ? new List<XYZPoint>()
                        : path;
                }
            }
            else if (Direction == Handedness.Left)
            {
                // A left-only contour is reversed for downhill so it runs toward the start point.
                // Uphill returns the stored PathLeft list itself rather than a copy when it has at
                // least two points.
                if (!isUphill && HasLeftResults)
                {
                    List<XYZPoint> path = PathLeft.OrEmptyIfNull().ToList();
                    path.Reverse();
                    return path.Count <= 1
                        ? new List<XYZPoint>()
                        : path;
                }
                return PathLeft?.Count > 1
                    ? PathLeft
                    : new List<XYZPoint>();
            }
            else if (Direction == Handedness.Right)
            {
                // A right-only contour is reversed for uphill; otherwise the stored PathRight list
                // is returned as is, or an empty list when it has fewer than two points.
                if (isUphill && HasRightResults)
                {
                    List<XYZPoint> path = PathRight.OrEmptyIfNull().ToList();
                    path.Reverse();
                    return path.Count <= 1
                        ? new List<XYZPoint>()
                        : path;
                }
                return PathRight?.Count > 1
                    ? PathRight
                    : new List<XYZPoint>();
            }

            // Reached for any Handedness value other than Both, Left or Right.
            return Array.Empty<XYZPoint>();
        }

        /// <summary>
        /// Was this contour found on the left-hand path side?
        /// </summary>
        [XmlIgnore]
        public bool HasLeftResults => PathLeft?.CountIsGreaterOrEqualTo(2) == true;

        /// <summary>
        /// The first point of the left path, or of the right path if there is no left path.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public XYZPoint StartPoint => PathLeft?.FirstOrDefault() ?? PathRight?.FirstOrDefault();

        /// <summary>
        /// Why did contour search for the LEFT path side stop?
        /// </summary>
        public ContourStopReason LeftStopReason
        {
            get { return _leftStopReason; }
            set { setValue(ref _leftStopReason, value, nameof(LeftStopReason), nameof(LeftStopReasonShort)); }
        }

        /// <summary>
        /// An abbreviation of LeftStopReason.
        /// </summary>
        [XmlIgnore]
        public string LeftStopReasonShort => WindowContourInfo.StopReasonToAbbrev(LeftStopReason);

        /// <summary>
        /// Gives each profile a prevailing cross slope in percent by sampling the surface across a
        /// window around it. Profiles are sorted on a copy, so SweepLine.Profiles keeps its order.
        /// Each window runs from the midpoint to the previous profile to the midpoint to the next
        /// one, or to a path end. Example: profiles at -20, 0 and 40 with a left length of 100 and
        /// a right length of 80 get the windows -100..-10, -10..20 and 20..80.
        /// </summary>
        internal void SetSectionsPrevailingSlopes(ElevationLayerVariables selectedSurface, double backupGradePercentage)
        {
            if (SweepLine != null && SweepLine.Profiles != null)
            {
                var sortedCrossSectionsInput = SweepLine.Profiles.ToList();
                sortedCrossSectionsInput.Sort((a,b) => a.UserEnteredContourDistance.GetValueOrDefault().CompareTo(b.UserEnteredContourDistance));
                for (int i = 0; i < sortedCrossSectionsInput.Count; i++) 
                {
                    var section = sortedCrossSectionsInput[i];
                    double distAlongSelf = section.UserEnteredContourDistance.GetValueOrDefault();
                    double distAlongLeft = -PathLeft2DLength;      // only used if there is no previous section
                    if (i > 0)
                        distAlongLeft = 0.5 * (distAlongSelf + sortedCrossSectionsInput[i - 1].UserEnteredContourDistance.GetValueOrDefault());

                    double distAlongRight = PathRight2DLength;      // only used if there is no subsequent section
                    if (i < sortedCrossSectionsInput.Count - 1)
                        distAlongRight = 0.5 * (distAlongSelf + sortedCrossSectionsInput[i + 1].UserEnteredContourDistance.GetValueOrDefault());

                    double gap = distAlongRight - distAlongLeft;
                    // One sample per 15 m, clamped to 3..20. Example: a gap of 30 gives 2, raised
                    // to 3; a gap of 600 gives 40, capped at 20. The loop below runs to j ==
                    // samples, so both window ends are sampled.
                    int samples = Math.Max(3, (int)Math.Min(20, gap / 15)); // sample once every 15m 
                    double distPerSample = gap / samples;

                    // NaN marks "no sample yet", so the first valid slope sets both min and max.
                    double minSlope = Double.NaN;
                    double maxSlope = Double.NaN;
                    double sumSlope = 0;
                    int countSlope = 0;
                    // Null slopes, where the surface gave no result or the side has no path, are
                    // skipped so they don't drag the average toward zero.
                    void updateMinAndMaxSlope(double? slope)
                    {
                        if (slope != null)
                        {
                            double s = slope.Value;
                            sumSlope += s;
                            countSlope++;
                            if (s < minSlope || Double.IsNaN(minSlope)) minSlope = s;
                            if (s > maxSlope || Double.IsNaN(maxSlope)) maxSlope = s;
                        }
                    }

                    for (int j = 0; j <= samples; j++)
                        updateMinAndMaxSlope(samplePrevailingSlope(section, selectedSurface, distAlongLeft + j * distPerSample));

                    // The slope at the profile's own position is also counted in min/max/average
                    // and is preferred as the prevailing value when present.
                    var at = samplePrevailingSlope(section, selectedSurface, distAlongSelf);
                    updateMinAndMaxSlope(at);

                    var avg = countSlope == 0 ? (double?)null : sumSlope / countSlope;
                    // Fallback chain: the slope at the profile itself, then the window average,
                    // then the caller's backup grade when no sample succeeded.
                    var prevailing = at ?? avg ?? backupGradePercentage;

                    section.PrevailingSlope = prevailing;

                    // Only profiles tagged with ContourProfileByNumbers get the grade range; min
                    // and max stay NaN if no sample succeeded.
                    if (section.Tag is ContourProfileByNumbers byNumbers)
                    {
                        byNumbers.PrevailingGradePercentage = prevailing;
                        byNumbers.PrevailingGradeMinPercentage = minSlope;
                        byNumbers.PrevailingGradeMaxPercentage = maxSlope;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a signed displacement to a point on the matching path: negative or zero uses the
        /// left path at the positive distance, and positive uses the right path. Zero goes to the
        /// left path when it exists. Returns null when the needed side has no path.
        /// </summary>
        private double? samplePrevailingSlope(SweepProfile section, ElevationLayerVariables selectedSurface, double displacement)
        {
            if (displacement <= 0 && HasLeftResults)
            {
                var atLeft = PolyLineUtils.PointAtDistanceAlongLine(PathLeft2D, -displacement, out int segment);
                return getPrevailing(PathLeft2D, atLeft, segment, selectedSurface, section);
            }
            else if (displacement >= 0 && HasRightResults)
            {
                var atRight = PolyLineUtils.PointAtDistanceAlongLine(PathRight2D, displacement, out int segment);
                return getPrevailing(PathRight2D, atRight, segment, selectedSurface, section);
            }

            return null;
        }

        /// <summary>
        /// Estimates the cross slope at a point on a path. A direction perpendicular to the local
        /// segment is offset by the section's node extent (scaled by 1.2) to each side, the
        /// elevation is averaged over a 3x3 grid of points around each end, and the difference is
        /// divided by the horizontal distance between the averaged locations. Returns null when the
        /// path has one point, the section has fewer than two nodes, or either side gets no
        /// elevation.
        /// </summary>
        private static double? getPrevailing(
            IList<System.Windows.Point> path, System.Windows.Point at, int segment,
            ElevationLayerVariables selectedSurface, SweepProfile section)
        {
            double? result = null;
            if (path.Count > 1)
            {
                int segmentCountMinus1 = path.Count - 1;
                // Clamps the segment index to the last real segment. Example: with 5 points,
                // segmentCountMinus1 is 4, so segment 4 uses path[3] to path[4] while segment 2
                // uses path[2] to path[3].
                var about = path[segment < segmentCountMinus1 ? segment : segmentCountMinus1 - 1];
                var outDirection = path[segment < segmentCountMinus1 ? segment + 1 : segmentCountMinus1] - about;
                outDirection.Normalize();

                // turn to cross-slope direction, regardless of uphill or downhill
                outDirection = new Vector(outDirection.Y, -outDirection.X);

                if (section.Nodes.Count > 1)
                {
                    // Node X values are offsets across the section, so the first and last nodes
                    // give how far it reaches left and right.
                    double distAlongSweepLineLeft = section.Nodes[0].X;
                    double distAlongSweepLineRight = section.Nodes[section.Nodes.Count - 1].X;
                    // A section with zero width would put both sample points on the contour, so a
                    // fixed ±MAX_DISTANCE_UNCOVERED width is used instead.
                    if (distAlongSweepLineLeft == distAlongSweepLineRight)
                    {
                        distAlongSweepLineLeft = -MAX_DISTANCE_UNCOVERED;
                        distAlongSweepLineRight = MAX_DISTANCE_UNCOVERED;
                    }

                    var leftLocation = at + outDirection * distAlongSweepLineLeft * 1.2; // a little dishonest
                    var rightLocation = at + outDirection * distAlongSweepLineRight * 1.2; // a little dishonest
                    var leftLocationSum = new Vector(0,0);
                    var rightLocationSum = new Vector(0,0);

                    double leftElevSum = 0;
                    int leftSampleCount = 0;
                    double rightElevSum = 0;
                    int rightSampleCount = 0;
                    // Samples one offset around both end points, adding elevation and position to
                    // the sums only where the surface returns a value, so averages cover only the
                    // points that hit the surface.
                    void testLocation(Vector locationOffset)
                    {
                        var l = selectedSurface.GetElevation(leftLocation + locationOffset);
                        if (l != null)
                        {
                            leftElevSum += l.Value;
                            leftSampleCount++;

                            leftLocationSum.X += leftLocation.X + locationOffset.X;
                            leftLocationSum.Y += leftLocation.Y + locationOffset.Y;
                        }

                        var r = selectedSurface.GetElevation(rightLocation + locationOffset);
                        if (r != null)
                        {
                            rightElevSum += r.Value;
                            rightSampleCount++;

                            rightLocationSum.X += rightLocation.X + locationOffset.X;
                            rightLocationSum.Y += rightLocation.Y + locationOffset.Y;
                        }
                    }

                    // do some sampling around the contour location to avert edge cases
                    double r1 = selectedSurface.GridLayer.PixelSize;
                    testLocation(new Vector(-r1, -r1));
                    testLocation(new Vector(-r1,  0 ));
                    testLocation(new Vector(-r1,  r1));
                    testLocation(new Vector( 0 , -r1));
                    testLocation(new Vector( 0 ,  0 ));
                    testLocation(new Vector( 0 ,  r1));
                    testLocation(new Vector( r1, -r1));
                    testLocation(new Vector( r1,  0 ));
                    testLocation(new Vector( r1,  r1));

                    selectedSurface.GetElevation(leftLocation);
                    selectedSurface.GetElevation(rightLocation);
                    if (leftSampleCount > 0 && rightSampleCount > 0)
                    {
                        // The distance is taken between the mean positions of the successful
                        // samples, not the nominal end points, so a side missing some samples
                        // still gets a consistent run.
                        double sampledHorizDist = (leftLocationSum / leftSampleCount - rightLocationSum / rightSampleCount).Length;
                        if (sampledHorizDist > 0)
                        {
                            // Percent slope. Example: mean elevations 102 and 100 with 20 m
                            // between them give 100 * 2 / 20 = 10.
                            result = 100 * Math.Abs(leftElevSum / leftSampleCount - rightElevSum / rightSampleCount) / sampledHorizDist;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Long labels for the text reports, whereas the *StopReasonShort properties use
        /// abbreviations; any value not listed prints "Unknown".
        /// </summary>
        private static string stopReasonToString(ContourStopReason stopReason)
        {
            switch (stopReason)
            {
                case ContourStopReason.None:
                    return "None";
                case ContourStopReason.Boundary:
                    return "Edge";
                case ContourStopReason.Flat:
                    return "Surface too flat";
                case ContourStopReason.SelfIntersection:
                    return "Self-intersection";
                case ContourStopReason.StopPolyLine:
                    return "Stop line";
                case ContourStopReason.NearbyPath:
                    return "Hits another contour";
                case ContourStopReason.LeftStartError:
                    return "Start distance was too large/small for the A-B line";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Writes one block per side that has results: a title, length, elevation change, vertex
        /// count and stop reason, then a point table. Without interpolation, the rows are the path
        /// vertices and each vertex's own Z is the design value. With interpolation, the rows fall
        /// every sampleDistance and the design value is interpolated from vertex Z. Each row also
        /// gives lat/long, the sampled raster elevation and design minus sampled.
        /// </summary>
        internal void AppendGeometrySummary(
            System.Text.StringBuilder sbSummary, RasterStoreFast sourceRaster,
            string delimiter, bool showUnits, bool interpolate, double sampleDistance)
        {
            if (sbSummary == null) throw new ArgumentNullException(nameof(sbSummary));
            if (String.IsNullOrEmpty(delimiter)) throw new ArgumentException($"'{nameof(delimiter)}' cannot be null or empty.", nameof(delimiter));

            string distanceAbbrev = showUnits 
                ? Units.CurrentLengthUnitAbbreviation() 
                : String.Empty;

            // Side label, path and stop reason are gathered first so both sides share the same
            // block-writing loop.
            var filled = new List<(string label, List<XYZPoint> path, ContourStopReason stopReason)>();
            string startText = formatLength(StartDistance, distanceAbbrev);
            if (HasLeftResults)
                filled.Add(("Left " + startText, PathLeft, LeftStopReason));
            if (HasRightResults)
                filled.Add(("Right " + startText, PathRight, RightStopReason));

            foreach (var it in filled)
            {
                string title = it.label + " Path";
                var path = it.path;
                var stopReason = it.stopReason;

                sbSummary.AppendLine(title);
                sbSummary.Append('=', title.Length).AppendLine();

                // get various contour properties
                double pathLength = PolyLineUtils.Length(path);
                sbSummary.Append("Contour length: ").Append(delimiter).AppendLine(formatLength(pathLength, distanceAbbrev, 1));
                // Last Z minus first Z; each path starts at the contour's start point, so the sign
                // is relative to that point.
                sbSummary.Append("Total elevation change: ").Append(delimiter).AppendLine(formatLength(path[path.Count - 1].Z - path[0].Z, distanceAbbrev));
                sbSummary.Append("Vertex count: ").Append(delimiter).AppendLine(path.Count.ToString());
                sbSummary.Append("Ending reason: ").Append(delimiter).AppendLine(stopReasonToString(stopReason));
                sbSummary.AppendLine();

                sbSummary.AppendLine("Points: ");
                sbSummary.Append("Point").Append(delimiter)/* 1 */
                         .Append("Longitude").Append(delimiter)/* 2 */
                         .Append("Latitude       ").Append(delimiter)/* 3 */
                         .Append("Distance").Append(delimiter)/* 4 */
                         .Append("Elevation").Append(delimiter)/* 5 */
                         .Append("Design").Append(delimiter)/* 6 */
                         .AppendLine("Difference");/* 7 */

                // With no raster the header and this message are still written, but every row is
                // skipped by the early return in appendPointSummary.
                if (sourceRaster == null)
                    sbSummary.Append("Unable to display points as the selected surface is missing/removed.");

                System.Windows.Point[] path2D = path.To2dPoints().ToArray();

                // Example: a path 10.5 long with sampleDistance 2 gives floor(5.25) + 1 = 6 rows
                // at 0, 2, 4, 6, 8 and 10, and the trailing-point step then adds one at 10.5.
                int interpolatedPointCount = (int)Math.Floor(pathLength / sampleDistance) + 1;
                
                // track distance along the path
                double accumulatedDistance = 0;
                // pointIndex is shared with the local function, which uses it for the row number,
                // so both loops must assign it before each call.
                int pointIndex = 0;

                void appendPointSummary(System.Text.StringBuilder builder, System.Windows.Point currentPoint, double distanceAlong, double? designSpec)
                {
                    if (sourceRaster == null) return;

                    double sampleValue = MapLib.RasterMorphs.GetRasterValueClosestQuad(sourceRaster, currentPoint);
                    // The raster's zone number and hemisphere letter are joined to name the UTM
                    // zone for the lat/long conversion.
                    System.Windows.Point convertedXY = CoordsConvert.ConvertUtmToLl(currentPoint, sourceRaster.UTMZone.ToString() + sourceRaster.UTMNS);
                    if (!designSpec.HasValue)
                    {
                        // No point value. Build one out of the lines and interpolation.
                        int index = PolyLineUtils.GetLineSegmentIndexFromDistance(path2D, distanceAlong);
                        if (index + 1 >= path2D.Length)
                            index = path2D.Length - 2;

                        if (index >= 0)
                        {
                            var segmentStart = path2D[index];
                            var segmentEnd = path2D[index + 1];
                            var proportion = PolyLineUtils.ProportionOfDistanceAlongSegment(segmentStart, segmentEnd, currentPoint);
                            designSpec = path[index].Z + proportion * (path[index + 1].Z - path[index].Z);
                        }
                    }

                    builder.Append((pointIndex + 1).ToString()) /* 1 */                       .Append(delimiter)
                           .Append(formatUserValue(convertedXY.X, "", 8)) /* 2 */               .Append(delimiter)
                           .Append(formatUserValue(convertedXY.Y, "", 8)) /* 3 */               .Append(delimiter)
                           .Append(formatLength(distanceAlong, distanceAbbrev)) /* 4 */          .Append(delimiter)
                           .Append(formatLength(sampleValue, distanceAbbrev)) /* 5 */            .Append(delimiter);

                    if (designSpec.HasValue)
                        builder.Append(formatLength(designSpec.Value, distanceAbbrev));

                    // The delimiter is written even without a design value, so the difference
                    // column stays aligned.
                    builder.Append(delimiter);
                    if (designSpec.HasValue)
                        builder.Append(formatLength(designSpec.Value - sampleValue, distanceAbbrev, 3));
                    builder.AppendLine();
                }

                if (!interpolate)
                {
                    for (pointIndex = 0; pointIndex < path.Count; pointIndex++)
                    {
                        if (pointIndex > 0)
                            accumulatedDistance += GeoCalcs.Distance(path2D[pointIndex - 1], path2D[pointIndex]);

                        appendPointSummary(sbSummary, path2D[pointIndex], accumulatedDistance, path[pointIndex].Z);
                    }
                }
                else
                {
                    for (pointIndex = 0; pointIndex < interpolatedPointCount; pointIndex++)
                    {
                        // Distance comes from the row index rather than a running sum, so the
                        // sample positions don't drift.
                        accumulatedDistance = sampleDistance * pointIndex;

                        var currentPoint = PolyLineUtils.PointAtDistanceAlongLine(path2D, accumulatedDistance);
                        appendPointSummary(sbSummary, currentPoint, accumulatedDistance, null);
                    }

                    // Always include the last point if it's not already included
                    if (accumulatedDistance < pathLength && path2D.Length > 0)
                    {
                        var lastPoint = path2D[path.Count - 1];
                        appendPointSummary(sbSummary, lastPoint, pathLength, null);
                    }
                }

                sbSummary.AppendLine();
            }
        }

        /// <summary>
        /// Writes a title and then, when neither side has results, only the stop reasons; otherwise
        /// the breach and erosion flags and up to five tables. Each table is written only when all
        /// its series exist. The tables pair series by index, so the paired lists come from the
        /// same loop that builds them.
        /// </summary>
        internal void AppendWaterSummary(
            System.Text.StringBuilder sbSummary, 
            string delimiter, bool showUnits)
        {
            string distanceAbbrev = showUnits 
                ? Units.CurrentLengthUnitAbbreviation() 
                : String.Empty;

            string areaAbbrev = showUnits 
                ? Units.CurrentAreaUnitAbbreviation() 
                : String.Empty;

            string irrigationVolumeAbbrev = showUnits 
                ? Units.CurrentIrrigationVolumeUnitAbbreviation() + "/hr" 
                : String.Empty;

            string percentAbbrev = showUnits ?
                "%" :
                String.Empty;

            string velocityAbbrev = showUnits 
                ? Units.CurrentVelocityUnitAbbreviation() 
                : String.Empty;

            string s = formatLengthFine(StartDistance, distanceAbbrev);
            bool hasBothSides = HasLeftResults || HasRightResults;
            // The title depends on which path lists are non-null, not on
            // HasLeftResults/HasRightResults, so a short path still names its side.
            string title = PathLeft != null && PathRight != null ? "Left+Right "+s+" Water" :
                PathLeft != null ? "Left "+s+" Water" :
                PathRight != null ? "Right "+s+" Water" :
                "Contour at "+s+" Water";

            sbSummary.AppendLine(title);
            sbSummary.Append('=', title.Length).AppendLine();

            if (!hasBothSides)
            {
                // Stop reasons of None are left out, so a side that was never searched adds no
                // line.
                if (this.LeftStopReason != ContourStopReason.None)
                    sbSummary.AppendLine("No left path: " + stopReasonToString(this.LeftStopReason));

                if (this.RightStopReason != ContourStopReason.None)
                    sbSummary.AppendLine("No right path: " + stopReasonToString(this.RightStopReason));
            }
            else
            {
                sbSummary.Append("Breach: ").Append(delimiter).AppendLine(HasWaterBreach ? "TRUE" : "false");
                sbSummary.Append("Erosion: ").Append(delimiter).AppendLine(HasWaterErosion ? "TRUE" : "false");

                // Both lists are filled together in updateProfileHydrologyDetails, skipping the
                // same depth-only profiles, so index i refers to the same profile in each.
                if (CapacityAreaDataUserUnits != null && AccumulatedAreaLocalUserUnits != null)
                {
                    sbSummary.AppendLine();
                    sbSummary.AppendLine("Capacity by area:");
                    sbSummary.Append("Distance").Append(delimiter)
                        .Append("Catchment Area").Append(delimiter)
                        .Append("Area Capacity")
                        .AppendLine();

                    for (int i = 0; i < CapacityAreaDataUserUnits.Count; i++)
                    {
                        var dataPoint = CapacityAreaDataUserUnits[i];

                        double dataPointX = dataPoint.X;
                        double dataPointY = dataPoint.Y;
                        double catchmentPointY = AccumulatedAreaLocalUserUnits[i].Y;

                        sbSummary.Append(formatUserValue(dataPointX, distanceAbbrev, 2)).Append(delimiter)
                            .Append(formatUserValue(catchmentPointY, areaAbbrev, 2)).Append(delimiter)
                            .Append(formatUserValue(dataPointY, areaAbbrev, 2))
                            .AppendLine();
                    }
                }

                if (CapacityDataUserUnits != null && AccumulatedFlowLocalUserUnits != null)
                {
                    sbSummary.AppendLine();
                    sbSummary.AppendLine("Capacity by flow:");
                    sbSummary.Append("Distance").Append(delimiter)
                        .Append("Catchment Flow").Append(delimiter)
                        .Append("Flow Capacity")
                        .AppendLine();

                    for (int i = 0; i < CapacityDataUserUnits.Count; i++)
                    {
                        var dataPoint = CapacityDataUserUnits[i];

                        double dataPointX = dataPoint.X;
                        double dataPointY = dataPoint.Y;
                        double catchmentPointY = AccumulatedFlowLocalUserUnits[i].Y;

                        sbSummary.Append(formatUserValue(dataPointX, distanceAbbrev, 2)).Append(delimiter)
                            .Append(formatUserValue(catchmentPointY, irrigationVolumeAbbrev, 2)).Append(delimiter)
                            .Append(formatUserValue(dataPointY, irrigationVolumeAbbrev, 2))
                            .AppendLine();
                    }
                }

                if (ChannelBottomDataUserUnits != null && ChannelWaterLevelDataUserUnits != null && ChannelTopDataUserUnits != null && WaterSlopeDataUserUnits != null)
                {
                    sbSummary.AppendLine();
                    sbSummary.AppendLine("Water depths:");
                    sbSummary.Append("Distance").Append(delimiter)
                        .Append("Estimated water surface").Append(delimiter)
                        .Append("Channel Bottom").Append(delimiter)
                        .Append("Breach Height").Append(delimiter)
                        .Append("Channel Bottom Grade")
                        .AppendLine();

                    // The channel series include depth-only profiles, so this table can have more
                    // rows than the capacity tables above.
                    for (int i = 0; i < ChannelBottomDataUserUnits.Count; i++)
                    {
                        var dataPoint = ChannelBottomDataUserUnits[i];

                        double distanceX = dataPoint.X;
                        double channelBottomY = dataPoint.Y;
                        double channelTopY = ChannelTopDataUserUnits[i].Y;
                        double waterLevelY = ChannelWaterLevelDataUserUnits[i].Y;
                        
                        double waterSlopeY = WaterSlopeDataUserUnits[i].Y;

                        sbSummary.Append(formatUserValue(distanceX, distanceAbbrev, 2)).Append(delimiter)
                            .Append(formatUserValue(waterLevelY, distanceAbbrev, 2)).Append(delimiter)
                            .Append(formatUserValue(channelBottomY, distanceAbbrev, 2)).Append(delimiter)
                            .Append(formatUserValue(channelTopY, distanceAbbrev, 2)).Append(delimiter)
                            .Append(formatUserValue(waterSlopeY, percentAbbrev, 2))
                            .AppendLine();
                    }
                }

                if (VelocityDataUserUnits != null && ErosionLimitDataUserUnits != null)
                {
                    sbSummary.AppendLine();
                    sbSummary.AppendLine("Water velocities:");
                    sbSummary.Append("Distance").Append(delimiter)
                        .Append("Flow Velocity").Append(delimiter)
                        .Append("Erosion Velocity")
                        .AppendLine();

                    for (int i = 0; i < VelocityDataUserUnits.Count; i++)
                    {
                        var dataPoint = VelocityDataUserUnits[i];

                        double distanceX = dataPoint.X;
                        double velocityY = dataPoint.Y;
                        // The erosion column reads the first erosion-limit point;
                        // updateProfileHydrologyDetails builds both points with the same velocity,
                        // and the unit refresh converts them the same way.
                        double erosionY = ErosionLimitDataUserUnits[0].Y;

                        sbSummary.Append(formatUserValue(distanceX, distanceAbbrev, 2)).Append(delimiter)
                            .Append(formatUserValue(velocityY, velocityAbbrev, 2)).Append(delimiter)
                            .Append(formatUserValue(erosionY, velocityAbbrev, 2))
                            .AppendLine();
                    }
                }

                // Both series come from calculateAndSetAccumulations, which builds them from the
                // same accumulation lists, so they line up by index.
                if (AccumulatedAreaDataUserUnits != null && AccumulationDataUserUnits != null)
                {
                    sbSummary.AppendLine();
                    sbSummary.AppendLine("Catchment:");
                    sbSummary.Append("Distance").Append(delimiter)
                        .Append("Area").Append(delimiter)
                        .Append("Flow")
                        .AppendLine();

                    for (int i = 0; i < AccumulatedAreaDataUserUnits.Count; i++)
                    {
                        var dataPoint = AccumulatedAreaDataUserUnits[i];

                        double distanceX = dataPoint.X;
                        double areaY = dataPoint.Y;
                        double accumulationY = AccumulationDataUserUnits[i].Y;

                        sbSummary.Append(formatUserValue(distanceX, distanceAbbrev, 2)).Append(delimiter)
                            .Append(formatUserValue(areaY, areaAbbrev, 2)).Append(delimiter)
                            .Append(formatUserValue(accumulationY, irrigationVolumeAbbrev, 0))
                            .AppendLine();
                    }
                }
            }

            sbSummary.AppendLine();
        }
        /// <summary>
        /// Rebuilds the text behind GeometryAndWaterDetails: the cut/fill ratio, then a
        /// tab-delimited geometry listing of raw vertices with units. The water summary follows
        /// only when hydraulics are requested and at least one side has accumulations. SweepLine
        /// must be set.
        /// </summary>
        internal void UpdateSummary(RasterStoreFast sourceRaster, bool withHydraulics)
        {
            var sbSummary = new System.Text.StringBuilder();

            sbSummary.Append("This contour's cut/fill ratio: " + SweepLine.RatioDisplay);
            sbSummary.AppendLine().AppendLine();

            this.AppendGeometrySummary(sbSummary, sourceRaster, "\t", showUnits: true, interpolate: false, sampleDistance: 1);

            if (withHydraulics && HasWaterData)
            {
                sbSummary.AppendLine();
                AppendWaterSummary(sbSummary, "\t", showUnits: true);
            }

            GeometryAndWaterDetails = sbSummary.ToString();
        }

        /// <summary>
        /// Was this contour found on the right-hand path side?
        /// </summary>
        [XmlIgnore]
        public bool HasRightResults => PathRight?.CountIsGreaterOrEqualTo(2) == true;

        /// <summary>
        /// Why did contour search for the RIGHT path side stop?
        /// </summary>
        public ContourStopReason RightStopReason
        {
            get { return _rightStopReason; }
            set { setValue(ref _rightStopReason, value, nameof(RightStopReason), nameof(RightStopReasonShort)); }
        }

        /// <summary>
        /// An abbreviation of RightStopReason.
        /// </summary>
        [XmlIgnore]
        public string RightStopReasonShort => WindowContourInfo.StopReasonToAbbrev(RightStopReason);

        #region water stuff
        /// <summary>
        /// Are there area accumulations for either side?
        /// </summary>
        [XmlIgnore]
        public bool HasWaterData
        {
            // True when either side has accumulations, even if the plot series have not been built
            // yet.
            get { return LeftAccumulations != null || RightAccumulations != null; }
        }

        /// <summary>
        /// Area accumulation along the left path, read at mapped distances by
        /// RecalculateHydraulicsInProfilesAndPlots.
        /// </summary>
        [XmlIgnore]
        public LinePositionAccumulation<Contour> LeftAccumulations
        {
            get { return _leftAccumulations; }
            set { setValue(ref _leftAccumulations, value); }
        }

        /// <summary>
        /// A negative or zero value. Think of this as the metric that's shared between Left and Right contours.
        /// </summary>
        [XmlIgnore]
        public double LeftUserDistance => -this.PathLeft2DLength;

        /// <summary>
        /// A positive or zero value. Think of this as the metric that's shared between Left and Right contours.
        /// </summary>
        [XmlIgnore]
        public double RightUserDistance => this.PathRight2DLength;

        [XmlIgnore]
        public LinePositionAccumulation<Contour> RightAccumulations
        {
            get { return _rightAccumulations; }
            set { setValue(ref _rightAccumulations, value); }
        }

        [XmlIgnore]
        public bool HasWaterBreach
        {
            get { return _hasWaterBreach; }
            set { setValue(ref _hasWaterBreach, value); }
        }

        [XmlIgnore]
        public bool HasWaterErosion
        {
            get { return _hasWaterErosion; }
            set { setValue(ref _hasWaterErosion, value); }
        }

        /// <summary>
        /// A collection of (distance, accumulated area) points where 'distance' is in negative meters when the contour is to the left.
        /// </summary>
        [XmlIgnore]
        public List<Point> AccumulatedAreaDataMetric
        {
            get { return _accumulatedAreaDataMetric; }
            set { setValue(ref _accumulatedAreaDataMetric, value); }
        }

        /// <summary>
        /// A collection of (distance, area capacity) points where 'distance' is in negative meters when the contour is to the left.
        /// </summary>
        [XmlIgnore]
        public List<Point> CapacityAreaDataMetric
        {
            get { return _capacityAreaDataMetric; }
            set { setValue(ref _capacityAreaDataMetric, value); }
        }

        /// <summary>
        /// A collection of (distance, velocity) points where 'distance' is in negative meters when the contour is to the left.
        /// </summary>
        [XmlIgnore]
        public List<Point> VelocityDataMetric
        {
            get { return _velocityDataMetric; }
            set { setValue(ref _velocityDataMetric, value); }
        }

        /// <summary>
        /// A collection of (distance, erosion velocity limit) points where 'distance' is in negative meters when the contour is to the left.
        /// </summary>
        [XmlIgnore]
        public List<Point> ErosionLimitDataMetric
        {
            get { return _erosionLimitDataMetric; }
            set { setValue(ref _erosionLimitDataMetric, value); }
        }
        #endregion

        #region Plots
        [XmlIgnore]
        public List<DataPoint> AccumulationDataUserUnits
        {
            get { return _accumulationDataUserUnits; }
            set { setValue(ref _accumulationDataUserUnits, value); }
        }
        [XmlIgnore]
        public List<DataPoint> CapacityDataUserUnits
        {
            get { return _capacityDataUserUnits; }
            set { setValue(ref _capacityDataUserUnits, value); }
        }
        [XmlIgnore]
        public List<DataPoint> VelocityDataUserUnits
        {
            get { return _velocityDataUserUnits; }
            set { setValue(ref _velocityDataUserUnits, value); }
        }
        [XmlIgnore]
        public List<DataPoint> ErosionLimitDataUserUnits
        {
            get { return _erosionLimitDataUserUnits; }
            set { setValue(ref _erosionLimitDataUserUnits, value); }
        }
        [XmlIgnore]
        public List<DataPoint> ChannelBottomDataUserUnits
        {
            get { return _channelBottomDataUserUnits; }
            set { setValue(ref _channelBottomDataUserUnits, value); }
        }
        [XmlIgnore]
        public List<DataPoint> ChannelWaterLevelDataUserUnits
        {
            get { return _channelWaterLevelDataUserUnits; }
            set { setValue(ref _channelWaterLevelDataUserUnits, value); }
        }
        [XmlIgnore]
        public List<DataPoint> ChannelTopDataUserUnits
        {
            get { return _channelTopDataUserUnits; }
            set { setValue(ref _channelTopDataUserUnits, value); }
        }
        [XmlIgnore]
        public List<DataPoint> WaterSlopeDataUserUnits
        {
            get { return _waterSlopeDataUserUnits; }
            set { setValue(ref _waterSlopeDataUserUnits, value); }
        }
        [XmlIgnore]
        public List<DataPoint> AccumulatedAreaDataUserUnits
        {
            get { return _accumulatedAreaDataUserUnits; }
            set { setValue(ref _accumulatedAreaDataUserUnits, value); }
        }
        [XmlIgnore]
        public List<DataPoint> AccumulatedAreaLocalUserUnits
        {
            get { return _accumulatedAreaLocalUserUnits; }
            set { setValue(ref _accumulatedAreaLocalUserUnits, value); }
        }
        [XmlIgnore]
        public List<DataPoint> AccumulatedFlowLocalUserUnits
        {
            get { return _accumulatedFlowLocalUserUnits; }
            set { setValue(ref _accumulatedFlowLocalUserUnits, value); }
        }
        [XmlIgnore]
        public List<DataPoint> CapacityAreaDataUserUnits
        {
            get { return _capacityAreaDataUserUnits; }
            set { setValue(ref _capacityAreaDataUserUnits, value); }
        }
        #endregion

        private const string PLOT_IN_DEPTH_ONLY = "plot in depth only";

        private string _geometryAndWaterDetails = string.Empty;

        /// <summary>
        /// Listing of contour geometry for the main analysis form.
        /// </summary>
        [XmlIgnore]
        public string GeometryAndWaterDetails
        {
            get { return _geometryAndWaterDetails; }
            set { setValue(ref _geometryAndWaterDetails, value); }
        }

        private SweepLineForContour _contourLine;

        [XmlIgnore]
        public SweepLineForContour SweepLine
        {
            get { return _contourLine; }
            // Also announces the section navigation flags, since they depend on the profile list.
            set { setValue(ref _contourLine, value, nameof(SweepLine), nameof(NotFirstSectionSelected), nameof(NotLastSectionSelected)); }
        }

        /// <summary>
        /// Serialised form of the sweep line for persistence. Each profile's
        /// ContourProfileByNumbers tag is stored in a separate list and put back by index when
        /// read, so the tags survive the round trip. Reading requires SweepLine to be set.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public string SweepLineSerialised
        {
            get => JsonConvert.SerializeObject(new SweepContourSerialisation(SweepLine));
            set => SweepLine = JsonConvert.DeserializeObject<SweepContourSerialisation>(value).GetSweepLine();
        }

        /// <summary>
        /// For the on-screen tables
        /// </summary>
        private SweepProfile _contourProfile;
        [XmlIgnore]
        public SweepProfile SelectedSweepProfile
        {
            // When nothing is selected, the first profile is picked and stored through the setter
            // so bindings are notified; it stays null when there are no profiles.
            get => _contourProfile ?? (SelectedSweepProfile = SweepLine?.Profiles?.FirstOrDefault());
            set { setValue(ref _contourProfile, value, nameof(SelectedSweepProfile), nameof(SelectedContourByNumbers), nameof(NotFirstSectionSelected), nameof(NotLastSectionSelected)); }
        }

        [XmlIgnore]
        public ContourProfileByNumbers SelectedContourByNumbers => SelectedSweepProfile?.Tag as ContourProfileByNumbers;

        /// <summary>
        /// True only when the selection is in the list at an index above 0; IndexOf gives -1 for a
        /// profile not in the list, so that case is false.
        /// </summary>
        public bool NotFirstSectionSelected
        {
            get
            {
                if (SweepLine is SweepLineForContour sl && SelectedSweepProfile is SweepProfile sp && (sl.Profiles.IndexOf(sp) is var index))
                    return index > 0; /* there are settings before this, so user can try "Make uniform" */

                return false;
            }
        }

        /// <summary>
        /// The index &gt;= 0 check excludes a selection that is not in the list.
        /// </summary>
        public bool NotLastSectionSelected
        {
            get
            {
                if (SweepLine is SweepLineForContour sl && SelectedSweepProfile is SweepProfile sp && (sl.Profiles.IndexOf(sp) is var index))
                    return (index >= 0) && (index < sl.Profiles.Count - 1); /* there are settings after this, so user can try "Make uniform" */

                return false;
            }
        }

        /// <summary>
        /// Clones the selected profile and its settings, or creates a default profile at 0 when
        /// nothing is selected. The result is appended at the end of the list, not inserted in
        /// order, and its distance is nudged so it differs from the source. SweepLine must be set.
        /// </summary>
        public SweepProfile AddSweepProfile()
        {
            SweepProfile newCs, selectedSection = SelectedSweepProfile;
            if (selectedSection == null)
            {
                newCs = new ContourProfileByNumbers().UpdateSweepProfile(
                    new SweepProfile { UserEnteredContourDistance = 0 });
            }
            else
            {
                newCs = selectedSection.Clone();
                newCs.Tag = SelectedContourByNumbers.Clone();
            }

            newCs.UserEnteredContourDistance += 0.0000000000001; /* in case it's bound to TextBox's `Text=binding` */

            SweepLine.Profiles.Add(newCs);

            return newCs;
        }

        /// <summary>
        /// Turns the sorted, computed profiles into plot series. Depth-only profiles are left out
        /// of the capacity, velocity and incoming-area/flow series but kept in the channel
        /// elevation and slope series, so those groups can differ in length. The erosion limit
        /// becomes a flat two-point line from the left end to the right end. All lists are assigned
        /// at the end, replacing the previous series as a whole.
        /// </summary>
        internal void updateProfileHydrologyDetails(List<SweepProfile> sortedSections, double maxFlowVelocityMetersPerSecond)
        {
            var datapointsForOneSection = new List<DataPoint>();
            var datapointsForOneSectionMetric = new List<Point>();

            var datapointsForOneSectionDown = new List<DataPoint>();
            var datapointsForOneSectionDownMetric = new List<Point>();

            var datapointsChannelBottom = new List<DataPoint>();
            var datapointsChannelWaterLevel = new List<DataPoint>();
            var datapointsChannelTop = new List<DataPoint>();
            var datapointsCapacityArea = new List<DataPoint>();
            var datapointsWaterSlope = new List<DataPoint>();
            var datapointsAccumulatedAreaLocal = new List<DataPoint>();
            var datapointsAccumulatedFlowLocal = new List<DataPoint>();

            foreach (var s in sortedSections)
            {
                double distanceMeters = s.UserEnteredContourDistance.GetValueOrDefault();
                double distanceUserUnits = Units.Meters2ChosenLengthUnits(distanceMeters);

                // PLOT_IN_DEPTH_ONLY marks the synthetic profile added at the start point; it has
                // no user settings of its own, so only its depths are plotted.
                if (!(s.Tag is string tag && tag == PLOT_IN_DEPTH_ONLY))
                {
                    datapointsForOneSectionMetric.Add(new Point(distanceMeters, s.AreaCapacityM2PerHour));
                    datapointsForOneSectionDownMetric.Add(new Point(distanceMeters, s.FlowVelocityMetersPerSecond));

                    datapointsForOneSection.Add(toOxyFlowUnits(distanceUserUnits, s.CapacityM3PerHour));
                    datapointsForOneSectionDown.Add(toOxySpeedUnits(distanceUserUnits, s.FlowVelocityMetersPerSecond));
                    datapointsCapacityArea.Add(toOxyAreaUnits(distanceUserUnits, s.AreaCapacityM2PerHour));
                    datapointsAccumulatedAreaLocal.Add(toOxyAreaUnits(distanceUserUnits, s.AreaIncomingM2));
                    datapointsAccumulatedFlowLocal.Add(toOxyFlowUnits(distanceUserUnits, s.FlowIncomingM3PerHour));
                }

                datapointsChannelBottom.Add(toOxyLengthUnits(distanceUserUnits, s.ElevationMin));
                datapointsChannelWaterLevel.Add(toOxyLengthUnits(distanceUserUnits, s.ElevationMid));
                datapointsChannelTop.Add(toOxyLengthUnits(distanceUserUnits, s.ElevationMax));
                // The slope is plotted in percent, which does not depend on the length unit.
                datapointsWaterSlope.Add(new DataPoint(distanceUserUnits, 100 * s.EffectiveWaterSlopeFraction));
            }

            // The two ends of the signed distance axis: minus the left length and plus the right
            // length.
            double leftMeters = -PathLeft2DLength;
            double rightMeters = PathRight2DLength;
            ErosionLimitDataUserUnits = new List<DataPoint>
            {
                toOxySpeedUnits(Units.Meters2ChosenLengthUnits(leftMeters), maxFlowVelocityMetersPerSecond),
                toOxySpeedUnits(Units.Meters2ChosenLengthUnits(rightMeters), maxFlowVelocityMetersPerSecond)
            };
            ErosionLimitDataMetric = new List<Point>
            {
                new Point(leftMeters, maxFlowVelocityMetersPerSecond),
                new Point(rightMeters, maxFlowVelocityMetersPerSecond)
            };
            CapacityAreaDataMetric = datapointsForOneSectionMetric;
            VelocityDataMetric = datapointsForOneSectionDownMetric;

            VelocityDataUserUnits = datapointsForOneSectionDown;
            CapacityDataUserUnits = datapointsForOneSection;
            ChannelBottomDataUserUnits = datapointsChannelBottom; 
            ChannelWaterLevelDataUserUnits = datapointsChannelWaterLevel;
            ChannelTopDataUserUnits = datapointsChannelTop;
            CapacityAreaDataUserUnits = datapointsCapacityArea;
            WaterSlopeDataUserUnits = datapointsWaterSlope;
            AccumulatedAreaLocalUserUnits = datapointsAccumulatedAreaLocal;
            AccumulatedFlowLocalUserUnits = datapointsAccumulatedFlowLocal;
		}

        /// <summary>
        /// Reconverts the user-unit plot series when the measurement settings differ from the
        /// LastUsed* units. X is always a length, so a length change forces every group to convert.
        /// Each group converts only when all the lists in its guard exist. LastUsed* are updated at
        /// the very end, because the conversions read the old units through them and convert().
        /// </summary>
        internal void RefreshContourHydraulicsUnits()
        {
            bool lengthChanged = this.LastUsedLengthType != MeasurementSettings.Instance.LengthType;
            if (lengthChanged)
            {
                if (ChannelBottomDataUserUnits != null && ChannelWaterLevelDataUserUnits != null && ChannelTopDataUserUnits != null)
                {
                    // Channel elevations are lengths, so both X and Y go through convert().
                    ChannelBottomDataUserUnits = ChannelBottomDataUserUnits
                        ?.Select(pt => new DataPoint(convert(pt.X), convert(pt.Y))).ToList();
                    ChannelWaterLevelDataUserUnits = ChannelWaterLevelDataUserUnits
                        ?.Select(pt => new DataPoint(convert(pt.X), convert(pt.Y))).ToList();
                    ChannelTopDataUserUnits = ChannelTopDataUserUnits
                        ?.Select(pt => new DataPoint(convert(pt.X), convert(pt.Y))).ToList();
                    // Slope Y stays unchanged because it is a percentage.
                    WaterSlopeDataUserUnits = WaterSlopeDataUserUnits
                        ?.Select(pt => new DataPoint(convert(pt.X), pt.Y)).ToList();
                }
            }

            if (lengthChanged || this.LastUsedAreaType != MeasurementSettings.Instance.AreaType)
            {
                if (CapacityAreaDataUserUnits != null && AccumulatedAreaDataUserUnits != null)
                {
                    // Y goes from the old area unit to square meters and then to the current unit.
                    CapacityAreaDataUserUnits = CapacityAreaDataUserUnits?
                        .Select(pt => new DataPoint(convert(pt.X), Units.SquareMeters2ChosenAreaUnits(Units.AnyAreaUnits2SquareMeters(this.LastUsedAreaType, pt.Y)))).ToList();
                    AccumulatedAreaDataUserUnits = AccumulatedAreaDataUserUnits?
                        .Select(pt => new DataPoint(convert(pt.X), Units.SquareMeters2ChosenAreaUnits(Units.AnyAreaUnits2SquareMeters(this.LastUsedAreaType, pt.Y)))).ToList();
                    AccumulatedAreaLocalUserUnits = AccumulatedAreaLocalUserUnits?
                        .Select(pt => new DataPoint(convert(pt.X), Units.SquareMeters2ChosenAreaUnits(Units.AnyAreaUnits2SquareMeters(this.LastUsedAreaType, pt.Y)))).ToList();
                }
            }

            if (lengthChanged || this.LastUsedIrrigationType != MeasurementSettings.Instance.IrrigationVolumeType)
            {
                if (CapacityDataUserUnits != null && AccumulationDataUserUnits != null)
                {
                    // Flow Y goes from the old volume unit to cubic meters and then to the current
                    // volume unit.
                    CapacityDataUserUnits = CapacityDataUserUnits?
                        .Select(pt => new DataPoint(convert(pt.X), Units.CubicMeters2ChosenIrrigationVolumeUnits(Units.AnyLiquidVolumeUnits2CubicMeters(this.LastUsedIrrigationType, pt.Y)))).ToList();
                    AccumulationDataUserUnits = AccumulationDataUserUnits?
                        .Select(pt => new DataPoint(convert(pt.X), Units.CubicMeters2ChosenIrrigationVolumeUnits(Units.AnyLiquidVolumeUnits2CubicMeters(this.LastUsedIrrigationType, pt.Y)))).ToList();
                    AccumulatedFlowLocalUserUnits = AccumulatedFlowLocalUserUnits?
                        .Select(pt => new DataPoint(convert(pt.X), Units.CubicMeters2ChosenIrrigationVolumeUnits(Units.AnyLiquidVolumeUnits2CubicMeters(this.LastUsedIrrigationType, pt.Y)))).ToList();
                }
            }

            if (lengthChanged || this.LastUsedVelocityType != MeasurementSettings.Instance.VelocityUnitType)
            {
                if (VelocityDataUserUnits != null && ErosionLimitDataUserUnits != null)
                {
                    // Velocity Y goes from the old velocity unit to meters per second and then to
                    // the current unit.
                    VelocityDataUserUnits = VelocityDataUserUnits?
                        .Select(pt => new DataPoint(convert(pt.X), Units.MetersPerSecond2ChosenVelocityUnits(Units.AnyVelocityUnits2MetersPerSecond(this.LastUsedVelocityType, pt.Y)))).ToList();
                    ErosionLimitDataUserUnits = ErosionLimitDataUserUnits?
                        .Select(pt => new DataPoint(convert(pt.X), Units.MetersPerSecond2ChosenVelocityUnits(Units.AnyVelocityUnits2MetersPerSecond(this.LastUsedVelocityType, pt.Y)))).ToList();
                }
            }

            // Recorded after every conversion so the next call compares against the units the
            // series now use.
            this.LastUsedAreaType = MeasurementSettings.Instance.AreaType;
            this.LastUsedLengthType = MeasurementSettings.Instance.LengthType;
            this.LastUsedIrrigationType = MeasurementSettings.Instance.IrrigationVolumeType;
            this.LastUsedVelocityType = MeasurementSettings.Instance.VelocityUnitType;
        }

        /// <summary>
        /// The toOxy* helpers take X already in user length units and convert only Y from metric
        /// into the current unit for plotting.
        /// </summary>
        private static DataPoint toOxyFlowUnits(double distanceChosenUnits, double flowM3PerHour) => new DataPoint(distanceChosenUnits, Units.CubicMeters2ChosenIrrigationVolumeUnits(flowM3PerHour));

        private static DataPoint toOxySpeedUnits(double distanceChosenUnits, double speedMPerSecond) => new DataPoint(distanceChosenUnits, Units.MetersPerSecond2ChosenVelocityUnits(speedMPerSecond));

        private static DataPoint toOxyLengthUnits(double distanceChosenUnits, double elevationMeters) => new DataPoint(distanceChosenUnits, Units.Meters2ChosenLengthUnits(elevationMeters));

        private static DataPoint toOxyAreaUnits(double distanceChosenUnits, double areaSquareMeters) => new DataPoint(distanceChosenUnits, Units.SquareMeters2ChosenAreaUnits(areaSquareMeters));

        /// <summary>
        /// Builds the catchment plots from the two accumulations. The left entries come first and
        /// the right entries are appended after them. Point Y is area in square meters. Flow is
        /// area times rainfall. Example: 2000 m² at 0.01 m/h is 20 m³/h. The metric list keeps the
        /// raw points for pickOvers, and sides with no accumulation add nothing.
        /// </summary>
        internal void calculateAndSetAccumulations(
            LinePositionAccumulation<Contour> leftAccumulations, 
            bool reverseLeft, 
            LinePositionAccumulation<Contour> rightAccumulations, 
            bool reverseRight,
            double rainfallMetersPerHour)
        {
            var datapointsFlow = new List<DataPoint>();
            var datapointsAccumulation = new List<Point>();
            var datapointsPointsArea = new List<DataPoint>();

            if (leftAccumulations != null)
            {
                // The left side is read forward and the right side not forward; both use the
                // caller's reverse flag for their side.
                var list = leftAccumulations.ToList(forward: true, displacement: 0, reverse: reverseLeft);
                datapointsPointsArea = list.Select(pt => toOxyAreaUnits(Units.Meters2ChosenLengthUnits(pt.X), pt.Y)).ToList();
                datapointsFlow = list.Select(pt => toOxyFlowUnits(Units.Meters2ChosenLengthUnits(pt.X), pt.Y * rainfallMetersPerHour)).ToList();
                datapointsAccumulation = list.ToList();
            }

            if (rightAccumulations != null)
            {
                var list = rightAccumulations.ToList(forward: false, displacement: 0, reverse: reverseRight);
                datapointsPointsArea.AddAll(list.Select(pt => toOxyAreaUnits(Units.Meters2ChosenLengthUnits(pt.X), pt.Y)));
                datapointsFlow.AddAll(list.Select(pt => toOxyFlowUnits(Units.Meters2ChosenLengthUnits(pt.X), pt.Y * rainfallMetersPerHour)));
                datapointsAccumulation.AddAll(list);
            }

            AccumulatedAreaDataUserUnits = datapointsPointsArea;
            AccumulationDataUserUnits = datapointsFlow;
            AccumulatedAreaDataMetric = datapointsAccumulation;
        }

		/// <summary>
		/// First sets each profile's reference elevation from the start point and the nominal
		/// grade: centerElevation - 0.01 * |d| * slope, with the sign flipped on the right when
		/// reverseGrade. Example: center 100, 2% and d = -50 give 99; d = 50 with reverseGrade
		/// gives 101. Then it gives each profile an effective channel slope from neighbouring
		/// profiles, adjusted by channel offsets.
		/// </summary>
		private void updateSectionElevationsAndSlopes(List<SweepProfile> sortedSections, double centerElevation,
            bool isUphill,
            double slopePercent,
            bool reverseGrade)
		{
            foreach (var section in sortedSections)
            {
                double d = section.UserEnteredContourDistance.GetValueOrDefault();
                section.ReferenceElevation = centerElevation - 0.01 * Math.Abs(d) * ((d > 0) & reverseGrade ? -slopePercent : slopePercent);
            }

            // Percent slope -> fraction slope
            double slopeFraction = 0.01 * slopePercent;
            var offsets = new List<double>();

            // Find the actual slope fraction between 2 profiles
            double calculateSlope(int index1, int index2)
            {
                double slopeFractionResult = slopeFraction;
                // offsets must already hold one entry per profile, which is why this is only
                // called after the loop below fills them.
                if (index1 >= 0 && index1 < sortedSections.Count && index2 >= 0 && index2 < sortedSections.Count)
                {
                    var s1 = sortedSections[index1];
                    var s2 = sortedSections[index2];
                    double o1 = offsets[index1];
                    double o2 = offsets[index2];

                    double dist1 = s1.UserEnteredContourDistance.GetValueOrDefault();
                    double dist2 = s2.UserEnteredContourDistance.GetValueOrDefault();
                    double elev1 = s1.ReferenceElevation.GetValueOrDefault();
                    double elev2 = s2.ReferenceElevation.GetValueOrDefault();

                    if (dist1 != dist2)
                    {
                        if (!reverseGrade && (dist1 >= 0) != (dist2 >= 0))
                            elev2 = centerElevation + (centerElevation - elev2);
                        slopeFractionResult = Math.Abs((elev2 + o2 - elev1 - o1) / (dist2 - dist1));
                    }
                }

                return slopeFractionResult;
            }

            // Center of the 2-tier bowl: the profile tagged PLOT_IN_DEPTH_ONLY
            SweepProfile bottomProfile = null;
            int index = 0;

            for (int i = 0; i < sortedSections.Count; i++)
            {
                var section = sortedSections[i];
                if (section.Tag is string tag && tag == PLOT_IN_DEPTH_ONLY)
                {
                    bottomProfile = section;
                    index = i;
                    offsets.Add(0);
                }
                else
                {
                    // Other profiles use their lowest channel offset, or 0 when none is found.
                    offsets.Add(section.GetLowestChannelOffset(0.05).GetValueOrDefault());
                }
            }

            // Make the center of the 2-tier bowl fit in flows into and out-of its vertices
            if (bottomProfile != null && (index > 0 && index < sortedSections.Count - 1))
            {
                var previousProfile = sortedSections[index - 1];
                var nextProfile = sortedSections[index + 1];

                double previousDistance = previousProfile.UserEnteredContourDistance.GetValueOrDefault();
                double nextDistance = nextProfile.UserEnteredContourDistance.GetValueOrDefault();

                double blend = 0.5;
                if (previousDistance != nextDistance)
                {
                    blend = (bottomProfile.UserEnteredContourDistance.GetValueOrDefault() - previousDistance) / (nextDistance - previousDistance);
                }

                offsets[index] = blend * offsets[index + 1] + (1 - blend) * offsets[index - 1];
            }

            // Each inner profile takes the smaller of the slopes on either side of it.
            double nextSlope = calculateSlope(0, 1);
            sortedSections[0].EffectiveWaterSlopeFraction = nextSlope;

            int lastIndex = sortedSections.Count - 1;
            // Each inner profile takes the smaller of the slopes on either side, and the end
            // profiles take their single neighbour's slope. Example: slopes 0.02, 0.01 and 0.03
            // between four profiles give 0.02, 0.01, 0.01 and 0.03.
            for (int i = 1; i < lastIndex; i++)
            {
                double thisSlope = calculateSlope(i, i + 1);
                sortedSections[i].EffectiveWaterSlopeFraction = Math.Min(nextSlope, thisSlope);
                nextSlope = thisSlope;
            }
            sortedSections[lastIndex].EffectiveWaterSlopeFraction = nextSlope;
		}

        /// <summary>
        /// Remove the cross-section from the collection of cross-sections. The last remaining cross-section is not removed.
        /// </summary>
        /// <param name="crossSection"></param>
        public int DeleteSection(SweepProfile crossSection)
        {
            int index = -1;
            if (SweepLine is SweepLineForContour sl)
            {
                var s = sl.Profiles;
                index = s.IndexOf(crossSection);
                if (s.Count > 1)
                    s.Remove(crossSection);
            }

            return index;
        }

        /// <summary>
        /// Returns a sorted copy of the profiles. With hydraulics on, synthetic clones may be
        /// added: a depth-only profile at the start point, plus end profiles at the left and right
        /// path ends. The synthetic clones appear only in the returned list and never in
        /// SweepLine.Profiles.
        /// </summary>
        private List<SweepProfile> getHydraulicRelevantProfilesSorted(bool hydraulicsEnabled, bool reverseGrade, ElevationLayerVariables selectedSurface)
        {
            var sortedSections = SweepLine.Profiles.ToList();

            if (sortedSections.Any() & hydraulicsEnabled)
            {
                double minSectionAbsDistance = Double.PositiveInfinity;
                SweepProfile nearestSection = null;
                foreach (var section in sortedSections)
                {
                    double d = Math.Abs(section.UserEnteredContourDistance.GetValueOrDefault());
                    if (d < minSectionAbsDistance) 
                    { 
                        minSectionAbsDistance = d; 
                        nearestSection = section;
                    }
                }

                var previous = sortedSections;

                // If no profile is near enough the connector downhill, create a false profile
                if (minSectionAbsDistance >= MAX_DISTANCE_UNCOVERED && nearestSection != null && !reverseGrade && this.HasLeftResults && this.HasRightResults)
                {
                    var sc = semicloneWithProperPrevailing(nearestSection, dist: 0);
                    sc.Tag = PLOT_IN_DEPTH_ONLY;

                    previous = previous.Append(sc).OrderBy(p => p.UserEnteredContourDistance.GetValueOrDefault()).ToList();
                }
                sortedSections = previous.OrderBy(p => p.UserEnteredContourDistance.GetValueOrDefault()).ToList();

                // extend profiles to left-out and right-out
                if (sortedSections[0].UserEnteredContourDistance.GetValueOrDefault() > -this.PathLeft2DLength + MAX_DISTANCE_UNCOVERED)
                {
                    var outermostLeftProfile = semicloneWithProperPrevailing(sortedSections[0], -PathLeft2DLength);
                    sortedSections.Insert(0, outermostLeftProfile);
                }

                if (sortedSections[sortedSections.Count - 1].UserEnteredContourDistance.GetValueOrDefault() < PathRight2DLength - MAX_DISTANCE_UNCOVERED)
                {
                    var outermostRightProfile = semicloneWithProperPrevailing(sortedSections[sortedSections.Count - 1], PathRight2DLength);
                    sortedSections.Add(outermostRightProfile);
                }
            }

            // Clones a profile at a new distance, keeping the source's prevailing slope unless the
            // surface gives a slope at the new position.
            SweepProfile semicloneWithProperPrevailing(SweepProfile profile, double dist)
            {
                // semiclone a profile, but use prevailing slope at dist, which may be different
                var p = profile.Clone();
                p.UserEnteredContourDistance = dist;
                p.PrevailingSlope = profile.PrevailingSlope;

                if (selectedSurface != null && samplePrevailingSlope(p, selectedSurface, dist) is double d)
                    p.PrevailingSlope = d;
                return p;
            }

            return sortedSections;
        }

        /// <summary>
        /// Main hydraulics pass. It sets grade flags, takes the start point's Z as the center
        /// elevation, builds the sorted profile list, and sets elevations and slopes. Each profile
        /// is then mapped to a distance along its side's accumulation and annotated or cleared.
        /// Finally it records the units in use and rebuilds the catchment and profile plots.
        /// Cancellation is checked per profile; if it throws, the plots are not rebuilt.
        /// </summary>
        internal void RecalculateHydraulicsInProfilesAndPlots(bool hydraulicsEnabled, bool globalChange, ContourSet set, double rainfallMetersPerHour, double manningsRoughness, double maxFlowVelocityMetersPerSecond, ElevationLayerVariables selectedSurface, System.Threading.CancellationToken cancellationToken)
        {
			const double MARGIN = 0.05; // 5%
            bool reverseLeftGrade = set.ReverseRightGrade;
            // A negative SlopePercent swaps how left distances map onto the accumulation, and it
            // combines with ReverseRightGrade by XOR to decide whether right distances are
            // mirrored.
            bool swapLR = set.SlopePercent < 0;
            bool reverseGrade = (set.SlopePercent < 0) ^ reverseLeftGrade;
            // The shared start point's Z, read from whichever side exists, or 0 when neither does.
            double centerElevation = this.HasLeftResults
                ? PathLeft[0].Z
                : this.HasRightResults
                    ? PathRight[0].Z
                    : 0;

            var sortedSections = getHydraulicRelevantProfilesSorted(hydraulicsEnabled, reverseLeftGrade, selectedSurface);
            if (hydraulicsEnabled)
                updateSectionElevationsAndSlopes(sortedSections, centerElevation, set.IsUphill, set.SlopePercent, reverseLeftGrade);

            foreach (var cs in sortedSections)
            {
                cancellationToken.ThrowIfCancellationRequested();
                cs.staleWaterSolution = false;

                if (!hydraulicsEnabled)
                    cs.ClearHydraulicsAnnotations(false, 0);
                else
                { 
                    double distance = cs.UserEnteredContourDistance.GetValueOrDefault();

                    bool isInsideInput = false;
                    double distanceToNearest = 0;
                    // -1 stays only when no accumulation exists for the side, and that case is
                    // cleared below rather than calculated.
                    double accumulatedArea = -1;

                    void setAreaIfNotNull(LinePositionAccumulation<Contour> accums)
                    {
                        if (accums != null)
                        {
                            accumulatedArea = Math.Max(accumulatedArea, accums.GetAreaAt(distance + AREA_ACCUMULATION_DISTANCE_ERROR));
                        }
                    }

                    // Maps a left signed distance to the accumulation's distance. Example: left
                    // length 100 and profile at -30 give 30, or 70 when swapLR.
                    if (this.HasLeftResults && distance <= 0)
                    {
                        distance = swapLR
                            ? PathLeft2DLength + distance
                            : -distance;

                        // Allows 1 m of slack beyond either end so profiles placed right at a path
                        // end still count as inside.
                        isInsideInput = distance >= -1 && distance <= PathLeft2DLength + 1;
                        if (!isInsideInput)
                            distanceToNearest = Math.Abs(distance < 0 ? distance : distance - PathLeft2DLength);

                        setAreaIfNotNull(LeftAccumulations);
                    }
                    else if (this.HasRightResults && distance >= 0)
                    {
                        // When reverseGrade, right distances are measured from the far end.
                        // Example: right length 80 and profile at 30 give 50.
                        distance = reverseGrade
                            ? PathRight2DLength - distance
                            : distance;

                        isInsideInput = distance >= -1 && distance <= PathRight2DLength + 1;
                        if (!isInsideInput)
                            distanceToNearest = Math.Abs(distance < 0 ? distance : distance - PathRight2DLength);

                        setAreaIfNotNull(RightAccumulations);
                    }
                    else
                        distanceToNearest = Math.Abs(distance);

                    if (!isInsideInput || accumulatedArea < 0)
                        cs.ClearHydraulicsAnnotations(!isInsideInput, distanceToNearest);
                    else
                        cs.RecalculateHydraulicsAnnotations(rainfallMetersPerHour, manningsRoughness, maxFlowVelocityMetersPerSecond, accumulatedArea, MARGIN);
                }
			}

            // Recorded before the plots are built so a later RefreshContourHydraulicsUnits
            // compares against the units those plots use.
            this.LastUsedAreaType = MeasurementSettings.Instance.AreaType;
            this.LastUsedLengthType = MeasurementSettings.Instance.LengthType;
            this.LastUsedIrrigationType = MeasurementSettings.Instance.IrrigationVolumeType;
            this.LastUsedVelocityType = MeasurementSettings.Instance.VelocityUnitType;
            calculateAndSetAccumulations(LeftAccumulations, swapLR, RightAccumulations, reverseGrade, rainfallMetersPerHour);
            updateProfileHydrologyDetails(sortedSections, maxFlowVelocityMetersPerSecond);
        }

        /// <summary>
        /// Builds the polylines to draw for breach intervals (accumulated area above capacity) and
        /// erosion intervals (velocity above the limit) from the metric series, and sets
        /// HasWaterBreach and HasWaterErosion. Each shape takes the next value of the caller's
        /// index, which is advanced by ref.
        /// </summary>
        internal IEnumerable<IShape> GetBreachAndErodePaths(bool isUphill, ref int index)
        {
            var shapes = new List<IShape>();

            var fullPath = new List<System.Windows.Point>();
            foreach (var xyz in GetPath(isUphill))
                fullPath.Add(xyz.ToPoint());
            // For uphill, GetPath runs from the right end to the left end, so it is reversed to
            // run left to right, matching signed distance plus left length.
            if (isUphill)
                fullPath.Reverse();

            List<Point> distancesToPoints(List<double> dists)
            {
                var l2 = new List<Point>();
                int iFrom, iTo;
                // Signed distances are shifted by the left length into distances along fullPath.
                // Example: with a left length of 100, the interval [-30, 20] becomes 70..120.
                double from = dists[0] + PathLeft2DLength;
                double to = dists[1] + PathLeft2DLength;

                var ptFrom = PolyLineUtils.PointAtDistanceAlongLine(fullPath, from, out iFrom);
                l2.Add(ptFrom);

                var ptTo = PolyLineUtils.PointAtDistanceAlongLine(fullPath, to, out iTo);

                // Keeps the original vertices between the two cut points so the drawn piece
                // follows the contour's bends.
                for (int i = iFrom + 1; i <= iTo; i++)
                    l2.Add(fullPath[i]);

                // When the end falls on the last segment, that segment's end vertex was already
                // added by the loop, so ptTo is not appended.
                if (iTo < fullPath.Count - 1)
                    l2.Add(ptTo);

                return l2;
            }

            // Breaches
            var breachPositions = pickOvers(-PathLeft2DLength, PathRight2DLength,
                this.AccumulatedAreaDataMetric, this.CapacityAreaDataMetric);

            this.HasWaterBreach = breachPositions.Any();
            foreach (var dists in breachPositions)
            {
                var l2 = distancesToPoints(dists);
                shapes.Add(new ShapePolyLine(l2.ToArray(), Colors.Black, 3, DashStyles.Solid, PenLineCap.Square, "breaches", index++));
            }

            // Erosion
            var erosionPositions = pickOvers(-PathLeft2DLength, PathRight2DLength,
                this.VelocityDataMetric, this.ErosionLimitDataMetric);

            this.HasWaterErosion = erosionPositions.Any();
            foreach (var dists in erosionPositions)
            {
                var l2 = distancesToPoints(dists);
                shapes.Add(new ShapePolyLine(l2.ToArray(), Colors.DarkTurquoise, 4, DashStyles.Dash, PenLineCap.Flat, "erodes", index++));
            }

            return shapes;
        }

        /// <summary>
        /// Walks two piecewise-linear curves by X, extended flat past both ends. It toggles an
        /// "over" state at each crossing and returns [from, to] intervals where the estimated curve
        /// is at or above the limit. The intervals are clamped to [startDistance, endDistance].
        /// Both lists are taken as ordered by X. Either list being null or empty gives no
        /// intervals.
        /// </summary>
        internal static IEnumerable<List<double>> pickOvers(double startDistance, double endDistance, List<Point> estimated, List<Point> limit)
        {
            var positions = new List<List<double>>();
            var current = new List<double>();
            if (estimated?.Count >= 1)
            {
                if (limit?.Count >= 1)
                {
                    // i=0 is (start-of-line, y-value)
                    int iLo = -1, iHi = -1;
                    // Indices of -1 put l1 and l3 at negative infinity with the first Y, so the
                    // walk starts on a flat lead-in before each curve's first point.
                    Point l2 = estimated[iLo + 1];
                    Point l4 = limit[iHi + 1];
                    Point l1 = new Point(Double.NegativeInfinity, l2.Y);
                    Point l3 = new Point(Double.NegativeInfinity, l4.Y);

                    // Advances whichever curve has the nearer next X. Once past the last real
                    // point, that curve's next point becomes positive infinity at the same Y, so
                    // the curve continues flat. Returns false once both curves are exhausted,
                    // which ends the loop.
                    bool moveNext()
                    {
                        bool result = false;
                        if (l2.X <= l4.X && iLo < estimated.Count - 1)
                        { 
                            iLo++;
                            l1 = l2;
                            l2 = (iLo + 1 < estimated.Count)
                                ? estimated[iLo + 1]
                                : new Point(Double.PositiveInfinity, l1.Y);
                            result = true;
                        }
                        else if (l4.X <= l2.X && iHi < limit.Count - 1)
                        { 
                            iHi++;
                            l3 = l4;
                            l4 = (iHi + 1 < limit.Count)
                                ? limit[iHi + 1]
                                : new Point(Double.PositiveInfinity, l3.Y);
                            result = true;
                        }

                        return result;
                    }

                    // When both current pieces are real segments, this uses segment-segment
                    // intersection. When one is a flat extension, it finds where the other segment
                    // reaches that level by linear interpolation. Example: l1 = (0,5), l2 =
                    // (10,15) and a flat limit at 10 give alpha 0.5 and X 5.
                    Point? findIntersection()
                    {
                        Point? found = null;

                        bool notAtEndOfEstimated = iLo >= 0 && iLo < estimated.Count - 1;
                        bool notAtEndOfLimit = iHi >= 0 && iHi < limit.Count - 1;
                        bool limitCrossesEstimatedLevel = (l3.Y < l1.Y) ^ (l4.Y < l1.Y);

                        if (notAtEndOfEstimated)
                        {
                            bool estimatedCrossesLimitLevel = (l1.Y < l3.Y) ^ (l2.Y < l3.Y);
                            if (notAtEndOfLimit)
                                found = PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(l1, l2, l3, l4, false);
                            else if (l3.Y == l4.Y && estimatedCrossesLimitLevel)
                            { 
                                double alpha = (l3.Y - l1.Y) / (l2.Y - l1.Y);
                                double xInt2 = (1-alpha) * l1.X + alpha * l2.X;
                                if (l3.X <= xInt2 && xInt2 <= l4.X)
                                    found = new Point(xInt2, l3.Y);
                            }
                        }
                        else if (notAtEndOfLimit && l1.Y == l2.Y && limitCrossesEstimatedLevel)
                        {
                            double alpha = (l1.Y - l3.Y) / (l4.Y - l3.Y);
                            double xInt2 = (1 - alpha) * l3.X + alpha * l4.X;
                            if (l1.X <= xInt2 && xInt2 <= l2.X)
                                found = new Point(xInt2, l1.Y);
                        }

                        return found;
                    }

                    // At equal Y the start counts as over, so the first interval opens at
                    // startDistance.
                    bool isUnderwater = l1.Y >= l3.Y;
                    if (isUnderwater)
                        current.Add(startDistance);

                    do
                    {
                        // Zero-length pieces, such as repeated points, can't give a usable
                        // crossing and are skipped.
                        bool line1IsPoint = l1.X == l2.X && l1.Y == l2.Y;
                        bool line2IsPoint = l3.X == l4.X && l3.Y == l4.Y;
                        if (!line1IsPoint && !line2IsPoint)
                        {
                            Point? crossing = findIntersection();

                            if (crossing != null && !Double.IsNaN(crossing.Value.X) && !Double.IsNaN(crossing.Value.Y))
                            {
                                // Each crossing is clamped to the range, so intervals never extend
                                // past the path ends.
                                current.Add(Math.Min(endDistance, Math.Max(startDistance, crossing.Value.X)));
                                if (current[0] < endDistance)
                                {
                                    // Leaving an over state closes the current interval. It is
                                    // kept only when the crossing lies beyond startDistance, so
                                    // crossings on the lead-in close nothing visible.
                                    if (isUnderwater)
                                    {
                                        if (startDistance < crossing.Value.X)
                                            positions.Add(current);
                                        current = new List<double>();
                                    }
                                }

                                isUnderwater = !isUnderwater;
                            }
                        }
                    }
                    while (moveNext());

                    // An interval still open after the last crossing runs to endDistance.
                    if (isUnderwater && current[0] < endDistance)
                    {
                        current.Add(endDistance);
                        positions.Add(current);
                    }
                }
            }

            return positions;
        }   

        /// <summary>
        /// Writes a block per profile with distance, prevailing slope, batter grades and cut/fill,
        /// plus water figures and shapes when includeWater. When only the left side was found,
        /// profiles are listed in reverse order. Nothing is written when GetNameForStats returns
        /// null, that is, when neither side has results.
        /// </summary>
        internal void AppendSectionSummary(System.Text.StringBuilder sb, bool includeWater, string delimiter, bool showUnits)
		{
            string lengthUnits = showUnits ?
                Units.CurrentLengthUnitAbbreviation() :
                String.Empty;

            string areaUnits = showUnits ?
                Units.CurrentAreaUnitAbbreviation() :
                String.Empty;

            string irrigationVolumeAbbrev = showUnits ?
                Units.CurrentIrrigationVolumeUnitAbbreviation() + "/hr" :
                String.Empty;

            string percentUnits = showUnits ?
                "%" :
                String.Empty;

            string velocityUnits = showUnits 
                ? Units.CurrentVelocityUnitAbbreviation() 
                : String.Empty;


            Action<string, string> appendValue = (text, value) => sb.Append(text).Append(": ").Append(delimiter).AppendLine(value);
            // Writes X and Y pairs converted from meters to the chosen length unit. With
            // repeatFirst, the first point is written again to close the outline.
            Action<List<System.Windows.Point>, bool> appendPoints = (points, repeatFirst) =>
            {
                foreach (var p in points)
                    sb.Append(distanceToString(p.X, lengthUnits)).Append(delimiter).Append(distanceToString(p.Y, lengthUnits)).AppendLine();
                if (repeatFirst) 
                    sb.Append(distanceToString(points[0].X, lengthUnits)).Append(delimiter).Append(distanceToString(points[0].Y, lengthUnits)).AppendLine();
            };

            string title = GetNameForStats(lengthUnits);
            if (title != null)
            {
                sb.AppendLine(title).Append('=', title.Length).AppendLine();

                foreach (var section in HasLeftResults && !HasRightResults
                    ? SweepLine.Profiles.Reverse()
                    : SweepLine.Profiles)
                {
                    sb.AppendLine(section.Name).Append('-', section.Name.Length).AppendLine();
                    appendValue("Distance", distanceToString(section.UserEnteredContourDistance.GetValueOrDefault(), lengthUnits));

                    appendValue("Prevailing cross slope", $"{section.PrevailingSlope:N1}{percentUnits}");

                    appendValue("Left batter in cut", $"{section.BatterLeft.CutGradePercentage:N1}{percentUnits}");
                    appendValue("Left batter in fill", $"{section.BatterLeft.FillGradePercentage:N1}{percentUnits}");
                    appendValue("Right batter in cut", $"{section.BatterRight.CutGradePercentage:N1}{percentUnits}");
                    appendValue("Right batter in fill", $"{section.BatterRight.FillGradePercentage:N1}{percentUnits}");

                    appendValue("Estimated cut/fill", $"{section.CutFillRatio:N2}");

                    if (includeWater)
                    {
                        double incomingFlow = Units.CubicMeters2ChosenIrrigationVolumeUnits(section.FlowIncomingM3PerHour);
                        double accumulatedArea = Units.SquareMeters2ChosenAreaUnits(section.AreaIncomingM2);
                        double areaCapacity = Units.SquareMeters2ChosenAreaUnits(section.AreaCapacityM2PerHour);
                        double waterVelocity = Units.MetersPerSecond2ChosenVelocityUnits(section.FlowVelocityMetersPerSecond);

                        // Collapses line breaks and runs of spaces so the annotation fits on one
                        // report line.
                        appendValue("Water status", section.WaterAnnotation.Replace("\n", " ").Replace("\r", " ").Replace("   ", " ").Replace("  ", " ").Replace("  ", " "));
                        appendValue("Channel bottom grade", $"{(100 * section.EffectiveWaterSlopeFraction):N3}{percentUnits}");
                        // Without water shapes the depth is reported as BREACH rather than as a
                        // number.
                        appendValue("Water depth estimate", section.WaterShapes?.Any() != true ? "BREACH" : distanceToString(section.ElevationMid - section.ElevationMin, lengthUnits));
                        appendValue("Water depth maximum", distanceToString(section.ElevationMax - section.ElevationMin, lengthUnits));
                        appendValue("Incoming flow", $"{incomingFlow:N2}{irrigationVolumeAbbrev}");
                        appendValue("Caught area", $"{accumulatedArea:N2}{areaUnits}");
                        appendValue("Area capacity", $"{areaCapacity:N2}{areaUnits}");
                        appendValue("Water velocity estimate", $"{waterVelocity:N2}{velocityUnits}");
                    }

                    sb.AppendLine().AppendLine("Shape:")
                        .Append("X").Append(delimiter).Append("Y").AppendLine();
                    appendPoints(section.GetLinearRepresentation(0.5, true), false);

                    if (includeWater)
                    {
                        if (section.WaterShapes?.Any() == true)
                        {
                            sb.AppendLine().AppendLine("Water:")
                                .Append("X").Append(delimiter).Append("Y").AppendLine();

                            foreach (var water in section.WaterShapes)
                                appendPoints(water, section.WaterShapes.CountIsGreaterOrEqualTo(3));
                        }

                        if (section.BreachShapes?.Any() == true)
                        {
                            sb.AppendLine().AppendLine("Breached:")
                                .Append("X").Append(delimiter).Append("Y").AppendLine();

                            foreach (var breach in section.BreachShapes)
                                appendPoints(breach, section.BreachShapes.CountIsGreaterOrEqualTo(3));
                        }
                    }

                    sb.AppendLine();
                }
            }
        }

        /// <summary>
        /// Converts meters to the chosen length unit, rounds and appends the unit text. Example:
        /// 3.14159 in meters with 2 digits gives 3.14 followed by the unit.
        /// </summary>
        private static string distanceToString(double measure, string lengthUnits, int digits = 2) => Math.Round(Units.Meters2ChosenLengthUnits(measure), digits) + lengthUnits;

        /// <summary>
        /// Gives a heading such as "Both", "Left" or "Right" followed by the start distance; null
        /// when neither side has results, which callers use to skip output.
        /// </summary>
        public string GetNameForStats(string lengthUnits)
        {
            string result = null;
            if (HasLeftResults && HasRightResults)
                result = "Both";
            else if (HasLeftResults)
                result = "Left";
            else if (HasRightResults)
                result = "Right";
            if (result != null)
                result += " " + distanceToString(StartDistance, lengthUnits);
            return result;
        }

        /// <summary>
        /// Detaches itself from profile data that is no longer selected. For the selected profile
        /// data it rebuilds the sweep profile from the settings unless the profile was edited by
        /// hand; changes to CutFillEstimate are ignored.
        /// </summary>
        private void SelectedContourChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is ContourProfileByNumbers ch)
            {
                if (ch != SelectedContourByNumbers)
                    ch.PropertyChanged -= SelectedContourChanged;
                else if (!SelectedContourByNumbers.ManuallyUpdatedProfile && e.PropertyName != nameof(ContourProfileByNumbers.CutFillEstimate)) 
                    SelectedContourByNumbers.UpdateSweepProfile(SelectedSweepProfile);
            }
        }

        /// <summary>
        /// formatLength and formatLengthFine convert meters to user units and differ only in
        /// default digits (2 and 3); formatUserValue rounds a value already in user units.
        /// </summary>
        internal static string formatLength(double measure, string units = "", int digits = 2) => Math.Round(Units.Meters2ChosenLengthUnits(measure), digits) + units;

        internal static string formatLengthFine(double measure, string units = "", int digits = 3) => Math.Round(Units.Meters2ChosenLengthUnits(measure), digits) + units;

        internal static string formatUserValue(double measureUserUnits, string units = "", int digits = 2) => Math.Round(measureUserUnits, digits) + units;

        /// <summary>
        /// Converts a length from the LastUsedLengthType unit to the current one by way of meters,
        /// so it gives the right answer only before LastUsedLengthType is updated.
        /// </summary>
        private double convert(double x) => Units.Meters2ChosenLengthUnits(Units.AnyLengthUnits2Meters(LastUsedLengthType, x));

        #region Serialised Contours
        /// <summary>
        /// JSON wrapper that writes the sweep line first and the tags second. It restores the tags
        /// onto the profiles by index, so Profiles must have no more entries than
        /// SweepLine.Profiles; tags that are not ContourProfileByNumbers are stored as null.
        /// </summary>
        class SweepContourSerialisation
        {
            public SweepContourSerialisation() { }
            public SweepContourSerialisation(SweepLineForContour sweepLine) : this()
            {
                SweepLine = sweepLine;
                Profiles = SweepLine.Profiles.Select(p => p.Tag as ContourProfileByNumbers).ToList();
            }

            [JsonProperty(Order = 1)]
            public SweepLineForContour SweepLine { get; set; }

            [JsonProperty(Order = 2)]
            public List<ContourProfileByNumbers> Profiles { get; set; }

            public SweepLineForContour GetSweepLine()
            {
                for (int i = 0; i < Profiles.Count; i++)
                {
                    var profile = Profiles[i];
                    SweepLine.Profiles[i].Tag = profile;
                }
                return SweepLine;
            }
        }
        #endregion

    }
}
