/*
 * A radio button that a second click unchecks. PreviewMouseDown records the state before the
 * press, and Click clears the button only if it was already checked.
 */
using System.Windows;
using System.Windows.Controls;

namespace GlobalLib;

public class UncheckableRadioButton : RadioButton
{
    #region Additional Members
    private bool _isCheckedBefore;
    #endregion

    public UncheckableRadioButton()
    {
        Click += OnClick;
        PreviewMouseDown += OnPreviewMouseDown;
    }

    #region Events

    void OnPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A null state counts as unchecked.
        _isCheckedBefore = IsChecked ?? default(bool);
    }

    void OnClick(object sender, RoutedEventArgs args)
    {
        if (IsChecked == true && _isCheckedBefore)
        {
            IsChecked = false;
        }
    }

    #endregion Events
}
