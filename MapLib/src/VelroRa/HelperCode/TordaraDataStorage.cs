namespace VelroRa.HelperCode
    {
    using Ookii.Dialogs.Wpf;

    /// <summary>
    /// Where TORDARA files are kept: a root folder holding grower\farm folders.
    /// </summary>
    public static class TordaraDataStorage
        {
        /// <summary>
        /// Asks the user for the data root folder, starting at the current one; the current
        /// one is kept when the user cancels.
        /// </summary>
        public static string ChooseVaDataRoot(string currentRoot)
            {
            var dialog = new VistaFolderBrowserDialog
                {
                Description = "Choose the folder that holds your grower data",
                UseDescriptionForTitle = true,
                SelectedPath = currentRoot ?? string.Empty
                };
            return dialog.ShowDialog() == true ? dialog.SelectedPath : currentRoot;
            }
        }
    }
