/*
 * Implements an interactive map editor that warps a selected original elevation surface inside a
 * chosen boundary, region or region part. Mouse moves record what lies under the cursor and
 * highlight it. A click commits that selection and places a centre handle with four direction
 * handles A to D around the click point. Later changes to the layer's handles, offsets or
 * parameters arrive through OnLayerPropertyChanged, which redraws the handles and calls
 * warpSurface. warpSurface restores the surface from a backup grid and clips it to the selection,
 * then warps the clip through padded control points and writes the result back, after which it
 * recomputes cut/fill statistics and the temporary cut/fill layer. Two grid backups are kept: one
 * restores the unwarped state before every re-warp, and the other serves ResetWarpation and
 * ApplyWarpation.
 */
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using Mapper.HelperCode;
using Shapes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CommonLib.HelperCode;
using TopoLib;

namespace ControlWarpSurface
{
    public class WarpSurfaceEditor : OverlayEditor
    {
        /// <summary>
        /// Yellow fill at alpha 0x40 of 0xff, so the hovered candidate area is tinted but the map
        /// stays visible beneath it; updatePotentialSelection uses it.
        /// </summary>
        private static readonly System.Windows.Media.Brush POTENTIAL_SELECTED_AREA_BRUSH =
            new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x40, 0xff, 0xff, 0x00));

        public const string TEMP_WARP_SURFACE_NAME = "Temporary Warped Surface";
        public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";

        /// <summary>
        /// StateCounter value stored after the last property change was handled;
        /// OnLayerPropertyChanged ignores a notification while the layer's counter still equals it.
        /// </summary>
        private int _previousUpdateStateCounter = 0;

        // variables to store locations of mouse cursor
        private BoundaryLayerVariables _cursorLocationBoundary;
        /// <summary>
        /// Mouse moves write these fields and processMouseDown reads them, so a click acts on
        /// whatever the last mouse move found. In both region modes FindEnclosingRegion fills
        /// _cursorLocationRegionPart, but the part is only used in RegionPart mode.
        /// </summary>
        private RegionLayerVariables _cursorLocationRegion;
        private RegionPolygon _cursorLocationRegionPart;
        /// <summary>
        /// Only surfaces of type OriginalSurface are searched, and the search runs after each mouse
        /// move's canWarp test, so that test sees the surface from the move before.
        /// </summary>
        private ElevationLayerVariables _cursorLocationSurface;

        /// <summary>
        /// Stays null until a warp with a non-zero main offset runs. Once set, every warpSurface
        /// first copies it back into the surface, so each warp starts from the unwarped grid and
        /// offsets do not build up across updates.
        /// </summary>
        private SerializableGridLayer _surfaceOriginalGrid;   // backup of design surface for panning deltas
        /// <summary>
        /// Captured only when null, in the same step that first fills _surfaceOriginalGrid.
        /// ApplyWarp does not clear it, so it keeps the state from before the first warp until
        /// ResetWarpation(false) or a surface switch clears it.
        /// </summary>
        private SerializableGridLayer _surfaceUndoGrid;       // backup of design surface before and after warp for undo

        /// <summary>
        /// Restored into _clippedDesignSurface before each warp, for the same reason the
        /// full-surface backup is restored.
        /// </summary>
        private SerializableGridLayer _clippedSurfaceOriginalGrid;  // backup of design surface clipped to boundary/region for panning deltas

        /// <summary>
        /// Set to null whenever the selection changes or a warp is applied, which makes the next
        /// warpSurface clip the surface again.
        /// </summary>
        private ElevationLayerVariables _clippedDesignSurface;      // clipped design surface
        private ElevationLayerVariables _partSurfaceDiffLayer;      // cut/fill layer for current part
        private ElevationLayerVariables _designSurfaceDiffLayer;    // cut/fill layer for entire surface - same as _partSurfaceDiffLayer if clipped design surface is full surface

        /// <summary>
        /// name of the center point node
        /// </summary>
        private string _centerNode;

        /// <summary>
        /// name of the A direction node
        /// </summary>
        private string _aNode;

        /// <summary>
        /// name of the B direction node
        /// </summary>
        private string _bNode;

        /// <summary>
        /// name of the C direction node
        /// </summary>
        private string _cNode;

        /// <summary>
        /// name of the D direction node
        /// </summary>
        private string _dNode;

        /// <summary>
        /// Gets the List of nodes - initialize lazily
        /// </summary>
        private ControlOverlays.NodeList _nodes_;
        /// <summary>
        /// Creates the five handles on first access: the centre as a size-12 square, then A, B, C
        /// and D as size-14 circles, in that order. updateIndicator relies on that order when it
        /// places _nodes[0] to _nodes[4]. The drag handlers read the backing field _nodes_
        /// directly, so they depend on this property having run first, which updateIndicator does.
        /// </summary>
        private ControlOverlays.NodeList _nodes
        {
            get
            {
                if (_nodes_ == null)
                {
                    _nodes_ = new NodeList(Layer.MapperId);
                    _centerNode = _nodes_.Add(DraggablePointTypes.Square, NODE_COLOR, 12);
                    _aNode = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 14);
                    _bNode = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 14);
                    _cNode = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 14);
                    _dNode = _nodes_.Add(DraggablePointTypes.Circle, NODE_COLOR, 14);
                }
                return _nodes_;
            }
        }

        private ShapeArrow _abLine;
        /// <summary>
        /// Solid blue arrow with id 1 drawn from A to B. It is created once with both ends at the
        /// origin, and updateIndicator moves its ends on every redraw.
        /// </summary>
        private ShapeArrow _aBLine
        {
            get 
            { 
                if (_abLine == null)
	            {
		            _abLine = new ShapeArrow(
                        new System.Windows.Point(0, 0), new System.Windows.Point(0, 0),
                        System.Windows.Media.Colors.Blue, 2, DashStyles.Solid,
                        true, true, null, 1);
	            }
                return _abLine;
            }
        }

        private ShapeArrow _cdLine;
        /// <summary>
        /// Dotted blue arrow with id 2, drawn from C to D and updated the same way as the A-B
        /// arrow.
        /// </summary>
        private ShapeArrow _cDLine
        {
            get 
            {
                if (_cdLine == null)
	            {
		            _cdLine = new ShapeArrow(
                        new System.Windows.Point(0, 0), new System.Windows.Point(0, 0),
                        System.Windows.Media.Colors.Blue, 2, DashStyles.Dot,
                        false, false, null, 2);
	            }
                return _cdLine;
            }
        }

        /// <summary>
        /// The layer passed in is the SurfaceWarp whose handles and offsets this editor shows; the
        /// rest of the class casts Layer back to SurfaceWarp.
        /// </summary>
        public WarpSurfaceEditor(MapControl mapper, SurfaceWarp layer)
            : base(mapper, layer)
        {
        }

        /// <summary>
        /// The same cross cursor is used for create mode and for edit mode.
        /// </summary>
        public override MappingCursorType CreateCursor
        {
            get
            {
                return MappingCursorType.Cross;
            }
        }

        public override MappingCursorType EditCursor
        {
            get
            {
                return MappingCursorType.Cross;
            }
        }

        #region editor overrides

        /// <summary>
        /// An editor that is already active returns at once, so the base activation never runs
        /// twice.
        /// </summary>
        protected override void Activate()
        {
            if (_active)
            {
                return;
            }

            base.Activate();
        }

        /// <summary>
        /// Mouse moves switch the map cursor between Cross and Default, so it is put back to
        /// Default before the base deactivation.
        /// </summary>
        protected override void Deactivate()
        {
            if (!_active)
            {
                return;
            }

            MapControl.TypeOfCursor = MappingCursorType.Default;

            base.Deactivate();
        }

        /// <summary>
        /// Before a drag starts, stores the handle's current layer position as DragUndoPoint. The
        /// match is made on the node name given out when the node list was built. A name that
        /// matches none of the five leaves DragUndoPoint as it was.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseDown(sender, dragData);

            var layer = Layer as SurfaceWarp; ;

            if (dragData.Key == _centerNode)
            {
                DragUndoPoint = layer.CenterPoint;
            }
            else if (dragData.Key == _aNode)
            {
                DragUndoPoint = layer.APoint;
            }
            else if (dragData.Key == _bNode)
            {
                DragUndoPoint = layer.BPoint;
            }
            else if (dragData.Key == _cNode)
            {
                DragUndoPoint = layer.CPoint;
            }
            else if (dragData.Key == _dNode)
            {
                DragUndoPoint = layer.DPoint;
            }
            
        }

        /// <summary>
        /// Each drag step passes the node's index and the new coordinates to MoveVertex. In
        /// OnLayerPropertyChanged, handle changes made while IsDraggingNode is set only redraw the
        /// indicator and do not re-warp the surface.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            var index = _nodes_.GetIndexByName(dragData.Key);
            var point = dragData.Value;
            MoveVertex(index, point.X, point.Y);
        }

        /// <summary>
        /// Base handling of the mouse-up runs first, then the final position is applied once more.
        /// A handle change then reaches warpSurface once IsDraggingNode is false.
        /// </summary>
        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, System.Windows.Point> dragData)
        {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            var index = _nodes_.GetIndexByName(dragData.Key);
            var point = dragData.Value;
            MoveVertex(index, point.X, point.Y);
        }

        /// <summary>
        /// location_Real is the click in map coordinates, which is the space the layer's handle
        /// points use.
        /// </summary>
        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            var geoLocation = e.location_Real;
            processMouseDown(geoLocation);
        }

        /// <summary>
        /// Commits the selection under the cursor and places the handles there, or explains why it
        /// cannot. It reads the fields the last mouse move left behind. In any mode without a
        /// usable layer and surface it beeps and shows a message, and it offers to create a layer
        /// when none of that kind exists.
        /// </summary>
        private void processMouseDown(System.Windows.Point geoLocation)
        {
            var layer = Layer as SurfaceWarp;
            if (layer.SelectionMode == SelectionMode.None)
            {
                return;
            }

            // clear potential selection in case control abandoned before finishing selection process
            layer.PotentialSelection = null;

            // Becomes true only when the project holds no boundary or region of the needed kind.
            // The message then turns into a yes/no question about creating one from the selected
            // surface.
            var canCreateLayer = false;

            BoundaryLayerVariables boundary = null;
            RegionLayerVariables region = null;
            RegionPolygon regionPart = null;

            bool canWarp = false;
            // This text is kept when layers exist and are active but the click is not on a surface
            // inside one of them, or no surface was found under the cursor.
            string msg = "Please choose a location on a design surface\nwithin an active boundary or region!";

            switch (layer.SelectionMode)
            {
                case SelectionMode.Boundary:
                {
                    boundary = _cursorLocationBoundary;
                        
                    canWarp = (boundary != null) && (_cursorLocationSurface != null);

                    // Any(b => b != null) is false when the list is empty or holds only nulls, and
                    // that is the case treated as having no boundary at all.
                    if (boundary == null && !layer.ProjVars.BoundaryLayers.Any(b => b != null))
                    {
                        msg = "You must create a boundary to apply design." + Environment.NewLine + "Do you want to create a boundary from selected surface?";
                        canCreateLayer = true;
                    }
                    else if (boundary == null && !layer.ProjVars.BoundaryLayers.Any(b => b.IsActive))
                    {
                        msg = "You must active a boundary to apply design";
                        ControlLayerManagement.Commands.ChangeLayerTabIndex.Execute(LayerTab.Boundaries, MapControl);
                    }
                    break;
                }
                // Region mode warps a whole region, so only the region and the surface are needed.
                // The region part found by the mouse move is ignored here.
                case SelectionMode.Region:
                    {
                        region = _cursorLocationRegion;
                        if (region != null)
                        {
                            canWarp = (region != null) && (_cursorLocationSurface != null);
                        }
                        else if (region == null && !layer.ProjVars.RegionLayers.Any(b => b != null))
                        {
                            msg = "You must create a region to apply design." + Environment.NewLine + "Do you want to create a region from selected surface?";
                            canCreateLayer = true;
                        }
                        else if (region == null && !layer.ProjVars.RegionLayers.Any(b => b.IsActive))
                        {
                            msg = "You must active a region to apply design";
                            ControlLayerManagement.Commands.ChangeLayerTabIndex.Execute(LayerTab.Regions, MapControl);
                        }
                        break;
                    }
                // Part mode also needs the polygon of the region under the cursor. A click inside
                // a region but on no part leaves canWarp false.
                case SelectionMode.RegionPart:
                    {
                        region = _cursorLocationRegion;
                        if (region != null)
                        {
                            regionPart = _cursorLocationRegionPart;

                            canWarp = (region != null) && (regionPart != null) && (_cursorLocationSurface != null);
                        }
                        else if (region == null && !layer.ProjVars.RegionLayers.Any(b => b != null))
                        {
                            msg = "You must create a region to apply design." + Environment.NewLine + "Do you want to create a region from selected surface?";
                            canCreateLayer = true;
                        }
                        else if (region == null && !layer.ProjVars.RegionLayers.Any(b => b.IsActive))
                        {
                            msg = "You must active a region to apply design";
                            ControlLayerManagement.Commands.ChangeLayerTabIndex.Execute(LayerTab.Regions, MapControl);
                        }
                        break;
                    }
            }

            if (canWarp)
            {
                // Acts only when boundary, region, part or surface differs from the current
                // selection. Clicking again inside the same selection on the same surface changes
                // nothing and does not move the handles.
                if (boundary != layer.SelectedBoundary || region != layer.SelectedRegion || regionPart != layer.SelectedRegionPart || _cursorLocationSurface != layer.SelectedSurface)
                {
                    // A pending undo backup means the previous surface still holds an unapplied
                    // warp. Yes commits it as a new layer and clears all warp state. No restores
                    // the previous surface through ResetWarpation.
                    if (_cursorLocationSurface != layer.SelectedSurface && (_surfaceUndoGrid != null))
                    {
                        if (MessageBox.Show("You have selected a different surface - would you like to keep adjustments made on previously selected surface?", "Surface Adjustments", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            ApplyWarpation();
                            DeleteCutFillSurface();
                            _surfaceOriginalGrid = null;
                            _clippedDesignSurface = null;
                            layer.SetWarp(0, 0, 0, 0, 0);
                            _surfaceUndoGrid = null;
                            _clippedSurfaceOriginalGrid = null;
                            _partSurfaceDiffLayer = null;
                            _designSurfaceDiffLayer = null;
                            layer.DesignSurfaceStatistics = null;
                            layer.PartStatistics = null;
                            layer.SetWarp(0, 0, 0, 0, 0);
                            layer.HaveWarp = false;
                        }
                        else
                        {
                            ResetWarpation(false);
                        }
                    }
                    // _clippedDesignSurface is cleared after the new selection is set, so the next
                    // warpSurface clips the surface to the new area.
                    layer.SetSelection(boundary, region, regionPart, _cursorLocationSurface);
                    _clippedDesignSurface = null;
                    

                    // Reuses the current centre-to-A distance so the handles keep their spread. On
                    // first use it is zero, and one fifth of the smaller view side is used
                    // instead. Example: a view 1000 wide and 600 high gives d1 = 120.
                    var d1 = layer.CenterToADistance;
                    if (d1 == 0)
                    {
                        d1 = Math.Min(MapControl.ViewCoordinatesReal.Width, MapControl.ViewCoordinatesReal.Height) / 5;
                    }

                    // The centre goes on the click, A at d1 toward smaller X, B at d1 toward
                    // larger X, C at d1 toward larger Y and D at d1 toward smaller Y.
                    layer.SetHandleLocations(geoLocation,
                        new System.Windows.Point(geoLocation.X - d1, geoLocation.Y),
                        new System.Windows.Point(geoLocation.X + d1, geoLocation.Y),
                        new System.Windows.Point(geoLocation.X, geoLocation.Y + d1),
                        new System.Windows.Point(geoLocation.X, geoLocation.Y - d1));
                }
            }
            else
            {
                // Audible cue for a click that could not select anything, shown before the
                // message.
                Beeper.Beep(470, 200);

                // Boundary mode offers LayerCreateBoundaryFromSelected. Both region modes offer
                // LayerCreateRegionFromSelected, and each gets the project's elevation layers.
                if (canCreateLayer)
                {
                    if (MessageBoxHelper.ShowResult(msg, "Warp Surface", MessageBoxButton.YesNo, MessageBoxImage.Hand, MessageBoxResult.None) == MessageBoxResult.Yes)
                    {
                        if (layer.SelectionMode == SelectionMode.Boundary)
                        {
                            ControlLayerManagement.Commands.LayerCreateBoundaryFromSelected.Execute(layer.ProjVars.ElevationLayers, MapControl);
                        }
                        else
                        {
                            ControlLayerManagement.Commands.LayerCreateRegionFromSelected.Execute(layer.ProjVars.ElevationLayers, MapControl);
                        }
                    }
                }
                else 
                {
                    MessageBoxHelper.Show(msg, "Warp Surface", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }

        /// <summary>
        /// Tracks what lies under the cursor for the current selection mode and hands it to the
        /// layer as the potential selection. It then shows a cross cursor when a click there could
        /// warp. With mode None it does nothing.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            var layer = Layer as SurfaceWarp;
            if (layer.SelectionMode == SelectionMode.None)
            {
                return;
            }

            var geoLocation = e.location_Real;

            GeometryLayerVariables tempLayer = null;
            RegionPolygon tempPart = null;
            bool canWarp = false;

            switch (layer.SelectionMode)
            {
                case SelectionMode.Boundary:
                    {
                        // Boundary mode clears the cursor region but leaves the cursor region part
                        // as it was. processMouseDown reads the part only in RegionPart mode.
                        _cursorLocationBoundary = BoundaryLayerVariables.FindEnclosingBoundary(
                                geoLocation,
                                layer.ProjVars.BoundaryLayers.Cast<BoundaryLayerVariables>().ToList(), true);
                        _cursorLocationRegion = null;

                        tempLayer = _cursorLocationBoundary;
                        canWarp = (_cursorLocationBoundary != null) && (_cursorLocationSurface != null);
                        break;
                    }
                case SelectionMode.Region:
                    {
                        _cursorLocationBoundary = null;
                        _cursorLocationRegion = RegionLayerVariables.FindEnclosingRegion(
                                geoLocation,
                                layer.ProjVars.RegionLayers.Cast<RegionLayerVariables>().ToList(),
                                true, out _cursorLocationRegionPart);

                        // tempPart stays null in Region mode, so the highlight covers the whole
                        // region rather than one part.
                        tempLayer = _cursorLocationRegion;
                        tempPart = null;
                        canWarp = (_cursorLocationRegion != null) && (_cursorLocationSurface != null);
                        break;
                    }
                case SelectionMode.RegionPart:
                    {
                        _cursorLocationBoundary = null;
                        _cursorLocationRegion = RegionLayerVariables.FindEnclosingRegion(
                                geoLocation,
                                layer.ProjVars.RegionLayers.Cast<RegionLayerVariables>().ToList(),
                                true, out _cursorLocationRegionPart);

                        tempLayer = _cursorLocationRegion;
                        tempPart = _cursorLocationRegionPart;
                        canWarp = (_cursorLocationRegion != null) && (tempPart != null) && (_cursorLocationSurface != null);
                        break;
                    }
            }

            // The surface under the cursor is found after the canWarp checks in the switch, so
            // those checks use the surface from the previous mouse move. Only original surfaces are
            // considered.
            _cursorLocationSurface = ElevationLayerVariables.FindTopSurface(
                geoLocation,
                layer.ProjVars.ElevationLayers.Cast<ElevationLayerVariables>().Where(ee => ee.SurfaceType == SurfaceType.OriginalSurface).ToList(), true);

            // The hovered layer, and the part in RegionPart mode, go to the layer as the
            // candidate. When the cursor is outside any layer, nulls are passed.
            layer.SetPotentialSelection(tempLayer, tempPart);

            updateCursor(canWarp);
        }

        /// <summary>
        /// Cross shows that a click can warp, Default that it cannot. The cursor is only assigned
        /// when it changes, so most mouse moves leave it alone.
        /// </summary>
        private void updateCursor(bool canFit)
        {
            var cursorType = MappingCursorType.Default;

            if (canFit)
            {
                cursorType = MappingCursorType.Cross;
            }
            if (MapControl.TypeOfCursor != cursorType)
            {
                MapControl.TypeOfCursor = cursorType;
            }
        }

        /// <summary>
        /// Redraws are driven by layer property changes in OnLayerPropertyChanged, so this override
        /// has nothing to do.
        /// </summary>
        public override void Update()
        {
        }

        /// <summary>
        /// Rebuilds the outline of the committed selection. The old shape layer is deleted first,
        /// so a cleared selection leaves nothing behind. Region shapes take ids after the boundary
        /// shapes: a boundary with two polygons gives ids 1 and 2, and region ids start at 3.
        /// </summary>
        private void updateSelection()
        {
            var layer = Layer as SurfaceWarp;
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);

            List<IShape> shapes;
            if (layer.SelectedBoundary != null)
            {
                shapes = createShapes(layer.SelectedBoundary, null, 
                    System.Windows.Media.Colors.Black, Brushes.Transparent, 5, DashStyles.Dash);
            }
            else
            {
                shapes = new List<IShape>();
            }

            if (layer.SelectedRegion != null)
            {
                shapes.AddRange(createShapes(layer.SelectedRegion, layer.SelectedRegionPart, 
                    System.Windows.Media.Colors.DarkRed, Brushes.Transparent, 4.5, DashStyles.Dot, shapes.Count + 1));
            }

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, shapes);
            MapControl.SetLayerZIndex(MapperLayerNameShapes, ZIndex);
        }

        /// <summary>
        /// Rebuilds the highlight of the hovered candidate in its own shape layer, one Z step above
        /// the committed selection. The layer is deleted first, so each early return leaves no
        /// highlight drawn.
        /// </summary>
        private void updatePotentialSelection()
        {
            var layer = Layer as SurfaceWarp;
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);

            if (layer.PotentialSelection == null) { return; }

            System.Windows.Media.Color lineColor;
            DashStyle dashStyle = DashStyles.Solid;
            double lineThickness;
            switch (layer.SelectionMode)
            {
                case SelectionMode.Boundary:
                {
                    // No highlight when the candidate is the area already selected, so it is not
                    // drawn twice.
                    if (layer.SelectedBoundary == layer.PotentialSelection) { return; }
                    lineColor = System.Windows.Media.Colors.Black;
                    lineThickness = 4;
                    break;
                        
                }
                case SelectionMode.Region:
                {
                    if (layer.SelectedRegion == layer.PotentialSelection) { return; }
                    lineColor = System.Windows.Media.Colors.Red;
                    lineThickness = 4;
                    break;
                }
                case SelectionMode.RegionPart:
                default:
                {
                    // RegionPart mode, and any other mode, compares parts rather than regions,
                    // because different parts of one region can be chosen separately.
                    if (layer.SelectedRegionPart == layer.PotentialSelectionPart) { return; }
                    lineColor = System.Windows.Media.Colors.Red;
                    lineThickness = 4;
                    break;
                }
            }

            var shapes = createShapes(layer.PotentialSelection, layer.PotentialSelectionPart, lineColor, POTENTIAL_SELECTED_AREA_BRUSH, lineThickness, dashStyle);

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, shapes);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, ZIndex + 1);
        }

        /// <summary>
        /// Draws the handles, the A-B and C-D arrows and a dash-dot-dot frame built from the handle
        /// geometry. A zero X on the centre or on A counts as handles not yet placed and skips the
        /// redraw.
        /// </summary>
        private void updateIndicator()
        {
            var layer = Layer as SurfaceWarp;

            if (layer.CenterPoint.X == 0 || layer.APoint.X == 0) { return; }

            // update the geometry of warping lines
            _aBLine.StartPoint = layer.APoint;
            _aBLine.EndPoint = layer.BPoint;
            _cDLine.StartPoint = layer.CPoint;
            _cDLine.EndPoint = layer.DPoint;

            // The indexes follow the order in which the node list added the handles: centre, A, B,
            // C, D.
            _nodes[0].CenterUtm = layer.CenterPoint;
            _nodes[1].CenterUtm = layer.APoint;
            _nodes[2].CenterUtm = layer.BPoint;
            _nodes[3].CenterUtm = layer.CPoint;
            _nodes[4].CenterUtm = layer.DPoint;

            // Only the four direction handles show a label; the centre square stays unlabelled.
            _nodes[0].DisplayName = false;
            _nodes[1].DisplayName = true;
            _nodes[2].DisplayName = true;
            _nodes[3].DisplayName = true;
            _nodes[4].DisplayName = true;

            _nodes[1].DisplayPointName = "A";
            _nodes[2].DisplayPointName = "B";
            _nodes[3].DisplayPointName = "C";
            _nodes[4].DisplayPointName = "D";

            // A new list built from the node list is passed to the map, together with the map
            // layer name for the handles.
            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_nodes.GetList()), true, true, 1.0);


            var iShapes = new List<IShape>() { _aBLine, _cDLine };

            // Frame corners: aPrime and dPrime lie CenterToADistance from C and D along
            // RotationAxisAngle + 180, and bPrime and cPrime lie CenterToBDistance from C and D
            // along RotationAxisAngle. That gives a quadrilateral through the C and D sides.
            var aPrime = GeoCalcs.MovePoint(layer.CPoint, layer.RotationAxisAngle + 180, layer.CenterToADistance);
            var dPrime = GeoCalcs.MovePoint(layer.DPoint, layer.RotationAxisAngle + 180, layer.CenterToADistance);

            var bPrime = GeoCalcs.MovePoint(layer.CPoint, layer.RotationAxisAngle, layer.CenterToBDistance);
            var cPrime = GeoCalcs.MovePoint(layer.DPoint, layer.RotationAxisAngle, layer.CenterToBDistance);

            // The four edges run D'-A', A'-B', B'-C', C'-D', which closes the frame. They use ids
            // 11 to 14 so they do not clash with the arrows' ids 1 and 2.
            iShapes.Add(new ShapeArrow(
                dPrime, aPrime, System.Windows.Media.Colors.Blue, 1, DashStyles.DashDotDot,
                false, false, null, 11));

            iShapes.Add(new ShapeArrow(
                aPrime, bPrime, System.Windows.Media.Colors.Blue, 1, DashStyles.DashDotDot,
                false, false, null, 12));

            iShapes.Add(new ShapeArrow(                 
                bPrime, cPrime, System.Windows.Media.Colors.Blue, 1, DashStyles.DashDotDot,
                false, false, null, 13));

            iShapes.Add(new ShapeArrow(
                cPrime, dPrime, System.Windows.Media.Colors.Blue, 1, DashStyles.DashDotDot,
                false, false, null, 14));

            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3, iShapes);
            // Z order: selection at ZIndex, candidate highlight one above, handle frame two above.
            MapControl.SetLayerZIndex(MapperLayerNameShapes3, ZIndex + 2);
        }

        /// <summary>
        /// Shape ids start at 1 when the caller gives none.
        /// </summary>
        private List<IShape> createShapes(GeometryLayerVariables layer, RegionPolygon part,
            System.Windows.Media.Color lineColor, System.Windows.Media.Brush fillBrush,
            double lineThickness, DashStyle dashStyle)
        {
            return createShapes(layer, part, lineColor, fillBrush, lineThickness, dashStyle, 1);
        }

        /// <summary>
        /// Builds one closed outline per ring with the given style, adding 1 to id for each shape.
        /// With a part, only that part's polygon is drawn, from the layer's vertices. Without a
        /// part, a region draws each ring from GetBoundaries and any other layer draws each
        /// polygon.
        /// </summary>
        private List<IShape> createShapes(GeometryLayerVariables layer, RegionPolygon part,
            System.Windows.Media.Color lineColor, System.Windows.Media.Brush fillBrush,
            double lineThickness, DashStyle dashStyle, int id)
        {
            var list = new List<IShape>();

            if (part != null)
            {
                var shape = new ShapePolyLineWithHoles(
                    new List<System.Windows.Point[]> { part.GetPoints(layer.Vertices), },
                    new double[1],
                    lineColor, fillBrush, lineThickness, dashStyle,
                    PenLineCap.Flat, null, id++);

                list.Add(shape);
            }
            else if (layer is RegionLayerVariables)
            {
                foreach (var boundary in ((RegionLayerVariables)layer).GetBoundaries())
                {
                    var shape = new ShapePolyLineWithHoles(
                        new List<System.Windows.Point[]> { boundary.ToArray(), },
                        new double[1],
                        lineColor, fillBrush, lineThickness, dashStyle, 
                        PenLineCap.Flat, null, id++);

                        list.Add(shape);
                }
            }
            else
            {
                foreach (var p in layer.Polygons)
                {
                    var shape = new ShapePolyLineWithHoles(
                        new List<System.Windows.Point[]> { p.GetPoints(layer.Vertices), },
                        new double[1],
                        lineColor, fillBrush, lineThickness, dashStyle,
                        PenLineCap.Flat, null, id++);

                    list.Add(shape);
                }
            }
            return list;
        }

        /// <summary>
        /// Removes the handles and all three shape layers: selection, candidate highlight and
        /// handle frame.
        /// </summary>
        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
        }

        /// <summary>
        /// Sends each change of a layer property to the matching redraw or re-warp. A notification
        /// is ignored while StateCounter has not moved since the last handled one. The counter is
        /// stored after the switch for every property name, including ones that are not handled.
        /// </summary>
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);

            var layer = Layer as SurfaceWarp;

            if (layer.StateCounter == _previousUpdateStateCounter)
            {
                return;
            }

            switch (args.PropertyName)
            {
                case "SelectionPropertyGroup":
                    {
                        updateSelection();
                        break;
                    }
                case "PotentialSelection":
                    {
                        updatePotentialSelection();
                        break;
                    }
                // Handle movement redraws the indicator at once. The surface is only re-warped
                // when no node is being dragged, so a drag does not trigger a full warp on every
                // step.
                case "RotationAxisAngle":
                case "CenterPoint":
                case "APoint":
                case "BPoint":
                case "CPoint":
                case "DPoint":
                    {
                        updateIndicator();
                        if (IsDraggingNode)
                        {
                            break;
                        }
                        warpSurface();
                        break;
                    }
                // Offsets and warp parameters change only the warped shape, not the handles, so
                // they re-warp without redrawing the indicator.
                case "CenterOffset":
                case "AOffset":
                case "BOffset":
                case "COffset":
                case "DOffset":
                case "ACOffset":
                case "ADOffset":
                case "BCOffset":
                case "BDOffset":
                case "ThinPlateRadialBasisFunction":
                case "CompactionRatio":
                    {
                        warpSurface();
                        break;
                    }
                case "ShowCutFillSurface":
                    {
                        showCutFillSurface();
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            _previousUpdateStateCounter = layer.StateCounter;
        }

        /// <summary>
        /// With no region layers, the region modes could never find anything, so the mode is forced
        /// to Boundary. The window binds straight to the layer.
        /// </summary>
        public override System.Windows.Window CreateControlWindow()
        {
            var layer = Layer as SurfaceWarp;

            if (layer.ProjVars.RegionLayers == null || layer.ProjVars.RegionLayers.Count == 0)
            {
                layer.SelectionMode = SelectionMode.Boundary;
            }

            return new WindowWarpSurface() { DataContext = Layer };
        }

        protected override void OnEditModeChange(
            OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
        {
            if (currentEditMode == OverlayEditMode.Create)
            {
                // On entering create mode, any handles and outlines left from earlier editing are
                // removed.
                Clear();

                // Change the state of the MapControl to indicate mouseover 
                // events (for the Designer and Selector to work together well)
                MapControl.IndicateVectorLayerMouseover = true;
            }
            else if (currentEditMode == OverlayEditMode.Edit)
            {
                // Change the state of the MapControl to not indicate mouseover 
                // events (for the Designer and Selector to work together well)
                MapControl.IndicateVectorLayerMouseover = false;
            }
        }

        /// <summary>
        /// Expects nine points and offsets in the order warpSurface builds them: centre, A, B, C,
        /// D, AC, BC, AD, BD. It adds interpolated control points along eight spans so long sides
        /// do not bend only at their ends. The spacing is the shortest centre-to-handle distance.
        /// Example: A and B at 100, C and D at 50 gives a spacing of 50, so centre to A gains one
        /// point at 50. New entries are appended to the lists passed in, and those same lists are
        /// returned.
        /// </summary>
        private Tuple<List<Point>, List<double>> padWarpPoints(List<Point> warpControlPoints, List<double> warpControlOffsets)
        {
            // add interpolated points along long sides between control points
            var p0 = warpControlPoints[0];
            var p1 = warpControlPoints[1];
            var p2 = warpControlPoints[2];
            var p3 = warpControlPoints[3];
            var p4 = warpControlPoints[4];
            var p5 = warpControlPoints[5];
            var p6 = warpControlPoints[6];
            var p7 = warpControlPoints[7];
            var p8 = warpControlPoints[8];

            var o0 = warpControlOffsets[0];
            var o1 = warpControlOffsets[1];
            var o2 = warpControlOffsets[2];
            var o3 = warpControlOffsets[3];
            var o4 = warpControlOffsets[4];
            var o5 = warpControlOffsets[5];
            var o6 = warpControlOffsets[6];
            var o7 = warpControlOffsets[7];
            var o8 = warpControlOffsets[8];

            var centerToADistance = GeoCalcs.Distance(p0, p1);
            var centerToBDistance = GeoCalcs.Distance(p0, p2);
            var centerToCDistance = GeoCalcs.Distance(p0, p3);
            var centerToDDistance = GeoCalcs.Distance(p0, p4);

            var minDistance = Math.Min(Math.Min(centerToADistance, centerToBDistance), Math.Min(centerToCDistance, centerToDDistance));

            // The first four spans run from the centre out to A, B, C and D. The next four run
            // from C to AC and BC and from D to AD and BD.
            var interpolated0 = interpolatePoints(p0, p1, o0, o1, minDistance);
                
            var interpolated1 = interpolatePoints(p0, p2, o0, o2, minDistance);
            var interpolated2 = interpolatePoints(p0, p3, o0, o3, minDistance);
            var interpolated3 = interpolatePoints(p0, p4, o0, o4, minDistance);

            var interpolated4 = interpolatePoints(p3, p5, o3, o5, minDistance);
            var interpolated5 = interpolatePoints(p3, p6, o3, o6, minDistance);
            var interpolated6 = interpolatePoints(p4, p7, o4, o7, minDistance);
            var interpolated7 = interpolatePoints(p4, p8, o4, o8, minDistance);

            if (interpolated0.Item1.Count > 0)
            {
                warpControlPoints.AddRange(interpolated0.Item1);
                warpControlOffsets.AddRange(interpolated0.Item2);
            }

            if (interpolated1.Item1.Count > 0)
            {
                warpControlPoints.AddRange(interpolated1.Item1);
                warpControlOffsets.AddRange(interpolated1.Item2);
            }
            if (interpolated2.Item1.Count > 0)
            {
                warpControlPoints.AddRange(interpolated2.Item1);
                warpControlOffsets.AddRange(interpolated2.Item2);
            }
            if (interpolated3.Item1.Count > 0)
            {
                warpControlPoints.AddRange(interpolated3.Item1);
                warpControlOffsets.AddRange(interpolated3.Item2);
            }
            if (interpolated4.Item1.Count > 0)
            {
                warpControlPoints.AddRange(interpolated4.Item1);
                warpControlOffsets.AddRange(interpolated4.Item2);
            }
            if (interpolated5.Item1.Count > 0)
            {
                warpControlPoints.AddRange(interpolated5.Item1);
                warpControlOffsets.AddRange(interpolated5.Item2);
            }
            if (interpolated6.Item1.Count > 0)
            {
                warpControlPoints.AddRange(interpolated6.Item1);
                warpControlOffsets.AddRange(interpolated6.Item2);
            }
            if (interpolated7.Item1.Count > 0)
            {
                warpControlPoints.AddRange(interpolated7.Item1);
                warpControlOffsets.AddRange(interpolated7.Item2);
            }

            return Tuple.Create(warpControlPoints, warpControlOffsets);
        }

        /// <summary>
        /// Returns points strictly between the two ends; the ends themselves are already control
        /// points. A span is split only when it is longer than 1.2 times the spacing. Example: a
        /// span of 250 with a spacing of 100 gives n = 2 (Convert.ToInt32 rounds 2.5 to the even
        /// number), so one point is added at 100 from the start.
        /// </summary>
        private Tuple<List<Point>, List<double>> interpolatePoints(Point aPoint, Point bPoint, 
            double aOffset, double bOffset, double distance)
        {
            var interpolatedPoints = new List<Point>();
            var interpolatedOffsets = new List<double>();

            // Points go at whole multiples of distance from aPoint, not evenly across the span.
            // Example: a span of 200 with spacing 50 gives n = 4 and points at 50, 100 and 150.
            var dab = GeoCalcs.Distance(aPoint, bPoint);
            if (dab > 1.2 * distance)
            {
                var n = Convert.ToInt32(dab/distance);
                for (var i = 1; i < n; ++i)
                {
                    var p1 = PolyLineUtils.Interpolate(aPoint, bPoint, (i * distance) / dab);
                    // Offsets are interpolated linearly between the two ends. Example: aOffset 0,
                    // bOffset 2, dab 200, spacing 50 give 0.5, 1.0 and 1.5.
                    var o1 = bOffset * ((i * distance) / dab) + aOffset * (dab - (i * distance)) / dab;
                    interpolatedPoints.Add(p1);
                    interpolatedOffsets.Add(o1);
                }
            }

            return Tuple.Create(interpolatedPoints, interpolatedOffsets);
        }

        /// <summary>
        /// Re-applies the whole warp from unwarped backups. It restores the surface and the clip,
        /// builds padded control points from the layer's handles and offsets, and warps the clip.
        /// The result is written back through LayerAddDesignElevation, and then statistics and the
        /// cut/fill display are refreshed. Nothing happens without a selected surface.
        /// </summary>
        private void warpSurface()
        {
            var layer = Layer as SurfaceWarp;

            var surface = layer.SelectedSurface;
            if (surface == null) { return; }

            if (_surfaceOriginalGrid == null)
            {
                // Before any backup exists, a warp whose centre and A to D offsets are all zero is
                // skipped, so no backups are taken. The AC, BC, AD and BD offsets are not checked
                // here.
                if (layer.CenterOffset == 0 &&
                    layer.AOffset == 0 &&
                    layer.BOffset == 0 &&
                    layer.COffset == 0 &&
                    layer.DOffset == 0)
                {
                    return;
                }
                // The first real warp takes the restore backup and, if none exists, the undo
                // backup. Both are taken before the surface is changed.
                _surfaceOriginalGrid = surface.GetGridState();

                if (_surfaceUndoGrid == null)
                {
                    _surfaceUndoGrid = surface.GetGridState();
                }
            }
            else
            {
                // Later warps first put back the grid from before the first warp, so the new
                // offsets replace the old ones rather than adding to them.
                surface.CopyFromGrid(_surfaceOriginalGrid.Grid);
            }

            // A boundary selection takes precedence; otherwise the region is used, with the part
            // applied when one is set.
            var selectedLayer = (LayerVariables)layer.SelectedBoundary ?? layer.SelectedRegion;

            if (_clippedDesignSurface == null)
            {
                // Clipping happens once per selection. If the clip fails it returns null, and the
                // method stops after the full surface has already been restored.
                _clippedDesignSurface = surface.ClipToBoundary(selectedLayer, layer.SelectedRegionPart, true);

                if (_clippedDesignSurface == null) { return; }
                _clippedSurfaceOriginalGrid = _clippedDesignSurface.GetGridState();
            }
            else
            {
                _clippedDesignSurface.CopyFromGrid(_clippedSurfaceOriginalGrid.Grid);
            }

            var warpControlPoints = new List<Point>()
            {
                layer.CenterPoint, layer.APoint, layer.BPoint, layer.CPoint, layer.DPoint,
                layer.ACPoint, layer.BCPoint, layer.ADPoint, layer.BDPoint
            };
            var warpControlOffsets = new List<double>()
            {
                layer.CenterOffset, layer.AOffset, layer.BOffset, layer.COffset, layer.DOffset,
                layer.ACOffset, layer.BCOffset, layer.ADOffset, layer.BDOffset
            };

            var padPoints = padWarpPoints(warpControlPoints, warpControlOffsets);

            // Only the clipped copy is warped, so the area outside the selection keeps its
            // restored heights.
            _clippedDesignSurface.WarpSurface(padPoints.Item1.ToArray(), padPoints.Item2.ToArray(),
                layer.ThinPlateRadialBasisFunction, layer.CompactionRatio, false);

            // The warped clip and the full surface go to LayerAddDesignElevation together with the
            // integer 1 and a false flag.
            var secondLayerPart = Tuple.Create(_clippedDesignSurface, surface, 1, false, (SerializableGridLayer)null);
            LayerAddDesignElevation.Execute(secondLayerPart, MapControl);

            // HaveWarp being true is what ResetWarpation and ApplyWarpation require before they
            // act.
            layer.HaveWarp = true;
            updateStatistics();
            showCutFillSurface();
        }

        /// <summary>
        /// Builds two statistics texts, one for the warped area and one for the whole surface. Each
        /// holds cut/fill totals, new-surface differences and the plane-fit slope. Both are
        /// measured against every active design surface. The stored difference layers are replaced
        /// each time, and the old one is removed from the map first.
        /// </summary>
        private void updateStatistics()
        {
            var layer = Layer as SurfaceWarp;

            var surface = layer.SelectedSurface;
            if (surface == null) { return; }

            // build list of cut/fill stats
            var surfaces = new List<ElevationLayerVariables>();
            foreach (ElevationLayerVariables s in layer.ProjVars.ElevationLayers)
            {
                if (s.IsActive && s.SurfaceType == SurfaceType.DesignSurface)
                {
                    surfaces.Add(s);
                }
            }

            // create temp cut/fill layer and get stats for part
            if (_partSurfaceDiffLayer != null)
            {
                // The previous part difference layer may still be on the map from
                // showCutFillSurface, so it is deleted before the field is replaced.
                DeleteCutFillSurface();
            }

            SerializableGridLayer gridLayer_new;
            // gridLayer_new is filled here and reused for the whole-surface text when the clip
            // covers the whole surface.
            _partSurfaceDiffLayer = ElevationLayerVariables.CreateDifferenceLayer(_clippedDesignSurface, surfaces, out gridLayer_new);
                       
            if (_partSurfaceDiffLayer == null)
            {
                layer.PartStatistics = null;
            }
            else
            {
                var cfStats = ElevationLayerVariables.CalculateCutFillStats(_partSurfaceDiffLayer.GridLayer, layer.CompactionRatio, null);
                var gridLayer_nsdStats = ElevationLayerVariables.CalculateNewSurfaceDifferencesStats(gridLayer_new, _clippedDesignSurface.GridLayer);

                var slopeStats = string.Empty;
                var coefficients = _clippedDesignSurface.FitPlane();
                if (coefficients != null)
                {
                    var directionOfMaxSlope = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(coefficients);
                    // Brings the bearing into 0 to 360 with one wrap either way. Example: -30
                    // becomes 330 and 370 becomes 10.
                    if (directionOfMaxSlope < 0)
                    {
                        directionOfMaxSlope += 360;
                    }
                    else if (directionOfMaxSlope > 360)
                    {
                        directionOfMaxSlope -= 360;
                    }

                    var percentSlopeInDirectionOfMaxSlope = PlaneCalcs.CalculatePercentSlopeAlongBearing(coefficients, directionOfMaxSlope);
                    // Only the bearing and the percent slope along it are supplied; the other four
                    // values are passed as NaN.
                    slopeStats = ElevationLayerVariables.FormatSlopeStats(Double.NaN, Double.NaN, Double.NaN, Double.NaN, directionOfMaxSlope, percentSlopeInDirectionOfMaxSlope);
                }

                var partStats = new System.Text.StringBuilder();

                partStats.AppendLine(cfStats);
                partStats.AppendLine(gridLayer_nsdStats);
                partStats.Append(slopeStats);
                
                layer.PartStatistics = partStats.ToString();
            }

            // create temp cut/fill layer and get stats for entire surface if warped surface != entire surface
            if (_clippedDesignSurface.GridLayer.Envelope != surface.GridLayer.Envelope)
            {
                _designSurfaceDiffLayer = ElevationLayerVariables.CreateDifferenceLayer(surface, surfaces, out gridLayer_new);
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
                var cfStats = ElevationLayerVariables.CalculateCutFillStats(_designSurfaceDiffLayer.GridLayer, layer.CompactionRatio, null);
                var gridLayer_nsdStats = ElevationLayerVariables.CalculateNewSurfaceDifferencesStats(gridLayer_new, surface.GridLayer);
                
                var slopeStats = string.Empty;
                var coefficients = surface.FitPlane();
                if (coefficients != null)
                {
                    var directionOfMaxSlope = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(coefficients);
                    if (directionOfMaxSlope < 0)
                    {
                        directionOfMaxSlope += 360;
                    }
                    else if (directionOfMaxSlope > 360)
                    {
                        directionOfMaxSlope -= 360;
                    }

                    var percentSlopeInDirectionOfMaxSlope = PlaneCalcs.CalculatePercentSlopeAlongBearing(coefficients, directionOfMaxSlope);
                    slopeStats = ElevationLayerVariables.FormatSlopeStats(Double.NaN, Double.NaN, Double.NaN, Double.NaN, directionOfMaxSlope, percentSlopeInDirectionOfMaxSlope);
                }

                var surfaceStats = new System.Text.StringBuilder();

                surfaceStats.AppendLine(cfStats);
                surfaceStats.AppendLine(gridLayer_nsdStats);
                surfaceStats.Append(slopeStats);

                layer.DesignSurfaceStatistics = surfaceStats.ToString();
            }
        }

        /// <summary>
        /// Puts the selected surface back to its state from before the first warp and removes the
        /// cut/fill layer. It does nothing without a selected surface, an undo backup or a current
        /// warp. With closing true, only the map surface is restored and the backups, statistics
        /// and offsets are kept. Otherwise all of them are cleared and the warp is zeroed.
        /// </summary>
        public void ResetWarpation(bool closing)
        {
            var layer = Layer as SurfaceWarp;
            var surface = layer.SelectedSurface;
            if (surface == null) { return; }

            if (_surfaceUndoGrid == null) { return; } // nothing to reset to
            if (!layer.HaveWarp) { return;}

            surface.CopyFromGrid(_surfaceUndoGrid.Grid);
            // The restored surface goes to LayerAddDesignElevation as both elements, with the
            // integer 0.
            var secondLayerPart = Tuple.Create(surface, surface, 0, false, (SerializableGridLayer)null);
            LayerAddDesignElevation.Execute(secondLayerPart, MapControl);

            DeleteCutFillSurface();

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
                layer.SetWarp(0, 0, 0, 0, 0);
                layer.HaveWarp = false;
            }
        }

        /// <summary>
        /// Copies the current, warped grid of the selected surface into a new elevation layer in
        /// meters. The copy goes to LayerAddDesignElevation with the true flag and the undo grid.
        /// This method clears no warp state; processMouseDown does that after calling it.
        /// </summary>
        public void ApplyWarpation()
        {
            var layer = Layer as SurfaceWarp;

            var surface = layer.SelectedSurface;
            if (surface == null) { return; }

            if (!layer.HaveWarp) { return;}

            var newSurface = new ElevationLayerVariables(false, 100, surface.GetGridState()) { DataUnits = "METERS" };

            var layerPart = Tuple.Create(newSurface, surface, 0, true, _surfaceUndoGrid);
            LayerAddDesignElevation.Execute(layerPart, MapControl);
        }

        /// <summary>
        /// Always removes the existing cut/fill layer first, so turning ShowCutFillSurface off, or
        /// having no difference layer, leaves none on the map. Otherwise the part difference layer
        /// is shown as an active, temporary difference surface.
        /// </summary>
        private void showCutFillSurface()
        {	
            DeleteCutFillSurface();

            var layer = Layer as SurfaceWarp;
            if (!layer.ShowCutFillSurface)
            {
                return;
            }

            if (_partSurfaceDiffLayer == null)
            {
                return;
            }

            _partSurfaceDiffLayer.IsTemporaryLayer = true;
            _partSurfaceDiffLayer.IsActive = true;
            _partSurfaceDiffLayer.SurfaceType = SurfaceType.DifferenceSurface;
            _partSurfaceDiffLayer.DisplayName = "Cut/Fill Surface";

            var layerPart = Tuple.Create(_partSurfaceDiffLayer, (ElevationLayerVariables)null, 0, false, (SerializableGridLayer)null);
            LayerAddDesignElevation.Execute(layerPart, MapControl);	
        }

        /// <summary>
        /// Removes the part difference layer from the project's elevation layers through
        /// LayersDelete. The field keeps its reference, so callers that must forget it set it to
        /// null themselves.
        /// </summary>
        public void DeleteCutFillSurface()
        {
            if (_partSurfaceDiffLayer == null)
            {
                return;
            }
            else
            {
                var layer = Layer as SurfaceWarp;
                var lll = new List<LayerVariables> {_partSurfaceDiffLayer};
                var tuple = Tuple.Create(layer.ProjVars.ElevationLayers, lll);
                LayersDelete.Execute(tuple, MapControl);
            }
        }

        /// <summary>
        /// Makes the current warped surface the new base. The restore backup and the clip are
        /// dropped and the warp is zeroed, so the next warp starts from the surface as it is now.
        /// The undo backup is kept, so ResetWarpation still returns to the state from before the
        /// first warp.
        /// </summary>
        public void ApplyWarp()
        {
            var layer = Layer as SurfaceWarp;

            _surfaceOriginalGrid = null;
            _clippedDesignSurface = null;
            layer.SetWarp(0, 0, 0, 0, 0);
        }

        #endregion
    }
}
