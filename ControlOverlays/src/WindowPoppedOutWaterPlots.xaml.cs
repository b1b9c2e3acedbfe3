/*
 * Pop-out window for the water plots of a ContourBankData that keeps a contour chosen and can open
 * the hydraulic settings dialog. On load it selects the data's current contour in the combo box.
 * When the combo selection changes and ChosenContour is null, it falls back to the first contour
 * of the selected set. The hydraulics button needs a selected surface raster, runs
 * WindowHydraulicSettings modally and copies its choice into HydraulicsEnabled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ControlOverlays.ContoursTool.ContourModels;
using CommonLib;
using CommonLib.HelperCode;

namespace ControlOverlays
{
	/// <summary>
	/// Interaction logic for windowPoppedOutWaterPlots.xaml
	/// </summary>
	public partial class windowPoppedOutWaterPlots : Window
	{
		public windowPoppedOutWaterPlots()
		{
			InitializeComponent();
			Loaded += windowPoppedOutWaterPlots_Loaded;
			Closed += windowPoppedOutWaterPlots_Closed;
		}

		private DateTime _opened = DateTime.UtcNow;
		private void windowPoppedOutWaterPlots_Closed(object sender, EventArgs e)
		{
			Telemetry.TrackFeature("Contour", "Close", "Popped water", "Popped water", (DateTime.UtcNow - _opened));
		}

		/// <summary>
		/// Re-read on each access, so it follows the current DataContext.
		/// </summary>
		private ContourBankData _data => DataContext as ContourBankData;

		public static readonly DependencyProperty ChosenContourProperty = DependencyProperty.Register(
			nameof(ChosenContour), 
			typeof(Contour), typeof(windowPoppedOutWaterPlots), 
			new PropertyMetadata(null));

		/// <summary>
		/// ChosenContour is read and written into the combo box.
		/// </summary>
		public Contour ChosenContour
		{
			get => (Contour)GetValue(ChosenContourProperty);
			set => SetValue(ChosenContourProperty, value);
		}

		/// <summary>
		/// Selects the data's current contour in the combo box.
		/// </summary>
		private void windowPoppedOutWaterPlots_Loaded(object sender, RoutedEventArgs e)
		{
			Contour chosenContour = _data?.SelectedContourSet?.SelectedContour;
			if (chosenContour != null)
			{
				comboSelectedContour.SelectedItem = chosenContour;
			}
		}

		/// <summary>
		/// keeps the combo box populated by the chosen contour.
		/// </summary>
		private void ensureAContourIsSelected()
		{
			Contour selected = ChosenContour;
			if (selected == null)
			{
				// An empty or missing contour set leaves ChosenContour null.
				selected = _data?.SelectedContourSet?.Contours.FirstOrDefault();
				if (selected != null)
				{
					ChosenContour = selected;
				}
			}
		}

		private void buttonEnableHydraulics_Click(object sender, RoutedEventArgs e)
		{
			// Without a selected surface raster, the dialog is not opened and a message asks for a
			// surface layer.
			if (_data.SelectedSurfaceRasterStore == null)
			{
				MessageBoxHelper.Show(NGettext.Wpf.Translation._("Select a surface layer to apply to first."), null);
				return;
			}
			Telemetry.TrackFeature("Contour", "Open", "Water", "Popped water");
			WindowHydraulicSettings w = new WindowHydraulicSettings(this, _data);
			// ShowDialog is true only after Enable or Disable, and both of these also set a
			// non-null choice, so closing by Escape leaves HydraulicsEnabled unchanged.
			if (w.ShowDialog() == true)
			{
				if (w.EnableDisableChoice is bool enabled)
				{
					_data.HydraulicsEnabled = enabled;
				}
			}
		}

		private void comboSelectedContour_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Runs on every selection change, but it writes ChosenContour only while that property
			// is null.
			ensureAContourIsSelected();
		}
	}
}
