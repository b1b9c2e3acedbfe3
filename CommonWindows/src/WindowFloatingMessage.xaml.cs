/*
 * Shows a progress window holding a main message, a secondary message and an integer progress
 * value. All three are dependency properties, so callers can change them while the window is open.
 * DataContext is set only once the window has loaded, and then a layout pass is forced so the
 * bound values show at once.
 */
using System.Windows;

namespace CommonWindows
{
	/// <summary>
	/// This is a simple non-modal, unclosable window to provide user feedback for progress bar tasks.
	/// </summary>
	public partial class WindowFloatingMessage : Window
	{
		public WindowFloatingMessage(string message)
		{
			InitializeComponent();
			Message = message;
			Loaded += WindowFloatingMessage_Loaded;
		}

		private void WindowFloatingMessage_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			DataContext = this;
			UpdateLayout();
		}
		
		public static readonly DependencyProperty MessageProperty = DependencyProperty.Register("Message", typeof(string), typeof(WindowFloatingMessage), new UIPropertyMetadata(string.Empty));
		public string Message
		{
			get { return (string)GetValue(MessageProperty); }
			set { SetValue(MessageProperty, value); }
		}

		public static readonly DependencyProperty SecondaryMessageProperty =
			DependencyProperty.Register("SecondaryMessage", typeof(string), typeof(WindowFloatingMessage), new UIPropertyMetadata(string.Empty));
		public string SecondaryMessage
		{
			get { return (string)GetValue(SecondaryMessageProperty); }
			set { SetValue(SecondaryMessageProperty, value); }
		}

		/// <summary>
		/// Starts at 0. No range is enforced here.
		/// </summary>
		public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(int), typeof(WindowFloatingMessage), new UIPropertyMetadata(0));
		public int Progress
		{
			get { return (int)GetValue(ProgressProperty); }
			set { SetValue(ProgressProperty, value); }
		}
	}
}
