/*
 * Lets the user pick a design surface inside a boundary, region or region part, place a base
 * handle and a tip handle on it, and tilt and offset the clipped area of that surface, with live
 * cut/fill statistics and an optional difference raster. Mouse moves record which area and design
 * surface lie under the cursor and update the hover highlight. A click then turns that record into
 * the layer's selection and places the handles. Later changes to layer properties are routed
 * through OnLayerPropertyChanged to redraw or to transformSurface, which restores cached grids,
 * clips, tilts and writes the result back. ResetTransformation and ApplyTransformation end a
 * transform by restoring or archiving the surface, and they share the cached grid fields with
 * transformSurface.
 */
using ControlLayerManagement;
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using Shapes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using CommonLib.HelperCode;

namespace ControlTransformSurface
{
    /// <summary>
    /// Every handler casts Layer to SurfaceTransform, which holds because the constructor only
    /// accepts that layer type.
    /// </summary>
    public class TransformSurfaceEditor : OverlayEditor
    {
        #region Constructor

        /// <summary>
        /// All setup is left to the base editor; the handle nodes and the two arrow shapes are
        /// created lazily by the properties at the end of the class.
        /// </summary>
        public TransformSurfaceEditor(MapControl mapper, SurfaceTransform layer) : base(mapper, layer)
        {
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// A translucent yellow fill, used only for the hover highlight drawn by
        /// updatePotentialSelection. Being static, one brush instance serves every editor.
        /// </summary>
        private static readonly Brush POTENTIAL_SELECTED_AREA_BRUSH = new SolidColorBrush(Color.FromArgb(0x40, 0xff, 0xff, 0x00));

        #endregion

        #region Public Overrides

        /// <summary>
        /// Creating and editing use the same pick cursor; updateCursor later swaps between
        /// PickPoint and Cross as the mouse moves.
        /// </summary>
        public override MappingCursorType CreateCursor => MappingCursorType.PickPoint;
        public override MappingCursorType EditCursor => MappingCursorType.PickPoint;

        /// <summary>
        /// The _active guard makes a repeated activation a no-op, so base activation runs once per
        /// activation.
        /// </summary>
        protected override void Activate()
        {
            if (_active)
                return;
            base.Activate();
        }

        /// <summary>
        /// The cursor is restored to Default here because updateCursor may have left it as
        /// PickPoint or Cross; the guard skips all of this when the editor is already inactive.
        /// </summary>
        protected override void Deactivate()
        {
            if (!_active)
                return;
            MapControl.TypeOfCursor = MappingCursorType.Default;
            base.Deactivate();
        }

        /// <summary>
        /// The pre-drag handle position is remembered so a drag can be undone.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, System.Windows.Point> dragData)
        {
            // Base handling runs first. The handle's current position on the layer is stored, not
            // the mouse point, so undo returns the handle to where it was; a key that matches
            // neither handle leaves DragUndoPoint unchanged.
            base.MapControl_DraggablePointMouseDown(sender, dragData);

            var st = (SurfaceTransform)Layer;
            if (dragData.Key == _baseNode)
            {
                DragUndoPoint = st.BasePoint;
                return;
            }

            if (dragData.Key == _rotateNode)
            {
                DragUndoPoint = st.TipPoint;
                return;
            }
        }

        /// <summary>
        /// Every drag step moves the vertex whose index belongs to the dragged handle's name. Index
        /// 0 is the base and 1 is the tip, following the order in which _nodes adds them.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, System.Windows.Point> dragData)
        {
            var index = _nodes_.GetIndexByName(dragData.Key);
            var point = dragData.Value;
            MoveVertex(index, point.X, point.Y, true);
        }

        /// <summary>
        /// After base mouse-up handling, the release point is applied once more, so the final
        /// stored position is the release point rather than the last drag step.
        /// </summary>
        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, System.Windows.Point> dragData)
        {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);

            // MouseUp may be the first use of the node list, so a missing list is reported rather
            // than created here.
            if (_nodes_ == null) throw new ArgumentNullException(nameof(_nodes_));

            var index = _nodes_.GetIndexByName(dragData.Key);
            var point = dragData.Value;
            MoveVertex(index, point.X, point.Y, true);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// The real-world click location is used only to place the handles; which area and surface
        /// get selected comes from the last mouse move.
        /// </summary>
        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            var location = e.location_Real;
            processMouseDown(location);
        }

        /// <summary>
        /// The selection is decided from the _cursorLocation fields written by the most recent
        /// MapControl_MouseMoveEvent, not by testing geoLocation again. geoLocation only becomes
        /// the base point, with the tip placed relative to it.
        /// </summary>
        private void processMouseDown(System.Windows.Point geoLocation)
        {
            var layer = (SurfaceTransform)Layer;
            if (layer.SelectionMode == SelectionMode.None)
                return;

            // Clearing the hover selection lets updatePotentialSelection remove the highlight once
            // the change is reported, since it returns after deleting when PotentialSelection is
            // null.
            layer.PotentialSelection = null;

            var invalidPartSelection = false;
            string message;
            BoundaryLayerVariables boundary = null;
            RegionLayerVariables region = null;
            RegionPolygon regionPart = null;

            var surfaceSelected = false;

            // This generic message stays in place whenever no branch below replaces it, for
            // example when the cursor is outside every area while active areas exist.
            message = "Please choose a location on design surface\nwithin an active boundary or region!";

            switch (layer.SelectionMode)
            {
                case SelectionMode.Boundary:
                    boundary = _cursorLocationBoundary;
                    // Boundary mode needs both an enclosing boundary and a design surface under
                    // the cursor; either one missing makes the click fail.
                    surfaceSelected = boundary != null && _cursorLocationSurface != null;
                    // No boundaries at all offers to create one from the surface; boundaries
                    // existing but none active switches to the Boundaries tab instead.
                    if (boundary == null && !layer.ProjVars.BoundaryLayers.Any(b => b != null))
                    {
                        message = "You must create a boundary to apply adjustment." + Environment.NewLine +
                                  "Do you want to create a boundary from selected surface?";
                        invalidPartSelection = true;
                    }
                    else if (boundary == null && !layer.ProjVars.BoundaryLayers.Any(b => b.IsActive))
                    {
                        message = "You must active a boundary to apply adjustment";
                        ChangeLayerTabIndex.Execute(LayerTab.Boundaries, MapControl);
                    }
                    break;
                case SelectionMode.Region:
                    region = _cursorLocationRegion;
                    // A region found under the cursor skips the message checks entirely, so a
                    // missing surface falls through to the generic message.
                    if (region != null)
                        surfaceSelected = region != null && _cursorLocationSurface != null;
                    else if (region == null && !layer.ProjVars.RegionLayers.Any(b => b != null))
                    {
                        message = "You must create a region to apply adjustment." + Environment.NewLine +
                                  "Do you want to create a region from selected surface?";
                        invalidPartSelection = true;
                    }
                    else if (region == null && !layer.ProjVars.RegionLayers.Any(b => b.IsActive))
                    {
                        message = "You must active a region to apply adjustment";
                        ChangeLayerTabIndex.Execute(LayerTab.Regions, MapControl);
                    }
                    break;
                // Region-part mode additionally needs the polygon part under the cursor; the
                // create and activate prompts match the region mode.
                case SelectionMode.RegionPart:
                    region = _cursorLocationRegion;
                    if (region != null)
                    {
                        regionPart = _cursorLocationRegionPart;
                        surfaceSelected = region != null && regionPart != null && _cursorLocationSurface != null;
                    }
                    else if (region == null && !layer.ProjVars.RegionLayers.Any(b => b != null))
                    {
                        message = "You must create a region to apply adjustment." + Environment.NewLine +
                                  "Do you want to create a region from selected surface?";
                        invalidPartSelection = true;
                    }
                    else if (region == null && !layer.ProjVars.RegionLayers.Any(b => b.IsActive))
                    {
                        message = "You must active a region to apply adjustment";
                        ChangeLayerTabIndex.Execute(LayerTab.Regions, MapControl);
                    }
                    break;
            }

            if (surfaceSelected)
            {
                // Clicking the same area and surface again changes nothing and keeps the current
                // handles. Only a different boundary, region, part or surface moves the base and
                // tip to the new click.
                var changeSelection = boundary != layer.SelectedBoundary
                                      || region != layer.SelectedRegion
                                      || regionPart != layer.SelectedRegionPart
                                      || _cursorLocationSurface != layer.SelectedSurface;

                if (changeSelection)
                {
                    // Switching to another surface with a pending transform asks whether to keep
                    // it; otherwise it is undone before the new selection replaces the old one.
                    if (_cursorLocationSurface != layer.SelectedSurface && _surfaceUndoGrid != null)
                    {
                        if (MessageBox.Show("You have selected a different surface - would you like to keep adjustments made on previously selected surface?", "Surface Adjustments", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            // Keeping archives the transformed surface together with its undo
                            // grid, and then every cache is dropped so the next surface starts a
                            // fresh transform.
                            ApplyTransformation();
                            _surfaceOriginalGrid = null;
                            _clippedDesignSurface = null;
                            // SetTransform is called again after the caches are cleared below, so
                            // the layer ends in its reset state either way.
                            layer.SetTransform();

                            _surfaceUndoGrid = null;
                            _clippedSurfaceOriginalGrid = null;
                            _partSurfaceDiffLayer = null;
                            _designSurfaceDiffLayer = null;
                            layer.DesignSurfaceStatistics = null;
                            layer.PartStatistics = null;
                            layer.SetTransform();
                            layer.HaveTransform = false;
                        }
                        else
                        {
                            // Declining restores the previous surface from its undo grid and
                            // clears all caches and statistics, leaving that surface as it was
                            // before the transform.
                            ResetTransformation(false);
                        }
                    }
                    // Only the clip cache is dropped here. When the surface stays the same but the
                    // area changes, the baseline and undo grids survive, so the next transform
                    // restores the whole surface to that baseline and re-clips it to the new area.
                    layer.SetSelection(boundary, region, regionPart, _cursorLocationSurface);
                    _clippedDesignSurface = null;

                    // Reusing the previous base-to-tip distance keeps the handle length stable
                    // between selections; with none yet, one fifth of the smaller view dimension
                    // is used, e.g. a 500 by 300 view gives 60.
                    var tipOffset = layer.BaseToTipDistance;
                    if (tipOffset == 0)
                        tipOffset = Math.Min(MapControl.ViewCoordinatesReal.Width, MapControl.ViewCoordinatesReal.Height) / 5;// just make up a number
                    // The tip is placed straight along negative Y from the clicked base point.
                    layer.SetBaseTip(geoLocation, new System.Windows.Point(geoLocation.X, geoLocation.Y - tipOffset));
                }
            }
            else
            {
                // Any failed pick beeps before showing the message, including the generic one when
                // the cursor is simply outside every area.
                Beeper.Beep(470, 200);

                if (invalidPartSelection)
                {
                    // Yes starts creation from the elevation layers. Boundary mode creates a
                    // boundary, and both Region and RegionPart modes create a region.
                    if (MessageBoxHelper.ShowResult(message, @"Surface Adjustment", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.Yes)
                    {
                        if (layer.SelectionMode == SelectionMode.Boundary)
                            LayerCreateBoundaryFromSelected.Execute(layer.ProjVars.ElevationLayers, MapControl);
                        else
                            LayerCreateRegionFromSelected.Execute(layer.ProjVars.ElevationLayers, MapControl);
                    }
                }
                else
                {
                    // Failures that offer no creation show an OK-only message, including the
                    // inactive cases that have already switched the layer tab.
                    MessageBoxHelper.Show(message, "Surface Adjustment", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Each move rewrites the cursor-location fields that processMouseDown reads later.
        /// Boundary mode nulls the region and region modes null the boundary, so a value left over
        /// from another mode cannot satisfy the next click.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            var layer = (SurfaceTransform)Layer;
            if (layer.SelectionMode == SelectionMode.None)
                return;

            var location_Real = e.location_Real;
            GeometryLayerVariables area = null;
            RegionPolygon polygon = null;

            var canFit = false;
            switch (layer.SelectionMode)
            {
                case SelectionMode.Boundary:
                    // The boundary list is rebuilt on every move, so boundaries added or removed
                    // since the last move are taken into account.
                    _cursorLocationBoundary = BoundaryLayerVariables.FindEnclosingBoundary(location_Real,
                        layer.ProjVars.BoundaryLayers.Cast<BoundaryLayerVariables>().ToList(), true);
                    _cursorLocationRegion = null;
                    area = _cursorLocationBoundary;
                    canFit = _cursorLocationBoundary != null && _cursorLocationSurface != null;

                    break;
                case SelectionMode.Region:
                    _cursorLocationBoundary = null;
                    // Both region modes fill _cursorLocationRegionPart through the out argument.
                    // Region mode then passes no polygon, so the whole region is highlighted
                    // rather than the part.
                    _cursorLocationRegion = RegionLayerVariables.FindEnclosingRegion(location_Real,
                        layer.ProjVars.RegionLayers.Cast<RegionLayerVariables>().ToList(), true,
                        out _cursorLocationRegionPart);
                    area = _cursorLocationRegion;
                    polygon = null;
                    canFit = _cursorLocationRegion != null && _cursorLocationSurface != null;
                    break;
                case SelectionMode.RegionPart:
                    _cursorLocationBoundary = null;
                    _cursorLocationRegion = RegionLayerVariables.FindEnclosingRegion(location_Real,
                        layer.ProjVars.RegionLayers.Cast<RegionLayerVariables>().ToList(), true,
                        out _cursorLocationRegionPart);
                    area = _cursorLocationRegion;
                    polygon = _cursorLocationRegionPart;
                    canFit = _cursorLocationRegion != null && polygon != null && _cursorLocationSurface != null;
                    break;
            }

            // The surface is looked up after canFit is computed, so the cursor reflects the
            // surface found on the previous move.
            _cursorLocationSurface = ElevationLayerVariables.FindTopSurface(
                location_Real,
                layer.ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(ee => ee.SurfaceType == SurfaceType.DesignSurface).ToList(),
                true);

            // When nothing encloses the cursor, area and polygon are passed as null.
            layer.SetPotentialSelection(area, polygon);

            updateCursor(canFit);
        }

        #endregion

        #region Update/Clear

        /// <summary>
        /// The cursor is PickPoint when a click would succeed and Cross otherwise. It is assigned
        /// only on change, so moves that keep the same state do not reset the cursor each time.
        /// </summary>
        private void updateCursor(bool canFit)
        {
            var cursor = canFit ? MappingCursorType.PickPoint : MappingCursorType.Cross;
            if (MapControl.TypeOfCursor != cursor)
                MapControl.TypeOfCursor = cursor;
        }

        /// <summary>
        /// Left empty because redraws are driven by property notifications in
        /// OnLayerPropertyChanged.
        /// </summary>
        public override void Update()
        {
        }

        /// <summary>
        /// Rebuilds the confirmed-selection layer from scratch: the old shapes are deleted first,
        /// then the boundary is drawn dashed black at width 5 and the region dotted dark red at
        /// width 4.5. If the layer holds both, both are drawn.
        /// </summary>
        private void updateSelection()
        {
            var layer = (SurfaceTransform)Layer;

            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);

            List<IShape> shapes;
            if (layer.SelectedBoundary != null)
            {
                shapes = createShapes(
                    layer.SelectedBoundary,
                    null,
                    Colors.Black,
                    Brushes.Transparent,
                    5,
                    DashStyles.Dash
                );
            }
            else
                shapes = new List<IShape>();

            if (layer.SelectedRegion != null)
            {
                // Region shape ids continue after the boundary ones so the two sets never share an
                // id. For example, a boundary with two polygons uses ids 1 and 2, and the region
                // then starts at 3.
                shapes.AddRange(createShapes(
                    layer.SelectedRegion,
                    layer.SelectedRegionPart,
                    Colors.DarkRed,
                    Brushes.Transparent,
                    4.5,
                    DashStyles.Dot,
                    shapes.Count + 1));
            }

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, shapes);
            MapControl.SetLayerZIndex(MapperLayerNameShapes, ZIndex);
        }

        /// <summary>
        /// The old highlight is deleted before any check, so every early return below leaves no
        /// hover highlight on the map.
        /// </summary>
        private void updatePotentialSelection()
        {
            var layer = (SurfaceTransform)Layer;

            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);

            if (layer.PotentialSelection == null)
                return;

            Color lineColor;
            var dashStyle = DashStyles.Solid;
            double lineThickness;

            switch (layer.SelectionMode)
            {
                case SelectionMode.Boundary:
                    // Hovering over the area already selected draws no highlight.
                    if (layer.SelectedBoundary == layer.PotentialSelection)
                        return;
                    lineColor = Colors.Black;
                    lineThickness = 4;
                    break;
                case SelectionMode.Region:
                    if (layer.SelectedRegion == layer.PotentialSelection)
                        return;
                    lineColor = Colors.Red;
                    lineThickness = 4;
                    break;
                case SelectionMode.RegionPart:
                // Default shares the part comparison. In region-part mode, hovering over another
                // part of the already selected region is still highlighted, because parts are
                // compared rather than regions.
                default:
                    if (layer.SelectedRegionPart == layer.PotentialSelectionPart)
                        return;
                    lineColor = Colors.Red;
                    lineThickness = 4;
                    break;
            }

            // Every mode draws the hover outline solid at width 4 over the translucent yellow
            // fill; only the line colour differs between boundary and region modes.
            var shapes = createShapes(
                layer.PotentialSelection,
                layer.PotentialSelectionPart,
                lineColor,
                POTENTIAL_SELECTED_AREA_BRUSH,
                lineThickness,
                dashStyle
            );

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, shapes);
            // Potential selection sits above the confirmed selection, and handles and arrows above
            // both.
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, ZIndex + 1);
        }

        /// <summary>
        /// Places the axis arrow, the base-to-tip arrow and the two draggable handles from the
        /// layer's current points, then pushes handles and arrows to their own map layers.
        /// </summary>
        private void updateIndicator()
        {
            var layer = (SurfaceTransform)Layer;

            // A zero X coordinate is treated as "handles not placed yet" and nothing is drawn.
            if (layer.BasePoint.X == 0 || layer.TipPoint.X == 0)
                return;

            _axisLine.StartPoint = layer.AxisPoint1;
            _axisLine.EndPoint = layer.AxisPoint2;
            _rotateLine.StartPoint = layer.BasePoint;
            _rotateLine.EndPoint = layer.TipPoint;

            // Indices 0 and 1 are the base and tip handles, in the order they are added when
            // _nodes is first created.
            _nodes[0].CenterUtm = layer.BasePoint;
            _nodes[1].CenterUtm = layer.TipPoint;

            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_nodes.GetList()), true, true, 1.0);

            var shapes = new List<IShape> {_axisLine, _rotateLine};
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3, shapes);
            MapControl.SetLayerZIndex(MapperLayerNameShapes3, ZIndex + 2);
        }

        /// <summary>
        /// Convenience overload whose shape ids start at 1.
        /// </summary>
        private List<IShape> createShapes(GeometryLayerVariables layer, RegionPolygon part, Color lineColor, Brush fillBrush, double lineThickness, DashStyle dashStyle)
        {
            return createShapes(layer, part, lineColor, fillBrush, lineThickness, dashStyle, 1);
        }

        /// <summary>
        /// One of three cases applies. An explicit part gives one shape from its points over the
        /// layer vertices; a region without a part gives one shape per boundary from GetBoundaries;
        /// any other layer gives one shape per polygon. Each shape has a single outer ring with one
        /// zero elevation and no holes, and takes the next id.
        /// </summary>
        private List<IShape> createShapes(GeometryLayerVariables layer, RegionPolygon part, Color lineColor, Brush fillBrush, double lineThickness, DashStyle dashStyle, int id)
        {
            var shapes = new List<IShape>();

            if (part != null)
            {
                var points = part.GetPoints(layer.Vertices);
                var polyPoints = new List<System.Windows.Point[]>() { points };
                var elevations = new double[polyPoints.Count];
                // id++ only advances the local copy; callers that need following ids compute them
                // from the returned count, as updateSelection does with shapes.Count + 1.
                var polyLine = new ShapePolyLineWithHoles(polyPoints, elevations, lineColor, fillBrush, lineThickness, dashStyle, PenLineCap.Flat, null, id++);

                shapes.Add(polyLine);
            }
            else if (layer is RegionLayerVariables)
            {
                foreach (var boundary in ((RegionLayerVariables)layer).GetBoundaries())
                {
                    var points = boundary.ToArray();
                    var polyPoints = new List<System.Windows.Point[]>() { points };
                    var elevations = new double[polyPoints.Count];
                    var polyLine = new ShapePolyLineWithHoles(polyPoints, elevations, lineColor, fillBrush, lineThickness, dashStyle, PenLineCap.Flat, null, id++);

                    shapes.Add(polyLine);
                }
            }
            else
            {
                foreach (var polygon in layer.Polygons)
                {
                    var points = polygon.GetPoints(layer.Vertices);
                    var polyPoints = new List<System.Windows.Point[]>() { points };
                    var elevations = new double[polyPoints.Count];
                    var polyLine = new ShapePolyLineWithHoles(polyPoints, elevations, lineColor, fillBrush, lineThickness, dashStyle, PenLineCap.Flat, null, id++);

                    shapes.Add(polyLine);
                }
            }

            return shapes;
        }

        /// <summary>
        /// Removes the handle, selection, hover and indicator layers; the temporary cut/fill raster
        /// is not touched here and is removed by DeleteCutFillSurface or showCutFillSurface.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
        }

        #endregion

        #region Overrides

        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

            var layer = (SurfaceTransform)Layer;
            // StateCounter suppresses repeat handling when the layer raises notifications without
            // a state change.
            if (layer.StateCounter == _previousUpdateStateCounter)
                return;

            // Selection changes redraw outlines, hover changes redraw the highlight, and handle or
            // offset changes re-run the transform. A compaction change only recomputes statistics,
            // since the surface itself is unaffected.
            switch (args.PropertyName)
            {
                case SurfaceTransform.WORKING_SELECTION_NAME:
                    updateSelection();
                    break;
                case nameof(SurfaceTransform.PotentialSelection):
                    updatePotentialSelection();
                    break;
                case nameof(SurfaceTransform.BasePoint):
                case nameof(SurfaceTransform.TipPoint):
                    updateIndicator();
                    // While a handle is being dragged only the indicator moves; the surface is
                    // recomputed once the drag ends and another change arrives.
                    if (IsDraggingNode)
                        break;
                    transformSurface();
                    break;
                // Offset and grade changes re-run the transform even while a handle is being
                // dragged, unlike base and tip moves.
                case nameof(SurfaceTransform.TipOffset):
                case nameof(SurfaceTransform.TipGrade):
                case nameof(SurfaceTransform.VerticalOffset):
                    transformSurface();
                    break;
                case nameof(SurfaceTransform.ShowCutFillSurface):
                    showCutFillSurface();
                    break;
                case nameof(SurfaceTransform.CompactionRatio):
                    updateStatistics();
                    break;
            }

            // The counter is recorded after every handled notification, including property names
            // with no case above.
            _previousUpdateStateCounter = layer.StateCounter;
        }

        /// <summary>
        /// The control window binds directly to the layer, so its controls edit the same properties
        /// whose notifications arrive in OnLayerPropertyChanged.
        /// </summary>
        public override System.Windows.Window CreateControlWindow()
        {
            return new WindowTransformSurface { DataContext = Layer, Owner = ParentWindow };
        }

        /// <summary>
        /// Create mode clears every editor layer and turns on mouseover indication, and Edit mode
        /// turns indication off. Other modes leave both unchanged.
        /// </summary>
        protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
        {
            if (currentEditMode == OverlayEditMode.Create)
            {
                Clear();
                MapControl.IndicateVectorLayerMouseover = true;
            }
            else if (currentEditMode == OverlayEditMode.Edit)
            {
                MapControl.IndicateVectorLayerMouseover = false;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Each call restores the baselines and then applies the current base, tip and offsets
        /// once, so repeated changes do not pile up. For example, a vertical offset of 1 followed
        /// by 2 gives a net offset of 2, not 3, because the second call first copies the baseline
        /// back.
        /// </summary>
        private void transformSurface()
        {
            var layer = (SurfaceTransform)Layer;
            var selectedSurface = layer.SelectedSurface;
            if (selectedSurface == null)
                return;

            // The first non-zero transform snapshots the surface twice: _surfaceOriginalGrid is
            // the baseline every later transform restarts from, _surfaceUndoGrid is what Reset
            // restores and stays set until keep or reset clears it. With both offsets zero nothing
            // is stored, so no undo state exists yet.
            if (_surfaceOriginalGrid == null)
            {
                if (layer.VerticalOffset == 0 && layer.TipOffset == 0)
                {
                    return;
                }

                // store original grid
                _surfaceOriginalGrid = selectedSurface.GetGridState();
                if (_surfaceUndoGrid == null)
                    _surfaceUndoGrid = selectedSurface.GetGridState();
            }
            else
            {
                // reset grid
                selectedSurface.CopyFromGrid(_surfaceOriginalGrid.Grid);
            }

            // A selected boundary wins as the clip mask; otherwise the selected region is used,
            // narrowed to the region part when one is set.
            var mask = layer.SelectedBoundary == null ? layer.SelectedRegion : (GeometryLayerVariables)layer.SelectedBoundary;
            if (_clippedDesignSurface == null)
            {
                // clip to boundary
                _clippedDesignSurface = selectedSurface.ClipToBoundary(mask, layer.SelectedRegionPart);
                // A failed clip leaves the full surface already reset to its baseline, without
                // statistics or HaveTransform being set.
                if (_clippedDesignSurface == null)
                    return;

                // save original grid
                _clippedSurfaceOriginalGrid = _clippedDesignSurface.GetGridState();
            }
            else
            {
                // reset grid
                _clippedDesignSurface.CopyFromGrid(_clippedSurfaceOriginalGrid.Grid);
            }

            // apply transformation
            _clippedDesignSurface.TipAndOffsetSurface(layer.BasePoint, layer.TipPoint, layer.TipOffset, layer.VerticalOffset);
            // The clipped, tilted grid is merged back into the selected surface; the argument
            // tuple mirrors the ones used by reset (0, no archive) and keep (archive plus undo
            // grid).
            var arguments = Tuple.Create(_clippedDesignSurface, selectedSurface, 1, false, (SerializableGridLayer)null);
            LayerAddDesignElevation.Execute(arguments, MapControl);

            // HaveTransform gates both ResetTransformation and ApplyTransformation, so it is only
            // set once a clipped result has been written back.
            layer.HaveTransform = true;
            // Statistics run before the raster because showCutFillSurface draws
            // _partSurfaceDiffLayer, which updateStatistics has just rebuilt; the other order
            // would show the previous difference.
            updateStatistics();
            showCutFillSurface();
        }

        /// <summary>
        /// Builds two texts, one for the clipped part and one for the whole selected design
        /// surface. Each text consists of the cut/fill lines, the surface difference lines and,
        /// when a plane fits, the slope line; all are compared against the active original
        /// surfaces.
        /// </summary>
        private void updateStatistics()
        {
            var layer = (SurfaceTransform)Layer;
            var selectedSurface = layer.SelectedSurface;
            if (selectedSurface == null)
                return;

            var surfacesToCompareTo = new List<ElevationLayerVariables>();
            SerializableGridLayer originalSurfaceGrid;
            // Every elevation layer flagged as an active original surface becomes a comparison
            // target.
            foreach (ElevationLayerVariables ee in layer.ProjVars.ElevationLayers)
                if (ee.IsActiveOriginalSurface)
                    surfacesToCompareTo.Add(ee);

            // Part statistics compare only the clipped area against every active original surface;
            // a null difference layer clears the text instead of leaving stale numbers.
            _partSurfaceDiffLayer = ElevationLayerVariables.CreateDifferenceLayer(_clippedDesignSurface, surfacesToCompareTo, out originalSurfaceGrid);
            if (_partSurfaceDiffLayer == null)
            {
                layer.PartStatistics = null;
            }
            else
            {
                var cf = ElevationLayerVariables.CalculateCutFillStats(_partSurfaceDiffLayer.GridLayer,
                    layer.CompactionRatio, null);
                var ss = ElevationLayerVariables.CalculateNewSurfaceDifferencesStats(originalSurfaceGrid,
                    _clippedDesignSurface.GridLayer);
                var si = string.Empty;
                // When no plane can be fitted, the slope text stays empty, so the statistics end
                // after the difference lines.
                var coefficients = _clippedDesignSurface.FitPlane();
                if (coefficients != null)
                {
                    // The bearing is folded into 0..360 with a single step, e.g. -30 becomes 330
                    // and 390 becomes 30; values beyond one extra turn are not folded further.
                    var deg = TopoLib.PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(coefficients);
                    if (deg < 0)
                        deg += 360;
                    else if (deg > 360)
                        deg -= 360;
                    var pct = TopoLib.PlaneCalcs.CalculatePercentSlopeAlongBearing(coefficients, deg);

                    // NaN fills the slope fields this tool does not compute, leaving only
                    // direction and percent slope in the text.
                    si = ElevationLayerVariables.FormatSlopeStats(double.NaN, double.NaN, double.NaN, double.NaN, deg, pct);
                }
                var sb = new StringBuilder();
                sb.AppendLine(cf);
                sb.AppendLine(ss);
                sb.Append(si);
                layer.PartStatistics = sb.ToString();
            }

            // With no clip there is no whole-surface difference. When the clip covers exactly the
            // surface envelope, the part difference is reused, because the two would cover the
            // same area.
            if (_clippedDesignSurface == null)
            {
                _designSurfaceDiffLayer = null;
            }
            else if (_clippedDesignSurface.GridLayer.Envelope != selectedSurface.GridLayer.Envelope)
            {
                _designSurfaceDiffLayer = ElevationLayerVariables.CreateDifferenceLayer(selectedSurface, surfacesToCompareTo, out originalSurfaceGrid);
            }
            else
            {
                _designSurfaceDiffLayer = _partSurfaceDiffLayer;
            }

            if (_designSurfaceDiffLayer == null)
            {
                layer.DesignSurfaceStatistics = null;
            }
            else
            {
                var cf = ElevationLayerVariables.CalculateCutFillStats(_designSurfaceDiffLayer.GridLayer,
                    layer.CompactionRatio, null);
                // originalSurfaceGrid here comes from whichever CreateDifferenceLayer call ran
                // last, which is the part call when the envelopes match.
                var ss = ElevationLayerVariables.CalculateNewSurfaceDifferencesStats(originalSurfaceGrid,
                    selectedSurface.GridLayer);
                var si = string.Empty;
                // Same slope procedure as for the part, but fitted over the whole selected
                // surface.
                var coefficients = selectedSurface.FitPlane();
                if (coefficients != null)
                {
                    var deg = TopoLib.PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(coefficients);
                    if (deg < 0)
                        deg += 360;
                    else if (deg > 360)
                        deg -= 360;
                    var pct = TopoLib.PlaneCalcs.CalculatePercentSlopeAlongBearing(coefficients, deg);

                    si = ElevationLayerVariables.FormatSlopeStats(double.NaN, double.NaN, double.NaN, double.NaN, deg, pct);
                }
                var sb = new StringBuilder();
                sb.AppendLine(cf);
                sb.AppendLine(ss);
                sb.Append(si);

                layer.DesignSurfaceStatistics = sb.ToString();
            }
        }

        /// <summary>
        /// Removes only the temporary cut/fill raster, leaving the surface and the editor caches as
        /// they are.
        /// </summary>
        public void DeleteCutFillSurface()
        {
            MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
        }

        /// <summary>
        /// closing=true restores the surface but keeps the cached grids and statistics, so only a
        /// non-closing reset returns the editor to a no-transform state. Nothing happens without a
        /// selected surface, an undo grid and an applied transform.
        /// </summary>
        public void ResetTransformation(bool closing)
        {
            var layer = (SurfaceTransform)Layer;
            var selectedSurface = layer.SelectedSurface;
            if (selectedSurface == null)
                return;
            if (_surfaceUndoGrid == null)
                return;
            if (!layer.HaveTransform)
                return;

            // reset grid
            selectedSurface.CopyFromGrid(_surfaceUndoGrid.Grid);

            // Writing the surface back onto itself refreshes the map layer after the grid was
            // overwritten.
            var arguments = Tuple.Create(selectedSurface, selectedSurface, 0, false, (SerializableGridLayer)null);
            LayerAddDesignElevation.Execute(arguments, MapControl);

            // A closing reset stops after restoring the surface, while a normal reset also drops
            // every cache and clears the statistics, so the next non-zero change snapshots fresh
            // grids.
            if (!closing)
            {
                _surfaceOriginalGrid = null;
                _surfaceUndoGrid = null;
                _clippedSurfaceOriginalGrid = null;
                _clippedDesignSurface = null;
                _partSurfaceDiffLayer = null;
                _designSurfaceDiffLayer = null;
                layer.DesignSurfaceStatistics = null;
                layer.PartStatistics = null;
                layer.SetTransform();
                layer.HaveTransform = false;
            }
        }

        /// <summary>
        /// Keeping changes archives a copy of the current grid together with the undo grid; it does
        /// not clear editor state, which callers do afterwards.
        /// </summary>
        public void ApplyTransformation()
        {
            var layer = (SurfaceTransform)Layer;
            var selectedSurface = layer.SelectedSurface;
            if (selectedSurface == null)
                return;
            // Without an applied transform nothing is archived, so an untouched surface produces
            // no archive entry.
            if (!layer.HaveTransform)
                return;

            // The archived copy is tagged in meters regardless of the source surface units.
            var archive = new ElevationLayerVariables(false, 100, selectedSurface.GetGridState()) { DataUnits = "METERS" };
            // The archive copy, the target surface and the undo grid travel together, so the kept
            // change can still be related to the grid it replaced.
            var arguments = Tuple.Create(archive, selectedSurface, 0, true, _surfaceUndoGrid);
            LayerAddDesignElevation.Execute(arguments, MapControl);
        }

        /// <summary>
        /// The previous raster is always deleted first, so turning the option off or losing the
        /// part difference leaves no stale overlay.
        /// </summary>
        private void showCutFillSurface()
        {
            MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);

            var layer = (SurfaceTransform)Layer;
            if (!layer.ShowCutFillSurface)
                return;

            if (_partSurfaceDiffLayer == null)
                return;

            // The overlay always shows the clipped part difference, not the whole design surface
            // difference.
            var itm = ElevationLayerVariables.CreateDifferenceBitmap(_partSurfaceDiffLayer);
            MapControl.AddRasterData(TEMP_CUTFILL_SURFACE_NAME, _partSurfaceDiffLayer.GridLayer.Envelope, itm);
        }

        #endregion

        /// <summary>
        /// Drops the cached baseline and clip so the next transform starts from the surface as it
        /// is now, while the undo grid is kept.
        /// </summary>
        public void ApplyTransform()
        {
            var layer = (SurfaceTransform)Layer;
            _surfaceOriginalGrid = null;
            _clippedDesignSurface = null;
            // The undo grid survives here, so a later reset still returns to the surface as it was
            // before the first transform.
            layer.SetTransform();
        }
        /// <summary>
        /// The same name is used by showCutFillSurface to add the raster and by both
        /// showCutFillSurface and DeleteCutFillSurface to remove it.
        /// </summary>
        public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";
        #region Fields

        /// <summary>
        /// Starts at 0; it holds the layer's StateCounter from the last handled notification.
        /// </summary>
        private int _previousUpdateStateCounter;
        /// <summary>
        /// The four cursor-location fields are written by MapControl_MouseMoveEvent and read by
        /// processMouseDown; they describe what lay under the cursor on the last move.
        /// </summary>
        private BoundaryLayerVariables _cursorLocationBoundary;
        private RegionLayerVariables _cursorLocationRegion;
        private RegionPolygon _cursorLocationRegionPart;
        private ElevationLayerVariables _cursorLocationSurface;

        /// <summary>
        /// Whole-surface baseline that transformSurface restores before each tilt; null means no
        /// transform has been snapshotted since the last selection or reset.
        /// </summary>
        private SerializableGridLayer _surfaceOriginalGrid;
        /// <summary>
        /// Whole-surface state restored by ResetTransformation and archived by ApplyTransformation;
        /// it is set only once per transform session.
        /// </summary>
        private SerializableGridLayer _surfaceUndoGrid;
        /// <summary>
        /// Baseline of the clipped area, restored before each tilt so tilts do not accumulate on
        /// the clip.
        /// </summary>
        private SerializableGridLayer _clippedSurfaceOriginalGrid;
        /// <summary>
        /// Clipped copy of the selected surface that receives the tilt and is merged back; null
        /// forces a new clip on the next transform.
        /// </summary>
        private ElevationLayerVariables _clippedDesignSurface;
        /// <summary>
        /// Difference of the clipped area against the original surfaces; it feeds the part
        /// statistics and the cut/fill raster.
        /// </summary>
        private ElevationLayerVariables _partSurfaceDiffLayer;
        /// <summary>
        /// Difference of the whole design surface, or the same object as the part difference when
        /// the envelopes match.
        /// </summary>
        private ElevationLayerVariables _designSurfaceDiffLayer;
        /// <summary>
        /// Handle names returned by NodeList.Add; drag keys are compared against them to tell the
        /// base handle from the rotate handle.
        /// </summary>
        private string _baseNode;
        private string _rotateNode;
        /// <summary>
        /// Backing field that stays null until the _nodes property is first read.
        /// </summary>
        private NodeList _nodes_;
        private ShapeArrow _axisLine_;
        private ShapeArrow _rotateLine_;

        #endregion
        #region Properties

        /// <summary>
        /// Created on first use; the base handle is added before the rotate handle, matching
        /// indices 0 and 1 used by updateIndicator.
        /// </summary>
        private NodeList _nodes
        {
            get
            {
                if (_nodes_ == null)
                {
                    _nodes_ = new NodeList(Layer.MapperId);
                    _baseNode = _nodes_.Add(DraggablePointTypes.Square, NODE_COLOR, 12);
                    _rotateNode = _nodes_.Add(DraggablePointTypes.Triangle, NODE_COLOR, 14);
                }
                return _nodes_;
            }
        }

        /// <summary>
        /// Blue solid arrow with id 1, created at zero length; updateIndicator moves its ends to
        /// the layer's axis points.
        /// </summary>
        private ShapeArrow _axisLine
        {
            get { return _axisLine_ ?? (_axisLine_ = new ShapeArrow(new System.Windows.Point(0, 0), new System.Windows.Point(0, 0), Colors.Blue, 2, DashStyles.Solid, true, true, null, 1)); }
        }

        /// <summary>
        /// Blue dotted arrow with id 2 from base to tip; its id differs from the axis arrow's so
        /// both can share the indicator layer.
        /// </summary>
        private ShapeArrow _rotateLine
        {
            get { return _rotateLine_ ?? (_rotateLine_ = new ShapeArrow(new System.Windows.Point(0, 0), new System.Windows.Point(0, 0), Colors.Blue, 2, DashStyles.Dot, false,false, null, 2)); }
        }

        #endregion
    }
}
