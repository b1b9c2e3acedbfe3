using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ControlLoadTciProject.HelperCode
{
    public static class TciProjectFinder
    {
        /// <summary>
        /// The .tci files in the folder and its subfolders whose file names contain the search text
        /// (case ignored; empty text matches all), as paths relative to the folder, sorted. A
        /// missing folder gives an empty list.
        /// </summary>
        public static List<string> FindProjects(string folder, string searchText)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return new List<string>();
            }

            searchText = searchText?.Trim() ?? string.Empty;
            var prefixLength = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1;
            return Directory.EnumerateFiles(folder, "*.tci", SearchOption.AllDirectories)
                .Where(f => Path.GetFileName(f).IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0)
                .Select(f => f.Substring(prefixLength))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
