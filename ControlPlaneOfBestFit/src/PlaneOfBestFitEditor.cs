/*
 * Drives an interactive map overlay for designing elevation surfaces. Mouse moves and clicks pick
 * a boundary, region or region part, the pick starts a fit, and the result becomes a temporary
 * design elevation layer added through layer commands. setupLayers samples the active original
 * surfaces inside the pick into one grid per part and returns them as a queue.
 * CalculateBestFitAsync then dispatches on the design mode; each mode consumes DesignQueue from
 * the front, appends finished parts to PartResultList and hands the list to outputFitResult once
 * the queue is empty. Design surfaces are remembered per boundary, so a later fit on the same
 * boundary passes that surface to the add command. The control window should be created first,
 * since selection and parameter handlers read the controls it supplies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement;
using ControlLayerManagement.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using ControlOverlays.Models;
using GradeDesignProjectVariables;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using Shapes;
using Shapes2DHelper;
using SurfaceLib.HelperCode;
using TopoLib;
using static ControlOverlays.Utility;
using Commands = ControlLayerManagement.Commands;
using Point = System.Windows.Point;

namespace ControlPlaneOfBestFit
{
    /// <summary>	Editor for plane of best fits. </summary>
    public class PlaneOfBestFitEditor : OverlayEditor
    {
        /// <summary>
        /// Parts still waiting to be designed. setupLayers rebuilds it for each run, and every
        /// design mode reads element 0, attaches a result and removes it, so the list is empty when
        /// a run finishes normally. A null or empty queue stops CalculateBestFitAsync with an error
        /// message before any mode runs.
        /// </summary>
        public List<PlaneFitPartInfo> DesignQueue { get; set; }
        //	List to save and output result upon operation completion
        public List<PlaneFitPartInfo> PartResultList { get; set; }
        //	Design parameters are separate from the managed layer -- there don't seem to be any
        //	controls that really need a shared layer (and probably would just make the XAML
        //	more complex).
        public SurfaceDesignParameters DesignParameters { get; set; }
        /// <summary>
        /// Item1 is the lowest and Item2 the highest elevation across the active source surfaces,
        /// as computed by setupLayers for the current run.
        /// </summary>
        public Tuple<double, double> Range { get; set; }

        /// <summary>
        /// Feature name passed to every telemetry call made by this editor.
        /// </summary>
        public const string TOOL_NAME = "SurfaceDesign";
        /// <summary>
        /// Name of the raster layer holding the cut/fill preview. ShowCutFillSurface deletes any
        /// layer with this name before drawing, so at most one preview exists at a time.
        /// </summary>
        public const string TEMP_CUTFILL_SURFACE_NAME = "Temporary Cut/Fill Surface";
        /// <summary>
        /// Internal layer name given to the warning overlay built when a Multi-Fit leaves strips
        /// unsolved.
        /// </summary>
        public const string TEMP_WARNING_OVERLAY_NAME = "Temporary Problem Area Highlighting";
        /// <summary>
        /// Display name shown to the user for that same warning overlay.
        /// </summary>
        public const string WARNING_OVERLAY_NAME = "Problem Areas";
        //  Amount of Cut Fill Allowable error:
        public const double CUT_FILL_MAX_ERROR = 0.010; // 1% clip both cut and fill
        #region Members:
        /// <summary>
        /// Pixel budget for a draft OmniFit. CreateOmniFitDesign halves the resolution until the
        /// part's cell count fits under this, unless OverrideMaxPixels supplies a different limit.
        /// </summary>
        private const int DRAFT_PIXELS_OPTIMISED = 50000;
        /// <summary>
        /// Pixel budget for a final OmniFit, used when DraftOmniFit is off. Example: a part with
        /// 150000 cells stays at full resolution here, but would be halved twice (about 9375 cells)
        /// under the draft budget.
        /// </summary>
        private const int FINAL_PIXELS_OPTIMISED = 200000;

        /// <summary>
        /// Controls panel taken from the control window in CreateControlWindow. Its
        /// DesignParameters object is the one whose PropertyChanged events this editor reacts to.
        /// </summary>
        private ctrlPlaneOfBestFitControls _planeOfBestFitControls;
        /// <summary>
        /// Design surface created for each boundary. getCurrentDesignSurface looks up the selected
        /// boundary here to decide between creating a new surface and updating the existing one;
        /// deleting a surface removes its entry.
        /// </summary>
        private readonly Dictionary<BoundaryLayerVariables, ElevationLayerVariables> _designSurfaces = new();//list of designSurfaces
        /// <summary>
        /// Every design surface this editor has output. getSourceElevationLayers excludes these so
        /// fits always read original terrain, and the same list instance is handed to the layer
        /// data as its ElevationLayers.
        /// </summary>
        private readonly List<ElevationLayerVariables> _createdDesignSurfaces = new();//list of designSurfaces
        /// <summary>
        /// Fitter for the part currently in directional mode. A new instance is created for each
        /// part, and the completion handler reads results from this field rather than from the
        /// event sender.
        /// </summary>
        private ElevationGridToDirectionalPlaneOfBestFit _elevationGridToDirectionalPlaneOfBestFit;

        /// <summary>
        /// Window created by CreateControlWindow. The output and statistics methods check it for
        /// null before adding tabs, though outputFitResult sets tab visibility through it directly.
        /// </summary>
        private WindowSurfaceDesign _controlWindow;
        /// <summary>
        /// Surface last produced or updated for the selected boundary. The cut/fill preview and
        /// DeleteCurrentDesignSurface work on this surface; it becomes null when a Clear removes it
        /// or it is deleted.
        /// </summary>
        private ElevationLayerVariables _activeDesignSurface;
        /// <summary>
        /// Start time of the current run, reset in CalculateBestFitAsync and used to report the
        /// elapsed preview time when several parts are merged.
        /// </summary>
        private DateTime _started = DateTime.UtcNow;

        /// <summary>
        /// Set on each mouse down from the modifier keys and passed to outputFitResult. When it
        /// equals Clear, setupLayers builds a selection mask of ones instead of reading elevations.
        /// </summary>
        private SurfaceOperation _currentFitOperation;
        /// <summary>
        /// First donor surface in layer order for the current pick. Its display name, via
        /// formatOutputName, becomes the name of every design surface produced from this pick.
        /// </summary>
        private ElevationLayerVariables _currentFirstDonor;

        /// <summary>
        /// Warning overlay most recently added to the project. DeleteWarningLayer removes it before
        /// most runs, so only one warning overlay stays visible.
        /// </summary>
        private ElevationLayerVariables _existingWarningLayer;
        /// <summary>
        /// Arguments for adding the warning overlay, in the same tuple shape outputFitResult uses
        /// for the design surface. Built by the Multi-Fit pass and consumed once, after the design
        /// surface has been added.
        /// </summary>
        private Tuple<ElevationLayerVariables, ElevationLayerVariables, int, bool, SerializableGridLayer> _warningLayerParameters;
        /// <summary>
        /// Message box action queued together with the warning overlay; outputFitResult invokes it
        /// once and clears it, so the prompt follows the visible result.
        /// </summary>
        private Action _warningPrompt;

        /// <summary>
        /// Boundary under the cursor, refreshed on every mouse move and read by the next mouse
        /// down, so a click uses whatever the last move found.
        /// </summary>
        private BoundaryLayerVariables _cursorLocationBoundary;
        /// <summary>
        /// Region under the cursor, cached the same way as the boundary.
        /// </summary>
        private RegionLayerVariables _cursorLocationRegion;
        /// <summary>
        /// Region polygon under the cursor, filled by findRegion through its out parameter.
        /// </summary>
        private RegionPolygon _cursorLocationRegionPart;
        /// <summary>
        /// Map point where the slope indicator's base is moved once the result is output. A click
        /// stores the click location; the apply button stores the current base point.
        /// </summary>
        private Point _fitApplyLocation;
        /// <summary>
        /// Progress handler captured from the busy status at the start of a run and invoked by the
        /// directional and Multi-Fit modes.
        /// </summary>
        private ProgressChangedEventHandler _progressChangedEventHandler;
        #endregion

        /// <summary>
        /// All state beyond the base class is set up lazily or by CreateControlWindow, so the
        /// constructor only forwards its arguments.
        /// </summary>
        public PlaneOfBestFitEditor(MapControl mapper, PlaneOfBestFitData layer) : base(mapper, layer)
        { }

        /// <summary>
        /// Typed view of the managed layer; it is null when the layer is not plane-of-best-fit
        /// data, and almost every handler dereferences it.
        /// </summary>
        private PlaneOfBestFitData _data => Layer as PlaneOfBestFitData;

        #region Private for managing drag-able Nodes:
        /// <summary>
        /// Key returned by NodeList.Add for the square base node; drag events compare their key
        /// against it to decide which undo point to record.
        /// </summary>
        private string _baseNode;//Start Point;
        /// <summary>
        /// Key of the triangle node that sets the manual slope direction.
        /// </summary>
        private string _angleNode;//End Point;
        private NodeList _nodes;
        /// <summary>
        /// Creates the node list on first use and adds the base node first and the angle node
        /// second. updateSlopeIndicator relies on that order when it indexes [0] and [1], so new
        /// nodes must be added after these two.
        /// </summary>
        private NodeList _nodes_
        {
            get
            {
                if (_nodes == null)
                {
                    _nodes = new NodeList(Layer.MapperId);
                    _baseNode = _nodes.Add(DraggablePointTypes.Square, NODE_COLOR, 12);
                    _angleNode = _nodes.Add(DraggablePointTypes.Triangle, NODE_COLOR, 14);
                }
                return _nodes;
            }
        }
        #endregion
        #region private for managing interactive shapes
        /// <summary>
        /// Arrow drawn from the base point to the manual angle point. It is created on first use
        /// through _manualLine_ and kept for the editor's life, so updates only change its
        /// properties.
        /// </summary>
        private ShapeArrow _manualLine;//displays the manual angle
        private ShapeArrow _autoLine;//displays the automatic angle
        /// <summary>
        /// Created with id 1; the six indicator shapes use ids 1 to 6 within the same interactive
        /// layer.
        /// </summary>
        private ShapeArrow _manualLine_ => _manualLine ??
            (_manualLine = new ShapeArrow(new Point(), new Point(),
                    Colors.Blue, 2, DashStyles.Solid, false, true, null, 1));
        /// <summary>
        /// Arrow from the base point to the fitted plane's direction point, created with id 2.
        /// </summary>
        private ShapeArrow _autoLine_ => _autoLine ??
            (_autoLine = new ShapeArrow(new Point(), new Point(),
                    Colors.DarkRed, 2, DashStyles.Solid, false, true, null, 2));

        /// <summary>
        /// Label at the end of the automatic arrow, created with id 3.
        /// </summary>
        private ShapeText _autoLineText;//displays the automatic angle text
        private ShapeText _manualLineText;//displays the manual angle text
        /// <summary>
        /// The "%" text is only an initial value; updateSlopeIndicator overwrites it on every call.
        /// </summary>
        private ShapeText _autoLineText_ => _autoLineText ??
            (_autoLineText = new ShapeText(new Point(), "%", Colors.Black, null, 12) { Offset = 12, Id = 3 });
        /// <summary>
        /// Label at the end of the manual arrow, created with id 4.
        /// </summary>
        private ShapeText _manualLineText_ => _manualLineText ??
            (_manualLineText = new ShapeText(new Point(), "%", Colors.Black, null, 12) { Offset = 12, Id = 4 }
        );

        /// <summary>
        /// Arc drawn around the base point between the manual and fitted directions, created with
        /// id 5.
        /// </summary>
        private ShapeCircleArc _angleShape;
        private ShapeCircleArc _angleShape_ => _angleShape ??
            (_angleShape = new ShapeCircleArc(new Point(), 0, 0, 0, new SolidColorBrush(MeasurementColor), MeasurementThickness, null)
            { Id = 5 }
        );
        /// <summary>
        /// Here the underscore-suffixed name is the backing field and _angleText is the property
        /// that creates it on first use, the reverse of the other shapes in this region.
        /// </summary>
        private ShapeText _angleText_;
        /// <summary>
        /// Label for the arc, created with id 6.
        /// </summary>
        private ShapeText _angleText => _angleText_ ?? (_angleText_= new ShapeText(new Point(0,0), "", Colors.Black, null, 10) { Id = 6 });

        #endregion
        #region Overriden Events:
        public override MappingCursorType CreateCursor => MappingCursorType.Cross;

        public override MappingCursorType EditCursor => MappingCursorType.Cross;

        /// <summary>
        /// Subscribes to map selection and key events once; the _active guard stops a second call
        /// from adding duplicate handlers before the base class activates.
        /// </summary>
        protected override void Activate()
        {
            if (_active) return;
            MapControl.SelectionChangedEvent += onElevationsSelectionChanged;
            MapControl.KeyDown += onKeyDown;
            MapControl.KeyUp += onKeyUp;
            
            base.Activate();
        }

        /// <summary>
        /// Removes the same handlers that Activate added and restores the default cursor, since
        /// this editor changes the cursor on every mouse move.
        /// </summary>
        protected override void Deactivate()
        {
            if (!_active) return;
            MapControl.SelectionChangedEvent -= onElevationsSelectionChanged;
            MapControl.KeyDown -= onKeyDown;
            MapControl.KeyUp -= onKeyUp;
            MapControl.TypeOfCursor = MappingCursorType.Default;
            base.Deactivate();
        }

        /// <summary>
        /// Records where the dragged node was before the drag so the base class can undo the move;
        /// only the base and angle nodes have undo points.
        /// </summary>
        protected override void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseDown(sender, dragData);
            if (dragData.Key == _baseNode)
                DragUndoPoint = _data.BasePointUtm;
            else if (dragData.Key == _angleNode)
                DragUndoPoint = _data.RotationPoint;
        }

        /// <summary>
        /// Moves the vertex while dragging; the final argument is true here and false on mouse up.
        /// Keys that are not in the node list, and drags before any node exists, are ignored.
        /// </summary>
        protected override void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            if (_nodes == null) return;
            int i = _nodes.GetIndexByName(dragData.Key);
            if (i == -1) return;
            Point p = dragData.Value;
            MoveVertex(i, p.X, p.Y, true);
        }

        protected override void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData)
        {
            base.MapControl_DraggablePointMouseUpEvent(sender, dragData);
            // Looks the node up by the same key used while dragging, then commits the final
            // position.
            int i = _nodes.GetIndexByName(dragData.Key);
            Point p = dragData.Value;
            MoveVertex(i, p.X, p.Y, false);
        }

        /// <summary>
        /// Only the real-world coordinates of the click are used; screen position is not needed.
        /// </summary>
        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            Point p = e.location_Real;
            processMouseDown(p);
        }

        /// <summary>
        /// Turns a click into a selection. The cursor-location layers cached by the last mouse move
        /// must satisfy the current selection mode; if they do, the click location is saved and
        /// SetSelection is called, and OnLayerPropertyChanged answers a "Selection" change by
        /// redrawing and running a fit. Otherwise the user hears a beep and sees a message,
        /// possibly with an offer to create the missing boundary or region.
        /// </summary>
        private void processMouseDown(Point geoLocation)
        {
            if (_data.SelectionMode == SelectionMode.None) return;
            // The hover highlight is dropped on every click, whether or not the click leads to a
            // selection.
            _data.PotentialSelection = null;
            // Modifier keys are read at click time, not from the cached mouse-move state.
            bool currentIsShift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            bool currentIsCtrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            // Shift (add) and Ctrl (merge) both update the design layer; a plain click replaces it.
            _currentFitOperation = currentIsShift ? SurfaceOperation.Merge
              : currentIsCtrl ? SurfaceOperation.Merge : SurfaceOperation.Replace;
            // The message is chosen per mode below and is only shown when no location was found.
            string message = string.Empty;
            bool isPrompt = false;

            BoundaryLayerVariables boundary = null; RegionLayerVariables region = null; RegionPolygon regionPart = null;
            bool haveLocation = false;
            switch (_data.SelectionMode)
            {
                // A boundary click succeeds whenever the cursor was inside an active boundary.
                case SelectionMode.Boundary:
                    boundary = _cursorLocationBoundary;
                    haveLocation = boundary != null;
                    message = "Your design must occur within an active boundary!";
                    // With no boundary under the cursor: if the project has no boundary layers at
                    // all, the user is asked whether to create one; if boundaries exist but none
                    // is active, the layer panel switches to the Boundaries tab instead.
                    if (boundary == null && !_data.ProjVars.BoundaryLayers.Any(b => b != null))
                    {
                        message = "You must create a boundary to apply design." + Environment.NewLine + "Do you want to create a boundary from selected surface?";
                        isPrompt = true;
                    }
                    else if (boundary == null && !_data.ProjVars.BoundaryLayers.Any(b => b.IsActive))
                    {
                        message = "You must active a boundary to apply design";
                        Commands.ChangeLayerTabIndex.Execute(LayerTab.Boundaries, MapControl);
                    }

                    break;
                // A whole-region click needs both a region and a boundary under the cursor;
                // regionPart stays null so the whole region is selected.
                case SelectionMode.Region:
                    region = _cursorLocationRegion;
                    if (region != null)
                    {
                        boundary = _cursorLocationBoundary;
                        regionPart = null;
                        haveLocation = boundary != null && region != null;
                        message = "Your design must occur within an active boundary and an active region!";
                    }
                    else
                    {
                        message = "Your design must occur within an active region!";
                        // Same fallbacks as for boundaries, applied to regions: offer to create
                        // one when none exists, or switch to the Regions tab when none is active.
                        if (region == null && !_data.ProjVars.RegionLayers.Any(b => b != null))
                        {
                            message = "You must create a region to apply design." + Environment.NewLine + "Do you want to create a region from selected surface?";
                            isPrompt = true;
                        }
                        else if (region == null && !_data.ProjVars.RegionLayers.Any(b => b.IsActive))
                        {
                            message = "You must activate a region to apply design";
                            Commands.ChangeLayerTabIndex.Execute(LayerTab.Regions, MapControl);
                        }
                    }

                    break;
                // Same checks as Region mode, but the polygon under the cursor is kept so only
                // that part is selected.
                case SelectionMode.RegionPart:
                    region = _cursorLocationRegion;
                    if (region != null)
                    {
                        boundary = _cursorLocationBoundary;
                        regionPart = _cursorLocationRegionPart;
                        // A click is accepted when a boundary and region were found, even if the
                        // cached part is null.
                        haveLocation = boundary != null && region != null;
                        message = "Your design must occur within an active boundary and an active region!";
                    }
                    else
                    {
                        message = "Your design must occur within an active region!";
                        if (region == null && !_data.ProjVars.RegionLayers.Any(b => b != null))
                        {
                            message = "You must create a region to apply design." + Environment.NewLine + "Do you want to create a region from selected surface?";
                            isPrompt = true;
                        }
                        else if (region == null && !_data.ProjVars.RegionLayers.Any(b => b.IsActive))
                        {
                            message = "You must activate a region to apply design";
                            Commands.ChangeLayerTabIndex.Execute(LayerTab.Regions, MapControl);
                        }
                    }

                    break;
            }
            if (haveLocation)
            {
                // Clicks during a running computation are ignored.
                if (Layer.BusyStatus.ShowBusyIndicator)
                    return;
                _fitApplyLocation = geoLocation;//Save off where the button was clicked so we can put this temp location on the design label when it applies.
                // Stores the boundary, region and part on the layer data; the fit itself starts
                // from the property change that follows.
                _data.SetSelection(boundary, region, regionPart);
            }
            else
            {
                Beeper.Beep(470, 200);
                if (isPrompt)
                {
                    // Only the "create" messages use Yes/No. A Yes in boundary mode creates a
                    // boundary from the selected elevation layers; in the region modes it creates
                    // a region.
                    if (MessageBoxHelper.ShowResult(message, "Design surface error", MessageBoxButton.YesNo, MessageBoxImage.Error)
                        == MessageBoxResult.Yes)
                    {
                        if (_data.SelectionMode == SelectionMode.Boundary)
                        {
                            Commands.LayerCreateBoundaryFromSelected.Execute(_data.ProjVars.ElevationLayers, MapControl);
                            return;
                        }

                        Commands.LayerCreateRegionFromSelected.Execute(_data.ProjVars.ElevationLayers, MapControl);
                    }
                }
                else
                {
                    // Plain errors, such as no active boundary or region under the cursor, only
                    // need acknowledgement.
                    MessageBoxHelper.Show(message, "Design surface error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Refreshes the cached boundary, region and part under the cursor on every move, then
        /// shows a hover highlight and a cursor that tells the user whether a click would be
        /// accepted.
        /// </summary>
        protected override void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e)
        {
            if (_data.SelectionMode == SelectionMode.None) return;
            Point p = e.location_Real;
            // findBoundary returns the first active boundary layer, in collection order, with a
            // polygon containing the point.
            _cursorLocationBoundary = findBoundary(p) as BoundaryLayerVariables;
            _cursorLocationRegion = findRegion(p, out _cursorLocationRegionPart);
            GeometryLayerVariables layer = null;
            RegionPolygon part = null;
            var haveLocation = false;
            switch (_data.SelectionMode)
            {
                case SelectionMode.Boundary:
                    layer = _cursorLocationBoundary;
                    haveLocation = _cursorLocationBoundary != null;
                    break;
                case SelectionMode.Region:
                    layer = _cursorLocationRegion;
                    part = null;
                    // Regions must lie inside a boundary for a fit, so region modes also require a
                    // boundary under the cursor.
                    haveLocation = _cursorLocationBoundary != null && _cursorLocationRegion != null;
                    break;
                case SelectionMode.RegionPart:
                    layer = _cursorLocationRegion;
                    part = _cursorLocationRegionPart;
                    // Unlike a click, hovering in RegionPart mode also requires a polygon, so the
                    // cursor shows no-fit when the part is missing.
                    haveLocation = _cursorLocationBoundary != null && _cursorLocationRegion != null && part != null;
                    break;
            }
            // Setting the potential selection raises the PotentialSelection change handled in
            // OnLayerPropertyChanged, which redraws the hover outline.
            _data.SetPotentialSelection(layer, part);
            updateCursor(haveLocation);
        }

        /// <summary>
        /// Picks NoCross when no fit is possible, otherwise CrossA with Shift held, CrossR with
        /// Ctrl held, and Cross with neither; Shift wins if both are held.
        /// </summary>
        private void updateCursor(Boolean canFit)
        {
            bool currentIsShift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            bool currentIsCtrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
            MappingCursorType typeOfCursor = MappingCursorType.NoCross;
            if (canFit)
                typeOfCursor = currentIsShift ? MappingCursorType.CrossA
                    : currentIsCtrl ? MappingCursorType.CrossR : MappingCursorType.Cross;
            // Assigning only on change avoids resetting the map cursor on every mouse move.
            if (MapControl.TypeOfCursor != typeOfCursor)
                MapControl.TypeOfCursor = typeOfCursor;
        }

        /// <summary>
        /// Recomputes whether a click would succeed from the cached locations, for key events that
        /// change the cursor without moving the mouse. RegionPart is treated like Region here and
        /// does not check the cached part.
        /// </summary>
        private void updateCursor()
        {
            Boolean haveLocation;
            switch (_data.SelectionMode)
            {
                case SelectionMode.Boundary:
                    haveLocation = _cursorLocationBoundary != null;
                    break;
                case SelectionMode.Region:
                case SelectionMode.RegionPart:
                default:
                    haveLocation = _cursorLocationBoundary != null && _cursorLocationRegion != null;
                    break;
            }
            updateCursor(haveLocation);
        }

        public override void Update() { }

        /// <summary>
        /// Redraws the current selection from scratch in its own vector layer: the boundary as a
        /// thick black dashed outline and any region in dark red dots on top.
        /// </summary>
        private void updateSelection()
        {
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            // Selected boundary
            List<IShape> shapes = _data.SelectedBoundary != null ? 
                createShapes(_data.SelectedBoundary, null, Colors.Black, Brushes.Transparent, 5, DashStyles.Dash) : 
                new List<IShape>();

            // Region shape ids start after the boundary's, so with 2 boundary polygons the region
            // polygons get ids 3, 4 and so on.
            if (_data.SelectedRegion != null)
                shapes.AddRange(createShapes(_data.SelectedRegion, _data.SelectedRegionPart, Colors.DarkRed, Brushes.Transparent, 4.5, DashStyles.Dot, shapes.Count+1));
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes, shapes);
            // The selection layer sits at the editor's base z-index, below the hover layer and the
            // slope indicator.
            MapControl.SetLayerZIndex(MapperLayerNameShapes, ZIndex);
        }

        /// <summary>
        /// Translucent yellow, alpha 64 of 255, filling the shape under the cursor.
        /// </summary>
        private static readonly Brush POTENTIAL_SELECTED_AREA_BRUSH = new SolidColorBrush(Color.FromArgb(64,255, 255, 0));
        /// <summary>
        /// Translucent red, alpha 64 of 255, filling the part whose result tab is selected.
        /// </summary>
        private static readonly Brush FITTED_AREA_BRUSH = new SolidColorBrush(Color.FromArgb(64,255, 0, 0));

        /// <summary>
        /// Draws the hover highlight in the second vector layer. Nothing is drawn when the hovered
        /// item is already the current selection, so the selected area never gets a second outline.
        /// </summary>
        private void updatePotentialSelection()
        {
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            if (_data.PotentialSelection == null) return;
            Color color;
            DashStyle dashStyle = DashStyles.Solid; double lineThickness;
            switch (_data.SelectionMode)
            {
                case SelectionMode.Boundary:
                    // Boundaries are compared by reference against the selected boundary.
                    if (_data.SelectedBoundary == _data.PotentialSelection) return;
                    color = Colors.Black;
                    lineThickness = 4d;
                    break;
                case SelectionMode.Region:
                    if (_data.SelectedRegion == _data.PotentialSelection) return;
                    color = Colors.Red;
                    lineThickness = 4d;
                    break;
                default:
                    //SelectionMode.RegionPart
                    if (_data.SelectedRegionPart == _data.PotentialSelectionPart) return;
                    color = Colors.Red;
                    lineThickness = 4d;
                    break;
            }
            var shapes = createShapes(_data.PotentialSelection, _data.PotentialSelectionPart, color, POTENTIAL_SELECTED_AREA_BRUSH, lineThickness, dashStyle);
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, shapes);
            // One level above the selection outlines, so the hover fill covers them.
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, ZIndex+1);
        }

        /// <summary>
        /// Fills the given layer or part in translucent red with no outline. It uses the same
        /// vector layer as the hover highlight, so each replaces the other; a null layer only
        /// clears it.
        /// </summary>
        private void indicateFitPart(GeometryLayerVariables layer, RegionPolygon part)
        {
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            if (layer == null) return;
            var color = Colors.Transparent;
            var dashStyle = DashStyles.Solid; double lineThickness =0;
            var shapes = createShapes(layer, part, color, FITTED_AREA_BRUSH, lineThickness, dashStyle);
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes2, shapes);
            MapControl.SetLayerZIndex(MapperLayerNameShapes2, ZIndex + 1);
        }

        /// <summary>
        /// Rebuilds the slope indicator: an arc and label between the manual and fitted directions,
        /// the manual and automatic arrows with labels, and the two draggable nodes. Shapes that
        /// should be hidden stay in the list with zero width or empty text, so the set of shapes in
        /// the layer never changes.
        /// </summary>
        private void updateSlopeIndicator()
        {
            // A base X of zero is treated as meaning no indicator position has been set yet.
            if (_data.BasePointUtm.X == 0) return;

            // Whether the base point lies over a surface decides if the fitted direction, colour
            // and labels are shown.
            Boolean overSurface = _data.IsOverSurface;

            #region The angle indicator-------------------------------------
            Point basePoint = _data.BasePointUtm;
            // GetArcAngles returns the label direction and fills the arc's start and stop angles
            // from the rotation, base and fitted direction points.
            double textAngle = GetArcAngles(_data.RotationPoint, basePoint, _data.FitPlaneAnglePoint, out double startAngle, out double stopAngle);
            _angleShape_.Center = basePoint;
            _angleShape_.Radius = 28;
            _angleShape_.StartAngle = startAngle;
            _angleShape_.StopAngle = stopAngle;
            // The arc span in degrees. Example: start 350 and stop 20 give 330, which the check
            // below turns into 30 with the label moved opposite.
            double angle = Math.Abs(startAngle - stopAngle);
            // The shorter arc is shown, and its label is moved to the opposite side.
            if (angle > 180)
            {
                angle = 360 - angle;
                textAngle += 180;
            }

            _angleText.Location = basePoint;
            _angleText.Text = FormatAngleDeg(angle);
            _angleText.Offset = 18;
            _angleText.OffsetAngle = textAngle;
            _angleText.TextAngle = 0;
            // The arc and its label are only visible in manual mode over a surface; otherwise the
            // arc gets zero width and the label empty text.
            if (_data.SlopeIndicatorMode == SlopeIndicatorMode.Manual && overSurface)
            {
                _angleShape_.BoundaryWidth = MeasurementThickness;
                _angleText.Text = FormatAngleDeg(angle);
            }
            else
            {
                _angleShape_.BoundaryWidth = 0;
                _angleText.Text = "";
            }
            #endregion

            #region The manual line to angle---------------------------------
            // The manual arrow always runs from the base point to the manual angle point, but has
            // width only in manual mode.
            _manualLine_.StartPoint = _data.BasePointUtm;
            _manualLine_.EndPoint = _data.ManualAnglePoint;
            _manualLine_.LineColor = _data.LineColor;
            _manualLine_.LineWidth = _data.SlopeIndicatorMode == SlopeIndicatorMode.Manual ? _data.LineThickness : 0;
            _manualLineText_.Location = _data.ManualAnglePoint;
            // The label's text angle follows the arrow's direction, and its offset points 90
            // degrees from that so the text sits beside the arrow tip.
            _manualLineText_.TextAngle = GetTextAngle(AngleCalcs.GetVectorDirectionsInDegree(_manualLine_.StartPoint, _manualLine_.EndPoint));
            _manualLineText_.OffsetAngle = _manualLineText_.TextAngle + 90;
            if (_data.SlopeIndicatorMode == SlopeIndicatorMode.Manual)
                _manualLineText_.Text = FormatAngleDeg(_data.ManualSlopeAngle);
            else
                _manualLineText_.Text = "";
            #endregion

            #region The Automatic line---------------------------------------
            _autoLine_.StartPoint = _data.BasePointUtm;
            _autoLine_.EndPoint = _data.FitPlaneAnglePoint;
            // Grey marks a fitted direction that is not over a surface.
            _autoLine_.LineColor = overSurface ? _data.AutoSlopeLineColor : Colors.Gray;
            // Shown in automatic mode, or in any mode when over a surface. Example: manual mode
            // with the base point off every surface gives width 0.
            _autoLine_.LineWidth = _data.SlopeIndicatorMode == SlopeIndicatorMode.Automatic || overSurface ? _data.AutoSlopeLineThickness : 0;
            // The automatic label shows the fitted angle and the negated fitted slope as a
            // percentage, and is emptied off surface.
            _autoLineText_.Location = _data.FitPlaneAnglePoint;
            _autoLineText_.TextAngle = GetTextAngle(AngleCalcs.GetVectorDirectionsInDegree(_autoLine_.StartPoint, _autoLine_.EndPoint));
            _autoLineText_.OffsetAngle = _autoLineText_.TextAngle + 90;
            if (overSurface)
                _autoLineText_.Text = $"{FormatAngleDeg(_data.FitPlaneSlopeAngle)} [{FormatPercentage(-_data.FitPlaneSlope, 3)}]";
            else
                _autoLineText_.Text = "";
            #endregion

            #region Draggable Nodes------------------------------------------
            // The nodes follow the data's base and rotation points, so moving either point through
            // the data also moves its node.
            _nodes_[0].CenterUtm = _data.BasePointUtm;
            _nodes_[1].CenterUtm = _data.RotationPoint;
            // In automatic mode the rotation node is hidden by giving it zero size.
            double nodeSize = _data.SlopeIndicatorMode == SlopeIndicatorMode.Automatic ? 0 : 14;
            _nodes_[1].PixelWidth = nodeSize;
            _nodes_[1].PixelHeight = nodeSize;
            MapControl.UpdateDraggablePointsLayer(MapperLayerNameNodes, new List<DraggablePoint>(_nodes_.GetList()),true, true, 1);
            #endregion

            // All six shapes go into the third vector layer, above the selection and hover layers.
            List<IShape> shapes = new List<IShape>
            {
                _angleShape_, _angleText, _autoLine_, _manualLine_,
                _autoLineText_, _manualLineText_
            };
            MapControl.UpdateInteractiveShapes(MapperLayerNameShapes3, shapes);
            MapControl.SetLayerZIndex(MapperLayerNameShapes3, ZIndex + 2);
        }

        /// <summary>
        /// Shape ids start at 1 when the caller does not need them to continue from another list.
        /// </summary>
        private List<IShape> createShapes(GeometryLayerVariables layer, RegionPolygon part, Color lineColor, Brush fillBrush, double lineThickness, DashStyle dashStyle)
        {
            return createShapes(layer, part, lineColor, fillBrush, lineThickness, dashStyle, 1);
        }

        /// <summary>
        /// Builds one outline shape per ring: only the given part when a part is passed, each
        /// boundary of a region layer, or each polygon of any other layer. Ids run consecutively
        /// from id. Example: a region with 3 boundaries and id 2 yields ids 2, 3 and 4.
        /// </summary>
        private List<IShape> createShapes(GeometryLayerVariables layer, RegionPolygon part, Color lineColor, Brush fillBrush, double lineThickness, DashStyle dashStyle, int id)
        {
            var shapes = new List<IShape>();
            if (part != null)
            {
                var targetPart = part.GetPoints(layer.Vertices);
                var parts = new List<Point[]> { targetPart };
                // neg has one entry per ring, all zero.
                var neg = new double[parts.Count];
                var shape = new ShapePolyLineWithHoles(parts, neg, lineColor, fillBrush, lineThickness, dashStyle, PenLineCap.Flat, null, id++);
                shapes.Add(shape);
            }
            else if (layer is RegionLayerVariables)
            {
                // Regions are drawn from GetBoundaries rather than their polygons.
                var boundaries = ((RegionLayerVariables)layer).GetBoundaries();
                foreach (var b in boundaries)
                {
                    var targetPart = b.ToArray();
                    var parts = new List<Point[]> { targetPart };
                    var neg = new double[parts.Count];
                    var shape = new ShapePolyLineWithHoles(parts, neg, lineColor, fillBrush, lineThickness, dashStyle, PenLineCap.Flat, null, id++);
                    shapes.Add(shape);
                }
            }
            else
            {
                foreach (var x in layer.Polygons)
                {
                    var targetPart = x.GetPoints(layer.Vertices);
                    var parts = new List<Point[]> { targetPart };
                    var neg = new double[parts.Count];
                    var shape = new ShapePolyLineWithHoles(parts, neg, lineColor, fillBrush, lineThickness, dashStyle, PenLineCap.Flat, null, id++);
                    shapes.Add(shape);
                }
            }

            return shapes;
        }

        /// <summary>
        /// Subscribed and unsubscribed with the other map events, and its body is empty.
        /// </summary>
        private void onElevationsSelectionChanged(object sender, EventArgs args) { }

        /// <summary>
        /// Pressing Shift or Ctrl changes the cursor type, so the cursor is refreshed without
        /// waiting for a mouse move.
        /// </summary>
        private void onKeyDown(object sender, KeyEventArgs e)
        {
            if (_data.SelectionMode == SelectionMode.None) return;
            updateCursor();
        }

        /// <summary>
        /// Releasing a modifier key refreshes the cursor the same way.
        /// </summary>
        private void onKeyUp(object sender, KeyEventArgs e)
        {
            if (_data.SelectionMode == SelectionMode.None) return;
            updateCursor();
        }

        /// <summary>	Deletes the editor's map layers and the warning layer. </summary>
        public override void Clear()
        {
            MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes2);
            MapControl.DeleteInteractiveVectorLayer(MapperLayerNameShapes3);
            // Unlike the map layers above, the warning overlay is a project layer and is removed
            // through a delete command.
            DeleteWarningLayer();
        }

        #endregion
        #region On property changes
        /// <summary>
        /// Routes layer property changes: a new selection redraws its outline and runs a fit, a
        /// hover change redraws the highlight, base point and slope changes redraw the indicator,
        /// and a preview toggle redraws the cut/fill layer. The method is async void, so the
        /// awaited fit finishes after the handler has returned to the caller.
        /// </summary>
        protected override async void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            base.OnLayerPropertyChanged(sender, args);
            switch (args.PropertyName)
            {
                // The selection change arrives under the literal name "Selection" rather than a
                // nameof expression.
                case "Selection":
                    updateSelection();
                    await CalculateBestFitAsync();
                    break;
                case nameof(PlaneOfBestFitData.PotentialSelection):
                    updatePotentialSelection();
                    break;
                case nameof(PlaneOfBestFitData.BasePointUtm):
                case nameof(PlaneOfBestFitData.FitPlaneSlopeAngle):
                case nameof(PlaneOfBestFitData.ManualSlope):
                    updateSlopeIndicator();
                    break;
                case nameof(PlaneOfBestFitData.ManualSlopeAngle):
                    // When the direction is set by hand, dragging the angle also updates the
                    // design's SlopeDirection, whose own change handler copies it back to
                    // ManualSlopeAngle.
                    if (_planeOfBestFitControls.DesignParameters.ManuallySetPrimaryDirection)
                        _planeOfBestFitControls.DesignParameters.SlopeDirection = _data.ManualSlopeAngle;
                    updateSlopeIndicator();
                    break;
                case nameof(PlaneOfBestFitData.ShowCutFillSurface):
                    ShowCutFillSurface();
                    break;
            }
        }
        /// <summary>
        /// Keeps the slope indicator and the design parameters in step: toggling manual direction
        /// switches the indicator mode, changing SlopeDirection moves the manual angle, and
        /// changing a fit method goes through bestFitMethodChanged.
        /// </summary>
        private void onDesignParametersChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case nameof(SurfaceDesignParameters.ManuallySetPrimaryDirection):
                    // The node layer is dropped so updateSlopeIndicator recreates it with the node
                    // size that suits the new mode.
                    MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes);
                    if (_planeOfBestFitControls.DesignParameters.ManuallySetPrimaryDirection)
                    {
                        _data.SlopeIndicatorMode = SlopeIndicatorMode.Manual;
                        // A base X of zero means the indicator has never been placed, so it is put
                        // at the view centre with a reference line sized to the view.
                        if (_data.BasePointUtm.X == 0)
                        {
                            double l = Math.Min(MapControl.ViewCoordinatesReal.Width, MapControl.ViewCoordinatesReal.Height);
                            // The reference line is a quarter of the shorter view side, and it
                            // starts at the view centre.
                            _data.ReferenceLineLength = l / 4;
                            _data.BasePointUtm = new Point(MapControl.ViewCoordinatesReal.X + MapControl.ViewCoordinatesReal.Width / 2, MapControl.ViewCoordinatesReal.Y + MapControl.ViewCoordinatesReal.Height / 2);
                        }

                        // Starts the manual angle at the current design direction so the indicator
                        // matches the parameters.
                        _data.ManualSlopeAngle = _planeOfBestFitControls.DesignParameters.SlopeDirection;
                    }
                    else
                    {
                        // If unchecked, Then set both fits to auto.
                        _setFitsToAutoFlag = true;
                        // The flag is raised around these assignments so that
                        // bestFitMethodChanged, which runs on each method change, does not turn
                        // manual direction back on while both methods are reset to AutoFit.
                        if (_planeOfBestFitControls.DesignParameters.PrimaryBestFitMethod != DirectionalBestFitMethods.AutoFit)
                            _planeOfBestFitControls.DesignParameters.PrimaryBestFitMethod = DirectionalBestFitMethods.AutoFit;
                        if (_planeOfBestFitControls.DesignParameters.SecondaryBestFitMethod != DirectionalBestFitMethods.AutoFit)
                            _planeOfBestFitControls.DesignParameters.SecondaryBestFitMethod = DirectionalBestFitMethods.AutoFit;
                        _setFitsToAutoFlag = false;
                        // Regardless, unset the Limit flags.  Assuming that the Advanced Settings Window is about to close, and we want the effect to be reset next time it opens.
                        if (_planeOfBestFitControls.DesignParameters.LimitPrimarySlope)
                            _planeOfBestFitControls.DesignParameters.LimitPrimarySlope = false;
                        // Each limit flag is written only when it is set, so no change event is
                        // raised for a flag that is already off.
                        if (_planeOfBestFitControls.DesignParameters.LimitSecondarySlope)
                            _planeOfBestFitControls.DesignParameters.LimitSecondarySlope = false;

                        // The indicator returns to automatic mode, which hides the angle node and
                        // manual arrow.
                        _data.SlopeIndicatorMode = SlopeIndicatorMode.Automatic;
                    }
                    updateSlopeIndicator();
                    break;
                // Moves the manual indicator to match a direction typed into the controls.
                case nameof(SurfaceDesignParameters.SlopeDirection):
                    _data.ManualSlopeAngle = _planeOfBestFitControls.DesignParameters.SlopeDirection;
                    break;
                case nameof(SurfaceDesignParameters.PrimaryBestFitMethod):
                case nameof(SurfaceDesignParameters.SecondaryBestFitMethod):
                    bestFitMethodChanged();
                    break;
            }
        }

        private bool _setFitsToAutoFlag;
        /// <summary>
        /// Runs after either fit method changes. When either is ManualSlope, manual direction is
        /// switched on; the slope limit is cleared only for the axis set to ManualSlope. Nothing
        /// happens while onDesignParametersChanged is resetting both methods to AutoFit.
        /// </summary>
        private void bestFitMethodChanged()
        {
            // Choosing a manual fit for either axis turns on the manual direction and turns off
            // slope limits for that axis.
            if (!_setFitsToAutoFlag) //If not already setting them to auto.
            {
                if (_planeOfBestFitControls.DesignParameters.SecondaryBestFitMethod == DirectionalBestFitMethods.ManualSlope
                    || _planeOfBestFitControls.DesignParameters.PrimaryBestFitMethod == DirectionalBestFitMethods.ManualSlope)
                {
                    //If either one is manual, set manually.
                    _planeOfBestFitControls.DesignParameters.ManuallySetPrimaryDirection = true;
                    if (_planeOfBestFitControls.DesignParameters.PrimaryBestFitMethod == DirectionalBestFitMethods.ManualSlope) //Only change this one if the primary is changed to manual.  Otherwise this breaks the data entry workflow in the advanced settings window.
                        _planeOfBestFitControls.DesignParameters.LimitPrimarySlope = false; //Turn off limit slope, regardless.
                    if (_planeOfBestFitControls.DesignParameters.SecondaryBestFitMethod == DirectionalBestFitMethods.ManualSlope)
                        _planeOfBestFitControls.DesignParameters.LimitSecondarySlope = false; //Turn off limit slope, regardless.
                }
            }
        }
        #endregion
        #region Overriden EdirMode changed
        /// <summary>	Handle change of edit mode. </summary>
        protected override void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode)
        {
            // Entering Create mode removes all of the editor's drawn layers and turns on vector
            // mouseover highlighting; Edit mode turns that highlighting off. Other modes change
            // nothing.
            if (currentEditMode == OverlayEditMode.Create)
            {
                Clear();
                MapControl.IndicateVectorLayerMouseover = true;
            }
            else if (currentEditMode == OverlayEditMode.Edit)
                MapControl.IndicateVectorLayerMouseover = false;
        }
        #endregion

        #region Contol Window related methods------------------------------
        /// <summary>
        /// Creates the design window bound to the layer and wires its parameter changes and apply
        /// button to this editor. _planeOfBestFitControls is only available after this runs.
        /// </summary>
        public override Window CreateControlWindow()
        {
            _controlWindow = new WindowSurfaceDesign
            {
                DataContext = Layer,
                Owner = ParentWindow
            };
            // The load handler restores parameters and sets the indicator mode once the window's
            // controls exist.
            _controlWindow.Loaded += onControlWindowLoaded;
            _controlWindow.Closing += onControlWindowClosing;
            _planeOfBestFitControls = _controlWindow.planeOfBestFitControls;
            // Parameter changes update the slope indicator and fit methods through
            // onDesignParametersChanged.
            _planeOfBestFitControls.DesignParameters.PropertyChanged += onDesignParametersChanged;
            // The apply button reruns the fit on the current selection through onBestFitApply.
            _planeOfBestFitControls.BestFitAppliedEvent += onBestFitApply;
            return _controlWindow;
        }

        /// <summary>
        /// Runs InitializeProperties over the selection mode, the balancing values and the design
        /// parameters, naming the same properties CacheProperties stores, then sets the indicator
        /// mode from the loaded manual-direction flag.
        /// </summary>
        private void onControlWindowLoaded(object sender, RoutedEventArgs args)
        {
            InitializeProperties(_data, nameof(_data.SelectionMode));

            var design = _planeOfBestFitControls.DesignParameters;
            InitializeProperties(design.Balancing,
                nameof(design.Balancing.CompactionRatio),
                nameof(design.Balancing.VerticalShiftMeters),
                nameof(design.Balancing.ImportCubicMeters),
                nameof(design.Balancing.ExportCubicMeters));
            InitializeProperties(design,
                nameof(design.SurfaceDesignTypeMode),
                nameof(design.PlaneOffsetType),
                nameof(design.SlopeDirection),
                nameof(design.PrimaryBestFitMethod),
                nameof(design.SecondaryBestFitMethod),
                nameof(design.PrimaryForcedPercentSlope),
                nameof(design.SecondaryForcedPercentSlope),
                nameof(design.LimitPrimarySlope),
                nameof(design.LimitSecondarySlope),
                nameof(design.PrimaryForcedPercentSlopeMin),
                nameof(design.PrimaryForcedPercentSlopeMax),
                nameof(design.SecondaryForcedPercentSlopeMin),
                nameof(design.SecondaryForcedPercentSlopeMax),
                nameof(design.SecondarySlopeCannotExceedPrimarySlope),
                nameof(design.ManuallySetPrimaryDirection),
                nameof(design.UseStrips),
                nameof(design.PlaneStripWidth),
                nameof(design.PlaneStripLength),
                nameof(design.UseStripLengths),
                nameof(design.SlopeRangeMaximum),
                nameof(design.SlopeRangeMinimum),
                nameof(design.SegmentWidth),
                nameof(design.SegmentLength),
                nameof(design.PerformPreliminarySideslopeAdjustment),
                nameof(design.SequentialAdjustment),
                nameof(design.CalculateOnlyCutsForMinMaxSlope),
                nameof(design.CalculateStripCrossSlopeFits),
                nameof(design.MultiFitStartLock),
                nameof(design.MultiFitEndLock),
                nameof(design.ImportExportVolume),
                nameof(design.LimitFillTotal),
                nameof(design.FillTotalUpperVolume),
                nameof(design.LimitCutTotal),
                nameof(design.CutTotalUpperVolume),
                nameof(design.LimitSlopeRate),
                nameof(design.SlopeRateUpperChangePerCent),
                nameof(design.SlopeRateUpperDistanceMeters),
                nameof(design.LimitCut),
                nameof(design.CutUpperMetres),
                nameof(design.LimitFill),
                nameof(design.FillUpperMetres),
                nameof(design.LimitDirSlopeLower),
                nameof(design.DirSlopeLowerPerCent),
                nameof(design.LimitDirSlopeUpper),
                nameof(design.DirSlopeUpperPerCent),
                nameof(design.LimitCrossSlopeLower),
                nameof(design.CrossSlopeLowerPerCent),
                nameof(design.LimitCrossSlopeUpper),
                nameof(design.CrossSlopeUpperPerCent),
                nameof(design.LimitHeightLower),
                nameof(design.HeightLowerMetres),
                nameof(design.LimitHeightUpper),
                nameof(design.HeightUpperMetres),
                nameof(design.ExpandAdvancedOmniFit),
                nameof(design.DraftOmniFit),
                nameof(design.BustGilgais),
                nameof(design.SlopeDirection),
                nameof(design.UseDirectionalSmoothing),
                nameof(design.UseMaxSlopeSmooth),
                nameof(design.MaxSlope),
                nameof(design.SlopeKillerAggression),
                nameof(design.SlopeKillerKernelSize),
                nameof(design.PrimarySmoothingStrength),
                nameof(design.SecondarySmoothingStrength));

			// The indicator mode is set after the parameters are initialised, so it follows the
			// loaded ManuallySetPrimaryDirection value.
			_data.SlopeIndicatorMode = design.ManuallySetPrimaryDirection ? SlopeIndicatorMode.Manual : SlopeIndicatorMode.Automatic;
            if (_data.SlopeIndicatorMode == SlopeIndicatorMode.Manual)
                _data.ManualSlopeAngle = design.SlopeDirection;
        }

        /// <summary>
        /// Trims empty margins from every design surface this editor created and redraws each
        /// bitmap. The colour range comes from the active real surfaces, so design bitmaps share
        /// the terrain's colour scale.
        /// </summary>
        public void ResizeRect()
        {
            var range = ElevationLayerHelpers.GetRangeFromElevationLayers(
                    _data.ProjVars.ElevationLayers.Where(l => l.IsActiveRealSurface).Select(l => l as ElevationLayerVariables));

            double alt_min = range.Item1;
            double alt_max = range.Item2;

            // Iterates a copy of the list, so the loop does not depend on the list staying
            // unchanged while it runs.
            foreach (var x in _createdDesignSurfaces.ToList().Cast<ElevationLayerVariables>())
            {
                if (x != null)
                {
                    // Returns a smaller grid and its new origin; both are written back so cells
                    // keep their map positions.
                    MapLib.GridHelpers.TrimEmptySpaceInGridLayer(x.GridLayer, out double[,] grid, out System.Windows.Point origin);
                    x.GridLayer.Grid = grid;
                    x.GridLayer.Origin = origin;
                    x.ElevationBitmap = x.CreateElevationBitmap(alt_min, alt_max);
                }
            }
        }

        /// <summary>
        /// Stores the balancing values and each design parameter with its current value, mirroring
        /// the names read in onControlWindowLoaded, plus the selection mode at the end.
        /// </summary>
        public void CacheProperties()
        {
            var type = typeof(SurfaceDesignParameters);
            var _parameters = _planeOfBestFitControls.DesignParameters;
            // Balancing is stored from BalancingEffective through CacheUtil, separately from the
            // per-property calls below.
            CacheUtil.SaveCachableValues(_parameters.BalancingEffective);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SurfaceDesignTypeMode), _parameters.SurfaceDesignTypeMode);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.PlaneOffsetType), _parameters.PlaneOffsetType);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SlopeDirection), _parameters.SlopeDirection);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.PrimaryBestFitMethod), _parameters.PrimaryBestFitMethod);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SecondaryBestFitMethod), _parameters.SecondaryBestFitMethod);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.PrimaryForcedPercentSlope), _parameters.PrimaryForcedPercentSlope);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SecondaryForcedPercentSlope), _parameters.SecondaryForcedPercentSlope);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.LimitPrimarySlope), _parameters.LimitPrimarySlope);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.LimitSecondarySlope), _parameters.LimitSecondarySlope);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.PrimaryForcedPercentSlopeMin), _parameters.PrimaryForcedPercentSlopeMin);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.PrimaryForcedPercentSlopeMax), _parameters.PrimaryForcedPercentSlopeMax);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SecondaryForcedPercentSlopeMin), _parameters.SecondaryForcedPercentSlopeMin);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SecondaryForcedPercentSlopeMax), _parameters.SecondaryForcedPercentSlopeMax);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SecondarySlopeCannotExceedPrimarySlope), _parameters.SecondarySlopeCannotExceedPrimarySlope);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.ManuallySetPrimaryDirection), _parameters.ManuallySetPrimaryDirection);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.UseStrips), _parameters.UseStrips);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.PlaneStripWidth), _parameters.PlaneStripWidth);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.PlaneStripLength), _parameters.PlaneStripLength);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.UseStripLengths), _parameters.UseStripLengths);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SlopeRangeMaximum), _parameters.SlopeRangeMaximum);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SlopeRangeMinimum), _parameters.SlopeRangeMinimum);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SegmentWidth), _parameters.SegmentWidth);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SegmentLength), _parameters.SegmentLength);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.PerformPreliminarySideslopeAdjustment), _parameters.PerformPreliminarySideslopeAdjustment);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SequentialAdjustment), _parameters.SequentialAdjustment);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.CalculateOnlyCutsForMinMaxSlope), _parameters.CalculateOnlyCutsForMinMaxSlope);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.CalculateStripCrossSlopeFits), _parameters.CalculateStripCrossSlopeFits);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.MultiFitStartLock), _parameters.MultiFitStartLock);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.MultiFitEndLock), _parameters.MultiFitEndLock);

            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.ImportExportVolume), _parameters.ImportExportVolume);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.LimitFillTotal), _parameters.LimitFillTotal);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.FillTotalUpperVolume), _parameters.FillTotalUpperVolume);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.LimitCutTotal), _parameters.LimitCutTotal);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.CutTotalUpperVolume), _parameters.CutTotalUpperVolume);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.LimitSlopeRate), _parameters.LimitSlopeRate);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SlopeRateUpperChangePerCent), _parameters.SlopeRateUpperChangePerCent);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SlopeRateUpperDistanceMeters), _parameters.SlopeRateUpperDistanceMeters);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.LimitCut), _parameters.LimitCut);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.CutUpperMetres), _parameters.CutUpperMetres);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.LimitFill), _parameters.LimitFill);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.FillUpperMetres), _parameters.FillUpperMetres);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.LimitDirSlopeLower), _parameters.LimitDirSlopeLower);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.DirSlopeLowerPerCent), _parameters.DirSlopeLowerPerCent);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.LimitDirSlopeUpper), _parameters.LimitDirSlopeUpper);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.DirSlopeUpperPerCent), _parameters.DirSlopeUpperPerCent);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.LimitCrossSlopeLower), _parameters.LimitCrossSlopeLower);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.CrossSlopeLowerPerCent), _parameters.CrossSlopeLowerPerCent);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.LimitCrossSlopeUpper), _parameters.LimitCrossSlopeUpper);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.CrossSlopeUpperPerCent), _parameters.CrossSlopeUpperPerCent);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.LimitHeightLower), _parameters.LimitHeightLower);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.HeightLowerMetres), _parameters.HeightLowerMetres);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.LimitHeightUpper), _parameters.LimitHeightUpper);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.HeightUpperMetres), _parameters.HeightUpperMetres);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.ExpandAdvancedOmniFit), _parameters.ExpandAdvancedOmniFit);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.DraftOmniFit), _parameters.DraftOmniFit);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.BustGilgais), _parameters.BustGilgais);

            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SlopeDirection), _parameters.SlopeDirection);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.UseDirectionalSmoothing), _parameters.UseDirectionalSmoothing);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.UseMaxSlopeSmooth), _parameters.UseMaxSlopeSmooth);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.MaxSlope), _parameters.MaxSlope);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SlopeKillerAggression), _parameters.SlopeKillerAggression);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SlopeKillerKernelSize), _parameters.SlopeKillerKernelSize);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.PrimarySmoothingStrength), _parameters.PrimarySmoothingStrength);
            CacheLastEditedPropertyValue(type, nameof(SurfaceDesignParameters.SecondarySmoothingStrength), _parameters.SecondarySmoothingStrength);

            // The selection mode belongs to the layer data, not to the design parameters, so it is
            // stored under that type.
            CacheLastEditedPropertyValue(typeof(PlaneOfBestFitData), nameof(PlaneOfBestFitData.SelectionMode), _data.SelectionMode);
        }

        /// <summary>
        /// Detaches the handlers CreateControlWindow attached, so a closed window's parameters no
        /// longer drive this editor.
        /// </summary>
        private void onControlWindowClosing(object sender, CancelEventArgs args)
        {
            _planeOfBestFitControls.DesignParameters.PropertyChanged -= onDesignParametersChanged;
            _planeOfBestFitControls.BestFitAppliedEvent -= onBestFitApply;
            _controlWindow.Closing -= onControlWindowClosing;
        }

        /// <summary>
        /// The apply button reuses the current selection, so the base point is kept where it is
        /// rather than moved to a click location.
        /// </summary>
        private void onBestFitApply(object sender, EventArgs args)
        {
            _fitApplyLocation = _data.BasePointUtm;
            ApplyFitParameters();
        }
        #endregion

        #region Selection related methods--------------------
        /// <summary>
        /// Returns the first active boundary layer, in collection order, that has a polygon
        /// containing the point, or null when there are no boundary layers or none contains it.
        /// </summary>
        private GeometryLayerVariables findBoundary(Point location)
        {
            LayerVariablesCollection boundaries = _data.ProjVars.BoundaryLayers;
            if (boundaries == null || boundaries.Count == 0) return null;
            foreach (BoundaryLayerVariables b in boundaries)
            {
                if (b.IsActive)
                {
                    foreach (RegionPolygon part in b.Polygons)
                        if (b.IsPointInPolygon(location.X, location.Y, part))
                            return b;
                }
            }
            return null;
        }

        /// <summary>
        /// The region collection does the search and also returns the polygon hit through part.
        /// </summary>
        private RegionLayerVariables findRegion(Point location, out RegionPolygon part)
        {
            return _data.ProjVars.RegionLayers.FindRegion(location, out part);
        }
        #endregion
        #region Normal Plane of Best Fit ---------------------
        /// <summary>
        /// Builds the design queue for the current selection: it finds every active original
        /// surface whose convex hull touches a boundary, samples them cell by cell onto a grid
        /// covering the boundary, and returns one part per selected region boundary, or one part
        /// for the whole boundary when no region is selected. With createSelectionMask the grid
        /// holds 1 where any donor has the point selected instead of elevations. It returns null
        /// when no boundary is selected or no surface touches it.
        /// </summary>
        private List<PlaneFitPartInfo> setupLayers(bool createSelectionMask, out double altMin, out double altMax)
        {
            var projVars = _data.ProjVars;
            var boundaryLayer = _data.SelectedBoundary;
            var regionLayer = _data.SelectedRegion;
            var selectedRegionBoundaries = _data.SelectedRegionBoundaries;

            altMin = 0;
            altMax = 0;
            // altMin and altMax stay zero when there is no boundary to design in.
            if (boundaryLayer == null) return null;

            // Design surfaces made by this editor are excluded here, so fits always sample
            // original terrain.
            var activeElevationLayers = getSourceElevationLayers(projVars);

            // The hull list has the same order as the layer list, so hull i belongs to layer i.
            var activeElevationLayerConvexHulls = getElevationLayersConvexHulls(activeElevationLayers);

            var range = ElevationLayerHelpers.GetRangeFromElevationLayers(activeElevationLayers);
            altMin = range.Item1;
            altMax = range.Item2;
            //Compile a list of all potential donor surfaces.
            List<ElevationLayerVariables> potentialDonors = new List<ElevationLayerVariables>();
            // The boundaries are tested in parallel. The lock guards both the Contains check and
            // the Add, so each donor is added once.
            Parallel.ForEach(boundaryLayer.MultiBoundary.Boundaries, singleBoundary =>
            {
                for (int i = 0; i < activeElevationLayerConvexHulls.Count; i++)
                {
                    // A boundary that touches no hull adds nothing; a surface touching several
                    // boundaries is still added only once.
                    if (PolygonMath.RingsIntersect(singleBoundary.Boundary, activeElevationLayerConvexHulls[i]))
                    {
                        lock (potentialDonors)
                        {
                            if (!potentialDonors.Contains(activeElevationLayers[i]))
                            {
                                potentialDonors.Add(activeElevationLayers[i]);
                            }
                        }
                    }
                }
            });
            // With no donors the caller reports that no active surface lies within the area.
            if (potentialDonors.Count == 0)
                return null;
            // Donors are put back into layer order, so precedence where surfaces overlap does not
            // depend on parallel ordering.
            potentialDonors.Sort((a, b) => activeElevationLayers.IndexOf(a).CompareTo(activeElevationLayers.IndexOf(b)));

            // The first donor in layer order supplies the output name.
            _currentFirstDonor = potentialDonors[0];//used to Rename the new Design Surface

            // Null means the whole boundary counts as inside; otherwise the loop below starts with
            // the first selected region boundary.
            List<Point> currentRegionPart = null;
            int regionPartCount = 0;
            if (selectedRegionBoundaries.Count > 0)
                currentRegionPart = selectedRegionBoundaries[0];
            // The null value and cell size come from the first active source layer, so every donor
            // is sampled at that layer's cell size.
            double nullValue = activeElevationLayers.First().GridLayer.NullValue;
            double cellSize = activeElevationLayers.First().GridLayer.PixelSize;
            double cellSizeHalf = cellSize / 2;
            int zone = projVars.UtmZone;
            string ns = projVars.UtmNs;
            
            // A multi-part boundary is rasterised over its convex hull so every part fits in one
            // grid.
            var boundary = boundaryLayer.MultiBoundary.Boundaries.Count == 1
                ? boundaryLayer.MultiBoundary.Boundaries[0].Boundary
                : boundaryLayer.MultiBoundary.ConvexHull;

            // Every part's grid below covers the whole boundary, and only cells inside the current
            // region part are written.
            var designQueue = new List<PlaneFitPartInfo>();
            // This runs once per selected region part, or once when no region is selected,
            // producing one queue entry for each part that has data.
            while (true)
            {
                // A fresh hull-sized grid is made for each region part so parts never share cells.
                var newGridLayer = SerializableGridLayerHelpers.CreateEmptySerializableGridLayerFromBoundary(boundary, nullValue, cellSize, zone, ns);
                double[,] newGrid = newGridLayer.Grid;
                Rect newEnvelope = newGridLayer.Envelope;
                // Extents start inverted so the first found cell sets all four; they are in hull
                // grid cells, not map units.
                int minNotNullCol = int.MaxValue, maxNotNullCol = int.MinValue, minNotNullRow = int.MaxValue, maxNotNullRow = int.MinValue;
                int nonNullPixels = 0;

                // Becomes true when any sampled value came from a design surface, which sets the
                // part's surface type.
                bool designSurface = false;
                foreach (var singleBoundary in boundaryLayer.MultiBoundary.Boundaries)
                {
                    // Grid over one boundary ring, where cells inside hold NaN and cells outside
                    // hold nullValue.
                    var currentGridLayer = SerializableGridLayerHelpers.CreateDefaultSerializableGridLayerFromBoundary
                        (singleBoundary.Boundary, nullValue, double.NaN, cellSize, zone, ns);
                    double[,] currentGrid = currentGridLayer.Grid;
                    Rect currentEnvelope = currentGridLayer.Envelope;
                    // Dimension 0 is columns (x) and dimension 1 is rows (y), the layout used by
                    // every grid in this class.
                    int currentColumnsCount = currentGrid.GetLength(0);
                    int currentRowCount = currentGrid.GetLength(1);
                    // These are the cell offsets of this boundary's grid inside the hull grid. The
                    // y offset is measured from the top edge because rows run downward.
                    int xOffset = (int)((currentEnvelope.X - newEnvelope.X) / cellSize);
                    // Example: a hull top edge at 1000, a boundary top edge at 980 and 10 m cells
                    // give yOffset 2.
                    int yOffset = (int)((newEnvelope.Y + newEnvelope.Height - (currentEnvelope.Y + currentEnvelope.Height)) / cellSize);
                    // Guards the shared extents and pixel count, which all column threads update.
                    object lockObject = new object();
                    // Each thread handles whole columns, so writes to currentGrid never touch the
                    // same cell from two threads.
                    Parallel.For(0, currentColumnsCount, (x) =>
                    {
                        for (int y = 0; y < currentRowCount; y++)
                        {
                            // NaN marks cells inside the boundary. Cells outside it hold nullValue
                            // and are skipped.
                            if (double.IsNaN(currentGrid[x, y]))
                            {
                                // Cell centre in map units. Example: envelope X 500, top 1000, 2 m
                                // cells, x 3 and y 4 give (507, 991).
                                var p = new Point(currentEnvelope.X + x * cellSize + cellSizeHalf,
                                    currentEnvelope.Y + currentEnvelope.Height - y * cellSize - cellSizeHalf);
                                // A null region part counts every point as within.
                                bool isWithin = this.isWithin(p, currentRegionPart);
                                bool somethingFound = false;
                                if (createSelectionMask)
                                {
                                    var elAnswer = false;
                                    // The first donor in layer order with the point selected is
                                    // enough.
                                    foreach (ElevationLayerVariables elevlayer in potentialDonors)
                                    {
                                        var answer = elevlayer.IsPointSelected(p);
                                        if (answer == true)
                                        {
                                            elAnswer = true;
                                            break;
                                        }
                                    }
                                    if (elAnswer == true)
                                    {
                                        // In mask mode the cell is 1 where any donor has the point
                                        // selected, and no elevations are read.
                                        if (isWithin) currentGrid[x, y] = 1;
                                        // Cells outside the region part still widen the clip
                                        // extents, but are not written or counted for area.
                                        somethingFound = true;
                                    }
                                }
                                else
                                {
                                    foreach (ElevationLayerVariables elevlayer in potentialDonors)
                                    {
                                        // The first donor with a real elevation wins, so donor
                                        // order sets precedence where surfaces overlap.
                                        double? value = elevlayer.GetElevation(p, false);
                                        // A donor with no elevation at this point is skipped and
                                        // the next donor is tried.
                                        if (value != null && value != elevlayer.GridLayer.NullValue)
                                        {
                                            if (isWithin) currentGrid[x, y] = value.Value;
                                            somethingFound = true;
                                            if (elevlayer.SurfaceType == SurfaceType.DesignSurface)
                                                designSurface = true;
                                            break;
                                        }
                                    }
                                }
                                // The clip extents include cells outside the region part, but only
                                // cells inside are counted for area.
                                if (somethingFound)
                                    lock (lockObject)
                                    {
                                        // Extents are stored in hull grid cells by adding this
                                        // boundary grid's offsets.
                                        if (xOffset + x < minNotNullCol) minNotNullCol = xOffset + x;

                                        if (yOffset + y < minNotNullRow) minNotNullRow = yOffset + y;

                                        if (xOffset + x > maxNotNullCol) maxNotNullCol = xOffset + x;

                                        if (yOffset + y > maxNotNullRow) maxNotNullRow = yOffset + y;

                                        // Only cells inside the region part count towards the
                                        // part's area.
                                        if (isWithin) nonNullPixels++;
                                    }
                            }
                        }
                    });
                    // Unfilled NaN cells become nullValue so the overlay treats them as empty.
                    for (int xx = 0; xx < currentColumnsCount; xx++)
                        for (int yy = 0; yy < currentRowCount; yy++)
                            if (double.IsNaN(currentGrid[xx, yy]))
                                currentGrid[xx, yy] = nullValue;
                    // Non-null values from this boundary ring are written into the hull grid,
                    // overwriting earlier rings where both have values.
                    newGridLayer.Grid = OverlayNonNullGridValues(newGrid, newEnvelope, currentGrid, currentEnvelope, nullValue);
                }
                // Parts with no data inside the region are skipped, but the region index still
                // advances.
                if (nonNullPixels > 0)
                {
                    // Trims the hull grid to the rows and columns where data was found.
                    newGridLayer = ElevationLayerVariables.ClipMargins(newGridLayer, minNotNullCol, maxNotNullCol, minNotNullRow, maxNotNullRow);
                    var source = new ElevationLayerVariables(false, 100, newGridLayer) { DataUnits = "METERS" };
                    // A part that draws from any design surface is marked as a design surface
                    // itself.
                    source.SurfaceType = designSurface ? SurfaceType.DesignSurface : SurfaceType.OriginalSurface;
                    // Area in square map units. Example: 2 m cells and 500 counted cells give
                    // 2000.
                    double partArea = newGridLayer.PixelSize * newGridLayer.PixelSize * nonNullPixels;
                    RegionPolygon partLayer = null;
                    // With a region selected, the part is either the clicked polygon or the region
                    // polygon at the current loop index.
                    if (_data.SelectedRegion != null)
                        partLayer = _data.SelectedRegionPart ?? _data.SelectedRegion.Polygons[regionPartCount];
                    // OriginalPartLayerClone is a separate copy of the sampled grid. Later passes
                    // may replace SourcePartLayer's grid, as the Multi-Fit preliminary pass does,
                    // so balancing and statistics compare against this copy.
                    var partInfo = new PlaneFitPartInfo()
                    {
                        OriginalPartLayerClone = new ElevationLayerVariables(false, 100, SerializableGridLayerHelpers.Clone(source.GridLayer, null))
                        {
                            DataUnits = source.DataUnits
                        },
                        SourcePartLayer = source,
                        SourcePartArea = partArea,
                        BoundaryLayer = boundaryLayer,
                        RegionLayer = regionLayer,
                        RegionPart = partLayer
                    };
                    designQueue.Add(partInfo);
                }
                // The count advances even for skipped parts so it stays aligned with
                // selectedRegionBoundaries.
                ++regionPartCount;
                // Stops after one pass when no region is selected, or after the last selected
                // region boundary.
                if (selectedRegionBoundaries.Count == 0 || regionPartCount >= selectedRegionBoundaries.Count)
                    break;
                currentRegionPart = selectedRegionBoundaries[regionPartCount];
            }
            return designQueue;
        }

        private List<ElevationLayerVariables> getSourceElevationLayers(ProjectVariables projVars)
        {
            // Only layers flagged as active original surfaces are candidates.
            var activeElevationLayers = projVars.ElevationLayers.Cast<ElevationLayerVariables>()
                .Where(l => l.IsActiveOriginalSurface).ToList();
            // The editor's own design outputs are excluded so that later fits read only the
            // original terrain.
            return activeElevationLayers.Where(x => !_createdDesignSurfaces.Contains(x)).ToList();
        }

        private bool isWithin(Point point, List<Point> boundary)
        {
            return boundary == null || PolygonMath.PointInPolygon(boundary, point);
        }

        /// <summary>
        /// Returns each layer's non-null convex hull in the input order, so callers can match hulls
        /// to layers by index.
        /// </summary>
        private List<List<Point>> getElevationLayersConvexHulls(IEnumerable<ElevationLayerVariables> elevationLayers)
        {
            List<List<Point>> answer = new List<List<Point>>(elevationLayers.Count());
            foreach (var el in elevationLayers)
            {
                answer.Add(el.GridNonNullConvexHull);
            }
            return answer;
        }

        /// <summary>	Where elevations exist in both input grids, the ones in the overlay take precedence. </summary>
        /// <exception cref="ArgumentException">	Thrown when the pixel size in overlay and underlay grids do not match.</exception>
        /// <param name="gridUnderlay">  	External the Underlay grid. </param>
        /// <param name="envelopeUnderlay">Extents/Envelope of the supplied Underlay grid. </param>
        /// <param name="gridOverlay">   	External the Overlay grid. </param>
        /// <param name="envelopeOverlay">	Extents/Envelope of the supplied Overlay grid. </param>
        /// <param name="nulValueOverlay">	Null values in the overlay grid are ignored. </param>
        /// <returns>	The merged grids. </returns>
        public static double[,] OverlayNonNullGridValues(double[,] gridUnderlay, Rect envelopeUnderlay, double[,] gridOverlay, Rect envelopeOverlay, double nulValueOverlay)
        {
            //	We're assuming that both grids are square and evenly spaced.
            var cellSize1 = envelopeUnderlay.Width / gridUnderlay.GetLength(0);
            // Cell size is envelope width over column count. Example: 100 m across 50 columns is 2
            // m.
            var cellSize2 = envelopeOverlay.Width / gridOverlay.GetLength(0);
            if (cellSize1 != cellSize2) throw new ArgumentException("Pixel size in overlay grid does not match underlay grid.");
            // The overlay must lie entirely within the underlay. Otherwise the index writes below
            // would go out of range.
            if (envelopeUnderlay.X > envelopeOverlay.X || envelopeUnderlay.Y > envelopeOverlay.Y
                                                       || (envelopeUnderlay.X + envelopeUnderlay.Width) < (envelopeOverlay.X + envelopeOverlay.Width)
                                                       || (envelopeUnderlay.Y + envelopeUnderlay.Height) < (envelopeOverlay.Y + envelopeOverlay.Height))
                throw new ArgumentException("Overlay grid does not lie within underlay grid.");

            var cellSize = cellSize1;
            // The x offset is measured from the left edges and the y offset from the top edges,
            // because row 0 is the top row.
            var overlayXOffset = envelopeOverlay.X - envelopeUnderlay.X;
            var overlayYTerminal = envelopeUnderlay.Y + envelopeUnderlay.Height - (envelopeOverlay.Y + envelopeOverlay.Height);
            // Rounding to the nearest cell keeps a distance such as 5.9999 cells from truncating
            // to 5.
            int xOffset = (int)Math.Round(overlayXOffset / cellSize, 0, MidpointRounding.AwayFromZero);
            int yTerminal = (int)Math.Round(overlayYTerminal / cellSize, 0, MidpointRounding.AwayFromZero);
            var wideOverlay = gridOverlay.GetLength(0);
            var highOverlay = gridOverlay.GetLength(1);

            // Column and row of the overlay map to underlay cell (x + xOffset, y + yTerminal).
            for (int x = 0; x < wideOverlay; x++)
                for (int y = 0; y < highOverlay; y++)
                {
                    double iOverlayValue = gridOverlay[x, y];
                    // Overlay null cells leave the underlay value in place.
                    if (iOverlayValue == nulValueOverlay) continue;
                    // The underlay array is modified in place and also returned.
                    gridUnderlay[x + xOffset, y + yTerminal] = iOverlayValue;
                }
            return gridUnderlay;
        }
        #endregion
        #region Fit Apply
        /// <summary>
        /// Starts the fit without awaiting it, so this returns while the work continues and its
        /// errors surface inside CalculateBestFitAsync.
        /// </summary>
        public void ApplyFitParameters()
        {
            CalculateBestFitAsync();
        }

        /// <summary>
        /// Runs one design pass over the current selection. It rebuilds the queue (unless told to
        /// reuse it), refreshes the parameters from the controls, and dispatches on
        /// SurfaceDesignTypeMode; each mode outputs its own result when its queue is empty.
        /// File-not-found and cancellation end quietly after resetting the busy status, while other
        /// errors reset it and are rethrown.
        /// </summary>
        public async Task CalculateBestFitAsync(Boolean setUpDesignQueue = true)
        {
            // Clear is the only operation that builds a selection mask of 1s instead of
            // elevations.
            bool clear = _currentFitOperation == SurfaceOperation.Clear;
            // Results always start empty, so a reused queue only produces results for parts still
            // in it.
            PartResultList = new List<PlaneFitPartInfo>();
            double aMin = 0;
            double aMax = 0;
            // When setUpDesignQueue is false, the existing DesignQueue is reused and Range becomes
            // (0,0).
            if (setUpDesignQueue)
            {
                // Clear builds a selection mask; all other operations sample elevations.
                DesignQueue = setupLayers(clear, out aMin, out aMax);
            }
            if (DesignQueue == null || DesignQueue.Count == 0)
            {
                Beeper.Beep(470, 200);
                MessageBox.Show("You must have at least one active surface within your area of interest to perform this operation!",
                    "Design surface error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            Range = Tuple.Create(aMin, aMax);
            // The controls' parameters win when the window exists.
            DesignParameters = _planeOfBestFitControls?.DesignParameters ?? DesignParameters;
            // Captured once per run and used by the directional and Multi-Fit modes.
            _progressChangedEventHandler = _data.BusyStatus.ProgressChangedEventHandler;
            try
            {
                // Reset here so the elapsed time reported in outputFitResult covers only this run.
                _started = DateTime.UtcNow;
                switch (DesignParameters.SurfaceDesignTypeMode)
                {
                    // Plain plane fit over each part in turn.
                    case SurfaceDesignTypeMode.PlaneOfBestFit:
                        DeleteWarningLayer();
                        // This call is not awaited. It processes the queue recursively and outputs
                        // the result when the queue is empty.
                        createPlaneOfBestFitAsync();
                        Telemetry.TrackFeature(TOOL_NAME, "Preview", DesignParameters.SurfaceDesignTypeMode.ToString(), "Window");
                        break;
                    // The fitter reports completion through an event, so this call returns before
                    // any part is finished.
                    case SurfaceDesignTypeMode.DirectionalPlaneOfBestFit:
                        DeleteWarningLayer();
                        Telemetry.TrackFeature(TOOL_NAME, "Preview", DesignParameters.SurfaceDesignTypeMode.ToString(), "Window");
                        // A multiplier of 1 passes the percent slopes through unchanged.
                        double slopeMultiplier = 1;
                        createDirectionalPlaneOfBestFit(DesignParameters.SlopeDirection,
                            DesignParameters.PrimaryBestFitMethod,
                            DesignParameters.SecondaryBestFitMethod,
                            DesignParameters.PrimaryForcedPercentSlope / slopeMultiplier,
                            DesignParameters.SecondaryForcedPercentSlope / slopeMultiplier,
                            DesignParameters.LimitPrimarySlope,
                            DesignParameters.PrimaryForcedPercentSlopeMin / slopeMultiplier,
                            DesignParameters.PrimaryForcedPercentSlopeMax / slopeMultiplier,
                            DesignParameters.LimitSecondarySlope,
                            DesignParameters.SecondaryForcedPercentSlopeMin / slopeMultiplier,
                            DesignParameters.SecondaryForcedPercentSlopeMax / slopeMultiplier,
                            DesignParameters.SecondarySlopeCannotExceedPrimarySlope,
                            DesignParameters.UseStrips,
                            DesignParameters.PlaneStripWidth,
                            DesignParameters.UseStripLengths,
                            DesignParameters.PlaneStripLength);
                        break;
                    // Multi-Fit removes the warning overlay inside createStripsOfConstrainedSlope
                    // instead, after its pass finishes.
                    case SurfaceDesignTypeMode.MultiFit:
                        Telemetry.TrackFeature(TOOL_NAME, "Preview", DesignParameters.SurfaceDesignTypeMode.ToString(), "Window",
                            "AlgorithmCutFill", DesignParameters.CutFillRatio.ToString("F3"));
                        // Multi-Fit always uses ManualSlopeRange, with the slope range and segment
                        // sizes taken from the design parameters.
                        var stripParameters = new StripParameters()
                        {
                            SelectionBitArray = null,
                            SlopeDirection = DesignParameters.SlopeDirection,
                            StripWidth = DesignParameters.SegmentWidth,
                            DirectionalBestFitMethod = DirectionalBestFitMethods.ManualSlopeRange,
                            SlopeMinimum = DesignParameters.SlopeRangeMinimum,
                            SlopeMaximum = DesignParameters.SlopeRangeMaximum,
                            SectionLength = DesignParameters.SegmentLength,
                            CalculateOnlyCutsForMinMaxSlope = DesignParameters.CalculateOnlyCutsForMinMaxSlope,
                            CalculateStripCrossSlopeFits = DesignParameters.CalculateStripCrossSlopeFits,
                            CutFillRatio = DesignParameters.CutFillRatio,
							TargetCutFillRatio = DesignParameters.CutFillRatio,
							StartElevationConstraint = DesignParameters.MultiFitStartLock,
                            EndElevationConstraint = DesignParameters.MultiFitEndLock
						};
                        // Stored so the preliminary pass and sequential adjustment can restart the
                        // main pass with the same settings.
                        LastSeenStripParameters = stripParameters;
                        // The busy status covers the whole awaited chain of preliminary, main and
                        // sequential passes.
                        using (Layer.BusyStatus.Start("Processing", false))
                        {
                            await createStripsOfConstrainedSlope(DesignQueue, stripParameters,
                                DesignParameters.PerformPreliminarySideslopeAdjustment);
                        }

                        break;
                    // OmniFit optimises each part with the design limits and blends the result
                    // back to full resolution.
                    case SurfaceDesignTypeMode.OmniFit:
                        DeleteWarningLayer();
                        Telemetry.TrackFeature(TOOL_NAME, "Preview", DesignParameters.SurfaceDesignTypeMode.ToString(), "Window",
                            "AlgorithmCutFill", DesignParameters.CutFillRatio.ToString("F3"));
                        await createOmniFitDesignUIAsync(DesignParameters, DesignQueue);
                        break;
                    // Not awaited; createSmoothedSurfaceDesign runs its own busy status and
                    // outputs when done.
                    case SurfaceDesignTypeMode.Smooth:
                        DeleteWarningLayer();
                        Telemetry.TrackFeature(TOOL_NAME, "Preview", DesignParameters.SurfaceDesignTypeMode.ToString(), "Window");
                        createSmoothedSurfaceDesign();
                        break;
                    // Copies each part with balancing applied, on a background worker.
                    case SurfaceDesignTypeMode.Duplicate:
                        DeleteWarningLayer();
                        Telemetry.TrackFeature(TOOL_NAME, "Preview", DesignParameters.SurfaceDesignTypeMode.ToString(), "Window");
                        createDuplicateSurfaceDesign();
                        break;
                    default:
                        DeleteWarningLayer();
                        break;
                }
            }
            catch (FileNotFoundException ex)
            {
                MessageBox.Show(ex.Message,
                                "File Not Found", MessageBoxButton.OK, MessageBoxImage.Error);
                _data.BusyStatus.FinishAndResetCancelled();
            }
            catch (OperationCanceledException)
            {
                // A cancelled run only resets the busy status; nothing is output.
                _data.BusyStatus.FinishAndResetCancelled();
            }
            catch
            {
                // The busy status is reset before the error propagates to the caller.
                _data.BusyStatus.FinishAndResetCancelled();
                throw;
            }
        }

        /// <summary>
        /// Runs CreateOmniFitDesign on a pool thread with progress fed to the busy indicator, then
        /// outputs the result. Each known optimiser error is logged with the elapsed time and
        /// reported in a message box on the UI thread instead of propagating.
        /// </summary>
        private async Task createOmniFitDesignUIAsync(SurfaceDesignParameters DesignParameters, List<PlaneFitPartInfo> DesignQueue)
        {
            // Recorded on the parameters before optimising.
            DesignParameters.LPSolveSelected = true;
            // The busy status is started with true here, unlike the Multi-Fit run, and its
            // cancellation token is handed to the optimiser.
            using (Layer.BusyStatus.Start("", true))
            {
                var timer = new Stopwatch();
                try
                {
                    timer.Start();
                    await Task.Run(() =>
                    {
                        // The name comes from the first donor, and every returned part gets it.
                        PartResultList = CreateOmniFitDesign(formatOutputName(_currentFirstDonor), DesignParameters, DesignQueue,
                            (s, e) =>
                            {
                                if (e.UserState != null)
                                {
                                    Layer.BusyStatus.BusyIndicatorText = e.UserState.ToString();
                                }
                                Layer.BusyStatus.BusyIndicatorProgressValue = e.ProgressPercentage;
                            }, Layer.BusyStatus.CancellationToken);
                    });
                    // The timer covers only the optimisation, for the telemetry calls below.
                    timer.Stop();
                    // If any part lost its region of interest, the whole result set is dropped
                    // without output.
                    if (PartResultList.Any(p => !p.Best))
                    {
                        Telemetry.TrackRequest("OmniFit: Discard partial solution", timer, false);
                        return;
                    }
                    // All parts kept their region of interest, so the full list is output.
                    outputFitResult(PartResultList, _currentFitOperation);
                }
                catch (TypeInitializationException ex)
                {
                    // Raised when the optimiser's native library cannot be loaded; the user is
                    // offered a download of the runtime it needs.
                    timer.Stop();
                    Telemetry.TrackRequest($"OmniFit: {ex.GetType()} - {ex.Message}", timer, false);
                    // Shown at Send priority on the UI thread because this handler may run after
                    // the pool-thread work.
                    DispatcherHelper.RunOnUI(() =>
                    {
                        if (MessageBox.Show(ParentWindow,
                            "Cannot load the optimization DLL. " +
                            "This is usually resolved by installing Microsoft's 2022 Visual C++ Redistributable and restarting SOLRORA Design.\n" +
                            "Do you want to download it now?\n\n" +
                            ex.Message,
                            "Error in OmniFit", MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No)
                            == MessageBoxResult.Yes)
                        {
                            // The runtime installer matches the process bitness.
                            Process.Start(Environment.Is64BitProcess
                                ? "https://aka.ms/vs/17/release/vc_redist.x64.exe"
                                : "https://aka.ms/vs/17/release/vc_redist.x86.exe");
                        }
                    }, DispatcherPriority.Send);
                }
                catch (OptimisationHelpers.InvalidModelException ex)
                {
                    timer.Stop();
                    Telemetry.TrackRequest($"OmniFit: {ex.GetType()} - {ex.Message}", timer, false);
                    ParentWindow.Dispatcher.Invoke(() => MessageBox.Show(ParentWindow, ex.Message,
                        "Error in OmniFit", MessageBoxButton.OK, MessageBoxImage.Error));
                }
                catch (OptimisationHelpers.ConstraintClashException ex)
                {
                    // The clash message names the constraint types the optimiser reports as
                    // conflicting.
                    timer.Stop();
                    Telemetry.TrackRequest($"OmniFit: {ex.GetType()} - {ex.Message}", timer, false);
                    ParentWindow.Dispatcher.Invoke(() => MessageBox.Show(ParentWindow,
                        "Constraints too restrictive (" + ex.ConstraintTypes.Description() + ")",
                        "Error in OmniFit", MessageBoxButton.OK, MessageBoxImage.Error));
                }
                catch (OptimisationHelpers.NoValidSolutionException ex)
                {
                    // Shown as a warning rather than an error, since the inputs were valid but no
                    // solution met them.
                    timer.Stop();
                    Telemetry.TrackRequest($"OmniFit: {ex.GetType()} - {ex.Message}", timer, false);
                    ParentWindow.Dispatcher.Invoke(() => MessageBox.Show(ParentWindow, ex.Message,
                        "Issue in Omni-Fit", MessageBoxButton.OK, MessageBoxImage.Warning));
                }
                catch (AggregateException ex)
                {
                    // Lists every inner exception message as a bullet under the outer message.
                    timer.Stop();
                    Telemetry.TrackException(ex);
                    ParentWindow.Dispatcher.Invoke(() => MessageBox.Show(
                        ex.Message + ":\r\n • " + string.Join("\r\n • ", ex.InnerExceptions.Select(exc => exc.Message)),
                        "Error in OmniFit", MessageBoxButton.OK, MessageBoxImage.Error));
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    timer.Stop();
                    Telemetry.TrackException(ex);
                    ParentWindow.Dispatcher.Invoke(() => MessageBox.Show(ex.Message,
                        "Error in OmniFit", MessageBoxButton.OK, MessageBoxImage.Error));
                }
            }
        }

        /// <summary>
        /// Runs CreateOmniFitDesign on a pool thread for callers that need an awaitable result.
        /// </summary>
        public static async Task<List<PlaneFitPartInfo>> CreateOmniFitDesignAsync(string formattedName, SurfaceDesignParameters DesignParameters,
            List<PlaneFitPartInfo> DesignQueue, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            return await Task.Run(() => CreateOmniFitDesign(formattedName, DesignParameters, DesignQueue, progressChanged, cancellationToken));
        }

        /// <summary>
        /// Optimises every queued part: reduce resolution to the pixel budget, rotate so the slope
        /// direction lies along y, run the solver with the configured limits, and rotate the
        /// cut/fill back. The full-resolution output is then built by blending the optimised
        /// heights with interpolated cut/fill, weighted by theta, smoothing extreme cells and
        /// scaling cut against fill to meet CutFillRatio. When drainage is forced, depressions are
        /// breached and the grid is balanced instead. The queue is emptied as it runs, and parts
        /// the solver returns null for are dropped.
        /// </summary>
        public static List<PlaneFitPartInfo> CreateOmniFitDesign(string formattedName, SurfaceDesignParameters DesignParameters,
            List<PlaneFitPartInfo> DesignQueue, ProgressChangedEventHandler progressChanged = null, CancellationToken cancellationToken = default)
        {
            // The initial report carries only a status text; later reports carry percentages.
            progressChanged?.Invoke(null, new ProgressChangedEventArgs(0, "Processing..."));
            // A new optimiser is created for each call and used for every part in the queue.
            OptimisationHelpers.IOptimiser optimiser = new LpSolver.lpsolver();
            var PartResultList = new List<PlaneFitPartInfo>();
            while (DesignQueue.Count > 0)
            {
                // Checked once per part; within a part, cancellation reaches the optimiser through
                // its progress callback.
                cancellationToken.ThrowIfCancellationRequested();
                var p = DesignQueue[0];
                var sourceLayer = p.SourcePartLayer.GridLayer;
                double nullValue = sourceLayer.NullValue;
                double basePixelSize = sourceLayer.PixelSize;
                double[,] baseGrid1 = sourceLayer.Grid;
                // Full-resolution width and height, used to rebuild the output after optimising at
                // the reduced size.
                int nBigX = baseGrid1.GetLength(0);

                int nBigY = baseGrid1.GetLength(1);
                int scaleReduction = 1;
                // The cell count reported by the source grid's statistics decides how far
                // resolution is reduced.
                int required = sourceLayer.Stats.Count;

                // An explicit override beats both budgets; otherwise DraftOmniFit chooses the
                // smaller draft budget.
                int limit = DesignParameters.OverrideMaxPixels ?? (DesignParameters.DraftOmniFit ? DRAFT_PIXELS_OPTIMISED : FINAL_PIXELS_OPTIMISED);
                // Each halving of resolution quarters the pixel count. Example: 900000 pixels
                // against a 200000 limit becomes reduction 4 with about 56250 pixels.
                while (required > limit)
                {
                    scaleReduction *= 2;
                    required /= 4;
                }
                // Example: 2 m cells with a reduction of 4 are optimised at 8 m.
                double pixelSizeOptimised = basePixelSize * scaleReduction;
                // With a reduction the grid is resampled by interpolation; without one the source
                // grid and envelope are used directly.
                double[,] grid1;
                Rect env;
                if (scaleReduction > 1)
                    GridHelpers.ResampleGridInterpolated(baseGrid1, sourceLayer.Envelope, nullValue,
                        pixelSizeOptimised, out grid1, out env, false);
                else
                {
                    grid1 = baseGrid1;
                    env = sourceLayer.Envelope;
                }
                // We (potentially) allow the cell size independently in each axis, though currently we never change from a square shape.
                //	We transform to a coordinate system with the slope direction aligned with the y axis.
                var compactionRatio = DesignParameters.BalancingOmniFit.CompactionRatio;
                // Each limit is null when its Limit flag is off.
                double? fillTotalUpper = DesignParameters.LimitFillTotal ? DesignParameters.FillTotalUpperVolume : (double?)null;
                double? cutTotalUpper = DesignParameters.LimitCutTotal ? DesignParameters.CutTotalUpperVolume : (double?)null;
                // Both lower and upper bounds come from the same upper percentage.
                double? slopeRateLimitLower = DesignParameters.LimitSlopeRate ? DesignParameters.SlopeRateUpperPerCent : (double?)null;
                double? slopeRateLimitUpper = DesignParameters.LimitSlopeRate ? DesignParameters.SlopeRateUpperPerCent : (double?)null;

                // A positive effective import/export is an import and a negative one an export, so
                // one is always zero. Example: +50 gives import 50 and export 0; -30 gives import
                // 0 and export 30; null gives 0 and 0.
                var designLimits = new OptimisationHelpers.DesignLimits(pixelSizeOptimised, pixelSizeOptimised,
                    compactionRatio: compactionRatio, fillM3Upper: fillTotalUpper, cutM3Upper: cutTotalUpper,
                    slopeRateLimitLower: slopeRateLimitLower, slopeRateLimitUpper: slopeRateLimitUpper,
                    importExportM3: Math.Max(0, DesignParameters.BalancingOmniFit.ImportExportCubicMetersEffective ?? 0),
                    exportM3: Math.Max(0, -DesignParameters.BalancingOmniFit.ImportExportCubicMetersEffective ?? 0));

                // Region limits are added to the list held by designLimits.
                var regionLimits = designLimits.RegionLims;
                // With busting on, each cross-slope bound comes from its own flag. With busting
                // off, the lower bound is the negated upper percentage when LimitCrossSlopeUpper
                // is set, and the upper bound is the negated lower percentage when
                // LimitCrossSlopeLower is set. Example: busting off and only LimitCrossSlopeUpper
                // at 2 give a lower bound of -2 and no upper bound.
                regionLimits.Add(new OptimisationHelpers.RegionLimits(autoCellWidth: pixelSizeOptimised, autoCellHeight: pixelSizeOptimised,
                    bustDirectionMattersSlopeLimits: DesignParameters.BustGilgais,
                    crossSlopeLimitLower: DesignParameters.BustGilgais && DesignParameters.LimitCrossSlopeLower ? DesignParameters.CrossSlopeLowerPerCent :
                        DesignParameters.LimitCrossSlopeUpper ? -DesignParameters.CrossSlopeUpperPerCent : null,
                    crossSlopeLimitUpper: DesignParameters.BustGilgais && DesignParameters.LimitCrossSlopeUpper ? DesignParameters.CrossSlopeUpperPerCent :
                        DesignParameters.LimitCrossSlopeLower ? -DesignParameters.CrossSlopeLowerPerCent : null,
                    dirSlopeLimitLower: DesignParameters.LimitDirSlopeLower ? DesignParameters.DirSlopeLowerPerCent : null,
                    dirSlopeLimitUpper: DesignParameters.LimitDirSlopeUpper ? DesignParameters.DirSlopeUpperPerCent : null,
                    cutLimitUpper: DesignParameters.LimitCut ? DesignParameters.CutUpperMetres : null,
                    fillLimitUpper: DesignParameters.LimitFill ? DesignParameters.FillUpperMetres : null,
                    heightLimitLower: DesignParameters.LimitHeightLower ? DesignParameters.HeightLowerMetres : null,
                    heightLimitUpper: DesignParameters.LimitHeightUpper ? DesignParameters.HeightUpperMetres : null, mask: null));

                double[,] baseOptimizeGrid;
                Rect baseOptimizeEnv;
                // The grid is rotated so the slope direction lies along the y axis before
                // optimising. The results are rotated back with doNegativeRotation.
                baseOptimizeGrid = RasterMorphs.RotateGrid(grid1, env, DesignParameters.SlopeDirection, nullValue, out baseOptimizeEnv);

                double[,] modelGrid = null;
                // With busting limits, the optimiser also gets a model grid holding each cell's
                // lowest-neighbour angle, computed on a copy of the rotated grid with its
                // depressions breached.
                if (designLimits.AnyBusting)
                {
                    var source = new RasterStore(RasterDataTypes.Double, "breaches") { Envelope = baseOptimizeEnv };
                    source.SetGrid(baseOptimizeGrid);
                    source.NullValue = nullValue;
                    var baseGridStore = GilgaiBustingHelpers.GetBreachedRasterStore(source, progressChanged);
                    var baseGridGrid = baseGridStore.GetGrid();
                    var columnCount = baseOptimizeGrid.GetLength(0);
                    var rowCount = baseOptimizeGrid.GetLength(1);
                    modelGrid = new double[columnCount, rowCount];
                    for (int x = 0; x < columnCount; x++)
                    {
                        for (int y = 0; y < rowCount; y++)
                        {
                            // Cells with no lower neighbour angle get nullValue.
                            modelGrid[x, y] = SurfaceLib.HelperCode.AccumulatedFlow.GetLowestNeighborAngle(x, y, baseGridGrid, nullValue, columnCount, rowCount)
                                ?? nullValue;
                        }
                    }
                }

                //	Calculate the Plane of best fit, careful to calculate the actual cut/fill using double precision.
                bool preservedRegionOfInterest = false;
                // designLimits is passed by ref; ShouldForceDrainage, ImportFillM and ExportCutM
                // are read from it afterwards.
                var rotatedCutFill = optimiser.Optimise(
                    new OptimisationHelpers.Field(baseOptimizeGrid, pixelSizeOptimised, pixelSizeOptimised, nullValue),
                    ref designLimits,
                    out preservedRegionOfInterest,
                    modelGrid,
                    (int progress, string taskDescription) =>
                    {
                        if (taskDescription != null)
                            progressChanged?.Invoke(null, new ProgressChangedEventArgs(progress, taskDescription));
                        // A progress value of 9999 carries only a task description, not a
                        // percentage.
                        if (progress != 9999)
                            progressChanged?.Invoke(null, new ProgressChangedEventArgs(progress, null));
                        // Returning true tells the optimiser to stop because cancellation was
                        // requested.
                        return cancellationToken.IsCancellationRequested;
                    });
                // A null optimiser result drops this part from the queue without adding it to the
                // results.
                if (rotatedCutFill == null)
                {
                    DesignQueue.RemoveAt(0);
                    continue;
                }

                // Initial fill and cut with no import/export decide whether the part is marked
                // unchanged.
                GridHelpers.GridToCutFillRatio(rotatedCutFill, nullValue, out var iniFillM3Out, out var iniCutM3Out, 0);

                // outputGrid starts as the unchanged full-resolution source and receives the
                // scaled cut/fill further down.
                var outputGrid = GridHelpers.CloneGrid(baseGrid1);
                // When drainage is forced, the theta blending is skipped and the cut/fill comes
                // straight from the rotated-back plane.
                bool maybeTransposeThetaSign = !designLimits.ShouldForceDrainage;
                // A part counts as unchanged only when there is no cut or fill, and, if drainage
                // is forced, the source grid has no depressions.
                p.Unchanged = iniFillM3Out == 0 && iniCutM3Out == 0 && (maybeTransposeThetaSign || !GridHelpers.HasDepressions(baseGrid1, nullValue, CancellationToken.None));
                progressChanged?.Invoke(null, new ProgressChangedEventArgs(100, "Presenting..."));
                double[,] unrotatedCutFill = null;
                if (maybeTransposeThetaSign)
                {
                    // The unrotated cut/fill uses the reduced grid as a template for size,
                    // envelope and null cells.
                    unrotatedCutFill = GridHelpers.CloneGrid(grid1);
                    RasterMorphs.RotateGridInto(rotatedCutFill, baseOptimizeEnv, ref unrotatedCutFill,
                        env, DesignParameters.SlopeDirection, nullValue, doNegativeRotation: true);
                }

                progressChanged?.Invoke(null, new ProgressChangedEventArgs(11, null));
                //	For problem areas, we "borrow" surrounding values, so we need a grid of values that we can use the Margins method on.

                var minDelta = -0.0001;
                // The extremes start away from zero and only grow in the scan below.
                var maxDelta = 0.0001;
                //	Calculate the Plane of best fit, careful to calculate the actual cut/fill using double precision.
                var planeModified = GridHelpers.CloneGrid(baseOptimizeGrid);
                // Adding the cut/fill to the rotated heights gives the optimised surface in the
                // rotated frame.
                for (int ii = 0; ii < planeModified.GetLength(0); ii++)
                {
                    for (int jj = 0; jj < planeModified.GetLength(1); jj++)
                    {
                        if (planeModified[ii, jj] != nullValue)
                            planeModified[ii, jj] += rotatedCutFill[ii, jj];
                    }
                }
                progressChanged?.Invoke(null, new ProgressChangedEventArgs(22, null));

                // Interpolate added cut at the full resolution.  Note that because plane of best fit is calculated on the
                // rotated grid, the "top" is aligned with the final design's actual downhill direction.
                var planeOfBestFitGridFull = GridHelpers.CloneGrid(grid1);
                // The optimised surface is rotated back into the reduced-resolution frame of
                // grid1.
                RasterMorphs.RotateGridInto(planeModified, baseOptimizeEnv, ref planeOfBestFitGridFull,
                    env, DesignParameters.SlopeDirection, nullValue, doNegativeRotation: true);

                double[,] thconroll = null;
                double[,] edgeFilledCutFill = null;
                if (maybeTransposeThetaSign)
                {
                    // Finds the largest fill and the deepest cut across the non-null cut/fill
                    // cells.
                    for (int ii = 0; ii < unrotatedCutFill.GetLength(0); ii++)
                    {
                        for (int jj = 0; jj < unrotatedCutFill.GetLength(1); jj++)
                        {
                            var x = unrotatedCutFill[ii, jj];
                            if (x == nullValue) continue;
                            if (x > maxDelta) maxDelta = x;
                            if (x < minDelta) minDelta = x;
                        }
                    }
                    //	Calculate the theta function on each cut/fill pixel.
                    double computeThetaHelper(int x, int y)
                    {
                        // Starts from the cell itself and widens to its 3x3 neighbours, skipping
                        // null neighbours and cells past the grid edge.
                        double lowest = unrotatedCutFill[x, y];
                        double highest = lowest;
                        void updateHighLowForTheta(double newVal)
                        {
                            if (newVal != nullValue)
                            {
                                if (newVal < lowest)
                                    lowest = newVal;
                                if (newVal > highest)
                                    highest = newVal;
                            }
                        }

                        if (x > 0)
                        {
                            updateHighLowForTheta(unrotatedCutFill[x - 1, y]);
                            if (y > 0)
                                updateHighLowForTheta(unrotatedCutFill[x - 1, y - 1]);
                            if (y < unrotatedCutFill.GetLength(1) - 1)
                                updateHighLowForTheta(unrotatedCutFill[x - 1, y + 1]);
                        }
                        if (x < unrotatedCutFill.GetLength(0) - 1)
                        {
                            updateHighLowForTheta(unrotatedCutFill[x + 1, y]);
                            if (y > 0)
                                updateHighLowForTheta(unrotatedCutFill[x + 1, y - 1]);
                            if (y < unrotatedCutFill.GetLength(1) - 1)
                                updateHighLowForTheta(unrotatedCutFill[x + 1, y + 1]);
                        }
                        if (y > 0)
                            updateHighLowForTheta(unrotatedCutFill[x, y - 1]);
                        if (y < unrotatedCutFill.GetLength(1) - 1)
                            updateHighLowForTheta(unrotatedCutFill[x, y + 1]);
                        // Theta is the larger of the neighbourhood's highest over the global max
                        // fill and its lowest over the global max cut, so it runs 0..1 as the
                        // local cut/fill approaches the extremes. minDelta and maxDelta start at
                        // -0.0001 and 0.0001, so these divisions never divide by zero.
                        double answer = Math.Max(highest / maxDelta, lowest / minDelta);
                        // a*(2-a) eases the ratio towards 1: 0.5 gives 0.75 and 1 gives 1. The
                        // result is clamped to [0,1] below, and NaN becomes 0.
                        answer = answer * (2 + answer * -1);
                        if (answer > 1) answer = 1;
                        else if (answer < 0 || double.IsNaN(answer))
                            answer = 0;
                        // Example: a neighbourhood high of 0.5 against a global max of 1 gives a
                        // ratio of 0.5, eased to 0.75.
                        return answer;
                    }

                    //	Now we've cut/fill pixels to show, calculate the theta grid.
                    thconroll = GridHelpers.CloneGrid(unrotatedCutFill);
                    // Null cut/fill cells keep nullValue in the theta grid, and later reads
                    // replace that with 0.
                    for (int ii = 0; ii < thconroll.GetLength(0); ii++)
                        for (int jj = 0; jj < thconroll.GetLength(1); jj++)
                            if (unrotatedCutFill[ii, jj] != nullValue)
                                thconroll[ii, jj] = computeThetaHelper(ii, jj);
                    progressChanged?.Invoke(null, new ProgressChangedEventArgs(33, null));

                    // Null cells are filled from nearby edge values so interpolation near the
                    // part's edge still finds data.
                    edgeFilledCutFill = GridHelpers.SetNullValuesToNearestEdgeValue(unrotatedCutFill, nullValue, 2);
                }
                // The optimised surface gets the same edge filling before sampling.
                var unrescaledPlaneOfBestFitGrid = GridHelpers.SetNullValuesToNearestEdgeValue(planeOfBestFitGridFull, nullValue, 2);
                progressChanged?.Invoke(null, new ProgressChangedEventArgs(44, null));

                double[,] planeOfBestFitDesign;
                double[,] unrescaledCutFill;
                // Full-resolution cut/fill for every source cell, with nullValue where the source
                // has none.
                var scaledCutFill = new double[nBigX, nBigY];
                if (scaleReduction > 1)
                {
                    // Each full-resolution cell is sampled from the reduced grids at its own map
                    // position.
                    planeOfBestFitDesign = GridHelpers.CloneGrid(baseGrid1);
                    unrescaledCutFill = GridHelpers.CloneGrid(baseGrid1);
                    for (int yr = 0; yr < nBigY; ++yr)
                    {
                        for (int xr = 0; xr < nBigX; ++xr)
                        {
                            double H0 = baseGrid1[xr, yr];
                            if (H0 == nullValue)
                            {
                                scaledCutFill[xr, yr] = nullValue;
                                continue;
                            }
                            var utmSource = RasterMorphs.GridPoint2UTM(basePixelSize, basePixelSize, sourceLayer.Envelope, xr, yr);
                            // HCopt is the optimised height interpolated at this cell.
                            var HCopt = RasterMorphs.GetRasterValueClosestQuad(unrescaledPlaneOfBestFitGrid, env, nullValue, utmSource.X, utmSource.Y, true);
                            double theta = 0;
                            double excavationHeight = 1;
                            if (maybeTransposeThetaSign)
                            {
                                // theta holds the interpolated optimiser cut/fill at this cell, or
                                // 0 where none was found.
                                theta = RasterMorphs.GetRasterValueClosestQuad(edgeFilledCutFill, env, nullValue, utmSource.X, utmSource.Y, true);
                                if (theta == nullValue)
                                    theta = 0;
                                unrescaledCutFill[xr, yr] = theta;

                                // excavationHeight holds the interpolated theta weight.
                                excavationHeight = RasterMorphs.GetRasterValueClosestQuad(thconroll, env, nullValue, utmSource.X, utmSource.Y, true);
                            }
                            if (excavationHeight == nullValue)
                                excavationHeight = 0;
                            // A cell with no optimised height keeps its original value in the
                            // design grid.
                            if (HCopt != nullValue)
                                planeOfBestFitDesign[xr, yr] = HCopt;
                            // The cut/fill blends the optimised height difference (weight theta)
                            // with the interpolated optimiser cut/fill (weight 1-theta). When
                            // drainage is forced, theta stays 0 and excavationHeight stays 1, so
                            // this reduces to HCopt - H0.
                            scaledCutFill[xr, yr] = excavationHeight * (HCopt - H0) + (1 - excavationHeight) * theta;
                        }
                    }
                }
                else
                {
                    // Pathological case of 1:1 scale.
                    planeOfBestFitDesign = unrescaledPlaneOfBestFitGrid;
                    // At full scale the edge-filled grids are used directly and no interpolation
                    // is needed.
                    unrescaledCutFill = edgeFilledCutFill;
                    var wide = unrescaledPlaneOfBestFitGrid.GetLength(0);
                    var high = unrescaledPlaneOfBestFitGrid.GetLength(1);
                    for (int xr = 0; xr < wide; ++xr)
                    {
                        for (int yr = 0; yr < high; ++yr)
                        {
                            // Same blend as above, read straight from the grids: without theta the
                            // cut/fill is the plain height difference.
                            var H0 = baseGrid1[xr, yr];
                            if (H0 == nullValue)
                                scaledCutFill[xr, yr] = nullValue;
                            else if (!maybeTransposeThetaSign)
                                scaledCutFill[xr, yr] = unrescaledPlaneOfBestFitGrid[xr, yr] - H0;
                            else
                            {
                                var excavationHeight = thconroll[xr, yr];
                                if (excavationHeight == nullValue)
                                    excavationHeight = 0;
                                scaledCutFill[xr, yr] = excavationHeight *
                                    (unrescaledPlaneOfBestFitGrid[xr, yr] - H0) +
                                    (1 - excavationHeight) * unrescaledCutFill[xr, yr];
                            }
                        }
                    }
                }
                progressChanged?.Invoke(null, new ProgressChangedEventArgs(37, null));

                progressChanged?.Invoke(null, new ProgressChangedEventArgs(55, null));

                // Finally, paste the rescaled pixels back into the original grid before output.
                var outputGrid0 = GridHelpers.CloneGrid(baseGrid1);
                // outputGrid0 is the source plus the unscaled cut/fill. The neighbour smoothing
                // reads it, and it is the final output when there is no theta blending.
                for (int xr = 0; xr < nBigX; ++xr)
                    for (int yr = 0; yr < nBigY; ++yr)
                        if (outputGrid0[xr, yr] != nullValue)
                            outputGrid0[xr, yr] += scaledCutFill[xr, yr];
                progressChanged?.Invoke(null, new ProgressChangedEventArgs(67, null));

                // Only with theta blending and no busting: cut/fill is pulled towards a 3x3
                // neighbour average by theta, which flattens the high-cut/fill extremes.
                if (!designLimits.AnyBusting && maybeTransposeThetaSign)
                {
                    // Pulls each cell's cut/fill towards the smoothed value by its theta. Example:
                    // theta 1 uses the smoothed cut/fill, theta 0 keeps the existing one and theta
                    // 0.5 lands halfway.
                    for (int xr = 0; xr < nBigX; ++xr)
                    {
                        for (int yr = 0; yr < nBigY; ++yr)
                        {
                            if (baseGrid1[xr, yr] != nullValue)
                            {
                                double excavationHeight = 0;
                                // Theta is interpolated at the cell's map position when resolution
                                // was reduced, and read directly otherwise.
                                if (scaleReduction > 1)
                                {
                                    var p0 = RasterMorphs.GridPoint2UTM(basePixelSize, basePixelSize, sourceLayer.Envelope, xr, yr);
                                    excavationHeight = RasterMorphs.GetRasterValueClosestQuad(thconroll, env, nullValue, p0.X, p0.Y, true);
                                }
                                else
                                {
                                    excavationHeight = thconroll[xr, yr];
                                }
                                if (excavationHeight == nullValue)
                                    excavationHeight = 0;
                                // Smoothed cut/fill is the neighbour mean of the unscaled output
                                // minus the source height.
                                double smoothedCutFill = smallPlaneSmooth(xr, yr) - baseGrid1[xr, yr];
                                scaledCutFill[xr, yr] += excavationHeight * (smoothedCutFill - scaledCutFill[xr, yr]);
                            }
                        }
                    }
                }
                progressChanged?.Invoke(null, new ProgressChangedEventArgs(78, null));

                // scale stays 1 when either cut or fill is zero, which leaves the cut/fill
                // unchanged.
                double scale = 1;
                // Net import (positive) or export (negative) in cubic metres, taken from the
                // limits after optimising.
                var importExportM3 = designLimits.ImportFillM - designLimits.ExportCutM;
                GridHelpers.GridToCutFillRatio(scaledCutFill, nullValue, out var fillM3, out var cutM3, importExportM3);
                if (cutM3 > 0 && fillM3 > 0)
                {
                    var cutFillRatio = DesignParameters.CutFillRatio;
                    // This is the positive root of fill*s^2 + r*ie*s - r*cut = 0. Fill is
                    // multiplied by scale and cut is divided by it further down, so that cut/fill
                    // matches CutFillRatio after import/export. Example: with r=1, ie=0, fill=100
                    // and cut=400, scale=sqrt(400/100)=2.
                    scale = 0.5 * (-cutFillRatio * importExportM3 +
                        Math.Sqrt(cutFillRatio * (cutFillRatio * importExportM3 * importExportM3 + 4 * fillM3 * cutM3))) / fillM3;
                }
                progressChanged?.Invoke(null, new ProgressChangedEventArgs(89, null));
                // Without theta, the unscaled output is used as is and the cut/fill ratio scale is
                // ignored.
                if (!maybeTransposeThetaSign) outputGrid = outputGrid0;
                else
                {
                    // Each cell gets its scaled cut/fill added to the source height; null cells
                    // are left unchanged.
                    for (int xr = 0; xr < nBigX; ++xr)
                    {
                        for (int yr = 0; yr < nBigY; ++yr)
                        {
                            if (outputGrid[xr, yr] == nullValue) continue;
                            // Positive values are cut, per the scale derivation above, and are
                            // divided by scale. Fill is multiplied by it.
                            if (scaledCutFill[xr, yr] > 0)
                                outputGrid[xr, yr] += scaledCutFill[xr, yr] / scale;
                            else
                                outputGrid[xr, yr] += scaledCutFill[xr, yr] * scale;
                        }
                    }
                }
                progressChanged?.Invoke(null, new ProgressChangedEventArgs(100, null));

                // Forced drainage skips the theta blending, so depressions are breached and the
                // grid balanced against the original part instead.
                if (designLimits.ShouldForceDrainage)
                {
                    if (GridHelpers.HasDepressions(outputGrid, nullValue, cancellationToken))
                    {
                        //	Breach the Gilgais.
                        var breachStore = new RasterStoreFast { Grid = outputGrid, NullValue = nullValue, Envelope = sourceLayer.Envelope };
                        GilgaiBustingHelpers.BreachDepressions(breachStore, 1e-12);
                        // Depressions are breached before balancing so that the balancing sees the
                        // drained surface.
                        outputGrid = breachStore.Grid;
                    }
                    // Balancing compares against OriginalPartLayerClone, not the possibly modified
                    // source grid.
                    outputGrid = DesignParameters.BalancingOmniFit.BalanceGrid(p.OriginalPartLayerClone.GridLayer, ref outputGrid);
                }

                // The result keeps the source part's grid settings with the new heights.
                var bestLayer = new ElevationLayerVariables()
                {
                    DataUnits = "METERS",
                    GridLayer = SerializableGridLayerHelpers.Clone(sourceLayer, outputGrid)
                };
                p.BestFitLayer = bestLayer;
                // Best records whether the optimiser preserved the region of interest. A false
                // value makes the UI caller discard the whole result.
                p.Best = preservedRegionOfInterest;
                // The id is derived from the source part's id so each part's output is distinct.
                bestLayer.MapperId = $"{p.SourcePartLayer.MapperId}_omnifit";

                // OmniFit has no single plane, so the slope fields are NaN; the maximum slope
                // fields are left as they were.
                p.PrimarySlopeAngle = double.NaN;
                p.PrimarySlope = double.NaN;
                p.SecondarySlopeAngle = double.NaN;
                p.SecondarySlope = double.NaN;
                PartResultList.Add(p);
                // Removing the part only after it has been added keeps the queue and result list
                // consistent if an error is thrown earlier.
                DesignQueue.RemoveAt(0);

                //	Utility method to average an elevation with the high and low end
                //	of its neighbours, i.e. where the plane is separable into two fits.
                double smallPlaneSmooth(int x, int y)
                {
                    // Averages the cell with its neighbours from outputGrid0. Example: an interior
                    // cell with all eight neighbours non-null averages nine values; an edge column
                    // cell only gets the vertical pair, averaging three.
                    double sum = outputGrid0[x, y];
                    int count = 1;
                    void maybeAccumulate(double oneSide, double otherSide)
                    {
                        if (oneSide != nullValue && otherSide != nullValue)
                        {
                            sum += oneSide;
                            sum += otherSide;
                            count += 2;
                        }
                    }

                    // Neighbours are added only in opposite pairs where both are non-null, so a
                    // one-sided edge never skews the mean.
                    if (0 < x && x < nBigX - 1)
                    {
                        maybeAccumulate(outputGrid0[x - 1, y], outputGrid0[x + 1, y]);
                        if (0 < y && y < unrescaledCutFill.GetLength(1) - 1)
                        {
                            maybeAccumulate(outputGrid0[x - 1, y - 1], outputGrid0[x + 1, y + 1]);
                            maybeAccumulate(outputGrid0[x - 1, y + 1], outputGrid0[x + 1, y - 1]);
                        }
                    }
                    if (0 < y && y < nBigY - 1)
                        maybeAccumulate(outputGrid0[x, y - 1], outputGrid0[x, y + 1]);
                    // count starts at 1 for the cell itself, so the division is never by zero.
                    return sum / count;
                }
            }
            // All parts share the one formatted name.
            if (PartResultList.Count > 0)
            {
                foreach (var part in PartResultList)
                {
                    part.BestFitLayer.DisplayName = formattedName;
                }
            }
            return PartResultList;
        }

        /// <summary>
        /// Fits a plane to the first queued part on a pool thread, balances it and records its
        /// slope, then awaits itself for the next part. The last part's direction and slope are
        /// written back to the parameters before the list is output.
        /// </summary>
        private async Task createPlaneOfBestFitAsync()
        {
            // An empty queue ends the recursion without output.
            if (DesignQueue.Count == 0) return;
            // The indicator is raised before the await so it shows while the plane is fitted.
            Layer.BusyStatus.ShowBusyIndicator = true;
            PlaneFitPartInfo partInfo = DesignQueue[0];
            var sourceLayer = partInfo.SourcePartLayer;
            // A copy is fitted, so the source part's grid is not modified.
            var grid = GridHelpers.CloneGrid(sourceLayer.GridLayer.Grid);
            var nullValue = sourceLayer.GridLayer.NullValue;
            double[] planeCoefficients = null;
            // The fit fills planeCoefficients through ref and returns the plane heights.
            double[,] planeGrid = await Task.Run(() => FitPlaneToGrid.GetPlaneOfBestFit(grid, ref planeCoefficients, nullValue));
            var projVars = _data.ProjVars;
            using (Layer.BusyStatus.Start("Processing...", false))
            {
                // A failed fit ends the run here with the part still in the queue and nothing
                // output.
                if (planeGrid == null) return;
                var originalLayer = partInfo.OriginalPartLayerClone;
                // Balancing compares against the original part so cut/fill totals are measured
                // from the sampled terrain.
                planeGrid = DesignParameters.Balancing.BalanceGrid(originalLayer.GridLayer, ref planeGrid);
                var source = new ElevationLayerVariables() { DataUnits = "METERS" };
                source.GridLayer = new SerializableGridLayer()
                {
                    Grid = planeGrid,
                    UtmNS = projVars.UtmNs,
                    UtmZone = projVars.UtmZone,
                    PixelSize = originalLayer.GridLayer.PixelSize,
                    Origin = originalLayer.GridLayer.Origin,
                    NullValue = originalLayer.GridLayer.NullValue
                };
                source.MapperId = $"{originalLayer.MapperId}_pbf";
                // Named after the first donor, the same as every other mode.
                source.DisplayName = formatOutputName(_currentFirstDonor);
                // At least three coefficients are needed to build the plane.
                if (planeCoefficients.CountIsLesserThan(3))
                    throw new InvalidOperationException("An error has occurred while calculating. " + planeCoefficients.Count());
                // The per-pixel coefficients are converted to per-metre values. X is negated,
                // which matches row/column orientation in the grid.
                var coefficients = new[]
                {
                    planeCoefficients[0] / source.GridLayer.PixelSize * -1,
                    planeCoefficients[1] / source.GridLayer.PixelSize,
                    planeCoefficients[2]
                };
                // Example: per-metre x and y slopes of 0.02 and -0.01 with offset 100 give
                // PlaneParameters(0.01, -0.02, 1, 100).
                var plane = new PlaneParameters(-1 * coefficients[1], -1 * coefficients[0], 1, coefficients[2]);
                if (DesignQueue.Count == 0)
                    throw new ArgumentOutOfRangeException(nameof(DesignQueue), "The design queue was empty unexpectedly");
                // This is the same part that was read at the start.
                PlaneFitPartInfo fitPart = DesignQueue[0];
                fitPart.BestFitLayer = source;
                // The fit reports the downhill direction, which is the maximum positive slope
                // turned 180 degrees, together with a negated slope.
                fitPart.MaximumSlopeAngle = AngleCalcs.AngleAdd(PlaneCalcs.CalculateDirectionOfMaxPositiveSlope(plane), 180);
                // Slope sign is flipped to match the downhill direction recorded above.
                fitPart.MaximumSlope = -1 * PlaneCalcs.CalculateMaximumPositivePercentSlope(plane);
                fitPart.PrimarySlopeAngle = double.NaN;
                fitPart.PrimarySlope = double.NaN;
                fitPart.SecondarySlopeAngle = double.NaN;
                fitPart.SecondarySlope = double.NaN;
                PartResultList.Add(fitPart);
                DesignQueue.RemoveAt(0);
                // Each part is handled inside the previous part's busy status, so the statuses
                // nest.
                if (DesignQueue.Count > 0)
                {
                    await createPlaneOfBestFitAsync();
                }
                else
                {
                    // Only the last part's slope is written back to the parameters.
                    DesignParameters.SlopeDirection = fitPart.MaximumSlopeAngle;
                    // The secondary slope is cleared because a single plane has no separate cross
                    // slope.
                    DesignParameters.PrimaryForcedPercentSlope = fitPart.MaximumSlope;
                    DesignParameters.SecondaryForcedPercentSlope = 0;
                    outputFitResult(PartResultList, _currentFitOperation);
                }
            }
        }

        /// <summary>
        /// Uses the layer's trimmed display name; a null layer or name becomes the default name.
        /// </summary>
        private static string formatOutputName(ElevationLayerVariables baseLayer)
            => formatOutputName(baseLayer?.DisplayName?.Trim());

        /// <summary>
        /// Adds the " Design Surface" suffix unless the name already ends with it, ignoring case.
        /// Example: "Paddock 3" gives "Paddock 3 Design Surface"; "north design surface" stays as
        /// it is; null or empty gives "Design Surface".
        /// </summary>
        private static string formatOutputName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Design Surface";
            if (!name.EndsWith("Design Surface", StringComparison.CurrentCultureIgnoreCase))
                name += " Design Surface";
            return name;
        }

        /// <summary>
        /// Starts the directional fit of the first queued part and returns before it completes. The
        /// completion handler outputs the part and calls this again for the next one. The two
        /// fitter calls differ only in that the segment length is passed when strip segments are
        /// used.
        /// </summary>
        private void createDirectionalPlaneOfBestFit(double primaryDirection, DirectionalBestFitMethods primaryBestFitMethod,
            DirectionalBestFitMethods secondaryBestFitMethod,
            double primaryPercentSlope, double secondaryPercentSlope,
            bool limitPrimarySlope, double primaryPercentSlopeMin, double primaryPercentSlopeMax,
            bool limitSecondarySlope, double secondaryPercentSlopeMin, double secondaryPercentSlopeMax,
            bool secondarySlopeCannotExceedPrimarySlope,
            bool useStrips, double stripWidth, bool useStripSegments, double stripSegmentLength)
        {
            if (DesignQueue.Count == 0)
                return;
            // Reports the start of work with a status text and no percentage.
            _progressChangedEventHandler?.Invoke(null, new ProgressChangedEventArgs(0, "Processing..."));
            Layer.BusyStatus.ShowBusyIndicator = true;
            PlaneFitPartInfo currentFitPartInfo = DesignQueue[0];
            var elevationLayer = currentFitPartInfo.SourcePartLayer;
            var grid = GridHelpers.CloneGrid(elevationLayer.GridLayer.Grid);
            // Completion arrives through ProcessingCompletededEvent, which takes the next part
            // from the queue.
            var gridNullValue = elevationLayer.GridLayer.NullValue;
            // The grid is copied, and the original part clone rides along in Tag for the
            // completion handler's balancing.
            _elevationGridToDirectionalPlaneOfBestFit = new ElevationGridToDirectionalPlaneOfBestFit(grid, elevationLayer.GridLayer.Envelope,
                gridNullValue, elevationLayer.GridLayer.PixelSize) { Tag = currentFitPartInfo.OriginalPartLayerClone };
            _elevationGridToDirectionalPlaneOfBestFit.ProcessingCompletededEvent += elevationGridToDirectionalPlaneOfBestFit_ProcessingCompletededEvent;
            if (useStripSegments)
                _elevationGridToDirectionalPlaneOfBestFit.CreateDirectionalPlaneOfBestFitUsingRegression(primaryDirection,
                    primaryBestFitMethod, secondaryBestFitMethod,
                    primaryPercentSlope, secondaryPercentSlope,
                    limitPrimarySlope, primaryPercentSlopeMin, primaryPercentSlopeMax,
                    limitSecondarySlope, secondaryPercentSlopeMin, secondaryPercentSlopeMax,
                    secondarySlopeCannotExceedPrimarySlope,
                    useStrips, stripWidth, stripSegmentLength);
            else
                _elevationGridToDirectionalPlaneOfBestFit.CreateDirectionalPlaneOfBestFitUsingRegression(primaryDirection,
                    primaryBestFitMethod, secondaryBestFitMethod,
                    primaryPercentSlope, secondaryPercentSlope,
                    limitPrimarySlope, primaryPercentSlopeMin, primaryPercentSlopeMax,
                    limitSecondarySlope, secondaryPercentSlopeMin, secondaryPercentSlopeMax,
                    secondarySlopeCannotExceedPrimarySlope,
                    useStrips, stripWidth);
        }

        /// <summary>
        /// Turns a finished directional fit into a design layer, records primary, secondary and
        /// maximum slopes, then starts the next part or, after the last, writes its direction and
        /// slopes back to the parameters and outputs the list. A null grid outputs nothing and
        /// leaves the part queued.
        /// </summary>
        private void elevationGridToDirectionalPlaneOfBestFit_ProcessingCompletededEvent(ElevationGridToDirectionalPlaneOfBestFit sender)
        {
            // The handler is removed first because each part creates a new fitter and subscribes
            // again.
            _elevationGridToDirectionalPlaneOfBestFit.ProcessingCompletededEvent -= elevationGridToDirectionalPlaneOfBestFit_ProcessingCompletededEvent;
            var projVars = _data.ProjVars;
            var grid = _elevationGridToDirectionalPlaneOfBestFit.DirectionalPlaneOfBestFitGrid;
            if (grid != null)
            {
                var originalLayer = _elevationGridToDirectionalPlaneOfBestFit.Tag as ElevationLayerVariables;
                // Balancing uses the original part clone carried in Tag.
                grid = DesignParameters.Balancing.BalanceGrid(originalLayer.GridLayer, ref grid);
                var source = new ElevationLayerVariables() { DataUnits = "METERS" };
                source.GridLayer = new SerializableGridLayer()
                {
                    Grid = grid,
                    UtmNS = projVars.UtmNs,
                    UtmZone = projVars.UtmZone,
                    PixelSize = originalLayer.GridLayer.PixelSize,
                    Origin = originalLayer.GridLayer.Origin,
                    NullValue = originalLayer.GridLayer.NullValue
                };
                source.MapperId = $"{originalLayer.MapperId}_pbf";
                source.DisplayName = formatOutputName(_currentFirstDonor);
                // The secondary axis is at a right angle to the primary.
                var fitAngle = _elevationGridToDirectionalPlaneOfBestFit.PrimarySlopeDirection + 90;
                // Example: a primary direction of 300 gives 390, wrapped to 30.
                if (fitAngle >= 360)
                    fitAngle -= 360;
                Point p0 = new Point(0, 0);
                // Two points 100 units from the origin along the primary and secondary directions.
                Point pA = GeoCalcs.MovePoint(p0, _elevationGridToDirectionalPlaneOfBestFit.PrimarySlopeDirection, 100);
                Point pB = GeoCalcs.MovePoint(p0, fitAngle, 100);
                // primarySlope is 0 here, so the origin has height 0 and the two points take the
                // percent slopes as heights.
                var primarySlope = 0;
                var zA = primarySlope + _elevationGridToDirectionalPlaneOfBestFit.PrimaryPercentSlope;
                var zB = primarySlope + _elevationGridToDirectionalPlaneOfBestFit.SecondaryPercentSlope;
                // A plane is built from the origin and points 100 m along each axis, with the
                // heights set to the percent slopes, to find the direction of maximum slope.
                double[] coefficients = PlaneCalcs.CalculatePlaneCoefficientsFromThreePoints(p0, pA, pB, primarySlope, zA, zB);
                double maxSlopeAngle = PlaneCalcs.CalculateDirectionOfMaxSlopeFromPlaneCoefficients(coefficients);
                // Normalises the direction of maximum slope into the 0 to 360 range.
                if (maxSlopeAngle < 0)
                    maxSlopeAngle += 360;
                if (maxSlopeAngle > 360)
                    maxSlopeAngle -= 360;
                // The slope along that bearing is taken as a magnitude.
                double maxSlope = Math.Abs(PlaneCalcs.CalculatePercentSlopeAlongBearing(coefficients, maxSlopeAngle));
                PlaneFitPartInfo fitPart = DesignQueue[0];
                fitPart.BestFitLayer = source;
                // With strips there is no single plane, so the slope fields are left unset.
                if (!DesignParameters.UseStrips)
                {
                    fitPart.PrimarySlopeAngle = _elevationGridToDirectionalPlaneOfBestFit.PrimarySlopeDirection;
                    fitPart.PrimarySlope = _elevationGridToDirectionalPlaneOfBestFit.PrimaryPercentSlope;
                    fitPart.SecondarySlopeAngle = fitAngle;
                    fitPart.SecondarySlope = _elevationGridToDirectionalPlaneOfBestFit.SecondaryPercentSlope;
                    fitPart.MaximumSlopeAngle = maxSlopeAngle;
                    fitPart.MaximumSlope = maxSlope;
                }

                PartResultList.Add(fitPart);
                DesignQueue.RemoveAt(0);
                // Later parts use the current design parameters, which the write-back below only
                // changes after the last part.
                if (DesignQueue.Count > 0)
                {
                    double slopeMultiplier = 1;
                    createDirectionalPlaneOfBestFit(DesignParameters.SlopeDirection,
                        DesignParameters.PrimaryBestFitMethod, DesignParameters.SecondaryBestFitMethod,
                        DesignParameters.PrimaryForcedPercentSlope / slopeMultiplier,
                        DesignParameters.SecondaryForcedPercentSlope / slopeMultiplier,
                        DesignParameters.LimitPrimarySlope,
                        DesignParameters.PrimaryForcedPercentSlopeMin / slopeMultiplier,
                        DesignParameters.PrimaryForcedPercentSlopeMax / slopeMultiplier,
                        DesignParameters.LimitSecondarySlope,
                        DesignParameters.SecondaryForcedPercentSlopeMin / slopeMultiplier,
                        DesignParameters.SecondaryForcedPercentSlopeMax / slopeMultiplier,
                        DesignParameters.SecondarySlopeCannotExceedPrimarySlope,
                        DesignParameters.UseStrips,
                        DesignParameters.PlaneStripWidth,
                        DesignParameters.UseStripLengths,
                        DesignParameters.PlaneStripLength);
                }
                else
                {
                    // Only the last part's direction and slopes are written back.
                    DesignParameters.SlopeDirection = _elevationGridToDirectionalPlaneOfBestFit.PrimarySlopeDirection;
                    DesignParameters.PrimaryForcedPercentSlope = 1 * _elevationGridToDirectionalPlaneOfBestFit.PrimaryPercentSlope;
                    DesignParameters.SecondaryForcedPercentSlope = 1 * _elevationGridToDirectionalPlaneOfBestFit.SecondaryPercentSlope;
                    outputFitResult(PartResultList, _currentFitOperation);
                }
            }
            // The busy indicator is cleared after every completion, including one with no grid.
            Layer.BusyStatus.ShowBusyIndicator = false;
        }
        #endregion
        #region Multi-Fit-------------------------
        /// <summary>
        /// Runs a Multi-Fit pass over the first queued part on a pool thread. A preliminary pass
        /// across the slope feeds its result into a main pass; sequential adjustment may rerun the
        /// main pass at other directions. Cells no strip could fit keep their original height and
        /// are shown in a red warning overlay; the final result goes to
        /// createStripsOfConstrainedSlope_Completed.
        /// </summary>
        private async Task createStripsOfConstrainedSlope(List<PlaneFitPartInfo> designQueue, StripParameters stripParameters, bool preliminary = false)
        {
            if (designQueue.Count == 0) return;
            var source = designQueue[0].SourcePartLayer;
            var grid = GridHelpers.CloneGrid(source.GridLayer.Grid);
            var nullValue = source.GridLayer.NullValue;
            _progressChangedEventHandler?.Invoke(null, new ProgressChangedEventArgs(0, "Processing"));
            // The preliminary pass runs across the slope, at 90 degrees, with a range symmetric
            // about zero taken from the magnitude of SlopeMinimum. Its output becomes the source
            // grid for the main pass.
            var slopeDirection = preliminary ? AngleCalcs.AngleAdd(stripParameters.SlopeDirection, 90) : stripParameters.SlopeDirection;
            // Example: a SlopeMinimum of -0.5 gives the preliminary pass a range of -0.5 to 0.5.
            var slopeMinimum = preliminary ? -1 * Math.Abs(stripParameters.SlopeMinimum) : stripParameters.SlopeMinimum;
            var slopeMaximum = preliminary ? Math.Abs(stripParameters.SlopeMinimum) : stripParameters.SlopeMaximum;
            // A multiplier of 1 passes slope values unchanged.
            var slopeMultiplier = 1d;
            Boolean incomplete = false;
            Double fractionStripsComplete = 0;
            // Progress from the strip fitter is posted to the UI thread at Send priority.
            void progressUpdated(object s, ProgressChangedEventArgs e)
            {
                DispatcherHelper.RunOnUI(() => { Layer.BusyStatus.BusyIndicatorProgressValue = e.ProgressPercentage; },
                    DispatcherPriority.Send);
            }
            var results = await Task.Run(() => ElevationGridToDirectionalStripsOfBestFit.CreateDirectionalStripsOfBestFit(
                grid, source.GridLayer.Envelope,
                nullValue, source.GridLayer.PixelSize,
                slopeDirection, stripParameters.StripWidth,
                stripParameters.DirectionalBestFitMethod,
                out incomplete, out fractionStripsComplete,
                0, slopeMinimum / slopeMultiplier, slopeMaximum / slopeMultiplier, stripParameters.SectionLength,
                DesignParameters.CalculateOnlyCutsForMinMaxSlope, DesignParameters.CalculateStripCrossSlopeFits, 
                stripParameters.TargetCutFillRatio, stripParameters.StartElevationConstraint, stripParameters.EndElevationConstraint, progressUpdated));
            // The previous warning overlay is removed after each pass, so only the latest pass's
            // warning can remain.
            DeleteWarningLayer();
            if (incomplete)
            {
                double[,] origGrid = source.GridLayer.Grid;
                int maxR = origGrid.GetLength(0);
                // maxR is the column count and maxC the row count, matching the [x, y] layout.
                int maxC = origGrid.GetLength(1);
                //Create highlight "problem layer"
                double[,] warningGrid = GridHelpers.InitializeGridWithValue(maxR, maxC, nullValue);
                // Cells that had data but got no strip value are flagged red in the warning
                // overlay and keep their original elevation.
                for (int x = 0; x < maxR; x++)
                    for (int y = 0; y < maxC; y++)
                        if (results.DirectionalStripsOfBestFitGrid[x, y] == nullValue && origGrid[x, y] != nullValue)
                        {
                            // The warning grid is 1 only where a cell had data but no strip value,
                            // and null elsewhere.
                            warningGrid[x, y] = 1;
                            results.DirectionalStripsOfBestFitGrid[x, y] = origGrid[x, y];
                        }
                var gridLayerCloneWarning = SerializableGridLayerHelpers.Clone(source.GridLayer, warningGrid);

                // A single red colour table at 50 percent opacity makes the flagged cells a
                // translucent red overlay.
                var warningLayer = new ElevationLayerVariables(false, 100, gridLayerCloneWarning) { DataUnits = "METERS" };
                warningLayer.SourceColorTableList = ColorTablesLib.CreateSingleColourColorTableList(Colors.Red);
                warningLayer.Name = TEMP_WARNING_OVERLAY_NAME;
                warningLayer.DisplayName = WARNING_OVERLAY_NAME;
                warningLayer.SurfaceType = SurfaceType.Warning;
                warningLayer.IsTemporaryLayer = true;
                warningLayer.Opacity = 50;

                // The warning layer and its prompt are deferred until outputFitResult, so they
                // appear after the design surface.
                _warningLayerParameters = Tuple.Create(warningLayer, _existingWarningLayer, 0, true, (SerializableGridLayer)null);
                // Example: a completed fraction of 0.92 reports 8.0% of strips too constrained.
                _warningPrompt = new Action(() => MessageBox.Show(_controlWindow ?? ControlWindow,
                    $"Some strips in the Multi-Fit were too constrained ({(100 - 100 * fractionStripsComplete):F1}%).\nTry allowing a wider range of slopes." +
                    "\n\nValid strips are shown.",
                    "Multi-Fit incomplete", MessageBoxButton.OK, MessageBoxImage.Warning));
            }

            // A preliminary pass without a result grid ends here without a main pass or output.
            if (preliminary)
            {
                if (results.DirectionalStripsOfBestFitGrid != null)
                {
                    // The part's source grid is replaced by the preliminary result; the original
                    // clone is unaffected.
                    designQueue[0].SourcePartLayer.GridLayer.Grid = results.DirectionalStripsOfBestFitGrid;
                    // The main pass uses the stored parameters and is never run as a preliminary
                    // again.
                    await createStripsOfConstrainedSlope(designQueue, LastSeenStripParameters, false);
                }
            }
            else
            {
                // Sequential adjustment reruns the main pass on its own output, each time at the
                // next direction of the sweep, until the count reaches SequentialAdjustmentCount - 1,
                // then starts the count again for the next run.
                if (DesignParameters.SequentialAdjustment != null && DesignParameters.SequentialAdjustment.PerformSequentialAdjustment)
                {
                    // Example: Count 3, start 0, interval 30 and counter 0 give main passes at the
                    // original direction, then 0, then 30, after which the counter resets and the
                    // result is output.
                    slopeDirection = AngleCalcs.AngleAdd(DesignParameters.SequentialAdjustment.SequentialAdjustmentStartDirection,
                        DesignParameters.SequentialAdjustment.SequentialAdjustmentInterval * DesignParameters.SequentialAdjustment.SequentialAdjustmentCountCurrent);
                    if (DesignParameters.SequentialAdjustment.SequentialAdjustmentCountCurrent < (DesignParameters.SequentialAdjustment.SequentialAdjustmentCount - 1))
                    {
                        if (results.DirectionalStripsOfBestFitGrid != null)
                        {
                            // The next pass works on this pass's result.
                            source.GridLayer.Grid = results.DirectionalStripsOfBestFitGrid;
                            DesignParameters.SequentialAdjustment.SequentialAdjustmentCountCurrent++;
                            LastSeenStripParameters.SlopeDirection = slopeDirection;
                            await createStripsOfConstrainedSlope(designQueue, LastSeenStripParameters, false);
                        }
                    }
                    else
                    {
                        DesignParameters.SequentialAdjustment.SequentialAdjustmentCountCurrent = 0;
                        await createStripsOfConstrainedSlope_Completed(results);
                    }
                }
                else
                {
                    await createStripsOfConstrainedSlope_Completed(results);
                }
            }
        }

        public StripParameters LastSeenStripParameters { get; set; }

        /// <summary>
        /// Balances the final strip grid against the original part and records it. The next part
        /// then starts again from a fresh parameter set and preliminary setting, or the list is
        /// output after the last part. A null result or result grid ends the run without output.
        /// </summary>
        private async Task createStripsOfConstrainedSlope_Completed(BestFitResult results)
        {
            var projVars = _data.ProjVars;
            if (results != null)
            {
                if (results.DirectionalStripsOfBestFitGrid == null)
                    return;
                var grid = results.DirectionalStripsOfBestFitGrid;
                // An empty grid is only logged and still goes through balancing and output.
                if (grid.Length == 0)
                    Telemetry.Info("createStripsOfConstrainedSlope_Completed_resultGrind is empty");

                // Reaching here with no queued part is treated as an error.
                if (DesignQueue == null || DesignQueue.Count == 0)
                    throw new InvalidOperationException("DesignQueue is empty");

                var originalLayer = DesignQueue[0].OriginalPartLayerClone;
                grid = DesignParameters.Balancing.BalanceGrid(originalLayer.GridLayer, ref grid);
                var source = new ElevationLayerVariables() { DataUnits = "METERS" };
                source.GridLayer = new SerializableGridLayer()
                {
                    Grid = grid,
                    UtmNS = projVars.UtmNs,
                    UtmZone = projVars.UtmZone,
                    PixelSize = originalLayer.GridLayer.PixelSize,
                    Origin = originalLayer.GridLayer.Origin,
                    NullValue = originalLayer.GridLayer.NullValue
                };
                // The Multi-Fit id suffix keeps its output distinct from the other modes' outputs
                // for the same part.
                source.MapperId = $"{originalLayer.MapperId}_multifit";
                source.DisplayName = formatOutputName(_currentFirstDonor);

                PlaneFitPartInfo fitPart = DesignQueue[0];
                fitPart.BestFitLayer = source;
                PartResultList.Add(fitPart);
                DesignQueue.RemoveAt(0);
                // Remaining parts get parameters rebuilt from the current design values, including
                // the preliminary setting.
                if (DesignQueue.Count > 0)
                {
                    StripParameters stripParameters = new StripParameters()
                    {
                        SelectionBitArray = null,
                        SlopeDirection = DesignParameters.SlopeDirection,
                        StripWidth = DesignParameters.SegmentWidth,
                        DirectionalBestFitMethod = DirectionalBestFitMethods.ManualSlopeRange,
                        SlopeMinimum = DesignParameters.SlopeRangeMinimum,
                        SlopeMaximum = DesignParameters.SlopeRangeMaximum,
                        SectionLength = DesignParameters.SegmentLength,
                        CalculateOnlyCutsForMinMaxSlope = DesignParameters.CalculateOnlyCutsForMinMaxSlope,
                        CalculateStripCrossSlopeFits = DesignParameters.CalculateStripCrossSlopeFits,
                        CutFillRatio = DesignParameters.CutFillRatio,
						TargetCutFillRatio = DesignParameters.CutFillRatio,
                        StartElevationConstraint = DesignParameters.MultiFitStartLock,
                        EndElevationConstraint = DesignParameters.MultiFitEndLock
					};
                    LastSeenStripParameters = stripParameters;
                    await createStripsOfConstrainedSlope(DesignQueue, stripParameters, DesignParameters.PerformPreliminarySideslopeAdjustment);
                }
                else
                {
                    outputFitResult(PartResultList, _currentFitOperation);
                }
            }
        }

        #endregion
        #region Smooth Design
        /// <summary>
        /// Smooths the first queued part along and across the slope direction on a pool thread,
        /// balances the result and records it with NaN slope fields. The next part is started
        /// without awaiting, and the list is output after the last part. Cancellation ends the run
        /// quietly.
        /// </summary>
        private async Task createSmoothedSurfaceDesign()
        {
            PlaneFitPartInfo partInfo = null;
            using (Layer.BusyStatus.Start("Processing", true))
                try
                {
                    // The busy status is disposed even when this early return is taken.
                    if (DesignQueue.Count == 0) return;
                    partInfo = DesignQueue[0];
                    var source = partInfo.SourcePartLayer;
                    var grid = GridHelpers.CloneGrid(source.GridLayer.Grid);
                    var nullValue = source.GridLayer.NullValue;
                    var cellWidth = source.GridLayer.PixelSize;
                    var parameters = DesignParameters;
                    double primarySmoothingDistance = parameters.PrimarySmoothingStrength;
                    // Without directional smoothing the cross distance equals the primary
                    // distance, so both axes smooth equally.
                    double crossDistance = parameters.UseDirectionalSmoothing
                        ? parameters.SecondarySmoothingStrength : primarySmoothingDistance;
                    // The angle passed is 90 minus SlopeDirection, normalised. Example: 30 gives
                    // 60 and 120 gives 330.
                    double[,] newGrid = await Task.Run(() => PlanarSmoothing.SmoothField(grid, nullValue, cellWidth,
                        AngleCalcs.NormalizeAngle0To360(90 - parameters.SlopeDirection),
                        primarySmoothingDistance, crossDistance),
                        Layer.BusyStatus.CancellationToken);
                    var projVars = _data.ProjVars;
                    // A null result leaves the part queued with nothing output.
                    if (newGrid == null) return;
                    var originalLayer = partInfo.OriginalPartLayerClone;
                    // Balancing compares against the original part clone.
                    newGrid = DesignParameters.Balancing.BalanceGrid(originalLayer.GridLayer, ref newGrid);
                    var result = new ElevationLayerVariables
                    {
                        DataUnits = "METERS",
                        GridLayer = new SerializableGridLayer()
                        {
                            Grid = newGrid,
                            UtmNS = projVars.UtmNs,
                            UtmZone = projVars.UtmZone,
                            PixelSize = source.GridLayer.PixelSize,
                            Origin = source.GridLayer.Origin,
                            NullValue = source.GridLayer.NullValue
                        }
                    };
                    // The id comes from the source part's id with a smoothing suffix.
                    result.MapperId = $"{source.MapperId}_smoothed";
                    result.DisplayName = formatOutputName(_currentFirstDonor);
                    partInfo = DesignQueue[0];
                    partInfo.BestFitLayer = result;
                    partInfo.PrimarySlopeAngle = double.NaN;
                    partInfo.PrimarySlope = double.NaN;
                    partInfo.SecondarySlopeAngle = double.NaN;
                    partInfo.SecondarySlope = double.NaN;
                    partInfo.MaximumSlopeAngle = double.NaN;
                    partInfo.MaximumSlope = double.NaN;
                    PartResultList.Add(partInfo);
                    DesignQueue.RemoveAt(0);
                    if (DesignQueue.Count > 0)
                    {
                        // This is not awaited. The outer method's using block ends its busy status
                        // before the next part has finished.
                        createSmoothedSurfaceDesign();
                        return;
                    }
                    outputFitResult(PartResultList, _currentFitOperation);
                    partInfo = null;
                }
                catch (OperationCanceledException)
                {
                }
        }
        #endregion

        /// <summary>
        /// Duplicates every queued part on a background worker and outputs the results when it
        /// completes. The busy status started here is not disposed; it is reset in the completion
        /// handler instead.
        /// </summary>
        private void createDuplicateSurfaceDesign()
        {
            Layer.BusyStatus.Start("Processing...", false);
            BackgroundWorker bw = new BackgroundWorker();
            // Exceptions during duplication are swallowed, so completion outputs whatever parts
            // finished.
            bw.DoWork += (s, a) => { try { if (DesignQueue.Count > 0) duplicatePart(); } catch { } };
            // Runs after the work ends, resets the busy status and outputs whatever parts were
            // finished.
            bw.RunWorkerCompleted += (s, a) =>
            {
                Layer.BusyStatus.FinishAndResetCancelled();
                if (PartResultList.Count > 0)
                    outputFitResult(PartResultList, _currentFitOperation);
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Clones the first part with balancing, records it with NaN slope fields and recurses
        /// until the queue is empty.
        /// </summary>
        private void duplicatePart()
        {
            if (DesignQueue.Count == 0) return;
            var source = DesignQueue[0].SourcePartLayer;
            // Balancing here uses the part's own source grid as the reference.
            var result = cloneElevationLayerVariables(source, DesignParameters.Balancing);
            result.DisplayName = formatOutputName(_currentFirstDonor);
            result.MapperId = source.MapperId + "_duplicate";

            var partInfo = DesignQueue[0];
            partInfo.BestFitLayer = result;
            partInfo.PrimarySlopeAngle = double.NaN;
            partInfo.PrimarySlope = double.NaN;
            partInfo.SecondarySlopeAngle = double.NaN;
            partInfo.SecondarySlope = double.NaN;
            partInfo.MaximumSlopeAngle = double.NaN;
            partInfo.MaximumSlope = double.NaN;
            PartResultList.Add(partInfo);
            DesignQueue.RemoveAt(0);
            if (DesignQueue.Count > 0)
                duplicatePart();
        }

        /// <summary>
        /// Returns a new layer with a balanced copy of the grid and the same grid settings and
        /// surface type. outputFitResult later overwrites the surface type with DesignSurface.
        /// </summary>
        private static ElevationLayerVariables cloneElevationLayerVariables(ElevationLayerVariables layer, DirtBalancingOptions balance)
        {
            var newGridRaw = GridHelpers.CloneGrid(layer.GridLayer.Grid);
            var nullValue = layer.GridLayer.NullValue;
            var result = newGridRaw;
            // The copy is balanced against the unmodified source grid, so the source itself is not
            // changed.
            balance.BalanceGrid(layer.GridLayer.Grid, ref result, nullValue, layer.GridLayer.PixelSize);
            return new ElevationLayerVariables
            {
                DataUnits = "METERS",
                GridLayer = new SerializableGridLayer
                {
                    Grid = result,
                    UtmNS = layer.GridLayer.UtmNS,
                    UtmZone = layer.GridLayer.UtmZone,
                    PixelSize = layer.GridLayer.PixelSize,
                    Origin = layer.GridLayer.Origin,
                    NullValue = layer.GridLayer.NullValue
                },
                SurfaceType = layer.SurfaceType
            };
        }
        #region Fit Result methods-------------------
        /// <summary>
        /// Clears old result tabs, adds one tab per part (unless clearing), and passes a single
        /// layer on for output. A single part is output as it is; several parts are merged into a
        /// new layer spanning their combined envelopes. A Multi-Fit with no valid cells shows a
        /// warning and outputs nothing.
        /// </summary>
        private void outputFitResult(List<PlaneFitPartInfo> bestFitPartLayers, SurfaceOperation operation)
        {
            //Clear results from the last design:
            var resultsTabs = _controlWindow?.tabcontrolFitInfo;
            // The first tab is kept, and all later tabs are cleared for the new results.
            while (resultsTabs?.Items.Count > 1)
                resultsTabs.Items.RemoveAt(resultsTabs.Items.Count - 1);

            // A single part keeps its own layer, so no merge grid is built.
            if (bestFitPartLayers.Count == 1)
            {
                //if in multifit mode and is valid grid output message if no stratifications are found
                if (DesignParameters.SurfaceDesignTypeMode == SurfaceDesignTypeMode.MultiFit && bestFitPartLayers[0]?.BestFitLayer?.GridLayer.Stats.Count == 0)
                {
                    // The user is told how to get valid elevations, and nothing is added to the
                    // map.
                    MessageBoxHelper.Show("No valid elevations were produced. Try changing the parameters " +
                                          "(e.g. increasing Plane strip width, or Section length) and run again.",
                        "Multi-Fit Design Issue", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Clear adds no statistics tab.
                if (operation == SurfaceOperation.Clear)
                {
                    outputFitResult(bestFitPartLayers[0].BestFitLayer, operation, false);
                    return;
                }
                // Merging onto an existing design adds a "Last Fit" tab after the summary;
                // anything else replaces the summary tab.
                if (getCurrentDesignSurface() != null &&
                    operation == SurfaceOperation.Merge)
                {
                    string title = getPartTitle(bestFitPartLayers[0]);
                    // Example: a part titled "Block A" gets the tab "Last Fit (Block A)"; an
                    // untitled part gets "Last Fit".
                    string tabHead = title == null ? "Last Fit" : $"Last Fit ({title})";
                    addFitInfo(bestFitPartLayers[0], tabHead, false, bestFitPartLayers[0]);
                }
                else
                    addFitInfo(bestFitPartLayers[0], "Design Surface", true, bestFitPartLayers[0]);
                outputFitResult(bestFitPartLayers[0].BestFitLayer, operation, false);
            }
            else
            {
                // The merged output covers the union of the parts' envelopes.
                double xMininum = double.MaxValue, xMaximum = double.MinValue;
                // Both minimum and maximum start at the opposite extremes so the first envelope
                // sets them.
                double yMininum = double.MaxValue, yMaximum = double.MinValue;
                foreach (var partInfo in bestFitPartLayers)
                {
                    Rect env = partInfo.BestFitLayer.GridLayer.Envelope;
                    if (env.X < xMininum) xMininum = env.X;
                    if (env.Y < yMininum) yMininum = env.Y;
                    if (env.X + env.Width > xMaximum) xMaximum = env.X + env.Width;
                    if (env.Y + env.Height > yMaximum) yMaximum = env.Y + env.Height;
                }
                // The first part's source grid supplies the grid settings for the merged layer.
                var gridLayer = bestFitPartLayers[0].SourcePartLayer.GridLayer;
                Rect newEnvelope = new Rect(xMininum, yMininum, xMaximum - xMininum, yMaximum - yMininum);
                var gridLayerClone = ElevationLayerVariables.CreateSerializableGridLayer(gridLayer, newEnvelope);
                var source = new ElevationLayerVariables(false, 100, gridLayerClone) { DataUnits = "Meters" };
                // The merged layer takes the first part's output name.
                source.DisplayName = formatOutputName(bestFitPartLayers[0].BestFitLayer);
                int subRegion = 1;
                // Past six parts, tab headers are plain numbers.
                string tabHeaderDefault = bestFitPartLayers.Count <= 6 ? "Subregion " : "";
                // Each part gets a tab, in queue order, before being merged into the shared layer.
                foreach (var partInfo in bestFitPartLayers)
                {
                    // A part's own title wins; otherwise a running number is used, such as
                    // "Subregion 2".
                    string tabHeader = getPartTitle(partInfo) ?? tabHeaderDefault + subRegion;
                    if (operation != SurfaceOperation.Clear)
                        addFitInfo(partInfo, tabHeader, false, partInfo);
                    ElevationLayerVariables.MergeGrids(partInfo.BestFitLayer, source);
                    subRegion++;
                }
                Telemetry.TrackFeature(TOOL_NAME, "Previewed", DesignParameters.SurfaceDesignTypeMode.ToString(),
                    "Window", DateTime.UtcNow - _started);
                // true makes the merged surface's summary tab appear after the part tabs.
                outputFitResult(source, operation, true);
            }
        }

        /// <summary>
        /// Marks the layer as a temporary design surface and hands it to the add-design command,
        /// together with any existing design surface for the selected boundary and the operation.
        /// It then adds any deferred warning, updates the stored state, moves the indicator and
        /// redraws the preview. Nothing happens without a selected boundary.
        /// </summary>
        private void outputFitResult(ElevationLayerVariables bestFitLayer, SurfaceOperation operation, bool showFinalStats)
        {
            bestFitLayer.SurfaceType = SurfaceType.DesignSurface;
            bestFitLayer.IsTemporaryLayer = true;
            var boundaryLayer = _data.SelectedBoundary;
            // The boundary is the key under which the design surface is remembered.
            if (boundaryLayer == null)
                return;
            bool isUpdate = false;
            // Assign to existing design surface - some operations
            var existingDesignSurface = getCurrentDesignSurface();
            // The first design for a boundary is recorded and becomes active. Later ones update
            // the existing surface through the command.
            if (existingDesignSurface == null)
            {
                // A Clear with no existing design has nothing to remove.
                if (operation == SurfaceOperation.Clear)
                {
                    Beeper.Beep(470, 200);
                    MessageBox.Show("No design surface exists at this location.", "Design surface error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The new surface is recorded for this boundary and becomes active.
                _createdDesignSurfaces.Add(bestFitLayer);
                _designSurfaces[boundaryLayer] = bestFitLayer;
                _activeDesignSurface = bestFitLayer;
                // The layer data receives the same list instance this editor keeps updating.
                _data.ElevationLayers = _createdDesignSurfaces;
            }
            else
            {
                _activeDesignSurface = existingDesignSurface;
                // A Replace operation on an existing surface counts as a replacement, not an
                // update, for the stats tab.
                isUpdate = operation != SurfaceOperation.Replace;
            }

            // The command receives the new layer, the existing surface or null, the operation as
            // an int, true, and no grid layer.
            Commands.LayerAddDesignElevation.Execute(
                Tuple.Create(bestFitLayer, existingDesignSurface, (int)operation, true, (SerializableGridLayer)null),
                MapControl);
            // The warning overlay is added only after the design so it draws above it; its prompt
            // then shows once.
            if (_warningLayerParameters != null)
            {
                Commands.LayerAddDesignElevation.Execute(_warningLayerParameters, MapControl);
                // Remembered so the next run's DeleteWarningLayer can remove it.
                _existingWarningLayer = _warningLayerParameters.Item1;
                _warningLayerParameters = null;
                _warningPrompt?.Invoke();
                _warningPrompt = null;
            }

            bool redoResultsWindow = false;
            // If Clear removed the whole surface, it is forgotten and the results are hidden.
            if (operation == SurfaceOperation.Clear && !_data.ProjVars.ElevationLayers.Contains(_activeDesignSurface))
            {
                // Where surface has been deleted
                _createdDesignSurfaces.Remove(_activeDesignSurface);
                // The boundary's entry is dropped so the next fit on it creates a new surface.
                _designSurfaces.Remove(boundaryLayer);
                _activeDesignSurface = null;
                redoResultsWindow = true;
            }
            // Tells the layer data whether a design surface is still active.
            _data.HaveActiveDesignSurface = _activeDesignSurface != null;
            // Calculate and display the result
            if (_data.ReferenceLineLength == 0)
            {
                // The reference line is sized only once, to a quarter of the shorter view side.
                double l = Math.Min(MapControl.ViewCoordinatesReal.Width, MapControl.ViewCoordinatesReal.Height);
                _data.ReferenceLineLength = l / 4;
            }
            // Setting the base point raises its property change, which redraws the slope
            // indicator.
            _data.BasePointUtm = _fitApplyLocation;
            // Results are hidden when Clear has removed the surface.
            if (redoResultsWindow)
                _controlWindow.tabcontrolFitInfo.Visibility = Visibility.Collapsed;
            else
            {
                // An updated surface or a multi-part result gets a summary tab measured against
                // all source layers.
                if (isUpdate || showFinalStats)
                    addFitInfo(_activeDesignSurface, "Design Surface", true, null);
                _controlWindow.tabcontrolFitInfo.Visibility = Visibility.Visible;
            }
            // The preview is redrawn for the new active surface, or removed when there is none.
            ShowCutFillSurface();
        }

        /// <summary>
        /// Picks a tab title from the part's region polygon, via an overlay area title, then the
        /// region's name, then the boundary's name; it returns null when none apply.
        /// </summary>
        private string getPartTitle(PlaneFitPartInfo partInfo)
        {
            string title = null;
            if (partInfo.RegionPart != null)
            {
                var boundary = partInfo.RegionLayer.GetRegionPolygonPoints(partInfo.RegionPart);
                title = PointOverlay.FindAreaTitle(_data.ProjVars.OverlayLayers.Cast<LayerVariables>().ToList(), boundary);
            }
            else if (partInfo.RegionLayer != null)
            {
                title = partInfo.RegionLayer.DisplayName;
            }
            else if (partInfo.BoundaryLayer != null)
            {
                title = partInfo.BoundaryLayer.DisplayName;
            }
            return title;
        }

        /// <summary>
        /// Returns the design surface recorded for the selected boundary, or null when there is no
        /// selection or no surface yet.
        /// </summary>
        private ElevationLayerVariables getCurrentDesignSurface()
        {
            ElevationLayerVariables currentDesignSurface = null;
            if (_data?.SelectedBoundary != null)
                _designSurfaces.TryGetValue(_data.SelectedBoundary, out currentDesignSurface);

            return currentDesignSurface;
        }

        #region Fit Results analysis
        /// <summary>
        /// Builds the statistics text for one part and puts it in a tab.
        /// </summary>
        private void addFitInfo(PlaneFitPartInfo fitInfo, string tabHeader, bool insertAtStart, object tag)
        {
            string text = calculatePlaneFitInfo(fitInfo);
            addFitInfo(text, tabHeader, insertAtStart, tag);
        }

        /// <summary>
        /// Builds the statistics text for a whole surface against every current source layer.
        /// </summary>
        private void addFitInfo(ElevationLayerVariables fitLayer, string tabHeader, bool insertAtStart, object tag)
        {
            var sourceLayers = getSourceElevationLayers(_data.ProjVars);
            string text = calculatePlaneFitInfo(fitLayer, sourceLayers);
            addFitInfo(text, tabHeader, insertAtStart, tag);
        }

        /// <summary>
        /// Puts the text in a new tab at the end, or when insertAtStart is set, into the existing
        /// first tab. Without a window nothing is shown.
        /// </summary>
        private void addFitInfo(string text, string tabHeader, bool insertAtStart, object tag)
        {
            if (_controlWindow == null) return;
            // Reusing the first tab keeps the "Design Surface" summary in position 0.
            if (insertAtStart && _controlWindow.tabcontrolFitInfo.Items.Count > 0)
            {
                // The first tab's content is expected to be a TextBox, as created below.
                var item = _controlWindow.tabcontrolFitInfo.Items[0] as TabItem;
                (item.Content as TextBox).Text = text;
                item.Header = tabHeader;
                return;
            }

            // A read-only, wrapped, fixed-width text box keeps columns of figures aligned.
            TextBox textBox = new TextBox
            {
                MaxHeight = 200,
                IsReadOnly = true,
                Padding = new Thickness(5, 7, 5, 7),
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Courier New"),
                TextWrapping = TextWrapping.Wrap,
                Text = text
            };
            // The tag lets OnTabSelectionChanged highlight the part this tab belongs to.
            var tabItem = new TabItem
            {
                Header = tabHeader,
                Content = textBox,
                Tag = tag
            };
            _controlWindow.tabcontrolFitInfo.Items.Add(tabItem);
        }

        /// <summary>
        /// Formats cut/fill, difference and slope statistics for one part, measured against its
        /// original clone. It returns "No Design" when the part has no valid cells or no difference
        /// layer can be made.
        /// </summary>
        private string calculatePlaneFitInfo(PlaneFitPartInfo fitLayerInfo)
        {
            var elevLayer = fitLayerInfo.OriginalPartLayerClone;
            var fit = fitLayerInfo?.BestFitLayer;
            if (fit == null || fit.GridLayer.Stats.Count == 0) return "No Design";
            var diffLayer = ElevationLayerVariables.CreateDifferenceLayer(new[] { fit }, new[] { elevLayer }, out var diffSource);
            if (diffLayer == null) return "No Design";

            // This overload reads BalancingEffective, while the whole-surface overload reads
            // Balancing.
            var compactionRatio = DesignParameters.BalancingEffective.CompactionRatioEffective;
            var importExportVolumeM3 = DesignParameters.BalancingEffective.ImportExportCubicMetersEffective;
            string cfStats = ElevationLayerVariables.CalculateCutFillStats(diffLayer.GridLayer, compactionRatio, importExportVolumeM3);
            string diffStats = ElevationLayerVariables.CalculateNewSurfaceDifferencesStats(diffSource, fit.GridLayer);

            string planeStats = ElevationLayerVariables.FormatSlopeStats(
                fitLayerInfo.PrimarySlopeAngle, fitLayerInfo.PrimarySlope,
                fitLayerInfo.SecondarySlopeAngle, fitLayerInfo.SecondarySlope,
                fitLayerInfo.MaximumSlopeAngle, fitLayerInfo.MaximumSlope);
            var info = new StringBuilder();
            info.AppendLine(cfStats);
            info.AppendLine(diffStats);
            info.Append(planeStats);
            // Example: text ending "\r\n" loses it entirely, while text ending "\r\n\r\n" keeps
            // one "\r\n".
            return info.ToString().TrimEnd('\n').TrimEnd('\r');
        }

        /// <summary>
        /// Formats cut/fill and difference statistics for a whole surface against all source
        /// layers; unlike the part overload it has no slope section.
        /// </summary>
        private string calculatePlaneFitInfo(ElevationLayerVariables fitLayer, List<ElevationLayerVariables> sourceLayers)
        {
            //	One day we might want to pass in the order as a parameter here, but for now
            //	it's more natural to say "the output is supposed to be this".
            var difference = ElevationLayerVariables.CreateDifferenceLayer(new List<ElevationLayerVariables>() { fitLayer }, sourceLayers, out var diffSource);

            var compactionRatio = DesignParameters.Balancing.CompactionRatioEffective;
            var importExportVolumeM3 = DesignParameters.Balancing.ImportExportCubicMetersEffective;
            string cfStats = ElevationLayerVariables.CalculateCutFillStats(difference.GridLayer, compactionRatio, importExportVolumeM3);
            string diffStats = ElevationLayerVariables.CalculateNewSurfaceDifferencesStats(diffSource, fitLayer.GridLayer);

            var info = new StringBuilder();
            info.AppendLine(cfStats);
            info.Append(diffStats);
            return info.ToString().TrimEnd('\n').TrimEnd('\r');
        }
        #endregion
        /// <summary>
        /// Deletes the active design surface from the project through the delete command if it is
        /// still there, forgets it in both collections, and redraws the indicator.
        /// </summary>
        public void DeleteCurrentDesignSurface()
        {
            if (_activeDesignSurface == null)
                return;
            // The surface may already be gone from the project, in which case only the local
            // records are cleared.
            var index = _data.ProjVars.ElevationLayers.IndexOf(_activeDesignSurface);
            if (index >= 0)
                Commands.LayerDelete.Execute(Tuple.Create(_data.ProjVars.ElevationLayers, index), MapControl);
            _createdDesignSurfaces.Remove(_activeDesignSurface);
            if (_data.SelectedBoundary != null)
                _designSurfaces.Remove(_data.SelectedBoundary);
            _activeDesignSurface = null;
            _data.ElevationLayers = _createdDesignSurfaces;
            updateSlopeIndicator();
        }

        /// <summary>
        /// Deletes every design surface this editor created in one command, then clears all local
        /// records and redraws the indicator.
        /// </summary>
        public void DeleteDesignedSurfaces()
        {
            if (_createdDesignSurfaces.Count == 0) return;
            var layersToClear = _createdDesignSurfaces.Cast<LayerVariables>().ToList();
            var oldSurfaces = Tuple.Create(_data.ProjVars.ElevationLayers, layersToClear);
            Commands.LayersDelete.Execute(oldSurfaces, MapControl);
            _createdDesignSurfaces.Clear();
            _designSurfaces.Clear();
            _activeDesignSurface = null;
            _data.ElevationLayers = _createdDesignSurfaces;
            updateSlopeIndicator();
        }

        /// <summary>
        /// Clears the temporary flag on every surface this editor created, without removing them
        /// from its lists.
        /// </summary>
        public void UnmarkDesignedSurfaces()
        {
            foreach (var designSurface in _createdDesignSurfaces)
                designSurface.IsTemporaryLayer = false;
        }

        /// <summary>
        /// For each part, applies the import/export amount to its result grid, using its original
        /// clone as the reference. Null or empty lists do nothing.
        /// </summary>
        private void setImportExport(List<PlaneFitPartInfo> fitParts, double importExport)
        {
            if (fitParts == null || fitParts.Count == 0) return;

            foreach (var part in fitParts)
            {
                var oldGrid = part.OriginalPartLayerClone.GridLayer;
                var bestLayer = part.BestFitLayer.GridLayer;
                GridHelpers.SetImportExport(importExport, bestLayer, oldGrid);
            }
        }
        #endregion
        #region Miscalenous methods

        /// <summary>
        /// Highlights the part behind a selected result tab. Tabs without a part tag, such as the
        /// surface summary, clear the highlight.
        /// </summary>
        public void OnTabSelectionChanged(object tabTag)
        {
            PlaneFitPartInfo layer = tabTag as PlaneFitPartInfo;
            if (layer == null)
            {
                indicateFitPart(null, null);
                return;
            }

            // A part with a region is highlighted by its region polygon; otherwise its whole
            // boundary is filled.
            GeometryLayerVariables outerLayer = layer.BoundaryLayer;
            RegionPolygon innerPolygon = null;
            if (layer.RegionLayer != null)
            {
                outerLayer = layer.RegionLayer;
                innerPolygon = layer.RegionPart;
            }
            indicateFitPart(outerLayer, innerPolygon);
        }

        /// <summary>
        /// Redraws the cut/fill preview for the active design surface against the current source
        /// layers. It only removes the old preview when the preview is switched off, there is no
        /// active design, or no source layers exist.
        /// </summary>
        public void ShowCutFillSurface()
        {
            MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
            if (!_data.ShowCutFillSurface) return;
            if (_activeDesignSurface == null) return;
            var newSurface = new List<ElevationLayerVariables>() { _activeDesignSurface };
            var oldSoruce = getSourceElevationLayers(_data.ProjVars);

            if (oldSoruce.Count == 0) return;

            // The difference layer is the design minus the combined source surfaces.
            var diffLayer = ElevationLayerVariables.CreateDifferenceLayer(newSurface, oldSoruce, out _);
            // Nothing is drawn when the design has no valid cells.
            if (newSurface.Sum(elv => elv.GridLayer.Stats.Count) <= 0 || diffLayer == null) return;
            // The raster is placed at the difference layer's envelope.
            var diffBitmap = ElevationLayerVariables.CreateDifferenceBitmap(diffLayer);
            MapControl.AddRasterData(TEMP_CUTFILL_SURFACE_NAME, diffLayer.GridLayer.Envelope, diffBitmap);
        }

        /// <summary>
        /// Removes only the map raster; the preview setting on the layer data is unchanged.
        /// </summary>
        public void DeleteCutFillSurface()
        {
            MapControl.DeleteRasterLayer(TEMP_CUTFILL_SURFACE_NAME);
        }

        /// <summary>
        /// Deletes the last added warning overlay from the project through a delete command and
        /// forgets it; nothing happens when none has been added.
        /// </summary>
        internal void DeleteWarningLayer()
        {
            if (_existingWarningLayer != null)
            {
                var layersToClear = new List<LayerVariables>() { _existingWarningLayer };
                var oldSurfaces = Tuple.Create(_data.ProjVars.ElevationLayers, layersToClear);
                Commands.LayersDelete.Execute(oldSurfaces, MapControl);
				_existingWarningLayer = null;
			}
        }
        #endregion
    }
}
