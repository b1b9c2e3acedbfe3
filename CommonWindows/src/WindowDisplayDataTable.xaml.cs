/*
 * Shows a DataTable under a caption in a window. The constructor stores the table and caption in
 * dependency properties and makes the window its own DataContext, so the markup can bind to both.
 * When the window loads, every column present in the grid is sized to its header and made
 * read-only. OKCommand only closes the window and is always enabled.
 */
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace CommonWindows
{
	/// <summary>
	/// This just shows a data table in a window.
	/// </summary>
	public partial class WindowDisplayDataTable : Window
	{
		public WindowDisplayDataTable(string windowText, DataTable dataTable)
		{
			InitializeComponent();
			CurrentDataTable = dataTable;
			WindowText = windowText;
			DataContext = this;
			// Only the columns that exist when Loaded fires are adjusted. Columns added later keep
			// their own width and stay editable.
			Loaded += windowDisplayDataTable_Loaded;
		}

		private void windowDisplayDataTable_Loaded(object sender, RoutedEventArgs e)
		{
			foreach (DataGridColumn column in datagrid.Columns)
			{
				// SizeToHeader fits the width to the header alone, so longer cell values can be
				// clipped.
				column.Width = DataGridLength.SizeToHeader;
				column.IsReadOnly = true;
			}
		}

		#region ICommand Handlers
		static public RoutedUICommand OKCommand = new RoutedUICommand("OKCommand", "OKCommand", typeof(WindowDisplayDataTable));

		/// <summary>
		/// Handler for the ICommand OKCommand
		/// </summary>
		void okCommandHandler(object sender, ExecutedRoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Handler to check whether the ICommand OKCommand can be executed
		/// </summary>
		void okCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// Always true, so OK is never disabled.
			e.CanExecute = true;
		}
		#endregion

		#region Properties

		public string WindowText
		{
			get { return (string)GetValue(WindowTextProperty); }
			set { SetValue(WindowTextProperty, value); }
		}
		public static readonly DependencyProperty WindowTextProperty =
			DependencyProperty.Register("WindowText", typeof(string), typeof(WindowDisplayDataTable), new UIPropertyMetadata(string.Empty));

		public DataTable CurrentDataTable
		{
			get { return (DataTable)GetValue(CurrentDataTableProperty); }
			set { SetValue(CurrentDataTableProperty, value); }
		}
		public static readonly DependencyProperty CurrentDataTableProperty =
			DependencyProperty.Register("CurrentDataTable", typeof(DataTable), typeof(WindowDisplayDataTable), new UIPropertyMetadata(null));
		#endregion
	}
}
