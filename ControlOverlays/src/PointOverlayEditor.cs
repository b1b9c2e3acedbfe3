/*
 * Shows a point overlay of labelled points and lets the user add, move, select and delete them.
 * Each PointLabel in the layer gets one draggable node, one label text and one symbol shape at the
 * same index, and updateShapesCount keeps the three lists at the item count. A left click in
 * create mode adds a point carrying its probed elevation. Node drags pass locations to MoveVertex,
 * and right-clicking a node deletes its point through a command. Changes to Items, SelectedItem,
 * or the selected item's display properties call Update to redraw.
 */
using ControlOverlays.Models;
using ControlLayerManagement.Models;
using Mapper.HelperCode;

using System.Windows;
using System.Windows.Media;
using System.Windows.Input;

using System.Collections.Generic;
using System;
using Shapes;
using CommonLib.HelperCode;

namespace ControlOverlays
{
    /// <summary>
    /// Display and interaction logic for a single point overlay layer.
    /// </summary>
    public class PointOverlayEditor : OverlayEditor
    {
        /// <summary>
        /// Typed view of the base ControlWindow; null whenever ControlWindow is not a
        /// WindowPointLabelControls.
        /// </summary>
        public WindowPointLabelControls _ControlWindow
        {
            get { return this.ControlWindow as WindowPointLabelControls; }
            set { this.ControlWindow = value; }
        }


        private PointOverlay _layer
        {
            get
            {
                return Layer as PointOverlay;
            }
        }


        public PointOverlayEditor(Mapper.MapControl mapper, PointOverlay layer)
            : base(mapper, layer)
        {
        }


        private NodeList _locationNodes_; // per initialization at run-time, use _locationNodes property
        private NodeList _locationNodes
        {
            get
            {
                if (_locationNodes_ == null)
                {
                    _locationNodes_ = new NodeList(this.Layer.MapperId);
                }
                return _locationNodes_;
            }
        }


        private ShapeList _symbolShapes_;
        private ShapeList _symbolShapes
        {
            get
            {
                if (_symbolShapes_ == null)
                {
                    _symbolShapes_ = new ShapeList();
                }
                return _symbolShapes_;
            }
        }


        private TextList _labelTexts_;
        private TextList _labelTexts // per initialization at run-time, use property
        {
            get
            {
                if (_labelTexts_ == null)
                {
                    _labelTexts_ = new TextList();
                }
                return _labelTexts_;
            }
        }


        public override Mapper.HelperCode.MappingCursorType CreateCursor { get { return MappingCursorType.PickPoint; } }
        public override Mapper.HelperCode.MappingCursorType EditCursor { get { return MappingCursorType.Default; } }


        /// <summary>
        /// Set when a right-click deleted a point, so the release that follows that click is
        /// swallowed once.
        /// </summary>
        private bool _ignoreNodeMouseUp;
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            _ignoreNodeMouseUp = false;

            // node key: contains layer ID and node ID
            string nodeKey = dragData.Key;
            int idx = _locationNodes.GetIndexByName(nodeKey);

            // Right-click deletes the point through DeletePoint, which receives the layer and the
            // node index; the last remaining point is kept and only a beep sounds, and the base
            // handler is not called on this path.
            if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                // delete vertex
                if (_layer.Items.Count > 1)
                {
                    _ignoreNodeMouseUp = true; // suppresses the subsequent MouseDown event with right button

                    var dat = Tuple.Create(_layer, idx);
                    Commands.DeletePoint.Execute(dat, this.MapControl);
                    return;
                }

                // too few items in list: short beep as warning
                Beeper.Beep(800, 200);
                return;
            }

            // Left press: the point's current location becomes DragUndoPoint and the point becomes
            // the layer's selected item.
            base.MapControl_DraggablePointMouseDown(sender, dragData);

            // Prevent crashes: locationNodes is null, or idx out of bonds for _layer.Items
            try
            {
                var pl = _layer.Items[idx];
                DragUndoPoint = pl.Location;
                _layer.SelectedItem = pl;
            }
            catch (ArgumentOutOfRangeException e)
            {
                // An index outside Items is reported with both list counts instead of failing; a
                // null list shows as NULL.
                var isReport = true;
                var explanations = new[] { "_locationNodes count", _locationNodes_?.Count.ToString() ?? "NULL", "Layer items count", _layer?.Items?.Count.ToString() ?? "NULL" };
                CommonLib.Telemetry.TrackException(e, isReport, explanations);
            }

        }
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointDraggedEvent(sender, dragData);

            var location = dragData.Value;

            // node key: contains layer ID and node ID
            string nodeKey = dragData.Key;
            var idx = _locationNodes.GetIndexByName(nodeKey);

            // true marks a live move while the node is dragged.
            MoveVertex(idx, location.X, location.Y, true);
        }
        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            // Consumes the flag set by a right-click delete and skips base handling for that
            // release.
            if (_ignoreNodeMouseUp)
            {
                _ignoreNodeMouseUp = false;
                return;
            }
                
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);

            // A press and release without movement only selects the point and moves nothing.
            if (!WasNodeDragged)
            {
                return;
            }

            var location = dragData.Value;

            // node key: contains layer ID and node ID
            string nodeKey = dragData.Key;
            var idx = _locationNodes.GetIndexByName(nodeKey); 

            // false marks the finished move.
            MoveVertex(idx, location.X, location.Y, false);
        }


        protected override void MapControl_MouseDownEvent(object sender, Mapper.MapControl.OnMouseUpOrDownEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
                return; // event not for this editor

            if (CreateState != 0)
                return; // first vertex already available

            var geoLocation = e.location_Real;

            processMouseDown(geoLocation);
        }
        protected override void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create) return; 

            var mousePos = e.MouseButtonEventArgs.GetPosition(this.MapControl);
            // Here the location is computed from the pointer position relative to the map control,
            // converted from pixels to real coordinates.
            var geoLocation = this.MapControl.CoordinateConverter.PixelToReal_Point(mousePos);

            processMouseDown(geoLocation);
        }
        private void processMouseDown(Point geoLocation)
        {
            // Create mode assumes the first create node is already available

            // SIMPLE LOGIC FOLLOWS:
            //     if RMB down: abort creation
            //     else create a new vertex
            var RMB_IsDown = (Mouse.RightButton == MouseButtonState.Pressed);
            // Right button cancels creation by removing the editor's layers.
            if (RMB_IsDown)
            {
                Clear();
                return;
            }

            // Each click adds a single point, so create mode ends here.
            EditMode = OverlayEditMode.None;

            // update model by probing DEC value
            var elev = _layer.GetElevation(geoLocation);
            // No elevation at the click stores 0; every new point starts with the text Label.
            _layer.AddItem(geoLocation, elev == null ? 0 : (double)elev, "Label");

            // add undo/redo item
            Commands.CreatePoint.Execute(_layer, MapControl);
            return;
        }


        protected override void MapControl_MouseMoveEvent(object sender, Mapper.MapControl.OnMouseMoveEventArgs e)
        {
        }


        /// <summary>
        /// Recreate shapes after changes to underlying model.
        /// </summary>
        public override void Update()
        {
            // Lists are resized first so every index used below exists.
            updateShapesCount();

            for (int i = 0; i < _layer.Items.Count; i++)
            {
                // pull info from model
                var pointLabel = _layer.Items[i];

                // node on map
                var node = _locationNodes[i];
                node.CenterUtm = pointLabel.Location;
                // Only the selected point's node uses the active colour.
                node.FillColor = (pointLabel == _layer.SelectedItem) ? NODE_COLOR : NODE_COLOR_INACTIVE;
                

                // text label on map
                var labelText = _labelTexts[i];
                labelText.Text = pointLabel.Label;
                labelText.Location = pointLabel.Location;
                labelText.TextAngle = pointLabel.TextRotation;
                labelText.OffsetAngle = 90;
                labelText.Size = PointsToUnits(pointLabel.TextSize);
                // Places the label beyond the symbol: half the text size plus half the symbol size
                // plus 4, e.g. labelText.Size 10 and SymbolSize 8 give 5 + 4 + 4 = 13.
                labelText.Offset = labelText.Size / 2 + pointLabel.SymbolSize/2 + 4;

                // dot on map
                var point = _symbolShapes[i] as ShapePoint;
                point.Center = pointLabel.Location;
                point.FillColor = pointLabel.SymbolColor;
                point.PointType = pointLabel.Symbol;
                point.Size = PointsToUnits(pointLabel.SymbolSize);
                // Symbols of size 3 or less get no outline.
                point.LineThickness = pointLabel.SymbolSize<=3? 0: 0.5;
            }

            // update mapper's map
            MapControl.UpdateDraggablePointsLayer(this.MapperLayerNameNodes, new List<DraggablePoint>(_locationNodes.GetList()), true, true, 1);
            MapControl.UpdateInteractiveShapes(this.MapperLayerNameShapes, new List<IShape>(_labelTexts.GetList()));
            MapControl.UpdateInteractiveShapes(this.MapperLayerNameShapes2, new List<IShape>(_symbolShapes.GetList()));

            if (EditMode != OverlayEditMode.Edit)
                MapControl.SetDraggablePointsVisibility(this.MapperLayerNameNodes, System.Windows.Visibility.Hidden); //hide, don't collapse: "double-click" event must not become MouseUp
            
            SetZIndex(this.ZIndex);


            // update thumbview
            if (!this._isPrintEditor && !IsDraggingNode)
                _layer.UpdateThumbview();
        }


        protected override void SetZIndex(int zIndex)
        {
            // Labels at the bottom, symbols above them, nodes on top.
            MapControl.SetLayerZIndex(this.MapperLayerNameShapes, zIndex);
            MapControl.SetLayerZIndex(this.MapperLayerNameShapes2, zIndex + 1);
            MapControl.SetLayerZIndex(this.MapperLayerNameNodes, zIndex + 2);
        }

        
        private void updateShapesCount()
        {
            var count = _layer.Items.Count;

            // The three lists are resized only here and always together, so one count check covers
            // all; shrinking also clears the map layers so Update republishes only the remaining
            // shapes.
            if (_locationNodes.Count > count)
            {
                _locationNodes.Remove(_locationNodes.Count - count);

                _labelTexts.Remove(_labelTexts.Count - count);
                _symbolShapes.Remove(_symbolShapes.Count - count);
                Clear();
                return;
            }

            while (_locationNodes.Count < count)
            {
                // New entries get placeholder content; Update fills text, location and style right
                // after.
                _locationNodes.Add(DraggablePointTypes.Circle, NODE_COLOR, 12, "Click and drag (right-click to delete)");

                _labelTexts.Add("", Colors.Black, 12, _labelTexts.Count+1);

                _symbolShapes.AddPoint(_symbolShapes.Count + 1);
            }
        }


        /// <summary>
        /// Clear map of all shapes
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
        }


        protected override void OnLayerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);


            switch (args.PropertyName)
            {
                case nameof(PointOverlay.Items):
                    Update();
                    return; // count of shapes and nodes has changed, thus must be fully redrawn

                case nameof(PointOverlay.SelectedItem):
                    // Hands the new selection to an open controls window and subscribes to the
                    // item's changes, so edits to it redraw the map.
                    if (_ControlWindow != null)
                    {
                        _ControlWindow.PointLabel = _layer.SelectedItem; // NOTE: not needed to call Update()   
                    }
                    if (_layer.SelectedItem != null)
                    {
                        // listen to changes in data
                        _layer.SelectedItem.PropertyChanged += selectedItem_PropertyChanged;
                    }
                    Update();
                    break;
            }
        }
        private void selectedItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is PointLabel pointLabel)
            {
                // Handlers stay on items that were once selected and detach themselves on the
                // first change after losing selection.
                if (_layer.SelectedItem != pointLabel)
                {
                    // stop listening since no longer selected
                    pointLabel.PropertyChanged -= selectedItem_PropertyChanged;
                    return;
                }

                // Only properties that change the drawing trigger a redraw.
                switch (e.PropertyName)
                {
                    case nameof(PointLabel.Location):
                    case nameof(PointLabel.TextSize):
                    case nameof(PointLabel.Label):
                    case nameof(PointLabel.Symbol):
                    case nameof(PointLabel.SymbolSize):
                    case nameof(PointLabel.SymbolColor):
                        Update();
                        return;
                    default:
                        return;
                }
            }
        }


        public override Window CreateControlWindow()
        {
            // The item selected when the window opens is subscribed too, so its edits redraw the
            // map; the window also receives the layer's UtmZone and UtmNs.
            if (_layer.SelectedItem != null)
                _layer.SelectedItem.PropertyChanged += selectedItem_PropertyChanged;

            return new WindowPointLabelControls(_layer.UtmZone, _layer.UtmNs) { PointLabel = _layer.SelectedItem, Owner = this.ParentWindow };
        }
    }
}
