// Stand-in for Ookii.Dialogs.Wpf VistaFolderBrowserDialog written for this project; hands on to the Windows Forms FolderBrowserDialog.
namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string Description { get; set; } = string.Empty;

        public bool ShowNewFolderButton { get; set; } = true;

        /// <summary>Kept for the callers; the framework folder dialog always shows the description inside the dialog.</summary>
        public bool UseDescriptionForTitle { get; set; }

        public string SelectedPath { get; set; } = string.Empty;

        public bool? ShowDialog()
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog
                   {
                       Description = Description,
                       ShowNewFolderButton = ShowNewFolderButton,
                       SelectedPath = SelectedPath
                   })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return false;
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
