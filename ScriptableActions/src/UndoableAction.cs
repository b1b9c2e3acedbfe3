using System;
using System.Xml.Serialization;

namespace ScriptableActions
{
    /// <summary>
    /// Abstract class for actions that have an Undo block.
    /// The undo() method undoes what the execute() method did.
    /// </summary>
    public abstract class UndoableAction : Action, IUndoableAction
    {
        /// <summary>
        /// Derived actions use this flag to record whether undo data has been captured.
        /// </summary>
        protected bool _undoDataSet = false;

        protected UndoableAction()
            : base() { }

        public bool UndoEnabled { get; set; } = true;

        protected bool UndoDataSet
        {
            get { return _undoDataSet; }

            set { _undoDataSet = value; }
        }

        /// <summary>
        /// Must reverse Execute. A false return is logged as a skipped undo, and the action is not
        /// pushed onto the redo stack.
        /// </summary>
        public abstract bool Undo();

        public virtual void SetUndoData(object data) { }

    } // class UndoableAction
}
