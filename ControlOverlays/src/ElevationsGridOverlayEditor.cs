/*
 * Draws and edits an elevations grid on the map: a rotated extent rectangle, grid lines at a fixed
 * cell spacing, and a circle and text at each grid intersection that has elevation values. Update
 * reads the ElevationsGridOverlay model and resizes the lazily created shape lists to the current
 * line counts. It then positions every shape and the six nodes, and publishes them to five vector
 * layers and one draggable-node layer. Node drags record an undo point and pass locations to
 * MoveVertex. Property and edit-mode changes call Update again, and a state counter skips repeated
 * redraws of one model state.
 */
using ControlOverlays.Models;
using Mapper;
using Mapper.HelperCode;
using CommonLib.HelperCode;

using System.Windows;
using System.Collections.Generic;
using System;
using System.Windows.Input;
using System.Linq;
using System.Windows.Media;
using System.ComponentModel;
using static ControlOverlays.Models.ElevationsGridOverlay;
using Shapes;
using ControlLayerManagement.Models;
using static Mapper.MapControl;

namespace ControlOverlays
{
    /// <summary>
    /// Interaction with elevations grid. Data model is ElevationsGridOverlay.
    /// </summary>
    public class ElevationsGridOverlayEditor : OverlayEditor
    {
        #region Declarations

        /// <summary>
        /// The layer's StateCounter at the last redraw started by OnLayerPropertyChanged; a
        /// notification arriving with the same counter value causes no redraw.
        /// </summary>
        private int _previousUpdateStateCounter = 0;

        /// <summary>
        /// Fill of an intersection circle when the first elevation value there is zero or above;
        /// the negative brush is used for values below zero.
        /// </summary>
        public SolidColorBrush ElevationPositiveBrush = new SolidColorBrush(Colors.Blue);
        public SolidColorBrush ElevationNegativeBrush = new SolidColorBrush(Colors.Red);

        /// <summary>
        /// Keys of the six nodes, set when _nodes is first read; the mouse-down handler compares
        /// dragData.Key against them to know which model point is grabbed.
        /// </summary>
        private string _nodeCenter;
        private string _nodeCellSize;
        private string _nodeLength;
        private string _nodeWidth;
        private string _nodeLength2;
        private string _nodeWidth2;
        private NodeList _nodes_; // per initialization at run-time, use property _nodes
        private NodeList _nodes
        {
            get
            {
                // Creates the nodes in a fixed order; Update addresses them by index 0 to 5 in
                // this same order, so adding or reordering nodes must change both places.
                if (_nodes_ == null)
                {
                    _nodes_ = new NodeList(this.Layer.MapperId);
                    _nodeCenter = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 12);
                    // The cell-size node is drawn at 70 percent of the others, 12 * 0.7 = 8.4.
                    _nodeCellSize = _nodes_.Add(DraggablePointTypes.Square, NODE_COLOR, 12.0*0.7);
                    _nodeLength = _nodes_.Add(DraggablePointTypes.Square, NODE_COLOR, 12);
                    _nodeWidth = _nodes_.Add(DraggablePointTypes.Square, NODE_COLOR, 12);
                    _nodeLength2 = _nodes_.Add(DraggablePointTypes.Square, NODE_COLOR, 12);
                    _nodeWidth2 = _nodes_.Add(DraggablePointTypes.Square, NODE_COLOR, 12);
                }
                return _nodes_;
            }
        }

        /// <summary>
        /// Contains extent lines.
        /// </summary>
        private ShapePolyLine _extentPolyline
        {
            get {
                // Five points, because the last repeats the first so the extent rectangle is drawn
                // closed; Update overwrites all five on every redraw.
                return _extentPolyline_ ?? (_extentPolyline_ = new ShapePolyLine(new Point[5], Colors.LightBlue, 1, DashStyles.Solid, PenLineCap.Square));
            }
        }
        private ShapePolyLine _extentPolyline_; // per initialization at run-time, use property _extentPolyline

        /// <summary>
        /// Contains horizontal grid lines.
        /// </summary>
        private ShapeList _gridLinesH
        {
            // Style shared by every grid line in the list; the lines themselves are added by
            // updateShapeListSize.
            get { return _linesH_ ?? (_linesH_ = new ShapeList() { LineColor = Colors.LightGray, LineThickness = 0.5F, LineDashStyle = DashStyles.Solid }); }
        }
        private ShapeList _linesH_; // per initialization at run-time, use property _gridLinesH


        /// <summary>
        /// Contains vertical grid lines.
        /// </summary>
        private ShapeList _gridLinesV
        {
            get { return _linesV_ ?? (_linesV_ = new ShapeList() { LineColor = Colors.LightGray, LineThickness = 0.5F, LineDashStyle = DashStyles.Solid }); }
        }
        private ShapeList _linesV_; // per initialization at run-time, use property _gridLinesV

        /// <summary>
        /// Contains elevation texts.
        /// </summary>
        private ShapeList _elevationTexts
        {
            get
            {
                if (_textShapes_ == null)
                {
                    // Texts sit at angle 90 from their location; Update sets each text's offset
                    // distance from the number of lines it holds.
                    _textShapes_ = new ShapeList()
                    {
                        TextOffset = 12,
                        TextOffsetAngle = 90
                    };
                }
                return _textShapes_;
            }
        }
        private ShapeList _textShapes_; // per initialization at run-time, use property _elevationTexts

        private ShapeList _elevationCirles
        {
            get
            {
                if (_elevationCircles_ == null)
                {
                    // Dots marking grid intersections; Update replaces FillBrush per circle
                    // according to the sign of the elevation there.
                    _elevationCircles_ = new ShapeList()
                    {
                        FillBrush = Brushes.LightBlue, 
                        Radius=2.5F,
                        LineThickness = 0,
                        LineBrush = Brushes.Black
                    };
                }
                return _elevationCircles_;
            }
        }
        private ShapeList _elevationCircles_; // per initialization at run-time, use property _elevationCirles

        #endregion


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="mapper"></param>
        public ElevationsGridOverlayEditor(MapControl mapper, ElevationsGridOverlay layer)
            : base(mapper, layer)
        {
        }


        /// <summary>
        /// Create mode picks a point that becomes the grid center; editing keeps the normal cursor.
        /// </summary>
        public override MappingCursorType CreateCursor { get { return MappingCursorType.PickPoint; } }
        public override MappingCursorType EditCursor { get { return MappingCursorType.Default; } }


        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseDown(sender, dragData);

            // Texts are removed when a drag starts; Update does not publish them again while
            // IsDraggingNode is set, so they stay off until the drag ends.
            MapControl.DeleteInteractiveVectorLayer(this.MapperLayerNameShapes4); // avoid flicker, see comment further below

            var layer = Layer as ElevationsGridOverlay;

            // Stores the grabbed node's current model point as DragUndoPoint before it moves; a
            // key matching none of the six nodes leaves it unchanged.
            if (dragData.Key == _nodeCenter)
            {
                DragUndoPoint = layer.Center;
                return;
            }
            if (dragData.Key == _nodeCellSize)
            {
                DragUndoPoint = layer.CellSizeNodePoint;
                return;
            }
            if (dragData.Key == _nodeLength)
            {
                DragUndoPoint = layer.LengthNodePoint;
                return;
            }
            if (dragData.Key == _nodeWidth)
            {
                DragUndoPoint = layer.WidthNodePoint;
                return;
            }
            if (dragData.Key == _nodeLength2)
            {
                DragUndoPoint = layer.LengthNodePoint2;
                return;
            }
            if (dragData.Key == _nodeWidth2)
            {
                DragUndoPoint = layer.WidthNodePoint2;
                return;
            }
        }
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            // node key: contains layer ID and node ID
            string nodeKey = dragData.Key;
            // The node's position in the list is passed to MoveVertex as the vertex index; true
            // marks a move while dragging, the mouse-up handler passes false for the finished
            // move.
            var idx = this._nodes_.GetIndexByName(nodeKey);

            var loc = dragData.Value;
            MoveVertex(idx, loc.X, loc.Y, true);
        }
        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);

            // node key: contains layer ID and node ID
            string nodeKey = dragData.Key;
            var idx = this._nodes_.GetIndexByName(nodeKey);

            var loc = dragData.Value;
            // Same lookup as while dragging, but false marks the completed move.
            MoveVertex(idx, loc.X, loc.Y, false);
        }


        protected override void MapControl_MouseDownEvent(object sender, OnMouseUpOrDownEventArgs e)
        {
            // Only the first click in create mode places the grid; clicks in other modes or later
            // create states are ignored here.
            if (EditMode != OverlayEditMode.Create) 
                return; // event not for this editor

            if (CreateState != 0)
                return; // first vertex already available

            var geoLocation = e.location_Real;

            processMouseDown(geoLocation);
        }
        protected override void MapControl_ShapeMouseDownEvent(object sender, Shapes.OnShapeMouseButtonEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create) return;

            // Here the location is computed from the pointer position relative to the map control,
            // converted from pixels to real coordinates, whereas the plain mouse event supplies
            // location_Real directly.
            var mousePos = e.MouseButtonEventArgs.GetPosition(this.MapControl);
            var geoLocation = this.MapControl.CoordinateConverter.PixelToReal_Point(mousePos);

            processMouseDown(geoLocation);
        }
        private void processMouseDown(Point geoLocation)
        {
            // Create mode assumes the first create node is already available


            var layer = this.Layer as ElevationsGridOverlay;

            // SIMPLE LOGIC FOLLOWS:
            //     if RMB down: abort creation
            //     else create a new vertex
            var RMB_IsDown = (Mouse.RightButton == MouseButtonState.Pressed);
            // A left click centres the grid on the click with a default 1000 by 750 extent, fills
            // Angle and CellSize through InitializeProperties, leaves create mode and runs the
            // create command with the layer.
            if (!RMB_IsDown)
            {
                layer.Center = geoLocation;
                layer.AreaLength = 1000;
                layer.AreaWidth = 750;
                InitializeProperties(layer, new[] { nameof(ElevationsGridOverlay.Angle), nameof(ElevationsGridOverlay.CellSize) });
                EditMode = OverlayEditMode.None;
                Commands.CreateElevationsGrid.Execute(layer, this.MapControl);
            }
            else
            {
                // Right button aborts creation by removing this editor's layers from the map.
                Clear();
            }

            // Reset in both branches so the next create session starts from its first state.
            CreateState = 0;
            return;
        }


        protected override void MapControl_MouseMoveEvent(object sender, OnMouseMoveEventArgs e)
        {
        }


        /// <summary>
        /// Recreate shapes after changes to underlying model.
        /// </summary>
        public override void Update()
        {
            if (!Layer.IsActive)
                return;

            var layer = this.Layer as ElevationsGridOverlay;

            // A zero cell size would divide by zero when counting lines, so nothing is drawn or
            // updated.
            if (layer.CellSize == 0)
                return; // division by zero, no grid, no nothing

            // update shapes
            double grid_angle = 90 - layer.Angle;

            // model: line inside the extent area, along the area length
            var l1 = layer.HCenterLineStart; // location in UTM
            var l2 = layer.HCenterLineEnd;

            // model: Line inside the extent area, along the area width. Perpendicular to layer.HCenterLine
            var l3 = layer.VCenterLineStart;
            var l4 = layer.VCenterLineEnd;

            // model: draw extent area
            Point lft1, lft2;
            // grid_angle is 90 minus the layer angle, e.g. Angle 30 gives 60; offsetting the
            // length centre line by half the area width on each side, at grid_angle + 90, yields
            // the two long edges of the extent.
            Utility.OffsetLine(l1, l2, -layer.AreaWidth/2, grid_angle + 90, out lft1, out lft2);   
            Point rgt1, rgt2;
            Utility.OffsetLine(l1, l2, layer.AreaWidth / 2, grid_angle + 90, out rgt1, out rgt2);
            // Corners in the order left start, right start, right end, left end, back to left
            // start, so the outline runs round the rectangle without crossing itself.
            _extentPolyline.Points[0] = lft1;
            _extentPolyline.Points[1] = rgt1;
            _extentPolyline.Points[2] = rgt2;
            _extentPolyline.Points[3] = lft2;
            _extentPolyline.Points[4] = lft1;


            // handle changes in cellSize
            updateShapesCount();

            var horizonalLineCounts = 0;
            var verticalLineCounts = 0;
            // Lines on each side of the centre: AreaWidth 750 and CellSize 100 give 375 / 100 =
            // 3.75, floored to 3, so 7 horizontal lines, the count updateShapesCount creates;
            // AreaLength 1000 gives 5 per side and 11 vertical lines.
            if (layer.CellSize > 0)
            {
                horizonalLineCounts = (int)Math.Floor(layer.AreaWidth / 2 / layer.CellSize);
                verticalLineCounts = (int)Math.Floor(layer.AreaLength / 2 / layer.CellSize);
            }

            var mean = 0.0;
            // Values are shown as offsets from the grid mean or from the centre elevation when the
            // value mode asks for it; a centre without elevation, and any other mode, use 0.
            if (layer.ElevationsValueMode == ElevationsGridValueMode.OffsetFromMeanElevation)
            {
                mean = layer.GetElevationsMean();
            }
            else if (layer.ElevationsValueMode == ElevationsGridValueMode.OffsetFromCenterElevation)
            {
                mean = layer.GetElevation(layer.Center) ?? 0.0;
            }

            double offset_along;
            // Starts at the outermost line on one side, e.g. -300 for 3 lines per side at cell
            // size 100, and steps by CellSize up to +300.
            double offset_perpendicular = -horizonalLineCounts * layer.CellSize; // per first line

            // set model for horizontal lines and their texts
            int nHorizontalTextY = 0;

            // Each horizontal line is the length centre line shifted sideways; its midpoint then
            // serves as origin for the intersections on it, reached by offsetting along
            // grid_angle.
            for (int i = 0; i < _gridLinesH.Count; i++)
            {
                // set model for horizontal lines
                var horizontalLine = _gridLinesH[i] as ShapeArrow;

                // horizontal lines lay perpendicular to center line
                Utility.OffsetLine(l1, l2, offset_perpendicular, grid_angle + 90, out lft1, out lft2);
                horizontalLine.StartPoint = lft1;
                horizontalLine.EndPoint = lft2;
                var center = Utility.GetCenter(lft1, lft2);

                // set model for vertical lines
                offset_along = -verticalLineCounts * layer.CellSize; // per first line
                // Walks this line's intersections with the same start offset and step the vertical
                // lines use below, so circles and texts land on line crossings.
                for (int j = 0; j < _gridLinesV.Count; j++)
                {
                    // set model for vertical text
                    var verticalText = _elevationTexts[nHorizontalTextY] as ShapeText;
                    var location = Utility.OffsetPoint(center, offset_along, grid_angle);
                    verticalText.Location = location;
                    verticalText.Size = PointsToUnits(layer.TextSize);

                    var circle = _elevationCirles[nHorizontalTextY] as ShapeCircle;
                    circle.Center = location;

                    var elevations = layer.GetElevations(location, mean);
                    // A slot is filled and the slot index advances only where elevations exist;
                    // otherwise the next intersection reuses the same slot, so the first
                    // nHorizontalTextY slots hold exactly the points with values.
                    if ((elevations != null) && (elevations.Count > 0))
                    {
                        verticalText.Text = layer.FormatElevations(elevations, "\n", out int countLines);
                        // Offset grows with the line count, e.g. 3 lines at text size 10 give 3 *
                        // 10 + 1 = 31.
                        verticalText.Offset = countLines * layer.TextSize + 1;

                        // The colour follows only the first value in the list.
                        circle.FillBrush = (elevations[0] >= 0) ? ElevationPositiveBrush : ElevationNegativeBrush;

                        nHorizontalTextY++;
                    }
                    offset_along += layer.CellSize;
                }

                offset_perpendicular += layer.CellSize;
            }

            // set model for vertical lines
            offset_along = -verticalLineCounts * layer.CellSize; // per first line
            // Vertical lines are the width centre line shifted along grid_angle, with the same
            // start offset and step as the intersections above.
            for (int i = 0; i < _gridLinesV.Count; i++)
            {
                var verticalLine = _gridLinesV[i] as ShapeArrow;

                // set model for vertical line
                Utility.OffsetLine(l3, l4, offset_along, grid_angle, out lft1, out lft2);
                verticalLine.StartPoint = lft1;
                verticalLine.EndPoint = lft2;

                offset_along += layer.CellSize;
            }

            // update nodes
            _nodes[0].CenterUtm = layer.Center;
            // Indexes follow the order in which _nodes created them: 0 centre, 1 cell size, 2 and
            // 4 length, 3 and 5 width.
            _nodes[1].CenterUtm = layer.CellSizeNodePoint;
            _nodes[2].CenterUtm = layer.LengthNodePoint;
            _nodes[3].CenterUtm = layer.WidthNodePoint;
            _nodes[4].CenterUtm = layer.LengthNodePoint2;
            _nodes[5].CenterUtm = layer.WidthNodePoint2;

            // update mapper's map
            MapControl.UpdateDraggablePointsLayer(this.MapperLayerNameNodes, new List<DraggablePoint>(_nodes.GetList()), true, true, 1);

            // During creation only the nodes are published; extent and grid lines appear in edit
            // mode only, while circles and texts show in every other mode, limited to the slots
            // filled above.
            if (EditMode != OverlayEditMode.Create)
            {
                if (EditMode == OverlayEditMode.Edit)
                {
                    MapControl.UpdateInteractiveShapes(this.MapperLayerNameShapes, new List<IShape>() { _extentPolyline });
                    MapControl.UpdateInteractiveShapes(this.MapperLayerNameShapes2, new List<IShape>(_gridLinesH.GetList()));
                    MapControl.UpdateInteractiveShapes(this.MapperLayerNameShapes3, new List<IShape>(_gridLinesV.GetList()));
                }

                var countElevationTexts = nHorizontalTextY; // order 5k - 10k texts


                MapControl.SetInteractiveShapes(this.MapperLayerNameShapes5, new List<IShape>(_elevationCirles.GetList(countElevationTexts)));

                if (!IsDraggingNode)
                {
                    // hide texts while dragging: in laggy software, this avoids a second redraw for each node's mouse move event
                    MapControl.SetInteractiveShapes(this.MapperLayerNameShapes4, new List<IShape>(_elevationTexts.GetList(countElevationTexts)));
                }
                
            }

            if (EditMode != OverlayEditMode.Edit)
                MapControl.SetDraggablePointsVisibility(this.MapperLayerNameNodes, System.Windows.Visibility.Hidden); //hide, don't collapse: "double-click" event must not become MouseUp

            SetZIndex(this.ZIndex);



            // update thumbview
            if (!_isPrintEditor && !IsDraggingNode)
                layer.UpdateThumbview();
        }


        protected override void SetZIndex(int zIndex)
        {
            // Stacking from bottom to top: extent, horizontal lines, vertical lines, texts,
            // circles, with the nodes above all of them.
            MapControl.SetLayerZIndex(this.MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(this.MapperLayerNameShapes2, zIndex+1);
            MapControl.SetLayerZIndex(this.MapperLayerNameShapes3, zIndex+2);
            MapControl.SetLayerZIndex(this.MapperLayerNameShapes4, zIndex+3);
            MapControl.SetLayerZIndex(this.MapperLayerNameShapes5, zIndex+4);

            MapControl.SetLayerZIndex(this.MapperLayerNameNodes, zIndex+5);
        }


        private void updateShapesCount()
        {
            var layer = Layer as ElevationsGridOverlay;

            // Always an odd count, one line on the centre plus equal counts on each side, matching
            // the loops in Update; texts and circles need one per intersection, e.g. 7 by 11 gives
            // 77.
            var countH = 1 + 2 * (int)Math.Floor(layer.AreaWidth / 2 / layer.CellSize);
            updateShapeListSize(_gridLinesH, countH, MapperLayerNameShapes2, 0);


            var countV = 1 + 2 * (int)Math.Floor(layer.AreaLength / 2 / layer.CellSize);
            updateShapeListSize(_gridLinesV, countV, MapperLayerNameShapes3, 0);

            var countHV = countH * countV;

            updateShapeListSize(_elevationTexts, countHV, MapperLayerNameShapes4, 1);

            updateShapeListSize(_elevationCirles, countHV, MapperLayerNameShapes5, 2);
        }

        /// <summary>
        /// Grows or shrinks a shape list to size; type picks the shape that is added: 0 lines, 1
        /// texts, 2 circles.
        /// </summary>
        private void updateShapeListSize(ShapeList shapeList, int size, string mapperLayerName, int type)
        {
            if (shapeList.Count > size)
            {
                // Drops the excess number of entries and deletes the map layer, so the next
                // publish from Update shows only the remaining shapes.
                shapeList.Remove(shapeList.Count - size);
                MapControl.DeleteInteractiveVectorLayer(mapperLayerName);
                return;
            }

            while (shapeList.Count < size)
            {
                if (type == 0)
                {
                    shapeList.AddLine(shapeList.Count);
                }
                else if (type == 1)
                {
                    shapeList.AddText(shapeList.Count);
                }
                else if (type == 2)
                {
                    shapeList.AddCircle(shapeList.Count);
                }
            }
        }


        /// <summary>
        /// Clear map of all shapes
        /// </summary>
        public override void Clear()
        {
            // brute-force clear all shape lists
            MapControl.DeleteDraggablePointsLayers(this.MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(this.MapperLayerNameShapes); // extentLine
            MapControl.DeleteInteractiveVectorLayer(this.MapperLayerNameShapes2); // lines
            MapControl.DeleteInteractiveVectorLayer(this.MapperLayerNameShapes3); // lines
            MapControl.DeleteInteractiveVectorLayer(this.MapperLayerNameShapes4); // texts
            MapControl.DeleteInteractiveVectorLayer(this.MapperLayerNameShapes5); // circles
        }


        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

            var layer = Layer as ElevationsGridOverlay;
            // Several notifications can arrive for one model change; if the layer's StateCounter
            // has not moved since the last redraw made here, this one is skipped.
            if (layer.StateCounter == _previousUpdateStateCounter)
            {
                return;
            }

            // Only properties that affect geometry, values or text appearance redraw the grid; the
            // counter is stored only after such a redraw.
            switch (args.PropertyName)
            {
                case nameof(ElevationsGridOverlay.Center):
                case nameof(ElevationsGridOverlay.CellSize):
                case nameof(ElevationsGridOverlay.TextSize):
                case nameof(ElevationsGridOverlay.TextFont):
                case nameof(ElevationsGridOverlay.Angle):
                case nameof(ElevationsGridOverlay.AreaLength):
                case nameof(ElevationsGridOverlay.AreaWidth):
                case nameof(ElevationsGridOverlay.DisplayDecimalPlaces):
                case nameof(ElevationsGridOverlay.ElevationsSourceMode):
                case nameof(ElevationsGridOverlay.DisplayUnits):
                case nameof(ElevationsGridOverlay.ElevationsValueMode):
                    Update();
                    _previousUpdateStateCounter = layer.StateCounter;
                    break;
            }
        }


        protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
        {
            // Leaving edit mode removes the edit-only layers (extent and grid lines),
            // which Update does not clear itself.
            if ((previousEditMode == OverlayEditMode.Edit) && (currentEditMode == OverlayEditMode.None))
            {
                MapControl.DeleteInteractiveVectorLayer(this.MapperLayerNameShapes);
                MapControl.DeleteInteractiveVectorLayer(this.MapperLayerNameShapes2);
                MapControl.DeleteInteractiveVectorLayer(this.MapperLayerNameShapes3);
            }

            // Redraws for the new mode, which decides which layers Update publishes and whether
            // nodes stay visible.
            Update();
        }


        public override Window CreateControlWindow()
        {
            // The controls window binds directly to the layer as its data context and is owned by
            // the editor's parent window.
            return new WindowElevationsGridControls() { DataContext = Layer, Owner = this.ParentWindow };
        }
    }
}
