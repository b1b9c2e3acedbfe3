/*
 * A WPF dialog that edits a dam overlay (its sweep line, cross-section profiles, dirt balance and
 * target surface) through a DamOverlay data context and the DamOverlayEditor that DamOverlay
 * exposes. Loaded snapshots the sweep line and subscribes the editor to line changes. OK awaits
 * the editor's persist before closing, while Cancel or the title-bar close asks for confirmation.
 * Closing unsubscribes and cancels busy work, and Closed discards designed surfaces unless OK
 * succeeded. Static helpers copy or save the water-fill OxyPlot chart as a bitmap or SVG.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using OxyPlot;
using OxyPlot.Wpf;
using SharpKml.Engine;

using ControlOverlays.Models;
using CommonLib.HelperCode;
using MapLib.Design_Tools;

using System.Windows.Threading;
using ControlLayerManagement.Models;
using System.Windows.Markup;
using CommonWindows.HelperCode;
using CommonWindows;


namespace ControlOverlays
{
    /// <summary>
    /// Interaction logic for WindowDamControls.xaml
    /// </summary>
    public partial class WindowDamControls : Window
    {
        /// <summary>
        /// Set by OK, so that Closing skips the confirmation prompt and Closed keeps the designed
        /// surfaces; it is separate from Window.DialogResult.
        /// </summary>
        public bool DialogResultOk = false;
        /// <summary>
        /// True from the start of Closing until the close is vetoed, so that Cancel does not call
        /// Close again while a close is already in progress.
        /// </summary>
        bool _isClosing = false;

        public WindowDamControls()
        {
            InitializeComponent();
            Closing += onClosing;
            Closed += windowDamControls_Closed;
            Loaded += windowDamControls_Loaded;
            DialogResultOk = false;
            // The title depends on the overlay kind, so it is refreshed whenever a new DamOverlay
            // is assigned; _data is null when the DataContext is not a DamOverlay.
            DataContextChanged += (s, ee) => 
            {
                if (_data != null) 
                {
                    this.Title = (_data.IsBorrowPitDam ? "Borrow Pit" : "Full Cut") + "  Dam Creator";
                }
            };
        }

        private void onClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _isClosing = true;
            // A close triggered by a successful OK goes straight through, and any other close
            // needs an explicit Yes.
            if (!DialogResultOk)
            {
                if (MessageBox.Show("Are you sure you want to cancel this window? Any edits will be lost.","Careful...", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    // Clearing the flag lets a later Cancel click call Close again.
                    _isClosing = false;
                }
            }

            // Teardown runs only when the close will really happen, so a vetoed close leaves the
            // editor subscribed.
            if (!e.Cancel)
            {
                _editor.setSweepLinePropertyChange(false); //unsubscribe to DamLineChange
                _data.BusyStatus.Cancel();
            }
        }

        void windowDamControls_Loaded(object sender, RoutedEventArgs e)
        {
            _editor.drawRotatePointAndProfileWidth();
            // Keeps a profile-tagged copy of the sweep line as it was when the window opened,
            // taken before the change subscription below.
            _data.OldSweepLine = _editor.cloneSweepLineWithProfileTag(_data.SweepLine);
            _editor.setSweepLinePropertyChange(true); //subscribe to DamLineChange
            // Starts with the first profile selected, or with none when the sweep line has no
            // profiles.
            _data.SelectedSweepProfile = _data.SweepLine.Profiles.FirstOrDefault();
            _data.Balance.ShowDepthOffset = true;
            _data.Balance.ShowVerticalShift = false;
            _editor.ActiveDesignSurface = null;
        }

        private DamOverlay _data
        {
            // Resolved on every access, so it follows DataContext replacements.
            get { return DataContext as DamOverlay; }
        }

        private DamOverlayEditor _editor
        {
            get { return _data.Editor as DamOverlayEditor; }
        }

        private async void buttonApplyDesign_Click(object sender, RoutedEventArgs e)
        {
            await _editor.ApplyDamDesignAsync(true);
        }

		private void onClickOk(object sender, RoutedEventArgs args)
		{
			DialogResultOk = true;
			// The flag is set before persisting, so the Close at the end of persistChange passes
			// Closing without a prompt; persistChange clears it again on failure.
			persistChange();
		}

		private void onClickCancel(object sender, RoutedEventArgs args)
		{
			// Close raises Closing, which shows the confirmation because DialogResultOk is still
			// false.
			if(!_isClosing) Close();
		}

		public bool IsClosing => _isClosing;

		void windowDamControls_Closed(object sender, EventArgs args)
		{
			if (!DialogResultOk)
			{
				// Surfaces and guides created during the session are removed only when the edits
				// were not accepted; the cut/fill surface is removed in both cases.
				_editor.DeleteDesignedSurfacesAndGuides();
			}
			_editor.DeleteCutFillSurface();
			_data.AutoUpdateChanges = false;
			// Detaches the plot model from the view once the window is gone.
			waterFillPlot.Model = null;
		}

		/// <summary>
		/// A failure in PersistChangesAsync is reported here and clears the OK flag, so the window
		/// stays open. The window closes only after the persist completes.
		/// </summary>
		private async void persistChange()
		{
			try
			{
				await _editor.PersistChangesAsync();
			}
			catch (Exception e1)
			{
				DialogResultOk = false;
				MessageBox.Show("There was an issue saving the changes" + Environment.NewLine + Environment.NewLine + e1.Message, "Problem saving changes");
				CommonLib.Telemetry.TrackException(e1);
				return;
			}
			Close();
		}

		private void buttonClosePlotEditing_Click(object sender, RoutedEventArgs e)
		{
			_data.SelectedDamByNumbers.EditSweepProfileNodesDirectly = false;
		}

		private void buttonResetProfile_Click(object sender, RoutedEventArgs e)
		{
			_data.SelectedDamByNumbers.ManuallyUpdatedProfile = false;
		}

		private void buttonEditCrossSection_Click(object sender, RoutedEventArgs e)
		{
			_data.SelectedDamByNumbers.ManuallyUpdatedProfile = true;
			_data.SelectedDamByNumbers.EditSweepProfileNodesDirectly = true;
		}

		private void addProfileClick(object sender, RoutedEventArgs e)
		{
			_data.SelectedSweepProfile = _data.AddSweepProfile();
		}

		private void profileTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Selecting the add tab, or a control holding a single item, creates a profile, and
			// the setter then selects it.
			if (_data != null)
				if (ProfileTabControl.SelectedItem == addProfileTab || ProfileTabControl.Items.Count == 1)
				{
					addProfileClick(null, null);
				}
		}

		private void deleteProfileButton_Click(object sender, RoutedEventArgs e)
		{
			var button = sender as Button;
			if (button != null)
			{
				var sp = button.DataContext as SweepProfile;
				if (sp != null)
				{
					// Marks the click handled so that it is not processed further as it bubbles
					// through the tab header.
					e.Handled = true;
					var index = ProfileTabControl.Items.IndexOf(sp);
					// Deletion is refused while the add tab is selected or when only one profile
					// remains beside the add tab, so at least one profile always stays.
					if (ProfileTabControl.SelectedItem == addProfileTab || ProfileTabControl.Items.Count == 2)
						return;
					// When the deleted tab is the selected one, selection moves to a neighbour
					// first; for example, deleting the selected tab at index 3 selects index 2,
					// and deleting index 0 selects index 1.
					if (index == ProfileTabControl.SelectedIndex)
						ProfileTabControl.SelectedIndex = index == 0 ? 1 : index - 1; //if its the first one go back to the first one, otherwise go to the one to the left
					try
					{
						_data.SweepLine.Profiles.Remove(sp);
					}
					catch(IndexOutOfRangeException ex)
					{
						CommonLib.Telemetry.TrackException(ex);
					}
				}
			}
		}

		private void doubleUpDown_Spinned(object sender, Xceed.Wpf.Toolkit.SpinEventArgs e)
		{
			// Spinner and key input on the profile fields mark the next profile update as a zoom
			// update.
			_data.SelectedSweepProfile.IsZoomUpdate = true;
		}

		private void textBox_KeyDown(object sender, KeyEventArgs e)
		{
			_data.SelectedSweepProfile.IsZoomUpdate = true;
		}

		private void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var c = sender as ComboBox;
			// Runs only while the window is visible, and only when the combo box has lost its
			// selection although it has items.
			if (c != null && IsVisible)
				if (c.SelectedValue == null && c.Items.Count > 0)
					if (_data.ElevationLayers.Where(l => !l.IsTemporaryLayer && l.IsRealSurface).Count() > 0)
					{
						// Falls back to the first layer that is neither temporary nor only a
						// virtual surface; the Count check above guarantees that First finds one.
						_data.SelectedSurface = _data.ElevationLayers.Where(l => !l.IsTemporaryLayer && l.IsRealSurface).First() as ElevationLayerVariables;
						c.Refresh();
					}
		}

		private void copyStatsToClipboard (object sender, RoutedEventArgs e)
		{
			Clipboard.SetText(_data.AnalysisInfo);
		}

        private void buttonEditBalance_Click(object sender, RoutedEventArgs e)
        {
            // The options dialog edits a clone, so cancelling leaves the live balance untouched;
            // values are copied back only on OK.
            var clone = _data.Balance.Clone();
            var window = new WindowDirtBalancingOptions { Owner = this, DataContext = clone };
            window.ShowDialog();
            if (window.DialogResult == true)
            {
                clone.CopyTo(_data.Balance);
            }
            // The toggle's checked state is reset from the balance, not from the click, so it
            // shows whether any balancing option is active.
            var toggleButton = sender as System.Windows.Controls.Primitives.ToggleButton;
            if (toggleButton != null)
                toggleButton.IsChecked = _data.Balance.AnythingSelected;
        }

        private void waterFillPlotCapture_Click(object sender, RoutedEventArgs e)
        {
            CopyOxyPlotToClipboard(waterFillPlot);
        }

        static public void CopyOxyPlotToClipboard(PlotView plotView)
        {
            try
            {
                // GetTempFileName creates an empty file, which SaveBitmap then overwrites with the
                // rendered chart.
                string fileToDelete = System.IO.Path.GetTempFileName();

                plotView.SaveBitmap(fileToDelete);
                GetImageFromFile_ThenSetToClipboard_ThenDeleteFile(fileToDelete);

                Sound.ButtonBeep();
            }
            catch (Exception e1)
            {
                MessageBox.Show("There was an issue with the copy" + Environment.NewLine + Environment.NewLine + e1.Message, "Problem copying chart to clipboard");
                CommonLib.Telemetry.TrackException(e1);
            }
        }

        static public void GetImageFromFile_ThenSetToClipboard_ThenDeleteFile(string fileThatWillBeDeleted)
        {
            // The image is loaded with OnLoad caching, so the file is fully read before it is
            // deleted on the next line.
            System.Windows.Clipboard.SetImage((BitmapFromUri(new Uri(fileThatWillBeDeleted)) as BitmapSource).Clone());
            System.IO.File.Delete(fileThatWillBeDeleted);
        }

        public static ImageSource BitmapFromUri(Uri source)
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = source;
            // OnLoad reads the whole image at EndInit and releases the file, instead of keeping it
            // open for lazy decoding.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            return bitmap;
        }

        private void waterFillPlotCapturePullDown_Click(object sender, RoutedEventArgs e)
        {
            var fe = sender as FrameworkElement;
            if (fe != null)
                fe.ContextMenu.IsOpen = true;
        }

        private void waterFillPlotCaptureSvg_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The SVG uses the chart's current on-screen size, so a chart that has not been
                // laid out exports with zero width and height.
                OxyPlot.Wpf.SvgExporter svgExporter = new OxyPlot.Wpf.SvgExporter { Width = waterFillPlot.ActualWidth, Height = waterFillPlot.ActualHeight };
                string s = svgExporter.ExportToString(waterFillPlot.Model);
                var ms = new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(s));
                // The SVG text goes onto the clipboard as a UTF-8 stream under the image/svg+xml
                // format name.
                Clipboard.SetData("image/svg+xml", ms);
                Sound.ButtonBeep();
            }
            catch (Exception e1)
            {
                MessageBox.Show("There was an issue with the SVG copy" + Environment.NewLine + Environment.NewLine + e1.Message, "Problem copying chart to clipboard");
                CommonLib.Telemetry.TrackException(e1);
            }
        }

        private void waterFillPlotSaveSvg_Click(object sender, RoutedEventArgs e)
        {
            SavePlotAsSvg(waterFillPlot);
        }

        static public void SavePlotAsSvg(PlotView plotView)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "SVG | *.svg",
                AddExtension = true,
                FilterIndex = 1,
                RestoreDirectory = true,
                OverwritePrompt = true
            };

            // Returns silently when the user cancels the dialog.
            if (dlg.ShowDialog() != true) return;
            var fullFileName = dlg.FileName;
            // Forces the .svg extension whatever the user typed; for example, plot.txt becomes
            // plot.svg and plot becomes plot.svg.
            fullFileName = System.IO.Path.ChangeExtension(fullFileName, ".svg");
            try
            {
                // Export errors are reported to the user and sent to telemetry, and are not
                // rethrown.
                OxyPlot.Wpf.SvgExporter svgExporter = new OxyPlot.Wpf.SvgExporter { Width = plotView.ActualWidth, Height = plotView.ActualHeight };
                svgExporter.ExportToFile(plotView.Model, fullFileName);
                Sound.ButtonBeep();
            }
            catch (Exception e1)
            {
                MessageBox.Show("There was an issue with saving the SVG" + Environment.NewLine + Environment.NewLine + e1.Message, "Problem saving chart to disk");
                CommonLib.Telemetry.TrackException(e1);
            }
        }
    }

}
