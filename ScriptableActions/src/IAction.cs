/*
 * Contract for a named action carrying script text, run with or without an IWorker, with logging
 * and notification flags and untyped target objects.
 */
using System.Xml.Serialization;

namespace ScriptableActions
{
    public interface IAction
    {
        bool Execute();
        bool Execute(IWorker worker);
        string Script { get; }
        string Name { get; }
        bool ScriptLogEnabled { get; }
        bool InfoNotificationEnabled { get; }
        object TargetCollection { get; }
        object TargetItem { get; }
    }
}
