/*
 * Buckets points into square cells of side cellSize, keyed by floored column and row, so box
 * queries only visit nearby cells. The constructor fills the cells once. RangePoints gathers every
 * point in the cells a box touches, and RemovePoint takes a point out so later queries no longer
 * return it.
 */
using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Windows;

namespace MapLib.ConcaveHull
{
    /// <summary>
    /// Spatial grid of points, bucketed by cell, used for the hull search
    /// </summary>
    public class Grid
    {
        private readonly double _cellSize;
        /// <summary>
        /// Maps column index to row index to the points in that cell; a cell exists only once a
        /// point lands in it.
        /// </summary>
        private readonly Dictionary<int, Dictionary<int, List<Point>>> _cells = new Dictionary<int, Dictionary<int, List<Point>>>();
        public Grid(List<Point> points, double cellSize)
        {
            _cellSize = cellSize;

            foreach (var point in points)
            {
                var x = point2CellXY(point).X;
                var y = point2CellXY(point).Y;

                if (!_cells.ContainsKey(x))
                {
                    _cells[x] = new Dictionary<int, List<Point>>();
                }

                if (!_cells[x].ContainsKey(y))
                {
                    _cells[x][y] = new List<Point>();
                }

                _cells[x][y].Add(point);
            }
        }

        private Point<int> point2CellXY(Point point)
        {
            // Floor keeps negative coordinates in the right cell: with cell side 10, (25, -3) maps
            // to cell (2, -1).
            var x = System.Convert.ToInt32((System.Math.Floor(point.X / _cellSize)));
            var y = System.Convert.ToInt32((System.Math.Floor(point.Y / _cellSize)));

            return new Point<int>(x, y);
        }


        /// <summary>
        /// Returns new extended bounding box, which is extended in base direction by provided scaleFactor
        /// </summary>
        public double[] ExtendBbox(double[] bbox, double scaleFactor)
        {
            // Pushes each side out by scaleFactor cell sides; a scaleFactor of 0 returns an equal
            // copy.
            return new[] { bbox[0] - scaleFactor * _cellSize, bbox[1] - scaleFactor * _cellSize, bbox[2] + scaleFactor * _cellSize, bbox[3] + scaleFactor * _cellSize };
        }

        /// <summary>
        /// Returns all points within the provided extended bounding box
        /// Numbers refer to cell indices - how many cells from 0 are they far away (not to points/coordinates)
        /// </summary>
        public List<Point> RangePoints(double[] bbox)
        {
            // Whole cells are collected, so points slightly outside the box can be returned; the
            // result is a new list.
            var tlCellPoint = point2CellXY(new Point(bbox[0], bbox[1]));
            var brCellPoint = point2CellXY(new Point(bbox[2], bbox[3]));

            var points = new List<Point>();
            for (int x = tlCellPoint.X; x <= brCellPoint.X; x++)
            {
                for (int y = tlCellPoint.Y; y <= brCellPoint.Y; y++)
                {
                    points.AddRange(cellPoints(x, y));
                }
            }
            return points;
        }

        private List<Point> cellPoints(int x, int y)
        {
            if (!_cells.ContainsKey(x) || !_cells[x].ContainsKey(y))
            {
                return new List<Point>();
            }

            // Returns the stored cell list itself, not a copy.
            return _cells[x][y];
        }

        public List<Point> RemovePoint(Point point)
        {
            var cellPoint = point2CellXY(point);
            // The point must be in the grid: a missing cell makes this lookup throw, and a missing
            // point leads to RemoveAt(-1), which throws. Only the first exact match is removed.
            var points = _cells[cellPoint.X][cellPoint.Y];
            int index = -1;
            for (int i = 0; i < points.Count; i++)
            {
                if (points[i].X == point.X && points[i].Y == point.Y)
                {
                    index = i;
                    break;
                }
            }

            _cells[cellPoint.X][cellPoint.Y].RemoveAt(index);

            return points;
        }
    }
}
