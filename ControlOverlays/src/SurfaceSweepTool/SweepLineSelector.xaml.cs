/*
 * A WPF user control that lists sweep lines bound to Paths and lets the user rename, delete,
 * filter and bulk-rename them. Renaming shows a TextBox kept in the clicked element's Tag and
 * hides it again on Return, Escape or lost focus. Adding a line and deleting a drain are handed to
 * the host through the AddLine and DeleteLine callbacks, while deletePath removes from Paths
 * directly. The search box filters the list's default collection view by each line's position and
 * name. Bulk renaming asks for confirmation and then calls the BackingData overlay, so the host
 * must set BackingData first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Text.RegularExpressions;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using System.Collections.ObjectModel;
using Shapes;
using NGettext.Wpf;

namespace ControlOverlays.SurfaceSweepTool
{
    /// <summary>
    /// Interaction logic for SweepLineSelector.xaml
    /// </summary>
    public partial class SweepLineSelector : NotifyableUserControl
    {
        /// <summary>
        /// Registered under the name "Paths", which is the name the Paths wrapper property and XAML
        /// bindings use, not the field's name.
        /// </summary>
        public static readonly DependencyProperty sweepPathsProperty =
            DependencyProperty.Register("Paths", typeof(ObservableCollection<SweepLineExtended>),
                typeof(SweepLineSelector), new PropertyMetadata(null));
        /// <summary>
        /// Determines what path should be display in detail view
        /// </summary>
        public static readonly DependencyProperty SelectedPathProperty =
            DependencyProperty.Register("SelectedPath", typeof(SweepLineExtended), typeof(SweepLineSelector), new PropertyMetadata(null));

        public static readonly DependencyProperty BackingDataProperty =
            DependencyProperty.Register("BackingData", typeof(SweepSurfaceOverlay), typeof(SweepLineSelector), new PropertyMetadata(null));

        /// <summary>
        /// Set by the host; if it is left null, the add button does nothing.
        /// </summary>
        public System.Action AddLine;
        public ObservableCollection<SweepLineExtended> Paths { get => (ObservableCollection<SweepLineExtended>)GetValue(sweepPathsProperty); set => SetValue(sweepPathsProperty, value); }
        public SweepLineExtended SelectedPath { get => (SweepLineExtended)GetValue(SelectedPathProperty); set => SetValue(SelectedPathProperty, value); }
        /// <summary>
        /// Set by the host and called with the clicked row's line; if unset, the drain delete
        /// button does nothing.
        /// </summary>
        public Action<SweepLineExtended> DeleteLine;

        public SweepSurfaceOverlay BackingData
        {
            get { return (SweepSurfaceOverlay)GetValue(BackingDataProperty); }
            set { SetValue(BackingDataProperty, value); }
        }

        public SweepLineSelector()
        {
            InitializeComponent();
        }        

        private void renamePath(object sender, MouseButtonEventArgs e)
        {
            // The element's Tag must hold that row's name TextBox; selecting all its text lets
            // typing replace the old name at once.
            if (sender is FrameworkElement element && element.Tag is TextBox box)
            {
                box.Visibility = Visibility.Visible;
                box.Focus();
                box.SelectAll();
            }
        }

        private void deletePath(object sender, RoutedEventArgs e)
        {
            // When CountIs(1) holds, a message is shown and nothing is removed.
            if(Paths.CountIs(1))
            {
                MessageBox.Show("Unable to remove this as you'd not have any paths left");
                return;
            }

            // The clicked row's DataContext identifies which line to remove.
            if (sender is FrameworkElement element && element.DataContext is SweepLineExtended sweepPath)
            {
                Paths.Remove(sweepPath);
            }
        }

        private void addPathButton_Click(object sender, RoutedEventArgs e)
        {
            AddLine?.Invoke();
        }

        private void deleteDrainButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is SweepLineExtended sweepPath)
            {
                DeleteLine?.Invoke(sweepPath);
            }
        }

        #region ui element events

        private void textBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            Cursor = Cursors.SizeNS;
        }

        private void textBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            Cursor = null;
        }

        private void nameEditable_KeyDown(object sender, KeyEventArgs args)
        {
            switch (args.Key)
            {
                case Key.Return:
                case Key.Escape:
                    // Return and Escape both finish editing the same way, by running the
                    // lost-focus handler.
                    nameEditable_LostFocus(sender, args);
                    break;
            }
        }

        private void nameEditable_LostFocus(object sender, RoutedEventArgs args)
        {
            if (sender is System.Windows.Controls.Control control)
            {
                // Collapses the editor and clears keyboard focus so the hidden TextBox does not
                // keep focus.
                control.Visibility = Visibility.Collapsed;
                Keyboard.ClearFocus();
            }
        }

        #endregion

        #region searching

        private void filterTxtBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox box)
            {
                string filter = box.Text;
                // The filter is set on the shared default view of ItemsSource, so every control
                // bound to the same collection through its default view sees it too.
                ICollectionView cv = CollectionViewSource.GetDefaultView(pathsListBox.ItemsSource);
                try
                {
                    // Each item is matched against "n name", where n is its 1-based position in
                    // Paths; e.g. the pattern "^2 " matches only the second line.
                    cv.Filter = obj =>
                        {
                            if (string.IsNullOrWhiteSpace(filter))
                            {
                                return true; // no filter, show all entries
                            }
                            else
                            {
                                if (obj is SweepLineExtended drain)
                                {
                                    return Regex.Match($"{Paths.IndexOf(drain) + 1} {drain.Name}", filter, RegexOptions.IgnoreCase).Success;
                                }
                            }
                            return false;
                        };
                }
                catch
                {
                    // Setting Filter refreshes the view at once, so an invalid pattern such as "["
                    // throws here; the fallback then treats the text as a plain case-insensitive
                    // substring.
                    cv.Filter = obj =>
                    {
                        if (string.IsNullOrWhiteSpace(filter))
                        {
                            return true; // no filter, show all entries
                        }
                        else
                        {
                            if (obj is SweepLineExtended drain)
                            {
                                return $"{Paths.IndexOf(drain) + 1} {drain.Name}".Contains(filter, StringComparison.OrdinalIgnoreCase);
                            }
                        }
                        return false;
                    };
                }
                // Selection moves to the first visible item after every filter change.
                pathsListBox.SelectedIndex = 0;
            }
        }

        private void filterTxtBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is TextBox box)
            {
                switch (e.Key)
                {
                    case Key.Escape:
                        // Clearing the text raises TextChanged, which installs a filter that lets
                        // every entry through.
                        box.Text = "";
                        break;
                }
            }
        }

        private void clearFilter_Click(object sender, RoutedEventArgs e)
        {
            filterTxtBox.Text = "";
        }
        #endregion

        private void buttonUpdatePathNames_Click(object sender, RoutedEventArgs e)
        {
            // The example names use BackingData.DisplayName, e.g. "Layer" gives "Layer [1], Layer
            // [2], ..."; a null BackingData would fail here before the dialog opens.
            var confirm = MessageBoxHelper.ShowResult(Translation._(@"Do you want to rename all paths?") + Environment.NewLine +
                Translation._(@"Names will be changed to layer name with count") + Environment.NewLine +
                @"For example: " + BackingData.DisplayName + " [1], " + BackingData.DisplayName + " [2], ...",
                Translation._(@"Alert"), MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None, null);

            if (confirm == MessageBoxResult.Yes)
            {
                // Names change only on Yes; any other answer leaves them as they are.
                BackingData.updateLineNames();
            }
        }
    }
}
