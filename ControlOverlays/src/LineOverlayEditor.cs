/*
 * Edits a line overlay on the map, where each item of the layer is drawn as two draggable end
 * nodes, a line, a label and an optional distance measurement. While creating, the first left
 * click adds an item whose start and end both sit at the click, mouse moves drag its end, and a
 * second left click runs the CreateLine command. Update first resizes the parallel node and shape
 * lists to the item count, then copies each item's values into its shapes and pushes them to five
 * map layers. Item i owns nodes 2i and 2i+1, and a node index maps back to its item by halving it.
 * Node drags call MoveVertex with true while moving and with false on release.
 */
using CommonLib.HelperCode;
using Mapper;
using Mapper.HelperCode;
using Shapes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlOverlays {
    /// <summary>
    /// Editing controls for a line layer.
    /// </summary>

    public partial class LineOverlayEditor : OverlayEditor {
        /// <summary>
        /// Two nodes per item: index 2i is the item's start point and 2i+1 its end point, and the
        /// drag handlers depend on this layout.
        /// </summary>
        private NodeList _nodes_;
        /// <summary>
        /// Each shape list holds one entry per layer item, in item order, and updateShapesCount
        /// keeps all of them the same length.
        /// </summary>
        private LineList _lineShapes_;
        private LineList _measurementShapes_;
        private TextList _measurementTexts_;
        private TextList _labelTexts_;

        public LineOverlayEditor(MapControl mapper, Models.LineOverlay layer) : base(mapper, layer) {
        }

        /// <summary>
        /// Created on first use, and tied to the layer's MapperId; the other lists are also created
        /// lazily.
        /// </summary>
        private NodeList _nodes {
            get {
                if (_nodes_ == null) _nodes_ = new NodeList(Layer.MapperId);
                return _nodes_;
            }
        }

        private LineList _lineShapes {
            get {
                if (_lineShapes_ == null) _lineShapes_ = new LineList();
                return _lineShapes_;
            }
        }

        private LineList _measurementShapes {
            get {
                if (_measurementShapes_ == null) _measurementShapes_ = new LineList();
                return _measurementShapes_;
            }
        }

        private TextList _measurementTexts {
            get {
                if (_measurementTexts_ == null) _measurementTexts_ = new TextList();
                return _measurementTexts_;
            }
        }

        private TextList _labelTexts {
            get {
                if (_labelTexts_ == null) _labelTexts_ = new TextList();
                return _labelTexts_;
            }
        }

        /// <summary>
        /// The mouse cursor to show while creating the layer.
        /// </summary>

        public override MappingCursorType CreateCursor {
            get { return MappingCursorType.Cross; }
        }

        /// <summary>
        /// The mouse cursor to show while Editing.
        /// </summary>

        public override MappingCursorType EditCursor {
            get { return MappingCursorType.Cross; }
        }

        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData) {
            try {
                var layer = Layer as Models.LineOverlay;
                string nodeName = dragData.Key;
                int nodeIndex = _nodes.GetIndexByName(nodeName);
                // Halving the node index gives the item index, e.g. node 5 (the end of item 2)
                // gives 5 >> 1 = 2.
                int labelIndex = nodeIndex >> 1;

                // A right click on a node deletes that node's whole line, but only while at least
                // two lines remain; the last one beeps instead, and neither case starts a drag.
                if (Mouse.RightButton == MouseButtonState.Pressed) {
                    if (layer.Items.Count > 1) {
                        var param = Tuple.Create(layer, labelIndex);
                        Commands.DeleteLine.Execute(param, MapControl);

                    } else {
                        Beeper.Beep(800, 200);
                    }
                    return;
                }

                // On a left press, the node's current vertex is saved as DragUndoPoint before its
                // item becomes the selected one.
                base.MapControl_DraggablePointMouseDown(sender, dragData);
                var item = layer.Items[labelIndex];
                DragUndoPoint = layer.GetVertex(nodeIndex);
                layer.SelectedItem = item;
            } catch (ArgumentOutOfRangeException) {        // input index <0 or >= count items.
                return;
            } catch (Exception) {
                throw;
            }
        }

        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData) {
            base.MapControl_DraggablePointDraggedEvent(sender, dragData);

            var point = dragData.Value;
            string name = dragData.Key;

            int index = _nodes.GetIndexByName(name);
            // The true flag marks a move still in progress; the mouse-up handler repeats the move
            // with false.
            MoveVertex(index, point.X, point.Y, true);
        }

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData) {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            // A press and release with no drag in between leaves the vertex as it is.
            if (!WasNodeDragged) return;

            var point = dragData.Value;
            string name = dragData.Key;

            int index = _nodes.GetIndexByName(name);
            MoveVertex(index, point.X, point.Y, false);
        }

        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e) {
            // Map clicks count only in create mode and only as the first click, so in state 1 the
            // finishing click is taken through MapControl_ShapeMouseDownEvent.
            if (EditMode != OverlayEditMode.Create) return;
            if (CreateState != 0) return;

            Point loc = e.location_Real;

            processMouseDown(loc);
        }

        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e) {
            if (EditMode != OverlayEditMode.Create) return;
            // Shape events give a pixel position, so it is converted to real map coordinates
            // before use.
            var loc = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));

            processMouseDown(loc);
        }

        /// <summary>
        /// Two-step creation on CreateState. In state 0 a left click adds an item labelled "Label"
        /// and moves to state 1, while a right click does nothing. In state 1 a right click deletes
        /// the map layers and a left click leaves create mode and runs CreateLine on the layer.
        /// Both reset the state to 0.
        /// </summary>
        private void processMouseDown(Point geoLocation) {
            var layer = Layer as Models.LineOverlay;
            bool isRight = Mouse.RightButton == MouseButtonState.Pressed;

            switch (CreateState) {
                case 0:
                    if (isRight) break;
                    layer.AddItem(geoLocation, geoLocation, "Label");
                    CreateState = 1;
                    break;
                case 1:
                    if (isRight) {
                        Clear();
                    } else {
                        EditMode = OverlayEditMode.None;
                        Commands.CreateLine.Execute(layer, MapControl);
                    }
                    CreateState = 0;
                    break;
            }
        }

        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e) {
            if (EditMode != OverlayEditMode.Create) return;
            var layer = Layer as Models.LineOverlay;

            Point loc = e.location_Real;

            switch (CreateState) {
                case 0:
                    break;
                case 1:
                    // In state 1 the end of the first item follows the mouse, and Update is called
                    // straight away so the line redraws.
                    layer.Items[0].EndPoint = loc;
                    Update();
                    break;
            }
        }

        /// <summary>
        /// Updates the rendering.
        /// </summary>

        public override void Update() {
            var layer = Layer as Models.LineOverlay;
            // Resizing comes first so the indices i, 2i and 2i+1 used below exist in every list.
            updateShapesCount();

            for (int i = 0; i < layer.Items.Count; i++) {
                Models.LineLabel item = layer.Items[i];
                DraggablePoint node1 = _nodes[i * 2];
                DraggablePoint node2 = _nodes[i * 2 + 1];

                node1.CenterUtm = item.StartPoint;
                // Both nodes of the selected item use NODE_COLOR, and the nodes of every other
                // item use NODE_COLOR_INACTIVE.
                node1.FillColor = (item == layer.SelectedItem) ? NODE_COLOR : NODE_COLOR_INACTIVE;
                node2.CenterUtm = item.EndPoint;
                node2.FillColor = (item == layer.SelectedItem) ? NODE_COLOR : NODE_COLOR_INACTIVE;

                //-----------------------------------------------
                // the line

                var lineShape = _lineShapes[i];
                lineShape.StartPoint = item.StartPoint;
                lineShape.EndPoint = item.EndPoint;
                lineShape.ArrowAtStart = item.ArrowAtStart;
                lineShape.ArrowAtEnd = item.ArrowAtEnd;
                lineShape.LineColor = item.LineColor;
                lineShape.LineWidth = item.LineThickness;

                // The call returns the distance and sets degrees through its out parameter. The
                // angle orients the label and measurement, and the distance becomes the
                // measurement text.
                double degrees, distance = Utility.GetDistanceAngle(item.StartPoint, item.EndPoint, out degrees);

                //-----------------------------------------------
                // the label

                var textShape = _labelTexts[i];
                textShape.Text = item.Label;
                textShape.Location = Utility.GetCenter(item.StartPoint, item.EndPoint);
                textShape.TextAngle = Utility.GetTextAngle(degrees);
                // The label is offset at right angles to its text direction.
                textShape.OffsetAngle = textShape.TextAngle + 90;

                // TextSize is in points and is converted to map units, and the label sits 0.75 of
                // its size away, e.g. a size of 40 units gives an offset of 30.
                textShape.Size =  PointsToUnits(item.TextSize);
                textShape.Offset = textShape.Size * 0.75;
                //-----------------------------------------------
                // the measurement

                var measureLine = _measurementShapes[i];
                var measureText = _measurementTexts[i];

                measureLine.StartPoint = item.StartPoint;
                measureLine.EndPoint = item.EndPoint;
                measureLine.OffsetAngle = textShape.OffsetAngle;
                // The measurement line (-20) and text (-12) share the label's offset angle but use
                // negative offsets.
                measureLine.Offset = -20;
                measureLine.LineWidth = MeasurementThickness;

                measureText.Location = Utility.GetCenter(item.StartPoint, item.EndPoint);
                measureText.TextAngle = textShape.TextAngle;
                measureText.Offset = -12;
                measureText.OffsetAngle = textShape.OffsetAngle;

                // A hidden distance keeps its shapes, with empty text and zero line width, so the
                // lists stay aligned with the items.
                if (item.ShowDistance) {
                    measureText.Text = Utility.FormatDistance(distance);
                } else {
                    measureText.Text = "";
                    measureLine.LineWidth = 0;
                }
            }

            //-----------------------------------------------
            // show it

            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_nodes.GetList()),
                true, true, 1);

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, new List<IShape>(_lineShapes.GetList()));
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, new List<IShape>(_labelTexts.GetList()));
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3, new List<IShape>(_measurementShapes.GetList()));
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes4, new List<IShape>(_measurementTexts.GetList()));

            // Nodes are still pushed on every update, but they are hidden unless the editor is in
            // Edit mode.
            if (EditMode != OverlayEditMode.Edit) MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);

            SetZIndex(ZIndex);

            // The thumbnail is not refreshed for the print editor or while a node is being
            // dragged.
            if (!_isPrintEditor && !IsDraggingNode) {
                layer.UpdateThumbview();
            }
        }

        /// <summary>
        /// From bottom to top the order is lines, labels, measurement lines, measurement texts and
        /// nodes, e.g. zIndex 10 puts the nodes at 14.
        /// </summary>
        protected override void SetZIndex(int zIndex) {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl.SetLayerZIndex(MapperLayerNameShapes3, zIndex + 2);
            MapControl.SetLayerZIndex(MapperLayerNameShapes4, zIndex + 3);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 4);
        }

        /// <summary>
        /// With too many shapes, each list's Remove gets its surplus, e.g. 5 lines and 3 items
        /// gives Remove(2) on the shape lists and Remove(4) on the nodes, and then Clear deletes
        /// the map layers. Too few shapes adds two nodes and one of each shape per missing item.
        /// Ids follow Count + 1, so they start at 1, and Update overwrites the default colours and
        /// widths.
        /// </summary>
        private void updateShapesCount() {
            int targetCount = (Layer as Models.LineOverlay).Items.Count;
            int nodeCount = targetCount * 2;

            if (_lineShapes.Count > targetCount) {
                _nodes.Remove(_nodes.Count - nodeCount);
                _lineShapes.Remove(_lineShapes.Count - targetCount);
                _measurementShapes.Remove(_measurementShapes.Count - targetCount);
                _measurementTexts.Remove(_measurementTexts.Count - targetCount);
                _labelTexts.Remove(_labelTexts.Count - targetCount);
                Clear();
            }

            while (_lineShapes.Count < targetCount) {
                _nodes.Add(DraggablePointTypes.Square, NODE_COLOR, 12, "Click and drag (right-click to delete)");
                _nodes.Add(DraggablePointTypes.Square, NODE_COLOR, 12, "Click and drag (right-click to delete)");

                _lineShapes.Add(Colors.Black, 1, DashStyles.Solid, _lineShapes.Count + 1);
                _measurementShapes.Add(MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, _measurementShapes.Count + 1);
                _measurementTexts.Add("", MeasurementTextColor, MeasurementTextSize, _measurementTexts.Count + 1);
                _labelTexts.Add("", Colors.Black, 12, _labelTexts.Count + 1);
            }
        }

        /// <summary>
        /// Only the five map layers are deleted; the cached lists remain, so a later Update can
        /// draw again.
        /// </summary>
        public override void Clear() {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes4);
        }

        /// <summary>
        /// Each change to an item's drawn values or to Items causes a redraw. ShowDistance deletes
        /// the map layers before redrawing. SelectedItem first rebinds an open control window to
        /// the new selection.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args) {
            base.OnLayerPropertyChanged(sender, args);
            var layer = Layer as Models.LineOverlay;

            switch (args.PropertyName) {
                case nameof(Models.LineLabel.StartPoint):
                case nameof(Models.LineLabel.ArrowAtEnd):
                case nameof(Models.LineLabel.EndPoint):
                case nameof(Models.LineLabel.TextSize):
                case nameof(Models.LineLabel.ArrowAtStart):
                case nameof(Models.LineLabel.LineColor):
                case nameof(Models.LineLabel.LineThickness):
                case nameof(Models.LineLabel.Label):
                case nameof(layer.Items):
                    Update();
                    break;

                case nameof(Models.LineLabel.ShowDistance):
                    Clear();
                    Update();
                    break;

                case nameof(layer.SelectedItem):
                    if (ControlWindow != null) ControlWindow.DataContext = layer.SelectedItem;
                    Update();
                    break;


            }
        }

        /// <summary>
        /// The control window is bound to the selected item rather than the layer, and
        /// OnLayerPropertyChanged rebinds it when the selection changes.
        /// </summary>
        public override System.Windows.Window CreateControlWindow() {
            var layer = Layer as Models.LineOverlay;
            var window = new WindowLineControls() {
                DataContext = layer.SelectedItem,
                Owner = ParentWindow
            };
            return window;
        }

    }
}
