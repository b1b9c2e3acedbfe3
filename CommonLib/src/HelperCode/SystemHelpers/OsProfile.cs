/*
 * Builds and caches a one-line machine description from two WMI queries: the operating system's
 * Caption and the first processor's Name, joined as "caption :: processor".
 */
using CommonLib.HelperCode.IO;
using System;
using System.Linq;
using System.Management;
using System.Windows;

namespace CommonLib.HelperCode.SystemHelpers
{
    public static class OsProfile
    {
        private static string _operatingSystem;

        public static string OSName()
        {
            // The value is stored in a static field, so WMI is queried only on the first call. A
            // missing caption becomes "Unknown".
            if (_operatingSystem == null)
            {
                try
                {
                    string osEdition = string.Empty;
                    object winOsEdition = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
                    osEdition += winOsEdition != null ? winOsEdition.ToString() : "Unknown";
                    object procArch = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor").Get().Cast<ManagementObject>().Select(x => x.GetPropertyValue("Name")).FirstOrDefault();
                    _operatingSystem = osEdition + (procArch != null ? " :: " + procArch.ToString() : "Unknown");
                }
                catch (Exception)
                {
                    // On any failure the field is still null here, so it becomes just "Unknown",
                    // and that is cached.
                    _operatingSystem += "Unknown";
                }
            }

            return _operatingSystem;
        }

        private static int getOSArchitecture()
        {
            string pa = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            return ((String.IsNullOrEmpty(pa) || String.Compare(pa, 0, "x86", 0, 3, true) == 0) ? 32 : 64);
        }

    }
}
