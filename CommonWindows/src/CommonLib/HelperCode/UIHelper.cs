using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace CommonLib.HelperCode;

public static class UIHelper
{
    /// <summary>
    /// Returns the nearest ancestor of type T, or null at the root. Recursion depth equals tree
    /// depth.
    /// </summary>
    public static T TryFindParent<T>(this DependencyObject child) where T : DependencyObject
    {
        //get parent item
        var parentObject = child.GetParentObject();

        //we've reached the end of the tree
        if (parentObject == null) return null;

        //check if the parent matches the type we're looking for
        if (parentObject is T parent)
            return parent;
        return TryFindParent<T>(parentObject);
    }

    /// <summary>
    ///     This method is an alternative to WPF's
    ///     <see cref="VisualTreeHelper.GetParent" /> method, which also
    ///     supports content elements. Do note, that for content elements,
    ///     this method falls back to the logical tree of the element!
    /// </summary>
    /// <param name="child">The item to be processed.</param>
    /// <returns>The submitted item's parent, if available. Otherwise null.</returns>
    public static DependencyObject GetParentObject(this DependencyObject child)
    {
        if (child == null) return null;

        //handle content elements separately
        if (child is ContentElement contentElement)
        {
            // A content element's host comes first; otherwise fall back to its logical parent.
            var _parent = ContentOperations.GetParent(contentElement);
            if (_parent != null) return _parent;

            var fce = contentElement as FrameworkContentElement;
            return fce?.Parent;
        }

        //also try searching for parent in framework elements (such as DockPanel, etc)
        var parent = VisualTreeHelper.GetParent(child);
        if (parent != null) return parent;

        //if it's not a ContentElement/FrameworkElement, rely on XamlParser
        return LogicalTreeHelper.GetParent(child);
    }

    /// <summary>
    /// The element itself is never tested, only its logical ancestors. IsSubclassOf is false for
    /// interfaces, so an interface T only matches by exact type.
    /// </summary>
    [SuppressMessage("ReSharper", "PossibleMultipleIterationOfIEnumerable")]
    public static T GetLogicalParent<T>(this DependencyObject p_oElement) where T : DependencyObject
    {
        var element = p_oElement;
        var eType = typeof(T);

        // The empty loop body is intended: the assignment in the condition advances one parent per
        // pass.
        while (!((element = LogicalTreeHelper.GetParent(element)) == null
                 || element.GetType() == eType
                 || element.GetType().IsSubclassOf(eType)))
        {
        }

        return element as T;
    }

    /// <summary>
    /// Depth-first pre-order: each child is tested before its own children, and the first match
    /// wins.
    /// </summary>
    public static childItem FindVisualChild<childItem>(this DependencyObject obj) where childItem : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
        {
            var child = VisualTreeHelper.GetChild(obj, i);

            if (child != null && child is childItem)
                return (childItem) child;

            var childOfChild = FindVisualChild<childItem>(child);

            if (childOfChild != null)
                return childOfChild;
        }

        return null;
    }

    #region FindChild<typeToReturnNodeAs>()

    public static IEnumerable<T> FindChildren<T>(
        this DependencyObject parent,
        Func<T, bool> predicate)
        where T : DependencyObject
    {
        var foundChildren = new List<DependencyObject>();

        // Only a Visual or Visual3D is passed to VisualTreeHelper; content elements rely on the
        // logical tree alone.
        if (parent is Visual || parent is System.Windows.Media.Media3D.Visual3D)
            for (int i = 0, count = VisualTreeHelper.GetChildrenCount(parent); i < count; i++)
                foundChildren.Add(VisualTreeHelper.GetChild(parent, i));

        // Logical children can be plain objects such as strings, so only DependencyObjects are
        // kept.
        var logicalChildren = LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>();

        foreach (var child in logicalChildren)
            if (!foundChildren.Contains(child))
                foundChildren.Add(child);

        foreach (var child in foundChildren)
        {
            if (child is T typed)
                if (predicate(typed))
                    yield return typed;

            // Matches are also searched, so nested matches are yielded too. The results are
            // produced lazily on enumeration.
            foreach (var t in FindChildren(child, predicate))
                yield return t;
        }
    }

    /// <summary>
    /// Visual tree only. A null or empty name returns the first T found. A T with a different name
    /// is still searched below.
    /// </summary>
    public static T FindChild<T>(this DependencyObject parent, string childName) where T : DependencyObject
    {
        // Confirm parent is valid.
        if (parent == null) return null;

        var foundChild = default(T);

        for (int i = 0, count = VisualTreeHelper.GetChildrenCount(parent); i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            // If the child is not of the request child type child
            if (!(child is T typedChild))
            {
                // recursively drill down the tree
                foundChild = FindChild<T>(child, childName);

                // If the child is found, break so we do not overwrite the found child.  
                if (foundChild != null) break;

                continue;
            }

            // If the child's name is set for search
            if (!string.IsNullOrEmpty(childName))
            {
                // if the child's name is of the request name
                if (child is FrameworkElement frameworkElement && frameworkElement.Name == childName)
                {
                    // name found.
                    foundChild = (T) child;
                    break;
                }

                // recursively drill down the tree
                foundChild = FindChild<T>(child, childName);

                // If the child is found, break so we do not overwrite the found child.  
                if (foundChild != null) break;

                continue;
            }

            // child element found.
            foundChild = (T) child;
            break;
        }

        return foundChild;
    }

    /// <summary>
    /// The first T found ends the search; its own children are not examined.
    /// </summary>
    public static T FindChild<T>(this DependencyObject parent)
        where T : DependencyObject
    {
        // Confirm parent is valid.
        if (parent == null)
            return null;

        var foundChild = null as T;

        for (int i = 0, count = VisualTreeHelper.GetChildrenCount(parent); i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);

            // If the child is not of the request child type child
            if (!(child is T typedChild))
            {
                // recursively drill down the tree
                foundChild = FindChild<T>(child);

                // If the child is found, break so we do not overwrite the found child.  
                if (foundChild != null)
                    break;
                continue;
            }

            // child element found.
            foundChild = (T) child;
            break;
        }

        return foundChild;
    }

    /// <summary>
    /// Logical tree, not an extension method. Unlike FindChild, a T whose name differs is skipped
    /// without searching its children.
    /// </summary>
    public static T FindLogicalChild<T>(DependencyObject parent, string childName) where T : DependencyObject
    {
        // Confirm parent is valid.
        if (parent == null) return null;

        var foundChild = default(T);

        var children = LogicalTreeHelper.GetChildren(parent);

        foreach (var child in children)
        {
            // If the child is not of the request child type child
            if (!(child is T))
            {
                var dependencyObject = child as DependencyObject;
                if (dependencyObject == null)
                    continue;
                // recursively drill down the tree
                foundChild = FindLogicalChild<T>(dependencyObject, childName);

                // If the child is found, break so we do not overwrite the found child.  
                if (foundChild != null)
                    break;
                continue;
            }

            // If the child's name is set for search
            if (!string.IsNullOrEmpty(childName))
            {
                // if the child's name is of the request name
                if (!(child is FrameworkElement frameworkElement) || frameworkElement.Name != childName)
                    continue;
                // child element found.
                foundChild = (T) child;
                break;
            }

            // child element found.
            foundChild = (T) child;
            break;
        }

        return foundChild;
    }

    #endregion

    #region FindVisualChildOfType<visualType>()

    /// <summary>
    /// Depth-first; returns the first descendant of type T, or null.
    /// </summary>
    public static T GetVisualChild<T>(this Visual parent)
        where T : Visual
    {
        var child = null as T;

        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var visual = (Visual) VisualTreeHelper.GetChild(parent, i);

            child = visual as T;

            if (child == null)
                child = GetVisualChild<T>(visual);

            if (child != null)
                break;
        }

        return child;
    }

    #endregion

    /// <summary>
    /// A null root yields nothing. Matches are searched too, so nested T descendants are returned.
    /// </summary>
    public static IEnumerable<T> FindVisualChildren<T>(this DependencyObject depObj) where T : DependencyObject
    {
        if (depObj != null)
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);
                if (child != null && child is T)
                    yield return (T) child;

                foreach (var childOfChild in FindVisualChildren<T>(child))
                    yield return childOfChild;
            }
    }

    /// <summary>
    /// Types are compared exactly, so other Drawing kinds in the group are ignored.
    /// </summary>
    public static List<GeometryDrawing> FindDrawingGroupGeometryDrawings(DrawingGroup drawingGroup)
    {
        var foundDrawings = new List<GeometryDrawing>();

        if (drawingGroup != null)
            foreach (var childDrawing in drawingGroup.Children)
                if (childDrawing.GetType() == typeof(DrawingGroup))
                    foundDrawings.AddRange(FindDrawingGroupGeometryDrawings((DrawingGroup) childDrawing));
                else if (childDrawing.GetType() == typeof(GeometryDrawing))
                    foundDrawings.Add((GeometryDrawing) childDrawing);

        return foundDrawings;
    }

    /// <summary>
    /// Builds the whole list eagerly in pre-order, including controls nested inside other controls.
    /// </summary>
    public static IEnumerable<Control> GetControls(this DependencyObject parent)
    {
        var children = new List<Control>();
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is Control child1) children.Add(child1);
            children.AddRange(GetControls(child));
        }

        return children;
    }

    /// <summary>
    /// Invoke blocks until the queue reaches ApplicationIdle, so pending layout and render work has
    /// run when it returns.
    /// </summary>
    public static void Refresh(this DependencyObject obj)
    {
        obj.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(
            delegate { }
        ));
    }

    #region Parent Finding Methods

    /// <summary>
    /// Starts at the parent, so current itself is never returned.
    /// </summary>
    public static T FindAncestor<T>(DependencyObject current)
        where T : DependencyObject
    {
        current = VisualTreeHelper.GetParent(current);

        while (current != null)
        {
            if (current is T)
                return (T) current;

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Includes current itself. Matches by reference, so this only says whether lookupItem is
    /// current or one of its visual ancestors.
    /// </summary>
    public static T FindAncestor<T>(DependencyObject current, T lookupItem)
        where T : DependencyObject
    {
        while (current != null)
        {
            if (current is T && current == (object) lookupItem)
                return (T) current;

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Includes current itself. With an empty name, the nearest T wins.
    /// </summary>
    public static T FindAncestor<T>(DependencyObject current, string parentName)
        where T : DependencyObject
    {
        while (current != null)
        {
            if (!string.IsNullOrEmpty(parentName))
            {
                if (current is FrameworkElement frameworkElement && (current is T && frameworkElement.Name == parentName))
                    return (T) current;
            }
            else if (current is T)
            {
                return (T) current;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
    #endregion

    public static void ShowToolTip(object sender, int closeAfterMS = 3000)
    {
        var frameworkElement = sender as FrameworkElement;
        var toolTip = frameworkElement.ToolTip;
        // A string tooltip is replaced by a ToolTip and stored back, so later calls reuse that
        // object.
        if (toolTip is string element)
            toolTip = frameworkElement.ToolTip = new ToolTip {Content = element};
        var toolTipTyped = toolTip as ToolTip;
        // Tooltips that are neither string nor ToolTip are not shown.
        if (toolTipTyped == null)
        {
            return;
        }

        void frameworkElement_MouseLeave(object sender2, System.EventArgs e)
        {
            toolTipTyped.IsOpen = false;
            // Each call adds its own handler, and each one removes itself on the first MouseLeave.
            frameworkElement.MouseLeave -= frameworkElement_MouseLeave;
        };
        toolTipTyped.IsOpen = true;
        frameworkElement.MouseLeave += frameworkElement_MouseLeave;
    }
}
