using System;
using System.Collections.Generic;

namespace MapLib
{
    /// <summary>
    /// Finds the pole of inaccessibility of a polygon: the inside point farthest from its edges,
    /// a good place for a label. The polygon is an outer ring followed by any holes, each an
    /// array of [x, y] points.
    /// </summary>
    public static class PolyLabel
    {
        private class Cell
        {
            public Cell(double x, double y, double half, float[][][] polygon)
            {
                X = x;
                Y = y;
                Half = half;
                Distance = pointToPolygonDistance(x, y, polygon);
                Potential = Distance + half * Math.Sqrt(2);
            }

            public double X { get; }
            public double Y { get; }
            public double Half { get; }
            public double Distance { get; }
            public double Potential { get; }
        }

        /// <summary>
        /// Returns [x, y], found to within precision of the best position.
        /// </summary>
        public static float[] GetPolyLabel(float[][][] polygon, float precision = 1.0f)
        {
            var ring = polygon[0];
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var p in ring)
            {
                minX = Math.Min(minX, p[0]);
                minY = Math.Min(minY, p[1]);
                maxX = Math.Max(maxX, p[0]);
                maxY = Math.Max(maxY, p[1]);
            }
            double cellSize = Math.Min(maxX - minX, maxY - minY);
            if (cellSize == 0)
            {
                return new[] { (float)minX, (float)minY };
            }
            double half = cellSize / 2;
            var queue = new List<Cell>();
            for (double x = minX; x < maxX; x += cellSize)
            {
                for (double y = minY; y < maxY; y += cellSize)
                {
                    queue.Add(new Cell(x + half, y + half, half, polygon));
                }
            }
            var best = centroidCell(polygon);
            var boxCentre = new Cell(minX + (maxX - minX) / 2, minY + (maxY - minY) / 2, 0, polygon);
            if (boxCentre.Distance > best.Distance)
            {
                best = boxCentre;
            }
            while (queue.Count > 0)
            {
                int top = 0;
                for (int i = 1; i < queue.Count; i++)
                {
                    if (queue[i].Potential > queue[top].Potential)
                    {
                        top = i;
                    }
                }
                var cell = queue[top];
                queue.RemoveAt(top);
                if (cell.Distance > best.Distance)
                {
                    best = cell;
                }
                // A cell that cannot hold a point much better than the best so far is dropped.
                if (cell.Potential - best.Distance <= precision)
                {
                    continue;
                }
                half = cell.Half / 2;
                queue.Add(new Cell(cell.X - half, cell.Y - half, half, polygon));
                queue.Add(new Cell(cell.X + half, cell.Y - half, half, polygon));
                queue.Add(new Cell(cell.X - half, cell.Y + half, half, polygon));
                queue.Add(new Cell(cell.X + half, cell.Y + half, half, polygon));
            }
            return new[] { (float)best.X, (float)best.Y };
        }

        private static Cell centroidCell(float[][][] polygon)
        {
            var ring = polygon[0];
            double area = 0, x = 0, y = 0;
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                double f = ring[i][0] * ring[j][1] - ring[j][0] * ring[i][1];
                x += (ring[i][0] + ring[j][0]) * f;
                y += (ring[i][1] + ring[j][1]) * f;
                area += f * 3;
            }
            return area == 0 ? new Cell(ring[0][0], ring[0][1], 0, polygon) : new Cell(x / area, y / area, 0, polygon);
        }

        /// <summary>
        /// Distance to the nearest edge, positive inside the polygon and negative outside.
        /// </summary>
        private static double pointToPolygonDistance(double x, double y, float[][][] polygon)
        {
            bool inside = false;
            double minDistanceSquared = double.MaxValue;
            foreach (var ring in polygon)
            {
                for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
                {
                    var a = ring[i];
                    var b = ring[j];
                    if ((a[1] > y) != (b[1] > y) && x < (b[0] - a[0]) * (y - a[1]) / (b[1] - a[1]) + a[0])
                    {
                        inside = !inside;
                    }
                    minDistanceSquared = Math.Min(minDistanceSquared, segmentDistanceSquared(x, y, a, b));
                }
            }
            return (inside ? 1 : -1) * Math.Sqrt(minDistanceSquared);
        }

        private static double segmentDistanceSquared(double px, double py, float[] a, float[] b)
        {
            double x = a[0];
            double y = a[1];
            double dx = b[0] - x;
            double dy = b[1] - y;
            if (dx != 0 || dy != 0)
            {
                double t = ((px - x) * dx + (py - y) * dy) / (dx * dx + dy * dy);
                if (t > 1)
                {
                    x = b[0];
                    y = b[1];
                }
                else if (t > 0)
                {
                    x += dx * t;
                    y += dy * t;
                }
            }
            dx = px - x;
            dy = py - y;
            return dx * dx + dy * dy;
        }
    }
}
