/*
 * Starts the system on-screen keyboard as a separate process and keeps that process in one static
 * field, so a second Open does nothing while it is still running and Close can end it. The Win32
 * SetForegroundWindow import raises a window by handle.
 */
using System;
using System.Runtime.InteropServices;

namespace CommonLib.HelperCode
{
    static public class OnScreenKeyboard
    {
        static System.Diagnostics.Process _oskProcess = null;

        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// This works on W10 since we're not running elevated...
        /// </summary>
        /// 
        public static void Open()
        {
            //if we already have an instance open then don't open anything...
            if (_oskProcess?.HasExited == false)
            {
                return;
            }

            // Reached only when no process was started yet or the last one has exited.
            _oskProcess = System.Diagnostics.Process.Start(@"osk.exe");
            try
            {
                // Any exception from refocusing the main window is swallowed so the launch still
                // counts.
                System.Windows.Application.Current.MainWindow?.Focus();
            }
            catch (Exception ex)
            { }
        }
        public static void Close()
        {
            if (_oskProcess?.HasExited == false)
            {
                _oskProcess.Kill();
            }
        }

        public static void bringToFront(IntPtr handle)
        {
            if (handle == IntPtr.Zero)
            {
                return;
            }
            SetForegroundWindow(handle);
        }
    }
}
