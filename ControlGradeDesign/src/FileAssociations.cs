/*
 * Registers per-user file associations. Each association sets three default values under
 * HKCU\Software\Classes: the extension names a ProgId, the ProgId holds a description, and its
 * shell\open\command runs the program on the file. Each value is written only when it differs from
 * the stored one. The shell is notified once, and only when at least one value was written.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ControlGradeDesign
{
    /// <summary>
    /// One file extension to open with the program.
    /// </summary>
    public class FileAssociation
    {
        public string Extension { get; set; }
        public string ProgId { get; set; }
        public string FileTypeDescription { get; set; }
        public string ExecutableFilePath { get; set; }
    }

    /// <summary>
    /// Registers file associations for the current user (HKCU\Software\Classes) and tells the
    /// shell when one changed.
    /// </summary>
    public static class FileAssociations
    {
        /// <summary>
        /// These are the shell's association-changed event and its flush flag, so SHChangeNotify
        /// returns once the notification has been handled.
        /// </summary>
        private const int SHCNE_ASSOCCHANGED = 0x8000000;
        private const int SHCNF_FLUSH = 0x1000;

        [DllImport("Shell32.dll")]
        private static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

        public static void EnsureAssociationsSet(params FileAssociation[] associations)
        {
            bool madeChanges = false;
            foreach (var association in associations)
            {
                // The non-short-circuit |= makes every association get checked and written, even
                // after an earlier one reported a change.
                madeChanges |= setAssociation(association.Extension, association.ProgId, association.FileTypeDescription, association.ExecutableFilePath);
            }
            if (madeChanges)
            {
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
            }
        }

        private static bool setAssociation(string extension, string progId, string fileTypeDescription, string applicationFilePath)
        {
            bool madeChanges = false;
            // Again |= is used, not ||, so all three keys are written even when an earlier one
            // already changed.
            madeChanges |= setKeyDefaultValue(@"Software\Classes\" + extension, progId);
            madeChanges |= setKeyDefaultValue(@"Software\Classes\" + progId, fileTypeDescription);
            // For example, C:\My App\app.exe gives "C:\My App\app.exe" "%1". The quotes keep paths
            // with spaces whole, and the shell puts the opened file at %1.
            madeChanges |= setKeyDefaultValue($@"Software\Classes\{progId}\shell\open\command", "\"" + applicationFilePath + "\" \"%1\"");
            return madeChanges;
        }

        /// <summary>True when the value had to be written.</summary>
        private static bool setKeyDefaultValue(string keyPath, string value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                // A missing or non-string default value compares unequal, so it is overwritten.
                if (key.GetValue(null) as string != value)
                {
                    key.SetValue(null, value);
                    return true;
                }
            }
            return false;
        }
    }
}
