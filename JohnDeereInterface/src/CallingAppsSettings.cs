using System.Collections.Generic;
using System.Configuration;

namespace JohnDeereInterface
{
    /// <summary>
    /// Per-app platform credentials. Nothing is held in the source: every value comes from the
    /// appSettings of the program's configuration file under "JdApp.{app}.{index}" (for example
    /// "JdApp.ADAPT.Key"); a value that is not configured is simply absent.
    /// </summary>
    public static class CallingAppsSettings
    {
        public enum OurAppIds
        {
            ADAPT
        }

        public enum JDCredentialsIndex
        {
            Product,
            Endpoint,
            Key,
            Secret
        }

        public class CallingApp
        {
            public Dictionary<JDCredentialsIndex, object> JdKeys { get; } = new Dictionary<JDCredentialsIndex, object>();
        }

        public static Dictionary<OurAppIds, CallingApp> Apps { get; } = LoadApps();

        /// <summary>
        /// A configured appSettings value, or defaultValue when the key is not set.
        /// </summary>
        public static string Setting(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        private static Dictionary<OurAppIds, CallingApp> LoadApps()
        {
            var apps = new Dictionary<OurAppIds, CallingApp>();
            foreach (OurAppIds app in System.Enum.GetValues(typeof(OurAppIds)))
            {
                var callingApp = new CallingApp();
                foreach (JDCredentialsIndex index in System.Enum.GetValues(typeof(JDCredentialsIndex)))
                {
                    var value = Setting($"JdApp.{app}.{index}", null);
                    if (value != null)
                        callingApp.JdKeys[index] = value;
                }
                apps[app] = callingApp;
            }
            return apps;
        }
    }
}
