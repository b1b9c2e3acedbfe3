/*
 * Keeps a list of points, each with X, Y and a list of Z values, and builds X, Y and per-index Z
 * statistics and a two-dimensional search tree from that list on first read. AddPoint and
 * RemovePoint change the list and set every cached result back to null, so the next getter read
 * rebuilds it from the current points. The Points setter refills the list through AddPoint, so
 * points with a NaN Z value never enter the store, including on deserialization. Only the tree is
 * built under a lock; the statistics getters build without one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CommonLib.HelperCode;

using TwoDTree.Double;

namespace MapLib
{
    [DataContract]
    public class MultiPointsStore
    {
        private List<MultiXYZPoint<double>> _points = new List<MultiXYZPoint<double>>();
        [DataMember]
        public List<MultiXYZPoint<double>> Points
        {
            get => _points;
            set
            {
                // DataContract deserialization runs no field initializers, so the backing list can
                // still be null when this setter is first called.
                if(_points == null)
                {
                    _points = new List<MultiXYZPoint<double>>();
                }
                else
                {
                    _points.Clear();
                }
                // AddPoint below clears these caches again for each point, so they are rebuilt on
                // the next read.
                PointsTwoDTree = null;
                XStats = new DataStatistics();
                YStats = new DataStatistics();
                ZStats = new List<DataStatistics>();
                foreach(var pt in value)
                {
                    this.AddPoint(pt);
                }
            }
        }
        /// <summary>
        /// UTM Zone of points. We assume updates to UTM zone and NS come from .loc or .var files (e.g. from Backpacks)
        /// </summary>
        [DataMember]
        public int UTMZone { get; set; } = -1;
        /// <summary>
        /// North (N) or South (S) hemisphere UTM zone of points.. We assume updates to UTM zone and NS come from .loc or .var files (e.g. from Backpacks)
        /// </summary>
        [DataMember]
        public string UTMNS { get; set; } = "N";

        public int NumberOfPoints => Points.Count;
        private DataStatistics _xStats;
        [IgnoreDataMember]
        public DataStatistics XStats
        {
            get {
                // The first point sets both Minimum and Maximum, and later points widen them. For
                // X values 3, 1 and 5 this gives Min 1, Max 5, Count 3, Sum 9 and SumOfSquares 35.
                if (_xStats == null)
                {
                    _xStats = new DataStatistics();
                    foreach (var pt in Points)
                    {
                        if (_xStats.Count == 0)
                        {
                            _xStats.Maximum = pt.X;
                            _xStats.Minimum = pt.X;
                        }
                        else {
                            _xStats.Maximum = Math.Max(pt.X, _xStats.Maximum);
                            _xStats.Minimum = Math.Min(pt.X, _xStats.Minimum);
                        }
                        _xStats.Count++;
                        _xStats.Sum += pt.X;
                        _xStats.SumOfSquares += Math.Pow(pt.X, 2);
                    }
                }
                return _xStats;
            }
            set => _xStats = value; 
        }
        private DataStatistics _yStats;
        [IgnoreDataMember]
        public DataStatistics YStats
        {
            get {
                // This follows the same steps as XStats, using Y.
                if (_yStats == null)
                {
                    _yStats = new DataStatistics();
                    foreach (var pt in Points)
                    {
                        if (_yStats.Count == 0)
                        {
                            _yStats.Maximum = pt.Y;
                            _yStats.Minimum = pt.Y;
                        }
                        else
                        {
                            _yStats.Maximum = Math.Max(pt.Y, _yStats.Maximum);
                            _yStats.Minimum = Math.Min(pt.Y, _yStats.Minimum);
                        }
                        _yStats.Count++;
                        _yStats.Sum += pt.Y;
                        _yStats.SumOfSquares += Math.Pow(pt.Y, 2);
                    }
                }
                return _yStats;
            }
            set => _yStats = value;
        }

        /// <summary>
        /// The list starts empty rather than null, and the getter returns an empty list as it is.
        /// Only a null value, set by AddPoint or RemovePoint, makes the getter rebuild.
        /// </summary>
        private List<DataStatistics> _zStats = new List<DataStatistics>();

        /// <summary>
        /// Dictionary of ZnName (key) and data indices dictionaries (with dictionary of settings (key)
        /// and value). Index is a string consisting of some subset or all of: samplingStartDateTime,
        /// samplingEndDateTime, gridBufferMethod, bufferRadius, minimumNumberOfPoints, maximumNumberOfPoints,
        /// maximumDistanceToUse, leastErrorIncrease, sinkThreshold, createFullyContainedGrid
        /// </summary>
        [DataMember]
        public Dictionary<string, Dictionary<string, double>> DataIndexes { get; set; } = new Dictionary<string, Dictionary<string, double>>();
        /// <summary>
        /// Data Statistics for Z values
        /// </summary>
        [IgnoreDataMember]
        public  List<DataStatistics> ZStats { 
            get
            {
                if (_zStats == null)
                {
                    _zStats = new List<DataStatistics>();
                    foreach (var pt in Points)
                    {
                        // The first point creates one statistics entry per non-NaN Z index.
                        // AddPoint rejects any point with a NaN Z, so entry i lines up with Z[i]
                        // of later points.
                        if (_zStats.Count == 0)
                        {
                            _zStats = new List<DataStatistics>(pt.Z.Count);
                            for (int i = 0; i < pt.Z.Count; i++)
                            {
                                if (!double.IsNaN(pt.Z[i]))
                                {
                                    _zStats.Add(new DataStatistics());
                                    _zStats[i].Maximum = pt.Z[i];
                                    _zStats[i].Minimum = pt.Z[i];
                                }
                            }
                        }
                        else
                        {
                            for (int i = 0; i < pt.Z.Count; i++)
                            {
                                if (!double.IsNaN(pt.Z[i]))
                                {
                                    _zStats[i].Maximum = Math.Max(pt.Z[i], _zStats[i].Maximum);
                                    _zStats[i].Minimum = Math.Min(pt.Z[i], _zStats[i].Minimum);
                                }
                            }
                        }
                        // Count, Sum and SumOfSquares grow for every point, the first included.
                        // For Z[0] values 2 and 4 this gives Count 2, Sum 6 and SumOfSquares 20.
                        for (int i = 0; i < pt.Z.Count; i++)
                        {
                            if (!double.IsNaN(pt.Z[i]))
                            {
                                _zStats[i].Count++;
                                _zStats[i].Sum += pt.Z[i];
                                _zStats[i].SumOfSquares += Math.Pow(pt.Z[i], 2);
                            }
                        }
                    }
                }
                return _zStats;
            }
            set => _zStats = value; 
        }
        /// <summary>
        /// Set of names of Z values
        /// </summary>
        [DataMember]
        public List<string> ZNames { get; set; }

        /// <summary>
        /// This field is recreated in the getter when it is null, because deserialization skips the
        /// initializer.
        /// </summary>
        private object _syncObj = new object();
        /// <summary>
        /// For efficiently getting a set of points which are nearby a given point
        /// </summary>
        private volatile TwoDTree<List<double>> _pointsTwoDTree;

        /// <summary>
        /// For efficiently getting a set of points which are nearby a given point
        /// </summary>
        [IgnoreDataMember]
        public TwoDTree<List<double>> PointsTwoDTree
        {
            get
            {
                // The outer check avoids taking the lock once the tree exists. The inner check
                // stops a second waiting thread from building the tree again. The field is
                // volatile, so a finished tree is seen across threads.
                if (_pointsTwoDTree == null)
                {
                    if (_syncObj == null)
                    {
                        _syncObj = new object();
                    }
                    lock (_syncObj)
                    {
                        if (_pointsTwoDTree == null)
                        {
                            _pointsTwoDTree = createTwoDTree(Points);
                        }
                    }
                }
                return _pointsTwoDTree;
            }
            set => _pointsTwoDTree = value;
        }

        /// <summary>
        /// The tree is built from copies of the points, so the shuffle reorders the copy and leaves
        /// the caller's list in its order. Each point's Z list is stored as the payload under its
        /// (X, Y) key.
        /// </summary>
        private static TwoDTree<List<double>> createTwoDTree(List<MultiXYZPoint<double>> points)
        {
            TwoDTree<List<double>> result = new TwoDTree<List<double>>();
            List<MultiXYZPoint<double>> tempList = new List<MultiXYZPoint<double>>(points.Count); // create a shallow copy
            points.ForEach(item => tempList.Add(new MultiXYZPoint<double>(item.X, item.Y, item.Z)));
            tempList.Shuffle();
            foreach (var pump in tempList)
            {
                double x = pump.X;
                double y = pump.Y;
                // While Search reports a point already at this key, x moves by 0.0001 so that
                // points sharing a location are all inserted. Three points at (10, 20) are stored
                // at x 10, 10.0001 and 10.0002.
                while (result.Search(x, y, out _))
                {
                    x += 0.0001;
                }
                result.Insert(x, y, pump.Z);
            }

            return result;
        }


        /// <summary>
        /// If any Z value is NaN, the whole point is dropped without notice. A point with an empty
        /// Z list is accepted.
        /// </summary>
        public void AddPoint(MultiXYZPoint<double> point)
        {
            foreach(var val in point.Z)
            {
                if(double.IsNaN(val))
                {
                    return;
                }
            }
            Points.Add(point);
            // All four caches are reset so that statistics and the tree include the new point when
            // next read.
            _xStats = null; _yStats = null; _zStats = null; _pointsTwoDTree = null;
        }

        /// <summary>
        /// The caches are reset even when no matching point was found to remove.
        /// </summary>
        public void RemovePoint(MultiXYZPoint<double> point)
        {
            Points.Remove(point);
            _xStats = null; _yStats = null; _zStats = null; _pointsTwoDTree = null;
        }

        /// <summary>
        /// Each point passes through AddPoint, so NaN points from the source store are filtered out
        /// here too.
        /// </summary>
        public void AddPoints(MultiPointsStore sourceStore)
        {
            foreach(var pt in sourceStore.Points)
            {
                AddPoint(pt);
            }
        }

        /// <summary>
        /// This returns true as soon as one point differs in X or Y from the point before it. A
        /// single point gives false. An empty list makes Points[0] throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public bool PointsAreNotAllCollocated
        {
            get
            {
                double previousX = Points[0].X;
                double previousY = Points[0].Y;
                foreach(var pt in Points)
                {
                    if(!(pt.X == previousX && pt.Y == previousY))
                    {
                        return true;
                    }
                    previousX = pt.X;
                    previousY = pt.Y;
                }
                return false;
            }
        }

    }
}
