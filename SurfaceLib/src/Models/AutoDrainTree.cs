using CommonLib.HelperCode;
using MapLib;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using static NGettext.Wpf.Translation;

namespace SurfaceLib.Models
{
    /// <summary>
    /// Drain paths that flow to the edge of the map, as a tree per outlet. A root runs to the edge;
    /// every other node ends on the first grid point of its parent, so the junctions of a drain
    /// system are always node starts.
    /// </summary>
    [Serializable]
    public class AutoDrainTree
    {
        public List<Node> Roots { get; set; } = new List<Node>();

        /// <summary>
        /// Adds a grid path that runs downhill to the edge. The path is cut at the first cell that
        /// already lies on a drain; that drain is split there, so the new node joins at its start.
        /// Returns the node that starts at the path's first cell.
        /// </summary>
        public Node Insert(List<Point<int>> gridPath, RasterStoreFast raster)
        {
            var onTree = new Dictionary<Point<int>, (Node node, int index)>();
            foreach (var node in Traverse())
            {
                for (int i = 0; i < node.GridPoints.Count; i++)
                {
                    if (!onTree.ContainsKey(node.GridPoints[i]))
                    {
                        onTree[node.GridPoints[i]] = (node, i);
                    }
                }
            }

            for (int k = 0; k < gridPath.Count; k++)
            {
                if (onTree.TryGetValue(gridPath[k], out var hit))
                {
                    var parent = hit.node;
                    if (hit.index > 0)
                    {
                        split(parent, hit.index);
                    }
                    if (k == 0)
                    {
                        return parent;
                    }
                    var child = new Node(gridPath.Take(k + 1), raster);
                    parent.AddChild(child);
                    return child;
                }
            }

            var root = new Node(gridPath, raster);
            Roots.Add(root);
            return root;
        }

        /// <summary>
        /// The upper part of the node, up to and including index, becomes its only child and takes
        /// over its children; the node keeps the part from index down.
        /// </summary>
        private static void split(Node node, int index)
        {
            var upper = new Node
            {
                GridPoints = node.GridPoints.Take(index + 1).ToList(),
                UTMPoints = node.UTMPoints.Take(index + 1).ToList(),
            };
            foreach (var child in node.Children)
            {
                upper.AddChild(child);
            }
            node.GridPoints = node.GridPoints.Skip(index).ToList();
            node.UTMPoints = node.UTMPoints.Skip(index).ToList();
            node.Children = new List<Node>();
            node.AddChild(upper);
        }

        /// <summary>
        /// Every node, each parent before its children.
        /// </summary>
        public IEnumerable<Node> Traverse()
        {
            var stack = new Stack<Node>(Enumerable.Reverse(Roots));
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                yield return node;
                for (int i = node.Children.Count - 1; i >= 0; i--)
                {
                    stack.Push(node.Children[i]);
                }
            }
        }

        public IEnumerable<Node> GetLeafNodes()
        {
            return Traverse().Where(n => n.Children.Count == 0);
        }

        /// <summary>
        /// Removes the node with its branches. A parent left with a single child is joined with it
        /// into one node, so a drain is not cut where a removed branch used to join.
        /// </summary>
        public void RemoveNode(Node node)
        {
            if (Roots.Remove(node))
            {
                return;
            }
            var parent = node.Parent;
            if (parent == null)
            {
                return;
            }
            parent.RemoveChild(node);
            if (parent.Children.Count == 1)
            {
                var only = parent.Children[0];
                parent.GridPoints = only.GridPoints.Concat(parent.GridPoints.Skip(1)).ToList();
                parent.UTMPoints = only.UTMPoints.Concat(parent.UTMPoints.Skip(1)).ToList();
                parent.Children = new List<Node>();
                foreach (var child in only.Children)
                {
                    parent.AddChild(child);
                }
            }
        }

        /// <summary>
        /// A copy of the tree down to maxDepth levels below the roots; -1 copies every level.
        /// </summary>
        public AutoDrainTree Clone(int maxDepth)
        {
            var clone = new AutoDrainTree();
            foreach (var root in Roots)
            {
                clone.Roots.Add(root.Clone(null, maxDepth));
            }
            return clone;
        }

        /// <summary>
        /// One drain line per node, resampled to about one cell between points and smoothed by
        /// smoothStrength (0 keeps the cell path, 1 pulls each point onto its neighbour). The
        /// ends stay put, so branches still meet their parents.
        /// </summary>
        public IEnumerable<DrainLine> ToSmoothedDrainLines(double smoothStrength, double cellSize)
        {
            for (int r = 0; r < Roots.Count; r++)
            {
                var rootName = Roots[r].RootName ?? _("Autodrain") + " " + (r + 1);
                int branch = 0;
                foreach (var node in new AutoDrainTree { Roots = { Roots[r] } }.Traverse())
                {
                    var name = node == Roots[r] ? rootName : rootName + "." + branch;
                    branch++;
                    if (node.UTMPoints.Count < 2)
                    {
                        continue;
                    }
                    var points = node.UTMPoints.LimitSegmentLength(cellSize).ToList();
                    var xy = points.Select(p => p.ToPoint()).ToArray();
                    PolyLineUtils.SmoothPointsTwoWay(ref xy, smoothStrength, smoothStrength);
                    yield return new DrainLine
                    {
                        Name = name,
                        Points = new ObservableCollection<XYZPoint>(xy.Select((p, i) => new XYZPoint(p.X, p.Y, points[i].Z)))
                    };
                }
            }
        }

        [Serializable]
        public class Node
        {
            public Node()
            {
            }

            internal Node(IEnumerable<Point<int>> gridPoints, RasterStoreFast raster)
            {
                GridPoints = gridPoints.ToList();
                UTMPoints = GridPoints.Select(p =>
                {
                    var utm = raster.GridPoint2UTM(p);
                    return new XYZPoint(utm.X, utm.Y, raster[p]);
                }).ToList();
            }

            /// <summary>
            /// Cells from the source down to the junction with the parent (or the map edge for a
            /// root). UTMPoints holds the same points in map units, one for one.
            /// </summary>
            public IList<Point<int>> GridPoints { get; set; } = new List<Point<int>>();

            public IList<XYZPoint> UTMPoints { get; set; } = new List<XYZPoint>();

            public List<Node> Children { get; set; } = new List<Node>();

            /// <summary>
            /// Kept when the node is taken off its parent, so a detached branch still knows it
            /// was no root.
            /// </summary>
            [XmlIgnore]
            public Node Parent { get; private set; }

            public bool IsRoot => Parent == null;

            public string RootName { get; set; }

            public double DrainLineLength => UTMPoints.LengthOfPolyline();

            /// <summary>
            /// The cells from this node's start all the way to the map edge.
            /// </summary>
            public IEnumerable<Point<int>> FullGridPoints => Parent == null
                ? GridPoints
                : GridPoints.Concat(Parent.FullGridPoints.SkipWhile(p => p != GridPoints.Last()).Skip(1));

            public void AddChild(Node child)
            {
                child.Parent = this;
                Children.Add(child);
            }

            public void RemoveChild(Node child)
            {
                Children.Remove(child);
            }

            internal Node Clone(Node parent, int depth)
            {
                var copy = new Node
                {
                    GridPoints = GridPoints.ToList(),
                    UTMPoints = UTMPoints.ToList(),
                    RootName = RootName,
                    Parent = parent,
                };
                if (depth != 0)
                {
                    foreach (var child in Children)
                    {
                        copy.Children.Add(child.Clone(copy, depth - 1));
                    }
                }
                return copy;
            }
        }
    }
}

namespace SurfaceLib
{
    internal static class EnumerableIndexExtensions
    {
        /// <summary>
        /// Position of the first item that matches, or -1.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> items, Func<T, bool> match)
        {
            int index = 0;
            foreach (var item in items)
            {
                if (match(item))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }
    }
}
