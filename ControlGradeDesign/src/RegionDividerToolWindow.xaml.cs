// Library using statements.
//


using System.Windows;
using System.Windows.Controls;


namespace ControlGradeDesign
{
  //
  // Class RegionDividerToolWindow
  //
    public partial class RegionDividerToolWindow : Window
    {
        public
      RegionDividerToolWindow()
    {
      InitializeComponent();
    }

    private void
    onClosing( object sender, System.ComponentModel.CancelEventArgs args )
    {
            // Closing a visible window is cancelled and turned into a hide plus a Canceled
            // notification, so the same window can be shown again; a hidden window closes
            // normally.
            if ( Visibility == Visibility.Visible )
            {
                    args.Cancel = true;

                    processCancel();
            }
    }

    private void
    onClickCancel( object sender, RoutedEventArgs args )
    {
            processCancel();
    }

    private void
    processCancel()
    {
            // The window is hidden before Canceled is raised, so handlers already see it hidden.
            Hide();

            // The event is null when nothing has subscribed, so it is raised only if a handler is
            // attached.
            if ( Canceled != null )
            {
                    Canceled();
            }
    }


    private void
    onClickApply( object sender, RoutedEventArgs args )
    {
	    // Apply mirrors cancel: it hides the window, then raises Applied; this method reads none
	    // of the field values itself.
	    Hide();

	    if ( Applied != null )
	    {
		    Applied();
	    }
    }

    private void
    onStripsChecked( object sender, RoutedEventArgs args )
    {
    }
    private void
    onStripsUnchecked( object sender, RoutedEventArgs args )
    {
    }

    private void
    onCellWidthChecked( object sender, RoutedEventArgs args )
    {
	    // Cell width and column count are edited one at a time: checking makes the width editable
	    // and the columns read-only, and unchecking reverses this.
	    textboxCellWidth.IsReadOnly = false;
	    textboxColumns.IsReadOnly = true;
    }

    private void
    onCellWidthUnchecked( object sender, RoutedEventArgs args )
    {
	    textboxCellWidth.IsReadOnly = true;
	    textboxColumns.IsReadOnly = false;
    }


    private void
    onCellHeightChecked( object sender, RoutedEventArgs args )
    {
	    // Cell height and row count alternate in the same way as width and columns.
	    textboxCellHeight.IsReadOnly = false;
	    textboxRows.IsReadOnly = true;
    }

    private void
    onCellHeightUnchecked( object sender, RoutedEventArgs args )
    {
	    textboxCellHeight.IsReadOnly = true;
	    textboxRows.IsReadOnly = false;
    }

    private void
    onClickHorizontal( object sender, RoutedEventArgs args )
    {
	    // UpdateSource pushes the new text to the bound source at once, since a TextBox binding
	    // normally updates only when focus is lost.
	    textboxBearing.Text = "90";
	    textboxBearing.GetBindingExpression(TextBox.TextProperty).UpdateSource();
    }

    private void
    onClickVertical( object sender, RoutedEventArgs args )
    {
	    textboxBearing.Text = "180";
	    textboxBearing.GetBindingExpression(TextBox.TextProperty).UpdateSource();
    }

    public delegate void
    AppliedHandler();
    public event AppliedHandler Applied;

    public delegate void
    CanceledHandler();
    public event CanceledHandler Canceled;

  }
}
