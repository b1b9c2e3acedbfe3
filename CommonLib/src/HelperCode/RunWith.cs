using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace CommonLib.HelperCode
{
    public partial class RunWith
    {
        /// <summary>
        /// Used to execute a long running task while allowing it to be stopped.
        /// </summary>
        /// <typeparam name="T">The use of "T" is simply a c# type (ie: string, int, IEnumerable)</typeparam>
        /// <param name="action">The action being tried</param>
        /// <returns>The result as type "T" from the try action.</returns>
        public static T CancellationToken<T>(Func<T> action, CancellationToken cancellationToken)
        {
            if (action == null) throw new ArgumentNullException("action");
            try
            {
                // Passing the token to Task.Run means a token already cancelled before the task
                // starts skips the action entirely.
                Task<T> task = Task.Run<T>(() =>
                {
                    // Cancellation aborts the pool thread running the action. Disposing the
                    // registration once the action returns stops a later cancel from aborting that
                    // thread while it runs other work. Thread.Abort works on .NET Framework only.
                    using (cancellationToken.Register(Thread.CurrentThread.Abort))
                    {
                        return action();
                    }
                }, cancellationToken);

                // Wait wraps failures in AggregateException, so the filter below also checks
                // InnerException. Other failures escape as AggregateException.
                task.Wait();
                return task.Result;
            }
            catch (Exception e) when (e is OperationCanceledException || e is ThreadAbortException || e.InnerException is OperationCanceledException || e.InnerException is ThreadAbortException)
            {
                // we don't care about these ones
            }
            // Reached only after a cancellation or abort was caught, so every such case surfaces
            // as OperationCanceledException.
            throw new OperationCanceledException(cancellationToken);
        }

        /// <summary>
        /// Used to execute a task, allowing it to be cancelled by a CancellationToken by forcibly aborting the running thread. Use only when you're not ok to let this hang about in memory while it forks and completes.
        /// </summary>
        public static void ThreadAbortingCancellation(Action action, CancellationToken cancellationToken)
        {
            ExceptionHelper.ThrowIfArgNull(action, nameof(action));

            try
            {
                Task.Run(() =>
                {
                    using (cancellationToken.Register(Thread.CurrentThread.Abort))
                    {
                        action();
                    }
                }, cancellationToken).Wait();
            }
            catch (Exception e) when (e is OperationCanceledException || e is ThreadAbortException || e.InnerException is OperationCanceledException || e.InnerException is ThreadAbortException)
            {
                throw new OperationCanceledException(cancellationToken);
            }
        }

        /// <summary>
        /// Used to try a memory (OutOfMemoryException \ InsufficientMemory COMException) heavy process again after running Garbage Collection to free up memory from the first try-catch
        /// </summary>
        /// <param name="action">The action being tried</param>
        public static void RetryIfRunsOutOfMemory(Action action)
        {
            if (action == null) throw new ArgumentNullException("action");
            try
            {
                action();
            }
            catch (Exception e) when (e is OutOfMemoryException || e is System.Runtime.InteropServices.COMException || e.Message == "Insufficient memory to continue the execution of the program.")
            {
                Telemetry.Info("RetryIfRunsOutOfMemory: Running Garbage collection as we ran out of memory");
                // Collect, wait for finalizers, then collect again, so objects released by
                // finalizers are also reclaimed before the retry.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                action();
            }
        }

        /// <summary>
        /// Used to retry a memory (OutOfMemoryException \ InsufficientMemory COMException) heavy process again after running Garbage Collection to free up memory from the first try-catch
        /// </summary>
        /// <typeparam name="T">The use of "T" is simply a c# type (ie: string, int, IEnumerable)</typeparam>
        /// <param name="action">The action being tried</param>
        /// <returns>The result as type "T" from the try action.</returns>
        public static T RetryIfRunsOutOfMemory<T>(Func<T> action)
        {
            if (action == null) throw new ArgumentNullException("action");
            try
            {
                return action();
            }
            catch (Exception e) when (e is OutOfMemoryException || e is System.Runtime.InteropServices.COMException || e.Message == "Insufficient memory to continue the execution of the program.")
            {
                // This is the same single retry after a full collection as the void overload.
                Telemetry.Info("RetryIfRunsOutOfMemory: Running Garbage collection as we ran out of memory");
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                return action();
            }
        }

        /// <summary>
        /// Can be used to retry a failed task that returns some type of result, waiting a cool down between attempts.
        /// </summary>
        public async static Task<TResult> RetryOnAsync<TResult, TException>(Func<Task<TResult>> lambda, int coolDownMillis, uint maxAttempts = 0x3)
            where TException : Exception
        {
            // attempt starts at 0 and retries while attempt < maxAttempts, so the lambda runs up
            // to maxAttempts + 1 times: 4 with the default 3, and once with 0. The last failure
            // and any other exception type propagate.
            for (uint attempt = 0x0; ; attempt++)
            {
                try
                {
                    return await lambda();
                }
                catch (TException) when (attempt < maxAttempts)
                {
                    // A cool-down of zero or less retries immediately.
                    if (coolDownMillis > 0)
                    {
                        await Task.Delay(coolDownMillis);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the action, running it again after a cool down when it throws TException, in the
        /// same way as RetryOnAsync: up to maxAttempts + 1 runs, the last failure propagates.
        /// </summary>
        public static void RetryOn<TException>(Action lambda, int coolDownMillis = 0, uint maxAttempts = 0x3)
            where TException : Exception
        {
            RetryOn<bool, TException>(() =>
            {
                lambda();
                return true;
            }, coolDownMillis, maxAttempts);
        }

        /// <summary>
        /// Can be used to retry a failed task that returns some type of result, waiting a cool down between attempts.
        /// </summary>
        public static TResult RetryOn<TResult, TException>(Func<TResult> lambda, int coolDownMillis = 0, uint maxAttempts = 0x3)
            where TException : Exception
        {
            for (uint attempt = 0x0; ; attempt++)
            {
                try
                {
                    return lambda();
                }
                catch (TException) when (attempt < maxAttempts)
                {
                    if (coolDownMillis > 0)
                    {
                        Thread.Sleep(coolDownMillis);
                    }
                }
            }
        }
    }
}
