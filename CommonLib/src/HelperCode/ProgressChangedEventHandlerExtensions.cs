/*
 * Raises a ProgressChangedEventHandler through a possibly null reference: each Report does nothing
 * when no handler is attached, and otherwise passes new ProgressChangedEventArgs built from
 * progress and userState, with a null sender in the first form.
 */
using System.ComponentModel;

namespace CommonLib.HelperCode
{
    public static class ProgressChangedEventHandlerExtensions
    {
        public static void Report(this ProgressChangedEventHandler progressChanged, int progress, object userState = null)
        {
            if (progressChanged != null)
            {
                progressChanged(null, new ProgressChangedEventArgs(progress, userState));
            }
        }

        public static void Report(this ProgressChangedEventHandler progressChanged, object sender, int progress, object userState)
        {
            if (progressChanged != null)
            {
                progressChanged(sender, new ProgressChangedEventArgs(progress, userState));
            }
        }
    }
}
