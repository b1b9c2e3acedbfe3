/*
 * A WPF window that controls a parent ctrlMassFlow's surface-flow playback through start, pause
 * and stop buttons, and exposes dependency properties such as the plot model, initial depth and
 * volume, water totals, step count and busy status for its XAML bindings. Data contexts are
 * attached only once the window has loaded and are detached while it closes. Closing also always
 * forces the parent's play state to Stop. IsCanceled starts true, and only the Close button sets
 * it false.
 */
using System.Windows;
using Microsoft.Win32;

using OxyPlot;
using OxyPlot.Series;
using OxyPlot.Axes;

using CommonLib.HelperCode;

namespace ControlMassFlow
{
    /// <summary>
    /// Interaction logic for WindowMassFlowControls.xaml
    /// </summary>
    public partial class WindowMassFlowControls : Window
    {
        #region Constructors
        /// <summary>
        /// parentControl is stored without a null check, and the play-state buttons and the Closing
        /// handler all dereference it.
        /// </summary>
        public WindowMassFlowControls(ctrlMassFlow parentControl)
        {
            InitializeComponent();

            // Defaults to canceled, so dismissing the window any way other than buttonClose, such
            // as Cancel or the title-bar close, leaves it true.
            IsCanceled = true;
            ParentControl = parentControl;

            // Binding setup waits for Loaded rather than running here.
            Loaded += windowMassFlowControls_Loaded;
            Closing += windowMassFlowControls_Closing;
        }

        /// <summary>
        /// Closing fires for every way the window can close, so playback is stopped on each of
        /// them. Clearing both data contexts detaches the bindings from the status object and from
        /// the window.
        /// </summary>
        private void windowMassFlowControls_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ParentControl.SurfaceFlowPlayState = PlayStates.Stop;
            busyIndicator.DataContext = null;
            RootGrid.DataContext = null;
        }

        private void windowMassFlowControls_Loaded(object sender, RoutedEventArgs e)
        {
            // The busy indicator binds to the status object itself, while the rest of the grid
            // binds to the window's own properties.
            busyIndicator.DataContext = BusyIndicationStatus;
            RootGrid.DataContext = this;
        }        
        #endregion

        #region Public Properties
        public ctrlMassFlow ParentControl { get; set; }
        #endregion

        #region Dependency Properties

        #region Model Plot
        /// <summary>
        /// No default plot model and no change callback, so the plot stays empty until a PlotModel
        /// is assigned.
        /// </summary>
        public static readonly DependencyProperty FlowPlotModelProperty = DependencyProperty.Register("FlowPlotModel", typeof(PlotModel), typeof(WindowMassFlowControls), new UIPropertyMetadata(null, null));
        public PlotModel FlowPlotModel
        {
            set { SetValue(FlowPlotModelProperty, value); }
            get { return (PlotModel)GetValue(FlowPlotModelProperty); }
        }
        #endregion

        #region Initial Depth To Apply
        /// <summary>
        /// Unlike the other numeric properties, this one starts at 0.01 rather than 0.
        /// </summary>
        public static readonly DependencyProperty InitialDepthToApplyProperty = DependencyProperty.Register("InitialDepthToApply", typeof(double), typeof(WindowMassFlowControls), new UIPropertyMetadata(0.01));
        public double InitialDepthToApply
        {
            set { SetValue(InitialDepthToApplyProperty, value); }
            get { return (double)GetValue(InitialDepthToApplyProperty); }
        }
        #endregion

        #region InitialDepthVolumeToApply
        public static readonly DependencyProperty InitialVolumeToApplyProperty = DependencyProperty.Register("InitialVolumeToApply", typeof(double), typeof(WindowMassFlowControls), new UIPropertyMetadata(0.0));
        public double InitialVolumeToApply
        {
            set { SetValue(InitialVolumeToApplyProperty, value); }
            get { return (double)GetValue(InitialVolumeToApplyProperty); }
        }
        #endregion

        #region WaterOnFieldProperty
        public static readonly DependencyProperty WaterOnFieldProperty = DependencyProperty.Register("WaterOnField", typeof(double), typeof(WindowMassFlowControls), new UIPropertyMetadata(0.0));
        public double WaterOnField
        {
            set { SetValue(WaterOnFieldProperty, value); }
            get { return (double)GetValue(WaterOnFieldProperty); }
        }
        #endregion

        #region WaterDrainedProperty
        public static readonly DependencyProperty WaterDrainedProperty = DependencyProperty.Register("WaterDrained", typeof(double), typeof(WindowMassFlowControls), new UIPropertyMetadata(0.0));
        public double WaterDrained
        {
            set { SetValue(WaterDrainedProperty, value); }
            get { return (double)GetValue(WaterDrainedProperty); }
        }
        #endregion

        #region Step Count
        public static readonly DependencyProperty StepCountProperty = DependencyProperty.Register("StepCount", typeof(int), typeof(WindowMassFlowControls), new UIPropertyMetadata(0));
        public int StepCount
        {
            set { SetValue(StepCountProperty, value); }
            get { return (int)GetValue(StepCountProperty); }
        }
        #endregion

        #region Iterations
        public int Iterations { get; set; }
        #endregion



        #region ResultIndicationProperty        
        /// <summary>
        /// The default BusyStatus is created once at registration, and WPF shares a property
        /// default across every instance that has not set its own value.
        /// </summary>
        public static readonly DependencyProperty BusyIndicationStatusProperty = DependencyProperty.Register("BusyIndicationStatus", typeof(BusyStatus), typeof(WindowMassFlowControls), new FrameworkPropertyMetadata(new BusyStatus(), OnBusyIndicationStatusPropertyChanged));
        public BusyStatus BusyIndicationStatus
        {
            get { return (BusyStatus)GetValue(BusyIndicationStatusProperty); }
            set { SetValue(BusyIndicationStatusProperty, value); }
        }

        public static void OnBusyIndicationStatusPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        #endregion

        #endregion

        public bool IsCanceled { get; set; }

        #region BUTTON click handlers
        private void buttonApply_Click(object sender, RoutedEventArgs e)
        {
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before Close so that it already reads false while Closing runs and
            // after the window has closed.
            IsCanceled = false;

            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion

        /// <summary>
        /// Each of the three flow buttons only assigns a PlayStates value on the parent, so any
        /// play logic lives with the parent control.
        /// </summary>
        private void buttonStartFlow_Click(object sender, RoutedEventArgs e)
        {
            ParentControl.SurfaceFlowPlayState = PlayStates.Start;
        }

        private void buttonPauseFlow_Click(object sender, RoutedEventArgs e)
        {
            ParentControl.SurfaceFlowPlayState = PlayStates.Pause;
        }

        private void buttonStopFlow_Click(object sender, RoutedEventArgs e)
        {
            ParentControl.SurfaceFlowPlayState = PlayStates.Stop;
        }

    }
}
