/*
 * Extends IAction with a bool-returning Undo and a settable UndoEnabled flag.
 */
namespace ScriptableActions
{
    public interface IUndoableAction : IAction
    {
        bool Undo();
        bool UndoEnabled { get; set; }
    }
}
