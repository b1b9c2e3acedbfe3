/*
 * Draws and edits a circle overlay on a map control with two draggable nodes (centre and radius
 * point), the circle outline, a centre-to-radius arrow with a distance label, and an optional area
 * label. A circle is created in two clicks. The first left click sets the centre with radius zero,
 * mouse moves then set the radius and angle from the cursor, and a second left click leaves Create
 * mode and executes Commands.CreateCircle. A right click at that point clears the layers instead.
 * Dragging a node calls MoveVertex with index 0 for the centre and 1 otherwise. Update pushes the
 * model's values into the shapes and nodes and resends them to the map layers.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Mapper;
using Mapper.HelperCode;
using Shapes;

namespace ControlOverlays
{
	public class CircleOverlayEditor : OverlayEditor
	{
        #region ---------- Attributes --------------------------------------------------------------------------------

	    /// <summary>
	    /// Created on first access; its PointName, CENTER_NODE_NAME, is the key the drag handlers
	    /// compare against to pick vertex 0.
	    /// </summary>
	    private DraggablePoint _centerNode_;
        private DraggablePoint _centerNode
        {
	        get
	        {
		        if (_centerNode_ == null)
		        {
			        _centerNode_ = new DraggablePoint()
				        { DisplayName = false, PointName = CENTER_NODE_NAME, PointToolTip = "Click and drag", DraggablePointType = DraggablePointTypes.Cross, FillColor = NODE_COLOR, PixelWidth = 12, PixelHeight = 12};
		        }

		        return _centerNode_; 
	        }
        }

        /// <summary>
        /// Any dragged node whose name is not CENTER_NODE_NAME is treated as this radius node,
        /// vertex 1.
        /// </summary>
        private DraggablePoint _radiusNode_e;
        private DraggablePoint _radiusNode
        {
	        get
	        {
		        if (_radiusNode_e == null)
		        {
			        _radiusNode_e = new DraggablePoint()
				        { DisplayName = false, PointName = RADIUS_NODE_NAME, PointToolTip = "Click and drag", DraggablePointType = DraggablePointTypes.Square, FillColor = NODE_COLOR, PixelWidth = 14, PixelHeight = 14 };
		        }

		        return _radiusNode_e;
	        }
        }

        /// <summary>
        /// Starts at the origin with radius zero and is filled in by Update. RadiusIsUtm makes the
        /// radius read in the same map units as the model's Radius.
        /// </summary>
        private ShapeCircle _circleShape_;
        private ShapeCircle _circleShape
        {
	        get
	        {
		        if (_circleShape_ == null)
		        {
			        _circleShape_ = new ShapeCircle(new Point(0, 0), 0, TransparentBrush,
				        System.Windows.Media.Brushes.Blue, 2f) {RadiusIsUtm = true};
		        }

				return _circleShape_; 
	        }
        }

		/// <summary>
		/// The arrow runs from the centre node to the radius node, and Update resets both ends on
		/// every call.
		/// </summary>
		private ShapeArrow _measurementShape_;
        private ShapeArrow _measurementShape
        {
	        get
	        {
		        if (_measurementShape_ == null)
		        {
			        _measurementShape_ = new ShapeArrow(new Point(0, 0), new Point(0, 0), MeasurementColor,
				        MeasurementThickness, MeasurementDashStyle, true, showDistance: true) {ArrowHeadSize = 12};
		        }

				return _measurementShape_; 
	        }
        }

		/// <summary>
		/// Update places this distance label at the midpoint between the two nodes and rotates it
		/// to the circle's angle.
		/// </summary>
		private ShapeText _measurementText_;
		private ShapeText _measurementText
        {
	        get
	        {
		        if (_measurementText_ == null)
		        {
			        _measurementText_ = new ShapeText(new Point(0,0), "", MeasurementTextColor,
				        textSize: MeasurementTextSize) {Id = 3, Offset = 8};
		        }

				return _measurementText_; 
	        }
        }

        /// <summary>
        /// Update anchors this label at the centre and blanks its text when ShowArea is off.
        /// </summary>
        private ShapeText _areaText_;
        private ShapeText _areaText
        {
	        get
	        {
		        if (_areaText_ == null) { _areaText_ = new ShapeText(new Point(0,0), "", MeasurementTextColor, textSize: MeasurementTextSize) { Id = 4 }; }

				return _areaText_; 
	        }
        }


        #endregion


        #region ---------- Constructors ------------------------------------------------------------------------------

        public CircleOverlayEditor(MapControl mapper, ControlOverlays.Models.CircleOverlay layer) : base(mapper, layer) { }

        #endregion


        #region ---------- Implementation of Abstract Members --------------------------------------------------------

        public override MappingCursorType CreateCursor { get => MappingCursorType.InspectCircle; }
        public override MappingCursorType EditCursor   { get => MappingCursorType.Default; }

        /// <summary>
        /// The base handler runs first. The grabbed node's pre-drag position is then stored in
        /// DragUndoPoint: the centre for the centre node, the RadiusPoint for any other key.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
	        base.MapControl_DraggablePointMouseDown(sender, dragData);
			ControlOverlays.Models.CircleOverlay circle = Layer as ControlOverlays.Models.CircleOverlay;
	        if (dragData.Key == CENTER_NODE_NAME) { DragUndoPoint = circle.Center; }
	        else { DragUndoPoint = circle.RadiusPoint; }
        }

		/// <summary>
		/// Live drag updates MoveVertex with the last argument true, while the release handler
		/// repeats the call with false at the final position.
		/// </summary>
		protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
		{
			int vertexNumber = (dragData.Key == CENTER_NODE_NAME) ? 0 : 1;
			Point moveLocationWorld = dragData.Value;
			MoveVertex(vertexNumber, moveLocationWorld.X, moveLocationWorld.Y, true);
		}

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData) 
        { 
			base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
			int vertexNumber = (dragData.Key == CENTER_NODE_NAME) ? 0 : 1;
			Point moveLocationWorld = dragData.Value;
			MoveVertex(vertexNumber, moveLocationWorld.X, moveLocationWorld.Y, false);
		}

        /// <summary>
        /// Only the first creation click is taken from plain map clicks. While CreateState is 1
        /// this handler returns, so the finishing click reaches processMouseDown only through the
        /// shape mouse-down handler.
        /// </summary>
        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
			if (EditMode != OverlayEditMode.Create){ return; }

	        if (CreateState != 0) return;
	        Point geoLocation = e.location_Real;
	        processMouseDown(geoLocation);

        }

        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
	        if (EditMode != OverlayEditMode.Create){ return; }

	        // The shape event carries only WPF mouse arguments, so the position relative to
	        // MapControl is converted from pixels to real coordinates here.
	        Point geoLocation = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));
	        processMouseDown(geoLocation);
        }

        private void processMouseDown(Point geoLocation)
        {
	        var circle = Layer as ControlOverlays.Models.CircleOverlay;
			// The right button is read from the global mouse state at the time of the click, not
			// from the event arguments.
			bool isRightButtonDown = Mouse.RightButton == MouseButtonState.Pressed;
			switch (CreateState)
			{
				case 0:
					// create the center point.
					if (isRightButtonDown) break;

					circle.Center = geoLocation;
					circle.Radius = 0;
					// Update is needed here so the nodes and a zero-radius circle appear at once,
					// before any mouse move.
					Update();

					CreateState = 1;
					break;

				case 1:
					// create the radius, or cancel on right click.
					if (!isRightButtonDown)
					{
						// Create mode is left before the command runs. The command gets the circle
						// as its parameter and MapControl as its target.
						EditMode = OverlayEditMode.None;
						Commands.CreateCircle.Execute(circle, MapControl);
					}
					else { Clear(); }
					// Both the finish and the cancel branch return to state 0, so the next
					// creation starts from a new centre.
					CreateState = 0;
					break;
			}
        }

        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
		{
			if (EditMode != OverlayEditMode.Create) return;

			ControlOverlays.Models.CircleOverlay circle = Layer as ControlOverlays.Models.CircleOverlay;
			Point geoLocation = e.location_Real;
            
			switch (CreateState)
			{
				case 0:
					break;

				case 1:
					// Update radius.
					circle.Radius = (float)Utility.GetDistanceAngle(circle.Center, geoLocation, out double angle);
					circle.Angle = angle;
					Update();
					break;
			}
		}

        public override void Update()
		{
			ControlOverlays.Models.CircleOverlay circle = Layer as ControlOverlays.Models.CircleOverlay;

			// The nodes are set first because the arrow ends and the label midpoint below are read
			// back from their CenterUtm values.
			_centerNode.CenterUtm = circle.Center;
			_radiusNode.CenterUtm = circle.RadiusPoint;

			_circleShape.Center = circle.Center;
			_circleShape.Radius = circle.Radius;
			_circleShape.BoundaryBrush = new SolidColorBrush(circle.LineColor);
			_circleShape.BoundaryWidth = circle.LineThickness;

			_measurementShape.StartPoint = _centerNode.CenterUtm;
			_measurementShape.EndPoint = _radiusNode.CenterUtm;
			_measurementText.Text = Utility.FormatDistance(circle.Radius);
			// For example, a centre of (100,200) and a radius point of (140,230) give a label
			// location of (120,215).
			_measurementText.Location = new Point((_centerNode.CenterUtm.X + _radiusNode.CenterUtm.X) / 2, (_centerNode.CenterUtm.Y + _radiusNode.CenterUtm.Y) / 2);
			_measurementText.TextAngle = Utility.GetTextAngle(circle.Angle);
			// Adding 90 to the text angle makes the label's offset point perpendicular to the
			// arrow.
			_measurementText.OffsetAngle = _measurementText.TextAngle + 90f;

			_areaText.Location = circle.Center;
			_areaText.Text = circle.ShowArea ? Utility.FormatArea(circle.Area, 1) : "";
			// The sign flips with the radius node's side: a radius point above the centre in Y
			// gives -12, any other gives 12.
			_areaText.Offset = _radiusNode.CenterUtm.Y > _centerNode.CenterUtm.Y ? -12 : 12;

			MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint> { _centerNode, _radiusNode }, true, true, 1); ;
			MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, new List<IShape>{ _measurementShape, _measurementText, _areaText, _circleShape});

			// Outside Edit mode the nodes are hidden, so during creation only the shapes show.
			if (EditMode != OverlayEditMode.Edit){ MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden); }
			SetZIndex(ZIndex);

			// The thumbnail refresh is skipped for print editors and while a node is being
			// dragged.
			if (!_isPrintEditor && !IsDraggingNode) { circle.UpdateThumbview(); }
        }

        protected override void SetZIndex(int zIndex)
        {
	        MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
	        // The nodes sit one Z level above the shapes so they stay on top of the circle and
	        // arrow.
	        MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 1);
        }

        public override void Clear()
        {
	        MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
	        MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
        }

        /// <summary>
        /// Only these five properties trigger a redraw. Any other property change goes through the
        /// base handler alone.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
	        base.OnLayerPropertyChanged(sender, args);
	        string property = args.PropertyName;
			switch (property)
			{
				case nameof(ControlOverlays.Models.CircleOverlay.Center):
				case nameof(ControlOverlays.Models.CircleOverlay.Radius):
				case nameof(ControlOverlays.Models.CircleOverlay.LineColor):
				case nameof(ControlOverlays.Models.CircleOverlay.LineThickness):
				case nameof(ControlOverlays.Models.CircleOverlay.ShowArea): Update(); break;
			}
        }

        #endregion


        #region ---------- Implementation ----------------------------------------------------------------------------

        /// <summary>
        /// The controls window binds straight to the overlay model and is owned by ParentWindow.
        /// </summary>
        public override Window CreateControlWindow() { return new WindowCircleControls { DataContext = Layer, Owner = ParentWindow }; }
        #endregion
    }
}
