using CommonLib;
using CommonLib.HelperCode;
using ControlLayerManagement.Models;
using ControlOverlays;
using MapLib;
using Mapper;
using Mapper.HelperCode;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TopoLib;

namespace ControlFlowPath
{
    // editor for FlowPathOverlay
    public class FlowPathEditor : OverlayEditor
    {
        private volatile bool _isClosing;
        private BackgroundWorker _worker;                   // if _worker is not null then there is work in progress
        private bool _needToEnableApply;                    // _worker is null but CanApply should be updated
        private double[,] _sourceGrid;                      // raw grid from layer (possibly surface of active layer)
        private double[,] _smoothedSourceGrid;              // optionally smoothed _sourceGrid

        #region Constructor
        public FlowPathEditor(MapControl mapper, FlowPathOverlay layer)
            : base(mapper, layer)
        {
        }
        #endregion

        #region PathShapeEditor Overrided public method
        public override MappingCursorType CreateCursor => MappingCursorType.Cross;
        public override MappingCursorType EditCursor => MappingCursorType.Pan;
        #endregion

        #region PathShapeEditor Overrided protected method
        protected override void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e)
        {
            if (EditMode != OverlayEditMode.Create)
            {
                return;
            }

            Point point = e.location_Real;
            processMouseDown(point);
        }

        // make sure we are over existing surface
        private void processMouseDown(Point geoLocation)
        {
            // use current layer's data context for the flow path info (and not the flow paths from the selected layer)
            FlowPathOverlay flowPathLayer = Layer as FlowPathOverlay;

            // if it's a right click, reset the state of what will be created next
            if (Mouse.RightButton == MouseButtonState.Pressed)
            {
                CreateState = 0;
                return;
            }

            // make sure it's over a valid surface and not the extract
            var elevationLayers = flowPathLayer.ElevationLayers.GetActive().Cast<ElevationLayerVariables>().ToList();
            // Only an active, non-extract surface with a real elevation at the click can serve as
            // a base point.
            var underlyingLayer = ElevationLayerVariables.FindTopSurface(geoLocation, elevationLayers, true);
            double? elev = null;
            if (underlyingLayer != null && underlyingLayer.SurfaceType != SurfaceType.Extract)
                elev = underlyingLayer.GetElevation(geoLocation, true);

            if (elev == null)
            {
                // Audible feedback that the click is not over a usable surface, with no other
                // change made.
                Beeper.Beep(400, 100);
                return;
            }

            // remove edit mode and create state based on what user is doing
            EditMode = OverlayEditMode.None;
            // set the base location which will be used when the flow paths get created
            flowPathLayer.BasePoint = geoLocation;
            // create commands will see this layer is in edit mode and create flow paths
            Commands.CreateFlowPaths.Execute(flowPathLayer, MapControl);
            CreateState = 0;
        }
        #endregion

        #region PathShapeEditor Overrided public method
        /// <summary>
        /// Rebuilds the drawing. When FlowPaths is null, it first makes sure a surface raster and a
        /// smoothed grid exist, then starts the background calculation and returns; the drawing
        /// happens later, when that calculation's completion calls Update again.
        /// </summary>
        public override void Update()
        {
            // Reset here so a window reopened after a close will accept the results of a new run.
            _isClosing = false;

            FlowPathOverlay flowPathLayer = Layer as FlowPathOverlay;
            if (flowPathLayer.FlowPaths == null)
            {
                // The surface is converted only once per layer; later recalculations reuse the
                // stored raster and the cached _sourceGrid.
                if (flowPathLayer.SurfaceRasterStore == null)
                {
                    // need to find the surface and convert it into a raster store
                    ElevationLayerVariables surfaceLayer = flowPathLayer.FindSurface(flowPathLayer.BasePoint);
                    if (surfaceLayer != null)
                    {
                        // save as raster and remember original grid data
                        flowPathLayer.SurfaceRasterStore = SerializableGridLayerHelpers.ToRasterStore(surfaceLayer.GridLayer, "Serialized Grid");
                        _sourceGrid = surfaceLayer.GridLayer.Grid;
                        // force _smoothedSourceGrid to be recalculated
                        _smoothedSourceGrid = null;
                    }
                }

                // need to smooth the grid if it has not been calculated
                if (_smoothedSourceGrid == null)
                {
                    if (_sourceGrid == null && flowPathLayer.SurfaceRasterStore != null)
                    {
                        _sourceGrid = flowPathLayer.SurfaceRasterStore.GetGrid();
                    }
                    var grid = _sourceGrid;
                    // Zero smoothing steps means the raw grid is used directly with no copy.
                    if (flowPathLayer.PreprocessingSmoothingSteps > 0 && flowPathLayer.SurfaceRasterStore != null)
                    {
                        grid = ElevationLayerVariables.Smooth(grid, flowPathLayer.SurfaceRasterStore.NullValue, flowPathLayer.PreprocessingSmoothingSteps);
                    }
                    _smoothedSourceGrid = grid;
                }

                if (flowPathLayer.SurfaceRasterStore != null)
                {
                    createFlowPaths(flowPathLayer.BasePoint, flowPathLayer.SurfaceRasterStore, flowPathLayer.SeedPointGridSize, _smoothedSourceGrid);
                    return;
                }
                else
                {
                    Clear();
                }
            }

            if (flowPathLayer.FlowPaths != null)
            {
                // some flow paths have only 1 point (seed point) if it could not descend at all, we don't want to display seed points
                var list = flowPathLayer.FlowPaths.Where(fp => fp.Count > 1).ToList();
                MapControl.SetVectorLayer(MapperLayerNameShapes, list, flowPathLayer.LineColor, flowPathLayer.LineThickness);
            }

            SetZIndex(ZIndex);

            // thumb is no longer in edit mode
            if (!_isPrintEditor && !IsDraggingNode)
            {
                flowPathLayer.UpdateThumbview();
            }
        }
        #endregion

        #region PathShapeEditor Overrided protected method
        protected override void SetZIndex(int zIndex)
        {
            MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex);
        }

        public override void Clear()
        {
            MapControl.DeleteVectorLayer(MapperLayerNameShapes);
        }
        #endregion

        #region PathShapeEditor Overrided protected method
        protected override void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // are there any variant potentially affecting the created path data?
            FlowPathOverlay flowPathLayer = Layer as FlowPathOverlay;

            base.OnLayerPropertyChanged(sender, args);

            // do we need to recalculate the paths?
            switch (args.PropertyName)
            {
                // Grid size is read only when the calculation starts, so a change just enables
                // Apply, or defers that until the running worker finishes.
                case "SeedPointGridSize":
                    // we need to calculate paths again
                    if (_worker == null)
                    {
                        flowPathLayer.CanApply = true;
                    }
                    else
                    {
                        _needToEnableApply = true;
                    }
                    break;
                // The cached smoothed grid no longer matches the step count, so it is discarded
                // and rebuilt on the next Update.
                case "PreprocessingSmoothingSteps":
                    // force _smoothedSourceGrid to be recalculated
                    _smoothedSourceGrid = null;
                    // we need to calculate paths again
                    if (_worker == null)
                    {
                        flowPathLayer.CanApply = true;
                    }
                    else
                    {
                        _needToEnableApply = true;
                    }
                    break;
                // Style changes redraw the existing paths without recalculating them.
                case "LineColor":
                case "LineThickness":
                    if (_worker == null)
                    {
                        Update();
                    }
                    break;
            }
        }
        #endregion

        #region PathShapeEditor Overrided public method
        public override Window CreateControlWindow()
        {
            return new WindowFlowPath
            {
                DataContext = Layer,
                Owner = ParentWindow
            };
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Cancels any running calculation and hides the busy indicator. _isClosing makes the
        /// completion handler discard whatever results still arrive.
        /// </summary>
        public void OnClosing()
        {
            _isClosing = true;
            // stop the background processing if it's still running
            _worker?.CancelAsync();
            Layer.BusyStatus.ShowBusyIndicator = false;
        }
        #endregion

        /// <summary>
        /// Calculate the next point in the flow path. This may result in a point beyond the grid but
        /// this is allowed, so we can discover min elevation and just abort the flow path calculation.
        /// No anti alias algorithm such as Bi-linear interpolation is used (this improves performance).
        /// If the flow path does not descend in valid space, if the step size becomes smaller than
        /// 1 pixel, we will terminate flow path calculation.
        /// </summary>
        /// <param name="grid">elevation grid</param>
        /// <param name="envelope">grid envelope</param>
        /// <param name="nullValue">no data value</param>
        /// <param name="pixelSize">size of the grid (cell width, and height)</param>
        /// <param name="startXyzPoint">it's position in Easting/Northing (meter) (Z is the elevation )</param>
        /// <param name="initialDistance">easting/northing distance between start point and finish point</param>
        /// <param name="bearing">bearing (in degree)</param>
        /// <returns>computed XYZ point based on start point, distance, and bearing in easting/northing
        /// Or null if the path descends off the grid into null values</returns>
        private static Tuple<bool, XYZPoint> getNextPoint(double[,] grid, Rect envelope, double nullValue, double pixelSize, XYZPoint startXyzPoint, double initialDistance, double bearing)
        {
            // make a point that is 'initialDistance' away from the 'startXyzPoint', give a bearing
            // The distance 'initialDistance' is step size and it may be larger than cell size (pixel size)
            Point testPoint = GeoCalcs.MovePoint(new Point(startXyzPoint.X, startXyzPoint.Y), bearing, initialDistance);

            // to get the elevation value of the new test point we need to convert it to a grid point
            Point<int> tp = GridHelpers.GetGridLocation(envelope, grid, testPoint);
            // this is so the UTM coords match exact grid cell location
            testPoint = RasterMorphs.GridPoint2UTM(grid, envelope, tp.X, tp.Y);
            // use the grid to determine if the point located is above than the start point
            double newElevation = RasterMorphs.GetRasterValue(grid, envelope, nullValue, testPoint.X, testPoint.Y);

            // descending paths only: if the new elevation value is lower than start point's elevation, we found new point!
            if (newElevation != nullValue &&
                Math.Round(newElevation, 3, MidpointRounding.AwayFromZero) <= Math.Round(startXyzPoint.Z, 3, MidpointRounding.AwayFromZero) - 0.0001)
            {
                // we found a point, return tuple with flag true (this is valid point), and found XYZ point
                return Tuple.Create(true, new XYZPoint(testPoint.X, testPoint.Y, newElevation));
            }
            else
            {
                // the test location is not a new point, see if making the step size smaller will find the next point
                double newDistance = initialDistance / 2;
                // terminate when the step size is smaller than a pixel (grid cell)
                if (newDistance > pixelSize)
                {
                    // try with smaller step size (binary search)
                    return getNextPoint(grid, envelope, nullValue, pixelSize, startXyzPoint, newDistance, bearing);
                }
            }
            // aborting flow path construction
            return Tuple.Create(false, startXyzPoint);
        }

        /// <summary>
        /// Traces one steepest-descent path from seedPoint and returns it in Easting/Northing. The
        /// first point is always the seed itself, so a seed that cannot descend yields a one-point
        /// list, which Update filters out before drawing.
        /// </summary>
        private List<Point> createFlowPath(double[,] grid, Rect envelope, double nullValue, double pixelSize, Point seedPoint)
        {
            // contruct flow path starting at seedPoint: each iteration we are going to find the next point to follow
            // all points are in Easting/Northing units
            List<XYZPoint> flowPathPoints = new List<XYZPoint>();
            // The seed's Z comes from the working grid, which may be the smoothed copy, so every
            // descent comparison is made against the same surface that drives the aspect.
            XYZPoint p = new XYZPoint(seedPoint.X, seedPoint.Y, RasterMorphs.GetRasterValue(grid, envelope, nullValue, seedPoint.X, seedPoint.Y));
            flowPathPoints.Add(p);

            // find the path location that descends from current location, trace the steepest descent
            double aspectBearing = GridCalcs.Aspect(grid, envelope, nullValue, seedPoint, 5);

            // The loop ends only when getNextPoint reports failure; each accepted point is lower
            // than the previous one, which is what keeps this from running forever on a flat area.
            while (true)
            {
                // the step should be more than one cell size, but 3 is better
                var nextPoint = getNextPoint(grid, envelope, nullValue, pixelSize, p, 3 * pixelSize, aspectBearing);
                if (!nextPoint.Item1)
                {
                    break;
                }
                // Bearing is recomputed at each new point so the path follows the local slope
                // rather than the seed's initial direction.
                aspectBearing = GridCalcs.Aspect(grid, envelope, nullValue, new Point(nextPoint.Item2.X, nextPoint.Item2.Y), 5);
                p = nextPoint.Item2;
                flowPathPoints.Add(nextPoint.Item2);
            };

            return flowPathPoints.Select(pp => new Point(pp.X, pp.Y)).ToList();
        }

        /// <summary>
        /// Lays out a lattice of seed points over the whole raster envelope and traces a path from
        /// each one on a BackgroundWorker. CanApply is cleared first so Apply cannot queue a second
        /// run while this one is active.
        /// </summary>
        private void createFlowPaths(Point clickPoint, RasterStore elevationRasterStore, double gridSize, double[,] grid = null)
        {
            // get the flow paths layer and see if there is data to work with
            FlowPathOverlay flowPathLayer = Layer as FlowPathOverlay;
            flowPathLayer.CanApply = false;

            // get the envelope of the elevation
            Rect envelope = elevationRasterStore.Envelope;

            // get how many seed points we are going to be making flow paths for
            int seedPointXCount = (int)Math.Ceiling(envelope.Width / gridSize);
            // Ceiling rounds up so a partial cell at the edge still gets a column or row. For
            // example, a width of 1000 with a gridSize of 300 gives 4 columns.
            int seedPointYCount = (int)Math.Ceiling(envelope.Height / gridSize);
            int totalCount = seedPointXCount * seedPointYCount;
            List<Point> seedPoints = new List<Point>();

            // get the offset that this grid size counts from so our lattice grid is aligned to align with the
            // click point location which is a seed point
            double xOffset = (clickPoint.X - envelope.X) % gridSize;
            double yOffset = (clickPoint.Y - envelope.Y) % gridSize;

            // show progress bar
            flowPathLayer.BusyStatus.BusyIndicatorText = "Calculating flow paths...";
            flowPathLayer.BusyStatus.ShowBusyIndicator = true;
            flowPathLayer.BusyStatus.AllowCancel = true;

            // perform this on a background thread so it does not lock the user interface
            BackgroundWorker worker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            // Everything inside DoWork runs off the UI thread. It reads only values captured
            // before the start, such as envelope, counts and grid, and it leaves Result unset on
            // cancel or on an exception.
            worker.DoWork += delegate (object sender, DoWorkEventArgs args)
            {
                try
                {
                    // create a grid of seed points for flow paths
                    seedPoints = new List<Point>(totalCount);
                    // the lattice numbers will start in the upper left corner of the envelope at seedPoints[0]
                    for (int j = 0; j < seedPointXCount; j++)
                    {
                        for (int k = 0; k < seedPointYCount; k++)
                        {
                            // Cancellation is polled per seed point, so OnClosing stops the work
                            // between points rather than in the middle of a path.
                            if (worker.CancellationPending)
                            {
                                return;
                            }

                            Point p = new Point(envelope.X + xOffset + (j * gridSize), envelope.Y + yOffset + k * gridSize);
                            seedPoints.Add(p);
                        }
                    }

                    // calculate flow path for all locations
                    ConcurrentBag<List<Point>> flowPaths = new ConcurrentBag<List<Point>>();
                    int iterationCount = 0;

                    // make sure we have grid data to work with
                    if (grid == null)
                    {
                        // Falls back to the raster store's own grid when no preprocessed grid was
                        // passed in.
                        grid = elevationRasterStore.GetGrid();
                    }
                    double nullValue = elevationRasterStore.NullValue;
                    double pixelSize = elevationRasterStore.CellWidth;
                    foreach (var seedPoint in seedPoints)
                    {
                        if (worker.CancellationPending)
                        {
                            return;
                        }

                        // only create a flow path from this seed point if it's not in a null value area
                        double nullCheckValue = RasterMorphs.GetRasterValue(grid, envelope, nullValue, seedPoint.X, seedPoint.Y);
                        // Seeds that land on no-data are skipped entirely, so the bag can hold
                        // fewer paths than totalCount.
                        if (nullCheckValue != elevationRasterStore.NullValue)
                        {
                            flowPaths.Add(createFlowPath(grid, envelope, nullValue, pixelSize, seedPoint));
                        }
                        iterationCount++;
                    }
                    args.Result = flowPaths;
                }
                catch (Exception e)
                {
                    Telemetry.TrackException(e, false);
                    MessageBox.Show(e.Message, "Flow Paths");
                }
            };

            // Runs back on the UI thread. _worker is cleared before anything else so Calculate and
            // property changes see that the work has ended.
            worker.RunWorkerCompleted += delegate (object sender, RunWorkerCompletedEventArgs args)
            {
                flowPathLayer.BusyStatus.ShowBusyIndicator = false;
                _worker = null;
                // After the window closes, results are dropped so nothing is drawn or assigned to
                // the layer.
                if (_isClosing || args.Result == null)
                {
                    return;
                }
                // convert concurrent bag to flow paths of Windows 2D points
                flowPathLayer.FlowPaths = new List<List<Point>>((ConcurrentBag<List<Point>>)args.Result);
                Update();
                // An Apply-affecting setting changed while the worker ran. CanApply is re-enabled
                // only now, so the user can recalculate with the new value.
                if (_needToEnableApply)
                {
                    _needToEnableApply = false;
                    flowPathLayer.CanApply = true;
                }
            };

            worker.ProgressChanged += delegate (object sender, ProgressChangedEventArgs args)
            {
            };

            // A non-null _worker marks work in progress. Calculate and OnLayerPropertyChanged both
            // depend on it.
            _worker = worker;

            // start the background work of calculating the flow paths
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Ignored while a calculation is running. Otherwise it clears the paths so that Update
        /// rebuilds them from the current settings.
        /// </summary>
        public void Calculate()
        {
            if (_worker != null)
            {
                return;
            }
            // recalculate the flow paths
            (Layer as FlowPathOverlay).FlowPaths = null;
            Update();
        }

    }
}
