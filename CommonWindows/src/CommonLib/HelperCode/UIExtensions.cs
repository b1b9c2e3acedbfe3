/*
 * Adds TouchHold, which waits on a DispatcherTimer: the returned task becomes true if the element
 * sees no PreviewMouseUp within duration, and false if released first.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace CommonLib.HelperCode;

public static class UiExtensions
{
    public static Task<bool> TouchHold(this FrameworkElement element, TimeSpan duration)
    {
        DispatcherTimer timer = new DispatcherTimer();
        TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();

        timer.Interval = duration;
        MouseButtonEventHandler touchUpHandler = null;
        touchUpHandler = (b, c) =>
        {
            element.PreviewMouseUp -= touchUpHandler;
            timer.Stop();
            // The up handler is detached on the first release; the result must still be set only once.
            if (!task.Task.IsCompleted)
            {
                task.SetResult(false);
            }
        };

        element.PreviewMouseUp += touchUpHandler;
        // Either handler detaches the mouse-up handler and stops the timer, so only one of them
        // completes the task.
        timer.Tick += (b, c) =>
        {
            element.PreviewMouseUp -= touchUpHandler;
            timer.Stop();
            task.SetResult(true);
        };
        timer.Start();

        return task.Task;
    }
}
