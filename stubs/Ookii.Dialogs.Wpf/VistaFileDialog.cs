// Stand-in for Ookii.Dialogs.Wpf VistaFileDialog / VistaOpenFileDialog / VistaSaveFileDialog written for this project; hands on to the Microsoft.Win32 file dialogs.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public abstract class VistaFileDialog
    {
        public bool AddExtension { get; set; } = true;
        public bool CheckFileExists { get; set; }
        public bool CheckPathExists { get; set; } = true;
        public string DefaultExt { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string Filter { get; set; } = string.Empty;
        public int FilterIndex { get; set; } = 1;
        public bool RestoreDirectory { get; set; }
        public string Title { get; set; } = string.Empty;

        protected abstract FileDialog CreateDialog();

        /// <summary>
        /// Only this parameterless ShowDialog exists here, while Ookii's also has an overload that
        /// takes the owner Window.
        /// </summary>
        public bool? ShowDialog()
        {
            var dialog = CreateDialog();
            dialog.AddExtension = AddExtension;
            dialog.CheckFileExists = CheckFileExists;
            dialog.CheckPathExists = CheckPathExists;
            dialog.DefaultExt = DefaultExt;
            dialog.FileName = FileName;
            dialog.Filter = Filter;
            dialog.FilterIndex = FilterIndex;
            dialog.RestoreDirectory = RestoreDirectory;
            dialog.Title = Title;
            bool? result = dialog.ShowDialog();
            if (result == true)
            {
                // Only FileName and FilterIndex come back here; Ookii's FileNames and Multiselect
                // have no counterpart in this stub.
                FileName = dialog.FileName;
                FilterIndex = dialog.FilterIndex;
            }
            return result;
        }
    }

    public class VistaOpenFileDialog : VistaFileDialog
    {
        public VistaOpenFileDialog()
        {
            CheckFileExists = true;
        }

        protected override FileDialog CreateDialog() => new OpenFileDialog();
    }

    public class VistaSaveFileDialog : VistaFileDialog
    {
        public bool OverwritePrompt { get; set; } = true;

        protected override FileDialog CreateDialog() => new SaveFileDialog { OverwritePrompt = OverwritePrompt };
    }
}
