using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using System.IO;

namespace CommonLib
{
    /// <summary>
    /// A user's usage log, kept beside the global settings as "name username.log". The file ends
    /// in a hash of its contents, as checked by CryptoHelpers.IsHashCorrect.
    /// </summary>
    public class ActivityLog
    {
        public ActivityLog(string name, string username)
        {
            LogFilename = Path.Combine(GlobalProperties.Instance.GlobalSettingsPath, FileIoHelpers.MakeValidFileName(name + " " + username) + ".log");
        }

        public string LogFilename { get; }

        /// <summary>
        /// A missing file is valid: nothing has been logged yet.
        /// </summary>
        public bool ActivityLogIsValid()
        {
            return !LogFileExists() || CryptoHelpers.IsHashCorrect(File.ReadAllBytes(LogFilename));
        }

        public bool LogFileExists()
        {
            return File.Exists(LogFilename);
        }

        /// <summary>
        /// The usage service the log was posted to is not part of this program, so the file is
        /// kept where it is.
        /// </summary>
        public void PostLogFile()
        {
        }
    }
}
