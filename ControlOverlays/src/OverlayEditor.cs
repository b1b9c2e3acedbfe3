using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Mapper;
using Mapper.HelperCode;
using CommonLib.HelperCode;
using ScriptableActions;
using Shapes;
using ControlLayerManagement.Models;
using System.ComponentModel;
using System.Reflection;
using System.Globalization;

namespace ControlOverlays {
	public abstract class OverlayEditor : NotifyPropertyChanged {
		public delegate void EditCompletedHandler(object sender);

		public const double MOVE_NODE_SIZE = 12;
		public const double RESIZE_NODE_SIZE = 12;
		public const double ROTATE_NODE_SIZE = 14;

		public const string START_NODE_NAME = "StartNode";
		public const string END_NODE_NAME = "EndNode";
		public const string CENTER_NODE_NAME = "CenterNode";
		public const string RADIUS_NODE_NAME = "RadiusNode";
		public const string ROTATION_NODE_NAME = "RotationNode";
		public const string WIDTH_NODE_NAME = "WidthNode";
		public const string HEIGHT_NODE_NAME = "HeightNode";
		public const string A_NODE_NAME = "ANode";
		public const string B_NODE_NAME = "BNode";

		public static Color NODE_COLOR = Colors.Yellow;
		public static Color NODE_COLOR_INACTIVE = Colors.DarkKhaki;
		public event EditCompletedHandler EditCompletedEvent;

		/// <summary>
		/// When a potential node is this far away, start showing it.
		/// </summary>
		public const double POTENTIAL_NODE_VISIBILITY_DISTANCE = 300;

		public static int DEFAULT_Z_INDEX = 0;

		protected bool _active = false;
		protected bool _isPrintEditor = false;
		protected OverlayEditMode _editMode = OverlayEditMode.None;
		private System.Windows.Window _parentWindow;
		private SolidColorBrush _transparentBrush;
		protected LayerVariables _overlayVariables;
		protected System.Windows.Window _controlWindow;

		/// <summary>
		/// The editor's control window while it is open, otherwise null.
		/// </summary>
		public System.Windows.Window ControlWindow
		{
			get => _controlWindow;
			set => _controlWindow = value;
		}
		private static readonly System.Reflection.PropertyInfo DPIPROPERTY = typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static);

		public static System.Collections.Generic.List<double> TextSizes { get; } = new List<double> { 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48 };
		public static double MaxTextSize = 48;
		public static System.Collections.Generic.List<double> SymbolSizes { get; } = new List<double> { 3, 4, 5, 6, 7, 8, 9, 10 };
		public static double MaxSymbolSize = 20;
		public static System.Collections.Generic.List<double> LineThicknesses { get; } = new List<double> { 1, 2, 3, 4, 5 };
		public static double MaxLineThicknesses = 5;

		public System.Windows.Media.Color MeasurementColor { get; set; } = Colors.Blue;
		public double MeasurementThickness { get; set; } = 0.5;
		public double MeasurementTextSize { get; set; } = 12;
		public System.Windows.Media.Color MeasurementTextColor { get; set; } = Colors.Black;
		public DashStyle MeasurementDashStyle { get; set; } = DashStyles.Solid;

		public static System.Collections.Generic.List<PolygonFillMode> FillModes { get; } = new List<PolygonFillMode> { PolygonFillMode.Solid, PolygonFillMode.Hatch, PolygonFillMode.Dots };
		public static bool IsInUnitTest = false;

		private static readonly ConcurrentDictionary<Type, ConcurrentDictionary<string, object>> LASTEDITEDPROPERTYVALUES = new ConcurrentDictionary<Type, ConcurrentDictionary<string, object>>();

		public OverlayEditor(MapControl mapper, LayerVariables layer) : this(mapper, layer, null, DEFAULT_Z_INDEX) { }
		public OverlayEditor(MapControl mapper, LayerVariables layer, OverlayEditor parentEditor) : this(mapper, layer, parentEditor, DEFAULT_Z_INDEX) { }

		public abstract MappingCursorType CreateCursor { get; }
		public abstract MappingCursorType EditCursor { get; }

		public OverlayEditor(MapControl mapper, LayerVariables layerVariables, OverlayEditor parentEditor, int zIndex) {
			// Unit tests may pass a null map. The window lookup is then skipped and MapControl
			// stays null.
			if (mapper == null && !IsInUnitTest) {
				throw new ArgumentNullException("mapper");
			}
			MapControl = mapper;
			if (!IsInUnitTest) {
				ParentWindow = UIHelper.FindAncestor<Window>(MapControl);
			}
			_overlayVariables = layerVariables;
			// An editor already set on the layer marks this one as a print copy. Print and
			// thumbview editors never register themselves on the layer or listen to its changes.
			_isPrintEditor = layerVariables.Editor != null;
			ParentEditor = parentEditor;
			IsThumbviewEditor = parentEditor != null;
			if (!_isPrintEditor && !IsThumbviewEditor) {
				layerVariables.Editor = this;
				if (layerVariables is IGeometryLayer myLayer) {
					// A geometry layer without a zone inherits the map's UTM zone and hemisphere,
					// but only when the map has a positive zone.
					if ((mapper != null) && (mapper.UTMZone > 0) && (myLayer.UtmZone <= 0)) {
						myLayer.UtmZone = mapper.UTMZone;
						myLayer.UtmNs = mapper.UTMNS;
					}
				}
				layerVariables.PropertyChanged += OnLayerPropertyChanged;
			}
			_zIndex = zIndex;
			// An inactive layer draws nothing until its IsActive changes.
			if (layerVariables.IsActive) {
				Update();
				UpdateOpacity();
			}
		}

		public abstract void Update();
		public abstract void Clear();

		public virtual OverlayEditMode EditMode {
			get => _editMode;
			set {
				// No need to do anything if nothing is changing.
				if (_editMode == value) return;

				// Save off the edit mode so that the OnEditModeChanged can deal with the previous state.
				OverlayEditMode previousMode = _editMode;
				// Update the actual value.
				_editMode = value;

				// Send the mouse cursor to the right place.
				bool buildNodes = false;
				switch (_editMode) {
					case OverlayEditMode.None:
						// Hiding the window may leave it open, for example when a modal dialog
						// blocks the close. In that case the mode is forced back to Edit and the
						// method returns early, skipping node, activation and change-notification
						// handling.
						HideControlWindow();
						if (_controlWindow != null) {
							//keep edit mode to edit as edit window is open
							_editMode = OverlayEditMode.Edit;
							return;
						}
						break;
					case OverlayEditMode.Edit:
						buildNodes = true;
						MapControl.TypeOfCursor = EditCursor;
						ShowControlWindow();
						break;
					case OverlayEditMode.Create:
						MapControl.TypeOfCursor = CreateCursor;
						break;
				}

				// Create or show the nodes/handles for the edit/resize UI.
				ShowNodes(buildNodes);

				//All editors should be activated before just edit mode, but can be deactivated
				//	by special editors, like measurement which always needs to be active.
				if (_editMode == OverlayEditMode.None) {
					Deactivate();
				} else {
					Activate();
				}

				// Notify of state change first, so subclasses can react in case of edit canceled.
				onPropertyChanged("EditMode");

				// Allow the edit mode dependent implementations of this class to respond to the change.
				OnEditModeChange(previousMode, _editMode);
			}
		}

		protected virtual void OnEditModeChange(OverlayEditMode previousEditMode, OverlayEditMode currentEditMode) { }
		public virtual string MapperLayerNameNodes {
			get => $"OverlayNodes{Layer.Id}";
		}
		public virtual string MapperLayerNameNodes2 {
			get => $"OverlayNodes2_{Layer.Id}";
		}
		public virtual string MapperLayerNameNodes3 {
			get => $"OverlayNodes3{Layer.Id}";
		}
		public virtual string MapperLayerNameShapes {
			get => $"OverlayShapes{Layer.Id}";
		}
		public virtual string MapperLayerNameShapes2 {
			get => $"OverlayShapes2{Layer.Id}";
		}
		public virtual string MapperLayerNameShapes3 {
			get => $"OverlayShapes3{Layer.Id}";
		}
		public virtual string MapperLayerNameShapes4 {
			get => $"OverlayShapes4{Layer.Id}";
		}
		public virtual string MapperLayerNameShapes5 {
			get => $"OverlayShapes5{Layer.Id}";
		}
		public virtual string MapperLayerNameShapes6 {
			get => $"OverlayShapes6{Layer.Id}";
		}

		public MapControl MapControl { get; private set; }
		public Window ParentWindow {
			get => _parentWindow;
			set {
				_parentWindow = value;
				onPropertyChanged("ParentWindow");
			}
		}
		protected System.Windows.Media.SolidColorBrush TransparentBrush {
			get {
				if (_transparentBrush == null) {
					// Fully transparent, created once and reused.
					_transparentBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
				}
				return _transparentBrush;
			}
		}
		public LayerVariables Layer {
			get => _overlayVariables;
		}

		/// <summary>
		/// The location of the vertex to move after the MouseMove from the Began state to the Ended state.
		/// We need to store this MouseDown location to fix a problem where Shapes deliver a MouseDown but not a MouseUp - and then in that case
		/// the only place we know the location of the MouseDown is on a MouseMove
		/// </summary>
		protected Point DragUndoPoint { get; set; }

		/// <summary>
		/// It it a multi-state edit in which states go from 0 to X. Use this to track state.
		/// </summary>
		protected int CreateState { get; set; } = 0;

		protected bool _isDraggingNode = false;
		public bool IsDraggingNode {
			get => _isDraggingNode;
			private set { setValue(ref _isDraggingNode, value, "IsDraggingNode"); }
		}

		protected bool _nodeDragged = false;
		protected bool WasNodeDragged {
			get => _nodeDragged;
		}

		int _zIndex;
		public int ZIndex {
			get => _zIndex;
			set {
				if (value == _zIndex) return;
				_zIndex = value;
				SetZIndex(_zIndex);
			}
		}

		public bool IsThumbviewEditor { get; set; }
		protected OverlayEditor ParentEditor { get; }

		protected virtual void Activate() {
			// Guarded so that the handlers are never subscribed twice.
			if (_active) return;
			MapControl.DraggablePointMouseDownEvent += MapControl_DraggablePointMouseDown;
			MapControl.DraggablePointDraggedEvent += MapControl_DraggablePointDraggedEvent;
			MapControl.DraggablePointMouseUpEvent += MapControl_DraggablePointMouseUpEvent;
			MapControl.OnMouseDownEvent += MapControl_MouseDownEvent;
			MapControl.OnMouseMoveEvent += MapControl_MouseMoveEvent;
			MapControl.OnMouseLeaveEvent += MapControl_OnMouseLeaveEvent;
			MapControl.ShapeMouseDown += MapControl_ShapeMouseDownEvent;
			_active = true;
		}

		protected virtual void Deactivate() {
			if (!_active) return;
			// The flag is cleared before EditMode is set to None. That setter calls Deactivate
			// again, which then returns at once.
			_active = false;
			MapControl.DraggablePointMouseDownEvent -= MapControl_DraggablePointMouseDown;
			MapControl.DraggablePointDraggedEvent -= MapControl_DraggablePointDraggedEvent;
			MapControl.DraggablePointMouseUpEvent -= MapControl_DraggablePointMouseUpEvent;
			MapControl.OnMouseDownEvent -= MapControl_MouseDownEvent;
			MapControl.OnMouseMoveEvent -= MapControl_MouseMoveEvent;
			MapControl.OnMouseLeaveEvent -= MapControl_OnMouseLeaveEvent;
			MapControl.ShapeMouseDown -= MapControl_ShapeMouseDownEvent;

			// Deactivating drops the editor out of edit mode. Activate is only called from a
			// non-None mode, so this re-entry takes the None branch.
			EditMode = OverlayEditMode.None;
		}

		/// <summary>
		/// Subclasses need to respond to the MouseDown being on the node to drag. We can't do it here, because MapControl.DraggablePointMouseDown is the only place we can do it.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="dragData"></param>
		protected virtual void MapControl_DraggablePointMouseDown(object sender, KeyValuePair<string, Point> dragData) {
			// A new press resets the dragged flag, so WasNodeDragged distinguishes a click from a
			// drag.
			IsDraggingNode = true;
			_nodeDragged = false;
			return;
		}

		protected virtual void MapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> dragData) {
			_nodeDragged = true;
			return;
		}
		protected virtual void MapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> dragData) {
			IsDraggingNode = false;
			return;
		}

		protected virtual void MapControl_MouseDownEvent(object sender, MapControl.OnMouseUpOrDownEventArgs e) {
			return;
		}

		protected virtual void MapControl_ShapeMouseDownEvent(object sender, OnShapeMouseButtonEventArgs e) {
			return;
		}

		protected virtual void MapControl_MouseMoveEvent(object sender, MapControl.OnMouseMoveEventArgs e) {
			return;
		}

		protected virtual void MapControl_OnMouseLeaveEvent(object sender, MouseEventArgs e) {
			return;
		}

		/// <summary>
		/// We are making a copy to print of the layer - use the same code but draw to a different map
		/// </summary>
		/// <param name="mapper"></param>
		public virtual void UpdateToOtherMapper(MapControl mapper) {
			// Update draws into whatever MapControl is current. The map is swapped in temporarily
			// and restored afterwards.
			MapControl oldMapper = MapControl;
			MapControl = mapper;
			Update();
			MapControl = oldMapper;
		}

		public virtual void OnDeleted() {
			Clear();
		}

		protected void CloseParentWindows() {
			if ((ParentWindow != null) && (ParentWindow.OwnedWindows.Count > 0)) {
				foreach (Window w in ParentWindow.OwnedWindows) {
					w.Close();
				}
			}
		}

		protected void ShowNodes(bool show) {
			Visibility visibility = show ? Visibility.Visible : Visibility.Hidden;
			MapControl.SetDraggablePointsVisibility(MapperLayerNameNodes, visibility);
			// The third node layer is deleted on every mode change, not just hidden.
			MapControl.DeleteDraggablePointsLayers(MapperLayerNameNodes3);
		}

		/// <summary>
		/// Moves the vertext to the specified coordinates.
		/// This method assumes a 1 map unit == 1 screen pixel. If that is not true it will not behave properly.
		/// </summary>
		/// <param name="vertexIndex"></param>
		/// <param name="x"></param>
		/// <param name="y"></param>
		protected void MoveVertex(int vertexIndex, double x, double y, bool dragging = true) {
			MoveVertex(vertexIndex, new Point(x, y), dragging);
		}

		protected void MoveVertex(int vertexIndex, Point destPoint, bool dragging) {
			// The DragUndoPoint is passed with the move so the command can record where the drag
			// began, even when no mouse-up ever arrived.
			Tuple<LayerVariables, int, int, Point, bool, Point> t = Tuple.Create(Layer, vertexIndex, 0, destPoint, dragging, DragUndoPoint);
			Commands.MoveVertex.Execute(t, MapControl);
		}

		protected virtual void OnLayerPropertyChanged(object sender, PropertyChangedEventArgs args) {
			switch (args.PropertyName) {
				case "Opacity":
					UpdateOpacity();
					break;
				case "IsActive":
					UpdateActiveState();
					break;
			}

			// This editor is the current editor - and the property is being editted in the dialog - so cache the value
			//	so that new items can be created with the same props.
			if (EditMode == OverlayEditMode.Edit) {
				object o = Layer;
				// Point and line overlays cache the styling of their selected item rather than of
				// the layer. The exact-type check means subclasses of these editors use the layer
				// instead.
				if (GetType() == typeof(PointOverlayEditor)) {
					o = ((Models.PointOverlay)o).SelectedItem;
				}
				if (GetType() == typeof(LineOverlayEditor)) {
					o = ((Models.LineOverlay)o).SelectedItem;
				}
				if (o == null) return;
				Type type = o.GetType();
				// Only properties readable on the object under edit are cached. They are cached
				// under that object's type, which is the key InitializeProperties looks up by.
				PropertyInfo propertyInfo = type.GetProperty(args.PropertyName);
				if (propertyInfo != null) {
					object value = propertyInfo.GetValue(o, null);
					CacheLastEditedPropertyValue(type, args.PropertyName, value);
				}
			}
		}

		public static object GetLastEditedPropertyValue(OverlayEditor editor, string propertyName) {
			if (editor == null) return null;
			object o = editor.Layer;
			if (editor.GetType() == typeof(PointOverlayEditor)) {
				o = ((Models.PointOverlay)o).SelectedItem;
			}
			if (editor.GetType() == typeof(LineOverlayEditor)) {
				o = ((Models.LineOverlay)o).SelectedItem;
			}
			if (o == null) return null;
			return GetLastEditedPropertyValue(o.GetType(), propertyName);
		}

		public static object GetLastEditedPropertyValue(Type type, string propertyName) {
			if (LASTEDITEDPROPERTYVALUES.TryGetValue(type, out var entry)) {
				if (entry.TryGetValue(propertyName, out var val)) {
					return val;
				}
			}
			return null;
		}

		public static void CacheLastEditedPropertyValue(Type type, string propertyName, object value) {
			if (string.IsNullOrEmpty(propertyName)) return;
			// The outer key is the type of the edited object. The first value for a type creates
			// its inner map, and later values overwrite per property name.
			LASTEDITEDPROPERTYVALUES.AddOrUpdate(
				type,
				key =>
					new ConcurrentDictionary<string, object>(
						new Dictionary<string, object>() { { propertyName, value } }
						),
				(key, existingPropertyValues) => {
					existingPropertyValues.AddOrUpdate(
						propertyName,
						value,
						(key2, existingVal) =>
							value
						);
					return existingPropertyValues;
				});
		}

		public static void InitializeProperties(object layer, params string[] properties) {
			Type type = layer.GetType();
			foreach (string prop in properties) {
				object obj = GetLastEditedPropertyValue(type, prop);
				if (obj != null) {
					PropertyInfo pi = type.GetProperty(prop);
					// A cached value is applied only when its runtime type exactly matches the
					// property type. A property that refuses the value is skipped silently.
					if (pi.PropertyType == obj.GetType()) {
						try {
							pi.SetValue(layer, obj, null);
						} catch { }
					}
				}
			}
		}

		protected virtual void UpdateOpacity() {
			// Layer.Opacity is held as a percentage. 60 becomes 0.6, which is applied to every
			// shape layer and to the node layer.
			double opacity = Layer.Opacity / 100;
			MapControl.SetLayerOpacity(MapperLayerNameShapes, opacity);
			MapControl.SetLayerOpacity(MapperLayerNameShapes2, opacity);
			MapControl.SetLayerOpacity(MapperLayerNameShapes3, opacity);
			MapControl.SetLayerOpacity(MapperLayerNameShapes4, opacity);
			MapControl.SetLayerOpacity(MapperLayerNameShapes5, opacity);
			MapControl.SetLayerOpacity(MapperLayerNameShapes6, opacity);
			MapControl.SetLayerOpacity(MapperLayerNameNodes, opacity);
		}

		protected virtual void UpdateActiveState() {
			if (Layer.IsActive) {
				Update();
				UpdateOpacity();
			} else {
				Clear();
			}
		}

		protected virtual void SetZIndex(int zIndex) {
			// Both shape layers sit one above the requested index. Other layers are left alone.
			MapControl.SetLayerZIndex(MapperLayerNameShapes, zIndex + 1);
			MapControl.SetLayerZIndex(MapperLayerNameShapes2, zIndex + 1);
		}

		/// <summary>
		/// Shows attached control window
		/// </summary>
		protected virtual void ShowControlWindow() {
			_controlWindow = CreateControlWindow();
			if (_controlWindow != null) {
				_controlWindow.Owner = ParentWindow;
				_controlWindow.Closed += ControlWindow_Closed;
				_controlWindow.Closing += ControlWindow_Closing;
				_controlWindow.WindowStartupLocation = WindowStartupLocation.Manual;

				//set left and top calculations for relative to ParentWindow. If we don't wait on this, window will start way up top. Wpf is funny.
				Window.GetWindow(ParentWindow);
				_controlWindow.Left = getWindowLeft(ParentWindow) + ROTATE_NODE_SIZE;
				_controlWindow.Top = ParentWindow.Top + 100;

				_controlWindow.Show();
			}
		}
		public void setKeyUpEvent(KeyEventHandler keyEventHandler) {
			if (_controlWindow != null) {
				// Removing first keeps the handler attached only once when this is called
				// repeatedly.
				_controlWindow.KeyUp -= keyEventHandler;
				_controlWindow.KeyUp += keyEventHandler;
			}

		}

		private double getWindowLeft(Window window) {
			// works only for windows opened as non-modal dialog (no other way to retrieve _actualLeft due to WPF private implementation)
			if (window.WindowState == WindowState.Maximized) {
				// A maximized window reports its restored Left, so the private _actualLeft field
				// is read to get the on-screen left edge.
				return (double)typeof(Window).GetField("_actualLeft", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
			} else {
				return window.Left;
			}
		}

		public void NormalizeControlWindow() {
			if (_controlWindow != null) {
				if (_controlWindow.WindowState == WindowState.Minimized) {
					_controlWindow.WindowState = WindowState.Normal;
				}
			}
		}

		public virtual void HideControlWindow() {
			if (_controlWindow != null) {
				// Specical case - WindowDamTypeSelector may contain a palette window that needs to be closed with it.
				if (_controlWindow is WindowDamTypeSelector damWindow) {
					// The dam selector may veto its own close. In that case nothing is detached
					// and the window remains current.
					if (!damWindow.TryCloseControl()) {
						return;
					};
				} else {
					if (_controlWindow.IsLoaded) {
						try {
							_controlWindow.Close();
						} catch (System.InvalidOperationException) { } // Can't close because it's modal window
					}
				}

				// Broke the strong delegate handlers with the window for cleanliness. Only do this if window is closed. If modal window was closed, we don't allow the close.
				if (_controlWindow?.IsVisible == false) {
					_controlWindow.Closed -= ControlWindow_Closed;
					_controlWindow.Closing -= ControlWindow_Closing;
					_controlWindow = null;
				}
			}
		}
		protected virtual void ControlWindow_Closed(Object sender, EventArgs e) {
			// Closing the control window ends editing and signals completion to subscribers.
			Deactivate();
			EditCompletedEvent?.Invoke(this);
		}

		protected virtual void ControlWindow_Closing(Object sender, System.ComponentModel.CancelEventArgs e) {
			//Prevent close to modal dialog from keeping control window open
			if (!e.Cancel) {
				Application.Current.MainWindow.Focus();
			}
		}

		/// <summary>
		/// Creates the control window
		/// </summary>
		/// <returns>Attached control window</returns>
		public virtual Window CreateControlWindow() {
			return null;
		}
		/// <summary>
		/// Return size relative to DPI
		/// </summary>
		/// <param name="points">Points size</param>
		/// <returns>Size</returns>
		public static double PointsToUnits(double points) {
			int dpi = (int)DPIPROPERTY.GetValue(null, null);
			// Points are 1/72 inch. At 96 DPI, 12 points is 16 units. The DPI comes from a
			// non-public static property of SystemParameters read by reflection.
			return points * dpi / 72;	// Dots Per Inch / Points per inch
		}

		/// <summary>
		/// Return size relative to DPI and map zoom factor.
		/// </summary>
		/// <param name="points">Points size</param>
		/// <returns>Size</returns>
		public double PointsToUnitsRelativeToZoom(double points) {
			// Scale the interface elements relative to the map's zoom factor.
			//	Primarily this is important for the printed version.
			double zoomFactor = 1;
			if (MapControl != null) {
				double defaultWidth = 10000d;
				double mapScale = MapControl.GetMapScale();
				// A map scale of 0 leaves the factor at 1. Otherwise a scale of 20000 against the
				// 10000 baseline doubles the size.
				if (mapScale != 0d) {
					zoomFactor = mapScale / defaultWidth;
				}
			}
			// The zoom factor is applied before the DPI conversion. At 96 DPI with factor 2, 12
			// points gives 12*2*96/72 = 32.
			points *= zoomFactor;
			
			int dpi = (int)DPIPROPERTY.GetValue(null, null);
			return points * dpi / 72;	// Dots Per Inch / Points per inch
		}
		/// <summary>
		/// Scale a fixed value relative to the map zoom scale.
		/// </summary>
		/// <param name="size"></param>
		/// <returns></returns>
		public double ScaleRelativeToZoom(double size) {
			// Scale the interface elements relative to the map's zoom factor.
			//	Primarily this is important for the printed version.
			double zoomFactor = 1;
			if (MapControl != null) {
				double defaultWidth = 10000d;
				double mapScale = MapControl.GetMapScale();
				if (mapScale != 0d) {
					zoomFactor = mapScale / defaultWidth;
				}
			}
			// Uses the same zoom factor as PointsToUnitsRelativeToZoom but without the DPI
			// conversion.
			return size *zoomFactor;
		}

		public static int GetClosestValueIndex(int value, List<int> options) {
			int closest = int.MaxValue;
			for (int i = 0; i < options.Count; i++) {
				int gap = Math.Abs(options[i] - value);
				// Stops at the first gap that is not smaller, so options must be sorted ascending.
				// With ties the earlier index wins. An empty list returns -1.
				if (gap >= closest) return i - 1;
				closest = gap;
			}
			return options.Count - 1;
		}

		public static int GetClosestValueIndex(double value, List<double> options) {
			// Seeded with int.MaxValue, so the first entry always sets the starting gap. The list
			// is assumed sorted ascending. An empty list returns -1.
			double closest = int.MaxValue;
			for (int i = 0; i < options.Count; i++) {
				double gap = Math.Abs(options[i] - value);
				if (gap == 0) return i;
				// Returns the earlier of two equally close entries. For 13 in TextSizes, 12 and 14
				// are both 1 away, so the index of 12 (6) is returned.
				if (gap >= closest) return i - 1;
				closest = gap;
			}
			return options.Count - 1;
		}

		public static int GetClosestPoint(Point location, IEnumerable<Point> points, out double minDistance) {
			minDistance = double.MaxValue;
			// Returns -1 with an infinite distance when there are no points. Ties keep the earlier
			// point.
			if (points == null) return -1;

			int i = 0;
			int closest = -1;
			foreach (Point p in points) {
				// Check against first point to determine a closest starting point
				if (i == 0) {
					closest = 0;
					minDistance = (location - p).Length;
				} else {
					var dist = (location - p).Length;
					if (dist < minDistance) {
						minDistance = dist;
						closest = i;
					}
				}
				i++;
			}
			return closest;
		}

		public double GetPixelWidth() {
			return GetPixelWidth(MapControl);
		}

		public double GetPixelWidth(MapControl mapper) {
			double logicalWidth = mapper.ViewCoordinatesReal.Width;
			double actualWidth = mapper.ActualWidth;
			// A control not yet laid out has zero width. In that case 1 is returned instead of
			// dividing by zero.
			if (actualWidth == 0)
				return 1;
			else
				return logicalWidth / actualWidth;
		}
	}

	public class LineThicknessTo : System.Windows.Data.IValueConverter {
		public const int DEFAULT_LINE_THICKNESS_INDEX = 1;
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value is double doubleVal) {
				// Thickness 2 maps to index 1, the default.
				return OverlayEditor.GetClosestValueIndex(doubleVal, OverlayEditor.LineThicknesses);
			}
			return DEFAULT_LINE_THICKNESS_INDEX;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value is int intVal) {
				// Out-of-range indexes are clamped to the first or last thickness. Non-int input
				// gives 1.
				if (intVal < 0) intVal = 0;
				else if (intVal >= OverlayEditor.LineThicknesses.Count) intVal = OverlayEditor.LineThicknesses.Count - 1;
				return OverlayEditor.LineThicknesses[intVal];
			}
			return 1d;
		}

		public static LineThicknessTo Index = new LineThicknessTo();
	}

	[Obsolete("This looks like a clone of EnumToIndex converter")]
	public class FillModeTo : System.Windows.Data.IValueConverter {
		public const int DEFAULT_POLYGONFILLMODE_INDEX = 0;
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value is PolygonFillMode mode) {
				PolygonFillMode[] fillModes = (PolygonFillMode[])Enum.GetValues(typeof(PolygonFillMode));
				// The position in the enum's declared value order is the index.
				for (int i = 0; i < fillModes.Length; i++) {
					if (fillModes[i] == mode) {
						return i;
					}
				}
				return -1;
			}
			return DEFAULT_POLYGONFILLMODE_INDEX;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			PolygonFillMode[] fillModes = (PolygonFillMode[])Enum.GetValues(typeof(PolygonFillMode));
			if (value is int indexVal) {
				if (indexVal > 0 && indexVal < fillModes.Length) {
					return fillModes[indexVal];
				}
				return fillModes[DEFAULT_POLYGONFILLMODE_INDEX];
			}
			return fillModes[DEFAULT_POLYGONFILLMODE_INDEX];
		}

		public static FillModeTo Index = new FillModeTo();
	}

	public class TextSizeTo : System.Windows.Data.IValueConverter {
		/// <summary>
		/// Index 6 is 12 in TextSizes.
		/// </summary>
		public const int DEFAULT_FONT_SIZE_INDEX = 6;

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value is double doubleVal) {
				return OverlayEditor.GetClosestValueIndex(doubleVal, OverlayEditor.TextSizes);
			}
			if (value is int intVal) {
				return OverlayEditor.GetClosestValueIndex(intVal, OverlayEditor.TextSizes);
			}
			return DEFAULT_FONT_SIZE_INDEX;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value is int intVal) {
				if (intVal < 0) intVal = 0;
				else if (intVal >= OverlayEditor.TextSizes.Count) intVal = OverlayEditor.TextSizes.Count - 1;
				return OverlayEditor.TextSizes[intVal];
			}
			return OverlayEditor.TextSizes[DEFAULT_FONT_SIZE_INDEX];
		}

		public static TextSizeTo Index = new TextSizeTo();
	}

	public class SymbolSizeTo : System.Windows.Data.IValueConverter {
		/// <summary>
		/// Index 1 is 4 in SymbolSizes.
		/// </summary>
		public const int DEFAULT_SYMBOL_SIZE_INDEX = 1;

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value is double doubleVal) {
				return OverlayEditor.GetClosestValueIndex(doubleVal, OverlayEditor.SymbolSizes);
			}
			if (value is int intVal) {
				return OverlayEditor.GetClosestValueIndex(intVal, OverlayEditor.SymbolSizes);
			}
			return DEFAULT_SYMBOL_SIZE_INDEX;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			if (value is int intVal) {
				if (intVal < 0) intVal = 0;
				else if (intVal >= OverlayEditor.SymbolSizes.Count) intVal = OverlayEditor.SymbolSizes.Count - 1;
				return OverlayEditor.SymbolSizes[intVal];
			}
			return OverlayEditor.SymbolSizes[DEFAULT_SYMBOL_SIZE_INDEX];
		}

		public static SymbolSizeTo Index = new SymbolSizeTo();
	}
	public class ABCPointNames : System.Windows.Data.IValueConverter {
		private static readonly string[] ALPHABETARRAY = {
			"A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N",
			"O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };
		public static string IndexToName(int pointIndex) {
			// -1 is passed through as text so that NameToIndex can map it back to -1.
			if (pointIndex == -1) return "-1";
			if (pointIndex < ALPHABETARRAY.Length) {
				return ALPHABETARRAY[pointIndex];
			}

			// Past Z the letter cycles and the number of completed alphabets is appended. Index 27
			// gives "B1" and index 52 gives "A2". Indexes 0 to 25 carry no number.
			return ALPHABETARRAY[pointIndex % ALPHABETARRAY.Length] + Math.Floor(((double)pointIndex) / ALPHABETARRAY.Length).ToString();
		}
		public static int NameToIndex(string pointName) {
			// Empty or blank names throw instead of mapping to an index.
			if (string.IsNullOrWhiteSpace(pointName)) throw new ArgumentException("point name can't be null or empty", nameof(pointName));
			if (pointName == "-1") return -1;
			string basePart = pointName.Substring(0, 1);
			int retVal = -1;
			for (int i = 0; i < ALPHABETARRAY.Length; i++) {
				if (basePart == ALPHABETARRAY[i]) {
					retVal = i;
					break;
				}
			}
			if (pointName.Length > 1) {
				int.TryParse(pointName.Substring(1), out var basePower);
				// Reverses IndexToName: "B1" gives 1 + 26*1 = 27. A suffix that does not parse
				// counts as 0. Only the first character is matched against the letters.
				retVal += (ALPHABETARRAY.Length * basePower);
			}
			return retVal;
		}
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			// Values that are not integers are returned unchanged.
			if (CommonLib.HelperCode.ConverterHelpers.getInt(value) is int intVal) {
				return IndexToName(intVal);
			}
			return value;
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			return NameToIndex(CommonLib.HelperCode.ConverterHelpers.getString(value));
		}
		[Obsolete("renamed")]
		public static string GetPointName(int pointName) => IndexToName(pointName);
		[Obsolete("renamed")]
		public static int GetPointIndex(string pointName) => NameToIndex(pointName);
		public static ABCPointNames Converter = new ABCPointNames();
	}
	[Obsolete("Use the commonlib trueIf converters")]
	public class EnumToBoolInvertedConverter : System.Windows.Data.IValueConverter {
		public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture) {
			var enumString = parameter as string;
			if (enumString == null) {
				return DependencyProperty.UnsetValue;
			}

			// Values not defined in their enum yield UnsetValue rather than a bool.
			if (!Enum.IsDefined(value.GetType(), value)) {
				return DependencyProperty.UnsetValue;
			}

			// True when the value is anything other than the enum member named in the parameter.
			return !Enum.Parse(value.GetType(), enumString).Equals(value);
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			var enumString = parameter as string;

			if (enumString == null) {
				return DependencyProperty.UnsetValue;
			}

			// Converting back always yields the named member, whatever the incoming value.
			return Enum.Parse(targetType, enumString);
		}
	}
}
