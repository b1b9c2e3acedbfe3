using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows;
using CommonWindows.HelperCode;
using KmzLib;
using Mapper.HelperCode;
using Mapper.Layers;
using MapLib;
using NGettext.Wpf;
using Shapes;
using Shapes2DHelper;

namespace Mapper
{
	public partial class MapControl : NotifyableUserControl
	{
		#region events

		public event OnMouseMoveHandler OnMouseMoveEvent;
		public event OnMouseDownHandler OnMouseDownEvent;
		public event OnMouseUpHandler OnMouseUpEvent;

		public delegate void OnMouseMoveHandler(object sender, OnMouseMoveEventArgs e);
		public delegate void OnMouseDownHandler(object sender, OnMouseUpOrDownEventArgs e);
		public delegate void OnMouseUpHandler(object sender, OnMouseUpOrDownEventArgs e);

		public class OnMouseUpOrDownEventArgs : EventArgs
		{
			public Point location_Real;

			public Point location_Pixel;

			/// <summary>
			/// Without these arguments the event would fire more than once per mouse down, because
			/// the TypeOfCursorOverride value gets set during the press.
			/// </summary>
			public MouseButtonEventArgs MouseEventArgs; // if this is not passed the event will be called more than once on a mouse down as the TypeOfCursorOverride value will be set
		}

		public class OnMouseMoveEventArgs : EventArgs
		{
			public Point location_Real;

			public Point location_Pixel;

			public MouseEventArgs MouseEventArgs;
		}


		public event OnMouseWheelHandler OnMouseWheelEvent;

		public delegate void OnMouseWheelHandler(object sender, OnMouseWheelEventArgs e);

		public class OnMouseWheelEventArgs : EventArgs
		{
			public Point location_Real;

			public Point location_Pixel;

			public int Delta;

			public bool Flag;
		}

		
		public event OnMouseLeaveHandler OnMouseLeaveEvent;

		public delegate void OnMouseLeaveHandler(object sender, MouseEventArgs e);

		public event OnInspectHandler OnInspectEvent;

		public delegate void OnInspectHandler(object sender, OnInspectEventArgs e);

		public class OnInspectEventArgs : EventArgs
		{
			public Point location_Real;

			public Point location_Pixel;

			public Rect Rectangle_Real;

			public double Heading;

			public string InspectionType = "InspectPoint";

			public ShapePolyLine Polygon = new ShapePolyLine();

			public MouseEventArgs MouseArgs;

			public bool ClearPreviousSelections = true;

			public bool InspectInside = true;

			public bool SelectToHere = false;
		}


		public event OnPointPickedHandler OnPointPickedEvent;

		public event OnPointPickedHandler MagicWandInitialPointSelectedEvent;

		public event OnRectangleAreaSelectedHandler RectangleAreaSelectedEvent;

		public event OnPolygonAreaSelectedHandler PolygonAreaSelectedEvent;

		public event OnDrawPathChangedHandler DrawPathChangedEvent;

		public event OnPointPickedHandler OnEyeDropperEvent;

		public event OnPointPickedHandler OnPaintBrushEvent;

		public event OnPointPickedHandler OnPaintBucketEvent;

		public delegate void OnPointPickedHandler(object sender, OnPointPickedEventArgs e);

		public class OnPointPickedEventArgs : EventArgs
		{
			public Point location_Real;

			public MouseButton PressedButton;

			public ModifierKeys ModifierKeysKeyDown;
		}


		public event OnFirstResizeHandler OnFirstResizeEvent;

		public delegate void OnFirstResizeHandler(object sender, EventArgs e);

		public event OnSelectedAreaChangedHandler OnSelectedAreaChangedEvent;

		public delegate void OnSelectedAreaChangedHandler(object sender, double area);

		public event OnViewChangedChangedHandler OnViewChangedChangedEvent;

		public delegate void OnViewChangedChangedHandler(object sender, Rect viewCoords);

		public delegate void OnRectangleAreaSelectedHandler(object sender, OnRectangleAreaSelectedEventArgs e);

		public delegate void OnPolygonAreaSelectedHandler(object sender, OnPolygonAreaSelectedEventArgs e);

		public delegate void OnDrawPathChangedHandler(object sender, OnDrawPathChangedEventArgs e);


		public class OnRectangleAreaSelectedEventArgs : EventArgs
		{
			public Rect Rectangle = Rect.Empty;
			public MouseButton PressedButton;
			public ModifierKeys ModifierKeysKeyDown;
		}

		public class OnPolygonAreaSelectedEventArgs : EventArgs
		{
			public List<Point> Boundary = new List<Point>();
			public MouseButton PressedButton;
			public ModifierKeys ModifierKeysKeyDown;
		}

		public class OnDrawPathChangedEventArgs : EventArgs
		{
			public List<List<Point>> Path = new List<List<Point>>();
			public MouseButton PressedButton;
			public ModifierKeys ModifierKeysKeyDown;
		}

		public event EventHandler SelectionChangedEvent;

		public event EventHandler SelectionClearedEvent;

		public delegate void MeasurementChangedEventHandler(object sender, MeasurementLayer layer);

		public event MeasurementChangedEventHandler MeasurementChangedEvent;

		public event EventHandler ABLinesChangedEvent;

		public event EventHandler DraggablePointsChangedEvent;

		public event PointDraggedEventHandler DraggablePointMouseDownEvent;

		public event PointDraggedEventHandler DraggablePointMouseUpEvent;

		public event PointDraggedEventHandler DraggablePointDraggedEvent;

		public event PointDraggedEventHandler DraggablePointDoubleClickEvent;

		public delegate void PointDraggedEventHandler(object sender, KeyValuePair<string, Point> point);

		public event ShapeMouseDownEventHandler ShapeMouseDown;
		public event ShapeMouseUpEventHandler ShapeMouseUp;
		public delegate void ShapeMouseDownEventHandler(object sender, OnShapeMouseButtonEventArgs e);
		public delegate void ShapeMouseUpEventHandler(object sender, ShapeMouseEventArgs e);

		public event NotifyCollectionChangedEventHandler OnLayerCollectionChangedEvent;

		#endregion events

		#region private variables

		private bool _firstResize = true;

		/// <summary>
		/// Contains the values needed while panning: the pinned point and the map window at the start of the pan.
		/// </summary>
		private readonly PanValues _panValues = new PanValues();

		/// <summary>
		/// Contains the geographic coordinates in the window for the whole viewing area. 
		/// The Height and Width of the control is [0,0], where the coordinates of this rectangle are NOT [0,0].
		/// </summary>
		private Rect _viewCoordinatesReal = Rect.Empty;

		private Point _zoomBoxPinPoint = new Point(-1, -1);

		private Point _inspectBoxPinPoint = new Point(-1, -1);

		private Point _areaCircleCenter = new Point(-1, -1);

		private Point _inspectHeadingPinPoint = new Point(-1, -1);

		private static readonly PropertyInfo DPIPROPERTY = typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static);

		private bool _showCrosshairs;
		private bool _parentIsLoaded;

		private CoordConverter _coordinateConverter;

		private MappingCursorType? _typeOfCursorOverridePriorToMiddleMouseDown;

		private List<Point> _areaCircleBoundary;

		private List<Point> _areaBoundary;

		private bool _areaSelectionJustMadeSoDontStartAnotherOnDoubleClick;

		private List<Point> _areaFreehandBoundary;

		private List<Point> _rulerAreaBoundary;

		private bool _rulerAreaJustMadeSoDontStartAnotherOnDoubleClick;

		private WindowLayers _windowLayers = new WindowLayers();

		#endregion

		public MapControl()
		{
			InitializeComponent();

			MouseDoubleClick += mapControl_MouseDoubleClick;
			PreviewMouseDown += mapControl_PreviewMouseDown;
			MouseDown += mapControl_MouseDown;
			MouseUp += mapControl_MouseUp;
			MouseEnter += mapControl_MouseEnter;
			MouseLeave += mapControl_MouseLeave;
			MouseMove += mapControl_MouseMove;
			MouseWheel += mapControl_MouseWheel;
			SizeChanged += mapControl_SizeChanged;
			IsVisibleChanged += mapControl_IsVisibleChanged;
			Loaded += mapControl_Loaded;

			ListOfRasterLayers.CollectionChanged += listOfRasterLayers_CollectionChanged;
			ListOfDrawingLayers.CollectionChanged += listOfDrawingLayers_CollectionChanged;
			ListOfInteractiveVectorLayers.CollectionChanged += listOfInteractiveVectorLayers_CollectionChanged;
			ListOfVectorLayers.CollectionChanged += listOfVectorLayers_CollectionChanged;

			KeyDown += mapControl_KeyDown;
			KeyUp += mapControl_KeyUp;
		}

		private void mapControl_KeyUp(object sender, KeyEventArgs e)
		{
			// releasing the modifier key returns the selection tool to its plain form
			switch (ActualCursorType)
			{
				case MappingCursorType.InspectBoxPlus:
				case MappingCursorType.InspectBoxMinus:
					TypeOfCursor = MappingCursorType.InspectBox;
					break;
				case MappingCursorType.InspectCirclePlus:
				case MappingCursorType.InspectCircleMinus:
					TypeOfCursor = MappingCursorType.InspectCircle;
					break;
				case MappingCursorType.InspectAreaPlus:
				case MappingCursorType.InspectAreaMinus:
					TypeOfCursor = MappingCursorType.InspectArea;
					break;
				case MappingCursorType.InspectAreaFreehandPlus:
				case MappingCursorType.InspectAreaFreehandMinus:
					TypeOfCursor = MappingCursorType.InspectAreaFreehand;
					break;
				case MappingCursorType.InspectAreaMagicWandPlus:
				case MappingCursorType.InspectAreaMagicWandMinus:
					TypeOfCursor = MappingCursorType.InspectAreaMagicWand;
					break;
			}
		}

		private void mapControl_KeyDown(object sender, KeyEventArgs e)
		{
			// shift adds to a selection, control subtracts from it
			switch (ActualCursorType)
			{
				case MappingCursorType.InspectBox:
				case MappingCursorType.InspectBoxPlus:
				case MappingCursorType.InspectBoxMinus:
					if (Keyboard.Modifiers == ModifierKeys.Shift)
						TypeOfCursor = MappingCursorType.InspectBoxPlus;
					else if (Keyboard.Modifiers == ModifierKeys.Control)
						TypeOfCursor = MappingCursorType.InspectBoxMinus;
					break;
				case MappingCursorType.InspectCircle:
				case MappingCursorType.InspectCirclePlus:
				case MappingCursorType.InspectCircleMinus:
					if (Keyboard.Modifiers == ModifierKeys.Shift)
						TypeOfCursor = MappingCursorType.InspectCirclePlus;
					else if (Keyboard.Modifiers == ModifierKeys.Control)
						TypeOfCursor = MappingCursorType.InspectCircleMinus;
					break;
				case MappingCursorType.InspectArea:
				case MappingCursorType.InspectAreaPlus:
				case MappingCursorType.InspectAreaMinus:
					if (Keyboard.Modifiers == ModifierKeys.Shift)
						TypeOfCursor = MappingCursorType.InspectAreaPlus;
					else if (Keyboard.Modifiers == ModifierKeys.Control)
						TypeOfCursor = MappingCursorType.InspectAreaMinus;
					break;
				case MappingCursorType.InspectAreaFreehand:
				case MappingCursorType.InspectAreaFreehandPlus:
				case MappingCursorType.InspectAreaFreehandMinus:
					if (Keyboard.Modifiers == ModifierKeys.Shift)
						TypeOfCursor = MappingCursorType.InspectAreaFreehandPlus;
					else if (Keyboard.Modifiers == ModifierKeys.Control)
						TypeOfCursor = MappingCursorType.InspectAreaFreehandMinus;
					break;
				case MappingCursorType.InspectAreaMagicWand:
				case MappingCursorType.InspectAreaMagicWandPlus:
				case MappingCursorType.InspectAreaMagicWandMinus:
					if (Keyboard.Modifiers == ModifierKeys.Shift)
						TypeOfCursor = MappingCursorType.InspectAreaMagicWandPlus;
					else if (Keyboard.Modifiers == ModifierKeys.Control)
						TypeOfCursor = MappingCursorType.InspectAreaMagicWandMinus;
					break;
				case MappingCursorType.DrainCross:
					// Shift switches this tool to CrossA. Releasing the key does not switch it
					// back.
					if (Keyboard.Modifiers == ModifierKeys.Shift)
						TypeOfCursor = MappingCursorType.CrossA;
					break;
			}

			// arrow keys pan the map, plus and minus zoom around the center
			var panDistance = 0.04 * Math.Min(ViewCoordinatesReal.Width, ViewCoordinatesReal.Height);
			switch (e.Key)
			{
				case Key.Right:
					ViewCoordinatesReal = new Rect(ViewCoordinatesReal.X + panDistance, ViewCoordinatesReal.Y, ViewCoordinatesReal.Width, ViewCoordinatesReal.Height);
					e.Handled = true;
					break;
				case Key.Left:
					ViewCoordinatesReal = new Rect(ViewCoordinatesReal.X - panDistance, ViewCoordinatesReal.Y, ViewCoordinatesReal.Width, ViewCoordinatesReal.Height);
					e.Handled = true;
					break;
				case Key.Up:
					ViewCoordinatesReal = new Rect(ViewCoordinatesReal.X, ViewCoordinatesReal.Y + panDistance, ViewCoordinatesReal.Width, ViewCoordinatesReal.Height);
					e.Handled = true;
					break;
				case Key.Down:
					ViewCoordinatesReal = new Rect(ViewCoordinatesReal.X, ViewCoordinatesReal.Y - panDistance, ViewCoordinatesReal.Width, ViewCoordinatesReal.Height);
					e.Handled = true;
					break;
				case Key.OemPlus:
					ZoomMapWindowIn(ViewCoordinatesReal.GetCenter(), true);
					e.Handled = true;
					break;
				case Key.OemMinus:
					ZoomMapWindowIn(ViewCoordinatesReal.GetCenter(), false);
					e.Handled = true;
					break;
			}
		}

		private void mapControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// After the control becomes visible again, layout is updated before the redraw so the
			// layers use the current size.
			if (Visibility == Visibility.Visible && _parentIsLoaded)
			{
				UpdateLayout();
				redrawAllLayers(true);
			}
		}

		private void listOfDrawingLayers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			OnLayerCollectionChangedEvent?.Invoke(sender, e);
		}

		private void listOfInteractiveVectorLayers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			OnLayerCollectionChangedEvent?.Invoke(sender, e);
		}

		private void listOfVectorLayers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			OnLayerCollectionChangedEvent?.Invoke(sender, e);
		}

		private void listOfRasterLayers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			OnLayerCollectionChangedEvent?.Invoke(sender, e);
		}

		private void mapControl_Loaded(object sender, RoutedEventArgs e)
		{
			_parentIsLoaded = true;
			var parentWindow = this.TryFindParent<Window>();
			// Removing the handler before adding it makes sure repeated Loaded events attach it
			// only once.
			parentWindow.Closing -= parentWindow_Closing;
			parentWindow.Closing += parentWindow_Closing;
		}

		private void parentWindow_Closing(object sender, CancelEventArgs e)
		{
			_parentIsLoaded = false;
		}

		private void refreshView()
		{
		}

		#region public variables

		/// <summary>
		/// If UTMZone is set to -1 when converting from UTM the calculations will attempt to use an appropriate zone
		/// If UTMZone is set to a particular zone all points are calculated storing the old zone the point was set in 
		/// </summary>
		public int UTMZone { get; set; } = -1;

		public string UTMNS { get; set; } = "N";

		private SolidColorBrush _mapBorderBrush = new SolidColorBrush(Colors.White);

		public bool HideCrosshairsOnMouseLeave { get; set; } = true;

		public bool IndicateVectorLayerMouseover { get; set; } = true;

		/// <summary>
		/// If there is a raster layer that the user would like to snap the mouse to enter the name here.
		/// Note, the snap to raster menu must return the name for this to work.
		/// </summary>
		public string RasterToSnapTo { get; set; } = string.Empty;

		#endregion public variables

		// map control stuff

		#region private declarations

		/// <summary>
		/// Related to the dependency properties
		/// </summary>
		// ReSharper disable once InconsistentNaming
		public static readonly DependencyProperty MapRotationProperty = DependencyProperty.Register(
			"MapRotation", typeof(double), typeof(MapControl),
			new FrameworkPropertyMetadata(0.0, OnMapRotationChanged));

		private ObservableCollection<LayerRaster> _listOfRasterLayers = new ObservableCollection<LayerRaster>();

		private ObservableCollection<LayerImageVector> _listOfDrawingLayers = new ObservableCollection<LayerImageVector>();

		private ObservableCollection<InteractiveVectorLayer> _listOfInteractiveVectorLayers = new ObservableCollection<InteractiveVectorLayer>();

		private ObservableCollection<VectorLayer> _listOfVectorLayers = new ObservableCollection<VectorLayer>();
		
		#endregion private declarations

		// map control stuff

		#region public declarations
		
		/// <summary>
		///     This is for impacting the top of the image. The picture for the north arrow rotates accordingly.
		/// </summary>
		public double MapRotation
		{
			get { return (double)GetValue(MapRotationProperty); }
			set { SetValue(MapRotationProperty, value); }
		}

		public static void OnMapRotationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// The north arrow is hidden at 0 and 360 degrees, where north is already at the top.
			if (Convert.ToDouble(e.NewValue) == 0 || Convert.ToDouble(e.NewValue) == 360)
			{
				((MapControl)d).pathNorthArrow.Visibility = Visibility.Hidden;
			}
			else
			{
				((MapControl)d).pathNorthArrow.Visibility = Visibility.Visible;
			}
		}

		public ObservableCollection<LayerRaster> ListOfRasterLayers
		{
			get { return _listOfRasterLayers; }
			set
			{
				if (_listOfRasterLayers != value)
				{
					_listOfRasterLayers = value;
				}
			}
		}

		public ObservableCollection<LayerImageVector> ListOfDrawingLayers
		{
			get { return _listOfDrawingLayers; }
			set
			{
				if (_listOfDrawingLayers != value)
				{
					_listOfDrawingLayers = value;
				}
			}
		}
		public ObservableCollection<InteractiveVectorLayer> ListOfInteractiveVectorLayers
		{
			get { return _listOfInteractiveVectorLayers; }
			set
			{
				if (_listOfInteractiveVectorLayers != value)
				{
					_listOfInteractiveVectorLayers = value;
				}
			}
		}
		public ObservableCollection<VectorLayer> ListOfVectorLayers
		{
			get { return _listOfVectorLayers; }
			set
			{
				if (_listOfVectorLayers != value)
				{
					_listOfVectorLayers = value;
				}
			}
		}


		/// <summary>
		/// Layer names must be unique. A duplicate name is not added and an empty string is
		/// returned.
		/// </summary>
		private string setNewInteractiveVectorLayer(string sLayerNameKey)
		{
			// this method WILL NOT overwrite an existing layer
			foreach (var iVectorLayer in ListOfInteractiveVectorLayers.Where(
				i => i.LayerName == sLayerNameKey))
			{
				// ... already exists!
				return string.Empty;
			}

			// does not already exist...add as new
			var newIVectorLayer = new InteractiveVectorLayer(sLayerNameKey, this);
			newIVectorLayer.ShapeMouseDown += VectorLayerOnShapeMouseDown;
			newIVectorLayer.ShapeMouseUp += VectorLayerOnShapeMouseUp;
			ListOfInteractiveVectorLayers.Add(newIVectorLayer);
			onPropertyChanged("ListOfInteractiveVectorLayers");
			UpdateLayout();
			return sLayerNameKey;
		}

		private string setNewVectorLayer(string sLayerNameKey)
		{
			// this method WILL NOT overwrite an existing layer
			foreach (var vectorLayer in ListOfVectorLayers.Where(
				i => i.LayerName == sLayerNameKey))
			{
				// ... already exists!
				return string.Empty;
			}

			// does not already exist...add as new
			var newIVectorLayer = new VectorLayer(sLayerNameKey);
			ListOfVectorLayers.Add(newIVectorLayer);
			onPropertyChanged("ListOfVectorLayers");
			UpdateLayout();
			return sLayerNameKey;
		}

		private void VectorLayerOnShapeMouseDown(object sender, OnShapeMouseButtonEventArgs e)
		{
			// raise a mouse down event if we have an override
			mapControl_PreviewMouseDown(sender, e.MouseButtonEventArgs);
			// When an override is active, a press on a shape goes to the map's own mouse down
			// handler, which runs the override tool, and the shape event is not raised.
			if (TypeOfCursorOverride != null)
			{
				e.MouseButtonEventArgs.Handled = false;
				mapControl_MouseDown(sender, e.MouseButtonEventArgs);
				return;
			}

			if (ShapeMouseDown != null)
			{
				ShapeMouseDown(this, e);
			}
		}

		private void VectorLayerOnShapeMouseUp(object sender, ShapeMouseEventArgs e)
		{
			if (ShapeMouseUp != null)
			{
				ShapeMouseUp(this, e);
			}
		}

		/// <summary>
		/// Creates a new drawing layer given a layer name.
		/// Once a new drawing layer is added you can only overwrite it. You cannot delete it.
		/// </summary>
		/// <param name="sLayerNameKey">"Name to give the new Drawing Layer"</param>
		/// <returns>DrawingLayerName</returns>
		private string setNewDrawingLayer(string sLayerNameKey)
		{
			// this method WILL NOT overwrite an existing layer
			foreach (var imageVectorLayer in ListOfDrawingLayers.Where(
				i => i.LayerName == sLayerNameKey))
			{
				// ... already exists!
				return string.Empty;
			}

			// does not already exist...add as new
			var newIVectorLayer = new LayerImageVector(sLayerNameKey);
			ListOfDrawingLayers.Add(newIVectorLayer);
			onPropertyChanged("ListOfDrawingLayers");
			return sLayerNameKey;
		}

		/// <summary>
		/// Creates a new raster layer given a layer name and the properties for this layer.
		///
		/// • Once a new raster layer is added you can only overwrite it.You cannot delete it.
		/// • This layer already knows about the map window that has been set.
		/// </summary>
		/// <param name="name">"Name to give the new Raster Layer"</param>
		/// <param name="insertIndex">Where in the list to put the item</param>
		/// <returns>RasterLayerName</returns>
		private string setNewRasterLayer(string name, int insertIndex)
		{
			// this method WILL NOT overwrite an existing layer
			var result = ListOfRasterLayers.Any(i => i.LayerName == name);
			if (result)
			{
				// ... already exists!
				MessageBoxHelper.Show(Translation._("already exists"), null);
				return string.Empty;
			}

			// does not already exist...add as new
			var newRasterLayer = new LayerRaster(name);
			setNewRasterLayer(newRasterLayer, insertIndex);
			return name;
		}

		private void setNewRasterLayer(LayerRaster layer, int insertIndex)
		{
			// An index past the end appends the layer. AddRasterData uses 999999 for this.
			if (ListOfRasterLayers.Count > insertIndex)
			{
				ListOfRasterLayers.Insert(insertIndex, layer);
			}
			else
			{
				ListOfRasterLayers.Add(layer);
			}

			onPropertyChanged("ListOfRasterLayers");
			layer.UpdateLayout();
		}

		/// <summary>
		/// Creates a new crosshairslayer store given a layer name.
		///
		/// * Once a new crosshairs layer is added you can only overwrite it.You cannot delete it.
		/// </summary>
		/// <returns>CrosshairsLayerName</returns>
		private string setNewCrosshairsLayer()
		{
			// this method WILL NOT overwrite an existing layer

			const string name = "CrosshairsLayer";

			var result = gridCrosshairsLayers.Children.OfType<CrosshairsLayer>().Any(i => i.Name == name);
			if (result)
			{
				// ... already exists!
				MessageBoxHelper.Show(Translation._("already exists"), null);
				return string.Empty;
			}

			// does not already exist...add as new
			var newCrosshairs = new CrosshairsLayer(name)
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
			};
			gridCrosshairsLayers.Children.Add(newCrosshairs);
			newCrosshairs.UpdateLayout();
			return name;
		}

		/// <summary>
		/// Creates a new inspection area layer store given a layer name.
		/// Once a new inspection area layer is added you can only overwrite it. You cannot delete it.
		/// </summary>
		/// <returns>InspectionAreaLayerName</returns>
		private string setNewInspectionAreaLayer()
		{
			// this method WILL NOT overwrite an existing layer

			const string name = "InspectionAreaLayer";

			var result = gridInspectionAreaLayers.Children.OfType<InspectionAreaLayer>().Any(i => i.Name == name);
			if (result)
			{
				// ... already exists!
				MessageBoxHelper.Show("already exists");
				return string.Empty;
			}

			// does not already exist...add as new
			var newInspectionArea = new InspectionAreaLayer(name)
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
			};
			
			gridInspectionAreaLayers.Children.Add(newInspectionArea);
			newInspectionArea.UpdateLayout();
			return name;
		}

		/// <summary>
		/// Creates a new selection layer store given a layer name.
		/// Once a new selection layer is added you can only overwrite it. You cannot delete it.
		/// </summary>
		/// <returns>SelectionLayerName</returns>
		private string setNewSelectionLayer()
		{
			// this method WILL NOT overwrite an existing layer

			const string name = "SelectionLayer";

			var result = gridSelectionLayers.Children.OfType<SelectionLayer>().Any(i => i.Name == name);
			if (result)
			{
				// ... already exists!
				return string.Empty;
			}

			// does not already exist...add as new
			var newSelectionLayer = new SelectionLayer(name)
			{
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
			};			
			gridSelectionLayers.Children.Add(newSelectionLayer);
			newSelectionLayer.UpdateLayout();
			return name;
		}

		private string setNewMeasurementLayer()
		{
			const string name = "MeasurementLayer";

			var result = gridMeasurementLayers.Children.OfType<MeasurementLayer>().Any(i => i.Name == name);
			if (result)
			{
				// ... already exists!
				MessageBoxHelper.Show(Translation._("already exists"), null);
				return string.Empty;
			}

			// does not already exist...add as new
			var newMeasurementLayer = new MeasurementLayer(name) { UtmZoneNs = UTMZone + UTMNS };
			newMeasurementLayer.HorizontalAlignment = HorizontalAlignment.Stretch;
			newMeasurementLayer.VerticalAlignment = VerticalAlignment.Stretch;
			gridMeasurementLayers.Children.Add(newMeasurementLayer);
			newMeasurementLayer.UpdateLayout();
			return name;
		}

		private string setNewABLinesLayer(string name)
		{
			var result = false;
			foreach (ABLinesLayer abLinesLayer in gridABLinesLayers.Children.OfType<ABLinesLayer>())
			{
				// AB line layer names are compared without regard to case, unlike the other layer
				// kinds.
				if (abLinesLayer.LayerName.ToUpperInvariant() == name.ToUpperInvariant())
				{
					result = true;
					break;
				}
			}
			if (result)
			{
				// ... already exists!
				MessageBoxHelper.Show(Translation._("already exists"), null);
				return string.Empty;
			}

			// does not already exist...add as new
			var newABLinesLayer = new ABLinesLayer(name)
			{
				AOICoordinatesReal = boundingCoordsOfAllRasterLayers(),
				HorizontalAlignment = HorizontalAlignment.Stretch,
				VerticalAlignment = VerticalAlignment.Stretch,
			};
			
			gridABLinesLayers.Children.Add(newABLinesLayer);
			newABLinesLayer.UpdateLayout();
			return name;
		}

		private string setNewDraggablePointsLayer(string name)
		{
			var result = gridDraggablePointsLayers.Children.OfType<DraggablePointsLayer>().Any(i => i.LayerName == name);
			if (result)
			{
				// ... already exists!
				MessageBoxHelper.Show(Translation._("already exists"), null);
				return string.Empty;
			}

			// does not already exist...add as new
			var newDraggablePointsLayer = new DraggablePointsLayer(name,this);
			var envelopeRaster = boundingCoordsOfAllRasterLayers();

			// The draggable points are bounded by the raster envelope's four corners. With no
			// raster layers, the envelope is empty.
			newDraggablePointsLayer.BoundaryCoordinatesReal = new List<Point>
			{
				new Point(envelopeRaster.X,envelopeRaster.Y),
				new Point(envelopeRaster.X,envelopeRaster.Y+envelopeRaster.Height),
				new Point(envelopeRaster.X+envelopeRaster.Width,envelopeRaster.Y+envelopeRaster.Height),
				new Point(envelopeRaster.X+envelopeRaster.Width,envelopeRaster.Y)
			};

			newDraggablePointsLayer.HorizontalAlignment = HorizontalAlignment.Stretch;
			newDraggablePointsLayer.VerticalAlignment = VerticalAlignment.Stretch;
			newDraggablePointsLayer.PointMouseDownEvent += (sender, point) =>
			{
				var draggablePointsLayer = (DraggablePointsLayer)sender;
				var nameOfPoint = draggablePointsLayer.NameOfDragPoint;

				if (DraggablePointMouseDownEvent != null)
				{
					DraggablePointMouseDownEvent(sender, point);
				}
			};

			newDraggablePointsLayer.PointMouseUpEvent += (sender, point) =>
			{
				var draggablePointsLayer = (DraggablePointsLayer)sender;
				var nameOfPoint = draggablePointsLayer.NameOfDragPoint;

				if (DraggablePointMouseUpEvent != null)
				{
					// A point of (0, 0) is logged, because it means the layer raised the event
					// without mouse coordinates.
					if (point.Value.X == 0 && point.Value.Y == 0)
					{
						System.Console.WriteLine(@"DraggablePointMouseUpEvent fired with no mouse coords");
					}

					DraggablePointMouseUpEvent(sender, point);
				}
			};

			newDraggablePointsLayer.PointMouseDoubleClickEvent += (sender, point) =>
			{
				var draggablePointsLayer = (DraggablePointsLayer)sender;
				var nameOfPoint = draggablePointsLayer.NameOfDragPoint;

				if (DraggablePointDoubleClickEvent != null)
				{
					DraggablePointDoubleClickEvent(sender, point);
				}
			};

			newDraggablePointsLayer.PointDraggedEvent += (sender, point) =>
			{
				var draggablePointsLayer = (DraggablePointsLayer)sender;
				var nameOfPoint = draggablePointsLayer.NameOfDragPoint;

				if (DraggablePointDraggedEvent != null)
				{
					DraggablePointDraggedEvent(sender, point);
				}
			};

			gridDraggablePointsLayers.Children.Add(newDraggablePointsLayer);
			newDraggablePointsLayer.UpdateLayout();
			return name;
		}

		/// <summary>
		/// Removes the layer and inserts a new empty layer of the same name at the target index.
		/// The raster data is not moved, and callers set it again afterwards.
		/// </summary>
		private void moveRasterLayerByIndex(string name, int targetIndex)
		{
			var existingLayerRaster = getLayerRaster(name);
			if (existingLayerRaster != null)
			{
				ListOfRasterLayers.Remove(existingLayerRaster);
				setNewRasterLayer(name, targetIndex);
			}
		}

		private InteractiveVectorLayer getInteractiveVectorLayer(string name)
		{
			foreach (var interactiveVectorLayer in ListOfInteractiveVectorLayers.Where(
				i => i.LayerName == name))
			{
				return interactiveVectorLayer;
			}
			return null;
		}

		private List<InteractiveVectorLayer> getAllInteractiveVectorLayers()
		{
			var layers = new List<InteractiveVectorLayer>();

			foreach (InteractiveVectorLayer t in ListOfInteractiveVectorLayers.Select(i => i))
			{
				layers.Add(t);
			}
			return layers;
		}

		private VectorLayer getVectorLayer(string name)
		{
			foreach (var vectorLayer in ListOfVectorLayers.Where(
				i => i.LayerName == name))
			{
				return vectorLayer;
			}
			return null;
		}

		private List<VectorLayer> getAllVectorLayers()
		{
			var layers = new List<VectorLayer>();

			foreach (VectorLayer t in ListOfVectorLayers.Select(i => i))
			{
				layers.Add(t);
			}
			return layers;
		}

		private LayerImageVector getLayerImageVector(string name)
		{
			foreach (var layerImageVector in ListOfDrawingLayers.Where(
				i => i.LayerName == name))
			{
				return layerImageVector;
			}
			return null;
		}

		private List<LayerImageVector> getAllLayerImageVector()
		{
			var layers = new List<LayerImageVector>();

			foreach (LayerImageVector t in ListOfDrawingLayers.Select(i => i))
			{
				layers.Add(t);
			}
			return layers;
		}

		private LayerRaster getLayerRaster(string name)
		{
			foreach (var layerRaster in ListOfRasterLayers.Where(
				i => i.LayerName == name))
			{
				return layerRaster;
			}
			return null;
		}

		private int getLayerRasterIndex(string name)
		{
			var index = 0;
			foreach (var layerRaster in ListOfRasterLayers)
			{
				if (layerRaster.LayerName == name)
				{
					return index;
				}
				index++;
			}
			return -1;
		}
		
		private List<LayerRaster> getAllLayerRaster()
		{
			var layers = new List<LayerRaster>();

			foreach (LayerRaster t in ListOfRasterLayers.Select(i => i))
			{
				layers.Add(t);
			}
			return layers;
		}

		private CrosshairsLayer getLayerImageCrosshairs()
		{
			const string name = "CrosshairsLayer";

			foreach (var layer in gridCrosshairsLayers.Children.OfType<CrosshairsLayer>().Where(
				i => i.Name == name))
			{
				return layer;
			}
			return null;
		}

		private InspectionAreaLayer getLayerImageInspectionArea()
		{
			const string name = "InspectionAreaLayer";

			foreach (var layer in gridInspectionAreaLayers.Children.OfType<InspectionAreaLayer>().Where(
				i => i.Name == name))
			{
				return layer;
			}
			return null;
		}

		private SelectionLayer getSelectionLayer()
		{
			const string name = "SelectionLayer";

			foreach (var layer in gridSelectionLayers.Children.OfType<SelectionLayer>().Where(
				i => i.Name == name))
			{
				return layer;
			}
			return null;
		}

		private MeasurementLayer getMeasurementLayer()
		{
			const string name = "MeasurementLayer";

			foreach (var layer in gridMeasurementLayers.Children.OfType<MeasurementLayer>().Where(
				i => i.Name == name))
			{
				return layer;
			}
			return null;
		}

		private ABLinesLayer getABLinesLayer(string name)
		{
			foreach (var layer in gridABLinesLayers.Children.OfType<ABLinesLayer>().Where(
				i => i.LayerName.ToUpperInvariant() == name.ToUpperInvariant()))
			{
				return layer;
			}
			return null;
		}

		private List<ABLinesLayer> getABLinesLayers()
		{
			return gridABLinesLayers.Children.OfType<ABLinesLayer>().ToList();
		}

		private DraggablePointsLayer getDraggablePointsLayer(string name)
		{
			foreach (var layer in gridDraggablePointsLayers.Children.OfType<DraggablePointsLayer>().Where(
				i => i.LayerName == name))
			{
				return layer;
			}
			return null;
		}

		/// <summary>
		/// Completely (re)draws all the layers currently in the system.
		/// The individual layers all know how to draw themselves from their Update methods.
		/// This essentially calls each layer's update and therefore redraws each. A full
		/// redraw is default on each update.
		/// </summary>
		private void redrawAllLayers(bool fullRedraw = true)
		{
			// redraw image vector layers
			redrawAllImageVectorLayers(fullRedraw);

			// redraw interactive vector layers
			redrawAllInteractiveVectorLayers();

			// redraw vector layers
			redrawAllVectorLayers();

			// redraw all raster layers
			redrawAllRasterLayers();

			//redraw the selection layer
			redrawAllSelectionLayers();

			//redraw the measurement layer
			redrawAllMeasurementLayers();

			//redraw the ABLines layers
			redrawAllABLinesLayers();

			//redraw the dragbable points layers
			redrawAllDraggablePointsLayers();
		}

		/// <summary>
		/// Redraws all the image vector layers using current settings.
		/// </summary>
		private void redrawAllImageVectorLayers(bool fullRedraw = true)
		{
			foreach (var layerImageVector in getAllLayerImageVector())
			{
				layerImageVector.Update(ViewCoordinatesReal, UpHeading, 
					new Size((int)ActualWidth, (int)ActualHeight), fullRedraw);
			}
		}

		/// <summary>
		/// Redraws all the interactive vector layers using current settings.
		/// </summary>
		private void redrawAllInteractiveVectorLayers()
		{
			foreach (var interactiveVectorLayer in getAllInteractiveVectorLayers())
			{
				interactiveVectorLayer.Update(ViewCoordinatesReal, UpHeading);
			}
		}

		/// <summary>
		/// Redraws all the vector layers using current settings.
		/// </summary>
		private void redrawAllVectorLayers()
		{
			foreach (var vectorLayer in getAllVectorLayers())
			{
				vectorLayer.Update(ViewCoordinatesReal, UpHeading);
			}
		}

		/// <summary>
		/// Redraws all the raster layers using current settings.
		/// </summary>
		private void redrawAllRasterLayers()
		{
			foreach (var layerRaster in getAllLayerRaster())
			{
				layerRaster.Update(ViewCoordinatesReal, UpHeading);
			}
		}

		/// <summary>
		/// Redraws the selection layer using current settings.
		/// </summary>
		private void redrawAllSelectionLayers()
		{
			// only one selection layer
			if (SelectionLayerExists())
			{
				getSelectionLayer().Update(ViewCoordinatesReal, UpHeading);
			}
		}

		/// <summary>
		/// Redraws the measurement layer using current settings.
		/// </summary>
		private void redrawAllMeasurementLayers()
		{
			// only one measurement layer
			if (MeasurementLayerExists())
			{
				getMeasurementLayer().Update(ViewCoordinatesReal, UpHeading);
			}
		}

		/// <summary>
		/// Redraws all the ABLines layers using current settings.
		/// </summary>
		private void redrawAllABLinesLayers()
		{
			if (ABLinesLayersExist())
			{
				foreach (var aBLinesLayer in getABLinesLayers())
				{
					aBLinesLayer.Update(ViewCoordinatesReal, UpHeading);
				}
			}
		}

		/// <summary>
		/// Redraws all the dragbable points layers using current settings.
		/// </summary>
		private void redrawAllDraggablePointsLayers()
		{
			foreach (var draggablePointsLayer in gridDraggablePointsLayers.Children.OfType<DraggablePointsLayer>().Select(i => i))
			{
				draggablePointsLayer.Update(ViewCoordinatesReal, UpHeading);
			}
		}

		/// <summary>
		/// Redraws all the layers from scratch and zooms the view window as much as possible to show all layers
		/// Set forceRedraw to true to do a full redraw.
		/// </summary>
		public void ZoomToFullExtent(bool forceRedraw = false)
		{
			UpdateLayout();
			var envelope = boundingCoordsOfAllLayers();
			// The non-short-circuit & evaluates both sides, which is harmless here. A redraw is
			// forced only when the envelope equals the current view, because the setter skips
			// equal values.
			if (
				(ViewCoordinatesReal == envelope) &
				(forceRedraw)
				)
			{
				ViewCoordinatesReal = envelope;

				SetViewCoordinatesRealWithRedraw(ViewCoordinatesReal);
			}
			else
			{
				ViewCoordinatesReal = envelope;
			}
		}

		/// <summary>
		/// Zooms the view window to show all layers, scaled around their center by the given factor
		/// </summary>
		public void ZoomToScaledExtent(double scale)
		{
			// A negative scale falls back to 1, which shows exactly the full extent. A scale of 0
			// passes through and gives a zero-size view.
			if (scale < 0)
				scale = 1;

			// get them
			var boundingRectangle = boundingCoordsOfAllLayers();

			// do a sanity check...
			if (boundingRectangle == Rect.Empty)
			{
				System.Console.WriteLine(@"Why are all layers empty?");
				return;
			}
			// adjust them
			var lengthX = boundingRectangle.Width * scale;
			var lengthY = boundingRectangle.Height * scale;
			var centerX = boundingRectangle.X + (boundingRectangle.Width / 2);
			var centerY = boundingRectangle.Y + (boundingRectangle.Height / 2);
			var newBoundingRectangle = new Rect(
				centerX - lengthX / 2,
				centerY - lengthY / 2,
				lengthX,
				lengthY);

			ViewCoordinatesReal = newBoundingRectangle;
			UpdateLayout();
		}

		/// <summary>
		/// The heading that points to the top of the map. Setting it redraws all layers.
		/// </summary>
		public double UpHeading
		{
			get
			{
				return _rotateMap;
			}
			set
			{
				_rotateMap = value;

				// With no view yet there is nothing to draw, but the view changed event still
				// fires with the empty rectangle.
				if (_viewCoordinatesReal != Rect.Empty)
				{
					coordinateConverterReset();
					redrawAllLayers();
				}

				if (OnViewChangedChangedEvent != null)
				{
					OnViewChangedChangedEvent(this, ViewCoordinatesReal);
				}
			}
		}

		private double _rotateMap;

		public void ZoomMapWindowIn(Point currPointD, bool zoomIn)
		{
			if (ViewCoordinatesReal.IsEmpty)
			{
				return;
			}

			var rectMapWindowReal = new Rect(ViewCoordinatesReal.Location, ViewCoordinatesReal.Size);

			if (rectMapWindowReal.IsEmpty)
			{
				return;
			}
			if (zoomIn)
			{
				// check for zooming in too far
				if (rectMapWindowReal.Width / ActualWidth > 2.5e-3)
				{
					// Halves the window around the cursor so the point under the mouse stays fixed
					// on screen. With X = 100, width = 40 and the cursor at 120, the new X is 120
					// - (120 - 100) / 2 = 110 and the new width is 20, and 120 is still halfway
					// across.
					rectMapWindowReal.X = currPointD.X - (currPointD.X - rectMapWindowReal.X) / 2;
					rectMapWindowReal.Y = currPointD.Y - (currPointD.Y - rectMapWindowReal.Y) / 2;
					rectMapWindowReal.Width = rectMapWindowReal.Width / 2;
					rectMapWindowReal.Height = rectMapWindowReal.Height / 2;
				}
			}
			else
			{
				// check for zooming out too far
				if (rectMapWindowReal.Width / ActualWidth < 100)
				{
					// Doubles the window around the cursor, the inverse of the zoom in. Y is
					// written as Y + (Y - cursor) * 2, which equals cursor - (cursor - Y) * 2.
					rectMapWindowReal.X = currPointD.X - (currPointD.X - rectMapWindowReal.X) * 2;
					rectMapWindowReal.Y = currPointD.Y + (rectMapWindowReal.Y - currPointD.Y) * 2;
					rectMapWindowReal.Width = rectMapWindowReal.Width * 2;
					rectMapWindowReal.Height = rectMapWindowReal.Height * 2;
				}
			}

			// update window
			ViewCoordinatesReal = rectMapWindowReal;
		}

		public void DeleteAllLayers()
		{
			DeleteAllRasterLayers();
			DeleteAllDrawingLayers();
			DeleteSelectionLayer();
			DeleteAllInteractiveVectorLayers();
			DeleteAllVectorLayers();
			DeleteABLinesLayers();
			DeleteAllDraggablePointsLayers();

			GC.Collect();
		}
		/// <summary>
		/// Sets the layer opacity.
		/// </summary>
		/// <param name="name">the name of the layer</param>
		/// <param name="opacity">The value to set.</param>
		public void SetLayerOpacity(string name, double opacity)
		{
			var rasterLayer = getLayerRaster(name);
			if (rasterLayer != null)
			{
				rasterLayer.Opacity = opacity;
				return;
			}

			var imageVectorLayer = getLayerImageVector(name);
			if (imageVectorLayer != null)
			{
				imageVectorLayer.Opacity = opacity;
				return;
			}

			var interactiveVectorLayer = getInteractiveVectorLayer(name);
			if (interactiveVectorLayer != null)
			{
				interactiveVectorLayer.Opacity = opacity;
				return;
			}

			var vectorLayer = getVectorLayer(name);
			if (vectorLayer != null)
			{
				vectorLayer.Opacity = opacity;
				return;
			}

			var draggablePointsLayer = getDraggablePointsLayer(name);
			if (draggablePointsLayer != null)
			{
				draggablePointsLayer.Opacity = opacity; 
			}
		}

		public void SetLayerZIndex(string name, int zIndex)
		{
			object layer = getLayerRaster(name);
			if (layer == null)
			{
				layer = getLayerImageVector(name);
				if (layer == null)
				{
					layer = getInteractiveVectorLayer(name);
					if (layer == null)
					{
						layer = getVectorLayer(name);
						if (layer == null)
						{
							layer = getDraggablePointsLayer(name);
						}
					}
				}
			}

			if (layer != null)
			{
				var uiElement = layer as UIElement;
				if (uiElement != null)
				{
					Panel.SetZIndex(uiElement, zIndex);
				}
			}
		}

		public void SetABLinesLayerOpacity(string name, double opacity)
		{
			if (ABLinesLayerExists(name))
			{
				getABLinesLayer(name).Opacity = opacity;
			}
		}

		public void SetDraggablePointsVisibility(string name, Visibility visibility)
		{
			var draggablePointsLayer = getDraggablePointsLayer(name);
			if (draggablePointsLayer != null)
			{
				draggablePointsLayer.Visibility = visibility;
			}
		}

		
		/// <summary>
		///     Adds a new raster layer.
		///
		///     Note, once a new raster layer is added you can only overwrite it. You cannot delete it.
		/// </summary>
		/// <param name="name">Unique non-blank name to create.</param>
		/// <param name="insertIndex">Where in the list to put the item</param>
		/// <returns>the name of the layer created</returns>
		public string AddRasterLayer(string name, int insertIndex)
		{
			return setNewRasterLayer(name, insertIndex);
		}

		/// <summary>
		///     Is there a raster layer with this name?
		/// </summary>
		/// <param name="name">Exact name of the layer as created e.g. AddRasterLayer(&quot;LayerName&quot;,2)</param>
		/// <returns>true if it exists, false otherwise</returns>
		public bool RasterLayerExists(string name)
		{
			return getLayerRaster(name) != null;
		}

		/// <summary>
		///     Deletes a raster layer.
		/// </summary>
		/// <param name="name">Exact name of the layer as created e.g. AddRasterLayer(&quot;LayerName&quot;,2)</param>
		public void DeleteRasterLayer(string name)
		{
			var layer = getLayerRaster(name);
			if (layer != null)
			{
				ListOfRasterLayers.Remove(layer);
				onPropertyChanged("ListOfRasterLayers");
			}
		}

		public void DeleteAllRasterLayers()
		{
			ListOfRasterLayers.Clear();
			onPropertyChanged("ListOfRasterLayers");
		}

		/// <summary>
		/// Adds raster data to a raster layer. If no layer of this name exists,
		/// one is created at the end of the list.
		/// </summary>
		/// <param name="name">name of the layer to add the new data to</param>
		/// <param name="coordsReal">geographical coordinates for the image being added as BitmapSource, or a null image</param>
		/// <param name="bitmap">New raster data being added</param>
		public void AddRasterData(string name, Rect coordsReal,
			ImageSource bitmap)
		{
			// check for layer existence. If it exists update the image...if it doesn't add a new layer and add it there
			if (RasterLayerExists(name))
			{
				var rasterLayer = getLayerRaster(name);
				rasterLayer.SetRasterData(coordsReal, bitmap);

				// tell the layer to update itself
				rasterLayer.Update(ViewCoordinatesReal, UpHeading);
			}
			else
			{
				// 999999 places the new layer at the end of the list.
				AddRasterData(name, coordsReal, bitmap,999999);
			}
		}

		/// <summary>
		/// Adds raster data to a raster layer, creating the layer or moving it to
		/// the given position in the list as needed.
		/// </summary>
		/// <param name="name">name of the layer to add the new data to</param>
		/// <param name="coordsReal">geographical coordinates for the image being added as BitmapSource, or a null image</param>
		/// <param name="bitmap">New raster data being added</param>
		/// <param name="insertIndex">Where in the list to put the layer</param>
		public void AddRasterData(string name, Rect coordsReal,
			ImageSource bitmap, int insertIndex)
		{
			// check for layer existence. If it exists update the image...if it doesn't add a new layer and add it there
			if (!RasterLayerExists(name))
			{
				AddRasterLayer(name, insertIndex);
			}
			else if( getLayerRasterIndex(name) != insertIndex)
			{
				moveRasterLayerByIndex(name, insertIndex);
			}

			var rasterLayer = getLayerRaster(name);
			rasterLayer.SetRasterData(coordsReal, bitmap);

			// tell the layer to update itself
			rasterLayer.Update(ViewCoordinatesReal, UpHeading);
		}

		/// <summary>
		/// Adds a determined color raster layer using raster store.
		/// One MUST set the UTMZone and UTMNS for this to work see properties above
		/// </summary>
		/// <param name="rasterStore"></param>
		/// <returns>The generated bitmap</returns>
		public WriteableBitmap AddRasterStore(RasterStore rasterStore)
		{
			// explicitly set the UTM zone. Should have already been set upon opening the
			// raster from the value in the file.
			UTMNS = rasterStore.UTMNS;
			UTMZone = rasterStore.UTMZone;

			WriteableBitmap writeableBitmap;
			if (ColorTablesLib.DiscreteColorTablesAreValid(rasterStore))
			{
				writeableBitmap = BitmapHelpers.CreateBitmapUsingThematicColors(rasterStore);
				AddRasterData(rasterStore.RasterName, rasterStore.Envelope, writeableBitmap);
			}
			else
			{
				writeableBitmap = BitmapHelpers.CreateBitmapUsingContinuousColors(rasterStore);
				AddRasterData(rasterStore.RasterName, rasterStore.Envelope, writeableBitmap);
			}

			return writeableBitmap;
		}

		/// <summary>
		/// Adds an InteractiveVector layer given a name
		/// </summary>
		/// <param name="layerName"></param>
		/// <returns></returns>
		public string AddInteractiveVectorLayer(string layerName)
		{
			return setNewInteractiveVectorLayer(layerName);
		}

		/// <summary>
		/// Checks to see if a specific interactive vector layer with a specified name exists
		/// </summary>
		/// <param name="layerName"></param>
		/// <returns></returns>
		public bool InteractiveVectorLayerExists(string layerName)
		{
			return getInteractiveVectorLayer(layerName) != null;
		}

		public void DeleteInteractiveVectorLayer(string layerName)
		{
			var layer = getInteractiveVectorLayer(layerName);
			if (layer != null)
			{
				ListOfInteractiveVectorLayers.Remove(layer);
				onPropertyChanged("ListOfInteractiveVectorLayers");
			}
		}

		public void DeleteAllInteractiveVectorLayers()
		{
			ListOfInteractiveVectorLayers.Clear();
			onPropertyChanged("ListOfInteractiveVectorLayers");
		}

		/// <summary>
		/// Adds a Vector layer given a name
		/// </summary>
		/// <param name="layerName"></param>
		/// <returns></returns>
		public string AddVectorLayer(string layerName)
		{
			return setNewVectorLayer(layerName);
		}

		/// <summary>
		/// Checks to see if a specific vector layer with a specified name exists
		/// </summary>
		/// <param name="layerName"></param>
		/// <returns></returns>
		public bool VectorLayerExists(string layerName)
		{
			return getVectorLayer(layerName) != null;
		}

		public void DeleteVectorLayer(string layerName)
		{
			var layer = getVectorLayer(layerName);
			if (layer != null)
			{
				ListOfVectorLayers.Remove(layer);
				onPropertyChanged("ListOfVectorLayers");
			}
		}

		public void DeleteAllVectorLayers()
		{
			ListOfVectorLayers.Clear();
			onPropertyChanged("ListOfVectorLayers");
		}

		/// <summary>
		/// Adds a new drawing layer to the mapcontrol store.
		/// Once a new drawing layer is added you can only overwrite it. You cannot delete it.
		/// </summary>
		/// <returns></returns>
		public string AddDrawingLayer(string drawingLayerName)
		{
			return setNewDrawingLayer(drawingLayerName);
		}

		/// <summary>
		/// Checks to see if a specific drawing layer with a specified name exists
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public bool DrawingLayerExists(string name)
		{
			return getLayerImageVector(name) != null;
		}

		public void DeleteDrawingLayer(string drawingLayerName)
		{
			var layer = getLayerImageVector(drawingLayerName);
			if (layer != null)
			{
				ListOfDrawingLayers.Remove(layer);
				onPropertyChanged("ListOfDrawingLayers");
			}
		}

		public void DeleteAllDrawingLayers()
		{
			ListOfDrawingLayers.Clear();
			onPropertyChanged("ListOfDrawingLayers");
		}

		/// <summary>
		///     Sets the circles of a drawing layer given a layer name, creating the layer if needed.
		/// </summary>
		/// <param name="drawingLayerName">Name of the layer this information is being inserted in</param>
		/// <param name="circles">Circles to set</param>
		/// <param name="refresh">Do a full refresh of the layer</param>
		public void SetCircles(string drawingLayerName, List<ShapeCircle> circles, bool refresh = true)
		{
			// check for layer existence. If it exists update the image...if it doesn't add a new layer and add it there
			if (!DrawingLayerExists(drawingLayerName))
			{
				AddDrawingLayer(drawingLayerName);
			}

			var layer = getLayerImageVector(drawingLayerName);
			layer.SetCircles(circles);

			// The only reason why there is a refresh attribute is that it prevents a layer 
			// from being drawn multiple times. 
			if (refresh)
				layer.Update(ViewCoordinatesReal, UpHeading, new Size((int)gridView.ActualWidth, (int)gridView.ActualHeight));
		}

		public void SetPolygonFromPolyLine(string drawingLayerName, ShapePolyLine polyLine)
		{
			SetPolygonFromPolyLine(drawingLayerName, polyLine, false);
		}

		public void SetPolygonFromPolyLine(string drawingLayerName, ShapePolyLine polyLine, bool filled)
		{
			// check for layer existence. If it exists update the image...if it doesn't add a new layer and add it there
			if (!DrawingLayerExists(drawingLayerName))
			{
				AddDrawingLayer(drawingLayerName);
			}

			var layer = getLayerImageVector(drawingLayerName);
			layer.SetPolygonFromPolyLine(polyLine, filled);
			layer.Update(ViewCoordinatesReal, UpHeading, new Size((int)gridView.ActualWidth, (int)gridView.ActualHeight));
		}

		public void SetLine(string drawingLayerName, ShapeLine sl)
		{
			// check for layer existence. If it exists update the image...if it doesn't add a new layer and add it there
			if (!DrawingLayerExists(drawingLayerName))
			{
				AddDrawingLayer(drawingLayerName);
			}

			var layer = getLayerImageVector(drawingLayerName);
			layer.SetLine(sl);
			layer.Update(ViewCoordinatesReal, UpHeading, new Size((int)gridView.ActualWidth, (int)gridView.ActualHeight));
		}

		/// <summary>
		/// Sets interactivevector layers
		/// </summary>
		/// <param name="layerName"></param>
		/// <param name="listofShapes"></param>
		/// <returns></returns>
		public void SetInteractiveShapes(string layerName, IEnumerable<IShape> listofShapes)
		{
			if (!InteractiveVectorLayerExists(layerName))
			{
				AddInteractiveVectorLayer(layerName);
			}

			var layer = getInteractiveVectorLayer(layerName);
			// With no view yet, the shapes are stored first so the new layer's extent can define
			// the view. Only then is the layer drawn.
			if (ViewCoordinatesReal == Rect.Empty)
			{
				layer.SetShapes(listofShapes);
				ViewCoordinatesReal = GeoRectangle.MinimumSetDimensionBoundingCoordinates(new Size((int)ActualWidth, (int)ActualHeight), boundingCoordsOfAllInteractiveVectorLayers());
				layer.Update(ViewCoordinatesReal, UpHeading);
			}
			else
			{
				layer.Update(ViewCoordinatesReal, listofShapes, UpHeading);
			}
		}

		/// <summary>
		/// Updates interactivevector layers
		/// </summary>
		/// <param name="layerName"></param>
		/// <param name="listofShapes"></param>
		/// <returns></returns>
		public void UpdateInteractiveShapes(string layerName, IEnumerable<IShape> listofShapes)
		{
			if (!InteractiveVectorLayerExists(layerName))
			{
				AddInteractiveVectorLayer(layerName);
			}

			var layer = getInteractiveVectorLayer(layerName);
			if (ViewCoordinatesReal == Rect.Empty)
			{
				layer.SetShapes(listofShapes);
				ViewCoordinatesReal = GeoRectangle.MinimumSetDimensionBoundingCoordinates(new Size((int)ActualWidth, (int)ActualHeight), boundingCoordsOfAllInteractiveVectorLayers());
				layer.Update(ViewCoordinatesReal, UpHeading);
			}
			else
			{
				// Add appends these shapes to the layer instead of replacing them.
				layer.Add(ViewCoordinatesReal, listofShapes);
			}
		}

		public void UpdateInteractiveShapeTooltip(string layerName, IShape shape)
		{
			var layer = getInteractiveVectorLayer(layerName);
			layer?.UpdateShapeTooltip(shape);
		}

		/// <summary>
		/// Sets vectorlayers
		/// </summary>
		/// <param name="layerName"></param>
		/// <param name="boundariesList"></param>
		/// <param name="color"></param>
		/// <param name="thickness"></param>
		/// <returns></returns>
		public void SetVectorLayer(string layerName, List<List<Point>> boundariesList, Color color, double thickness)
		{
			if (!VectorLayerExists(layerName))
			{
				AddVectorLayer(layerName);
			}

			var layer = getVectorLayer(layerName);
			// With no view yet, this path derives the view from the vector layers before drawing.
			if (ViewCoordinatesReal == Rect.Empty)
			{
				// never been layed out before?
				layer.DrawPathCoordinatesReal = boundariesList;
				layer.PathColor = color;
				layer.PathThickness = thickness;
				ViewCoordinatesReal = GeoRectangle.MinimumSetDimensionBoundingCoordinates(new Size((int)ActualWidth, (int)ActualHeight), boundingCoordsOfAllVectorLayers());
				layer.Update(ViewCoordinatesReal, UpHeading);
			}
			else
			{
				layer.Update(ViewCoordinatesReal, UpHeading, boundariesList, color, thickness);
			}

			// notify interested parties
			if (DrawPathChangedEvent != null)
			{
				DrawPathChangedEvent(this, new OnDrawPathChangedEventArgs()
				{
					Path = layer.DrawPathCoordinatesReal
				});
			}
		}

		public bool ShowCrosshairs
		{
			get
			{
				return _showCrosshairs;
			}
			set
			{
				if (_showCrosshairs != value)
				{
					_showCrosshairs = value;
					if (_showCrosshairs == false)
					{
						// the control was turned off...get rid of the crosshairs...
						DeleteCrosshairsLayer();
					}
				}
			}
		}


		/// <summary>
		/// Checks to see if any crosshairs layer exists
		/// </summary>
		/// <returns></returns>
		public bool CrosshairsLayerExists()
		{
			return getLayerImageCrosshairs() != null;
		}

		/// <summary>
		/// Completely deletes the crosshairs layer if it exists.
		/// </summary>
		public void DeleteCrosshairsLayer()
		{
			var layerImage = getLayerImageCrosshairs();
			if (layerImage != null)
			{
				// remove the parent to the image
				gridCrosshairsLayers.Children.Remove(layerImage);
				layerImage = null;
			}
		}

		/// <summary>
		/// Sets a single crosshairs layer for the Mapper UI.
		/// Requires the center point of the crosshairs.
		/// </summary>
		/// <param name="location">Real map location of the crosshairs</param>
		public void SetCrosshairs(Point location)
		{
			if (!CrosshairsLayerExists())
			{
				setNewCrosshairsLayer();
			}

			// tell the layer to update itself
			getLayerImageCrosshairs().Update(ViewCoordinatesReal, location, UpHeading);
		}

		/// <summary>
		/// Checks to see if any inspection area layer exists
		/// </summary>
		/// <returns></returns>
		public bool InspectionAreaLayerExists()
		{
			return getLayerImageInspectionArea() != null;
		}

		/// <summary>
		/// Completely deletes the inspection area layer if it exists.
		/// </summary>
		public void DeleteInspectionAreaLayer()
		{
			var layerImage = getLayerImageInspectionArea();
			if (layerImage != null)
			{
				// remove the parent to the image
				gridInspectionAreaLayers.Children.Remove(layerImage);
				layerImage = null;
			}
		}

		/// <summary>
		/// Sets a single inspection area layer for the Mapper UI.
		/// Requires the boundary of the inspection area.
		/// </summary>
		/// <param name="boundaryList">Real map location of the inspection area</param>
		public void SetInspectionArea(List<Point> boundaryList)
		{
			if (!InspectionAreaLayerExists())
			{
				setNewInspectionAreaLayer();
			}

			// tell the layer to update itself
			getLayerImageInspectionArea().Update(ViewCoordinatesReal, boundaryList, UpHeading);
		}

		/// <summary>
		/// Checks to see if any selection layer exists
		/// </summary>
		/// <returns></returns>
		public bool SelectionLayerExists()
		{
			var selectionLayer = getSelectionLayer();
			// A selection layer that is present but holds no selection counts as missing, so
			// SetSelectionLayer adds another layer next to it.
			return selectionLayer != null && selectionLayer.SelectionExists;
		}

		/// <summary>
		/// Completely deletes the selection layer if it exists.
		/// </summary>
		public void DeleteSelectionLayer()
		{
			var layerImage = getSelectionLayer();
			if (layerImage != null)
			{
				// remove the parent to the image
				gridSelectionLayers.Children.Remove(layerImage);
				layerImage = null;
			}

			// notify interested parties
			if (SelectionChangedEvent != null)
			{
				SelectionChangedEvent(null, new EventArgs());
			}
		}

		/// <summary>
		/// Sets a single selection layer for the Mapper UI.
		/// </summary>
		/// <param name="boundariesList"></param>
		public void SetSelectionLayer(List<List<Point>> boundariesList)
		{
			if (!SelectionLayerExists())
			{
				setNewSelectionLayer();
			}

			// tell the layer to update itself
			getSelectionLayer().Update(ViewCoordinatesReal, UpHeading, boundariesList);

			// notify interested parties
			if (SelectionChangedEvent != null)
			{
				SelectionChangedEvent(null, new EventArgs());
			}
		}

		/// <summary>
		/// Gets selection layer boundaries. Returns an empty list of list<Point>
		/// If the selection layer does not exist
		/// </summary>
		/// <returns></returns>
		public List<List<Point>> GetSelectionBoundaries()
		{
			return !SelectionLayerExists() ? new List<List<Point>>() : getSelectionLayer().SelectionCoordinatesReal;
		}

		public bool ShowABLineOffsets
		{
			get
			{
				if (ABLinesLayersExist())
				{
					foreach (var aBLinesLayer in getABLinesLayers())
					{
						// Returns the setting of the first layer, on the assumption that the
						// setter keeps all layers the same.
						return aBLinesLayer.ShowABLineOffsets;
					}
					return false;
				}
				else
				{
					return false;
				}
			}
			set
			{
				if (ABLinesLayersExist())
				{
					foreach (var aBLinesLayer in getABLinesLayers())
					{
						aBLinesLayer.ShowABLineOffsets = value;
					}
				}
			}
		}

		/// <summary>
		/// Checks to see if any ABLines layer exists
		/// </summary>
		/// <returns></returns>
		public bool ABLinesLayersExist()
		{
			return gridABLinesLayers.Children.OfType<ABLinesLayer>().Count() > 0;
		}

		public bool ABLinesLayerExists(string name)
		{
			return getABLinesLayer(name) != null;
		}

		/// <summary>
		/// Completely deletes the ABLines layer if it exists.
		/// </summary>
		public void DeleteABLinesLayer(string name)
		{
			var layer = getABLinesLayer(name);
			if (layer != null)
			{
				// remove the parent to the image
				gridABLinesLayers.Children.Remove(layer);
				layer = null;
			}

			// notify interested parties
			if (ABLinesChangedEvent != null)
			{
				ABLinesChangedEvent(null, new EventArgs());
			}
		}

		/// <summary>
		/// Completely deletes any ABLines layers that exist.
		/// </summary>
		public void DeleteABLinesLayers()
		{
			var layerList = getABLinesLayers();
			if (layerList != null)
			{
				for (var i = 0; i < layerList.Count; i++)
				{
					if (layerList[i] != null)
					{
						// remove the parent to the image
						gridABLinesLayers.Children.Remove(layerList[i]);
						layerList[i] = null;
					}
				}
			}

			// notify interested parties
			if (ABLinesChangedEvent != null)
			{
				ABLinesChangedEvent(null, new EventArgs());
			}
		}

		/// <summary>
		/// Sets the lines of an ABLines layer, creating the layer if needed.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="aBParameters"></param>
		public void SetABLinesLayer(string name, KeyValuePair<Point[], double> aBParameters)
		{
			if (!ABLinesLayerExists(name))
			{
				setNewABLinesLayer(name);
			}

			// tell the layer to update itself
			getABLinesLayer(name).Update(ViewCoordinatesReal, aBParameters, UpHeading);

			// notify interested parties
			if (ABLinesChangedEvent != null)
			{
				ABLinesChangedEvent(null, new EventArgs());
			}
		}

		public bool DraggablePointsLayerExists(string name)
		{
			return getDraggablePointsLayer(name) != null;
		}

		public void DeleteAllDraggablePointsLayers()
		{
			gridDraggablePointsLayers.Children.Clear();
		}

		public void DeleteDraggablePointsLayers(string name)
		{
			var layer = getDraggablePointsLayer(name);
			if (layer != null)
			{
				// remove the parent to the image
				gridDraggablePointsLayers.Children.Remove(layer);
				layer = null;
			}

			// notify interested parties
			if (DraggablePointsChangedEvent != null)
			{
				DraggablePointsChangedEvent(null, new EventArgs());
			}
		}

		public void SetDraggablePointsLayer(string name, List<DraggablePoint> draggablePoints, bool pointsAreDraggable)
		{
			SetDraggablePointsLayer(name, draggablePoints, pointsAreDraggable, true, 1.0);
		}

		public void SetDraggablePointsLayer(string name, List<DraggablePoint> draggablePoints, bool pointsAreDraggable, bool movePointWhenDragged, double layerOpacityDuringDrag)
		{
			if (!DraggablePointsLayerExists(name))
			{
				setNewDraggablePointsLayer(name);
			}

			// tell the layer to update itself
			var layer = getDraggablePointsLayer(name);
			layer.PointsAreDraggable = pointsAreDraggable;
			layer.MovePointWhenDragged = movePointWhenDragged;
			layer.LayerOpacityDuringDrag = layerOpacityDuringDrag;
			// The view is only derived from the points when nothing has set it yet. An empty point
			// list keeps the empty view.
			if (ViewCoordinatesReal == Rect.Empty && draggablePoints.Count > 0)
			{
				// need to determine the extent of the first layer created if no other layer exists

				var minX = draggablePoints[0].CenterUtm.X;
				var maxX = draggablePoints[0].CenterUtm.X;
				var minY = draggablePoints[0].CenterUtm.Y;
				var maxY = draggablePoints[0].CenterUtm.Y;
				if (draggablePoints.Count > 1)
				{
					for (var i = 1; i < draggablePoints.Count; i++)
					{
						// Builds the bounding box of the points so the first layer can set the
						// view when there is none yet.
						minX = Math.Min(minX, draggablePoints[i].CenterUtm.X);
						maxX = Math.Max(maxX, draggablePoints[i].CenterUtm.X);
						minY = Math.Min(minY, draggablePoints[i].CenterUtm.Y);
						maxY = Math.Max(maxY, draggablePoints[i].CenterUtm.Y);
					}
				}
				// Pads the box by 10 real units on each side, so a single point still gives a 20 x
				// 20 view instead of an empty one.
				ScaleAndSetViewCoordinatesReal(new Rect(new Point(minX - 10, minY - 10), new Size(maxX - minX + 20, maxY - minY + 20)));
			}
			layer.Update(ViewCoordinatesReal, draggablePoints, UpHeading);

			// notify interested parties
			if (DraggablePointsChangedEvent != null)
			{
				DraggablePointsChangedEvent(null, new EventArgs());
			}
		}

		public void UpdateDraggablePointsLayer(string name, List<DraggablePoint> draggablePoints, bool pointsAreDraggable, bool movePointWhenDragged, double layerOpacityDuringDrag)
		{
			if (!DraggablePointsLayerExists(name))
			{
				SetDraggablePointsLayer(name, draggablePoints, pointsAreDraggable, movePointWhenDragged, layerOpacityDuringDrag);
				return;
			}

			// tell the layer to update itself
			var layer = getDraggablePointsLayer(name);
			if (layer == null)
				throw new ArgumentNullException("draggablePointsLayer");
			layer.PointsAreDraggable = pointsAreDraggable;
			layer.MovePointWhenDragged = movePointWhenDragged;
			layer.LayerOpacityDuringDrag = layerOpacityDuringDrag;
			layer.UpdatePointPosition(ViewCoordinatesReal, draggablePoints, UpHeading);

			// notify interested parties
			if (DraggablePointsChangedEvent != null)
			{
				DraggablePointsChangedEvent(null, new EventArgs());
			}
		}

		/// <summary>
		/// Checks to see if any MeasurementLayer exists
		/// </summary>
		/// <returns></returns>
		public bool MeasurementLayerExists()
		{
			return getMeasurementLayer() != null;
		}

		/// <summary>
		/// Completely deletes the MeasurementLayer if it exists.
		/// </summary>
		public void DeleteMeasurementLayer()
		{
			// Closes the tooltip before removing the layer, so it does not stay on screen. This
			// assumes the layer's tooltip is a ToolTip.
			if (getMeasurementLayer() is MeasurementLayer layer)
			{
				(layer.ToolTip as ToolTip).IsOpen = false;
				// remove the parent to the image
				gridMeasurementLayers.Children.Remove(layer);
				layer = null;
			}

			if (MeasurementChangedEvent != null)
			{
				MeasurementChangedEvent(this, null);
			}
		}

		/// <summary>
		/// Sets a single MeasurementLayer layer for the Mapper UI.
		/// </summary>
		/// <param name="boundariesList">Real map locations of the measured path</param>
		public void SetMeasurementLayer(List<Point> boundariesList)
		{
			if (!MeasurementLayerExists())
			{
				setNewMeasurementLayer();
			}

			// tell the layer to update itself
			var layer = getMeasurementLayer();
			layer.Update(ViewCoordinatesReal, UpHeading, boundariesList);
			if (MeasurementChangedEvent != null)
			{
				MeasurementChangedEvent(this, layer);
			}
		}

		/// <summary>
		/// Returns values.
		/// The coordinate converter must already be set in order to valid values to be returned.
		///
		/// • X is the width...Y is the height.
		/// • Realistically moving one pixel left or right then measuring the distance OR
		/// • Realistically moving one pixel up or down then measuring the distance
		/// </summary>
		/// <returns></returns>
		public Size PixelSize => CoordinateConverter == null
			? new Size(1, 1)
			: CoordinateConverter.PixelToReal_Size(new Size(1, 1));

		/// <summary>
		/// The size of the map window in pixels as last used for the view coordinates.
		/// </summary>
		public Size SizeOfMapWindowInPixels { get; set; }
		#endregion

		#region map functions

		#region CoordConverter

		public CoordConverter CoordinateConverter
		{
			get
			{
				// The converter is built lazily and stays null while the view is empty. Every
				// mouse handler returns early on null, so the control ignores input until some
				// layer or call sets a view.
				if (_coordinateConverter == null)
				{
					updateMapWindowCoords();
					if (!ViewCoordinatesReal.IsEmpty)
						_coordinateConverter = new CoordConverter(new Rect(new Point(0, 0), SizeOfMapWindowInPixels),
							ViewCoordinatesReal, UpHeading);
				}
				return _coordinateConverter;
			}
		}

		private void coordinateConverterReset()
		{
			_coordinateConverter = null;
			// Always rebuilt from the current view, pixel size and heading, so it must be called
			// after any of these change and before any layer redraws.
			if (!ViewCoordinatesReal.IsEmpty)
				_coordinateConverter = new CoordConverter(new Rect(new Point(0, 0), SizeOfMapWindowInPixels),
					ViewCoordinatesReal, UpHeading);
		}

		#endregion CoordConverter

		#region public members

		/// <summary>
		/// MapWindowCoords is the rectangle that the MapControl is currently displaying on the screen.
		/// This rectangle is in Real Coordinates. All interactions should go through CoordConverter
		/// to maintain the proper scaling and rotation.
		///
		/// In Real Coordinates:
		/// 
		/// • X is a Longitude in conventional GIS format, increasing left to right
		/// 
		/// • Y is a Latitude in conventional GIS format, increasing bottom to top.
		/// 
		/// By contrast, the Screen Coordinates have the origin at the top left of.
		/// coordinates come from 0 to Width, 0 to Height
		/// </summary>
		public Rect ViewCoordinatesReal
		{
			get { return _viewCoordinatesReal; }
			set
			{
				// Only a changed value triggers the redraw. Call SetViewCoordinatesRealWithRedraw
				// to force one with an equal rectangle.
				if (value != _viewCoordinatesReal)
					SetViewCoordinatesRealWithRedraw(value);
			}
		}

		/// <summary>
		/// Sets the view coordinates without redrawing any layer.
		/// </summary>
		/// <param name="viewCoordinatesReal"></param>
		public void SetViewCoordinatesRealWithoutRedraw(Rect viewCoordinatesReal)
		{
			// Stores the view without resetting the converter or redrawing, so the layers and the
			// converter keep using the previous window until the next redraw.
			var viewCoordinatesChanged = viewCoordinatesReal != _viewCoordinatesReal;

			_viewCoordinatesReal = viewCoordinatesReal;

			if (
				viewCoordinatesChanged && OnViewChangedChangedEvent != null)
			{
				OnViewChangedChangedEvent(this, ViewCoordinatesReal);
			}
		}

		/// <summary>
		/// Sets the view coordinates, resets the coordinate converter and redraws all layers.
		/// </summary>
		/// <param name="viewCoordinatesReal"></param>
		public void SetViewCoordinatesRealWithRedraw(Rect viewCoordinatesReal)
		{
			_viewCoordinatesReal = viewCoordinatesReal;
		
			// An empty view skips the converter reset and the redraw, but listeners are still told
			// about the change.
			if (_viewCoordinatesReal != Rect.Empty)
			{
				coordinateConverterReset();

				redrawAllLayers(false);
			}


			if (OnViewChangedChangedEvent != null)
			{
				OnViewChangedChangedEvent(this, ViewCoordinatesReal);
			}
		}


		/// <summary>
		/// Sets the view coordinates after widening or heightening the rectangle around its center
		/// so that it has the aspect ratio of the map window.
		///
		/// *this one doesn't look to see if the bounding box is larger than the view coordinates
		/// real. It makes sure that the view coordinates real is SMALLER than the view box but it
		/// doesn't check if it's larger.
		/// </summary>
		/// <param name="viewCoordinatesReal"></param>
		public void ScaleAndSetViewCoordinatesReal(Rect viewCoordinatesReal)
		{
			// Widens or heightens the rectangle around its center to match the window aspect
			// ratio, never shrinking it. A 100 x 100 box in an 800 x 400 window becomes 200 x 100,
			// keeping the same center.
			var mapWindowAspectRatio = SizeOfMapWindowInPixels.Width / SizeOfMapWindowInPixels.Height;
			var nonSquareXwithYHeightAspectRatio = viewCoordinatesReal.Width / viewCoordinatesReal.Height;
			// it the old and new widths are the same and therefore the aspect ratio then just take it.
			if (mapWindowAspectRatio == nonSquareXwithYHeightAspectRatio)
			{
				ViewCoordinatesReal = viewCoordinatesReal;
				return;
			}
			// the width is the major component rather than the height so calculate the height with the width preserved.
			if (mapWindowAspectRatio > nonSquareXwithYHeightAspectRatio)
			{
				// The window is wider than the box, so the width is grown from the height and the
				// box is shifted left by half the growth.
				var newWidth = viewCoordinatesReal.Height * mapWindowAspectRatio;
				ViewCoordinatesReal = new Rect(viewCoordinatesReal.X + viewCoordinatesReal.Width / 2 - newWidth / 2,
					viewCoordinatesReal.Y, newWidth, viewCoordinatesReal.Height);
				return;
			}
			// the height is the major component rather than the width so calculate the width with the height preserved.
			{
				var newHeight = viewCoordinatesReal.Width / mapWindowAspectRatio;
				ViewCoordinatesReal = new Rect(viewCoordinatesReal.X,
					viewCoordinatesReal.Y + viewCoordinatesReal.Height / 2 - newHeight / 2, viewCoordinatesReal.Width,
					newHeight);
			}
		}

		#endregion public members

		/// <summary>
		/// *this is the method that should be called whenever there is a resize to update any layer.
		///
		/// The first resize only records the size of the map window in pixels and raises the
		/// first resize event. In subsequent calls the ViewCoordinatesReal is updated so that
		/// the new map window is centered on the existing one and the original image is not distorted.
		/// </summary>
		private void mapControl_SizeChanged(object sender,
											SizeChangedEventArgs e)
		{
			// The first resize happens before any view is set, so it only records the pixel size.
			// Scaling against a zero size would divide by zero.
			if (_firstResize)
			{
				// a control will get resized multiple times during initialization;
				// only the width and height matter here
				SizeOfMapWindowInPixels = new Size((int) ActualWidth, (int) ActualHeight);
				if (OnFirstResizeEvent != null)
				{
					OnFirstResizeEvent(this, null);
				}

				_firstResize = false;
				return;
			}

			updateMapWindowCoords();
		}

		/// <summary>
		/// Updates the view coordinates to match the current size of the control.
		///
		/// If no view has been set yet, the view is set to the bounding box of all layers.
		/// Otherwise the real width and height are scaled by the change in pixel size and
		/// the new map window is centered on the previous one, which preserves the aspect ratio.
		/// </summary>
		private void updateMapWindowCoords()
		{
			var activeRect = ViewCoordinatesReal;
			if (activeRect.IsEmpty)
			{
				ViewCoordinatesReal = boundingCoordsOfAllLayers();
			}
			else
			{
				// Only the widths<->heights change on a ViewCoordinatesReal
				// DO NOT MODIFY THIS WITHOUT REANALYSIS OF UNIT TEST RESULTS.... 9-26-12
				//
				// this is the point where the width and the height change from pixels to realistic calculations
				// *this is the CHANGE that needs to scale the different direction by a different amount
				activeRect = new Rect
				{
					Width = ActualWidth / SizeOfMapWindowInPixels.Width * ViewCoordinatesReal.Width,
					Height = ActualHeight / SizeOfMapWindowInPixels.Height * ViewCoordinatesReal.Height
					//map window should have the same aspect rato as the screen so no need to have the same distortion of the real degrees...also height is based off of a real degree of latitude
				};
				//
				// arbitrarily place the map window in the center of the last one
				activeRect.X = ViewCoordinatesReal.X + ViewCoordinatesReal.Width / 2 - activeRect.Width / 2;
				activeRect.Y = ViewCoordinatesReal.Y + ViewCoordinatesReal.Height / 2 - activeRect.Height / 2;

				if (ViewCoordinatesReal != activeRect)
				{
					// this updates the pixel size before the newly modifed ViewCordinatesReal is set down below...
					SizeOfMapWindowInPixels = new Size((int)ActualWidth, (int)ActualHeight);
					// set local values of ViewCoordinatesReal
					ViewCoordinatesReal = activeRect;
				}
			}

			SizeOfMapWindowInPixels = new Size((int) ActualWidth, (int) ActualHeight);
		}
		#endregion

		#region calculate envelope areas

		private Rect boundingCoordsOfAllInteractiveVectorLayers()
		{
			var allLayerEnvelope = Rect.Empty;
			if (ListOfInteractiveVectorLayers.Count > 0)
			{
				var layers = getAllInteractiveVectorLayers().Where(l => !l.Envelope.IsEmpty).ToList();
				if (layers.Count == 0)
				{
					return allLayerEnvelope;
				}
				var minX = layers.Select(l => l.Envelope.Left).Min();
				var maxX = layers.Select(l => l.Envelope.Right).Max();
				var minY = layers.Select(l => l.Envelope.Y).Min();
				var maxY = layers.Select(l => l.Envelope.Y + l.Envelope.Height).Max();
				// A NaN in any extreme means a layer envelope holds no usable number, so the whole
				// result is returned as empty.
				if (Double.IsNaN(minX) || Double.IsNaN(maxX) || Double.IsNaN(minY) || Double.IsNaN(maxY))
				{
					return allLayerEnvelope;
				}
				allLayerEnvelope = new Rect
				{
					X = minX,
					Y = minY,
					Width = maxX - minX,
					Height = maxY - minY
				};
			}
			return allLayerEnvelope;
		}

		private Rect boundingCoordsOfAllVectorLayers()
		{
			var allLayerEnvelope = Rect.Empty;
			var minX = double.MaxValue;
			var maxX = double.MinValue;
			var minY = double.MaxValue;
			var maxY = double.MinValue;
			
			if (ListOfVectorLayers.Count > 0)
			{
				var layers = getAllVectorLayers();

				var wasSet = false;
				for (int x = 0; x < layers.Count; x++)
				{
					// Empty envelopes are skipped. wasSet records whether any layer gave a real
					// envelope, because the double.MaxValue and MinValue seeds would otherwise
					// build a huge rectangle.
					if (layers[x].Envelope.IsEmpty) { continue; }
					wasSet = true;
					if (layers[x].Envelope.Left < minX) minX = layers[x].Envelope.Left;
					if (layers[x].Envelope.Right > maxX) maxX = layers[x].Envelope.Right;
					if (layers[x].Envelope.Y < minY) minY = layers[x].Envelope.Y;
					if (layers[x].Envelope.Y + layers[x].Envelope.Height > maxY)
						maxY = layers[x].Envelope.Y + layers[x].Envelope.Height;
				}
				if (!wasSet)
				{
					return allLayerEnvelope;
				}

				allLayerEnvelope = new Rect
				{
					X = minX,
					Y = minY,
					Width = maxX - minX,
					Height = maxY - minY
				};
			}
			return allLayerEnvelope;
		}

		private Rect boundingCoordsOfAllDrawingLayers()
		{
			var allLayerEnvelope = Rect.Empty;
			var minX = double.MaxValue;
			var maxX = double.MinValue;
			var minY = double.MaxValue;
			var maxY = double.MinValue;
			
			if (ListOfDrawingLayers.Count > 0)
			{
				var layers = getAllLayerImageVector();

				var wasSet = false;
				for (int x = 0; x < layers.Count; x++)
				{
					// Same rule as for vector layers. An empty envelope is skipped and wasSet
					// guards against an all-empty set.
					if (layers[x].Envelope.IsEmpty) { continue; }
					wasSet = true;
					if (layers[x].Envelope.Left < minX) minX = layers[x].Envelope.Left;
					if (layers[x].Envelope.Right > maxX) maxX = layers[x].Envelope.Right;
					if (layers[x].Envelope.Y < minY) minY = layers[x].Envelope.Y;
					if (layers[x].Envelope.Y + layers[x].Envelope.Height > maxY)
						maxY = layers[x].Envelope.Y + layers[x].Envelope.Height;
				}
				if (!wasSet)
				{
					return allLayerEnvelope;
				}

				allLayerEnvelope = new Rect
				{
					X = minX,
					Y = minY,
					Width = maxX - minX,
					Height = maxY - minY
				};
			}
			return allLayerEnvelope;
		}

		private Rect boundingCoordsOfAllRasterLayers()
		{
			var allLayerEnvelope = Rect.Empty;
			if (ListOfRasterLayers.Count > 0)
			{
				var layers = getAllLayerRaster();
				for (var i = 0; i < layers.Count; i++)
				{
					// The first non-empty envelope seeds the union. Empty envelopes before it are
					// skipped so they do not take part in the union.
					if (allLayerEnvelope.IsEmpty)
					{
						if (!layers[i].Envelope.IsEmpty)
						{
							allLayerEnvelope = new Rect(layers[i].Envelope.Location, layers[i].Envelope.Size);
							continue;
						}
					}

					// Once seeded, every following envelope, empty or not, goes through
					// GeoRectangle.Union.
					allLayerEnvelope = GeoRectangle.Union(allLayerEnvelope, layers[i].Envelope);
				}
			}
			return allLayerEnvelope;
		}

		private Rect boundingCoordsOfAllLayers()
		{
            // With no layer of any of these four kinds there is nothing to fit, and the empty
            // result makes callers keep or derive the view elsewhere.
            if (ListOfDrawingLayers.Count == 0 &&
				ListOfRasterLayers.Count == 0 &&
				ListOfInteractiveVectorLayers.Count == 0 &&
				ListOfVectorLayers.Count == 0)
			{
				// nothing to do since no layers have been added.
				return Rect.Empty;
			}

			// check both ends of constructing the list of layers
			// first start with the drawn objects
			var allDrawingLayerEnvelope = boundingCoordsOfAllDrawingLayers();
			// next, check the single drawn objects
			var allInteractiveVectorLayerEnvelope = boundingCoordsOfAllInteractiveVectorLayers();
			var allVectorLayerEnvelope = boundingCoordsOfAllVectorLayers();
			// then check the underlying raster layers
			var allRasterLayerEnvelope = boundingCoordsOfAllRasterLayers();

			// total all the bounding rectangles together
			var allLayerEnvelope = Rect.Empty;
			if (!allDrawingLayerEnvelope.IsEmpty)
			{
				allLayerEnvelope = allDrawingLayerEnvelope;
			}
			if (!allRasterLayerEnvelope.IsEmpty)
			{
				allLayerEnvelope = allLayerEnvelope.IsEmpty ? allRasterLayerEnvelope : GeoRectangle.Union(allRasterLayerEnvelope, allLayerEnvelope);
			}
			if (!allInteractiveVectorLayerEnvelope.IsEmpty)
			{
				allLayerEnvelope = allLayerEnvelope.IsEmpty ? allInteractiveVectorLayerEnvelope : GeoRectangle.Union(allInteractiveVectorLayerEnvelope, allLayerEnvelope);
			}
			if (!allVectorLayerEnvelope.IsEmpty)
			{
				allLayerEnvelope = allLayerEnvelope.IsEmpty ? allVectorLayerEnvelope : GeoRectangle.Union(allVectorLayerEnvelope, allLayerEnvelope);
			}

			if (allLayerEnvelope == Rect.Empty)
				return Rect.Empty;

			// set the ViewCoordinates accordingly..use the values that are causing the smallest envelope.
			return GeoRectangle.MinimumSetDimensionBoundingCoordinates(new Size((int)ActualWidth, (int)ActualHeight), allLayerEnvelope);
		}
		#endregion

		#region mouse action handling

		/// <summary>
		/// Returns the map scale, i.e. real distance per distance on the screen.
		/// </summary>
		public double GetMapScale()
		{
			var realWidth = ViewCoordinatesReal.Width;
			// Reads the screen DPI through the non-public SystemParameters.Dpi property found at
			// startup.
			var dpi = (int)DPIPROPERTY.GetValue(null, null);
			// Converts the control width from pixels to meters, at 2.54 cm per inch. 960 pixels at
			// 96 DPI is 10 inches, which is 0.254 m.
			var screenWidthInMeters = ActualWidth / dpi * 2.54 / 100;
			// A zero width would divide by zero, so the scale is reported as 0 in that case.
			if (screenWidthInMeters == 0)
			{
				return 0;
			}
			return realWidth / screenWidthInMeters;
		}

		private void mapControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (CoordinateConverter == null)
				return;

			var currPointD = CoordinateConverter.PixelToReal_Point(new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y));
			switch (ActualCursorType)
			{
				case MappingCursorType.InspectArea:
				case MappingCursorType.InspectAreaPlus:
				case MappingCursorType.InspectAreaMinus:
					// close the area and inspect inside it
					inspectArea_DoubleClick(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e, true);
					break;
				case MappingCursorType.InspectAreaOutside:
					// close the area and inspect outside it
					inspectArea_DoubleClick(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e, false);
					break;
			}
		}

		private void mapControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.MiddleButton == MouseButtonState.Pressed)
			{
				// The ?? keeps the first saved override if a second middle press comes before the
				// release. A null override is saved as the enum's default value, so the saved
				// field is never null after a middle press.
				_typeOfCursorOverridePriorToMiddleMouseDown = _typeOfCursorOverridePriorToMiddleMouseDown ?? TypeOfCursorOverride.GetValueOrDefault();
				TypeOfCursorOverride = MappingCursorType.Pan;
				setCursorIcon();
			}
		}

		private void mapControl_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (CoordinateConverter == null)
				return;
			var currPointD = CoordinateConverter.PixelToReal_Point(new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y));
			switch (ActualCursorType)
			{
				case MappingCursorType.Magnifier:
					{
						if (e.LeftButton == MouseButtonState.Pressed)
						{
							zoomBox_MouseDown(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y));
						}
						break;
					}
				case MappingCursorType.Pan:
					_panValues.MouseDownTrue = true;
					_panValues.PinnedPoint_Real = currPointD;
					_panValues.PinnedPoint_Pixel = new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y);
					_panValues.MapWindowCoords = ViewCoordinatesReal;
					break;
				case MappingCursorType.InspectPoint:
					{
						var args = new OnInspectEventArgs
						{
							location_Pixel = new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y),
							location_Real = currPointD,
							InspectionType = "InspectPoint"
						};

						if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
							Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
						{
							// keep previously selected things turned on...
							args.ClearPreviousSelections = false;
						}
						if (Keyboard.GetKeyStates(Key.LeftShift) == KeyStates.Down ||
							Keyboard.GetKeyStates(Key.RightShift) == KeyStates.Down)
						{
							// select everything up to this point
							args.SelectToHere = true;
						}

						if (OnInspectEvent != null)
						{
							OnInspectEvent(this, args);
						}
						break;
					}
				case MappingCursorType.InspectPass:
					{
						var args = new OnInspectEventArgs
						{
							location_Pixel = new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y),
							location_Real = currPointD,
							InspectionType = "InspectPass"
						};

						if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
							Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
						{
							// keep previously selected things turned on...
							args.ClearPreviousSelections = false;
						}

						if (OnInspectEvent != null)
						{
							OnInspectEvent(this, args);
						}

						break;
					}
				case MappingCursorType.InspectHeading:
					// pin the start point, wait till the user lets off the mouse button
					inspectHeading_MouseDown(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.InspectBox:
				case MappingCursorType.InspectBoxPlus:
				case MappingCursorType.InspectBoxMinus:
					// pin the corner, wait till the user lets off the mouse button
					inspectBox_MouseDown(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.InspectCircle:
				case MappingCursorType.InspectCirclePlus:
				case MappingCursorType.InspectCircleMinus:
					// pin the center, wait till the user lets off the mouse button
					inspectCircle_MouseDown(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.InspectArea:
				case MappingCursorType.InspectAreaPlus:
				case MappingCursorType.InspectAreaMinus:
				case MappingCursorType.InspectAreaOutside:
					// add a point, wait till the user double clicks to close the area
					inspectArea_MouseDown(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.InspectAreaFreehand:
				case MappingCursorType.InspectAreaFreehandPlus:
				case MappingCursorType.InspectAreaFreehandMinus:
					// open up a new boundary
					inspectAreaFreehand_MouseDown(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.InspectAreaMagicWand:
				case MappingCursorType.InspectAreaMagicWandPlus:
				case MappingCursorType.InspectAreaMagicWandMinus:
					// report the initial point of the magic wand
					inspectAreaMagicWand_MouseDown(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.PickPoint:
					// report a picked location
					{
						var args = new OnPointPickedEventArgs
						{
							location_Real = currPointD
						};

						if (OnPointPickedEvent != null)
						{
							OnPointPickedEvent(this, args);
						}

						break;
					}
				case MappingCursorType.EyeDropper:
					// report a picked location & button
					processEyeDropper(currPointD, e.ChangedButton);

					break;
				case MappingCursorType.PaintBrush:
					// report a picked location & button
					processPaintBrush(currPointD, e.ChangedButton);

					break;
				case MappingCursorType.PaintBucket:
					// report a picked location & button
					processPaintBucket(currPointD, e.ChangedButton);

					break;
				case MappingCursorType.Ruler:
					// add a point to the measured path
					ruler_MouseDown(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
			}

			if (TypeOfCursorOverride == null)
			{
				if (OnMouseDownEvent != null)
				{
					OnMouseDownEvent(this, new OnMouseUpOrDownEventArgs
					{
						location_Pixel = new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y),
						location_Real = currPointD,
						MouseEventArgs = e
					});
				}
			}
		}

		void processEyeDropper(Point currPointD, MouseButton pressedButton)
		{
			// report a picked location & button
			var args = new OnPointPickedEventArgs
			{
				location_Real = currPointD,
				PressedButton = pressedButton,
			};

			if (OnEyeDropperEvent != null)
			{
				OnEyeDropperEvent(this, args);
			}

		}

		void processPaintBrush(Point currPointD, MouseButton pressedButton)
		{
			// report a picked location & button
			var args = new OnPointPickedEventArgs
			{
				location_Real = currPointD,
				PressedButton = pressedButton,
			};

			if (OnPaintBrushEvent != null)
			{
				OnPaintBrushEvent(this, args);
			}

		}

		void processPaintBucket(Point currPointD, MouseButton pressedButton)
		{
			// report a picked location & button
			var args = new OnPointPickedEventArgs
			{
				location_Real = currPointD,
				PressedButton = pressedButton,
			};

			if (OnPaintBucketEvent != null)
			{
				OnPaintBucketEvent(this, args);
			}

		}

		/// <summary>
		/// Call this event when the mouse button is released from being down.
		/// </summary>
		private void mapControl_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (CoordinateConverter == null)
				return;

			// Restores the tool that was active before the middle button panned the map. This runs
			// before the switch below, so the release is handled by the restored tool, not by Pan.
			if (_typeOfCursorOverridePriorToMiddleMouseDown != null && e.ChangedButton == MouseButton.Middle)
			{
				TypeOfCursorOverride = _typeOfCursorOverridePriorToMiddleMouseDown;
				_typeOfCursorOverridePriorToMiddleMouseDown = null;
				setCursorIcon();
			}

			var currPointD = CoordinateConverter.PixelToReal_Point(new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y));
			switch (ActualCursorType)
			{
				case MappingCursorType.Magnifier:
					{
						if (e.ChangedButton == MouseButton.Left)
						{
							var zoomedBox = zoomBox_MouseUp(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
							if (!zoomedBox)
							{
								ZoomMapWindowIn(currPointD, true);
							}
						}
						else if (e.ChangedButton == MouseButton.Right)
						{
							ZoomMapWindowIn(currPointD, false);
						}
						break;
					}
				case MappingCursorType.MagnifierMinus:
					{
						ZoomMapWindowIn(currPointD, false);
						break;
					}
				case MappingCursorType.Pan:
					// finished panning...
					_panValues.MouseDownTrue = false;
					break;
				case MappingCursorType.InspectPass:
					{
						var args = new OnInspectEventArgs
						{
							location_Pixel = new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y),
							location_Real = currPointD,
							InspectionType = "InspectPassMouseUp"
						};

						if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
							Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
						{
							// keep previously selected things turned on...
							args.ClearPreviousSelections = false;
						}

						if (OnInspectEvent != null)
						{
							OnInspectEvent(this, args);
						}

						break;
					}
				case MappingCursorType.InspectHeading:
					inspectHeading_MouseUp(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.InspectBox:
				case MappingCursorType.InspectBoxPlus:
				case MappingCursorType.InspectBoxMinus:
					inspectBox_MouseUp(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.InspectCircle:
				case MappingCursorType.InspectCirclePlus:
				case MappingCursorType.InspectCircleMinus:
					inspectCircle_MouseUp(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.InspectArea:
				case MappingCursorType.InspectAreaPlus:
				case MappingCursorType.InspectAreaMinus:
				case MappingCursorType.InspectAreaOutside:
					inspectArea_MouseUp(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.InspectAreaFreehand:
				case MappingCursorType.InspectAreaFreehandPlus:
				case MappingCursorType.InspectAreaFreehandMinus:
					inspectAreaFreehand_MouseUp(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.Ruler:
					ruler_MouseUp(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
			}

			if (TypeOfCursorOverride == null)
			{
				if (OnMouseUpEvent != null)
				{
					OnMouseUpEvent(this, new OnMouseUpOrDownEventArgs
					{
						location_Pixel = new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y),
						location_Real = currPointD,
						MouseEventArgs = e
					});
				}
			}
		}

		private void mapControl_MouseMove(object sender, MouseEventArgs e)
		{
			if (CoordinateConverter == null)
				return;

			// The middle button can be released outside the control, so no MouseUp arrives here.
			// The first move with the button released restores the saved tool instead.
			if (e.MiddleButton == MouseButtonState.Released && _typeOfCursorOverridePriorToMiddleMouseDown != null)
			{
				TypeOfCursorOverride = _typeOfCursorOverridePriorToMiddleMouseDown;
				_typeOfCursorOverridePriorToMiddleMouseDown = null;
				setCursorIcon();
			}

			var currPointD = CoordinateConverter.PixelToReal_Point(new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y));
			// Probably the best bet always to convert between pixel and lat/long using CoordConverter.

			switch (ActualCursorType)
			{
				case MappingCursorType.Magnifier:
					// if the left mouse button is down, draw a selection rectangle
					if (e.LeftButton == MouseButtonState.Pressed)
					{
						zoomBox_MouseMove(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					}
					break;
				case MappingCursorType.Pan:
					// If panning, the mouse must be down to get to this point
					// Real to pixel ratio.
					if (MouseHelpers.PressedMouseButtons != MouseButtonType.None && _panValues.MouseDownTrue)
					{
						// Converts the pixel drag into real units from the window at pan start.
						// With a width of 1000 units over 500 pixels, a 50 pixel drag moves the
						// view 100 units.
						var xDeltaReal = ViewCoordinatesReal.Width *
										 (e.GetPosition(gridView).X - _panValues.PinnedPoint_Pixel.X) / ActualWidth;
						var yDeltaReal = ViewCoordinatesReal.Height *
										 (e.GetPosition(gridView).Y - _panValues.PinnedPoint_Pixel.Y) / ActualHeight;

						// notice as the mouse goes negative it drags to the east so the entire envelope has to go -, second the mouse
						// is going negative in that direction so do it again
						ViewCoordinatesReal =
							new Rect(
								_panValues.MapWindowCoords.X - xDeltaReal,
								_panValues.MapWindowCoords.Y + yDeltaReal,
								ViewCoordinatesReal.Width, ViewCoordinatesReal.Height);
					}
					break;
				case MappingCursorType.InspectPass:
					{
						var args = new OnInspectEventArgs
						{
							location_Pixel = new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y),
							location_Real = currPointD,
							InspectionType = "InspectPassMouseMove",
							MouseArgs = e
						};

						if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
							Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
						{
							// keep previously selected things turned on...
							args.ClearPreviousSelections = false;
						}

						if (OnInspectEvent != null)
						{
							OnInspectEvent(this, args);
						}

						break;
					}
				case MappingCursorType.InspectHeading:
					inspectHeading_MouseMove(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.InspectBox:
				case MappingCursorType.InspectBoxPlus:
				case MappingCursorType.InspectBoxMinus:
					inspectBox_MouseMove(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.InspectCircle:
				case MappingCursorType.InspectCirclePlus:
				case MappingCursorType.InspectCircleMinus:
					inspectCircle_MouseMove(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.InspectArea:
				case MappingCursorType.InspectAreaPlus:
				case MappingCursorType.InspectAreaMinus:
				case MappingCursorType.InspectAreaOutside:
					inspectArea_MouseMove(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.InspectAreaFreehand:
				case MappingCursorType.InspectAreaFreehandPlus:
				case MappingCursorType.InspectAreaFreehandMinus:
					inspectAreaFreehand_MouseMove(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
				case MappingCursorType.PaintBrush:
					// only if the button is pressed
					if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
					{
						if (OnPaintBrushEvent != null)
						{
							var pressedButton = MouseButton.XButton2;
							if (e.LeftButton == MouseButtonState.Pressed)
								pressedButton = MouseButton.Left;
							else if (e.RightButton == MouseButtonState.Pressed)
								pressedButton = MouseButton.Right;
							else if (e.MiddleButton == MouseButtonState.Pressed)
								pressedButton = MouseButton.Middle;
							else if (e.XButton1 == MouseButtonState.Pressed)
								pressedButton = MouseButton.XButton1;
							else if (e.XButton2 == MouseButtonState.Pressed)
								pressedButton = MouseButton.XButton2;
							OnPaintBrushEvent(this,
								new OnPointPickedEventArgs {location_Real = currPointD, PressedButton = pressedButton});
						}
					}
					break;
				case MappingCursorType.Ruler:
					ruler_MouseMove(currPointD, new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y), e);
					break;
			}

			// Raw mouse events reach listeners only when no override is active, so a temporary
			// tool such as middle-button pan hides them.
			if (TypeOfCursorOverride == null)
			{
				if (OnMouseMoveEvent != null)
				{
					OnMouseMoveEvent(this, new OnMouseMoveEventArgs
					{
						location_Pixel = new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y),
						location_Real = currPointD,
						MouseEventArgs = e
					});
				}
			}

			if (ShowCrosshairs)
				SetCrosshairs(currPointD);
		}

		/// <summary>
		/// Call this event when the client rotates the mouse wheel.
		/// Each step of the wheel zooms in or out by a factor of two around the mouse position,
		/// unless the control or alt key is down.
		/// </summary>
		/// <param name="sender">The object who raises the event.</param>
		/// <param name="e">Information about the event.</param>
		private void mapControl_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (CoordinateConverter == null)
				return;

			// The wheel handling can change the cursor mode, so it is saved here and restored
			// after the zoom.
			var mouseCursorMode = TypeOfCursor; // save off the mouse cursor because it is changing in very weird and unpredictable ways at this point

			var currPointD = CoordinateConverter.PixelToReal_Point(new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y));
			// Control or Alt turns off the wheel zoom so listeners can use the wheel for other
			// things. The event is still raised.
			if (!Keyboard.IsKeyDown(Key.LeftCtrl) &&
				!Keyboard.IsKeyDown(Key.RightCtrl) &&
				!Keyboard.IsKeyDown(Key.LeftAlt) &&
				!Keyboard.IsKeyDown(Key.RightAlt))
			{
				if (e.Delta >= 1)
				{
					ZoomMapWindowIn(currPointD, true);
				}
				else if (e.Delta <= -1)
				{
					ZoomMapWindowIn(currPointD, false);
				}

				TypeOfCursor = mouseCursorMode;
			}
			if (OnMouseWheelEvent == null)
				return;

			OnMouseWheelEvent(this, new OnMouseWheelEventArgs
			{
				location_Pixel = new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y),
				location_Real = currPointD,
				Delta = e.Delta
			});
		}

		private void mapControl_MouseEnter(object sender, MouseEventArgs e)
		{
			// Taking focus on mouse enter lets arrow keys, plus, minus and modifier keys reach
			// this control without a click.
			Focus();
		}

		private void mapControl_MouseLeave(object sender, MouseEventArgs e)
		{
			if (ShowCrosshairs && HideCrosshairsOnMouseLeave)
			{
				DeleteCrosshairsLayer();
			}

			if (OnMouseLeaveEvent != null) OnMouseLeaveEvent(this, e);
		}

		/// <summary>
		/// If an object is to be drawn forever, there must be an algorithm
		/// to constantly move the window around whenever an object is drawn
		/// within a certain distance of the window edge.
		/// </summary>
		/// <param name="point"></param>
		private void scrollEdgeAwayFromCoordinate(Point point)
		{
			var rectMapWindow = new Rect(ViewCoordinatesReal.Location, ViewCoordinatesReal.Size);
			// scroll to the left
			const float arbitraryDistanceFactor = 0.025f;
			// A point within 1/20 of the window from an edge scrolls the view by 2.5% toward that
			// side. With a width of 1000, X within 50 of the left edge moves the view left by 25.
			if (point.X < (rectMapWindow.X + rectMapWindow.Width / 20))
			{
				rectMapWindow.X -= arbitraryDistanceFactor * rectMapWindow.Width;
			}
			// scroll to the right
			else if (point.X > (rectMapWindow.X + 19 * rectMapWindow.Width / 20))
			{
				rectMapWindow.X += arbitraryDistanceFactor * rectMapWindow.Width;
			}
			// scroll up
			if (point.Y < (rectMapWindow.Y + rectMapWindow.Height / 20))
			{
				rectMapWindow.Y -= arbitraryDistanceFactor * rectMapWindow.Height;
			}
			// scroll down
			else if (point.Y > (rectMapWindow.Y + 19 * rectMapWindow.Height / 20))
			{
				rectMapWindow.Y += arbitraryDistanceFactor * rectMapWindow.Height;
			}
			ViewCoordinatesReal = rectMapWindow;
		}

		#region zoon box methods

		private void zoomBox_MouseDown(Point currPointD, Point currPoint)
		{
			// start the zoom
			_zoomBoxPinPoint = currPointD;
		}

		private void zoomBox_MouseMove(Point currPointD, Point currPoint, MouseEventArgs e)
		{
			// if the left mouse button is down, then draw a selection box
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				const double minHighLightDistance = 10;
				// make sure the mouse move is far enough away to justify highlighting something...
				if (Math.Abs(currPointD.X - _zoomBoxPinPoint.X) > minHighLightDistance &&
					Math.Abs(currPointD.Y - _zoomBoxPinPoint.Y) > minHighLightDistance)
				{
					var minX = Math.Min(currPointD.X, _zoomBoxPinPoint.X);
					var minY = Math.Min(currPointD.Y, _zoomBoxPinPoint.Y);
					var maxX = minX + Math.Abs(currPointD.X - _zoomBoxPinPoint.X);
					var maxY = minY + Math.Abs(_zoomBoxPinPoint.Y - currPointD.Y);
					var boundaryList = new List<Point>
					{
						new Point(minX, minY),
						new Point(maxX, minY),
						new Point(maxX, maxY),
						new Point(minX, maxY)
					};
					SetInspectionArea(boundaryList);
					if (OnSelectedAreaChangedEvent != null)
					{
						// Reports the box area in real units squared. A 30 x 20 box reports 600.
						OnSelectedAreaChangedEvent(this, (maxX - minX) * (maxY - minY));
					}
				}

				// see if we need to scroll
				scrollEdgeAwayFromCoordinate(currPointD);
			}
		}

		/// <summary>
		/// If the user zooms into a tiny little box, throw away the box and continue with the zoom.
		/// </summary>
		/// <param name="currPointD"></param>
		/// <param name="currPoint"></param>
		/// <param name="e"></param>
		/// <returns>true if the view was zoomed to the box</returns>
		private bool zoomBox_MouseUp(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
			var zoomedBox = false;
			if (e.ChangedButton == MouseButton.Left)
			{
				// This threshold is in real units, not pixels. A drag of 10 units or less on
				// either axis counts as a click, and the caller then zooms in one step at that
				// point.
				const double minDragDistance = 10;
				// make sure the mouse up is far enough away to justify cancelling the zoom before it starts...
				if (Math.Abs(currPointD.X - _zoomBoxPinPoint.X) > minDragDistance &&
					Math.Abs(currPointD.Y - _zoomBoxPinPoint.Y) > minDragDistance)
				{
					var minX = Math.Min(currPointD.X, _zoomBoxPinPoint.X);
					var minY = Math.Min(currPointD.Y, _zoomBoxPinPoint.Y);

					var rectDrawZoomBox = new Rect(new Point(minX, minY),
						new Size(Math.Abs(currPointD.X - _zoomBoxPinPoint.X), Math.Abs(_zoomBoxPinPoint.Y - currPointD.Y)));

					// Grows the box along one axis to the control's aspect ratio so the zoomed
					// view is not distorted. A 100 x 100 box on a 400 x 800 control (ratio 2)
					// becomes 100 wide and 200 tall, centered on the box.
					var grxModelHeightToWidthAspectRatio = ActualHeight / ActualWidth;
					if (rectDrawZoomBox.Height / rectDrawZoomBox.Width > grxModelHeightToWidthAspectRatio)
					{
						var overAchievedWidth = rectDrawZoomBox.Width;
						rectDrawZoomBox.Width = rectDrawZoomBox.Height / grxModelHeightToWidthAspectRatio;
						rectDrawZoomBox.X += overAchievedWidth / 2 - rectDrawZoomBox.Width / 2;
					}
					else
					{
						var overAchievedHeight = rectDrawZoomBox.Height;
						rectDrawZoomBox.Height = rectDrawZoomBox.Width * grxModelHeightToWidthAspectRatio;
						rectDrawZoomBox.Y += overAchievedHeight / 2 - rectDrawZoomBox.Height / 2;
					}

					ViewCoordinatesReal = rectDrawZoomBox;
					// Syncs the recorded pixel size after the new view has been set.
					updateMapWindowCoords();

					zoomedBox = true;
				}

				// clean up the box where the zoom would have been...
				DeleteInspectionAreaLayer();
			}

			return zoomedBox;
		}

		#endregion zoon box methods

		#region inspectBox methods

		private void inspectBox_MouseDown(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				// start the inspect box...if the pin point has not been set do so now
				if (_inspectBoxPinPoint.X < 0 && _inspectBoxPinPoint.Y < 0)
				{
					// snap to raster before setting the pin point
					if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
					{
						_inspectBoxPinPoint = snapPointToRaster(currPointD, RasterToSnapTo);
					}
					else
					{
						_inspectBoxPinPoint = currPointD;
					}
				}
			}
			else
			{
				ClearSelection();
			}
		}

		public void ClearSelection()
		{
			DeleteInspectionAreaLayer();
			_inspectBoxPinPoint = new Point(-1, -1);

			DeleteSelectionLayer();
			if (SelectionClearedEvent != null)
				SelectionClearedEvent(this, new EventArgs());
		}

		private void inspectBox_MouseMove(Point currPointD, Point currPoint, MouseEventArgs e)
		{
			// if the left mouse button is down, then draw a selection box
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				// snap prior to making a rectangle
				if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
				{
					currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
				}

				const double minHighLightDistance = 2;
				//make sure the mouse move is far enough away to justify highlighting something...
				if (Math.Abs(currPointD.X - _inspectBoxPinPoint.X) > minHighLightDistance &&
					Math.Abs(currPointD.Y - _inspectBoxPinPoint.Y) > minHighLightDistance)
				{
					var minX = Math.Min(currPointD.X, _inspectBoxPinPoint.X);
					var minY = Math.Min(currPointD.Y, _inspectBoxPinPoint.Y);
					var maxX = minX + Math.Abs(currPointD.X - _inspectBoxPinPoint.X);
					var maxY = minY + Math.Abs(_inspectBoxPinPoint.Y - currPointD.Y);

					var boundaryList = new List<Point>
					{
						new Point(minX, minY),
						new Point(maxX, minY),
						new Point(maxX, maxY),
						new Point(minX, maxY)
					};
					SetInspectionArea(boundaryList);
				}

				// see if we need to scroll
				scrollEdgeAwayFromCoordinate(currPointD);
			}
		}

		/// <summary>
		/// Finishes the inspection box and reports the selected rectangle.
		/// </summary>
		/// <param name="currPointD"></param>
		/// <param name="currPoint"></param>
		/// <param name="e"></param>
		private void inspectBox_MouseUp(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				const double minSelectionDistance = 2;
				// make sure the mouse up is far enough away to justify cancelling the inspection before it starts...
				if (Math.Abs(currPointD.X - _inspectBoxPinPoint.X) > minSelectionDistance &&
					Math.Abs(currPointD.Y - _inspectBoxPinPoint.Y) > minSelectionDistance)
				{
					// snap to the raster layer if we have one
					if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
					{
						currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
					}

					// don't do an inspection when a single point gets clicked
					if (currPointD.X != _inspectBoxPinPoint.X && currPointD.Y != _inspectBoxPinPoint.Y)
					{
						if (OnInspectEvent != null)
						{
							var args = new OnInspectEventArgs
							{
								location_Pixel = new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y),
								location_Real = currPointD,
								InspectionType = "InspectBox",
								Rectangle_Real = new Rect(new Point(Math.Min(currPointD.X, _inspectBoxPinPoint.X), Math.Max(currPointD.Y, _inspectBoxPinPoint.Y)), new Size(Math.Abs(currPointD.X - _inspectBoxPinPoint.X), Math.Abs(_inspectBoxPinPoint.Y - currPointD.Y)))
							};

							if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
								Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
							{
								// keep previously selected things turned on...
								args.ClearPreviousSelections = false;
							}

							OnInspectEvent(this, args);
						}
					}

					// Fire an area selected event also...
					if (RectangleAreaSelectedEvent != null)
					{
						RectangleAreaSelectedEvent(this,
							new OnRectangleAreaSelectedEventArgs()
							{ Rectangle = new Rect(_inspectBoxPinPoint, currPointD), ModifierKeysKeyDown = Keyboard.Modifiers });
					}
				}

				// clean up the box
				DeleteInspectionAreaLayer();

				// finished inspecting
				_inspectBoxPinPoint = new Point(-1, -1);
				// redraw to finish setting the points.
				refreshView();
			}
		}

		#endregion inspectBox methods

		#region inspectCircle methods

		private void inspectCircle_MouseDown(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				// start the circle
				if (_areaCircleCenter.X < 0 && _areaCircleCenter.Y < 0)
				{
					// check for snapping to a raster
					if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
					{
						_areaCircleCenter = snapPointToRaster(currPointD, RasterToSnapTo);
					}
					else
					{
						_areaCircleCenter = currPointD;
					}
					_areaCircleBoundary = new List<Point>();
				}
				// the boundary is drawn on each mouse move
			}
			else // a right or middle mouse button
			{
				// clear out anything pending...
				DeleteInspectionAreaLayer();
				DeleteSelectionLayer();
				_areaCircleCenter = new Point(-1, -1);
				_areaCircleBoundary = null;
				// notify interested parties
				if (SelectionClearedEvent != null)
					SelectionClearedEvent(this, new EventArgs());
				// notify interested parties
				if (SelectionClearedEvent != null)
					SelectionClearedEvent(this, new EventArgs());
			}

			// create a freehand boundary at the same time
			if (e.ChangedButton == MouseButton.Left)
			{
				// snap to a raster if selected
				if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
				{
					currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
				}
				_areaFreehandBoundary = new List<Point>
				{
					currPointD
				};
			}
		}

		private void inspectCircle_MouseMove(Point currPointD, Point currPoint, MouseEventArgs e)
		{
			// if the left mouse button is down, then draw the circle
			if (_areaCircleBoundary != null && e.LeftButton == MouseButtonState.Pressed)
			{
				// Without snapping, the circle must have a radius of more than 2 real units before
				// it is drawn. With snapping the threshold is one raster cell.
				var pixelSize = Math.Pow(2, 1);
				if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
				{
					// snap to raster first
					currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
					pixelSize = getLayerRaster(RasterToSnapTo).PixelSize;
				}
				//make sure the mouse move is far enough away to justify highlighting something...
				if (Math.Pow(currPointD.X - _areaCircleCenter.X, 2) + Math.Pow(currPointD.Y - _areaCircleCenter.Y, 2) > Math.Pow(pixelSize, 2))
				{
					var radius = GeoCalcs.Distance(currPointD, _areaCircleCenter);
					var listOfPoints = new List<Point>();
					// Places a point every 10 degrees, 36 in all. When snapping is on, duplicate
					// snapped points are skipped and the gaps are filled along cell edges.
					for (var i = 0; i < 360; i += 10)
					{
						var point = GeoCalcs.MovePoint(_areaCircleCenter, i, radius);
						if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
						{
							point = snapPointToRaster(point, RasterToSnapTo);
						}
						if (i == 0)
						{
							listOfPoints.Add(point);
						}
						else if (!listOfPoints.Contains(point))
						{
							// mouses functions only go to whole ints so interpolate between points
							if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
							{
								var segment = snapPathBetweenPoints(listOfPoints[listOfPoints.Count - 1], point, RasterToSnapTo);
								listOfPoints.AddRange(segment);
							}
							else
							{
								listOfPoints.Add(point);
							}
						}
						// At the last angle the closing segment back to the first point is added,
						// but only when snapping is on.
						if (i == 350)
						{
							if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
							{
								var segment = snapPathBetweenPoints(listOfPoints[listOfPoints.Count - 1], listOfPoints[0], RasterToSnapTo);
								listOfPoints.AddRange(segment);
							}
						}
					}
					// remove the last point
					listOfPoints.RemoveAt(listOfPoints.Count - 1);
					_areaCircleBoundary = listOfPoints;

					SetInspectionArea(_areaCircleBoundary);
					scrollEdgeAwayFromCoordinate(currPointD);
					refreshView();
				}
			}
		}

		/// <summary>
		/// Finishes the circle and reports it as the selected polygon. A circle that is too small is thrown away.
		/// </summary>
		/// <param name="currPointD"></param>
		/// <param name="currPoint"></param>
		/// <param name="e"></param>
		private void inspectCircle_MouseUp(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				const double minSelectionDistance = 0.5; // in meters
				// make sure the mouse up is far enough away to justify cancelling the inspection before it starts...
				if (Math.Abs(currPointD.X - _areaCircleCenter.X) > minSelectionDistance &&
					Math.Abs(currPointD.Y - _areaCircleCenter.Y) > minSelectionDistance)
				{
					if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
					{
						currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
					}
					if (PolygonAreaSelectedEvent != null)
					{
						// Reports the boundary drawn by the last mouse move. The snapped release
						// point is not part of it.
						PolygonAreaSelectedEvent(this,
							new OnPolygonAreaSelectedEventArgs()
							{ Boundary = _areaCircleBoundary, ModifierKeysKeyDown = Keyboard.Modifiers });
					}
				}
				else
				{
					Console.WriteLine(@"Circle too small");
				}

				// clean up the circle
				DeleteInspectionAreaLayer();

				_areaCircleCenter = new Point(-1, -1);
				refreshView();
			}
		}

		#endregion inspectCircle methods

		#region inspectheading methods

		private void inspectHeading_MouseDown(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
			// if the pin point has not been set do so now, without any snapping
			if (_inspectHeadingPinPoint.X < 0 && _inspectHeadingPinPoint.Y < 0)
			{
				_inspectHeadingPinPoint = currPointD;
				AddDrawingLayer("zInspectHeading");
			}
		}

		private void inspectHeading_MouseMove(Point currPointD, Point currPoint, MouseEventArgs e)
		{
			// if the left mouse button is down, then draw the heading line
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				const double minHighLightDistance = 2;
				//make sure the mouse move is far enough away to justify highlighting something...
				if (Math.Pow(currPointD.X - _inspectHeadingPinPoint.X, 2) + Math.Pow(currPointD.Y - _inspectHeadingPinPoint.Y, 2) > Math.Pow(minHighLightDistance, 2))
				{
					var shapeLine = new ShapeLine(
						new Point(_inspectHeadingPinPoint.X, _inspectHeadingPinPoint.Y),
						new Point(currPointD.X, currPointD.Y), Colors.Blue,
						1, DashStyles.Dash, PenLineCap.Triangle, "InspectHeading");

					SetLine("zInspectHeading", shapeLine);
					refreshView();
				}

				// see if we need to scroll
				scrollEdgeAwayFromCoordinate(currPointD);
			}
		}

		/// <summary>
		/// Finishes the heading line and reports its heading.
		/// </summary>
		/// <param name="currPointD"></param>
		/// <param name="currPoint"></param>
		/// <param name="e"></param>
		private void inspectHeading_MouseUp(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
			const double minSelectionDistance = 2;
			// make sure the mouse up is far enough away to justify the inspection
			if (e.ChangedButton == MouseButton.Left &&
				Math.Pow(currPointD.X - _inspectHeadingPinPoint.X, 2) + Math.Pow(currPointD.Y - _inspectHeadingPinPoint.Y, 2) > Math.Pow(minSelectionDistance, 2))
			{
				// A perfectly horizontal or vertical line is not reported, even though it is long
				// enough to be drawn.
				if (currPointD.X != _inspectHeadingPinPoint.X && currPointD.Y != _inspectHeadingPinPoint.Y)
				{
					var shapeLine = new ShapeLine(
						new Point(_inspectHeadingPinPoint.X, _inspectHeadingPinPoint.Y),
						new Point(currPointD.X, currPointD.Y), Colors.Red,
						1, DashStyles.Dash, PenLineCap.Triangle, "InspectHeading");

					SetLine("zInspectHeading", shapeLine);
					refreshView();

					// fire event
					var args = new OnInspectEventArgs
					{
						Heading = points2Bearing(_inspectHeadingPinPoint.X, _inspectHeadingPinPoint.Y, currPointD.X,
							currPointD.Y),
						InspectionType = "InspectHeading"
					};
					if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
						Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
					{
						// keep previously selected things turned on...
						args.ClearPreviousSelections = false;
					}

					OnInspectEvent?.Invoke(this, args);
				}

				// clean up the heading line
				DeleteDrawingLayer("zInspectHeading");

				// finished with the inspection
				_inspectHeadingPinPoint = new Point(-1, -1);
				// redraw to remove the line being shown
				refreshView();
			}
		}

		private double points2Bearing(double startX, double startY, double endX, double endY)
		{
			double angle;
			double m;
			// Converts the line to a compass bearing, clockwise from north. A line going to the
			// east and north at 45 degrees gives m = 1, and 90 - 45 = 45.
			if (endX > startX)    //NE, E, SE
			{
				m = (endY - startY) / (endX - startX);
				angle = 90 - rad2Deg(Math.Atan(m));
			}
			else if (endX < startX)   //NW, W, SW
			{
				// For a line going west the slope angle is measured from the opposite side, so 270
				// is used. A line going to the west and north at 45 degrees gives m = -1, and 270
				// + 45 = 315.
				m = (endY - startY) / (endX - startX);
				angle = 270 - rad2Deg(Math.Atan(m));
			}
			else if (endY > startY)    //N
				angle = 0;
			else if (endY < startY)   //S
				angle = 180;
			else
				angle = 0;

			return angle;
		}

		private double rad2Deg(double radians)
		{
			return radians * (180 / Math.PI);
		}

		#endregion inspectheading methods

		#region inspectArea methods

		private void inspectArea_MouseDown(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				// A double click closes the area and also produces a second mouse down. This flag
				// swallows that mouse down so a new area is not started at the same spot.
				if (_areaSelectionJustMadeSoDontStartAnotherOnDoubleClick)
				{
					_areaSelectionJustMadeSoDontStartAnotherOnDoubleClick = false;
					return;
				}

				// create a boundary area by assuming each point is connected with the next

				var pixelSize = Math.Pow(2, 1);
				if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
				{
					// snap to raster first
					currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
					pixelSize = getLayerRaster(RasterToSnapTo).PixelSize;
				}
				// if there is nothing in the list, start it
				if (_areaBoundary == null || _areaBoundary.Count == 0)
				{
					_areaBoundary = new List<Point>
					{
						currPointD
					};
					return;
				}
				// otherwise, check to see if the last point of the list is close to the new mouseDown click...fine demarcation
				if (Math.Pow(currPointD.X - _areaBoundary[_areaBoundary.Count - 1].X, 2) +
					Math.Pow(currPointD.Y - _areaBoundary[_areaBoundary.Count - 1].Y, 2) > Math.Pow(pixelSize, 2))
				{
					if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
					{
						// mouses functions only go to whole ints so interpolate between points
						var segment = snapPathBetweenPoints(_areaBoundary[_areaBoundary.Count - 1], currPointD, RasterToSnapTo);
						_areaBoundary.AddRange(segment);
						// The preview adds a snapped closing edge back to the start. _areaBoundary
						// itself keeps only the open path.
						var templist = new List<Point>(_areaBoundary);
						segment = snapPathBetweenPoints(currPointD, templist[0], RasterToSnapTo);
						templist.AddRange(segment);
						SetInspectionArea(templist);
					}
					else
					{
						_areaBoundary.Add(currPointD);
						SetInspectionArea(_areaBoundary);
					}
				}
				else
				{
					return;
				}
				// wait for more points or for the user to double click which closes the shape
			}
			else // a right or middle mouse button
			{
				// clear out anything pending...
				DeleteInspectionAreaLayer();
				DeleteSelectionLayer();
				_areaBoundary = null;
				// notify interested parties
				if (SelectionClearedEvent != null)
					SelectionClearedEvent(this, new EventArgs());

			}

		}

		private void inspectArea_MouseMove(Point currPointD, Point currPoint, MouseEventArgs e)
		{
			if (_areaBoundary != null && _areaBoundary.Count > 0)
			{
				var templist = new List<Point>(_areaBoundary);

				// mouses functions only go to whole ints so interpolate between points
				if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
				{
					currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
					var segment = snapPathBetweenPoints(templist[templist.Count - 1], currPointD, RasterToSnapTo);
					templist.AddRange(segment);
					segment = snapPathBetweenPoints(currPointD, templist[0], RasterToSnapTo);
					templist.AddRange(segment);
				}
				else
				{
					templist.Add(currPointD);
				}

				SetInspectionArea(templist);

				// see if we need to scroll
				scrollEdgeAwayFromCoordinate(currPointD);
			}
		}

		private void inspectArea_MouseUp(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
		}

		private void inspectArea_DoubleClick(Point currPointD, Point currPoint, MouseButtonEventArgs e, bool inside)
		{
			// the first click of a double click DOES something...the area gets closed and selection occurs
			// so clean up any extra clicks inside the control...
			if (_areaBoundary != null)
			{
				// Three or more vertices are needed to form a polygon. Fewer are thrown away
				// silently.
				if (_areaBoundary.Count > 2)
				{
					if (e.LeftButton == MouseButtonState.Pressed)
					{
						if (OnInspectEvent != null)
						{
							var args = new OnInspectEventArgs
							{
								location_Pixel = new Point(e.GetPosition(gridView).X, e.GetPosition(gridView).Y),
								location_Real = currPointD,

								InspectionType = "InspectArea",
								Polygon = new ShapePolyLine(_areaBoundary.ToArray(), Colors.Black, 1, DashStyles.Dash, PenLineCap.Flat, "shapePolyLine"),
								InspectInside = inside
							};

							if (Keyboard.GetKeyStates(Key.LeftCtrl) == KeyStates.Down ||
								Keyboard.GetKeyStates(Key.RightCtrl) == KeyStates.Down)
							{
								// keep previously selected things turned on...
								args.ClearPreviousSelections = false;
							}

							OnInspectEvent(this, args);
						}
						// Must be set before returning to the message loop, because WPF delivers
						// this double click together with the extra mouse down that the flag
						// swallows.
						_areaSelectionJustMadeSoDontStartAnotherOnDoubleClick = true;
						if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
						{
							// snap the last line segment
							var segment = snapPathBetweenPoints(_areaBoundary[_areaBoundary.Count - 1], _areaBoundary[0], RasterToSnapTo);
							_areaBoundary.AddRange(segment);
						}
						if (PolygonAreaSelectedEvent != null)
						{
							PolygonAreaSelectedEvent(this,
								new OnPolygonAreaSelectedEventArgs()
								{ Boundary = _areaBoundary, ModifierKeysKeyDown = Keyboard.Modifiers });
						}
						refreshView();
					}
				}

				// clean up
				DeleteInspectionAreaLayer();
				_areaBoundary = null;
			}
		}

		#endregion inspectArea methods


		#region inspectAreaFreehand methods

		private void inspectAreaFreehand_MouseDown(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
				{
					currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
				}
				// create a boundary area by assuming the mouse is held down and we have the freedom to
				// freestyle the drawing boundary...
				_areaFreehandBoundary = new List<Point>
				{
					currPointD
				};
			}
			else // a right or middle mouse button
			{
				// clear out anything pending...
				DeleteInspectionAreaLayer();
				DeleteSelectionLayer();
				_areaFreehandBoundary = null;
				// notify interested parties
				if (SelectionClearedEvent != null)
					SelectionClearedEvent(this, new EventArgs());
			}
		}

		private void inspectAreaFreehand_MouseMove(Point currPointD, Point currPoint, MouseEventArgs e)
		{
			// if the left mouse button is down, then extend the freehand boundary
			if (_areaFreehandBoundary != null && _areaFreehandBoundary.Count > 0 && e.LeftButton == MouseButtonState.Pressed)
			{
				// mouses functions only go to whole ints so interpolate between points
				var pixelSize = Math.Pow(2, 1);
				if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
				{
					// snap to raster first
					currPointD = snapPointToRaster(currPointD, RasterToSnapTo);
					pixelSize = getLayerRaster(RasterToSnapTo).PixelSize;
				}
				//check the delta square distance to find the change in mouse position
				if (Math.Pow(currPointD.X - _areaFreehandBoundary[_areaFreehandBoundary.Count - 1].X, 2) +
					Math.Pow(currPointD.Y - _areaFreehandBoundary[_areaFreehandBoundary.Count - 1].Y, 2) > Math.Pow(pixelSize, 2))
				{
					// make a temp. list to show a closed polygon
					var templist = new List<Point>(_areaFreehandBoundary);

					if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
					{
						var segment = snapPathBetweenPoints(templist[templist.Count - 1], currPointD, RasterToSnapTo);
						templist.AddRange(segment);
						_areaFreehandBoundary.AddRange(segment);
						segment = snapPathBetweenPoints(currPointD, templist[0], RasterToSnapTo);
						templist.AddRange(segment);
						SetInspectionArea(templist);
					}
					else
					{
						// append a line segment
						_areaFreehandBoundary.Add(currPointD);
						SetInspectionArea(_areaFreehandBoundary);
					}

					scrollEdgeAwayFromCoordinate(currPointD);
					refreshView();
				}
			}

		}

		/// <summary>
		/// Finishes the freehand boundary and reports it as the selected polygon.
		/// </summary>
		/// <param name="currPointD"></param>
		/// <param name="currPoint"></param>
		/// <param name="e"></param>
		private void inspectAreaFreehand_MouseUp(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left && _areaFreehandBoundary != null)
			{
				if (RasterToSnapTo.Length > 0 && RasterLayerExists(RasterToSnapTo))
				{
					// snap the last line segment
					var segment = snapPathBetweenPoints(_areaFreehandBoundary[_areaFreehandBoundary.Count - 1], _areaFreehandBoundary[0], RasterToSnapTo);
					_areaFreehandBoundary.AddRange(segment);
					if (PolygonAreaSelectedEvent != null)
					{
						PolygonAreaSelectedEvent(this,
							new OnPolygonAreaSelectedEventArgs()
							{ Boundary = _areaFreehandBoundary, ModifierKeysKeyDown = Keyboard.Modifiers });
					}
				}
				else
				{
					// do a simplification on the freehand boundary
					var simplerBoundary = LineSimplifier.RemoveColinearPointsFromRing(_areaFreehandBoundary);
					// Drops points that lie in line and then thins the ring with a tolerance of 1
					// real unit. Fewer than 3 remaining points means the ring is too small and
					// nothing is reported.
					simplerBoundary = LineSimplifier.DouglasPeuckerReduction(simplerBoundary, 1);
					if (simplerBoundary.Count >= 3)
					{
						if (PolygonAreaSelectedEvent != null)
						{
							PolygonAreaSelectedEvent(this,
								new OnPolygonAreaSelectedEventArgs()
								{ Boundary = simplerBoundary, ModifierKeysKeyDown = Keyboard.Modifiers });
						}
					}
				}
			}
			// Runs for any button release, so releasing a right or middle button also removes the
			// preview.
			DeleteInspectionAreaLayer();
			_areaFreehandBoundary = null;
		}


		private void inspectAreaMagicWand_MouseDown(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
			// having the right/middle button down is the indicator to clear any existing boundaries...
			if (e.ChangedButton == MouseButton.Left)
			{
				// just fire an event, the listener resolves the area from the picked point
				if (MagicWandInitialPointSelectedEvent != null)
				{
					MagicWandInitialPointSelectedEvent(this,
						new OnPointPickedEventArgs { location_Real = currPointD, ModifierKeysKeyDown = Keyboard.Modifiers });
				}
			}
			else // a right or middle mouse button
			{
				// clear out anything pending...
				DeleteSelectionLayer();
				// notify interested parties
				if (SelectionClearedEvent != null)
					SelectionClearedEvent(this, new EventArgs());
			}
		}

		#endregion inspectAreaFreehand methods

		#region Ruler methods

		private void ruler_MouseDown(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				if (_rulerAreaJustMadeSoDontStartAnotherOnDoubleClick)
				{
					_rulerAreaJustMadeSoDontStartAnotherOnDoubleClick = false;
					return;
				}
				// create a path by assuming each point is connected with the next

				// if there is nothing in the list, start it
				if (_rulerAreaBoundary == null || _rulerAreaBoundary.Count == 0)
				{
					_rulerAreaBoundary = new List<Point>
					{
						currPointD
					};
					return;
				}
				// otherwise, check to see if the last point of the list is close to the new mouseDown click...fine demarcation
				if (Math.Pow(currPointD.X - _rulerAreaBoundary[_rulerAreaBoundary.Count - 1].X, 2) +
					Math.Pow(currPointD.Y - _rulerAreaBoundary[_rulerAreaBoundary.Count - 1].Y, 2) > Math.Pow(2, 2))
				{
					_rulerAreaBoundary.Add(currPointD);
					// Passes a copy, so the layer never holds the live list that later clicks keep
					// extending.
					SetMeasurementLayer(new List<Point>(_rulerAreaBoundary));
				}
				else
				{
					return;
				}
			}
			else // a right or middle mouse button
			{
				// clear out anything pending...
				DeleteMeasurementLayer();
				_rulerAreaBoundary = null;
			}
		}

		private void ruler_MouseMove(Point currPointD, Point currPoint, MouseEventArgs e)
		{
			if (_rulerAreaBoundary != null && _rulerAreaBoundary.Count > 0)
			{
				// show the measured path up to the mouse position
				var templist = new List<Point>(_rulerAreaBoundary) { currPointD };

				SetMeasurementLayer(new List<Point>(templist));

				// see if we need to scroll
				scrollEdgeAwayFromCoordinate(currPointD);
			}
		}

		private void ruler_MouseUp(Point currPointD, Point currPoint, MouseButtonEventArgs e)
		{
		}

		public void ResetRulerMeasurement()
		{
			DeleteMeasurementLayer();
			_rulerAreaBoundary = null;
		}
		#endregion Ruler methods

		#endregion


		#region cursors

#pragma warning disable 612,618 // the backing fields are marked obsolete
		[Obsolete("Don't use a backing property directly")]
		private MappingCursorType? _typeOfCursorOverride;

		[Obsolete("Don't use a backing property directly")]
		private MappingCursorType _typeOfCursor;

		/// <summary>
		///     A cursor type that temporarily takes precedence over TypeOfCursor.
		///     Setting it to Default or null returns the map to TypeOfCursor.
		/// </summary>
		public MappingCursorType? TypeOfCursorOverride
		{
			get
			{
				return _typeOfCursorOverride;
			}
			set
			{
				var oldValue = TypeOfCursorOverride;
				// Default is stored as null, so ActualCursorType falls back to TypeOfCursor.
				_typeOfCursorOverride = value != MappingCursorType.Default ? value : null;

				setCursorIcon();

				// Leaving the ruler tool clears the measurement so it does not stay on screen with
				// no way to add to it.
				if (oldValue == MappingCursorType.Ruler &&
					!(TypeOfCursorOverride == MappingCursorType.Ruler))
				{
					ResetRulerMeasurement();
				}
			}
		}

		/// <summary>
		///     The current mode of operation of the map, e.g. zooming, panning or inspecting.
		/// </summary>
		public MappingCursorType TypeOfCursor
		{
			get
			{
				return _typeOfCursor;
			}
			set
			{
				var oldValue = TypeOfCursor;
				_typeOfCursor = value;

				setCursorIcon();

				if (oldValue == MappingCursorType.Ruler && TypeOfCursor != MappingCursorType.Ruler)
				{
					ResetRulerMeasurement();
				}
			}
		}

		public MappingCursorType ActualCursorType => TypeOfCursorOverride ?? TypeOfCursor;

		private void setCursorIcon()
		{
			switch (ActualCursorType)
			{
				case MappingCursorType.Default:
					Cursor = System.Windows.Input.Cursors.Arrow;
					break;

				case MappingCursorType.Magnifier:
				case MappingCursorType.MagnifierMinus:
					Cursor = ((TextBlock) Resources["CursorMagnify"]).Cursor;
					break;

				case MappingCursorType.Pan:
					Cursor = ((TextBlock) Resources["CursorHandOpen"]).Cursor;
					break;

				case MappingCursorType.DragObject:
					Cursor = ((TextBlock)Resources["DragObject"]).Cursor;
					break;

				case MappingCursorType.InspectBox:
					Cursor = ((TextBlock) Resources["CursorDragBox"]).Cursor;
					break;

				case MappingCursorType.InspectBoxPlus:
					Cursor = ((TextBlock) Resources["CursorDragBoxPlus"]).Cursor;
					break;

				case MappingCursorType.InspectBoxMinus:
					Cursor = ((TextBlock) Resources["CursorDragBoxMinus"]).Cursor;
					break;

				case MappingCursorType.InspectCircle:
					Cursor = ((TextBlock) Resources["CursorDragCircle"]).Cursor;
					break;

				case MappingCursorType.InspectCirclePlus:
					Cursor = ((TextBlock) Resources["CursorDragCirclePlus"]).Cursor;
					break;

				case MappingCursorType.InspectCircleMinus:
					Cursor = ((TextBlock) Resources["CursorDragCircleMinus"]).Cursor;
					break;

				case MappingCursorType.InspectArea:
					Cursor = ((TextBlock) Resources["CursorDragPt2Pt"]).Cursor;
					break;

				case MappingCursorType.InspectAreaPlus:
					Cursor = ((TextBlock) Resources["CursorDragPt2PtPlus"]).Cursor;
					break;

				case MappingCursorType.InspectAreaMinus:
					Cursor = ((TextBlock) Resources["CursorDragPt2PtMinus"]).Cursor;
					break;
				case MappingCursorType.InspectAreaOutside:
					Cursor = ((TextBlock)Resources["CursorDragPt2Pt"]).Cursor;
					break;

				case MappingCursorType.InspectAreaFreehand:
					Cursor = ((TextBlock) Resources["CursorDragFreehand"]).Cursor;
					break;

				case MappingCursorType.InspectAreaFreehandPlus:
					Cursor = ((TextBlock) Resources["CursorDragFreehandPlus"]).Cursor;
					break;

				case MappingCursorType.InspectAreaFreehandMinus:
					Cursor = ((TextBlock) Resources["CursorDragFreehandMinus"]).Cursor;
					break;
				case MappingCursorType.InspectAreaMagicWand:
					Cursor = ((TextBlock)Resources["CursorWand"]).Cursor;
					break;

				case MappingCursorType.InspectAreaMagicWandPlus:
					Cursor = ((TextBlock)Resources["CursorWandPlus"]).Cursor; 
					break;

				case MappingCursorType.InspectAreaMagicWandMinus:
					Cursor = ((TextBlock)Resources["CursorWandMinus"]).Cursor;
					break;

				case MappingCursorType.ScrollAll:
					Cursor = System.Windows.Input.Cursors.ScrollAll;
					break;

				case MappingCursorType.SizeAll:
					Cursor = System.Windows.Input.Cursors.SizeAll;
					break;

				case MappingCursorType.EyeDropper:
					Cursor = ((TextBlock)Resources["CursorEyeDropper"]).Cursor;
					break;

				case MappingCursorType.PaintBrush:
					Cursor = ((TextBlock)Resources["CursorPaintBrush"]).Cursor;
					break;

				case MappingCursorType.PaintBucket:
					Cursor = ((TextBlock)Resources["CursorPaintBucket"]).Cursor;
					break;

				case MappingCursorType.Ruler:
					Cursor = ((TextBlock) Resources["CursorRuler"]).Cursor;
					break;

				case MappingCursorType.SlopeCross:
					Cursor = ((TextBlock) Resources["CursorSlopeCross"]).Cursor;
					break;

				case MappingCursorType.SlopeCrossPlus:
					Cursor = ((TextBlock) Resources["CursorSlopeCrossPlus"]).Cursor;
					break;

				case MappingCursorType.SlopeCrossMinus:
					Cursor = ((TextBlock) Resources["CursorSlopeCrossMinus"]).Cursor;
					break;

				case MappingCursorType.NoCross:
					Cursor = ((TextBlock) Resources["CursorNoCross"]).Cursor;
					break;
				case MappingCursorType.InspectPoint:
				case MappingCursorType.InspectPass:
				case MappingCursorType.InspectHeading:
				case MappingCursorType.DrawBoundary:
				case MappingCursorType.PickPoint:
				case MappingCursorType.Pencil:
				case MappingCursorType.DrainCross:
				case MappingCursorType.Cross:
					Cursor = System.Windows.Input.Cursors.Cross;
					break;
				case MappingCursorType.CrossA:
					Cursor = ((TextBlock) Resources["CursorCrossA"]).Cursor;
					break;

				case MappingCursorType.CrossR:
					Cursor = ((TextBlock)Resources["CursorCrossR"]).Cursor;
					break;
			}
		}

#pragma warning restore 612,618 // the backing fields are marked obsolete

		#endregion cursors


		public List<string> RasterLayerNames
		{
			get
			{
				var rasterLayers = getAllLayerRaster();
				var listOfNames = new List<string>();
				for (var i = 0; i < rasterLayers.Count; i++)
				{
					listOfNames.Add(rasterLayers[i].LayerName);
				}
				return listOfNames;
			}
		}

		public SolidColorBrush MapBorderBrush
		{
			get { return _mapBorderBrush; }
			set
			{
				_mapBorderBrush = value;
				mapBorderBrush.BorderBrush = _mapBorderBrush;
			}
		}

		#region create map screen shot

		private BitmapSource getSnapShot(bool trimWhitespace)
		{
			var height = (int)gridView.ActualHeight;
			var width = (int)gridView.ActualWidth;
			// A zero-size view cannot be rendered, so no snapshot is taken.
			if (height * width <= 0)
				return null;

			var renderBitmap = new RenderTargetBitmap(
				width, height,
				96, 96,
				PixelFormats.Pbgra32);

			var visual = new DrawingVisual();
			var visualBrush = new VisualBrush(gridView);
			// Painting the grid through a VisualBrush renders it at the origin, whatever offset it
			// has in its parent.
			using (var drawingContext = visual.RenderOpen())
				drawingContext.DrawRectangle(visualBrush, null, new Rect(new Point(0, 0), new Point(width, height)));

			renderBitmap.Render(visual);
			
			var cropBox = default(Int32Rect);
			if (trimWhitespace)
			{
				return renderBitmap.TrimEdges(Colors.White, ref cropBox);
			}

			return renderBitmap;
		}

		/// <summary>
		/// Exports a snapshot of the map to a KMZ file or opens it in Google Earth.
		/// </summary>
		public void ExportKmz()
		{
			if (ListOfRasterLayers.Count <= 0 &&
				ListOfDrawingLayers.Count <= 0 &&
				ListOfInteractiveVectorLayers.Count <= 0 &&
				ListOfVectorLayers.Count <= 0)
			{
				MessageBoxHelper.Show(Translation._("Not much point in exporting a blank screen, old chap? Select a layer and try again..."));
				return;
			}
			var winGoogleExportDlg = new WindowGoogleExportDialog { ShowInTaskbar = false, Owner = this.TryFindParent<Window>() };

			if (winGoogleExportDlg.ShowDialog() == true)
			{
				// Not trimmed, so the image keeps the view's aspect ratio and matches the view
				// bounds.
				var bmp = getSnapShot(false); // don't trim--produces non-matching aspect ratio between image and bounds
				var pixelSize = PixelSize;

				// the image has the same aspect ratio as the view, so the view bounds are the image bounds
				var trimmedBounds = ViewCoordinatesReal;

				// give the layer a name
				const string defaultLayerName = "SOLRORA Design screen capture";
				var inputBoxResult = WindowInput.Show(
					"Name your layer:",
					string.Empty,
					defaultLayerName,
					MessageBoxButton.OKCancel);
				if (inputBoxResult.OK)
				{
					var layerName = inputBoxResult.Text;
					if (layerName.Trim().Length == 0)
					{
						layerName = defaultLayerName;
					}

					if (winGoogleExportDlg.GoogleExportType == GoogleExportTypes.Kmz)
					{
						try
						{
							saveImageToKmz(bmp, trimmedBounds, layerName);
						}
						catch (OverflowException)
						{
							MessageBoxHelper.Show(Translation._("Woah there, this is too large an area to export as a KML/KMZ."));
						}
					}
					else if (winGoogleExportDlg.GoogleExportType == GoogleExportTypes.GoogleEarth)
					{
						openSnapshotInGoogleEarth(bmp, trimmedBounds, layerName);
					}
				}
			}
		}

		/// <summary>
		/// Asks for a file name and saves the image as a KMZ file.
		/// </summary>
		/// <param name="bmp"></param>
		/// <param name="bounds"></param>
		/// <param name="layerName"></param>
		private void saveImageToKmz(BitmapSource bmp, Rect bounds, string layerName)
		{
			var sfDialog = new Microsoft.Win32.SaveFileDialog
			{
				Filter = "KMZ files (*.KMZ)|*.KMZ",
				RestoreDirectory = true,
				InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal)
			};

			if (sfDialog.ShowDialog() == true)
			{
				KmzRelated.SaveImageAsKmz(sfDialog.FileName, layerName, bmp, Colors.White, bounds, UTMZone + UTMNS);
				MessageBoxHelper.Show(Translation._("Layer exported!"));
			}
		}

		/// <summary>
		/// Saves the image as a temporary KMZ file and opens it with the associated application.
		/// </summary>
		/// <param name="bmp"></param>
		/// <param name="bounds"></param>
		/// <param name="layerName"></param>
		private void openSnapshotInGoogleEarth(BitmapSource bmp, Rect bounds, string layerName)
		{
			try
			{
				var tempDir = Path.Combine(Path.GetTempPath(), "SOLRORADesignTemp");
				if (!Directory.Exists(tempDir))
					Directory.CreateDirectory(tempDir);
				// A new GUID per export gives each temporary file its own name, so earlier exports
				// that are still open are not overwritten.
				var tempFileName = Path.Combine(tempDir, GuidEncoder.Encode(Guid.NewGuid().ToString()) + ".kmz");
				KmzRelated.SaveImageAsKmz(tempFileName, layerName, bmp,
					Colors.White, bounds, UTMZone + UTMNS);

				// Opens the file in whatever application the system associates with KMZ files. If
				// there is none, Win32Exception is thrown and caught below.
				Process.Start(tempFileName);
			}
			catch (System.ComponentModel.Win32Exception ex)
			{
				MessageBoxHelper.Show(ex.Message, "Could not open snapshot in Google Earth");
			}
			catch (Exception ex)
			{
				Telemetry.TrackException(ex);
				MessageBoxHelper.Show(ex.Message, "Could not open snapshot in Google Earth");
			}
		}

		#endregion create map screen shot

		/// <summary>
		/// Saves a snapshot of the map as an image with a world file, either as seen (UTM)
		/// or resampled onto a latitude/longitude grid.
		/// </summary>
		/// <returns>the name of the saved file, or an empty string</returns>
		public string SaveGeoreferencedSnapShot(string name)
		{
			var outputFilename = string.Empty;
			// without any layer there is not enough map information to make a georeferenced snapshot
			if (ListOfRasterLayers.Count > 0 ||
				ListOfDrawingLayers.Count > 0 ||
				ListOfInteractiveVectorLayers.Count > 0 ||
				ListOfVectorLayers.Count > 0)
			{
				var bmp = getSnapShot(false);

				// Get the coordinate type in which to save the image
				var winUtmDialog = new WindowUtmOrLlDialog { Owner = this.TryFindParent<Window>(), ShowInTaskbar = false};
				winUtmDialog.ShowDialog();

				var pixelSize = PixelSize;
				var viewBounds = ViewCoordinatesReal;

				var sb = new StringBuilder();
				BitmapSource outputBitmap = null;
				if (winUtmDialog.GeographicCoordinateType == null)
				{
					return string.Empty;
				}

				if (winUtmDialog.GeographicCoordinateType == CoordinateType.Geographic)
				{
					// resample the screen image onto a regular latitude/longitude grid
					var imageWidth = (bmp.Format.BitsPerPixel + 7) / 8; // bytes per pixel, either 3 (BGR) or 4 (BGRA)
					// Bytes per pixel rounded up from bits, so 32 bits gives 4.
					var stride = bmp.PixelWidth * imageWidth;

					// step 1: copy the existing pixels
					var imagePixels = new byte[stride * bmp.PixelHeight];
					bmp.CopyPixels(imagePixels, stride, 0);

					// step 2: find the extent and the cell size in latitude/longitude
					double maxLat = 0;
					double minLon = 0;
					double minLat = 0;
					double maxLon = 0;
					double centerLat = 0;
					double centerLon = 0;
					double offsetLat = 0;
					double offsetLon = 0;

					var left = viewBounds.X;
					var top = viewBounds.Y + viewBounds.Height;
					var centerEasting = viewBounds.X + viewBounds.Width / 2.0;
					var centerNorthing = viewBounds.Y + viewBounds.Height / 2.0;
					// Adding one pixel size at the center of the view and converting both points
					// gives the size of one latitude/longitude cell.
					var offsetEasting = centerEasting + pixelSize.Width;
					var offsetNorthing = centerNorthing + pixelSize.Height;
					var right = viewBounds.X + viewBounds.Width;
					var bottom = viewBounds.Y;
					var utmZoneNs = UTMZone + UTMNS;

					CoordsConvert.IUTM2LatLon(centerNorthing, centerEasting, utmZoneNs, ref centerLat, ref centerLon);
					CoordsConvert.IUTM2LatLon(offsetNorthing, offsetEasting, utmZoneNs, ref offsetLat, ref offsetLon);
					CoordsConvert.IUTM2LatLon(top, left, utmZoneNs, ref maxLat, ref minLon);
					CoordsConvert.IUTM2LatLon(bottom, right, utmZoneNs, ref minLat, ref maxLon);

					// one screen pixel at the center of the view gives the cell size
					var deltaLatT = Math.Abs(offsetLat - centerLat);
					var deltaLonT = Math.Abs(offsetLon - centerLon);
					// The number of cells needed to cover the view's latitude/longitude extent,
					// rounded up. The edges are then moved so the grid is a whole number of cells.
					var ulat = (int) Math.Abs(Math.Ceiling((maxLat - minLat) / deltaLatT));
					var ulon = (int) Math.Abs(Math.Ceiling((minLon - maxLon) / deltaLonT));

					minLat = maxLat - ulat * deltaLatT;
					maxLon = minLon + ulon * deltaLonT;

					var localBmp = new WriteableBitmap(ulon, ulat, 96, 96, PixelFormats.Pbgra32, null);
					var localImageWidth = (localBmp.Format.BitsPerPixel + 7) / 8; // bytes per pixel
					var localStride = localBmp.PixelWidth * localImageWidth;

					var localImagePixels = new byte[localStride * localBmp.PixelHeight];
					var rectBmp = new Int32Rect(0, 0, localBmp.PixelWidth, localBmp.PixelHeight);

					// get the window to display the image...
					var width = ViewCoordinatesReal.Width;
					var height = ViewCoordinatesReal.Height;
					var idxLocal = 0;

					for (var row = 0; row < ulat; row++)
					{
						// latitude at the center of the cell
						var cellLat = maxLat - deltaLatT * row - deltaLatT / 2;

						for (var col = 0; col < ulon; col++)
						{
							// find the screen pixel under the center of the cell
							var utmPoint =
								CoordsConvert.ConvertLlToUtm(
									new Point(minLon + deltaLonT * col + deltaLonT / 2, cellLat),
									UTMZone, "");
							// Maps the UTM point of the cell center back to a screen pixel. Rows
							// count down from the top because UTM Y grows upward.
							var pixelWidth = (int) Math.Round(bmp.PixelWidth * (utmPoint.X - left) / width, 0,
								MidpointRounding.AwayFromZero);
							var pixelHeight = (int) Math.Round(
								bmp.PixelHeight * (top - utmPoint.Y) / height, 0,
								MidpointRounding
									.AwayFromZero);

							// A cell whose center falls outside the screen image is filled with
							// opaque white.
							if (pixelWidth < 0 || pixelHeight < 0 || (pixelWidth >= bmp.PixelWidth) ||
								(pixelHeight >= bmp.PixelHeight))
							{
								localImagePixels[idxLocal++] = (byte)255;
								localImagePixels[idxLocal++] = (byte)255;
								localImagePixels[idxLocal++] = (byte)255;
								localImagePixels[idxLocal++] = (byte)255;
							}
							else
							{
								// Copies four bytes from the source pixel. This assumes the
								// snapshot has 4 bytes per pixel, as the Pbgra32 render does.
								localImagePixels[idxLocal++] = imagePixels[
									pixelHeight * stride + pixelWidth * imageWidth];
								localImagePixels[idxLocal++] = imagePixels[
									pixelHeight * stride + pixelWidth * imageWidth + 1];
								localImagePixels[idxLocal++] = imagePixels[
									pixelHeight * stride + pixelWidth * imageWidth + 2];
								localImagePixels[idxLocal++] = imagePixels[
									pixelHeight * stride + pixelWidth * imageWidth + 3];
							}
						}
					}

					localBmp.WritePixels(rectBmp, localImagePixels, localStride, 0);
					outputBitmap = localBmp;
					outputBitmap.Freeze();

                    // world file for LL
                    sb.AppendLine(deltaLonT.ToString());
					sb.AppendLine("0");
					sb.AppendLine("0");
					sb.AppendLine((-1 * deltaLatT).ToString());
					sb.AppendLine((minLon + deltaLonT / 2).ToString());
					sb.AppendLine((maxLat - deltaLatT / 2).ToString());
				}
				else if (winUtmDialog.GeographicCoordinateType == CoordinateType.UTM)
				{
					// true image
					outputBitmap = bmp;
					// world file for UTM
					sb.AppendLine(pixelSize.Width.ToString());
					sb.AppendLine("0");
					sb.AppendLine("0");
					sb.AppendLine((-1 * pixelSize.Height).ToString());
					sb.AppendLine((viewBounds.X + pixelSize.Width / 2).ToString());
					// The Y origin is offset by the pixel width, not the height. The two are equal
					// only for square pixels.
					sb.AppendLine((viewBounds.Y + viewBounds.Height - pixelSize.Width / 2).ToString());
				}
				else
				{
					outputBitmap = bmp;
				}

				var dlg = new Microsoft.Win32.SaveFileDialog();
				if (name.Length > 0) dlg.FileName = name;
				dlg.Filter = "png files (*.png)|*.png|tif files (*.tif)|*.tif|gif files (*.gif)|*.gif|jpg files (*.jpg)|*.jpg|bmp files (*.bmp)|*.bmp|All files (*.*)|*.*";
				dlg.FilterIndex = 1;
				dlg.RestoreDirectory = true;

				if (dlg.ShowDialog() == true)
				{
					outputFilename = dlg.FileName;

					// The world file is written only when the image was saved and there are lines
					// to write. Choosing neither coordinate type writes the image alone.
					if (saveSnapshotImage(outputFilename, outputBitmap) && (sb.Length > 0))
					{
						saveSnapshotWorldfile(outputFilename, sb.ToString());
					}
				}
			}
			else
			{
				MessageBoxHelper.Show(Translation._("Not much point in snapshotting a blank screen, old chap? Select a layer and try again..."));
			}

			return outputFilename;
		}

		private bool saveSnapshotImage(string filename, BitmapSource bmp)
		{
			try
			{
				using (System.IO.Stream imageStreamSource = System.IO.File.Open(filename, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
				{
					string fileExtension = Path.GetExtension(filename).ToLowerInvariant();
					BitmapEncoder encoder;
					switch (fileExtension)
					{
						case ".gif":
							encoder = new GifBitmapEncoder();
							break;

						case ".png":
							encoder = new PngBitmapEncoder();
							break;

						case ".jpg":
							encoder = new JpegBitmapEncoder { QualityLevel = 100 };
							break;

						case ".bmp":
							encoder = new BmpBitmapEncoder();
							break;

						case ".tif":
							var tiffEncoder = new TiffBitmapEncoder { Compression = TiffCompressOption.None };
							encoder = tiffEncoder;
							break;

						default:
							MessageBoxHelper.Show(Translation._("Sorry, that file type is not supported!"));
							return false;
					}

					// Converts to Bgra32 before encoding, so all encoders get the same pixel
					// format as input.
					var converter = new FormatConvertedBitmap();
					// Begin the initialization.
					converter.BeginInit();

					// Set properties.
					converter.Source = bmp;
					converter.DestinationFormat = PixelFormats.Bgra32;

					// End the initialization.
					converter.EndInit();

					encoder.Frames.Add(BitmapFrame.Create(converter));
					encoder.Save(imageStreamSource);
				}
			}
			catch (Exception ex)
			{
				// IO errors are only shown to the user. All other errors are also sent to
				// telemetry.
				if (!(ex is IOException))
				{
					Telemetry.TrackException(ex);
				}
				MessageBoxHelper.Show(Translation._("There was an error writing the image file.") + Environment.NewLine + ex.Message);
				return false;
			}
			return true;
		}

		private void saveSnapshotWorldfile(string filename, string worldFileContents)
		{
			// The world file extension follows the image type. An unsupported image type writes no
			// world file.
			switch (Path.GetExtension(filename).ToLowerInvariant())
			{
				case ".gif":
					filename = Path.ChangeExtension(filename, ".gfw");
					break;

				case ".png":
					filename = Path.ChangeExtension(filename, ".pgw");
					break;

				case ".jpg":
					filename = Path.ChangeExtension(filename, ".jgw");
					break;

				case ".bmp":
					filename = Path.ChangeExtension(filename, ".bpw");
					break;

				case ".tif":
					filename = Path.ChangeExtension(filename, ".tfw");
					break;

				default:
					MessageBoxHelper.Show(Translation._("Sorry, that file type is not supported!"));
					return;
			}

			// An old world file is deleted first, so a failed write never leaves a stale file next
			// to the new image.
			if (System.IO.File.Exists(filename))
			{
				try
				{
					System.IO.File.Delete(filename);
				}
				catch (Exception ex)
				{
					Telemetry.TrackException(ex);
					MessageBoxHelper.Show(Translation._("Error: The file ({0}) already exists and could not be deleted!", filename) + Environment.NewLine + Environment.NewLine
										+ Translation._("This may mean that this image will have an incorrect world file associated with it. You should attempt to delete this file manually and then re-export the image.") + Environment.NewLine +
										Environment.NewLine
										+ ex.Message);
					return;
				}
			}

			try
			{
				System.IO.File.WriteAllText(filename, worldFileContents);
			}
			catch (Exception ex)
			{
				Telemetry.TrackException(ex);
				MessageBoxHelper.Show(Translation._("There was an error writing the world file.") + Environment.NewLine + ex.Message);
			}
		}

		/// <summary>
		/// Opens the layer window, or closes it when it is already open.
		/// </summary>
		/// <returns>true if the window was opened</returns>
		public bool ToggleLayerWindow()
		{
			// The window is created again once it has been closed, since a closed WPF window
			// cannot be shown again.
			if (_windowLayers == null || !_windowLayers.IsLoaded)
			{
				_windowLayers = new WindowLayers
				{
					ListOfRasterLayers = ListOfRasterLayers,
					WindowStartupLocation = WindowStartupLocation.CenterOwner
				};
				_windowLayers.Show();
				return true;
			}

			_windowLayers.Close();
			_windowLayers = null;
			return false;
		}

		public void SendDrawingLayersToBack()
		{
			// Moving the drawing layers to index 0 draws them under every other child of the grid.
			gridView.Children.RemoveAt(gridView.Children.IndexOf(itemsControlListOfDrawingLayers));
			gridView.Children.Insert(0, itemsControlListOfDrawingLayers);
		}

		/// <summary>
		/// Moves a point onto the nearest cell corner of the given raster layer.
		/// </summary>
		private Point snapPointToRaster(Point point, string rasterLayerName)
		{
			var rasterLayer = getLayerRaster(rasterLayerName);
			var cellSize = rasterLayer.PixelSize;
			var envelope = rasterLayer.Envelope;
			point.X = envelope.X + Math.Round((point.X - envelope.X) / cellSize, 0) * cellSize;
			point.Y = envelope.Y + Math.Round((point.Y - envelope.Y) / cellSize, 0) * cellSize;
			return point;
		}

		/// <summary>
		/// Builds a path from point1 to point2 that follows the cell edges of the given raster layer.
		/// The start point itself is not part of the returned path.
		/// </summary>
		private List<Point> snapPathBetweenPoints(Point point1, Point point2, string rasterLayerName)
		{
			var rasterLayer = getLayerRaster(rasterLayerName);
			var cellSize = rasterLayer.PixelSize;
			var envelope = rasterLayer.Envelope;
			var path = new List<Point>();

			// the straight line between the points: y = slope * x + intercept
			var slope = (point2.Y - point1.Y) / (point2.X - point1.X);
			var intercept = point1.Y - slope * point1.X;
			// The path has one step per cell column crossed. From X = 0 to X = 10 with cell 2
			// gives 5 steps, which places middle points at 2, 4, 6 and 8.
			var steps = Convert.ToInt32(Math.Abs(point2.X - point1.X) / cellSize);
			var direction = Math.Sign(point2.X - point1.X);
			if (direction == 0)
			{
				direction = 1;
			}

			var previous = new Point(point1.X, point1.Y);
			for (var step = 1; step < steps; step++)
			{
				// next column and the row closest to the line there
				var x = point1.X + direction * step * cellSize;
				// Rounds the line's Y at this column to the nearest cell row measured from the
				// raster origin.
				var y = envelope.Y + Math.Round((slope * x + intercept - envelope.Y) / cellSize, 0) * cellSize;

				// Only a diagonal move needs an extra corner point, so the path stays on cell
				// edges. Pure horizontal or vertical moves are added directly.
				if (x != previous.X && y != previous.Y)
				{
					// A jump of more than one row crosses at the middle row, so the path has a
					// single step instead of one long vertical edge.
					if (Math.Abs(Math.Round((y - previous.Y) / cellSize, 0)) > 1)
					{
						// a jump of several rows: cross over at the row halfway
						var middleY = envelope.Y + Math.Round(((y + previous.Y) / 2 - envelope.Y) / cellSize, 0) * cellSize;
						path.Add(new Point(previous.X, middleY));
						path.Add(new Point(x, middleY));
					}
					else if (Math.Sign(previous.X - x) > 0)
					{
						path.Add(new Point(x, previous.Y));
					}
					else
					{
						path.Add(new Point(previous.X, y));
					}
				}

				path.Add(new Point(x, y));
				previous = new Point(x, y);
			}

			// connect the last step to the end point the same way
			if (point2.X != previous.X && point2.Y != previous.Y)
			{
				if (Math.Abs(Math.Round((point2.Y - previous.Y) / cellSize, 0)) > 1)
				{
					var middleY = envelope.Y + Math.Round(((point2.Y + previous.Y) / 2 - envelope.Y) / cellSize, 0) * cellSize;
					path.Add(new Point(previous.X, middleY));
					path.Add(new Point(point2.X, middleY));
				}
				else if (Math.Sign(previous.X - point2.X) > 0)
				{
					path.Add(new Point(point2.X, previous.Y));
				}
				else
				{
					path.Add(new Point(previous.X, point2.Y));
				}
			}

			path.Add(point2);
			// Removes points that lie in line with their neighbours. The start point is never in
			// the result, so callers can append the result to a list that already ends at point1.
			return LineSimplifier.RemoveColinearPointsFromLine(path);
		}
	}
}
