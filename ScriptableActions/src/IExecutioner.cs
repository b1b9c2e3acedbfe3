/*
 * Exposes an action, an untyped result and a Cancel call.
 */
using System;

namespace ScriptableActions
{
    public interface IExecutioner
    {
        Action Action { get; }
        object Result { get; }
        void Cancel();
    }
}
