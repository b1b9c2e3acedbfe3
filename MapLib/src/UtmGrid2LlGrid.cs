/*
 * Resamples UTM elevation points onto a regular longitude/latitude grid. The array overload of
 * CreateGrid flattens the non-NaN cells into coordinate and value lists, then calls the list
 * overload. That overload resets all state, maps each UTM point to its value and converts every
 * point to lon/lat. The converted points are stored in a 2D tree by list index while the lon/lat
 * extents are tracked. It then estimates a cell size in degrees and fills LlGrid either by
 * searching the tree around each grid node or by binning points directly. Results are left in
 * public fields, and the searching path reports progress through ProgressEvent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using CommonLib.HelperCode;
using TwoDTree.Double;


namespace MapLib
{
    public class UtmGrid2LlGrid
    {
        public event ProgressHandler ProgressEvent;

        public delegate void ProgressHandler(Object sender, int progress);

        /// <summary>
        /// Extents start at opposite infinities so the first converted point sets all four. Each
        /// CreateGrid call resets them.
        /// </summary>
        public double MinLon = double.PositiveInfinity;
        public double MinLat = double.PositiveInfinity;
        public double MaxLon = double.NegativeInfinity;
        public double MaxLat = double.NegativeInfinity;
        /// <summary>
        /// Keys are grid nodes as (lon, lat) Points. Values are the UTM source point chosen for
        /// that node, or null when the search found none.
        /// </summary>
        public Hashtable XY2LlHashtable { get; set; } = new Hashtable();

        public double LlCellsize;
        public double[,] LlGrid;

        private readonly CoordsConvert _cCon = new CoordsConvert();
        private List<double> _zPointList;
        private List<Point> _xYPointList;
        private List<Point> _llPointList;
        private string _utmZone = String.Empty;
        private TwoDTree<double> _twoDTree = new TwoDTree<double>();
        private readonly Hashtable _xY2ZHashtable = new Hashtable();
        public UtmGrid2LlGrid()
        {
        }

        ///<summary>
        /// This method should be used to create the LL grid if the UTM grid is already stored in griddable form.
        ///</summary>
        ///<param name="zValueArray"></param>
        ///<param name="minX"></param>
        ///<param name="minY"></param>
        ///<param name="maxX"></param>
        ///<param name="maxY"></param>
        ///<param name="cellsize"></param>
        ///<param name="utmZone"></param>
        public void CreateGrid(double[,] zValueArray, double minX, double minY, double maxX, double maxY, double cellsize, string utmZone, bool accurate)
        {
            List<Point> xYPointList = new List<Point>();
            List<double> zPointList = new List<double>();
            int cols = zValueArray.GetLength(0);
            int rows = zValueArray.GetLength(1);

            for (int i = 0; i < cols; i++)
            {
                for (int j = 0; j < rows; j++)
                {
                    if (!double.IsNaN(zValueArray[i, j]))
                    {
                        // Column i runs east from minX and row j runs south from maxY. With
                        // cellsize 10, minX 500000 and maxY 4000000, cell (2,3) becomes (500020,
                        // 3999970).
                        xYPointList.Add(new Point(minX + i * cellsize, maxY - j * cellsize));
                        zPointList.Add(zValueArray[i, j]);
                    }
                }
            }
            this.CreateGrid(xYPointList, zPointList, minX, minY, maxX, maxY, cellsize, utmZone, accurate);
        }
        
        ///<summary>
        ///This method should be used to create the LL grid if the UTM Grid is stored as an x,y, and z list.
        ///</summary>
        ///<param name="xYPointList"></param>
        ///<param name="zPointList"></param>
        ///<param name="minX"></param>
        ///<param name="minY"></param>
        ///<param name="maxX"></param>
        ///<param name="maxY"></param>
        ///<param name="cellsize"></param>
        ///<param name="utmZone"></param>
        public void CreateGrid(List<Point> xYPointList, List<double> zPointList, double minX, double minY,
            double maxX, double maxY, double cellsize, string utmZone, bool accurate)
        {
            _utmZone = utmZone;
            _xY2ZHashtable.Clear();
            XY2LlHashtable.Clear();
            _twoDTree = new TwoDTree<double>();
            MinLon = double.PositiveInfinity;
            MinLat = double.PositiveInfinity;
            MaxLon = double.NegativeInfinity;
            MaxLat = double.NegativeInfinity;
            _zPointList = zPointList;
            _xYPointList = xYPointList;
            // ReSharper disable once ForCanBeConvertedToForeach
            for (int i = 0; i < _zPointList.Count; i++)
            {
                // Point compares by value, so two points with identical coordinates make
                // Hashtable.Add throw ArgumentException. The loop runs over the z list, so the
                // coordinate list must be at least as long.
                _xY2ZHashtable.Add(_xYPointList[i], _zPointList[i]);
            }

            // This must run after _utmZone is set and before either grid builder. It fills
            // _llPointList, the tree and the extents that both builders read.
            convertUtm2Ll(xYPointList);
            LlCellsize = approximateLlCellSize(minX + (maxX - minX) / 2, minY + (maxY - minY) / 2, 
                cellsize, accurate);

            if (accurate)
            {
                LlGrid = createLlGridAccurate();
            }
            else
            {
                LlGrid = createLlGridQuick();
            }
        }
        
        /// <summary>
        /// Converts the centre and a point one cell to the north-east, then measures the degree
        /// offsets between them. With a lat offset of 0.0001 and a lon offset of 0.00013, the
        /// accurate mode gives 0.000115 and the quick mode gives 0.000195.
        /// </summary>
        private double approximateLlCellSize(double meanX, double meanY,
            double cellsize, bool accurate)
        {
            double deltax = meanX + cellsize;
            double deltay = meanY + cellsize;

            double aLon = meanX;
            double aLat = meanY;
            double bLon = deltax;
            double bLat = deltay;
            CoordsConvert.IUTM2LatLon(meanY, meanX, _utmZone, ref aLat, ref aLon);
            CoordsConvert.IUTM2LatLon(deltay, deltax, _utmZone, ref bLat, ref bLon);

            if (accurate)
            {
                return (Math.Abs(bLat - aLat) + Math.Abs(bLon - aLon)) / 2;
            }
            return 1.5 * Math.Abs(bLon - aLon);
        }

        private void convertUtm2Ll(List<Point> xYPointList)
        {
            _llPointList = new List<Point>();
            // ReSharper disable once ForCanBeConvertedToForeach
            for (int i = 0; i < xYPointList.Count; i++)
            {
                double lat = 0;
                double lon = 0;
                CoordsConvert.IUTM2LatLon(xYPointList[i].Y, xYPointList[i].X, _utmZone, ref lat, ref lon);
                _llPointList.Add(new Point(lon, lat));
                // The tree payload is the list index, and the same index selects the point in
                // _xYPointList, _zPointList and _llPointList.
                _twoDTree.Insert(lon, lat, i);
                if (lat < MinLat) MinLat = lat;
                if (lat > MaxLat) MaxLat = lat;
                if (lon < MinLon) MinLon = lon;
                if (lon > MaxLon) MaxLon = lon;
            }
        }
        /// <summary>
        /// Nodes step LlCellsize from MinLon and MinLat. A span of 0.01 with a size of 0.0004 gives
        /// 1 + 25 = 26 columns. Each node queries a box one cell wide on every side and uses the
        /// first index the tree returns. Nodes with no hit, or whose point has no value, get NaN.
        /// </summary>
        private double[,] createLlGridAccurate()
        {
            int cols = 1 + Convert.ToInt32(Math.Round((MaxLon - MinLon) / LlCellsize, 0));
            int rows = 1 + Convert.ToInt32(Math.Round((MaxLat - MinLat) / LlCellsize, 0));
            double[,] zValueLlGrid = new double[cols, rows];

            int total = cols * rows;
            int oldPrcnt = 0;
            int prcnt = 0;
            // ReSharper disable once ForCanBeConvertedToForeach
            for (int i = 0; i < cols; i++)
            {
                for (int j = 0; j < rows; j++)
                {
                    Point put = new Point(MinLon + i * LlCellsize, MinLat + j * LlCellsize);
                    if (!XY2LlHashtable.ContainsKey(put))
                    {
                        double[] indexes = _twoDTree.Range(put.X - LlCellsize, put.Y - LlCellsize, put.X + LlCellsize, put.Y + LlCellsize);
                        if (indexes.Length == 0)
                        {
                            XY2LlHashtable.Add(put, null);
                        }
                        else
                        {
                            XY2LlHashtable.Add(put, _xYPointList[Convert.ToInt32(indexes[0])]);
                        }
                    }
                    if (XY2LlHashtable[put] != null)
                    {
                        if (_xY2ZHashtable.Contains(XY2LlHashtable[put]))
                        {
                            // Writing to rows-1-j flips the grid so row 0 is the northern edge,
                            // matching the quick builder.
                            zValueLlGrid[i, rows - 1 - j] = (double)_xY2ZHashtable[XY2LlHashtable[put]];
                        }
                        else
                        {
                            zValueLlGrid[i, rows - 1 - j] = double.NaN;
                        }
                    }
                    else
                    {
                        zValueLlGrid[i, rows - 1 - j] = double.NaN;
                    }
                    // Progress is the integer percentage of nodes visited, raised only when it
                    // increases. The last cell of 200 gives (100*199)/200 = 99, so 100 is never
                    // reported.
                    prcnt = (100 * (i * rows + j)) / total;
                    if (prcnt > oldPrcnt)
                    {
                        oldPrcnt = prcnt;
                        ProgressEvent?.Invoke(this, oldPrcnt);
                    }
                }
            }
            return zValueLlGrid;
        }

        /// <summary>
        /// Every cell starts as NaN, and each point then lands on the node nearest to it by
        /// rounding. Later points overwrite earlier ones in the same cell. Because the column and
        /// row counts use the same rounded spans, the extreme points map to index 0 and cols-1 (or
        /// rows-1).
        /// </summary>
        private double[,] createLlGridQuick()
        {
            int cols = 1 + Convert.ToInt32(Math.Round((MaxLon - MinLon) / LlCellsize, 0));
            int rows = 1 + Convert.ToInt32(Math.Round((MaxLat - MinLat) / LlCellsize, 0));
            double[,] zValueLlGrid = new double[cols, rows];
            // ReSharper disable once ForCanBeConvertedToForeach
            for (int i = 0; i < cols; i++)
            {
                for (int j = 0; j < rows; j++)
                {
                    zValueLlGrid[i, j] = double.NaN;
                }
            }
            // ReSharper disable once ForCanBeConvertedToForeach
            for (int i = 0; i < _llPointList.Count; i++)
            {
                zValueLlGrid[Convert.ToInt32(Math.Round((_llPointList[i].X - MinLon) / LlCellsize, 0)),
                             Convert.ToInt32(Math.Round((MaxLat - _llPointList[i].Y) / LlCellsize, 0))] = _zPointList[i] ;
            }
            return zValueLlGrid;
        }

        private double distanceSquared(Point point1, Point point2)
        {
            return (point2.X - point1.X) * (point2.X - point1.X) + (point2.Y - point1.Y) * (point2.Y - point1.Y);
        }
    }
}
