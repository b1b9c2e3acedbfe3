/*
 * Edits a polygon overlay layer on the map. In Create mode, clicks add vertices and a double click
 * completes the polygon; in Edit mode, draggable nodes move vertices, right-click deletes one, and
 * a red marker lets a vertex be inserted on an edge. The layer may hold several sub-polygons in
 * one Vertices list, with PolygonIndices giving each one's first vertex index. The node,
 * measurement-line, measurement-text, angle-arc and angle-text lists are parallel to Vertices
 * (entry k belongs to vertex k), while the polygon shapes and area texts have one entry per
 * sub-polygon. Update rebuilds these lists through initializeShapes whenever their sizes no longer
 * match the layer, then positions every shape and pushes them to two shape layers and one node
 * layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using Mapper;
using Mapper.HelperCode;
using Shapes;
using Shapes2DHelper;

namespace ControlOverlays
{
    public class PolygonOverlayEditor : OverlayEditor
    {
        /// <summary>
        /// Set when a right press deletes a vertex, so that the mouse-up that follows does not move
        /// a vertex at the deleted node's index.
        /// </summary>
        private bool _ignoreNodeMouseUp = false;
        /// <summary>
        /// Written by MouseMove in Edit mode as the index of the end vertex of the edge nearest the
        /// cursor. A later left press that does not resolve to a node inserts the new vertex at
        /// this index.
        /// </summary>
        private int _potentialPointIndex;

        private NodeList _nodes_;

        private PolygonList _polygonShapes_;
        private LineList _measurementShapes_;
        private TextList _measurementTexts_;
        private TextList _areaTexts_;
        private ShapeList _angleShapes_;
        private TextList _angleTexts_;

        /// <summary>
        /// Each list is created on first use. Nodes are prefixed with the layer's MapperId so that
        /// their names decode back to vertex indices.
        /// </summary>
        private NodeList _nodes => _nodes_ ?? (_nodes_ = new NodeList(Layer.MapperId));

        private PolygonList _polygonShapes => _polygonShapes_ ?? (_polygonShapes_ = new PolygonList());
        private LineList _measurementShapes => _measurementShapes_ ?? (_measurementShapes_ = new LineList());
        private TextList _measurementTexts => _measurementTexts_ ?? (_measurementTexts_ = new TextList());
        private TextList _areaTexts => _areaTexts_ ?? (_areaTexts_ = new TextList());

        private ShapeList _angleShapes => _angleShapes_ ?? (_angleShapes_ = new ShapeList());
        private TextList _angleTexts => _angleTexts_ ?? (_angleTexts_ = new TextList());

        public PolygonOverlayEditor(MapControl mapper, Models.PolygonOverlay layer) : base(mapper, layer)
        { }

        public PolygonOverlayEditor(MapControl mapper, Models.PolygonOverlay layer, PolygonOverlayEditor parentEditor) : base(mapper, layer, parentEditor)
        { }

        public override MappingCursorType CreateCursor => MappingCursorType.Pan;

        public override MappingCursorType EditCursor => MappingCursorType.Cross;

        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            _ignoreNodeMouseUp = false;
            Models.PolygonOverlay layer = Layer as Models.PolygonOverlay;

            // -1 means the pressed point's name did not decode to a node index.
            int index = _nodes.GetIndexByName(dragData.Key);
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            { // add node
                // Inserts by appending a copy of the last vertex and shifting down from the end.
                // For example, with [A,B,C,D], insert index 2 and point P: [A,B,C,D,D], then
                // [A,B,B,C,D], then [A,B,P,C,D].
                if (index == -1)
                {
                    _ignoreNodeMouseUp = false;
                    // add a new vertex at the end
                    layer.AddVertex(layer.Vertices[layer.VertexCount - 1]);
                    // shift vertices up
                    for (int i = layer.VertexCount - 1; i >= _potentialPointIndex; i--)
                    {
                        // Index 0 has no predecessor to copy; it is overwritten with the new point
                        // just after the loop.
                        if (i == 0) continue;
                        layer.Vertices[i] = layer.Vertices[i - 1];
                    }
                    // insert vertex at desired location
                    layer.Vertices[_potentialPointIndex] = dragData.Value;

                    // shift indexes as necessary
                    for (int i = 1; i < layer.PolygonIndices.Count; i++)
                    {
                        if (layer.PolygonIndices[i] > _potentialPointIndex)
                        {
                            layer.PolygonIndices[i]++;
                        }
                    }
                    Update();
                    return;
                }

                base.MapControl_DraggablePointMouseDown(sender, dragData);
                // Records where the vertex was before the drag starts, for the undo of the move.
                DragUndoPoint = layer.Vertices[index];
            }
            else if (Mouse.RightButton == MouseButtonState.Pressed)
            { // delete node
                // The limit counts vertices across all sub-polygons, so deletion stops once three
                // or fewer remain in total.
                if (layer.Vertices.Count <= 3)
                {
                    // cannot have less than three vertices
                    return;
                }
                _ignoreNodeMouseUp = true;
                // The delete command takes the layer and the vertex index as a pair; the layer
                // change it causes is handled through OnLayerPropertyChanged.
                var data = new Tuple<ControlLayerManagement.Models.LayerVariables, int>(layer, index);
                Commands.DeleteVertex.Execute(data, MapControl);
            }
        }

        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            int index = _nodes.GetIndexByName(dragData.Key);
            Point point = dragData.Value;
            // The last argument is true while dragging and false on release in the mouse-up
            // handler below.
            MoveVertex(index, point.X, point.Y, true);
        }

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            if (_ignoreNodeMouseUp)
            {
                _ignoreNodeMouseUp = false;
                return;
            }
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            int index = _nodes.GetIndexByName(dragData.Key);
            // Names that do not decode to a node are ignored on release.
            if (index < 0) return;
            Point point = dragData.Value;
            MoveVertex(index, point.X, point.Y, false);
        }

        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            // Background presses matter only while the polygon is being created.
            if (EditMode != OverlayEditMode.Create) return;

            Point geoLocation = e.location_Real;
            processMouseDown(geoLocation, doubleClick: false);
        }

        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create) return;

            // Only this path can detect a double click. It handles presses that land on a drawn
            // shape, converting the pixel position to real coordinates before the shared handling.
            bool doubleClick = e.MouseButtonEventArgs.ClickCount > 1;
            Point geoLocation = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));
            processMouseDown(geoLocation, doubleClick);
        }

        /// <summary>
        /// Create-mode click handling. The last vertex is a moving point that MouseMove keeps under
        /// the cursor. Each click fixes it at the click position and asks the layer for a new
        /// moving vertex. The first click adds two vertices, two nodes and one polygon shape. A
        /// right press discards everything drawn so far.
        /// </summary>
        private void processMouseDown(Point geoLocation, bool doubleClick)
        {
            Models.PolygonOverlay layer = Layer as Models.PolygonOverlay;

            if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                // Clear removes the map layers and empties every shape list before the vertices
                // are dropped.
                Clear();
                layer.Vertices.Clear();
                return;
            }

            int index = layer.Vertices.Count;
            if (index > 0)
            {
                // Fixes the moving vertex at the click position before deciding whether to close
                // the polygon.
                layer.Vertices[index - 1] = geoLocation;

                if (doubleClick)
                {
                    // remove last two vertices if they are the same, I don't know why there ends up being two
                    if (layer.Vertices[index - 1] == layer.Vertices[index - 2]
                        && layer.Vertices.Count > 3)
                    {
                        layer.DeleteVertex(index - 1);
                        index = layer.Vertices.Count;
                        // The shape lists are emptied after the delete, so Update rebuilds them
                        // from the shorter vertex list.
                        Clear();
                    }

                    // Completes with more than three vertices, or with exactly three when the last
                    // two differ. Otherwise the double click returns without adding anything.
                    if (layer.Vertices.Count > 3 || (layer.Vertices.Count == 3 && layer.Vertices[index - 1] != layer.Vertices[index - 2]))
                    {
                        // vertices must be clockwise
                        if (!PolygonMath.WindingIsClockwise(layer.Vertices))
                        {
                            layer.InvertVertexOrder();
                        }
                        // Leaving Create mode before running the command stops further clicks and
                        // moves from changing the finished polygon.
                        EditMode = OverlayEditMode.None;
                        Commands.CreatePolygon.Execute(layer, MapControl);
                    }
                    return;
                }
            }

            // Each click reserves ids starting at five times the vertex count, using four of them
            // per call. The first click uses ids 0–7; a click with two vertices present uses
            // 10–13.
            int i = index * 5; // offset id values to prevent two from being the same

            _measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, i++);
            _measurementTexts.Add("", Colors.Black, MeasurementTextSize, i++);
            _angleShapes.AddArc(new SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, i++);
            _angleTexts.Add("", Colors.Black, MeasurementTextSize, i++);

            if (index == 0)
            {
                // The single polygon shape gets id 1, matching the polygonIndex + 1 numbering used
                // in initializeShapes.
                _polygonShapes.Add(layer.LineColor, layer.LineThickness, DashStyles.Solid, 1);

                _measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, i++);
                _measurementTexts.Add("", Colors.Black, MeasurementTextSize, i++);
                _angleShapes.AddArc(new SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, i++);
                _angleTexts.Add("", Colors.Black, MeasurementTextSize, i++);

                _nodes.Add(DraggablePointTypes.Circle, NODE_COLOR, 12);
                _nodes.Add(DraggablePointTypes.Circle, NODE_COLOR, 12);

                // need to add two vertices right away
                layer.AddVertex(geoLocation);
                layer.AddVertex(geoLocation);
            }
            else
            {
                // A node is added only when the layer reports that it added a vertex, which keeps
                // the node count equal to VertexCount.
                if (layer.AddVertexUniqueButLast(geoLocation))
                {
                    _nodes.Add(DraggablePointTypes.Circle, NODE_COLOR, 12);
                }
            }
        }

        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            if (EditMode == OverlayEditMode.Edit)
            {
                // find closest position on a line
                Models.PolygonOverlay layer = Layer as Models.PolygonOverlay;
                Point mousePosition = e.location_Real;

                // Each sub-polygon is closed by repeating its first point, and the nearest point
                // over all of them wins. Because the test is >=, ties go to the later polygon.
                Point point = default(Point);
                double distance = Double.MaxValue;
                for (int i = 0; i < layer.PolygonIndices.Count; i++)
                {
                    List<Point> polygonPoints = new List<Point>();
                    if (i == layer.PolygonIndices.Count - 1)
                    {
                        polygonPoints.AddRange(layer.Vertices.GetRange(layer.PolygonIndices[i], layer.VertexCount - layer.PolygonIndices[i]));
                    }
                    else
                    {
                        polygonPoints.AddRange(layer.Vertices.GetRange(layer.PolygonIndices[i], layer.PolygonIndices[i + 1] - layer.PolygonIndices[i]));
                    }
                    polygonPoints.Add(polygonPoints[0]);

                    var nearest = PolyLineUtils.GetNearestPointAndSegmentOnLine(polygonPoints, mousePosition);
                    Point point2 = nearest.Item1;
                    (Point point1, Point point2) segment = nearest.Item2;
                    double newDistance = (point2 - mousePosition).Length;
                    if (distance >= newDistance)
                    {
                        distance = newDistance;
                        // IndexOf finds the first vertex equal to the segment's end point. On a
                        // closing edge that end point is the polygon's first vertex.
                        _potentialPointIndex = layer.Vertices.IndexOf(segment.point2);
                        point = point2;
                    }
                }

                DraggablePoint markerPoint = new DraggablePoint
                {
                    DisplayName = false,
                    PointToolTip = "Click to insert vertex at this location",
                    DraggablePointType = DraggablePointTypes.Square,
                    FillColor = Colors.Red,
                    PixelWidth = 10.5,
                    PixelHeight = 10.5,
                    CenterUtm = point
                };

                // The marker sits on its own node layer, one z step below the polygon layer, so
                // real nodes stay above it.
                MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes3, new List<DraggablePoint> { markerPoint }, true, false, 1);
                MapControl.SetLayerZIndex(MapperLayerNameNodes3, ZIndex - 1);
            }
            else if (EditMode == OverlayEditMode.Create)
            {
                // No trailing vertex exists before the first click, so there is nothing to follow
                // the cursor.
                if (_nodes.Count == 0) return;

                Models.PolygonOverlay layer = Layer as Models.PolygonOverlay;
                Point mousePosition = e.location_Real;
                layer.MoveVertex(layer.Vertices.Count - 1, 0, mousePosition);
            }
        }

        public override void Update()
        {
            Models.PolygonOverlay layer = Layer as Models.PolygonOverlay;
            if (layer == null)
            {
                return;
            }

            // A rebuild is needed whenever the per-vertex nodes or the per-polygon shapes no
            // longer match the layer, for example after an insert, a delete or an earlier Clear.
            if (_nodes.Count != layer.VertexCount || layer.PolygonIndices.Count == 0 || layer.PolygonIndices.Count != _polygonShapes.Count)
            {
                initializeShapes(layer);
            }

            // Labels, offsets and arc radii are drawn at 70% size in the thumbnail editor.
            double textScale = IsThumbviewEditor ? 0.7 : 1.0;

            int polyEndIndex = layer.PolygonIndices.Count;
            for (int polyIndex = 0; polyIndex < polyEndIndex; polyIndex++)
            {
                List<Point> polygonPoints = layer.GetPolygonPoints(polyIndex);
                ShapePolygon shape = _polygonShapes[polyIndex];
                shape.Points = polygonPoints.ToArray();
                shape.LineColor = layer.LineColor;
                shape.LineWidth = layer.LineThickness;
                shape.FillColor = layer.FillColor;
                shape.FillBrush = layer.FillBrush;

                ShapeText textShape = _areaTexts[polyIndex];
                textShape.Location = layer.GetCenter(polyIndex);
                textShape.Text = layer.Vertices.Count >= 3 && layer.ShowArea ? Utility.FormatArea(layer.GetArea(polyIndex), 1) : "";
                textShape.Size = IsThumbviewEditor ? PointsToUnits(layer.TextSize) * textScale : PointsToUnits(layer.TextSize);

                int polyStartIndex = layer.PolygonIndices[polyIndex];
                // polyMax is the last vertex index of this sub-polygon. With PolygonIndices [0,4]
                // and 7 vertices, polygon 0 covers 0..3 and polygon 1 covers 4..6.
                int polyMax = polyIndex < polyEndIndex - 1 ? layer.PolygonIndices[polyIndex + 1] - 1 : layer.Vertices.Count - 1;
                int currentPolyVertexCount = polyMax - polyStartIndex + 1;
                for (int vertexIndex = 0; vertexIndex < currentPolyVertexCount; vertexIndex++)
                {
                    Point vertex1 = layer.GetVertex(polyStartIndex + vertexIndex);
                    _nodes[polyStartIndex + vertexIndex].CenterUtm = vertex1;

                    // The last vertex pairs with the polygon's first one, which closes the
                    // outline.
                    Point vertex2 = vertexIndex == currentPolyVertexCount - 1 ? layer.GetVertex(polyStartIndex) : layer.GetVertex(polyStartIndex + vertexIndex + 1);

                    if (layer.ShowDistances)
                    {
                        double textSpacing = 12;
                        double distSpacing = 20;

                        // The angle is brought into 0..360 and turned 180 degrees when labels go
                        // inside. Angles in (90,270] are turned another 180 so the text stays
                        // upright, and the two spacings swap sides. For example, 200 becomes 20
                        // with textSpacing 20 and distSpacing -12.
                        double distAngle = Utility.GetDistanceAngle(vertex1, vertex2, out double angle);
                        if (angle < 0)
                        {
                            angle += 360;
                        }
                        if (layer.DistancesInsidePolygon)
                        {
                            angle += 180;
                            if (angle > 360)
                            {
                                angle -= 360;
                            }
                        }
                        if (angle > 90 && angle <= 270)
                        {
                            angle -= 180;
                            textSpacing = 20;
                            distSpacing = -12;
                        }

                        ShapeArrow arrow = _measurementShapes[polyStartIndex + vertexIndex];
                        if (layer.DistancesInsidePolygon)
                        {
                            arrow.StartPoint = vertex2;
                            arrow.EndPoint = vertex1;
                        }
                        else
                        {
                            arrow.StartPoint = vertex1;
                            arrow.EndPoint = vertex2;
                        }

                        // The offset direction is perpendicular to the arrow, 90 degrees from its
                        // direction.
                        arrow.OffsetAngle = AngleCalcs.GetVectorDirectionsInDegree(arrow.StartPoint, arrow.EndPoint) + 90;
                        arrow.Offset = textSpacing * textScale;

                        ShapeText distText = _measurementTexts[polyStartIndex + vertexIndex];
                        distText.Location = Utility.GetCenter(vertex1, vertex2);
                        distText.TextAngle = angle;
                        distText.Offset = distSpacing * textScale;
                        distText.OffsetAngle = distText.TextAngle + 90;

                        arrow.LineWidth = MeasurementThickness;
                        distText.Text = Utility.FormatDistance(distAngle);
                    }

                    if (layer.Vertices.Count > 2 && layer.ShowAngles)
                    {
                        // The first vertex takes the polygon's last vertex as its predecessor, so
                        // each corner's arc spans the two edges meeting there.
                        Point prevVertex = (vertexIndex == 0) ? layer.GetVertex(polyMax) : layer.GetVertex(polyStartIndex + vertexIndex - 1);
                        ShapeCircleArc arc = _angleShapes[polyStartIndex + vertexIndex] as ShapeCircleArc;
                        double angle = Utility.GetArcAngles(prevVertex, vertex1, vertex2, out double startAngle, out double stopAngle);
                        arc.Center = vertex1;
                        arc.Radius = 26 * textScale;
                        arc.StartAngle = startAngle;
                        arc.StopAngle = stopAngle;

                        ShapeText angleText = _angleTexts[polyStartIndex + vertexIndex];
                        angleText.Location = vertex1;
                        // A span above 180 is replaced by its complement, and the label direction
                        // is flipped to match. For example, a start of 10 and a stop of 300 give
                        // 290, which becomes 70 with the label angle turned 180 degrees.
                        double a = Math.Abs(startAngle - stopAngle);
                        if (a > 180)
                        {
                            a = 360 - a;
                            angle += 180;
                        }
                        angleText.Offset = 15 * textScale;
                        angleText.OffsetAngle = angle;
                        angleText.TextAngle = 0;

                        arc.BoundaryWidth = MeasurementThickness;
                        angleText.Text = Utility.FormatAngleDeg(a);
                    }
                }
            }

            List<IShape> shapes1 = new List<IShape>();
            List<IShape> shapes2 = new List<IShape>();
            // With no vertices both lists stay empty, and pushing empty lists clears the two shape
            // layers.
            if (layer.Vertices.Count > 0)
            {
                shapes1.AddRange(_polygonShapes.GetList());
                if (layer.ShowDistances)
                {
                    shapes2.AddRange(_measurementShapes.GetList());
                    shapes2.AddRange(_measurementTexts.GetList());
                }

                if (layer.ShowAngles)
                {
                    shapes2.AddRange(_angleShapes.GetList());
                    shapes2.AddRange(_angleTexts.GetList());
                }

                shapes2.AddRange(_areaTexts.GetList());
            }
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, shapes1);
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, shapes2);

            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_nodes.GetList()), true, true, 1);
            // Nodes are always pushed, but are shown only in Edit mode.
            if (EditMode != OverlayEditMode.Edit)
            {
                MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);
            }

            SetZIndex(ZIndex);

            // The thumbnail is refreshed only from the main editor and not during a node drag.
            if (!_isPrintEditor && !IsThumbviewEditor && !IsDraggingNode)
            {
                layer.UpdateThumbview();
            }
        }

        /// <summary>
        /// Polygons sit at the base z index, labels one above and nodes two above; the insert
        /// marker uses one below.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 2);
        }

        /// <summary>
        /// Removes the map layers, including the insert marker layer, and empties every list. The
        /// next Update then sees a node count mismatch and rebuilds.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);

            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes3);

            clearShapes();
        }

        private void clearShapes()
        {
            _nodes.Clear();

            _polygonShapes.Clear();

            _measurementShapes.Clear();
            _measurementTexts.Clear();

            _angleShapes.Clear();
            _angleTexts.Clear();

            _areaTexts.Clear();
        }

        protected override void OnLayerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Any layer change removes the insert marker; the next mouse move in Edit mode redraws
            // it.
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes3);
            base.OnLayerPropertyChanged(sender, args);
            switch (args.PropertyName)
            {
                case "Vertex":
                case "Geometry":
                case "FillMode":
                case nameof(Models.PolygonOverlay.ShowArea):
                case nameof(Models.PolygonOverlay.TextSize):
                case nameof(Models.PolygonOverlay.LineColor):
                case nameof(Models.PolygonOverlay.FillColor):
                case nameof(Models.PolygonOverlay.LineThickness):
                case nameof(Models.PolygonOverlay.DistancesInsidePolygon):
                    Update();
                    break;

                case nameof(Models.PolygonOverlay.ShowDistances):
                case nameof(Models.PolygonOverlay.ShowAngles):
                    // Turning distances or angles on or off rebuilds every shape from scratch
                    // instead of updating positions.
                    Clear();
                    Update();
                    break;
            }
        }

        private void initializeShapes(Models.PolygonOverlay layer)
        {
            // Empties existing shapes first, so the lists are refilled in step with the current
            // vertices.
            if (_nodes.Count > 0)
            {
                Clear();
            }
            if (layer == null || layer.Vertices.Count == 0)
            {
                return;
            }

            double textScale = IsThumbviewEditor ? 0.7 : 1.0;

            int shapeId = 0;
            // An empty index list becomes [0], so the whole vertex list is treated as one polygon;
            // duplicate start indices are removed.
            if (layer.PolygonIndices.Count == 0)
            {
                layer.PolygonIndices.Add(0);
            }
            else
            {
                var list = layer.PolygonIndices.Distinct().ToList();
                if (layer.PolygonIndices.Count != list.Count)
                {
                    // remove duplicates
                    layer.PolygonIndices = list;
                }
            }
            int polyEndIndex = layer.PolygonIndices.Count;
            for (int polyIndex = 0; polyIndex < polyEndIndex; polyIndex++)
            {
                _polygonShapes.Add(layer.LineColor, layer.LineThickness, DashStyles.Solid, polyIndex + 1);
                // Ids come from one shared counter: each polygon takes one for its area text and
                // each vertex four more. One triangle uses ids 0 to 12.
                _areaTexts.Add("", MeasurementTextColor, MeasurementTextSize * textScale, shapeId++);

                int polyStartIndex = layer.PolygonIndices[polyIndex];
                int polyMax = polyIndex < polyEndIndex - 1 ? layer.PolygonIndices[polyIndex + 1] - 1 : layer.Vertices.Count - 1;
                int currentPolyVertexCount = polyMax - polyStartIndex + 1;
                for (int vertexIndex = 0; vertexIndex < currentPolyVertexCount; vertexIndex++)
                {
                    // Nodes are added in vertex order, so node k's encoded name decodes back to
                    // vertex k.
                    _nodes.Add(DraggablePointTypes.Circle, NODE_COLOR, 12);

                    _measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, shapeId++);
                    _measurementTexts.Add("", MeasurementTextColor, MeasurementTextSize * textScale, shapeId++);

                    _angleShapes.AddArc(new SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, shapeId++);
                    _angleTexts.Add("", MeasurementTextColor, MeasurementTextSize * textScale, shapeId++);
                }
            }
        }

        public override Window CreateControlWindow()
        {
            // The control window binds to the layer being edited.
            return new WindowPolygonControls { DataContext = Layer, Owner = ParentWindow };
        }
    }
}
