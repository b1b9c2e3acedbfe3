/*
 * Cancels pending edits on a DataGrid by calling CancelEdit twice, then returns the grid for
 * chaining.
 */
using System.Windows.Controls;

namespace CommonLib.HelperCode
{
    public static class DataGridExtensions
    {
        public static T CancelAllEdits<T>(this T grid) where T : DataGrid
        {
            grid.CancelEdit();
            grid.CancelEdit();
            return grid;
        }
    }
}
