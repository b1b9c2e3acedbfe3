/*
 * Reads .NET Framework install data from the 32-bit view of the local machine registry and turns
 * it into text or an enum value. GetVersionFromRegistry walks the version subkeys under NdpKey,
 * GetDotNetVersion maps the v4 Full "Release" number onto DotNetReleases, and GetUpdateHistory
 * lists .NET Framework products under the Updates key with their packages. The methods share only
 * the NdpKey path and need no call order. A missing top key gives "Not found" or None rather than
 * an exception.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace CommonLib
{
    /// <summary>
    /// .NET Framework releases from 4.5 on, valued by the smallest "Release" number the
    /// framework setup writes to the registry for each.
    /// </summary>
    public enum DotNetReleases
    {
        [Description("No .NET Framework 4.5 or later detected")]
        None = 0,
        [Description(".NET Framework 4.5")]
        Net45 = 378389,
        [Description(".NET Framework 4.5.1")]
        Net451 = 378675,
        [Description(".NET Framework 4.5.2")]
        Net452 = 379893,
        [Description(".NET Framework 4.6")]
        Net46 = 393295,
        [Description(".NET Framework 4.6.1")]
        Net461 = 394254,
        [Description(".NET Framework 4.6.2")]
        Net462 = 394802,
        [Description(".NET Framework 4.7")]
        Net47 = 460798,
        [Description(".NET Framework 4.7.1")]
        Net471 = 461308,
        [Description(".NET Framework 4.7.2")]
        Net472 = 461808,
        [Description(".NET Framework 4.8")]
        Net48 = 528040,
        [Description(".NET Framework 4.8.1")]
        Net481 = 533320
    }

    /// <summary>
    /// Reports the installed .NET Framework versions as the framework setup records them in the
    /// registry.
    /// </summary>
    public static class DotNetVersion
    {
        private const string NdpKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\";

        public static string GetVersionDescription()
        {
            // This describes the runtime the process is running on, which can differ from what the
            // registry lists as installed.
            return "Running on: " + RuntimeInformation.FrameworkDescription;
        }

        /// <summary>
        /// One line per version key (v2.0.50727, v3.5, v4\Full...) with its version and service
        /// pack.
        /// </summary>
        public static string GetVersionFromRegistry()
        {
            var text = new StringBuilder();
            // Registry32 makes 64-bit Windows read the 32-bit (WOW6432Node) copy of the key.
            using (var ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(NdpKey))
            {
                if (ndpKey == null)
                    return "Not found";

                foreach (var versionKeyName in ndpKey.GetSubKeyNames())
                {
                    // Subkeys whose names do not start with "v" are skipped.
                    if (!versionKeyName.StartsWith("v"))
                        continue;

                    using (var versionKey = ndpKey.OpenSubKey(versionKeyName))
                    {
                        // A version key with its own Version value is listed directly, and its
                        // subkeys are not visited.
                        if (versionKey.GetValue("Version") != null)
                        {
                            // GetValue with a default of "" means a missing SP value prints as a
                            // bare "SP".
                            text.AppendLine(versionKeyName + "  " + versionKey.GetValue("Version") + "  SP" + versionKey.GetValue("SP", ""));
                            continue;
                        }

                        // v4 and later hold their versions in the Client and Full subkeys.
                        foreach (var subKeyName in versionKey.GetSubKeyNames())
                        {
                            using (var subKey = versionKey.OpenSubKey(subKeyName))
                            {
                                if (subKey.GetValue("Version") != null)
                                    text.AppendLine(versionKeyName + " " + subKeyName + "  " + subKey.GetValue("Version") + "  SP" + subKey.GetValue("SP", ""));
                            }
                        }
                    }
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// The newest release whose number the installed "Release" value reaches.
        /// </summary>
        public static DotNetReleases GetDotNetVersion()
        {
            using (var fullKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(NdpKey + @"v4\Full\"))
            {
                // A missing key, or a Release value that is not an int (a REG_DWORD reads as int),
                // leaves release at 0, which maps to None.
                var release = fullKey?.GetValue("Release") as int? ?? 0;
                var result = DotNetReleases.None;
                // Enum.GetValues returns the values in ascending numeric order, so the last one
                // that release reaches is the newest. For example, Release 461814 reaches Net472
                // (461808) but not Net48 (528040), giving Net472. None (0) is always reached, so
                // it is the floor.
                foreach (DotNetReleases value in Enum.GetValues(typeof(DotNetReleases)))
                {
                    if (release >= (int)value)
                        result = value;
                }
                return result;
            }
        }

        /// <summary>
        /// The .NET Framework updates listed under the Windows update history, one product per
        /// line followed by its updates.
        /// </summary>
        public static string GetUpdateHistory()
        {
            var text = new StringBuilder();
            using (var updatesKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\Updates"))
            {
                if (updatesKey == null)
                    return "Not found";

                foreach (var productName in updatesKey.GetSubKeyNames())
                {
                    // Only product keys whose names contain ".NET Framework" are kept. Each is
                    // written as a heading, followed by its update subkeys indented by two spaces
                    // with their PackageName, or nothing when that value is missing.
                    if (!productName.Contains(".NET Framework"))
                        continue;

                    text.AppendLine(productName);
                    using (var productKey = updatesKey.OpenSubKey(productName))
                    {
                        foreach (var updateName in productKey.GetSubKeyNames())
                        {
                            using (var updateKey = productKey.OpenSubKey(updateName))
                            {
                                text.AppendLine("  " + updateName + "  " + updateKey.GetValue("PackageName", ""));
                            }
                        }
                    }
                }
            }
            return text.ToString();
        }
    }
}
