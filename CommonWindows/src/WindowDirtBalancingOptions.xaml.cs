using System.Windows;

namespace CommonWindows
{
	/// <summary>
	/// Interaction logic for WindowDirtBalancingOptions.xaml
	/// </summary>
	public partial class WindowDirtBalancingOptions : Window
	{
		public WindowDirtBalancingOptions()
		{
			InitializeComponent();
		}

		//this is the result of the window
		public bool? DialogResult
		{
			get; set;
		}

		private void buttonApply_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void buttonCancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}
	}
}
