using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Mapper;
using MapperToolbar;
using CommonLib.HelperCode;
using CommonLib.HelperCode.Extensions;
using Mapper.HelperCode;
using MapLib;
using Mapper.Layers;
using ControlLayerManagement.Models;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using SurfaceLib.HelperCode;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using System.Windows.Input;
using OxyPlot.Annotations;
using ThreeD;
using ScriptableActions;
using Point3D = System.Windows.Media.Media3D.Point3D;
using ControlOverlays;

namespace ControlMassFlow
{
	/// <summary>
	/// Interaction logic for WindowMassFlow.xaml
	/// </summary>
	public partial class WindowMassFlow : Window
	{
		public const int MAX_CELLS_PER_GRID = 1000000;
		public const double TEXTURE_COVERING_THRESHOLD = 0.1; // Overlays that do not cover at least this portion of the data layer grid will not be shown on the 3D control.

		public delegate void WaterRasterChangedHandler(object sender);
		public event WaterRasterChangedHandler WaterRasterChangedEvent;

		readonly string _massFlowLayerName = "massFlow";

		double[,] _tempGrid = null;
		int _stepCount = 0;
		DataStatistics _originalWaterStats = new DataStatistics();
		List<Point<int>> _listOfPixels;
		readonly int[] _xOffset = new int[] { -1, -1, -1, 0, 0, 1, 1, 1 };
		readonly int[] _yOffset = new int[] { -1, 0, 1, -1, 1, -1, 0, 1 };
		WriteableBitmap _selectedLayerBitmap = null;
		readonly Dictionary<ElevationLayerVariables, RasterStoreFast> _rasterStores = new Dictionary<ElevationLayerVariables, RasterStoreFast>();
		Grid3dMulti _grid3d;
		int _viewCount;
		DateTime _lastAppliedWaterTextureTime = DateTime.Today.AddDays(-1);
		readonly List<TextureInfo> _overlays = new List<TextureInfo>();
		Timer _timerWaitBeforeNextIteration = null;
		bool _iterationPending = false; // A step's worker or wait timer has not yet reached completeIteration.
		const double WATER_TEXTURE_UPDATE_PERIOD = 500; // Update every 1/2 second (500 milliseconds). Extra calls will not perform an add raster operation.
		DateTime _lastIterationDisplay = DateTime.Now;

		public WindowMassFlow()
		{
			InitializeComponent();
			// The XAML bindings use the window itself as their source.
			DataContext = this; // For MassFlowControl to function, this must be here.

			// Setup event handlers
			mapper.OnMouseMoveEvent += mapper_OnMouseMoveEvent;
			mapper.OnMouseLeaveEvent += mapper_OnMouseLeaveEvent;
			Loaded += windowMassFlow_Loaded;
			Closing += windowMassFlow_Closing;
		}

		private void windowMassFlow_Loaded(object sender, RoutedEventArgs e)
		{
			Show3dMap = false;
			var layer = Layers.Where(l => l.IsSelected).FirstOrDefault();
			SelectedLayer = layer ?? Layers[0];
		}

		private void windowMassFlow_Closing(object sender, CancelEventArgs e)
		{
			// Stop current action and clear out the layers for this map view.
			SurfaceFlowPlayState = PlayStates.Stop;

			DataContext = null;
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void buttonStartFlow_Click(object sender, RoutedEventArgs e)
		{
			SurfaceFlowPlayState = PlayStates.Start;
		}

		private void buttonPauseFlow_Click(object sender, RoutedEventArgs e)
		{
			SurfaceFlowPlayState = PlayStates.Pause;
		}

		private void buttonStopFlow_Click(object sender, RoutedEventArgs e)
		{
			SurfaceFlowPlayState = PlayStates.Stop;
		}

		private void mapper_OnMouseMoveEvent(Object sender, Mapper.MapControl.OnMouseMoveEventArgs e)
		{
			// Now update the Layer Manager cursor to show all the layer values.
			SetLocationView(e.location_Real);
		}

		private void mapper_OnMouseLeaveEvent(Object sender, MouseEventArgs e)
		{
			if (!stackPanelMapperCursor.IsMouseOver)
				stackPanelMapperCursor.Visibility = Visibility.Hidden;
		}

		#region Toolbar events

		private void mappertoolbar_ToolClickedEvent(Object sender, ToolClickEventArgs e)
		{
			switch (e.Tool)
			{
				case ToolTypes.Hand:
					mapper.TypeOfCursor = MappingCursorType.Pan;
					break;
				case ToolTypes.Magnifier:
					mapper.TypeOfCursor = MappingCursorType.Magnifier;
					break;
				case ToolTypes.MagnifierMinus:
					mapper.TypeOfCursor = MappingCursorType.MagnifierMinus;
					break;
				case ToolTypes.Expand:
					mapper.ZoomToFullExtent(false);
					break;
				case ToolTypes.Crosshairs:
					mapper.ShowCrosshairs = !mapper.ShowCrosshairs;
					break;
				case ToolTypes.FileCapture:
					mapper.SaveGeoreferencedSnapShot("Snapshot");
					break;
				case ToolTypes.GoogleEarth:
					mapper.ExportKmz();
					break;
				case ToolTypes.Ruler:
					mapper.TypeOfCursor = MappingCursorType.Ruler;
					break;
				case ToolTypes.ToggleLayers:
					mapper.ToggleLayerWindow();
					break;
				case ToolTypes.Rotate:
					mapper.MapRotation = AngleCalcs.AngleAdd(mapper.MapRotation, 90);
					break;
				default:
					break;
			}
		}
		#endregion

		#region MapperCursorStackPanel

		private void stackPanelMapperCursor_MouseDown(object sender, MouseButtonEventArgs e)
		{
			mapper.RaiseEvent(e);
		}

		private void stackPanelMapperCursor_MouseUp(object sender, MouseButtonEventArgs e)
		{
			mapper.RaiseEvent(e);
		}

		private void stackPanelMapperCursor_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			mapper.RaiseEvent(e);
		}

		private void stackPanelMapperCursor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			mapper.RaiseEvent(e);
		}

		private void stackPanelMapperCursor_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			mapper.RaiseEvent(e);
		}

		private void stackPanelMapperCursor_MouseEnter(object sender, MouseEventArgs e)
		{
			mapper.RaiseEvent(e);
		}

		private void stackPanelMapperCursor_MouseLeave(object sender, MouseEventArgs e)
		{
			mapper.RaiseEvent(e);
		}

		private void stackPanelMapperCursor_MouseMove(object sender, MouseEventArgs e)
		{
			mapper.RaiseEvent(e);
		}
		#endregion

		#region Dependency properties

		public GlobalProperties Settings
		{
			get { return (GlobalProperties)GetValue(SettingsProperty); }
			set
			{
				SetValue(SettingsProperty, value);
			}
		}
		public static readonly DependencyProperty SettingsProperty =
			DependencyProperty.Register("Settings", typeof(GlobalProperties), typeof(WindowMassFlow), new UIPropertyMetadata(null));

		public bool ShowCoordsAsUtm
		{
			get { return (bool)GetValue(ShowCoordsAsUtmProperty); }
			set
			{
				SetValue(ShowCoordsAsUtmProperty, value);
			}
		}
		public static readonly DependencyProperty ShowCoordsAsUtmProperty =
			DependencyProperty.Register("ShowCoordsAsUtm", typeof(bool), typeof(WindowMassFlow), new UIPropertyMetadata(false));

		public bool DepressionsOnly
		{
			get { return (bool)GetValue(DepressionsOnlyProperty); }
			set
			{
				SetValue(DepressionsOnlyProperty, value);
			}
		}
		public static readonly DependencyProperty DepressionsOnlyProperty =
			DependencyProperty.Register("DepressionsOnly", typeof(bool), typeof(WindowMassFlow), new FrameworkPropertyMetadata(false, OnDepressionsOnlyPropertyChanged));
		/// <summary>
		/// Switching between depressions-only and uniform depth rebuilds the starting water right
		/// away.
		/// </summary>
		public static void OnDepressionsOnlyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// Calculate new water grid
			((WindowMassFlow)d).initializeWaterGrid();
		}

		public Point CursorLocation
		{
			get { return (Point)GetValue(CursorLocationProperty); }
			set
			{
				SetValue(CursorLocationProperty, value);
			}
		}
		public static readonly DependencyProperty CursorLocationProperty =
			DependencyProperty.Register("CursorLocation", typeof(Point), typeof(WindowMassFlow), new UIPropertyMetadata(new Point(0, 0)));

		public List<Tuple<string, string>> ListOfLayerCursorValues
		{
			get { return (List<Tuple<string, string>>)GetValue(ListOfLayerCursorValuesProperty); }
			set
			{
				SetValue(ListOfLayerCursorValuesProperty, value);
			}
		}
		public static readonly DependencyProperty ListOfLayerCursorValuesProperty =
			DependencyProperty.Register("ListOfLayerCursorValues", typeof(List<Tuple<string, string>>), typeof(WindowMassFlow), new UIPropertyMetadata(new List<Tuple<string, string>>()));

		public string CursorOverlayValue
		{
			get { return (string)GetValue(CursorOverlayValueProperty); }
			set
			{
				SetValue(CursorOverlayValueProperty, value);
			}
		}
		public static readonly DependencyProperty CursorOverlayValueProperty =
			DependencyProperty.Register("CursorOverlayValue", typeof(string), typeof(WindowMassFlow), new UIPropertyMetadata(string.Empty));

		public bool OpaqueOverlays
		{
			get { return (bool)GetValue(OpaqueOverlaysProperty); }
			set
			{
				SetValue(OpaqueOverlaysProperty, value);
			}
		}
		public static readonly DependencyProperty OpaqueOverlaysProperty =
			DependencyProperty.Register("OpaqueOverlays", typeof(bool), typeof(WindowMassFlow), new PropertyMetadata(false, OpaqueOverlaysPropertyChanged));
		public static void OpaqueOverlaysPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(((WindowMassFlow)d)).opaqueOverlaysPropertyChanged((bool)e.NewValue);
		}

		public ObservableCollection<ElevationLayerVariables> Layers
		{
			get { return (ObservableCollection<ElevationLayerVariables>)GetValue(LayersProperty); }
			set { SetValue(LayersProperty, value); }
		}
		public static readonly DependencyProperty LayersProperty =
			DependencyProperty.Register("Layers", typeof(ObservableCollection<ElevationLayerVariables>), typeof(WindowMassFlow), new FrameworkPropertyMetadata((ObservableCollection<ElevationLayerVariables>)(null), OnLayersPropertyChanged));

		public static void OnLayersPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
		}

		public List<string> LayerNames
		{
			get { return (List<string>)GetValue(LayerNamesProperty); }
			set { SetValue(LayerNamesProperty, value); }
		}
		public static readonly DependencyProperty LayerNamesProperty =
			DependencyProperty.Register("LayerNames", typeof(List<string>), typeof(WindowMassFlow), new UIPropertyMetadata(null));

		public ElevationLayerVariables SelectedLayer
		{
			get { return (ElevationLayerVariables)GetValue(SelectedLayerProperty); }
			set { SetValue(SelectedLayerProperty, value); }
		}		
		public static readonly DependencyProperty SelectedLayerProperty =
			DependencyProperty.Register("SelectedLayer", typeof(ElevationLayerVariables), typeof(WindowMassFlow), new FrameworkPropertyMetadata(null, OnSelectedLayerChanged));
		public static void OnSelectedLayerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((WindowMassFlow)d).selectedLayerChanged();
		}		

		public RasterStore WaterRasterStore
		{
			get { return (RasterStore)GetValue(WaterRasterStoreProperty); }
			set { SetValue(WaterRasterStoreProperty, value); }
		}
		public static readonly DependencyProperty WaterRasterStoreProperty =
			DependencyProperty.Register("WaterRasterStore", typeof(RasterStore), typeof(WindowMassFlow), new FrameworkPropertyMetadata(null, OnWaterRasterStorePropertyChanged));
		public static void OnWaterRasterStorePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((WindowMassFlow)d).waterRasterStoreChanged();
		}

		public double OverlayOpacity
		{
			get { return (double)GetValue(OverlayOpacityProperty); }
			set { SetValue(OverlayOpacityProperty, value); }
		}
		public static readonly DependencyProperty OverlayOpacityProperty =
			DependencyProperty.Register("OverlayOpacity", typeof(double), typeof(WindowMassFlow), new FrameworkPropertyMetadata(1.0d, OnOverlayOpacityChanged));
		public static void OnOverlayOpacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((WindowMassFlow)d).setOverlayOpacity();
		}

		public bool OverlayExists
		{
			get { return (bool)GetValue(OverlayExistsProperty); }
			set { SetValue(OverlayExistsProperty, value); }
		}
		public static readonly DependencyProperty OverlayExistsProperty =
			DependencyProperty.Register("OverlayExists", typeof(bool), typeof(WindowMassFlow), new UIPropertyMetadata(false));

		public PlayStates SurfaceFlowPlayState
		{
			get { return (PlayStates)GetValue(SurfaceFlowPlayStateProperty); }
			set { SetValue(SurfaceFlowPlayStateProperty, value); }
		}
		public static readonly DependencyProperty SurfaceFlowPlayStateProperty =
			DependencyProperty.Register("SurfaceFlowPlayState", typeof(PlayStates), typeof(WindowMassFlow), new FrameworkPropertyMetadata(PlayStates.Stop, OnSurfaceFlowPlayStateChanged));
		/// <summary>
		/// The surface and depth controls are locked only while the flow is playing. Pause leaves
		/// them editable.
		/// </summary>
		public static void OnSurfaceFlowPlayStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(((WindowMassFlow)d)).CanChangeSurface = !((PlayStates)e.NewValue == PlayStates.Start);
			(((WindowMassFlow)d)).surfaceFlowPlayStateChanged();
		}

		public bool CanChangeSurface
		{
			get { return (bool)GetValue(CanChangeSurfaceProperty); }
			set { SetValue(CanChangeSurfaceProperty, value); }
		}
		public static readonly DependencyProperty CanChangeSurfaceProperty =
			DependencyProperty.Register("CanChangeSurface", typeof(bool), typeof(WindowMassFlow), new UIPropertyMetadata(true));

		public double[,] WaterGrid { get; set; }
		public double[,] EntrainedSoilGrid { get; set; }
		public double[,] ElevationGrid { get; set; }
		public BitmapSource WaterRasterBitmap { get; private set; }

		public PlotModel FlowPlotModel
		{
			get { return (PlotModel)GetValue(FlowPlotModelProperty); }
			set { SetValue(FlowPlotModelProperty, value); }
		}
		public static readonly DependencyProperty FlowPlotModelProperty =
			DependencyProperty.Register("FlowPlotModel", typeof(PlotModel), typeof(WindowMassFlow), new UIPropertyMetadata(null));

		public double InitialDepthToApply
		{
			get { return (double)GetValue(InitialDepthToApplyProperty); }
			set { SetValue(InitialDepthToApplyProperty, value); }
		}
		public static readonly DependencyProperty InitialDepthToApplyProperty =
			DependencyProperty.Register("InitialDepthToApply", typeof(double), typeof(WindowMassFlow), new FrameworkPropertyMetadata(0.01, OnInitialDepthToApplyPropertyChanged)); // Minimum is default
		public static void OnInitialDepthToApplyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((WindowMassFlow)d).initialDepthToApplyPropertyChanged();
		}

		public double InitialVolumeToApply
		{
			get { return (double)GetValue(InitialVolumeToApplyProperty); }
			set { SetValue(InitialVolumeToApplyProperty, value); }
		}
		public static readonly DependencyProperty InitialVolumeToApplyProperty =
			DependencyProperty.Register("InitialVolumeToApply", typeof(double), typeof(WindowMassFlow), new UIPropertyMetadata(0.0));

		public double WaterOnField
		{
			get { return (double)GetValue(WaterOnFieldProperty); }
			set { SetValue(WaterOnFieldProperty, value); }
		}
		public static readonly DependencyProperty WaterOnFieldProperty =
			DependencyProperty.Register("WaterOnField", typeof(double), typeof(WindowMassFlow), new UIPropertyMetadata(0.0));

		public double WaterDrained
		{
			get { return (double)GetValue(WaterDrainedProperty); }
			set { SetValue(WaterDrainedProperty, value); }
		}
		public static readonly DependencyProperty WaterDrainedProperty =
			DependencyProperty.Register("WaterDrained", typeof(double), typeof(WindowMassFlow), new UIPropertyMetadata(0.0));

		public int StepCount
		{
			get { return (int)GetValue(StepCountProperty); }
			set { SetValue(StepCountProperty, value); }
		}
		public static readonly DependencyProperty StepCountProperty =
			DependencyProperty.Register("StepCount", typeof(int), typeof(WindowMassFlow), new UIPropertyMetadata(0));

		public int Iterations { get; set; }

		public bool Show3dMap
		{
			get { return (bool)GetValue(Show3dMapProperty); }
			set { SetValue(Show3dMapProperty, value); }
		}
		public static readonly DependencyProperty Show3dMapProperty =
			DependencyProperty.Register("Show3dMap", typeof(bool), typeof(WindowMassFlow), new FrameworkPropertyMetadata(true, Show3dMapChanged));
		public static void Show3dMapChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			(((WindowMassFlow)d)).show3dMapChanged();
		}

		public bool ShowIn3dViewer
		{
			get { return (bool)GetValue(ShowIn3dViewerProperty); }
			set
			{
				SetValue(ShowIn3dViewerProperty, value);
			}
		}
		public static readonly DependencyProperty ShowIn3dViewerProperty =
			DependencyProperty.Register("ShowIn3dViewer", typeof(bool), typeof(WindowMassFlow), new UIPropertyMetadata(false));
		public static void OnShowIn3dViewerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((WindowMassFlow)d).showIn3dViewerChanged();
		}
		#endregion

		public void SetLocationView(System.Windows.Point location)
		{
			if (Layers != null)
			{
				stackPanelMapperCursor.Visibility = Visibility.Visible;
				// Latitude and longitude are computed from the selected layer's UTM zone and
				// hemisphere, so a surface must be selected for the cursor readout.
				if (ShowCoordsAsUtm)
					CursorLocation = location;
				else
					CursorLocation = location.ConvertUtmToLl(SelectedLayer.GridLayer.UtmZone.ToString() + SelectedLayer.GridLayer.UtmNS);

				var listOfLayerCursorValues = new List<Tuple<string, string>>();

				for (int i = 0; i < Layers.Count; i++)
				{
					var layer = Layers[i];

					var readout = layer.GetElevation(location, true);
					string layerUnits = getRasterStoreFromSurface(layer).DataUnits;
					string units = string.Empty;
					if (readout != null)
					{
						switch(layerUnits.ToUpperInvariant())
						{
							case "METERS":
								units = Units.CurrentLengthUnitAbbreviation();
								readout = Units.Meters2ChosenLengthUnits((double)readout);
								break;
							case "FEET":
								units = Units.CurrentLengthUnitAbbreviation();
								readout = Units.Feet2ChosenLengthUnits((double)readout);
								break;
						}
						listOfLayerCursorValues.Add(Tuple.Create(layer.DisplayName, Math.Round((double)readout, 2).ToString() + units));
					}
				}

				if (WaterRasterStore != null)
				{
					var waterDepth = WaterRasterStore.GetRasterValue(location.X, location.Y).GetValueOrDefault();
					// Cells holding the null value are left out, so no flow depth is shown off the
					// surface.
					if (waterDepth != WaterRasterStore.NullValue)
					{
						string units = string.Empty;
						switch(WaterRasterStore.DataUnits.ToUpperInvariant())
						{
							case "METERS":
								units = Units.CurrentLengthUnitAbbreviation();
								waterDepth = Units.Meters2ChosenLengthUnits(waterDepth);
								break;
							case "FEET":
								units = Units.CurrentLengthUnitAbbreviation();
								waterDepth = Units.Feet2ChosenLengthUnits(waterDepth);
								break;
						}

						listOfLayerCursorValues.Add(Tuple.Create("Flow depth", Math.Round(waterDepth, 2).ToString() + units));
					}
				}

				ListOfLayerCursorValues = listOfLayerCursorValues;
			}
			else
				stackPanelMapperCursor.Visibility = Visibility.Hidden;
		}

		private void initializeWaterGrid()
		{
			var rasterStore = getRasterStoreFromSurface(SelectedLayer);
			double rasterStoreNullValue = rasterStore.NullValue;
			WaterRasterStore = null; // Clear out old display

			ElevationGrid = rasterStore.GetGrid();
			double initialDepthToApply = InitialDepthToApply;

			if (DepressionsOnly)
			{
				// First fill the depressions
				var rasterStoreWithDepressions = DepressionFiller.FillDepressions(rasterStore);
				// In depressions-only mode, the starting water is the depth that would fill each
				// pit, that is the filled surface minus the elevation. Only cells that already
				// hold water also receive the extra applied depth, so flat or sloping ground
				// starts dry.
				WaterGrid = GridHelpers.SubtractGrids(rasterStoreWithDepressions.GetGrid(), ElevationGrid, rasterStoreNullValue);
				int cols = WaterGrid.GetLength(0);
				int rows = WaterGrid.GetLength(1);
				Parallel.For(0, cols, x =>
				{
					for (int y = 0; y < rows; y++)
					{
						if ((WaterGrid[x, y] != rasterStoreNullValue) && (WaterGrid[x, y] != 0.0d))
							WaterGrid[x, y] += initialDepthToApply;
					}
				});
			}
			else
			{
				// Multiplying by zero gives a grid with the same shape and null cells but zero
				// depth, and then the uniform depth is added to every non-null cell.
				WaterGrid = GridHelpers.MultiplyGridByValue(ElevationGrid, rasterStoreNullValue, 0);
				WaterGrid = GridHelpers.AddValueToGrid(WaterGrid, rasterStoreNullValue, InitialDepthToApply);
			}

			// These statistics are the baseline for the whole run. The drained amount and the
			// percentage still on the field are both measured against this sum, so it must be
			// recomputed whenever the starting grid changes.
			_originalWaterStats = new DataStatistics(WaterGrid, rasterStoreNullValue);
			_stepCount = 0;
			StepCount = _stepCount;
			WaterOnField = 0;
			WaterDrained = 0;
			double cellArea = rasterStore.CellArea;
			// The sum of depths times the cell area gives the volume. For example, a depth of 0.01
			// over 10,000 cells of 4 square units each gives 0.01 * 10,000 * 4 = 400.
			InitialVolumeToApply = _originalWaterStats.Sum * cellArea;
			_listOfPixels = getListOfNonNullPixels();

			// Since we're now processing the list of actual pixels on the surface, we need to randomize the list to help make 
			// the 3d surface better reflect real world spillage (pun intended).
			_listOfPixels.Shuffle();

			FlowPlotModel = setupFlowPlotModel();
		}

		private List<Point<int>> getListOfNonNullPixels()
		{
			int cols = ElevationGrid.GetLength(0);
			int rows = ElevationGrid.GetLength(1);

			List<Point<int>> listOfPixels = new List<Point<int>>();

			var rasterStore = getRasterStoreFromSurface(SelectedLayer);
			double rasterStoreNullValue = rasterStore.NullValue;

			// Only interior cells are listed, one cell in from each side, because every listed
			// cell is read together with all 8 of its neighbours.
			for (int x = 1; x < cols - 1; x++)
			{
				for (int y = 1; y < rows - 1; y++)
				{
					if (WaterGrid[x, y] != rasterStoreNullValue)
						listOfPixels.Add(new Point<int>(x, y));
				}
			}

			return listOfPixels;
		}

		/// <summary>
		/// Re-adds the water raster to the 2D map each time the store is set. Setting it to null
		/// clears the mass-flow layer and the water grid.
		/// </summary>
		private void waterRasterStoreChanged()
		{
			if (WaterRasterStore == null)
			{
				clearMassFlow();
				return;
			}

			_viewCount++;
			// Any number modulo 1 is 0, so every change is drawn.
			if ((_viewCount % 1) == 0)
			{
				var massFlowBitmap = mapper.AddRasterStore(WaterRasterStore);
				WaterRasterBitmap = massFlowBitmap;

				setOverlayOpacity(); // But keep the original raster overlays from coming in at full opacity
				if (Show3dMap)
					update3dOverlay();

				if (null != WaterRasterChangedEvent)
					WaterRasterChangedEvent(this);
			}
		}

		/// <summary>
		/// Put the layers together.
		/// </summary>
		/// <param name="layer"></param>
		/// <param name="overlay"></param>
		/// <returns></returns>
		private BitmapSource mergeBitmaps(WriteableBitmap layer, WriteableBitmap overlay)
		{
			var drawingVisual = new DrawingVisual();
			var drawingContext = drawingVisual.RenderOpen();
			var rect = new Rect(0, 0, layer.Width, layer.Height);
			drawingContext.DrawImage(layer, rect);
			drawingContext.DrawImage(overlay, rect);
			drawingContext.Close();

			var targetBitmap = new RenderTargetBitmap(layer.PixelWidth, layer.PixelHeight, 96, 96, PixelFormats.Pbgra32);
			targetBitmap.Render(drawingVisual);

			return targetBitmap;
		}

		private void setOverlayOpacity()
		{
			mapper.SetLayerOpacity(_massFlowLayerName, OverlayOpacity);
		}

		private void clearMassFlow()
		{
			OverlayExists = false;
			OverlayOpacity = 1.0d;
			mapper.DeleteRasterLayer(_massFlowLayerName);
			WaterRasterStore = null;
			WaterGrid = null;
		}

		/// <summary>
		/// Runs one flow pass over the shuffled interior pixels. Chunks run in parallel and write
		/// to neighbouring cells of the same shared grid without locks, so the result of a pass can
		/// depend on thread timing.
		/// </summary>
		private double[,] advanceOneStep(double[,] waterGrid, double[,] elevationGrid, double nullValue)
		{
			int cols = elevationGrid.GetLength(0);
			int rows = elevationGrid.GetLength(1);

			int processorCount = Environment.ProcessorCount;

			// The chunk size is the pixel count divided by the processor count. Partitioner.Create
			// throws if the range size is zero or less, so this requires at least as many non-null
			// interior pixels as there are processors.
			var rangePartitioner = Partitioner.Create(0, _listOfPixels.Count, (_listOfPixels.Count / processorCount));

			// First set the sides of the water grid to 0.0
			for (int x = 0; x < cols; x++)
			{
				waterGrid[x, 0] = 0.0d;
				waterGrid[x, rows - 1] = 0.0d;
			}
			for (int y = 0; y < rows; y++)
			{
				waterGrid[0, y] = 0.0d;
				waterGrid[cols-1, y] = 0.0d;
			}

			Parallel.ForEach(rangePartitioner, (chunkRange, loopState) =>
			{
				for (int i = chunkRange.Item1; i < chunkRange.Item2; i++)
				{
					var point = _listOfPixels[i];
					int px = point.X;
					int py = point.Y;

					if (waterGrid[px, py] != 0.0d)
						spillWaterFromPixel(waterGrid, elevationGrid, px, py, nullValue);
				}
			});

			return waterGrid;
		}

		private void spillWaterFromPixel(double[,] waterGrid, double[,] elevationGrid, int x, int y, double nullValue)
		{
			if (waterGrid[x, y] > 0.0d)
			{
				var surroundingPixels = getSurroundingPixels(waterGrid, elevationGrid, x, y, nullValue);
				if ((surroundingPixels != null) && (surroundingPixels.Count > 0))
					distributeToPixels(waterGrid, elevationGrid, surroundingPixels, x, y, nullValue);
			}
		}

		/// <summary>
		/// List is sorted by surface height starting with lowest
		/// </summary>
		/// <param name="waterGrid"></param>
		/// <param name="elevationGrid"></param>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="nullValue"></param>
		/// <returns></returns>
		private List<Tuple<int, double>> getSurroundingPixels(double[,] waterGrid, double[,] elevationGrid, int x, int y, double nullValue)
		{
			// Look at 8 surrounding pixels
			// Spill if all are lower in elevation or (lower + water depth)
			// These 8 surrounding pixels are addressable in two ways.  The first is in the up (-y), down(+y), left(-x), right(+x) fashion.
			// The second is based on the intuitive name given to the offset arrays of xOffset and yOffset, where the array values are applied in order.
			double startHeight = elevationGrid[x, y] + waterGrid[x, y];
			var listOfPixels = new List<Tuple<int, double>>(8);

			int idx;
			// look at upLeft, up, upRight, left, right, downLeft, down, downRight
			for (int i = 0; i < 8; i++)
			{
				int newX = x + _xOffset[i];
				int newY = y + _yOffset[i];

				double newPixelSurface = elevationGrid[newX, newY];
				// If any neighbour lies outside the data, this cell's water is removed from the
				// field and counts as drained. Returning null tells the caller not to distribute
				// anything.
				if (newPixelSurface == nullValue)
				{
					waterGrid[x, y] = 0.0d;
					return null;
				}
				double newHeight = newPixelSurface + waterGrid[newX, newY];
				if (startHeight > newHeight)
				{
					bool inserted = false;
					if (listOfPixels.Count > 0)
					{
						// This is an insertion sort on neighbour height. Neighbours of equal
						// height keep their offset order, because insertion happens only in front
						// of a strictly higher entry.
						for (idx = 0; idx < listOfPixels.Count; idx++)
						{
							if (newHeight < listOfPixels[idx].Item2)
							{
								listOfPixels.Insert(idx, Tuple.Create(i, newHeight));
								inserted = true;
								break;
							}
						}
					}
					if (!inserted)
						listOfPixels.Add(Tuple.Create(i, newHeight));
				}
			}
			return listOfPixels;
		}

		private void distributeToPixels(double[,] waterGrid, double[,] elevationGrid, List<Tuple<int, double>> surroundingPixels, int x, int y, double nullValue)
		{
			// We have a list of surrounding pixels sorted by surface height starting with the lowest.
			int pixelCount = surroundingPixels.Count;
			for (int i = 0; i < pixelCount; i++)
			{
				int surroundingPixel;

				// On the last neighbour there is no higher level to fill up to. Either the
				// remaining water is used up somewhere inside the group, or it rises above every
				// neighbour and is then shared evenly among the group and this cell.
				if (i == (pixelCount - 1))
				{
					// This is a special case.  The last pixel is higher than or equal to all above, so this pixel needs to catch all the rest of the water.
					if (((elevationGrid[x, y] - surroundingPixels[i].Item2) * (i + 1)) - waterGrid[x, y] >= 1E-8)
					{
						// The water level is going to stop in the middle of the remaining pixels.  We can take the easy way out and distribute the remaining
						// water evenly across all the remaining pixels.  That amount goes onto all pixels with a one step iteration.
						double waterToBeDistributed = waterGrid[x, y] / (i + 1);

						// Distribute to remaining pixels
						for (int j = 0; j < i + 1; j++)
						{
							surroundingPixel = surroundingPixels[j].Item1;
							waterGrid[x + _xOffset[surroundingPixel], y + _yOffset[surroundingPixel]] += waterToBeDistributed;
						}
						waterGrid[x, y] = 0.0d;
					}
					else
					{
						// The water level is going to be taller than all the remaining pixels.  We have to calculate where the interim level is.  No problem, it's easy.
						// Since we are at the end of the pixel list, there are i + 2 pixels for the water to flow into.  We have a sorted list, so we know that each pixel
						// after this one is equal to or higher than the previous pixel.  We can start calculating from the current pixel location to just under the surface
						// level of the pixel we are looking at.
						// The amount of water that will be evenly distributed above the current pixel and all other remaining pixels will be x.
						double depthOfWaterAboveHighestPixel = elevationGrid[x, y] - (elevationGrid[x + _xOffset[surroundingPixels[i].Item1], y + _yOffset[surroundingPixels[i].Item1]] +
							waterGrid[x + _xOffset[surroundingPixels[i].Item1], y + _yOffset[surroundingPixels[i].Item1]]);
						// Once every neighbour is filled up to this cell's level, the water left
						// over is spread over i + 2 cells: the i + 1 neighbours plus this cell.
						// For example, 0.5 of water with two neighbours and a 0.1 gap gives (0.5 -
						// 0.1 * 2) / 3 = 0.1, so each neighbour gets 0.1 + 0.1 and this cell keeps
						// 0.1.
						double remainingWater = ((waterGrid[x, y] - (depthOfWaterAboveHighestPixel * (i + 1)))) / (i + 2);
						waterGrid[x, y] = remainingWater;
						double waterToBeDistributed = depthOfWaterAboveHighestPixel + remainingWater;
						// Distribute to the rest.
						for (int j = 0; j < i + 1; j++)
						{
							surroundingPixel = surroundingPixels[j].Item1;
							waterGrid[x + _xOffset[surroundingPixel], y + _yOffset[surroundingPixel]] += waterToBeDistributed;
						}						
					}
				}
				else
				{
					// Neighbours whose heights differ by no more than 1E-8 are treated as level.
					// In that case nothing moves and the group simply widens on the next pass. The
					// same tolerance keeps floating-point noise from starting another round of
					// distribution.
					if (surroundingPixels[i + 1].Item2 - surroundingPixels[i].Item2 > 1E-8)
					{
						// the next height is greater than the current temp height, so we need to take all the water and distribute that depth to all the 
						// pixels that are below this value (and that is i + 1 pixels).
						double waterToBeDistributed = (surroundingPixels[i + 1].Item2 - surroundingPixels[i].Item2) * (i + 1);
						if (waterGrid[x, y] - waterToBeDistributed >= 1E-8)
						{
							// the water grid will be as high or higher than the level of the next surrounding pixel to our right.  Subtract that level, then start again.
							var equalDepthsForAllPixels = waterToBeDistributed / (i + 1);

							// Distribute to lower pixels
							for (int j = 0; j < i + 1; j++)
							{
								surroundingPixel = surroundingPixels[j].Item1;
								waterGrid[x + _xOffset[surroundingPixel], y + _yOffset[surroundingPixel]] += equalDepthsForAllPixels;
							}						
							waterGrid[x, y] -= waterToBeDistributed;
							// The recursion starts again from a freshly sorted neighbour list,
							// because the heights have just changed. Each call takes a positive
							// amount from this cell or empties it, and the 1E-8 tolerances keep
							// the remainder from shrinking without end.
							spillWaterFromPixel(waterGrid, elevationGrid, x, y, nullValue);
							return; // We know this pixel no longer has water in it, so there's nothing left to do.
						}
						else
						{
							// not enough water left at the current pixel to distribute the heights called for, spread what is left evenly to all the lower pixels and get out.
							// just divide by i + 1, since that means the number of pixels lower plus itself gets what water is left in this pixel.
							waterToBeDistributed = waterGrid[x, y] / (i + 1);

							// Distribute to lower pixels
							for (int j = 0; j < i + 1; j++)
							{
								surroundingPixel = surroundingPixels[j].Item1;
								waterGrid[x + _xOffset[surroundingPixel], y + _yOffset[surroundingPixel]] += waterToBeDistributed;
							}						
							waterGrid[x, y] = 0.0d; // didn't have enough to continue distributing, so distribute what is left.
							return;
						}
					}
				}
				if (waterGrid[x, y] == 0.0d) // Nothing left to distribute.
					break;
			}
		}

		/// <summary>
		/// The plot function is run on the main thread, so it shouldn't be done within a BackgroundWorker.
		/// The BackgroundWorker should only deal with the calculations and not with displaying information.
		/// </summary>
		/// <returns></returns>
		private PlotModel setupFlowPlotModel()
		{
			PlotModel plotModel = new PlotModel();

			var lineSeries = new LineSeries();

			var yAxis = new LinearAxis
			{
				Position = AxisPosition.Left,
				Title = "% of applied water remaining on field",
				MaximumPadding = 0.1,
				MinimumPadding = 0.1,
				MajorGridlineColor = OxyColor.FromArgb(40, 0, 0, 139),
				MajorGridlineStyle = LineStyle.Solid,
				MinorGridlineColor = OxyColor.FromArgb(20, 0, 0, 139),
				MinorGridlineStyle = LineStyle.Solid,
				Maximum = 100,
				Minimum = 0
			};
			plotModel.Axes.Add(yAxis);

			var xAxis = new LinearAxis
			{
				Position = AxisPosition.Bottom,
				Title = "Time (number of iterations)",
				MaximumPadding = 0.1,
				MinimumPadding = 0.1,
				MajorGridlineColor = OxyColor.FromArgb(40, 0, 0, 139),
				MajorGridlineStyle = LineStyle.Solid,
				MinorGridlineColor = OxyColor.FromArgb(20, 0, 0, 139),
				MinorGridlineStyle = LineStyle.Solid,
			};
			plotModel.Axes.Add(xAxis);

			plotModel.Series.Add(lineSeries);

			return plotModel;
		}

		/// <summary>
		/// Runs one evaporation and flow step on a BackgroundWorker, and then shows the result on
		/// the UI thread. Each completed step schedules the next one while the state is still Play,
		/// so there is never more than one worker running at a time.
		/// </summary>
		private void processNextIteration(RasterStore rasterStore)
		{
			var waterGrid = WaterGrid;
			var elevationGrid = ElevationGrid;
			var rasterStoreNullValue = rasterStore.NullValue;
			_iterationPending = true;

			if (_tempGrid == null)
				_tempGrid = GridHelpers.MultiplyGridByValue(elevationGrid, rasterStoreNullValue, 0);

			// Do the geometry on the background thread, and let the main thread update the display.
			var bw = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };

			bw.DoWork += (sender, doWorkArgs) =>
			{
				// First decrement all the water variables by a little to account for evaporation
				int cols = waterGrid.GetLength(0);
				int rows = waterGrid.GetLength(1);
				Parallel.For(0, cols, x =>
				{
					for (int y = 0; y < rows; y++)
					{
						var waterDepth = waterGrid[x, y];
						if (waterDepth != rasterStoreNullValue)
						{
							// Evaporation takes a fixed 0.00001 from every non-null cell on every
							// step and never lets a cell go below zero. Water therefore shrinks
							// even where it does not flow, and that loss counts toward the drained
							// amount.
							waterGrid[x, y] = waterDepth - 0.00001 < 0.0d ? 0.0d : waterDepth - 0.00001;
						}
					}
				});

				// Use the returned value to cover the null cases where values are invalid (off the map)
				doWorkArgs.Result = advanceOneStep(waterGrid, elevationGrid, rasterStoreNullValue);
			};
			bw.ProgressChanged += (sender, args) =>
			{
			};
			bw.RunWorkerCompleted += (sender, args) =>
			{
				// The water was reset (Stop, new depth or surface) while this step ran, so its result
				// is stale: drop it, and start over on the new water if the flow was started again.
				if (waterGrid != WaterGrid)
				{
					_iterationPending = false;
					if (SurfaceFlowPlayState == PlayStates.Start)
						surfaceFlowPlayStateChanged();
					return;
				}

				var theTimeDifference = DateTime.Now.Subtract(_lastIterationDisplay);

				WaterGrid = (double[,])args.Result;
				// The display copy is cloned so that replacing values for display does not change
				// WaterGrid, which the next step keeps working on.
				var tempGrid = GridHelpers.CloneGrid(WaterGrid);
				// Set null value areas to 0.0d (the worker thread results will still have -1 in null areas, but that's okay, we don't need to save that).
				var gridToUse = GridHelpers.ReplaceValueInPlace(tempGrid, 0.0d, rasterStoreNullValue);
				rasterStore.SetGrid(gridToUse);
				WaterRasterStore = rasterStore;
				DataStatistics stats = new DataStatistics(WaterGrid, rasterStore.NullValue);
				_stepCount++;
				double cellArea = rasterStore.CellArea;

				StepCount = _stepCount;
				WaterOnField = stats.Sum * cellArea;
				WaterDrained = (_originalWaterStats.Sum - stats.Sum) * cellArea;

				var lineSeries = (LineSeries)FlowPlotModel.Series[0];
				// The percentage remaining is the current sum over the starting sum. If no water
				// was applied, the starting sum is zero and this produces NaN or infinity.
				lineSeries.Points.Add(new DataPoint(_stepCount, (100.0d * stats.Sum / _originalWaterStats.Sum)));

				// Wait at least 1/20th of a second (50 milliseconds) between updates - that is 20 frames per second
				if (theTimeDifference.TotalMilliseconds <= 50.0d)
				{
					// Create a callback timer so we don't have to sleep on the main thread
					_timerWaitBeforeNextIteration = new Timer(nextIterationTimeCallBack, rasterStore, 50 - (int)theTimeDifference.TotalMilliseconds, Timeout.Infinite);
					return;
				}

				// Time is long enough.
				completeIteration(rasterStore);
			};

			bw.RunWorkerAsync();
		}

		private void completeIteration(RasterStore rasterStore)
		{
			_iterationPending = false;
			// The plot is redrawn only when the view count is a multiple of 5. The view count goes
			// up in waterRasterStoreChanged, so which steps get a redraw depends on that counter,
			// not on the step number.
			if ((_viewCount % 5) == 0)
			{
				FlowPlotModel.InvalidatePlot(true);
			}

			waterRasterStoreChanged();
			_lastIterationDisplay = DateTime.Now;
			// Give time to the rest of the work (like updating display)
			if (SurfaceFlowPlayState == PlayStates.Start)
				processNextIteration(rasterStore);
			else 
			if (SurfaceFlowPlayState == PlayStates.Stop)
				initializeWaterGrid();
		}

		private void nextIterationTimeCallBack(object o)
		{
			if (Dispatcher.CheckAccess())
			{
				// Dispose of the timer before continuing
				_timerWaitBeforeNextIteration.Dispose();

				// We are on the main thread - no need for invoke.
				completeIteration((RasterStore)o);
			}
			else
			{
				Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(() =>
				{
					// Dispose of the timer before continuing
					_timerWaitBeforeNextIteration.Dispose();

					completeIteration((RasterStore)o);
				}));
			}
		}

		private void surfaceFlowPlayStateChanged()
		{
			switch(SurfaceFlowPlayState)
			{
				case PlayStates.Stop:
					// Stopping resets the water to the starting depth and removes the water
					// texture from the 3D view.
					initializeWaterGrid();
					reset3dOverlay();
					break;
				case PlayStates.Start:
					// A step still pending from before a Pause or Stop carries the flow on when it
					// ends; starting another here would run a second worker on the same water.
					if (_iterationPending)
						break;
					if (WaterGrid == null)
						initializeWaterGrid();

					// The water display uses a clone of the elevation store, so it shares the
					// elevation grid's georeference and size. Its name makes it the mass-flow
					// layer that clearMassFlow deletes.
					var waterRasterStore = getRasterStoreFromSurface(SelectedLayer).Clone();
					waterRasterStore.RasterName = _massFlowLayerName;
					waterRasterStore.ColorTableList = ColorTablesLib.Create10mSigmoidalWaterDepthColorTableList();

					processNextIteration(waterRasterStore);

					break;
			}
		}

		private void initialDepthToApplyPropertyChanged()
		{
			// Changing the depth stops the flow and clears the display. When the state is already
			// Stop, setting it again raises no change, so the grid is rebuilt only when Start is
			// next pressed.
			SurfaceFlowPlayState = PlayStates.Stop;
			clearMassFlow(); // Get rid of the old mass flow output
		}

		private void selectedLayerChanged()
		{
			// Any running flow is stopped first, so a step in progress does not carry on with
			// grids from the previous surface.
			SurfaceFlowPlayState = PlayStates.Stop;

			var grid = getRasterStoreFromSurface(SelectedLayer);

			// Clear and add.
			mapper.DeleteAllLayers();
			_selectedLayerBitmap = mapper.AddRasterStore(grid); // What it looks like with no mass flow. Used to merge with mass flow bitmap.

			mapper.ZoomToFullExtent(false);

			initializeWaterGrid(); // For new layers, zero out the MassFlow grid

			// Reset the 3dMapper to the currently selected layer
			Load3dLayer(SelectedLayer);
		}

		/// <summary>
		/// Raster stores are cached for each layer so that the conversion is done only once.
		/// Callers that rename a cached store, such as onDropOverlay, change the shared instance.
		/// </summary>
		private RasterStoreFast getRasterStoreFromSurface(ElevationLayerVariables surface)
		{
			RasterStoreFast rasterStore;
			if (!_rasterStores.TryGetValue(surface, out rasterStore))
			{
				rasterStore =
					surface.GridLayer.ToRasterStore("Serialized Grid");
				_rasterStores[surface] = rasterStore;
			}

			return rasterStore;
		}

		private void showIn3dViewerChanged()
		{
		}

		private void show3dMapChanged()
		{
			if (Show3dMap)
				update3dOverlay();
		}

		/// <summary>
		/// Replaces the 3D surface with the given layer and drops all overlays. The scene origin is
		/// copied from the layer so that overlay extents given in world coordinates line up with
		/// it.
		/// </summary>
		public void Load3dLayer(ElevationLayerVariables elevationLayer)
		{
			_overlays.Clear();
			SerializableGridLayer sgl = elevationLayer.GridLayer;

			double minElevation = sgl.Stats.Minimum;
			double maxElevation = sgl.Stats.Maximum;
			double[,] grid = sgl.Grid;
			double nullValue = sgl.NullValue;

			int bmpWidth, bmpHeight;
			GridHelpers.GetSize(grid, out bmpWidth, out bmpHeight);
			double gridWidth = sgl.PixelSize * bmpWidth;
			double gridHeight = sgl.PixelSize * bmpHeight;

			// Future versions might not use a grid at all, but only a bitmap at the currently desired zoom level.
			// But for now, we have to set the resolution of the grid to something the hardware can handle.
			grid = GridHelpers.LimitGridSize(grid, MAX_CELLS_PER_GRID, nullValue, true);

			var bmpSource = elevationLayer.ElevationBitmap;
			// This assumes the SceneOrigin is 0, 0, adjusting the grid to -ScenOrigin moves the top-left corner into scene coordinates 0,0.

			_grid3d = new Grid3dMulti(grid, new Point(0, 0),
									  new Size(gridWidth, gridHeight), 
									  nullValue, elevationLayer.GridLayer.Stats.Minimum,
									  bmpSource) {
				SceneOrigin = sgl.Origin,
				GridDataSource = elevationLayer
			};

			ctrl3d.SceneOrigin = sgl.Origin;
			ctrl3d.AddGrids(new List<Grid3dMulti>(){ _grid3d });
			ctrl3d.ZScale = _grid3d.SuggestZScale();

		}

		private void update3dOverlay()
		{
			if (_grid3d == null)
				return;

			// Rate-limit the frame rate to prevent excessive repainting
			var now = DateTime.Now;
			// The texture is re-uploaded at most once every WATER_TEXTURE_UPDATE_PERIOD ms. Calls
			// in between are dropped, so the 3D view can be up to half a second behind the 2D map.
			if (now.Subtract(_lastAppliedWaterTextureTime).TotalMilliseconds > WATER_TEXTURE_UPDATE_PERIOD)
			{
				if ((WaterRasterBitmap == null) || (SurfaceFlowPlayState == PlayStates.Stop))
					_grid3d.SetSecondaryTexture(0, (BitmapSource)null, 0, 0, 0, 0, -1);
				else
				{
					// The bitmap is frozen before it is handed to the 3D grid, which lets it be
					// shared outside the thread that created it.
					WaterRasterBitmap.Freeze();
					_grid3d.SetSecondaryTexture(0, WaterRasterBitmap, 1, 1, 0, 0, -1);
				}

				_lastAppliedWaterTextureTime = now;
			}
		}

		private void reset3dOverlay()
		{
			if (_grid3d == null)
				return;

			if (SelectedLayer != null)
			{
				_grid3d.SetSecondaryTexture(0, (BitmapSource)null, 0, 0, 0, 0, -1);
			}
		}

		#region Layer Manager drop target

		private bool canBeDropped(IDataObject data)
		{
			var layers = data.GetAll<LayerVariables>();
			if ((!layers.Any()))
				return false;

			// Make sure we have some Layers.
			// And that at least one of those Layers can be converted to the necessary interfaces.
			return layers.Any(
					L =>
						(L as ElevationLayerVariables) != null ||
						(L as IDrawing) != null);
		}
		
		private void onDragOver(object sender, DragEventArgs args)
		{
			// Only drags that contain at least one elevation layer or drawable layer show the copy
			// cursor.
			bool canBeDropped = this.canBeDropped(args.Data);

			args.Effects = canBeDropped ? DragDropEffects.Copy : DragDropEffects.None;
			args.Handled = !canBeDropped;
		}

		private void onDragEnter(object sender, DragEventArgs args)
		{
			bool canBeDropped = this.canBeDropped(args.Data);

			args.Effects = canBeDropped ? DragDropEffects.Copy : DragDropEffects.None;
			args.Handled = !canBeDropped;
		}

		private void onDragLeave(object sender, DragEventArgs args)
		{
			args.Effects = DragDropEffects.None;
			args.Handled = true;
		}

		private void onDrop(object sender, DragEventArgs args)
		{
			var layers = args.Data.GetAll<LayerVariables>().ToList();
			// The list is reversed so that the layers are applied in the opposite order to how
			// they were dragged.
			layers.Reverse();

			foreach (var layer in layers)
			{
				onDropOverlay(layer);
			}
		}

		private void onDropOverlay(LayerVariables sourceLayer)
		{
			var textureElevationLayer = sourceLayer as ElevationLayerVariables;
			if (textureElevationLayer != null)
			{
				var extent = textureElevationLayer.GridLayer.Envelope.ToExtent3d();
				var texture = textureElevationLayer.ElevationBitmap;

				TextureInfo textureInfo = null;
				// Dropping a layer that is already an overlay only refreshes its bitmap, extent
				// and opacity. The PropertyChanged handler stays attached once, so opacity changes
				// are not handled twice.
				foreach (var ti in _overlays)
				{
					if (ti.Source == textureElevationLayer)
					{
						ti.Bitmap = texture;
						ti.Extent = extent;
						// Layer opacity is stored as a percentage, so it is divided by 100 to get
						// the 0 to 1 range used for drawing.
						ti.Opacity = textureElevationLayer.Opacity / 100;
						textureInfo = ti;
						break;
					}
				}

				if (textureInfo == null)
				{
					textureInfo = new TextureInfo
					{
						Bitmap = texture,
						Extent = extent,
						Source = textureElevationLayer,
						Opacity = textureElevationLayer.Opacity / 100
					};
					textureElevationLayer.PropertyChanged += onTextureLayerPropertyChanged;
					_overlays.Add(textureInfo);
				}

				var rasterStore = getRasterStoreFromSurface(textureElevationLayer);
				rasterStore.RasterName = textureElevationLayer.Id.ToString();
					
				mapper.AddRasterStore(rasterStore);

				this.applyOverlays(_overlays);

				// If the overlay did not cover enough of the grid to be drawn, it is removed from
				// the list again.
				if (textureInfo.IsApplied)
				{
					buttonClearOverlays.Visibility = Visibility.Visible;
					checkboxOpaqueOverlays.Visibility = Visibility.Visible;
				}
				else
				{
					_overlays.Remove(textureInfo);
				}

				return;
			}

			var ctrIa = sourceLayer as IDrawing;
			if (ctrIa != null)
			{
				var drawing = ctrIa.GetDrawing();
				if (drawing != null)
				{
					var bounds = drawing.Bounds;
					if ((!bounds.IsEmpty))
					{
						var extent = bounds.ToExtent3d();

						TextureInfo textureInfo = null;
						foreach (var ti in _overlays)
						{
							if (ti.Source == sourceLayer)
							{
								ti.Drawing = drawing;
								ti.Extent = extent;
								ti.Opacity = ctrIa.Opacity / 100;
								textureInfo = ti;
								break;
							}
						}

						if (textureInfo == null)
						{
							textureInfo = new TextureInfo
							{
								Drawing = drawing,
								Extent = extent,
								Source = sourceLayer,
								Opacity = ctrIa.Opacity / 100
							};
							sourceLayer.PropertyChanged += onTextureLayerPropertyChanged;
							_overlays.Add(textureInfo);
						}

						var editor = sourceLayer.Editor as OverlayEditor;
						if (editor != null)
							editor.UpdateToOtherMapper(mapper);

						this.applyOverlays(_overlays, true);

						if (textureInfo.IsApplied)
						{
							buttonClearOverlays.Visibility = Visibility.Visible;
							checkboxOpaqueOverlays.Visibility = Visibility.Visible;
						}
						else
						{
							_overlays.Remove(textureInfo);
						}


						return;
					}
				}
			}
		}

		private bool applyOverlays(List<TextureInfo> overlays, bool vectorOnly = false)
		{
			bool res = false;

			var layer = SelectedLayer;
			if (layer != null)
				res = UpdateTexture(layer, overlays, vectorOnly) || res;

			return res;
		}

		public bool UpdateTexture(ElevationLayerVariables layer, List<TextureInfo> overlays, bool vectorOnly = false)
		{
			var grid3d = _grid3d;
			if (grid3d == null)
				return false;

			bool res = false;
			if (!vectorOnly)
			{
				BitmapSource textureSource;
				if (overlays == null || !overlays.Any())
				{
					textureSource = layer.ElevationBitmap;
					grid3d.ClearDrawingTextures();
				}
				else
				{
					// Assumes the map has at least one raster layer, because First() throws on an
					// empty list.
					mapper.ListOfRasterLayers.First().Opacity = OpaqueOverlays ? TEXTURE_COVERING_THRESHOLD : 1d;
					// When overlays are not opaque, the surface's own bitmap is drawn first as a
					// base, so partly transparent overlays blend over the terrain.
					if (!OpaqueOverlays)
					{
						var newOverlays = new List<TextureInfo>();
						var extent = layer.GridLayer.Envelope.ToExtent3d();
						var textureInfo = new TextureInfo
						{
							Bitmap = layer.ElevationBitmap,
							Extent = extent
						};

						newOverlays.Add(textureInfo);
						newOverlays.AddRange(overlays);
						overlays = newOverlays;
					}

					textureSource = createCombinedTexture(layer.GridLayer, overlays, TEXTURE_COVERING_THRESHOLD);
					if (textureSource == null)
						textureSource = layer.ElevationBitmap;
					else
						res = true;
				}
				grid3d.Texture = textureSource;
			}

			// Vector overlays are always rebuilt from the whole list, so a layer dropped again
			// replaces its earlier drawing instead of being added a second time.
			grid3d.ClearDrawingTextures();
			foreach (var textureInfo in overlays)
			{
				if (textureInfo.Drawing == null)
					continue;

				grid3d.AddDrawingTexture(textureInfo.Drawing,
					new Rect(textureInfo.Extent.MinX, textureInfo.Extent.MinY, textureInfo.Extent.SizeX,
						textureInfo.Extent.SizeY), textureInfo.Opacity);
				textureInfo.IsApplied = true;
				res = true;
			}

			return res;
		}

		private void opaqueOverlaysPropertyChanged(bool opaqueOverlays)
		{
			if (SelectedLayer != null)
				UpdateTexture(SelectedLayer, _overlays, false);
		}

		private void onTextureLayerPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			var layer = sender as LayerVariables;
			if (layer == null)
				return;

			if (args.PropertyName == "Opacity")
			{
				var textureInfo = _overlays.Where(t => t.Source == layer).FirstOrDefault();
				if (textureInfo == null)
					return;

				textureInfo.Opacity = layer.Opacity / 100;
				if (sender is ElevationLayerVariables)
				{
					applyOverlays(_overlays);
				}
				else if (textureInfo.Drawing != null)
				{
					applyOverlays(_overlays, true);
				}
			}
		}
		#endregion

		/// <summary>
		/// An overlay is used if it overlaps the grid extent by at least half. Otherwise it is used
		/// only if its pixels cover more than the threshold share of the non-null grid cells.
		/// </summary>
		private BitmapSource createCombinedTexture(SerializableGridLayer gridLayer, IEnumerable<TextureInfo> overlays, double coveringThreshold)
		{
			var gridExtent = gridLayer.Envelope.ToExtent3d();
			Parallel.ForEach(overlays, (textureInfo) =>
			{
				var textureSource = textureInfo.Bitmap;
				var textureExtent = textureInfo.Extent;
				bool coversGrid = false;

				if (Utility3D.CalcExtentOverlap(gridExtent, textureExtent) >= 0.5)
				{
					coversGrid = true;
				}
				else
				{
					if (textureSource != null)
					{
						double coveredFraction;
						Utility3D.CheckOverlap(gridLayer.Grid, gridExtent, textureSource, textureExtent, gridLayer.NullValue, true, out coveredFraction);
						coversGrid = (coveredFraction > coveringThreshold);
					}
				}
				textureInfo.CoversGrid = coversGrid;
			});
			var filteredList = new List<TextureInfo>();
			foreach (var overlay in overlays)
			{
				if (overlay.CoversGrid && (overlay.Bitmap != null))
					filteredList.Add(overlay);
			}

			if (filteredList.Count == 0)
				return null;

			int bmpWidth, bmpHeight;
			GridHelpers.GetSize(gridLayer.Grid, out bmpWidth, out bmpHeight);

			return OverlayBitmaps(bmpWidth, bmpHeight, gridExtent, filteredList);
		}

		/// <summary>
		/// Maps each overlay's world extent to pixel positions in the target bitmap. Y is flipped
		/// because world Y increases upward while pixel rows go downward. For example, on a
		/// 100-pixel-wide bitmap spanning X 0 to 200, an overlay starting at X 50 begins at pixel
		/// 25.
		/// </summary>
		public static BitmapSource OverlayBitmaps(int bmpWidth, int bmpHeight, Extent3d extent, IEnumerable<TextureInfo> overlays)
		{
			double pixelSizeX = (extent.MaxX - extent.MinX) / bmpWidth;
			double pixelSizeY = (extent.MaxY - extent.MinY) / bmpHeight;

			var drawingVisual = new DrawingVisual();
			var drawingContext = drawingVisual.RenderOpen();
			foreach (var textureInfo in overlays)
			{
				var textureSource = textureInfo.Bitmap;
				var opacity = textureInfo.Opacity;

				var texExtent = textureInfo.Extent;
				double texMinX = (((texExtent.MinX - extent.MinX) / pixelSizeX));
				double texW = ((texExtent.MaxX - texExtent.MinX) / pixelSizeX);
				double texMinY = (((extent.MaxY - texExtent.MaxY) / pixelSizeY));
				double texH = ((texExtent.MaxY - texExtent.MinY) / pixelSizeY);
				var texRect = new Rect(texMinX, texMinY, texW, texH);

				if (opacity < 1)
				{
					drawingContext.PushOpacity(opacity);
					drawingContext.DrawImage(textureSource, texRect);
					drawingContext.Pop();
				}
				else
				{
					drawingContext.DrawImage(textureSource, texRect);
				}
				textureInfo.IsApplied = true;
			}
			drawingContext.Close();
			var targetBitmap = new RenderTargetBitmap(bmpWidth, bmpHeight, 96, 96, PixelFormats.Pbgra32);
			targetBitmap.Render(drawingVisual);
			return targetBitmap;
		}

		private void onClearOverlays(object sender, RoutedEventArgs args)
		{
			buttonClearOverlays.Visibility = Visibility.Hidden;
			checkboxOpaqueOverlays.Visibility = Visibility.Hidden;
			if (SelectedLayer != null)
				SelectedLayer.PropertyChanged -= onTextureLayerPropertyChanged;
			// The overlays are cleared before the layer is rebuilt, so Load3dLayer starts with no
			// textures from the previous overlays.
			_overlays.Clear();
			selectedLayerChanged();
		}
	}
}
