/*
 * Lets the user draw and edit a dam outline on the map and turns it into a temporary dam design
 * surface with earthworks and water-storage figures. Mouse handlers add, move, rotate, insert and
 * delete vertices on the DamOverlay model, and Update redraws the outline, measurements and
 * handles from those vertices. Changes to design inputs mark the overlay stale and, with
 * auto-update on, start a half-second timer that runs the design on a worker thread. ApplyDamWall
 * and, unless it is a borrow pit, ApplyDamBottom rewrite the selected surface's raster, which then
 * feeds the stats text, water curve and preview layer. PersistChangesAsync keeps the results and
 * DeleteDesignedSurfacesAndGuides discards them.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using MapLib;
using MapLib.Design_Tools;
using Mapper;
using Mapper.HelperCode;
using Microsoft.ApplicationInsights.DataContracts;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Shapes;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace ControlOverlays
{
    /// <summary>
    /// Editor for one DamOverlay. The lists _nodes, _measurementShapes, _measurementTexts,
    /// _angleShapes and _angleTexts hold one entry per vertex, and Update reads them by vertex
    /// index, so they must all be rebuilt together whenever the vertex count changes.
    /// </summary>
    public class DamOverlayEditor : OverlayEditor
    {
        public const string TEMP_DESIGN_FIT_SURFACE_NAME = "Temporary Best Fit Surface";
        /// <summary>
        /// Name of the raster layer that shows design minus source; showCutFillSurfaceIfRequired
        /// and DeleteCutFillSurface remove it by this name before anything else is drawn.
        /// </summary>
        public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";

        /// <summary>
        /// Null when Layer is not a DamOverlay; most methods below dereference it without checking,
        /// and Update and drawRotatePointAndProfileWidth do their own cast and null check instead.
        /// </summary>
        private ControlOverlays.Models.DamOverlay _data => Layer as ControlOverlays.Models.DamOverlay;
        /// <summary>
        /// Chains to the main constructor with no parent editor.
        /// </summary>
        public DamOverlayEditor(MapControl mapper, ControlOverlays.Models.DamOverlay layer) : this(mapper, layer, null) { }

        /// <summary>
        /// Set on mouse down when the press inserted or deleted a vertex, so the matching mouse up
        /// skips the base drag finish and does not replay a drag with that press's position.
        /// </summary>
        private bool _ignoreNodeMouseUp;

        /// <summary>
        /// Every preview surface made by showPreviewLayer, in creation order. PersistChangesAsync
        /// marks them all permanent, and DeleteDesignedSurfacesAndGuides takes the last
        /// non-temporary one as the state to restore.
        /// </summary>
        private readonly List<LayerVariables> _createdDesignSurfaces = new List<LayerVariables>();
        /// <summary>
        /// The design surface currently shown on the map; showPreviewLayer removes it from the
        /// elevation layers and replaces it after each design run.
        /// </summary>
        public ElevationLayerVariables ActiveDesignSurface;

        /// <summary>
        /// Watches nested property changes inside the current sweep line;
        /// setSweepLinePropertyChange(true) replaces it whenever the overlay gets a new sweep line.
        /// </summary>
        private NotifyPropertyChangedRecursive<SweepLine> _recursiveListener;
        /// <summary>
        /// Guide polyline overlays added by the last design run; DeleteTemporarySweepDesignLayers
        /// removes them from the overlay layers before a new set is added.
        /// </summary>
        private readonly List<LayerVariables> _guidelines = new List<LayerVariables>();

        /// <summary>
        /// One-shot delay for auto-update: change handlers start it, and its Tick runs the design
        /// once and stops it again.
        /// </summary>
        private readonly DispatcherTimer _scheduleAutoUpdate;

        public DamOverlayEditor(MapControl mapper, ControlOverlays.Models.DamOverlay layer, DamOverlayEditor parentEditor)
            : base(mapper, layer, parentEditor)
        {
            // Order matters: the drag handler treats index 0 as the move-whole handle and index 1
            // as the rotate handle, and drawRotatePointAndProfileWidth places index 0 at the
            // polygon center and index 1 near the outline.
            _draggableNodes.Add(DraggablePointTypes.Triangle,
                System.Windows.Media.Colors.Gray,
                12,
                "Click and drag to move whole polygon around");
            _draggableNodes.Add(DraggablePointTypes.Cross,
                System.Windows.Media.Colors.Gray,
                12,
                "Click and drag to rotate");

            // Created disabled, so nothing runs until a change handler calls Start.
            _scheduleAutoUpdate = new DispatcherTimer
            {
                Interval = System.TimeSpan.FromSeconds(0.5),
                IsEnabled = false,
            };
            // Runs the design without the busy indicator, then stops the timer so a single Start
            // gives a single run, 0.5 s later.
            _scheduleAutoUpdate.Tick += (s, e) =>
            {
                ApplyDamDesignAsync(false);
                _scheduleAutoUpdate.Stop();
            };

            // EditMode decides which node and marker layers exist, so a mode switch needs a full
            // redraw.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(EditMode))
                {
                    Update();
                }
            };

            // Captured by the handler below; it stays null until the first sweep line arrives, so
            // the first assignment has no old listener to detach.
            SweepLine oldSweepVal = null;
            Layer.PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case "SweepLine":
                        if (oldSweepVal != null)
                        {
                            // Detaches the handler from the previous sweep line's listener.
                            setSweepLinePropertyChange(false);
                        }
                        oldSweepVal = _data.SweepLine;
                        // Makes a new listener on the current sweep line.
                        setSweepLinePropertyChange(true);
                        break;

                    // These inputs change the designed raster: the overlay is marked stale and, if
                    // auto-update is on, the timer is started. While a node is being dragged the
                    // timer is not started, so the moves of a drag only mark the design stale.
                    case "AutoUpdateChanges":
                    case "DamBottomHeading":
                    case "DamBottomSlope":
                    case "DamBottomCrossSlope":
                    case "DamBottomHeight":
                    case "Balance":
                    case "Vertex":
                        _data.RequiresUpdate = true;
                        if (_data.AutoUpdateChanges && !IsDraggingNode)
                        {
                            _scheduleAutoUpdate.Tag = e.PropertyName;
                            _scheduleAutoUpdate.Start();
                        }
                        break;

                    case "CompactionRatio":
                        // A non-volumetric balance only changes the reported figures, so the
                        // stored inputs are reused. Before any design has been applied there are
                        // no stored inputs, so there is nothing to refresh.
                        if (!_data.Balance.IsVolumetric)
                        {
                            // _cutsAndFills keeps its default until a design run has stored a
                            // water fill result, so its list being null means no run has happened
                            // yet.
                            if (_cutsAndFills.volcapi == null)
                            {
                                break;
                            }
                            // Rebuilds the earthworks text from the cached raw cut/fill with the
                            // new ratio, then rewrites AnalysisInfo in the same earthworks,
                            // centerline, water-depth layout that refreshWaterModelAsync uses.
                            _data.EarthWorks = _dirtStatsInputs.ProduceDirtStats(_data.Balance.CompactionRatio);
                            _data.AnalysisInfo = $"{_data.EarthWorks}\n\n{_data.CenterlineStats}\n\n{calculateWaterDepthStats(null, null)}";
                        }
                        else
                        {
                            // With a volumetric balance the compaction ratio feeds the
                            // bottom-height search in ApplyDamBottom, so it is handled like the
                            // other design inputs and schedules a rerun.
                            goto case "AutoUpdateChanges";
                        }
                        break;

                    // Freeboard only changes the water figures, not the raster, so the curve is
                    // rebuilt from the cached _cutsAndFills without a new design run; the returned
                    // task is not awaited.
                    case "FreeBoard":
                        refreshWaterModelAsync(_cutsAndFills);
                        break;
                }
            };
        }

        /// <summary>
        /// Builds the handler for nested sweep line changes and, with connect true, attaches it to
        /// a fresh listener on the current _data.SweepLine. Distance changes redraw everything;
        /// Location, Nodes and Count changes only redraw the rotation handle and profile markers.
        /// Every change except Points2D then marks the design stale and may start the auto-update
        /// timer.
        /// </summary>
        public void setSweepLinePropertyChange(bool connect)
        {
            PropertyChangedRecursiveEventHandler updated = (s, propertyNames) =>
            {
                // Points2D changes return here, so they neither redraw nor mark the design stale.
                if (propertyNames.EndsWith(".Points2D"))
                {
                    return;
                }
                else if (propertyNames.EndsWith(".Distance"))
                {
                    Update();
                }
                else if (propertyNames.EndsWith(".Location"))
                {
                    drawRotatePointAndProfileWidth();
                }
                else if (propertyNames.EndsWith(".Nodes"))
                {
                    drawRotatePointAndProfileWidth();
                }
                else if (propertyNames.EndsWith(".Count"))
                {
                    drawRotatePointAndProfileWidth();
                }

                // Reached by every change except Points2D, including ones that also triggered a
                // redraw above.
                _data.RequiresUpdate = true;
                // IsApplyingUpdates is true while applyDamDesignAndPopulateStats runs, and
                // ApplyDamWall assigns the sweep line's Points during that run, so this guard
                // stops a design run from scheduling another one. Lock1To1Aspect and
                // EditSweepProfileNodesDirectly changes are also kept from starting the timer.
                if (_data.AutoUpdateChanges && !_data.IsApplyingUpdates && !propertyNames.EndsWith(".Lock1To1Aspect") && !propertyNames.EndsWith(".EditSweepProfileNodesDirectly"))
                {
                    _scheduleAutoUpdate.Tag = propertyNames;
                    _scheduleAutoUpdate.Start();
                }
            };

            // Connecting always builds a new listener for the current sweep line, because the
            // overlay may now hold a different SweepLine object than the old listener watched.
            if (connect)
            {
                if (_recursiveListener != null)
                {
                    _recursiveListener.PropertyChangedRecursive -= updated;
                }
                _recursiveListener = new NotifyPropertyChangedRecursive<SweepLine>(this._data.SweepLine);
                _recursiveListener.PropertyChangedRecursive += updated;
                return;
            }
            if (_recursiveListener != null)
            {
                _recursiveListener.PropertyChangedRecursive -= updated;
            }
        }

        #region Properties

        /// <summary>
        /// Lazily created on first use so Layer is set by then. The ids given to the node lists
        /// start with Layer.MapperId, and the drag handler ignores any key that does not start with
        /// that id.
        /// </summary>
        private NodeList _nodes
        {
            get => _nodes_ ?? (_nodes_ = new NodeList(Layer.MapperId));
        }

        private NodeList _draggableNodes
        {
            get => _draggableNodes_ ?? (_draggableNodes_ = new NodeList(Layer.MapperId + "Draggable"));
        }

        private NodeList _profileLocationNodes
        {
            get => _profileLocationNodes_ ?? (_profileLocationNodes_ = new NodeList(Layer.MapperId + "profiles"));
        }

        private PolygonList _damShapes
        {
            get => _damShapes_ ?? (_damShapes_ = new PolygonList());
        }

        private LineList _measurementShapes
        {
            get => _measurementShapes_ ?? (_measurementShapes_ = new LineList());
        }

        private TextList _measurementTexts
        {
            get => _measurementTexts_ ?? (_measurementTexts_ = new TextList());
        }

        private TextList _areaTexts
        {
            get => _areaTexts_ ?? (_areaTexts_ = new TextList());
        }

        private ShapeList _angleShapes
        {
            get => _angleShapes_ ?? (_angleShapes_ = new ShapeList());
        }

        private TextList _angleTexts
        {
            get => _angleTexts_ ?? (_angleTexts_ = new TextList());
        }

        private NodeList _nodes_;
        private NodeList _draggableNodes_;
        private NodeList _profileLocationNodes_;
        private PolygonList _damShapes_;
        private LineList _measurementShapes_;
        private TextList _measurementTexts_;
        private TextList _areaTexts_;
        private ShapeList _angleShapes_;
        private TextList _angleTexts_;
        /// <summary>
        /// Sorted per-cell water depths from the last design run plus the raster cell area. Its
        /// list is null until a run completes, and every water statistic reads it.
        /// </summary>
        private (List<double> volcapi, double pixelArea) _cutsAndFills;

        #region Potential Node

        private const string POTENTIAL_NODE_NAME = "DamsPNode";
        private const string POTENTIAL_NODE_LAYER_NAME = "DamsPotentialNode";
        /// <summary>
        /// One reusable cross marker that shows where a click would insert a vertex on the nearest
        /// edge. _potentialPoint holds that location and _potentialPointIndex the index of the
        /// edge's first vertex; mouse move sets both, and it sets the index to -1 when no edge is
        /// close.
        /// </summary>
        private DraggablePoint _potentialNode_;
        private Point _potentialPoint;
        private int _potentialPointIndex;
        private DraggablePoint _potentialNode
        {
            get
            {
                if (_potentialNode_ == null)
                {
                    _potentialNode_ = new DraggablePoint
                    {
                        CenterUtm = new Point(0, 0),
                        DisplayName = false,
                        PointName = POTENTIAL_NODE_NAME,
                        PointToolTip = "Click to insert vertex at this location",
                        DraggablePointType = DraggablePointTypes.Cross,
                        FillColor = System.Windows.Media.Colors.Red,
                        PixelWidth = 10.5,
                        PixelHeight = 10.5
                    };
                }
                return _potentialNode_;
            }
        }

        #endregion Potential Node

        /// <summary>
        /// Cursor types reported to the base editor for create and edit modes.
        /// </summary>
        public override MappingCursorType CreateCursor => MappingCursorType.Pencil;
        public override MappingCursorType EditCursor => MappingCursorType.Default;

        /// <summary>
        /// Bearing of the rotate handle after the last rotate drag, starting at 0. Rotations apply
        /// only the change from this value, and drawRotatePointAndProfileWidth aims the handle line
        /// along it.
        /// </summary>
        private double _rotation { get; set; }

        #endregion Properties

        /// <summary>
        /// Raw cut/fill figures from the last design run, kept so a compaction-ratio change can
        /// rebuild the earthworks text without redesigning.
        /// </summary>
        private readonly statsPrecursors _dirtStatsInputs = new statsPrecursors();
        #region Events
        /// <summary>
        /// Handles three cases. A left press on the insert marker inserts a vertex on the nearest
        /// edge; a right press on a vertex node deletes that vertex; any other press starts a
        /// normal drag and, for a vertex node, records its position as DragUndoPoint so the move
        /// can be undone.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, System.Collections.Generic.KeyValuePair<string, Point> dragData)
        {
            _ignoreNodeMouseUp = false;
            if (dragData.Key == POTENTIAL_NODE_NAME)
            {
                _ignoreNodeMouseUp = true;
                if (MouseHelpers.IsOnlyLeftPressed)
                {
                    // The command gets the layer, the two vertex indices of the edge and the new
                    // point. For example, with the marker on the edge from vertex 2 to vertex 3
                    // the tuple holds 2, 3 and the marker's location.
                    Tuple<LayerVariables, int, int, Point> insertVertex = new Tuple<LayerVariables, int, int, Point>(_data, _potentialPointIndex, _potentialPointIndex + 1, _potentialPoint);
                    Commands.InsertVertex.Execute(insertVertex, MapControl);
                }
            }
            else
            {
                int nodeIndex = _nodes.GetIndexByName(dragData.Key);
                if (Mouse.RightButton == MouseButtonState.Pressed && nodeIndex != -1)
                {
                    // A triangle is the smallest outline, so with three vertices a right press
                    // does nothing and the later mouse up goes through as usual.
                    if (_data.Vertices.Count > 3)
                    {
                        _ignoreNodeMouseUp = true;
                        Tuple<LayerVariables, int> deleteVertex = new Tuple<LayerVariables, int>(_data, nodeIndex);
                        Commands.DeleteVertex.Execute(deleteVertex, MapControl);
                    }
                }
                else
                {
                    base.MapControl_DraggablePointMouseDown(sender, dragData);
                    if (nodeIndex != -1)
                    {
                        DragUndoPoint = _data.Vertices[nodeIndex];
                    }
                }
            }
        }

        /// <summary>
        /// Applies a drag position to the model. Keys from other editors and the default (0,0)
        /// point are ignored. A vertex node moves that vertex only; the move handle translates
        /// every vertex; the rotate handle turns every vertex about the polygon center.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            if (!dragData.Key.StartsWith(Layer.MapperId))
            {
                return;
            }

            Point moveToPoint = dragData.Value;
            if (moveToPoint == default(Point))
            {
                return;
            }

            // moving point
            int index = _nodes.GetIndexByName(dragData.Key);
            // Vertex nodes are matched first; only keys that are not vertex nodes are looked up
            // among the move and rotate handles.
            if (index != -1)
            {
                MoveVertex(index, moveToPoint.X, moveToPoint.Y);
                return;
            }

            // moving whole shape
            index = _draggableNodes.GetIndexByName(dragData.Key);
            Point originalRotationNode = _draggableNodes[index].CenterUtm;
            // Offset from the handle's current center to the drop point. For example, a handle at
            // (100,200) dragged to (110,195) gives (10,-5), which is added to every vertex.
            Vector offset = moveToPoint - originalRotationNode;
            if (index == 0) // move whole
            {
                index = 0;
                while (index < _data.VertexCount)
                {
                    Point pt = _data.GetVertex(index);
                    MoveVertex(index, pt.X + offset.X, pt.Y + offset.Y);
                    ++index;
                }
                return;
            }

            // rotation of dam
            if (index == 1)
            {
                // Only the change since the last drag event is applied, because the vertices were
                // already turned by earlier events. For example, if _rotation is 30 and the new
                // bearing is 45, every vertex turns by 15 about the center.
                Point center = _data.GetCenter(0);
                double newBearing = -GeoCalcs.Points2Bearing(center, moveToPoint);
                double deltaHeading = newBearing - _rotation;
                _rotation = newBearing;
                index = 0;
                while (index < _data.VertexCount)
                {
                    Point pt = _data.GetVertex(index);
                    Point newTranslatedPt = GeoCalcs.RotatePointAroundPoint(pt, center, deltaHeading);
                    MoveVertex(index, newTranslatedPt.X, newTranslatedPt.Y);
                    ++index;
                }
                return;
            }
        }

        /// <summary>
        /// A press that inserted or deleted a vertex ends here. Otherwise the base drag finishes
        /// and the drag handler runs once more with the release position, so the final position
        /// reaches the model.
        /// </summary>
        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            if (_ignoreNodeMouseUp)
            {
                _ignoreNodeMouseUp = false;
                return;
            }
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            MapControl_DraggablePointDraggedEvent(sender, dragData);
        }

        /// <summary>
        /// In create mode this only places the first vertex: once nodes exist, clicks on the
        /// background are ignored here.
        /// </summary>
        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }
            if (_nodes.Count != 0)
            {
                return;
            }
            Point realWorldPoint = e.location_Real;
            processMouseDown(realWorldPoint, false);
        }

        /// <summary>
        /// Hides the insert marker as soon as the pointer leaves the map.
        /// </summary>
        protected override void MapControl_OnMouseLeaveEvent(object sender, MouseEventArgs e)
        {
            MapControl.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);
            base.MapControl_OnMouseLeaveEvent(sender, e);
        }

        /// <summary>
        /// Create mode only. A click count above one marks the click that finishes the outline.
        /// </summary>
        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }

            // For creating the polygon
            bool doubleClick = e.MouseButtonEventArgs.ClickCount > 1;
            // Converts the click's pixel position on the map control into real-world coordinates
            // before processing it.
            Point realWorldPoint = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));
            processMouseDown(realWorldPoint, doubleClick);
        }
        /// <summary>
        /// Builds the outline click by click. The first click adds two identical vertices: the
        /// fixed point and a trailing one that mouse move keeps under the cursor. Each later click
        /// pins the trailing vertex where the click landed and appends a new trailing vertex. A
        /// right press discards the whole outline.
        /// </summary>
        private void processMouseDown(Point geoLocation, bool doubleClick)
        {
            if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                Clear();
                _data.Vertices.Clear();
                return;
            }

            int vertCount = _data.Vertices.Count;
            bool firstTime = vertCount <= 0;

            // for updating the location of the next mouse click
            if (!firstTime)
            {
                // Pins the trailing vertex at the click. For example, after clicks A and B the
                // vertices are A,B,B; a click at C makes them A,B,C and then A,B,C,C.
                _data.Vertices[vertCount - 1] = geoLocation;

                #region Double Click

                // on redraw of the polygon when we double click we will have 2 points in the same spot because  we set
                // the updating 2 vertex above then create the second vertex the user created with the double click.
                // after double click the user will see 2 points remaining in the 2 points
                if (doubleClick)
                {
                    // Trace of clicks A, B, C and a double click at D: the double click's first
                    // click leaves A,B,C,D,D and its second click finds the last two equal,
                    // deletes one and creates the dam from A,B,C,D. With clicks A, B and a double
                    // click at C the duplicate is also removed, leaving the triangle A,B,C.
                    if (_data.Vertices[vertCount - 1] == _data.Vertices[vertCount - 2])
                    {
                        if (_data.Vertices.Count > 3) // a triangle is the smallest polygon possible
                        {
                            // we should end up with at the most 3 points in the polygon
                            _data.DeleteVertex(vertCount - 1);
                            vertCount = _data.Vertices.Count; // update with the new count
                            Clear(); // clear the existing measurement shapes so that we do not end up with extras
                        }
                    }
                    if (_data.Vertices.Count > 3 ||
                        (_data.Vertices.Count == 3 && _data.Vertices[vertCount - 1] != _data.Vertices[vertCount - 2])
                        )
                    {
                        // Counter-clockwise outlines are reversed, so every dam reaches CreateDam
                        // with clockwise winding.
                        if (!PolygonMath.WindingIsClockwise(_data.Vertices))
                        {
                            _data.InvertVertexOrder();
                        }
                        Commands.CreateDam.Execute(Layer as ControlOverlays.Models.DamOverlay, MapControl);
                    }
                    return;

                } // end of double click
                #endregion
            }

            // either way we need to add new shapes for a new vertex or first time use.
            int layerIndex = vertCount * 5; // count of initializing shapes + some padding on end
            // Each vertex gets an arrow, a distance text, an angle arc and an angle text, with ids
            // from vertCount * 5. For example, the click that adds the fourth vertex (vertCount 3)
            // uses ids 15 to 18.
            _measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, layerIndex++);
            _measurementTexts.Add("", System.Windows.Media.Colors.Black, MeasurementTextSize, layerIndex++);
            _angleShapes.AddArc(new System.Windows.Media.SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, layerIndex++);
            _angleTexts.Add("", System.Windows.Media.Colors.Black, MeasurementTextSize, layerIndex++);

            // initializing shapes
            if (firstTime)
            {
                // The first click adds two vertices, so it needs the outline shape plus a second
                // set of measurement shapes and two nodes.
                _damShapes.Add(_data.LineColor,
                                _data.LineThickness,
                                DashStyles.Solid,
                                1);
                _measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, layerIndex++);
                _measurementTexts.Add("", System.Windows.Media.Colors.Black, MeasurementTextSize, layerIndex++);
                _angleShapes.AddArc(new System.Windows.Media.SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, layerIndex++);
                _angleTexts.Add("", System.Windows.Media.Colors.Black, MeasurementTextSize, layerIndex++);

                _nodes.Add(DraggablePointTypes.Triangle, NODE_COLOR, 12);
                _nodes.Add(DraggablePointTypes.Triangle, NODE_COLOR, 12);

                _data.AddVertex(geoLocation);
                _data.AddVertex(geoLocation);

                return;
            }

            _nodes.Add(DraggablePointTypes.Triangle, NODE_COLOR, 12);
            _data.AddVertex(geoLocation);
        }

        /// <summary>
        /// Keeps the cursor and insert marker in step with the pointer. In create mode it moves the
        /// trailing vertex, which drives the outline preview; in other modes it shows the insert
        /// marker on the nearest edge when the pointer is close enough.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            Point realWorldPoint = e.location_Real;

            MapControl.TypeOfCursor = MappingCursorType.CrossA;
            // The insert marker is hidden on every move and only shown again below when an edge is
            // within range.
            MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, 0);

            if (EditMode == OverlayEditMode.Create)
            {
                if (_nodes.Count != 0)
                {
                    _data.MoveVertex(_data.Vertices.Count - 1, 0, realWorldPoint);
                }
            }
            else
            {
                // Repeats the first vertex at the end so the closing edge from the last vertex
                // back to the first is also tested.
                List<Point> closedPoly = _data.Vertices.ToList();
                closedPoly.Add(closedPoly.First());
                Point proximity = PolyLineUtils.GetNearestPointAndSegmentOnLine(closedPoly, realWorldPoint, out int linePoint1Index).Item1;
                Vector diffVector = proximity - realWorldPoint;

                _potentialPointIndex = -1;
                // The distance is in map units, not pixels, so how close the pointer must be on
                // screen changes with zoom.
                if (diffVector.Length <= 100) // mouse to line within 100 units
                {
                    _potentialNode.CenterUtm = proximity;
                    MapControl.UpdateDraggablePointsLayer(POTENTIAL_NODE_LAYER_NAME, new List<DraggablePoint>() { _potentialNode }, true, false, 1);
                    _potentialPoint = proximity;
                    _potentialPointIndex = linePoint1Index;
                    MapControl.SetLayerOpacity(POTENTIAL_NODE_LAYER_NAME, 1);
                    MapControl.SetLayerZIndex(POTENTIAL_NODE_LAYER_NAME, ZIndex + 1);
                }
            }
        }

        /// <summary>
        /// Unused by the code shown here; the ray length actually used below is a literal 100000.
        /// </summary>
        private static readonly int INFINITE_LINE_LENGTH = 1000;

        /// <summary>
        /// Draws the edit-mode helpers for each polygon. The move handle goes at the polygon center
        /// and the rotate handle near the outline along _rotation, joined by a dotted line. Each
        /// sweep profile gets a dot, a yellow cross line and a name label at its distance along the
        /// outline. The result replaces the MapperLayerNameShapes3 layer.
        /// </summary>
        public void drawRotatePointAndProfileWidth()
        {
            if (EditMode != OverlayEditMode.Edit)
            {
                return;
            }
            DamOverlay data = Layer as DamOverlay;
            if (data == null)
            {
                return;
            }

            int polyCount = data.PolygonIndices.Count;
            List<IShape> shapes = new List<IShape>();
            for (int i = 0; i < polyCount; ++i)
            {
                DraggablePoint rotationNode = _draggableNodes[0];
                DraggablePoint profileNode = _draggableNodes[1];
                Point center = data.GetCenter(i);
                rotationNode.CenterUtm = center;

                // End of a ray 100000 units north of the center turned by _rotation, long enough
                // to reach past the outline.
                Point rotationLine = GeoCalcs.RotatePointAroundPoint(new Point(center.X, center.Y + 100000), center, _rotation);

                Point intersect = new Point();
                // The outline is closed by repeating its first vertex, so the closing edge takes
                // part in the intersection search and in the distances along it.
                IEnumerable<Point> polyLine = data.Vertices.Concat(data.Vertices.Take(1));
                Point polyLine1 = polyLine.FirstOrDefault();
                foreach (Point polyLine2 in polyLine.Skip(1))
                {
                    Point? intersectionPoint = PolyLineUtils.FindIntersectionOfLineSegmentWithLineSegment(polyLine1, polyLine2, center, rotationLine, true);
                    // Keeps the intersection farthest from the center; an intersect still at (0,0)
                    // means none has been found yet, and NaN results are skipped.
                    if (intersectionPoint != null &&
                        !double.IsNaN(intersectionPoint.Value.X) &&
                        !double.IsNaN(intersectionPoint.Value.Y) &&
                        (intersect == new Point() ||
                        (center - intersectionPoint.Value).LengthSquared > (center - intersect).LengthSquared)) // Farthest from center
                    {
                        intersect = intersectionPoint.Value;
                    }
                    polyLine1 = polyLine2;
                }

                // rotate point at 30 pixels distance from center small line to allow small cut off around rotation node
                intersect = MapControl.CoordinateConverter.PixelToReal_Point(GeoCalcs.MovePoint(MapControl.CoordinateConverter.RealToPixel_Point(intersect), _rotation, -30));
                // The rotate handle sits 30 pixels inside the outline along the ray, so it stays
                // the same distance from the edge on screen at any zoom.
                profileNode.CenterUtm = intersect;

                int layerIndex = 0;
                shapes.Add(new ShapeLine(profileNode.CenterUtm, rotationNode.CenterUtm, System.Windows.Media.Colors.DarkGray, data.LineThickness, DashStyles.Dot, System.Windows.Media.PenLineCap.Flat, "rotationLine", layerIndex++));

                // cutoff is a 30 pixel wide area, at least 2 units
                int profileWidth = (int)MapControl.CoordinateConverter.PixelToReal_Size(new Size(30, 0)).Width;
                // Real-world width of 30 pixels, truncated to an integer and raised to at least 2.
                // For example, at 0.5 units per pixel this is 15.
                profileWidth = profileWidth < 2 ? 2 : profileWidth;

                foreach (SweepProfile profile in _data.SweepLine.Profiles)
                {
                    // distance from the end of the polyline of the sweepnode profile plus the profile width
                    double length = PolyLineUtils.LengthOfPolyline(polyLine);
                    // Profiles with no nodes, a negative distance, or a distance past the
                    // outline's length are not drawn.
                    if (profile.Nodes.Count == 0 || profile.Distance < 0 || length < profile.Distance)
                    {
                        continue;
                    }
                    // A single profile is drawn at the start of the outline no matter what
                    // distance it holds.
                    double profileDistance = _data.SweepLine.Profiles.Count == 1 ? 0 : profile.Distance;
                    // Left extent is the first node's X if negative, right extent the last node's
                    // X if positive, else 0. For dams other than borrow pits with at least three
                    // nodes the second-to-last node sets the right extent: for node X values
                    // -6,-2,0,2,6,9 that gives -6 and 6.
                    double distanceLeft = profile.Nodes.First().X < 0 ? profile.Nodes.First().X : 0;
                    double distanceRight = profile.Nodes.Last().X > 0 ? profile.Nodes.Last().X : 0;
                    if (!_data.IsBorrowPitDam && profile.Nodes.Count >= 3)
                    {
                        distanceRight = profile.Nodes[profile.Nodes.Count - 2].X > 0 ? profile.Nodes[profile.Nodes.Count - 2].X : 0;
                    }
                    // Points half a profile width ahead of and behind the profile's distance along
                    // the outline; profileWidth / 2 is integer division, so a width of 15 gives 7.
                    Point profileShapeStartPoint = PolyLineUtils.PointAtDistanceAlongInfiniteLine(polyLine, profileDistance + profileWidth / 2);
                    Point profileShapeEndPoint = PolyLineUtils.PointAtDistanceAlongInfiniteLine(polyLine, profileDistance - profileWidth / 2);
                    Point profileMid = ((profileShapeEndPoint.ToVector() + profileShapeStartPoint.ToVector()) / 2).ToPoint();
                    Point profileNodePoint = PolyLineUtils.PointAtDistanceAlongInfiniteLine(polyLine, profileDistance);

                    // rotate points around profile mid
                    profileShapeStartPoint = GeoCalcs.RotatePointAroundPoint(profileShapeStartPoint, profileMid, 90);
                    // Turning both points 90 degrees about their midpoint turns the along-outline
                    // segment into a cross line, and its bearing is then used to lay out the left
                    // and right extents from the profile point.
                    profileShapeEndPoint = GeoCalcs.RotatePointAroundPoint(profileShapeEndPoint, profileMid, 90);
                    double heading2 = GeoCalcs.Points2Bearing(profileShapeStartPoint, profileShapeEndPoint);
                    profileShapeStartPoint = GeoCalcs.MovePoint(profileNodePoint, heading2, distanceLeft);
                    profileShapeEndPoint = GeoCalcs.MovePoint(profileNodePoint, heading2, distanceRight);

                    SolidColorBrush profileCutBrush = new SolidColorBrush(Color.FromArgb(155, 155, 155, 155));
                    shapes.Add(new ShapeCircle(profileNodePoint, 5, profileCutBrush, "") { Id = layerIndex++ });
                    shapes.Add(new ShapeLine(profileShapeStartPoint, profileShapeEndPoint, System.Windows.Media.Colors.Yellow, data.LineThickness, DashStyles.Solid, System.Windows.Media.PenLineCap.Flat, "profile" + profile.Name, layerIndex++));
                    shapes.Add(new ShapeText(profileShapeStartPoint, profile.Name, data.LineColor, "profileLabel" + layerIndex) { Id = layerIndex++});
                }
            }
            // The layer is removed before being refilled so markers of deleted or moved profiles
            // do not remain.
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3, shapes);
        }

        #endregion

        #region Updating

        /// <summary>
        /// Redraws the overlay from the model. It rebuilds the shape lists when their size no
        /// longer matches the vertex count, updates each polygon's outline, area text, nodes,
        /// distance arrows and angle arcs, then pushes the lists to the map layers. Edit mode adds
        /// the node layers; other modes remove all edit-only layers.
        /// </summary>
        public override void Update()
        {
            DamOverlay data = Layer as DamOverlay;
            if (data == null)
            {
                return;
            }
            #region possible rebuild
            //if there are more nodes than there should be send it to rebuild
            if (_nodes.Count != data.VertexCount)
            {
                // initializeShapes clears and rebuilds every per-vertex list, so after this the
                // index-based lookups below match the vertices.
                initializeShapes(data);
            }
            #endregion

            // No outline shape means initializeShapes found no vertices, so there is nothing to
            // draw.
            if (_damShapes.Count == 0)
            {
                return;
            }

            // The thumbview editor draws offsets and sizes at 70 percent.
            double thumbviewScaleFactor = IsThumbviewEditor ? 0.7 : 1;
            #region recalcuate shapes
            if (data.Vertices.Count > 0 && data.PolygonIndices.Count == 0)
            {
                // Vertices without polygon indices are treated as one polygon starting at vertex
                // 0.
                data.PolygonIndices.Add(0);
            }
            int polyCount = data.PolygonIndices.Count;
            for (int i = 0; i < polyCount; ++i)
            {
                List<Point> polyPoints = data.GetPolygonPoints(i);
                ShapePolygon dam = _damShapes[i];
                dam.Points = polyPoints.ToArray();
                dam.LineColor = data.LineColor;
                dam.LineWidth = data.LineThickness;
                dam.FillColor = data.FillColor;
                dam.FillBrush = data.FillBrush;
                ShapeText text = _areaTexts[i];
                Point center = data.GetCenter(i);
                text.Location = center - new Vector(0, 1);
                text.Text = data.Vertices.Count >= 3 && data.ShowArea == true ? Utility.FormatArea(data.GetArea(i), 1) : "";
                text.Size = IsThumbviewEditor ? PointsToUnits(data.TextSize) * thumbviewScaleFactor : PointsToUnits(data.TextSize);
                int start = data.PolygonIndices[i];
                // Polygon i runs from its start index to one before the next polygon's start, and
                // the last one to the final vertex. For example, indices [0,5] with 8 vertices
                // give vertices 0 to 4 and 5 to 7.
                int end = i < polyCount - 1 ? data.PolygonIndices[i + 1] - 1 : data.Vertices.Count - 1;
                for (int v = start; v <= end; ++v)
                {
                    Point vertex = data.GetVertex(v);
                    _nodes[v].CenterUtm = vertex;
                    // The last vertex of a polygon pairs with that polygon's first vertex, closing
                    // the ring.
                    Point nextVertex = v < end ? data.GetVertex(v + 1) : data.GetVertex(start);

                    // distance / angle override if needed
                    if (data.ShowDistances)
                    {
                        //length
                        double offset = 12;
                        // The edge angle is brought into 0 to 360 and turned 180 degrees for
                        // inside labels. Angles in (90,270] are then turned back 180 degrees with
                        // swapped offsets so text never reads upside down; for example 200 becomes
                        // 20 with offset 20 and text offset -12.
                        double textOffset = 20;
                        double distance = Utility.GetDistanceAngle(vertex, nextVertex, out double angle);
                        if (angle < 0)
                            angle += 360;
                        if (data.DistancesInsidePolygon)
                        {
                            angle += 180;
                            if (angle > 360)
                                angle -= 360;
                        }
                        if (angle > 90 && angle <= 270)
                        {
                            angle -= 180;
                            offset = 20;
                            textOffset = -12;
                        }
                        ShapeArrow shape = _measurementShapes[v];
                        // Reversing the arrow for inside labels flips the side its +90 degree
                        // offset falls on.
                        if (data.DistancesInsidePolygon)
                        {
                            shape.StartPoint = nextVertex;
                            shape.EndPoint = vertex;
                        }
                        else
                        {
                            shape.StartPoint = vertex;
                            shape.EndPoint = nextVertex;
                        }
                        shape.OffsetAngle = AngleCalcs.GetVectorDirectionsInDegree(shape.StartPoint, shape.EndPoint) + 90;
                        shape.Offset = offset * thumbviewScaleFactor;

                        ShapeText distanceText = _measurementTexts[v];
                        distanceText.Location = Utility.GetCenter(vertex, nextVertex);
                        distanceText.TextAngle = angle;
                        distanceText.Offset = textOffset * thumbviewScaleFactor;
                        distanceText.OffsetAngle = distanceText.TextAngle + 90;
                        shape.LineWidth = MeasurementThickness;
                        distanceText.Text = Utility.FormatDistance(distance);
                    }

                    if (data.Vertices.Count > 2 && data.ShowAngles)
                    {
                        // angle
                        Point refVertex = v == start ? data.GetVertex(end) : data.GetVertex(v - 1);
                        // The reference vertex of a polygon's first vertex is that polygon's last
                        // vertex, so every corner gets an arc.
                        ShapeCircleArc arcShape = (_angleShapes[v] as ShapeCircleArc);
                        double start_ang;
                        double stop_ang;
                        double heading = Utility.GetArcAngles(refVertex, vertex, nextVertex, out start_ang, out stop_ang);
                        arcShape.Center = vertex;
                        arcShape.Radius = 26 * thumbviewScaleFactor;
                        arcShape.StartAngle = start_ang;
                        arcShape.StopAngle = stop_ang;

                        ShapeText angleText = _angleTexts[v];
                        angleText.Location = vertex;

                        // A span over 180 degrees means the arc angles describe the outer side, so
                        // the value is folded and the label heading flipped. For example, angles
                        // 10 and 280 give 270, shown as 90 with the label turned 180 degrees.
                        double the_angle = Math.Abs(start_ang - stop_ang);
                        if (the_angle > 180)
                        {
                            the_angle = 360 - the_angle;
                            heading += 180;
                        }
                        // move it out a bit
                        angleText.Offset = 15 * thumbviewScaleFactor;
                        // The label sits 15 units out along the arc's heading and is always drawn
                        // level.
                        angleText.OffsetAngle = heading;
                        angleText.TextAngle = 0;

                        arcShape.BoundaryWidth = MeasurementThickness;
                        angleText.Text = Utility.FormatAngleDeg(the_angle);
                    }
                }
                // place rotation Nodes

                if (EditMode == OverlayEditMode.Edit && _draggableNodes.GetList().Any())
                {
                    // Only drawn in edit mode once the move and rotate handles exist.
                    drawRotatePointAndProfileWidth();
                }
            }
            #endregion
            #region layer rebuild
            // Area texts go into the measurement layer even when distances and angles are hidden;
            // with no vertices both layers are filled with empty lists.
            List<IShape> shapesList = new List<IShape>();
            List<IShape> measurementShapesList = new List<IShape>();
            if (data.Vertices.Count > 0)
            {
                shapesList.AddRange(_damShapes.GetList());
                if (data.ShowDistances)
                {
                    measurementShapesList.AddRange(_measurementShapes.GetList());
                    measurementShapesList.AddRange(_measurementTexts.GetList());
                }
                if (data.ShowAngles)
                {
                    measurementShapesList.AddRange(_angleShapes.GetList());
                    measurementShapesList.AddRange(_angleTexts.GetList());
                }
                measurementShapesList.AddRange(_areaTexts.GetList());
            }
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, shapesList);
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, measurementShapesList);

            if (EditMode == OverlayEditMode.Edit)
            {
                MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, _nodes.GetList().ToList(), true, true, 1);
                MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes2, _draggableNodes.GetList().ToList(), true, true, 1);

                MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Visible);
                MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes2, Visibility.Visible);
            }
            else
            {
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
                MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
                MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
                MapControl.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);
            }
            #endregion

            // Layers were just updated or removed, so the stacking order is applied again.
            SetZIndex(ZIndex);

            // only handle the updating of the thumbview if this is a printing editor or a regular editor
            if (!_isPrintEditor && !IsThumbviewEditor && !IsDraggingNode)
            {
                // Skipped for print and thumbview editors and while a node is dragged.
                data.UpdateThumbview();
            }
        }

        /// <summary>
        /// Stacking from bottom up: outline, measurements one above, profile markers and vertex
        /// nodes two above, move and rotate handles three above.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl.SetLayerZIndex(MapperLayerNameShapes3, zIndex + 2);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 2);
            MapControl.SetLayerZIndex(MapperLayerNameNodes2, zIndex + 3);
        }

        /// <summary>
        /// Removes every map layer this editor draws and empties the shape lists; the model's
        /// vertices are left untouched.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes2);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            MapControl.DeleteDraggablePointsLayers(POTENTIAL_NODE_LAYER_NAME);
            clearShapes();
        }

        /// <summary>
        /// Empties the shape lists only; the move and rotate handles in _draggableNodes are kept.
        /// </summary>
        private void clearShapes()
        {
            _nodes.Clear();
            _damShapes.Clear();
            _measurementShapes.Clear();
            _measurementTexts.Clear();
            _angleShapes.Clear();
            _angleTexts.Clear();
            _areaTexts.Clear();
        }

        /// <summary>
        /// Appearance changes redraw. Toggling distances or angles clears first so hidden shapes
        /// leave the map, and the cut/fill toggle redraws or removes the difference layer.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            switch (args.PropertyName)
            {
                case "Vertex":
                case "Geometry":
                case "FillMode":
                case "ShowArea":
                case "TextSize":
                case "LineColor":
                case "FillColor":
                case "LineThickness":
                case "DistancesInsidePolygon":
                    Update();
                    break;
                case "ShowDistances":
                case "ShowAngles":
                    Clear();
                    Update();
                    break;
                case "ShowCutFillSurface":
                    showCutFillSurfaceIfRequired(_data.SelectedSurface, ActiveDesignSurface);
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the per-vertex shape lists from scratch. Each polygon gets an outline and an
        /// area text; each vertex gets a node and four measurement shapes, with ids counted up from
        /// 0.
        /// </summary>
        private void initializeShapes(DamOverlay layer)
        {
            // Existing nodes mean earlier shapes are still on the map, so they are cleared before
            // rebuilding.
            if (_nodes.Count > 0)
            {
                Clear();
            }

            if (layer == null || layer.Vertices.Count == 0)
            {
                // vertices are empty lets bail out early!
                return;
            }

            // thumbview editor has some offsets adjusted to make the shapes smaller since it is much smaller than the normal view with shapes in it
            double thumbviewScaleFactor = IsThumbviewEditor ? 0.7 : 1;
            int layerIndex = 0;

            if (layer.PolygonIndices.Count == 0)
            {
                layer.PolygonIndices.Add(0);
            }

            int polyCount = layer.PolygonIndices.Count;
            for (int i = 0; i < polyCount; ++i)
            {
                // Outline shapes take ids 1, 2, and so on, one per polygon.
                _damShapes.Add(layer.LineColor,
                                layer.LineThickness,
                                DashStyles.Solid,
                                i + 1);
                _areaTexts.Add("", MeasurementTextColor,
                                MeasurementTextSize * thumbviewScaleFactor,
                                layerIndex++);

                int start = layer.PolygonIndices[i];
                int end = i < polyCount - 1 ? layer.PolygonIndices[i + 1] - 1 : layer.Vertices.Count - 1;
                int count = end - start + 1;

                Color nodeColor = Colors.Red;
                    // edit line
                for (int j = 0; j < count; ++j)
                {
                    // The first node of each polygon is a red cross and the rest use NODE_COLOR,
                    // so the polygon's start vertex stands out.
                    _nodes.Add(DraggablePointTypes.Cross, nodeColor, 12);
                    nodeColor = NODE_COLOR; // set it back to the default value after below node setting

                    //End Lines
                    _measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, layerIndex++);
                    // Text sizes are scaled for the thumbview here, at creation, while Update
                    // scales offsets.
                    _measurementTexts.Add("", MeasurementTextColor, MeasurementTextSize * thumbviewScaleFactor, layerIndex++);
                    _angleShapes.AddArc(new System.Windows.Media.SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, layerIndex++);
                    _angleTexts.Add("", MeasurementTextColor, MeasurementTextSize * thumbviewScaleFactor, layerIndex++);
                } // end edit line for loop
            }
        }

        #endregion //Updating

        #region Control Window methods

        /// <summary>
        /// The dam type window edits the overlay directly through its data context.
        /// </summary>
        public override System.Windows.Window CreateControlWindow()
        {
            return new WindowDamTypeSelector()
            {
                Owner = ParentWindow,
                DataContext = _data
            };
        }

        #endregion

        #region stat helpers

        /// <summary>
        /// Cache of the raw cut/fill from the last design run. Primed stays false until
        /// applyDamDesignAndPopulateStats fills it, and until then ProduceDirtStats returns null.
        /// </summary>
        private class statsPrecursors
        {
            public bool Primed;
            public double CutM3, CutPixelCount;
            public double FillM3, FillPixelCount;
            public double CellArea;
            public double? ImportExportUsed;
            /// <summary>
            /// Areas come from pixel counts times the cell area. For example, a cell area of 0.25
            /// with 400 cut and 600 fill pixels gives 100, 150 and 250 for cut, fill and total
            /// area.
            /// </summary>
            public string ProduceDirtStats(double compactionRatio)
            {
                if (Primed)
                {
                    return ElevationLayerVariables.CompileEarthWorksDetails(
                        compactionRatio,
                        ImportExportUsed,
                        "",
                        true,
                        CutM3,
                        CellArea * CutPixelCount,
                        FillM3,
                        CellArea * FillPixelCount,
                        CellArea * (CutPixelCount + FillPixelCount),
                        null,
                        null);
                }
                return null;
            }

        }

        /// <summary>
        /// Makes sure the preview surface name ends with "Dam Design Surface". An empty name
        /// becomes that text alone, "North" becomes "North Dam Design Surface", and a name already
        /// ending in it, in any case, is kept.
        /// </summary>
        private static string formatOutputName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                name = "Dam Design Surface";
            }
            else if (!name.EndsWith("Dam Design Surface", StringComparison.CurrentCultureIgnoreCase))
            {
                name += " Dam Design Surface";
            }
            return name;
        }

        #endregion

        #region apply

        /// <summary>
        /// Cancels any running design through the overlay's busy status, then runs the whole design
        /// on a thread-pool thread. With the indicator the run sits inside a busy scope that
        /// reports progress only for volumetric balances; without it the cancelled flag is reset by
        /// hand.
        /// </summary>
        public async Task ApplyDamDesignAsync(bool showBusyIndicator)
        {
            _data.BusyStatus.Cancel();
            if (showBusyIndicator)
            {
                using (_data.BusyStatus.Start("Processing", true, progPercentageAvailable: _data.Balance.IsVolumetric))
                {
                    await Task.Run(() =>
                    {
                        applyDamDesignAndPopulateStats();
                    });
                }
            }
            else
            {
                _data.BusyStatus.IsCancelled = false;
                await Task.Run(() =>
                {
                    applyDamDesignAndPopulateStats();
                });
            }
            return;
        }

        /// <summary>
        /// Removes only the guide overlays this editor added and forgets them.
        /// </summary>
        public void DeleteTemporarySweepDesignLayers()
        {
            _data.OverlayLayers.RemoveAll(_guidelines);
            _guidelines.Clear();
        }

        /// <summary>
        /// Closed paths get their first point appended when they don't already end on it; all paths
        /// go into one temporary brown polyline overlay inserted at the front of the overlay
        /// layers.
        /// </summary>
        private void addTemporarySweepDesignLayers(List<(bool closed, List<Point> points)> guidePaths)
        {
            List<System.Collections.Generic.List<Point>> pointovers = new List<System.Collections.Generic.List<Point>>();
            for (int i = 0; i < guidePaths.Count; ++i)
            {
                List<Point> path = guidePaths[i].points;
                if (guidePaths[i].closed)
                {
                    if (path[0].X != path[path.Count - 1].X || path[0].Y != path[path.Count - 1].Y)
                    {
                        path.Add(path[0]);
                    }
                }
                pointovers.Add(path);
            }
            if (pointovers.Count > 0)
            {
                PolylineOverlay poly = new PolylineOverlay(pointovers)
                {
                    DisplayName = "Dam Guides",
                    IsActive = true,
                    IsTemporaryLayer = true,
                    ShowAngles = false,
                    ShowDistances = false,
                    UtmZone = _data.UtmZone,
                    UtmNs = _data.UtmNs,
                    LineColor = System.Windows.Media.Colors.Brown
                };
                _guidelines.Add(poly);
                _data.OverlayLayers.Insert(0, poly);
            }
        }

        // this must be synchronous
        private void applyDamDesignAndPopulateStats()
        {
            // Runs on a worker thread. It designs the raster, rebuilds the guide overlays on the
            // UI thread, computes water depths, caches and publishes the earthworks text, then
            // queues the water curve and preview surface on the UI thread. Null references and
            // cancellations end the run silently, InvalidOperationException is shown to the user,
            // and IsApplyingUpdates is always reset.
            if (_data == null)
            {
                return;
            }
            // Set first so sweep line changes made during the run do not schedule another run.
            _data.IsApplyingUpdates = true;
            try
            {
                ElevationLayerVariables sourceLayer = _data.SelectedSurface;
                RasterStoreFast designRaster = _data.SelectedSurfaceRasterStore;
                // Without a selected surface and its raster there is nothing to design on.
                if (sourceLayer == null || designRaster == null)
                {
                    return;
                }

                double? cutFillRatio = _data.Balance.CompactionRatioEffective; // note the current computation / cacheable only gets updated on user interaction not when actually doing the analysis
                double? importExport = _data.Balance.ImportExportCubicMetersEffective;
                double? verticalShift = _data.Balance.VerticalShiftMetersEffective;
                (double cut, double cutC, double fill, double fillC, string centerLineStats) = ApplyDamDesign(
                    designRaster,
                    _data.SweepLine,
                    _data.GetPolygonPoints(0),
                    _data.IsBorrowPitDam,
                    _data.DamBottomHeading,
                    _data.DamBottomSlope,
                    _data.DamBottomCrossSlope,
                    verticalShift,
                    cutFillRatio,
                    importExport,
                    _data.BusyStatus.ProgressChangedEventHandler,
                    _data.BusyStatus.CancellationToken);
                // Checked after the long raster work so a cancelled run stores no results.
                _data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();

                _data.CenterlineStats = centerLineStats;

                // produce statistic results
                CommonWindows.HelperCode.DispatcherHelper.RunOnUI(() =>
                {
                    // Guide overlays live in a UI-bound collection, so they are replaced on the UI
                    // thread.
                    DeleteTemporarySweepDesignLayers();
                    _data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();
                    // the following must be done on UI thread
                    addTemporarySweepDesignLayers(_data.GetGuideLinePaths());
                }, DispatcherPriority.Send);
                // Water depths are measured on the designed raster, after the walls and bottom are
                // in place.
                _cutsAndFills = calculateWaterFill(designRaster, _data.SweepLine);
                _data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();

                _dirtStatsInputs.CutM3 = cut;
                _dirtStatsInputs.CutPixelCount = cutC;
                _dirtStatsInputs.FillM3 = fill;
                _dirtStatsInputs.FillPixelCount = fillC;
                _dirtStatsInputs.CellArea = designRaster.CellArea;
                _dirtStatsInputs.ImportExportUsed = _data.Balance.ImportExportCubicMetersEffective;
                _dirtStatsInputs.Primed = true;
                // The displayed compaction ratio is used here, while the design itself used the
                // effective values read above.
                _data.EarthWorks = _dirtStatsInputs.ProduceDirtStats(_data.Balance.CompactionRatio);
                _data.BusyStatus.CancellationToken.ThrowIfCancellationRequested();

                // The water curve and preview surface touch UI objects, so they are queued at
                // background priority on the UI thread.
                CommonWindows.HelperCode.DispatcherHelper.RunOnUI(async () =>
                {
                    await refreshWaterModelAsync(_cutsAndFills);
                    showPreviewLayer(_data.ElevationLayers, sourceLayer, designRaster);
                }, DispatcherPriority.Background);
                // Reached only when no exception occurred, so a failed or cancelled run leaves the
                // design marked stale.
                _data.RequiresUpdate = false;
            }
            catch (NullReferenceException) { }
            catch (OperationCanceledException) { }
            catch (InvalidOperationException e)
            {
                MessageBoxHelper.Show(e.Message);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (_data != null)
                {
                    _data.IsApplyingUpdates = false;
                }
            }
        }

        /// <summary>
        /// Builds the water-storage text from _cutsAndFills, so a design run must have stored it
        /// first. It reports earth moved per unit of water stored, stored volumes at 100, 75, 50
        /// and 25 percent of the depth range, and a breakdown from the deepest level down in 0.1
        /// steps.
        /// </summary>
        private string calculateWaterDepthStats(double? cutPixelVolume, double? fillPixelVolume)
        {
            double freeBoard = _data.FreeBoard;
            StringBuilder measurementsBuilder = new StringBuilder();
            measurementsBuilder.AppendLine("===================");
            double incrementalWaterFillPercentage = getVolumeOfWaterAt(_cutsAndFills, 1, false, freeBoard);
            // default missing stats - used for preview mode
            if (cutPixelVolume == null)
            {
                // When no volumes are passed, the positive entries count as cut and the magnitudes
                // of negative entries as fill.
                cutPixelVolume = _cutsAndFills.volcapi.Sum(c => Math.Max(c, 0));
            }
            if (fillPixelVolume == null)
            {
                fillPixelVolume = _cutsAndFills.volcapi.Sum(c => Math.Max(-c, 0));
            }
            // Earth moved (summed depths times cell area, in solid volume units) divided by the
            // full stored volume in irrigation volume units.
            double movedPerUnit = Units.CubicMeters2ChosenVolumeUnits((cutPixelVolume + fillPixelVolume).Value * _cutsAndFills.pixelArea) / Units.CubicMeters2ChosenIrrigationVolumeUnits(incrementalWaterFillPercentage);
            measurementsBuilder.AppendLine($"Earth moved per {Units.CurrentIrrigationVolumeUnitName()} stored: {movedPerUnit:N2}{Units.CurrentSolidVolumeUnitAbbreviation()}/{Units.CurrentIrrigationVolumeUnitAbbreviation()}");
            measurementsBuilder.AppendLine("===================");
            measurementsBuilder.AppendLine("Amount of water stored (% depth)");
            measurementsBuilder.AppendLine($"Note: this takes freeboard ({Units.FormatAsChosenLengthUnits(_data.FreeBoard, "F2")}) into consideration");

            double min = getMinDepth(_cutsAndFills);
            double max = getMaxDepth(_cutsAndFills, freeBoard);
            measurementsBuilder.AppendLine($"100% ({Units.FormatAsChosenWaterDepthUnits(max, "N2")}): {Units.FormatAsChosenIrrigationUnits(incrementalWaterFillPercentage, "N0")}");
            // Levels are fractions of the range between the smallest and largest depth; for
            // example with min 0 and max 2, 75 percent is 1.5.
            double p75 = (max - min) * 0.75;
            double p50 = (max - min) * 0.50;
            double p25 = (max - min) * 0.25;
            measurementsBuilder.AppendLine($"75%  ({Units.FormatAsChosenWaterDepthUnits(p75, "N2")}): {Units.FormatAsChosenIrrigationUnits(getVolumeOfWaterAt(_cutsAndFills, p75, true, freeBoard), "N0")}");
            measurementsBuilder.AppendLine($"50%  ({Units.FormatAsChosenWaterDepthUnits(p50, "N2")}): {Units.FormatAsChosenIrrigationUnits(getVolumeOfWaterAt(_cutsAndFills, p50, true, freeBoard), "N0")}");
            measurementsBuilder.AppendLine($"25%  ({Units.FormatAsChosenWaterDepthUnits(p25, "N2")}): {Units.FormatAsChosenIrrigationUnits(getVolumeOfWaterAt(_cutsAndFills, p25, true, freeBoard), "N0")}");
            measurementsBuilder.AppendLine("===================");
            measurementsBuilder.AppendLine("Detailed breakdown");
            // Starts at the deepest level and lowers the depth by 0.1 until the stored volume
            // reaches zero, one line per step.
            double small = getMaxDepth(_cutsAndFills, freeBoard);
            double smallWater = incrementalWaterFillPercentage;
            while (smallWater > 0)
            {
                measurementsBuilder.AppendLine($"{Units.FormatAsChosenLengthUnits(small, "F2")}: {Units.FormatAsChosenIrrigationUnits(smallWater, "N2")}");
                small -= 0.1;
                smallWater = getVolumeOfWaterAt(_cutsAndFills, small, true, freeBoard);
            }
            return measurementsBuilder.ToString();
        }

        // applies the dam walls and, unless it is a borrow pit, the dam bottom to the design raster.
        // returns the cut / fill statistics and the centerline statistics.
        public static (double cut, double cutC, double fill, double fillC, string stats) ApplyDamDesign(
            RasterStoreFast designRaster,
            SweepLine sweepLine,
            IEnumerable<Point> points,
            bool isBorrowPit,
            double damBottomHeading,
            double damBottomSlope,
            double damBottomCrossSlope,
            double? manualDamBottomHeight,
            double? cutFillRatio,
            double? importExport,
            System.ComponentModel.ProgressChangedEventHandler progressUpdater = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // A closing point equal to the first is dropped so each vertex appears once;
            // ApplyDamWall closes the ring again. For example, A,B,C,A becomes A,B,C.
            if (points.Last() == points.First())
            {
                points = points.Take(points.Count() - 1).ToList();
            }
            // clone the original raster / and define basement (meat of procedure)
            RasterStoreFast orginalRaster = designRaster.Clone();
            (double cut, double cutC, double fill, double fillC, string centerLineStats) = ApplyDamWall(designRaster, sweepLine, points, isBorrowPit, cutFillRatio, importExport, progressUpdater, cancellationToken);

            // For dams other than borrow pits the bottom is shaped from a copy of the original
            // raster and the walls, and the cut/fill figures are then recomputed over the whole
            // grid against that copy, replacing the wall-only figures from ApplyDamWall.
            if (!isBorrowPit)
            {
                var basement = ApplyDamBottom(
              orginalRaster, designRaster, sweepLine,
              damBottomHeading, damBottomSlope, damBottomCrossSlope,
              manualDamBottomHeight, cutFillRatio, importExport,
              progressUpdater, cancellationToken);

                // make the cuts and fills
                designRaster.Grid = basement.Grid;
                // Cut and fill volumes are grid unit volumes times the cell area, while the counts
                // stay as cell counts; for example 800 unit volume at a cell area of 0.25 gives
                // 200.
                cut = orginalRaster.CellArea * GridHelpers.UnitVolumeOfGridGreaterThan(orginalRaster.Grid, designRaster.Grid, designRaster.NullValue);
                fill = orginalRaster.CellArea * GridHelpers.UnitVolumeOfGridLessThan(orginalRaster.Grid, designRaster.Grid, designRaster.NullValue);
                cutC = GridHelpers.UnitAreaOfGridGreaterThan(orginalRaster.Grid, designRaster.Grid, designRaster.NullValue);
                fillC = GridHelpers.UnitAreaOfGridLessThan(orginalRaster.Grid, designRaster.Grid, designRaster.NullValue);
            }

            return (cut, cutC, fill, fillC, centerLineStats);
        }

        /// <summary>
        /// Cuts the dam walls into designRaster and returns the sweep's cut/fill with the
        /// centerline text. The dam elevation is the average of the raster heights sampled along
        /// the outline at spacing no larger than one cell. It also sets the Points of the sweepLine
        /// passed in, which ApplyDamBottom later averages.
        /// </summary>
        public static (double cutVal, double cutPixC, double fillVal, double fillPixC, string stats) ApplyDamWall(
            RasterStoreFast designRaster,
            SweepLine sweepLine,
            IEnumerable<Point> points,
            bool isBorrowPit,
            double? cutFillRatio,
            double? importExport,
            System.ComponentModel.ProgressChangedEventHandler progressUpdater = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // dam is based on average of location originally on the surface... but could be another sort of thing.
            IEnumerable<double> nonNullElevations = PolyLineUtils
                .LimitSegmentLength(points, designRaster.CellWidth)
                .Select(p => RasterMorphs.UTM2GridPoint(designRaster, p))
                .Where(p => designRaster.IsInBounds(p))
                .Select(p => designRaster[p])
                .Where(elev => elev != designRaster.NullValue);
            // An outline with no non-null height ends the run as a cancellation, which
            // applyDamDesignAndPopulateStats ignores silently.
            if (!nonNullElevations.Any())
            {
                throw new OperationCanceledException("No points with elevation found", cancellationToken);
            }
            double damElevation = nonNullElevations.Average();

            // any existing data raster can/should/needs be accounted for & overwritten with dam cross sections
            points = points.Concat(points.Take(1));
            // The closed outline is stored on the caller's sweep line at the dam elevation.
            sweepLine.Points = points.Select(p => p.To3D(damElevation));
            SweepLine wallSweep = sweepLine;
            if (!isBorrowPit)
            {
                // For dams other than borrow pits the walls are applied from a copy raised 1000
                // above the dam elevation, while below each profile node's Y is lowered by the
                // same 1000.
                wallSweep = sweepLine.Clone();
                wallSweep.Points = points.Select(p => p.To3D(damElevation + 1000));
            }

            // Called before SweepDesign.Apply changes designRaster, so the lazily evaluated
            // heights it reads are still the original ones.
            string centerLineStats = generateCenterlineStats(nonNullElevations);

            // dams go down not up
            if (!isBorrowPit)
            {
                foreach (SweepProfile profile in wallSweep.Profiles)
                {
                    profile.BatterRight.MinLength = double.MaxValue;
                    foreach (SweepNode node in profile.Nodes)
                    {
                        node.Y -= 1000;
                    }
                }
            }
            (double cutVal, double cutPixC, double fillVal, double fillPixC) = SweepDesign.Apply(designRaster, wallSweep,
                    isBorrowPit ? cutFillRatio : null,
                    isBorrowPit ? importExport : null,
                    progressUpdater,
                    cancellationToken);
            // The balance ratio and import/export are passed to the sweep only for borrow pits;
            // other dams balance later in ApplyDamBottom.
            return (cutVal, cutPixC, fillVal, fillPixC, centerLineStats);
        }

        /// <summary>
        /// Shapes the dam floor from the walls raster. It copies wall cells inside the outline
        /// widened by the widest profile, tilts a plane through that area by the slope and cross
        /// slope, then sets its height either from a fixed offset below the wall elevation or by
        /// searching for the shift that meets the cut/fill ratio.
        /// </summary>
        public static RasterStoreFast ApplyDamBottom(
            RasterStoreFast sourceRaster,
            RasterStoreFast damWallsRaster,
            SweepLine sweepLine,
            double damBottomHeading, double damBottomSlope, double damBottomCrossSlope,
            double? manualDamBottomHeight, double? cutFillRatio, double? importVolume, // adjustments for proportions / global shift
            System.ComponentModel.ProgressChangedEventHandler progressUpdater = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (damWallsRaster == null) { throw new ArgumentNullException(nameof(damWallsRaster)); }
            if (sweepLine == null) { throw new ArgumentNullException(nameof(sweepLine)); }
            // With no ratio, import or height given, the floor defaults to the average wall
            // elevation.
            if (cutFillRatio == null && importVolume == null && manualDamBottomHeight == null) { manualDamBottomHeight = 0; }

            double scaleFactor = -1000; // scaling factor for polygon / since its float -> int boundary to do the work
            // Coordinates are scaled by -1000 and truncated to integers for the polygon offset,
            // keeping 1 mm resolution; for example X 1234.5678 becomes -1234567. Dividing by the
            // same factor below restores them.
            var geoPolygon = new List<List<IntBoundaryPoint>>() { sweepLine.Points2D.Select(p => new IntBoundaryPoint((long)(p.X * scaleFactor), (long)(p.Y * scaleFactor))).ToList() };

            // find the furthest profile to the right.
            double toSpread = 1;
            // The widening distance is the largest absolute X of any profile's last node, at least
            // 1; for last X values 6 and -9 it is 9.
            foreach (var profile in sweepLine.Profiles)
            {
                toSpread = Math.Max(Math.Abs(profile.Nodes.Last().X), toSpread);
            }

            // find outermost boundary then inflate it by the selected dam size. use only points inside this boundary.
            var geoBoundary = EditBoundaryMath.OffsetPolygons(geoPolygon, scaleFactor * toSpread, JoinBoundaryType.jtMiter);
            if (geoBoundary.Count == 0)
            {
                // If the offset yields no polygon the walls are returned unchanged.
                return damWallsRaster.Clone();
            }
            var boundaryConvert = geoBoundary[0].Select(p => new Point(p.X / scaleFactor, p.Y / scaleFactor)).ToList(); // (warning this typically has wrong orientation & wrong place start) 
            var damUnderPoints = RasterMorphs.GridPointsInPolygonByScanLineOblique(damWallsRaster, boundaryConvert, cancellationToken);
            // Cells outside the widened outline stay null, so the tilted floor is only applied
            // inside the dam area.
            double[,] rasterDamBottom = GridHelpers.InitializeGridWithValue<double>(damWallsRaster.ColumnCount, damWallsRaster.RowCount, damWallsRaster.NullValue);
            foreach (var point in damUnderPoints)
            {
                rasterDamBottom[point.X, point.Y] = damWallsRaster[point.X, point.Y];
            }
            var damBottomRaster = damWallsRaster.Clone(rasterDamBottom);

            // after bounds & contous are found, to determine how its gonna flop around
            var polygon = new Models.PolygonOverlay();
            polygon.Vertices.AddAll(boundaryConvert);
            polygon.PolygonIndices.Add(0);
            Point mid = polygon.GetCenter(0);

            // determine uphill/downhill direction from heading of the slope, 
            // (flip it arond for dam slope plotting, opposite of how ever incline is)
            double directionHeading = 90 + (damBottomHeading * -1); // negative available from slider bar, which isnt north facing to start with
            // Walks from the center to the edge of the data along the slope heading both ways; for
            // heading 30, directionHeading is 60, alpha is searched at 240 and omega at 60.
            Point alpha = getLastNotNullPointInSurface(mid, damBottomRaster, directionHeading + 180, out double alphaElev);
            Point omega = getLastNotNullPointInSurface(mid, damBottomRaster, directionHeading, out double omegaElev);

            double damLength = (alpha - omega).Length;
            // Slope is in percent, so a 2 percent slope over 150 units lowers omega by 3.
            double inclineDepth = damBottomSlope * damLength * -0.01;
            var points = new List<Point3D>
            {
                new Point3D(alpha.X, alpha.Y, alphaElev),
                new Point3D(omega.X, omega.Y, alphaElev + inclineDepth)
            };
            Point beta = getLastNotNullPointInSurface(mid, damBottomRaster, directionHeading - 90, out double betaElev);
            Point delta = getLastNotNullPointInSurface(mid, damBottomRaster, directionHeading + 90, out double deltaElev);
            double damWidthBetaDistance = (mid - beta).Length;
            double damWidthGammaDistance = (mid - delta).Length;
            // The cross profile spans the wider of the two half-widths on both sides; for
            // half-widths 35 and 40 with a 1 percent cross slope the middle drops 0.4.
            double damWidth = Math.Max(damWidthBetaDistance, damWidthGammaDistance);
            double declineCrossWidthDepth = damBottomCrossSlope * damWidth * -0.01;
            var crossSectionLine = new SweepLine(null)
            {
                Points = points.ToList()
            };
            crossSectionLine.Profiles.Add(new SweepProfile(new Point[] {
                new Point(damWidth * -1, 0),
                new Point(0, declineCrossWidthDepth),
                new Point(damWidth, 0)
            }));

            // creating a new dam bottom based on interpolation.
            RasterStoreFast workingDamBottom = damBottomRaster;
            // These are the same objects, so the sweep below writes the tilted floor into
            // damBottomRaster.
            SweepLine workingCrossGadget = crossSectionLine;
            SweepDesign.Apply(
                      workingDamBottom,
                      workingCrossGadget,
                      null,
                      null,
                      null,
                      cancellationToken);

            if (manualDamBottomHeight != null)
            {
                // set dam bottom to N meters from the average wall elevation
                double damBottomZeroHeight = double.MinValue;
                // The floor sits at the average wall elevation plus the given height; for example
                // 50 plus -3 gives 47, and no cell of the bottom goes lower.
                damBottomZeroHeight = sweepLine.Points.Average(p => p.Z) + (double)manualDamBottomHeight;

                // just make it flat & deep. finish. no profile drawing
                mergeTakingLowest(damWallsRaster, damBottomRaster, damBottomZeroHeight);
            }
            else if (cutFillRatio != null)
            {
                double importExportVolume = 0;
                if (importVolume != null)
                {
                    // Import volume is divided by the cell area to match the grid's unit volumes;
                    // for example 500 at a cell area of 0.25 gives 2000.
                    importExportVolume = (double)importVolume / sourceRaster.CellArea;
                }

                RasterStoreFast toWorkVertical = damBottomRaster.Clone();

                // find the shift of the flat dam which would make the ratio of damBottomRaste, a cut / fill ratio
                double cutBias = CutFillBias.EstimateVerticalShiftForVolumes(importExportVolume, (double)cutFillRatio, bias =>
                {
                    // Each trial bias restarts from the tilted floor, raises it by the bias where
                    // that beats the wall height, and measures cut and fill against the source
                    // raster.
                    toWorkVertical.Grid = damBottomRaster.GetGrid();
                    mergeTakingHighest(damWallsRaster, toWorkVertical, bias);
                    double calcCutV = GridHelpers.UnitVolumeOfGridGreaterThan(sourceRaster.Grid, toWorkVertical.Grid, damWallsRaster.NullValue);
                    double calcFillV = GridHelpers.UnitVolumeOfGridLessThan(sourceRaster.Grid, toWorkVertical.Grid, damWallsRaster.NullValue);
                    double calcCutC = GridHelpers.UnitAreaOfGridGreaterThan(sourceRaster.Grid, toWorkVertical.Grid, damWallsRaster.NullValue);
                    double calcFillC = GridHelpers.UnitAreaOfGridLessThan(sourceRaster.Grid, toWorkVertical.Grid, damWallsRaster.NullValue);
                    return (calcCutV, calcCutC, calcFillV, calcFillC);
                },
                1,
                out bool climaxed).Item2;
                // for potential debugging. 
                if (climaxed)
                {
                    // Only a trace is written when the search reports hitting its limit; the floor
                    // from the last trial is still used.
                    Telemetry.TrackTrace("Full cut dam cut/fill balancer reached maximum iterations. Consider increasing limit because these dams are stranger than we imagined.", SeverityLevel.Information, new Dictionary<string, string>() { { "cutFillRatio", cutFillRatio.ToString() }, { "finalRatio", cutBias.ToString() } });
                }
                // The floor keeps whatever grid the last trial left in toWorkVertical.
                damBottomRaster.Grid = toWorkVertical.Grid;
            }
            else
            {
                // Reached when only an import volume is given; the tilted floor is returned
                // without any merge.
                Telemetry.TrackTrace("Shouldn't get here", SeverityLevel.Error, new string[]
                {
                    nameof(manualDamBottomHeight) , $"{manualDamBottomHeight}",
                    nameof(cutFillRatio), $"{cutFillRatio}",
                    nameof(importVolume), $"{importVolume}",

                });
            }
            return damBottomRaster;
        }

        // supplemental adjustments / funciton below

        private static double estimateCutBiasRequired(double targetCutFillRatio, double[,] rawGrid, double[,] targetGrid, double targetNullValue)
        {
            // Estimates a uniform shift from the current cut and fill: (cut - ratio × fill) / (1 +
            // ratio), spread over all changed cells. For example, ratio 1, cut 100, fill 300 and
            // 50 + 50 cells gives -1.
            double currentCut = GridHelpers.UnitVolumeOfGridGreaterThan(rawGrid, targetGrid, targetNullValue);
            double currentFill = GridHelpers.UnitVolumeOfGridLessThan(rawGrid, targetGrid, targetNullValue);

            double currentCutPixC = GridHelpers.UnitAreaOfGridGreaterThan(rawGrid, targetGrid, targetNullValue);
            double currentFillPixC = GridHelpers.UnitAreaOfGridLessThan(rawGrid, targetGrid, targetNullValue);

            double biasFlipNumer = targetCutFillRatio * currentFill - currentCut;
            double biasFlipDenom = 1.0 + targetCutFillRatio;
            double bias = ((-1.0) * biasFlipNumer / biasFlipDenom) / (currentCutPixC + currentFillPixC);
            return bias;
        }

        /// <summary>
        /// Builds the centerline text; zero height and average print the same mean value.
        /// </summary>
        private static string generateCenterlineStats(IEnumerable<double> nonNullElevations)
        {
            StringBuilder measurementsBuilder = new StringBuilder();
            measurementsBuilder.AppendLine("===================");
            measurementsBuilder.AppendLine("Dam Centerline Stats");
            measurementsBuilder.AppendLine("===================");

            double avgOnDamMid = nonNullElevations.Average();
            measurementsBuilder.AppendLine($"Zero Height: {Units.FormatAsChosenLengthUnits(avgOnDamMid, "N2")}");
            measurementsBuilder.AppendLine("(Zero height = height the sections are based off) ");
            measurementsBuilder.AppendLine($"Min Height: {Units.FormatAsChosenLengthUnits(nonNullElevations.Min(), "N2")}");
            measurementsBuilder.AppendLine($"Max Height: {Units.FormatAsChosenLengthUnits(nonNullElevations.Max(), "N2")}");
            measurementsBuilder.AppendLine($"Average: {Units.FormatAsChosenLengthUnits(avgOnDamMid, "N2")}");
            return measurementsBuilder.ToString();
        }

        // part of the trickery to get min elevation but still have the maximum at the dams built up at about the same degree level
        // for the two surfaces are set to the dam elevation, for the bottom of the dam ... raise it to the highest of the 2 endpoints while this point has data.
        private static void mergeTakingHighest(RasterStoreFast damDesign, RasterStoreFast damBottom, double damBottomOffset)
        {
            // Per cell: where both rasters have data the higher of the wall and the raised floor
            // wins; where only the walls have data the wall value is copied; elsewhere the floor
            // is kept. For example, wall 48, floor 45 and offset 2 give 48, and offset 4 gives 49.
            for (int i = 0; i < damDesign.ColumnCount; i++)
            {
                for (int j = 0; j < damDesign.RowCount; j++)
                {
                    double damDesignV = damDesign[i, j];
                    double damBottomV = damBottom[i, j];
                    if (damDesignV != damDesign.NullValue && damBottomV != damDesign.NullValue)
                    {
                        double result = Math.Max(damDesignV, damBottomV + damBottomOffset);
                        damBottom[i, j] = result;
                    }
                    else if (damDesignV != damDesign.NullValue)
                    {
                        damBottom[i, j] = damDesignV;
                    }
                }
            }
        }

        // used to set dams to a base height about some level for a flat bottom dam
        private static void mergeTakingLowest(RasterStoreFast damDesign, RasterStoreFast damBottom, double lowestElevation)
        {
            // Per cell the lower of wall and floor is kept, but never below lowestElevation; for
            // example wall 50, floor 44 and a limit of 47 give 47. Cells with only wall data take
            // the wall value.
            for (int i = 0; i < damDesign.ColumnCount; i++)
            {
                for (int j = 0; j < damDesign.RowCount; j++)
                {
                    double damDesignV = damDesign[i, j];
                    double damBottomV = damBottom[i, j];
                    if (damDesignV != damDesign.NullValue && damBottomV != damDesign.NullValue)
                    {
                        double result = Math.Min(damDesignV, damBottomV);
                        damBottom[i, j] = result < lowestElevation ? lowestElevation : result;
                    }
                    else if (damDesignV != damDesign.NullValue)
                    {
                        damBottom[i, j] = damDesignV;
                    }
                }
            }
        }

        /// <summary>
        /// Steps from startPoint along heading in moves of 1 while the raster has data, remembering
        /// the last height seen. Off the data it scans 500 steps to each side; any hit keeps the
        /// walk going, so notches in the area are crossed, and the first point with no data nearby
        /// is returned.
        /// </summary>
        private static Point getLastNotNullPointInSurface(Point startPoint, RasterStoreFast raster, double heading, out double firstElevation)
        {
            Point currentPoint = startPoint;
            int maximumVariability = 500;
            firstElevation = raster.NullValue;

            while (true)
            {
                currentPoint = Utility.RotatePointDeg(currentPoint, 1, heading);
                double queriedZ = RasterMorphs.GetRasterValue(raster.Grid, raster.Envelope, raster.NullValue, currentPoint.X, currentPoint.Y);
                if (queriedZ != raster.NullValue)
                {
                    firstElevation = queriedZ;
                    continue;
                }
                bool meetExpectationsHeading90 = false;
                for (int j = maximumVariability * -1; j <= maximumVariability; j++)
                {
                    Point queriedPoint = Utility.RotatePointDeg(currentPoint, j, heading + 90);
                    queriedZ = RasterMorphs.GetRasterValue(raster.Grid, raster.Envelope, raster.NullValue, queriedPoint.X, queriedPoint.Y);
                    if (queriedZ != raster.NullValue)
                    {
                        firstElevation = queriedZ;
                        meetExpectationsHeading90 = true;
                        break;
                    }
                }

                if (!meetExpectationsHeading90)
                {
                    break;
                }
            }
            return currentPoint;
        }

        #region Water Functions

        /// <summary>
        /// Token source for the latest water refresh; each refresh cancels the one before.
        /// </summary>
        private CancellationTokenSource _refreshWaterModelCancellationToken;

        /// <summary>
        /// For each cell inside the sweep line's mask, records how much depression filling raises
        /// it, then sorts the values ascending. The minimum, maximum and volume lookups below rely
        /// on that order.
        /// </summary>
        private (List<double> volcapi, double pixelArea) calculateWaterFill(RasterStoreFast designRaster, SweepLine sweepLine)
        {
            BitArray2D masked = sweepLine.GetBitmask(designRaster);
            var designRasterFilled = SurfaceLib.HelperCode.DepressionFiller.FillDepressions(designRaster);
            List<double> valuesCubM = new List<double>();
            for (int c = 0; c < designRaster.ColumnCount; c++)
            {
                for (int r = 0; r < designRaster.RowCount; r++)
                {
                    if (masked[c, r])
                    {
                        // elevation to add for fill ... to calculate unique volume
                        valuesCubM.Add(designRasterFilled[c, r] - designRaster[c, r]);
                    }
                }
            }
            if (!valuesCubM.Any())
            {
                throw new NotImplementedException("Need to handle this edge case");
            }
            valuesCubM.Sort();

            return (valuesCubM, designRaster.CellArea);
        }

        /// <summary>
        /// Volume of water above a target level. With isQueryDepthOrPercent true the query is a
        /// depth below the top; otherwise it is a fraction of the range above the minimum. Example:
        /// depths 0,0.5,1.5,2.0 with freeboard 0.5 and fraction 1 give 1.0+1.5 = 2.5 times the cell
        /// area; depth 1.0 gives 0.5+1.0 = 1.5.
        /// </summary>
        private static double getVolumeOfWaterAt((List<double> volcapi, double pixelArea) resultFrom_calculateWaterFill, double query, bool isQueryDepthOrPercent, double freeboard)
        {
            var negativeZU = resultFrom_calculateWaterFill.volcapi;
            double pxArea = resultFrom_calculateWaterFill.pixelArea;

            double maximumDepthPos = getMaxDepth(resultFrom_calculateWaterFill, freeboard);
            double depthTarget = maximumDepthPos - query;
            if (!isQueryDepthOrPercent)
            {
                // percent if the depth has a min depth
                double atMin = getMinDepth(resultFrom_calculateWaterFill);
                double deltaMaxMin = maximumDepthPos - atMin;
                depthTarget = (deltaMaxMin * (1 - query)) + atMin;
            }
            // The list is sorted, so skipping values up to zero leaves only positive
            // contributions.
            return negativeZU.Select(x => x - freeboard - depthTarget).SkipWhile(c => c <= 0).Sum() * pxArea;
        }

        /// <summary>
        /// The list is sorted ascending, so its first value is the smallest depth.
        /// </summary>
        private static double getMinDepth((List<double> volcapi, double pixelArea) resultFrom_calculateWaterFill) => resultFrom_calculateWaterFill.volcapi.First();

        /// <summary>
        /// Largest depth less freeboard, never below 0; for example 2.0 with freeboard 0.5 gives
        /// 1.5 and with freeboard 3 gives 0.
        /// </summary>
        private static double getMaxDepth((List<double> volcapi, double pixelArea) resultFrom_calculateWaterFill, double freeboard) => Math.Max(0, resultFrom_calculateWaterFill.volcapi.Last() - freeboard);

        /// <summary>
        /// Cancels any earlier refresh, clears the shown curve, builds a new one on a worker thread
        /// and, when one is produced, rewrites AnalysisInfo and shows it. Cancellation is silent
        /// and IsUpdatingWater is always cleared.
        /// </summary>
        private async Task refreshWaterModelAsync((List<double> cubes, double pointArea) cutsAndFills)
        {
            _refreshWaterModelCancellationToken?.Cancel();
            _refreshWaterModelCancellationToken = new CancellationTokenSource();
            var cancelToken = _refreshWaterModelCancellationToken.Token;

            _data.IsUpdatingWater = true;
            _data.WaterFillModel = null;
            if (cutsAndFills.cubes == null || !cutsAndFills.cubes.Any())
            {
                _data.IsUpdatingWater = false;
                return;
            }
            PlotModel plot = null;
            try
            {
                plot = await Task.Run(() => refreshWaterModel(cutsAndFills, _data.FreeBoard, cancelToken), cancelToken);
                if (plot != null)
                {
                    _data.AnalysisInfo = $"{_data.EarthWorks}\n\n{_data.CenterlineStats}\n\n{calculateWaterDepthStats(null, null)}";
                    _data.WaterFillModel = plot;
                    _data.WaterFillModel?.InvalidatePlot(true);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                _data.IsUpdatingWater = false;
            }
        }

        private static PlotModel refreshWaterModel(
            (List<double> cubes, double pxArea) cutsAndFills,
            double freeboard,
            CancellationToken cancelToken = default)
        {
            var model = new PlotModel();
            double maxFillVolume = Units.CubicMeters2ChosenIrrigationVolumeUnits(getVolumeOfWaterAt(cutsAndFills, 1, false, freeboard));

            cancelToken.ThrowIfCancellationRequested();

            // Volume runs along the bottom axis from right to left, labelled as a share of the
            // full volume; for example 450 of 900 shows 50 percent, with a major step of a tenth
            // of the full volume.
            LinearAxis leftVertAxis = new LinearAxis
            {
                Position = AxisPosition.Bottom,
                LabelFormatter = x => (x / (maxFillVolume)).ToString("P0"),
                Title = "% Full",
                MajorStep = maxFillVolume / 10,
                StartPosition = 1,
                EndPosition = 0
            };

            // depth is a decreasing beyond this point. to produce graph howver goods of this sort, then the chart data must be shown to have a formula inverse to... 
            // its decreasing depth from left byt telling the chart the left identity is depth

            double minDepth = Units.Meters2ChosenLengthUnits(getMinDepth(cutsAndFills));
            // A zero depth range gives no curve, so null is returned and the caller keeps the
            // model empty.
            double maxDepth = Units.Meters2ChosenLengthUnits(getMaxDepth(cutsAndFills, freeboard));
            if (minDepth == maxDepth)
            {
                return null;
            }
            var depthAxis = new LinearAxis
            {
                LabelFormatter = x => x.ToString() + Units.CurrentLengthUnitAbbreviation(),
                Title = "Depth",
            };
            var areaSeries = new AreaSeries()
            {
                Color = OxyColors.Blue,
                Fill = OxyColors.LightBlue,
                TrackerFormatString = $"Volume={{2:N2}}{Units.CurrentIrrigationVolumeUnitAbbreviation()}\nDepth={{4:N2}}{Units.CurrentLengthUnitAbbreviation()}",
                CanTrackerInterpolatePoints = true,
            };

            cancelToken.ThrowIfCancellationRequested();
            // Samples 100 depths from min toward max, converted back to meters for the lookup; for
            // min 0 and max 2 the step is 0.02.
            for (double depth = minDepth; depth < maxDepth; depth += (maxDepth - minDepth) / 100)
            {
                double water = getVolumeOfWaterAt(cutsAndFills, Units.ChosenLengthUnits2Meters(depth), true, freeboard);
                areaSeries.Points.Add(new DataPoint(Units.CubicMeters2ChosenIrrigationVolumeUnits(water), depth));
            }
            cancelToken.ThrowIfCancellationRequested();
            model.Axes.Add(depthAxis);
            model.Axes.Add(leftVertAxis);
            model.Series.Add(areaSeries);
            return model;
        }

        #endregion

        #region showUpdate Surface Preview

        /// <summary>
        /// Removes the current preview surface from the elevation layers, then clones the source
        /// surface as a temporary design surface holding the designed grid, adds it to the map and
        /// refreshes the cut/fill layer against it.
        /// </summary>
        private void showPreviewLayer(LayerVariablesCollection elevationLayers, ElevationLayerVariables sourceLayer, RasterStoreFast designRaster)
        {
            if (ActiveDesignSurface != null)
            {
                int removedIndex = elevationLayers.IndexOf(
                    elevationLayers
                    .Where(l => l.NameOrId == ActiveDesignSurface.NameOrId)
                    .FirstOrDefault());
                if (removedIndex != -1)
                {
                    LayerDelete.Execute(System.Tuple.Create(elevationLayers, removedIndex), MapControl);
                }
            }
            // replace old render
            // create the dam Surface
            ActiveDesignSurface = sourceLayer.Clone();
            ActiveDesignSurface.SurfaceType = SurfaceType.DesignSurface;
            ActiveDesignSurface.IsTemporaryLayer = true;
            ActiveDesignSurface.DisplayName = formatOutputName(ActiveDesignSurface.Name);
            ActiveDesignSurface.GridLayer.Grid = designRaster.Grid;
            ActiveDesignSurface.IsActive = true;
            _createdDesignSurfaces.Add(ActiveDesignSurface);
            LayerAddDesignElevation.Execute(System.Tuple.Create(ActiveDesignSurface, ActiveDesignSurface, 0, true, (SerializableGridLayer)null), MapControl);
            showCutFillSurfaceIfRequired(_data.SelectedSurface, ActiveDesignSurface);
        }

        #endregion

        #region show / erase cut/fill difference surface

        /// <summary>
        /// The old difference layer is always removed; a new one is drawn only when the toggle is
        /// on and a design surface exists.
        /// </summary>
        private void showCutFillSurfaceIfRequired(ElevationLayerVariables source, ElevationLayerVariables design)
        {
            MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
            if (!_data.ShowCutFillSurface)
            {
                return;
            }
            if (design == null)
            {
                return;
            }
            var diffLayer = ElevationLayerVariables.CreateDifferenceLayer(new ElevationLayerVariables[] { design }, new ElevationLayerVariables[] { source }, out _);
            // Zero differences become null so unchanged cells are left uncolored.
            diffLayer.GridLayer.Grid = GridHelpers.ReplaceValueInPlace(diffLayer.GridLayer.Grid, 0, diffLayer.GridLayer.NullValue);
            var diffBitmap = ElevationLayerVariables.CreateDifferenceBitmap(diffLayer);
            MapControl.AddRasterData(TEMP_CUTFILL_SURFACE_NAME, diffLayer.GridLayer.Envelope, diffBitmap);
        }

        /// <summary>
        /// Removes the difference layer only; the design surface stays.
        /// </summary>
        public void DeleteCutFillSurface()
        {
            MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
        }

        #endregion

        #region persist / cancel

        /// <summary>
        /// Discards unsaved design output. If the design was persisted before, temporary surfaces
        /// and guides are removed, the last persisted surface is added back and the sweep line and
        /// vertices are restored from OldSweepLine. Otherwise every temporary surface and guide is
        /// removed and tracking is reset.
        /// </summary>
        public void DeleteDesignedSurfacesAndGuides()
        {
            if (!_createdDesignSurfaces.Any())
            {
                return;
            }
            if (!_data.ElevationLayers.Any(l => l.NameOrId == ActiveDesignSurface?.NameOrId))
            {
                return;
            }

            if (_data.HasBeenApplied)
            {
                // The last created surface that is no longer temporary is the most recent
                // persisted design.
                var lastGoodState = _createdDesignSurfaces.Where(l => !l.IsTemporaryLayer).LastOrDefault() as ElevationLayerVariables;
                LayersDelete.Execute(Tuple.Create(_data.ElevationLayers, _createdDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
                LayersDelete.Execute(Tuple.Create(_data.OverlayLayers, _guidelines.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
                if (lastGoodState != null)
                {
                    LayerAddDesignElevation.Execute(Tuple.Create(lastGoodState, lastGoodState, 0, true, (SerializableGridLayer)null), MapControl);
                }
                // Auto-update is turned off first, so change events raised while the sweep line
                // and vertices are restored find AutoUpdateChanges false and start no run.
                _data.AutoUpdateChanges = false;
                _data.SweepLine = cloneSweepLineWithProfileTag(_data.OldSweepLine);
                _data.Vertices = _data.SweepLine.Points.ToPointsList();
            }
            else
            {
                LayersDelete.Execute(Tuple.Create(_data.ElevationLayers, _createdDesignSurfaces.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
                LayersDelete.Execute(Tuple.Create(_data.OverlayLayers, _guidelines.Where(s => s.IsTemporaryLayer).ToList()), MapControl);
                _createdDesignSurfaces.Clear();
                ActiveDesignSurface = null;
            }
        }

        /// <summary>
        /// Makes the current design permanent. A missing preview forces a rerun, and a stale design
        /// is reapplied with the busy indicator before anything is kept. Then every created surface
        /// and every overlay layer is marked permanent, the sweep line is snapshotted as
        /// OldSweepLine, and the cut/fill layer is removed.
        /// </summary>
        public async Task PersistChangesAsync()
        {
            // if no changes were applied since last time theres no active modeling
            if (!_data.ElevationLayers.Any(l => l.NameOrId == ActiveDesignSurface?.NameOrId))
            {
                _data.RequiresUpdate = true;
            }

            // repply updates
            if (_data.RequiresUpdate)
            {
                await ApplyDamDesignAsync(true);
            }
            CacheUtil.SaveCachableValues(_data.Balance);

            // change temporaries to permanent
            foreach (var design in _createdDesignSurfaces)
            {
                // remove the temporary & keep the temp design surface
                (design as ElevationLayerVariables).IsTemporaryLayer = false;
            }
            // Every overlay layer of the dam is marked permanent here, not only the guides this
            // editor added.
            foreach (var guides in _data.OverlayLayers)
            {
                guides.IsTemporaryLayer = false;
            }

            _data.OldSweepLine = cloneSweepLineWithProfileTag(_data.SweepLine);
            _data.HasBeenApplied = true;

            DeleteCutFillSurface();
        }

        /// <summary>
        /// Clones the sweep line, then gives each profile in the clone its own copy of a
        /// DamCrossSectionByNumbers tag, matching profiles by index; other tag types are left as
        /// Clone set them.
        /// </summary>
        public SweepLine cloneSweepLineWithProfileTag(SweepLine from)
        {
            var to = from.Clone();
            // edit the tag recursion - have to iterate from the old becasue theres no profile at run on
            for (int i = 0; i < from.Profiles.Count; i++)
            {
                if (from.Profiles[i].Tag is DamCrossSectionByNumbers tagger)
                {
                    to.Profiles[i].Tag = tagger.Clone();
                }
            }
            return to;
        }

        #endregion

        #endregion
    }
}
