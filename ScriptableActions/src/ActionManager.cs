using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Windows;

namespace ScriptableActions
{
    /// <summary>
    /// Manages all the actions executed by user.
    /// Handles Undo/Redo.
    /// </summary>
    public class ActionManager
    {
        /// <summary>
        /// The undo stack holds only IUndoableAction instances even though it is typed as IAction.
        /// Undo depends on this cast succeeding.
        /// </summary>
        private readonly Stack<IAction> _undoStack = new Stack<IAction>();
        private readonly Stack<IAction> _redoStack = new Stack<IAction>();
        private readonly List<string> _actionsLog = new List<string>();
        /// <summary>
        /// Guards the two stacks and the log, which the UI thread and the model thread both change.
        /// </summary>
        private readonly object _historyLock = new object();
        /// <summary>
        /// When false, nothing is written to the actions log, but notifications and events are
        /// still raised.
        /// </summary>
        private readonly bool _log = true;

        public const Messaging.MessageType ACTION_EXECUTED_LOG_ENTRY_TYPE = Messaging.MessageType.InfoDiagnostics;

        public delegate void ActionExecutedHandler(object sender, string actionScript);
        public delegate void ActionFailedHandler(object sender, string actionScript, System.Exception ex);

        public ActionManager(bool log)
        {
            _log = log;
        }

        public ActionManager() : this(true) { }

        /// <summary>
        /// Clears Undo/Redo steams.
        /// </summary>
        public void Reset()
        {
            lock (_historyLock)
            {
                _undoStack.Clear();
                _redoStack.Clear();
                _actionsLog.Clear();
            }
        }

        /// <summary>
        /// Executes an action. Excutes the action's Do block and
        /// keeps it in the undo stack.
        /// </summary>
        /// <param name="action">Action object.</param>
        /// <returns></returns>
        public bool Execute(Action action)
        {
            return Execute(action, true);
        }

        /// <summary>
        /// Executes an action. Excutes the action's Do block and
        /// keeps it in the undo stack.
        /// </summary>
        /// <param name="action">Action object.</param>
        /// <param name="lockState">Whether the execution should be exclusive of others (in lock statement)</param>
        /// <returns></returns>
        public bool Execute(Action action, bool lockState)
        {
            //the action objects are now executed oftten from other threads than UI thread 
            //(it depends on the caller - for command script it is the main thread, but for calling commands from ML model it is the model thread)

            bool result = false;
            // The exception is held until the stacks, log and events have been updated, then
            // rethrown, so failure bookkeeping always runs.
            Exception exception1 = null;
            try
            {
                if (lockState)
                {
                    // The same lock guards Undo, Redo and background execution, so any state
                    // change holding it excludes the others.
                    lock (Messaging.Notifier.ApplicationStateLock)       //Note:  Analysis.CmdExec() also locks this..
                    {
                        result = action.Execute();
                    }
                }
                else
                {
                    result = action.Execute();
                }
            }
            catch(Exception e)
            {
                CommonLib.Telemetry.Error($"Got an exception when trying to execute an action", null);
                CommonLib.Telemetry.TrackException(e);
                exception1 = e;
            }

            // Only a true result records the action. An action returning false without throwing is
            // logged as SKIPPED and reported as failed.
            if (result)
            {
                IUndoableAction undoableAction = action as IUndoableAction;
                // With UndoEnabled false, the action still runs and is logged but can never be
                // undone.
                if (undoableAction != null && undoableAction.UndoEnabled)
                {
                    lock (_historyLock) _undoStack.Push(undoableAction);
                }

                if (_log && action.ScriptLogEnabled)
                {
                    lock (_historyLock) _actionsLog.Add(action.Script);
                }

                OnActionExecuted(action);
            }
            else
            {
                if (_log)
                {
                    if (exception1 != null)
                      lock (_historyLock) _actionsLog.Add(string.Format("FAILED {0} [{1}]", action.Script, exception1.Message));
                    else
                      lock (_historyLock) _actionsLog.Add(string.Format("SKIPPED {0}", action.Script));
              }

                OnActionFailed(action, exception1);
            }

            // Any execute attempt, including a failed or skipped one, clears redo history, because
            // redoing over changed state is not valid.
            lock (_historyLock) _redoStack.Clear();
            // "throw exception1" resets the original stack trace. Telemetry has already captured
            // the exception above.
            if(exception1 != null) throw exception1;
            return result;
        }

        /// <summary>
        /// Executes the undo action. It takes the first action from the
        /// undo stack (if any) and calls its undo() method. Then it puts
        /// the action in the redo stack.
        /// </summary>
        /// <returns></returns>
        public bool Undo()
        {
            return Undo(true);
        }

        /// <summary>
        /// Executes the undo action. It takes the first action from the
        /// undo stack (if any) and calls its undo() method. Then it puts
        /// the action in the redo stack.
        /// </summary>
        /// <param name="lockState">Whether the execution should be exclusive of others (in lock statement)</param>
        /// <returns></returns>
        public bool Undo(bool lockState)
        {
            IAction action;
            lock (_historyLock)
            {
                if (_undoStack.Count == 0)
                {
                    return false;
                }

                // The action is popped before Undo runs, so a failed or throwing undo drops it from
                // both stacks and it cannot be retried.
                action = _undoStack.Pop();
            }

            Action<Exception> notifyUndoFailed = delegate (Exception exception)
            {
                string failedMessage; 
                if (exception != null)
                    failedMessage = string.Format("UNDO FAILED {0} [{1}]", action.Script, exception.Message);
                else
                    failedMessage = string.Format("UNDO skipped {0}", action.Script);

                if (_log)
                {
                    lock (_historyLock) _actionsLog.Add(failedMessage);
                }

                if (exception != null)               
                   Messaging.Notifier.Error(failedMessage, exception, action); 
                else
                    Messaging.Notifier.Warn(failedMessage);

                Messaging.Notifier.System(Messaging.MessageSubtype.UndoFailed, action);
            };


            IUndoableAction undoableAction = action as IUndoableAction;
            // A non-undoable entry is discarded and false is returned with no notification.
            if (undoableAction == null)
            {
                return false;
            }

            bool result = false;
            try
            {
                if (lockState)
                {
                    lock (Messaging.Notifier.ApplicationStateLock)       //Note:  Analysis.CmdExec() also locks this..
                    {
                        result = undoableAction.Undo();
                    }
                }
                else
                {
                    result = undoableAction.Undo();
                }
            }
            catch(Exception e)
            {
                CommonLib.Telemetry.TrackException(e, false, "Script", undoableAction.Script);
                notifyUndoFailed(e);
                // The undo failure is logged and notified before the original exception propagates
                // to the caller.
                throw;
            }

            if (result)
            {
                string message = "UNDO " + action.Script;

                if (_log)
                {
                    lock (_historyLock) _actionsLog.Add(message);
                }
                Messaging.Notifier.System(Messaging.MessageSubtype.UndoExecuted, action);

                lock (_historyLock) _redoStack.Push(action);
            }
            else
            {
                notifyUndoFailed(null);
            }
            // Returns true whenever an undo was attempted, even if Undo returned false. False
            // means only that nothing could be attempted.
            return true;
        }

        /// <summary>
        /// Executes the redo action. It takes the first action from the
        /// redo stack (if any) and calls its execute() method. Then it puts
        /// the action in the undo stack.
        /// </summary>
        /// <returns></returns>
        public bool Redo()
        {
            return Redo(true);
        }

        /// <summary>
        /// Executes the redo action. It takes the first action from the
        /// redo stack (if any) and calls its execute() method. Then it puts
        /// the action in the undo stack.
        /// </summary>
        /// <param name="lockState">Whether the execution should be exclusive of others (in lock statement)</param>
        /// <returns></returns>
        public bool Redo(bool lockState)
        {
            IAction action;
            lock (_historyLock)
            {
                if (_redoStack.Count == 0)
                {
                    return false;
                }

                // As with Undo, a failed redo leaves the action on neither stack.
                action = _redoStack.Pop();
            }
            bool result = false;
                
            System.Exception ex = null;

            try
            {
                if (lockState)
                {
                    lock (Messaging.Notifier.ApplicationStateLock)       //Note:  Analysis.CmdExec() also locks this..
                    {
                        result = action.Execute();
                    }
                }
                else
                {
                    result = action.Execute();
                }
            }
            catch (System.Exception e)
            {
                ex = e;
            }

            if (result)
            {
                string message = "REDO " + action.Script;

                if (_log)
                {
                    lock (_historyLock) _actionsLog.Add(message);
                }
                Messaging.Notifier.System(Messaging.MessageSubtype.RedoExecuted, action);
                lock (_historyLock) _undoStack.Push(action);

            }
            else
            {
                string message;
                if (ex != null)
                {
                    message = string.Format("REDO FAILED {0} [{1}]", action.Script, ex.Message);
                }
                else
                {
                    message = string.Format("REDO skipped {0}", action.Script);
                }

                if (_log)
                {
                    lock (_historyLock) _actionsLog.Add(message);
                }

                if (ex != null)
                    Messaging.Notifier.Error(message, ex, action);
                else
                    Messaging.Notifier.Warn(message);

                Messaging.Notifier.System(Messaging.MessageSubtype.RedoFailed, action);
            }

            if (ex != null)
            {
                // The exception is rethrown only after logging and notification have happened.
                throw ex;
            }

            // Returns true for any attempted redo, including a skipped or failed one that did not
            // throw.
            return true;
        }

        /// <summary>
        /// Gets whether there is the action possible.
        /// </summary>
        public bool CanUndo
        {
            get { return _undoStack.Count > 0; }
        }

        /// <summary>
        /// Gets whether there is the redo action possible.
        /// </summary>
        public bool CanRedo
        {
            get { return _redoStack.Count > 0; }
        }

        public ReadOnlyCollection<string> ActionsLog
        {
            get { return _actionsLog.AsReadOnly(); }
        }

        public event ActionExecutedHandler ActionExecuted;
        protected void OnActionExecuted(Action action)
        {
            Messaging.Notifier.System(Messaging.MessageSubtype.ActionExecuted, action);

            // The Executed system notification is sent before subscribers are called.
            if(ActionExecuted != null)
                ActionExecuted(this, action.Script);
        }

        public event ActionFailedHandler ActionFailed;
        protected void OnActionFailed(Action action, System.Exception ex)
        {
            if (ex != null)
            {
                Messaging.Notifier.Error("EXCEPTION in " + action.Script, ex, action);
            }

            if (ActionFailed != null)
                ActionFailed(this, action.Script, ex);

            // The ExecuteFailed system notification comes last, after the error notification and
            // subscriber callbacks.
            Messaging.Notifier.System(Messaging.MessageSubtype.ActionFailed, action);
        }

        /// <summary>
        /// Runs the action asynchronously in the background.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="completedHandler"></param>
        /// <param name="progressChangedHandler"></param>
        /// <returns></returns>
        public IExecutioner ExecuteAsync(Action action, RunWorkerCompletedEventHandler completedHandler, ProgressChangedEventHandler progressChangedHandler)
        {
            return ExecuteAsync(action, completedHandler, progressChangedHandler, null, true);
        }

        /// <summary>
        /// Runs the action asynchronously in the background.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="completedHandler"></param>
        /// <param name="progressChangedHandler"></param>
        /// <param name="lockState">Whether the execution should be exclusive of others (in lock statement)</param>
        /// <returns></returns>
        public IExecutioner ExecuteAsync(Action action, RunWorkerCompletedEventHandler completedHandler, ProgressChangedEventHandler progressChangedHandler, bool lockState)
        {
            return ExecuteAsync(action, completedHandler, progressChangedHandler, null, lockState);
        }

        /// <summary>
        /// Runs the action asynchronously in the background. The uiDispatcher can contain the dispatcher object
        /// on which the Do() operation will be run. When null, the background thread will be used.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="completedHandler"></param>
        /// <param name="progressChangedHandler"></param>
        /// <param name="uiDispatcher">The dispatcher object which will run the Do() operation. Could be null.</param>
        /// <returns></returns>
        public IExecutioner ExecuteAsync(Action action, RunWorkerCompletedEventHandler completedHandler, ProgressChangedEventHandler progressChangedHandler, Dispatcher uiDispatcher)
        {
            return ExecuteAsync(action, completedHandler, progressChangedHandler, uiDispatcher, true);
        }

        /// <summary>
        /// Runs the action asynchronously in the background. The uiDispatcher can contain the dispatcher object
        /// on which the Do() operation will be run. When null, the background thread will be used.
        /// </summary>
        /// <param name="action"></param>
        /// <param name="completedHandler"></param>
        /// <param name="progressChangedHandler"></param>
        /// <param name="uiDispatcher">The dispatcher object which will run the Do() operation. Could be null.</param>
        /// <param name="lockState">Whether the execution should be exclusive of others (in lock statement)</param>
        /// <returns></returns>
        public IExecutioner ExecuteAsync(Action action, RunWorkerCompletedEventHandler completedHandler, ProgressChangedEventHandler progressChangedHandler, Dispatcher uiDispatcher, bool lockState)
        {
            // Internal completion handling runs first, then forwards to the client handler, so the
            // stacks and log are updated before the client sees the result.
            var executioner = new Executioner(action, executeAsyncCompleted, progressChangedHandler)
            {
                OnCompletedForClient = completedHandler,
                UiDispatcher = uiDispatcher,
                LockState = lockState
            };

            executioner.Run();
            return executioner;
        }

        /// <summary>
        /// Runs on the BackgroundWorker completion context, normally the thread that called
        /// ExecuteAsync if it had a synchronization context.
        /// </summary>
        private void executeAsyncCompleted(object sender, RunWorkerCompletedEventArgs args)
        {
            // The worker sets args.Result to the Executioner itself. Errors are caught inside the
            // work, so args.Error is not consulted here.
            var executioner = args.Result as Executioner;
            var action = executioner.Action;
            Exception ex = executioner.Error;
            bool cancelled = executioner.Cancelled;

            // Success ignores the Boolean returned by Execute(worker). Any run that neither threw
            // nor was cancelled is treated as succeeded.
            bool result = true;
            if (ex != null || cancelled)
            {
                result = false;
            }

            if (result)
            {
                IUndoableAction undoableAction = action as IUndoableAction;
                if (undoableAction != null && undoableAction.UndoEnabled)
                {
                    // Unlike the synchronous path, ScriptLogEnabled is not checked here.
                    lock (_historyLock) _undoStack.Push(undoableAction);
                }

                if (_log)
                {
                     lock (_historyLock) _actionsLog.Add(action.Script);
                }

                OnActionExecuted(action);
            }
            else
            {
                if (_log)
                {
                    if (ex != null)
                    {
                        string msg = string.Format("FAILED {0} [{1}]", action.Script, ex.Message);
                        lock (_historyLock) _actionsLog.Add(msg);
                        CommonLib.Telemetry.Error(msg);
                    }
                    else
                    {
                        string msg = string.Format("CANCELED (or skipped) {0}", action.Script);
                        lock (_historyLock) _actionsLog.Add(msg);
                        CommonLib.Telemetry.Error(msg);
                    }
                }

                OnActionFailed(action, ex);
            }

            lock (_historyLock) _redoStack.Clear();

            if (executioner.OnCompletedForClient != null)
            {
                // The client gets fresh event args carrying the captured error and cancel flag,
                // since the worker's own args never contain the exception.
                var args2 = new RunWorkerCompletedEventArgs(executioner.Result, ex, cancelled);
                executioner.OnCompletedForClient(executioner, args2);
            }
        }
    } // class ActionManager
}
