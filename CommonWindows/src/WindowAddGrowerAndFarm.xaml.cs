using CommonLib.HelperCode;
using System.Windows;
using System.Windows.Input;
using CommonLib;
using CommonLib.HelperCode.IO;

namespace CommonWindows
{
	/// <summary>
	/// This class is for adding a grower and farm in one step
	/// </summary>
	public partial class WindowAddGrowerAndFarm: Window
	{
		public WindowAddGrowerAndFarm()
		{
			InitializeComponent();
			Settings = GlobalProperties.Instance;
			// Starts as cancelled, so closing by the title bar or Cancel reports a cancel; only
			// the OK command clears it.
			IsCancelled = true;
			DataContext = this;
		}

		#region ICommand Handlers
		/// <summary>
		/// Bound in XAML to the OK button, whose enabled state follows okCommandCanExecute.
		/// </summary>
		static public RoutedUICommand OKCommand = new RoutedUICommand("OKCommand", "OKCommand", typeof(WindowAddGrowerAndFarm));

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Handler for the ICommand OKCommand
		/// </summary>
		void okCommandHandler(object sender, ExecutedRoutedEventArgs e)
		{
			IsCancelled = false;
			Close();
		}

		/// <summary>
		/// Handler to check whether the ICommand OKCommand can be executed
		/// </summary>
		void okCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Both names must be non-blank and valid file names, since they are checked with a
			// file-name helper; until then OK stays disabled.
			e.CanExecute = !string.IsNullOrWhiteSpace(Grower)
						   && !string.IsNullOrWhiteSpace(Farm)
						   && FileIoHelpers.StringIsValidFilename(Grower)
						   && FileIoHelpers.StringIsValidFilename(Farm);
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
		/// This only exists to get to the static settings variable
		/// </summary>
		public GlobalProperties Settings
		{
			get { return (GlobalProperties)GetValue(SettingsProperty); }
			set { SetValue(SettingsProperty, value); }
		}
		public static readonly DependencyProperty SettingsProperty =
	DependencyProperty.Register("Settings", typeof(GlobalProperties), typeof(WindowAddGrowerAndFarm), new UIPropertyMetadata(null));
		

		public string Grower
		{
			get { return (string)GetValue(GrowerProperty); }
			set { SetValue(GrowerProperty, value); }
		}
		public static readonly DependencyProperty GrowerProperty = DependencyProperty.Register("Grower", typeof(string), typeof(WindowAddGrowerAndFarm), new UIPropertyMetadata(""));

		public string Farm
		{
			get { return (string)GetValue(FarmProperty); }
			set { SetValue(FarmProperty, value); }
		}
		public static readonly DependencyProperty FarmProperty = DependencyProperty.Register("Farm", typeof(string), typeof(WindowAddGrowerAndFarm), new UIPropertyMetadata(""));
		#endregion
	}
}
