/*
 * Lets the user pick one column of a DataTable shown in a read-only grid, either by clicking its
 * header or any of its cells. The chosen column is kept in ColumnIndex and ColumnHeaderName, where
 * -1 means nothing is chosen. That value also gates the OK command. IsCancelled starts true and
 * only the OK handler clears it, so closing the window any other way reads as a cancel.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowSelectDataTableColumn.xaml
    /// </summary>
    public partial class WindowSelectDataTableColumn : Window
    {
        public static RoutedUICommand OKCommand = new RoutedUICommand("OKCommand", "OKCommand", typeof(WindowSelectDataTableColumn));

        public static readonly DependencyProperty WindowTextProperty = DependencyProperty.Register("WindowText", typeof(string), typeof(WindowSelectDataTableColumn), new UIPropertyMetadata("Click on a column to select it:"));
        public string WindowText
        {
            get { return (string)GetValue(WindowTextProperty); }
            set { SetValue(WindowTextProperty, value); }
        }

        /// <summary>
        /// -1 means no column is selected; okCommandCanExecute disables OK while this holds.
        /// </summary>
        public static readonly DependencyProperty ColumnIndexProperty = DependencyProperty.Register("ColumnIndex", typeof(int), typeof(WindowSelectDataTableColumn), new UIPropertyMetadata(-1));
        public int ColumnIndex
        {
            get { return (int)GetValue(ColumnIndexProperty); }
            set { SetValue(ColumnIndexProperty, value); }
        }

        public static readonly DependencyProperty ColumnHeaderNameProperty = DependencyProperty.Register("ColumnHeaderName", typeof(string), typeof(WindowSelectDataTableColumn), new UIPropertyMetadata(string.Empty));
        public string ColumnHeaderName
        {
            get { return (string)GetValue(ColumnHeaderNameProperty); }
            set { SetValue(ColumnHeaderNameProperty, value); }
        }

        public static readonly DependencyProperty CurrentDataTableProperty = DependencyProperty.Register("CurrentDataTable", typeof(DataTable), typeof(WindowSelectDataTableColumn), new UIPropertyMetadata(null));
        public DataTable CurrentDataTable
        {
            get { return (DataTable)GetValue(CurrentDataTableProperty); }
            set { SetValue(CurrentDataTableProperty, value); }
        }

        /// <summary>
        /// Set true in the constructor and cleared only by okCommandHandler.
        /// </summary>
        public bool IsCancelled { get; set; }

        /// <summary>
        /// suggestedColumnName must not be null, since its Length is read. An empty string or a
        /// name the table lacks leaves the selection at -1.
        /// </summary>
        public WindowSelectDataTableColumn(string windowText, DataTable dataTable, string suggestedColumnName = "")
        {
            InitializeComponent();
            IsCancelled = true;

            this.CurrentDataTable = dataTable;
            this.WindowText = windowText;

            if (suggestedColumnName.Length > 0 && CurrentDataTable.Columns.Contains(suggestedColumnName))
            {
                ColumnIndex = CurrentDataTable.Columns.IndexOf(suggestedColumnName);
                // Records the table's own column name, looked up by the index just found.
                ColumnHeaderName = CurrentDataTable.Columns[ColumnIndex].ColumnName;
            }

            this.DataContext = this;

            this.Loaded += windowSelectDataTableColumn_Loaded;
        }

        /// <summary>
        /// Runs once the window has loaded, so it changes whichever columns the grid holds at that
        /// moment: each is sized to its header and made read-only.
        /// </summary>
        private void windowSelectDataTableColumn_Loaded(object sender, RoutedEventArgs e)
        {
            foreach (DataGridColumn column in datagrid.Columns)
            {
                column.Width = DataGridLength.SizeToHeader;
                column.IsReadOnly = true;
            }
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Resets the selection as well, so a caller checking ColumnIndex alone still sees no
            // choice. IsCancelled stays true.
            ColumnIndex = -1;
            this.Close();
        }

        private void datagrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            //http://stackoverflow.com/questions/16474468/wpf-datagrid-click-on-header-or-cell-value
            DependencyObject parent = e.OriginalSource as DependencyObject;
            // The click may land on text or a border deep inside a cell or header, so the walk
            // goes up the visual tree until it reaches either one. Clicks outside both reach null
            // and are ignored.
            while (parent != null && !(parent is DataGridCell) && !(parent is DataGridColumnHeader))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            if (parent == null) return;

            if (parent is DataGridColumnHeader)
            {
                DataGridColumnHeader columnHeader = parent as DataGridColumnHeader;
                // A header with no content gives no name, so the click is ignored and any earlier
                // selection is kept.
                if (columnHeader.Content == null) return;
                ColumnIndex = columnHeader.DisplayIndex;
                ColumnHeaderName = columnHeader.Content.ToString();
            }

            if (parent is DataGridCell)
            {
                DataGridCell dataGridCell = parent as DataGridCell;
                // The column's display position is used as its index into
                // CurrentDataTable.Columns. For example, a click in the third column gives
                // ColumnIndex 2 and that table column's name.
                ColumnIndex = dataGridCell.Column.DisplayIndex;
                ColumnHeaderName = CurrentDataTable.Columns[ColumnIndex].ColumnName;
            }
        }

        private void okCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            IsCancelled = false;
            this.Close();
        }

        private void okCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Re-queried by the command system, which enables OK once a click or the suggested
            // column has set an index of 0 or more.
            e.CanExecute = ColumnIndex > -1;
        }
    }
}
