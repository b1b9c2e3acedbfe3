/*
 * Shows a list of strings in a modal dialog and returns the user's choice as strings. The
 * constructor stores the items, treats the dialog as cancelled until OK is pressed, and binds the
 * window to itself so markup can reach the dependency properties. The Select All and Select None
 * buttons route through the public SelectAll and SelectNone methods. The caller reads
 * ListSelections, or ListSelection, together with IsCancelled once ShowDialog returns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowSelectSingleItemFromList.xaml
    /// </summary>
    public partial class WindowSelectSingleItemFromList : Window
    {
        public static readonly DependencyProperty ListBoxSelectionModeProperty =
            DependencyProperty.Register("ListBoxSelectionMode", typeof(SelectionMode), typeof(WindowSelectSingleItemFromList),
            new UIPropertyMetadata(SelectionMode.Single));
        public static readonly DependencyProperty SelectionWindowTitleProperty =
            DependencyProperty.Register("SelectionWindowTitle", typeof(string), typeof(WindowSelectSingleItemFromList),
            new UIPropertyMetadata("Select an item from the list"));
        public static readonly DependencyProperty PromptTextProperty =
            DependencyProperty.Register("PromptText", typeof(string), typeof(WindowSelectSingleItemFromList),
            new UIPropertyMetadata(string.Empty));
        public static readonly DependencyProperty CancelButtonTextProperty =
            DependencyProperty.Register("CancelButtonText", typeof(string), typeof(WindowSelectSingleItemFromList),
            new UIPropertyMetadata("Cancel"));
        public static readonly DependencyProperty MustSelectAtLeastOneProperty =
            DependencyProperty.Register("MustSelectAtLeastOne", typeof(bool), typeof(WindowSelectSingleItemFromList),
            new UIPropertyMetadata(true));
        /// <summary>
        /// This default empty list is a single object shared by all instances; the constructor
        /// always overwrites it with the caller's items.
        /// </summary>
        public static readonly DependencyProperty ListOfItemsProperty =
            DependencyProperty.Register("ListOfItems", typeof(IEnumerable<string>), typeof(WindowSelectSingleItemFromList),
            new UIPropertyMetadata(new List<string>()));
        public static readonly DependencyProperty ListSelectionProperty =
            DependencyProperty.Register("ListSelection", typeof(string), typeof(WindowSelectSingleItemFromList),
            new UIPropertyMetadata(null));
        /// <summary>
        /// A null list throws in Count(); the sequence may be enumerated more than once, so passing
        /// a materialised collection avoids repeating any work behind it.
        /// </summary>
        public WindowSelectSingleItemFromList(IEnumerable<string> list)
        {
            InitializeComponent();

            // Remains true unless OK is pressed, so Cancel and the close box both count as
            // cancelling.
            IsCancelled = true;

            ListOfItems = list;

            // Preselects the sole item; for example, a list of just one name makes that name
            // ListSelection before the dialog is shown.
            if (list.Count() == 1)
            {
                //if there is only one item then select it by default
                ListSelection = ListOfItems.First();
            }

            Loaded += windowSelectSingleItemFromList_Loaded;

            DataContext = this;

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        private void windowSelectSingleItemFromList_Loaded(object sender, RoutedEventArgs e)
        {
            // SelectAllOnLoad must be set before the window is shown, because it is only checked
            // once the window has loaded.
            if (SelectAllOnLoad)
            {
                SelectAll();
            }

            Keyboard.Focus(listBoxListOfItems);
        }

        public SelectionMode ListBoxSelectionMode
        {
            get { return (SelectionMode)GetValue(ListBoxSelectionModeProperty); }
            set { SetValue(ListBoxSelectionModeProperty, value); }
        }

        public string SelectionWindowTitle
        {
            get { return (string)GetValue(SelectionWindowTitleProperty); }
            set { SetValue(SelectionWindowTitleProperty, value); }
        }

        public string PromptText
        {
            get { return (string)GetValue(PromptTextProperty); }
            set { SetValue(PromptTextProperty, value); }
        }

        public string CancelButtonText
        {
            get { return (string)GetValue(CancelButtonTextProperty); }
            set { SetValue(CancelButtonTextProperty, value); }
        }

        public bool MustSelectAtLeastOne
        {
            get { return (bool)GetValue(MustSelectAtLeastOneProperty); }
            set { SetValue(MustSelectAtLeastOneProperty, value); }
        }

        public IEnumerable<string> ListOfItems
        {
            get { return (IEnumerable<string>)GetValue(ListOfItemsProperty); }
            set { SetValue(ListOfItemsProperty, value); }
        }

        public string ListSelection
        {
            get { return (string)GetValue(ListSelectionProperty); }
            set { SetValue(ListSelectionProperty, value); }
        }

        /// <summary>
        /// Converts each selected item with ToString, so the result is a new list of strings on
        /// every read, in the list box's selection order, and empty when nothing is selected.
        /// </summary>
        public List<string> ListSelections
        {
            get
            {
                var result = new List<string>();
                foreach (var SelectedItem in listBoxListOfItems.SelectedItems)
                {
                    result.Add(SelectedItem.ToString());
                }

                return result;
            }
        }

        public bool SelectAllOnLoad { get; set; }
        public bool IsCancelled { get; set; }

        /// <summary>
        /// The list box cannot select all items in Single mode, so ListBoxSelectionMode has to be
        /// Multiple or Extended; it is copied to the list box before SelectAll runs.
        /// </summary>
        public void SelectAll()
        {
            if (listBoxListOfItems.SelectionMode != ListBoxSelectionMode)
            {
                listBoxListOfItems.SelectionMode = ListBoxSelectionMode;
            }

            listBoxListOfItems.SelectAll();
        }

        /// <summary>
        /// Clears the list box's selected items, after which ListSelections returns an empty list.
        /// </summary>
        public void SelectNone()
        {
            listBoxListOfItems.SelectedItems.Clear();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Setting DialogResult is only valid for a window opened with ShowDialog; IsCancelled is
        /// cleared only here.
        /// </summary>
        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            IsCancelled = false;

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Uses the public method, so the same selection-mode requirement applies to the button.
        /// </summary>
        private void buttonSelectAll_Click(object sender, RoutedEventArgs e)
        {
            SelectAll();
        }

        private void buttonSelectNone_Click(object sender, RoutedEventArgs e)
        {
            SelectNone();
        }
    }
}
