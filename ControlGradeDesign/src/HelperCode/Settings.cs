/*
 * Keeps application-wide user settings (recent file paths, update and early-access choices,
 * telemetry, last guidance path, print options) and stores them as Settings.xml in the global
 * settings folder. Each property setter goes through setValue from the NotifyPropertyChanged base.
 * Load is static and returns null when no file exists, so the caller must create defaults itself.
 * Save writes the current instance to the same path. XmlSerializer fills the object through its
 * public setters, so loading also runs the telemetry side effect.
 */
using ControlGradeDesign.HelperCode;
using System.IO;
using System.Xml.Serialization;
using GradeDesignProjectVariables;
using CommonLib;
using CommonLib.HelperCode;
using JdEicHelpers;

namespace ControlGradeDesign.HelperCode
{
    [System.Serializable]
    public class Settings : NotifyPropertyChanged
    {
        private string _lastUsedRcdPath = string.Empty;
        private string _lastUsedAdaptPath = string.Empty;

        private string _lastSeenPctgdpPath = string.Empty;
        private bool _shouldAutoUpdate = true;

        private guidancePath _lastGuidancePath = new guidancePath();


        private PrintVariables _printVariables = new PrintVariables();
        private bool _hasOptedIntoEarlyAccess;
        /// <summary>
        /// Telemetry starts enabled until a loaded or user-set value turns it off.
        /// </summary>
        private bool _isTelemetryEnabled = true;

        public bool IsTelemetryEnabled
        {
           get => _isTelemetryEnabled;
           // Also copies the value to the static Telemetry switch, so it takes effect at once,
           // including when the value is set during deserialization.
           set { setValue(ref _isTelemetryEnabled, value); Telemetry.IsEnabled = value; }
        }
        public string LastUsedRcdPath
        {
            get => _lastUsedRcdPath;
            set => setValue(ref _lastUsedRcdPath, value);
        }

        public string LastUsedAdaptPath
        {
            get => _lastUsedAdaptPath;
            set => setValue(ref _lastUsedAdaptPath, value);
        }
        public string LastSeenPctgdpPath
        {
            get => _lastSeenPctgdpPath;
            set => setValue(ref _lastSeenPctgdpPath, value);
        }

        public bool HasOptedIntoEarlyAccess
        {
            get => _hasOptedIntoEarlyAccess;
            set => setValue(ref _hasOptedIntoEarlyAccess, value);
        }

        public bool ShouldAutoUpdate
        {
            get => _shouldAutoUpdate;
            set => setValue(ref _shouldAutoUpdate, value);
        }

        public guidancePath LastGuidancePath
        {
            get => _lastGuidancePath;
            set => setValue(ref _lastGuidancePath, value);
        }

        public PrintVariables PrintVariables
        {
            // Never returns null: if null was assigned through the setter, a new instance is
            // created and stored on the next read.
            get => _printVariables ?? (_printVariables = new PrintVariables());
            set => setValue(ref _printVariables, value);
        }

        /// <summary>
        /// Returns null, not a default instance, when Settings.xml is missing.
        /// </summary>
        public static Settings Load()
        {
            var settingsPath = Path.Combine(GlobalProperties.Instance.GlobalSettingsPath,  "Settings.xml");
            if (File.Exists(settingsPath))
            {
                var xsSystemSettings = new XmlSerializer(typeof(Settings));
                if (File.Exists(settingsPath))
                {
                    using (var rdSettings = new StreamReader(settingsPath))
                    {
                        return xsSystemSettings.Deserialize(rdSettings) as Settings;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// StreamWriter creates the file or overwrites an existing one, so the whole settings file
        /// is replaced on each call.
        /// </summary>
        internal void Save()
        {
            var settingsPath = Path.Combine(GlobalProperties.Instance.GlobalSettingsPath, "Settings.xml");
            var xsSettings = new XmlSerializer(typeof(Settings));
            using (TextWriter writer = new StreamWriter(settingsPath))
            {
                xsSettings.Serialize(writer, this);
            }
        }
    }
}
