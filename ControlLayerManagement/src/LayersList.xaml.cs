/*
 * Shows the layer rows in a ListBox laid out by a WrapPanel and acts as the drop target for
 * reordering them, turning drops, Layers collection changes and clicks in the list into commands
 * on the Layers collection. LayerItem rows find this control as a visual ancestor to reach that
 * collection. On resize it works out how many columns of at most 120 px fit and sets ItemWidth and
 * the panel orientation to match.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ControlLayerManagement.Models;
using GongSolutions.Wpf.DragDrop;
using CommonLib.HelperCode;
using System;

namespace ControlLayerManagement
{
    /// <summary>
    /// Interaction logic for LayersList.xaml
    /// </summary>
    public partial class LayersList : UserControl, IDropTarget
	{
		public const double DEFAULT_COLUMN_WIDTH = 120.0d;
		public const double DEFAULT_ITEM_WIDTH = 120.0d;
		private static readonly int MAXTILEWIDTH = (int)DEFAULT_COLUMN_WIDTH;

		#region Dependency Properties

		/// <summary>
		/// The change callback moves the CollectionChanged subscription from the old collection to
		/// the new one; it runs only when a value is set, not for the default collection.
		/// </summary>
		public static readonly DependencyProperty ListOfLayersProperty =
			DependencyProperty.Register(
				nameof(Layers),
				typeof(LayerVariablesCollection),
				typeof(LayersList),
				new PropertyMetadata(new LayerVariablesCollection(), (s,e) => {
					if(e.NewValue is LayerVariablesCollection newLayerVariables)
					{
						newLayerVariables.CollectionChanged += ((LayersList)s).layersCollectionChanged;
					}
					if(e.OldValue is LayerVariablesCollection oldLayerVariables)
					{
						oldLayerVariables.CollectionChanged -= ((LayersList)s).layersCollectionChanged;
					}
				}));

		public LayerVariablesCollection Layers
		{
			get { return (LayerVariablesCollection)GetValue(ListOfLayersProperty); }
			set { SetValue(ListOfLayersProperty, value); }
		}

		private void layersCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Every collection change runs LayerMove with source and target index both 0.
			Commands.LayerMove.Execute(Tuple.Create(Layers, 0, 0), this);
		}

		#endregion

		#region Methods

		public LayersList()
		{
			InitializeComponent();
			SizeChanged += new SizeChangedEventHandler(onSizeChanged);
		}
		#endregion

		#region ItemWidth

		public static readonly DependencyProperty ItemWidthProperty =
			DependencyProperty.Register(
				nameof(ItemWidth),
				typeof(double),
				typeof(LayersList),
				new PropertyMetadata(LayersList.DEFAULT_ITEM_WIDTH));

		public double ItemWidth
		{
			get { return (double)GetValue(ItemWidthProperty); }
			set { SetValue(ItemWidthProperty, value); }
		}

		#endregion

		#region Event Handlers
		void IDropTarget.DragOver(IDropInfo dropInfo)
		{
			// Drop effects and the insertion marker come from the library's default handler.
			GongSolutions.Wpf.DragDrop.DragDrop.DefaultDropHandler.DragOver(dropInfo);
		}

		void IDropTarget.Drop(IDropInfo dropInfo)
		{
			int oldIndex = dropInfo.DragInfo.SourceIndex;
			int insertIndex = dropInfo.InsertIndex;
			// InsertIndex counts positions before the dragged item is removed, so a downward move
			// subtracts one: an item at 1 dropped before item 4 gets insert index 4 and lands at
			// 3; dropping it just below itself gives 2, which becomes 1 and is a no-op.
			if(insertIndex > oldIndex)
			{
				--insertIndex;
			}

			if(oldIndex == insertIndex)
			{
				return;
			}

			if(dropInfo.Data is LayerVariables)
			{
				Commands.LayerMove.Execute(Tuple.Create(Layers, oldIndex, insertIndex), this);
				return;
			}
			if(dropInfo.Data is System.Collections.Generic.IEnumerable<object> draggedLayers)
			{
				System.Collections.Generic.IEnumerable<LayerVariables> draggedLayerVariables =
					draggedLayers.OfType<LayerVariables>();
				// Each item is moved from its current index to the same insertIndex; reversing the
				// order for upward moves keeps the dragged items in their original relative order.
				if(insertIndex <= oldIndex)
				{
					draggedLayerVariables = draggedLayerVariables.Reverse();
				}

				foreach(LayerVariables layerVariables in draggedLayerVariables)
				{
					Commands.LayerMove.Execute(Tuple.Create(Layers, Layers.IndexOf(layerVariables), insertIndex), this);
				}
			}
		}

		private void onSizeChanged(object sender, SizeChangedEventArgs args)
        {
            // Width available to items excludes the vertical scrollbar when shown, clamped at
            // zero.
            bool hasVerticalScrollbar = UIHelper.FindChild<ScrollViewer>(LayersListBox).ComputedVerticalScrollBarVisibility == Visibility.Visible;
            double actualListWidth = this.ActualWidth - (hasVerticalScrollbar ? SystemParameters.ScrollWidth : 0.0d);
            if(actualListWidth < 0.0d)
            {
                actualListWidth = 0.0d;
            }
            int columns = (int)System.Math.Floor(actualListWidth / MAXTILEWIDTH);
			// At least one column; with a single column the WrapPanel switches to vertical.
			if(columns == 0)
			{
				++columns;
			}

			double itemWidth = actualListWidth / (double)columns;

            WrapPanel wp = UIHelper.FindChild<WrapPanel>(LayersListBox);
            wp.Orientation = (columns > 1 ? Orientation.Horizontal : Orientation.Vertical);

            // E.g. 370 px with no scrollbar: 3 columns, 123.33 each, floored to 123 minus 2 gives
            // 121.
            ItemWidth = System.Math.Floor(itemWidth) - 2;
		}

		private void clearSelection(object sender, MouseButtonEventArgs e)
		{
            if(this.Layers != null)
            {
                // With Ctrl held every layer is selected, otherwise the selection is cleared.
                if(Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    Commands.SelectAll.Execute(this.Layers, this);
                }
                else
                {
                    Commands.SelectNone.Execute(this.Layers, this);
                }
            }
		}

		private void invertSelection(object sender, MouseButtonEventArgs e)
		{
			this.Layers.InvertSelection();
		}

		private void layerItem_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Stops the row's mouse-down from routing further up.
			e.Handled = true;
		}

		private void layersListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Keeps the ListBox selection change from bubbling to ancestors.
			e.Handled = true;
		}
		#endregion
	}
}
