/*
 * Modeless dialog that edits a shared StripsAndSegments object alongside a GlobalProperties
 * instance, with itself as DataContext. The Horizontal and Vertical buttons write a bearing of 90
 * or 0 straight into that object. IsCancelled stays true unless OK closes the window, so closing
 * by Cancel or the title bar counts as cancelled.
 */
using CommonLib.HelperCode;
using GlobalLib;
using System.Windows;
using System.Windows.Controls;

namespace ControlMultiSlice
{
    public partial class WindowMultSliceControls : Window
    {
        // Dependency Property - Settings
        public static readonly DependencyProperty SettingsProperty =
            DependencyProperty.Register("Settings", typeof(GlobalProperties), typeof(WindowMultSliceControls), new PropertyMetadata(null));
        public GlobalProperties Settings
        {
            get => (GlobalProperties)GetValue(SettingsProperty);
            set => SetValue(SettingsProperty, value);
        }

        // Dependency Property - Strip Variables
        public static readonly DependencyProperty SliceVariablesProperty =
            DependencyProperty.Register("SliceVariables", typeof(StripsAndSegments), typeof(WindowMultSliceControls), new PropertyMetadata(null));
        public StripsAndSegments SliceVariables
        {
            get => (StripsAndSegments)GetValue(SliceVariablesProperty);
            set => SetValue(SliceVariablesProperty, value);
        }

        /// <summary>
        /// Starts true so any close other than OK reads as cancelled; ctrlMultiSliceButton checks
        /// it in its Closed handler.
        /// </summary>
        public bool IsCancelled { get; set; } = true;

        #region ## main control functions ##
        public WindowMultSliceControls(StripsAndSegments sliceVariables, GlobalProperties settings)
        {
            InitializeComponent();
            Settings = settings;
            SliceVariables = sliceVariables;
            // Set after both properties are assigned so XAML bindings to Settings and
            // SliceVariables resolve against this window.
            DataContext = this;
        }

        private void OnClickHorizontal(object sender, RoutedEventArgs e)
        {
            SliceVariables.Bearing = 90;
        }

        private void OnClickVertical(object sender, RoutedEventArgs e)
        {
            SliceVariables.Bearing = 0;
        }
        #endregion ## end main control functions ##

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            // Must be set before Close, because Close raises Closed, and the Closed handler reads
            // IsCancelled.
            IsCancelled = false;
            this.Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
