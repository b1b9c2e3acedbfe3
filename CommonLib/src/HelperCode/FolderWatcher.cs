/*
 * Keeps an observable, UI-bindable tree of the files and folders under a root directory in step
 * with the disk. The constructor loads the root's direct children with GetItems, and each
 * DirectoryItem builds its own subtree through Refresh; it then starts a FileSystemWatcher over
 * all subdirectories. Each change event is marshalled to the WPF dispatcher and, under one lock,
 * removes the affected entries and reloads the nearest enclosing folder item, after which
 * CollectionChanged fires. Watcher errors rebuild the whole list. The item classes add deep
 * cloning with filtering, pre-order flattening, depth and path-based equality.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CommonLib.HelperCode
{
    public class FolderWatcher : IDisposable
    {
        #region Properties

        /// <summary>
        /// Top-level entries of the watched root, newest first when loaded; nested entries live in
        /// each DirectoryItem's own Items.
        /// </summary>
        public ObservableCollection<FolderWatcherItem> Items { get; }

        /// <summary>
        /// Raised after each processed change event, always with null event arguments, so handlers
        /// cannot read details from them.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Read back from the watcher, so it is the path string the constructor was given.
        /// </summary>
        public string WatchedPath => _watcher?.Path;

        #endregion







        #region Defs

        private readonly FileSystemWatcher _watcher;

        #endregion

        #region Constructor

        /// <summary>
        /// Held around every edit of Items made by the change and error handlers.
        /// </summary>
        private readonly object _onFilesystemChangeLockObject = new object();

        public FolderWatcher(string path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            // A missing root is created rather than rejected, so the watcher always has a folder
            // to attach to.
            if (!System.IO.Directory.Exists(path)) System.IO.Directory.CreateDirectory(path);

            // Items is filled before the watcher starts, so disk changes made between this scan
            // and EnableRaisingEvents show up only when a later event touches the same folder.
            Items = GetItems(path).ToObservable();


            _watcher = new FileSystemWatcher
            {
                Path = path,
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName
                               | NotifyFilters.DirectoryName
                               | NotifyFilters.Size
                               | NotifyFilters.LastWrite
                               | NotifyFilters.CreationTime
            };

            // Each handler captures the constructor's path string as given; the upward search in
            // onFilesystemChange compares against it by exact string equality.
            _watcher.Changed += (s, e) => onFilesystemChange(s, e, Items, path);
            _watcher.Created += (s, e) => onFilesystemChange(s, e, Items, path);
            _watcher.Deleted += (s, e) => onFilesystemChange(s, e, Items, path);
            _watcher.Renamed += (s, e) => onFilesystemChange(s, e, Items, path);
            _watcher.Error += watcher_Error;

            // Events are enabled only after all handlers are attached.
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Returns the direct subfolders and files of rootPath as items, sorted by last write time
        /// with the newest first. Each DirectoryItem scans its own subtree when constructed, so the
        /// result is a full recursive tree. With includeRoot, it returns only the root folder as a
        /// single item. A missing folder gives an empty list.
        /// </summary>
        public static List<FolderWatcherItem> GetItems(string rootPath, bool includeRoot = false)
        {
            var items = new List<FolderWatcherItem>();
            var directory = new DirectoryInfo(rootPath);
            if (directory.Exists)
            {
                if (includeRoot)
                {
                    items.Add(new DirectoryItem(directory));
                    return items;
                }

                var subdirectories = directory.GetDirectories();
                foreach (var subdirectory in subdirectories)
                    items.Add(new DirectoryItem(subdirectory));

                items.AddRange(directory.GetFiles().Select(f => new FileItem(f)));
            }

            // Sorting runs over folders and files together, so they interleave by time instead of
            // folders coming first.
            return items.OrderByDescending(item => item.ModifiedTime).ToList();
        }

        /// <summary>
        /// On a watcher failure, such as an internal buffer overflow, the top-level list is rebuilt
        /// from disk because individual events may have been lost.
        /// </summary>
        private void watcher_Error(object sender, ErrorEventArgs e)
        {
            Telemetry.TrackException(e.GetException());
            // Invoke blocks the watcher's thread until the UI thread has finished, and it needs a
            // running WPF Application.
            Application.Current.Dispatcher.Invoke(() =>
            {
                lock (_onFilesystemChangeLockObject)
                {
                    Items.Clear();
                    Items.AddAll(GetItems(WatchedPath));
                }
            });
        }

        /// <summary>
        /// Removal below only scans the top-level items. Deeper changes are handled by refreshing
        /// the nearest loaded folder. Example with root C:\w and top-level folder a: when
        /// C:\w\a\b.txt is created, nothing top-level matches, the search climbs to C:\w\a, finds
        /// a, and a.Refresh() reloads its subtree.
        /// </summary>
        private void onFilesystemChange(object source, FileSystemEventArgs e, ObservableCollection<FolderWatcherItem> items, string rootPath)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Console.WriteLine("File: " + e.FullPath + " " + e.ChangeType);
                lock (_onFilesystemChangeLockObject)
                {
                    // Removes the changed item and everything beneath it.
                    items.RemoveAll(items.Where(i => i.Path.Equals(e.FullPath, StringComparison.OrdinalIgnoreCase)
                        || i.Path.StartsWith(e.FullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
                    // Every listed change type leads to a refresh; any other value skips it but
                    // still raises CollectionChanged.
                    bool refresh = true;
                    switch (e.ChangeType)
                    {
                        case WatcherChangeTypes.Deleted:
                            break;
                        case WatcherChangeTypes.Changed:
                            break;
                        case WatcherChangeTypes.Created:
                            break;
                        case WatcherChangeTypes.Renamed:
                            // Drops the entry at the old name, compared by exact case-sensitive
                            // path, unlike the case-insensitive removal above.
                            items.RemoveAll(items.Where(i => i.Path == (e as RenamedEventArgs).OldFullPath));
                            break;
                        default:
                            refresh = false;
                            break;
                    }

                    if (refresh)
                    {
                        // Looks for the nearest existing folder item at or above the changed path
                        // and reloads it; if none is found below the root, the path is added as a
                        // new top-level item (file or folder).
                        var allChildItems = (from i in items select i as DirectoryItem).Where(i => i != null);
                        // Top-level folders plus all their descendants, since ChildDirectories is
                        // already recursive. The query is lazy, so each FirstOrDefault below walks
                        // the tree again.
                        allChildItems = allChildItems.Concat(allChildItems.SelectMany(i => i.ChildDirectories));

                        var currentPath = e.FullPath;
                        var currentFolderInner = allChildItems.FirstOrDefault(i => i.Path == currentPath);
                        // Stops at the watched root or a drive root. A change directly under the
                        // root therefore never finds a folder item and falls to the branches
                        // below.
                        while (currentFolderInner == null && currentPath != rootPath && Path.GetPathRoot(currentPath) != currentPath)
                        {
                            // Combining with ".." and normalizing gives the parent, e.g.
                            // C:\w\a\b.txt becomes C:\w\a.
                            currentPath = Path.GetFullPath(Path.Combine(currentPath, ".."));
                            currentFolderInner = allChildItems.FirstOrDefault(i => i.Path == currentPath);
                        }

                        // Refresh rebuilds that folder's whole subtree from disk, which covers
                        // creates, deletes and renames inside it. A new top-level file is appended
                        // unsorted. For a deleted top-level path, GetItems finds no folder and
                        // returns nothing, so the entry stays removed; a new top-level folder is
                        // added as one DirectoryItem.
                        if (currentFolderInner != null)
                            currentFolderInner.Refresh();
                        else if (File.Exists(e.FullPath))
                            items.Add(new FileItem(e.FullPath));
                        else
                            items.AddAll(GetItems(e.FullPath, true));
                    }

                    // Fires for every handled event, including ones that changed nothing.
                    CollectionChanged?.Invoke(this, null);
                }
            });
        }

        public void Dispose()
        {
            // Runs in the background, so Items may still be cleared after Dispose returns; the
            // clear is sent to the UI thread when an application is running.
            Task.Run(() =>
            {
                // The watcher is disposed first, so no further change events are raised before
                // Items is cleared.
                _watcher?.Dispose();
                if (Application.Current != null) Application.Current.Dispatcher.Invoke(() => Items?.Clear());
                else Items?.Clear();
            });
        }

        #endregion
    }











    #region FolderWatcherItem

    public static class FolderWatcherItemExtensions
    {
        /// <summary>
        /// Deep-copies a tree, keeping only items that pass filter. A folder's children are
        /// filtered recursively and re-parented to the clone, but the folder itself is judged by
        /// filter alone, so a rejected folder also drops its matching descendants. Enumeration is
        /// lazy and works on a snapshot of items taken when it starts.
        /// </summary>
        public static IEnumerable<FolderWatcherItem> CloneAndFilter(this IEnumerable<FolderWatcherItem> items, Func<FolderWatcherItem, bool> filter)
        {
            foreach (var item in items.ToList())
            {
                // For folders, Clone already deep-copies Items; those copies are replaced by the
                // filtered set below.
                var clone = item.Clone();
                if (item is DirectoryItem directoryItem && clone is DirectoryItem newDirectoryItem)
                {
                    newDirectoryItem.Items = directoryItem.Items.CloneAndFilter(filter).ToObservable();
                    // Nested clones copy Parent from their source, so they are pointed at this new
                    // clone here.
                    foreach (var i in newDirectoryItem.Items.ToList())
                        i.Parent = newDirectoryItem;
                }

                if (filter.Invoke(item)) yield return clone;
            }
        }

        /// <summary>
        /// Flattens a tree in pre-order, yielding each item before its descendants: for [A(folder
        /// holding a1), B] the order is A, a1, B.
        /// </summary>
        public static IEnumerable<FolderWatcherItem> SelectMany(this IEnumerable<FolderWatcherItem> items)
        {
            foreach (var item in items)
            {
                yield return item;
                if (item is DirectoryItem directoryItem)
                {
                    foreach (var item2 in directoryItem.Items.SelectMany())
                    {
                        yield return item2;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Common data for files and folders in the watched tree: names, full path, times, a parent
    /// link and a Reference to the item it was cloned from.
    /// </summary>
    public abstract class FolderWatcherItem
    {
        #region Methods

        public abstract FolderWatcherItem Clone();

        #endregion

        #region Misc

        public string Name { get; set; }
        public string NameWithoutExtension => System.IO.Path.GetFileNameWithoutExtension(Name);
        public string Path { get; set; }

        public DateTime CreatedTime { get; internal set; }
        public DateTime ModifiedTime { get; internal set; }

        /// <summary>
        /// Set by Clone to the source item and used in equality. Two clones of one item are equal,
        /// but a clone and its source differ, because their References are the source and null.
        /// </summary>
        public FolderWatcherItem Reference { get; set; }
        public DirectoryItem Parent { get; set; }
        /// <summary>
        /// Counts Parent links to the top, so a top-level item is 0 and its child is 1.
        /// </summary>
        public uint Depth
        {
            get
            {
                uint depth = 0;
                var currentFolder = Parent;
                while (currentFolder != null)
                {
                    depth++;
                    currentFolder = currentFolder.Parent;
                }
                return depth;
            }
        }

        #endregion

        public override string ToString()
        {
            return Name;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Items match when both Path and Reference match, with Reference compared by ==, which
        /// follows Reference chains; otherwise it falls back to reference identity.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is FolderWatcherItem item)
            {
                if (item.Path == Path && item.Reference == Reference) return true;
            }

            return base.Equals(obj);
        }

        /// <summary>
        /// Nulls are handled before any member is read, so comparing with null never dereferences
        /// it.
        /// </summary>
        public static bool operator ==(FolderWatcherItem obj1, FolderWatcherItem obj2)
        {
            if (ReferenceEquals(obj1, obj2)) return true;
            if (ReferenceEquals(obj1, null) || ReferenceEquals(obj2, null)) return false;
            return obj1.Path == obj2.Path && obj1.Reference == obj2.Reference;
        }

        public static bool operator !=(FolderWatcherItem obj1, FolderWatcherItem obj2)
        {
            return !(obj1 == obj2);
        }
    }

    /// <summary>
    /// Snapshot of one file's name, path, times and size taken at construction. It does not change
    /// until its parent folder refreshes.
    /// </summary>
    public class FileItem : FolderWatcherItem
    {
        #region Properties

        public long Size { get; internal set; } = 0;
        public FileInfo FileInfo { get; private set; }

        #endregion

        #region Constructor

        public FileItem() { }

        public FileItem(string fullPath) : this(new FileInfo(fullPath))
        {
        }

        public FileItem(FileInfo file)
        {
            FileInfo = file;
            Name = file.Name;
            Path = file.FullName;
            ModifiedTime = file.LastWriteTime;
            CreatedTime = file.CreationTime;
            // Size stays 0 if the file no longer exists, which avoids the exception
            // FileInfo.Length throws for a missing file.
            if (File.Exists(file.FullName))
                Size = file.Length;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Copies metadata only: the clone's FileInfo stays null and Reference points back at this
        /// item.
        /// </summary>
        public override FolderWatcherItem Clone()
        {
            return new FileItem
            {
                Parent = Parent,
                Name = Name,
                Path = Path,
                ModifiedTime = ModifiedTime,
                CreatedTime = CreatedTime,
                Size = Size
                ,
                Reference = this
            };
        }

        #endregion

    }

    public class DirectoryItem : FolderWatcherItem
    {
        #region Misc

        /// <summary>
        /// All descendant folders: direct child folders first, then each one's descendants in turn.
        /// It is recomputed lazily on every enumeration.
        /// </summary>
        public IEnumerable<DirectoryItem> ChildDirectories
        {
            get
            {
                var childDirectories = from i in Items select i as DirectoryItem;
                childDirectories = childDirectories.Where(i => i != null);
                return childDirectories.Concat(childDirectories.SelectMany(i => i.ChildDirectories));
            }
        }

        #endregion


        #region Properties

        public ObservableCollection<FolderWatcherItem> Items { get; set; } = new ObservableCollection<FolderWatcherItem>();

        #endregion

        #region Constructor

        public DirectoryItem() { }

        public DirectoryItem(string fullPath) : this(new DirectoryInfo(fullPath))
        {
        }

        /// <summary>
        /// Constructing a folder item scans it from disk at once, so building one item loads its
        /// entire subtree.
        /// </summary>
        public DirectoryItem(DirectoryInfo directory)
        {
            Name = directory.Name;
            ModifiedTime = directory.LastWriteTime;
            CreatedTime = directory.CreationTime;
            Path = directory.FullName;
            DirectoryInfo = directory;
            Items = new ObservableCollection<FolderWatcherItem>();
            Refresh();
        }

        #endregion

        #region Public Properties

        public DirectoryInfo DirectoryInfo { get; private set; }

        #endregion

        #region Functions

        /// <summary>
        /// Empties Items, then reloads the direct children through GetItems, whose folder items
        /// each scan their own subtrees. The new top-level children get no Parent from GetItems, so
        /// it is set to this folder here.
        /// </summary>
        public void Refresh()
        {
            Items.Clear();

            var newItems = FolderWatcher.GetItems(Path);
            foreach (var item in newItems) item.Parent = this;
            Items.AddAll(newItems);
        }

        /// <summary>
        /// Deep copy: children are cloned recursively but keep their original Parent rather than
        /// this clone, which CloneAndFilter corrects. DirectoryInfo is not copied.
        /// </summary>
        public override FolderWatcherItem Clone()
        {
            return new DirectoryItem
            {
                Name = Name,
                ModifiedTime = ModifiedTime,
                CreatedTime = CreatedTime,
                Path = Path,
                Parent = Parent,
                Reference = this,
                Items = Items.Select(i => i.Clone()).ToObservable()
            };
        }

        /// <summary>
        /// Inserts an item that was not read from disk. It lasts only until the next Refresh clears
        /// Items.
        /// </summary>
        public void AddFakeItem(FolderWatcherItem item)
        {
            Items.Add(item);
            item.Parent = this;
        }

        #endregion
    }
    #endregion
}
