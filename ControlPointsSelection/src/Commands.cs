/*
 * Defines three WPF routed UI commands for polygon, rectangle and magic wand area selection,
 * created once by the static constructor so all bindings share the same instances.
 */
using System.Windows.Input;

namespace ControlPointsSelection
{
    /// <summary>
    /// Command
    /// </summary>
    public class Commands
    {
        public static RoutedUICommand SelectPolygonArea { get; private set; }
        public static RoutedUICommand SelectRectangleArea { get; private set; }
        public static RoutedUICommand SelectMagicWandArea { get; private set; }
        static Commands()
        {
            // Each command's text comes first, then its Name, which can differ from the property
            // name, then Commands as the owner type.
            SelectPolygonArea = new RoutedUICommand("Select polygon area", "SelectSurfacePolygonArea", typeof(Commands));
            SelectRectangleArea = new RoutedUICommand("Select rectangle area", "SelectSurfaceRectangleArea", typeof(Commands));
            SelectMagicWandArea = new RoutedUICommand("Select magic wand area", "SelectMagicWandArea", typeof(Commands));
        }
    }
}
