/*
 * Code-behind for a XAML control whose showToolTip handler opens the sender's tooltip through
 * UIHelper.ShowToolTip.
 */
using System.Windows;
using CommonLib.HelperCode;

namespace CommonWindows;

/// <summary>
///     Interaction logic for ctrlDirtBalancingOptions.xaml
/// </summary>
public partial class ctrlDirtBalancingOptions
{
    public ctrlDirtBalancingOptions() { InitializeComponent(); }

    private void showToolTip(object sender, RoutedEventArgs e) { UIHelper.ShowToolTip(sender); }
}
