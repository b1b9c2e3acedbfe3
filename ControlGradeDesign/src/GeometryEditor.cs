/*
 * Draws the polygons, edges and vertices of geometry layers on a MapControl and turns mouse input
 * on them into region commands executed against the map control: move, insert or delete a vertex,
 * delete an edge, split, and add geometry. addLayer builds the shapes and records a ShapeInfo for
 * each, keyed by shape id or node name, so map events and hit tests can be traced back to a layer,
 * polygon and vertex indices. Setting EditMode cancels any half-finished interaction, shows or
 * hides the vertex nodes, sets the cursor and subscribes to or unsubscribes from the map events.
 * The Edit, Cut and NewGeometry modes then send mouse down, move and double-click events to their
 * own handlers, which keep their state in _interactionMode between calls. The editor only issues
 * commands; it redraws from the layer's data when Update or UpdateNode is called.
 */
using CommonLib;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using Mapper;
using Mapper.HelperCode;
using ScriptableActions;
using Shapes;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlGradeDesign {
    /// <summary>
    /// Visual design time editing of region geometry on a MapControl.
    /// </summary>
    public class GeometryEditor {
        /// <summary>
        /// Largest distance, in the map's real coordinates, between the cursor and the nearest edge
        /// midpoint at which the insert-vertex marker is still shown; showPotentialNode compares it
        /// with the plain distance given by Vector.Length.
        /// </summary>
        private const double POTENTIAL_NODE_VISIBILITY_DISTANCE2 = 90000;
        /// <summary>
        /// Point name of the single insert-vertex marker; the mouse handlers compare names against
        /// it to tell the marker apart from real vertex nodes, whose names start with Node.
        /// </summary>
        private const string POTENTIAL_NODE_NAME = "PNode";

        /// <summary>
        /// Shared by every editor instance and pre-incremented, so the first id is 1. Each polygon,
        /// edge and node gets its own id, which keys _polygonInfos and _edgeInfos, forms node
        /// names, and is passed to the shapes so hit tests and shape events can map back to their
        /// ShapeInfo.
        /// </summary>
        private static volatile int _shapeId = 0;

        /// <summary>
        /// Which tool is active; it is set through EditMode, whose setter also rewires events and
        /// the cursor.
        /// </summary>
        public enum EditState {
            None,
            Edit,
            NewGeometry,
            Cut,
        }
        /// <summary>
        /// What the current tool is doing between mouse events; every EditMode assignment resets it
        /// to None.
        /// </summary>
        public enum InteractionMode {
            None,
            DraggingNode,
            DraggingCutLine,
            DraggingNewGeometry,
            MultiSplitActive
        }

        /// <summary>
        /// Z-index used by the single-argument constructor; polygons are drawn at the z-index,
        /// edges one above and the cut line two above.
        /// </summary>
        private const int DEFAULT_ZINDEX = 0;

        /// <summary>
        /// Outline colour for edges and polygons; edges use LineThickness normally and
        /// ActiveLineThickness while hovered.
        /// </summary>
        public System.Windows.Media.Color LineColor { get; set; } = System.Windows.Media.Colors.Red;
        public double LineThickness { get; set; } = 2;
        public double ActiveLineThickness { get; set; } = 4;
        public System.Windows.Media.Color CutLineColor { get; set; } = System.Windows.Media.Colors.Red;
        public double CutLineThickness { get; set; } = 2;

        /// <summary>
        /// Colours and pixel size of vertex nodes and the marker, read when a node is created, so
        /// later changes only affect nodes built afterwards.
        /// </summary>
        public System.Windows.Media.Color NodeColor { get; set; } = System.Windows.Media.Colors.Red;
        public System.Windows.Media.Color PotentialNodeColor { get; set; } = System.Windows.Media.Colors.Cyan;
        public double NodeSize { get; set; } = 12;

        /// <summary>
        /// Translucent yellow fill applied to the polygons that touch a hovered edge or vertex.
        /// </summary>
        public System.Windows.Media.Brush RelatedPolygonBrush { get; set; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(64, 255, 255, 0));
        private System.Windows.Media.SolidColorBrush __transparentBrush = null;
        /// <summary>
        /// Lazily created, fully transparent brush; polygons are drawn with it so only their
        /// outline shows, and a highlight is undone by setting it back.
        /// </summary>
        private System.Windows.Media.Brush _transparentBrush { get { return __transparentBrush == null ? __transparentBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0)) : __transparentBrush; } }

        /// <summary>
        /// Prefix of every map layer name this editor creates, so editors with different prefixes
        /// get distinct layer names on one MapControl.
        /// </summary>
        public string MapperLayerPrefix { get; set; } = "GeometryEditor";
        public string MapperLayerPotentialNode { get { return MapperLayerPrefix + "PotentialNode"; } }
        public string MapperLayerCutLine { get { return MapperLayerPrefix + "CutLine"; } }
        public string MapperLayerNewGeometry { get { return MapperLayerPrefix + "NewGeometry"; } }

        /// <summary>
        /// Layers currently drawn by this editor; addLayer appends, RemoveLayer removes, and the
        /// sync in Update compares this list with the active layers.
        /// </summary>
        private List<ControlLayerManagement.Models.GeometryLayerVariables> _editorLayers = new List<ControlLayerManagement.Models.GeometryLayerVariables>();
        /// <summary>
        /// Edge lines, polygon outlines and vertex nodes of each drawn layer, kept so RemoveLayer
        /// knows which map layers exist and setZIndex can restack them.
        /// </summary>
        private Dictionary<ControlLayerManagement.Models.GeometryLayerVariables, List<Shapes.IShape>> _layerEdges = new Dictionary<ControlLayerManagement.Models.GeometryLayerVariables, List<Shapes.IShape>>();
        private Dictionary<ControlLayerManagement.Models.GeometryLayerVariables, List<Shapes.IShape>> _layerPolygons = new Dictionary<ControlLayerManagement.Models.GeometryLayerVariables, List<Shapes.IShape>>();
        private Dictionary<ControlLayerManagement.Models.GeometryLayerVariables, List<DraggablePoint>> _layerNodes = new Dictionary<ControlLayerManagement.Models.GeometryLayerVariables, List<DraggablePoint>>();

        private Dictionary<int, List<Shapes.IShape>> _vertexPolygons = new Dictionary<int, List<Shapes.IShape>>();
        /// <summary>
        /// ShapeInfo per polygon outline and per edge line, keyed by shape id, and per vertex node,
        /// keyed by node name; RemoveLayer rebuilds these dictionaries without the removed layer's
        /// entries.
        /// </summary>
        private Dictionary<int, ShapeInfo> _polygonInfos = new Dictionary<int, ShapeInfo>();
        private Dictionary<int, ShapeInfo> _edgeInfos = new Dictionary<int, ShapeInfo>();
        private Dictionary<string, ShapeInfo> _nodeInfos = new Dictionary<string, ShapeInfo>();

        /// <summary>
        /// Vertex position and geometry state captured when a node drag starts; the position is
        /// passed to every RegionMoveVertex command of that drag.
        /// </summary>
        private System.Windows.Point _dragUndoPoint;
        private ControlLayerManagement.Models.GeometryState _dragUndoState;
        /// <summary>
        /// Node info of the drag in progress, set by a left press on a vertex node.
        /// </summary>
        private ShapeInfo _draggingShapeInfo = null;
        private InteractionMode _interactionMode = InteractionMode.None;
        /// <summary>
        /// Edge and vertex currently highlighted by hover, and the polygon shapes whose fill was
        /// changed for that highlight; the fill is reset from this list before a new highlight is
        /// applied.
        /// </summary>
        private ShapeInfo _highlightedEdgeInfo = null;
        private ShapeInfo _highlightedNodeInfo = null;
        private List<Shapes.IShape> _highlightedPolygons = null;
        private ShapeLine __cutLine = null;
        /// <summary>
        /// Dashed cut preview, created on first use with the cut colour and thickness in effect at
        /// that moment; it is reused across cuts and only its endpoints change.
        /// </summary>
        private Shapes.ShapeLine _cutLine {
            get {
                if (__cutLine == null) {
                    __cutLine = new Shapes.ShapeLine() { DisplayLabel = false, StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(0, 0), LineColor = CutLineColor, LineWidth = CutLineThickness, Dash = System.Windows.Media.DashStyles.Dash };
                }
                return __cutLine;
            }
        }
        /// <summary>
        /// Real-coordinate point where the current cut began; it is paired with the point of the
        /// second press for RegionSplit.
        /// </summary>
        private System.Windows.Point _cutLineStart;
        private Shapes.ShapePolyLine __newGeometryLine = null;
        /// <summary>
        /// Closed polyline previewing a new geometry; deleteNewGeometry drops it, so the next use
        /// starts empty with the current LineColor and LineThickness.
        /// </summary>
        private Shapes.ShapePolyLine _newGeometryLine {
            get {
                if (__newGeometryLine == null) {
                    __newGeometryLine = new Shapes.ShapePolyLine() { DisplayLabel = false, LineColor = LineColor, LineWidth = LineThickness };
                }
                return __newGeometryLine;
            }
        }
        private DraggablePoint __potentialNode = null;
        /// <summary>
        /// Single marker offered at the midpoint of the nearest edge; creating it also stores it in
        /// _potentialNodeInfo, so both refer to the same point.
        /// </summary>
        private DraggablePoint _potentialNode {
            get {
                if (__potentialNode == null) {
                    __potentialNode = new Mapper.HelperCode.DraggablePoint() {
                        CenterUtm = new System.Windows.Point(0, 0),
                        DisplayName = false,
                        PointName = POTENTIAL_NODE_NAME,
                        PointToolTip = "Click to insert vertex at this location",
                        DraggablePointType = DraggablePointTypes.Circle,
                        FillColor = PotentialNodeColor,
                        PixelWidth = NodeSize,
                        PixelHeight = NodeSize
                    };
                    _potentialNodeInfo.DraggablePoint = __potentialNode;
                }
                return __potentialNode;
            }
        }
        private ShapeInfo __potentialNodeInfo = null;
        /// <summary>
        /// Records which edge the insert-vertex marker stands for: its layer, the edge's two vertex
        /// indices and its midpoint. Indices of -1 mean no edge is selected.
        /// </summary>
        private ShapeInfo _potentialNodeInfo {
            get {
                if (__potentialNodeInfo == null) {
                    __potentialNodeInfo = new ShapeInfo(null, null) { IsPotentialNode = true };
                }
                return __potentialNodeInfo;
            }
        }
        private EditState _editMode = EditState.None;
        /// <summary>
        /// Every assignment, even of the current value, cancels any drag, cut or drawing in
        /// progress and removes the marker, cut line and preview layers before the new mode is
        /// applied.
        /// </summary>
        public EditState EditMode {
            get { return _editMode; }
            set {
                _editMode = value;
                _interactionMode = InteractionMode.None;
                deleteCutLine();
                deleteNewGeometry();
                deletePotentialNode();
                // Map events stay subscribed in every mode except None.
                bool handle = true;
                switch (_editMode) {
                    case EditState.None:
                        showNodes(false);
                        this.Mapper.Cursor = null;
                        handle = false;
                        break;
                    case EditState.NewGeometry:
                        showNodes(false);
                        this.Mapper.Cursor = System.Windows.Input.Cursors.Cross;
                        break;
                    case EditState.Edit:
                        showNodes(true);
                        this.Mapper.Cursor = null;
                        break;
                    case EditState.Cut:
                        showNodes(false);
                        this.Mapper.Cursor = System.Windows.Input.Cursors.Pen;
                        break;
                }
                handleMapperEvents(handle);
            }
        }

        private int _zIndex = 0;
        /// <summary>
        /// A change restacks the existing polygon and edge layers; node layers keep their own
        /// z-index.
        /// </summary>
        public int ZIndex {
            get { return _zIndex; }
            set {
                if (value == _zIndex) { return; }
                _zIndex = value;
                setZIndex(_zIndex);
            }
        }

        public GeometryEditor(MapControl mapper) : this(mapper, DEFAULT_ZINDEX) { }
        /// <summary>
        /// Only stores the z-index. No layers exist yet, and map events are not subscribed until
        /// EditMode is set to a mode other than None.
        /// </summary>
        public GeometryEditor(MapControl mapper, int zIndex) {
            this.Mapper = mapper;
            _zIndex = zIndex;
        }

        private LayerVariablesCollection _layers = new LayerVariablesCollection();
        /// <summary>
        /// Assigning a new collection replaces the layers and redraws them through the full sync in
        /// Update.
        /// </summary>
        public LayerVariablesCollection Layers {
            get {
                return _layers;
            }
            set {
                _layers = value;
                Update(_layers, null, true, false);
            }
        }

        public MapControl Mapper { get; set; }

        /// <summary>
        /// Forces a full rebuild: every non-null layer in the collection is removed first, so the
        /// sync below adds each active one again from its current geometry.
        /// </summary>
        public void Update(ControlLayerManagement.Models.LayerVariablesCollection layers) {
            foreach (ControlLayerManagement.Models.GeometryLayerVariables item in layers) {
                if (item != null) {
                    this.RemoveLayer(item);
                }
            }

            this.Update(layers, null, true, false);
        }

        /// <summary>
        /// When only one item changed, only its opacity is refreshed. Otherwise the drawn layers
        /// are synced with the active ones: inactive layers are removed, layers already drawn get
        /// their opacity refreshed, and new ones are built by addLayer. A null collection keeps the
        /// current one.
        /// </summary>
        public void Update(ControlLayerManagement.Models.LayerVariablesCollection layers, ControlLayerManagement.Models.GeometryLayerVariables layer, bool collectionChanged, bool itemChanged) {
            if (layers != null) { _layers = layers; }
            // Hover state may point at shapes that are rebuilt below, so it is dropped and the
            // marker hidden first.
            _highlightedEdgeInfo = null;
            this.ShowPotentialNode(false);

            if (!collectionChanged && itemChanged && layer != null) {
                Update(layer);
                return;
            }

            // Only layers returned by GetActive are drawn.
            var activeLayers = _layers.GetActive();

            var removeThese = new List<ControlLayerManagement.Models.GeometryLayerVariables>();
            foreach (var l in _editorLayers) {
                if (!activeLayers.Contains(l)) {
                    removeThese.Add(l);
                }
            }
            foreach (var l in removeThese) {
                this.RemoveLayer(l);
            }

            foreach (ControlLayerManagement.Models.GeometryLayerVariables l in activeLayers) {
                if (_editorLayers.Contains(l)) {
                    this.Update(l);
                } else {
                    this.addLayer(l);
                }
            }
        }

        public void Update(ControlLayerManagement.Models.GeometryLayerVariables layer) {
            Update(layer, false);
        }

        /// <summary>
        /// Without a geometry change only the opacity is updated; with one, the layer's shapes are
        /// discarded and rebuilt, which gives them new ids and node names.
        /// </summary>
        public void Update(ControlLayerManagement.Models.GeometryLayerVariables layer, bool geometryChanged) {
            if (!geometryChanged) {
                Update(layer, null);
            } else {
                _highlightedEdgeInfo = null;
                this.ShowPotentialNode(false);
                this.RemoveLayer(layer);
                addLayer(layer);
            }
        }

        public void Update(ControlLayerManagement.Models.GeometryLayerVariables layer, double? opacity) {
            if (opacity == null) {
                // Layer opacity is held as a percentage and divided by 100 for the map control;
                // the same value is applied to the polygon, edge and node layers.
                opacity = layer.Opacity / 100;
            }

            this.Mapper.SetLayerOpacity(this.GetMapperLayerNamePolygons(layer), opacity.Value);
            this.Mapper.SetLayerOpacity(this.GetMapperLayerNameEdges(layer), opacity.Value);
            this.Mapper.SetLayerOpacity(this.GetMapperLayerNameNodes(layer), opacity.Value);
        }

        /// <summary>
        /// Deletes the layer's map layers and drops its ShapeInfo entries. Each part is checked
        /// separately, so removing a layer that was never added does nothing.
        /// </summary>
        public void RemoveLayer(ControlLayerManagement.Models.GeometryLayerVariables layer) {
            if (_layerPolygons.TryGetValue(layer, out _)) {
                this.Mapper.DeleteInteractiveVectorLayer(GetMapperLayerNamePolygons(layer));
                _layerPolygons.Remove(layer);

                var lixs = new Dictionary<int, ShapeInfo>();
                foreach (var lix in _polygonInfos) {
                    if (lix.Value.Layer != layer) { lixs.Add(lix.Key, lix.Value); }
                }
                _polygonInfos = lixs;
            }

            if (_layerEdges.TryGetValue(layer, out _)) {
                this.Mapper.DeleteInteractiveVectorLayer(GetMapperLayerNameEdges(layer));
                _layerEdges.Remove(layer);

                var lixs = new Dictionary<int, ShapeInfo>();
                foreach (var lix in _edgeInfos) {
                    if (lix.Value.Layer != layer) { lixs.Add(lix.Key, lix.Value); }
                }
                _edgeInfos = lixs;
            }

            if (_layerNodes.TryGetValue(layer, out _)) {
                this.Mapper.DeleteDraggablePointsLayers(GetMapperLayerNameNodes(layer));
                _layerNodes.Remove(layer);

                var lixs = new Dictionary<string, ShapeInfo>();
                foreach (var lix in _nodeInfos) {
                    if (lix.Value.Layer != layer) { lixs.Add(lix.Key, lix.Value); }
                }
                _nodeInfos = lixs;
            }

            _editorLayers.Remove(layer);
        }

        /// <summary>
        /// Builds one transparent outline per polygon, one line per polygon edge and one draggable
        /// node per layer vertex, and registers a ShapeInfo for each. An edge shared by two
        /// polygons is drawn once per polygon, as two lines with their own ids.
        /// </summary>
        private void addLayer(ControlLayerManagement.Models.GeometryLayerVariables layer) {
            int a, b;
            int id;
            var edges = new List<Shapes.IShape>();
            var polygonShapes = new List<Shapes.IShape>();

            foreach (RegionPolygon polygon in layer.Polygons) {
                var points = polygon.GetPoints(layer.Vertices);

                // A single ring with no holes; lt is sized to the number of rings.
                var pp = new List<System.Windows.Point[]>() { points };
                var lt = new double[pp.Count];

                id = ++_shapeId;
                var pline = new Shapes.ShapePolyLineWithHoles(pp, lt, LineColor, _transparentBrush, 0, System.Windows.Media.DashStyles.Solid, System.Windows.Media.PenLineCap.Flat, layer.DisplayName, id);
                polygonShapes.Add(pline);

                var polyInfo = new ShapeInfo(layer, polygon) { Polyline = pline, Id = id };
                _polygonInfos.Add(id, polyInfo);

                for (int i = 0; i < polygon.Count; i++) {
                    // Each edge joins a vertex to its predecessor, wrapping at the start: for
                    // polygon indices [3, 5, 8] the edges are 8-3, 3-5 and 5-8.
                    if (i == 0) { a = polygon[polygon.Count - 1]; } else { a = polygon[i - 1]; }
                    b = polygon[i];

                    var p1 = layer.Vertices[a];
                    var p2 = layer.Vertices[b];
                    id = ++_shapeId;
                    var label = layer.DisplayName;
                    var line = new Shapes.ShapeLine(p1, p2, LineColor, LineThickness, System.Windows.Media.DashStyles.Solid, System.Windows.Media.PenLineCap.Flat, label, id);
                    // Edge midpoint, where the insert-vertex marker appears for this edge.
                    var midpoint = new System.Windows.Point((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
                    // VertexIndex holds the edge's start vertex and VertexIndex2 its end;
                    // UpdateNode relies on this order.
                    polyInfo = new ShapeInfo(layer, polygon, a, b, midpoint) { Edge = line, Id = id };
                    _edgeInfos.Add(id, polyInfo);
                    edges.Add(line);
                }
            }
            // Removing before Add keeps Dictionary.Add from throwing when the layer already has an
            // entry.
            _layerPolygons.Remove(layer);
            _layerPolygons.Add(layer, polygonShapes);
            _layerEdges.Remove(layer);
            _layerEdges.Add(layer, edges);

            string name = GetMapperLayerNamePolygons(layer);
            Mapper.UpdateInteractiveShapes(name, polygonShapes);
            Mapper.SetLayerZIndex(GetMapperLayerNamePolygons(layer), ZIndex);

            name = GetMapperLayerNameEdges(layer);
            Mapper.UpdateInteractiveShapes(name, edges);
            Mapper.SetLayerZIndex(name, ZIndex + 1);

            // Nodes are made per layer vertex, not per polygon, so a vertex shared by several
            // polygons has one node.
            var nodeList = new List<DraggablePoint>();
            for (int i = 0; i < layer.Vertices.Count; i++) {
                var point = layer.Vertices[i];
                id = ++_shapeId;
                var nodeName = "Node" + id.ToString();
                var node = new Mapper.HelperCode.DraggablePoint() {
                    CenterUtm = point,
                    PointName = nodeName,
                    DisplayName = false,
                    PointToolTip = "Click and drag to move vertex",
                    DraggablePointType = DraggablePointTypes.Circle,
                    FillColor = NodeColor,
                    PixelWidth = NodeSize,
                    PixelHeight = NodeSize
                };
                var info = new ShapeInfo(layer, null, i) { DraggablePoint = node, Name = nodeName };
                _nodeInfos.Add(nodeName, info);
                nodeList.Add(node);
            }

            _layerNodes.Remove(layer);
            _layerNodes.Add(layer, nodeList);

            name = GetMapperLayerNameNodes(layer);
            this.Mapper.UpdateDraggablePointsLayer(name, nodeList, true, true, 1);
            // Nodes exist in every mode but are visible only while editing.
            if (EditMode != EditState.Edit) {
                Mapper.SetDraggablePointsVisibility(name, System.Windows.Visibility.Hidden);
            }

            _editorLayers.Add(layer);
        }

        /// <summary>
        /// Redraws one vertex after its position changed in layer.Vertices: it moves the node,
        /// updates the matching end and the midpoint of each edge touching the vertex, and rebuilds
        /// the outline of each polygon containing it. Out-of-range indices and vertices without a
        /// node are ignored.
        /// </summary>
        public void UpdateNode(ControlLayerManagement.Models.GeometryLayerVariables layer, int vertexIndex) {
            if (vertexIndex < 0 || vertexIndex >= layer.Vertices.Count) { return; }
            var node = getNodeShapes(layer, vertexIndex, out var edges, out var polygons);
            if (node == null) { return; }

            var p = layer.Vertices[vertexIndex];
            node.CenterUtm = p;
            Mapper.UpdateDraggablePointsLayer(GetMapperLayerNameNodes(layer), new List<DraggablePoint>() { node }, true, true, 1);

            var edgesOut = new List<Shapes.IShape>();
            foreach (var info in edges) {
                var edge = info.Edge;
                if (edge != null) {
                    // An edge that starts at this vertex gets a new StartPoint; any other match
                    // ends at the vertex and gets a new EndPoint.
                    if (info.VertexIndex == vertexIndex) { edge.StartPoint = p; } else { edge.EndPoint = p; }
                    edgesOut.Add(edge);
                }
                var p1 = new System.Windows.Point((edge.StartPoint.X + edge.EndPoint.X) / 2, (edge.StartPoint.Y + edge.EndPoint.Y) / 2);
                info.PotentialVertex = p1;
            }
            if (edgesOut.Count > 0) { Mapper.UpdateInteractiveShapes(GetMapperLayerNameEdges(layer), edgesOut); }

            edgesOut.Clear();
            foreach (var info in polygons) {
                var poly = info.Polyline;
                if (poly != null) {
                    var points = info.RegionPolygon.GetPoints(info.Layer.Vertices);
                    // The ring is recomputed from all vertices rather than patched, so the whole
                    // outline follows layer.Vertices.
                    poly.PolyParts[0] = points;
                    edgesOut.Add(poly);
                }
            }
            if (edgesOut.Count > 0) { Mapper.UpdateInteractiveShapes(GetMapperLayerNamePolygons(layer), edgesOut); }
        }

        /// <summary>
        /// Finds the vertex's node by a linear scan, then every edge with the vertex at either end
        /// and every polygon whose index list contains it. Returns null, with empty lists, when no
        /// node matches.
        /// </summary>
        private DraggablePoint getNodeShapes(ControlLayerManagement.Models.GeometryLayerVariables layer, int vertexIndex, out List<ShapeInfo> edges, out List<ShapeInfo> polygons) {
            edges = new List<ShapeInfo>();
            polygons = new List<ShapeInfo>();

            DraggablePoint node = null;
            foreach (var info in _nodeInfos.Values) {
                if (info.Layer == layer && info.VertexIndex == vertexIndex) {
                    node = info.DraggablePoint;
                    break;
                }
            }
            if (node == null) { return null; }

            foreach (var info in _edgeInfos.Values) {
                if (info.Layer == layer) {
                    if (info.VertexIndex == vertexIndex || info.VertexIndex2 == vertexIndex) {
                        edges.Add(info);
                    }
                }
            }

            foreach (var info in _polygonInfos.Values) {
                if (info.Layer == layer && info.RegionPolygon.Contains(vertexIndex)) {
                    polygons.Add(info);
                }
            }
            return node;
        }
        /// <summary>
        /// Polygon infos of the layer whose index list contains the vertex.
        /// </summary>
        private List<ShapeInfo> getNodePolygons(ControlLayerManagement.Models.GeometryLayerVariables layer, int vertexIndex) {
            var polygons = new List<ShapeInfo>();
            foreach (var info in _polygonInfos.Values) {
                if (info.Layer == layer && info.RegionPolygon.Contains(vertexIndex)) {
                    polygons.Add(info);
                }
            }
            return polygons;
        }
        /// <summary>
        /// Same search as getNodePolygons, but it returns the outline shapes for highlighting.
        /// </summary>
        private List<Shapes.IShape> getNodePolygonShapes(ControlLayerManagement.Models.GeometryLayerVariables layer, int vertexIndex) {
            var polygons = new List<Shapes.IShape>();
            foreach (var info in _polygonInfos.Values) {
                if (info.Layer == layer && info.RegionPolygon.Contains(vertexIndex)) {
                    polygons.Add(info.Polyline);
                }
            }
            return polygons;
        }
        /// <summary>
        /// Collects the outlines of polygons that have the two vertices as consecutive indices in
        /// either order, including the wrap from last to first: for [3, 5, 8], the pair 8 and 3
        /// matches.
        /// </summary>
        private List<Shapes.IShape> getEdgePolygonShapes(ControlLayerManagement.Models.GeometryLayerVariables layer, int vertexIndex1, int vertexIndex2) {
            var polygons = new List<Shapes.IShape>();
            foreach (var info in _polygonInfos.Values) {
                if (info.Layer == layer) {
                    var poly = info.RegionPolygon;
                    var contains = false;
                    for (int i = 0; i < poly.Count; i++) {
                        int i1 = i;
                        int i2 = i < poly.Count - 1 ? i + 1 : 0;
                        int v1 = poly[i1];
                        int v2 = poly[i2];
                        if ((v1 == vertexIndex1 && v2 == vertexIndex2) || (v1 == vertexIndex2 && v2 == vertexIndex1)) {
                            contains = true;
                            break;
                        }
                    }
                    if (contains) {
                        polygons.Add(info.Polyline);
                    }
                }
            }
            return polygons;
        }

        /// <summary>
        /// The right button deletes a vertex, and the left button inserts at the marker or starts a
        /// drag; a press with the middle button down does neither. Buttons are read from the global
        /// Mouse state when the event arrives.
        /// </summary>
        private void onDraggablePointMouseDown(object sender, KeyValuePair<string, System.Windows.Point> dragData) {
            if (EditMode == EditState.None) { return; }

            var rightButton = System.Windows.Input.Mouse.RightButton == System.Windows.Input.MouseButtonState.Pressed;
            var middleButton = System.Windows.Input.Mouse.MiddleButton == System.Windows.Input.MouseButtonState.Pressed;
            if (rightButton) {
                onDraggablePointRightMouseDown(sender, dragData.Key, dragData.Value);
            } else if (!middleButton) {
                onDraggablePointLeftMouseDown(sender, dragData.Key, dragData.Value);
            }
        }

        private void onDraggablePointLeftMouseDown(object sender, string name, System.Windows.Point point) {
            ShapeInfo info;
            // Clicking the marker inserts a vertex on the edge it stands for, at that edge's
            // midpoint.
            if (name == POTENTIAL_NODE_NAME) {
                info = _potentialNodeInfo;
                var args = Tuple.Create(info.Layer, info.VertexIndex, info.VertexIndex2, info.PotentialVertex);
                Commands.RegionInsertVertex.Execute(args, this.Mapper);
            } else if (_nodeInfos.TryGetValue(name, out info)) {
                _draggingShapeInfo = info;

                // Undo data is taken before any move, so every step of the drag can refer back to
                // the starting position.
                _dragUndoState = _draggingShapeInfo.Layer.GetGeometryState();
                _dragUndoPoint = _draggingShapeInfo.Layer.Vertices[_draggingShapeInfo.VertexIndex];

                _interactionMode = InteractionMode.DraggingNode;
            }
        }

        private void onDraggablePointRightMouseDown(object sender, string name, System.Windows.Point point) {
            // Only real nodes are deleted; the marker's name is not in _nodeInfos, so a right
            // press on it does nothing.
            if (_nodeInfos.TryGetValue(name, out var info)) {
                var args = Tuple.Create(info.Layer as LayerVariables, info.VertexIndex);
                Commands.RegionDeleteVertex.Execute(args, this.Mapper);
            }
        }

        private void onDraggablePointDraggedEvent(object sender, KeyValuePair<string, System.Windows.Point> dragData) {
            if (EditMode == EditState.None) { return; }

            if (_nodeInfos.TryGetValue(dragData.Key, out var info)) {
                var p = dragData.Value;
                // Each drag step executes RegionMoveVertex with dragging set to true.
                moveVertex(info.Layer, info.VertexIndex, p.X, p.Y, true);
            }
        }

        private void onDraggablePointMouseUpEvent(object sender, KeyValuePair<string, System.Windows.Point> dragData) {
            if (EditMode == EditState.None) { return; }

            // The final position is sent with dragging false only for a drag that started here; if
            // the node name is unknown, the mode is left as DraggingNode.
            if (_interactionMode == InteractionMode.DraggingNode) {
                if (_nodeInfos.TryGetValue(dragData.Key, out var info)) {
                    var p = dragData.Value;
                    moveVertex(info.Layer, info.VertexIndex, p.X, p.Y, false);
                } else {
                    return;
                }
            }
            _interactionMode = InteractionMode.None;
        }

        private void moveVertex(ControlLayerManagement.Models.GeometryLayerVariables layer, int vertexIndex, double x, double y, bool dragging) {
            var position = new System.Windows.Point(x, y);
            // The third tuple item is 0 here, and the last is the vertex position taken when the
            // drag started.
            var tuple = Tuple.Create(layer as LayerVariables, vertexIndex, 0, position, dragging, _dragUndoPoint);
            Commands.RegionMoveVertex.Execute(tuple, this.Mapper);
        }

        private void showPotentialNode(System.Windows.Point geoPosition) { showPotentialNode(geoPosition, true); }
        /// <summary>
        /// Clears the marker's edge indices and polygon. Because -1 matches no edge, the next
        /// showPotentialNode call always repositions and redraws the marker.
        /// </summary>
        private void invalidatePotentialNode() {
            _potentialNodeInfo.VertexIndex = -1;
            _potentialNodeInfo.VertexIndex2 = -1;
            _potentialNodeInfo.RegionPolygon = null;
        }

        /// <summary>
        /// Finds the edge midpoint nearest to the cursor across all drawn layers. Within the
        /// visibility distance the marker moves there, and it is pushed to the map only when the
        /// nearest edge changed. With no edges, min stays at double.MaxValue, so the marker is
        /// hidden and minInfo is never read.
        /// </summary>
        private void showPotentialNode(System.Windows.Point geoPosition, bool show) {
            if (!show) {
                this.ShowPotentialNode(false);
                return;
            }
            
            double min = double.MaxValue;
            ShapeInfo minInfo = null;
            foreach (var info in _edgeInfos.Values) {
                var poi = info.PotentialVertex;
                var d = (geoPosition - poi).Length;
                if (d < min) {
                    min = d;
                    minInfo = info;
                }
            }
            if (min <= POTENTIAL_NODE_VISIBILITY_DISTANCE2) {
                var pni = _potentialNodeInfo;
                if (pni.Layer != minInfo.Layer || pni.VertexIndex != minInfo.VertexIndex || pni.VertexIndex2 != minInfo.VertexIndex2) {
                    pni.Layer = minInfo.Layer;
                    pni.VertexIndex = minInfo.VertexIndex;
                    pni.VertexIndex2 = minInfo.VertexIndex2;
                    pni.PotentialVertex = minInfo.PotentialVertex;
                    var pn = _potentialNode;
                    pn.CenterUtm = minInfo.PotentialVertex;
                    Mapper.UpdateDraggablePointsLayer(MapperLayerPotentialNode, new List<DraggablePoint>() { pn }, true, false, 1);
                }
                this.ShowPotentialNode(true);
            } else {
                this.ShowPotentialNode(false);
            }
        }

        /// <summary>
        /// Hiding sets the marker layer's opacity to 0 instead of deleting the layer, and clears
        /// the marker's edge. Showing uses the opacity of the layer the marker's edge belongs to,
        /// or 0 when no layer is set.
        /// </summary>
        public void ShowPotentialNode(bool show) {
            if (!show) {
                Mapper.SetLayerOpacity(MapperLayerPotentialNode, 0);
                invalidatePotentialNode();
            } else {
                var layer = _potentialNodeInfo.Layer;
                var opacity = layer != null ? layer.Opacity / 100 : 0;
                Mapper.SetLayerOpacity(MapperLayerPotentialNode, opacity);
            }
        }

        /// <summary>
        /// Map layer names combine the prefix, the part and the layer id, so each drawn layer owns
        /// three map layers.
        /// </summary>
        public string GetMapperLayerNamePolygons(ControlLayerManagement.Models.GeometryLayerVariables layer) { return MapperLayerPrefix + "Polygons" + layer.Id.ToString(); }
        public string GetMapperLayerNameEdges(ControlLayerManagement.Models.GeometryLayerVariables layer) { return MapperLayerPrefix + "Edges" + layer.Id.ToString(); }
        public string GetMapperLayerNameNodes(ControlLayerManagement.Models.GeometryLayerVariables layer) { return MapperLayerPrefix + "Nodes" + layer.Id.ToString(); }

        private void onMapperMouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // Converts the pixel position to real coordinates; only NewGeometry uses double
            // clicks.
            var p = this.Mapper.CoordinateConverter.PixelToReal_Point(e.GetPosition(this.Mapper));
            switch (this.EditMode) {
                case EditState.NewGeometry:
                    processMouseDoubleClick_NewGeometry(p);
                    return;
            }
        }

        private void onMapperMouseDown(object sender, Mapper.MapControl.OnMouseUpOrDownEventArgs e) {
            switch (this.EditMode) {
                case EditState.Cut:
                    // A map-level press only starts a cut; while the cut line is dragged it is
                    // ignored here, and the press that ends the cut reaches processMouseDown_Cut
                    // only through onMapperShapeMouseDown.
                    if (_interactionMode != InteractionMode.DraggingCutLine) {
                        processMouseDown_Cut(e.location_Real);
                    }
                    return;
                case EditState.NewGeometry:
                    // Likewise, once drawing has started, later presses reach
                    // processMouseDown_NewGeometry only through onMapperShapeMouseDown.
                    if (_interactionMode != InteractionMode.DraggingNewGeometry) {
                        processMouseDown_NewGeometry(e.location_Real);
                    }
                    return;
            }
        }

        private void onMapperMouseMove(object sender, Mapper.MapControl.OnMouseMoveEventArgs e) {
            switch (this.EditMode) {
                case EditState.Cut:
                    processMouseMove_Cut(e.location_Real);
                    return;
                case EditState.NewGeometry:
                    processMouseMove_NewGeometry(e.location_Real);
                    return;
                case EditState.Edit:
                    processMouseMove_EditAll(sender, e);
                    return;
            }
        }

        private void onMapperShapeMouseDown(object sender, OnShapeMouseButtonEventArgs e) {
            // A ClickCount above 1 counts as a double click, which finishes a new geometry.
            var doubleClick = e.MouseButtonEventArgs.ClickCount > 1;
            var p = this.Mapper.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(this.Mapper));
            switch (EditMode) {
                case EditState.Edit:
                    processShapeMouseDown(sender, e);
                    return;
                case EditState.NewGeometry:
                    if(doubleClick) {
                        processMouseDoubleClick_NewGeometry(p);
                    } else {
                        processMouseDown_NewGeometry(p);
                    }
                    return;
                case EditState.Cut:
                    processMouseDown_Cut(p);
                    return;
            }
        }

        private void processMouseMove_EditAll(object sender, MapControl.OnMouseMoveEventArgs e) {
            // The marker is offered only while no drag or other interaction is in progress.
            bool processingMovingVertex = _interactionMode == InteractionMode.None;
            showPotentialNode(e.location_Real, processingMovingVertex);

            ShapeInfo shapeInfo = null;
            ShapeInfo shapeInfoNode = null;
            // A Path tagged with an int is looked up as an edge id. An Ellipse, Rectangle or
            // Polygon tagged with a string is looked up as a node name or the marker. Anything
            // else leaves both infos null, which clears the highlights.
            var hitTestResult = VisualTreeHelper.HitTest(this.Mapper, e.location_Pixel);
            if (hitTestResult != null) {
                if (hitTestResult.VisualHit is System.Windows.Shapes.Path path && path.Tag is int id) {
                    _edgeInfos.TryGetValue(id, out shapeInfo);
                } else if (hitTestResult.VisualHit is System.Windows.Shapes.Ellipse ||
                    hitTestResult.VisualHit is System.Windows.Shapes.Rectangle ||
                    hitTestResult.VisualHit is System.Windows.Shapes.Polygon) {
                    var shape = hitTestResult.VisualHit as System.Windows.Shapes.Shape;
                    var lid = shape.Tag as string;
                    if (!string.IsNullOrEmpty(lid)) {
                        if (lid == POTENTIAL_NODE_NAME) {
                            shapeInfoNode = _potentialNodeInfo;
                        } else {
                            _nodeInfos.TryGetValue(lid, out shapeInfoNode);
                        }
                    }
                }
            }
            highlightEdge(shapeInfo);
            highlightNodePolygons(shapeInfoNode);
        }

        /// <summary>
        /// Sets the fill of every outline in the list and pushes them to the map layer in one call;
        /// a null or empty list does nothing.
        /// </summary>
        private void setPolygonsFill(string layerName, List<Shapes.IShape> shapes, System.Windows.Media.Brush fill) {
            if (shapes == null || shapes.Count == 0) { return; }
            foreach (var shape in shapes) {
                if (shape is ShapePolyLineWithHoles polys) {
                    polys.Fill = fill;
                }
            }
            Mapper.UpdateInteractiveShapes(layerName, shapes);
        }

        /// <summary>
        /// The first left press starts a cut at the point, and the next press ends it and removes
        /// the preview. RegionSplit runs with all layers and both points only if the left button is
        /// down at that second press; any other press just cancels.
        /// </summary>
        private void processMouseDown_Cut(System.Windows.Point geoLocation) {
            var leftButton = System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed;
            if (_interactionMode != InteractionMode.DraggingCutLine) {
                if (leftButton) {
                    _cutLineStart = geoLocation;
                    _interactionMode = InteractionMode.DraggingCutLine;
                    updateCutLine(geoLocation, geoLocation);
                }
            } else {
                deleteCutLine();
                _interactionMode = InteractionMode.None;
                if (leftButton) {
                    // The simplify question is asked only when EditMode is Edit and some region
                    // layer reports that its vertices could be optimized. The answer, Yes by
                    // default, becomes the multi-split flag; otherwise the flag is false.
                    var multiSplit = EditMode == EditState.Edit && this.Layers.Any(L => L is RegionLayerVariables R && R.CouldOptimizeVertices()) ? MessageBoxHelper.ShowResult("Some nodes are very close together - Do you want to simplify your region(s) now?",
                  "Region Splitting", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.Yes, null) == System.Windows.MessageBoxResult.Yes : false;
                    var tuple = Tuple.Create(this.Layers, _cutLineStart, geoLocation, multiSplit);
                    Commands.RegionSplit.Execute(tuple, this.Mapper);
                }
            }
        }
        private void processMouseMove_Cut(System.Windows.Point geoLocation) {
            if (_interactionMode == InteractionMode.DraggingCutLine) {
                updateCutLine(geoLocation);
            }
        }

        /// <summary>
        /// Moves the end of the cut line and raises its layer above the edges on each move.
        /// </summary>
        private void updateCutLine(System.Windows.Point endPoint) {
            _cutLine.EndPoint = endPoint;
            Mapper.UpdateInteractiveShapes(MapperLayerCutLine, new List<Shapes.IShape>() { _cutLine });
            Mapper.SetLayerZIndex(MapperLayerCutLine, ZIndex + 2);
        }
        /// <summary>
        /// Used at the start of a cut to put both ends at the pressed point.
        /// </summary>
        private void updateCutLine(System.Windows.Point startPoint, System.Windows.Point endPoint) {
            _cutLine.StartPoint = startPoint;
            _cutLine.EndPoint = endPoint;
            Mapper.UpdateInteractiveShapes(MapperLayerCutLine, new List<Shapes.IShape>() { _cutLine });
        }
        private void deleteCutLine() {
            Mapper.DeleteInteractiveVectorLayer(MapperLayerCutLine);
        }
        private void deletePotentialNode() {
            Mapper.DeleteDraggablePointsLayers(MapperLayerPotentialNode);
            invalidatePotentialNode();
        }

        /// <summary>
        /// The first left press starts drawing; further left presses add points, and a right press
        /// discards the drawing.
        /// </summary>
        private void processMouseDown_NewGeometry(System.Windows.Point geoLocation) {
            var leftButton = System.Windows.Input.Mouse.LeftButton == System.Windows.Input.MouseButtonState.Pressed;
            var rightButton = System.Windows.Input.Mouse.RightButton == System.Windows.Input.MouseButtonState.Pressed;
            if (_interactionMode != InteractionMode.DraggingNewGeometry) {
                if (leftButton) {
                    _interactionMode = InteractionMode.DraggingNewGeometry;
                    addNewGeometryPoint(geoLocation);
                }
            } else {
                if (leftButton) {
                    addNewGeometryPoint(geoLocation);
                } else if (rightButton) {
                    _interactionMode = InteractionMode.None;
                    deleteNewGeometry();
                }
            }
        }

        /// <summary>
        /// The array ends with a closing copy of the first point, which is dropped, and a trailing
        /// duplicate point is dropped as well: [A, B, C, D, D, A] gives [A, B, C, D]. Three or more
        /// points go to RegionAddGeometry. Drawing state is reset in any case.
        /// </summary>
        private void processMouseDoubleClick_NewGeometry(System.Windows.Point geoLocation) {
            var pts = _newGeometryLine.Points;
            if (pts != null && pts.Length >= 4) {
                int ptsLenNoDup = pts.Length - 1;
                if (pts[ptsLenNoDup - 1] == pts[ptsLenNoDup - 2]) { ptsLenNoDup--; }
                if(ptsLenNoDup >= 3) {
                    var s = new System.Windows.Point[ptsLenNoDup];
                    Array.Copy(pts, s, s.Length);
                    // Counter-clockwise input is reversed, so the command receives points that
                    // PolygonMath.WindingIsClockwise accepts as clockwise.
                    if (!PolygonMath.WindingIsClockwise(new List<System.Windows.Point>(s))) {
                        s = invertPointOrder(s);
                    }
                    var tuple = Tuple.Create(this.Layers, s);
                    Commands.RegionAddGeometry.Execute(tuple, this.Mapper);
                }
            }
            _interactionMode = InteractionMode.None;
            deleteNewGeometry();
        }

        /// <summary>
        /// Returns a reversed copy and leaves the input array unchanged; null gives null.
        /// </summary>
        private System.Windows.Point[] invertPointOrder(System.Windows.Point[] points) {
            if (points == null) { return null; }
            int len = points.Length;
            var inverted = new System.Windows.Point[len];
            for (int i = 0; i < len; i++) {
                inverted[len - 1 - i] = points[i];
            }
            return inverted;
        }

        /// <summary>
        /// The last free point follows the cursor: index 1 of the two-point start, otherwise the
        /// point just before the closing copy of the first point.
        /// </summary>
        private void processMouseMove_NewGeometry(System.Windows.Point geoLocation) {
            var points = _newGeometryLine.Points;
            if (points == null) { return; }

            if (points.Length == 2) {
                points[1] = geoLocation;
            } else if (points.Length > 2) {
                points[points.Length - 2] = geoLocation;
            }
            Mapper.UpdateInteractiveShapes(MapperLayerNewGeometry, new List<Shapes.IShape>() { _newGeometryLine });
        }

        /// <summary>
        /// Keeps the preview closed. The first press gives [P, P], and the second gives [P0, P1, P,
        /// P0]. Each later press copies all points, writes the new point just before the end and
        /// the first point at the end, so the previous floating point becomes fixed: [A, B, C, A]
        /// plus D gives [A, B, C, D, A].
        /// </summary>
        private void addNewGeometryPoint(System.Windows.Point point) {
            var points = _newGeometryLine.Points;
            System.Windows.Point[] newPoints;
            if (points == null || points.Length == 0) {
                newPoints = new System.Windows.Point[2] { point, point };
            } else if (points.Length == 2) {
                newPoints = new System.Windows.Point[4] { points[0], points[1], point, points[0] };
            } else {
                newPoints = new System.Windows.Point[points.Length + 1];
                for (int i = 0; i < points.Length; i++) {
                    newPoints[i] = points[i];
                }
                newPoints[newPoints.Length - 2] = point;
                newPoints[newPoints.Length - 1] = newPoints[0];
            }

            _newGeometryLine.Points = newPoints;
            Mapper.UpdateInteractiveShapes(MapperLayerNewGeometry, new List<Shapes.IShape>() { _newGeometryLine });
        }
        /// <summary>
        /// Removing the layer and dropping the line means the next drawing starts with null points.
        /// </summary>
        private void deleteNewGeometry() {
            Mapper.DeleteInteractiveVectorLayer(MapperLayerNewGeometry);
            __newGeometryLine = null;
        }

        /// <summary>
        /// A right press on an edge line deletes that edge through RegionDeleteEdge.
        /// </summary>
        private void processShapeMouseDown(object sender, OnShapeMouseButtonEventArgs e) {
            if (e.MouseButtonEventArgs.RightButton == System.Windows.Input.MouseButtonState.Pressed) {
                if (e.Shape is ShapeLine line && _edgeInfos.TryGetValue(line.Id, out var info)) {
                    var args = Tuple.Create(info.Layer, info.VertexIndex, info.VertexIndex2);
                    Commands.RegionDeleteEdge.Execute(args, this.Mapper);
                }
            }
        }

        /// <summary>
        /// Restores the previous edge's width and its polygons' transparent fill, then widens the
        /// new edge and fills the polygons that share it. Returns true only when an edge is
        /// highlighted after the call. Passing the same edge again re-applies its highlight.
        /// </summary>
        private bool highlightEdge(ShapeInfo edgeInfo) {
            Shapes.ShapeLine line;
            if (_highlightedEdgeInfo != null && _highlightedEdgeInfo != edgeInfo) {
                line = _highlightedEdgeInfo.Edge;
                line.LineWidth = LineThickness;
                Mapper.UpdateInteractiveShapes(GetMapperLayerNameEdges(_highlightedEdgeInfo.Layer), new List<Shapes.IShape>() { line });
                var name = GetMapperLayerNamePolygons(_highlightedEdgeInfo.Layer);
                setPolygonsFill(name, _highlightedPolygons, _transparentBrush);
                _highlightedPolygons = null;
                _highlightedEdgeInfo = null;
            }

            if (edgeInfo != null) {
                line = edgeInfo.Edge;
                line.LineWidth = ActiveLineThickness;
                Mapper.UpdateInteractiveShapes(GetMapperLayerNameEdges(edgeInfo.Layer), new List<Shapes.IShape>() { line });
                var name = GetMapperLayerNamePolygons(edgeInfo.Layer);
                var polys = getEdgePolygonShapes(edgeInfo.Layer, edgeInfo.VertexIndex, edgeInfo.VertexIndex2);
                setPolygonsFill(name, polys, RelatedPolygonBrush);
                _highlightedPolygons = polys;
                _highlightedEdgeInfo = edgeInfo;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same pattern for a hovered node: the previous node's polygons are restored, then every
        /// polygon containing the new vertex is filled. It shares _highlightedPolygons with
        /// highlightEdge.
        /// </summary>
        private void highlightNodePolygons(ShapeInfo nodeInfo) { 
            if (_highlightedNodeInfo != null && _highlightedNodeInfo != nodeInfo) {
                var name = GetMapperLayerNamePolygons(_highlightedNodeInfo.Layer);
                setPolygonsFill(name, _highlightedPolygons, _transparentBrush);
                _highlightedNodeInfo = null;
                _highlightedPolygons = null;
            }

            if (nodeInfo != null) {
                var name = GetMapperLayerNamePolygons(nodeInfo.Layer);
                var polys = getNodePolygonShapes(nodeInfo.Layer, nodeInfo.VertexIndex);
                setPolygonsFill(name, polys, RelatedPolygonBrush);
                _highlightedNodeInfo = nodeInfo;
                _highlightedPolygons = polys;
            }
        }

        /// <summary>
        /// Applies to every layer in the collection, addressed by its node map layer name.
        /// </summary>
        private void showNodes(bool show) {
            var v = show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            foreach (ControlLayerManagement.Models.GeometryLayerVariables layer in _layers) {
                Mapper.SetDraggablePointsVisibility(GetMapperLayerNameNodes(layer), v);
            }
        }

        /// <summary>
        /// Polygons stay at the base z-index with edges one above, as addLayer sets them.
        /// </summary>
        private void setZIndex(int zIndex) {
            foreach (var layer in _layerEdges.Keys) {
                Mapper.SetLayerZIndex(GetMapperLayerNameEdges(layer), zIndex + 1);
            }
            foreach (var layer in _layerPolygons.Keys) {
                Mapper.SetLayerZIndex(GetMapperLayerNamePolygons(layer), zIndex);
            }
        }

        private bool _mapperEventsHandled = false;

        /// <summary>
        /// Tracks the subscription, so repeated calls never add a handler twice or remove one that
        /// was not added.
        /// </summary>
        private void handleMapperEvents(bool handle) {
            if (handle == _mapperEventsHandled) { return; }
            if (handle) {
                this.Mapper.MouseDoubleClick += onMapperMouseDoubleClick;
                Mapper.DraggablePointMouseDownEvent += onDraggablePointMouseDown;
                Mapper.DraggablePointDraggedEvent += onDraggablePointDraggedEvent;
                Mapper.DraggablePointMouseUpEvent += onDraggablePointMouseUpEvent;
                Mapper.ShapeMouseDown += onMapperShapeMouseDown;
                Mapper.OnMouseDownEvent += onMapperMouseDown;
                Mapper.OnMouseMoveEvent += onMapperMouseMove;
            } else {
                this.Mapper.MouseDoubleClick -= onMapperMouseDoubleClick;
                Mapper.DraggablePointMouseDownEvent -= onDraggablePointMouseDown;
                Mapper.DraggablePointDraggedEvent -= onDraggablePointDraggedEvent;
                Mapper.DraggablePointMouseUpEvent -= onDraggablePointMouseUpEvent;
                Mapper.ShapeMouseDown -= onMapperShapeMouseDown;
                Mapper.OnMouseDownEvent -= onMapperMouseDown;
                Mapper.OnMouseMoveEvent -= onMapperMouseMove;
            }
            _mapperEventsHandled = handle;
        }

        /// <summary>
        /// Activate enters Edit mode; Deactivate returns to None, which hides the nodes and
        /// unsubscribes from map events.
        /// </summary>
        public void Activate() {
            EditMode = EditState.Edit;
        }

        public void Deactivate() {
            EditMode = EditState.None;
        }

        /// <summary>
        /// Links a drawn shape back to its source. Polygons use Layer, RegionPolygon, Polyline and
        /// Id. Edges add VertexIndex as start, VertexIndex2 as end, PotentialVertex as midpoint,
        /// Edge and Id. Nodes use Layer, VertexIndex, DraggablePoint and Name. A vertex index of -1
        /// means not set.
        /// </summary>
        private class ShapeInfo {
            public ControlLayerManagement.Models.GeometryLayerVariables Layer { get; set; }
            public ControlLayerManagement.Models.RegionPolygon RegionPolygon { get; set; }
            public int VertexIndex { get; set; }
            public int VertexIndex2 { get; set; }
            public System.Windows.Point PotentialVertex { get; set; }
            public bool IsPotentialNode { get; set; }
            public Shapes.ShapeLine Edge { get; set; }
            public Shapes.ShapePolyLineWithHoles Polyline { get; set; }
            public DraggablePoint DraggablePoint { get; set; }
            public int Id { get; set; }
            public string Name { get; set; }

            public ShapeInfo(ControlLayerManagement.Models.GeometryLayerVariables layer, ControlLayerManagement.Models.RegionPolygon polygon) : this(layer, polygon, -1, -1) { }
            public ShapeInfo(ControlLayerManagement.Models.GeometryLayerVariables layer, ControlLayerManagement.Models.RegionPolygon polygon, int vertex) : this(layer, polygon, vertex, -1) { }
            public ShapeInfo(ControlLayerManagement.Models.GeometryLayerVariables layer, ControlLayerManagement.Models.RegionPolygon polygon, int vertex, int vertex2) {
                this.Layer = layer;
                this.RegionPolygon = polygon;
                this.VertexIndex = vertex;
                this.VertexIndex2 = vertex2;
            }
            public ShapeInfo(ControlLayerManagement.Models.GeometryLayerVariables layer, ControlLayerManagement.Models.RegionPolygon polygon, int vertex, int vertex2, System.Windows.Point potentialVertex) : this(layer, polygon, vertex, vertex2) {
                this.PotentialVertex = potentialVertex;
            }
        }
    }
}
