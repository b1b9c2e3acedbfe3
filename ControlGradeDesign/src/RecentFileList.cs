using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommonLib.HelperCode;

namespace ControlGradeDesign
{
    /// <summary>
    /// Recent project files in a menu: placed as an item of a MenuItem, it puts one numbered
    /// MenuItem per file right after itself (newest first) and raises MenuClick with the chosen
    /// path. The list is kept in "Recent Files.txt" in the global settings folder.
    /// </summary>
    public class RecentFileList : Separator
    {
        public class MenuClickEventArgs : EventArgs
        {
            public string Filepath { get; private set; }

            public MenuClickEventArgs(string filepath)
            {
                Filepath = filepath;
            }
        }

        public event EventHandler<MenuClickEventArgs> MenuClick;

        public int MaxNumberOfFiles { get; set; } = 9;

        private readonly List<MenuItem> _items = new List<MenuItem>();

        public RecentFileList()
        {
            // the separator itself shows only when there are files
            Visibility = Visibility.Collapsed;
            Loaded += (s, e) => refreshMenu();
        }

        private static string storePath =>
            Path.Combine(GlobalProperties.Instance.GlobalSettingsPath ?? string.Empty, "Recent Files.txt");

        public List<string> RecentFiles
        {
            get
            {
                try
                {
                    return File.Exists(storePath)
                        ? File.ReadAllLines(storePath).Where(l => !string.IsNullOrWhiteSpace(l)).ToList()
                        : new List<string>();
                }
                catch (IOException)
                {
                    return new List<string>();
                }
            }
        }

        /// <summary>Puts the file at the top of the list.</summary>
        public void InsertFile(string filepath)
        {
            if (string.IsNullOrEmpty(filepath)) return;
            var files = RecentFiles;
            files.RemoveAll(f => string.Equals(f, filepath, StringComparison.OrdinalIgnoreCase));
            files.Insert(0, filepath);
            save(files.Take(MaxNumberOfFiles));
        }

        public void RemoveFile(string filepath)
        {
            var files = RecentFiles;
            if (files.RemoveAll(f => string.Equals(f, filepath, StringComparison.OrdinalIgnoreCase)) > 0)
                save(files);
        }

        private void save(IEnumerable<string> files)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(storePath));
                File.WriteAllLines(storePath, files);
            }
            catch (IOException)
            {
                // a list that cannot be written stays as it was
            }
            refreshMenu();
        }

        private void refreshMenu()
        {
            if (!(Parent is MenuItem parent)) return;

            foreach (var item in _items)
                parent.Items.Remove(item);
            _items.Clear();

            var files = RecentFiles;
            Visibility = files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            int index = parent.Items.IndexOf(this) + 1;
            for (int i = 0; i < files.Count; i++)
            {
                string file = files[i];
                // the underscore in front of the number makes it the access key
                var item = new MenuItem { Header = $"_{i + 1} {file.Replace("_", "__")}", ToolTip = file };
                item.Click += (s, e) => MenuClick?.Invoke(this, new MenuClickEventArgs(file));
                parent.Items.Insert(index + i, item);
                _items.Add(item);
            }
        }
    }
}
