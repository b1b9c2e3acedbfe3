/*
 * Lists installed programs and runs their uninstallers on Windows. ListPrograms reads DisplayName
 * values under the Uninstall keys, both native and WOW6432Node, in the machine and current-user
 * hives. ListPrograms2 asks WMI's Win32_Product class instead. UninstallApplicationByName finds a
 * program's QuietUninstallString the same way and hands it to UninstallApplication, which splits
 * it into executable and arguments and waits for the process to exit.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace CommonLib.HelperCode
{
    public class InstalledProgramsHelper
    {
        /// <summary>
        /// Returns distinct, non-blank display names sorted with the default culture-aware string
        /// comparer.
        /// </summary>
        public static List<string> ListPrograms()
        {
            List<string> programs = new List<string>();

            List<string> registry_keys = new List<string>()
            {
                 @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"
                ,@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };
            // Both hives are opened in the 64-bit view, so the WOW6432Node path is what reaches
            // 32-bit entries.
            FindInstalls(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), registry_keys, programs);
            FindInstalls(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64), registry_keys, programs);
            // Convert.ToString turns a missing DisplayName into an empty string, which this filter
            // drops. Distinct removes programs listed in more than one key or hive.
            programs = programs.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();


            // Appends one DisplayName for each subkey of each listed key. Missing keys are
            // skipped, and an exception while reading a value only skips that subkey.
            void FindInstalls(RegistryKey regKey, List<string> keys, List<string> installed)
            {
                foreach (string keyName in keys)
                {
                    using (RegistryKey rk = regKey.OpenSubKey(keyName))
                    {
                        if (rk == null)
                            continue;
                        foreach (string skName in rk.GetSubKeyNames())
                        {
                            using (RegistryKey sk = rk.OpenSubKey(skName))
                            {
                                try
                                {
                                    var name = Convert.ToString(sk.GetValue("DisplayName"));
                                    installed.Add(name);
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                    }
                }
            }


            programs.Sort();

            return programs;
        }

        /// <summary>
        /// Queries every Win32_Product instance through WMI. An entry whose Name cannot be read is
        /// skipped, and any other failure returns whatever names were collected so far, possibly
        /// none.
        /// </summary>
        public static List<string> ListPrograms2()
        {
            List<string> programs = new List<string>();
            try
            {
                ManagementObjectSearcher result = new ManagementObjectSearcher("SELECT * FROM Win32_Product");
                foreach (ManagementObject process in result.Get())
                {
                    try
                    {
                        programs.Add(process["Name"].ToString());
                    }
                    catch (Exception ex)
                    {
                    }
                }
                return programs;
            }
            catch (Exception ex)
            {
                return programs;
            }
        }

        /// <summary>
        /// Searches the machine hive first and the current-user hive only if no uninstaller ran
        /// from the first. DisplayName must match programName exactly, case included.
        /// </summary>
        public static void UninstallApplicationByName(string programName)
        {
            List<string> programs2 = new List<string>();
            List<string> registry_keys = new List<string>()
            {
                 @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"
                ,@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };
            if (!tryUinstall(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), registry_keys))
                tryUinstall(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64), registry_keys);


            // Returns true once an uninstaller has run and exited. A subkey whose value read or
            // launch throws is skipped, and the search continues.
            bool tryUinstall(RegistryKey regKey, List<string> keys)
            {
                foreach (string keyName in keys)
                {
                    using (RegistryKey rk = regKey.OpenSubKey(keyName))
                    {
                        if (rk == null)
                            continue;
                        foreach (string skName in rk.GetSubKeyNames())
                        {
                            using (RegistryKey sk = rk.OpenSubKey(skName))
                            {
                                try
                                {
                                    if (Convert.ToString(sk.GetValue("DisplayName")) == programName)
                                    {
                                        var uinstallString = Convert.ToString(sk.GetValue("QuietUninstallString"));
                                        uinstallString = Convert.ToString(sk.GetValue("QuietUninstallString"));

                                        if (uinstallString != null)
                                        {
                                            // Waits for the uninstaller to exit before reporting
                                            // success.
                                            UninstallApplication(uinstallString);
                                            return true;
                                        }
                                        else if (uinstallString != null)
                                        {
                                            UninstallApplication(uinstallString);
                                            return true;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {

                                }
                            }
                        }
                    }
                }
                return false;
            }

        }

        public static void UninstallApplication(string uninstallString)
        {
            if (string.IsNullOrEmpty(uninstallString)) throw new ArgumentNullException("uninstallString");

            var startInfo = new ProcessStartInfo();
            var indexOfExe = uninstallString.IndexOf(".exe");

            if (indexOfExe > 0)
            {
                // Removes every quote, including any inside the arguments, and searches for the
                // index again because it has shifted.
                uninstallString = uninstallString.Replace("\"", string.Empty);
                indexOfExe = uninstallString.IndexOf(".exe");
                //Get the file information from the filepath
                var fullExeLength = indexOfExe + ".exe".Length;
                var fileName = uninstallString.Substring(0, fullExeLength);
                startInfo.FileName = fileName;

                if (fileName.Length != uninstallString.Length)
                {
                    //There are some arguments
                    var arguments = uninstallString.Substring(fileName.Length);
                    if (!string.IsNullOrEmpty(arguments))
                    {
                        // UseShellExecute is turned off only when arguments exist; otherwise it
                        // keeps its default.
                        startInfo.UseShellExecute = false;
                        startInfo.Arguments = arguments;
                    }
                }
            }
            else
            {
                startInfo.FileName = "cmd.exe";
                startInfo.Arguments = "/c " + uninstallString;
            }



            // Waits with no timeout, so the caller blocks until the uninstaller exits.
            Process process = Process.Start(startInfo);

            process.WaitForExit();

        }
    }
}
