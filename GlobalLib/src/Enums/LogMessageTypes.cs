/*
 * Kinds of log message, with None as the default value.
 */
namespace GlobalLib.Enums;

public enum LogMessageTypes
{
    None,
    Action,
    Info,
    Error
}
