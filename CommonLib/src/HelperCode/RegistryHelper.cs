/*
 * Reads, writes and deletes values under subkeys of the root registry key given to the
 * constructor. Each instance method opens its subkey into the shared _registryKeyObj field, uses
 * it, and then disposes and nulls the field in a finally block. The field therefore holds an open
 * key only during a call, and all calls on one instance share it. The static helpers build their
 * own instance on HKEY_LOCAL_MACHINE to read and set the sermouse service's Start value.
 */
using Microsoft.Win32;
using System;

namespace CommonLib.HelperCode
{
    public class RegistryHelper
    {
        private RegistryKey _registryKeyObj;
        private readonly RegistryKey _registryKeyRootObj;

        public RegistryHelper(RegistryKey registryKeyRoot)
        {
            if (registryKeyRoot == null)
                throw new ArgumentNullException("registryKeyRoot");

            _registryKeyRootObj = registryKeyRoot;
        }

        public static string GetWindowsReleaseId()
        {
            // When ReleaseId is absent under an existing key, the empty default is returned.
            return Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", "").ToString();
        }

        public bool Write(string path, string key, object value)
        {
            bool result = false;

            try
            {
                // CreateSubKey creates the path, or opens it if it already exists. The key is then
                // reopened with write access for SetValue.
                if (_registryKeyRootObj.CreateSubKey(path) == null)
                    throw new Exception("Unable to create subkey");

                _registryKeyObj = _registryKeyRootObj.OpenSubKey(path, true);
                if (_registryKeyObj == null)
                    throw new ArgumentNullException("_registryKeyObj");

                // The method either returns true or lets the exception through, so false never
                // reaches the caller. SetValue infers the registry kind from the runtime type, for
                // example int becomes a DWORD.
                _registryKeyObj.SetValue(key, value);
                result = true;
            }
            finally
            {
                _registryKeyObj?.Dispose();
                _registryKeyObj = null;
            }

            return result;
        }

        /// <summary>
        /// Opens the subkey read-only, creating it when it is absent, and returns the value
        /// converted to T. It returns default(T) when the value is missing or any error occurs
        /// inside the try, and those errors go to telemetry. Only the argument checks throw out of
        /// this method.
        /// </summary>
        public T Read<T>(string Path, string Key) where T : struct
        {
            if (string.IsNullOrEmpty(Path))
                throw new ArgumentException("'Path' cannot be null or empty", "Path");

            if (string.IsNullOrEmpty(Key))
                throw new ArgumentException("'Key' cannot be null or empty", "Key");

            if (_registryKeyRootObj == null)
                throw new ArgumentNullException("'_registryKeyRootObj' cannot be null", "_registryKeyRootObj");

            T value = default;

            try
            {
                _registryKeyObj = _registryKeyRootObj.OpenSubKey(Path, false);

                if (_registryKeyObj == null)
                    _registryKeyObj = _registryKeyRootObj.CreateSubKey(Path);

                if (_registryKeyObj == null)
                    throw new InvalidOperationException("Unable to create subkey");

                var regValue = _registryKeyObj.GetValue(Key);
                if (regValue != null)
                {
                    // A DWORD comes back as a boxed int, so Read<int> unboxes it directly.
                    // Read<double> goes through ChangeType instead, turning 4 into 4.0.
                    if (regValue is T)
                    {
                        value = (T)regValue;
                    }
                    else
                    {
                        try
                        {
                            value = (T)Convert.ChangeType(regValue, typeof(T));
                        }
                        catch (InvalidCastException ex)
                        {
                            Telemetry.TrackException(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
            }
            finally
            {
                _registryKeyObj?.Dispose();
                _registryKeyObj = null;
            }

            return value;
        }

        [Obsolete("Saw it was unused and that it disposes without nulling. Review/fix deeply before using.")]
        public bool Delete(string Path)
        {
            bool result = false;
            try
            {
                _registryKeyRootObj.DeleteSubKey(Path);
                result = true;
            }
            finally
            {
                _registryKeyRootObj.Dispose();
            }

            return result;
        }

        /// <summary>
        /// A missing path or a missing value name makes this call throw instead of returning false.
        /// </summary>
        public bool Delete(string Path, string Key)
        {
            bool result = false;

            try
            {
                _registryKeyObj = _registryKeyRootObj.OpenSubKey(Path, true);
                _registryKeyObj.DeleteValue(Key);
                result = true;
            }
            finally
            {
                _registryKeyObj?.Dispose();
                _registryKeyObj = null;
            }

            return result;
        }

        public static void DisableSerialMouse()
        {
            var registryHelper = new RegistryHelper(Microsoft.Win32.Registry.LocalMachine);
            // The current value is read as a double only to be logged. The stored DWORD converts
            // through ChangeType.
            Telemetry.Info("Disabling serial mouse.", "Current value", registryHelper.Read<double>(@"SYSTEM\CurrentControlSet\Services\sermouse", "Start").ToString());

            //The valid value for "HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\sermouse" is:
            //0x00000004(4)
            //SERVICE_DISABLED
            //Specifies that the service is disabled.
            registryHelper.Write(@"SYSTEM\CurrentControlSet\Services\sermouse", "Start", 4);
        }

        /// <summary>
        /// Returns true only when Start reads exactly 4. A missing value reads as 0 and gives
        /// false.
        /// </summary>
        public static bool IsSerialMouseDisabled()
        {
            try
            {
                var registryHelper = new RegistryHelper(Microsoft.Win32.Registry.LocalMachine);
                return registryHelper.Read<int>(@"SYSTEM\CurrentControlSet\Services\sermouse", "Start") == 4;
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                return false;
            }
        }
    }
}
