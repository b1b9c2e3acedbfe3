using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace TwoDTree.Double
{
    /// <summary>
    /// A 2-D k-d tree of values at points: nodes split on X at even depths and on Y at odd depths, a coordinate
    /// equal to the split going right. Several values may stand at one point. All answers are exact; the walks
    /// keep their own stack, so trees built from sorted points do not overflow the call stack.
    /// </summary>
    public class TwoDTree<T>
    {
        public struct D2Point
        {
            public D2Point(double x, double y)
            {
                X = x;
                Y = y;
            }

            public double X { get; }
            public double Y { get; }

            public Point ToPoint() => new Point(X, Y);
        }

        public class D2Node
        {
            internal D2Node Left;
            internal D2Node Right;

            internal D2Node(double x, double y, T value)
            {
                Point = new D2Point(x, y);
                Value = value;
            }

            public D2Point Point { get; }
            public T Value { get; }
        }

        private D2Node _root;

        public int NumberOfNodes { get; private set; }

        public void Insert(double x, double y, T value)
        {
            var node = new D2Node(x, y, value);
            NumberOfNodes++;
            if (_root == null)
            {
                _root = node;
                return;
            }
            var parent = _root;
            for (int depth = 0; ; depth++)
            {
                bool left = (depth & 1) == 0 ? x < parent.Point.X : y < parent.Point.Y;
                var next = left ? parent.Left : parent.Right;
                if (next == null)
                {
                    if (left) parent.Left = node;
                    else parent.Right = node;
                    return;
                }
                parent = next;
            }
        }

        /// <summary>Finds a value stored exactly at (x, y).</summary>
        public bool Search(double x, double y, out T value)
        {
            var node = _root;
            for (int depth = 0; node != null; depth++)
            {
                if (node.Point.X == x && node.Point.Y == y)
                {
                    value = node.Value;
                    return true;
                }
                node = ((depth & 1) == 0 ? x < node.Point.X : y < node.Point.Y) ? node.Left : node.Right;
            }
            value = default;
            return false;
        }

        /// <summary>The node nearest to (x, y), or null when the tree is empty.</summary>
        public D2Node NearestNode(double x, double y)
        {
            D2Node best = null;
            double bestD2 = double.PositiveInfinity;
            walk(x, y, () => bestD2, (node, d2) =>
            {
                if (d2 < bestD2)
                {
                    best = node;
                    bestD2 = d2;
                }
            });
            return best;
        }

        public T Nearest(double x, double y)
        {
            return NearestNode(x, y).Value;
        }

        /// <summary>The k nodes nearest to (x, y), nearest first.</summary>
        public IEnumerable<D2Node> NearestNodes(double x, double y, int k)
        {
            var found = new List<KeyValuePair<double, D2Node>>(k + 1);
            walk(x, y, () => found.Count < k ? double.PositiveInfinity : found[k - 1].Key, (node, d2) =>
            {
                if (found.Count == k && d2 >= found[k - 1].Key)
                    return;
                int at = found.FindIndex(f => f.Key > d2);
                found.Insert(at < 0 ? found.Count : at, new KeyValuePair<double, D2Node>(d2, node));
                if (found.Count > k)
                    found.RemoveAt(k);
            });
            return found.Select(f => f.Value);
        }

        /// <summary>The nodes at most radius from (x, y), in no particular order.</summary>
        public D2Node[] RadialSearchNodes(double x, double y, double radius)
        {
            var found = new List<D2Node>();
            double r2 = radius * radius;
            walk(x, y, () => r2, (node, d2) =>
            {
                if (d2 <= r2)
                    found.Add(node);
            });
            return found.ToArray();
        }

        /// <summary>The nodes at most radius from (x, y) keyed by their distance, nearest first.</summary>
        public List<KeyValuePair<double, D2Node>> RadialSearchSortedNodes(double x, double y, double radius)
        {
            return RadialSearchNodes(x, y, radius)
                .Select(n => new KeyValuePair<double, D2Node>(Math.Sqrt((n.Point.X - x) * (n.Point.X - x) + (n.Point.Y - y) * (n.Point.Y - y)), n))
                .OrderBy(kv => kv.Key)
                .ToList();
        }

        /// <summary>The values at most radius from (x, y), nearest first.</summary>
        public T[] RadialSearch(double x, double y, double radius)
        {
            return RadialSearchSortedNodes(x, y, radius).Select(kv => kv.Value.Value).ToArray();
        }

        /// <summary>The values inside the box, edges included.</summary>
        public T[] Range(double minX, double minY, double maxX, double maxY)
        {
            var found = new List<T>();
            var stack = new Stack<(D2Node node, int depth)>();
            if (_root != null)
                stack.Push((_root, 0));
            while (stack.Count > 0)
            {
                var (node, depth) = stack.Pop();
                var p = node.Point;
                if (p.X >= minX && p.X <= maxX && p.Y >= minY && p.Y <= maxY)
                    found.Add(node.Value);
                double split = (depth & 1) == 0 ? p.X : p.Y;
                if (node.Left != null && ((depth & 1) == 0 ? minX : minY) < split)
                    stack.Push((node.Left, depth + 1));
                if (node.Right != null && ((depth & 1) == 0 ? maxX : maxY) >= split)
                    stack.Push((node.Right, depth + 1));
            }
            return found.ToArray();
        }

        /// <summary>
        /// Visits every node whose subtree may hold a point within the bound (a squared distance, read afresh before
        /// each subtree) of (x, y), handing it over with its squared distance.
        /// </summary>
        private void walk(double x, double y, Func<double> bound, Action<D2Node, double> visit)
        {
            var stack = new Stack<(D2Node node, int depth, double minD2)>();
            if (_root != null)
                stack.Push((_root, 0, 0));
            while (stack.Count > 0)
            {
                var (node, depth, minD2) = stack.Pop();
                if (minD2 > bound())
                    continue;
                double dx = x - node.Point.X, dy = y - node.Point.Y;
                visit(node, dx * dx + dy * dy);
                double diff = (depth & 1) == 0 ? dx : dy;
                var near = diff < 0 ? node.Left : node.Right;
                var far = diff < 0 ? node.Right : node.Left;
                if (far != null)
                    stack.Push((far, depth + 1, Math.Max(minD2, diff * diff)));
                if (near != null)
                    stack.Push((near, depth + 1, minD2));
            }
        }
    }

    public static class TwoDTreeExtensions
    {
        /// <summary>Search for callers holding the value by ref: it is left as it was when no value stands at (x, y).</summary>
        public static bool Search<T>(this TwoDTree<T> tree, double x, double y, ref T value)
        {
            if (!tree.Search(x, y, out var found))
                return false;
            value = found;
            return true;
        }
    }
}
