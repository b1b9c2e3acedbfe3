using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace ControlLayerManagement.Models
{
    /// <summary>
    /// A collection of point indexes, not associated with any specific collection of points
    /// </summary>
    public class RegionPolygon : ObservableCollection<int>
    {
        /// <summary>
        /// Used for serialization
        /// </summary>
        public RegionPolygon()
        {
        }

        /// <summary>
        /// Name for this object.  Usually null.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Initialize, providing the point indexes to wrap
        /// </summary>
        /// <param name="points">List of point indexes</param>
        public RegionPolygon(IEnumerable<int> points)
        {
            // The loop uses Add, not a constructor overload, so each vertex raises a collection
            // change before Optimize runs.
            foreach (var i in points)
            {
                Add(i);
            }
            // The result of Optimize is dropped here, so a constructed polygon may have fewer than
            // three vertices; ReplaceVertices returns that same flag instead.
            Optimize();
        }

        /// <summary>
        /// Create a copy of this object
        /// </summary>
        /// <returns>New copy</returns>
        public RegionPolygon Clone()
        {
            // The constructor runs Optimize again, so a clone can hold fewer vertices than the
            // source when the source still had repeats.
            return new RegionPolygon(this) {Name = this.Name};
        }

        /// <summary>
        /// Determines whether this polygon already includes this edge at its top level
        /// </summary>
        /// <param name="vertex1">First vertex</param>
        /// <param name="vertex2">Second vertex</param>
        /// <returns>True when this edge, in either order, is already part of this polygon.</returns>
        public bool ContainsEdge(int vertex1, int vertex2)
        {
            {
                int count = this.Count;
                for (int i = 0; i < count; i++)
                {
                    // Edge i runs from the previous vertex to vertex i, with vertex 0 pairing with
                    // the last vertex to close the ring.
                    int edge1;
                    if (i == 0)
                    {
                        edge1 = this[count - 1];
                    }
                    else
                    {
                        edge1 = this[i - 1];
                    }

                    int edge2 = this[i];
                    // Both directions are tested because a shared edge appears reversed in the
                    // neighbouring polygon.
                    if ((vertex1 == edge1 && vertex2 == edge2) ||
                        (vertex2 == edge1 && vertex1 == edge2))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Clears and replaces the vertices list with this new data
        /// </summary>
        /// <param name="vertices">The new vertex collection</param>
        public bool ReplaceVertices(IEnumerable<int> vertices)
        {
            this.Clear();
            foreach (var i in vertices)
            {
                this.Add(i);
            }
            return Optimize();
        }

        /// <summary>
        /// Determines whether this polygon includes this exact vertex, in any order
        /// </summary>
        /// <param name="vertex">Vertex to search for</param>
        /// <returns>Whether the vertex is part of this region directly</returns>
        public bool ContainsVertex(int vertex)
        {
            return this.Contains(vertex);
        }

        /// <summary>
        /// When there is an edge directly matching, this deletes it and returns true
        /// </summary>
        /// <param name="vertex1">First vertex</param>
        /// <param name="vertex2">Second vertex</param>
        /// <returns>Returns true if there was actually an edge deleted.</returns>
        public bool DeleteEdge(int vertex1, int vertex2)
        {
            {
                var index = Count;
                for (int i = 0; i < index; i++)
                {
                    int prev;
                    if (i == 0)
                    {
                        // For i == 0 the edge is the closing one, from the last vertex back to the
                        // first.
                        prev = index - 1;
                    }
                    else
                    {
                        prev = i - 1;
                    }

                    int edgeIndex = i;

                    int edge1 = this[prev];
                    int edge2 = this[edgeIndex];
                    if (vertex1 == edge1 && vertex2 == edge2 ||
                        vertex2 == edge1 && vertex1 == edge2)
                    {
                        // Removing vertex i joins its neighbours directly, so the removed edge and
                        // the edge after it become one new edge; only the first match is removed.
                        RemoveAt(edgeIndex);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the index of the vertex after the specified vertex
        /// </summary>
        /// <param name="vertex">Vertex to search for</param>
        /// <returns>Index of this vertex</returns>
        internal int getIndexAfter(int vertex)
        {
            int i = 0;
            // Throws ArgumentOutOfRangeException when the vertex is absent, since the scan runs
            // past Count.
            while (this[i] != vertex)
            {
                i++;
            }
            i++;
            // Wraps to 0 after the last vertex; with vertices [4, 7, 9], getIndexAfter(9) returns
            // 0.
            if (i >= Count) i = 0;
            return i;
        }

        /// <summary>
        /// This returns the actual unwrapped points
        /// </summary>
        /// <param name="vertices">List of vertexes</param>
        /// <returns>Array of points</returns>
        public Point[] GetPoints(ObservableCollection<Point> vertices)
        {
            int points = Count;
            var p = new Point[points];
            {
                for (int i = 0; i < points; i++)
                {
                    var pointIndex = this[i];
                    // Each stored value must be a valid index into vertices, or the indexer
                    // throws.
                    p[i] = vertices[pointIndex];
                }
            }
            return p;
        }

        /// <summary>
        /// This returns the actual unwrapped points
        /// </summary>
        /// <param name="vertices">List of vertexes</param>
        /// <returns>List of points</returns>
        public List<Point> GetPointsList(IList<Point> vertices)
        {
            int points = Count;
            var result = new List<Point>(points);
            {
                for (int i = 0; i < points; i++)
                {
                    var pointIndex = this[i];
                    result.Add(vertices[pointIndex]);
                }
            }
            return result;
        }

        /// <summary>
        /// This gets the extent of this polygon according to the specified vertex points.
        /// </summary>
        /// <param name="vertices">List of vertex points</param>
        /// <param name="minX">minimum X value</param>
        /// <param name="minY">Minimum Y value</param>
        /// <param name="maxX">Maximum X value</param>
        /// <param name="maxY">Maximum Y value</param>
        /// <returns>True if at least one point exists.</returns>
        public bool GetExtent(IList<Point> vertices, out double minX, out double minY, out double maxX, out double maxY)
        {
            // The starting values are chosen so the first point replaces all four; on false they
            // are left in this inverted state.
            minX = double.MaxValue;
            minY = double.MaxValue;
            maxX = double.MinValue;
            maxY = double.MinValue;

            var p = GetPointsList(vertices);
            // An empty polygon returns false before the loop, so callers must not use the out
            // values then.
            if (p.Count == 0) return false;

            foreach (Point point in p)
            {
                if (point.X > maxX) maxX = point.X;
                if (point.X < minX) minX = point.X;
                if (point.Y > maxY) maxY = point.Y;
                if (point.Y < minY) minY = point.Y;
            }
            return true;
        }

        /// <summary>
        /// Gets the area inside this polygon according to the specified points
        /// </summary>
        /// <param name="vertices">THe full set of points available</param>
        /// <returns>The area of this polygon</returns>
        public double GetArea(ObservableCollection<Point> vertices)
        {
            var points = GetPointsList(vertices);
            // The sign convention of the result follows PolygonArea, and no absolute value is
            // taken here.
            return Shapes2DHelper.PolygonMath.PolygonArea(points);
        }

        /// <summary>
        /// Determines whether any point is repeated
        /// </summary>
        /// <returns>True if Optimize would remove vertices</returns>
        internal bool CouldOptimize()
        {
            var finalIndex = Count - 1;
            for (int i = 0; i < Count; i++)
            {
                var prevIndex = (i == 0) ? finalIndex : i - 1;
                var nextIndex = (i == finalIndex) ? 0 : i + 1;
                // A vertex equal to its predecessor, or a predecessor equal to its successor (a
                // spike that doubles back), is what Optimize would remove.
                if (this[prevIndex] == this[i] || this[prevIndex] == this[nextIndex]) return true;
            }
            return false;
        }

        /// <summary>
        /// This removes consecutive duplicate vertices from the polygon
        /// and determines whether what remains is degenerate.
        /// </summary>
        /// <returns>True if there were problems, and this region should be removed.</returns>
        internal bool Optimize()
        {
            int i = 0;
            // Stops at three vertices so the minimum polygon is never reduced further; any
            // degeneracy left is judged after the loop.
            while (Count > 3 && i < Count)
            {
                var finalIndex = Count - 1;
                var prevIndex = (i == 0) ? finalIndex : i - 1;
                var nextIndex = (i == finalIndex) ? 0 : i + 1;
                var prevVertex = this[prevIndex];
                var currVertex = this[i];
                var nextVertex = this[nextIndex];
                // With [1, 2, 2, 3, 4], the second 2 is removed and i stays put, so the shifted
                // next vertex is rechecked.
                if (currVertex == prevVertex)
                {
                    // the extending triangle just stops.
                    RemoveAt(i);
                }
                else if (prevVertex == nextVertex)
                {
                    // The extending triangle just covered an already covered area.
                    RemoveAt(prevIndex);
                    // After the first removal, i shifts down by one when prevIndex < i; Math.Min
                    // picks the slot now holding the spike vertex. For i == 0, prevIndex is the
                    // last slot, so index 0 is removed.
                    RemoveAt(Math.Min(prevIndex, i));
                    // Steps back so the vertex before the removed spike is rechecked against its
                    // new neighbours.
                    if (i > 0) i--;
                }
                else
                {
                    i++;
                }
            }

            // True tells the caller the region has collapsed and should be removed.
            if (Count < 3)
            {
                return true;
            }

            // A triangle with any two equal vertices has no area.
            if (Count == 3)
            {
                // This edge is too short, just remove whatever we've been working on
                return this[0] == this[1] || this[0] == this[2] || this[1] == this[2];
            }
            return false;
        }
    }
}
