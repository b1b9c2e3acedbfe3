/*
 * Window bound to an AccumulatedFlowData whose editor does the work: loading starts the flow
 * calculation, the close action produces the selected outputs and then closes, closing cancels any
 * running worker, and once the window has closed the temporary raster layer is removed. The flow
 * paths are traced on a thread-pool task, so the UI stays responsive, and any failure is reported
 * in a message box.
 */
using System.Windows;
using CommonLib;
using System.Threading.Tasks;

namespace ControlAccumulatedFlow
{
    public partial class WindowAccumulatedFlow : Window
    {
        public WindowAccumulatedFlow()
        {
            InitializeComponent();
	        Loaded += onLoaded;
	        Closing += onClosing;
	        Closed += onClosed;
        }

		private AccumulatedFlowData _data => DataContext as AccumulatedFlowData;
		/// <summary>
		/// Both the DataContext and its Editor are expected to be set before any of the handlers
		/// runs.
		/// </summary>
		private AccumulatedFlowEditor _editor => _data.Editor as AccumulatedFlowEditor;

        private void onClosing(object sender, System.ComponentModel.CancelEventArgs args)
        {
	        _editor.OnClosing();
        }

        private async void onClose(object sender, RoutedEventArgs args)
		{
			// The busy scope is disposed before Close runs, so the indicator is released even when
			// an output step fails.
			using (_data.BusyStatus.Start("Closing"))
			{
				if (_data.OutputSurfaceLayer)
				{
					_data.BusyStatus.BusyIndicatorText = "Outputting surface layer";
					_editor.OutputSurfaceLayer();
				}
				if (_data.OutputFlowPaths)
				{
					try
					{
						_data.BusyStatus.BusyIndicatorText = "Outputting flow paths";
						// Capturing the editor in a local lets the background task use it without
						// reading DataContext off the UI thread.
						AccumulatedFlowEditor editor = _editor;
						await Task.Run(() => editor.OutputFlowPaths());
					}
					catch (System.Exception e)
					{
						Telemetry.TrackException(e);
						MessageBox.Show(e.Message, "Issue creating flow paths", MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}
			}
			Close();
        }

        private void onLoaded(object sender, System.EventArgs args)
        {
	        _editor.Update();
        }

        private void onClosed(object sender, System.EventArgs args)
        {
	        _editor.Clear();
        }

        private void onApply(object sender, RoutedEventArgs args)
        {
        }
    }
}
