// Stand-in for GongSolutions.Wpf.DragDrop (drag and drop for WPF items controls), written for this project.
using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>Receives drag-over and drop of an element whose DragDrop.DropHandler it is.</summary>
    public interface IDropTarget
    {
        void DragOver(IDropInfo dropInfo);

        void Drop(IDropInfo dropInfo);
    }

    /// <summary>What is being dragged, taken when the drag starts.</summary>
    public interface IDragInfo
    {
        object Data { get; }

        IEnumerable SourceCollection { get; }

        int SourceIndex { get; }
    }

    /// <summary>Where and what is being dropped; the handler sets Effects and NotHandled.</summary>
    public interface IDropInfo
    {
        object Data { get; }

        IDragInfo DragInfo { get; }

        IEnumerable TargetCollection { get; }

        int InsertIndex { get; }

        DragDropEffects Effects { get; set; }

        bool NotHandled { get; set; }
    }

    internal class DragInfo : IDragInfo
    {
        public object Data { get; set; }

        public IEnumerable SourceCollection { get; set; }

        public int SourceIndex { get; set; }

        public Point StartPosition { get; set; }
    }

    internal class DropInfo : IDropInfo
    {
        public object Data { get; set; }

        public IDragInfo DragInfo { get; set; }

        public IEnumerable TargetCollection { get; set; }

        public int InsertIndex { get; set; }

        public DragDropEffects Effects { get; set; }

        public bool NotHandled { get; set; }
    }
}
