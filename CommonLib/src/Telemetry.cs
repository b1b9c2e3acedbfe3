/*
 * Static reporter for Application Insights. Every public Track, Info, Warn and Error call packs
 * its work into a lambda and hands it to send. send drops the call when reporting is disabled or
 * no key is set. Otherwise it runs the lambda on the client from getClient and swallows any
 * exception. getClient builds the TelemetryClient lazily under _sync and caches it in _client.
 * Setting InstrumentationKey or calling SetUserInfo clears that cache, so the next send rebuilds
 * the client with the current key and user properties. Caller property arrays are turned into
 * dictionaries by toDictionary.
 */
using CommonLib.HelperCode;
using CommonLib.Models;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace CommonLib
{
    /// <summary>
    /// Usage and error reporting, handed on to Application Insights. Nothing is sent while
    /// IsEnabled is false or while no InstrumentationKey has been set. Property lists are given as
    /// name, value, name, value...; an odd last name gets an empty value.
    /// </summary>
    public static class Telemetry
    {
        public const string AreaContour = "Contour";
        public const string ActionClipboard = "Clipboard";
        public const string ActionClose = "Close";
        public const string ActionPreview = "Preview";
        public const string ActionSave = "Save";
        public const string FeatureDesign = "Design";
        public const string FeatureStats = "Stats";
        public const string FeatureText = "Text";
        public const string FeatureWater = "Water";
        public const string PageStats = "Stats";
        public const string ParamUnits = "Units";

        /// <summary>
        /// Guards _customProperties, _client and key writes; getClient builds under the same lock,
        /// so a setter cannot clear or change state halfway through construction.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// Filled by SetUserInfo and copied into the client's GlobalProperties when the client is
        /// built, so these values go out with every item that client sends.
        /// </summary>
        private static readonly Dictionary<string, string> _customProperties = new Dictionary<string, string>();
        /// <summary>
        /// Null means the next send builds a fresh client from the current key and custom
        /// properties.
        /// </summary>
        private static TelemetryClient _client;
        private static string _instrumentationKey;

        /// <summary>
        /// When false every Track call returns without sending anything.
        /// </summary>
        public static bool IsEnabled { get; set; } = true;

        /// <summary>
        /// The Application Insights key; while it is empty nothing is sent.
        /// </summary>
        public static string InstrumentationKey
        {
            get => _instrumentationKey;
            set
            {
                lock (_sync)
                {
                    _instrumentationKey = value;
                    // Without clearing the cached client, it would keep sending under the previous
                    // key.
                    _client = null;
                }
            }
        }

        public static SolroraSoftwareNames ApplicationName { get; set; } = SolroraSoftwareNames.Other;

        /// <summary>
        /// GetEntryAssembly can return null (for example when called from unmanaged code), so the
        /// library's own assembly is used instead.
        /// </summary>
        public static string SoftwareVersion => (Assembly.GetEntryAssembly() ?? typeof(Telemetry).Assembly).GetName().Version.ToString();

        /// <summary>
        /// The time the program file was written, taken as its build time.
        /// </summary>
        public static DateTime BuildTime
        {
            get
            {
                var location = (Assembly.GetEntryAssembly() ?? typeof(Telemetry).Assembly).Location;
                // An assembly with no file location yields DateTime.MinValue instead of a file
                // time.
                return string.IsNullOrEmpty(location) ? DateTime.MinValue : File.GetLastWriteTime(location);
            }
        }

        public static string getCustomProperty(string key)
        {
            lock (_sync)
            {
                // A key that was never set returns an empty string, not null.
                return _customProperties.TryGetValue(key, out var value) ? value : string.Empty;
            }
        }

        public static void SetUserInfo(string machineId, string name, string email, bool isDealerDemo)
        {
            lock (_sync)
            {
                _customProperties["Machine Id"] = machineId ?? string.Empty;
                _customProperties["User's Name"] = name ?? string.Empty;
                _customProperties["User's Email"] = email ?? string.Empty;
                _customProperties["Dealer Demo"] = isDealerDemo.ToString();
                // The cached client holds the old values in its GlobalProperties, so it is dropped
                // and rebuilt on the next send.
                _client = null;
            }
        }

        /// <summary>
        /// Exceptions built on ExceptionTelemetryIgnored are not reported.
        /// </summary>
        public static void TrackException(Exception e, bool outermost = true, params string[] props)
        {
            // The type test also matches subclasses, so every exception derived from
            // ExceptionTelemetryIgnored is skipped as well.
            if (e == null || e is ExceptionTelemetryIgnored)
            {
                return;
            }
            send(client =>
            {
                var properties = toDictionary(props);
                // Added after the caller's pairs, so it overwrites a caller property named
                // "Outermost".
                properties["Outermost"] = outermost.ToString();
                client.TrackException(e, properties);
            });
        }

        public static void TrackTrace(string message, SeverityLevel level = SeverityLevel.Information, params string[] props)
        {
            send(client => client.TrackTrace(message, level, toDictionary(props)));
        }

        public static void TrackTrace<TProperties>(string message, SeverityLevel level, TProperties properties)
            where TProperties : IDictionary<string, string>
        {
            // A null dictionary is passed on as null; otherwise a copy of the caller's entries is
            // sent.
            send(client => client.TrackTrace(message, level, properties == null ? null : new Dictionary<string, string>(properties)));
        }

        public static void Info(string message, params string[] props)
        {
            TrackTrace(message, SeverityLevel.Information, props);
        }

        public static void Warn(string message, params string[] props)
        {
            TrackTrace(message, SeverityLevel.Warning, props);
        }

        public static void Error(string message, params string[] props)
        {
            TrackTrace(message, SeverityLevel.Error, props);
        }

        public static void TrackEvent(string name, params string[] props)
        {
            send(client => client.TrackEvent(name, toDictionary(props)));
        }

        public static void TrackFunctionUsage(string category, string name, params string[] props)
        {
            send(client =>
            {
                var properties = toDictionary(props);
                // Category and Function are set after the caller's pairs and replace any pairs
                // with the same names.
                properties["Category"] = category;
                properties["Function"] = name;
                client.TrackEvent("FunctionUsage", properties);
            });
        }

        public static void TrackFeature(params string[] props)
        {
            send(client => client.TrackEvent("Feature", toDictionary(props)));
        }

        /// <summary>
        /// timeIn, when given, is sent as the metric "TimeIn" in seconds.
        /// </summary>
        public static void TrackFeature(string area, string action, string feature, string page, TimeSpan? timeIn, params string[] props)
        {
            send(client =>
            {
                var properties = toDictionary(props);
                properties["Area"] = area;
                properties["Action"] = action;
                properties["Feature"] = feature;
                properties["Page"] = page;
                // timeIn of 1.5 minutes sends TimeIn = 90; with no timeIn the event carries no
                // metrics.
                var metrics = timeIn.HasValue ? new Dictionary<string, double> { { "TimeIn", timeIn.Value.TotalSeconds } } : null;
                client.TrackEvent("Feature", properties, metrics);
            });
        }

        public static void TrackRequest(string name, Stopwatch timer, bool success)
        {
            // A null timer gives a zero-length request.
            var duration = timer?.Elapsed ?? TimeSpan.Zero;
            // The start time is backdated by the duration: 2 s elapsed gives start = now − 2 s.
            // The response code is "200" on success and "500" otherwise.
            send(client => client.TrackRequest(name, DateTimeOffset.Now - duration, duration, success ? "200" : "500", success));
        }

        private static void send(Action<TelemetryClient> action)
        {
            // These checks run before getClient, so while reporting is off no client is ever
            // built.
            if (!IsEnabled || string.IsNullOrEmpty(_instrumentationKey))
            {
                return;
            }
            try
            {
                // getClient runs inside the try, so a failure while building the client is
                // swallowed too.
                action(getClient());
            }
            catch (Exception)
            {
                // Reporting must never break the caller.
            }
        }

        private static TelemetryClient getClient()
        {
            lock (_sync)
            {
                if (_client == null)
                {
                    // The connection string is built from whatever key is current at build time.
                    var configuration = new TelemetryConfiguration { ConnectionString = "InstrumentationKey=" + _instrumentationKey };
                    var client = new TelemetryClient(configuration);
                    client.Context.Component.Version = SoftwareVersion;
                    client.Context.GlobalProperties["Application"] = ApplicationName.ToString();
                    if (_customProperties.TryGetValue("Machine Id", out var machineId))
                    {
                        // Using the machine id as the user id groups all items from one machine.
                        client.Context.User.Id = machineId;
                    }
                    foreach (var kvp in _customProperties)
                    {
                        client.Context.GlobalProperties[kvp.Key] = kvp.Value;
                    }
                    _client = client;
                }
                return _client;
            }
        }

        private static Dictionary<string, string> toDictionary(string[] props)
        {
            var result = new Dictionary<string, string>();
            if (props == null)
            {
                return result;
            }
            for (int i = 0; i < props.Length; i += 2)
            {
                var key = props[i] ?? string.Empty;
                // Example: {"A","1","B"} gives A="1" and B="". Null keys become "", and a repeated
                // key keeps its last value.
                result[key] = i + 1 < props.Length ? props[i + 1] ?? string.Empty : string.Empty;
            }
            return result;
        }
    }
}
