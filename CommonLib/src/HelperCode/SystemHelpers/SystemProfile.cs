using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Hardware identifiers read through WMI, and the machine id made from them. A value that
    /// cannot be read is empty.
    /// </summary>
    public static class SystemProfile
    {
        public static string CpuId() => query("Win32_Processor", "ProcessorId", "UniqueId", "Name");

        public static string BiosId() => query("Win32_BIOS", "Manufacturer", "SerialNumber", "SMBIOSBIOSVersion");

        public static string BaseId() => query("Win32_BaseBoard", "Manufacturer", "Product", "SerialNumber");

        public static string MacId() => query("Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE", "MACAddress");

        public static string VideoId() => query("Win32_VideoController", "Name", "DriverVersion");

        /// <summary>
        /// One entry (model and serial number) per physical disk.
        /// </summary>
        public static List<string> GetDiskList()
        {
            return rows("Win32_DiskDrive", "Model", "SerialNumber").ToList();
        }

        /// <summary>
        /// The machine id of this computer, from its processor and main board.
        /// </summary>
        public static string StableValue() => StableValue(CpuId(), BaseId());

        /// <summary>
        /// A machine id made from a processor id and a board id: the first 16 bytes of their
        /// SHA-256 hash as hex, in groups of four ("XXXX-XXXX-..."). The same ids always give the
        /// same value.
        /// </summary>
        public static string StableValue(string cpuId, string baseId)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("CPU >> " + (cpuId ?? string.Empty) + "\nBASE >> " + (baseId ?? string.Empty)));
                var hex = string.Concat(hash.Take(16).Select(b => b.ToString("X2")));
                return string.Join("-", Enumerable.Range(0, hex.Length / 4).Select(i => hex.Substring(i * 4, 4)));
            }
        }

        /// <summary>
        /// The first row of the WMI class that has any of the properties, its values joined.
        /// </summary>
        private static string query(string wmiClass, params string[] properties)
        {
            return rows(wmiClass, properties).FirstOrDefault(r => r.Length > 0) ?? string.Empty;
        }

        private static IEnumerable<string> rows(string wmiClass, params string[] properties)
        {
            var result = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM " + wmiClass))
                {
                    foreach (ManagementObject row in searcher.Get())
                    {
                        var values = properties.Select(p =>
                        {
                            try
                            {
                                return row[p]?.ToString().Trim();
                            }
                            catch (ManagementException)
                            {
                                return null;
                            }
                        }).Where(v => !string.IsNullOrEmpty(v));
                        result.Add(string.Join(" ", values));
                    }
                }
            }
            catch (Exception)
            {
                // No WMI (or no access): nothing to report.
            }
            return result;
        }
    }
}
