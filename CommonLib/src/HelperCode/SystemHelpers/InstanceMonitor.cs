using System.Diagnostics;
using System.Linq;

namespace CommonLib.HelperCode.SystemHelpers
{
    public class InstanceMonitor
    {
        /// <summary>
        /// Compares by process name only, so any other program whose executable has the same name
        /// also counts as an instance.
        /// </summary>
        public static bool InstanceExists()
        {
            // Assume the process is in the list, hence the start at 1
            Process curProcess = Process.GetCurrentProcess();

            // The current process is always among those returned for its own name, so more than
            // one match means another instance with the same process name is running.
            while (Process.GetProcessesByName(curProcess.ProcessName).Count() > 1)
            {
                return true;
            }
            return false;
        }
    }
}
