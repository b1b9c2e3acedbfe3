/*
 * Toggles a multi-selection ListBox between every item selected and none; single-selection lists
 * are left unchanged.
 */
using System.Windows.Controls;

namespace CommonWindows;

public static class ListboxExtensions
{
    public static void ToggleSelection(this ListBox list)
    {
        if (list.SelectionMode == SelectionMode.Single) return;
        if (list.SelectedItems.Count == list.Items.Count)
            list.UnselectAll();
        else
            list.SelectAll();
    }
}
