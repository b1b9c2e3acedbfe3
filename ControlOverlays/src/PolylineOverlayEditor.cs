/*
 * Lets the user draw and edit a multi-part polyline on a map control, showing the line shapes,
 * draggable vertex nodes, optional distance or slope labels, and angle arcs at interior vertices.
 * Mouse handlers change the PolylineOverlay's vertices: they add, insert, move, delete or clear
 * them. OnLayerPropertyChanged reacts to named layer properties by calling Update, rebuilding the
 * shapes first, or clearing them. Update rebuilds the shape lists through initializeShapes when
 * their counts no longer match the layer. It then positions every shape and pushes them to three
 * map layers stacked by SetZIndex. A fourth layer holds the red insert-vertex hint shown while
 * editing.
 */
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using netDxf;
using Shapes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Commands = ControlOverlays.Commands;
using Microsoft.ApplicationInsights.DataContracts;
using CommonLib;
using System.Windows.Forms;

namespace ControlOverlays
{
    public class PolylineOverlayEditor : OverlayEditor
    {
        /// <summary>
        /// Set when a right-click deletes a vertex, so the mouse-up that follows is skipped instead
        /// of moving a node that no longer exists; the mouse-up handler resets it.
        /// </summary>
        bool _ignoreNodeMouseUp;
        /// <summary>
        /// Insertion index for a new vertex, recomputed on every Edit-mode mouse move, or -1 when
        /// there is none. It holds 0 until the first such move.
        /// </summary>
        int _potentialPointIndex;
        
        #region Variables
        NodeList _nodes_;

        // These objects get recreated when thumbviews clone editors that don't have a MapControl. I need to make sure
        // the null check is in the property and not rely on the overriden functions creating them at the right time.
        List<ShapePolyLine> _polylineShapes_;
        LineList _measurementShapes_;
        TextList _measurementTexts_;
        ShapeList _angleShapes_;
        TextList _angleTexts_;

        /// <summary>
        /// Created on first use with the layer's MapperId, so cloned editors get a list even if no
        /// override created one.
        /// </summary>
        NodeList _nodes {
            get {
                return _nodes_ ?? (_nodes_ = new NodeList(Layer.MapperId));
            }
        }

        List<ShapePolyLine> _polylineShapes
        {
            get
            {
                return _polylineShapes_ ?? (_polylineShapes_ = new List<ShapePolyLine>());
            }
        }

        LineList _measurementShapes
        {
            get
            {
                return _measurementShapes_ ?? (_measurementShapes_ = new LineList());
            }
        }

        TextList _measurementTexts
        {
            get
            {
                return _measurementTexts_ ?? (_measurementTexts_ = new TextList());
            }
        }

        ShapeList _angleShapes
        {
            get
            {
                return _angleShapes_ ?? (_angleShapes_ = new ShapeList());
            }
        }

        TextList _angleTexts
        {
            get
            {
                return _angleTexts_ ?? (_angleTexts_ = new TextList());
            }
        }

        #endregion

        #region Object Creation
      


        /// <summary>
        /// Chains to the main constructor with no parent editor.
        /// </summary>
        public PolylineOverlayEditor(Mapper.MapControl mapper, PolylineOverlay layer) : this(mapper, layer, null)
        {
        }

        /// <summary>
        /// Starts at -1 so that the first view change reporting a real pixel size counts as a
        /// change.
        /// </summary>
        double _previousPixelSize = -1;
        /// <summary>
        /// The view-change handler subscribed here is removed again in OnDeleted.
        /// </summary>
        public PolylineOverlayEditor(Mapper.MapControl mapper, PolylineOverlay layer, PolylineOverlayEditor parentEditor) : base(mapper, layer, parentEditor)
        {
            // Reset the measurements when a different zoom level is shown.
            mapper.OnViewChangedChangedEvent += onMapperViewChanged;
        }

        //overriding the base class properties, making them "readonly"
        public override Mapper.HelperCode.MappingCursorType CreateCursor
        {
            get
            {
                return Mapper.HelperCode.MappingCursorType.Cross;
            }
        }

        public override Mapper.HelperCode.MappingCursorType EditCursor
        {
            get
            {
                return Mapper.HelperCode.MappingCursorType.Pan;
            }
        } 
        #endregion

        #region Mouse Events

        /// <summary>
        /// A left press on a point that is not a vertex node, while an insert position is known,
        /// inserts a vertex and returns without starting a drag. Otherwise the base class begins
        /// the drag, and the vertex's current position is kept as DragUndoPoint. A right press on a
        /// node deletes it through a command.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            _ignoreNodeMouseUp = false;
            var layer = this.Layer as PolylineOverlay;
            // Gives -1 for the insert-hint point, because that point lives in its own layer and is
            // not part of _nodes.
            int nodeIndex = _nodes.GetIndexByName(dragData.Key);
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                // check to see if click is on the "middle of a vertex" node, in which case we shdould create a new point.
                if (nodeIndex == -1 && _potentialPointIndex != -1)
                {
                    _ignoreNodeMouseUp = false;
                    layer.InsertVertex(_potentialPointIndex, dragData.Value);
                    return;
                }
                base.MapControl_DraggablePointMouseDown(sender, dragData);
                if (nodeIndex != -1)
                    DragUndoPoint = layer.Vertices[nodeIndex];
            }
            else if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                if (nodeIndex == -1)
                    return;

                // Delete node
                if (layer.Vertices.Count > 2)
                {
                    _ignoreNodeMouseUp = true;
                    // The layer and vertex index travel together as the command parameter, and
                    // MapControl is the command target.
                    var vertexData = new Tuple<LayerVariables, int>(layer, nodeIndex);
                    Commands.DeleteVertex.Execute(vertexData, MapControl);
                }

            }
        }

        /// <summary>
        /// Called repeatedly during a drag, so the vertex follows the pointer live.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            int nodeIndex = _nodes.GetIndexByName(dragData.Key);
            Point newLocation = dragData.Value;
            // A name with no matching node is recorded as an informational trace.
            if (nodeIndex == -1) Telemetry.TrackTrace(string.Format("Failed to find point index with Name : {0},{1}",
                dragData.Key, dragData.Value), SeverityLevel.Information);
            MoveVertex(nodeIndex, newLocation.X, newLocation.Y);
        }

        /// <summary>
        /// Completes a drag. It skips the event right after a right-click delete, then lets the
        /// base class finish and moves the vertex one final time, passing false as the last
        /// argument.
        /// </summary>
        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            if (_ignoreNodeMouseUp)
            {
                _ignoreNodeMouseUp = false;
                return; //we already removed the point. Do nothing here.
            }
            // A drop whose X coordinate is exactly 0 is ignored before any base handling.
            if (dragData.Value.X == 0) return;
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);            
            int nodeIndex = _nodes.GetIndexByName(dragData.Key);
            // Negative means the point was not a vertex node, such as the insert hint.
            if (nodeIndex < 0) return;
            if (nodeIndex > _nodes.Count)
                throw new IndexOutOfRangeException(@"Unable to drag the point to move. There might have been some issue drawing the points on screen. Try closing and opening it again");
            Point newLocation = dragData.Value;
            MoveVertex(nodeIndex, newLocation.X, newLocation.Y, false);
        }

        /// <summary>
        /// Clicks on empty map and clicks on shapes both go through processMouseDown.
        /// </summary>
        protected override void MapControl_MouseDownEvent(object sender, Mapper.MapControl.OnMouseUpOrDownEventArgs e)
        {
            processMouseDown(e.MouseEventArgs);
        }

        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            processMouseDown(e.MouseButtonEventArgs);
        }
        /// <summary>
        /// Runs in Create mode, or in any mode when Ctrl is held with no right button. A right
        /// click clears the whole polyline. A double-click finishes drawing. Any other click adds a
        /// vertex, plus the measurement and angle shapes it needs.
        /// </summary>
        private void processMouseDown(MouseButtonEventArgs e)
        {
            // if LeftCtrl
            if ((Control.ModifierKeys & Keys.Control) != Keys.Control || Mouse.RightButton == MouseButtonState.Pressed)
            {
                if (EditMode != OverlayEditMode.Create)
                    return;
            }

            // Marking the event handled keeps the click from reaching other map handlers.
            e.Handled = true;
            bool doubleClick = (e.ClickCount > 1);
            Point local = MapControl.CoordinateConverter.PixelToReal_Point(e.GetPosition(MapControl));
            var layer = this.Layer as PolylineOverlay;

            // if Right Mouse Button
            if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                // The editor shapes are removed first, then the layer's vertices and values, so
                // nothing drawn refers to removed vertices.
                Clear();
                layer.Vertices.Clear();
                layer.Values.Clear();
                return;
            }

            int existingPointCount = layer.Vertices.Count;
            if (existingPointCount > 0)
            {
                if (doubleClick)
                {
                    // The trailing vertex that follows the mouse is dropped only when more than
                    // two vertices exist, so a finished polyline keeps at least two.
                    if(layer.Vertices.Count > 2)
                        layer.DeleteVertex(layer.Vertices.Count - 1);
                    Clear();
                    // Leaving Create mode before running CreatePolyline means later clicks no
                    // longer add vertices.
                    EditMode = OverlayEditMode.None;
                    Commands.CreatePolyline.Execute(layer, MapControl);
                    return;
                }
            }

            // Each click gives every new shape its own counter value, starting at five times the
            // existing vertex count. With 3 vertices the arrow gets 15, the text 16, the arc 17
            // and the angle text 18; at most four values are used, so clicks never overlap.
            int nonPointCount = existingPointCount * 5;
            _measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, nonPointCount++);
            _measurementTexts.Add("", Colors.Black, MeasurementTextSize, nonPointCount++);

            if (existingPointCount == 0)
            {
                // The point array starts empty and Update fills it. The last argument of 1 matches
                // what initializeShapes gives the first polyline.
                _polylineShapes.Add(new ShapePolyLine(new Point[0], layer.LineColor, layer.LineThickness, DashStyles.Solid, PenLineCap.Flat, null, 1));
                _nodes.Add(Mapper.HelperCode.DraggablePointTypes.Square, NODE_COLOR, 12);
                _nodes.Add(Mapper.HelperCode.DraggablePointTypes.Square, NODE_COLOR, 12);
                // Two vertices go in at the same spot: the first stays fixed and the second is the
                // one MouseMove drags after the cursor in Create mode.
                layer.AddVertex(local);
                layer.AddVertex(local);
            }
            else
            {
                _nodes.Add(Mapper.HelperCode.DraggablePointTypes.Square, NODE_COLOR, 12);
                // Every click after the first makes the previous trailing vertex an interior one,
                // so an angle arc and its text are added.
                _angleShapes.AddArc(new SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, nonPointCount++);
                _angleTexts.Add("", Colors.Black, MeasurementTextSize, nonPointCount++);
                layer.AddVertexUniqueButLast(local);
            }
        }

        /// <summary>
        /// Sets a cross cursor while Ctrl is held. In Edit mode it shows a red hint where a click
        /// would insert a vertex. In Create mode it drags the last vertex with the pointer.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, Mapper.MapControl.OnMouseMoveEventArgs e)
        {
            // if LeftCtrl keup
            if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Cross;
            else
                Mouse.OverrideCursor = null;

            if (EditMode == OverlayEditMode.Edit)
            {
                var layer = this.Layer as PolylineOverlay;
                Point local = e.location_Real;
                int nextIndex;
                Point potentialPoint = PolyLineUtils.GetNearestPointAndSegmentOnLine(layer.Vertices, local, out nextIndex).Item1;
                // The insertion index is one past the index returned for the nearest segment, or
                // -1 when none was found.
                _potentialPointIndex = nextIndex == -1 ? -1 : nextIndex + 1;
                foreach (var during in layer.PolylineIndices) {
                    // An insertion index equal to the first vertex of any polyline would fall on a
                    // boundary between polylines. The hint is removed there, so no insert is
                    // offered.
                    if (_potentialPointIndex == during) {
                        MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes3);
                        return;
                    }
                }
                var draggablePoint = new Mapper.HelperCode.DraggablePoint
                {
                    DisplayName = false,
                    PointToolTip = "Click to insert vertex at this location",
                    DraggablePointType = Mapper.HelperCode.DraggablePointTypes.Circle,
                    FillColor = Colors.Red,
                    PixelWidth = 10.5,
                    PixelHeight = 10.5,
                    CenterUtm = potentialPoint
                };
                MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes3, new List<Mapper.HelperCode.DraggablePoint>() { draggablePoint }, true, false, 1);
                // The hint sits one level below the editor's own stack, under the polyline layer.
                MapControl.SetLayerZIndex(MapperLayerNameNodes3, ZIndex - 1);
            }
            else if (EditMode == OverlayEditMode.Create)
            {
                // Before the first click there is no trailing vertex to move.
                if (_nodes.Count == 0) return;
                var layer = this.Layer as PolylineOverlay;
                Point local = e.location_Real;
                // Move the last point with the mouse.
                layer.MoveVertex(layer.Vertices.Count - 1, 0, local);
            }            
        }
        #endregion
     
        #region Update Methods
        /// <summary>
        /// The main redraw. It walks each polyline's vertex range, positions nodes, arrows, labels
        /// and arcs using one running counter for segments and one for angles, and pushes the
        /// results to the map.
        /// </summary>
        public override void Update()
        {
            var layer = this.Layer as PolylineOverlay;

            // Exit out if it is the initial condition.
            if (layer == null)
                return;

            // A mismatch means the layer changed shape since the last rebuild, so every list is
            // reallocated before any indexing below.
            if (this._nodes.Count != layer.VertexCount || layer.PolylineIndices.Count == 0 || layer.PolylineIndices.Count != _polylineShapes.Count)
                initializeShapes(layer);

            double scale = IsThumbviewEditor ? 0.7 : 1; // Shrink the arrows/angles if we are showing this in a thumbview.
            // The counters continue across polylines, matching initializeShapes, which allocates
            // one measurement pair per segment and one angle pair per interior vertex in the same
            // order.
            int polylineCount = layer.PolylineIndices.Count;
            int lineShapeCounter = 0;
            int angleCounter = 0;

            for (int polyline = 0; polyline < polylineCount; polyline++)
            {
                var points = layer.GetPolylinePoints(polyline);
                var polylineShape = _polylineShapes[polyline];
                polylineShape.Points = points.ToArray();
                polylineShape.LineColor = layer.LineColor;
                polylineShape.LineWidth = calcLineWidth(layer, GetPixelWidth(MapControl));

                int firstNode = layer.PolylineIndices[polyline];
                // With PolylineIndices [0, 4] and 7 vertices, polyline 0 covers vertices 0 to 3
                // and polyline 1 covers vertices 4 to 6.
                int lastNode = polyline < polylineCount - 1 ? layer.PolylineIndices[polyline + 1] - 1 : layer.Vertices.Count - 1;
                for (int node = firstNode; node <= lastNode; node++)
                {
                    Point start = layer.GetVertex(node);
                    _nodes[node].CenterUtm = start;
                    if (node < lastNode)
                    {
                        Point end = layer.GetVertex(node + 1);
                        double? slope = layer.ShowSlopes ? layer.GetSegmentSlope(node, node+1) : null;
                        // GetDistanceAngle returns the segment length and hands the direction back
                        // in angle, in degrees given the 90, 270 and 360 comparisons below.
                        double angle, measurement = Utility.GetDistanceAngle(start, end, out angle);

                        if (layer.ShowDistances)
                        {
                            // The arrow sits 12 past half the line width and the text 8 further
                            // out. For a width of 4, that is 14 and 22.
                            double widthOffset = polylineShape.LineWidth / 2;
                            double offsetDistance = 12 + widthOffset;
                            double textOffset = offsetDistance + 8;

                            // Keep the text rotated to be legiable.
                            if (angle < 0)
                                angle += 360;
                            double textAngle = angle;
                            // Text in this direction would read upside down, so it is turned 180
                            // degrees. The text then moves to the opposite side at -(12 + w/2)
                            // while the arrow moves out to 20 + w/2. For example, 200 degrees
                            // gives a text angle of 20.
                            if (angle > 90 && angle <= 270)
                            {
                                textAngle -= 180;
                                // Switch the order of the text and the arrows.
                                offsetDistance = 12 + 8 + widthOffset;
                                textOffset = -12 - widthOffset;
                            }

                            ShapeArrow arrowShape = _measurementShapes[lineShapeCounter];
                            arrowShape.StartPoint = start;
                            arrowShape.EndPoint = end;
                            // Adding 90 degrees pushes the arrow off perpendicular to the segment.
                            arrowShape.OffsetAngle = angle + 90;
                            arrowShape.Offset = offsetDistance * scale; //we need the arrows to be further away

                            ShapeText txt = _measurementTexts[lineShapeCounter];
                            txt.Location = Utility.GetCenter(start, end);
                            txt.TextAngle = textAngle;
                            txt.Offset = textOffset * scale;
                            txt.OffsetAngle = txt.TextAngle + 90;

                            arrowShape.LineWidth = MeasurementThickness;
                            if (slope != null)
                            {
                                txt.Text = string.Format("{0} ({1})",
                                Utility.FormatDistance(measurement),
                                    Utility.FormatPercentage((double)slope, 3));
                            }
                            else
                            {
                                txt.Text = Utility.FormatDistance(measurement);
                            }
                        }
                        else if (layer.ShowSlopes)
                        {
                            double textOffset = 12;
                            if (angle < 0)
                                angle += 360;
                            double textAngle = angle;
                            if (angle > 90 && angle <= 270)
                            {
                                textAngle -= 180;
                                textOffset = -10;
                            }

                            ShapeText txt = _measurementTexts[lineShapeCounter];
                            txt.Location = Utility.GetCenter(start, end);
                            txt.TextAngle = textAngle;
                            txt.Offset = textOffset * scale;
                            txt.OffsetAngle = txt.TextAngle + 90;
                            txt.Text = slope == null ? "" : Utility.FormatPercentage((double)slope, 3);
                        }
                        // This advances for every segment even when labels are hidden, so slot
                        // positions stay lined up with the allocation.
                        lineShapeCounter++;

                        // Arcs belong only to interior vertices: past the first node, and inside
                        // the node < lastNode branch.
                        if (node > firstNode && layer.ShowAngles)
                        {
                            ShapeCircleArc angleShape = _angleShapes[angleCounter] as ShapeCircleArc;
                            double startAngle, stopAngle;
                            double actualAngle = Utility.GetArcAngles(layer.GetVertex(node - 1), start, end, out startAngle, out stopAngle);

                            angleShape.Center = start;
                            angleShape.Radius = 26 * scale;
                            angleShape.StartAngle = startAngle;
                            angleShape.StopAngle = stopAngle;

                            ShapeText angleText = _angleTexts[angleCounter];
                            angleText.Location = start;
                            // A span over 180 degrees is reflex, so its complement is shown and
                            // the label direction turns half a turn. Start 10 and stop 280 give
                            // 270, displayed as 90.
                            double diffAngle = Math.Abs(startAngle - stopAngle);
                            if (diffAngle > 180)
                            {
                                diffAngle = 360 - diffAngle;
                                actualAngle += 180;
                            }
                            angleText.Text = Utility.FormatAngleDeg(diffAngle);
                            angleText.Offset = 15 * scale;
                            angleText.OffsetAngle = actualAngle;
                            angleText.TextAngle = 0;

                            angleShape.BoundaryWidth = MeasurementThickness;
                            angleText.Text = Utility.FormatAngleDeg(diffAngle);

                            angleCounter++;
                        }
                    }
                }
            }

            // Polylines with no points are left out of the shapes layer.
            List<IShape> shapes = new List<IShape>(_polylineShapes.Where(p => p.Points.Any()));
            List<IShape> shapes2 = new List<IShape>();
            if (layer.ShowDistances)
                shapes2.AddRange(_measurementShapes.GetList());
            if (layer.ShowDistances || layer.ShowSlopes)
                shapes2.AddRange(_measurementTexts.GetList());
            if (layer.ShowAngles)
            {
                shapes2.AddRange(_angleShapes.GetList());
                shapes2.AddRange(_angleTexts.GetList());
            }

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, shapes);
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, shapes2);
            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<Mapper.HelperCode.DraggablePoint>(_nodes.GetList()), true,true, 1);

            // Vertex nodes stay on the map but are visible only in Edit mode.
            if (this.EditMode != OverlayEditMode.Edit)
                MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);

            // Update Z-index of editor
            this.SetZIndex(this.ZIndex);

            // Update Thumbview, if this is on the active editor. Do not call this when the editor is unclicked, otherwise 
            // it will update other thumbviews unnecesarily.
            if (!_isPrintEditor && !IsDraggingNode)
                layer.UpdateThumbview();
        }

        
        // Organize the layers so points displayed above polygons, and shading of polygon under the outline
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 2);
        }

        /// <summary>
        /// Rebuilds every shape list to match the layer. Each polyline gets one shape and a node
        /// per vertex, a measurement arrow and text per segment, and an arc and text per interior
        /// vertex. A 4-vertex polyline gets 4 nodes, 3 measurement pairs and 2 angle pairs, with
        /// counter values 0 to 9.
        /// </summary>
        void initializeShapes(PolylineOverlay layer, bool clear = false)
        {
            // Existing shapes are dropped first, otherwise the lists would grow past the layer's
            // counts.
            if (_nodes.Count > 0 | clear) Clear();

            if (layer == null || layer.Vertices.Count == 0) return;
            double scale = IsThumbviewEditor ? 0.7 : 1;
            int nonPointCounter = 0;
            // An empty index list is treated as one polyline starting at vertex 0, and this is
            // written back into the layer.
            if (layer.PolylineIndices.Count == 0)
                layer.PolylineIndices.Add(0);
            int polylineCount = layer.PolylineIndices.Count;
            for (int polyline = 0; polyline < polylineCount; polyline++)
            {
                _polylineShapes.Add(new ShapePolyLine(new Point[0], layer.LineColor, layer.LineThickness, DashStyles.Solid, PenLineCap.Flat, null, polyline + 1));

                int firstNode = layer.PolylineIndices[polyline];
                int lastNode = polyline < polylineCount - 1 ? layer.PolylineIndices[polyline + 1] - 1 : layer.Vertices.Count - 1;
                int nodeCount = lastNode - firstNode + 1;
                // The first node is added on its own because each loop pass adds the node that
                // ends a segment.
                if(nodeCount > 0) _nodes.Add(Mapper.HelperCode.DraggablePointTypes.Square, NODE_COLOR, 12);
                for (int i = 1; i < nodeCount; i++)
                {
                    _nodes.Add(Mapper.HelperCode.DraggablePointTypes.Square, NODE_COLOR, 12);

                    _measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, nonPointCounter++);
                    _measurementTexts.Add("", MeasurementTextColor, MeasurementTextSize * scale, nonPointCounter++);

                    // From the second pass on, the segment's start vertex has a segment on both
                    // sides, so it gets an angle.
                    if (i >= 2)
                    {
                        _angleShapes.AddArc(new SolidColorBrush(MeasurementColor), MeasurementThickness, MeasurementDashStyle, nonPointCounter++);
                        _angleTexts.Add("", MeasurementTextColor, MeasurementTextSize * scale, nonPointCounter++);
                    }
                }
            }
        }
        #endregion

        #region Utility Methods
        /// <summary>
        /// Create Window that hosts this overlay's controls.
        /// </summary>
        /// <returns>Fully initialized Window</returns>
        public override Window CreateControlWindow() => new WindowPolylineControls { DataContext = Layer, Owner = ParentWindow };

        /// <summary>
        /// Redraws only for an active layer, and only when the pixel size changed and the width is
        /// in real units. The stored size is refreshed either way.
        /// </summary>
        void onMapperViewChanged(object sender, Rect viewCoords)
        {
            var layer = this.Layer as PolylineOverlay;
            // Only support pixel units for the "Thumbview" or "Export Windows" versions of the OverlayEditors that clone the active editor.
            if (layer == null || !layer.IsActive)
                return;

            var pixelSize = GetPixelWidth(MapControl);
            if (pixelSize != _previousPixelSize)
            {
                if (layer.UseRealUnitWidth)
                    this.Update();
                _previousPixelSize = pixelSize;
            }
        }

        /// <summary>
        /// Gives the drawn width. For pixel widths it is the thickness as is; for real units it is
        /// divided by the pixel size, so thickness 2 at pixel size 0.5 draws 4 wide. A non-positive
        /// pixel size falls back to 1.
        /// </summary>
        double calcLineWidth(PolylineOverlay layer, double pixelSize)
        {
            if (!layer.UseRealUnitWidth)
                return layer.LineThickness;
            if (pixelSize <= 0)
                return 1;
            return layer.LineThickness / pixelSize;
        }
        #endregion

        #region Destructor Methods

        /// <summary>
        /// Removes the handler added in the constructor, then clears the map layers.
        /// </summary>
        public override void OnDeleted()
        {
            MapControl.OnViewChangedChangedEvent -= onMapperViewChanged;
            Clear(); // Remove interactive shapes
        }

        /// <summary>
        /// Removes all four map layers, including the insert hint, and empties the lists. The next
        /// Update then sees zero nodes and rebuilds.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes3);
            clearShapes();
        }
        void clearShapes()
        {
            _nodes.Clear();
            _polylineShapes.Clear();
            _measurementShapes.Clear();
            _measurementTexts.Clear();
            _angleShapes.Clear();
            _angleTexts.Clear();
        }
        #endregion

        /// <summary>
        /// The insert hint is removed on every change. Vertex and style changes just redraw,
        /// relying on Update's count check. Geometry forces a full rebuild. The Show flags clear
        /// everything so that Update rebuilds it.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            PolylineOverlay layer = this.Layer as PolylineOverlay;

            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes3);
            base.OnLayerPropertyChanged(sender, args);
            
            switch (args.PropertyName)
            {
                case "Vertex":
                case "LineColor":
                case "LineThickness":
                case "UseRealUnitWidth":
                    Update();
                    break;
                case "Geometry":
                    initializeShapes(layer, true);
                    Update();
                    break;
                case "ShowDistances":
                case "ShowAngles":
                case "ShowSlopes":
                    Clear();
                    Update();
                    break;
            }
        }
    }
}
