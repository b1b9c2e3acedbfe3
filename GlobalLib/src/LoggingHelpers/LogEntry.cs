/*
 * Pairs a message text with its LogMessageTypes kind; both stay settable after construction.
 */
using GlobalLib.Enums;

namespace GlobalLib.LoggingHelpers;

public class LogEntry
{
    public LogEntry(LogMessageTypes messageType, string message)
    {
        MessageType = messageType;
        Message = message;
    }

    public string Message { get; set; }
    public LogMessageTypes MessageType { get; set; }
}
