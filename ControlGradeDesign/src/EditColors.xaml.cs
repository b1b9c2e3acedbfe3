/*
 * Edits the shared colour scheme through a private copy. On load, the window fills a new
 * ColorSchemeSettings from ColorSchemeSettings.Instance and binds its controls to that copy. Only
 * the OK button writes the values back to the instance and clears Cancelled, so closing any other
 * way leaves the shared settings untouched and Cancelled true.
 */
using CommonLib.HelperCode;
using System.Windows;

namespace ControlGradeDesign
{
	/// <summary>
	/// Interaction logic for EditColors.xaml
	/// </summary>
	public partial class WindowEditColors : Window
    {
        public WindowEditColors()
        {
            InitializeComponent();
            Cancelled = true;
            // Binding to the window itself lets the XAML reach the Settings property, which stays
            // null until the Loaded handler sets it.
            this.DataContext = this;
            this.Loaded += windowEditUnits_Loaded;
        }

		public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register("Settings", typeof(ColorSchemeSettings), typeof(WindowEditColors), new PropertyMetadata());
		public ColorSchemeSettings Settings
		{
			get => (ColorSchemeSettings)GetValue(SettingsProperty);
			set => SetValue(SettingsProperty, value);
		}

		void windowEditUnits_Loaded(object sender, RoutedEventArgs e)
		{
			Settings = new ColorSchemeSettings();
			Settings.CutFillColorScheme = ColorSchemeSettings.Instance.CutFillColorScheme;
			Settings.SurfaceColorSchemeV2 = ColorSchemeSettings.Instance.SurfaceColorSchemeV2;
			// The window shows twice the stored range and buttonOk_Click halves it back, so a
			// stored 0.05 appears as 0.1 and an edited 0.2 is saved as 0.1.
			Settings.ZeroCutFillRange = ColorSchemeSettings.Instance.ZeroCutFillRange * 2;
			Settings.RegionLineColor = ColorSchemeSettings.Instance.RegionLineColor;
		}

        private void onClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            Cancelled = false;

			ColorSchemeSettings.Instance.CutFillColorScheme = Settings.CutFillColorScheme;
			ColorSchemeSettings.Instance.SurfaceColorSchemeV2 = Settings.SurfaceColorSchemeV2;
			ColorSchemeSettings.Instance.ZeroCutFillRange = Settings.ZeroCutFillRange / 2;
			ColorSchemeSettings.Instance.RegionLineColor = Settings.RegionLineColor;
			this.Close();
        }

        public bool Cancelled { get; set; }

    }
}
