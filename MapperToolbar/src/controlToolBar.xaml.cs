/*
 * Code-behind for a WPF map toolbar that turns button clicks into a single ToolClickedEvent and
 * exposes dependency properties that show, hide or enable each tool button and set the icon size.
 * The constructor makes the control its own data context, so bindings with no explicit source
 * resolve against these properties. A shared click handler identifies the sender by its Name and
 * raises the event with the matching ToolTypes value. Hosts subscribe to ToolClickedEvent and set
 * the properties to choose which tools appear.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MapperToolbar
{
	/// <summary>
	/// Interaction logic for controlToolBar.xaml
	/// </summary>
	public partial class controlToolBar : ToolBar
	{
		#region Dependency Properties
		/// <summary>
		/// These defaults apply until a host sets a value: the zoom-out, toggle-layers,
		/// select-points and measure buttons start Collapsed, and the other visibility properties
		/// start Visible.
		/// </summary>
		public static readonly DependencyProperty ZoomInToolVisibilityProperty =
			DependencyProperty.Register("ZoomInToolVisibility", typeof(Visibility), typeof(controlToolBar), new UIPropertyMetadata(Visibility.Visible));

		public static readonly DependencyProperty ZoomOutToolVisibilityProperty =
			DependencyProperty.Register("ZoomOutToolVisibility", typeof(Visibility), typeof(controlToolBar), new UIPropertyMetadata(Visibility.Collapsed));

		public static readonly DependencyProperty ZoomToFullToolVisibilityProperty =
			DependencyProperty.Register("ZoomToFullToolVisibility", typeof(Visibility), typeof(controlToolBar), new UIPropertyMetadata(Visibility.Visible));

		public static readonly DependencyProperty ZoomToFullToolIsEnabledProperty =
			DependencyProperty.Register("ZoomToFullToolIsEnabled", typeof(bool), typeof(controlToolBar), new UIPropertyMetadata(true));

		public static readonly DependencyProperty DragToolVisibilityProperty =
			DependencyProperty.Register("DragToolVisibility", typeof(Visibility), typeof(controlToolBar), new UIPropertyMetadata(Visibility.Visible));

		public static readonly DependencyProperty PointerToolVisibilityProperty =
			DependencyProperty.Register("PointerToolVisibility", typeof(Visibility), typeof(controlToolBar), new UIPropertyMetadata(Visibility.Visible));

		public static readonly DependencyProperty ToggleLayersVisibilityProperty =
			DependencyProperty.Register("ToggleLayersVisibility", typeof(Visibility), typeof(controlToolBar), new UIPropertyMetadata(Visibility.Collapsed));

		public static readonly DependencyProperty SelectPointsVisibilityProperty =
			DependencyProperty.Register("SelectPointsVisibility", typeof(Visibility), typeof(controlToolBar), new UIPropertyMetadata(Visibility.Collapsed));

		public static readonly DependencyProperty ToggleCrosshairsVisibilityProperty =
			DependencyProperty.Register("ToggleCrosshairsVisibility", typeof(Visibility), typeof(controlToolBar), new UIPropertyMetadata(Visibility.Visible));

		public static readonly DependencyProperty SnapshotToolVisibilityProperty =
			DependencyProperty.Register("SnapshotToolVisibility", typeof(Visibility), typeof(controlToolBar), new UIPropertyMetadata(Visibility.Visible));

		public static readonly DependencyProperty GoogleEarthToolVisibilityProperty =
			DependencyProperty.Register("GoogleEarthToolVisibility", typeof(Visibility), typeof(controlToolBar), new UIPropertyMetadata(Visibility.Visible));

		public static readonly DependencyProperty MeasureToolVisibilityProperty =
			DependencyProperty.Register("MeasureToolVisibility", typeof(Visibility), typeof(controlToolBar), new UIPropertyMetadata(Visibility.Collapsed));

		public static readonly DependencyProperty RotateToolVisibilityProperty =
			DependencyProperty.Register("RotateToolVisibility", typeof(Visibility), typeof(controlToolBar), new UIPropertyMetadata(Visibility.Visible));

		/// <summary>
		/// The default is written 24.0 because the property is registered as double; an int literal
		/// would fail WPF's default-value type check when the static fields are initialised.
		/// </summary>
		public static readonly DependencyProperty IconSizeProperty =
			DependencyProperty.Register("IconSize", typeof(double), typeof(controlToolBar), new UIPropertyMetadata(24.0));

		#endregion

			
		/// <summary>
		/// The event is raised with the toolbar itself as sender, not the clicked button, so
		/// subscribers can tell tools apart only through ToolClickEventArgs.Tool.
		/// </summary>
		public event OnToolClickedHandler ToolClickedEvent;
		public delegate void OnToolClickedHandler(object sender, ToolClickEventArgs e);

		public controlToolBar()
		{
			this.InitializeComponent();
            // Bindings with no explicit source use this DataContext, so if a host sets DataContext
            // on the toolbar instance, these bindings no longer point at the toolbar's own
            // properties.
            this.DataContext = this;
		}

		/// <summary>
		/// Matches the clicked button's Name exactly and case-sensitively; a name with no case
		/// label raises nothing.
		/// </summary>
		private void mapToolbarButton_Click(object sender, RoutedEventArgs e)
		{
			// With no subscribers the event field is null and invoking it would throw, so the
			// handler returns before doing any work.
			if (ToolClickedEvent == null)
				return;

			// Each case label has to match a button's Name exactly, or clicks on that button raise
			// no event.
			Button button = sender as Button;
			switch (button.Name)
			{
				case "buttonMapMagnify":
					ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Magnifier));
					break;
				case "buttonMapMagnifyMinus":
					ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.MagnifierMinus));
					break;
				// Button names and enum members are worded differently: a click on buttonMapDrag
				// raises Hand, buttonMapPointer raises Arrow, buttonMapZoomToFull raises Expand
				// and buttonMeasure raises Ruler.
				case "buttonMapDrag":
					ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Hand));
					break;
				case "buttonMapPointer":
					ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Arrow));
					break;
				case "buttonMapZoomToFull":
					ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Expand));
					break;
				case "buttonToggleCrosshairs":
					ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Crosshairs));
					break;
				case "buttonFileCapture":
					ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.FileCapture));
					break;
				case "buttonGoogleEarth":
					ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.GoogleEarth));
					break;
				case "buttonToggleLayers":
					ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.ToggleLayers));
					break;
				case "buttonSelectPoints":
					ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.SelectPoints));
					break;
                case "buttonMeasure":
					ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Ruler));
					break;
                // Each tool needs a ToolTypes member and a case here keyed on its button's Name,
                // plus a visibility property if hosts should be able to hide it.
                case "buttonRotate":
                    ToolClickedEvent(this, new ToolClickEventArgs(ToolTypes.Rotate));
                    break;
			}

		}

		#region Property Wrappers
		/// <summary>
		/// These wrappers only forward to GetValue and SetValue. WPF bindings and styles write the
		/// dependency property directly and bypass them, so any validation or side effect belongs
		/// in the property metadata, not here.
		/// </summary>
		public Visibility ZoomInToolVisibility
		{
			get { return (Visibility)GetValue(ZoomInToolVisibilityProperty); }
			set { SetValue(ZoomInToolVisibilityProperty, value); }
		}

		public Visibility ZoomOutToolVisibility
		{
			get { return (Visibility)GetValue(ZoomOutToolVisibilityProperty); }
			set { SetValue(ZoomOutToolVisibilityProperty, value); }
		}

		public Visibility ZoomToFullToolVisibility
		{
			get { return (Visibility)GetValue(ZoomToFullToolVisibilityProperty); }
			set { SetValue(ZoomToFullToolVisibilityProperty, value); }
		}

		public Boolean ZoomToFullToolIsEnabled
		{
			get { return (Boolean)GetValue(ZoomToFullToolIsEnabledProperty); }
			set { SetValue(ZoomToFullToolIsEnabledProperty, value); }
		}

		public Visibility DragToolVisibility
		{
			get { return (Visibility)GetValue(DragToolVisibilityProperty); }
			set { SetValue(DragToolVisibilityProperty, value); }
		}

		public Visibility PointerToolVisibility
		{
			get { return (Visibility)GetValue(PointerToolVisibilityProperty); }
			set { SetValue(PointerToolVisibilityProperty, value); }
		}

		public Visibility ToggleLayersVisibility
		{
			get { return (Visibility)GetValue(ToggleLayersVisibilityProperty); }
			set { SetValue(ToggleLayersVisibilityProperty, value); }
		}

		public Visibility SelectPointsVisibility
		{
			get { return (Visibility)GetValue(SelectPointsVisibilityProperty); }
			set { SetValue(SelectPointsVisibilityProperty, value); }
		}

		public Visibility ToggleCrosshairsVisibility
		{
			get { return (Visibility)GetValue(ToggleCrosshairsVisibilityProperty); }
			set { SetValue(ToggleCrosshairsVisibilityProperty, value); }
		}

		public Visibility SnapshotToolVisibility
		{
			get { return (Visibility)GetValue(SnapshotToolVisibilityProperty); }
			set { SetValue(SnapshotToolVisibilityProperty, value); }
		}

		public Visibility GoogleEarthToolVisibility
		{
			get { return (Visibility)GetValue(GoogleEarthToolVisibilityProperty); }
			set { SetValue(GoogleEarthToolVisibilityProperty, value); }
		}

		public Visibility MeasureToolVisibility
		{
			get { return (Visibility)GetValue(MeasureToolVisibilityProperty); }
			set { SetValue(MeasureToolVisibilityProperty, value); }
		}

        public Visibility RotateToolVisibility
        {
            get { return (Visibility)GetValue(RotateToolVisibilityProperty); }
            set { SetValue(RotateToolVisibilityProperty, value); }
        }

        /// <summary>
        /// The value is in WPF device-independent units, each one ninety-sixth of an inch.
        /// </summary>
        public Double IconSize
		{
			get { return (Double)GetValue(IconSizeProperty); }
			set { SetValue(IconSizeProperty, value); }
		}

		#endregion

		/// <summary>
		/// Both flags default to false and are plain CLR properties, so they cannot be binding
		/// targets and raise no change notification; this class stores them but does not read them
		/// when raising ToolClickedEvent.
		/// </summary>
		public bool SwapZoomPolarityEverySecondClick { get; set; } = false;
		public bool SwapPointerAndPanEverySecondClick { get; set; } = false;
	}
}
