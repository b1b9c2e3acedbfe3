/*
 * Dialog that shows a layer name and holds the chosen unit for elevation data in bindable
 * dependency properties. OK only closes the window, and the selection stays in DataUnits
 * afterwards.
 */
using System.Windows;

namespace ControlGradeDesign.Actions.Surfaces
{
	public partial class ElevationUnitsWindow : Window
	{
		public static readonly DependencyProperty LayerNameProperty =
			DependencyProperty.Register("LayerName", typeof(string), typeof(ElevationUnitsWindow), new UIPropertyMetadata(null));
		public string LayerName
		{
			get { return (string) GetValue(LayerNameProperty); }
			set { SetValue(LayerNameProperty, value); }
		}

		/// <summary>
		/// Defaults to Meters when nothing is chosen.
		/// </summary>
		public static readonly DependencyProperty DataUnitsProperty =
			DependencyProperty.Register("DataUnits", typeof(Units), typeof(ElevationUnitsWindow), new UIPropertyMetadata(Units.Meters));
		public Units DataUnits
		{
			get { return (Units) GetValue(DataUnitsProperty); }
			set { SetValue(DataUnitsProperty, value); }
		}

		/// <summary>
		/// Without a name, the dialog shows "?" as the layer name.
		/// </summary>
		public ElevationUnitsWindow() :
			this("?")
		{ }

		public ElevationUnitsWindow(string layerName)
		{
			InitializeComponent();
			// Binding to itself lets the XAML bind directly to LayerName and DataUnits.
			DataContext = this;
			LayerName = layerName;
		}

		private void onOk(object sender, RoutedEventArgs args)
		{
			Close();
		}
	}
}
