/*
 * Holds one notification: its time, severity, subtype, text and optional exception, plus a sender,
 * data and a preformatted string that Notifier.Notify fills through the internal setters after
 * construction. FormattedTime builds a timestamp prefix from Notifier's current date and time
 * formats. ToString joins that prefix, the text and the exception message into the default line
 * that Notifier stores when no external formatter is set.
 */
namespace Messaging
{
    using System;
    using System.Text;

    public class Message : IMessage
    {
        // ------------------------------------------------------------------------
        public Message(DateTime time, MessageType type, string message)
            : this(time, type, MessageSubtype.None, message, null)
        { }

        // ------------------------------------------------------------------------
        public Message(DateTime time, MessageType type, MessageSubtype subtype, string message, Exception exception)
        {
            // Data, Sender and FormattedMessage stay null here until a caller with internal access
            // sets them.
            this.Time = time;
            this.Type = type;
            this.Subtype = subtype;
            this.MessageText = message;
            this.Exception = exception;
        }

        // ------------------------------------------------------------------------
        // Implement IMessage

        // ------------------------------------------------------------------------
        public DateTime Time { get; internal set; }

        public MessageType Type { get; internal set; }

        public MessageSubtype Subtype { get; internal set; }

        public string MessageText { get; internal set; }

        public Exception Exception { get; internal set; }

        public object Data { get; internal set; }

        public object Sender { get; internal set; }

        public string FormattedMessage { get; internal set; }

        public string FormattedTime
        {
            get
            {
                // Return formatted time date/time for use in message which can use an
                // explicit format
                StringBuilder sb = new StringBuilder();
                // The formats are read on every call, so changing Notifier.DateFormat or
                // TimeFormat also changes the output of existing messages. Each non-empty part is
                // followed by a space, which gives "<date> <time> " with the defaults.
                string format = Notifier.DateFormat;
                if (!string.IsNullOrEmpty(format))
                {
                    // An invalid format string makes DateTime.ToString throw FormatException, and
                    // the catch then drops only that part.
                    try
                    {
                        sb.Append(this.Time.ToString(format));
                        sb.Append(' ');
                    }
                    catch
                    { }                   
                }

                format = Notifier.TimeFormat;
                if (!string.IsNullOrEmpty(format))
                {
                    try
                    {
                        sb.Append(this.Time.ToString(format));
                        sb.Append(' ');
                    }
                    catch
                    { }
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// ToString override providing formatted output with message time and 
        /// corresponding text.
        /// </summary>
        /// <returns>Formatted message string.</returns>
        public override string ToString()
        {
            // A message with no text, such as a System notification created with null text,
            // formats to an empty string even when an exception is attached.
            if (string.IsNullOrEmpty(this.MessageText))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();

            string time = FormattedTime;
            if(!string.IsNullOrEmpty(time))
            {
                sb.Append(time);
                sb.Append(": ");
            }

            sb.Append(this.MessageText);

            // Only the exception's Message is appended, so text "Save failed" gives "<date> <time>
            // : Save failed (<exception message>)".
            if (this.Exception != null)
            {
                sb.Append(" (");
                sb.Append(this.Exception.Message);
                sb.Append(")");
            }

            return sb.ToString();
        }
    }
}
