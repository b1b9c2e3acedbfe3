/*
 * Edits and draws an AB-line overlay on a map. In create mode, two clicks place points A and B,
 * and the second click sizes the area and runs the create command. In the other modes, Update
 * builds everything around the A–B midpoint along the layer's heading: an extent rectangle, two
 * half-swath guides, a centre line with parallel swath lines and distance labels, and six
 * draggable nodes. It pushes these to four map layers stacked by SetZIndex. Layer property changes
 * are filtered through StateCounter and coalesced by UpdateThrottle. Shape objects are created
 * lazily and reused across updates, and the swath line and label lists are resized before each
 * redraw.
 */
using Mapper;
using Mapper.HelperCode;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays.Models;
using Shapes;
using Shapes2DHelper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlOverlays
{
    public class ABLinesOverlayEditor : OverlayEditor
    {
        /// <summary>
        /// Created on the first layer property change; Kick schedules Update through it, so a burst
        /// of changes leads to throttled redraws.
        /// </summary>
        public DispatcherThrottle UpdateThrottle;

        /// <summary>
        /// StateCounter value at the last kicked update; a property change that arrives with the
        /// same counter value is ignored.
        /// </summary>
        private int _previousUpdateStateCounter;
        /// <summary>
        /// Keys returned by NodeList.Add, compared against dragData.Key in the drag handlers; they
        /// stay null until _nodes is first read in Update.
        /// </summary>
        private string _nodeA, _nodeB, _nodeLength, _nodeWidthLeft, _nodeLength2, _nodeWidthRight;
        private NodeList _nodes_;
        private ShapeCircle _pointA, _pointB;
        private ShapePolyLine _extentPolyline_;
        private ShapeLine _halfSwathLine1_, _halfSwathLine2_;
        private ShapeList _swathLines_;
        private TextList _swathLabels_;
        private ShapeText _pointAText_, _pointBText_;

        public ABLinesOverlay Layer
        {
            get
            {
                return base.Layer as ABLinesOverlay;
            }
        }

        public ABLinesOverlayEditor(MapControl mapper, ABLinesOverlay layer) : base(mapper, layer)
        {
        }

        #region Drawing Resources and Shapes
        /// <summary>
        /// The order of the Add calls fixes node indices 0–5, which Update uses to position nodes
        /// and GetIndexByName returns to MoveVertex.
        /// </summary>
        private NodeList _nodes
        {
            get
            {
                if (_nodes_ == null)
                {
                    _nodes_ = new NodeList(Layer.MapperId);
                    _nodeA = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 12d);
                    _nodeB = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 14.0);
                    _nodeLength = _nodes_.Add(DraggablePointTypes.Square, NODE_COLOR, 12d);
                    _nodeWidthLeft = _nodes_.Add(DraggablePointTypes.Square, NODE_COLOR, 12d);
                    _nodeLength2 = _nodes_.Add(DraggablePointTypes.Square, NODE_COLOR, 12d);
                    _nodeWidthRight = _nodes_.Add(DraggablePointTypes.Square, NODE_COLOR, 12d);
                }
                return _nodes_;
            }
        }

        private ShapeCircle _pointACircle
        {
            get
            {
                // The centre (0,0) is a placeholder; Update sets the real centre before each draw.
                return _pointA ?? (_pointA = new ShapeCircle(new Point(0, 0), 4f, Brushes.LightBlue, Brushes.Black, 0.7f, null, 0));
            }
        }

        private ShapeCircle _pointBCircle
        {
            get
            {
                return _pointB ?? (_pointB = new ShapeCircle(new Point(0, 0), 4f, Brushes.LightBlue, Brushes.Black, 0.7f, null, 1));
            }
        }

        private ShapePolyLine _extentPolyline
        {
            get
            {
                // Five points make a closed rectangle: Update writes the first corner again into
                // the last slot.
                return _extentPolyline_ ?? (_extentPolyline_ = new ShapePolyLine(new Point[5], Colors.LightBlue, 1, DashStyles.Solid, PenLineCap.Square, null, 2));
            }
        }

        private ShapeLine _halfSwathLine1
        {
            get
            {
                return _halfSwathLine1_ ?? (_halfSwathLine1_ = new ShapeLine(new Point(0, 0), new Point(0, 0), Colors.Blue, 1, DashStyles.Dash, PenLineCap.Square, null, 5));
            }
        }

        private ShapeLine _halfSwathLine2
        {
            get
            {
                return _halfSwathLine2_ ?? (_halfSwathLine2_ = new ShapeLine(new Point(0, 0), new Point(0, 0), Colors.Blue, 1, DashStyles.Dash, PenLineCap.Square, null, 6));
            }
        }

        private ShapeList _swathLines
        {
            get
            {
                // Filled by updateSwathLinesCount; Update casts every entry to ShapeArrow, with
                // entry 0 as the centre line and the rest as swath lines.
                return _swathLines_ ?? (_swathLines_ = new ShapeList() { LineColor = Colors.Blue, LineThickness = 2f, LineDashStyle = DashStyles.Solid });
            }
        }

        private TextList _swathLabels
        {
            get
            {
                return _swathLabels_ ?? (_swathLabels_ = new TextList());
            }
        }

        private ShapeText _pointAText
        {
            get
            {
                return _pointAText_ ?? (_pointAText_ = new ShapeText(new Point(0, 0), "A", Colors.Black, null, 14) { Offset = 12, Id = 3 });
            }
        }

        private ShapeText _pointBText
        {
            get
            {
                return _pointBText_ ?? (_pointBText_ = new ShapeText(new Point(0, 0), "B", Colors.Black, null, 14) { Offset = 12, Id = 4 });
            }
        }
        #endregion

        #region EventHandlers
        /// <summary>
        /// Records where the grabbed node currently is, read from the layer, in DragUndoPoint
        /// before any movement; index 2 maps to LengthNodeBPoint and index 4 to LengthNodeAPoint,
        /// matching the order in _nodes.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseDown(sender, dragData);
            if (dragData.Key == _nodeA)
            {
                DragUndoPoint = Layer.PointAUtm;
            }
            else if (dragData.Key == _nodeB)
            {
                DragUndoPoint = Layer.PointBUtm;
            }
            else if (dragData.Key == _nodeLength)
            {
                DragUndoPoint = Layer.LengthNodeBPoint;
            }
            else if (dragData.Key == _nodeWidthLeft)
            {
                DragUndoPoint = Layer.WidthNodeLeftPoint;
            }
            else if (dragData.Key == _nodeLength2)
            {
                DragUndoPoint = Layer.LengthNodeAPoint;
            }
            else if (dragData.Key == _nodeWidthRight)
            {
                DragUndoPoint = Layer.WidthNodeRightPoint;
            }
        }

        /// <summary>
        /// Each drag step passes the node index and new position to MoveVertex with true; the
        /// mouse-up handler sends the final position with false.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            // Update the field
            if (_nodes_ != null)
            {
                int id = _nodes_.GetIndexByName(dragData.Key);
                Point point = dragData.Value;
                MoveVertex(id, point.X, point.Y, true);
            }
            else
            {
                CommonLib.Telemetry.Error("Somehow had no nodes when dragging an AB line");
            }
        }

        /// <summary>
        /// Runs the base handling first, then commits the released position through MoveVertex.
        /// </summary>
        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            int id = _nodes_.GetIndexByName(dragData.Key);
            Point point = dragData.Value;
            MoveVertex(id, point.X, point.Y, false);
        }

        /// <summary>
        /// Only the first create click (CreateState 0) is taken from a plain map click; a click in
        /// state 1 reaches processMouseDown only through the shape mouse-down handler.
        /// </summary>
        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }
            if (CreateState != 0)
            {
                return;
            }
            var geoLocation = e.location_Real;
            processMouseDown(geoLocation);
        }

        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }
            // Shape events carry raw mouse arguments, so the pixel position relative to the map is
            // converted to map coordinates here.
            var geoLocation = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));
            processMouseDown(geoLocation);
        }

        /// <summary>
        /// Two-step state machine. In state 0, a left click sets A and moves to state 1, and a
        /// right click is ignored. In state 1, a left click sets B, derives the area sizes, leaves
        /// create mode and runs the create command, while a right click clears the drawn layers.
        /// Both branches return to state 0.
        /// </summary>
        private void processMouseDown(Point geoLocation)
        {
            var rmb = Mouse.RightButton == MouseButtonState.Pressed;
            switch (CreateState)
            {
                case 0:
                    if (rmb)
                    {
                        return;
                    }
                    Layer.PointAUtm = geoLocation;
                    CreateState = 1;
                    break;

                case 1:
                    if (!rmb)
                    {
                        Layer.PointBUtm = geoLocation;
                        // Example: A and B 100 apart give AreaLengthA = AreaLengthB = 125; with
                        // SwathWidth 10 both widths become 32.5, which gives three swaths on each
                        // side.
                        Layer.AreaLengthA = 1.25 * (Layer.PointAUtm - Layer.PointBUtm).Length;
                        Layer.AreaLengthB = Layer.AreaLengthA;
                        Layer.AreaWidthLeft = 3.25 * Layer.SwathWidth;
                        Layer.AreaWidthRight = Layer.AreaWidthLeft;
                        EditMode = OverlayEditMode.None;    // Before executing command
                        Commands.CreateABLines.Execute(Layer, MapControl);
                    }
                    else
                    {
                        Clear();
                    }
                    CreateState = 0;
                    break;
            }
        }

        /// <summary>
        /// In state 1, point B follows the cursor until the second click fixes it.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }
            var geoLocation = e.location_Real;
            switch (CreateState)
            {
                case 1:
                    Layer.PointBUtm = geoLocation;
                    break;
            }
        }
        #endregion

        #region Update
        public override void Update()
        {
            // A default token can never be cancelled, so this overload always runs to the end
            // unless something throws.
            Update(default);
        }

        public void Update(CancellationToken cancel)
        {
            _pointACircle.Center = Layer.PointAUtm;
            _pointBCircle.Center = Layer.PointBUtm;
            
            cancel.ThrowIfCancellationRequested();
            
            _pointAText.Location = Layer.PointAUtm;
            // The A label is offset at 180 minus the heading; label B later copies this angle.
            _pointAText.OffsetAngle = 180 - Layer.Heading;

            // While creating, only the two point circles and the A label are pushed, then the
            // method returns; no nodes, swaths or extent are drawn yet.
            if (EditMode == OverlayEditMode.Create)
            {
                var list = new List<IShape>
                {
                    _pointACircle,
                    _pointBCircle,
                    _pointAText
                };

                MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, list);
                SetZIndex(ZIndex);
                return;
            }
            
            // Inactive layers or invalid coordinates for A or B return without touching the map
            // layers, so whatever was drawn earlier stays.
            if (!Layer.IsActive || !SphericalCoordCalcs.IsValidLatLon(Layer.PointALat, Layer.PointALon) || !SphericalCoordCalcs.IsValidLatLon(Layer.PointBLat, Layer.PointBLon))
            {
                return;
            }
            
            _pointBText.Location = Layer.PointBUtm;
            _pointBText.OffsetAngle = _pointAText.OffsetAngle;

            var pointABCenter = Utility.GetCenter(Layer.PointAUtm, Layer.PointBUtm);
            // Turns the heading into a math angle: heading 0 gives 90. point1 lies AreaLengthA
            // behind the midpoint and point2 lies AreaLengthB ahead of it, so the centre line
            // spans these lengths rather than A to B.
            var cardinalAngle = 90 - Layer.Heading;
            var point1 = Utility.RotatePointDeg(pointABCenter, Layer.AreaLengthA, cardinalAngle + 180);
            var point2 = Utility.RotatePointDeg(pointABCenter, Layer.AreaLengthB, cardinalAngle);
            // A negative offset goes to the right of the line direction; the right and left edge
            // lines become the rectangle's corners.
            Utility.OffsetLine(point1, point2, -Layer.AreaWidthRight, cardinalAngle + 90, out Point rightStart, out Point rightEnd);
            Utility.OffsetLine(point1, point2, Layer.AreaWidthLeft, cardinalAngle + 90, out Point leftStart, out Point leftEnd);
            
            _extentPolyline.Points[0] = rightStart;
            _extentPolyline.Points[1] = leftStart;
            _extentPolyline.Points[2] = leftEnd;
            _extentPolyline.Points[3] = rightEnd;
            _extentPolyline.Points[4] = rightStart;

            cancel.ThrowIfCancellationRequested();

            // The dashed guides sit half a swath width on each side of the centre line and take
            // the layer's colour and thickness.
            Utility.OffsetLine(point1, point2, -Layer.SwathWidth / 2, cardinalAngle + 90, out Point rightHalfSwathStart, out Point rightHalfSwathEnd);
            Utility.OffsetLine(point1, point2, Layer.SwathWidth / 2, cardinalAngle + 90, out Point leftHalfSwathStart, out Point leftHalfSwathEnd);
            _halfSwathLine1.StartPoint = rightHalfSwathStart;
            _halfSwathLine1.EndPoint = rightHalfSwathEnd;
            _halfSwathLine1.LineColor = Layer.LineColor;
            _halfSwathLine1.LineWidth = Layer.LineThickness;
            _halfSwathLine2.StartPoint = leftHalfSwathStart;
            _halfSwathLine2.EndPoint = leftHalfSwathEnd;
            _halfSwathLine2.LineColor = Layer.LineColor;
            _halfSwathLine2.LineWidth = Layer.LineThickness;

            // If either list shrank, the swath and label layers are deleted so the removed shapes
            // disappear, and they are pushed again further down.
            if (updateSwathLinesCount())
            {
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
                MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            }
            // Entry 0 is the centre line from point1 to point2; i is left at 1 for the swath
            // loops.
            int i = 0;
            (_swathLines[i++] as ShapeArrow).LineColor = Layer.LineColor;
            (_swathLines[i - 1] as ShapeArrow).LineWidth = Layer.LineThickness;
            (_swathLines[i - 1] as ShapeArrow).StartPoint = point1;
            (_swathLines[i - 1] as ShapeArrow).EndPoint = point2;

            // Example: AreaWidthRight 32.5 and SwathWidth 10 give 3 right swaths at offsets 10, 20
            // and 30. The labels use index i - 1 because the label list has no entry for the
            // centre line, and right-side labels get negative swath numbers.
            int rightSwathCount = (int)Math.Floor(Layer.AreaWidthRight / Layer.SwathWidth);
            for (int swath = 1; swath <= rightSwathCount; swath++)
            {
                double swathDistance = swath * Layer.SwathWidth;
                Utility.OffsetLine(point1, point2, -swathDistance, cardinalAngle + 90, out Point p5, out Point p6);
                (_swathLines[i] as ShapeArrow).StartPoint = p5;
                (_swathLines[i] as ShapeArrow).EndPoint = p6;
                (_swathLines[i] as ShapeArrow).LineColor = Layer.LineColor;
                (_swathLines[i] as ShapeArrow).LineWidth = Layer.LineThickness;
                var text = _swathLabels[i - 1];
                text.Text = Layer.FormatSwathDistance(swathDistance, -swath);
                text.Location = Utility.OffsetPoint(pointABCenter, -swathDistance, cardinalAngle + 90);
                // The label is pushed off its anchor by 60% of its size, perpendicular to its text
                // angle.
                text.Offset = text.Size * 0.6;
                text.TextAngle = Utility.GetTextAngle(cardinalAngle);
                text.OffsetAngle = text.TextAngle + 90;
                i++;
            }
            // Left swaths continue from the shared index i, so their lines and labels follow the
            // right-side ones in the same lists.
            int leftSwathCount = (int)Math.Floor(Layer.AreaWidthLeft / Layer.SwathWidth);
            for (int swath = 1; swath <= leftSwathCount; swath++)
            {
                double swathDistance = swath * Layer.SwathWidth;
                Utility.OffsetLine(point1, point2, swathDistance, cardinalAngle + 90, out Point p7, out Point p8);
                (_swathLines[i] as ShapeArrow).StartPoint = p7;
                (_swathLines[i] as ShapeArrow).EndPoint = p8;
                (_swathLines[i] as ShapeArrow).LineColor = Layer.LineColor;
                (_swathLines[i] as ShapeArrow).LineWidth = Layer.LineThickness;
                var text = _swathLabels[i - 1];
                text.Text = Layer.FormatSwathDistance(swathDistance, swath);
                text.Location = Utility.OffsetPoint(pointABCenter, swathDistance, cardinalAngle + 90);
                text.Offset = text.Size * 0.6;
                text.TextAngle = Utility.GetTextAngle(cardinalAngle);
                text.OffsetAngle = text.TextAngle + 90;
                i++;
            }

            // Node indices follow the Add order in _nodes.
            _nodes[0].CenterUtm = Layer.PointAUtm;
            _nodes[1].CenterUtm = Layer.PointBUtm;
            _nodes[2].CenterUtm = Layer.LengthNodeBPoint;
            _nodes[3].CenterUtm = Layer.WidthNodeLeftPoint;
            _nodes[4].CenterUtm = Layer.LengthNodeAPoint;
            _nodes[5].CenterUtm = Layer.WidthNodeRightPoint;

            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_nodes.GetList()), true, true, 1);

            var shapes = new List<IShape>
            {
                _pointACircle,
                _pointBCircle,
                _pointAText,
                _pointBText
            };
            // The extent rectangle is drawn only in Edit mode; the half-swath guides are always
            // added.
            if (EditMode == OverlayEditMode.Edit)
            {
                shapes.Add(_extentPolyline);
            }
            shapes.Add(_halfSwathLine1);
            shapes.Add(_halfSwathLine2);
            // The cancellation checks fall between layer pushes, so a cancellation can leave
            // earlier layers updated and later ones stale.
            cancel.ThrowIfCancellationRequested();
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, shapes);

            cancel.ThrowIfCancellationRequested();

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, new List<IShape>(_swathLines.GetList()));

            cancel.ThrowIfCancellationRequested();

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3, new List<IShape>(_swathLabels.GetList()));

            cancel.ThrowIfCancellationRequested();

            // The node layer is still updated above but is hidden outside Edit mode.
            if (EditMode != OverlayEditMode.Edit)
            {
                MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);
            }

            cancel.ThrowIfCancellationRequested();

            SetZIndex(ZIndex);

            cancel.ThrowIfCancellationRequested();

            // The thumbnail is refreshed only when this is not the print editor and no node is
            // being dragged.
            if (!_isPrintEditor && !IsDraggingNode)
            {
                cancel.ThrowIfCancellationRequested();

                Layer.UpdateThumbview();
            }
        }

        /// <summary>
        /// Stacking from bottom to top: the base shapes, the swath lines, the swath labels, then
        /// the draggable nodes.
        /// </summary>
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
            MapControl.SetLayerZIndex(MapperLayerNameShapes3, zIndex + 2);
            MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 3);
        }

        /// <summary>
        /// Resizes the line and label lists to match the current widths. Example: widths 32.5 and
        /// 32.5 with SwathWidth 10 give 1 + 3 + 3 = 7 lines and 6 labels. Shrinking passes the
        /// surplus count to Remove; growing appends lines and empty labels with 1-based ids. Only
        /// shrinking returns true.
        /// </summary>
        private bool updateSwathLinesCount()
        {
            var overlay = Layer;
            var changed = false;
            int totalSwaths = 1 + (int)Math.Floor(overlay.AreaWidthLeft / overlay.SwathWidth) + (int)Math.Floor(overlay.AreaWidthRight / overlay.SwathWidth);
            var totalLabels = totalSwaths - 1;
            if (_swathLines.Count > totalSwaths)
            {
                _swathLines.Remove(_swathLines.Count - totalSwaths);
                _swathLabels.Remove(_swathLabels.Count - totalLabels);
                changed = true;
            }
            while (_swathLines.Count < totalSwaths)
            {
                _swathLines.AddLine(_swathLines.Count + 1);
            }
            while (_swathLabels.Count < totalLabels)
            {
                _swathLabels.Add("", MeasurementTextColor, MeasurementTextSize, _swathLabels.Count + 1);
            }
            return changed;
        }
        #endregion

        /// <summary>
        /// Deletes all four map layers but keeps the shape objects, so the next Update reuses them.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
        }

        /// <summary>
        /// Changes are ignored unless StateCounter moved since the last kicked update. Only the
        /// listed geometry and style properties kick the throttle and record the counter.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (UpdateThrottle == null)
            {
                UpdateThrottle = new DispatcherThrottle(100, Update, false);
            }

            base.OnLayerPropertyChanged(sender, args);
            if (Layer.StateCounter == _previousUpdateStateCounter)
            {
                return;
            }
            

            // Adjust SwathDistanceFormat if number of swathes would be too high for drawing otherwise.
            if (args.PropertyName == nameof(Layer.SwathWidth) && EditMode != OverlayEditMode.None && ((Layer.AreaWidthRight + Layer.AreaWidthLeft) / Layer.SwathWidth) > 1000)
            {
                Layer.SwathDistanceFormat = SwathDistanceFormat.None;
            }

            switch (args.PropertyName)
            {
                case nameof(Layer.PointAUtm):
                case nameof(Layer.PointBUtm):
                case nameof(Layer.LineColor):
                case nameof(Layer.Heading):
                case nameof(Layer.SwathWidth):
                case nameof(Layer.AreaLengthA):
                case nameof(Layer.AreaLengthB):
                case nameof(Layer.AreaWidthLeft):
                case nameof(Layer.LineThickness):
                case nameof(Layer.AreaWidthRight):
                case nameof(Layer.SwathDistanceFormat):
                case nameof(Layer.SwathDistanceDecimalPlaces):
                    UpdateThrottle.Kick();
                    _previousUpdateStateCounter = Layer.StateCounter;
                    break;
            }
        }

        /// <summary>
        /// Leaving Edit for None clears the layers and redraws without extent or visible nodes;
        /// entering Edit from None redraws with them; other transitions do nothing here.
        /// </summary>
        protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
        {
            if (previousEditMode == OverlayEditMode.Edit && currentEditMode == OverlayEditMode.None)
            {
                Clear();
                Update();
            }
            else if (previousEditMode == OverlayEditMode.None && currentEditMode == OverlayEditMode.Edit)
            {
                Update();
            }
        }

        public override Window CreateControlWindow()
        {
            // The control window is bound to this layer and owned by ParentWindow.
            return new WindowABLinesControls() { Layer = Layer, Owner = ParentWindow };
        }

        public override MappingCursorType CreateCursor => MappingCursorType.InspectAreaMagicWand;

        public override MappingCursorType EditCursor => MappingCursorType.Default;
    }
}
