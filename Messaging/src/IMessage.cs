namespace Messaging
{
    using System;

    /// <summary>
    /// Read-only view of a notification handed to subscribers and the format delegate.
    /// </summary>
    public interface IMessage
    {
        DateTime Time { get; }

        MessageType Type { get; }

        MessageSubtype Subtype { get; }

        string MessageText { get; }

        Exception Exception { get; }

        object Data { get; }

        object Sender { get; }

        string FormattedMessage { get; }

        /// <summary>
        /// Built from the Notifier's current date and time formats, with a trailing space when
        /// either is set.
        /// </summary>
        string FormattedTime { get; }
    }

    // Allow for inclusion of system message subtypes so that messaging subscribers
    //  can subscribe based on system event type
    public enum MessageSubtype
    {
        /// <summary>
        /// None is used for every non-system message.
        /// </summary>
        None,
        DocumentStateChanged,
        ActionExecuted,
        ActionFailed,
        UndoExecuted,
        UndoFailed,
        RedoExecuted,
        RedoFailed,
        Updated,
        Contextuated,
        ObjectRenamed,
        ObjectPropertyChanged,
        LayerModified,
        LayerListChanged,
        DataChanged
    }

    public enum MessageType
    {
        None = 0,
        Debug = 1,
        /// <summary>
        /// Values are spaced to rank severity, Debug lowest and Error highest; System sits outside
        /// that ranking.
        /// </summary>
        System = 10,        // No specific order exists for a system message. 
        InfoDiagnostics = 15,
        Info = 20,
        Warning = 50,
        Error = 100
    }
}
