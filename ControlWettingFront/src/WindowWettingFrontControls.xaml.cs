/*
 * Lets the user pick a wetting-front elevation within a given range and reports it to subscribers
 * through the CreateWettingFront event. The constructor stores the range. On first load the window
 * binds its root grid to itself and seeds the elevation. Each elevation that passes through the
 * coerce callback, whether it comes from a binding, the load step or code, raises the event with
 * that value. Running the routed command raises it again with the current value, and Cancel just
 * closes the window.
 */
using System.Windows;
using System.Windows.Input;

namespace ControlWettingFront
{
    /// <summary>
    /// Interaction logic for WindowWettingFrontControls.xaml
    /// </summary>
    public partial class WindowWettingFrontControls : Window
    {
		#region Public events

		/// <summary>
		/// Create wetting front event handler.
		/// </summary>
		public delegate void CreateWettingFrontEventHandler(object sender, double elevation);

		/// <summary>
		/// Create wetting front event.
		/// </summary>
		public event CreateWettingFrontEventHandler CreateWettingFront;

		#endregion

		#region Public routed commands

		/// <summary>
		/// Static routed command owned by this window; the execute and can-execute handlers below
		/// raise the event and always allow it.
		/// </summary>
		public static RoutedUICommand CreateWettingFrontCommand = new RoutedUICommand("CreateWettingFrontCommand", "CreateWettingFrontCommand", typeof(WindowWettingFrontControls));

		#endregion

		#region Public dependency properties

		public static readonly DependencyProperty ElevationMinimumProperty = DependencyProperty.Register("ElevationMinimum", typeof(double), typeof(WindowWettingFrontControls), new UIPropertyMetadata(0.0));
		public static readonly DependencyProperty ElevationMaximumProperty = DependencyProperty.Register("ElevationMaximum", typeof(double), typeof(WindowWettingFrontControls), new UIPropertyMetadata(0.0));
        /// <summary>
        /// The third metadata argument is a coerce callback, not a change callback, so the static
        /// method below runs when the value is coerced and passes it through unchanged.
        /// </summary>
        public static readonly DependencyProperty WettingFrontElevationProperty = DependencyProperty.Register("WettingFrontElevation", typeof(double), typeof(WindowWettingFrontControls), new FrameworkPropertyMetadata(0.0, null, OnWettingFrontElevationPropertyChanged));
        public static readonly DependencyProperty SubmergedAreaProperty = DependencyProperty.Register("SubmergedArea", typeof(double), typeof(WindowWettingFrontControls), new UIPropertyMetadata(0.0));
        #endregion

        #region Public properties

		public double ElevationMinimum
		{
			get { return (double)GetValue(ElevationMinimumProperty); }
			set { SetValue(ElevationMinimumProperty, value); }
		}
		public double ElevationMaximum
		{
			get { return (double)GetValue(ElevationMaximumProperty); }
			set { SetValue(ElevationMaximumProperty, value); }
		}
        public double WettingFrontElevation
        {
            get { return (double)GetValue(WettingFrontElevationProperty); }
            set { SetValue(WettingFrontElevationProperty, value); }
        }
        /// <summary>
        /// Raises CreateWettingFront before returning the value, so subscribers receive the new
        /// elevation as part of setting it.
        /// </summary>
        public static object OnWettingFrontElevationPropertyChanged(DependencyObject d, object value)
        {
            ((WindowWettingFrontControls)d).WettingFrontElevationChanged((double)value);
            return value;
        }
        public double SubmergedArea
        {
            get { return (double)GetValue(SubmergedAreaProperty); }
            set { SetValue(SubmergedAreaProperty, value); }
        }
        #endregion

        #region Construction

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="minimum">Minimum elevation.</param>
        /// <param name="maximum">Maximum elevation.</param>
        public WindowWettingFrontControls(double minimum, double maximum)
		{
			// Initialize the component.
			InitializeComponent();
			// Set before Loaded fires, so the initial elevation computed there uses this range.
			ElevationMinimum = minimum;
            ElevationMaximum = maximum;
			Loaded += new RoutedEventHandler(WindowWettingFrontControls_Loaded);
		}

		#endregion

		#region Private methods

        /// <summary>
        /// The window is shown.
        /// </summary>
        private void WindowWettingFrontControls_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribes first so the seeding below runs only on the first load.
            Loaded -= WindowWettingFrontControls_Loaded;
            // Bindings inside the grid resolve against this window's own dependency properties.
            RootGrid.DataContext = this;
            // Starts 10% into the range; for example, minimum 100 and maximum 200 give 100 + 100 *
            // 0.1 = 110. Setting it goes through coercion, so subscribers get one event on load.
            WettingFrontElevation =  ElevationMinimum + (ElevationMaximum-ElevationMinimum) * 0.1;
        }

        /// <summary>
        /// On cancel.
        /// </summary>
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
		{
			// Close this window.
			Close();
		}

		/// <summary>
		/// Create wetting front command handler.
		/// </summary>
		private void CreateWettingFrontCommandHandler(object sender, ExecutedRoutedEventArgs e)
		{
			// The null check skips raising the event when nobody has subscribed.
			if (CreateWettingFront != null)
                CreateWettingFront(this, WettingFrontElevation);
		}
		/// <summary>
		/// Allow create wetting front command.
		/// </summary>
		private void CreateWettingFrontCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
            // Always executable; no range check is made before the event is raised.
            e.CanExecute = true;
        }

        /// <summary>
        /// Wetting front elevation property changed.
        /// </summary>
        private void WettingFrontElevationChanged(double value)
        {
            // Raise create wetting front event.
            if (CreateWettingFront != null)
                CreateWettingFront(this, value);
        }

		#endregion
	}
}
