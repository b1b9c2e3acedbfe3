/*
 * Keeps a map control's interactive layers in step with one geometry layer, drawing each region
 * polygon as a fill shape, each polygon edge as a separate line and each layer vertex as a
 * draggable node, and turns mouse input into region editing commands. addLayerShapes builds the
 * shapes and fills ShapeInfo lookups keyed by shape id or node name, so hit tests and drag events
 * can be traced back to vertex indices. EditMode picks vertex editing, drawing a new polygon or
 * cutting, and subscribes or unsubscribes the map events. Edits are never written to the layer
 * here: they go out as Commands executed on the map control, and the layer's PropertyChanged
 * notifications then drive Update or UpdateNode to redraw. Every map layer name ends with the
 * layer id, so editors for different layers can share one map control.
 */
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using Mapper;
using Mapper.HelperCode;
using Microsoft.ApplicationInsights.DataContracts;
using ScriptableActions;
using Shapes;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ControlGradeDesign
{
    /// <summary>
    /// Owns the map layers named by the MapperLayer* properties. Shapes go stale unless Update,
    /// UpdateNode or Clear runs after the layer's geometry changes.
    /// </summary>
    public class GeometryEditor2
    {
        #region Nested class: ShapeInfo

        /// <summary>
        /// Links a drawn shape back to the layer data it stands for. Edges set VertexIndex and
        /// VertexIndex2 to the two endpoint indices; nodes set only VertexIndex; -1 means unset.
        /// </summary>
        private class ShapeInfo
        {
            public GeometryLayerVariables Layer { get; set; }
            public RegionPolygon RegionPolygon { get; set; }
            /// <summary>
            /// Index into Layer.Vertices, not a position within RegionPolygon.
            /// </summary>
            public int VertexIndex { get; set; }
            public int VertexIndex2 { get; set; }

            /// <summary>
            /// For edges, the edge midpoint at the time the edge was built; UpdateNode recomputes
            /// it after a vertex move.
            /// </summary>
            public Point PotentialVertex { get; set; }
            public bool IsPotentialNode { get; set; }

            public ShapeLine Edge { get; set; }

            public ShapePolyLineWithHoles Polyline { get; set; }

            public DraggablePoint DraggablePoint { get; set; }

            public int Id { get; set; }

            public string Name { get; set; }

            /// <summary>
            /// Besides chaining with both vertex indices set to -1, this overload assigns
            /// ColorSchemeSettings.Instance.RegionLineColor to both static region colors, so
            /// editors constructed afterwards for non-boundary layers take that color.
            /// </summary>
            public ShapeInfo( GeometryLayerVariables layer, RegionPolygon polygon) : this(layer, polygon, -1, -1)
            {
                REGION_LINE_COLOR = ColorSchemeSettings.Instance.RegionLineColor;
                REGION_NODE_COLOR = ColorSchemeSettings.Instance.RegionLineColor;
            }

            public ShapeInfo( GeometryLayerVariables layer, RegionPolygon polygon, int vertex ) : this(layer, polygon, vertex, -1)
            {
            }

            public ShapeInfo( GeometryLayerVariables layer, RegionPolygon polygon, int vertex, int vertex2)
            {
                Layer = layer;
                RegionPolygon = polygon;
                VertexIndex = vertex;
                VertexIndex2 = vertex2;
            }

            /// <summary>
            /// Used for edges: the two endpoint vertex indices plus the midpoint where a new vertex
            /// could be offered.
            /// </summary>
            public ShapeInfo( GeometryLayerVariables layer, RegionPolygon polygon, int vertex, int vertex2, Point potentialVertex) : this(layer, polygon, vertex, vertex2)
            {
                PotentialVertex = potentialVertex;
            }
        }

        #endregion

        #region Nested class: EditState

        /// <summary>
        /// Selected through EditMode, which also switches the cursor, the node visibility and the
        /// event subscriptions.
        /// </summary>
        public enum EditState
        {
            None,
            Edit,
            NewGeometry,
            Cut
        }

        #endregion

        #region Nested class: InteractionMode

        /// <summary>
        /// Tracks the gesture in progress within the current EditState. It is reset to None
        /// whenever EditMode is assigned.
        /// </summary>
        public enum InteractionMode
        {
            None,
            DraggingNode,
            DraggingCutLine,
            DraggingNewGeometry,
            MultiSplitActive,
        }

        #endregion

        /// <summary>
        /// Static defaults that the constructor copies into LineColor and NodeColor: boundary
        /// colors for BoundaryLayerVariables, region colors for any other layer.
        /// </summary>
        public static Color BOUNDARY_LINE_COLOR = Colors.Black;
        public static Color BOUNDARY_NODE_COLOR = Colors.LightGray;

        public static Color REGION_LINE_COLOR = Colors.Red;
        public static Color REGION_NODE_COLOR = Colors.Red;

        /// <summary>
        /// Node names are this prefix followed by a running shape id. The mouse handlers use the
        /// prefix to ignore draggable points that belong to other map layers.
        /// </summary>
        public static string GEOMETRY_NODE_PREXIF = @"GNode";

        /// <summary>
        /// Name of the single hover node that marks where a vertex can be inserted. It is not a key
        /// in _nodeInfos, so drag handlers skip it.
        /// </summary>
        private const string POTENTIAL_NODE_NAME = @"PNode";

        /// <summary>
        /// Shape lists handed to the map control. They are rebuilt from scratch on every
        /// addLayerShapes call.
        /// </summary>
        private readonly List<IShape> _edges = new List<IShape>();
        private readonly List<IShape> _polygons = new List<IShape>();
        private readonly List<DraggablePoint> _nodes = new List<DraggablePoint>();

        /// <summary>
        /// Keyed by shape id. The edge's drawn Path carries the same id as an int Tag, which is how
        /// hit tests find the edge again.
        /// </summary>
        private readonly Dictionary<int, ShapeInfo> _polygonInfos = new Dictionary<int, ShapeInfo>();
        private readonly Dictionary<int, ShapeInfo> _edgeInfos = new Dictionary<int, ShapeInfo>();
        /// <summary>
        /// Keyed by node name (prefix plus id), which the drawn node shape carries as a string Tag.
        /// </summary>
        private readonly Dictionary<string, ShapeInfo> _nodeInfos = new Dictionary<string, ShapeInfo>();

        /// <summary>
        /// Captured when a node drag starts: the original position, a geometry snapshot and whether
        /// the geometry was valid then. moveVertex hands these on so the move or merge can be
        /// undone.
        /// </summary>
        private Point _dragUndoPoint;
        private GeometryState _dragUndoState;
        private bool _dragStartNoGeometryErrors;

        /// <summary>
        /// Filled by ShapeHitTestResult during one hit test and cleared before the next, so it only
        /// holds visuals under the current cursor.
        /// </summary>
        private readonly List<DependencyObject> _shapesHitResult = new List<DependencyObject>();

        public Color LineColor { get; set; } = Colors.Red;
        public double LineThickness { get; set; } = 2;

        public double ActiveLineThickness { get; set; } = 4;

        public Color CutLineColor { get; set; } = Colors.Red;
        public double CutLineThickness { get; set; } = 2;

        public Color NodeColor { get; set; } = Colors.Red;

        public Color PotentialNodeColor { get; set; } = Colors.Cyan;
        public double NodeSize { get; set; } = 12;

        /// <summary>
        /// Yellow at alpha 64 of 255, roughly a quarter opaque, laid over polygons that touch the
        /// hovered edge or node.
        /// </summary>
        public Brush RelatedPolygonBrush { get; set; } = new SolidColorBrush( Color.FromArgb(64, 255, 255, 0) );

        /// <summary>
        /// Set when a left press lands on a real node; holds the layer and vertex index of the node
        /// being dragged.
        /// </summary>
        private ShapeInfo _draggingShapeInfo;

        private InteractionMode _interactionMode;

        private ShapeInfo _highlightedEdgeInfo;
        private ShapeInfo _highlightedNodeInfo;

        /// <summary>
        /// Shared by edge and node highlighting. Whichever highlight clears last restores these
        /// polygons to the transparent fill.
        /// </summary>
        private List<IShape> _highlightedPolygons;

        public GeometryEditor2( MapControl mapper, LayerVariables layer) : this(mapper, layer, zIndex: 0)
        {
        }

        /// <summary>
        /// An editor built for a layer that already has an Editor is treated as a print editor. It
        /// neither registers itself nor subscribes to PropertyChanged, so it only redraws when its
        /// owner calls Update. A null mapper throws; a null layer skips all setup.
        /// </summary>
        public GeometryEditor2( MapControl mapper, LayerVariables layer, int zIndex)
        {
            if( mapper == null ) throw new ArgumentNullException(nameof(mapper));

            MapControl = mapper;
            _layerVariables = layer;
            _zIndex = zIndex;

            if( layer != null )
            {
                // Must be read before the next branch writes layer.Editor, otherwise every editor
                // would see itself as already registered.
                _isPrintEditor = layer.Editor != null;

                if( !_isPrintEditor )
                {
                    layer.Editor = this;
                    layer.PropertyChanged += OnLayerPropertyChanged;
                }

                if( layer is BoundaryLayerVariables )
                {
                    LineColor = BOUNDARY_LINE_COLOR;
                    NodeColor = BOUNDARY_NODE_COLOR;
                }
                else
                {
                    LineColor = REGION_LINE_COLOR;
                    NodeColor = REGION_NODE_COLOR;
                }

                // Inactive layers draw nothing until IsActive changes and UpdateActiveState runs.
                if( layer.IsActive )
                {
                    Update();
                    UpdateOpacity();
                }
            }
        }

        #region Delegates and Events

        public LayerVariables Layer => _layerVariables;

        public LayerVariablesCollection TargetLayersCollection { get; set; }

        public MapControl MapControl { get; set; }

        /// <summary>
        /// Lazily created fully transparent brush. Polygons carry it as their fill whenever they
        /// are not highlighted.
        /// </summary>
        private Brush _transparentBrush
        {
            get {
                if( _transparentBrush_ == null )
                {
                    _transparentBrush_ = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                }
                return _transparentBrush_;
            }
        }
        private SolidColorBrush _transparentBrush_;

        protected bool _active;

        protected bool _isPrintEditor;

        protected LayerVariables _layerVariables;

        /// <summary>
        /// Built on first access, so CutLineColor and CutLineThickness are read only once. Later
        /// changes to them do not reach an existing cut line.
        /// </summary>
        private ShapeLine _cutLine
        {
            get {
                if( _cutLine_ == null )
                {
                    _cutLine_ = new ShapeLine()
                                {
                                    DisplayLabel = false,
                                    StartPoint = new Point(0, 0),
                                    EndPoint = new Point(0, 0),
                                    LineColor = CutLineColor,
                                    LineWidth = CutLineThickness,
                                    Dash = DashStyles.Dash,
                                    EndCap = PenLineCap.Round
                                };
                }
                return _cutLine_;
            }
        }
        private ShapeLine _cutLine_;

        /// <summary>
        /// deleteNewGeometry nulls the backing field, so each drawing session starts with no points
        /// and the LineColor current at that time.
        /// </summary>
        private ShapePolyLine _newGeometryLine
        {
            get {
                if( _newGeometryLine_ == null )
                {
                    _newGeometryLine_ = new ShapePolyLine()
                                        {
                                            DisplayLabel = false,
                                            LineColor = LineColor,
                                            LineWidth = LineThickness
                                        };
                }
                return _newGeometryLine_;
            }
        }
        private ShapePolyLine _newGeometryLine_;

        public string MapperLayerPotentialNode           => @"PotentialNode" + _layerId; 
        public string MapperLayerCutLine                 => @"CutLine" + _layerId; 
        public string MapperLayerNewGeometry             => @"NewGeometry" + _layerId;

        /// <summary>
        /// Built on first access and linked into _potentialNodeInfo, so clicks on the hover node
        /// resolve to the edge that showPotentialNode last chose.
        /// </summary>
        private DraggablePoint _potentialNode
        {
            get {
                if( _potentialNode_ == null )
                {
                    _potentialNode_ = new DraggablePoint()
                                    {
                                        CenterUtm = new Point(0, 0),
                                        DisplayName = false,
                                        PointName = POTENTIAL_NODE_NAME,
                                        PointToolTip = @"Click to insert vertex at this location",
                                        DraggablePointType = DraggablePointTypes.Circle,
                                        FillColor = PotentialNodeColor,
                                        PixelWidth = NodeSize,
                                        PixelHeight = NodeSize
                                    };
                    _potentialNodeInfo.DraggablePoint = _potentialNode_;
                }
                return _potentialNode_;
            }
        }
        private DraggablePoint _potentialNode_;

        /// <summary>
        ///   We use this object everytime we mouse over a region, the mouse move will move the potential node 
        ///   on the current polygon and update this tuple that also includes the last layer under the mouse as this could have changed
        /// </summary>
        private ShapeInfo _potentialNodeInfo
        {
            get {
                // The layer captured here is only a starting value; showPotentialNode overwrites
                // Layer each time it shows the node. If Layer is not a GeometryLayerVariables the
                // entry starts with no layer, and a left click on the hover node reports a
                // failure.
                if( _potentialNodeInfo_ == null )
                {
                    if( Layer != null )
                    {
                        if( Layer is GeometryLayerVariables layer )
                        {
                            _potentialNodeInfo_ = new ShapeInfo(layer, null)
                                                { IsPotentialNode = true };
                        }
                        else
                        {
                            _potentialNodeInfo_ = new ShapeInfo(null, null)
                                                { IsPotentialNode = true };
                        }
                    }
                    else
                    {
                        _potentialNodeInfo_ = new ShapeInfo(null, null)
                                            { IsPotentialNode = true };
                    }
                }
                return _potentialNodeInfo_;
            }
        }
        private ShapeInfo _potentialNodeInfo_;

        /// <summary>
        /// Any assignment, even of the same value, discards a pending cut line and a polygon being
        /// drawn, resets the gesture and hides the hover node before the per-mode setup. None also
        /// unsubscribes all map events; the other modes subscribe them.
        /// </summary>
        public EditState EditMode
        {
            get => _editMode;
            set {
                _editMode = value;
                deleteCutLine();
                deleteNewGeometry();
                _interactionMode = InteractionMode.None;
                ShowPotentialNode(false);
                switch( _editMode )
                {
                    case EditState.None:
                        MapControl.TypeOfCursor = MappingCursorType.Default;
                        showNodes(false);
                        Deactivate();
                        break;
                    case EditState.Edit:
                        MapControl.TypeOfCursor = EditCursor;
                        showNodes(true);
                        Activate();
                        break;
                    case EditState.NewGeometry:
                        MapControl.TypeOfCursor = MappingCursorType.DrawBoundary;
                        showNodes(false);
                        Activate();
                        break;
                    case EditState.Cut:
                        // Cut sets the WPF Cursor directly rather than TypeOfCursor.
                        MapControl.Cursor = Cursors.Pen;
                        showNodes(false);
                        Activate();
                        break;
                }
            }
        }

        public MappingCursorType EditCursor => MappingCursorType.Default;

        private EditState _editMode;

        //This gets used to draw the other editing elements when needed, all ZIndexes are relative to this
        private int _zIndex;

        /// <summary>
        /// The setter only re-layers polygons (at the value) and edges (two above). Nodes pick up
        /// the z-index in addLayerShapes, and the cut line in updateCutLine.
        /// </summary>
        public int ZIndex
        {
            get => _zIndex;
            set {
                if( value == _zIndex ) return;

                _zIndex = value;
                setZIndex(_zIndex);
            }
        }

        #endregion

        #region Layer Visuals

        /// <summary>
        /// Full redraw: removes every map layer of this editor and rebuilds all shapes from the
        /// layer. The thumbnail is refreshed only for the editor registered on the layer, not for
        /// print editors.
        /// </summary>
        public void Update()
        {
            Clear();
            _highlightedEdgeInfo = null;
            ShowPotentialNode(false);
            addLayerShapes();

            if( !_isPrintEditor ) Layer.UpdateThumbview();
        }

        private static volatile int _shapeId = 100000; //Just a running id to be used as a unique Id for new shapes in this editor
        /// <summary>
        /// Returns before touching anything if the layer holds no geometry, so existing lists stay
        /// as they are. Otherwise every list and lookup is emptied, so shape ids from earlier calls
        /// no longer resolve.
        /// </summary>
        private void addLayerShapes()
        {
            if( !( Layer is GeometryLayerVariables layer ) ) return;

            _nodes.Clear();
            _edges.Clear();
            _polygons.Clear();

            _polygonInfos.Clear();
            _edgeInfos.Clear();
            _nodeInfos.Clear();

            _highlightedEdgeInfo = null;
            _highlightedNodeInfo = null;

            foreach( var regionPoly in layer.Polygons )
            {
                // Empty polygons get no fill shape and no edges.
                if( regionPoly.Count == 0 ) continue;

                var geoPoints                  = regionPoly.GetPoints(layer.Vertices);
                // Each polygon becomes a single outer part with no holes, so the spacing array has
                // one zeroed entry.
                var polyParts                  = new List<Point[]>{ geoPoints };
                var polyHoleSpacingRadialMeter = new double[polyParts.Count];

                var id32  = ++_shapeId;
                var toolTip = formatTooltip(layer, regionPoly, showArea: true, 2);
                
                // Outline width 0: the visible outline comes from the separate edge lines, which
                // can be hit and highlighted one by one. This shape only supplies the fill and the
                // area tooltip.
                var shapePolyLineWithHoles = new ShapePolyLineWithHoles(polyParts, polyHoleSpacingRadialMeter, LineColor, _transparentBrush, lineThickness: 0, DashStyles.Solid, PenLineCap.Flat, toolTip, id32);
                _polygons.Add(shapePolyLineWithHoles);

                var shapeInfo = new ShapeInfo(layer, regionPoly)
                                { Polyline = shapePolyLineWithHoles, Id = id32 };
                _polygonInfos.Add(id32, shapeInfo);

                int vertexIndex1;
                int vertexIndex2;

                // Each pass joins the previous vertex to the current one, wrapping at the start.
                // For a polygon [4, 7, 9] the edges are (9,4), (4,7) and (7,9). An edge shared by
                // two polygons is drawn twice, once for each polygon.
                for( var v = 0; v < regionPoly.Count; v++ )
                {
                    vertexIndex1 = v == 0 ? regionPoly[regionPoly.Count - 1] : regionPoly[v - 1];
                    vertexIndex2 = regionPoly[v];

                    var point1 = layer.Vertices[vertexIndex1];
                    var point2 = layer.Vertices[vertexIndex2];

                    id32 = ++_shapeId;
                    var tooltip    =  layer.DisplayName;
                    var shapeLine = new ShapeLine(point1, point2, LineColor, LineThickness, DashStyles.Solid, PenLineCap.Flat, tooltip, id32);

                    var middlePoint = new Point((point1.X + point2.X) / 2, (point1.Y + point2.Y) / 2);
                    // The midpoint is kept as the edge's PotentialVertex; UpdateNode keeps it
                    // current when an endpoint moves.
                    shapeInfo = new ShapeInfo(layer, regionPoly, vertexIndex1, vertexIndex2, middlePoint)
                                { Edge = shapeLine, Id = id32 };
                    _edgeInfos.Add(id32, shapeInfo);

                    _edges.Add(shapeLine);
                }
            }

            // Polygons sit at ZIndex and edges two above, so edges are drawn above the fills.
            var mapperLayerName = MapperLayerNamePolygons;
            MapControl.UpdateInteractiveShapes(mapperLayerName, _polygons);
            MapControl.SetLayerZIndex(MapperLayerNamePolygons, ZIndex);

            mapperLayerName = MapperLayerNameEdges;
            MapControl.UpdateInteractiveShapes(mapperLayerName, _edges);
            MapControl.SetLayerZIndex(mapperLayerName, ZIndex + 2);


            // One node per layer vertex, including vertices no polygon uses. Node entries leave
            // RegionPolygon null and record the vertex index only.
            for( var v = 0; v < layer.Vertices.Count; v++ )
            {
                var vertex = layer.Vertices[v];

                var id32 = ++_shapeId;
                var node = GEOMETRY_NODE_PREXIF + id32;
                var draggablePoint = new DraggablePoint()
                                     {
                                         CenterUtm = vertex,
                                         PointName = node,
                                         DisplayName = false,
                                         PointToolTip = @"Click and drag to move vertex",
                                         DraggablePointType = DraggablePointTypes.Circle,
                                         FillColor = NodeColor,
                                         PixelWidth = NodeSize,
                                         PixelHeight = NodeSize
                                     };

                var info = new ShapeInfo(layer, null, v)
                           { DraggablePoint = draggablePoint, Name = node };
                _nodeInfos.Add(node, info);
                _nodes.Add(draggablePoint);
            }

            mapperLayerName = MapperLayerNameNodes;
            MapControl.UpdateDraggablePointsLayer(mapperLayerName, _nodes, true, true, 1);
            MapControl.SetLayerZIndex(mapperLayerName, ZIndex);
            // Nodes are always created but hidden outside Edit mode; showNodes toggles them later.
            if( EditMode != EditState.Edit ) MapControl.SetDraggablePointsVisibility(mapperLayerName, Visibility.Hidden);
        }

        /// <summary>
        /// With showArea false the result is the display name alone. Otherwise it is the display
        /// name (if any) on its own line, then "Area: " with this polygon's area. When the layer
        /// has more than one polygon, a further line gives "Total area: " with the layer's area.
        /// </summary>
        private string formatTooltip( GeometryLayerVariables layer, RegionPolygon regionPoly, bool showArea, int decimalPlaces)
        {
            if( !showArea ) return layer.DisplayName ?? string.Empty;

            var sb = new StringBuilder();

            if( !string.IsNullOrEmpty(layer.DisplayName) ) sb.AppendLine(layer.DisplayName);

            sb.Append(@"Area: ");
            sb.Append(ControlOverlays.Utility.FormatArea(regionPoly.GetArea(layer.Vertices), decimalPlaces));

            if( layer.Polygons.Count > 1 )
            {
                sb.AppendLine();
                sb.Append(@"Total area: ");
                sb.Append(ControlOverlays.Utility.FormatArea(layer.Area, decimalPlaces));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Redraws only what one vertex touches, so a drag does not rebuild every shape. Called for
        /// the "Vertex" notification with the layer's last moved vertex. It moves the node, moves
        /// the matching end of each connected edge, re-reads the full point list of each polygon
        /// that uses the vertex, then refreshes every polygon tooltip.
        /// </summary>
        public void UpdateNode( int vertexIndex)
        {
            var layer = Layer as GeometryLayerVariables;

            // Out-of-range indices are ignored, for example an index that refers to a vertex
            // removed before the shapes were rebuilt.
            if( vertexIndex < 0 || vertexIndex >= layer.Vertices.Count ) return;

            var node = getNodeShapes(vertexIndex, out var edges, out var polygons);
            if( node == null ) return;

            var geoPoint = layer.Vertices[vertexIndex];
            node.CenterUtm = geoPoint;

            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>{ node }, true, true, 1);

            var shapes = new List<IShape>();

            foreach( var edge in edges )
            {
                var shapeLine = edge.Edge;

                if( shapeLine != null )
                {
                    // Edges were built with StartPoint at Vertices[VertexIndex] and EndPoint at
                    // Vertices[VertexIndex2], so this match decides which end follows the moved
                    // vertex.
                    if( edge.VertexIndex == vertexIndex )
                        shapeLine.StartPoint = geoPoint;
                    else
                        shapeLine.EndPoint = geoPoint;

                    shapes.Add(shapeLine);
                }

                var potentialVertex = new Point((shapeLine.StartPoint.X + shapeLine.EndPoint.X) / 2, (shapeLine.StartPoint.Y + shapeLine.EndPoint.Y) / 2);
                edge.PotentialVertex = potentialVertex;
            }

            if( shapes.Count > 0 )
                MapControl.UpdateInteractiveShapes(MapperLayerNameEdges, shapes);

            var mapperLayerName = MapperLayerNamePolygons;
            shapes.Clear();

            foreach( var polygon in polygons )
            {
                var polyline = polygon.Polyline;
                if( polyline != null )
                {
                    var geoPoints = polygon.RegionPolygon.GetPoints(polygon.Layer.Vertices);

                    // The polygon is re-read in full from the layer rather than patched, so its
                    // point order stays that of the region polygon.
                    polyline.PolyParts[0] = geoPoints;
                    shapes.Add(polyline);
                }
            }

            if( shapes.Count > 0 )
                MapControl.UpdateInteractiveShapes(mapperLayerName, shapes);

            // Every polygon's tooltip is refreshed, not only those touched, because each tooltip
            // can include the layer's total area.
            foreach( var pi in _polygonInfos.Values )
            {
                var polygon = pi.RegionPolygon;
                var shape   = pi.Polyline;
                shape.ShapeName = formatTooltip(Layer as GeometryLayerVariables, polygon, true, 2);
                MapControl.UpdateInteractiveShapeTooltip(mapperLayerName, shape);
            }
        }

        /// <summary>
        /// Linear scans of the lookups. Returns null, with both lists empty, when no node exists
        /// for the vertex, and callers then stop. Edges match on either endpoint; polygons match
        /// when the vertex occurs anywhere in them.
        /// </summary>
        private DraggablePoint getNodeShapes( int vertexIndex, out List<ShapeInfo> edges, out List<ShapeInfo> polygons)
        {
            var layer = Layer as GeometryLayerVariables;
            edges    = new List<ShapeInfo>();
            polygons = new List<ShapeInfo>();

            DraggablePoint node = null;
            foreach( var entry in _nodeInfos.Values )
                if( entry.VertexIndex == vertexIndex )
                {
                    node = entry.DraggablePoint;
                    break;
                }

            if( node == null ) return null;

            foreach( var entry in _edgeInfos.Values )
                if( entry.VertexIndex == vertexIndex || entry.VertexIndex2 == vertexIndex )
                    edges.Add(entry);

            foreach( var entry in _polygonInfos.Values )
                if( entry.RegionPolygon.Contains(vertexIndex) )
                    polygons.Add(entry);

            return node;
        }

        /// <summary>
        /// Fill shapes of every polygon that uses the vertex; used to highlight the polygons around
        /// a hovered node.
        /// </summary>
        private List<IShape> getNodePolygonShapes( int vertexIndex)
        {
            var layer = Layer as GeometryLayerVariables;
            var polygons = new List<IShape>();

            foreach( var entry in _polygonInfos.Values )
                if( entry.RegionPolygon.Contains(vertexIndex) )
                    polygons.Add(entry.Polyline);

            return polygons;
        }

        /// <summary>
        /// Finds polygons of this layer that have the two vertices next to each other, in either
        /// direction and including the wrap from last to first. For [4, 7, 9], the pairs (9,4) and
        /// (4,9) both match.
        /// </summary>
        private List<IShape> getEdgePolygonShapes( int vertexIndex1, int vertexIndex2)
        {
            var layer    = Layer as GeometryLayerVariables;
            var polygons = new List<IShape>();

            foreach( var entry in _polygonInfos.Values )
                if( entry.Layer == layer )
                {
                    var regionPoly = entry.RegionPolygon;

                    var found = false;
                    for( var i = 0; i < regionPoly.Count; i++ )
                    {
                        var i1 = i;
                        var i2 = i < regionPoly.Count - 1 ? i + 1 : 0;

                        var n1 = regionPoly[i1];
                        var n2 = regionPoly[i2];

                        if( n1 == vertexIndex1 && n2 == vertexIndex2 || n1 == vertexIndex2 && n2 == vertexIndex1 )
                        {
                            found = true;
                            break;
                        }
                    }

                    if( found ) polygons.Add(entry.Polyline);
                }

            return polygons;
        }

        #endregion

        #region Layer Event Handling

        #region Interactive node editing

        /// <summary>
        /// Filters out points from other map layers by name, then dispatches on the button. When
        /// both buttons are down, the right button wins.
        /// </summary>
        private void onDraggablePointMouseDown( object sender, KeyValuePair<string, Point> dragData)
        {
            if( EditMode == EditState.None ) return;

            var name = dragData.Key;
            if( !name.StartsWith(GEOMETRY_NODE_PREXIF) && name != POTENTIAL_NODE_NAME ) return;

            var rightButtonPressed = Mouse.RightButton == MouseButtonState.Pressed;
            var leftButtonPressed  = Mouse.LeftButton == MouseButtonState.Pressed;

            if( rightButtonPressed )
                onDraggablePointRightMouseDown(sender, name, dragData.Value);
            else if( leftButtonPressed )
                onDraggablePointLeftMouseDown(sender, name, dragData.Value);
        }

        /// <summary>
        /// A left click on the hover node inserts a vertex at the clicked point into the edge it
        /// marks. A left click on a real node starts a drag and records the undo snapshot, the
        /// starting validity and the original position for moveVertex.
        /// </summary>
        private void onDraggablePointLeftMouseDown( object sender, string name, Point point)
        {
            if( name == POTENTIAL_NODE_NAME )
            {
                var info = _potentialNodeInfo;
                if( info.Layer == null )
                {
                    // The layer can be missing when the hover entry was never given a geometry
                    // layer; the user is told, and the failure is logged with the layer's identity
                    // and the marked indices.
                    MessageBox.Show(@"It couldn't find the layer to add a new node.", @"Failed to add a new node");
                    CommonLib.Telemetry.TrackException(new ArgumentNullException(@"layer"));
                    CommonLib.Telemetry.TrackTrace(@$"Layer.TypeAndName={Layer?.TypeAndName}, LayerMapperId={Layer?.MapperId}, VertexIndex={info.VertexIndex}, VertexIndex2={info.VertexIndex2}", SeverityLevel.Information);
                    return;
                }

                var data = Tuple.Create((LayerVariables)info.Layer, info.VertexIndex, info.VertexIndex2, point);
                Commands.RegionInsertVertex.Execute(data, MapControl);
                return;
            }

            if( !_nodeInfos.TryGetValue(name, out var i) ) return;

            _draggingShapeInfo = i; 
            _dragUndoState = _draggingShapeInfo.Layer.GetGeometryState();
            _dragStartNoGeometryErrors = _draggingShapeInfo.Layer.IsGeometryValid() == GeometryValidityErrors.None;
            _dragUndoPoint = _draggingShapeInfo.Layer.Vertices[_draggingShapeInfo.VertexIndex];
            _interactionMode = InteractionMode.DraggingNode;
        }

        /// <summary>
        /// A right click on the hover node deletes the edge it marks; a right click on a real node
        /// deletes that vertex.
        /// </summary>
        private void onDraggablePointRightMouseDown( object sender, string name, Point point)
        {
            if( name == POTENTIAL_NODE_NAME && _potentialNodeInfo != null )
            {
                var data = Tuple.Create(_potentialNodeInfo.Layer, _potentialNodeInfo.VertexIndex, _potentialNodeInfo.VertexIndex2);
                Commands.RegionDeleteEdge.Execute(data, MapControl);
                return;
            }

            if( !_nodeInfos.TryGetValue(name, out var info) ) return;

            var data2 = Tuple.Create((LayerVariables)info.Layer, info.VertexIndex);
            Commands.RegionDeleteVertex.Execute(data2, MapControl);
        }

        /// <summary>
        /// Sent repeatedly while a node moves. Each event issues a move marked as dragging, so the
        /// map follows the mouse. The hover node is not in _nodeInfos and is never moved here.
        /// </summary>
        private void onDraggablePointDraggedEvent( object sender, KeyValuePair<string, Point> dragData)
        {
            //Node is being dragged
            if( EditMode == EditState.None ) return;

            string name = dragData.Key;
            if( !name.StartsWith(GEOMETRY_NODE_PREXIF) && name != POTENTIAL_NODE_NAME ) return;

            if( !_nodeInfos.TryGetValue(name, out var info) ) return;

            var pos = dragData.Value;
            moveVertex(info.Layer, info.VertexIndex, pos.X, pos.Y, dragging: true);
        }

        /// <summary>
        /// Issues the final non-dragging move only when a node drag is in progress and the reported
        /// position is not zero on either axis. The gesture is reset in all cases.
        /// </summary>
        private void onDraggablePointMouseUpEvent( object sender, KeyValuePair<string, Point> dragData)
        {
            if( EditMode == EditState.None ) return;

            var name = dragData.Key;
            if( !name.StartsWith(GEOMETRY_NODE_PREXIF) && name != POTENTIAL_NODE_NAME ) return;

            if( _interactionMode == InteractionMode.DraggingNode )
            {
                //When X is 0, it usually means that the node is being dragged (until its position is changed properly)
                if( Math.Abs(dragData.Value.X) >= double.Epsilon && Math.Abs(dragData.Value.Y) >= double.Epsilon )
                {
                    if( !_nodeInfos.TryGetValue(name, out var info) ) return;

                    var pos = dragData.Value;
                    moveVertex(info.Layer, info.VertexIndex, pos.X, pos.Y, dragging: false);
                }
            }

            _interactionMode = InteractionMode.None;
        }

        /// <summary>
        /// For a finished move in Edit mode on a region layer whose moved vertex now lies close to
        /// another, the user may merge them. Then shapes are cleared, vertices optimized, and the
        /// change from the drag-start snapshot to the new state is recorded as one geometry update
        /// before a full redraw. Otherwise a move command carries the drag flag and the original
        /// position.
        /// </summary>
        private void moveVertex( GeometryLayerVariables layer, int vertexIndex, double x, double y, bool dragging)
        {
            var region = Layer as RegionLayerVariables;
            //Optimize Layers
            if( EditMode == EditState.Edit && dragging == false && region is not null && region.CouldOptimizeLastMovedVertex() && MessageBoxHelper.ShowResult( @"This node is now very close to another node - Do you want to simplify your region to merge them?", @"Region Editing") == MessageBoxResult.Yes )
            {
                Clear();
                region.OptimizeVertices(_dragStartNoGeometryErrors);
                var data = Tuple.Create(Layer, _dragUndoState, region.GetGeometryState());
                ControlOverlays.Commands.UpdateGeometryParameters.Execute(data, MapControl);
                Update();
                return;
            }

            var pos = new Point(x, y);
            // The third tuple item is passed as 0 here.
            var data1 = Tuple.Create((LayerVariables)layer, vertexIndex, 0, pos, dragging, _dragUndoPoint);
            Commands.RegionMoveVertex.Execute(data1, MapControl);
        }

        #endregion

        #region Potential node editing

        /// <summary>
        /// -1 marks "no edge chosen"; UpdateOpacity checks this before showing the hover layer.
        /// </summary>
        private void invalidatePotentialNode()
        {
            _potentialNodeInfo.VertexIndex  = -1;
            _potentialNodeInfo.VertexIndex2 = -1;
            _potentialNodeInfo.RegionPolygon = null;
        }

        /// <summary>
        /// Finds the point on any polygon edge nearest to the cursor and moves the single hover
        /// node there when it lies within 50 map units. With no polygons the distance stays at
        /// double.MaxValue and the node is hidden.
        /// </summary>
        private void showPotentialNode( Point geoPosition, bool show)
        {
            if( !show )
            {
                ShowPotentialNode(false);
                return;
            }

            var nearestDistance = double.MaxValue;
            var nearestSegment  = default(Point);

            ShapeInfo info = null;
            if( Layer is GeometryLayerVariables layer )
            {
                foreach( var geometry in _polygonInfos.Select(p => p.Value.RegionPolygon) )
                {
                    for( var v = 0; v < geometry.Count; v++ )
                    {
                        var v1 = v == 0 ? geometry[geometry.Count - 1] : geometry[v - 1];
                        var v2 = geometry[v];

                        var point1 = layer.Vertices[v1];
                        var point2 = layer.Vertices[v2];

                        var nearest = PolyLineUtils.GetNearestPointOnLineSegment(point1, point2, geoPosition);

                        // Squared distance avoids a square root; the threshold is squared to
                        // match.
                        var distance = (geoPosition - nearest).LengthSquared;

                        if( distance < nearestDistance )
                        {
                            nearestDistance = distance;
                            info = new ShapeInfo(layer, geometry, v1, v2);
                            nearestSegment = nearest;
                        }
                    }
                }
            }

            // 50 * 50 = 2500. A cursor 30 units from an edge gives 900 and shows the node; one 60
            // units away gives 3600 and hides it.
            if( nearestDistance <= 50 * 50 )
            {
                var pi = _potentialNodeInfo;
                pi.Layer = info.Layer;
                pi.VertexIndex = info.VertexIndex;
                pi.VertexIndex2 = info.VertexIndex2;
                pi.PotentialVertex = info.PotentialVertex;

                var point = _potentialNode;
                point.CenterUtm = nearestSegment;

                MapControl.UpdateDraggablePointsLayer(MapperLayerPotentialNode, new List<DraggablePoint> { point }, true, false, 1);
                // Layer -1 puts the hover node under the editor's other layers.
                MapControl.SetLayerZIndex(MapperLayerPotentialNode, -1);
                ShowPotentialNode(true);

            }
            else
                ShowPotentialNode(false);
        }

        /// <summary>
        /// Hiding leaves the map layer in place at opacity 0 and clears the chosen edge, so later
        /// clicks cannot act on a stale edge. Showing uses the chosen layer's Opacity scaled by
        /// 1/100, or 0 when no layer was chosen.
        /// </summary>
        public void ShowPotentialNode( bool show)
        {
            if( Layer == null ) return;

            if( !show )
            {
                MapControl.SetLayerOpacity(MapperLayerPotentialNode, 0);
                invalidatePotentialNode();
            }
            else
            {
                var layer = _potentialNodeInfo.Layer;
                var opacity = layer != null ? layer.Opacity / 100 : 0;

                MapControl.SetLayerOpacity(MapperLayerPotentialNode, opacity);
            }
        }

        #endregion

        #region Layer Id

        public string MapperLayerNamePolygons => @"Polygons" + _layerId; 

        public string MapperLayerNameEdges => @"Edges" + _layerId; 

        public string MapperLayerNameNodes => @"Nodes" + _layerId; 

        /// <summary>
        /// 0 when there is no layer, so names still form, such as "Nodes0".
        /// </summary>
        private int _layerId
        {
            get {
                if( Layer == null ) return 0;

                return Layer.Id;
            }
        }

        #endregion

        #region Layer Editing

        private void onMapperMouseDoubleClick( object sender, MouseButtonEventArgs e)
        {
            var pos = MapControl.CoordinateConverter.PixelToReal_Point(e.GetPosition(MapControl));

            switch( EditMode )
            {
                case EditState.Cut:
                    break;
                case EditState.NewGeometry:
                    break;
            }
        }

        /// <summary>
        /// Cut and NewGeometry clicks are handled here. Edit-mode clicks arrive through the
        /// draggable point events instead. In NewGeometry the second press of a double click, where
        /// ClickCount is above 1, finishes the polygon.
        /// </summary>
        private void onMapperMouseDown( object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            switch( EditMode )
            {
                case EditState.Cut:
                    processMouseDown_Cut(e.location_Real);
                    break;

                case EditState.NewGeometry:
                    if( e.MouseEventArgs.ClickCount > 1 )
                        processMouseDoubleClick_NewGeometry(e.location_Real);
                    else
                        processMouseDown_NewGeometry(e.location_Real);
                    break;
            }
        }

        private void onMapperMouseMove( object sender, MapControl.OnMouseMoveEventArgs e)
        {
            switch( EditMode )
            {
                case EditState.Cut:
                    processMouseMove_Cut(e.location_Real);
                    break;

                case EditState.NewGeometry:
                    processMouseMove_NewGeometry(e.location_Real);
                    break;

                case EditState.Edit:
                    processMouseMove_EditAll(sender, e);
                    break;
            }
        }

        /// <summary>
        /// Hides the hover node so it does not stay on screen after the cursor leaves the map.
        /// </summary>
        private void onMapperMouseLeave( object sender, MouseEventArgs e)
        {
            ShowPotentialNode(false);
        }

        private void onMapperShapeMouseDown( object sender, OnShapeMouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// The hover node is searched for only while no gesture is in progress. A hit test at the
        /// cursor's pixel position collects every visual there. The first one that resolves to a
        /// known edge (a Path with an int Tag) or a known node (a tagged node shape) stops the
        /// search, so at most one of the two is found. Both highlight calls still run, so the other
        /// highlight is cleared.
        /// </summary>
        private void processMouseMove_EditAll( object sender, MapControl.OnMouseMoveEventArgs e)
        {
            //Save ourselves a bunch of processing while dragging node
            var draggingPotential = _interactionMode == InteractionMode.None;
            showPotentialNode(e.location_Real, draggingPotential);

            ShapeInfo edgeInfo = null;
            ShapeInfo nodeInfo = null;

            _shapesHitResult.Clear();
            VisualTreeHelper.HitTest(MapControl, null, ShapeHitTestResult, new PointHitTestParameters(e.location_Pixel));

            foreach( var dependencyObject in _shapesHitResult )
            {
                //Check if the nearest shape is an edge
                if( dependencyObject is Path path && path.Tag is int )
                {
                    var id = (int)path.Tag;
                    _edgeInfos.TryGetValue(id, out edgeInfo);

                    if( edgeInfo != null ) break;
                }
                
                //Check if the nearest shape is a node
                if( dependencyObject is Ellipse || dependencyObject is Rectangle || dependencyObject is System.Windows.Shapes.Polygon ) //These are the known shapes that represent the DraggablePoint 'node'
                {
                    var name = ( (System.Windows.Shapes.Shape)dependencyObject ).Tag as string;
                    if( name == null || name.Length == 0 ) continue;

                    if( name == POTENTIAL_NODE_NAME )
                        nodeInfo = _potentialNodeInfo;
                    else
                        _nodeInfos.TryGetValue(name, out nodeInfo);

                    if( nodeInfo != null ) break;
                }
            }

            highlightEdge(edgeInfo);
            highlightNodePolygons(nodeInfo);
        }

        /// <summary>
        /// Keeps every visual under the point and continues, so the loop above can skip shapes that
        /// do not belong to this editor.
        /// </summary>
        public HitTestResultBehavior ShapeHitTestResult( HitTestResult result)
        {
            _shapesHitResult.Add(result.VisualHit);

            return HitTestResultBehavior.Continue;
        }

        /// <summary>
        /// A null polygon applies the fill to every polygon; otherwise only the first entry with
        /// that region polygon changes. The changed shapes are then pushed to the map in one
        /// update.
        /// </summary>
        public void SetPolygonFill( RegionPolygon polygon, Brush fill)
        {
            var polygons = new List<IShape>();

            foreach( var pi in _polygonInfos.Values )
            {
                if( polygon == null || pi.RegionPolygon == polygon ) //Reset all polygons if the argument is null
                {
                    pi.Polyline.Fill = fill;
                    polygons.Add(pi.Polyline);

                    if( polygon != null ) break;
                }
            }

            MapControl.UpdateInteractiveShapes(MapperLayerNamePolygons, polygons);
        }

        /// <summary>
        /// Only polygon-with-holes shapes take the fill, but the whole list is pushed to the map. A
        /// null or empty list does nothing.
        /// </summary>
        private void setPolygonsFill( string layerName, List<IShape> shapes, Brush fill)
        {
            if( shapes == null || shapes.Count == 0 ) return;

            foreach( var shape in shapes )
            {
                if( shape is ShapePolyLineWithHoles polyShape ) 
                    polyShape.Fill = fill;
            }

            MapControl.UpdateInteractiveShapes(layerName, shapes);
        }

        private void processShapeMouseDown( object sender, OnShapeMouseButtonEventArgs e)
        {
            if( e.MouseButtonEventArgs.RightButton == MouseButtonState.Pressed )
                if( e.Shape is ShapeLine shapeline && _edgeInfos.TryGetValue(e.Shape.Id, out var info))
                {
                    var data = Tuple.Create(info.Layer, info.VertexIndex, info.VertexIndex2);
                    Commands.RegionDeleteEdge.Execute(data, MapControl);
                }
        }

        /// <summary>
        /// Restores the previously highlighted edge to normal width and clears its polygon fills
        /// when the edge changes, then widens the new edge and tints the polygons that share it.
        /// Returns true only when an edge is highlighted. Passing the same edge again reapplies the
        /// highlight.
        /// </summary>
        private bool highlightEdge( ShapeInfo edgeInfo)
        {
            ShapeLine shapeLine;

            if( _highlightedEdgeInfo != null && _highlightedEdgeInfo != edgeInfo )
            {
                shapeLine = _highlightedEdgeInfo.Edge;
                shapeLine.LineWidth = LineThickness;
                MapControl.UpdateInteractiveShapes(MapperLayerNameEdges, new List<IShape>{ shapeLine });

                var layer = MapperLayerNamePolygons;
                setPolygonsFill(layer, _highlightedPolygons, _transparentBrush);
                _highlightedPolygons = null;
                _highlightedEdgeInfo = null;
            }

            if( edgeInfo != null )
            {
                shapeLine = edgeInfo.Edge;
                shapeLine.LineWidth = ActiveLineThickness;
                MapControl.UpdateInteractiveShapes(MapperLayerNameEdges, new List<IShape>{ shapeLine });

                var layer    = MapperLayerNamePolygons;
                var polygons = getEdgePolygonShapes(edgeInfo.VertexIndex, edgeInfo.VertexIndex2);
                setPolygonsFill(layer, polygons, RelatedPolygonBrush);

                _highlightedPolygons = polygons;
                _highlightedEdgeInfo = edgeInfo;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Node counterpart of highlightEdge. It tints every polygon using the vertex and shares
        /// _highlightedPolygons with the edge highlight, which processMouseMove_EditAll calls
        /// first.
        /// </summary>
        private void highlightNodePolygons( ShapeInfo nodeInfo)
        {
            if( _highlightedNodeInfo != null && _highlightedNodeInfo != nodeInfo )
            {
                var layer = MapperLayerNamePolygons;
                setPolygonsFill(layer, _highlightedPolygons, _transparentBrush);
                _highlightedNodeInfo = null;
                _highlightedPolygons = null;
            }

            if( nodeInfo != null )
            {
                var layer    = MapperLayerNamePolygons;
                var polygons = getNodePolygonShapes(nodeInfo.VertexIndex);
                setPolygonsFill(layer, polygons, RelatedPolygonBrush);

                _highlightedNodeInfo = nodeInfo;
                _highlightedPolygons = polygons;
            }
        }

        /// <summary>
        /// Hidden keeps the node layer on the map but invisible.
        /// </summary>
        private void showNodes( bool show)
        {
            var visibility = show ? Visibility.Visible : Visibility.Hidden;
            MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, visibility);
        }

        private void setZIndex( int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameEdges, zIndex + 2);
            MapControl.SetLayerZIndex(MapperLayerNamePolygons, zIndex);
        }

        #endregion

        #region Events

        /// <summary>
        /// The _active flag keeps handlers from being subscribed twice when EditMode is set
        /// repeatedly; Deactivate checks the same flag.
        /// </summary>
        public void Activate()
        {
            if( _active ) return;

            MapControl.MouseDoubleClick             += onMapperMouseDoubleClick;

            MapControl.DraggablePointMouseDownEvent += onDraggablePointMouseDown;
            MapControl.DraggablePointDraggedEvent   += onDraggablePointDraggedEvent;
            MapControl.DraggablePointMouseUpEvent   += onDraggablePointMouseUpEvent;

            MapControl.ShapeMouseDown               += onMapperShapeMouseDown;

            MapControl.OnMouseDownEvent             += onMapperMouseDown;
            MapControl.OnMouseMoveEvent             += onMapperMouseMove;
            MapControl.OnMouseLeaveEvent            += onMapperMouseLeave;

            _active = true;
        }

        public void Deactivate()
        {
            if( !_active ) return;

            MapControl.MouseDoubleClick             -= onMapperMouseDoubleClick;

            MapControl.DraggablePointMouseDownEvent -= onDraggablePointMouseDown;
            MapControl.DraggablePointDraggedEvent   -= onDraggablePointDraggedEvent;
            MapControl.DraggablePointMouseUpEvent   -= onDraggablePointMouseUpEvent;

            MapControl.ShapeMouseDown               -= onMapperShapeMouseDown;

            MapControl.OnMouseDownEvent             -= onMapperMouseDown;
            MapControl.OnMouseMoveEvent             -= onMapperMouseMove;
            MapControl.OnMouseLeaveEvent            -= onMapperMouseLeave;

            _active = false;
        }

        /// <summary>
        /// Subscribed only by the editor registered on the layer. "Geometry" rebuilds everything,
        /// while "Vertex" updates only the last moved vertex and then the thumbnail.
        /// </summary>
        protected virtual void OnLayerPropertyChanged( object sender, PropertyChangedEventArgs args)
        {
            var layer = Layer as GeometryLayerVariables;
            var propertyName = args.PropertyName;

            switch( propertyName )
            {
                case @"Opacity":
                    UpdateOpacity();
                    break;

                case @"IsActive":
                    UpdateActiveState();
                    break;

                case @"Geometry":
                    Update();
                    break;

                case @"Vertex":
                    UpdateNode(layer.LastMovedVertex);
                    Layer.UpdateThumbview();
                    break;
            }
        }

        /// <summary>
        /// Layer opacity is scaled by 1/100 for the map layers. The hover layer is only changed
        /// while it marks an edge, so a hidden hover node stays hidden.
        /// </summary>
        protected virtual void UpdateOpacity()
        {
            var opacity = Layer.Opacity / 100;

            MapControl.SetLayerOpacity(MapperLayerNameNodes,    opacity);
            MapControl.SetLayerOpacity(MapperLayerNamePolygons, opacity);
            MapControl.SetLayerOpacity(MapperLayerNameEdges,    opacity);

            if( _potentialNodeInfo.VertexIndex >= 0 )
                MapControl.SetLayerOpacity(MapperLayerPotentialNode, opacity);
        }

        /// <summary>
        /// An inactive layer keeps its editor and subscriptions; only its map layers are removed
        /// until it is active again.
        /// </summary>
        protected virtual void UpdateActiveState()
        {
            if( Layer.IsActive )
            {
                Update();
                UpdateOpacity();
            }
            else
                Clear();
        }

        /// <summary>
        /// Removes the nodes, polygons, edges and hover layers. The cut line and drawing layers are
        /// removed by the EditMode setter instead.
        /// </summary>
        public void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNamePolygons);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameEdges);
            MapControl.DeleteDraggablePointsLayers(MapperLayerPotentialNode);
        }

        /// <summary>
        /// Unsubscribes map events, stops following the layer (if registered) and removes the
        /// shapes, in that order.
        /// </summary>
        public virtual void OnDeleted()
        {
            Deactivate();
            if( !_isPrintEditor && Layer != null ) Layer.PropertyChanged -= OnLayerPropertyChanged;
            Clear();
        }

        #endregion

        #region Cut lines

        private Point _cutLineStart;


        /// <summary>
        /// Two-press gesture. A left press starts the cut line, except at exactly the point where
        /// the last cut or drawing ended. The next press of either button removes the line and ends
        /// the gesture; only a left press issues the split. Before splitting, in Cut mode, the user
        /// may choose to simplify active region layers that have vertices very close together.
        /// </summary>
        private void processMouseDown_Cut( Point geoLocation)
        {
            var leftButtonPressed = Mouse.LeftButton == MouseButtonState.Pressed;
            if( _interactionMode != InteractionMode.DraggingCutLine )
            {
                if( leftButtonPressed && geoLocation != _lastDrawPoint )
                {
                    _cutLineStart = geoLocation;
                    _interactionMode = InteractionMode.DraggingCutLine;
                    updateCutLine(geoLocation, geoLocation);
                }
            }
            else
            {
                deleteCutLine();
                _interactionMode = InteractionMode.None;
                if( leftButtonPressed )
                {
                    var hasMultipleVertextInLayer = false;
                    if( EditMode == EditState.Cut )
                    {
                        // A null TargetLayersCollection counts as no layer to simplify.
                        hasMultipleVertextInLayer = TargetLayersCollection?.Any(L => L is RegionLayerVariables { IsActive: true } R && R.CouldOptimizeVertices()) is true;
                        if( hasMultipleVertextInLayer )
                        {
                            hasMultipleVertextInLayer = MessageBoxHelper.ShowResult(@"Some nodes are very close together - Do you want to simplify your active region(s) now?", @"Region Splitting") == MessageBoxResult.Yes;
                        }
                    }
                    var data = Tuple.Create(Layer, _cutLineStart, geoLocation, hasMultipleVertextInLayer);
                    Commands.RegionSplit.Execute(data, MapControl);
                }
                // Remembered so that a press at this same point does not start a new cut at once.
                _lastDrawPoint = geoLocation;
            }
        }

        /// <summary>
        /// Only the end point follows the mouse; the start stays at the first press.
        /// </summary>
        private void processMouseMove_Cut( Point geoLocation)
        {
            if( _interactionMode == InteractionMode.DraggingCutLine ) updateCutLine(geoLocation);
        }

        /// <summary>
        /// Moves only the end and re-applies the z-index two above ZIndex, level with the edges.
        /// </summary>
        private void updateCutLine( Point endPoint)
        {
            _cutLine.EndPoint = endPoint;
            MapControl.UpdateInteractiveShapes(MapperLayerCutLine, new List<IShape>{ _cutLine });
            MapControl.SetLayerZIndex(MapperLayerCutLine, ZIndex + 2);
        }

        /// <summary>
        /// Sets both ends; the press that starts a cut uses it with the same point for a
        /// zero-length line.
        /// </summary>
        private void updateCutLine( Point startPoint, Point endPoint)
        {
            _cutLine.StartPoint = startPoint;
            _cutLine.EndPoint = endPoint;

            MapControl.UpdateInteractiveShapes(MapperLayerCutLine, new List<IShape>{ _cutLine });
        }

        private void deleteCutLine()
        {
            MapControl.DeleteInteractiveVectorLayer(MapperLayerCutLine);
        }

        #endregion

        #region Add geometry

        /// <summary>
        /// Shared by cut and drawing: a press at exactly the last finished point is ignored in
        /// both.
        /// </summary>
        private Point _lastDrawPoint;

        /// <summary>
        /// The first left press, unless at the last finished point, starts a polygon; each later
        /// left press adds a point; a right press during drawing cancels it.
        /// </summary>
        private void processMouseDown_NewGeometry( Point geoLocation)
        {
            var leftButtonPressed = Mouse.LeftButton == MouseButtonState.Pressed;
            var rightButtonPressed = Mouse.RightButton == MouseButtonState.Pressed;

            if( _interactionMode != InteractionMode.DraggingNewGeometry )
            {
                if( leftButtonPressed && geoLocation != _lastDrawPoint )
                {
                    _interactionMode = InteractionMode.DraggingNewGeometry;
                    addNewGeometryPoint(geoLocation);
                }
            }
            else
            {
                if( leftButtonPressed )
                {
                    addNewGeometryPoint(geoLocation);
                }
                else if( rightButtonPressed )
                {
                    _interactionMode = InteractionMode.None;
                    deleteNewGeometry();
                }
            }
        }

        /// <summary>
        /// The drawn array is a closed ring whose last point repeats the first. Clicks A, B, C give
        /// [A,B,C,C,A]: pointsCount 4, the duplicate C drops it to 3, and [A,B,C] is sent. Fewer
        /// than three distinct points send nothing. Counter-clockwise input is reversed, so the
        /// command always gets clockwise points. The drawing is discarded in every case.
        /// </summary>
        private void processMouseDoubleClick_NewGeometry( Point geoLocation)
        {
            var points = _newGeometryLine.Points;

            if( points != null && points.Length >= 4 )
            {
                var pointsCount = points.Length - 1;
                if( points[pointsCount - 1] == points[pointsCount - 2] ) pointsCount--; //Remove duplicate end point

                if( pointsCount >= 3 )
                {
                    var points2 = new Point[pointsCount];
                    Array.Copy(points, points2, points2.Length);

                    if( !PolygonMath.WindingIsClockwise(new List<Point>(points2)) ) points2 = invertPointOrder(points2);

                    var data = Tuple.Create(Layer, points2);
                    Commands.RegionAddGeometry.Execute(data, MapControl);
                }

                _lastDrawPoint = geoLocation;
            }

            _interactionMode = InteractionMode.None;
            deleteNewGeometry();
        }

        /// <summary>
        /// Reverses a copy: [A,B,C] becomes [C,B,A]. Null returns null.
        /// </summary>
        private Point[] invertPointOrder( Point[] points)
        {
            if( points == null ) return null;

            var cnt     = points.Length;
            var inverse = new Point[cnt];

            for( var p = 0; p < cnt; p++ ) inverse[cnt - 1 - p] = points[p];

            return inverse;
        }

        /// <summary>
        /// Rubber band: with two points the second follows the mouse; with more, the point before
        /// the closing copy of the first does. Before the first click Points is null and nothing is
        /// drawn.
        /// </summary>
        private void processMouseMove_NewGeometry( Point geoLocation)
        {
            var points = _newGeometryLine.Points;
            if( points == null ) return;

            if( points.Length == 2 )
                points[1] = geoLocation;
            else if( points.Length > 2 ) points[points.Length - 2] = geoLocation;

            MapControl.UpdateInteractiveShapes(MapperLayerNewGeometry, new List<IShape>{ _newGeometryLine });
        }

        /// <summary>
        /// Keeps the line closed and a floating last point ready for the mouse. The first click P
        /// gives [P,P]; a second click Q on [P,P] gives [P,P,Q,P] (the middle P having followed the
        /// mouse to Q); later clicks insert before the closing point.
        /// </summary>
        private void addNewGeometryPoint( Point point)
        {
            var points = _newGeometryLine.Points;
            Point[] newPoints;

            if( points == null || points.Length == 0 )
            {
                newPoints = new Point[2];
                newPoints[0] = point;
                newPoints[1] = point;
            }
            else if( points.Length == 2 )
            {
                newPoints = new Point[4];
                newPoints[0] = points[0];
                newPoints[1] = points[1];
                newPoints[2] = point;
                newPoints[3] = points[0];
            }
            else
            {
                newPoints = new Point[points.Length + 1];
                for( var p = 0; p < points.Length; p++ ) newPoints[p] = points[p];

                newPoints[newPoints.Length - 2] = point;
                newPoints[newPoints.Length - 1] = newPoints[0];
            }

            _newGeometryLine.Points = newPoints;

            MapControl.UpdateInteractiveShapes(MapperLayerNewGeometry, new List<IShape>{ _newGeometryLine });
        }

        /// <summary>
        /// Nulling the backing field makes the next access build a fresh line with no points.
        /// </summary>
        private void deleteNewGeometry()
        {
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNewGeometry);
            _newGeometryLine_ = null;
        }

        #endregion

        #endregion
    }
}
