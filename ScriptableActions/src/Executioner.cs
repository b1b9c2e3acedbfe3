/*
 * Runs one action on a BackgroundWorker and carries the outcome back through this object. The
 * constructor wires the handlers and the work method, and Run starts the worker. The work method
 * may move onto a dispatcher's thread and takes the application state lock when LockState is set.
 * It stores this executioner as the worker result and any exception in Error. The action receives
 * this object as its IWorker for progress and cancellation.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows.Threading;

namespace ScriptableActions
{
    public class Executioner : IWorker, IExecutioner
    {
        private delegate void DoTheWorkDelegate(object sender, DoWorkEventArgs args);

        public Action Action { get; private set; }
        public BackgroundWorker BackgroundWorker { get; private set; }
        /// <summary>
        /// Whether the actions will be locked (with lock statement) and won't enable other non-locked commands from running (analysis commands running)
        /// </summary>
        public bool LockState { get; set; } = false;

        /// <summary>
        /// Optional dispatcher object to execute the Do() operations on.
        /// </summary>
        public Dispatcher UiDispatcher { get; set; }
        public RunWorkerCompletedEventHandler OnCompleted { get; private set; }

        public RunWorkerCompletedEventHandler OnCompletedForClient { get; set; }
        public ProgressChangedEventHandler OnProgressChange { get; private set; }

        public Exception Error { get; private set; }
        public bool Cancelled { get; private set; }
        public object Result { get; set; }

        public Executioner(Action action, RunWorkerCompletedEventHandler completedHandler, ProgressChangedEventHandler progressChangedHandler)
        {
            this.Action = action;

            BackgroundWorker = new BackgroundWorker()
            {
                WorkerSupportsCancellation = true,
                WorkerReportsProgress = true
            };

            OnCompleted = completedHandler;
            // The completion handler finds the action and its Error through args.Result, which
            // holds this executioner.
            BackgroundWorker.RunWorkerCompleted += completedHandler;

            OnProgressChange = progressChangedHandler;
            BackgroundWorker.ProgressChanged += progressChangedHandler;

            BackgroundWorker.DoWork += doTheWork;
        }

        private void doTheWork(object sender, DoWorkEventArgs args)
        {
            if (UiDispatcher != null && !UiDispatcher.CheckAccess())
            {
                //This is not UI thread, need to run it on UI thread
                DoTheWorkDelegate doWork = new DoTheWorkDelegate(doTheWork);
                // Dispatcher.Invoke is synchronous, so the worker thread waits while the same
                // method runs again on the dispatcher thread, where CheckAccess passes.
                UiDispatcher.Invoke(doWork, sender, args);
                return;
            }

            args.Result = this;
            try
            {
                if(LockState)
                {
                    lock (Messaging.Notifier.ApplicationStateLock)
                    {
                        this.Action.Execute(this);
                    }
                }
                else
                {
                    this.Action.Execute(this);
                }
            }
            catch (Exception ex)
            {
                CommonLib.Telemetry.TrackException(ex);
                // The exception is kept here rather than rethrown, so the worker's own completion
                // Error stays null.
                Error = ex;
            }
        }

        public void Run()
        {
            BackgroundWorker.RunWorkerAsync();
        }

        public bool CancellationPending
        {
            get
            {
                return BackgroundWorker.CancellationPending;
            }
        }

        public void ReportProgress(int percentageComplete, object userState = null)
        {
            BackgroundWorker.ReportProgress(percentageComplete, userState);
        }

        public void Cancel()
        {
            // The action stops only if it polls CancellationPending; this flag, not the worker's
            // event args, reports the cancellation.
            Cancelled = true;
            BackgroundWorker.CancelAsync();
        }
    } // class Executioner
}
