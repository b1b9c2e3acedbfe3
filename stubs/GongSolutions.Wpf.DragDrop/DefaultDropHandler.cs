// Stand-in for GongSolutions.Wpf.DragDrop (drag and drop for WPF items controls), written for this project.
using System.Collections;
using System.Linq;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Accepts items dragged from an items control into a list: a move within the same list, else a copy.
    /// </summary>
    public class DefaultDropHandler : IDropTarget
    {
        public virtual void DragOver(IDropInfo dropInfo)
        {
            if (dropInfo.DragInfo != null && dropInfo.TargetCollection is IList list && !list.IsReadOnly && !list.IsFixedSize)
            {
                // A drop from another list is always a copy here, and Drop leaves the source list
                // unchanged, unlike GongSolutions, whose default handler moves items between lists
                // unless the copy key is held.
                dropInfo.Effects = ReferenceEquals(dropInfo.DragInfo.SourceCollection, dropInfo.TargetCollection)
                    ? DragDropEffects.Move
                    : DragDropEffects.Copy;
            }
        }

        public virtual void Drop(IDropInfo dropInfo)
        {
            if (dropInfo.DragInfo == null || !(dropInfo.TargetCollection is IList list))
            {
                return;
            }

            var items = dropInfo.Data is IEnumerable enumerable && !(dropInfo.Data is string)
                ? enumerable.Cast<object>().ToList()
                : new[] { dropInfo.Data }.ToList();
            int insertIndex = dropInfo.InsertIndex;
            if (ReferenceEquals(dropInfo.DragInfo.SourceCollection, dropInfo.TargetCollection))
            {
                foreach (var item in items)
                {
                    int index = list.IndexOf(item);
                    if (index >= 0)
                    {
                        list.RemoveAt(index);
                        if (index < insertIndex)
                        {
                            --insertIndex;
                        }
                    }
                }
            }

            foreach (var item in items)
            {
                list.Insert(insertIndex++, item);
            }
        }
    }
}
