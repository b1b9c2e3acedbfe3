/*
 * Modal dialog that edits hydraulic settings on the ContourBankData passed in as its DataContext
 * and reports whether the user chose to enable or disable hydraulics. Focusing one of three
 * spinners shows only the matching help and preset group. Preset buttons copy a value from the
 * data's example arrays, picked by the button's Tag. Enable and Disable set EnableDisableChoice
 * and a true DialogResult, Escape closes with neither set, and the Closed handler logs the open
 * time and the choice.
 */
using CommonLib;
using MapLib;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ControlOverlays
{
	/// <summary>
	/// Interaction logic for WindowHydraulicSettings.xaml
	/// </summary>
	public partial class WindowHydraulicSettings : Window
	{
		/// <summary>
		/// Null means no choice was made, as after Escape, and the caller applies the value only
		/// when it is not null.
		/// </summary>
		public bool? EnableDisableChoice = null;
		/// <summary>
		/// Set when the dialog is constructed; the Closed handler subtracts it from the close time
		/// to report how long the dialog stayed open.
		/// </summary>
		private DateTime _opened = DateTime.UtcNow;

		public WindowHydraulicSettings(Window owner, ContourBankData dataForContext)
		{
			InitializeComponent();
			Owner = owner;
			PreviewKeyDown += windowHydraulicSettings_PreviewKeyDown;
			DataContext = dataForContext;
			Loaded += (sender, e) =>
			{
				// Runs after layout so there are focusable controls, moving keyboard focus to the
				// first one without a click.
				this.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
			};
			Closed += windowHydraulicSettings_Closed;
		}

		private void windowHydraulicSettings_Closed(object sender, EventArgs e)
		{
			// A null choice is logged as "Keep", so closing by Escape or the window frame records
			// no change.
			Telemetry.TrackFeature("Contour", "Close", "Water", "Water", (DateTime.UtcNow - _opened), new[]{
				"Choice", EnableDisableChoice == true ? "Enable" : EnableDisableChoice==false ? "Disable" : "Keep"
			});
		}

		private void windowHydraulicSettings_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Close();
			}
		}


		private void spinnerRainfall_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			setPresetsVisibility(true, false, false);
		}

		private void spinnerVelocity_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			setPresetsVisibility(false, false, true);
		}

		private void spinnerRoughness_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			setPresetsVisibility(false, true, false);
		}

		private void spinnerRainfall_GotKeyboardFocus(object sender, RoutedEventArgs e)
		{
			setPresetsVisibility(true, false, false);
		}

		private void spinnerVelocity_GotKeyboardFocus(object sender, RoutedEventArgs e)
		{
			setPresetsVisibility(false, false, true);
		}


		private void spinnerRoughness_GotKeyboardFocus(object sender, RoutedEventArgs e)
		{
			setPresetsVisibility(false, true, false);
		}

		private void setPresetsVisibility(bool rainfall, bool roughness, bool velocity)
		{
			// Hidden rather than Collapsed keeps each group's layout space, so switching groups
			// does not shift nearby controls.
			groupHelpRainfall.Visibility = rainfall ? Visibility.Visible : Visibility.Hidden;
			groupHelpRoughness.Visibility = roughness ? Visibility.Visible : Visibility.Hidden;
			groupHelpVelocity.Visibility = velocity ? Visibility.Visible : Visibility.Hidden;
		}

		private void buttonEnableHydraulics_Click(object sender, RoutedEventArgs e)
		{
			EnableDisableChoice = true;
			DialogResult = true;
			Close();
		}

		private void buttonDisableHydraulics_Click(object sender, RoutedEventArgs e)
		{
			EnableDisableChoice = false;
			DialogResult = true;
			Close();
		}

		private void rainfallSetter_Click(object sender, RoutedEventArgs e)
		{
			if (DataContext is ContourBankData dataContext)
			{
				if (sender is Button button)
				{
					if (button.Tag is string tag)
					{
						// The Tag must parse to an index that is valid for ExampleRainfall, and a
						// non-numeric Tag is ignored; for example, Tag "2" copies
						// ExampleRainfall[2] into RainfallMetersPerHour.
						if (int.TryParse(tag, out int index))
						{
							dataContext.RainfallMetersPerHour = dataContext.ExampleRainfall[index];
						}
					}
				}
			}
		}

		private void velocitySetter_Click(object sender, RoutedEventArgs e)
		{
			if (DataContext is ContourBankData dataContext)
			{
				if (sender is Button button)
				{
					if (button.Tag is string tag)
					{
						if (int.TryParse(tag, out int index))
						{
							dataContext.MaxFlowVelocityMetersPerSecond = dataContext.ExampleMaximumFlowVelocity[index];
						}
					}
				}
			}
		}

		private void roughnessSetter_Click(object sender, RoutedEventArgs e)
		{
			if (DataContext is ContourBankData dataContext)
			{
				if (sender is Button button)
				{
					if (button.Tag is string tag)
					{
						if (int.TryParse(tag, out int index))
						{
							dataContext.ManningsRoughness = dataContext.ExampleRoughness[index];
						}
					}
				}
			}
		}

		private void uriOpenLinkInBrowser_Click(object sender, RoutedEventArgs e)
		{
			System.Diagnostics.Process.Start(((Hyperlink)sender).NavigateUri.ToString());
		}
	}
}
