/*
 * Holds a list of XYZPoint values, along with per-axis statistics and a 2-D tree over X/Y that
 * yields Z values. These are built lazily on first read of XStats, YStats, ZStats or
 * PointsTwoDTree. They are dropped by the Points setter, AddPoint and RemovePoint, so the next
 * read rebuilds them from the current list. GetNearestZValue queries the tree, while
 * ContainsDuplicates and DeDuplicate compare points after rounding X and Y. The store can also be
 * turned into a MultiPointsStore with a single Z channel.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using TwoDTree.Double;

namespace MapLib
{
    public class PointsStore
    {
        /// <summary>
        /// Cached statistics; null means not yet computed or invalidated by clearCalculatedStats.
        /// </summary>
        DataStatistics _xStats;
        DataStatistics _yStats;
        DataStatistics _zStats;
        private List<XYZPoint> _points = new List<XYZPoint>();

        public event EventHandler CollectionChanged;

        /// <summary>
        /// When true, mutations still clear the caches but CollectionChanged is not raised.
        /// </summary>
        public bool SuppressCollectionChangedEvent { get; set; } = false;

        /// <summary>
        /// DO NOT USE THE SET!!! USE AddPoint or RemovePoint!!!
        /// </summary>
        public List<XYZPoint> Points
        {
            get
            {
                return _points;
            }
            set
            {
                // The incoming sequence is copied into a new list before the caches are cleared.
                _points = value.ToList();
                clearCalculatedStats();
                if (CollectionChanged != null && !SuppressCollectionChangedEvent)
                {
                    CollectionChanged(this, new EventArgs());
                }
            }
        }

        public int NumberOfPoints
        {
            get
            {
                return Points.Count();
            }
        }

        public int UTMZone { get; set; } = -1;
        public string UTMNS { get; set; } = "N";

        public Dictionary<string, double> DataIndex { get; set; } = new Dictionary<string, double>();

        public DataStatistics XStats
        {
            get
            {
                if (_xStats is null)
                {
                    _xStats = new DataStatistics(Points.Select(p => p.X));
                }
                return _xStats;
            }
        }

        public DataStatistics YStats
        {
            get
            {
                if (_yStats is null)
                {
                    _yStats = new DataStatistics(Points.Select(p => p.Y));
                }
                return _yStats;
            }
        }

        public DataStatistics ZStats
        {
            get
            {
                if (_zStats is null)
                {
                    _zStats = new DataStatistics(Points.Select(p => p.Z));
                }
                return _zStats;
            }
        }

        public List<string> ZNames { get; set; }

        public TwoDTree<double> PointsTwoDTree
        {
            get
            {
                if (_pointsTwoDTree is null)
                {
                    _pointsTwoDTree = new TwoDTree<double>();

                    // A copy is shuffled, so the order of Points itself is left untouched while
                    // the tree is filled in a different order.
                    var shuffledPoints = Points.ToList();
                    shuffledPoints.Shuffle();
                    foreach (var p in shuffledPoints)
                    {
                        var x = p.X;
                        var y = p.Y;

                        double nd;
                        // A point whose X/Y position already holds an entry is moved along X in
                        // 0.0001 steps until Search finds nothing there, so no point's Z is
                        // dropped; e.g. three points at (5,5) are inserted at X = 5, 5.0001 and
                        // 5.0002.
                        while (_pointsTwoDTree.Search(x, y, out nd))
                        {
                            x += 0.0001;
                        }
                        _pointsTwoDTree.Insert(x, y, p.Z);
                    }
                }
                return _pointsTwoDTree;
            }
            set
            {
                // An assigned tree lasts only until the next mutation, since clearCalculatedStats
                // nulls it and the getter then rebuilds from Points.
                _pointsTwoDTree = value;
            }
        }
        TwoDTree<double> _pointsTwoDTree;

        public void AddPoint(XYZPoint point)
        {
            _points.Add(point);
            clearCalculatedStats();
            if (CollectionChanged != null && !SuppressCollectionChangedEvent)
            {
                CollectionChanged(this, new EventArgs());
            }
        }

        public void RemovePoint(XYZPoint point)
        {
            _points.Remove(point);
            clearCalculatedStats();
        }

        /// <summary>
        /// Invalidates every cache derived from _points; it must run after any change to the list,
        /// or the lazy getters return stale results.
        /// </summary>
        private void clearCalculatedStats()
        {
            _xStats = null;
            _yStats = null;
            _zStats = null;
            _pointsTwoDTree = null;
        }

        /// <summary>
        /// Returns the first value RadialSearch reports within radius of point, or double.MaxValue
        /// when nothing is in range, so callers must test for that value.
        /// </summary>
        public double GetNearestZValue(Point point, double radius)
        {
            var nearestZResult = PointsTwoDTree.RadialSearch(point.X, point.Y, radius);
            if (nearestZResult.Length > 0)
                return nearestZResult[0];

            return double.MaxValue;
        }

        /// <summary>
        /// Points whose X and Y round to the same values at the given number of decimals count as
        /// duplicates; with the default of 1, (2.34, 7.0) and (2.25, 7.04) both become (2.3, 7.0).
        /// </summary>
        public bool ContainsDuplicates(int toleranceNumberOfDecimalPlaces = 1)
        {
            foreach (var group in Points.GroupBy(p => new Point(Math.Round(p.X, toleranceNumberOfDecimalPlaces, MidpointRounding.AwayFromZero), Math.Round(p.Y, toleranceNumberOfDecimalPlaces, MidpointRounding.AwayFromZero)), p => p, (key, g) => new { point = key, points = g.ToList() }))
            {
                if (group.points.Count > 1)
                    return true;
            }
            return false;
        }

        public bool DeDuplicate(int toleranceNumberOfDecimalPlaces = 1, System.Threading.CancellationToken cancellationToken = default)
        {
            // Cancellation is checked for each point while grouping and for each group while
            // collecting.
            var groups = Points.GroupBy(p => {
                cancellationToken.ThrowIfCancellationRequested();
                return new Point(Math.Round(p.X, toleranceNumberOfDecimalPlaces, MidpointRounding.AwayFromZero), Math.Round(p.Y, toleranceNumberOfDecimalPlaces, MidpointRounding.AwayFromZero));
            }, p => p, (key, g) => (point: key, points: g.ToList()));
            var newPoints = new List<XYZPoint>(groups.Count());
            foreach (var group in groups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only the first point of each group survives, taken in the order of Points, so
                // its Z is kept over the others.
                newPoints.Add(group.points[0]);
            }

            // Computed before the assignment, because the Points setter replaces the list, clears
            // the caches and raises CollectionChanged.
            var rv = Points.Count != newPoints.Count;
            Points = newPoints;
            return rv;
        }

        public MultiPointsStore MultiPointsStore()
        {
            // Each point becomes a one-value MultiXYZPoint, and DataIndex is filed under the same
            // single name that ZNames lists, with the UTM settings carried over.
            return new MultiPointsStore
            {
                Points = Points.Select(p => new MultiXYZPoint<double>(p.X, p.Y, p.Z)).ToList(),
                DataIndexes = new Dictionary<string, Dictionary<string, double>> { { "", DataIndex } },
                ZNames = new List<string> { "" },
                UTMNS = UTMNS,
                UTMZone = UTMZone
            };
        }

        public object Tag { get; set; }
    }
}
