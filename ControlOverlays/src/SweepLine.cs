using CommonLib.HelperCode;
using MapLib;
using MapLib.Design_Tools;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ControlOverlays
{
    /// <summary>
    /// A 3-D centre line (map units, Z the design elevation of the centre) with the cross-section
    /// profiles that <see cref="SweepDesign"/> sweeps along it. Each profile stands at its Distance
    /// along the line; profile X is the offset from the centre, positive to the right of the
    /// direction of travel, and profile Y is added to the centre elevation.
    /// </summary>
    public class SweepLine : NotifyPropertyChangedRecursive
    {
        /// <summary>
        /// How the swept design meets the ground: a road both cuts and fills, a drain only cuts.
        /// </summary>
        public enum SweepLineType
        {
            Road,
            Drain,
        }

        private IEnumerable<Point3D> _points = new List<Point3D>();
        private ObservableCollection<SweepProfile> _profiles = new ObservableCollection<SweepProfile>();
        private string _name;
        private object _tag;
        private SweepLineType _priority = SweepLineType.Road;
        private ClipperLib.EndType _endType = ClipperLib.EndType.etOpenButt;
        private int _maxDistance = 100;
        private CutFill[] _importExportValues;

        public SweepLine(IEnumerable<SweepProfile> profiles = null, bool isPropertyChangesSuppressed = false)
        {
            IsPropertyChangesSuppressed = isPropertyChangesSuppressed;
            if (profiles != null)
            {
                Profiles.AddAll(profiles);
            }
        }

        public IEnumerable<Point3D> Points
        {
            get => _points;
            set => setValue(ref _points, value, nameof(Points), nameof(Points2D));
        }

        [JsonIgnore]
        public IEnumerable<Point> Points2D => Points?.Select(p => new Point(p.X, p.Y)).ToList();

        public ObservableCollection<SweepProfile> Profiles
        {
            get => _profiles;
            set => setValue(ref _profiles, value);
        }

        public string Name
        {
            get => _name;
            set => setValue(ref _name, value);
        }

        [JsonIgnore]
        public object Tag
        {
            get => _tag;
            set => setValue(ref _tag, value);
        }

        public SweepLineType Priority
        {
            get => _priority;
            set => setValue(ref _priority, value);
        }

        /// <summary>
        /// How cells beyond the two ends of an open line are treated: etOpenRound sweeps round the
        /// ends, etOpenSquare carries the end sections straight on, anything else stops square at
        /// the ends.
        /// </summary>
        public ClipperLib.EndType EndType
        {
            get => _endType;
            set => setValue(ref _endType, value);
        }

        /// <summary>
        /// The furthest a cell may be from the line (map units) for the sweep to change it.
        /// </summary>
        public int MaxDistance
        {
            get => _maxDistance;
            set => setValue(ref _maxDistance, value);
        }

        /// <summary>
        /// Cut and fill of the last sweep, per stretch of two cell widths along the line.
        /// </summary>
        [JsonIgnore]
        public CutFill[] ImportExportValues
        {
            get => _importExportValues;
            set => setValue(ref _importExportValues, value);
        }

        [JsonIgnore]
        internal bool IsClosed
        {
            get
            {
                var points = Points2D?.ToList();
                return points != null && points.Count > 2 && points[0] == points[points.Count - 1];
            }
        }

        public SweepLine Clone()
        {
            // A JSON round trip gives a deep copy of the same type; Tag, and the profiles' tags,
            // are not copied.
            return (SweepLine)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(this), GetType());
        }

        /// <summary>
        /// A distance for a new profile after <paramref name="profile"/>: half way to the next
        /// profile or to the end of the line, or, when there is no room after it, half way back to
        /// the profile before it (or the start).
        /// </summary>
        public double GetMidDistanceTryAfter(SweepProfile profile)
        {
            var distance = profile?.Distance ?? 0;
            var length = Points2D?.LengthOfPolyline() ?? 0;
            var others = Profiles.Where(p => p != profile).Select(p => p.Distance).ToList();
            var next = others.Where(d => d > distance).DefaultIfEmpty(length).Min();
            if (next > distance)
            {
                return (distance + next) / 2;
            }
            var previous = others.Where(d => d < distance).DefaultIfEmpty(0).Max();
            return (previous + distance) / 2;
        }

        /// <summary>
        /// The guide lines of each profile, as paths offset from the line over the stretch that
        /// profile governs (from half way to the profile before to half way to the one after).
        /// A guide is closed when the line is closed and a single profile governs all of it.
        /// </summary>
        public List<(bool closed, List<Point> path)> GetGuidelines()
        {
            var guides = new List<(bool closed, List<Point> path)>();
            var points = Points2D?.ToList();
            if (points == null || points.Count < 2)
            {
                return guides;
            }
            var stations = SweepDesign.GetStations(points);
            var length = stations[stations.Length - 1];
            var profiles = Profiles.OrderBy(p => p.Distance).ToList();
            for (int i = 0; i < profiles.Count; i++)
            {
                if (profiles[i].Guidelines == null || !profiles[i].Guidelines.Any())
                {
                    continue;
                }
                var start = i == 0 ? 0 : (profiles[i - 1].Distance + profiles[i].Distance) / 2;
                var end = i == profiles.Count - 1 ? length : (profiles[i].Distance + profiles[i + 1].Distance) / 2;
                var stretch = SweepDesign.GetStretch(points, stations, start, end);
                if (stretch.Count < 2)
                {
                    continue;
                }
                var closed = IsClosed && profiles.Count == 1;
                foreach (var offset in profiles[i].Guidelines)
                {
                    guides.Add((closed, SweepDesign.OffsetPath(stretch, offset, closed)));
                }
            }
            return guides;
        }

        /// <summary>
        /// The design elevation at the centre of the line nearest to <paramref name="point"/>: the
        /// line's elevation there plus the profile height at the centre. Where the line has no
        /// elevation the last one found (<paramref name="lastElevation"/>) is carried on; off the
        /// line the raster's null value is returned.
        /// </summary>
        public double GetElevationForPoint(RasterStoreFast raster, Point point, ref double lastElevation)
        {
            var points = Points?.ToList();
            if (points == null || points.Count < 2)
            {
                return raster.NullValue;
            }
            var location = SweepDesign.Locate(points, SweepDesign.GetStations(points.Select(p => new Point(p.X, p.Y)).ToList()), point, IsClosed, ClipperLib.EndType.etOpenRound);
            if (location == null)
            {
                return raster.NullValue;
            }
            var anchor = location.Value.elevation;
            if (double.IsNaN(anchor))
            {
                anchor = lastElevation;
            }
            else
            {
                lastElevation = anchor;
            }
            var centre = SweepDesign.GetProfileElevation(Profiles.OrderBy(p => p.Distance).ToList(), location.Value.station, anchor, 0, anchor, _ => anchor);
            return centre ?? anchor;
        }

        /// <summary>
        /// The cells the sweep reaches (see <see cref="SweepDesign"/>), and for a closed line
        /// also every cell inside it.
        /// </summary>
        public BitArray2D GetBitmask(RasterStoreFast raster, CancellationToken cancellationToken = default)
        {
            var bits = new BitArray2D(raster.ColumnCount, raster.RowCount);
            foreach (var cell in SweepDesign.GetFootprint(raster, this, cancellationToken))
            {
                bits[cell.x, cell.y] = true;
            }
            if (IsClosed)
            {
                foreach (var cell in RasterMorphs.GridPointsInPolygonByScanLineOblique(raster, Points2D.ToList(), cancellationToken))
                {
                    bits[cell] = true;
                }
            }
            return bits;
        }
    }
}
