using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using GongSolutions.Wpf.DragDrop;
using Messaging;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using static Shapes2DHelper.PolygonMath;

namespace ControlLayerManagement.Models
{
    // geometries comprise a sequence of unique vertices (points) and a collection of polygons decsribed by the indices of their vertices
    // the indexing is zero-based

    // geometries are created in UTM coordinates


    #region public class GeometryLayerVariables

    /// <summary>
    /// Prototype for layer variables used in drawing 2D layers on Map.xaml 
    /// </summary>
    [DataContract]
    public abstract class GeometryLayerVariables : LayerVariables, IGeometryLayer
    {
        #region Constructors

        /// <summary>
        /// Vertices and Polygons are abstract, so the handlers attach only if the derived class has
        /// already created the collections when this base constructor runs; collections assigned
        /// later through the setters get no handlers here.
        /// </summary>
        public GeometryLayerVariables() : base()
        {
            if (Vertices != null)
            {
                Vertices.CollectionChanged += onVertexCollectionChanged;
            }

            if (Polygons != null)
                Polygons.CollectionChanged += onPolygonCollectionChanged;
        }

        #endregion

        public bool GetPolygonsSharingEdge(int vertex1, int vertex2, out RegionPolygon polygon1, 
            out RegionPolygon polygon2)
        {
            polygon1 = null;
            polygon2 = null;
            foreach (RegionPolygon polygon in Polygons)
            {
                if (polygon.ContainsEdge(vertex1, vertex2))
                {
                    if (polygon1 == null)
                    {
                        polygon1 = polygon;
                    }
                    else
                    {
                        polygon2 = polygon;
                        break;
                    }
                }
            }

            return polygon1 != null && polygon2 != null;
        }

        /// <summary>
        /// Delete an edge from this geometry. The edge is defined by 
        /// its two bounding vertices. If one polygon contains this edge,
        /// the edge is removed and the polygon replaced by two separate
        /// polygons bounded by the original edge. If two polygons share
        /// this edge, the edge is removed and the polygons merged.
        /// </summary>
        /// <param name="vertex1">index of vertex for one end of the edge</param>
        /// <param name="vertex2">index of vertex for the other end of the edge</param>
        /// <returns>true if geometry changed; false if no polygon contained
        /// the indicated edge.</returns>
        public virtual bool DeleteEdge(int vertex1, int vertex2)
        {
            RegionPolygon polygon1;
            return DeleteEdge(vertex1, vertex2, out polygon1);
        }

        /// <summary>
        /// Delete an edge from this geometry. The edge is defined by 
        /// its two bounding vertices. If one polygon contains this edge,
        /// the edge is removed and the polygon replaced by two separate
        /// polygons bounded by the original edge. If two polygons share
        /// this edge, the edge is removed and the polygons merged.
        /// </summary>
        /// <param name="vertex1">index of vertex for one end of the edge</param>
        /// <param name="vertex2">index of vertex for the other end of the edge</param>
        /// <param name="polygon1">The polygon found first containing the edge</param>
        /// <returns>true if geometry changed; false if no polygon contained
        /// the indicated edge.</returns>
        public virtual bool DeleteEdge(int vertex1, int vertex2, out RegionPolygon polygon1)
        {
            RegionPolygon polygon2;
            bool sharedByTwoPolygons = GetPolygonsSharingEdge(vertex1, vertex2, out polygon1, out polygon2);
            if (polygon1 == null)
                // fails if neither polygon contains this edge
                return false;

            if (!sharedByTwoPolygons)
            {
                // only one polygon contains the edge
                if (polygon1.Count <= 3)
                {
                    // nothing left if 3 or less vertices
                    Polygons.Remove(polygon1);
                    polygon1 = null;
                   
                }
                else
                {
                    polygon1.DeleteEdge(vertex1, vertex2);
                }

                // delete unreferenced vertices
                deleteUnreferencedVertices();

                return true;
            }

            // two polygons share this edge. We will merge the two
            // polygons while deleting this edge
            List<int> points = new List<int>();
            for (int i = 0; i < polygon1.Count; i++)
            {
                int vertex = polygon1[i];
                int nextVertex = polygon1[i < polygon1.Count - 1 ? i + 1 : 0];
                points.Add(vertex);
                // On reaching the shared edge, polygon2's vertices are walked from the one after
                // vertex around to nextVertex, which splices polygon2 in place of the edge.
                if ((vertex == vertex1 && nextVertex == vertex2) ||
                    (nextVertex == vertex1 && vertex == vertex2))
                {
                    // this edge defined by vertex1 and vertex2
                    // are to be skipped and all the vertices from polygon2 added
                    int iAfter = polygon2.getIndexAfter(vertex);
                    // This loop ends only if nextVertex is in polygon2, which holds because
                    // polygon2 was found to contain the edge.
                    while (polygon2[iAfter] != nextVertex)
                    {
                        points.Add(polygon2[iAfter]);
                        iAfter++;
                        if (iAfter >= polygon2.Count) 
                            iAfter = 0;
                    }
                }
            }

            // remove the second polygon and replace the
            // first with the new polygon of all remaining vertices

            Polygons.Remove(polygon2);

            // ReplaceVertices returns true when the merged outline has collapsed, and in that case
            // both polygons are removed.
            if (polygon1.ReplaceVertices(points))
            {
                // if the two polygons ended up merged to one line
                // remove both polygons
                Polygons.Remove(polygon1);
                polygon1 = null;
            }

            // delete unreferenced vertices
            deleteUnreferencedVertices();
            
            return true;
        }
        
        /// <summary>
        /// Scan entire geometry and delete any vertices that are
        /// not referenced in a polygon.
        /// </summary>
        /// <returns>true if any geometry changed</returns>
        private bool deleteUnreferencedVertices()
        {
            int i = 0;
            bool geomChanged = false;
            // The index only advances when no deletion occurs, because DeleteVertex shifts every
            // later vertex down by one.
            while (i < Vertices.Count)
            {
                if (countVertexPolygonReferences(i) == 0)
                {
                    DeleteVertex(i);
                    geomChanged = true;
                }
                else
                {
                    i++;
                }
            }
            return geomChanged;
        }

        private int countVertexPolygonReferences(int vertex)
        {
            int count = 0;
            foreach (RegionPolygon polygon in Polygons)
            {
                if (polygon.ContainsVertex(vertex))
                    count++;
            }
            return count;
        }

        private List<RegionPolygon> getVertexPolygonReferences(int vertex)
        {
            List<RegionPolygon> polys = new List<RegionPolygon>();
            foreach (RegionPolygon polygon in Polygons)
            {
                if (polygon.ContainsVertex(vertex))
                    polys.Add(polygon);
            }
            return polys;
        }

        private List<int[]> getVertexEdgeReferences(RegionPolygon polygon, int vertex)
        {
            List<int[]> prevNext = new List<int[]>();
            for (int i = 0; i < polygon.Count; i++)
            {
                int v1 = polygon[i];
                int v2 = i < polygon.Count - 1 ? polygon[i + 1] : polygon[0];
                if (v1 == vertex || v2 == vertex)
                {
                    prevNext.Add(new int[] { v1, v2 });
                }
            }
            return prevNext;
        }

        public static readonly string MAPPER_ID_PREFIX = "geometry";

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return null;
        }

        // The zone and North/South hemisphere for this geometry's UTM coordinates
        // The hemisphere is 'N' for Northern (+) or 'S' for southern (-)

        private int _utmZone;
        /// <summary>
        /// The UTM zone of the coordinates where this geometry resides
        /// </summary>
        [DataMember(Order = 1)]
        public virtual int UtmZone 
        { 
            get
            {
                return _utmZone;
            }
            set
            {
                _utmZone = value;
            }
        }

        private string _utmNs;
        /// <summary>
        /// The UTM North/South hemisphere of the coordinates where this geometry resides
        /// </summary>
        [DataMember(Order = 2)]
        public virtual string UtmNs 
        { 
            get
            {
                return _utmNs;
            }
            set
            {
                _utmNs = value;
            }
        }

        // all the UTM defined vertixes
        [DataMember(Order = 3)]
        public abstract ObservableCollection<Point> Vertices { get; set; }

        // all the polygons defined by the index of their bounding vertices (0-based)
        [DataMember(Order = 4)]
        public abstract ObservableCollection<RegionPolygon> Polygons { get; set; }

        [XmlIgnore]
        public abstract double Area { get; }

        /// <summary>
        /// Return true if the given point lies inside this geometry
        /// </summary>
        public abstract bool IsPointInside(Point point);

        [XmlIgnore]
        public virtual int VertexCount
        {
            get
            {
                return Vertices.Count;
            }
        }

        private string _mapperId;
        [XmlIgnore]
        public override string MapperId 
        { 
            get 
            {
                if (_mapperId == null)
                {
                    // The id is built once on first read from MAPPER_ID_PREFIX and Id; a later
                    // change to Id does not change it unless it is set again.
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                }

                return _mapperId;

            } 
            set
            {
                // be careful! The _mapperId must match the fragment identifier of the SharedResources link to or else errors will be unabended when the shared resource is bound (see SharedResourceImage.UpdateImageSource())
                _mapperId = value; 

            } 
        }

        [XmlIgnore]
        public int LastMovedVertex { get; private set; }

        /// <summary>
        /// Return the index of the nearest vertex to a given Utm coordinate.
        /// The distance2 is the square of the distance
        /// </summary>
        /// <param name="x">utm X coordiante</param>
        /// <param name="y">utm Y coordinate</param>
        /// <param name="minDistance2"> receives the square of the distance
        /// between the query point and the nearest vertex</param>
        /// <returns>Index of the nearest vertex, or -1 if
        /// none exists</returns>
        public int GetNearestVertex(double x, double y,
            out double minDistance2)
        {
            minDistance2 = Double.MaxValue;
            if (Vertices == null || Vertices.Count == 0)
            {
                return -1;
            }
            else
            {
                int vertex = -1;
                for (int i = 0; i < Vertices.Count; i++)
                {
                    Point vertexA = Vertices[i];
                    double xd = vertexA.X - x;
                    double yd = vertexA.Y - y;
                    double distance2 = xd * xd + yd * yd;
                    if (distance2 < minDistance2)
                    {
                        minDistance2 = distance2;
                        vertex = i;
                    }
                }
                return vertex;
            }
        }

        protected void AddVertices(IEnumerable<Point> points)
        {
            foreach (Point point in points)
            {
                Vertices.Add(point);
            }
        }

        private void onVertexCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            // signal HasUnsavedChanges
            Notifier.System(MessageSubtype.LayerModified, this);
        }

        private void onPolygonChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            // signal HasUnsavedChanges
            Notifier.System(MessageSubtype.LayerModified, this);
        }

        private void onPolygonCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        {
            // signal HasUnsavedChanges
            Notifier.System(MessageSubtype.LayerModified, this);
        }

        /// <summary>
        /// Return the coordinates of the vertex at the given index
        /// </summary>
        /// <param name="vertex">index of the vertex</param>
        /// <returns>the vertex, or (0,0) if the index is out of range</returns>
        public virtual Point GetVertex(int vertex)
        {
            if (vertex < 0 || vertex >= Vertices.Count)
            {
                // Out-of-range indices give (0,0) rather than throwing, so callers cannot tell it
                // apart from a real vertex at the origin.
                return new Point(0.0, 0.0);
            }
            else
            {
                return Vertices[vertex];
            }
        }

        /// <summary>
        /// Inserts into the region a new vertex after its second vertex in the indicated segment.
        /// Changes the lat-long values in the coordinates data structure.
        /// </summary>
        /// <param name="coordinates">point to be added</param>
        /// <param name="segment">the index of the segment where the point is to be added</param>
        /// <returns>true if the current region was changed, false otherwise</returns>
        public virtual bool AddVertex(Point coordinates, int segment)
        {
            // not implemented. See derived class
            return false;
        }

        /// <summary>
        /// Changes the lat-long values in the coordinates data structure.
        /// </summary>
        /// <param name="vertex">Index of vertex to move</param>
        /// <param name="feature">Index of containing polygon (ignored)</param>
        /// <param name="coordinates"></param>
        /// <returns></returns>
        public virtual bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            if (vertex < 0 || vertex >= Vertices.Count)
            {
                return false;
            }

            // Only the coordinate changes, so every polygon sharing this vertex moves with it.
            Vertices[vertex] = coordinates;
            
            LastMovedVertex = vertex;

            return true;
        }

        /// <summary>
        /// Inserts a vertex between vertices vertex1 and vertex2 if
        /// they belong to the same polygon
        /// </summary>
        /// <param name="vertex1"></param>
        /// <param name="vertex2"></param>
        /// <param name="newPoint"></param>
        /// <returns>true if changes occurred</returns>
        public virtual bool InsertVertex(int vertex1, int vertex2, Point newPoint)
        {
            RegionPolygon foundPolygon;
            return InsertVertex(vertex1, vertex2, newPoint, out foundPolygon);
        }

        /// <summary>
        /// Inserts a vertex between vertices vertex1 and vertex2 if
        /// they belong to the same polygon
        /// </summary>
        /// <param name="vertex1"></param>
        /// <param name="vertex2"></param>
        /// <param name="newPoint"></param>
        /// <param name="foundPolygon"></param>
        /// <returns>true if changes occurred</returns>
        public virtual bool InsertVertex(int vertex1, int vertex2, Point newPoint, out RegionPolygon foundPolygon)
        {
            bool bResult = false;
            foundPolygon = null;

            // The new point is appended first so its index is known; it is removed again if no
            // polygon has the edge.
            Vertices.Add(newPoint);
            int iNewVertex = Vertices.Count - 1;
            foreach (RegionPolygon region in Polygons)
            {
                for (int iVertex = 0; iVertex < region.Count; iVertex++)
                {
                    int currentVertex;
                    int currentVertex2;
                    if (iVertex == 0)
                    {
                        currentVertex = region.Count - 1;
                        currentVertex2 = iVertex;
                    }
                    else
                    {
                        currentVertex = iVertex - 1;
                        currentVertex2 = iVertex;
                    }
                    if ((region[currentVertex] == vertex1 && region[currentVertex2] == vertex2) || 
                        (region[currentVertex2] == vertex1 && region[currentVertex] == vertex2))
                    {
                        // Inserting at the second vertex's position puts the new point between the
                        // pair in either direction; only the first matching edge per polygon is
                        // split, but every polygon that shares the edge gets it.
                        region.Insert(currentVertex2, iNewVertex);
                        bResult = true;
                        foundPolygon = region;
                        break;
                    }
                }
            }
            if (!bResult)
            {
                // roll back vertex being added if it is not associated with polygon
                Vertices.RemoveAt(iNewVertex);
                return false;
            }
            return true;
        }

        public virtual GeometryState GetGeometryState()
        {
            GeometryState state = new GeometryState
            {
                Vertices = new List<Point>(Vertices),
                Polygons = new List<RegionPolygon>(),
            };

            foreach (RegionPolygon polygon in Polygons)
            {
                // The polygons are copied so that later edits do not change the saved state; the
                // Point values copy by value.
                state.Polygons.Add(new RegionPolygon(polygon));
            }

            state.Boundaries = null;

            return state;
        }

        public virtual void ApplyGeometryState(GeometryState state)
        {
            ApplyGeometryState(state, true);
        }

        protected virtual void ApplyGeometryState(GeometryState state, bool signal)
        {
            // may be many vertices
            Vertices.Clear();
            foreach (Point vertex in state.Vertices)
            {
                Vertices.Add(vertex);
            }

            // less polygons, but could be as high as several hundred

            Polygons.Clear();
            foreach (RegionPolygon polygon in state.Polygons)
            {
                // The state's polygon objects are added as they are, so applying one state twice
                // makes both geometries share those instances.
                Polygons.Add(polygon);
            }

            if (signal)
            {
                OnPropertyChanged("Geometry");
            }
        }

        public virtual bool DeleteVertex(int index)
        {
            return DeleteVertex(index, false);
        }

        private bool isSameEdge(int[] edge1, int[] edge2)
        {
            if (edge1[0] == edge2[0] && edge1[1] == edge2[1])
                return true;
            if (edge1[0] == edge2[1] && edge1[1] == edge2[0])
                return true;
            return false;
        }

        public bool DeleteVertex(int index, bool noChecks)
        {
            if (index < 0 || index >= Vertices.Count)
            {
                return false;
            }

            if (!noChecks)
            {
                List<RegionPolygon> polys = getVertexPolygonReferences(index);
                for (int i = 0; i < polys.Count; i++)
                {
                    RegionPolygon poly = polys[i];
                    // A vertex of a polygon with three or fewer points is never deleted with
                    // checks on, as that would leave fewer than three points.
                    if (poly.Count <= 3)
                    {
                        return false;
                    }

                    // for each edge referenced in the polygon with this vertex...
                    List<int[]> edges = getVertexEdgeReferences(poly, index);
                    foreach (int[] edge in edges)
                    {
                        // see if the edge has another similar edge in one of the other polygons referencing vertex
                        for (int j = 0; j < polys.Count; j++)
                        {
                            if (i != j)
                            {
                                RegionPolygon poly2 = polys[j];
                                List<int[]> edges2 = getVertexEdgeReferences(poly2, index);
                                bool found = false;
                                foreach (int[] edge2 in edges2)
                                {
                                    if (isSameEdge(edge, edge2))
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                if (!found)
                                    return false;
                            }
                        }
                    }
                }
            }

            // delete vertex
            Vertices.RemoveAt(index);

            // adjust polygon indexes
            foreach (RegionPolygon poly in Polygons)
            {
                int cnt = poly.Count;
                int j = 0;
                // cnt drops on removal and j does not advance, so consecutive repeats of the
                // deleted index are all removed and all higher indices shift down by one.
                while (j < cnt)
                {
                    if (poly[j] == index)
                    {
                        poly.RemoveAt(j);
                        cnt--;
                    }
                    else if (poly[j] > index)
                    {
                        poly[j]--;
                        j++;
                    }
                    else
                    {
                        j++;
                    }
                }
            }
            return true;
        }

        public static bool CalcIntersection(Point line1Start, Point line1End,
            Point line2Start, Point line2End, out Point intersection)
        {
            intersection = new Point(0, 0);
            double Ax = line1Start.X, Ay = line1Start.Y;
            double Bx = line1End.X, By = line1End.Y;
            double Cx = line2Start.X, Cy = line2Start.Y;
            double Dx = line2End.X, Dy = line2End.Y;
            double D1X = Bx - Ax;
            double D1Y = By - Ay;
            double D2X = Dx - Cx;
            double D2Y = Dy - Cy;
            // This is the cross product of the two directions; zero means the segments are
            // parallel or collinear, which is never reported as a crossing.
            double dot = -D2X * D1Y + D1X * D2Y;
            if (dot == 0)
                return false;
            double n = (-D1Y * (Ax - Cx) + D1X * (Ay - Cy)) / dot;
            double n1 = (D2X * (Ay - Cy) - D2Y * (Ax - Cx)) / dot;
            // Both parameters must lie in 0..1 so that the crossing is on both segments; endpoints
            // count, so touching at a vertex is a hit.
            if ((n >= 0.0 && n <= 1.0) && (n1 >= 0.0 && n1 <= 1.0))
            {
                intersection.X = Ax + n1 * D1X;
                intersection.Y = Ay + n1 * D1Y;
                return true;
            }
            return false;
        }

        public List<EdgeIntersectionPoint> cleanEdgesOfIntersections(List<EdgeIntersectionPoint> intersections, Point lineStart,
            Point lineEnd, List<Point> polygon)
        {
            if (intersections.Count < 2)
                return null;
            if (PolygonMath.PointInPolygon(polygon, lineStart))
            {
                intersections.RemoveAt(0);
                if (intersections.Count < 2)
                    return null;
            }
            if (PolygonMath.PointInPolygon(polygon, lineEnd))
            {
                intersections.RemoveAt(intersections.Count - 1);
                if (intersections.Count < 2)
                    return null;
            }
            // if there are an odd number of edges cut, bad geometry, line cuts at or among vertices
            if ((intersections.Count & 1) > 0)
                return null;
            return intersections;
        }
        public List<EdgeIntersectionPoint> CalcIntersections(RegionPolygon polygon, Point lineStart,
            Point lineEnd)
        {
            List<EdgeIntersectionPoint> subResults = new List<EdgeIntersectionPoint>();
            for (int i = 0; i < polygon.Count; i++)
            {
                int v0 = polygon[i];
                Point pt0 = Vertices[v0];
                int v1;
                if (i < polygon.Count - 1)
                {
                    v1 = polygon[i + 1];
                }
                else
                {
                    v1 = polygon[0];
                }
                Point pt1 = Vertices[v1];
                Point intersection;
                if (CalcIntersection(pt0, pt1, lineStart, lineEnd, out intersection))
                {
                    EdgeIntersectionPoint pt = new EdgeIntersectionPoint(i, intersection)
                    {
                        EdgeStart = v0,
                        EdgeEnd = v1
                    };
                    subResults.Add(pt);
                }
            }
            if (subResults.Count > 1)
            {
                // must sort because they are returned in arbitrary order
                subResults.Sort();
            }
            return subResults;
        }

        public List<EdgeIntersectionPoint> CalcIntersections(List<Point> points, Point lineStart,
            Point lineEnd)
        {
            List<EdgeIntersectionPoint> subResults = new List<EdgeIntersectionPoint>();
            for (int i = 0; i < points.Count; i++)
            {
                int v0 = i;
                int v1 = i < points.Count - 1 ? i + 1 : 0;
                Point pt0 = points[v0];
                Point pt1 = points[v1];
                Point intersection;
                if (CalcIntersection(pt0, pt1, lineStart, lineEnd, out intersection))
                {
                    subResults.Add(new EdgeIntersectionPoint(i, intersection)
                    {
                        EdgeStart = v0,
                        EdgeEnd = v1
                    });
                }
            }
            if (subResults.Count > 1)
            {
                // must sort because they are returned in arbitrary order
                subResults.Sort();
            }
            return subResults;
        }

        protected EdgeIntersectionPoint GetIntersection(List<EdgeIntersectionPoint> intersections, int edge, out EdgeIntersectionPoint intersectionPair)
        {
            intersectionPair = null;
            for (int i = 0; i < intersections.Count; i++)
            {
                EdgeIntersectionPoint intersection = intersections[i];
                if (intersection.Edge == edge)
                {
                    // Odd positions pair with the previous entry and even ones with the next, so
                    // an even-length sorted list is expected.
                    if ((i & 1) > 0)
                    {
                        intersectionPair = intersections[i - 1];
                    }
                    else
                    {
                        intersectionPair = intersections[i + 1];
                    }
                    return intersection;
                }
            }
            return null;
        }

        public virtual bool CutPolygons(Point lineStart,
            Point lineEnd, bool simplify)
        {
            List<RegionPolygon> newPolygons = new List<RegionPolygon>();
            List<RegionPolygon> unmodifiedPolygons = new List<RegionPolygon>();
            bool bResult = false;
            List<EdgeIntersectionPoint> allIntersections = new List<EdgeIntersectionPoint>();
            foreach (RegionPolygon polygon in Polygons)
            {
                List<RegionPolygon> results = CutPolygon(polygon, lineStart, lineEnd, simplify, allIntersections);
                if (results != null)
                {
                    newPolygons.AddRange(results);
                    bResult = true;
                }
                else
                {
                    unmodifiedPolygons.Add(polygon);
                    newPolygons.Add(polygon);
                }
            }
            if (bResult)
            {
                // The new intersection vertices are also inserted into every polygon, cut or not,
                // that has the split edge, so neighbours sharing that edge keep matching vertices
                // and no T-junction is left.
                SyncVertexInsertions(allIntersections, newPolygons);
                // Clear before re-adding, because the cut pieces and the unchanged polygons
                // together replace the whole list in their new order.
                Polygons.Clear(); // must clear before adding or it will be added only if it did not already exist
                foreach (RegionPolygon polygon in newPolygons)
                {
                    Polygons.Add(polygon);
                }
                if (simplify)
                {
                    OptimizeVertices();
                }
                return true;
            }
            return false;
        }
        public List<RegionPolygon> CutPolygon(RegionPolygon polygon, Point lineStart,
            Point lineEnd, bool simplify, List<EdgeIntersectionPoint> allIntersections = null)
        {
            RemoveDummyPoints(polygon);
            // The line is normalized so it runs from lower X to higher X, or lower Y for a
            // vertical line, so the start and end used to trim intersections are the same
            // whichever way the user drew it.
            if (lineStart.X > lineEnd.X || (lineStart.X == lineEnd.X && lineStart.Y > lineEnd.Y))
            {
                Point tempHold = lineStart;
                lineStart = lineEnd;
                lineEnd = tempHold;
            }
            List<EdgeIntersectionPoint> intersections = CalcIntersections(polygon, lineStart, lineEnd);
            // After the intersections are sorted, an endpoint that lies inside the polygon removes
            // the first or last crossing, and an odd remaining count rejects the cut; null means
            // this polygon is left uncut.
            intersections = cleanEdgesOfIntersections(intersections, lineStart, lineEnd, polygon.GetPointsList(Vertices));
            if (intersections == null)
                return null;
            // add the intersections as new vertices
            foreach (EdgeIntersectionPoint intersection in intersections)
            {
                // Every accepted intersection becomes a new vertex at the end of Vertices, and its
                // index is recorded so that both sides of the cut and any neighbours share the
                // same vertex.
                int index = Vertices.Count;
                intersection.VertexIndex = index;
                Vertices.Add(intersection.Point);
            }
            if (allIntersections != null)
            {
                allIntersections.AddRange(intersections);
            }

            List<RegionPolygon> results = new List<RegionPolygon>();
            Dictionary<RegionPolygon, int> crossbacks = new Dictionary<RegionPolygon, int>();
            RegionPolygon newPolygon = new RegionPolygon();
            results.Add(newPolygon);
            for (int i = 0; i < polygon.Count; i++)
            {
                int v0 = polygon[i];
                int v1;
                if (i < polygon.Count - 1)
                {
                    v1 = polygon[i + 1];
                }
                else
                {
                    v1 = polygon[0];
                }
                newPolygon.Add(v0);
                EdgeIntersectionPoint pair;
                // Intersections are paired in order as 0 with 1, 2 with 3, and so on; each pair is
                // one chord across the polygon, and pair gives the far end of the chord.
                EdgeIntersectionPoint intersection = GetIntersection(intersections, i, out pair);
                if (intersection != null)
                {
                    newPolygon.Add(intersection.VertexIndex);

                    // Remove and then set the entry, so each piece remembers only the latest chord
                    // end it is waiting to cross back to.
                    crossbacks.Remove(newPolygon);
                    crossbacks[newPolygon] = pair.VertexIndex;

                    // If some earlier piece is waiting for this intersection as its crossback, the
                    // walk resumes that piece, which closes it along the chord; otherwise a new
                    // piece is started.
                    RegionPolygon crossbackPolygon = findPolygonByCrossback(crossbacks, intersection.VertexIndex);
                    if (crossbackPolygon != null)
                    {
                        newPolygon = crossbackPolygon;
                    }
                    else
                    {
                        // start a new region whether or not we have a crossback
                        newPolygon = new RegionPolygon();
                        results.Add(newPolygon);
                    }
                    newPolygon.Add(intersection.VertexIndex);
                }
            }
            foreach (RegionPolygon p in results)
            {
                RemoveDummyPoints(p);
            }
            return results;
        }

        private RegionPolygon findPolygonByCrossback(Dictionary<RegionPolygon, int> crossbacks, int crossback)
        {
            foreach (RegionPolygon polygon in crossbacks.Keys)
            {
                if (crossbacks[polygon] == crossback)
                {
                    return polygon;
                }
            }
            return null;
        }

        public static void SyncVertexInsertions(IEnumerable<EdgeIntersectionPoint> intersections, IEnumerable<RegionPolygon> uncutPolygons)
        {
            foreach (RegionPolygon polygon in uncutPolygons)
            {
                foreach (EdgeIntersectionPoint intersection in intersections)
                {
                    SyncVertexInsertion(intersection, polygon);
                }
            }
        }

        /// <summary>
        /// Inserts the intersection vertex into any edge matching EdgeStart and EdgeEnd in either
        /// direction, and rewrites the polygon only when at least one insertion took place.
        /// </summary>
        public static void SyncVertexInsertion(EdgeIntersectionPoint intersection, RegionPolygon polygon)
        {
            int v0, v1;
            RegionPolygon newPolygon = new RegionPolygon();
            for (int iVertex = 0; iVertex < polygon.Count; iVertex++)
            {
                v0 = polygon[iVertex];
                if (iVertex < polygon.Count - 1)
                {
                    v1 = polygon[iVertex + 1];
                }
                else
                {
                    v1 = polygon[0];
                }
                newPolygon.Add(v0);
                if (intersection.EdgeStart == v0 && intersection.EdgeEnd == v1)
                {
                    newPolygon.Add(intersection.VertexIndex);
                }
                else if (intersection.EdgeStart == v1 && intersection.EdgeEnd == v0)
                {
                    newPolygon.Add(intersection.VertexIndex);
                }
            }
            if (newPolygon.Count != polygon.Count)
            {
                polygon.Clear();
                foreach (int vertex in newPolygon)
                {
                    polygon.Add(vertex);
                }
            }
        }

        public bool CouldOptimizeLastMovedVertex()
        {
            int vertex1 = LastMovedVertex;
            if (vertex1 < 0 || vertex1 >= VertexCount)
            {
                return false;
            }

            Point pt1 = Vertices[vertex1];
            for (int i = 0; i < VertexCount; i++)
            {
                if (i != vertex1)
                {
                    Point pt2 = Vertices[i];
                    if (areEqual(pt1, pt2))
                        return true;
                }
            }
            return false;

        }

        public bool CouldOptimizeVertices()
        {
            for (int vertex1 = 0; vertex1 < Vertices.Count; vertex1++)
            {
                Point pt1 = Vertices[vertex1];
                for (int vertex2 = vertex1 + 1; vertex2 < Vertices.Count; vertex2++)
                {
                    Point pt2 = Vertices[vertex2];
                    if (areEqual(pt1, pt2))
                        return true;
                }
            }
            return Polygons.Any(p => p.CouldOptimize());
        }


        /// <summary>
        /// Consolidates redundant vertices within fixed distance where 
        /// each polygon has a unique set of vertices
        /// </summary>
        public bool OptimizeVertices(bool ignoreGeometryErrors = false)
        {
            GeometryValidityErrors initialValidity = IsGeometryValid();
            List<vertexSwap> swaps = new List<vertexSwap>();
            Dictionary<int, int> swapRegister = new Dictionary<int, int>();
            for (int iVertex1 = 0; iVertex1 < Vertices.Count; iVertex1++)
            {
                Point pt1 = Vertices[iVertex1];
                for (int iVertex2 = iVertex1 + 1; iVertex2 < Vertices.Count; iVertex2++)
                {
                    Point pt2 = Vertices[iVertex2];
                    if (areEqual(pt1, pt2))
                    {
                        // Chains resolve to the first index of the cluster: if 2 matches 0 and
                        // then 5 matches 2, vertex 5 is remapped to 0 through the register, so no
                        // polygon is left pointing at a vertex that is about to be deleted.
                        int indexToUse = swapRegister.TryGetValue(iVertex1, out int rootIndex) ? rootIndex : iVertex1;
                        // A vertex already registered keeps its first target; later matches reuse
                        // that target rather than adding a second entry.
                        if (swapRegister.ContainsKey(iVertex2))
                        {
                            indexToUse = swapRegister[iVertex2];
                        }
                        else
                        {
                            swapRegister.Add(iVertex2, indexToUse);
                        }
                        // swapVertex is a lazy iterator, so its replacements only happen because
                        // AddRange enumerates it right here; without enumeration no polygon would
                        // be changed and swaps would stay empty.
                        swaps.AddRange(swapVertex(iVertex2, indexToUse));
                    }
                }
            }
            // No pair of vertices lies within the identity distance, so polygons and vertices stay
            // untouched and false is returned.
            if (swapRegister.Count == 0)
            {
                return false;
            }
            Dictionary<RegionPolygon, RegionPolygon> savePolygons = new Dictionary<RegionPolygon, RegionPolygon>();
            List<(RegionPolygon, RegionPolygon)> removedPolygons = new List<(RegionPolygon, RegionPolygon)>();
            List<RegionPolygon> originalPolygons = new List<RegionPolygon>(Polygons);
            foreach (RegionPolygon polygon in Polygons)
            {
                // The clone taken before Optimize lets the whole step be undone if the result
                // turns out less valid than the starting geometry.
                RegionPolygon savePoly = polygon.Clone();
                savePolygons[polygon] = savePoly;
                if (polygon.Optimize())
                {
                    removedPolygons.Add((polygon, savePoly));
                }
            }
            foreach ((RegionPolygon poly, RegionPolygon _) in removedPolygons)
            {
                Polygons.Remove(poly);
            }
            // note: we are not testing against areas being either signed one direction or unsigned
            if (!ignoreGeometryErrors && initialValidity == 0 && IsGeometryValid() != 0)
            {
                // we created something worse than it was, ignore the result...
                foreach (KeyValuePair<RegionPolygon, RegionPolygon> kvp in savePolygons)
                {
                    kvp.Key.ReplaceVertices(kvp.Value);
                }
                foreach ((RegionPolygon removedPoly, RegionPolygon savePoly) in removedPolygons)
                {
                    Polygons.Insert(originalPolygons.IndexOf(removedPoly), savePoly);
                }
                // Swaps are undone in reverse so each polygon slot gets back the index it held
                // before the first replacement.
                swaps.Reverse();
                foreach (vertexSwap swap in swaps)
                {
                    // The undo addresses polygons by position, so it relies on Polygons having the
                    // same order as when the swaps were recorded, after the removed polygons are
                    // added back.
                    Polygons[swap.partIndex][swap.vertexIndex] = swap.oldIndex;
                }
                return false;
            }

            // remove redundant vertices
            double threshold = 0.001;
            for (int i = 0; i < Polygons.Count; i++)
            {
                RemoveDummyPoints(Polygons[i]);
                CleanPolygon(i, threshold);
            }

            // delete unused vertices
            HashSet<int> deletedVertices = new HashSet<int>();
            for (int iVertex = 0; iVertex < VertexCount; iVertex++)
            {
                deletedVertices.Add(iVertex);
            }
            foreach (RegionPolygon polygon in Polygons)
            {
                foreach (int vertex in polygon)
                {
                    deletedVertices.Remove(vertex);
                }
            }
            // Swapped-out vertices are deleted even if some polygon still references them, because
            // every reference was redirected to the surviving index.
            deletedVertices.UnionWith(swapRegister.Keys);
            // sort the vertices to delete so each index can be shifted
            // by the number of vertices already deleted before it
            List<int> reverseDeletedVertices = new List<int>(deletedVertices);
            reverseDeletedVertices.Sort();
            int offset = 0;
            // Each deletion shifts later indices down by one, so index minus the number already
            // deleted gives the current position; for example deleting 3 and 7 removes 3, then 6.
            for (int i = 0; i < reverseDeletedVertices.Count; i++)
            {
                int index = reverseDeletedVertices[i] - offset;
                // noChecks is true because the topology checks in DeleteVertex would refuse
                // vertices still shared by polygons with three or fewer points.
                DeleteVertex(index, true);
                offset++;
            }
            // LastMovedVertex follows a merged vertex to its survivor; the survivor's index is the
            // one from before the deletions and is not shifted afterwards.
            if (swapRegister.TryGetValue(LastMovedVertex, out int newIndex))
            {
                LastMovedVertex = newIndex;
            }
            else
            if (deletedVertices.Contains(LastMovedVertex))
            {
                // If the last moved vertex was deleted without a survivor it falls back to 0,
                // which CouldOptimizeLastMovedVertex treats as valid whenever any vertex exists.
                LastMovedVertex = 0;
            }
            return true;
        }

        private class vertexSwap
        {
            public readonly int partIndex;
            public readonly int vertexIndex;
            public readonly int oldIndex;
            public readonly int newIndex;
            public vertexSwap(int partIndex, int vertexIndex, int oldIndex, int newIndex)
            {
                this.partIndex = partIndex;
                this.vertexIndex = vertexIndex;
                this.oldIndex = oldIndex;
                this.newIndex = newIndex;
            }
        }
        private IEnumerable<vertexSwap> swapVertex(int oldVertex, int newVertex)
        {
            for (int iPoly = 0; iPoly < Polygons.Count; iPoly++)
            {
                var polygon = Polygons[iPoly];
                for (int i = 0; i < polygon.Count; i++)
                {
                    if (polygon[i] == oldVertex)
                    {
                        polygon[i] = newVertex;
                        yield return new vertexSwap(iPoly, i, oldVertex, newVertex);
                    }
                }
            }
        }

        /// <summary>
        /// Squared distance, so two vertices count as one when they lie within 0.25 units of each
        /// other, sqrt(0.0625).
        /// </summary>
        public const double VERTEX_IDENTITY_DISTANCE2 = 0.0625;
        private bool areEqual(Point point1, Point point2)
        {
            return areEqual(point1, point2, VERTEX_IDENTITY_DISTANCE2);
        }

        private bool areEqual(Point point1, Point point2, double identityDistance2)
        {
            double dx = point1.X - point2.X;
            double dy = point1.Y - point2.Y;
            if ((dx * dx + dy * dy) <= identityDistance2)
                return true;
            return false;
        }

        protected void RemoveDummyPoints(RegionPolygon polygon)
        {
            int count = polygon.Count;
            int v0, v1;
            // Adjacent repeats are removed one at a time, and i is not held back, so a run of
            // three of the same index may leave a repeat behind.
            for (int i = 0; i < count - 1; i++)
            {
                v0 = polygon[i];
                v1 = polygon[i + 1];
                if (v0 == v1)
                {
                    polygon.RemoveAt(i);
                    count--;
                }
            }
            if (count > 1)
            {
                // The polygon is closed implicitly, so a last vertex equal to the first is a
                // zero-length closing edge and is dropped.
                if (polygon[0] == polygon[count - 1])
                {
                    polygon.RemoveAt(count - 1);
                }
            }
        }

        private void removeDummyEdges(RegionPolygon polygon)
        {
            if (polygon.Count <= 3)
                return;

            int v0 = -1;
            int v1 = -1;
            int vNext;
            int duplIndex;
            do
            {
                duplIndex = -1;
                for (int i = 0; i < polygon.Count; i++)
                {
                    v0 = (i == 0) ? polygon[polygon.Count - 1] : polygon[i - 1];
                    v1 = polygon[i];
                    vNext = (i == polygon.Count - 1) ? polygon[0] : polygon[i + 1];
                    // A vertex whose neighbours are the same vertex is the tip of a spike going
                    // out and back, so the tip and the following vertex are removed together.
                    if (v0 == vNext)
                    {
                        duplIndex = i;
                        break;
                    }
                }
                if (duplIndex != -1)
                {
                    polygon.RemoveAt(duplIndex);
                    polygon.RemoveAt(duplIndex);

                    if (countVertexPolygonReferences(v1) == 0)
                    {
                        DeleteVertex(v1);
                        // Deleting v1 shifts higher indices down, so v0 is adjusted before it is
                        // checked and deleted.
                        if (v0 > v1)
                        {
                            v0--;
                        }
                    }
                    if (countVertexPolygonReferences(v0) == 0)
                    {
                        DeleteVertex(v0);
                    }
                }
            } while (duplIndex != -1);
        }

        /// <summary>
        /// This method is used to get the limits of all vertices of the geometry
        /// </summary>
        /// <param name="minX"></param>
        /// <param name="minY"></param>
        /// <param name="maxX"></param>
        /// <param name="maxY"></param>
        /// <returns>true if the geometry has vertices</returns>
        public bool GetExtent(out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = Double.MaxValue;
            minY = Double.MaxValue;
            // Double.MinValue is the most negative double, so any real coordinate replaces the
            // starting values.
            maxX = Double.MinValue;
            maxY = Double.MinValue;
            if (Vertices.Count == 0)
            {
                return false;
            }

            foreach (Point point in Vertices)
            {
                if (point.X > maxX)
                {
                    maxX = point.X;
                }
                if (point.X < minX)
                {
                    minX = point.X;
                }
                if (point.Y > maxY)
                {
                    maxY = point.Y;
                }
                if (point.Y < minY)
                {
                    minY = point.Y;
                }
            }

            return true;
        }

        /// <summary>
        /// Return true if a given point (X,Y) is inside a given
        /// polygon of this geometry.
        /// </summary>
        /// <param name="x">UTM X coordinate of point</param>
        /// <param name="y">UTM Y coordinate of point</param>
        /// <param name="polygon">the polygonal boundary</param>
        /// <returns></returns>
        public bool IsPointInPolygon(double x, double y, RegionPolygon polygon)
        {
            return PolygonMath.PointInPolygon(polygon.GetPoints(Vertices), new Point(x, y));

        }

        /// <summary>
        /// Return true if a given point (X,Y) is inside a given
        /// Polygon.
        /// </summary>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        /// <param name="polygon"></param>
        /// <returns></returns>
        public static bool IsPointInPolygon(double x, double y, List<Point> polygon)
        {
            return PolygonMath.PointInPolygon(polygon, new Point(x, y));
        }

        /// <summary>
        /// Find the first polygon that contains the point
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public RegionPolygon FindPolygonByPoint(double x, double y)
        {
            foreach (RegionPolygon polygon in Polygons)
            {
                if (IsPointInPolygon(x, y, polygon))
                {
                    return polygon;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true if all vertices of polygon are contained within containerPolygon
        /// </summary>
        /// <param name="polygon"></param>
        /// <param name="containerPolygon">the container polygon</param>
        /// <returns>true if all vertices of polygon are entirely within containerPolygon</returns>
        public bool IsPolygonInPolygon(RegionPolygon polygon, RegionPolygon containerPolygon)
        {
            Point[] containerPts = containerPolygon.GetPoints(Vertices);
            bool result = true;
            // check all points are within the container
            for (int iVertex = 0; iVertex < polygon.Count; iVertex++)
            {
                int vertex = polygon[iVertex];
                Point pt = Vertices[vertex];
                // Every vertex is tested, without stopping early, and all of them must be inside
                // the container for the result to be true.
                result = (PolygonMath.PointInPolygon(containerPts, pt) && result);
            }
            return result;
        }
        /// <summary>
        /// Returns true if the polygon is contained within any of the other container polygons
        /// </summary>
        /// <param name="polygon"></param>
        /// <param name="containerPolygons">list of possibly containing polygons</param>
        /// <returns></returns>
        public bool IsPolygonInPolygons(RegionPolygon polygon, IEnumerable<RegionPolygon> containerPolygons)
        {
            foreach (RegionPolygon container in containerPolygons)
            {
                if (container != polygon && IsPolygonInPolygon(polygon, container))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Return true if any edge of one polygon crosses any of the edges of the second polygon,
        /// or if both polygons use the same set of vertices
        /// </summary>
        /// <param name="polygon"></param>
        /// <param name="polygon2"></param>
        /// <returns></returns>
        public bool IsPolygonCrossingPolygon(RegionPolygon polygon, RegionPolygon polygon2)
        {
            // for now just check if they cross at all
            for (int i = 0; i < polygon.Count; i++)
            {
                int v1_start = polygon[i];
                int v1_end = i < polygon.Count - 1 ? polygon[i + 1] : polygon[0];
                Point polygon1v1_start = Vertices[v1_start];
                Point polygon1v1_end = Vertices[v1_end];

                for (int j = 0; j < polygon2.Count; j++)
                {
                    int v2_start = polygon2[j];
                    int v2_end = j < polygon2.Count - 1 ? polygon2[j + 1] : polygon2[0];
                    Point polygon2v2_start = Vertices[v2_start];
                    Point polygon2v2_end = Vertices[v2_end];

                    // Edges sharing a vertex index or exact coordinates are skipped, so polygons
                    // that only touch at common vertices do not count as crossing.
                    if (!(v1_start == v2_start || v1_start == v2_end || v1_end == v2_start || v1_end == v2_end ||
                        polygon1v1_start == polygon2v2_start || polygon1v1_start == polygon2v2_end || 
                        polygon1v1_end == polygon2v2_start || polygon1v1_end == polygon2v2_end) && 
                        CalcIntersection(polygon1v1_start, polygon1v1_end, polygon2v2_start, polygon2v2_end,
                        out Point intersect))
                    {
                        return true;
                    }
                }
            }
            // The sorted distinct index sets are compared, so two polygons built on the same
            // vertices count as overlapping even when their order differs.
            int[] p1 = new HashSet<int>(polygon).ToArray();
            int[] p2 = new HashSet<int>(polygon2).ToArray();
            Array.Sort(p1);
            Array.Sort(p2);
            if (p1.SequenceEqual(p2))
                return true;
            return false;
        }

        public bool IsPolygonCrossingItself(RegionPolygon polygon)
        {
            // for now just check if they cross at all
            for (int i = 0; i < polygon.Count; i++)
            {
                int v1_start = polygon[i];
                int v1_end = i < polygon.Count - 1 ? polygon[i + 1] : polygon[0];
                Point polygon1v1_start = Vertices[v1_start];
                Point polygon1v1_end = Vertices[v1_end];

                for (int j = i + 1; j < polygon.Count; j++)
                {
                    int v2_start = polygon[j];
                    int v2_end = j < polygon.Count - 1 ? polygon[j + 1] : polygon[0];
                    Point polygon2v2_start = Vertices[v2_start];
                    Point polygon2v2_end = Vertices[v2_end];

                    if (v1_start != v2_start && v1_start != v2_end && v1_end != v2_start && v1_end != v2_end &&
                        polygon1v1_start != polygon2v2_start && polygon1v1_start != polygon2v2_end && 
                        polygon1v1_end != polygon2v2_start && polygon1v1_end != polygon2v2_end &&
                        CalcIntersection(polygon1v1_start, polygon1v1_end, polygon2v2_start, polygon2v2_end,
                        out Point intersect))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static bool IsPolygonCrossingItself(List<Point> polygon)
        {
            // for now just check if they cross at all
            for (int i = 0; i < polygon.Count; i++)
            {
                int v1_start = i;
                int v1_end = i < polygon.Count - 1 ? i + 1 : 0;
                Point polygon1v1_start = polygon[v1_start];
                Point polygon1v1_end = polygon[v1_end];

                for (int j = i + 1; j < polygon.Count; j++)
                {
                    int v2_start = j;
                    int v2_end = j < polygon.Count - 1 ? j + 1 : 0;
                    Point polygon2v2_start = polygon[v2_start];
                    Point polygon2v2_end = polygon[v2_end];

                    if (v1_start != v2_start && v1_start != v2_end && v1_end != v2_start && v1_end != v2_end &&
                        polygon1v1_start != polygon2v2_start && polygon1v1_start != polygon2v2_end &&
                        polygon1v1_end != polygon2v2_start && polygon1v1_end != polygon2v2_end &&
                        CalcIntersection(polygon1v1_start, polygon1v1_end, polygon2v2_start, polygon2v2_end,
                        out Point intersect))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool IsPolygonClockwise(RegionPolygon polygon)
        {
            return PolygonMath.WindingIsClockwise(new List<Point>(polygon.GetPoints(Vertices)));
        }

        public static bool IsPolygonClockwise(List<Point> polygon)
        {
            return PolygonMath.WindingIsClockwise(polygon);
        }

        public bool PolygonContainsInvalidPoints(RegionPolygon polygon)
        {
            return PolygonMath.PolygonContainsInvalidPoints(new List<Point>(polygon.GetPoints(Vertices)));
        }

        public static bool PolygonContainsInvalidPoints(List<Point> polygon)
        { 
            return PolygonMath.PolygonContainsInvalidPoints(polygon);
        }

        public virtual GeometryValidityErrors IsGeometryValid()
        {
            // Missing collections are reported as valid, not as an error.
            if (Vertices == null || Polygons == null)
                return GeometryValidityErrors.None;
            int iPolygonCount = Polygons.Count;
            RegionPolygon poly1;
            // The first problem found is returned; its order of checks ranks empty, intersecting,
            // self-crossing, nested, counter-clockwise and invalid-point errors in that sequence.
            for (int iPoly1 = 0; iPoly1 < iPolygonCount; iPoly1++)
            {
                poly1 = Polygons[iPoly1];
                if (poly1.Count == 0)
                    return GeometryValidityErrors.EmptyPolygon;
                for (int iPoly2 = iPoly1 + 1; iPoly2 < iPolygonCount; iPoly2++)
                {
                    if (IsPolygonCrossingPolygon(poly1, Polygons[iPoly2]))
                        return GeometryValidityErrors.Overlap;
                }
                if (IsPolygonCrossingItself(poly1))
                {
                    return (GeometryValidityErrors.SelfIntersection);
                }
                else if (IsPolygonInPolygons(poly1, Polygons))
                {
                    return (GeometryValidityErrors.InternalRing);
                }
                else if (!IsPolygonClockwise(poly1))
                {
                    return (GeometryValidityErrors.Winding);
                }
                else if (PolygonContainsInvalidPoints(poly1))
                {
                    return (GeometryValidityErrors.InvalidPoints);
                }
                
            }
            return GeometryValidityErrors.None;
        }

        public static bool IsColinear(Point point, Point prevPoint, Point nextPoint, double threshold)
        {
            if (PolyLineUtils.PerpendicularDistanceSquared(prevPoint, nextPoint, point) <= threshold * threshold)
                return true;
            return false;
        }

        /// <summary>
        /// Removes unnecessary vertices (when vertices are fully colinear)
        /// </summary>
        /// <param name="threshold"></param>
        /// <returns></returns>
        public virtual bool Clean(double threshold)
        {
            bool geometryChanged = false;
            for (int polygonIndex = 0; polygonIndex < Polygons.Count; polygonIndex++)
            {
                RegionPolygon polygon = Polygons[polygonIndex];
                RemoveDummyPoints(polygon);
                if (CleanPolygon(polygonIndex, threshold))
                {
                    geometryChanged = true;
                }
            }
            // OptimizeVertices runs after cleaning so that near-duplicate vertices left behind are
            // merged as well.
            geometryChanged |= OptimizeVertices();
            if (geometryChanged)
            {
                OnPropertyChanged("Geometry");
                return true;
            }
            return false;
        }

        protected virtual bool CleanPolygon(int polygonIndex, double threshold)
        {
            bool bResult = false;
            while (true)
            {
                // After each deletion the polygon is fetched again and the scan starts over, since
                // DeleteVertex renumbers indices and may shrink the polygon.
                RegionPolygon polygon = Polygons[polygonIndex];
                if (polygon.Count <= 3)
                {
                    return bResult;
                }
                bool deleted = false;
                for (int i = 0; i < polygon.Count; i++)
                {
                    int prevIndex = (i > 0) ? i - 1 : polygon.Count - 1;
                    int thisIndex = i;
                    int nextIndex = (i < polygon.Count - 1) ? i + 1 : 0;
                    Point prevP = Vertices[polygon[prevIndex]];
                    Point thisP = Vertices[polygon[thisIndex]];
                    Point nextP = Vertices[polygon[nextIndex]];
                    if (IsColinear(thisP, prevP, nextP, threshold))
                    {
                        // DeleteVertex refuses vertices whose edges are not matched in
                        // neighbouring polygons, so collinear vertices on shared borders can stay.
                        if (DeleteVertex(polygon[thisIndex]))
                        {
                            bResult = true;
                            deleted = true;
                            break;
                        }
                    }
                }
                if (deleted)
                    continue;
                break;
            }
            return bResult;
        }

        public List<Point> GetRegionPolygonPoints(RegionPolygon polygon)
        {
            return polygon.GetPointsList(Vertices);
        }

        /// <summary>
        /// Get the smallest rectangle that contains all the given vertices.
        /// </summary>
        /// <param name="vertices">a list of geometry vertices defining a closed polygon</param>
        /// <returns></returns>
        public static Rect GetExtent(List<Point> vertices)
        {
            if (vertices == null || vertices.Count == 0)
            {
                return Rect.Empty;
            }
            // Starting from the first point lets else-if be used, since a point can no longer be
            // both the new max and the new min.
            double x1 = vertices[0].X, x2 = x1;
            double y1 = vertices[0].Y, y2 = y1;
            foreach (Point point in vertices)
            {   
                if (point.X > x2)
                {
                    x2 = point.X;
                }
                else if (point.X < x1)
                {
                    x1 = point.X;
                }
                if (point.Y > y2)
                {
                    y2 = point.Y;
                }
                else if (point.Y < y1)
                {
                    y1 = point.Y;
                }
            }
            return new Rect(x1, y1, x2 - x1, y2 - y1);
        }
    }
        #endregion
}
