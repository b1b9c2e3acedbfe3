/*
 * A WPF control that simulates surface water running over an elevation raster and shows the water
 * depth as a map overlay. The create command builds a water grid from the first raster store and
 * opens a controls window bound two-way to this control. Setting SurfaceFlowPlayState to Start
 * chains iterations on a BackgroundWorker. Each iteration evaporates a little water, then spills
 * water from each pixel to its lower neighbours in shuffled order. On completion it publishes a
 * new raster store to the map, updates totals and the plot, and starts the next step while still
 * in Start. initializeWaterGrid must run before any iteration, since it builds ElevationGrid,
 * WaterGrid, the pixel list and the partitioner that the steps share.
 */
using CommonLib.HelperCode;
using MapLib;
using Mapper;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace ControlMassFlow
{
    /// <summary>
    /// Interaction logic for ctrlMassFlow.xaml
    /// </summary>
    public partial class ctrlMassFlow : UserControl
    {
        /// <summary>
        /// The controls window for the current run; created in openMassFlowControls and read by the
        /// iteration completion handler to show step count and volumes.
        /// </summary>
        private WindowMassFlowControls _windowMassFlowControls;
        private readonly string _massFlowLayerName = "massFlow";
        /// <summary>
        /// Together with _yOffset, entry i gives the i-th of the eight neighbours as (x +
        /// _xOffset[i], y + _yOffset[i]); for example, i = 4 is (x, y + 1). Neighbour lists store
        /// this index i rather than coordinates.
        /// </summary>
        private readonly int[] _xOffset = { -1, -1, -1, 0, 0, 1, 1, 1 };
        private readonly int[] _yOffset = { -1, 0, 1, -1, 1, -1, 0, 1 };
        /// <summary>
        /// Splits the index range of _listOfPixels into [start, end) chunks for Parallel.ForEach;
        /// it is rebuilt whenever the pixel list is rebuilt.
        /// </summary>
        private OrderablePartitioner<Tuple<int, int>> _chunkPart;
        /// <summary>
        /// Number of completed iterations since the last initializeWaterGrid; it is the x value of
        /// the plot points.
        /// </summary>
        private int _stepCount = 0;
        private readonly object _spillLock = new object();
        /// <summary>
        /// True while a BackgroundWorker step is in flight, so that setting Start again does not
        /// launch a second concurrent step on the same grids.
        /// </summary>
        private bool _stepRunning = false;
        /// <summary>
        /// Interior pixels that hold data, each visited once per step; the border ring is excluded
        /// so that all eight neighbour offsets stay inside the grid.
        /// </summary>
        private List<Point<int>> _listOfPixels;
        /// <summary>
        /// Water totals right after initialization; they are the baseline for the drained volume
        /// and the percentage curve.
        /// </summary>
        private DataStatistics _originalWaterStats = new DataStatistics();

        public ctrlMassFlow()
        {
            InitializeComponent();
            // Lets the control's own XAML bind directly to these dependency properties.
            DataContext = this;
        }

        #region WindowMassFlowControls events
        private void windowMassFlowControls_SurfaceFlowStop(object sender, EventArgs e)
        {
            SurfaceFlowPlayState = PlayStates.Stop;
        }

        private void windowMassFlowControls_SurfaceFlowPause(object sender, EventArgs e)
        {
            SurfaceFlowPlayState = PlayStates.Pause;
        }

        private void windowMassFlowControls_SurfaceFlowStart(object sender, EventArgs e)
        {
            SurfaceFlowPlayState = PlayStates.Start;
        }
        
        /// <summary>
        /// Runs when the controls window closes for any reason; it detaches everything
        /// openMassFlowControls attached, so a later window starts from fresh bindings.
        /// </summary>
        private void windowMassFlowControls_Closed(object sender, EventArgs e)
        {
            _windowMassFlowControls.Closed -= windowMassFlowControls_Closed;
            BindingOperations.ClearBinding(_windowMassFlowControls, WindowMassFlowControls.BusyIndicationStatusProperty);
            BindingOperations.ClearBinding(_windowMassFlowControls, WindowMassFlowControls.FlowPlotModelProperty);
            BindingOperations.ClearBinding(_windowMassFlowControls, WindowMassFlowControls.InitialDepthToApplyProperty);
            BindingOperations.ClearBinding(_windowMassFlowControls, WindowMassFlowControls.InitialVolumeToApplyProperty); 

            // The window's plot binding is already cleared, so only the control's model is dropped
            // here; the next initialization builds a new one.
            FlowPlotModel = null;

            this.IsEnabled = true; // essential to do before clearing mass flow
            // Only a cancelled window (set by the create command) removes the overlay; a normally
            // closed window leaves the last water layer on the map.
            if (_windowMassFlowControls.IsCanceled)
            {
                clearMassFlow();
            }
        }
        #endregion WindowMassFlowControls events

        #region Commands
        public static RoutedUICommand CreateMassFlowCommand = new RoutedUICommand("CreateMassFlowCommand", "CreateMassFlowCommand", typeof(ctrlMassFlow));

        /// <summary>
        /// Acts as a toggle. With an overlay present, it cancels and tears down. Otherwise it
        /// initializes from the first raster store and opens the controls window.
        /// </summary>
        private void createMassFlowCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // An open window is closed rather than cleared directly, because its Closed handler
            // releases the bindings and then clears, since IsCanceled is set.
            if (OverlayExists)
            {
                if (_windowMassFlowControls.IsLoaded)
                {
                    _windowMassFlowControls.IsCanceled = true;
                    _windowMassFlowControls.Close(); // we need to close before clearing mass flow because it releases bindings
                }
                else
                {
                    clearMassFlow();
                }

                return;
            }

            // Guards RasterStores[0], which initializeWaterGrid and the iteration code index
            // without checking.
            if (RasterStores == null || RasterStores.Count <= 0)
            {
                return;
            }

            initializeWaterGrid();

            openMassFlowControls();
        }

        private void createMassFlowCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = RasterStores != null && RasterStores.Count > 0;
        }
        #endregion Commands

        #region Properties

        public ObservableCollection<Tuple<string, RasterStore>> RasterStores
        {
            get { return (ObservableCollection<Tuple<string, RasterStore>>)GetValue(RasterStoresProperty); }
            set { SetValue(RasterStoresProperty, value); }
        }
        public static readonly DependencyProperty RasterStoresProperty =
            DependencyProperty.Register("RasterStores", typeof(ObservableCollection<Tuple<string, RasterStore>>), 
                typeof(ctrlMassFlow), new FrameworkPropertyMetadata(null,
                    new PropertyChangedCallback(OnRasterStoresPropertyChanged)));
        /// <summary>
        /// Any assignment of the RasterStores collection, including null, discards the current
        /// water overlay and grid.
        /// </summary>
        public static void OnRasterStoresPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ThisControl = d as ctrlMassFlow;

            if (e.NewValue != null)
            {
                Console.WriteLine("ddd");
            }
            else
            {
                Console.WriteLine("ddff");
            }
            
            ThisControl.clearMassFlow();
        }

        public RasterStore WaterRasterStore
        {
            get { return (RasterStore)GetValue(WaterRasterStoreProperty); }
            set { SetValue(WaterRasterStoreProperty, value); }
        }
        public static readonly DependencyProperty WaterRasterStoreProperty =
            DependencyProperty.Register("WaterRasterStore", typeof(RasterStore), 
                typeof(ctrlMassFlow), new FrameworkPropertyMetadata(null,
                    new PropertyChangedCallback(OnWaterRasterStorePropertyChanged)));
        /// <summary>
        /// Setting WaterRasterStore is how results reach the map. Null clears the overlay; a store
        /// is added to the map control.
        /// </summary>
        public static void OnWaterRasterStorePropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ThisControl = d as ctrlMassFlow;

            ThisControl.waterRasterStoreChanged();
        }

        public MapControl MapControl
        {
            get { return (MapControl)GetValue(MapControlProperty); }
            set { SetValue(MapControlProperty, value); }
        }
        public static readonly DependencyProperty MapControlProperty =
            DependencyProperty.Register("MapControl", typeof(MapControl), typeof(ctrlMassFlow), new UIPropertyMetadata(null));

        public Window ParentWindow
        {
            get { return (Window)GetValue(ParentWindowProperty); }
            set { SetValue(ParentWindowProperty, value); }
        }
        public static readonly DependencyProperty ParentWindowProperty =
            DependencyProperty.Register("ParentWindow", typeof(Window), typeof(ctrlMassFlow), new UIPropertyMetadata(null));

        public double OverlayOpacity
        {
            get { return (double)GetValue(OverlayOpacityProperty); }
            set { SetValue(OverlayOpacityProperty, value); }
        }
        public static readonly DependencyProperty OverlayOpacityProperty =
            DependencyProperty.Register("OverlayOpacity", typeof(double),
                typeof(ctrlMassFlow), new FrameworkPropertyMetadata(1d,
                    new PropertyChangedCallback(OnOverlayOpacityChanged)));
        public static void OnOverlayOpacityChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ThisControl = d as ctrlMassFlow;

            ThisControl.setOverlayOpacity();
        }
        public bool OverlayExists
        {
            get { return (bool)GetValue(OverlayExistsProperty); }
            set { SetValue(OverlayExistsProperty, value); }
        }
        public static readonly DependencyProperty OverlayExistsProperty =
            DependencyProperty.Register("OverlayExists", typeof(bool), typeof(ctrlMassFlow), new UIPropertyMetadata(false));
        
        /// <summary>
        /// Changes to this value drive the simulation through surfaceFlowPlayStateChanged; the
        /// controls window sets it through its Start, Pause and Stop events.
        /// </summary>
        public PlayStates SurfaceFlowPlayState
        {
            get { return (PlayStates)GetValue(SurfaceFlowPlayStateProperty); }
            set { SetValue(SurfaceFlowPlayStateProperty, value); }
        }
        public static readonly DependencyProperty SurfaceFlowPlayStateProperty =
            DependencyProperty.Register("SurfaceFlowPlayState", typeof(PlayStates),
                typeof(ctrlMassFlow), new FrameworkPropertyMetadata(PlayStates.Stop,
                    new PropertyChangedCallback(OnSurfaceFlowPlayStateChanged)));
        public static void OnSurfaceFlowPlayStateChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var ThisControl = d as ctrlMassFlow;

            ThisControl.surfaceFlowPlayStateChanged();
        }

        public BusyStatus BusyIndicationStatus
        {
            get { return (BusyStatus)GetValue(BusyIndicationStatusProperty); }
            set { SetValue(BusyIndicationStatusProperty, value); }
        }
        public static readonly DependencyProperty BusyIndicationStatusProperty =
            DependencyProperty.Register("BusyIndicationStatus", typeof(BusyStatus),
                typeof(ctrlMassFlow), new FrameworkPropertyMetadata(new BusyStatus(),
                    new PropertyChangedCallback(OnBusyIndicationStatusPropertyChanged)));
        public static void OnBusyIndicationStatusPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Indexed [x, y], with x along dimension 0. Cells equal to the first raster store's
        /// NullValue mark no data. The array is mutated in place by each step.
        /// </summary>
        public double[,] WaterGrid { get; set; }
        public double[,] ElevationGrid { get; set; }

        public PlotModel FlowPlotModel
        {
            get { return (PlotModel)GetValue(FlowPlotModelProperty); }
            set { SetValue(FlowPlotModelProperty, value); }
        }
        public static readonly DependencyProperty FlowPlotModelProperty =
            DependencyProperty.Register("FlowPlotModel", typeof(PlotModel), typeof(ctrlMassFlow), new UIPropertyMetadata(null));


        public double InitialDepthToApply
        {
            get { return (double)GetValue(InitialDepthToApplyProperty); }
            set { SetValue(InitialDepthToApplyProperty, value); }
        }
        /// <summary>
        /// Depth added to every data cell at initialization; the controls window edits it through a
        /// two-way binding, and any change resets the run.
        /// </summary>
        public static readonly DependencyProperty InitialDepthToApplyProperty =
        DependencyProperty.Register("InitialDepthToApply", typeof(double),
               typeof(ctrlMassFlow), new FrameworkPropertyMetadata(0.01,
                   new PropertyChangedCallback(OnInitialDepthToApplyPropertyChanged)));
        public static void OnInitialDepthToApplyPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var thiControl = d as ctrlMassFlow;

            thiControl.initialDepthToApplyPropertyChanged();
        }

        public double InitialVolumeToApply
        {
            get { return (double)GetValue(InitialVolumeToApplyProperty); }
            set { SetValue(InitialVolumeToApplyProperty, value); }
        }
        public static readonly DependencyProperty InitialVolumeToApplyProperty =
            DependencyProperty.Register("InitialVolumeToApply", typeof(double), typeof(ctrlMassFlow), new UIPropertyMetadata(0d));

        #endregion Properties

        #region Private methods

        /// <summary>
        /// Resets the simulation to its starting state. This covers the grids, the baseline
        /// statistics, the counters in the controls window, the shuffled pixel list, its
        /// partitioning and a new empty plot. Callers must ensure RasterStores has at least one
        /// entry.
        /// </summary>
        private void initializeWaterGrid()
        {
            RasterStore rs = RasterStores[0].Item2;

            //remove water overlay from the map control
            WaterRasterStore = null;

            // Clearing WaterRasterStore first may run clearMassFlow, which nulls WaterGrid. That
            // is why the grids are rebuilt only after it.
            ElevationGrid = rs.GetGrid();
            // The water grid is derived from the elevation grid by multiplying by zero and adding
            // InitialDepthToApply, with the store's null value passed to both helpers.
            WaterGrid = GridHelpers.MultiplyGridByValue(ElevationGrid, rs.NullValue, 0d);
            WaterGrid = GridHelpers.AddValueToGrid(WaterGrid, rs.NullValue, InitialDepthToApply);
            // Baseline for this run; InitialVolumeToApply is its sum times cell area. For example,
            // 1000 cells at 0.01 depth and a cell area of 4 give a volume of 40.
            _originalWaterStats = new DataStatistics(WaterGrid, rs.NullValue);

            _stepCount = 0;

            // The window is null on the first initialization, which happens before
            // openMassFlowControls creates it.
            if (_windowMassFlowControls != null)
            {
                _windowMassFlowControls.StepCount = _stepCount;
                _windowMassFlowControls.WaterOnField = 0;
                _windowMassFlowControls.WaterDrained = 0;
            }

            double oneCellArea = rs.CellArea;
            InitialVolumeToApply = _originalWaterStats.Sum * oneCellArea;

            // The processing order is randomized once here, so every step of a run visits the
            // pixels in this same order.
            _listOfPixels = getListOfNonNullPixels();
            _listOfPixels.Shuffle();

            int processorCount = Environment.ProcessorCount;
            // Each chunk holds about count / processors / 2 pixels, and at least 1. For example,
            // 10000 pixels on 8 processors give 16 chunks of 625.
            _chunkPart = Partitioner.Create(0, _listOfPixels.Count,
                Math.Max(1, _listOfPixels.Count / processorCount / 2));

            FlowPlotModel = setupFlowPlotModel();
        }
        
        /// <summary>
        /// Collects interior cells whose water value is not null. Skipping the outer row and column
        /// lets neighbour lookups at ±1 never leave the array.
        /// </summary>
        private List<Point<int>> getListOfNonNullPixels()
        {
            int maxX = ElevationGrid.GetLength(0);
            int maxY = ElevationGrid.GetLength(1);
            double nullValue = RasterStores[0].Item2.NullValue;
            List<Point<int>> localListOfPixels = new List<Point<int>>();
            for (int x = 1; x < maxX - 1; x++)
            {
                for (int y = 1; y < maxY - 1; y++)
                {
                    if (WaterGrid[x, y] == nullValue)
                    {
                        continue;
                    }

                    localListOfPixels.Add(new Point<int>(x, y));
                }
            }

            return localListOfPixels;
        }

        /// <summary>
        /// This also runs when clearMassFlow sets the store to null. That nested call sets null
        /// again, which is no change, so the recursion stops after one level.
        /// </summary>
        private void waterRasterStoreChanged()
        {
            if (WaterRasterStore == null)
            {
                clearMassFlow();
            }
            else
            {
                MapControl.AddRasterStore(WaterRasterStore);
                setOverlayOpacity();
            }
        }

        /// <summary>
        /// Creates a new controls window each time and binds its busy status, plot model, initial
        /// depth (two-way) and initial volume to this control. The control stays disabled until the
        /// window closes.
        /// </summary>
        private void openMassFlowControls()
        {
            _windowMassFlowControls = new WindowMassFlowControls(this);
            _windowMassFlowControls.Owner = ParentWindow;
            _windowMassFlowControls.ShowInTaskbar = true;
            _windowMassFlowControls.WindowStyle = WindowStyle.ToolWindow;
            _windowMassFlowControls.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _windowMassFlowControls.Closed += windowMassFlowControls_Closed;
            Binding BusyIndicationStatusBinding = new Binding("BusyIndicationStatus")
            {
                Source = this
            };
            _windowMassFlowControls.SetBinding(WindowMassFlowControls.BusyIndicationStatusProperty, BusyIndicationStatusBinding);
            Binding FlowPlotModelBinding = new Binding("FlowPlotModel") { Source = this };
            _windowMassFlowControls.SetBinding(WindowMassFlowControls.FlowPlotModelProperty, FlowPlotModelBinding);
            Binding InitialDepthToApplyBinding = new Binding("InitialDepthToApply") { Source = this, Mode = BindingMode.TwoWay };
            _windowMassFlowControls.SetBinding(WindowMassFlowControls.InitialDepthToApplyProperty, InitialDepthToApplyBinding);
            Binding InitialVolumeToApplyBinding = new Binding("InitialVolumeToApply") { Source = this };
            _windowMassFlowControls.SetBinding(WindowMassFlowControls.InitialVolumeToApplyProperty, InitialVolumeToApplyBinding);
            // Disabling the control blocks the create command and other input while the controls
            // window drives the simulation.
            this.IsEnabled = false;
            _windowMassFlowControls.Show();
        }
        
        private void setOverlayOpacity()
        {
            MapControl.SetLayerOpacity(_massFlowLayerName, OverlayOpacity);
        }

        /// <summary>
        /// Clears water overlay and resets all control params
        /// </summary>
        private void clearMassFlow()
        {
            // Resets the overlay state and removes the map layer by its fixed name. WaterGrid
            // becomes null, so the next Start reinitializes.
            OverlayExists = false;
            OverlayOpacity = 1;

            MapControl.DeleteRasterLayer(_massFlowLayerName);
            WaterRasterStore = null;
            WaterGrid = null;
        }

        /// <summary>
        /// Performs one flow step in place and returns the same array. The outer ring is zeroed
        /// first, so water that reaches the border leaves the field. Then every listed pixel
        /// holding water spills once.
        /// </summary>
        private double[,] advanceOneStep(
            double[,] waterGrid, double[,] elevationGrid, double nullValue)
        {
            int maxX = elevationGrid.GetLength(0);
            int maxY = elevationGrid.GetLength(1);

            // we don't want water to reach the edges
            for (int x = 0; x < maxX; x++)
            {
                waterGrid[x, 0] = 0;
                waterGrid[x, maxY - 1] = 0;
            }
            for (int y = 0; y < maxY; y++)
            {
                waterGrid[0, y] = 0;
                waterGrid[maxX - 1, y] = 0;
            }

            // Chunks run concurrently. A spill writes to the eight neighbours, so spills are taken
            // one at a time under a lock.
            Parallel.ForEach(_chunkPart, (chunkRange) =>
            {
                // Item1 is the inclusive start index and Item2 the exclusive end index into
                // _listOfPixels.
                for (int index = chunkRange.Item1; index < chunkRange.Item2; index++)
                {
                    int x = _listOfPixels[index].X;
                    int y = _listOfPixels[index].Y;

                    lock (_spillLock)
                    {
                        // Dry pixels are skipped inside the lock, because a neighbour's spill may
                        // have just added or removed water here.
                        if (waterGrid[x, y] == 0)
                        {
                            continue;
                        }

                        spillWaterFromPixel(waterGrid, elevationGrid, x, y, nullValue);
                    }
                }
            });

            // The caller receives the same mutated array, not a copy.
            return waterGrid;
        }
        
        /// <summary>
        /// Moves water off one pixel toward strictly lower neighbouring water surfaces. Water on a
        /// pixel that borders a no-data neighbour is removed instead, which is how water drains off
        /// the field.
        /// </summary>
        private void spillWaterFromPixel(
            double[,] waterGrid, double[,] elevationGrid, int x, int y, double nullValue)
        {
            if (waterGrid[x, y] < 0)
            {
                Console.WriteLine(waterGrid[x, y]);
                Console.WriteLine("waterGrid[x, y]");
            }

            // Zero or negative water has nothing to spill. This also ends the recursion from
            // distributeToPixels once the pixel is emptied.
            if (waterGrid[x, y] <= 0)
            {
                return;
            }

            // Returns the lower neighbours sorted by surface height. An empty list means the pixel
            // is a local low, and nothing moves.
            List<Tuple<int, double>> surroundingPixels = getSurroundingPixels(
                waterGrid, elevationGrid, x, y, nullValue);

            if (surroundingPixels == null) return; // happens when water reaches the edge of the grid and pixels we assumed are not null are null

            if (surroundingPixels.Count > 0)
            {
                distributeToPixels(waterGrid, elevationGrid, surroundingPixels, x, y, nullValue);
            }
        }

        /// <summary>
        /// Returns the neighbours whose ground plus water lies strictly below this pixel's ground
        /// plus water, as (offset index, surface height). The list is sorted ascending. Returns
        /// null after zeroing this pixel's water when any neighbour holds no data.
        /// </summary>
        private List<Tuple<int, double>> getSurroundingPixels(
             double[,] waterGrid, double[,] elevationGrid, int x, int y, double nullValue)
        {
            // The comparison uses the water surface, not bare ground, so a flooded pixel can spill
            // onto higher ground.
            double baseElevation = elevationGrid[x, y] + waterGrid[x, y];
            List<Tuple<int, double>> surroundingPixels = new List<Tuple<int, double>>(8);
            for (int i = 0; i < 8; i++)
            {
                int lx = x + _xOffset[i];
                int ly = y + _yOffset[i];

                // A single no-data neighbour drains the whole pixel immediately, whatever the
                // other neighbours' heights.
                if (elevationGrid[lx, ly] == nullValue)
                {
                    waterGrid[x, y] = 0;
                    return null;
                }

                double localElevation = elevationGrid[lx, ly] + waterGrid[lx, ly];
                // Equal or higher surfaces receive nothing, so water never flows between level
                // cells.
                if (baseElevation <= localElevation)
                {
                    continue;
                }

                // Insertion before the first strictly higher entry keeps the list ascending. Ties
                // stay in neighbour order. For example, heights 9, 8, 9 give [(1,8), (0,9),
                // (2,9)].
                bool inserted = false;
                if (surroundingPixels.Count > 0)
                {
                    for (int j = 0; j < surroundingPixels.Count; j++)
                    {
                        if (localElevation < surroundingPixels[j].Item2)
                        {
                            surroundingPixels.Insert(j, new Tuple<int, double>(i, localElevation));
                            inserted = true;
                            break;
                        }
                    }
                }

                // A surface higher than all entries so far, or the first entry, goes to the end.
                if (!inserted)
                {
                    surroundingPixels.Add(new Tuple<int, double>(i, localElevation));
                }
            }

            return surroundingPixels;
        }

        /// <summary>
        /// Fills the sorted lower neighbours from the bottom up. The lowest i + 1 neighbours rise
        /// together to the next neighbour's level while water lasts. Surfaces within 1e-8 of each
        /// other count as one level. When every neighbour is in one level, the pixel and its
        /// neighbours are levelled together.
        /// </summary>
        private void distributeToPixels(double[,] waterGrid, double[,] elevationGrid,
            List<Tuple<int, double>> surroundingPixels, int x, int y, double nullValue)
        {
            int surpixCount = surroundingPixels.Count;
            for (int i = 0; i < surpixCount; i++)
            {
                // Reaching the last index means every lower neighbour sits at one level. If the
                // water is too little to raise them all to this pixel's bare ground, all of it is
                // shared. For example, ground 10, water 1, two neighbours at 9: (10-9)*2 - 1 = 1,
                // so each neighbour gets 0.5.
                if (i == surpixCount - 1)
                {
                    // we found the last pixel in the group we need to check if we have some left-over water
                    if ((elevationGrid[x, y] - surroundingPixels[i].Item2) * (i + 1) - waterGrid[x, y] >= 1e-8)
                    {
                        // we evenly distribute all remaining volume on this and previous pixels

                        // this much water is going onto one pixel and the remains of that pixel (original water it had)
                        double waterOnOnePixelAll = waterGrid[x, y] / (i + 1); 

                        // Every one of the i + 1 lower neighbours gets an equal share, and this
                        // pixel is left dry.
                        for (int j = 0; j < i + 1; j++)
                        {                            
                            int pixIndex = surroundingPixels[j].Item1;
                            waterGrid[x + _xOffset[pixIndex], y + _yOffset[pixIndex]] += waterOnOnePixelAll;
                        }

                        waterGrid[x, y] = 0;

                        return;
                    }

                    // we find out how much water we need to distribute so all pixels are at the same level as this
                    double levelingWaterVolume = elevationGrid[x, y] - (
                        elevationGrid[x + _xOffset[surroundingPixels[i].Item1], y + _yOffset[surroundingPixels[i].Item1]] +
                        waterGrid[x + _xOffset[surroundingPixels[i].Item1], y + _yOffset[surroundingPixels[i].Item1]]);

                    // we get how much of water will remain on this pixel and how much is going on others
                    double rem = (waterGrid[x, y] - (levelingWaterVolume * (i + 1))) / (i + 2);
                    // The surplus after raising the neighbours to this pixel's ground is shared
                    // over i + 2 cells, this one included. For example, ground 10, water 5, two
                    // neighbours at 9: leveling is 1 and rem is (5 - 2) / 3 = 1. Each neighbour
                    // then gains 2, and all three surfaces end at 11.
                    waterGrid[x, y] = rem;

                    // we distribute the water evenly, to i + 1 cells, remaining on this cell is (there is no need to do waterGrid[x, y]+= ) 
                    double waterOnOnePixel = levelingWaterVolume + rem;

                    for (int j = 0; j < i + 1; j++)
                    {
                        int pixIndex = surroundingPixels[j].Item1;
                        waterGrid[x + _xOffset[pixIndex], y + _yOffset[pixIndex]] += waterOnOnePixel;
                    }

                    // The break and the continue both end the loop here, since this is the last
                    // index.
                    if (waterGrid[x, y] == 0)
                    {
                        break;
                    }

                    continue;
                }

                // this is not the last pixel in the group of pixels we are distributing to

                if (surroundingPixels[i + 1].Item2 - surroundingPixels[i].Item2 <= 1e-8)
                {
                    continue;
                }

                // we find out the volume that would make this pixels reach the same water level as being next pixel 
                // (which has the same or bigger amount of water
                double requiredWaterVolume = (surroundingPixels[i + 1].Item2 - surroundingPixels[i].Item2) * (i + 1);

                // Here the next neighbour is strictly higher, and the lowest i + 1 need (gap ×
                // count) to reach it. For example, ground 10, water 3, surfaces [8, 9, 9]: the
                // first neighbour takes 1 and 2 remain. The recursive call then finds three
                // neighbours at 9 and gives each 2/3.
                if (waterGrid[x, y] - requiredWaterVolume >= 1e-8) // we still have water remaining, we distribut it to all lower pixels and call recursively 
                                                                 // spillWaterFromPixel to make additional transfers
                {
                    // this much water is going onto one pixel
                    double waterOnOnePixel = requiredWaterVolume / (i + 1);

                    for (int j = 0; j < i + 1; j++)
                    {
                        int pixIndex = surroundingPixels[j].Item1;
                        waterGrid[x + _xOffset[pixIndex], y + _yOffset[pixIndex]] += waterOnOnePixel;
                    }

                    waterGrid[x, y] -= requiredWaterVolume;
                    // The recursion recomputes the neighbours from scratch with the new water
                    // depths, so the sorted list here is not reused.
                    spillWaterFromPixel(waterGrid, elevationGrid, x, y, nullValue);

                    return;
                }

                // this much water is going onto one pixel and the remains of that pixel (original water it had)
                double waterOnOnePixelRem = waterGrid[x, y] / (i + 1);

                // Too little water to reach the next level, so all of it is split evenly among the
                // lowest i + 1 neighbours.
                for (int j = 0; j < i + 1; j++)
                {
                    int pixIndex = surroundingPixels[j].Item1;
                    waterGrid[x + _xOffset[pixIndex], y + _yOffset[pixIndex]] += waterOnOnePixelRem;
                }

                waterGrid[x, y] = 0;
                return;
            }
        }

        /// <summary>
        /// Builds a plot with a fixed 0 to 100 percent vertical axis and an iteration-count
        /// horizontal axis. It holds one line series, which the completion handler reads as
        /// Series[0].
        /// </summary>
        private PlotModel setupFlowPlotModel()
        {
            PlotModel flowPlotModel = new PlotModel();
            LineSeries ls = new LineSeries();

            LinearAxis vertAxis = new LinearAxis();
            vertAxis.Position = OxyPlot.Axes.AxisPosition.Left;
            vertAxis.Title = "% of applied water remaining on field";
            vertAxis.MaximumPadding = 0.1;
            vertAxis.MinimumPadding = 0.1;
            vertAxis.MajorGridlineColor = OxyColor.FromAColor(40, OxyColors.DarkBlue);
            vertAxis.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            vertAxis.MinorGridlineColor = OxyColor.FromAColor(20, OxyColors.DarkBlue);
            vertAxis.MinorGridlineStyle = OxyPlot.LineStyle.Solid;
            vertAxis.Maximum = 100;
            vertAxis.Minimum = 0;


            LinearAxis horAxis = new LinearAxis();
            horAxis.Position = OxyPlot.Axes.AxisPosition.Bottom;
            horAxis.Title = "Time (number of iterations)";
            horAxis.MaximumPadding = 0.1;
            horAxis.MinimumPadding = 0.1;
            horAxis.MajorGridlineColor = OxyColor.FromAColor(40, OxyColors.DarkBlue);
            horAxis.MajorGridlineStyle = OxyPlot.LineStyle.Solid;
            horAxis.MinorGridlineColor = OxyColor.FromAColor(20, OxyColors.DarkBlue);
            horAxis.MinorGridlineStyle = OxyPlot.LineStyle.Solid;

            flowPlotModel.Axes.Add(vertAxis);
            flowPlotModel.Axes.Add(horAxis);

            flowPlotModel.Series.Add(ls);

            return flowPlotModel;
        }

        /// <summary>
        /// Runs one step on a BackgroundWorker. The grids and null value are captured on the UI
        /// thread. The completion handler, on the UI thread, publishes the result and chains the
        /// next step according to the current play state.
        /// </summary>
        private void processNextIteration()
        {
            double[,] waterGrid = WaterGrid;
            double[,] elevationGrid = ElevationGrid;
            double nullValue = RasterStores[0].Item2.NullValue;

            BackgroundWorker bgw = new BackgroundWorker()
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };

            bgw.DoWork += (sender, e) =>
            {
                int maxX = waterGrid.GetLength(0);
                int maxY = waterGrid.GetLength(1);

                // evaporate a small amount of water from every cell
                Parallel.For(0, maxX, x =>
                {
                    for (int y = 0; y < maxY; y++)
                    {
                        // Each data cell loses 1e-5 per step, clamped at 0. For example, 0.000004
                        // becomes 0. Null cells keep their marker.
                        double currentValue = waterGrid[x, y];
                        if (currentValue == nullValue) continue;
                        waterGrid[x, y] = currentValue - 1e-5 < 0 ? 0 : currentValue - 1e-5;
                    }
                });


                // advanceOneStep mutates the captured array, so the result is the same grid
                // object.
                e.Result = advanceOneStep(waterGrid, elevationGrid, nullValue);
            };

            bgw.ProgressChanged += (sender, e) =>
            {
            };

            bgw.RunWorkerCompleted += (sender, e) =>
            {
                // Cleared first, so the chained processNextIteration below, or a later Start, can
                // launch the next worker.
                _stepRunning = false;
                WaterGrid = (double[,])e.Result;
                // The display copy turns dry cells into no-data so they draw as empty. WaterGrid
                // itself keeps its zeros for the next step.
                double[,] newGrid = GridHelpers.ReplaceValueInPlace(GridHelpers.CloneGrid(WaterGrid), 0, nullValue);

                // The overlay is a clone of the first raster store with the water depths as its
                // grid. Assigning it to WaterRasterStore adds it to the map through
                // waterRasterStoreChanged.
                RasterStore rs = RasterMorphs.Clone(RasterStores[0].Item2, null);
                rs.SetGrid(newGrid);
                rs.RasterName = _massFlowLayerName;

                rs.ContinuousColorTable = ColorTablesLib.DefaultWaterDepthContinuousColorTable();
                WaterRasterStore = rs;

                DataStatistics currentWaterStats = new DataStatistics(WaterGrid, rs.NullValue);

                _stepCount++;

                double oneCellArea = rs.CellArea;

                _windowMassFlowControls.StepCount = _stepCount;
                _windowMassFlowControls.WaterOnField = currentWaterStats.Sum * oneCellArea;
                // The drained volume is the baseline sum minus the current sum, times cell area,
                // so it includes evaporated water as well as edge runoff.
                _windowMassFlowControls.WaterDrained = (_originalWaterStats.Sum - currentWaterStats.Sum) * oneCellArea;

                if (FlowPlotModel != null)
                {
                    LineSeries ls = (LineSeries)FlowPlotModel.Series[0];
                    // The y value is the percentage of baseline water still present. For example,
                    // a baseline sum of 200 and a current sum of 150 give 75.
                    ls.Points.Add(new DataPoint(_stepCount, 100 * currentWaterStats.Sum / _originalWaterStats.Sum));
                    FlowPlotModel.InvalidatePlot(true);
                }

                // Start chains another step and Stop resets the grid. Pause ends the chain until
                // Start is set again.
                if (SurfaceFlowPlayState == PlayStates.Start)
                {
                    processNextIteration();
                }
                else if (SurfaceFlowPlayState == PlayStates.Stop)
                {
                    initializeWaterGrid();
                }
            };

            _stepRunning = true;
            bgw.RunWorkerAsync();
        }

        /// <summary>
        /// Stop resets to the initial water. Start reinitializes only if the grid was cleared, and
        /// launches a step unless one is running. Pause lets the running step finish without
        /// chaining.
        /// </summary>
        private void surfaceFlowPlayStateChanged()
        {
            switch (SurfaceFlowPlayState)
            {
                case PlayStates.Stop:
                    initializeWaterGrid();
                    break;

                case PlayStates.Start:
                    if (WaterGrid == null)
                    {
                        initializeWaterGrid();
                    }

                    if (!_stepRunning)
                    {
                        processNextIteration();
                    }
                    
                    break;

                case PlayStates.Pause:
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Setting Stop reinitializes with the new depth. Clearing afterwards removes the overlay
        /// and nulls WaterGrid, so the next Start initializes again with this depth.
        /// </summary>
        private void initialDepthToApplyPropertyChanged()
        {
            SurfaceFlowPlayState = PlayStates.Stop;
            clearMassFlow();
        }
        #endregion Private methods
    }
}
