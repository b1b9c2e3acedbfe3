/*
 * Static helpers for files and folders: giving a well-known account full control of a file, and
 * handing recycle-bin deletion and recursive folder copying on to FileIoHelpers and
 * DirectoryHelper.
 */
using CommonLib.HelperCode.IO;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace CommonLib.HelperCode
{
    public static class FileHelpers
    {
        /// <summary>
        /// Gives the account (e.g. AuthenticatedUserSid) full control of the file.
        /// </summary>
        public static void GrantAccess(string filename, WellKnownSidType sidType)
        {
            var fileInfo = new FileInfo(filename);
            FileSecurity security = fileInfo.GetAccessControl();
            // The rule is added only to the FileSecurity object read above; the file is unchanged
            // until SetAccessControl writes it back, so these three steps must run in this order.
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sidType, null), FileSystemRights.FullControl, AccessControlType.Allow));
            fileInfo.SetAccessControl(security);
        }

        public static bool DeleteUsingRecycleBin(string path) => FileIoHelpers.DeleteUsingRecycleBin(path);

        /// <summary>
        /// Copies the folder with its subfolders.
        /// </summary>
        public static void CopyFiles(string sourceDirectory, string targetDirectory, bool overwrite)
            => DirectoryHelper.DirectoryCopy(sourceDirectory, targetDirectory, true, overwrite);
    }
}
