/*
 * Wraps a native handle so the runtime releases it through kernel32 CloseHandle. The base class
 * treats 0 and -1 as invalid and does not release them.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace CommonLib.HelperCode
{
    class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CloseHandle(IntPtr handle);

        private SafeTokenHandle()
            : base(true)
        {
        }

        internal SafeTokenHandle(IntPtr handle)
            : base(true)
        {
            this.SetHandle(handle);
        }

        /// <summary>
        /// Returns CloseHandle's result, so a failed close is reported to the runtime as false.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }
    }
}
