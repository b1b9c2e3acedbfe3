/*
 * Draws and edits a slopes grid on the map: a rectangular outline, horizontal and vertical grid
 * lines spaced by the cell size, arrows at grid intersections where the layer reports a slope
 * line, and six draggable handle nodes. A left click in create mode places the grid with a default
 * 1000 by 750 size and runs the create command, while a right click clears instead. Update
 * rebuilds all geometry from the layer's properties, resizes the reusable shape lists, and pushes
 * shapes to separate map layers depending on the edit mode. Node drags go through MoveVertex, with
 * the undo point captured on mouse down. Layer property changes trigger Update only when the
 * layer's state counter has moved since the last such update.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ControlOverlays.Models;
using Mapper;
using Mapper.HelperCode;
using Shapes;

namespace ControlOverlays
{
    public class SlopesGridOverlayEditor : OverlayEditor
    {
        /// <summary>
        /// StateCounter value seen at the last property-driven Update, so a repeated notification
        /// at the same counter is skipped.
        /// </summary>
        private int _previousUpdateStateCounter;
        /// <summary>
        /// Names returned by NodeList.Add, used as keys to tell which handle a drag event belongs
        /// to.
        /// </summary>
        private string _nodeCenter;
        private string _nodeCellSize;
        private string _nodeLength;
        private string _nodeWidth;
        private string _nodeLength2;
        private string _nodeWidth2;

        /// <summary>
        /// Backing fields for the lazily created properties below.
        /// </summary>
        private NodeList _nodes_;
        private ShapePolyLine _extentPolyline_;
        private ShapeList _linesH_;
        private ShapeList _linesV;
        private ShapeList _slopeLines_;

        public SlopesGridOverlayEditor(Mapper.MapControl mapper, SlopesGridOverlay layer) : base(mapper, layer)
        {
        }
        /// <summary>
        /// The six nodes are added in a fixed order, and that order is what makes indexes 0 to 5 in
        /// Update and GetIndexByName line up with center, cell size, length, width, length2 and
        /// width2.
        /// </summary>
        private NodeList _nodes
        {
            get
            {
                if (_nodes_ == null)
                {
                    _nodes_ = new NodeList(Layer.MapperId);
                    _nodeCenter = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 12);
                    _nodeCellSize = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 8.399999999999999);
                    _nodeLength = _nodes_.Add(DraggablePointTypes.Triangle, NODE_COLOR, 12);
                    _nodeWidth = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 12);
                    _nodeLength2 = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 12);
                    _nodeWidth2 = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 12);
                }

                return _nodes_;
            }
        }
        /// <summary>
        /// Five points so the outline closes back onto its first corner.
        /// </summary>
        private ShapePolyLine _extentPolyline => _extentPolyline_ ?? (_extentPolyline_ =
                                                     new ShapePolyLine(new Point[5],
                                                         Colors.LightBlue, 1, DashStyles.Solid, PenLineCap.Square, null, 2));
        private ShapeList _gridLinesH => _linesH_ ?? (_linesH_ =
            new ShapeList { LineColor = Colors.LightGray, LineThickness = 0.5f, LineDashStyle = DashStyles.Solid });
        private ShapeList _gridLinesV => _linesV ?? (_linesV =
            new ShapeList { LineColor = Colors.LightGray, LineThickness = 0.5f, LineDashStyle = DashStyles.Solid });
        private ShapeList _slopeLines => _slopeLines_ ?? (_slopeLines_ =
            new ShapeList { LineColor = Colors.Blue, LineThickness = 1f, LineDashStyle = DashStyles.Solid });

        public override MappingCursorType CreateCursor => MappingCursorType.Cross;
        public override MappingCursorType EditCursor => MappingCursorType.Default;

        /// <summary>
        /// Saves the dragged handle's current layer value as DragUndoPoint and removes the slope
        /// arrow layer, since Update does not redraw arrows while IsDraggingNode is set.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, System.Collections.Generic.KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseDown(sender, dragData);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes4);
            var layer = Layer as SlopesGridOverlay;
            if (dragData.Key == _nodeCenter)
            {
                DragUndoPoint = layer.Center;
            }
            else if (dragData.Key == _nodeCellSize)
            {
                DragUndoPoint = layer.CellSizeNodePoint;
            }
            else if (dragData.Key == _nodeLength)
            {
                DragUndoPoint = layer.LengthNodePoint;
            }
            else if (dragData.Key == _nodeWidth)
            {
                DragUndoPoint = layer.WidthNodePoint;
            }
            else if (dragData.Key == _nodeLength2)
            {
                DragUndoPoint = layer.LengthNodePoint2;
            }
            else if (dragData.Key == _nodeWidth2)
            {
                DragUndoPoint = layer.WidthNodePoint2;
            }
        }

        protected override void MapControl_DraggablePointDraggedEvent(object sender, System.Collections.Generic.KeyValuePair<string, Point> dragData)
        {
            // The node name is turned into its position in creation order; the drag passes true to
            // MoveVertex and the release passes false.
            var index = _nodes_.GetIndexByName(dragData.Key);
            var newPosition = dragData.Value;
            MoveVertex(index, newPosition.X, newPosition.Y, true);
        }

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, System.Collections.Generic.KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            var index = _nodes_.GetIndexByName(dragData.Key);
            var newPosition = dragData.Value;
            MoveVertex(index, newPosition.X, newPosition.Y, false);
        }

        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            // Only the first click of a creation, with CreateState still 0, is handled.
            if (EditMode != OverlayEditMode.Create) return;
            if (CreateState != 0) return;

            var geoLocation = e.location_Real;
            processMouseDown(geoLocation);
        }

        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create) return;

            // The click landed on a shape, so the pixel position is converted to real coordinates
            // here; unlike the plain map click, CreateState is not checked.
            var geoLocation = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));
            processMouseDown(geoLocation);
        }

        private void processMouseDown(Point geoLocation)
        {
            var layer = Layer as SlopesGridOverlay;
            // Any click other than a right click creates the grid, and a right click cancels
            // through Clear; CreateState is reset in both cases.
            if (Mouse.RightButton != MouseButtonState.Pressed)
            {
                layer.Center = geoLocation;
                layer.AreaLength = 1000;
                layer.AreaWidth = 750;
                
                InitializeProperties(layer, "Angle", "CellSize");
                // Creation mode is left before the create command runs.
                EditMode = OverlayEditMode.None;
                Commands.CreateSlopesGrid.Execute(layer, MapControl);
            }
            else
            {
                Clear();
            }
            CreateState = 0;
        }

        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
        }

        public override void Update()
        {
            if (!Layer.IsActive) return;
            var layer = Layer as SlopesGridOverlay;
            // A zero cell size would divide by zero in updateShapesCount, so nothing is drawn.
            if (layer.CellSize == 0) return;

            // The layer angle is converted to the direction passed to OffsetLine and OffsetPoint,
            // and perpendicular offsets use that plus 90; for example Angle 30 gives 60 and 150.
            var gridAngle = 90 - layer.Angle;
            var hCenterLineStart = layer.HCenterLineStart;
            var hCenterLineEnd = layer.HCenterLineEnd;
            var vCenterLineStart = layer.VCenterLineStart;
            var vCenterLineEnd = layer.VCenterLineEnd;
            Point p1, p2;
		    // The horizontal center line is shifted half the width to each side; those two
		    // segments are the long edges of the outline, joined p1, p3, p4, p2, p1.
		    Utility.OffsetLine(hCenterLineStart, hCenterLineEnd, -layer.AreaWidth / 2, gridAngle + 90, out p1, out p2);
            Point p3, p4;
		    Utility.OffsetLine(hCenterLineStart, hCenterLineEnd, layer.AreaWidth / 2, gridAngle + 90, out p3, out p4);
            _extentPolyline.Points[0] = p1;
            _extentPolyline.Points[1] = p3;
            _extentPolyline.Points[2] = p4;
            _extentPolyline.Points[3] = p2;
            _extentPolyline.Points[4] = p1;

            updateShapesCount();

            var rows = 0;
            var columns = 0;

            if (layer.CellSize > 0)
            {
                // Whole cells fitting in each half of the area; for AreaWidth 750, AreaLength 1000
                // and CellSize 100, rows is floor(3.75) = 3 and columns is 5.
                rows = (int)Math.Floor(layer.AreaWidth / 2 / layer.CellSize);
                columns = (int)Math.Floor(layer.AreaLength / 2 / layer.CellSize);
            }

            // Offsets run from -rows*CellSize in CellSize steps, so with rows 3 the seven
            // horizontal lines sit at -300 to 300, symmetric about the center, matching the list
            // size set by updateShapesCount.
            var offset = -rows * layer.CellSize;
            double offset2;
            var slopeCount = 0;
            for (var i = 0; i < _gridLinesH.Count; i++)
            {
                var liH = _gridLinesH[i] as ShapeArrow;
                Utility.OffsetLine(hCenterLineStart, hCenterLineEnd, offset, gridAngle + 90, out p1,
                    out p2);
                liH.StartPoint = p1;
                liH.EndPoint = p2;
                var gridLineCenter = Utility.GetCenter(p1, p2);

                offset2 = -columns * layer.CellSize;
                // Intersections are found by stepping from the middle of the current horizontal
                // line along the grid direction; slopeCount only grows when GetSlopeLineEndPoint
                // succeeds, so arrows are taken from the pool in order with no gaps.
                if (!IsDraggingNode)
                {
                    for (var j = 0; j < _gridLinesV.Count; j++)
                    {
                        var gridPointLocation = Utility.OffsetPoint(gridLineCenter, offset2, gridAngle);
                        Point slopeLineEnd;
                        if (layer.GetSlopeLineEndPoint(gridPointLocation, out slopeLineEnd))
                        {
                            var slopeLine = _slopeLines[slopeCount++] as ShapeArrow;
                            slopeLine.StartPoint = gridPointLocation;
                            slopeLine.EndPoint = slopeLineEnd;
                            slopeLine.ArrowAtEnd = true;
                            slopeLine.LineColor = layer.LineColor;
                            slopeLine.LineWidth = layer.LineThickness;
                        }

                        offset2 += layer.CellSize;
                    }
                }

                offset += layer.CellSize;
            }

            // Vertical lines are shifted parallel to the vertical center line with the same column
            // offsets as the intersections.
            offset2 = -columns * layer.CellSize;
            for (var i = 0; i < _gridLinesV.Count; i++)
            {
                var liV = _gridLinesV[i] as ShapeArrow;
                Utility.OffsetLine(vCenterLineStart, vCenterLineEnd, offset2, gridAngle,
                    out p1, out p2);
                liV.StartPoint = p1;
                liV.EndPoint = p2;
                offset2 += layer.CellSize;
            }

            // Indexes follow the node creation order in _nodes.
            _nodes[0].CenterUtm = layer.Center;
            _nodes[1].CenterUtm = layer.CellSizeNodePoint;
            _nodes[2].CenterUtm = layer.LengthNodePoint;
            _nodes[3].CenterUtm = layer.WidthNodePoint;
            _nodes[4].CenterUtm = layer.LengthNodePoint2;
            _nodes[5].CenterUtm = layer.WidthNodePoint2;

            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes,
                new System.Collections.Generic.List<DraggablePoint>(_nodes.GetList()), true, true, 1);

            // Outline and grid lines are pushed only in Edit mode; slope arrows are shown in any
            // mode except Create, and only the first slopeCount pool entries are passed so
            // leftover arrows from a larger earlier grid stay hidden.
            if (EditMode != OverlayEditMode.Create)
            {
                if (EditMode == OverlayEditMode.Edit)
                {
                    MapControl.UpdateInteractiveShapes(MapperLayerNameShapes,
                        new System.Collections.Generic.List<IShape> { _extentPolyline });
                    MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2,
                        new System.Collections.Generic.List<IShape>(_gridLinesH.GetList()));
                    MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3,
                        new System.Collections.Generic.List<IShape>(_gridLinesV.GetList()));
                }

                if (!IsDraggingNode)
                {
                    MapControl.SetInteractiveShapes(MapperLayerNameShapes4,
                        new System.Collections.Generic.List<IShape>(_slopeLines.GetList(slopeCount)));
                }
            }

            // Handles are visible only while editing.
            if (EditMode != OverlayEditMode.Edit)
            {
                MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);
            }
            SetZIndex(ZIndex);

            // The thumbnail view is refreshed only outside the print editor and not during a drag.
            if (!_isPrintEditor && !IsDraggingNode)
            {
            	layer.UpdateThumbview();
            }
        }

        /// <summary>
        /// Each map layer gets its own z offset so handles draw above arrows, arrows above vertical
        /// lines, and so on down to the outline.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl.SetLayerZIndex(MapperLayerNameShapes3, zIndex + 2);
            MapControl.SetLayerZIndex(MapperLayerNameShapes4, zIndex + 3);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 5);
        }

        private void updateShapesCount()
        {
            var layer = Layer as SlopesGridOverlay;
            // Line counts use the same floor as rows and columns in Update; the arrow pool is
            // sized for every intersection, for example 7 by 11 gives 77.
            var hLinesCount = 1 + (2 * (int)Math.Floor(layer.AreaWidth / 2 / layer.CellSize));
            updateShapeListSize(_gridLinesH, hLinesCount, MapperLayerNameShapes2);
            var vLinesCount = 1 + (2 * (int)Math.Floor(layer.AreaLength / 2 / layer.CellSize));
            updateShapeListSize(_gridLinesV, vLinesCount, MapperLayerNameShapes3);
            var slopeLinesCount = hLinesCount * vLinesCount;
            updateShapeListSize(_slopeLines, slopeLinesCount, MapperLayerNameShapes4);
        }

        /// <summary>
        /// Shrinking passes the surplus count to Remove, for example 11 down to 7 passes 4, and
        /// deletes the map layer so it is rebuilt from the shorter list; growing appends lines,
        /// each given its new index.
        /// </summary>
        private void updateShapeListSize(ShapeList shapeList, int size, string mapperLayerName)
        {
            if (shapeList.Count > size)
            {
                shapeList.Remove(shapeList.Count - size);
                MapControl.DeleteInteractiveVectorLayer(mapperLayerName);
            }

            while (shapeList.Count < size)
            {
                shapeList.AddLine(shapeList.Count);
            }
        }

        public override void Clear()
        {
            // Removes the handles and all four shape layers.
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes4);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            var layer = Layer as SlopesGridOverlay;
            // Unlisted property names never trigger an update, and a listed one does so only once
            // per state counter value.
            if (layer.StateCounter == _previousUpdateStateCounter) return;
            switch (args.PropertyName)
            {
                case "Center":
                case "CellSize":
                case "Angle":
                case "AreaLength":
                case "AreaWidth":
                case "LineColor":
                case "ElevationsSourceMode":
                case "LineThickness":
                case "SlopeAreaPercent":
                    Update();
                    _previousUpdateStateCounter = layer.StateCounter;
                    break;
            }
        }

        protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
        {
            // Going from Edit to None drops the outline and grid layers because Update only pushes
            // them in Edit mode; the slope arrows stay, and Update then redraws for the new mode.
            if (previousEditMode == OverlayEditMode.Edit && currentEditMode == OverlayEditMode.None)
            {
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            }
            Update();
        }

        public override Window CreateControlWindow()
        {
            // The controls window edits the layer directly through binding and is owned by the
            // parent window.
            return new WindowSlopesGridControls
            {
                DataContext = Layer,
                Owner = ParentWindow
            };
        }
    }
}
