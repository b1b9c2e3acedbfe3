using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace CommonWindows.HelperCode;

/// <summary>
/// A pair of methods for launching on the WPF UI directly for any thread, or synchronously!
/// </summary>
public static class DispatcherHelper
{
    /// <summary>
    /// Allows you to run some UI code from some completely other thread. Waits without a timeout unless one is given.
    /// </summary>
    /// <param name="callback"></param>
    public static void RunOnUI(Action callback, DispatcherPriority priority = DispatcherPriority.Send, CancellationToken cancellationToken = default, TimeSpan? timeout = default)
    {
        // Without a WPF Application, this thread's dispatcher is used, which creates one if it
        // does not exist yet.
        if (Application.Current is null)
        {
            //This is apparently needed for certain tests to run properly!
            //But don't just call it everywhere because then it will be slow to run console apps.
            Dispatcher.CurrentDispatcher.Invoke(callback, priority, cancellationToken, timeout ?? TimeSpan.FromMilliseconds(Timeout.Infinite));
        }
        else
        {
            // Invoke blocks the caller until the callback finishes; called from a non-UI thread
            // while the UI thread waits on it, this deadlocks.
            Application.Current.Dispatcher.Invoke(callback, priority, cancellationToken, timeout ?? TimeSpan.FromMilliseconds(Timeout.Infinite));
        }
    }


    /// <summary>
    /// Runs an expression in the UI from whatever other thread. Waits without a timeout unless one is given.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="callback"></param>
    /// <returns></returns>
    public static T RunOnUI<T>(Func<T> callback, DispatcherPriority priority = DispatcherPriority.Normal, CancellationToken cancellationToken = default, TimeSpan? timeout = default)
    {
        if (Application.Current is null)
        {
            // Send is the default for the void overload, Normal for this one; the async overloads
            // are the other way round.
            return Dispatcher.CurrentDispatcher.Invoke(callback, priority, cancellationToken, timeout ?? TimeSpan.FromMilliseconds(Timeout.Infinite));
        }
        return Application.Current.Dispatcher.Invoke(callback, priority, cancellationToken, timeout ?? TimeSpan.FromMilliseconds(Timeout.Infinite));
    }


    /// <summary>
    /// Allows you to run some UI code from some completely other thread
    /// </summary>
    /// <param name="callback"></param>
    public static DispatcherOperation RunOnUIAsync(Action callback, DispatcherPriority priority = DispatcherPriority.Normal, CancellationToken cancellationToken = default)
    {
        if (Application.Current is null)
        {
           // Returns without waiting; exceptions from the callback surface through the operation.
           return Dispatcher.CurrentDispatcher.InvokeAsync(callback, priority, cancellationToken);
        }
        return Application.Current.Dispatcher.InvokeAsync(callback, priority, cancellationToken);
    }

    /// <summary>
    /// Runs an expression in the UI from whatever other thread
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="callback"></param>
    /// <returns></returns>
    public static DispatcherOperation RunOnUIAsync<T>(Func<T> callback, DispatcherPriority priority = DispatcherPriority.Send, CancellationToken cancellationToken = default)
    {
        if (Application.Current is null)
        {
            return Dispatcher.CurrentDispatcher.InvokeAsync(callback, priority, cancellationToken);
        }
        return Application.Current.Dispatcher.InvokeAsync(callback, priority, cancellationToken);
    }
}
