/*
 * Edits a strip overlay drawn as a baseline and a topline arrow, plus a width arrow with a
 * distance label between the width point and the origin. Three fixed nodes, the origin, the
 * rotation node at the baseline end and the width node, map to vertex indices 0, 1 and 2 for
 * MoveVertex. While creating, the first left click sets the origin and a default width, mouse
 * moves set the bearing and length, and a second left click runs CreateStrip. Update reads the
 * points the layer works out and moves the cached nodes and shapes onto them, then pushes one
 * shape layer and one node layer.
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
    /// Editing controls for a strip layer.
    /// </summary>

    public class StripOverlayEditor : OverlayEditor {
        /// <summary>
        /// The nodes and shapes are created once, on first access, and reused; Update only moves
        /// and restyles them.
        /// </summary>
        private DraggablePoint _originNode_;
        private DraggablePoint _rotateNode_;
        private DraggablePoint _widthNode_;
        private ShapeArrow _line1Shape_;
        private ShapeArrow _line2Shape_;
        private ShapeArrow _widthShape_;
        private ShapeText _widthText_;

        public StripOverlayEditor(MapControl mapper, Models.StripOverlay layer) : base(mapper, layer) {
        }

        private DraggablePoint _originNode {
            get {
                if (_originNode_ == null) {
                    // The origin node is a 12-pixel square named START_NODE_NAME, and moving it
                    // moves the strip.
                    _originNode_ = new DraggablePoint() {
                        DisplayName = false,
                        PointName = START_NODE_NAME,
                        PointToolTip = "Click and drag to move",
                        DraggablePointType = DraggablePointTypes.Square,
                        FillColor = NODE_COLOR,
                        PixelWidth = 12,
                        PixelHeight = 12
                    };
                }

                return _originNode_;
            }
        }

        private DraggablePoint _rotateNode {
            get {
                if (_rotateNode_ == null) {
                    // The rotation node is a 14-pixel circle placed at BaselineEnd by Update.
                    _rotateNode_ = new DraggablePoint() {
                        DisplayName = false,
                        PointName = ROTATION_NODE_NAME,
                        PointToolTip = "Click and drag to rotate",
                        DraggablePointType = DraggablePointTypes.Circle,
                        FillColor = NODE_COLOR,
                        PixelWidth = 14,
                        PixelHeight = 14
                    };
                }
                return _rotateNode_;
            }
        }

        private DraggablePoint _widthNode {
            get {
                if (_widthNode_ == null) {
                    // The width node is a 12-pixel triangle placed at the layer's WidthPoint.
                    _widthNode_ = new DraggablePoint() {
                        DisplayName = false,
                        PointName = WIDTH_NODE_NAME,
                        PointToolTip = "Click and drag change width",
                        DraggablePointType = DraggablePointTypes.Triangle,
                        FillColor = NODE_COLOR,
                        PixelWidth = 12,
                        PixelHeight = 12
                    };
                }
                return _widthNode_;
            }
        }

        private ShapeArrow _line1Shape {
            get {
                if (_line1Shape_ == null) {
                    // Both strip lines start as zero-length arrows at (0, 0) until Update sets
                    // their ends and style from the layer.
                    _line1Shape_ = new ShapeArrow(new Point(0, 0), new Point(0, 0), Colors.Blue, 2, DashStyles.Solid, true, true, null, 1) {
                        ArrowHeadSize = 14,
                    };
                }
                return _line1Shape_;
            }
        }

        private ShapeArrow _line2Shape {
            get {
                if (_line2Shape_ == null) {
                    _line2Shape_ = new ShapeArrow(new Point(0, 0), new Point(0, 0), Colors.Blue, 2, DashStyles.Solid, true, true, null, 2) {
                        ArrowHeadSize = 14,
                    };
                }
                return _line2Shape_;
            }
        }

        private ShapeArrow _widthShape {
            get {
                if (_widthShape_ == null) {
                    // The width arrow uses the shared measurement colour, thickness and dash style
                    // rather than the layer's line style.
                    _widthShape_ = new ShapeArrow(new Point(0, 0), new Point(0, 0), MeasurementColor, MeasurementThickness, MeasurementDashStyle, true, true, null, 3) {
                        ArrowHeadSize = 12
                    };
                }
                return _widthShape_;
            }
        }

        private ShapeText _widthText {
            get {
                if (_widthText_ == null) {
                    // Offset 8 shifts the width text off its arrow along the OffsetAngle set in
                    // Update.
                    _widthText_ = new ShapeText(new Point(0, 0), "", MeasurementTextColor, null, MeasurementTextSize) {
                        Id = 4,
                        Offset = 8,
                    };
                }
                return _widthText_;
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

        /// <summary>
        /// Saves the grabbed node's position before the drag for undo, using the origin, the
        /// baseline end or the width point. Any other name leaves DragUndoPoint as it was.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData) {
            base.MapControl_DraggablePointMouseDown(sender, dragData);
            var layer = Layer as Models.StripOverlay;

            if (dragData.Key == START_NODE_NAME) {
                DragUndoPoint = layer.Origin;

            } else if (dragData.Key == ROTATION_NODE_NAME) {
                DragUndoPoint = layer.BaselineEnd;

            } else if (dragData.Key == WIDTH_NODE_NAME) {
                DragUndoPoint = layer.WidthPoint;
            }
        }

        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData) {
            // Every drag step moves the matching vertex with the in-progress flag set to true.
            var targetIndex = GetVertexIndex(dragData.Key);
            Point _point = dragData.Value;
            MoveVertex(targetIndex, _point.X, _point.Y, true);
        }

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData) {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);

            // Each mouse up applies the final move with false.
            var targetIndex = GetVertexIndex(dragData.Key);
            Point _point = dragData.Value;
            MoveVertex(targetIndex, _point.X, _point.Y, false);
        }

        /// <summary>
        /// Maps node names to vertex indices: the origin is 0, rotation is 1 and width is 2, and
        /// any other name gives -1.
        /// </summary>
        protected int GetVertexIndex(string nodeName) {
            int index = -1;
            switch (nodeName) {
                case START_NODE_NAME: index = 0; break;
                case ROTATION_NODE_NAME: index = 1; break;
                case WIDTH_NODE_NAME: index = 2; break;
            }
            return index;
        }

        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e) {
            if (EditMode != OverlayEditMode.Create) return;
            // Only the first creation click is taken from the bare map; the second comes through
            // MapControl_ShapeMouseDownEvent.
            if (CreateState != 0) return;

            Point loc = e.location_Real;

            processMouseDown(loc);
        }

        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e) {
            if (EditMode != OverlayEditMode.Create) return;
            // The pixel position from the shape event is converted to real coordinates.
            var loc = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));

            processMouseDown(loc);
        }

        /// <summary>
        /// In state 0 a left click places the origin with length 0 and bearing 90, and moves to
        /// state 1. In state 1 a right click deletes the map layers and a left click leaves create
        /// mode and runs CreateStrip. Both reset the state to 0.
        /// </summary>
        private void processMouseDown(Point geoLocation) {
            var layer = Layer as Models.StripOverlay;
            bool isRight = Mouse.RightButton == MouseButtonState.Pressed;

            switch (CreateState) {
                case 0:
                    if (isRight) break;
                    layer.Origin = geoLocation;
                    layer.Length = 0;
                    layer.Bearing = 90;
                    InitializeProperties(layer, nameof(layer.Width));
                    // A width still 0 after initialisation becomes a tenth of the smaller view
                    // side, rounded, e.g. a 5000 by 3000 view gives min(500, 300) = 300.
                    if (layer.Width == 0) {
                        var rect = MapControl.ViewCoordinatesReal;
                        var dim = Math.Min(rect.Width / 10, rect.Height / 10);
                        layer.Width = Math.Round(dim);
                    }

                    CreateState = 1;
                    break;
                case 1:
                    if (isRight) {
                        Clear();
                    } else {
                        EditMode = OverlayEditMode.None;
                        Commands.CreateStrip.Execute(layer, MapControl);
                    }
                    CreateState = 0;
                    break;
            }

        }

        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e) {
            if (EditMode != OverlayEditMode.Create) return;
            var layer = Layer as Models.StripOverlay;

            Point loc = e.location_Real;
            double degrees, distance;

            switch (CreateState) {
                case 0:
                    break;
                case 1:
                    // The distance and angle from the origin to the mouse set the strip, with
                    // bearing as 90 minus the angle, e.g. an angle of 0 gives bearing 90 and an
                    // angle of 90 gives 0. Length is twice the distance, so a mouse 150 units away
                    // gives a length of 300. Bearing and Length are among the names that redraw in
                    // OnLayerPropertyChanged.
                    distance = Utility.GetDistanceAngle(layer.Origin, loc, out degrees);

                    layer.Bearing = 90.0 - degrees;
                    layer.Length = distance * 2;
                    break;
            }
        }

        /// <summary>
        /// Updates the rendering.
        /// </summary>

        public override void Update() {
            var layer = Layer as Models.StripOverlay;

            // BaselineEnd and WidthPoint come from the layer's own geometry and are read once here
            // for the nodes and shapes.
            var endPoint = layer.BaselineEnd;
            var widthPoint = layer.WidthPoint;

            _originNode.CenterUtm = layer.Origin;
            _rotateNode.CenterUtm = endPoint;
            _widthNode.CenterUtm = layer.WidthPoint;

            // Both lines share the layer's colour, thickness and arrow settings, and differ only
            // in their endpoints.
            _line1Shape.StartPoint = layer.BaselineStart;
            _line1Shape.EndPoint = endPoint;
            _line1Shape.LineColor = layer.LineColor;
            _line1Shape.LineWidth = layer.LineThickness;
            _line1Shape.ArrowAtStart = layer.ArrowAtStart;
            _line1Shape.ArrowAtEnd = layer.ArrowAtEnd;

            _line2Shape.StartPoint = layer.ToplineStart;
            _line2Shape.EndPoint = layer.ToplineEnd;
            _line2Shape.LineColor = layer.LineColor;
            _line2Shape.LineWidth = layer.LineThickness;
            _line2Shape.ArrowAtStart = layer.ArrowAtStart;
            _line2Shape.ArrowAtEnd = layer.ArrowAtEnd;

            _widthShape.StartPoint = widthPoint;
            _widthShape.EndPoint = layer.Origin;
            // The width label sits at the midpoint of the width arrow and shows layer.Width. Its
            // angle follows the arrow's direction, and it is offset at right angles to it.
            _widthText.Location = Utility.GetCenter(widthPoint, layer.Origin);
            _widthText.Text = Utility.FormatDistance(layer.Width);
            _widthText.TextAngle = Utility.GetTextAngle(AngleCalcs.GetVectorDirectionsInDegree(widthPoint, layer.Origin));
            _widthText.OffsetAngle = _widthText.TextAngle + 90;

            // The nodes are pushed in the order origin, rotation, width.
            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>() { _originNode, _rotateNode, _widthNode },
                true, true, 1);

            // All four shapes share one map layer, listed as width arrow, width text, baseline and
            // topline.
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, new List<IShape>() { _widthShape, _widthText, _line1Shape, _line2Shape });
            if (EditMode != OverlayEditMode.Edit) MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);

            SetZIndex(ZIndex);

            if (!_isPrintEditor && !IsDraggingNode) {
                layer.UpdateThumbview();
            }
        }

        /// <summary>
        /// The nodes sit one level above the shape layer.
        /// </summary>
        protected override void SetZIndex(int zIndex) {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 1);
        }

        /// <summary>
        /// Both map layers are deleted, but the cached nodes and shapes remain for the next Update.
        /// </summary>
        public override void Clear() {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
        }

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args) {
            base.OnLayerPropertyChanged(sender, args);
            // The listed strip properties cause a redraw, and other names only get the base
            // handling.
            switch (args.PropertyName) {
                case nameof(Models.StripOverlay.Origin):
                case nameof(Models.StripOverlay.Length):
                case nameof(Models.StripOverlay.Width):
                case nameof(Models.StripOverlay.Bearing):
                case nameof(Models.StripOverlay.LineColor):
                case nameof(Models.StripOverlay.LineThickness):
                case nameof(Models.StripOverlay.ArrowAtStart):
                case nameof(Models.StripOverlay.ArrowAtEnd):
                case nameof(Models.StripOverlay.DisplayName):
                    Update();
                    break;
            }
        }

        public override System.Windows.Window CreateControlWindow() {
            var layer = Layer as Models.StripOverlay;

            // The control window is bound to the whole strip layer, and it is given the parent
            // window as its owner.
            var window = new WindowStripControls() {
                DataContext = layer,
                Owner = ParentWindow
            };

            return window;
        }
    }
}
