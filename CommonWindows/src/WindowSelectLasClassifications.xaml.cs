/*
 * Shows a list of LAS classification rows in a modal dialog and reports what the user picked. The
 * constructor stores the rows and marks the dialog as cancelled until OK is pressed. It also makes
 * the window its own data context, so markup bindings reach the dependency properties below. On
 * load the dialog can select every row, and it gives the list box keyboard focus. After ShowDialog
 * returns, callers read ListSelections or ListSelection together with IsCancelled.
 */
using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CommonWindows
{
    /// <summary>
    /// Interaction logic for WindowSelectLasClassifications.xaml
    /// </summary>
    public partial class WindowSelectLasClassifications : Window
    {
        public static readonly DependencyProperty ListBoxSelectionModeProperty =
            DependencyProperty.Register("ListBoxSelectionMode", typeof(SelectionMode), typeof(WindowSelectLasClassifications),
            new UIPropertyMetadata(SelectionMode.Single));
        public static readonly DependencyProperty SelectionWindowTitleProperty =
            DependencyProperty.Register("SelectionWindowTitle", typeof(string), typeof(WindowSelectLasClassifications),
            new UIPropertyMetadata("Select an item from the list"));
        public static readonly DependencyProperty PromptTextProperty =
            DependencyProperty.Register("PromptText", typeof(string), typeof(WindowSelectLasClassifications),
            new UIPropertyMetadata(string.Empty));
        public static readonly DependencyProperty CancelButtonTextProperty =
            DependencyProperty.Register("CancelButtonText", typeof(string), typeof(WindowSelectLasClassifications),
            new UIPropertyMetadata("Cancel"));
        public static readonly DependencyProperty MustSelectAtLeastOneProperty =
            DependencyProperty.Register("MustSelectAtLeastOne", typeof(bool), typeof(WindowSelectLasClassifications),
            new UIPropertyMetadata(true));
        /// <summary>
        /// The default list in this metadata is one object shared by every instance of the window,
        /// but the constructor always replaces it with the caller's sequence.
        /// </summary>
        public static readonly DependencyProperty ListOfItemsProperty =
            DependencyProperty.Register("ListOfItems", typeof(IEnumerable<LasCheckboxItem>), typeof(WindowSelectLasClassifications),
            new UIPropertyMetadata(new List<LasCheckboxItem>()));
        public static readonly DependencyProperty ListSelectionProperty =
            DependencyProperty.Register("ListSelection", typeof(LasCheckboxItem), typeof(WindowSelectLasClassifications),
            new UIPropertyMetadata(null));
        /// <summary>
        /// list must not be null, because Count() and First() enumerate it, and a lazily built
        /// sequence may be enumerated more than once.
        /// </summary>
        public WindowSelectLasClassifications(IEnumerable<LasCheckboxItem> list)
        {
            InitializeComponent();

            // Starts true so that any close other than the OK button, including Cancel or the
            // window's close box, leaves the dialog reported as cancelled.
            IsCancelled = true;

            ListOfItems = list;

            // With exactly one row, that row becomes ListSelection; with zero rows or several,
            // ListSelection stays at its null default.
            if (list.Count() == 1)
            {
                //if there is only one item then select it by default
                ListSelection = ListOfItems.First();
            }

            Loaded += WindowSelectLasClassifications_Loaded;

            DataContext = this;

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        private void WindowSelectLasClassifications_Loaded(object sender, RoutedEventArgs e)
        {
            // SelectAllOnLoad is read here and not in the constructor, so a caller can set it
            // after construction as long as it does so before showing the window.
            if (SelectAllOnLoad)
            {
                SelectAll();
            }

            // Focus goes to the list so that arrow keys work as soon as the dialog appears.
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

        public IEnumerable<LasCheckboxItem> ListOfItems
        {
            get { return (IEnumerable<LasCheckboxItem>)GetValue(ListOfItemsProperty); }
            set { SetValue(ListOfItemsProperty, value); }
        }

        public LasCheckboxItem ListSelection
        {
            get { return (LasCheckboxItem)GetValue(ListSelectionProperty); }
            set { SetValue(ListSelectionProperty, value); }
        }

        /// <summary>
        /// Builds a fresh list from the list box's current selection on each read, so callers get a
        /// snapshot; it is empty when nothing is selected, and every selected item must be a
        /// LasCheckboxItem or the cast throws InvalidCastException.
        /// </summary>
        public List<LasCheckboxItem> ListSelections
        {
            get
            {
                var result = new List<LasCheckboxItem>();
                foreach (var SelectedItem in listBoxListOfItems.SelectedItems)
                {
                    result.Add((LasCheckboxItem)SelectedItem);
                }

                return result;
            }
        }

        public bool SelectAllOnLoad { get; set; }
        public bool IsCancelled { get; set; }

        /// <summary>
        /// ListBox.SelectAll throws when the list box is in Single mode, so ListBoxSelectionMode
        /// must be Multiple or Extended before this is called; the mode is copied onto the list box
        /// first so that the list box uses the window's setting.
        /// </summary>
        public void SelectAll()
        {
            if (listBoxListOfItems.SelectionMode != ListBoxSelectionMode)
            {
                listBoxListOfItems.SelectionMode = ListBoxSelectionMode;
            }

            listBoxListOfItems.SelectAll();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Only this handler clears IsCancelled. Setting DialogResult requires that the window was
        /// opened with ShowDialog.
        /// </summary>
        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            IsCancelled = false;

            DialogResult = true;
            Close();
        }
    }

    /// <summary>
    /// Plain data row shown in the dialog. The window code above never reads these properties, so
    /// the selection comes from the list box rather than from IsChecked.
    /// </summary>
    public class LasCheckboxItem
    {
        public LasCheckboxItem() { }
        public bool IsChecked { get; set; }
        public int LasClass { get; set; }
        public string LasClassName { get; set; }
        public ulong Count { get; set; }
    }
}
