using System.ComponentModel;
using System.Windows;
using CommonLib;

namespace GradeDesign
{
    /// <summary>
    /// The main window; its only content is the main control.
    /// </summary>
    public partial class MainWindow : Window
    {
        private bool _shutdownDone;

        public MainWindow(string projectToLoadOnBoot)
        {
            InitializeComponent();

            // The control has read its global settings in its constructor; telemetry follows them.
            Telemetry.IsEnabled = gradeDesign.GlobalSettings.IsTelemetryEnabled;
            // Set before the control's Loaded, which opens it.
            gradeDesign.ProjectToLoadOnBoot = projectToLoadOnBoot;
        }

        /// <summary>
        /// Closing waits for the control's shutdown (saving, report upload, save prompt) and the
        /// window stays open when the control answers false.
        /// </summary>
        private async void window_Closing(object sender, CancelEventArgs e)
        {
            if (_shutdownDone)
            {
                return;
            }

            e.Cancel = true;
            if (await gradeDesign.Shutdown())
            {
                _shutdownDone = true;
                Close();
            }
        }
    }
}
