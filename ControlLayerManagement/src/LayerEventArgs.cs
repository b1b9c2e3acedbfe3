using System.Windows;
using ControlLayerManagement.Models;

namespace ControlLayerManagement
{
    /// <summary>
    /// Routed event data that carries the layer the event is about.
    /// </summary>
    public class LayerEventArgs : RoutedEventArgs
    {
        public LayerEventArgs(RoutedEvent routedEvent, LayerVariables layerVariables)
            : base(routedEvent)
        {
            LayerVariables = layerVariables;
        }

        public LayerVariables LayerVariables { get; }
    }

    /// <summary>
    /// Routed event data that carries the paths of dropped files.
    /// </summary>
    public class FileDropEventArgs : RoutedEventArgs
    {
        public FileDropEventArgs(RoutedEvent routedEvent, string[] files)
            : base(routedEvent)
        {
            Files = files;
        }

        public string[] Files { get; }
    }
}
