using CommonLib.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using Xceed.Wpf.Toolkit;
using System.Windows.Resources;
using System.Security;
using System.Windows.Threading;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Static wrapper around the Xceed message box that raises OnMessageBoxRequested, logs a
    /// telemetry trace, beeps and moves the call onto the application dispatcher thread when
    /// needed.
    /// </summary>
    public class MessageBoxHelper
    {
        // Need a reference the owner window's to better support full-screen Windows
        private static Window _ownerWindow => ActiveWindow.Get;

        /// <summary>
        /// The volatile part of (all/most) app telemetry is Unhandled Exceptions and 
        /// messageboxes. We would like to get a handle on one of the above, and 
        /// MessageBoxHelper is our best shot at the messageboxes...
        /// .. Trace
        /// .. also useful as an event for object testing...
        /// .. eg SkipDisplayTests
        /// </summary>
        public delegate void MessageBoxFired(string message, string title);
        /// <summary>
        /// Raised before any display and before the IsInTest check in ShowResult and the Show
        /// overloads, so subscribers still see every request when nothing is shown. The
        /// DeprecatedShow overloads never raise it.
        /// </summary>
        public static event MessageBoxFired OnMessageBoxRequested;

        /// <summary>
        /// This field controls whether we actually display a frame - this is useful for 
        /// a few reasons, but in particular, we use it to build screen snapshots of the 
        /// app at runtime. 
        /// 
        /// Defaulting to true was causing spontaneous, mysterious app crashes, when the 
        /// snapshotter isn't triggered - so we set it to default false here...
        /// </summary>
        public static bool IsInTest = false;

        public static double FontSize
        {
            get { return _fontSize; }
            set
            {
                // An unchanged value returns early, so the style is not rebuilt on every
                // assignment.
                if (value == _fontSize)
                {
                    return;
                }

                _fontSize = value;
                // Rebuilds the cached style so later boxes pick up the new size. Boxes already
                // open keep the old style.
                trySetDefaultStyle();
            }
        }

        private static System.Windows.Style _defaultStyle
        {
            get
            {
                // The style is built lazily on first read. If no base style resource is found, the
                // field stays null and every later read tries again.
                if (_defaultStyle_ == null)
                {
                    trySetDefaultStyle();
                }

                return _defaultStyle_;
            }

            set
            {
                _defaultStyle_ = value;
            }
        }

        private static void trySetDefaultStyle()
        {
            try
            {
                // With no Application, the null-conditional gives true and setStyle runs on the
                // calling thread. setStyle then also sees no Application and leaves the style
                // unset.
                if (System.Windows.Application.Current?.Dispatcher.CheckAccess() ?? true)
                {
                    setStyle();
                }
                else
                {
                    // The style is built on the dispatcher thread because the resource lookup and
                    // the new Style belong to the UI thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        setStyle();

                    }));
                }
            }
            catch (Exception ex)
            {
                // Just fail back to the default style (Possibly from the Toolkit, possibly the generic WPF style)
                _defaultStyle_ = null;
            }
        }

        /// <summary>
        /// MessageBox raises an exception when it can't get a reference to the
        /// OwnerWindow - so we really should ALWAYS expect to be passed one. 
        /// ...however...
        /// We have had QA say that they couldn't recreate these problems, and
        /// it looks like, had a message box been properly queued, then this 
        /// wouldn't have been an issue anyway...
        /// 
        /// .. and actually multiple messagebox threads can end up creating but 
        /// failing to process the message queues - which is actually the problem ...
        /// 
        /// .. so tested a static messagebox queue and centralized dispatcher handling
        /// 
        /// .. then didn't
        /// 
        /// .. then did again - in fact, Events.
        /// </summary>
        /// <param name="method"></param>
        /// <param name="OnMessageBoxComplete"></param>
        private static void show(Func<MessageBoxResult> method,
            Action<MessageBoxResult> OnMessageBoxComplete)
        {
            // In test mode nothing is shown and OnMessageBoxComplete is never called, so callers
            // that wait on the callback get no result.
            if (IsInTest)
            {
                return;
            }

            // Calls from another thread re-enter this method on the UI thread. Invoke blocks until
            // the box is closed, so the call stays synchronous for the caller.
            if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    show(method, OnMessageBoxComplete);
                }));

                return;
            }

            // Despite the "Async" label, the box is shown modally here and the result is passed to
            // the callback afterwards. This path does not beep, unlike the path without a
            // callback.
            if (OnMessageBoxComplete != null)
            {
                // Async show
                OnMessageBoxComplete(
                    method()
                    );
            }
            else
            {
                // Sync show
                method();
                // The beep comes after the modal box closes, not when it appears.
                beep();
            }
        }

        /// <summary>
        /// Shows a message box with the specified text and caption and some default 
        /// buttons, icons and result
        /// </summary>
        /// <param name="messageText">A string that specifies the text to 
        /// display.</param>
        /// <param name="caption">A string that specifies the title bar
        /// caption to display.</param>
        /// <param name="button">A MessageBoxButton value that specifies which
        /// button or buttons to display.</param>
        /// <param name="icon">A MessageBoxImage value that specifies the icon
        /// to display.</param>
        /// <param name="defaultResult">A MessageBoxResult value that specifies
        /// the default result of the message box.</param>
        /// <param name="messageBoxStyle">The message box style.</param>
        /// <returns>A MessageBoxResult value that specifies which message box
        /// button is clicked by the user.</returns>
        /// 
        public static MessageBoxResult ShowResult(string messageText,
                                        string caption,
                                        MessageBoxButton button = MessageBoxButton.OK,
                                        MessageBoxImage icon = MessageBoxImage.None,
                                        MessageBoxResult defaultResult = MessageBoxResult.None,
                                        Style messageBoxStyle = null)
        {
            // Listeners are told before the test check, so tests can observe a box that is never
            // shown.
            OnMessageBoxRequested?.Invoke(messageText, caption);

            // In test mode, or when no box is shown, the caller gets defaultResult back. With the
            // default arguments that is MessageBoxResult.None.
            MessageBoxResult choice = defaultResult;
            if (IsInTest == false)
            {
                if (!System.Windows.Application.Current.Dispatcher.CheckAccess())
                {
                    //needs a dispatcher invoke
                    System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
                    {
                        choice = Xceed.Wpf.Toolkit.MessageBox.Show(_ownerWindow, messageText, caption, button,
                                    icon, defaultResult, messageBoxStyle ?? _defaultStyle);
                    }));
                    // The beep runs on the calling thread after the invoked box has closed.
                    beep();
                }
                else
                {
                    choice = Xceed.Wpf.Toolkit.MessageBox.Show(_ownerWindow, messageText, caption, button,
                                   icon, defaultResult, messageBoxStyle ?? _defaultStyle);
                    beep();
                }
            }

            return choice;
        }

        /// <summary>
        /// More suitable for internally managed message boxes, since we want to wait on the user
        /// to acknowledge the box before moving forwards - trying to manage this asynchronously
        /// would require significant re-work in this app.
        /// </summary>
        /// <param name="messageText"></param>
        /// <param name="caption"></param>
        /// <param name="button"></param>
        /// <param name="icon"></param>
        /// <param name="messageBoxStyle"></param>
        /// <param name="OnMessageBoxComplete"></param>
        public static void Show(string messageText,
                         string caption,
                         MessageBoxButton button,
                         MessageBoxImage icon,
                         Style messageBoxStyle,
                         Action<MessageBoxResult> OnMessageBoxComplete = null)
        {
            // Every overload logs the text and caption to telemetry, so message text should not
            // hold anything that must stay out of telemetry.
            Telemetry.TrackTrace("MessageBox",
                                 Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information,
                                 new Dictionary<string, string>()
                                 {
                                     {"message", messageText},
                                     {"caption", caption},
                                     {"Type", button.ToString()}
                                 }
                                 );
            OnMessageBoxRequested?.Invoke(messageText, caption);

            // A null messageBoxStyle falls back to the shared default style, which itself may be
            // null.
            show(
                () => Xceed.Wpf.Toolkit.MessageBox.Show(_ownerWindow, messageText, caption, button, icon, messageBoxStyle ?? _defaultStyle),
                OnMessageBoxComplete
                );
        }

        /// <summary>
        /// Simple Show Variations & replacements
        /// Standard Extended Capture'd Exceptions methods will attempt to show a message box using fallbacks, if the 
        /// main box throws an exception, but won't do anything if the second (( - usually simple - )) method throws 
        /// and exception. Catching and namecalling until we can work out when Messageboxes might possible fail is 
        /// the most pragmatic approach here (send me any work cases for this that you find, if you insist)...
        /// . ShowWrapper()
        /// . Show() x4
        /// . MessageBox.Show()
        /// </summary>
        /// <param name="messageText"></param>

        public static void Show(string messageText, Action<MessageBoxResult> onMessageBoxComplete = null)
        {
            Telemetry.TrackTrace("MessageBox",
                     Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information,
                     new Dictionary<string, string>(){
                                 {"message", messageText} }
                     );
            // Listeners get a null title from this overload.
            OnMessageBoxRequested?.Invoke(messageText, null);

            show(
                () =>
                {
                    try
                    {
                        // If the styled Xceed box throws, the plain WPF MessageBox is tried next.
                        // An exception from that second box is not caught.
                        return Xceed.Wpf.Toolkit.MessageBox.Show(_ownerWindow, messageText, string.Empty, MessageBoxButton.OK,
                            MessageBoxImage.None, MessageBoxResult.OK, _defaultStyle);
                    }
                    catch
                    {
                        return System.Windows.MessageBox.Show(_ownerWindow, messageText);
                    }
                }, onMessageBoxComplete
                );
        }
        public static void Show(string messageText, string caption, Action<MessageBoxResult> OnMessageBoxComplete = null)
        {
            Telemetry.TrackTrace("MessageBox",
                     Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information,
                     new Dictionary<string, string>()
                     {
                                 {"message", messageText},
                                 {"caption", caption}
                     }
               );
            OnMessageBoxRequested?.Invoke(messageText, caption);

            // This overload passes no style, so the Xceed control uses whatever style it would
            // apply on its own, not _defaultStyle.
            show(() => Xceed.Wpf.Toolkit.MessageBox.Show(_ownerWindow, messageText, caption, MessageBoxButton.OK), OnMessageBoxComplete);
        }
        public static void Show(string messageText, string caption, MessageBoxButton button, 
                                Action<MessageBoxResult> OnMessageBoxComplete = null)
        {
            Telemetry.TrackTrace("MessageBox",
                                    Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information,
                                    new Dictionary<string, string>()
                                    {
                                     {"message", messageText},
                                     {"caption", caption},
                                     {"Type", button.ToString()}
                                    }
                                 );
            OnMessageBoxRequested?.Invoke(messageText, caption);

            show(() => Xceed.Wpf.Toolkit.MessageBox.Show(_ownerWindow, messageText, caption, button, MessageBoxImage.None, MessageBoxResult.OK, _defaultStyle), OnMessageBoxComplete);
        }

        /// <summary>
        /// Overload with Style parameter
        /// </summary>
        /// <param name="messageText"></param>
        /// <param name="caption"></param>
        /// <param name="button"></param>
        /// <param name="messageBoxStyle"></param>
        public static void Show(string messageText, string caption, MessageBoxButton button, 
                                Style messageBoxStyle, Action<MessageBoxResult> OnMessageBoxComplete = null)
        {
            Telemetry.TrackTrace("MessageBox",
                                     Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information,
                                     new Dictionary<string, string>()
                                     {
                                     {"message", messageText},
                                     {"caption", caption},
                                     {"Type", button.ToString()}
                                     }
                                 );
            OnMessageBoxRequested?.Invoke(messageText, caption);

            show(() => Xceed.Wpf.Toolkit.MessageBox.Show(_ownerWindow, messageText, caption, button, messageBoxStyle ?? _defaultStyle), OnMessageBoxComplete);
        }

        /// <summary>
        /// Overload with Icon and no Style
        /// </summary>
        /// <param name="messageText"></param>
        /// <param name="caption"></param>
        /// <param name="button"></param>
        /// <param name="icon"></param>
        public static void Show(string messageText, string caption, MessageBoxButton button, 
                                MessageBoxImage icon, Action<MessageBoxResult> OnMessageBoxComplete = null)
        {
            Telemetry.TrackTrace("MessageBox",
                     Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information,
                     new Dictionary<string, string>()
                          {
                                     {"message", messageText},
                                     {"caption", caption},
                                     {"Type", button.ToString()}
                          }
                 );

            OnMessageBoxRequested?.Invoke(messageText, caption);

            show(() => Xceed.Wpf.Toolkit.MessageBox.Show(_ownerWindow, messageText, caption, button, icon,
                    MessageBoxResult.None, _defaultStyle), OnMessageBoxComplete);
        }

        /// <summary>
        /// Similar to the above Show, this allows us to achieve the above fallback,
        /// and it makes upgrading Messageboxes in our app easier...
        /// </summary>
        /// <param name="messageText"></param>
        /// <returns></returns>
        public static MessageBoxResult DeprecatedShow(string messageText)
        {
            // DeprecatedShow neither checks IsInTest nor marshals to the UI thread, so it must be
            // called from the dispatcher thread and always shows a box.
            Telemetry.TrackTrace("MessageBox",
                                     Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information,
                                     new Dictionary<string, string>(){
                                     {"message", messageText}
                                     }
                                 );
            MessageBoxResult choice = Xceed.Wpf.Toolkit.MessageBox.Show(_ownerWindow, messageText, string.Empty, MessageBoxButton.OK,
                    MessageBoxImage.None, MessageBoxResult.OK, _defaultStyle);
            beep();
            return choice;
        }
        public static MessageBoxResult DeprecatedShow(string messageText, string caption, MessageBoxButton button)
        {
            Telemetry.TrackTrace("MessageBox",
                                     Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information,
                                     new Dictionary<string, string>()
                                     {
                                     {"message", messageText},
                                     {"caption", caption},
                                     {"Type", button.ToString()}
                                     }
                                 );
            MessageBoxResult choice;
            try
            {
                // If the owned box throws, the box is shown again without an owner window.
                choice = Xceed.Wpf.Toolkit.MessageBox.Show(_ownerWindow, messageText, caption, button,
                    MessageBoxImage.None, MessageBoxResult.OK, _defaultStyle);
            }
            catch
            {
                choice = Xceed.Wpf.Toolkit.MessageBox.Show(messageText, caption, button,
                  MessageBoxImage.None, MessageBoxResult.OK, _defaultStyle);
            }
            beep();
            return choice;
        }
        public static MessageBoxResult DeprecatedShow(string messageText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Telemetry.TrackTrace("MessageBox",
                     Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information,
                     new Dictionary<string, string>()
                          {
                                     {"message", messageText},
                                     {"caption", caption},
                                     {"Type", button.ToString()}
                          }
                 );
            MessageBoxResult choice = Xceed.Wpf.Toolkit.MessageBox.Show(_ownerWindow, messageText, caption, button, icon,
                MessageBoxResult.None, _defaultStyle);
            beep();
            return choice;
        }
        /// <summary>
        /// This is the nasty replacement of the old form of DeprecatedShow that's only used twice...
        /// Not really sure why we'd have each parameter set differently like this...
        /// </summary>
        /// <param name="messageText"></param>
        /// <param name="caption"></param>
        /// <param name="button"></param>
        /// <param name="icon"></param>
        /// <param name="defaultResult"></param>
        /// <returns></returns>
        public static MessageBoxResult DeprecatedShow(string messageText, string caption,
            MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            Telemetry.TrackTrace("MessageBox",
                     Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Information,
                     new Dictionary<string, string>()
                          {
                                     {"message", messageText},
                                     {"caption", caption},
                                     {"Type", button.ToString()}
                          }
                 );
            MessageBoxResult choice = Xceed.Wpf.Toolkit.MessageBox.Show(_ownerWindow, messageText, caption, button, icon,
                defaultResult, _defaultStyle);
            beep();
            return choice;
        }

		// For now, we want to make a beep whenever any message box is called up
		// This might change in time, but will do for now...
		private static void beep()
		{
			Sound.ButtonBeep();
		}

		/// <summary>
		/// Default font size, in device-independent units, used when the style is first built.
		/// </summary>
		private static double _fontSize = 18;
        static Style _defaultStyle_ = null;
        internal static void setStyle()
        {
            // The application's own MessageBox style, if any, becomes the BasedOn of the new
            // style. Without it the default style stays null and the toolkit's style applies.
            var baseStyle = System.Windows.Application.Current?.TryFindResource(typeof(Xceed.Wpf.Toolkit.MessageBox)) as System.Windows.Style;
            if (baseStyle != null)
            {
                _defaultStyle_ = new Style(typeof(Xceed.Wpf.Toolkit.MessageBox), baseStyle);
                // Limits the box height to 800 units so long messages do not run past the screen.
                _defaultStyle_.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.MaxHeightProperty, 800.0));
                _defaultStyle_.Setters.Add(new Setter(Xceed.Wpf.Toolkit.MessageBox.FontSizeProperty, FontSize));
            }
        }
    }

    /// <summary>
    /// Marks message box failures with this exception type, built on ExceptionTelemetryIgnored. It
    /// can also carry the title the box was shown with.
    /// </summary>
    public class MessageBoxException : ExceptionTelemetryIgnored
    {
        public string MessageboxTitle { get; set; }
        public MessageBoxException() : base() { }
        public MessageBoxException(string message) : base(message) { }
        public MessageBoxException(string message, Exception innerException) : base(message, innerException) { }
        public MessageBoxException(string message, string messageboxTitle, Exception innerException = null) : this(message, innerException) { MessageboxTitle = messageboxTitle; }
    }
}
