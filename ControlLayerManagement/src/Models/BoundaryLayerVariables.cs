using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;
using CommonLib.Models;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using GeoImageLib.DataSources;
using MapLib;
using netDxf.Entities;
using Shapes2DHelper;
using SharpKml.Base;
using SharpKml.Dom;
using VectorStructures.Boundaries;
using VectorStructures.Helpers;
using Point = System.Windows.Point;
using Polygon = SharpKml.Dom.Polygon;
using Style = SharpKml.Dom.Style;
using Vector = SharpKml.Base.Vector;
using LinearRing = SharpKml.Dom.LinearRing;


namespace ControlLayerManagement.Models
{
    /// <summary>
    /// BoundaryLayers container, which can contain multiple boundaries
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "BoundaryLayers")]
    [DataContract(Name = "BoundaryLayers")]
    public class BoundaryLayerVariables : GeometryLayerVariables, IExportToKml, IExportAsLinework, IExportToShapefile, IExportToCsv
        , IImportKml, IImportShapefile, IImportMultiplaneBoundary, IImportDxf
    {
        #region Fields

        /// <summary>
        /// Constant prefix that our boundary mapper IDs start with
        /// </summary>
        public static readonly string MAPPER_ID_PREFIX = "boundary";

        /// <summary>
        /// The boundary geometry
        /// </summary>
        private MultiBoundary _multiBoundary;

        /// <summary>
        /// the unique Mapper ID of this object, constructed from the database ID
        /// </summary>
        private string _mapperId;

        /// <summary>
        /// Link a single regionPolygon back to the polygon geometry so we can manipulate it for vertex and edge editing
        /// </summary>
        private class GeometryLink
        {
            public int VertexIndex;
            public bool IsInnerRing;
            public List<Point> Polygon;
            public SingleBoundary SingleBoundary;
            public List<SingleBoundary> ParentBoundaryCollection;

            public GeometryLink(List<SingleBoundary> parentBoundaryCollection, SingleBoundary singleBoundary, List<Point> polygon, int vertexIndex, bool isInnerRing)
            {
                ParentBoundaryCollection = parentBoundaryCollection;
                SingleBoundary = singleBoundary;
                Polygon = polygon;
                VertexIndex = vertexIndex;
                IsInnerRing = isInnerRing;
            }
        }

        /// <summary>
        /// pass back the boundary polygon that a vertex of our geometry belongs to
        /// </summary>
        private readonly Dictionary<int, GeometryLink> _vertexBoundaryLinks = new Dictionary<int, GeometryLink>();

        /// <summary>
        /// fixed set of vertices
        /// </summary>
        private ObservableCollection<Point> _vertices = new ObservableCollection<Point>();

        /// <summary>
        /// fixed seto of polygons made up of vertices
        /// </summary>
        private ObservableCollection<RegionPolygon> _polygons = new ObservableCollection<RegionPolygon>();

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for serialization
        /// </summary>
        public BoundaryLayerVariables()
        {
        }

        public BoundaryLayerVariables(bool isActive, double opacity, MultiBoundary boundary)
        {
            IsActive = isActive;
            Opacity = opacity;
            // The field is set directly here, so no thumbnail is built and no change is raised.
            // UpdateGeometry then builds the vertices.
            _multiBoundary = boundary;
            UpdateGeometry();
        }

        public BoundaryLayerVariables(ElevationLayerVariables elevations)
        {
            if (elevations == null)
            {
                throw new ArgumentNullException(nameof(elevations));
            }

            UtmZone = elevations.GridLayer.UtmZone;
            UtmNs = elevations.GridLayer.UtmNS;
            DisplayName = elevations.DisplayName;

            //create a boundary from the convex hull of the grid's non-null values
            List<Point> convexHull = elevations.GridLayer.Grid.GetGridNonNullConvexHull(elevations.GridLayer.Envelope, elevations.GridLayer.NullValue);
            if (convexHull != null)
            {
                MultiBoundary boundaries = new MultiBoundary
                {
                    UtmZone = UtmZone,
                    UtmNs = UtmNs,
                    Boundaries = new List<SingleBoundary>()
                };

                SingleBoundary boundary = new SingleBoundary
                {
                    Boundary = convexHull
                };
                boundaries.Boundaries.Add(boundary);

                // The property is used here, so the caches are reset and a thumbnail is built. If
                // the hull is null, MultiBoundary stays null.
                MultiBoundary = boundaries;
            }
        }

        #endregion

        public override int UtmZone
        {
            get { return base.UtmZone;}
            set
            {
                base.UtmZone = value;
                // This keeps the boundary's zone in step with the layer's zone when one exists.
                if (_multiBoundary != null) { _multiBoundary.UtmZone = value;}
            }
        }

        public override string UtmNs
        {
            get { return base.UtmNs;}
            set
            {
                base.UtmNs = value;
                if (_multiBoundary != null) { _multiBoundary.UtmNs = value;}
            }
        }

        /// <summary>
        /// Gets or sets the boundaries of the extents of this image
        /// </summary>
        public MultiBoundary MultiBoundary
        {
            get { return _multiBoundary; }
            set
            {
                _multiBoundary = value;
                // Nulling both caches makes the Vertices and Polygons getters rebuild them, and
                // the vertex links with them, from the new boundary on next access. Until then
                // _vertexBoundaryLinks still describes the old boundary.
                _vertices = null; // kill these so they're recreated for the geometry control
                _polygons = null;
                ClearThumbviewCache();
                Thumbview = CreateThumbview(Convert.ToInt32(ThumbviewDimensions.Width), Convert.ToInt32(ThumbviewDimensions.Height));
                OnPropertyChanged(nameof(MultiBoundary));
            }
        }

        /// <summary>
        /// the unique MapperID of this object, constructed from the database ID
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public override string MapperId
        {
            get
            {
                if (_mapperId == null)
                {
                    // The ID is built once from Id and cached, so later changes to Id do not alter
                    // it.
                    _mapperId = MAPPER_ID_PREFIX + Id;
                }
                return _mapperId;
            }
            set { _mapperId = value; }
        }


        /// <summary>
        /// Gets a set of vertices that make up the region
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public override ObservableCollection<Point> Vertices
        {
            get
            {
                if (_vertices == null) { generateVerticesPolygons(); }
                return _vertices;
            }
            // Assignments are ignored because these collections are always derived from
            // MultiBoundary.
            set {}
        }

        /// <summary>
        /// Gets a set of polygons that make up the boundary
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public override ObservableCollection<RegionPolygon> Polygons
        {
            get
            {
                if (_polygons == null) { generateVerticesPolygons(); }
                return _polygons;
            }
            set {}
        }

        /// <summary>
        /// total area of all polygons that make up this boundary
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public override double Area
        {
            get
            {
                if (MultiBoundary == null) { return 0; }
                return MultiBoundaryHelpers.AreaOfMultiBoundary(MultiBoundary);
            }
        }

        #region thumbview member

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            return createThumbview(_multiBoundary, width,height);
        }

        /// <summary>
        /// create a thumbnail from a multiBoundary
        /// </summary>
        /// <param name="boundary">the boundary to preview</param>
        /// <param name="width">preview output width</param>
        /// <param name="height">preview output height</param>
        /// <returns></returns>
        private BitmapSource createThumbview(MultiBoundary boundary, int width, int height)
        {
            var bitmap = GetCachedThumbview(width, height);
            if (bitmap != null) { return bitmap; }

            // A zero size returns null without caching.
            if (width == 0 || height == 0) { return null; }

            if (boundary?.ContainsValidBoundaries == true)
            {
                using (var rawData = new RawData(GeoImageLib.ShapeType.Polygon))
                {
                    foreach (var singleBoundary in boundary.Boundaries)
                    {
                        var polygons = new List<double[]>();
                        if (singleBoundary.Boundary != null && singleBoundary.Boundary.Count > 0)
                        {
                            polygons.Add(DataSourceHelpers.PointListToSerialArray(singleBoundary.Boundary));
                            if (singleBoundary.InnerRings != null && singleBoundary.InnerRings.Count > 0)
                            {
                                foreach (var ring in singleBoundary.InnerRings)
                                {
                                    polygons.Add(DataSourceHelpers.PointListToSerialArray(ring));
                                }
                            }
                        }
                        // A feature is still added for a boundary with no points, with an empty
                        // polygon list.
                        rawData.AddFeature(polygons, GeoImageLib.ShapeType.Polygon);
                    }

                    var converter = new GeoImageLib.Converter();
                    var result = converter.Convert(rawData, width, height);
                    if (result != null) { bitmap = result.ToBitmapSource(); }
                }
            }

            if (bitmap != null) { SetCacheThumbview(bitmap); }

            return bitmap;
        }

        #endregion

        /// <summary>
        /// Function makes sure that vertices and polygons are up to date with current boundary settings
        /// </summary>
        public void UpdateGeometry()
        {
            generateVerticesPolygons();
            OnPropertyChanged("Geometry");
        }

        /// <summary>
        /// generate a set of vertices and polygons so the map control can draw without needing to know about boundaries
        /// </summary>
        private void generateVerticesPolygons()
        {
            generateVerticesPolygons(true);
        }

        /// <summary>
        /// generate a set of vertices and polygons so the map control can draw without needing to know about boundaries
        /// </summary>
        /// <param name="includeInnerRings">if true, include inner rings, otherwise it will only include outer boundaries</param>
        private void generateVerticesPolygons(bool includeInnerRings)
        {
            _vertexBoundaryLinks.Clear();

            var vertices = new ObservableCollection<Point>();
            var polygons = new ObservableCollection<RegionPolygon>();
            int vertexIndex = 0;

            if (MultiBoundary != null && MultiBoundary.Boundaries != null)
            {
                var boundaries = MultiBoundary.Boundaries;
                foreach (var singleBoundary in boundaries)
                {
                    var points = singleBoundary.Boundary;
                    if (points != null) { addPolygon(boundaries, singleBoundary, points, false, ref vertexIndex, vertices, polygons); }

                    if (includeInnerRings)
                    {
                        var innerRings = singleBoundary.InnerRings;
                        if (innerRings != null)
                        {
                            foreach (var points2 in innerRings)
                            {
                                addPolygon(boundaries, singleBoundary, points2, true, ref vertexIndex, vertices, polygons);
                            }
                        }
                    }
                }
            }
            _vertices = vertices;
            _polygons = polygons;
        }

        /// <summary>
        /// convert a set of point coordinates to master vertices and polygon, and generate a link for editing events
        /// </summary>
        /// <param name="parentCollection"></param>
        /// <param name="singleBoundary"></param>
        /// <param name="points"></param>
        /// <param name="isInnerRing"></param>
        /// <param name="vertexIndex"></param>
        /// <param name="vertices"></param>
        /// <param name="polygons"></param>
        private void addPolygon(List<SingleBoundary> parentCollection, SingleBoundary singleBoundary, List<Point> points, bool isInnerRing, ref int vertexIndex, ObservableCollection<Point> vertices, ObservableCollection<RegionPolygon> polygons)
        {
            var polygon = new RegionPolygon();
            for (int i = 0; i < points.Count; ++i)
            {
                var p = points[i];
                var link = new GeometryLink(parentCollection, singleBoundary, points, i, isInnerRing);
                // Dictionary.Add throws on a duplicate key. Keys stay unique because the links are
                // cleared at the start of each rebuild and vertexIndex only ever increases across
                // all rings.
                _vertexBoundaryLinks.Add(vertexIndex, link);

                vertices.Add(p);
                polygon.Add(vertexIndex);
                vertexIndex++;
            }
            polygons.Add(polygon);
        }

        #region editing member
        /// <summary>
        /// Move vertex to new coordeinates
        /// </summary>
        /// <param name="vertex">index of the vertex to move</param>
        /// <param name="feature">Ignored</param>
        /// <param name="coordinates">the new coordinates for the vertex</param>
        /// <returns>true if success, false if not</returns>
        public override bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            // vertex vertexIndex doesn't get changed here
            if (!base.MoveVertex(vertex, feature, coordinates)) { return false; }

            GeometryLink link;
            if (_vertexBoundaryLinks.TryGetValue(vertex, out link))
            {
                // link.Polygon is the same list object as the ring inside the SingleBoundary, so
                // this write changes the stored boundary itself. VertexIndex is the position
                // within that ring, not the global vertex index.
                link.Polygon[link.VertexIndex] = coordinates;
            }
            OnPropertyChanged("Vertex");

            return true;
        }

        /// <summary>
        /// insert new vertex into polygon
        /// </summary>
        /// <param name="vertex1">start vertex of the edge</param>
        /// <param name="vertex2">end vertex of the edge</param>
        /// <param name="newPoint">the new vertex</param>
        /// <returns></returns>
        public override bool InsertVertex(int vertex1, int vertex2, Point newPoint)
        {
            // insert vertex in the geometry that the control uses
            RegionPolygon polygon;
            if (!base.InsertVertex(vertex1, vertex2, newPoint, out polygon)) { return false; }

            // update the boundary point collection
            GeometryLink link;
            if (_vertexBoundaryLinks.TryGetValue(vertex1, out link))
            {
                // setPolygonPoints reads Vertices, which the base call has already updated with
                // the new point. The whole ring is copied back in the control's order.
                setPolygonPoints(polygon, link.Polygon);
            }
            // Every index after the insert has shifted, so the links are rebuilt from the updated
            // boundary rather than patched.
            generateVerticesPolygons(); // could do a manual line insert, but this is simpler for now
            OnPropertyChanged("Geometry");

            return true;
        }

        /// <summary>
        /// add a vertex to the closed set of points
        /// </summary>
        /// <param name="coordinates">the x,y coordinates of the new point</param>
        /// <param name="segment">the polygon index of the vertex</param>
        public override bool AddVertex(Point coordinates, int segment)
        {
            // Var model is decoupled geometry control so AddPoint won't work
            return false;
        }

        public override bool DeleteVertex(int vertex)
        {
            // get collection before base is called as base will destroy reference to it
            GeometryLink link;
            // The link must be read before the base call, because the base call changes the vertex
            // numbering.
            _vertexBoundaryLinks.TryGetValue(vertex, out link);

            if (!base.DeleteVertex(vertex)) { return false; }

            if (link != null)
            {
                // This removes by position within the ring, so the ring loses exactly the point
                // that the control deleted.
                link.Polygon.RemoveAt(link.VertexIndex);
            }

            generateVerticesPolygons(); // could do a manual point remove, but this is simpler for now
            OnPropertyChanged("Geometry");

            return true;
        }

        public override bool DeleteEdge(int vertex1, int vertex2)
        {
            // get collection before base is called as base will destroy reference to it
            GeometryLink link;
            _vertexBoundaryLinks.TryGetValue(vertex1, out link);

            RegionPolygon p;
            if (!base.DeleteEdge(vertex1, vertex2, out p))
            {
                return false;
            }

            if (link != null)
            {
                if (p != null)
                {
                    setPolygonPoints(p, link.Polygon);
                }
                else
                {
                    // the base class will actually mess up when we remove the last edge by returning without removing ParentBoundary
                    if(link.IsInnerRing) { link.SingleBoundary.InnerRings.Remove(link.Polygon); }
                    else { link.ParentBoundaryCollection.Remove(link.SingleBoundary); }
                }
            }

            generateVerticesPolygons(); // could do a manual point remove, but this is simpler for now
            OnPropertyChanged("Geometry");

            return true;
        }

        /// <summary>
        /// Points for the regionPolygon are just vertex indexes. This function converts a regionPolygon to a set of 
        /// point coordinates that conform to the existing boundaryPolygon
        /// </summary>
        /// <param name="geometryPolygon">regionPolygon that represents a boundary points in master vertices</param>
        /// <param name="boundaryPolygon">boundary points in the boundary coordinate system</param>
        private void setPolygonPoints(RegionPolygon geometryPolygon, List<Point> boundaryPolygon)
        {
            boundaryPolygon.Clear();
            foreach (int vertexIndex in geometryPolygon)
            {
                Point p = Vertices[vertexIndex];
                boundaryPolygon.Add(p);
            }
        }

        /// <summary>
        /// check to see if geometry is currently valid, this runs every time a new point is placed
        /// so keep it optimized
        /// </summary>
        /// <returns>true for valid, false otherwise</returns>
        public override GeometryValidityErrors IsGeometryValid()
        {
            // The getters rebuild on demand, so in practice they are not null here.
            if (Vertices == null || Polygons == null) { return GeometryValidityErrors.None; }

            // check if there are lines crossing inside polygons and cross polygon lines
            int polygonCount = Polygons.Count;
            for (int polygonIndex = 0; polygonIndex < polygonCount; polygonIndex++)
            {
                var currentPolygon = Polygons[polygonIndex];
                for (int polyCompare = polygonIndex + 1; polyCompare < polygonCount; polyCompare++)
                {
                    if (IsPolygonCrossingPolygon(currentPolygon, Polygons[polyCompare]))
                    {
                        return GeometryValidityErrors.Overlap;
                    }
                }

                if (IsPolygonCrossingItself(currentPolygon)) { return GeometryValidityErrors.SelfIntersection; }
                if (currentPolygon.Count == 0) { return GeometryValidityErrors.InvalidPoints; }

                int firstVertex = currentPolygon[0];
                // The indexer throws if there is no link. Links are built in the same pass as
                // Polygons, so every first vertex has one as long as both come from the same
                // rebuild.
                if (!_vertexBoundaryLinks[firstVertex].IsInnerRing)
                {
                    // Only outer rings are checked for nesting, winding and point validity. Inner
                    // rings are checked only for crossings.
                    if (IsPolygonInPolygons(currentPolygon, Polygons))
                    {
                        return GeometryValidityErrors.InternalRing;
                    }
                    if (!IsPolygonClockwise(currentPolygon))
                    {
                        return GeometryValidityErrors.Winding;
                    }
                    if (PolygonContainsInvalidPoints(currentPolygon))
                    {
                        return GeometryValidityErrors.InvalidPoints;
                    }
                }
            }

            return GeometryValidityErrors.None;
        }

        /// <summary>
        /// experimental. this command cuts the boundary into several pieces using a line. it works, but the geometry 
        /// and database would need to be updated separately, since this geometry handler doesn't deal in
        /// JSON databases, or file optimization.
        ///
        /// currently this is unusable for multi-point geometries
        ///
        /// keep in mind that splits are done on edges. so you'll lose the vertex where you start the line, and end the line
        /// they will become straight line segments.
        /// 
        /// if you plan on using this, we'll should probably add an insert command to split polygons in the middle of the edge 
        /// polygon too, if you don't want them to become straight lines.
        /// </summary>
        /// <param name="lineStart">start coordinates of the line to cut the geometry with</param>
        /// <param name="lineEnd">end coordinates of the line to cut the geometry with</param>
        /// <param name="simplify"></param>
        /// <returns></returns>
        public override bool CutPolygons(Point lineStart, Point lineEnd, bool simplify)
        {
            if (MultiBoundary == null || MultiBoundary.Boundaries == null) { return false; }

            bool pointsModified = false;
            var newBoundaries = new List<SingleBoundary>();
            foreach (var singleBoundary in MultiBoundary.Boundaries)
            {
                var segments = cutPolygon(singleBoundary, lineStart, lineEnd);
                if (segments != null)
                {
                    for (int index = 0; index < segments.Count; index++)
                    {
                        var segment = segments[index];
                        var newBoundary = new SingleBoundary()
                        {
                            Boundary = segment,
                            UtmZone = singleBoundary.UtmZone,
                            UtmNs = singleBoundary.UtmNs
                        };

                        // copy old attributes to first new polygon
                        if (index == 0)
                        {
                            // Only the first piece keeps the tag, name and inner rings. The
                            // inner-ring list is shared with the old boundary, not copied.
                            newBoundary.Tag = singleBoundary.Tag;
                            newBoundary.BoundaryName = singleBoundary.BoundaryName;
                            newBoundary.InnerRings = singleBoundary.InnerRings;
                        }

                        newBoundaries.Add(newBoundary);
                    }
                    pointsModified = true;
                }
                else
                {
                    newBoundaries.Add(singleBoundary);
                }
            }

            if (pointsModified)
            {
                // The list is replaced in place, so anything holding MultiBoundary.Boundaries sees
                // the cut result.
                MultiBoundary.Boundaries.Clear();
                MultiBoundary.Boundaries.AddRange(newBoundaries);

                generateVerticesPolygons(); // could do a manual point remove, but this is simpler for now
                OnPropertyChanged("Geometry");

                return true;
            }

            return false;
        }

        private List<List<Point>> cutPolygon(SingleBoundary singleBoundary, Point lineStart, Point lineEnd)
        {
            var polygon = singleBoundary.Boundary;

            // This normalizes the cut line so the start has the smaller X, or the smaller Y when
            // the X values are equal. For example, (5,2)->(1,7) becomes (1,7)->(5,2).
            if (lineStart.X > lineEnd.X || lineStart.X == lineEnd.X && lineStart.Y > lineEnd.Y)
            {
                var save = lineStart;
                lineStart = lineEnd;
                lineEnd = save;
            }

            // if any part of the cut line is within another part of the cut line, we can remove this duplicate value
            //needless points were getting introduced into the polygons meaning polygon[i] == polygon[i+1]
            var intersections = CalcIntersections(polygon, lineStart, lineEnd);
            intersections = cleanEdgesOfIntersections(intersections, lineStart, lineEnd, polygon);
            // A null result means the line does not cut this boundary, and the caller keeps the
            // boundary unchanged.
            if (intersections == null) { return null;}

            var vertexIndex = 0;
            // Crossings are numbered in list order so that paired crossings can refer to each
            // other by number.
            foreach (var intersect in intersections) { intersect.VertexIndex = vertexIndex++; }

            var polygonCollection = new List<List<Point>>();
            // List<Point> keys compare by reference, so each entry tracks one particular piece
            // under construction.
            var newPolygonDictionary = new Dictionary<List<Point>, int>();
            var oldPolygonDictionary = new Dictionary<int, List<Point>>();
            var newPolygon = new List<Point>();
            polygonCollection.Add(newPolygon);
            for (var i = 0; i < polygon.Count; ++i)
            {
                var vertex = i;
                newPolygon.Add(polygon[vertex]);

                EdgeIntersectionPoint linkedEdge;
                var edge = GetIntersection(intersections, i, out linkedEdge);
                if (edge != null)
                {
                    // The crossing point closes off the current piece. The walk then continues on
                    // the piece that the linked crossing opened, or starts a new piece if no such
                    // piece exists yet.
                    newPolygon.Add(edge.Point);

                    newPolygonDictionary.Remove(newPolygon);
                    newPolygonDictionary[newPolygon] = linkedEdge.VertexIndex;
                    oldPolygonDictionary.Remove(linkedEdge.VertexIndex);
                    oldPolygonDictionary[linkedEdge.VertexIndex] = newPolygon;

                    List<Point> linkedPolygon;
                    // If a piece was already left open at this crossing's partner, the walk
                    // returns to it so that both sides of the cut join into one ring.
                    if (oldPolygonDictionary.TryGetValue(edge.VertexIndex, out linkedPolygon))
                    {
                        newPolygon = linkedPolygon;
                    }
                    else
                    {
                        newPolygon = new List<Point>();
                        polygonCollection.Add(newPolygon);
                    }

                    newPolygon.Add(edge.Point);
                }
            }
            return polygonCollection;
        }
        #endregion

        public static BoundaryLayerVariables Create(RegionLayerVariables region)
        {
            if (region == null) { throw new ArgumentNullException(nameof(region)); }
   
            var regionBoundaries = region.GetBoundaries();
            var boundaries = new MultiBoundary
            {
                Boundaries = new List<SingleBoundary>()
            };

            if (regionBoundaries != null)
            {
                foreach (var boundary in regionBoundaries)
                {
                    var singleBoundary = new SingleBoundary
                    {
                        Boundary = boundary
                    };
                    boundaries.Boundaries.Add(singleBoundary);
                }


            }
            return new BoundaryLayerVariables(true, 100, boundaries);

        }

        public static BoundaryLayerVariables Create(List<Point> polygon)
        {
            if (IsPolygonCrossingItself(polygon)) { return null; }
            if (!IsPolygonClockwise(polygon))
            {
                // The list is copied before reversing so that the caller's list keeps its order.
                polygon = new List<Point>(polygon);
                polygon.Reverse();
            }

            var boundaries = new MultiBoundary
            {
                Boundaries = new List<SingleBoundary>()
            };
            var boundary = new SingleBoundary
            {
                Boundary = polygon
            };
            boundaries.Boundaries.Add(boundary);

            return new BoundaryLayerVariables(true, 100, boundaries);
        }

        #region overrides

        /// <summary>
        /// Creates a GeometryState instance containing a detailed snapshot of the current geometry
        /// </summary>
        /// <returns>A detailed clone of the geometry for later restoration</returns>
        public override GeometryState GetGeometryState()
        {
            var s = new GeometryState { Boundaries = new List<SingleBoundary>() };
            if (MultiBoundary != null && MultiBoundary.Boundaries != null)
            {
                foreach (var boundary in MultiBoundary.Boundaries)
                {
                    var newBoundary = new SingleBoundary
                    {
                        BoundaryName = boundary.BoundaryName,
                        Tag = boundary.Tag,
                        UtmZone = boundary.UtmZone,
                        UtmNs = boundary.UtmNs,
                        Boundary = new List<Point>(boundary.Boundary)
                    };

                    if (boundary.InnerRings != null)
                    {
                        newBoundary.InnerRings = new List<List<Point>>();
                        foreach (var innerRing in boundary.InnerRings)
                        {
                            newBoundary.InnerRings.Add(new List<Point>(innerRing));
                        }
                    }

                    s.Boundaries.Add(newBoundary);
                }
            }
            return s;
        }

        /// <summary>
        /// Updates the boundary geometry without triggering listeners
        /// </summary>
        /// <param name="state">a snapshot of the geometry state to apply</param>
        public override void ApplyGeometryState(GeometryState state)
        {
            // The snapshot's boundaries are used directly, so applying the same state twice shares
            // the objects between the two applications.
            if (MultiBoundary == null) { return; }
            MultiBoundary.Boundaries = new List<SingleBoundary>();
            foreach (var boundary in state.Boundaries)
            {
                MultiBoundary.Boundaries.Add(boundary);
            }
            generateVerticesPolygons();
            OnPropertyChanged("Geometry");
        }

        /// <summary>
        /// combine all active boundaries in image
        /// </summary>
        /// <param name="layers">boundares to combine</param>
        /// <param name="ignoreGeometryValidity">ignore if this will break the geometry, e.g. generate polygons with crossing edges</param>
        /// <param name="result">if !ignoreGeometryValidity, return the reason this merge would break boundary geometry</param>
        public List<SingleBoundary> Merge(BoundaryLayerVariables[] layers, bool ignoreGeometryValidity, out GeometryValidityErrors result)
        {
            result = GeometryValidityErrors.None;
            var mergedBoundaries = MultiBoundary;
            var addedBoundaries = new List<SingleBoundary>();

            for (int index = 0; index < layers.Length; index++)
            {
                var layer = layers[index];
                if (layer != this && layer.MultiBoundary != null && layer.MultiBoundary.Boundaries != null)
                {
                    foreach (var boundary in layer.MultiBoundary.Boundaries)
                    {
                        // The name is written onto the source layer's boundary objects, which are
                        // shared with that layer rather than copied.
                        boundary.BoundaryName = layer.MultiBoundary.BoundaryName;
                        mergedBoundaries.Boundaries.Add(boundary);
                        addedBoundaries.Add(boundary);
                    }
                }
            }
            generateVerticesPolygons();

            if (!ignoreGeometryValidity)
            {
                result = IsGeometryValid();
                if (result != GeometryValidityErrors.None)
                {
                    // remove extraneous points and geometry
                    foreach (var addedBoundary in addedBoundaries)
                    {
                        MultiBoundary.Boundaries.Remove(addedBoundary);
                    }

                    generateVerticesPolygons();

                    return null;
                }
            }

            OnPropertyChanged("Geometry");
            return addedBoundaries;
        }

        /// <summary>
        /// Add a boundary from a set of UTM coordinates (alternating x,y,x,y...)
        /// </summary>
        /// <param name="coordinates">UTM coordinates alternating x,y,x,y...</param>
        /// <param name="result">If false, returns null and describes the reason for the failure</param>
        /// <returns></returns>
        public SingleBoundary AddBoundary(double[] coordinates, out GeometryValidityErrors result)
        {
            result = GeometryValidityErrors.None;
            var plist = new List<Point>();
            int points = coordinates.Length / 2;
            for (int i = 0; i < points; i++)
            {
                double x = coordinates[i * 2];
                double y = coordinates[i * 2 + 1];
                plist.Add(new Point(x,y));
            }
            var boundary = new SingleBoundary
            {
                Boundary = plist
            };
            // This requires MultiBoundary to be non-null. An odd trailing coordinate is ignored.
            MultiBoundary.Boundaries.Add(boundary);
            generateVerticesPolygons();

            result = IsGeometryValid();
            if (result != GeometryValidityErrors.None)
            {
                MessageBox.Show("Reason : " + result.Description() + "." + Environment.NewLine + Environment.NewLine+ "Please try again.", "Failed to draw a boundary.");
                // An invalid boundary is removed again, so the layer is left as it was before the
                // call.
                MultiBoundary.Boundaries.Remove(boundary);
                generateVerticesPolygons();

                return null;
            }

            OnPropertyChanged("Geometry");
            return boundary;
        }

        #endregion

        #region utility functions
        /// <summary>
        /// utility function - name the boundary
        /// </summary>
        /// <returns>boundary name</returns>
        public override string ToString() { return DisplayName; }

        /// <summary>
        /// find the closest boundary that this point sits within
        /// </summary>
        /// <param name="point">the test point</param>
        /// <param name="layers">boundaries to test (will test all of them if one is removed)</param>
        /// <param name="activeOnly">only check boundaries that are active</param>
        /// <returns>the closest boundary the point is within</returns>
        public static BoundaryLayerVariables FindEnclosingBoundary(Point point, IEnumerable<BoundaryLayerVariables> layers, bool activeOnly)
        {
            if (layers == null) { return null; }

            foreach (BoundaryLayerVariables bvv in layers)
            {
                if (bvv == null) { continue; }
                if (activeOnly && !bvv.IsActive) { continue; }
                // The first layer that contains the point is returned, in enumeration order.
                if (bvv.IsPointInside(point)) { return bvv; }
            }
            return null;
        }

        /// <summary>
        /// see if a coordinate is inside this boundary
        /// </summary>
        /// <param name="point">UTM coordinates for testing</param>
        /// <returns></returns>
        public override bool IsPointInside(Point point)
        {
            if (MultiBoundary == null || MultiBoundary.Boundaries == null) { return false; }

            foreach (var singleBoundary in MultiBoundary.Boundaries)
            {
                // Only outer rings are tested, so a point inside a hole still counts as inside.
                if (singleBoundary.Boundary.PointInPolygon(point)) { return true; }
            }

            return false;
        }

        /// <summary>
        /// export kml text for this object
        /// </summary>
        /// <param name="styleStartId">Id to start numbering kml style ids at</param>
        /// <param name="styles">the output styles for this object</param>
        /// <returns>output kml folder</returns>
        public Folder GetKmlFeatures(int styleStartId, out List<Style> styles)
        {
            var boundaryLineStyle = new Style()
            {
                Id = "boundaryLineColor" + styleStartId, // This is the name of the style for the boundary lines
                Line = new LineStyle { Color = new Color32(255, 0, 0, 0), Width = 3 },
                Polygon = new PolygonStyle { Fill = false }
            };

            styles = new List<Style> { boundaryLineStyle };
            var kmlFolder = new Folder
            {
                Name = string.IsNullOrEmpty(DisplayName) ? "Boundary" : DisplayName,
            };

            string utmZone = $"{MultiBoundary.UtmZone}{MultiBoundary.UtmNs}";
            double latitude = 0;
            double longitude = 0;
            var count = 1;
            foreach (var polygon in Polygons) // loop through each polygon
            {
                var placemark = new Placemark { StyleUrl = new Uri("#" + boundaryLineStyle.Id, UriKind.Relative), Name = $"{kmlFolder.Name} ({count++})" };

                var points = polygon.GetPoints(this.Vertices); // Get the points from this polygon's vertices
                if (points.Any()) // If there are points in the linestring then do the following    
                {
                    // Create linestring
                    var linearRing = new LinearRing();
                    Vector firstVector = null;
                    linearRing.Coordinates = new CoordinateCollection(); // Add the coordinates in...
                    foreach (var point in points)
                    {
                        // The northing is passed first, followed by the easting. The latitude and
                        // longitude come back through the ref arguments.
                        point.Y.IUTM2LatLon(point.X, utmZone, ref latitude, ref longitude); // Convert the UTM to Lat and Lon here (swap coordinates since UTM is Y,X)
                        var v = new Vector(latitude, longitude);
                        linearRing.Coordinates.Add(v);
                        if (firstVector == null)
                        {
                            firstVector = v;
                        }
                    }

                    // close the polygon, in case it isn't already
                    if (polygon[0] != polygon[polygon.Count - 1])
                    {
                        linearRing.Coordinates.Add(firstVector);
                    }

                    // Build a polygon
                    var newPolygon = new Polygon { OuterBoundary = new OuterBoundary { LinearRing = linearRing } };
                    placemark.Geometry = newPolygon;
                    kmlFolder.AddFeature(placemark);
                }
            }
            return kmlFolder;
        }

        public List<IFeature> GetShapes(ref FeatureSet featureSet, CsvExportMode csvExportMode)
        {
            if (featureSet == null)
            {
                featureSet = new FeatureSet(FeatureType.Polygon);
                featureSet.DataTable.Columns.Add(new DataColumn("Layer", typeof(string)));
                if (csvExportMode == CsvExportMode.LatLon)
                {
                    featureSet.Projection = KnownCoordinateSystems.Geographic.World.WGS1984;
                }
                else if (csvExportMode == CsvExportMode.Utm)
                {
                    featureSet.Projection = GetUTMProjectionInfo(UtmZone, UtmNs);
                }
                else { throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode); }
                featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Regular;
            }

            var polyList = new List<DotSpatial.Topology.Polygon>();
            var shells = new List<DotSpatial.Topology.LinearRing>();
            var holes = new List<List<DotSpatial.Topology.LinearRing>>();

            string utmZone = $"{MultiBoundary.UtmZone}{MultiBoundary.UtmNs}";
            double latitude = 0;
            double longitude = 0;
            foreach (var polygon in Polygons) // loop through each polygon
            {
                var coordinates = new List<Coordinate>();

                foreach (var point in polygon.GetPoints(this.Vertices)) // Get the points from this polygon's vertices
                {
                    if (csvExportMode == CsvExportMode.LatLon)
                    {
                        // The northing is passed first, followed by the easting.
                        point.Y.IUTM2LatLon(point.X, utmZone, ref latitude, ref longitude); // Convert the UTM to Lat and Lon here (swap coordinates since UTM is Y,X)
                        coordinates.Add(new Coordinate(longitude, latitude));
                    }
                    else if (csvExportMode == CsvExportMode.Utm)
                    {
                        coordinates.Add(new Coordinate(point.X, point.Y));
                    }
                    else { throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode); }
                }
                //close polygon
                coordinates.Add(coordinates[0]);

                GeometryLink ringLink;
                if (_vertexBoundaryLinks.TryGetValue(polygon[0], out ringLink) && ringLink.IsInnerRing && shells.Count > 0)
                {
                    holes[holes.Count - 1].Add(new DotSpatial.Topology.LinearRing(coordinates));
                }
                else
                {
                    shells.Add(new DotSpatial.Topology.LinearRing(coordinates));
                    holes.Add(new List<DotSpatial.Topology.LinearRing>());
                }
            }

            for (int shellIndex = 0; shellIndex < shells.Count; shellIndex++)
            {
                polyList.Add(new DotSpatial.Topology.Polygon(shells[shellIndex], holes[shellIndex].ToArray()));
            }

            IFeature f;
            // All polygons go into one feature per layer: a Polygon when there is one, otherwise a
            // MultiPolygon.
            if (polyList.Count == 1)
            {
                f = featureSet.AddFeature(polyList[0]);
            }
            else
            {
                var area = new MultiPolygon(polyList.ToArray());
                f = featureSet.AddFeature(area);
            }
            f.DataRow.BeginEdit();
            // Column 0 is the "Layer" column added when the feature set is created.
            f.DataRow[0] = DisplayName;
            f.DataRow.EndEdit();

            return new List<IFeature>() { f };
        }

        #region Import KML
        /// <summary>
        /// Import from a KML file
        /// </summary>
        /// <param name="elements">KML elements to import</param>
        /// <returns>the number of shapes imported</returns>
        public int ImportShapes(IEnumerable<Element> elements)
        {
            var polygons = elements.OfType<Polygon>();
            var index = 0;

            var points = new List<Point>();
            var singleBoundary = new MultiBoundary
            {
                Boundaries = new List<SingleBoundary>()
            };

            foreach (var polygon in polygons)
            {                
                if (polygon.OuterBoundary != null && polygon.OuterBoundary.LinearRing != null)
                {
                    points.Clear();
                    foreach (var c in polygon.OuterBoundary.LinearRing.Coordinates)
                    {
                        // A negative zone means no zone has been set yet. The first coordinate
                        // then picks the zone and hemisphere for every polygon that follows.
                        if (UtmZone < 0)
                        {
                            UtmZone = c.Latitude.GetUtmZone(c.Longitude);
                            UtmNs = c.Latitude.GetUtmNS(c.Longitude);
                        }

                        var p = CoordsConvert.ConvertLlToUtm(c.Latitude, c.Longitude, UtmZone, UtmNs);
                        // Point equality compares coordinates, so this drops the repeated closing
                        // point of the ring. It also drops any other repeated vertex.
                        if (!points.Contains(p))
                        {
                            points.Add(p);
                        }
                    }

                    if (!points.WindingIsClockwise())
                    {
                        points.Reverse();
                    }

                    var boundary = new SingleBoundary
                    {
                        Boundary = new List<Point>(points)
                    };
                    singleBoundary.Boundaries.Add(boundary);

                    if (polygon.Parent != null)
                    {
                        var placemark = polygon.Parent as Placemark;
                        if (placemark != null)
                        {
                            // One name is kept for the whole MultiBoundary, so the last named
                            // placemark wins.
                            singleBoundary.BoundaryName = placemark.Name;
                        }
                    }
                    index++;
                }
            }

            singleBoundary.UtmZone = UtmZone;
            singleBoundary.UtmNs = UtmNs;
            MultiBoundary = singleBoundary;

            return index;
        }
        #endregion

        #region Import Shapefile
        /// <summary>
        /// Import shapefile
        /// </summary>
        /// <param name="featureSet"></param>
        /// <returns>number of shapes or polygons read</returns>
        public int ImportShapes(IFeatureSet featureSet)
        {
            return ImportShapes(featureSet, null);
        }

        /// <summary>
        /// Import shapefile, this will select the <paramref name="singleShape"/> ONLY. Hopefully subsequent calls will be made for each of them
        /// </summary>
        /// <param name="featureSet"></param>
        /// <param name="singleShape">pass in the shape to import</param>
        /// <returns>number of shapes or polygons read</returns>
        public int ImportShapes(IFeatureSet featureSet, ShapeRange singleShape)
        {
            var latLon = KnownCoordinateSystems.Geographic.World.WGS1984;

            if (featureSet.CanReproject)
            {
                featureSet.Reproject(latLon);
            }
            else if (Math.Abs(featureSet.Extent.MaxX) <= 180 && Math.Abs(featureSet.Extent.MinX) <= 180
                && Math.Abs(featureSet.Extent.MaxY) <= 90 && Math.Abs(featureSet.Extent.MinY) <= 90 )
            {}
            else
            {
                throw new ExceptionTelemetryIgnored("Unknown coordinate system.");
            }

            var points = new List<Point>();
            var singleBoundary = new MultiBoundary
            {
                Boundaries = new List<SingleBoundary>()
            };

            int index = 0;
            foreach (var shape in featureSet.ShapeIndices) // process each polygon
            {
                // A null singleShape imports every shape. Otherwise only the matching shape is
                // imported.
                if (singleShape == null || singleShape == shape)
                {
                    foreach (var range in shape.Parts)
                    {
                        points.Clear();
                        // The parts loop reuses one list, so each boundary takes its own copy of
                        // the points.
                        foreach (var c in (IEnumerable<DotSpatial.Data.Vertex>)range)
                        {
                            if (UtmZone < 0)
                            {
                                UtmZone = c.Y.GetUtmZone(c.X);
                                UtmNs = c.Y.GetUtmNS(c.X);
                            }

                            var p = CoordsConvert.ConvertLlToUtm(c.Y, c.X, UtmZone, UtmNs);
                            if (!points.Contains(p))
                            {
                                points.Add(p);
                            }

                        }

                        var isOuterRing = points.WindingIsClockwise();
                        // A counter-clockwise part counts as a hole and is skipped in multi-part
                        // shapes. A single-part shape is kept and reversed to clockwise instead.
                        if (isOuterRing || shape.Parts.Count <= 1) // if those points aren't clockwise, they are holes, we don't support those
                        {
                            if (!isOuterRing)
                            {
                                points.Reverse();
                            }

                            var boundary = new SingleBoundary
                            {
                                Boundary = new List<Point>(points)
                            };
                            singleBoundary.Boundaries.Add(boundary);
                            index++;
                        }
                    }
                }
            }

            singleBoundary.UtmZone = UtmZone;
            singleBoundary.UtmNs = UtmNs;
            MultiBoundary = singleBoundary;

            return index;
        }
        #endregion

        #region Import Dxf

        /// <summary>
        /// Import DXF elements (only LwPolylines and Polylines are imported)
        /// </summary>
        /// <param name="elements">list of DXF geometry elements</param>
        /// <returns>number of shapes imported</returns>
        public int ImportShapes(IEnumerable<EntityObject> elements)
        {
            return ImportShapes(elements.ToList());
        }

        /// <summary>
        /// Import DXF elements (only LwPolylines and Polylines are imported)
        /// </summary>
        /// <param name="elements">list of DXF geometry elements</param>
        /// <returns>number of shapes imported</returns>
        public int ImportShapes(List<EntityObject> elements)
        {
            var lwPolylines = elements.OfType<LwPolyline>().ToList();
            var polylines = elements.OfType<Polyline>().ToList();

            var singleBoundary = new MultiBoundary
            {
                Boundaries = new List<SingleBoundary>()
            };

            int index = 0;
            foreach (var polyline in lwPolylines)
            {
                var points = new List<Point>();
                foreach (var p in polyline.Vertexes)
                {
                    // DXF coordinates are used as they are, with no reprojection. The layer's
                    // current zone is assumed.
                    var point = new Point(p.Position.X, p.Position.Y);
                    if (!points.Contains(point))
                    {
                        points.Add(point);
                    }
                }

                if (!points.WindingIsClockwise())
                {
                    points.Reverse();
                }
                
                var boundary = new SingleBoundary
                {
                    Boundary = new List<Point>(points)
                };
                singleBoundary.Boundaries.Add(boundary);
                index++;
            }

            foreach (var polyline in polylines)
            {
                var points = new List<Point>();
                foreach (var p in polyline.Vertexes)
                {
                    var point = new Point(p.Position.X, p.Position.Y);
                    if (!points.Contains(point))
                    {
                        points.Add(point);
                    }
                }

                if (!points.WindingIsClockwise())
                {
                    points.Reverse();
                }

                var boundary = new SingleBoundary
                {
                    Boundary = new List<Point>(points)
                };
                singleBoundary.Boundaries.Add(boundary);
                index++;
            }


            MultiBoundary = singleBoundary;


            // The zone is assigned after the setter has already built the thumbnail. Any
            // zone-dependent work done in the setter sees the zone from the imported object.
            singleBoundary.UtmZone = UtmZone;
            singleBoundary.UtmNs = UtmNs;

            return index;
        }

        #endregion

        #region Import Multiplane DB

        /// <summary>
        /// Import multiplane boundary points (reversed in place if not clockwise)
        /// </summary>
        /// <param name="points">set of points for the boundary</param>
        /// <returns></returns>
        public int ImportShapes(List<Point> points)
        {
            if (!points.WindingIsClockwise())
            {
                // This reverses the caller's list in place, and the same list becomes the stored
                // boundary.
                points.Reverse();
            }

            var index = 0;
            var singleBoundary = new MultiBoundary
            {
                Boundaries = new List<SingleBoundary>()
            };

            var boundary = new SingleBoundary
            {
                Boundary = points
            };
            singleBoundary.Boundaries.Add(boundary);
            index++;

            singleBoundary.UtmZone = UtmZone;
            singleBoundary.UtmNs = UtmNs;
            MultiBoundary = singleBoundary;

            return index;
        }
        #endregion

        #region Export CSV

        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {

            if (MultiBoundary == null || MultiBoundary.Boundaries.Count == 0) { yield break; }

            var culture = useCultureInvariantNumbers ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
            if (includeHeaders)
            {
                yield return csvExportMode == CsvExportMode.LatLon
                    ? "Longitude" + delimiter.ToString() + "Latitude"
                    : "Easting" + delimiter.ToString() + "Northing";
            }

            var utmZone = $"{MultiBoundary.UtmZone}{MultiBoundary.UtmNs}";
            double latitude = 0;
            double longitude = 0;

            var boundaries = MultiBoundary.Boundaries;
            for (int index1 = 0; index1 < boundaries.Count; ++index1)
            {
                var points = boundaries[index1].Boundary;
                // An empty line separates one boundary's rows from the next.
                if (index1 > 0) { yield return string.Empty; } //space multiple boundaries apart

                for (int index2 = 0; index2 < points.Count; ++index2)
                {
                    var p = points[index2];
                    if (csvExportMode == CsvExportMode.LatLon)
                    {
                        p.Y.IUTM2LatLon(p.X, utmZone, ref latitude, ref longitude); // Convert the UTM to Lat and Lon here (swap coordinates since UTM is Y,X)
                        // Point is a struct, so changing this copy leaves the stored boundary in
                        // UTM.
                        p.X = longitude;
                        p.Y = latitude;
                    }
                    else if (csvExportMode != CsvExportMode.Utm) { throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode); }

                    yield return p.X.ToString(culture) + delimiter.ToString() + p.Y.ToString(culture);
                }
            }
            yield break;
        }

        #endregion

        #region IExportAsLinework
        /// <summary>
        /// Generate a linework path 
        /// </summary>
        /// <returns>A path that can be added to the import/export linework database</returns>
        public IEnumerable<LineworkPath> ExportAsLinework()
        {
            foreach (var polygon in Polygons) // loop through each polygon
            {
                var points = GetRegionPolygonPoints(polygon); // Get the points from this polygon's vertices
                if (points == null || !points.Any()) { continue; }

                // close the polygon, in case it isn't already
                if (!points[0].Equals(points[points.Count - 1]))
                {
                    // The path is closed by repeating its first point.
                    points.Add(points[0]);
                }

                yield return new LineworkPath
                {
                    Label = DisplayName,
                    LineColor = System.Windows.Media.Colors.Black,
                    Width = 20,
                    Path = points.Select(p => new XYZPoint<double>(p.X, p.Y)).ToList()
                };
            }
        }

        #endregion

        /// <summary>
        /// This falls back to "Boundary" when there is no display name.
        /// </summary>
        public override string TypeAndName => !string.IsNullOrEmpty(DisplayName) ? $"Boundary \"{DisplayName}\"" : "Boundary";
        #endregion
    }
}
