/*
 * Creates three WPF routed UI commands for polygon, rectangle and magic-wand area selection, built
 * once and shared through static read-only properties.
 */
using System.Windows.Input;
namespace ControlRegionSelection
{
    public class Commands
    {
        /// <summary>
        /// The static constructor runs before any property is first read, so callers never see
        /// these commands null.
        /// </summary>
        static Commands()
        {
            // Arguments are display text, command name and owning type.
            SelectPolygonArea = new RoutedUICommand("Select surface polygon area", "SelectSurfacePolygonArea", typeof(Commands));
            SelectRectangleArea = new RoutedUICommand("Select surface rectangle area", "SelectSurfaceRectangleArea", typeof(Commands));
            SelectMagicWandArea = new RoutedUICommand("Select magic wand area", "SelectMagicWandArea", typeof(Commands));
        }
        public static RoutedUICommand SelectPolygonArea { get; private set; }
        public static RoutedUICommand SelectRectangleArea { get; private set; }
        public static RoutedUICommand SelectMagicWandArea { get; private set; }

    }
}
