using System.Windows;
using CommonLib.HelperCode;
using System.Collections.ObjectModel;

namespace CommonWindows
{
	/// <summary>
	/// Window for editing the key/value pairs of a dictionary.
	/// </summary>
	public partial class DictionaryKvpEditor : Window
	{
		public DictionaryKvpEditor()
		{
			InitializeComponent();
			// Starts as cancelled; only the OK button clears it.
			IsCancelled = true;
			DataContext = this;
		}

		#region Event Handlers
		private void buttonCancel_Click( object sender, RoutedEventArgs e )
		{
			Close();
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			IsCancelled = false;
			Close();
		}
		#endregion

		#region Properties
		/// <summary>
		/// Provides a simple way to have this window return the result of the dialog
		/// </summary>
		public bool IsCancelled
		{
			get; set;
		}

		/// <summary>
		/// The grid edits this collection directly, so IsCancelled only tells the caller which
		/// button closed the window.
		/// </summary>
		public ObservableCollection<ObservableKeyValuePair<string, string>> CurrentDictionary
		{
			get { return (ObservableCollection<ObservableKeyValuePair<string, string>>)GetValue(CurrentDictionaryProperty); }
			set { SetValue(CurrentDictionaryProperty, value); }
		}
		public static readonly DependencyProperty CurrentDictionaryProperty =
			DependencyProperty.Register("CurrentDictionary", typeof(ObservableCollection<ObservableKeyValuePair<string, string>>), typeof(DictionaryKvpEditor), new UIPropertyMetadata(null));
		#endregion
	}
}
