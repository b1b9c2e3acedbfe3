// Stand-in for GongSolutions.Wpf.DragDrop (drag and drop for WPF items controls), written for this project.
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop
{
    /// <summary>
    /// Attached properties that let items of an items control be dragged (IsDragSource) and dropped
    /// onto it (IsDropTarget), with a DropHandler deciding what a drop does.
    /// </summary>
    public static class DragDrop
    {
        private const string DataFormat = "GongSolutions.Wpf.DragDrop";
        private static DragInfo pendingDrag;
        private static InsertAdorner insertAdorner;

        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDragSourceChanged));

        public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
            "IsDropTarget", typeof(bool), typeof(DragDrop), new PropertyMetadata(false, OnIsDropTargetChanged));

        public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
            "DropHandler", typeof(IDropTarget), typeof(DragDrop));

        public static IDropTarget DefaultDropHandler { get; } = new DefaultDropHandler();

        public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);

        public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);

        public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);

        public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);

        public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);

        public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);

        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.PreviewMouseLeftButtonDown -= DragSource_PreviewMouseLeftButtonDown;
            element.PreviewMouseMove -= DragSource_PreviewMouseMove;
            element.PreviewMouseLeftButtonUp -= DragSource_PreviewMouseLeftButtonUp;
            if ((bool)e.NewValue)
            {
                element.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
                element.PreviewMouseMove += DragSource_PreviewMouseMove;
                element.PreviewMouseLeftButtonUp += DragSource_PreviewMouseLeftButtonUp;
            }
        }

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (UIElement)d;
            element.PreviewDragOver -= DropTarget_PreviewDragOver;
            element.PreviewDragLeave -= DropTarget_PreviewDragLeave;
            element.PreviewDrop -= DropTarget_PreviewDrop;
            element.AllowDrop = (bool)e.NewValue;
            if ((bool)e.NewValue)
            {
                element.PreviewDragOver += DropTarget_PreviewDragOver;
                element.PreviewDragLeave += DropTarget_PreviewDragLeave;
                element.PreviewDrop += DropTarget_PreviewDrop;
            }
        }

        private static void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            pendingDrag = null;
            var itemsControl = sender as ItemsControl;
            var container = itemsControl == null ? null : ItemsControl.ContainerFromElement(itemsControl, (DependencyObject)e.OriginalSource);
            if (container == null || e.ClickCount != 1 || IsInEditingControl(e.OriginalSource as DependencyObject, container))
            {
                return;
            }

            var item = itemsControl.ItemContainerGenerator.ItemFromContainer(container);
            object data = item;
            // Only a ListBox, or a subclass such as ListView, drags several selected items at
            // once. The library also takes the selection from other multi-select controls such as
            // DataGrid, which here drag just the pressed item.
            if (itemsControl is ListBox listBox && listBox.SelectedItems.Count > 1 && listBox.SelectedItems.Contains(item))
            {
                data = listBox.SelectedItems.Cast<object>().ToList();
            }

            pendingDrag = new DragInfo
            {
                Data = data,
                SourceCollection = itemsControl.ItemsSource ?? itemsControl.Items,
                SourceIndex = itemsControl.ItemContainerGenerator.IndexFromContainer(container),
                StartPosition = e.GetPosition(itemsControl),
            };
        }

        /// <summary>A press on a slider, scroll bar, text or combo box inside an item works that control instead of dragging.</summary>
        private static bool IsInEditingControl(DependencyObject element, DependencyObject container)
        {
            for (; element != null && element != container; element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
            {
                if (element is RangeBase || element is TextBoxBase || element is PasswordBox || element is ComboBox)
                {
                    return true;
                }
            }

            return false;
        }

        private static void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var dragInfo = pendingDrag;
            if (dragInfo == null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var moved = e.GetPosition((IInputElement)sender) - dragInfo.StartPosition;
            if (System.Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && System.Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            pendingDrag = null;
            // There is no drag handler here. Once the mouse passes the system minimum drag
            // distance, the drag always starts with the pressed item or selection as data and with
            // Copy and Move offered. The library instead lets an IDragSource given as DragHandler
            // decide whether a drag starts and what it carries.
            System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(DataFormat, dragInfo), DragDropEffects.Copy | DragDropEffects.Move);
        }

        private static void DragSource_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            pendingDrag = null;
        }

        private static void DropTarget_PreviewDragOver(object sender, DragEventArgs e)
        {
            var dropInfo = CreateDropInfo((UIElement)sender, e, out var itemsControl, out var lineStart, out var lineEnd);
            (GetDropHandler((UIElement)sender) ?? DefaultDropHandler).DragOver(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = !dropInfo.NotHandled;

            RemoveAdorner();
            if (itemsControl != null && dropInfo.Effects != DragDropEffects.None && lineStart != lineEnd)
            {
                insertAdorner = new InsertAdorner(itemsControl, lineStart, lineEnd);
                AdornerLayer.GetAdornerLayer(itemsControl)?.Add(insertAdorner);
            }
        }

        private static void DropTarget_PreviewDragLeave(object sender, DragEventArgs e)
        {
            RemoveAdorner();
        }

        private static void DropTarget_PreviewDrop(object sender, DragEventArgs e)
        {
            RemoveAdorner();
            var dropInfo = CreateDropInfo((UIElement)sender, e, out _, out _, out _);
            (GetDropHandler((UIElement)sender) ?? DefaultDropHandler).Drop(dropInfo);
            e.Effects = dropInfo.Effects;
            e.Handled = !dropInfo.NotHandled;
        }

        /// <summary>
        /// Finds the insert position from the item under the mouse: before it, or after it when the
        /// mouse is in its second half along the panel's direction; after the last item elsewhere.
        /// </summary>
        private static DropInfo CreateDropInfo(UIElement target, DragEventArgs e, out ItemsControl itemsControl, out Point lineStart, out Point lineEnd)
        {
            var dragInfo = e.Data.GetDataPresent(DataFormat) ? e.Data.GetData(DataFormat) as DragInfo : null;
            var dropInfo = new DropInfo { DragInfo = dragInfo, Data = dragInfo != null ? dragInfo.Data : e.Data, Effects = DragDropEffects.None };
            lineStart = lineEnd = default(Point);
            itemsControl = target as ItemsControl;
            if (itemsControl == null)
            {
                return dropInfo;
            }

            dropInfo.TargetCollection = itemsControl.ItemsSource ?? itemsControl.Items;
            dropInfo.InsertIndex = itemsControl.Items.Count;
            // ContainerFromElement finds only the containers of this control's own items. In a
            // TreeView, a press or drop on a nested node therefore counts as its top-level item.
            // The library also resolves nested TreeViewItems as drop targets.
            var container = ItemsControl.ContainerFromElement(itemsControl, (DependencyObject)e.OriginalSource) as FrameworkElement;
            if (container == null)
            {
                return dropInfo;
            }

            var panel = VisualTreeHelper.GetParent(container);
            var orientation = (panel as WrapPanel)?.Orientation ?? (panel as StackPanel)?.Orientation
                ?? (panel as VirtualizingStackPanel)?.Orientation ?? Orientation.Vertical;
            var bounds = container.TransformToAncestor(itemsControl).TransformBounds(new Rect(container.RenderSize));
            var p = e.GetPosition(container);
            bool after = orientation == Orientation.Horizontal ? p.X > container.ActualWidth / 2 : p.Y > container.ActualHeight / 2;
            dropInfo.InsertIndex = itemsControl.ItemContainerGenerator.IndexFromContainer(container) + (after ? 1 : 0);
            if (orientation == Orientation.Horizontal)
            {
                double x = after ? bounds.Right : bounds.Left;
                lineStart = new Point(x, bounds.Top);
                lineEnd = new Point(x, bounds.Bottom);
            }
            else
            {
                double y = after ? bounds.Bottom : bounds.Top;
                lineStart = new Point(bounds.Left, y);
                lineEnd = new Point(bounds.Right, y);
            }

            return dropInfo;
        }

        private static void RemoveAdorner()
        {
            if (insertAdorner != null)
            {
                AdornerLayer.GetAdornerLayer(insertAdorner.AdornedElement)?.Remove(insertAdorner);
                insertAdorner = null;
            }
        }

        /// <summary>Draws the line where dropped items will be inserted.</summary>
        private class InsertAdorner : Adorner
        {
            private readonly Point start;
            private readonly Point end;

            public InsertAdorner(UIElement adornedElement, Point start, Point end)
                : base(adornedElement)
            {
                this.start = start;
                this.end = end;
                this.IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                drawingContext.DrawLine(new Pen(Brushes.Gray, 2), this.start, this.end);
            }
        }
    }
}
