/*
 * A dialog for picking, keeping, saving elsewhere or deleting project backup files. The
 * constructor turns the given paths into FileInfo entries for files that exist, newest first, and
 * the newest is selected on load. Selection sets SelectedBackup and the enabled buttons. Open
 * closes with DialogResult true so the caller can read SelectedBackup. Close, Delete All and a
 * Delete that empties the list close with false. Save As moves a backup to a chosen path, and
 * header clicks sort the view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.IO;

using Microsoft.Win32;

using CommonLib;
using CommonLib.HelperCode;

namespace ControlGradeDesign
{
    public partial class BackupFileManager : Window
    {
        /// <summary>
        /// The default is one collection instance held in the metadata; the constructor always
        /// assigns a new collection, so each window works on its own list.
        /// </summary>
        public static readonly DependencyProperty BackupFilenamesProperty =
            DependencyProperty.Register(
                "BackupFilenames",
                typeof(ObservableCollection<FileInfo>),
                typeof(BackupFileManager),
                new PropertyMetadata(new ObservableCollection<FileInfo>())
                );

        public ObservableCollection<FileInfo> BackupFilenames
        {
            get { return (ObservableCollection<FileInfo>)GetValue(BackupFilenamesProperty); }
            private set { SetValue(BackupFilenamesProperty, value); }
        }

        public FileInfo SelectedBackup { get; private set; }

        /// <summary>
        /// These hold the header last sorted by and its direction; they are used to toggle
        /// direction and to clear that header's arrow.
        /// </summary>
        private GridViewColumnHeader _lastHeaderClicked;
        private ListSortDirection _lastDirection;

        public BackupFileManager(List<string> backupFilenames)
        {
            InitializeComponent();

            // Paths to missing files are dropped, and the rest are ordered by last write time with
            // the newest first, so index 0 is the most recent backup.
            var backupFiles = backupFilenames.Select(filename => new FileInfo(filename))
                                             .Where(f => f.Exists)
                                             .OrderByDescending(f => f.LastWriteTime);

            BackupFilenames = backupFiles.ToObservable(); 

            // This call only sets the starting state: nothing is selected yet, so SelectedBackup
            // is null and Open, Delete and Save are disabled.
            listboxFilenames_SelectionChanged(null, null);

            Loaded += backupFileManager_Loaded;
        }

        //---------------------------------

        void backupFileManager_Loaded(object sender, RoutedEventArgs e)
        {
            if (BackupFilenames.Count > 0)
            {
                // Selecting the newest backup raises SelectionChanged, which enables Open and
                // Save. An empty list keeps the default title and leaves all three buttons
                // disabled.
                listboxFilenames.SelectedIndex = 0;

                if (BackupFilenames.Count == 1)
                    this.Title = "A project backup file exists"; 
                else
                    this.Title = BackupFilenames.Count.ToString() + " project backup files exist"; 
            }
        }

        void listboxFilenames_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click opens only when exactly one backup is selected, the same rule as the
            // Open button.
            if (buttonOpen.IsEnabled)
                onOpen(null, null);
        }

        void listboxFilenames_SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            var selectedCount = listboxFilenames.SelectedItems.Count;

            // With several items selected only the first becomes SelectedBackup, which is why Open
            // and Save require exactly one.
            SelectedBackup = selectedCount > 0 ? listboxFilenames.SelectedItems[0] as FileInfo: null;

            buttonOpen.IsEnabled   = selectedCount == 1;
            buttonDelete.IsEnabled = selectedCount > 0;
            buttonSave.IsEnabled   = selectedCount == 1;
        }
 
        // Buttons

        void onOpen(object sender, RoutedEventArgs args)
        {
            DialogResult = true;
            Close();
        }

        void onClose(object sender, RoutedEventArgs args)
        {
            DialogResult = false;
            Close();
        }

        void onSave(object sender, RoutedEventArgs args)
        {
            var dlg = new SaveFileDialog()
            {
                DefaultExt = ".pctgdp",
                Filter = "project files (*.pctgdp, *.project)|*.pctgdp;*.project|All files (*.*)|*.*", 
                CheckPathExists = true,
                OverwritePrompt = true,
                Title = "Save Project As"
            };

            bool? ok = dlg.ShowDialog();
            if (ok == true)
            {
                string saveAsFilename = dlg.FileName;

                // The dialog has already confirmed the overwrite. The existing file is deleted
                // because File.Move fails when the destination exists. If the delete fails,
                // nothing is moved and the list is unchanged.
                if (File.Exists(saveAsFilename))
                {
                    try
                    {
                        File.Delete(saveAsFilename);
                    }
                    catch (Exception ex)
                    {
                        Telemetry.TrackException(ex);

                        MessageBox.Show(string.Format("Cannot overwrite file '{0}' ({1})", saveAsFilename, ex.Message),
                                        "Save Project As");
                        return;
                    }
                }

                try
                {
                    // Moving rather than copying takes the backup away from its old place, so it
                    // is also removed from the list below; the dialog stays open.
                    File.Move(SelectedBackup.FullName, saveAsFilename);
                }
                catch (Exception ex)
                {
                    Telemetry.TrackException(ex);

                    MessageBox.Show(string.Format("Cannot move backup file to '{0}' ({1})", saveAsFilename, ex.Message),
                                    "Save Project As");
                    return;
                }

                BackupFilenames.Remove(SelectedBackup);
            }
        }

        void onDelete(object sender, RoutedEventArgs args)
        {
            // Successful deletions are collected and removed after the loop, so BackupFilenames
            // doesn't change while SelectedItems is enumerated. A file that fails to delete stays
            // listed.
            var removals = new List<FileInfo>();

            foreach (FileInfo fileInfo in listboxFilenames.SelectedItems)
            {
                try
                {
                    fileInfo.Delete();
                    removals.Add(fileInfo);
                }
                catch (Exception ex)
                {
                    Telemetry.TrackException(ex);

                    MessageBox.Show(string.Format("Could not delete backup file '{0}' ({1})", fileInfo.FullName, ex.Message),
                                    "Delete Backup File");
                }
            }

            BackupFilenames.RemoveAll(removals);

            // The dialog closes with false once no backups remain; otherwise it stays open for
            // further choices.
            if (BackupFilenames.Count == 0)
            {
                DialogResult = false;
                Close();
                return;
            }
        }

        void onDeleteAll(object sender, RoutedEventArgs args)
        {
            // ToList takes a snapshot so entries can be removed from BackupFilenames inside the
            // loop.
            foreach (FileInfo fileInfo in BackupFilenames.ToList())
            {
                try
                {
                    fileInfo.Delete();
                    BackupFilenames.Remove(fileInfo);
                }
                catch (Exception ex)
                {
                    Telemetry.TrackException(ex);

                    MessageBox.Show(string.Format("Could not delete backup file '{0}' ({1})", fileInfo.FullName, ex.Message),
                                    "Delete Backup File");
                }
            }
            DialogResult = false;
            Close();
        }

        void gridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
        {
            var headerClicked = e.OriginalSource as GridViewColumnHeader;

            // The Padding header fills the space after the last column and has no column to sort
            // by.
            if (headerClicked != null && headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                ListSortDirection direction;

                // A new header starts ascending, and repeated clicks on the same header alternate:
                // Ascending, then Descending, then Ascending.
                if (headerClicked != _lastHeaderClicked)
                    direction = ListSortDirection.Ascending;
                else
                    direction = (_lastDirection == ListSortDirection.Ascending) ? ListSortDirection.Descending : ListSortDirection.Ascending;

                // The key is the column's DisplayMemberBinding path; for example, a column bound
                // to LastWriteTime sorts by that property. Columns without such a binding fall
                // back to their header text.
                var sortBy = ((headerClicked.Column.DisplayMemberBinding as Binding)?.Path.Path) ??
                              headerClicked.Column.Header as string;

                sort(sortBy, direction);

                if (direction == ListSortDirection.Ascending)
                    headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
                else
                    headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;

                // Remove arrow from previously sorted header  
                if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
                {
                    // Only the current header keeps an arrow; a null template restores the
                    // previous header's plain look.
                    _lastHeaderClicked.Column.HeaderTemplate = null;
                }

                _lastHeaderClicked = headerClicked;
                _lastDirection = direction;
            }
        }

        private void sort(string sortBy, ListSortDirection direction)
        {
            var dataView = CollectionViewSource.GetDefaultView(listboxFilenames.ItemsSource);

            // Clearing first keeps a single sort key, so a new column replaces the old sort
            // instead of becoming a secondary one.
            dataView.SortDescriptions.Clear();
            var sd = new SortDescription(sortBy, direction);
            dataView.SortDescriptions.Add(sd);
            dataView.Refresh();
        }
    }
}
