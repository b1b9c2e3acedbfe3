/*
 * Code-behind for a window where the user builds an ordered list of elevation layers to merge into
 * one combined surface. Layers arrive by drag and drop from outside the window, and the list is
 * reordered by internal drags that carry an InternalDragInfo. When the model reports a change to
 * List, onDataChanged combines a snapshot of the list on a BackgroundWorker and hands the result
 * to LayerAddDesignElevation as a temporary layer. _combineGeneration is incremented whenever a
 * pending result must be thrown away, so only the latest run's completion touches the UI. Closing
 * with OK keeps the result layer with the chosen surface type, and any other close deletes it.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonLib.HelperCode;
using CommonLib.HelperCode.Extensions;
using ControlLayerManagement.Commands;
using ControlLayerManagement.Models;
using MapLib;
using NGettext.Wpf;

namespace ControlCombineSurfaces
{
    public partial class WindowCombineSurfaces : Window
    {
        #region Constants/Delegates

        /// <summary>
        /// Compared against a squared distance, so a drag starts once the pointer has moved 5 units
        /// from the press point; e.g. a move of (3, 4) gives 9 + 16 = 25, which is not below the
        /// threshold, so the drag begins.
        /// </summary>
        private const int DRAG_DROP_MOVE_THRESHOLD2 = 25;
        private static Action _emptyDelegate = () => { };

        #endregion

        #region Member Variables

        /// <summary>
        /// Set only by the OK button; onClosed treats every other way of closing, including the
        /// title bar, as cancel.
        /// </summary>
        private bool _dialogResultOk;
        /// <summary>
        /// Temporary map layer holding the combined result, or null when there is none;
        /// deleteResultLayer resets it to null and the next successful combine assigns it again.
        /// </summary>
        private ElevationLayerVariables _existingCombinationLayer;
        /// <summary>
        /// Press state for starting an internal reorder drag; _dragPerformed stops a second drag
        /// from starting during the same press.
        /// </summary>
        private bool _mouseDown;
        private bool _dragPerformed;
        private Point _mouseDownPoint;
        /// <summary>
        /// Layer whose Border was pressed; startDrag wraps it in an InternalDragInfo.
        /// </summary>
        private ElevationLayerVariables _draggedLayer;
        /// <summary>
        /// Incremented each time a running combine should be ignored; each worker captures the
        /// value it started with, and its completion does nothing once the counter has moved on.
        /// </summary>
        private int _combineGeneration;

        #endregion

        #region Properties

        public WindowCombineSurfacesModel Model
        {
            get => (WindowCombineSurfacesModel)GetValue(SurfaceCombinationProperty);
            set => SetValue(SurfaceCombinationProperty, value);
        }

        /// <summary>
        /// Registered under the name Model; this value is separate from DataContext, which is what
        /// Data reads.
        /// </summary>
        public static readonly DependencyProperty SurfaceCombinationProperty = DependencyProperty.Register("Model", typeof(WindowCombineSurfacesModel), typeof(WindowCombineSurfaces), new PropertyMetadata(null));

        #endregion

        #region Data Context

        /// <summary>
        /// Returns the DataContext as the model, creating and installing an empty model when it is
        /// null or of another type, so callers never get null.
        /// </summary>
        private WindowCombineSurfacesModel Data
        {
            get
            {
                if (!(DataContext is WindowCombineSurfacesModel data))
                {
                    data = new WindowCombineSurfacesModel();
                    DataContext = data;
                }

                return data;
            }
        }
        #endregion

        #region Construction/destruction

        /// <summary>
        /// Passes null, so the call to Data in the other constructor installs a fresh empty model.
        /// </summary>
        public WindowCombineSurfaces() : this(null)
        {
        }

        public WindowCombineSurfaces(WindowCombineSurfacesModel data)
        {
            InitializeComponent();

            this.Closed += onClosed;

            DataContext = data;
            // Subscribing through Data rather than through the argument means a null argument is
            // replaced by a new model first, so the handler is attached to the model that ends up
            // as DataContext.
            Data.PropertyChanged += onDataChanged;
        }

        #endregion

        #region Event handlers

        private void onRemoveSelected(object sender, RoutedEventArgs args)
        {
            // Snapshot taken before the model removes anything, because removing items from the
            // bound list also changes SelectedItems.
            List<ElevationLayerVariables> selectedLayers = listboxList.SelectedItems.Cast<ElevationLayerVariables>().ToList();
            Data.RemoveFromList(selectedLayers);
        }

        private void onClear(object sender, RoutedEventArgs args)
        {
            Data.ClearList();
        }

        private void onDragEnterList(object sender, DragEventArgs args)
        {
            // Drops from outside carry LayerVariables; drops started by startDrag carry only an
            // InternalDragInfo, checked next. Either kind allows Move, and anything else shows the
            // no-drop cursor.
            List<LayerVariables> lstDroppedItems = args.Data.GetAll<LayerVariables>().ToList();

            LayerVariables droppedItem = lstDroppedItems.FirstOrDefault();

            // Attempt to get from InternalDragInfo (for internal drag drop from list)
            if (!lstDroppedItems.Any() && args.Data.GetData(typeof(InternalDragInfo)) is InternalDragInfo internalDragInfo)
            {
                droppedItem = internalDragInfo.Layer;
            }

            if (droppedItem != null)
            {
                args.Effects = DragDropEffects.Move;
            }
            else
            {
                args.Effects = DragDropEffects.None;
            }
        }

        private void onDropInList(object sender, DragEventArgs args)
        {
            var droppedItems = args.Data.GetAll<LayerVariables>();
            // Three cases: two or more external layers, a single external layer, or an internal
            // reorder that carries no LayerVariables at all.
            if (droppedItems.CountIsGreaterOrEqualTo(2))
            {
                // Special case. User selected more than one thing from the layers list and dropped them onto the combined surfaces list
                bool added = false;
                List<ElevationLayerVariables> items = droppedItems.OfType<ElevationLayerVariables>().ToList();
                // Reversed because each item is added to the top in turn, so the first dropped
                // item is the last one added.
                items.Reverse();
                foreach (ElevationLayerVariables L in items)
                {
                    bool draggedFromLayerList = Data.AddToTopOfList(L);
                    // Becomes true if at least one layer was accepted.
                    added |= draggedFromLayerList;
                }

                if (!added && droppedItems.Any())
                {
                    // Beep if not added
                    Beeper.Beep(470, 100);

                    if (items.Any(L => L.IsOverlay && L.SurfaceType == SurfaceType.DifferenceSurface))
                    {
                        MessageBox.Show("Overlay surfaces cannot be combined with other surfaces.", "Combine Surfaces", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                    else if (Data.List.Count > 0)
                    {
                        SurfaceType overallSrfType = ElevationLayerVariables.CombineSurfaceTypes(Data.List);
                        bool alreadyHasDifferenceSurface = items.Any(L => L.SurfaceType == SurfaceType.DifferenceSurface);
                        // Rejected when the drop holds a difference surface but the list does not
                        // combine to one, or when the list combines to a difference surface and
                        // any dropped item is not one; e.g. a list of difference surfaces plus one
                        // dropped design surface makes addingOverlay true and shows the message.
                        bool addingOverlay = droppedItems.Any(L => !(L is ElevationLayerVariables etmp && etmp.SurfaceType == SurfaceType.DifferenceSurface));
                        if ((alreadyHasDifferenceSurface && overallSrfType != SurfaceType.DifferenceSurface) || (overallSrfType == SurfaceType.DifferenceSurface && addingOverlay))
                        {
                            MessageBox.Show("Difference (cut/fill) surfaces can only be combined with other " +
                                "difference surfaces.", "Combine Surfaces", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }
                    }
                }

                // Reached when something was added or when neither message applied; hides the
                // empty-list hint.
                textblockDragLabel.Visibility = Visibility.Hidden;
            }
            else if (droppedItems.FirstOrDefault() is ElevationLayerVariables layer)
            {
                // Layers whose colour comes from ARGB image bytes are refused before any add is
                // attempted.
                if (layer.SourceColorIsARGBByte)
                {
                    MessageBoxHelper.Show(Translation._("Cannot combine image-based layers."), (Action<MessageBoxResult>)null);
                    return;
                }

                // Add new layer to top of list
                if (!Data.AddToTopOfList(layer))
                {
                    // Layer could not be added
                    Beeper.Beep(470, 100);
                }
                else
                {
                    textblockDragLabel.Visibility = Visibility.Hidden; // Visibly indicate at least one layer in list
                }
            }
            else
            {
                // Dragged from within list
                IEnumerable<InternalDragInfo> draggedItems = args.Data.GetAll<InternalDragInfo>();
                // Each drop is resolved by hit-testing the drop point: landing on an item moves
                // the dragged layer onto that item's layer, and landing anywhere else in the list
                // moves it to the bottom.
                foreach (InternalDragInfo dragInfo in draggedItems.ToList())
                {
                    // Get element the mouse is over when we drop
                    if (!(listboxList.InputHitTest(args.GetPosition(listboxList)) is FrameworkElement element))
                    {
                        continue;
                    }

                    // Get layer we're dropping onto
                    if (element.DataContext is ElevationLayerVariables e2dDropLayer)
                    {
                        ElevationLayerVariables draggedLayer = dragInfo.Layer;
                        moveLayer(draggedLayer, e2dDropLayer);
                    }
                    else
                    {
                        // Move To End
                        ElevationLayerVariables draggedLayer = dragInfo.Layer;
                        moveLayer(draggedLayer, null);
                    }
                }
            }
        }

        private void onDataChanged(object sender, PropertyChangedEventArgs args)
        {
            switch (args.PropertyName)
            {
                case "List":
                    // Fewer than two layers leave nothing to combine. Incrementing the generation
                    // makes a combine still running drop its result, and then any existing result
                    // layer is removed.
                    if (Data.List.Count < 2)
                    {
                        // Fewer than two layers -- we're done combining
                        ++_combineGeneration;
                        Data.BusyStatus.ShowBusyIndicator = false;
                        deleteResultLayer();
                        adjustPossibleOutputTypes();
                    }
                    else
                    {
                        // Combine list
                        Data.BusyStatus.BusyIndicatorText = "Combining...";
                        Data.BusyStatus.ShowBusyIndicator = true;

                        BackgroundWorker worker = new BackgroundWorker();
                        // This run's generation; a later list change or closing the window
                        // increments the counter, and this run's result is then ignored.
                        int generation = ++_combineGeneration;

                        // Copied on the UI thread so the worker combines a fixed set of layers
                        // even if the list changes while it runs.
                        List<ElevationLayerVariables> surfaces = new List<ElevationLayerVariables>(Data.List);
                        ElevationLayerVariables combinationLayer = null;
                        worker.DoWork += (s, a) =>
                        {
                            try
                            {
                                // Runs off the UI thread; any exception is swallowed and leaves
                                // combinationLayer null, which the completion handler treats as
                                // failure by deleting the result layer.
                                combinationLayer = ElevationLayerVariables.CombineSurfaces(surfaces);
                            }
                            catch
                            {
                            }
                        };

                        worker.RunWorkerCompleted += (s, a) =>
                        {
                            // RunWorkerCompleted is raised on the UI thread that started the
                            // worker. A stale run returns without touching the busy indicator,
                            // which the newer run now owns.
                            if (generation != _combineGeneration)
                                return;

                            Data.BusyStatus.ShowBusyIndicator = false;

                            if (combinationLayer != null)
                            {
                                combinationLayer.DisplayName = "Combination Surface";
                                combinationLayer.IsTemporaryLayer = true;
                                // The new layer is passed together with the current result layer,
                                // if any; _existingCombinationLayer is only assigned while it is
                                // null.
                                LayerAddDesignElevation.Execute(Tuple.Create(combinationLayer, _existingCombinationLayer, 0, true, (SerializableGridLayer)null), Data.MapControl);

                                if (_existingCombinationLayer == null)
                                {
                                    _existingCombinationLayer = combinationLayer;
                                }
                            }
                            else
                            {
                                deleteResultLayer();
                            }

                            // Runs after every current completion, success or failure, to bring
                            // the output-type radio buttons in line with the list.
                            adjustPossibleOutputTypes();
                        };

                        worker.RunWorkerAsync();
                    }
                    break;

                case "CombinationSurfaceType":
                    if (_existingCombinationLayer != null)
                    {
                        // Keeps the result layer's type in step with the radio button choice; OK
                        // applies the choice again when the window closes.
                        _existingCombinationLayer.SurfaceType = Data.CombinationSurfaceType;
                    }
                    break;
            }
        }

        private void adjustPossibleOutputTypes()
        {
            // An empty list leaves the radio buttons as they were.
            if (Data.List.Count == 0)
                return;

            // Original or design combinations allow only those two choices, since the remaining
            // parameters default to false; difference combinations allow difference or overlay;
            // any other type enables all four and selects overlay.
            SurfaceType overallSrfType = ElevationLayerVariables.CombineSurfaceTypes(Data.List);
            if (overallSrfType == SurfaceType.OriginalSurface)
            {
                // Works with design or original
                enableRadioButtons(true, true);
                radiobuttonOriginal.IsChecked = true;
            }
            else if (overallSrfType == SurfaceType.DesignSurface)
            {
                // Works with design or original
                enableRadioButtons(true, true);
                radiobuttonDesign.IsChecked = true;
            }
            else if (overallSrfType == SurfaceType.DifferenceSurface)
            {
                // Difference layers are always cut/fill
                enableRadioButtons(false, false, true, true);
                radiobuttonDifference.IsChecked = true;
            }
            else
            {
                enableRadioButtons(true, true, true, true);
                radiobuttonOverlay.IsChecked = true;
            }
        }

        private void enableRadioButtons(bool canBeOriginal = false, bool canBeDesign = false, bool canBeDifference = false, bool canBeOverlay = false)
        {
            radiobuttonOverlay.IsEnabled = canBeOverlay;

            radiobuttonOriginal.IsEnabled = canBeOriginal;

            radiobuttonDesign.IsEnabled = canBeDesign;

            radiobuttonDifference.IsEnabled = canBeDifference;
        }

        /// <summary>
        /// Removes the temporary result from the project's elevation layers through LayersDelete;
        /// does nothing when there is no result.
        /// </summary>
        private void deleteResultLayer()
        {
            if (_existingCombinationLayer == null)
                return;

            // First delete combination layer
            List<LayerVariables> deletedLayers = new List<LayerVariables>() { _existingCombinationLayer };
            LayersDelete.Execute(Tuple.Create(Data.ProjVars.ElevationLayers, deletedLayers), Data.MapControl);
            _existingCombinationLayer = null; // Reset so new one will be added next time
        }

        private void onOk(object sender, RoutedEventArgs args)
        {
            _dialogResultOk = true;
            Close();
        }

        private void onCancel(object sender, RoutedEventArgs args)
        {
            Close();
        }

        private void onClosed(object sender, EventArgs args)
        {
            // Invalidates any combine still running so its completion cannot add a layer after the
            // window has closed.
            ++_combineGeneration;
            if (_dialogResultOk)
            {
                if (_existingCombinationLayer != null)
                {
                    // OK turns the temporary result into a regular layer with the selected surface
                    // type.
                    _existingCombinationLayer.IsTemporaryLayer = false;
                    _existingCombinationLayer.SurfaceType = Data.CombinationSurfaceType;
                }
            }
            else
            {
                // Cancelled
                deleteResultLayer(); // Done before window closed
            }
        }

        private void onListMouseDown(object sender, MouseButtonEventArgs args)
        {
            _mouseDown = true;
            // Position relative to the window, the same reference onListMouseMove measures
            // against.
            _mouseDownPoint = args.GetPosition(this);
            _dragPerformed = false;
            if (sender is Border border)
            {
                // The pressed item's Border carries its layer as DataContext.
                _draggedLayer = border.DataContext as ElevationLayerVariables;
            }
        }

        private void onListMouseMove(object sender, MouseEventArgs args)
        {
            if (!_mouseDown)
            {
                return;
            }

            if (_dragPerformed)
            {
                return;
            }

            if (_draggedLayer is null)
            {
                return;
            }

            Point currentPosition = args.GetPosition(this);

            // A squared distance is compared against a squared threshold, so no square root is
            // needed.
            if (Math.Pow(currentPosition.X - _mouseDownPoint.X, 2) + Math.Pow(currentPosition.Y - _mouseDownPoint.Y, 2) < DRAG_DROP_MOVE_THRESHOLD2)
                return;

            // Set before the drag starts so further move events during the same press return
            // early.
            _dragPerformed = true;

            startDrag(args, _draggedLayer);
        }

        private void startDrag(MouseEventArgs args, ElevationLayerVariables layer)
        {
            DataObject data = new DataObject(typeof(InternalDragInfo), new InternalDragInfo(layer));

            Point mousePos = args.GetPosition(listboxList);

            // DoDragDrop blocks until the drop ends; the drop reaches onDropInList carrying only
            // InternalDragInfo, the single format in this DataObject.
            DragDrop.DoDragDrop(listboxList, data, DragDropEffects.Move);
        }

        private void onListMouseUp(object sender, MouseButtonEventArgs args)
        {
            // Ends the press; _dragPerformed is reset on the next press.
            _mouseDown = false;
        }

        private void moveLayer(ElevationLayerVariables movedLayer, ElevationLayerVariables movedOnLayer)
        {
            if (ReferenceEquals(movedLayer, movedOnLayer))
            {
                //  Dragged layer onto itself does nothing
                return;
            }

            // A null target comes from a drop outside any item and sends the layer to the bottom.
            if (movedOnLayer is null)
            {
                Data.MoveToBottomOfList(movedLayer);
            }
            else
            {
                Data.MoveLayer(movedLayer, movedOnLayer);
            }
        }

        private void onRemove(object sender, RoutedEventArgs e)
        {
            // Handler for a per-item control whose DataContext is the layer; layers no longer in
            // the list are skipped.
            if (sender is FrameworkElement element && element.DataContext is ElevationLayerVariables layer)
            {
                if (Data.List.Contains(layer))
                {
                    Data.List.Remove(layer);
                }
            }
        }

        #endregion
    }
}
