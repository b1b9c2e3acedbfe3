/*
 * Copies directory trees recursively and creates folders that any user may modify. DirectoryCopy
 * copies a folder's files, then calls itself on each subfolder with the same flags.
 * CreateDirectoryPermissive creates a path and adds an access rule for the Everyone group.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CommonLib.HelperCode
{
    public class DirectoryHelper
    {
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs = true, bool overwriteExisting = true)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: " + sourceDirName);
            }

            // Subfolders are listed before the destination is created, so a not-yet-existing
            // destination inside the source is not in this list and is not copied into itself.
            DirectoryInfo[] dirs = dir.GetDirectories();
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }


            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // With overwriteExisting false, an existing target file makes CopyTo throw, which
                // ends the copy partway through.
                file.CopyTo(temppath, overwriteExisting);
            }

            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs, overwriteExisting);
                }
            }
        }

        public static void CreateDirectoryPermissive(string path)
        {
            Directory.CreateDirectory(path);
            DirectoryInfo folder = new DirectoryInfo(path);
            DirectorySecurity folderSecurity = folder.GetAccessControl();
            // Grants Modify to the Everyone SID. The inheritance flags pass the rule to files and
            // subfolders, and NoPropagateInherit limits it to direct children only.
            folderSecurity.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit,
                AccessControlType.Allow));
            folder.SetAccessControl(folderSecurity);
        }
    }
}
