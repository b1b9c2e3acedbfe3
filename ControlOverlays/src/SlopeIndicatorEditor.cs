/*
 * Draws and edits a slope indicator overlay from a SlopeIndicator layer. Shapes and drag nodes are
 * created lazily, repositioned from the layer's points in Update, and pushed to two mapper layers,
 * one for shapes and one for nodes. In create mode a left click sets the base point and runs the
 * create command, and a right click clears. Dragging a node calls MoveVertex on each drag step and
 * again on mouse up. Layer property changes redraw only when the layer's StateCounter differs from
 * the last processed value. A thumbview editor shares this code, taking edit mode from its parent
 * and scaling shapes by 0.7.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Mapper;
using Mapper.HelperCode;
using Shapes;
using System.Linq;
using ControlOverlays.Models;
using ControlLayerManagement.Models;

namespace ControlOverlays
{
	/// <summary>
	/// The constructor with a parent editor links a thumbview editor to that parent; Update reads
	/// the parent's EditMode in that case.
	/// </summary>
	public class SlopeIndicatorEditor : OverlayEditor
	{
		// The previous state counter variable shows the last update that has already been processed. It is used to avoid repetitive updates.
		private int _previousUpdateStateCounter;

		public SlopeIndicatorEditor(MapControl mapper, SlopeIndicator layer)
			: base(mapper, layer)
		{
		}

		public SlopeIndicatorEditor(MapControl mapper, SlopeIndicator layer, SlopeIndicatorEditor parentEditor)
			: base(mapper, layer, parentEditor)
		{
		}

		#region Variables

		/// <summary>
		/// Node names returned by NodeList.Add; drag handlers compare the event key against them to
		/// pick which layer point to keep for undo.
		/// </summary>
		private string _baseNode;
		private string _sizeNode;
		private string _headingNode;
		private string _indicatorNode;

		/// <summary>
		/// Created on first use with four nodes in a fixed order: base, size, heading, indicator.
		/// Update addresses them as indexes 0 to 3 and passes only the first three unless the
		/// indicator is separated, so the Add order must stay. The drag handlers read _nodes_
		/// directly, which is set once this getter has run.
		/// </summary>
		private NodeList _nodes_;
		private NodeList _nodes
		{
			get
			{
				if (_nodes_ == null)
				{
					_nodes_ = new NodeList(Layer.MapperId);
					_baseNode = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 12);
					_sizeNode = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 12);
					_headingNode = _nodes_.Add(DraggablePointTypes.Triangle, NODE_COLOR, 14);
					_indicatorNode = _nodes_.Add(DraggablePointTypes.Circle, System.Windows.Media.Colors.White, 12);
				}

				return _nodes_;
			}
		}

		/// <summary>
		/// Update writes all five points on every call, the last equal to the first so the square
		/// is closed.
		/// </summary>
		Shapes.ShapePolyLine _areaPolyline_;
		Shapes.ShapePolyLine _areaPolyline
		{
			get
			{
				if (_areaPolyline_ == null)
				{
					_areaPolyline_ = new Shapes.ShapePolyLine(
						new Point[5], // PolyLine has 5 points to include all corners of a rectangle
						System.Windows.Media.Colors.LightBlue, 1, System.Windows.Media.DashStyles.Dot, System.Windows.Media.PenLineCap.Square);
				}

				return _areaPolyline_;
			}
		}

		/// <summary>
		/// The three arrows start at the origin and get real end points in Update; the last
		/// argument is the ShapeIds value identifying each shape.
		/// </summary>
		Shapes.ShapeArrow _mainLine_;
		Shapes.ShapeArrow _mainLine
		{
			get
			{
				if (_mainLine_ == null)
				{
					_mainLine_ = new ShapeArrow(new Point(0, 0), new Point(0, 0), System.Windows.Media.Colors.Blue, 2, System.Windows.Media.DashStyles.Solid, false, true, null, (int)ShapeIds.MainLine);
				}

				return _mainLine_;
			}
		}

		Shapes.ShapeArrow _sideLine_;
		Shapes.ShapeArrow _sideLine
		{
			get
			{
				if (_sideLine_ == null)
				{
					_sideLine_ = new ShapeArrow(new Point(0, 0), new Point(0, 0), System.Windows.Media.Colors.Blue, 2, System.Windows.Media.DashStyles.Solid, false, true, null, (int)ShapeIds.SideLine);
				}

				return _sideLine_;
			}
		}

		Shapes.ShapeArrow _slopeLine_;
		Shapes.ShapeArrow _slopeLine
		{
			get
			{
				if (_slopeLine_ == null)
				{
					_slopeLine_ = new ShapeArrow(new Point(0, 0), new Point(0, 0), System.Windows.Media.Colors.DarkRed, 2, System.Windows.Media.DashStyles.Solid, false, true, null, (int)ShapeIds.SlopeLine);
				}

				return _slopeLine_;
			}
		}

		/// <summary>
		/// "%" is only a starting text; Update replaces it or sets it empty to hide the label.
		/// </summary>
		Shapes.ShapeText _mainLineText_;
		Shapes.ShapeText _mainLineText
		{
			get
			{
				if (_mainLineText_ == null)
				{
					_mainLineText_ = new ShapeText(new Point(0, 0), "%", System.Windows.Media.Colors.Black, null, 12) { Offset = 12, Id = (int)ShapeIds.MainLineText };
				}

				return _mainLineText_;
			}
		}

		Shapes.ShapeText _sideLineText_;
		Shapes.ShapeText _sideLineText
		{
			get
			{
				if (_sideLineText_ == null)
				{
					_sideLineText_ = new ShapeText(new Point(0, 0), "%", System.Windows.Media.Colors.Black, null, 12) { Offset = 12, Id = (int)ShapeIds.SideLineText };
				}

				return _sideLineText_;
			}
		}

		Shapes.ShapeText _slopeLineText_;
		Shapes.ShapeText _slopeLineText
		{
			get
			{
				if (_slopeLineText_ == null)
				{
					_slopeLineText_ = new ShapeText(new Point(0, 0), "%", System.Windows.Media.Colors.Black, null, 12) { Offset = 12, Id = (int)ShapeIds.MaxSlopeLineText };
				}

				return _slopeLineText_;
			}
		}

		/// <summary>
		/// Arc between the main line and the slope line, built with zero radius and angles until
		/// Update sets them.
		/// </summary>
		Shapes.ShapeCircleArc _angleShape_;
		Shapes.ShapeCircleArc _angleShape
		{
			get
			{
				if (_angleShape_ == null)
				{
					_angleShape_ = new Shapes.ShapeCircleArc(new System.Windows.Point(0, 0), 0, 0, 0, new SolidColorBrush(MeasurementColor), MeasurementThickness) { Id = (int)ShapeIds.AngleShape };
				}

				return _angleShape_;
			}
		}


		Shapes.ShapeText _angleText_;
		Shapes.ShapeText _angleText
		{
			get
			{
				if (_angleText_ == null)
				{
					_angleText_ = new ShapeText(new Point(0, 0), "", System.Windows.Media.Colors.Black, null, 10) { Id = (int)ShapeIds.AngleText };
				}

				return _angleText_;
			}
		}


		#endregion Variables


		#region Mouse Events

		public override Mapper.HelperCode.MappingCursorType CreateCursor
		{
			get
			{
				return Mapper.HelperCode.MappingCursorType.SlopeCross;
			}
		}

		public override Mapper.HelperCode.MappingCursorType EditCursor
		{
			get
			{ 
				return Mapper.HelperCode.MappingCursorType.Default;
			}
		}

		/// <summary>
		/// Stores the layer point of the pressed node as DragUndoPoint before the drag; the
		/// indicator node matches no branch, so nothing is stored here for it.
		/// </summary>
		protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, System.Windows.Point> dragData)
		{
			base.MapControl_DraggablePointMouseDown(sender, dragData);
			var layer = Layer as SlopeIndicator;
			if (dragData.Key == _baseNode)
			{
				DragUndoPoint = layer.BasePointUtm;
			}
			else if (dragData.Key == _sizeNode)
			{
				DragUndoPoint = layer.SizePoint;
			}
			else if (dragData.Key == _headingNode)
			{
				DragUndoPoint = layer.HeadingPoint;
			}
		}

		/// <summary>
		/// Maps the node name back to its index and moves that vertex with true; the mouse-up
		/// handler passes false for the final position.
		/// </summary>
		protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, System.Windows.Point> dragData)
		{
			var index = _nodes_.GetIndexByName(dragData.Key);
			var val = dragData.Value;
			MoveVertex(index, val.X, val.Y, true);
		}

		protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, System.Windows.Point> dragData)
		{
			base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
			var index = _nodes_.GetIndexByName(dragData.Key);
			var val = dragData.Value;
			MoveVertex(index, val.X, val.Y, false);
		}

		/// <summary>
		/// Reacts only in create mode with CreateState 0, using the real-world location carried by
		/// the event.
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

		/// <summary>
		/// A click landing on a shape still places the indicator: the pixel position is converted
		/// to real coordinates. This path does not check CreateState.
		/// </summary>
		protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
		{
			if (EditMode != OverlayEditMode.Create)
			{
				return;
			}

			var geoLocation = MapControl.CoordinateConverter.PixelToReal_Point(e.MouseButtonEventArgs.GetPosition(MapControl));
			processMouseDown(geoLocation);
		}

		/// <summary>
		/// Right button cancels by deleting both mapper layers. Any other button sets the base
		/// point and leaves create mode before the create command runs. CreateState returns to 0
		/// either way.
		/// </summary>
		private void processMouseDown(Point geoLocation)
		{
			var layer = Layer as SlopeIndicator;
			if (Mouse.RightButton == MouseButtonState.Pressed)
			{
				Clear();
			}
			else
			{
				layer.BasePointUtm = geoLocation;
				EditMode = OverlayEditMode.None;
				Commands.CreateSlopeIndicator.Execute(layer, MapControl);
			}
			CreateState = 0;
		}

		protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
		{
		}


		#endregion Mouse Events

		#region Update, Draw

		/// <summary>
		/// The parameterless override always recalculates the slope, while property and mode
		/// handlers call Update(false) to redraw without it.
		/// </summary>
		public override void Update()
		{
			Update(true);
		}

		public void Update(bool recalculateSlope = false)
		{
			var layer = Layer as SlopeIndicator;

			if (recalculateSlope)
			{
				layer.CalculateSlope();
			}

			// Parent and Thumbview editors are different sizes so each has scale factor to re-scale shapes
			var scale = IsThumbviewEditor ? 0.7 : 1;

			// The baseLocation is the primary location, i.e. where the indictor is placed originally
			var baseLocation = layer.BasePointUtm;
			// dx and dy shift layer end points from the base location to a separated indicator and
			// stay 0 otherwise. Base (100,200) with indicator (130,190) gives dx 30, dy -10, so a
			// main line end of (150,200) is drawn at (180,190).
			double dx = 0, dy = 0;
			var indicatorBase = layer.BasePointUtm; // If the indicator is separated from the base location load it here

			if (layer.SeparatedIndicator)
			{
				dx = layer.IndicatorBasePoint.X - baseLocation.X;
				dy = layer.IndicatorBasePoint.Y - baseLocation.Y;
				indicatorBase = layer.IndicatorBasePoint;
			}

			var x = baseLocation.X;
			var y = baseLocation.Y;
			var halfAreaWidthHeight = layer.AreaWidthHeight / 2;

			var indicatorLocation = indicatorBase;

			// this is in the opposite orientation compared to what's displayed, that is why we need to adjust the angle
			double centerMainLineAngle;
			double centerSlopeLineAngle;
			// The two out angles become the arc's start and stop. The returned value is the
			// direction in which the angle label is offset.
			var angleOfTurn = Utility.GetArcAngles(layer.HeadingPoint, baseLocation, layer.SlopeLineEndPoint, out centerMainLineAngle, out centerSlopeLineAngle);

			_angleShape.Center = indicatorLocation;
			_angleShape.Radius = 28 * scale;

			_angleShape.StartAngle = centerMainLineAngle;
			_angleShape.StopAngle = centerSlopeLineAngle;

			_angleText.Location = indicatorLocation;
			// The label shows the smaller angle between the lines: a difference over 180 becomes
			// 360 minus it and the label direction turns by 180. Angles 30 and 300 give 270, shown
			// as 90.
			var textAngle = Math.Abs(centerMainLineAngle - centerSlopeLineAngle);
			if (textAngle > 180)
			{
				textAngle = 360 - textAngle;
				angleOfTurn = angleOfTurn + 180;
			}
			_angleText.Text = Utility.FormatAngleDeg(textAngle);
			_angleText.Offset = 18 * scale;
			_angleText.OffsetAngle = angleOfTurn;
			_angleText.TextAngle = 0;

			// hideLinesNotEditing is true, letting main and side lines show, unless the layer
			// hides them outside editing and neither this editor nor its parent is editing.
			var isEditing = (IsThumbviewEditor ? ParentEditor.EditMode : EditMode) != OverlayEditMode.None;
			var hideLinesNotEditing = !layer.HideMainSideLinesWhenNotEditing || isEditing;

			// The arc and its label show only when the angle is enabled, the layer is over the
			// surface, the main line is shown and lines are not hidden. Otherwise the arc gets
			// zero boundary width and the text is emptied.
			if (layer.ShowAngle && layer.IsOverSurface && layer.ShowMainLine && hideLinesNotEditing)
			{
				_angleShape.BoundaryWidth = MeasurementThickness;
				_angleText.Text = Utility.FormatAngleDeg(textAngle);
			}
			else
			{
				_angleShape.BoundaryWidth = 0; // setting thickness to 0 will make the shape invisible
				_angleText.Text = "";
			}

			// Square of side AreaWidthHeight centred on the base point, not on a separated
			// indicator. Base (100,200) with size 20 gives corners (90,190) to (110,210). It is
			// drawn with width 1 only in Edit mode with ShowAreaRectangle set.
			_areaPolyline.Points[0] = new Point(x - halfAreaWidthHeight, y - halfAreaWidthHeight);
			_areaPolyline.Points[1] = new Point(x - halfAreaWidthHeight, y + halfAreaWidthHeight);
			_areaPolyline.Points[2] = new Point(x + halfAreaWidthHeight, y + halfAreaWidthHeight);
			_areaPolyline.Points[3] = new Point(x + halfAreaWidthHeight, y - halfAreaWidthHeight);
			_areaPolyline.Points[4] = new Point(x - halfAreaWidthHeight, y - halfAreaWidthHeight);
			_areaPolyline.LineWidth = EditMode == OverlayEditMode.Edit && layer.ShowAreaRectangle ? 1 : 0;

			// arrows
			_mainLine.StartPoint = indicatorLocation;
			// All three arrows start at the indicator location and end at the layer's points
			// shifted by dx, dy. Off the surface the main and side lines turn gray and the slope
			// line gets width 0.
			_mainLine.EndPoint = Translate(layer.MainLineEndPoint,  dx, dy );
			_mainLine.LineColor = layer.IsOverSurface ? layer.LineColor : System.Windows.Media.Colors.Gray;
			_mainLine.LineWidth = layer.ShowMainLine && hideLinesNotEditing ? layer.LineThickness : 0;

			_sideLine.StartPoint = indicatorLocation;
			_sideLine.EndPoint = Translate(layer.SideLineEndPoint, dx, dy);
			_sideLine.LineColor = layer.IsOverSurface ? layer.LineColor : System.Windows.Media.Colors.Gray;
			_sideLine.LineWidth = layer.ShowSideLine && hideLinesNotEditing ? layer.LineThickness : 0;

			_slopeLine.StartPoint = indicatorLocation;
			_slopeLine.EndPoint = Translate(layer.SlopeLineEndPoint, dx, dy);
			_slopeLine.LineColor = layer.SlopeLineColor;
			_slopeLine.LineWidth = layer.IsOverSurface ? layer.SlopeLineThickness : 0;


			// text
			_mainLineText.Location = Translate(layer.MainLineEndPoint, dx, dy);
			// Each label sits at its arrow's end, turned by an angle derived from the arrow
			// direction and offset at that angle plus 90.
			var ts = CommonLib.HelperCode.AngleCalcs.GetVectorDirectionsInDegree(_mainLine.StartPoint, _mainLine.EndPoint);
			_mainLineText.TextAngle = Utility.GetTextAngle(ts);
			_mainLineText.OffsetAngle = (_mainLineText.TextAngle + 90);
			if (layer.IsOverSurface && layer.ShowMainLine && hideLinesNotEditing)
			{
				// The slope is negated before formatting, with the heading in brackets.
				_mainLineText.Text = string.Format("{0} [{1}]", Utility.FormatPercentage(-layer.MainLineSlope, 3), Utility.FormatAngleDeg(layer.Heading));
			}
			else
			{
				_mainLineText.Text = "";
			}


			_sideLineText.Location = Translate(layer.SideLineEndPoint, dx, dy);
			ts = CommonLib.HelperCode.AngleCalcs.GetVectorDirectionsInDegree(_sideLine.StartPoint, _sideLine.EndPoint);
			_sideLineText.TextAngle = Utility.GetTextAngle(ts);
			_sideLineText.OffsetAngle = (_sideLineText.TextAngle + 90);
			if (layer.IsOverSurface && layer.ShowSideLine && hideLinesNotEditing)
			{
				_sideLineText.Text = string.Format("{0} [{1}]", Utility.FormatPercentage(-layer.SideLineSlope, 3), Utility.FormatAngleDeg(layer.SideLineHeading));
			}
			else
			{
				_sideLineText.Text = "";
			}


			_slopeLineText.Location = Translate(layer.SlopeLineEndPoint, dx, dy);
			ts = CommonLib.HelperCode.AngleCalcs.GetVectorDirectionsInDegree(_slopeLine.StartPoint, _slopeLine.EndPoint);
			_slopeLineText.TextAngle = Utility.GetTextAngle(ts);
			_slopeLineText.OffsetAngle = (_slopeLineText.TextAngle + 90);

			// fill in hidden line slope values
			string slopeText = "";
			// The slope label adds the heading in brackets only when main and side lines are
			// hidden; otherwise it shows the percentage alone. Off the surface it is empty.
			if (layer.IsOverSurface)
			{
				var slopeTextValue = Utility.FormatPercentage(-layer.Slope, 3);
				slopeText = hideLinesNotEditing ? slopeTextValue : string.Format("{0} [{1}]", slopeTextValue, Utility.FormatAngleDeg(layer.SlopeLineHeading));
			}
			_slopeLineText.Text = slopeText;

			// This method Update() updates dragable nodes and shapes
			// Dragable Nodes

			// Defines a location where the dragable node exists.
			_nodes[0].CenterUtm = layer.BasePointUtm;
			_nodes[1].CenterUtm = layer.SizePoint;
			// Only the heading node is shifted by dx, dy; the others use layer points as they are.
			_nodes[2].CenterUtm = Translate(layer.HeadingPoint, dx, dy); // Vector X Component
			_nodes[3].CenterUtm = layer.IndicatorBasePoint;

			// The indicator node, index 3, is passed only when the indicator is separated.
			var nodeCount = (layer.SeparatedIndicator) ? 4 : 3;
			MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes,
				new List<DraggablePoint>(_nodes.GetList(nodeCount)), true, true, 1);
			// Shapes
			// defining shapes

			var setInteractiveShapes = false;
			// Add shapes to a list
			var drawShapes = new List<IShape>
			{
				_angleShape,_angleText
			};

			// The area rectangle is left out of the thumbview.
			if (!IsThumbviewEditor) drawShapes.Add(_areaPolyline);

			drawShapes.Add(_mainLine);
			drawShapes.Add(_sideLine);

			// With HideMaxSlopeLine set, the slope arrow and its label are left out of the list;
			// the property handler for that flag deletes both layers before this redraw.
			if (layer.HideMaxSlopeLine)
			{
				if (drawShapes.Contains(_slopeLine))
				{
					drawShapes.Remove(_slopeLine);
					setInteractiveShapes = true;
				}
			}
			else
			{
				drawShapes.Add(_slopeLine);
			}

			drawShapes.Add(_mainLineText);
			drawShapes.Add(_sideLineText);

			if (layer.HideMaxSlopeLine)
			{
				if (drawShapes.Contains(_slopeLineText))
				{
					drawShapes.Remove(_slopeLineText);
					setInteractiveShapes = true;
				}
			}
			else
			{
				drawShapes.Add(_slopeLineText);
			}

			if (setInteractiveShapes)
			{
				MapControl.SetInteractiveShapes(MapperLayerNameShapes, drawShapes);
			}
			else
			{
				// use the parameter list
				MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, drawShapes);
			}

			// Set visibility of Dragable Nodes to false.
			if (EditMode != OverlayEditMode.Edit)
			{
				MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, Visibility.Hidden);
			}

			SetZIndex(ZIndex);

			// The thumbview is refreshed except for a print editor or while a node is being
			// dragged.
			if (!_isPrintEditor && !IsDraggingNode)
			{
				layer.UpdateThumbview();
			}
		}

		protected override void SetZIndex(int zIndex)
		{
			MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
			MapControl.SetLayerZIndex(MapperLayerNameNodes, zIndex + 1); // so the nodes can be editted
		}

		/// <summary>
		/// Shifts a point by dx, dy to move layer points onto a separated indicator.
		/// </summary>
		public static Point Translate(Point point, double dx, double dy)
		{
			return new Point(point.X + dx, point.Y + dy);
		}

		/// <summary>
		/// Deletes both the node layer and the shape layer from the map.
		/// </summary>
		public override void Clear()
		{
			MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
			MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
		}

		#endregion Update, Draw

		#region Properties Changed

		/// <summary>
		/// The listed properties redraw without recalculating the slope and record StateCounter so
		/// the same state is not drawn twice. HideMaxSlopeLine deletes both layers first.
		/// SeparatedIndicator deletes only the node layer before redrawing, since Update passes a
		/// node count that depends on it. Other property names change nothing, the counter
		/// included.
		/// </summary>
		protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			// Make sure that the base code runs.
			base.OnLayerPropertyChanged(sender, args);
			var layer = Layer as SlopeIndicator;

			// The state counter shows whether this update is already done.
			if (layer.StateCounter == _previousUpdateStateCounter)
			{
				// Keep all properties unchanged.
				return;
			}

			switch (args.PropertyName)
			{
				// This Vector layer is reacting but if we want it to react differently, we can change it here.
				case nameof(SlopeIndicator.BasePointUtm):
				case nameof(SlopeIndicator.Heading):
				case nameof(SlopeIndicator.AreaSize):
				case "Geometry":
				case nameof(SlopeIndicator.LineColor):
				case nameof(SlopeIndicator.LineThickness):
				case nameof(SlopeIndicator.SlopeLineColor):
				case nameof(SlopeIndicator.SlopeLineThickness):
				case nameof(SlopeIndicator.IndicatorBasePoint):
				case nameof(SlopeIndicator.ShowLineLengthsRelativeToMain):
				case nameof(SlopeIndicator.ReferenceLineLength):
					Update(false);
					_previousUpdateStateCounter = layer.StateCounter;
					break;

				case nameof(SlopeIndicator.HideMaxSlopeLine):
					Clear();
					Update(false);
					_previousUpdateStateCounter = layer.StateCounter;
					break;

				case nameof(SlopeIndicator.SeparatedIndicator):
					MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
					Update(false);
					_previousUpdateStateCounter = layer.StateCounter;
					break;
			}
		}

		/// <summary>
		/// Leaving Edit for None deletes both layers and redraws, and Update then hides the nodes
		/// because the mode is not Edit. Entering Edit from None only redraws; other transitions do
		/// nothing.
		/// </summary>
		protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
		{
			if (previousEditMode == OverlayEditMode.Edit && currentEditMode == OverlayEditMode.None)
			{
				// basically clear the edit mode and set it to no Edit node visible
				Clear();
				Update(false);
				return;
			}
			if (previousEditMode == OverlayEditMode.None && currentEditMode == OverlayEditMode.Edit)
			{
				Update(false);
			}
		}
		#endregion Properties Changed

		#region Control Window

		/// <summary>
		/// Returns the control window bound to the layer and owned by ParentWindow, without showing
		/// it.
		/// </summary>
		public override Window CreateControlWindow()
		{
			var window = new WindowSlopeIndicatorControls
			{
				DataContext = Layer,
				Owner = ParentWindow
			};

			return window;
		}
		#endregion Control Window
	}
}
