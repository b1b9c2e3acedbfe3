using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace CommonLib.HelperCode.IO
{
    /// <summary>
    /// Lazily lists the files below a folder, depth first. A folder is entered only when
    /// directoryFilter (if given) accepts its path, and a file is listed only when fileFilter (if
    /// given) accepts its path. Folders that cannot be read are skipped.
    /// </summary>
    public class DirectoryWalker : IEnumerable<string>
    {
        private readonly string _root;
        private readonly Func<string, bool> _directoryFilter;
        private readonly Func<string, bool> _fileFilter;
        private readonly CancellationToken _token;

        public DirectoryWalker(string root, Func<string, bool> directoryFilter, Func<string, bool> fileFilter, CancellationToken token = default)
        {
            _root = root;
            _directoryFilter = directoryFilter;
            _fileFilter = fileFilter;
            _token = token;
        }

        public IEnumerator<string> GetEnumerator()
        {
            var pending = new Stack<string>();
            pending.Push(_root);
            while (pending.Count > 0)
            {
                _token.ThrowIfCancellationRequested();
                var directory = pending.Pop();
                string[] files, directories;
                try
                {
                    files = Directory.GetFiles(directory);
                    directories = Directory.GetDirectories(directory);
                }
                catch (Exception e) when (e is UnauthorizedAccessException || e is IOException)
                {
                    continue;
                }
                foreach (var file in files)
                {
                    if (_fileFilter == null || _fileFilter(file))
                    {
                        yield return file;
                    }
                }
                for (int i = directories.Length - 1; i >= 0; i--)
                {
                    if (_directoryFilter == null || _directoryFilter(directories[i]))
                    {
                        pending.Push(directories[i]);
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
