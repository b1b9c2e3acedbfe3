using System.Linq;
using System.Windows;

namespace CommonLib.HelperCode
{
    public static class ActiveWindow
    {
        /// <summary>
        /// The application's active window, else its main window; null without an application
        /// (or when called off its thread).
        /// </summary>
        public static Window Get
        {
            get
            {
                var application = Application.Current;
                if (application == null || !application.Dispatcher.CheckAccess())
                {
                    return null;
                }
                return application.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? application.MainWindow;
            }
        }
    }
}
