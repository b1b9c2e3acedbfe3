/*
 * Creates a folder if it is missing. Returns an empty string on success, or "Folder creation
 * failed:" plus the message after logging, without throwing.
 */
using System;
using System.IO;

namespace CommonLib.HelperCode.IO
{
    public class FolderHelpers
    {
        public static string CreateFolder(string path)
        {
            string result = string.Empty;
            try
            {
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex, false);
                result = "Folder creation failed: " + ex.Message;
            }
            return result;
        }
    }
}
