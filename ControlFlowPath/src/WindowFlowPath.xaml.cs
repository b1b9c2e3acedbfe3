/*
 * Window logic that passes its close and Apply actions to the FlowPathEditor reached through its
 * FlowPathOverlay data context, so closing cancels background path work and Apply recalculates
 * paths.
 */
using System.ComponentModel;
using System.Windows;

namespace ControlFlowPath
{
    public partial class WindowFlowPath : Window
    {
        public WindowFlowPath()
        {
            InitializeComponent();
            Closing += onClosing;
        }

        private FlowPathOverlay _data => DataContext as FlowPathOverlay;
        private FlowPathEditor _editor => _data.Editor as FlowPathEditor;

        private void onClosing(object sender, CancelEventArgs args)
        {
            // prevent user crash (getting error right after closing) if closing while calculating
            _editor.OnClosing();
        }
        private void onClose(object sender, RoutedEventArgs args)
        {
            Close();
        }

        private void onApply(object sender, RoutedEventArgs args)
        {
            // Calculate returns at once while a background calculation is still running.
            _editor.Calculate();
        }
    }
}
