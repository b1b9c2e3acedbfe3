/*
 * Holds a region layer as one shared list of points (Vertices) and a list of polygons (Polygons),
 * where each polygon stores indices into that point list rather than its own points. The
 * constructors and import methods turn boundary layers, elevation grids, KML, shapefiles, DXF
 * polylines and plain point lists into appended vertices plus index polygons, shifting indices by
 * the vertex count taken just before appending. Editing overrides call the base geometry logic and
 * raise change notifications only when it succeeds; the add and merge paths snapshot the geometry
 * and roll back when the validity check fails. GetBoundaries walks edges not shared between
 * polygons to trace outer borders. The export methods convert the UTM vertices to
 * latitude/longitude for KML, shapefile and CSV, or pass them through as UTM.
 */
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Topology;
using netDxf.Entities;
using SharpKml.Base;
using SharpKml.Dom;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using Shapes2DHelper;
using CommonLib.HelperCode;
using MapLib;
using GeoImageLib;
using GeoImageLib.DataSources;
using Point = System.Windows.Point;
using Geometry = System.Windows.Media.Geometry;


namespace ControlLayerManagement.Models
{
    /// <summary>
    /// This class stores region layer variables.
    /// </summary>
    [Serializable]
    [XmlRoot("RegionLayers")]
    [DataContract(Name = "RegionLayers")]
    public class RegionLayerVariables : GeometryLayerVariables, IExportToKml, IExportAsLinework, IExportToShapefile, IExportToCsv, IImportKml, IImportShapefile, IImportMultiplaneBoundary, IImportDxf
    {
        #region Fields

        /// <summary>
        /// One shared sentinel instance marked IsNull with display name "&lt;None&gt;"; because it
        /// is static, any change made to its vertices or polygons is seen by every piece of code
        /// that uses it.
        /// </summary>
        public static readonly RegionLayerVariables NullValue = new RegionLayerVariables() { IsNull = true, DisplayName = "<None>" };

        /// <summary>
        /// Built lazily by the MapperId getter; null means "not built yet", so setting it to null
        /// makes the next read rebuild it from the prefix and the current Id.
        /// </summary>
        private string _mapperId;

        /// <summary>
        /// Vertex pool shared by all polygons; a polygon that lists the same index as another
        /// shares that corner, so removing or reordering points here invalidates the indices held
        /// in _polygons.
        /// </summary>
        private ObservableCollection<Point> _vertices = new ObservableCollection<Point>();
        private ObservableCollection<RegionPolygon> _polygons = new ObservableCollection<RegionPolygon>();

        #endregion


        #region Constructor(s)

        /// <summary>
        /// Default constructor.
        /// </summary>
        public RegionLayerVariables() : base()
        { }

        /// <summary>
        /// Initializes an instance of the <see cref="RegionLayerVariables"/> class from a boundary.
        /// </summary>
        /// <param name="boundary">The boundary.</param>
        /// <exception cref="System.ArgumentNullException">boundary</exception>
        public RegionLayerVariables(BoundaryLayerVariables boundary) : this()
        {
            // Fails before any state is copied, so a null boundary leaves nothing
            // half-initialized.
            if (boundary == null)
            {
                throw new ArgumentNullException(nameof(boundary));
            }

            // The vertices are kept in this zone's UTM coordinates; every export later converts
            // them using the zone and hemisphere copied here.
            UtmZone = boundary.MultiBoundary.UtmZone;
            UtmNs = boundary.MultiBoundary.UtmNs;
            DisplayName = boundary.DisplayName;

            // Each non-empty boundary becomes one polygon; null or empty boundaries are skipped so
            // that no polygon with zero indices is created.
            foreach (var oneBoundary in boundary.MultiBoundary.Boundaries)
            {
                if ((oneBoundary.Boundary == null) || (oneBoundary.Boundary.Count == 0))
                {
                    continue;
                }
                // The count is taken before appending because the new points go to the end of
                // Vertices; for example, with 10 existing vertices and a 4-point boundary, the
                // polygon gets indices 10, 11, 12, 13, which relies on the points landing in that
                // order.
                int index = Vertices.Count;
                AddVertices(oneBoundary.Boundary);

                RegionPolygon polygon = new RegionPolygon();
                for (int i = 0; i < oneBoundary.Boundary.Count; i++)
                {
                    polygon.Add(index + i);
                }
                Polygons.Add(polygon);
            }
        }

        /// <summary>
        /// Initializes an instance of the <see cref="RegionLayerVariables"/> class from an elevation layer.
        /// </summary>
        /// <param name="elevations">The elevation layer.</param>
        /// <exception cref="System.ArgumentNullException">elevations</exception>
        public RegionLayerVariables(ElevationLayerVariables elevations) : this()
        {
            if (elevations == null)
            {
                throw new ArgumentNullException(nameof(elevations));
            }

            UtmZone = elevations.GridLayer.UtmZone;
            UtmNs = elevations.GridLayer.UtmNS;
            DisplayName = elevations.DisplayName;

            // The polygon is the convex hull of the grid's non-null cells, so the region covers
            // the valid data area rather than the full grid envelope.
            var vertices = GridHelpers.GetGridNonNullConvexHull(elevations.GridLayer.Grid, elevations.GridLayer.Envelope, elevations.GridLayer.NullValue);
            
            RegionPolygon polygon = new RegionPolygon();

            // A null hull leaves the layer with no vertices and no polygons.
            if (vertices != null)
            {
                // Index i is used directly as the vertex index, which only matches because the
                // layer is empty right after this().
                for (int i = 0; i < vertices.Count; i++)
                {
                    Vertices.Add(vertices[i]);
                    polygon.Add(i);
                }

                Polygons.Add(polygon);
            }                
        }
        #endregion


        #region Properties

        /// <summary>
        /// Not serialized; the getter rebuilds the value from the prefix and Id on demand.
        /// </summary>
        [XmlIgnore]
        public override string MapperId
        {
            get
            {
                if (_mapperId == null)
                {
                    // The value is cached after the first read, so a later change of Id does not
                    // update it unless the setter is given null first.
                    _mapperId = MAPPER_ID_PREFIX + Id.ToString();
                }

                return _mapperId;
            }
            set { _mapperId = value; }
        }

        /// <summary>
        /// A list of vertices which make up the polygons in this region.
        /// </summary>
        /// <value>
        /// The vertices.
        /// </value>
        public override ObservableCollection<Point> Vertices
        {
            get { return _vertices; }
            // Only replacing the whole collection runs this setter; adding to or removing from the
            // existing collection does not refresh the thumbnail.
            set
            {
                _vertices = value;
                // The cache must be cleared first because createThumbview returns any cached
                // bitmap before it draws, which would otherwise give back the picture of the old
                // geometry.
                ClearThumbviewCache();
                // Convert.ToInt32 rounds the double dimensions to the nearest whole pixel count.
                Thumbview = CreateThumbview(Convert.ToInt32(ThumbviewDimensions.Width), Convert.ToInt32(ThumbviewDimensions.Height));
                OnPropertyChanged(nameof(Vertices));
            }
        }

        /// <summary>
        /// A list of polygons, each being defined as a list of indices to the <see cref="Vertices"/> collection.
        /// </summary>
        /// <value>
        /// The polygons.
        /// </value>
        public override ObservableCollection<RegionPolygon> Polygons
        {
            get { return _polygons; }
            set
            {
                _polygons = value;

                // Every incoming polygon is passed through RemoveDummyPoints before the thumbnail
                // is drawn from it.
                foreach (var polygon in _polygons)
                {
                    RemoveDummyPoints(polygon);
                }

                ClearThumbviewCache();
                Thumbview = CreateThumbview(Convert.ToInt32(ThumbviewDimensions.Width), Convert.ToInt32(ThumbviewDimensions.Height));
                OnPropertyChanged(nameof(Polygons));
            }
        }

        /// <summary>
        /// Gets the area of all polygons that make up this region.
        /// </summary>
        /// <value>
        /// The area.
        /// </value>
        [XmlIgnore]
        public override double Area
        {
            get
            {
                double area = 0;

                // The area is a sum over polygons, not a union, so any overlap between polygons is
                // counted once per polygon that covers it.
                foreach (var polygon in Polygons)
                {
                    var points = polygon.GetPoints(Vertices);
                    area += PolygonMath.PolygonArea(new List<Point>(points));
                }

                return area;
            }
        }

        /// <summary>
        /// For example, a DisplayName of North gives Region "North", with the name in double
        /// quotes; a null or empty name gives just Region.
        /// </summary>
        public override string TypeAndName
        {
            get
            {
                if (!string.IsNullOrEmpty(DisplayName))
                {
                    return string.Format("Region \"{0}\"", DisplayName);
                }

                return "Region";
            }
        }

        #endregion


        #region GUI Methods

        protected override BitmapSource CreateThumbview(int width, int height)
        {
            // Passes the current backing fields, so the picture always reflects the collections as
            // they stand when it is called.
            return createThumbview(_vertices, _polygons, width, height);
        }

        private BitmapSource createThumbview(ObservableCollection<Point> vertices, ObservableCollection<RegionPolygon> polygons, int width, int height)
        {
            // The cache is checked before the size and null checks, so a cached bitmap is returned
            // even for arguments that would otherwise produce null.
            var bitmapSource = GetCachedThumbview(width, height);
            if (bitmapSource != null)
            {
                return bitmapSource;
            }

            // A zero width or height gives null and caches nothing.
            if ((width == 0) || (height == 0))
            {
                return null;
            }

            if ((vertices == null) || (polygons == null))
            {
                return null;
            }

            // RawData is disposed by the using block once the image has been converted.
            using (var rawData = new RawData(GeoImageLib.ShapeType.Polygon))
            {
                var points = new double[vertices.Count * 2];

                int i = 0;
                foreach (var value in vertices)
                {
                    points[i++] = value.X;
                    points[i++] = value.Y;
                }

                var regionLineColor = CommonLib.HelperCode.ColorSchemeSettings.Instance.RegionLineColor;
                var si = new SymbolInfo(System.Drawing.Color.FromArgb(regionLineColor.A, regionLineColor.R, regionLineColor.G, regionLineColor.B), 1);

                // Each polygon is drawn as a closed line; the array has room for Count + 1 points
                // so the first point can be repeated at the end.
                foreach (var polygon in Polygons)
                {
                    var pts = new double[(polygon.Count + 1) * 2];
                    i = 0;
                    for (int j = 0; j < polygon.Count; j++)
                    {
                        int index = polygon[j];
                        // An out-of-range index stops reading that polygon, so only the points
                        // before it are drawn.
                        if ((index < 0) || (index >= Vertices.Count))
                        {
                            break;
                        }
                        var point = Vertices[index];
                        pts[i++] = point.X;
                        pts[i++] = point.Y;
                    }
                    // Four doubles means at least two points. For a full triangle, i reaches 6,
                    // the first point is copied into slots 6 and 7, and four points go to the
                    // renderer.
                    if (i >= (2 * 2))
                    {
                        pts[i++] = pts[0];
                        pts[i++] = pts[1];

                        rawData.AddFeature(pts, GeoImageLib.ShapeType.Line, si);
                    }
                }

                var converter = new Converter();
                converter.SetMargin(5);
                var image = converter.Convert(rawData, width, height);

                if (image != null)
                {
                    bitmapSource = image.ToBitmapSource();
                }
            }

            // Only a non-null result is cached, so a failed render is tried again on the next
            // call.
            if (bitmapSource != null)
            {
                SetCacheThumbview(bitmapSource);
            }

            return bitmapSource;
        }

        #endregion


        #region Methods

        /// <summary>
        /// Traces outer borders. For each polygon not yet reached, the first edge not shared with
        /// another polygon starts a chain, which is extended by repeatedly finding an unshared edge
        /// that starts where the last one ended, until the chain returns to its start vertex or no
        /// edge continues. Every polygon visited is marked so that the same border is not traced
        /// again from it. Polygons whose edges are all shared produce no ring, and an empty
        /// Polygons collection gives an empty list.
        /// </summary>
        public List<List<Point>> GetBoundaries()
        {
            List<List<Point>> ret = new List<List<Point>>();

            HashSet<RegionPolygon> accountedPolygons = new HashSet<RegionPolygon>();
            if (Polygons?.Any() == true)
            {
                foreach (var polygon in this.Polygons)
                {
                    // RemoveDummyPoints runs on the polygon before its indices are read, so the
                    // edges are computed from the adjusted index list.
                    this.RemoveDummyPoints(polygon);
                    if (!accountedPolygons.Contains(polygon))
                    {
                        for (int i = 0; i < polygon.Count; i++)
                        {
                            int index0 = i;
                            // The last index wraps around to the first; for a 4-index polygon the
                            // edges are (0,1), (1,2), (2,3) and (3,0).
                            int index1 = (i < polygon.Count - 1) ? (i + 1) : (0);

                            int candidate0 = polygon[index0];
                            int candidate1 = polygon[index1];

                            bool shareEdge = GetPolygonsSharingEdge(candidate0, candidate1, out RegionPolygon sharingPolygon0, out RegionPolygon sharingPolygon2);

                            if (!shareEdge) // candidate0 - candidate1 is an edge on the outer border
                            {
                                accountedPolygons.Add(polygon);
                                // Worked case: for one square with indices 0,1,2,3 and no shared
                                // edges, the chain starts with v0; the walk then finds (1,2),
                                // (2,3) and (3,0), adding v1, v2 and v3, and stops when the end
                                // index is 0 again. The result is [v0, v1, v2, v3], with no
                                // repeated closing point.
                                List<Point> pts = new List<Point>() { Vertices[candidate0] };
                                while (true)
                                {
                                    int nextStartIdx;
                                    int nextEndIdx;
                                    RegionPolygon nextPolygon;
                                    var foundNext = findOuterEdgeStartingWith(candidate1, out nextStartIdx, out nextEndIdx, out nextPolygon, pts);
                                    // With no continuing edge, the chain gathered so far is
                                    // returned as an open ring.
                                    if (!foundNext) break;

                                    accountedPolygons.Add(nextPolygon);

                                    pts.Add(Vertices[nextStartIdx]);

                                    if (nextEndIdx == candidate0) break;

                                    candidate1 = nextEndIdx;
                                }
                                ret.Add(pts);
                                // Only the first outer edge of a polygon starts a chain, so each
                                // starting polygon yields at most one ring.
                                break;
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the first edge, in Polygons order, that starts at the given vertex, is not
        /// shared with another polygon, and does not already appear as two consecutive points in
        /// pointList. That last check stops the walk from going back over an edge it has already
        /// added. Points are compared by value, so distinct indices with equal coordinates count as
        /// the same edge.
        /// </summary>
        private bool findOuterEdgeStartingWith(int vertex, out int startVertex, out int endVertex, out RegionPolygon foundPolygon, List<Point> pointList)
        {
            foreach (var polygon in this.Polygons)
            {
                this.RemoveDummyPoints(polygon);

                for (int i = 0; i < polygon.Count; i++)
                {
                    int index0 = i;
                    int index1 = (i < polygon.Count - 1) ? (i + 1) : (0);

                    startVertex = polygon[index0];
                    if (startVertex == vertex)
                    {
                        endVertex = polygon[index1];
                        bool sharesEdge = GetPolygonsSharingEdge(startVertex, endVertex, out RegionPolygon whatever, out RegionPolygon whatever2);
                        
                        if (!sharesEdge) // startVertex - endVertex is an edge on the outer border
                        {                          
                            bool containsEdge = false;
                            var p0 = this.Vertices[startVertex];
                            var p1 = this.Vertices[endVertex];

                            for (int i2 = 0; i2 < pointList.Count - 1; i2++)
                            {
                                if (pointList[i2] == p0 && pointList[i2 + 1] == p1)
                                {
                                    containsEdge = true;
                                    break;
                                }
                            }

                            if (!containsEdge)
                            {
                                foundPolygon = polygon;
                                return true;
                            }
                        }
                    }
                }
            }

            // The out parameters must be assigned on every path; -1 and null tell the caller that
            // nothing was found.
            startVertex = -1;
            endVertex = -1;
            foundPolygon = null;
            return false;
        }

        public override bool MoveVertex(int vertex, int feature, Point coordinates)
        {
            if (base.MoveVertex(vertex, feature, coordinates))
            {
                // The change notification is raised only when the base reports that the vertex
                // actually moved.
                OnPropertyChanged(nameof(Vertex));
                return true;
            }

            return false;
        }

        public override bool AddVertex(Point coordinates, int segment)
        {
            // Always returns false without calling the base, so vertices cannot be appended to a
            // segment through this path.
            return false;
        }

        public override bool InsertVertex(int vertex1, int vertex2, Point newPoint)
        {
            // Insert, delete-vertex, delete-edge and cut all follow the same pattern: Geometry
            // change listeners are notified only when the base operation succeeds.
            if (base.InsertVertex(vertex1, vertex2, newPoint))
            {
                OnPropertyChanged(nameof(Geometry));
                return true;
            }

            return false;
        }

        public override bool DeleteVertex(int index)
        {
            if (base.DeleteVertex(index))
            {
                OnPropertyChanged(nameof(Geometry));
                return true;
            }

            return false;
        }

        public override bool DeleteEdge(int vertex1, int vertex2)
        {
            if (base.DeleteEdge(vertex1, vertex2))
            {
                OnPropertyChanged(nameof(Geometry));
                return true;
            }

            return false;
        }

        public override bool CutPolygons(Point lineStart, Point lineEnd, bool simplify)
        {
            if (base.CutPolygons(lineStart, lineEnd, simplify))
            {
                OnPropertyChanged(nameof(Geometry));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Merges the polygons, vertices and boundaries of the given layers into this one.
        /// </summary>
        /// <param name="layers">The layers to be merged.</param>
        /// <param name="ignoreGeometryValidity">If <c>true</c>, validity of the resulting geometry won't be checked.</param>
        public bool Merge(RegionLayerVariables[] layers, bool ignoreGeometryValidity)
        {
            // The snapshot is taken before any copying so that a failed validity check can restore
            // both vertices and polygons.
            var m_previousGeometry = GetGeometryState();

            // copy vertices and polygons to this layer.
            for (int i = 0; i < layers.Length; i++)
            {
                RegionLayerVariables current = layers[i];

                // The layer itself is skipped, so passing an array that includes this layer does
                // not duplicate its geometry.
                if (current != this)
                {
                    // The copied indices are shifted by this count; for example, with 5 existing
                    // vertices, a source polygon [0,1,2] becomes [5,6,7]. Coordinates are copied
                    // without merging equal points, so touching polygons from different layers do
                    // not share indices.
                    int offset = Vertices.Count;

                    for (int j = 0; j < current.Vertices.Count; j++)
                    {
                        Vertices.Add(current.Vertices[j]);
                    }
                    foreach (var opp in current.Polygons)
                    {
                        RegionPolygon newPolygon = new RegionPolygon();
                        for (int j = 0; j < opp.Count; j++)
                        {
                            newPolygon.Add(opp[j] + offset);
                        }
                        RemoveDummyPoints(newPolygon);
                        Polygons.Add(newPolygon);
                    }
                }
            }

            // When validity is ignored, the merged geometry is kept whatever its state and the
            // method always returns true.
            if (!ignoreGeometryValidity)
            {
                var geomErrors = IsGeometryValid();
                if (geomErrors != GeometryValidityErrors.None)
                {
                    ApplyGeometryState(m_previousGeometry, false);
                    return false;
                }
            }

            // success!
            OnPropertyChanged(nameof(Geometry));
            return true;
        }

        /// <summary>
        /// Adds the region.
        /// </summary>
        /// <param name="coordinates">The coordinates.</param>
        public bool AddRegion(double[] coordinates)
        {
            // The snapshot lets an invalid region be undone completely.
            var m_previousGeometry = GetGeometryState();

            // Coordinates are flat x,y pairs; integer division drops a trailing odd value, so a
            // length of 7 gives 3 points and coordinates[6] is ignored.
            int numPoints = coordinates.Length / 2;
            int firstVertexIndex = Vertices.Count;
            int i = 0;
            for (int j = 0; j < numPoints; j++)
            {
                // C# evaluates arguments from left to right, so the first i++ reads X and the
                // second reads Y.
                Point point = new Point(coordinates[i++], coordinates[i++]);
                Vertices.Add(point);
            }

            RegionPolygon polygon = new RegionPolygon();
            for (int j = 0; j < numPoints; j++)
            {
                polygon.Add(j + firstVertexIndex);
            }
            Polygons.Add(polygon);

            // Check validity of new geometry
            var geomErrors = IsGeometryValid();
            // Besides rolling back, this overload shows a message box with the error description,
            // so it is meant for interactive use only.
            if (geomErrors != GeometryValidityErrors.None)
            {
                // Naa biatch, that's not valid.
                System.Windows.MessageBox.Show("Reason : " + geomErrors.Description() + "." + Environment.NewLine +
                    Environment.NewLine + "Please try again.", "Failed to draw region.");
                ApplyGeometryState(m_previousGeometry);
                return false;
            }

            // success!
            OnPropertyChanged(nameof(Geometry));
            return true;
        }

        public bool AddRegion(IEnumerable<Point> coordinates)
        {
            var m_previousGeometry = GetGeometryState();

            int firstVertexIndex = Vertices.Count;
            int addedPointCount = 0;

            RegionPolygon polygon = new RegionPolygon();

            // When the ring is given closed, with the first point equal to the last, the first
            // point is skipped: [A,B,C,A] becomes B, C, A, which is the same ring without the
            // repeat. An empty sequence compares two default points as equal and adds a polygon
            // with no indices.
            int tail = coordinates.FirstOrDefault() == coordinates.LastOrDefault() ? 1 : 0;

            foreach (var coordinate in coordinates.Skip(tail)) 
            {
                // A coordinate that exactly equals an existing vertex reuses its index, so a
                // corner drawn on an existing polygon is shared with it; a point repeated within
                // the input also reuses the index it got the first time.
                int i = Vertices.IndexOf(coordinate);
                if (i < 0)
                {
                    Vertices.Add(coordinate);
                    // Only this loop appends to Vertices, so the computed index equals the
                    // position of the point just added.
                    i = (firstVertexIndex + addedPointCount);
                    addedPointCount += 1;
                }
                polygon.Add(i);
            }

            Polygons.Add(polygon);

            var geomErrors = IsGeometryValid();
            if (geomErrors != GeometryValidityErrors.None)
            {
                // Nooope
                ApplyGeometryState(m_previousGeometry);
                return false;
            }

            // success!
            OnPropertyChanged(nameof(Geometry));
            return true;
        }

        /// <summary>
        /// Replaces the geometry with a single polygon over all the given points, in order. It
        /// changes the existing collections in place, so the property setters and their thumbnail
        /// refresh do not run.
        /// </summary>
        public void Initialize(IEnumerable<Point> vertices)
        {
            Vertices.Clear();

            int index = 0;
            RegionPolygon polygon = new RegionPolygon();
            foreach (var vertex in vertices)
            {
                Vertices.Add(vertex);
                polygon.Add(index++);
            }

            Polygons.Clear();
            Polygons.Add(polygon);
        }

        public override string ToString()
        {
            // May return null when no DisplayName is set.
            return DisplayName;
        }

        /// <summary>
        /// Returns the first layer, in enumeration order, that has a polygon containing the point,
        /// and reports that polygon through regionPart. Null layer entries and, when activeOnly is
        /// set, inactive layers are skipped. When nothing matches, both the result and regionPart
        /// are null.
        /// </summary>
        public static RegionLayerVariables FindEnclosingRegion(Point point, IEnumerable<RegionLayerVariables> layers, bool activeOnly, out RegionPolygon regionPart)
        {
            regionPart = null;
            if (layers == null) { return null; }
            foreach (var layer in layers)
            {
                if (layer == null) { continue; }
                if (activeOnly && !layer.IsActive) { continue; }
                foreach (var polygon in layer.Polygons)
                {
                    if (layer.IsPointInside(point, polygon))
                    {
                        regionPart = polygon;
                        return layer;
                    }
                }
            }
            return null;
        }

        public override bool IsPointInside(Point point)
        {
            return IsPointInside(point, null);
        }

        public bool IsPointInside(Point point, RegionPolygon regionPart)
        {
            // A given polygon is tested alone; with null, every polygon is tried and the first hit
            // ends the search.
            if (regionPart != null)
            {
                return this.IsPointInPolygon(point.X, point.Y, regionPart);
            }
            else
            {
                foreach (var polygon in Polygons)
                {
                    if (this.IsPointInPolygon(point.X, point.Y, polygon))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion


        #region Interface IExportToKml

        /// <summary>
        /// Builds one KML folder per layer with one placemark per polygon. A single style is shared
        /// by all placemarks and handed back through styles so the caller can add it to the
        /// document; startStyleId keeps the style ids unique across layers, for example 3 gives
        /// "regionLineColor3".
        /// </summary>
        public Folder GetKmlFeatures(int startStyleId, out List<Style> styles)
        {
            LineStyle regionLineStyle = new LineStyle
            {
                Color = new Color32(255, 0, 0, 200),
                Width = 2,
            };

            Style regionStyle = new Style()
            {
                Id = "regionLineColor" + startStyleId,
                Line = regionLineStyle,
                Polygon = new PolygonStyle() { Fill = false },
            };

            styles = new List<Style>() { regionStyle };

            Folder regionFolder = new Folder()
            {
                Name = (String.IsNullOrEmpty(this.DisplayName))
                        ? ("Region")
                        : (this.DisplayName),
            };

            // The zone number followed by the hemisphere value forms the source system for each
            // UTM to latitude/longitude conversion.
            string outputCoordinateSystem = $"{UtmZone}{UtmNs}";

            double latitude = 0, longitude = 0;
            // Placemarks are numbered from 1, giving names such as "North (1)" and "North (2)".
            int i = 1;
            foreach (var polygon in this.Polygons)
            {
                Placemark placemark = new Placemark()
                {
                    Name = string.Format("{0} ({1})", regionFolder.Name, i++),
                    StyleUrl = new Uri("#" + regionStyle.Id, UriKind.Relative),
                };

                var points = polygon.GetPoints(Vertices);

                SharpKml.Dom.LinearRing ring = new SharpKml.Dom.LinearRing()
                {Coordinates = new CoordinateCollection()};

                Vector first = null;

                foreach (var point in points)
                {
                    // The conversion takes northing (Y) before easting (X) and writes its results
                    // through the ref parameters, which are reused for every point.
                    CoordsConvert.IUTM2LatLon(point.Y, point.X, outputCoordinateSystem, ref latitude, ref longitude);

                    var vector = new Vector(latitude, longitude);
                    ring.Coordinates.Add(vector);
                    if (first == null)
                    {
                        first = vector;
                    }
                }

                // The ring is closed by comparing the first and last indices, not coordinates;
                // when they differ, the first converted point is appended.
                if (polygon[0] != polygon[polygon.Count - 1])
                {
                    ring.Coordinates.Add(first); // Close the circle
                }
                
                SharpKml.Dom.Polygon polyGon = new SharpKml.Dom.Polygon()
                {OuterBoundary = new OuterBoundary(){ LinearRing = ring}};

                placemark.Geometry = polyGon;

                regionFolder.AddFeature(placemark);
            }

            return regionFolder;
        }

        #endregion


        #region Interface IExportToShapefile

        /// <summary>
        /// The feature set is passed by reference and is created only on the first call, with a
        /// Layer column and a projection matching the export mode; later calls add to the same set,
        /// so several layers can be collected into one shapefile. Each call adds one feature per
        /// layer.
        /// </summary>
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
                else
                {
                    throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
                }
                featureSet.CoordinateType = DotSpatial.Data.CoordinateType.Regular;
            }

            List<Coordinate> points;
            List<DotSpatial.Topology.Polygon> polygons = new List<DotSpatial.Topology.Polygon>();

            string outputCoordinateSystem = $"{UtmZone}{UtmNs}";

            double latitude = 0, longitude = 0;
            foreach (RegionPolygon region in Polygons)
            {
                points = new List<Coordinate>();
                foreach (var point in region.GetPoints(Vertices))
                {
                    if (csvExportMode == CsvExportMode.LatLon)
                    {
                        CoordsConvert.IUTM2LatLon(point.Y, point.X, outputCoordinateSystem, ref latitude, ref longitude);

                        // Shapefile coordinates are x,y, so longitude goes first.
                        points.Add(new Coordinate(longitude, latitude));
                    }
                    else if (csvExportMode == CsvExportMode.Utm)
                    {
                        points.Add(new Coordinate(point.X, point.Y));
                    }
                    else
                    {
                        throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
                    }
                }
                // The ring is closed by repeating its first coordinate.
                points.Add(points[0]);
                polygons.Add(new DotSpatial.Topology.Polygon(points));
            }

            IFeature fs;
            // One polygon is written as a plain Polygon; zero or several polygons are written as a
            // MultiPolygon.
            if (polygons.Count == 1)
            {
                fs = featureSet.AddFeature(polygons[0]);
            }
            else
            {
                MultiPolygon mp = new MultiPolygon(polygons.ToArray());
                fs = featureSet.AddFeature(mp);
            }

            fs.DataRow.BeginEdit();
            // Column 0 is the Layer column when the set was created by this method, so it receives
            // the layer name.
            fs.DataRow[0] = DisplayName;
            fs.DataRow.EndEdit();

            return new List<IFeature>() { fs };
        }

        #endregion


        #region Interface IExportToLinework

        /// <summary>
        /// Lazily yields one closed path per polygon, with a fixed label, colour and width taken
        /// from this layer; polygons with no points are skipped.
        /// </summary>
        IEnumerable<LineworkPath> IExportAsLinework.ExportAsLinework()
        {
            foreach (RegionPolygon polygon in Polygons)
            {
                var points = GetRegionPolygonPoints(polygon);
                if (points == null || !points.Any()) continue;

                // The first point is appended only when the path is not already closed, so a
                // closed input is not doubled.
                if (!points[0].Equals(points[points.Count - 1]))
                {
                    points.Add(points[0]);
                }

                var path = new LineworkPath()
                {
                    Label = DisplayName,
                    LineColor = Colors.Red,
                    Width = 20f,
                    Path = points.Select(p => new CommonLib.HelperCode.XYZPoint<double>(p.X, p.Y)).ToList(),
                };

                yield return path;
            }
        }

        #endregion


        #region Interface IImportKml

        public int ImportShapes(IEnumerable<SharpKml.Dom.Element> elements)
        {
            // Only Polygon elements among those given are read, and only their outer boundary;
            // inner boundaries are not imported.
            var polygons = elements.OfType<SharpKml.Dom.Polygon>();

            int featureCount = 0;

            foreach (SharpKml.Dom.Polygon polygon in polygons)
            {
                var boundary = polygon.OuterBoundary;
                if (boundary == null || (boundary.LinearRing == null)) continue;

                List<int> pointIndices = new List<int>();

                List<Point> pts = new List<Point>();

                foreach (Vector point in boundary.LinearRing.Coordinates)
                {
                    double lat = point.Latitude, lon = point.Longitude;
                    // A negative zone means none has been set yet: the first coordinate picks the
                    // zone and hemisphere, and every later point, including those in later
                    // polygons, is projected into that same zone.
                    if (this.UtmZone < 0)
                    {
                        this.UtmZone = CoordsConvert.GetUtmZone(lat, lon);
                        this.UtmNs = CoordsConvert.GetUtmNS(lat, lon);
                    }

                    Point p = CoordsConvert.ConvertLlToUtm(lat, lon, UtmZone, UtmNs);

                    //if not already there, then add
                    pts.Add(p);
                    // An exact coordinate match reuses the existing vertex index, so polygons that
                    // touch at identical points share those corners.
                    int vertIndex = Vertices.IndexOf(p);
                    if (vertIndex == -1)
                    {
                        pointIndices.Add(Vertices.Count);
                        Vertices.Add(p);
                    }
                    //else save the index of the matched node
                    else
                    {
                        pointIndices.Add(vertIndex);
                    }
                }

                //Make sure the winding is clockwise.
                if (!PolygonMath.WindingIsClockwise(pts))
                {
                    // The winding is tested on the actual points, but the reversal is applied to
                    // the index list, which is what the polygon stores.
                    pointIndices.Reverse();
                }

                //Create new, unlinked face.
                RegionPolygon newPoly = new RegionPolygon(pointIndices);

                // The polygon's name comes from its parent placemark when there is one.
                var placemark = polygon.Parent as SharpKml.Dom.Placemark;
                if (placemark != null)
                {
                    newPoly.Name = placemark.Name;
                }
                newPoly.Optimize();

                Polygons.Add(newPoly);
                featureCount += 1;
            }

            return featureCount;
        }

        #endregion


        #region Interface IImportShapefile

        /// <summary>
        /// Imports every shape in the set.
        /// </summary>
        public int ImportShapes(IFeatureSet featureSet)
        {
            return ImportShapes(featureSet, null);
        }

        public int ImportShapes(IFeatureSet featureSet, ShapeRange singleShape)
        {
            // Input is converted to WGS84 when the set can be reprojected. Otherwise the extent
            // must already fit geographic ranges; an X of 500000, for example, throws.
            var projection = KnownCoordinateSystems.Geographic.World.WGS1984;
            if (featureSet.CanReproject)
            {
                featureSet.Reproject(projection);
            }
            else if ((Math.Abs(featureSet.Extent.MaxX) > 180)
                || (Math.Abs(featureSet.Extent.MinX) > 180)
                || (Math.Abs(featureSet.Extent.MaxY) > 90)
                || (Math.Abs(featureSet.Extent.MinY) > 90))
            {
                throw new Exception("Unknown coordinate system.");
            }

            int offset;

            int featureCount = 0;

            foreach (ShapeRange shape in featureSet.ShapeIndices)
            {
                // With a null singleShape every shape is imported; otherwise only the matching
                // one.
                if ((singleShape == null) || (singleShape == shape))
                {
                    foreach (PartRange part in shape.Parts)
                    {
                        List<Point> pts = new List<Point>();
                        foreach (Vertex value in part)
                        {
                            // Shapefile vertices are x,y, so Y is read as latitude and X as
                            // longitude.
                            double lat = value.Y, lon = value.X;
                            if (this.UtmZone < 0)
                            {
                                this.UtmZone = CoordsConvert.GetUtmZone(lat, lon);
                                this.UtmNs = CoordsConvert.GetUtmNS(lat, lon);
                            }

                            Point pt = CoordsConvert.ConvertLlToUtm(lat, lon, UtmZone, UtmNs);

                            //Only add distinct.
                            if (!pts.Contains(pt))
                            {
                                // Exact duplicates within a part are dropped, which also removes a
                                // closing point that repeats the first.
                                pts.Add(pt);
                            }
                        }

                        // Only clockwise parts are imported. Under the shapefile convention these
                        // are outer rings, so counter-clockwise parts, which mark holes, are
                        // skipped.
                        if (PolygonMath.WindingIsClockwise(pts))
                        {
                            // Vertices are appended without matching existing points, so polygons
                            // imported this way do not share corners with others.
                            offset = Vertices.Count;

                            AddVertices(pts);

                            //Create new, unlinked face.
                            RegionPolygon newPoly = new RegionPolygon();
                            for (int i = 0; i < pts.Count; i++)
                            {
                                newPoly.Add(offset + i);
                            }

                            Polygons.Add(newPoly);
                            featureCount++;
                        }
                    }
                }
            }

            return featureCount;
        }

        /// <summary>
        /// Adds one polygon from the given points and always returns 1.
        /// </summary>
        public int ImportShapes(List<Point> points)
        {
            int featureCount = 0;

            //Make sure the winding is clockwise.
            if (!PolygonMath.WindingIsClockwise(points))
            {
                // The caller's list is reversed in place when it winds counter-clockwise, so the
                // argument is changed by this call.
                points.Reverse();
            }

            int offset = Vertices.Count;
            AddVertices(points);

            //Create new, unlinked face.
            RegionPolygon newPoly = new RegionPolygon();
            for (int i = 0; i < points.Count; i++)
            {
                newPoly.Add(offset + i);
            }

            Polygons.Add(newPoly);
            featureCount += 1;

            return featureCount;
        }

        #endregion


        #region Interface IImportDxf

        public int ImportShapes(IEnumerable<EntityObject> elements)
        {
            // Materializes the sequence and uses the list overload, which enumerates it several
            // times.
            return ImportShapes(elements.ToList());
        }

        /// <summary>
        /// Both kinds of DXF polyline are imported in the same way: their X and Y are taken as they
        /// stand in the layer's coordinates, with no conversion from latitude/longitude, and Z is
        /// ignored. Each polyline becomes one clockwise polygon over newly appended vertices, and
        /// the count of polygons added is returned.
        /// </summary>
        public int ImportShapes(List<EntityObject> elements)
        {
            var lwPolys = elements.OfType<LwPolyline>().ToList();
            var polys = elements.OfType<Polyline>().ToList();
            var circles = elements.OfType<netDxf.Entities.Circle>().ToList();

            var featureCount = 0;

            //Regions
            foreach (LwPolyline lwPoly in lwPolys)
            {
                var pts = new List<Point>();

                foreach (LwPolylineVertex value in lwPoly.Vertexes)
                {
                    Point p = new Point(value.Position.X, value.Position.Y);
                    // Exact duplicate points are dropped, including a closing point that repeats
                    // the first.
                    if (!pts.Contains(p))
                    {
                        pts.Add(p);
                    }
                }

                //Make sure the winding is clockwise.
                if (!PolygonMath.WindingIsClockwise(pts))
                {
                    pts.Reverse();
                }

                // Indices are offset by the vertex count before appending, as in the other
                // importers.
                var offset = Vertices.Count;
                AddVertices(pts);

                //Create new, unlinked face.
                RegionPolygon newPoly = new RegionPolygon();
                for (int i = 0; i < pts.Count; i++)
                {
                    newPoly.Add(offset + i);
                }

                Polygons.Add(newPoly);
                featureCount += 1;
            }

            //Regions
            foreach (Polyline poly in polys)
            {
                // Same steps as the lightweight polyline loop above.
                var pts = new List<Point>();

                foreach (PolylineVertex value in poly.Vertexes)
                {
                    Point p = new Point(value.Position.X, value.Position.Y);
                    if (!pts.Contains(p))
                    {
                        pts.Add(p);
                    }

                }

                //Make sure the winding is clockwise.
                if (!PolygonMath.WindingIsClockwise(pts))
                {
                    pts.Reverse();
                }

                var offset = Vertices.Count;
                AddVertices(pts);

                //Create new, unlinked face.
                RegionPolygon newPoly = new RegionPolygon();
                for (int i = 0; i < pts.Count; i++)
                {
                    newPoly.Add(offset + i);
                }

                Polygons.Add(newPoly);
                featureCount += 1;
            }

            return featureCount;
        }

        #endregion


        #region Interface IExportToCsv

        /// <summary>
        /// Lazily yields one x,y line per point, with a blank line between polygons; for example,
        /// two 3-point polygons give 7 lines. Because enumeration is lazy, an unsupported mode
        /// throws only when the first point is reached.
        /// </summary>
        public IEnumerable<string> GetCsvString(CsvExportMode csvExportMode, ProjectionInfo pi, char delimiter = ',', bool includeHeaders = true, bool useCultureInvariantNumbers = false)
        {
            CoordinateConversion cc = new CoordinateConversion();
            string outputCoordinateSystem = $"{UtmZone}{UtmNs}";

            double latitude = 0, longitude = 0;
            string line;

            for (int p = 0; p < Polygons.Count; p++)
            {
                RegionPolygon region = Polygons[p];
                var points = region.GetPoints(Vertices);

                // The blank separator goes before every polygon except the first, so no line comes
                // before the first point.
                if (p > 0)
                {
                    line = string.Empty;
                    yield return line; // To split regions.
                }

                foreach (System.Windows.Point regionPoint in points)
                {
                    // Point is a struct, so overwriting X and Y on this copy leaves Vertices
                    // unchanged.
                    System.Windows.Point point = regionPoint;

                    if (csvExportMode == CsvExportMode.LatLon)
                    {
                        CoordsConvert.IUTM2LatLon(point.Y, point.X, outputCoordinateSystem, ref latitude, ref longitude);

                        // In latitude/longitude mode the line is written longitude first, then
                        // latitude.
                        point.X = longitude;
                        point.Y = latitude;
                    }
                    else if (csvExportMode != CsvExportMode.Utm)
                    {
                        throw new NotSupportedException("Whelp! We don't seem to support this here: " + csvExportMode);
                    }
                
                    // Numbers are formatted with the current culture unless invariant numbers are
                    // requested, so a comma decimal separator can clash with a comma delimiter.
                    line = useCultureInvariantNumbers
                        ? point.X.ToString(System.Globalization.CultureInfo.InvariantCulture) + delimiter + point.Y.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : point.X.ToString() + delimiter + point.Y.ToString();

                    yield return line;
                }
            }
        }

        #endregion

    }
}
