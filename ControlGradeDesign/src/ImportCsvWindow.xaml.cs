/*
 * Code-behind for a dialog that collects CSV import options: overlay type, line width and whether
 * widths use real units. The options are dependency properties, and the window is its own
 * DataContext so the XAML binds to them directly.
 */
using System.Windows;

namespace ControlGradeDesign
{
    /// <summary>
    /// Interaction logic for ImportCsvWindow.xaml
    /// </summary>
    public partial class ImportCsvWindow : Window
    {
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public static readonly DependencyProperty UseRealUnitWidthProperty = DependencyProperty.Register("UseRealUnitWidth", typeof(bool), typeof(ImportCsvWindow), new UIPropertyMetadata(false));
        public bool UseRealUnitWidth
        {
            get { return (bool)GetValue(UseRealUnitWidthProperty); }
            set { SetValue(UseRealUnitWidthProperty, value); }
        }

        /// <summary>
        /// Defaults to a width of 10.
        /// </summary>
        public static readonly DependencyProperty LineWidthProperty = DependencyProperty.Register("LineWidth", typeof(double), typeof(ImportCsvWindow), new UIPropertyMetadata(10d));
        public double LineWidth
        {
            get { return (double)GetValue(LineWidthProperty); }
            set { SetValue(LineWidthProperty, value); }
        }

        /// <summary>
        /// Defaults to point data.
        /// </summary>
        public static readonly DependencyProperty CsvTypeProperty = DependencyProperty.Register("CsvType", typeof(ControlOverlays.CsvType), typeof(ImportCsvWindow), new UIPropertyMetadata(ControlOverlays.CsvType.Point));
        public ControlOverlays.CsvType CsvType
        {
            get { return (ControlOverlays.CsvType)GetValue(CsvTypeProperty); }
            set { SetValue(CsvTypeProperty, value); }
        }

        public ImportCsvWindow()
        {
            InitializeComponent();
            DataContext = this;
        }

        private void onOk(object sender, RoutedEventArgs args)
        {
            // Only the OK path sets true, so callers should accept the options only on a true
            // result.
            DialogResult = true;
            Close();
        }
        private void onCancel(object sender, RoutedEventArgs args)
        {
            // Cancel never produces a true result; edited property values still remain on the
            // window.
            DialogResult = null;
            Close();
        }
    }
}
