namespace Messaging
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using log4net;
    using log4net.Appender;
    using log4net.Config;
    using log4net.Repository.Hierarchy;

    /// <summary>
    /// Central hub: builds each message, raises events to subscribers, then writes it to log4net.
    /// </summary>
    public static class Notifier
    {
        private static FormatMessageDelegate _funcFormatMessage;
        private static string _dateFormat;
        private static string _timeFormat;
        private static bool? _isDebugEnabled;
        private static bool? _isInfoEnabled;
        private static bool? _isWarningEnabled;
        private static bool? _isErrorEnabled;

        /// <summary>
        /// Loggin for this class
        /// </summary>
        private readonly static ILog LOG4NET = LogManager.GetLogger(typeof(Notifier));

        /// <summary>
        /// Lock object used to preserve access across threads.
        /// </summary>
        private readonly static object NOTIFIERSTATELOCK = new object();

        /// <summary>
        /// Dictionary indicated whether notifications are enabled by SubType
        /// </summary>
        private readonly static Dictionary<MessageSubtype, bool> SYSTEMNOTIFICATIONSENABLEDSTATES = new Dictionary<MessageSubtype, bool>();

        /// <summary>
        /// Read without the state lock; set it before messages are sent from several threads.
        /// </summary>
        public static bool UseUTC { get; set; } = false;

        [SuppressMessage("Microsoft.Naming", "CA1402:AvoidOverloadsInStaticTypes", MessageId = "Messaging.Notifier.System(Messaging.MessageSubtype)", Justification = "Designed for use")]
        static Notifier()
        {
            Notifier.ApplicationStateLock = new object();

            _funcFormatMessage = null;
            _dateFormat = "yyyy/MM/dd";
            // "tt" with a 24-hour "HH" shows an AM/PM marker beside a 24-hour value.
            _timeFormat = "HH:mm:ss tt";
            _isDebugEnabled = null;
            _isInfoEnabled = null;
            _isWarningEnabled = null;
            _isErrorEnabled = null;

            // Every subtype starts enabled, so IsSystemEnabled never misses a key for a defined
            // subtype.
            foreach (MessageSubtype subtype in Enum.GetValues(typeof(MessageSubtype)))
            {
                Notifier.SYSTEMNOTIFICATIONSENABLEDSTATES.Add(subtype, true);
            }
        }

        /// <summary>
        /// Thread-safe object that can be locked in order to ensure consistency of
        /// multiple pieces of work being done that require access to Notifications.
        /// </summary>
        public static object ApplicationStateLock { get; }

        /// <summary>
        /// Configures an external function which can be used to format the log entries written
        /// by the Notifier using properties from that log entry if it's needed.
        /// </summary>
        /// <remarks>
        /// It is assumed that this value will be a static function provided by and within the 
        /// application making use of the Notifier because by being static, the referenced function
        /// will persist as long as the Notifier lives.
        /// </remarks>
        public static FormatMessageDelegate FormatMessage
        {
            get 
            {
                FormatMessageDelegate func;

                lock (NOTIFIERSTATELOCK)
                {
                    func = _funcFormatMessage;
                }

                return func;
            }

            set
            {
                lock (NOTIFIERSTATELOCK)
                {
                    _funcFormatMessage = value;
                }
            }
        }

        /// <summary>
        /// Date format used when Notifier logs an error
        /// </summary>
        public static string DateFormat
        {
            get 
            {
                string format;

                lock (NOTIFIERSTATELOCK)
                {
                    format = _dateFormat;
                }

                return format;
            }

            set 
            {
                lock (NOTIFIERSTATELOCK)
                {
                    _dateFormat = value;
                }
            }
        }

        /// <summary>
        /// Time formate used when Notifier logs an error
        /// </summary>
        public static string TimeFormat
        {
            get 
            {
                string format;

                lock (NOTIFIERSTATELOCK)
                {
                    format = _timeFormat;
                }

                return format;
            }

            set 
            {
                lock (NOTIFIERSTATELOCK)
                {
                    _timeFormat = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets flag indicating whether or not debug notifications are enabled.
        /// </summary>
        public static bool IsDebugEnabled
        {
            get
            {
                if (_isDebugEnabled.HasValue)
                {
                    return _isDebugEnabled.Value;
                }

                // While no override is set, the flag follows the log4net level, so reconfiguring
                // log4net changes it.
                return LOG4NET.IsDebugEnabled;
            }

            // Once set, the override stays; it is written without the state lock.
            set { _isDebugEnabled = value; }
        }

        /// <summary>
        /// Gets or sets flag indicating whether or not info notifications are enabled.
        /// </summary>
        public static bool IsInfoEnabled
        {
            get
            {
                if (_isInfoEnabled.HasValue)
                {
                    return _isInfoEnabled.Value;
                }

                return LOG4NET.IsInfoEnabled;
            }

            set { _isInfoEnabled = value; }
        }

        /// <summary>
        /// Gets or sets flag indicating whether or not warning notifications are enabled.
        /// </summary>
        public static bool IsWarningEnabled
        {
            get
            {
                if (_isWarningEnabled.HasValue)
                {
                    return _isWarningEnabled.Value;
                }

                return LOG4NET.IsWarnEnabled;
            }

            set { _isWarningEnabled = value; }
        }

        /// <summary>
        /// Gets or sets flag indicating whether or not error notifications are enabled.
        /// </summary>
        public static bool IsErrorEnabled
        {
            get
            {
                if (_isErrorEnabled.HasValue)
                {
                    return _isErrorEnabled.Value;
                }

                return LOG4NET.IsErrorEnabled;
            }

            set { _isErrorEnabled = value; }
        }

        /// <summary>
        /// Handler called every time a new log entry is added.
        /// </summary>
        public static event LogEntryAddedHandler Notification;

        /// <summary>
        /// Handler called every time a new debug entry is added.
        /// </summary>
        public static event LogEntryAddedHandler DebugNotification;

        /// <summary>
        /// Handler called every time a new system entry is added.
        /// </summary>
        public static event LogEntryAddedHandler SystemNotification;

        /// <summary>
        /// Handler called every time a new info entry is added.
        /// </summary>
        public static event LogEntryAddedHandler InfoNotification;

        /// <summary>
        /// Handler called every time a new warning entry is added.
        /// </summary>
        public static event LogEntryAddedHandler WarningNotification;

        /// <summary>
        /// Handler called every time a new error entry is added.
        /// </summary>
        public static event LogEntryAddedHandler ErrorNotification;

        /// <summary>
        /// Only Debug and System are filtered here; Info, Warning and Error are raised even when
        /// their Is...Enabled flags are false.
        /// </summary>
        public static void OnNotificationAdded(IMessage message)
        {
            // Exit Early if we're not monitoring these types of notifications
            if (message.Type == MessageType.Debug && !IsDebugEnabled)
            {
                return;
            }

            if (message.Type == MessageType.System && !IsSystemEnabled(message.Subtype))
            {
                return;
            }

            // The general event fires before the type-specific one; a handler that throws stops
            // later handlers and the log4net write in Notify.
            if (Notification != null)
            {
                Notification(message);
            }

            switch(message.Type)
            {
                case MessageType.Debug:
                    {
                        if (DebugNotification != null)
                        {
                            DebugNotification(message);
                        }
                    }
                    break;

                case MessageType.System:
                    {
                        if (SystemNotification != null)
                        {
                            SystemNotification(message);
                        }
                    }
                    break;

                case MessageType.Info:
                    {
                        if (InfoNotification != null)
                        {
                            InfoNotification(message);
                        }
                    }
                    break;

                case MessageType.Warning:
                    {
                        if (WarningNotification != null)
                        {
                            WarningNotification(message);
                        }
                    }
                    break;

                case MessageType.Error:
                    {
                        if (ErrorNotification != null)
                        {
                            ErrorNotification(message);
                        }
                    }
                    break;

                default:
                    break;
            }            
        }

        public static void ConfigureLog4net(string xmlFile)
        {
            ConfigureLog4net(xmlFile, null);
        }

        /// <summary>
        /// Configure Log 4 net
        /// </summary>
        /// <param name="xmlFile"></param>
        public static void ConfigureLog4net(string xmlFile, string outputFolder)
        {
            // Configure log4net from the given configuration file. When an output folder is given,
            // the first file appender is redirected into that folder.
            XmlConfigurator.Configure(new FileInfo(xmlFile));

            // Exit if folder isn't specified
            if (string.IsNullOrEmpty(outputFolder))
            {
                return;
            }

            // Make sure output folder ends in slash
            if (!outputFolder.EndsWith(@"\"))
            {
                outputFolder += @"\";
            }

            // Ensure that given folder exists and can be written into.
            try
            {
                if (!Directory.Exists(outputFolder))
                {
                    Directory.CreateDirectory(outputFolder);
                }
            }
            catch
            {
                return;
            }

            // Locate appender and if it's a file appender change the file being
            // written to by placing it in the requested location instead of it's original location
            // which was in the default location
            Hierarchy hiearchy = (Hierarchy)LogManager.GetRepository();

            // Only root appenders are searched, and only the first FileAppender is moved; others
            // keep their configured paths.
            foreach (log4net.Appender.IAppender appender in hiearchy.Root.Appenders)
            {
                FileAppender fileAppender = appender as FileAppender;
                if (fileAppender != null)
                {
                    FileInfo fileInfo = new FileInfo(fileAppender.File);
                    string newLogFileLocation = outputFolder + fileInfo.Name;

                    fileAppender.File = newLogFileLocation;
                    // Required so the appender closes the old file and opens the new path.
                    fileAppender.ActivateOptions();
                    break;
                }
            }
        }        

        /// <summary>
        /// Notify of a debug message
        /// </summary>
        /// <param name="text">notification message</param>
        public static void Debug(string text)
        {
            Notifier.Notify(text, MessageType.Debug);
        }

        /// <summary>
        /// Notify of a system message with supplied type
        /// </summary>
        public static void System(MessageSubtype subtype)
        {
            Notifier.Notify(null, MessageType.System, subtype, null, null, null);
        }

        /// <summary>
        /// Notify of a system message with supplied type and sender
        /// </summary>
        public static void System(MessageSubtype subtype, object sender)
        {
            Notifier.Notify(null, MessageType.System, subtype, sender, null, null);
        }

        /// <summary>
        /// Notify of an info type message
        /// </summary>
        /// <param name="text"></param>
        public static void Info(string text)
        {
            Notifier.Notify(text, MessageType.Info);
        }

        /// <summary>
        /// Notify of a warning type message
        /// </summary>
        /// <param name="text"></param>
        public static void Warn(string text)
        {
            // Telemetry is sent before local notification, so it is recorded even if a subscriber
            // throws.
            CommonLib.Telemetry.Warn(text, null);
            Notifier.Notify(text, MessageType.Warning);
        }

        /// <summary>
        /// Notify of an error
        /// </summary>
        /// <param name="text"></param>
        public static void Error(string text)
        {
            CommonLib.Telemetry.Error(text, null);
            Notifier.Notify(text, MessageType.Error);
        }

        /// <summary>
        /// Notify of an error along with a .NET exception
        /// </summary>
        /// <param name="text"></param>
        /// <param name="ex"></param>
        public static void Error(string text, Exception ex, object sender = null)
        {
            // The text is not sent to telemetry here, only the exception.
            CommonLib.Telemetry.TrackException(ex, false);

            Notifier.Notify(text, MessageType.Error, MessageSubtype.None, sender, null, ex);
        }

        /// <summary>
        /// Notify message of given type
        /// </summary>
        /// <param name="text"></param>
        /// <param name="type"></param>
        public static void Notify(string text, MessageType type)
        {
            Notify(text, type, MessageSubtype.None, null, null, null);
        }

        /// <summary>
        /// Notify message of given type and and additional parameters
        /// </summary>
        /// <param name="text"></param>
        /// <param name="type"></param>
        /// <param name="subtype"></param>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        public static void Notify(string text, MessageType type, MessageSubtype subtype, object sender, object data, Exception ex)
        {
            // Create Message - formatting hasn't been applied yet to this message.
            Message message = new Message(UseUTC ? DateTime.UtcNow : DateTime.Now, type, text)
            {
                Subtype = subtype,
                Sender = sender,
                Data = data,
                Exception = ex,
            };

            // Copied once under the lock so a concurrent change cannot swap the formatter
            // mid-message.
            FormatMessageDelegate func = FormatMessage;

            if (func != null)
            {
                // Format message using external function if available
                message.FormattedMessage = func(message);
            }
            else
            {
                // Provide basic toString version when no external format function has been provided.
                message.FormattedMessage = message.ToString();
            }

            // Subscribers run before log4net writes, so disabled debug and system messages are
            // still written to the log.
            OnNotificationAdded(message);            

            switch(type)
            {
                case MessageType.Debug:
                    {
                        Notifier.LOG4NET.Debug(text);
                    }
                    break;

                case MessageType.System:
                    {
                        // System messages carry no text, so the log line records the subtype
                        // instead.
                        Notifier.LOG4NET.Debug(string.Format("System message ({0})", message.Subtype.ToString()));
                    }
                    break;

                // None and any unknown type are logged at Info level.
                case MessageType.Info:
                default:
                    {
                        Notifier.LOG4NET.Info(text);
                    }
                    break;

                case MessageType.Warning:
                    {
                        Notifier.LOG4NET.Warn(text);
                    }
                    break;

                case MessageType.Error:
                    {
                        Notifier.LOG4NET.Error(text, ex);
                    }
                    break;
            }
        }

        /// <summary>
        /// Enable all system notifications because they're enabled/disabled on a fine grain level
        /// </summary>
        public static void EnableSystemNotifications()
        {
            EnableSystemNotifications(true);
        }

        /// <summary>
        /// Enable all system notifications because they're enabled/disabled on a fine grain level
        /// </summary>
        public static void EnableSystemNotifications(bool enable)
        {
            foreach (MessageSubtype subtype in Enum.GetValues(typeof(MessageSubtype)))
            {
                EnableSystemNotifications(subtype, enable);
            }
        }

        /// <summary>
        /// Enable subtype specific notification
        /// </summary>
        public static void EnableSystemNotifications(MessageSubtype subtype, bool enable)
        {
            // Locks the dictionary itself rather than the state lock, so subtype flags and format
            // settings are guarded independently.
            lock (Notifier.SYSTEMNOTIFICATIONSENABLEDSTATES)
            {
                Notifier.SYSTEMNOTIFICATIONSENABLEDSTATES[subtype] = enable;
            }
        }

        /// <summary>
        /// Returns true if subtype specific notification is enabled
        /// </summary>
        public static bool IsSystemEnabled(MessageSubtype subtype)
        {
            bool result;
            lock (Notifier.SYSTEMNOTIFICATIONSENABLEDSTATES)
            {
                // An undefined subtype value cast to the enum throws KeyNotFoundException.
                result = Notifier.SYSTEMNOTIFICATIONSENABLEDSTATES[subtype];
            }

            return result;
        }

        /// <summary>
        /// Returns the default folder where application logs reside.
        /// </summary>
        public static string DefaultLogFolder
        {
            get
            {
                string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Trailing separator lets the result be passed straight to ConfigureLog4net.
                return Path.Combine(commonAppData, @"SOLRORA Design\Logs\");
            }
        }

        /// <summary>
        /// Signature of function provided to allow for the formatting of a log entry after an entry has been created.
        /// </summary>
        /// <param name="logEntry">Log Entry that has an entry formatted for it based on it's properties.</param>
        /// <returns>Formatted Entry</returns>
        public delegate string FormatMessageDelegate(IMessage logEntry);

        /// <summary>
        /// Signature of delegate for handling events when new notifications are added
        /// </summary>
        /// <param name="logEntry">Notification that was added</param>
        public delegate void LogEntryAddedHandler(IMessage logEntry);
    }
}
