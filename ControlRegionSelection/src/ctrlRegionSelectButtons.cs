/*
 * Partial WPF user control that turns map gestures and toolbar commands into cell selections on
 * active elevation grids, then draws the result back on the map. Each layer's Selection is a
 * BitArray indexed row-major as y * columnCount + x. The column count comes from
 * Grid.GetLength(0), and row 0 is the top edge of the layer envelope. Rectangle, polygon and
 * magic-wand handlers build a cell mask and merge it into the layer with Replace, Add or Subtract.
 * The collapse, contract, expand, edge-buffer and invert commands rewrite the existing selection.
 * Most paths end in ApplyBitArrays, which turns each selection into boundary rings for
 * MapControl.SetSelectionLayer and fills ListOfSelectedValues; that property's change callback
 * derives SelectionStats. Within this file, the MapControl events are hooked up in setMapperSnap,
 * which runs whenever one of the SelectToolIs* flags turns true.
 */
using CommonLib;
using CommonLib.HelperCode;
using ControlLayerManagement;
using ControlLayerManagement.Models;
using Mapper;
using Mapper.HelperCode;
using MapLib;
using Shapes2DHelper;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TwoDTree.Double;
using MapControl = Mapper.MapControl;
using Units = CommonLib.HelperCode.Units;
using WinPoint = System.Windows.Point;
using WinRect = System.Windows.Rect;
using WinSize = System.Windows.Size;

namespace ControlRegionSelection
{
    public partial class ctrlRegionSelectButtons :
        UserControl
    {
        /// <summary>
        /// Runs when the map reports that its selection changed. It reads the map's current
        /// boundary rings and recomputes the selected values and statistics from them. While no
        /// layers are bound it does nothing, and no SelectionChangedEvent is raised.
        /// </summary>
        private void mapper_SelectionChangedEvent(object sender, EventArgs e)
        {
            if (ElevationLayers != null)
            {
                var boundaries = MapControl.GetSelectionBoundaries();
                setSelectionUsingBoundaries(ElevationLayers, boundaries);
            }
        }

        /// <summary>
        /// Routes a clear from the map through the routed SelectNoneCommand, with this control as
        /// target, instead of calling SelectNone directly. Whatever CommandBinding handles that
        /// command for this element therefore decides whether the clear runs, subject to
        /// SelectNoneCommandCanExecute.
        /// </summary>
        private void mapControl_SelectionClearedEvent(object sender, EventArgs e)
        {
            SelectNoneCommand.Execute(null, this);
        }
        private void mapControl_RectangleAreaSelectedEvent(object sender, Mapper.MapControl.OnRectangleAreaSelectedEventArgs e)
        {
            // Modifier mapping: exactly Shift adds and exactly Control subtracts. Anything else
            // replaces, including no key or Shift and Control held together, because that combined
            // flag value equals neither single key. The polygon and magic-wand handlers repeat the
            // same mapping.
            SelectionType selType = e.ModifierKeysKeyDown == ModifierKeys.Shift
                ? SelectionType.Add
                : e.ModifierKeysKeyDown == ModifierKeys.Control
                    ? SelectionType.Subtract
                    : SelectionType.Replace;
            // The rectangle and the mode are packed into one Tuple because RoutedCommand.Execute
            // carries a single parameter object.
            var arg = Tuple.Create<WinRect, SelectionType>(e.Rectangle, selType);
            Commands.SelectRectangleArea.Execute(arg, this);
        }
        /// <summary>
        /// Selects the grid cells under a map-space rectangle on every active, non-temporary layer
        /// and merges them into that layer's Selection according to selectionType. On Replace, a
        /// layer the rectangle misses is cleared to null. On Add or Subtract, a layer it misses is
        /// left as it was. After the loop, CollapseSelectionsToFields drops background cells and
        /// redraws the map.
        /// </summary>
        public void SelectRectangleArea(
            LayerVariablesCollection elevationLayers,
            WinRect rectangle,
            SelectionType selectionType)
        {
            if (elevationLayers == null) { return; }
            // Inactive and temporary layers are skipped, so their current selection stays as it
            // was.
            var layers = from rl in elevationLayers where rl.IsActive && !rl.IsTemporaryLayer select rl;

            foreach (ElevationLayerVariables layer in layers)
            {
                SerializableGridLayer gridLayer = layer.GridLayer;
                var grid = gridLayer.Grid;
                // Dimension 0 is the column count and dimension 1 the row count. Every grid access
                // in this file follows that convention, as grid[column, row].
                int colCount = gridLayer.Grid.GetLength(0);
                int rowCount = gridLayer.Grid.GetLength(1);
                double pixSize = gridLayer.PixelSize;
                // The envelope is the layer's map extent. Origin becomes its minimum corner
                // (envelope.X, envelope.Y). Rows are counted downward from the maximum y,
                // envelope.Y + envelope.Height, which is why the row offset below is measured from
                // that top edge.
                WinRect envelope = new(
                    gridLayer.Origin,
                    new WinSize(grid.GetLength(0) * pixSize, grid.GetLength(1) * pixSize));

                if (GeoRectangle.ContainsAnyPartOf(envelope, rectangle))
                {
                    // Worked example: origin (100, 200), pixSize 10, grid 50 x 40, so the envelope
                    // spans x 100..600 and y 200..600. A rectangle at X 150, Y 500, width 100,
                    // height 50 gives minWinCol = 5. It gives minWinRow = (600 - 550) / 10 = 5,
                    // maxWinCol = min(50, 5 + 10) = 15 and maxWinRow = min(40, 5 + 5) = 10. That
                    // selects columns 5..14 and rows 5..9. Convert.ToInt32 rounds to the nearest
                    // integer rather than truncating.
                    int minWinCol = Convert.ToInt32((rectangle.X - envelope.X) / pixSize);
                    int startWinCol = minWinCol < 0 ? 0 : minWinCol;
                    int minWinRow = Convert.ToInt32((envelope.Y + envelope.Height - (rectangle.Y + rectangle.Height)) / pixSize);
                    int startWinRow = minWinRow < 0 ? 0 : minWinRow;
                    // A negative start offset is clamped to 0 and its overhang is taken off the
                    // span. For example, X = 80 with width 100 gives minWinCol = -2 and
                    // startWinCol = 0, so maxWinCol = min(50, 0 + 10 - 2) = 8. That covers map x
                    // 100..180. The Math.Min with the column and row counts clips the far side to
                    // the grid.
                    int maxWinCol = Convert.ToInt32(Math.Min(colCount, startWinCol + rectangle.Width / pixSize + Math.Min(minWinCol, 0)));
                    int maxWinRow = Convert.ToInt32(Math.Min(rowCount, startWinRow + rectangle.Height / pixSize + Math.Min(minWinRow, 0)));
                    // The mask always spans the whole grid, one bit per cell, so its length
                    // matches the layer's Selection as combineBitArrays requires.
                    BitArray bits = new(grid.Length);

                    for (int y = startWinRow; y < maxWinRow; y++)
                    {
                        // Row-major offset of row y. Adding x gives the bit for cell [x, y].
                        int yOffset = y * colCount;

                        for (int x = startWinCol; x < maxWinCol; x++)
                        {
                            bits[yOffset + x] = true;
                        }
                    }
                    BitArray origBits = layer.Selection;
                    // combineBitArrays may change origBits in place and return that same instance.
                    layer.Selection = combineBitArrays(origBits, bits, selectionType);
                }
                else if (selectionType == SelectionType.Replace)
                {
                    // Replace means "only what the rectangle covers". A layer the rectangle misses
                    // therefore ends up with no selection at all, rather than an empty array.
                    layer.Selection = null;
                }
            }
            // Trims every active layer's selection to data cells and redraws the map once for all
            // layers.
            CollapseSelectionsToFields(elevationLayers);
        }

        /// <summary>
        /// Receives a finished polygon gesture from the map and runs SelectPolygonArea through the
        /// routed command. The mode is chosen by the modifier keys, as in the rectangle handler.
        /// </summary>
        private void mapControl_PolygonAreaSelectedEvent(object sender, Mapper.MapControl.OnPolygonAreaSelectedEventArgs e)
        {
            SelectionType selType = e.ModifierKeysKeyDown == ModifierKeys.Shift
                ? SelectionType.Add
                : e.ModifierKeysKeyDown == ModifierKeys.Control
                    ? SelectionType.Subtract
                    : SelectionType.Replace;

            // An empty boundary ends the gesture without executing the command, so no layer
            // changes.
            if (!e.Boundary.Any())
            {
                return;
            }
            var arg = Tuple.Create<List<WinPoint>, SelectionType>(e.Boundary, selType);
            // Any exception from the command, such as the BitArray length mismatch thrown by
            // combineBitArrays, is sent to telemetry and shown in a message box. It does not
            // propagate out of the map's event.
            try
            {
                Commands.SelectPolygonArea.Execute(arg, this);
            }
            catch (Exception ex)
            {
                Telemetry.TrackException(ex);
                System.Windows.MessageBox.Show(ex.Message, "Problem selecting area", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        /// <summary>
        /// Polygon counterpart of SelectRectangleArea. It returns early for a null collection, a
        /// null boundary or fewer than three vertices, since those cannot enclose an area. The loop
        /// and the final collapse read the control's ElevationLayers property; the elevationLayers
        /// parameter is only tested for null.
        /// </summary>
        public void SelectPolygonArea(
            LayerVariablesCollection elevationLayers,
            List<WinPoint> boundary,
            SelectionType selectionType)
        {
            if (elevationLayers == null) { return; }
            if (boundary == null) { return; }
            if (boundary.Count < 3) { return; }
            var layers = from rl in ElevationLayers where rl.IsActive && !rl.IsTemporaryLayer select rl;

            foreach (ElevationLayerVariables layer in layers)
            {
                SerializableGridLayer gridLayer = layer.GridLayer;
                var grid = gridLayer.Grid;
                double pixSize = gridLayer.PixelSize;
                WinRect envelope = new(
                    gridLayer.Origin,
                    new WinSize(grid.GetLength(0) * pixSize, grid.GetLength(1) * pixSize));
                // The grid extent is written as a closed four-corner ring so that
                // PolygonMath.RingsIntersect can compare it with the drawn boundary ring.
                List<WinPoint> gridEnvelope = new()
                {
                    new WinPoint(envelope.X, envelope.Y),
                    new WinPoint(envelope.X + envelope.Width, envelope.Y),
                    new WinPoint(envelope.X + envelope.Width, envelope.Y + envelope.Height),
                    new WinPoint(envelope.X, envelope.Y + envelope.Height),
                };

                if (PolygonMath.RingsIntersect(gridEnvelope, boundary))
                {
                    // RasterMorphs.GetPolygonBitArrayByScanline builds the whole-grid cell mask
                    // for the polygon over this layer's envelope. The mask is merged exactly as in
                    // the rectangle path.
                    BitArray bits = RasterMorphs.GetPolygonBitArrayByScanline(grid, envelope, boundary);
                    BitArray origBits = layer.Selection;
                    layer.Selection = combineBitArrays(origBits, bits, selectionType);
                }
                else if (selectionType == SelectionType.Replace)
                {
                    layer.Selection = null;
                }
            }
            CollapseSelectionsToFields(ElevationLayers);
        }

        /// <summary>
        /// Receives the map point picked for the magic wand, in map coordinates (location_Real),
        /// and runs SelectMagicWandArea through the routed command.
        /// </summary>
        private void mapper_MagicWandInitialPointSelectedEvent(object sender, Mapper.MapControl.OnPointPickedEventArgs e)
        {
            SelectionType selType = e.ModifierKeysKeyDown == ModifierKeys.Shift
                ? SelectionType.Add
                : e.ModifierKeysKeyDown == ModifierKeys.Control
                    ? SelectionType.Subtract
                    : SelectionType.Replace;
            var arg = Tuple.Create<WinPoint, SelectionType>(e.location_Real, selType);
            Commands.SelectMagicWandArea.Execute(arg, this);
        }
        /// <summary>
        /// Flood-selects cells around a map point on the first active, non-temporary layer whose
        /// grid contains that point. Later layers are not examined. Unlike the rectangle and
        /// polygon paths, it redraws without calling CollapseSelectionsToFields.
        /// </summary>
        public void SelectMagicWandArea(
            LayerVariablesCollection elevationLayers,
            WinPoint location,
            SelectionType selectionType)
        {
            if (elevationLayers == null) { return; }
            var layers = from rl in elevationLayers where rl.IsActive && !rl.IsTemporaryLayer select rl;

            foreach (ElevationLayerVariables layer in layers)
            {
                SerializableGridLayer gridLayer = layer.GridLayer;
                double[,] grid = gridLayer.Grid;

                // GridHelpers.GetGridLocation converts the map point to a column and row in this
                // layer's grid. The range test below rejects points that fall outside the grid,
                // including negative results.
                Point<int> gridLoc = GridHelpers.GetGridLocation(
                    new WinRect(
                        gridLayer.Origin,
                        new WinSize(gridLayer.Grid.GetLength(0) * gridLayer.PixelSize, gridLayer.Grid.GetLength(1) * gridLayer.PixelSize)),
                    grid, location);
                if (gridLoc.X >= 0 && gridLoc.X <= (grid.GetLength(0) - 1) && gridLoc.Y >= 0 && gridLoc.Y <= (grid.GetLength(1) - 1))
                {
                    // The flood starts from the picked cell. It uses MagicWandTolerance, which
                    // updateTolerances resets to a tenth of the active data range, and
                    // MagicWandIsContiguous, which controls whether only connected cells are
                    // taken.
                    BitArray bits = GridHelpers.GetSelectedBitArrayUsingFlood(
                        grid,
                        gridLoc,
                        MagicWandTolerance,
                        MagicWandIsContiguous);

                    // Leaving the loop after the first hit means that where layers overlap, only
                    // the earliest matching layer in the collection is changed.
                    applyBitArray(layer, bits, selectionType); break; // this is so that only one layer is selected;
                }
            }
            // One redraw covers all layers after the single layer has been changed.
            applyBitArrays();
        }

        /// <summary>
        /// Opens the tool menu on a left-button press, placed below the element, so a plain click
        /// shows the menu that a WPF ContextMenu would otherwise show only on right click.
        /// </summary>
        private void gridChooseSelectionTool_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            gridChooseSelectionTool.ContextMenu.PlacementTarget = gridChooseSelectionTool;
            gridChooseSelectionTool.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            gridChooseSelectionTool.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// Each slider change rewrites only its own distance label.
        /// </summary>
        private void sliderContract_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            updateContractDistanceDisplay();
        }

        private void sliderExpand_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            updateExpandDistanceDisplay();
        }

        private void sliderBuffer_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            updateBufferDistanceDisplay();
        }
        /// <summary>
        /// The order matters. setMapperSnap first hooks up the map events and snap raster.
        /// ToolSelected listeners are then told. Telemetry is recorded last, naming the tool from
        /// button visibility, which the tool callbacks set before they call this method.
        /// </summary>
        private void raiseToolSelectedEvent()
        {
            setMapperSnap();
            ToolSelected?.Invoke(this, new EventArgs());
            Telemetry.TrackFunctionUsage("Selection Tools", selectedToolName());
        }
        /// ---------------------------------------------------------------
        /// <summary>
        /// Get the name of the selected selection tool. Used for telemetry.
        /// </summary>
        /// <returns>name of selection tool.</returns>
        /// ---------------------------------------------------------------
        private string? selectedToolName()
        {
            // The first visible button in this order wins. After a tool callback runs, only that
            // tool's button has been made visible.
            if (buttonSelectRectangle.Visibility == System.Windows.Visibility.Visible)
            {
                return buttonSelectRectangle.Name;
            }
            else if (buttonSelectCircle.Visibility == System.Windows.Visibility.Visible)
            {
                return buttonSelectCircle.Name;
            }
            else if (buttonSelecPointToPoint.Visibility == System.Windows.Visibility.Visible)
            {
                return buttonSelecPointToPoint.Name;
            }
            else if (buttonSelectFreehand.Visibility == System.Windows.Visibility.Visible)
            {
                return buttonSelectFreehand.Name;
            }
            else if (buttonSelectMagicWand.Visibility == System.Windows.Visibility.Visible)
            {
                return buttonSelectMagicWand.Name;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Global Settings
        /// </summary>
        public GlobalProperties Settings
        {
            get { return (GlobalProperties)GetValue(SettingsProperty); }
            set { SetValue(SettingsProperty, value); }
        }

        // Using a DependencyProperty as the backing store for Settings.
        // This enables animation, styling, binding, etc.
        public static readonly DependencyProperty SettingsProperty =
            DependencyProperty.Register("Settings", typeof(GlobalProperties), typeof(ctrlRegionSelectButtons),
                                        new UIPropertyMetadata(null));

        /// <summary>
        /// Surface layers.
        /// </summary>
        public LayerVariablesCollection ElevationLayers
        {
            get { return (LayerVariablesCollection)GetValue(ElevationLayersProperty); }
            set { SetValue(ElevationLayersProperty, value); }
        }

        /// <summary>
        /// Surface Layers
        /// </summary>
        public static readonly DependencyProperty ElevationLayersProperty =
            DependencyProperty.Register("ElevationLayers", typeof(LayerVariablesCollection), typeof(ctrlRegionSelectButtons),
                                        new FrameworkPropertyMetadata(null, new PropertyChangedCallback(ElevationLayersPropertyChanged)));

        /// <summary>
        /// Runs when a new layer collection is bound. A non-null collection gets its magic-wand
        /// tolerance and distance labels recomputed. The CollectionChanged handler is removed
        /// before it is added, so binding the same collection again leaves one subscription.
        /// Setting null changes nothing here.
        /// </summary>
        public static void ElevationLayersPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                ctrlRegionSelectButtons control = (ctrlRegionSelectButtons)d;
                control.updateTolerances();
                control.updateDistanceDisplay();
                control.ElevationLayers.CollectionChanged -= control.elevationLayers_CollectionChanged;
                control.ElevationLayers.CollectionChanged += control.elevationLayers_CollectionChanged;
            }
        }

        /// <summary>
        /// Keeps the magic-wand tolerance in step with layers being added, removed or replaced in
        /// the bound collection.
        /// </summary>
        private void elevationLayers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (ElevationLayers != null)
            {
                updateTolerances();
            }
        }

        /// <summary>
        /// Indicates whether surface layers are required by the selection commands.
        /// </summary>
        public bool ElevationLayersRequired
        {
            // Defaults to true. Several CanExecute handlers use it to decide whether a missing
            // layer collection disables their command.
            get { return (bool)GetValue(ElevationLayersRequiredProperty); }
            set { SetValue(ElevationLayersRequiredProperty, value); }
        }

        /// <summary>
        /// Backing store for ElevationLayersRequired.
        /// </summary>
        public static readonly DependencyProperty ElevationLayersRequiredProperty =
            DependencyProperty.Register("ElevationLayersRequired", typeof(bool), typeof(ctrlRegionSelectButtons),
                                        new UIPropertyMetadata(true));

        /// <summary>
        /// Boolian array indicating selected positions in grid.
        /// </summary>
        public BitArray SelectedBitArray
        {
            // Read by getSelectedValues as a row-major cell mask. The ListOfSelectedValues
            // callback sets it to null when that list becomes null.
            get { return (BitArray)GetValue(SelectedBitArrayProperty); }
            set { SetValue(SelectedBitArrayProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SelectedBitArray.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SelectedBitArrayProperty =
            DependencyProperty.Register("SelectedBitArray", typeof(BitArray), typeof(ctrlRegionSelectButtons),
                                        new UIPropertyMetadata(null));

        /// <summary>
        /// List of values of selection
        /// </summary>
        public List<double> ListOfSelectedValues
        {
            get { return (List<double>)GetValue(ListOfSelectedValuesProperty); }
            set { SetValue(ListOfSelectedValuesProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ListOfSelectedValues.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ListOfSelectedValuesProperty =
            DependencyProperty.Register("ListOfSelectedValues", typeof(List<double>), typeof(ctrlRegionSelectButtons),
                                        new PropertyMetadata(null, new PropertyChangedCallback(listOfSelectedValues_PropertyChanged)));

        /// <summary>
        /// Derives the statistics from the selected values. A null list clears the grid indices,
        /// the bit array and the statistics. A non-empty list builds a new DataStatistics. An empty
        /// list sets only the statistics to null and leaves the other two properties unchanged.
        /// </summary>
        private static void listOfSelectedValues_PropertyChanged(
            DependencyObject dobj,
            DependencyPropertyChangedEventArgs e)
        {
            // Compares the old and new objects by reference, so any newly created list, even one
            // with equal contents, counts as a change.
            if (e.NewValue != e.OldValue)
            {
                if (e.NewValue == null)
                {
                    (dobj as ctrlRegionSelectButtons).ListOfSelectedGridIndices = null;
                    (dobj as ctrlRegionSelectButtons).SelectedBitArray = null;
                    (dobj as ctrlRegionSelectButtons).SelectionStats = null;
                }
                else
                {
                    (dobj as ctrlRegionSelectButtons).SelectionStats =
                        (e.NewValue as List<double>).Count > 0
                            ? new DataStatistics(e.NewValue as List<double>)
                            : null;
                }
            }
        }

        /// <summary>
        /// List of stats of selection
        /// </summary>
        public DataStatistics SelectionStats
        {
            get { return (DataStatistics)GetValue(SelectionStatsProperty); }
            set { SetValue(SelectionStatsProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SelectionStats.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SelectionStatsProperty =
            DependencyProperty.Register("SelectionStats", typeof(DataStatistics), typeof(ctrlRegionSelectButtons),
                                        new UIPropertyMetadata(null));

        /// <summary>
        /// One to manny list of indices into the surface layers that indicate the cells where were the selected values were found
        /// </summary>
        public List<uint> ListOfSelectedGridIndices
        {
            // Set to null by the ListOfSelectedValues callback whenever that list becomes null.
            get { return (List<uint>)GetValue(ListOfSelectedGridIndicesProperty); }
            set { SetValue(ListOfSelectedGridIndicesProperty, value); }
        }

        // Using a DependencyProperty as the backing store for ListOfSelectedGridIndices.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty ListOfSelectedGridIndicesProperty =
            DependencyProperty.Register("ListOfSelectedGridIndices", typeof(List<uint>), typeof(ctrlRegionSelectButtons),
                                        new UIPropertyMetadata(null));

        /// <summary>
        /// Map control to work with.
        /// </summary>
        public MapControl MapControl
        {
            get { return (MapControl)GetValue(MapControlProperty); }
            set { SetValue(MapControlProperty, value); }
        }

        // Using a DependencyProperty as the backing store for MapControl.
        // This enables animation, styling, binding, etc.
        public static readonly DependencyProperty MapControlProperty =
            DependencyProperty.Register("MapControl", typeof(MapControl), typeof(ctrlRegionSelectButtons),
                                        new UIPropertyMetadata(null));

        /// <summary>
        /// Used to pass selection tolerance between cotnrol and main window
        /// </summary>
        public double MagicWandTolerance
        {
            // Defaults to 0.0. updateTolerances overwrites it whenever the active layers change,
            // replacing any value set earlier.
            get { return (double)GetValue(MagicWandToleranceProperty); }
            set { SetValue(MagicWandToleranceProperty, value); }
        }

        // Using a DependencyProperty as the backing store for MagicWandTolerance.
        // This enables animation, styling, binding, etc.
        public static readonly DependencyProperty MagicWandToleranceProperty =
            DependencyProperty.Register("MagicWandTolerance", typeof(double), typeof(ctrlRegionSelectButtons),
                                        new UIPropertyMetadata(0.0));

        /// <summary>
        /// Whether the magic wand selects only cells connected to the picked cell
        /// </summary>
        public bool MagicWandIsContiguous
        {
            // Defaults to true, so the flood keeps to cells connected to the picked cell unless
            // this is turned off.
            get { return (bool)GetValue(MagicWandIsContiguousProperty); }
            set { SetValue(MagicWandIsContiguousProperty, value); }
        }

        // Using a DependencyProperty as the backing store for MagicWandIsContiguous.
        // This enables animation, styling, binding, etc.
        public static readonly DependencyProperty MagicWandIsContiguousProperty =
            DependencyProperty.Register("MagicWandIsContiguous", typeof(bool), typeof(ctrlRegionSelectButtons),
                                        new UIPropertyMetadata(true));

        /// <summary>
        /// Identifies that rectangle selections are supported.
        /// </summary>
        public bool SelectToolIsRectangle
        {
            get { return (bool)GetValue(SelectToolIsRectangleProperty); }
            set { SetValue(SelectToolIsRectangleProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SelectToolIsRectangle.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SelectToolIsRectangleProperty =
            DependencyProperty.Register("SelectToolIsRectangle", typeof(bool), typeof(ctrlRegionSelectButtons),
                new PropertyMetadata(false, new PropertyChangedCallback(selectToolIsRectangle_PropertyChanged)));

        /// <summary>
        /// Turning the rectangle tool on shows only its button, raises the tool event (which hooks
        /// up the map events) and sets the box cursor. Turning it off resets the cursor and deletes
        /// the map's inspection area only when IsSelectionToolActive is false. If another tool flag
        /// is still true, that tool's cursor is kept. Turning a tool on does not reset the other
        /// four flags.
        /// </summary>
        private static void selectToolIsRectangle_PropertyChanged(
            DependencyObject dobj,
            DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                if ((bool)e.NewValue)
                {
                    (dobj as ctrlRegionSelectButtons).buttonSelectRectangle.Visibility = System.Windows.Visibility.Visible;
                    (dobj as ctrlRegionSelectButtons).buttonSelectCircle.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelecPointToPoint.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelectFreehand.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelectMagicWand.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).raiseToolSelectedEvent();

                    (dobj as ctrlRegionSelectButtons).MapControl.TypeOfCursor = MappingCursorType.InspectBox;
                }
                else if ((dobj as ctrlRegionSelectButtons) is ctrlRegionSelectButtons && !(dobj as ctrlRegionSelectButtons).IsSelectionToolActive)
                {
                    (dobj as ctrlRegionSelectButtons).MapControl.TypeOfCursor = MappingCursorType.Default;
                    (dobj as ctrlRegionSelectButtons).MapControl.DeleteInspectionAreaLayer();
                }
            }
        }

        /// <summary>
        /// returns false if no tool
        /// </summary>
        public bool IsSelectionToolActive
        {
            // Computed from the five tool flags on each read. It is not a dependency property, so
            // bindings get no change notification for it.
            get { return SelectToolIsRectangle || SelectToolIsCircle || SelectToolIsPointToPoint || SelectToolIsFreehand || SelectToolIsMagicWand; }
        }

        /// <summary>
        /// clears selected tool
        /// </summary>
        public void DeactivateSelectionTool()
        {
            // Clears only the first flag that is true, in the order rectangle, circle,
            // point-to-point, freehand, magic wand. UnselectAll clears all five.
            if (SelectToolIsRectangle)
            {
                SelectToolIsRectangle = false;
            }
            else if (SelectToolIsCircle)
            {
                SelectToolIsCircle = false;
            }
            else if (SelectToolIsPointToPoint)
            {
                SelectToolIsPointToPoint = false;
            }
            else if (SelectToolIsFreehand)
            {
                SelectToolIsFreehand = false;
            }
            else if (SelectToolIsMagicWand)
            {
                SelectToolIsMagicWand = false;
            }
        }

        /// <summary>
        /// Identifies that the circle selection tool is supported.
        /// </summary>
        public bool SelectToolIsCircle
        {
            get { return (bool)GetValue(SelectToolIsCircleProperty); }
            set { SetValue(SelectToolIsCircleProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SelectToolIsCircle.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SelectToolIsCircleProperty =
            DependencyProperty.Register("SelectToolIsCircle", typeof(bool), typeof(ctrlRegionSelectButtons),
                new PropertyMetadata(false, new PropertyChangedCallback(selectToolIsCircle_PropertyChanged)));

        /// <summary>
        /// Circle-tool counterpart of the rectangle callback. It uses the InspectCircle cursor and
        /// follows the same rule for resetting the cursor when turned off.
        /// </summary>
        private static void selectToolIsCircle_PropertyChanged(
            DependencyObject dobj,
            DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                if ((bool)e.NewValue)
                {
                    (dobj as ctrlRegionSelectButtons).buttonSelectRectangle.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelectCircle.Visibility = System.Windows.Visibility.Visible;
                    (dobj as ctrlRegionSelectButtons).buttonSelecPointToPoint.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelectFreehand.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelectMagicWand.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).raiseToolSelectedEvent();

                    (dobj as ctrlRegionSelectButtons).MapControl.TypeOfCursor = MappingCursorType.InspectCircle;
                }
                else if ((dobj as ctrlRegionSelectButtons) is ctrlRegionSelectButtons && !(dobj as ctrlRegionSelectButtons).IsSelectionToolActive)
                {
                    (dobj as ctrlRegionSelectButtons).MapControl.TypeOfCursor = MappingCursorType.Default;
                    (dobj as ctrlRegionSelectButtons).MapControl.DeleteInspectionAreaLayer();
                }
            }
        }

        /// <summary>
        /// Deactivates all selection tools.
        /// </summary>
        public void UnselectAll()
        {
            // Only assignments that actually change a flag run its callback. Once the last true
            // flag is cleared, that callback finds no active tool and resets the cursor and
            // inspection area.
            SelectToolIsRectangle = false;
            SelectToolIsCircle = false;
            SelectToolIsPointToPoint = false;
            SelectToolIsFreehand = false;
            SelectToolIsMagicWand = false;
        }

        /// <summary>
        /// Identifies that the point to point selection tool is supported.
        /// </summary>
        public bool SelectToolIsPointToPoint
        {
            get { return (bool)GetValue(SelectToolIsPointToPointProperty); }
            set { SetValue(SelectToolIsPointToPointProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SelectToolIsPointToPoint.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SelectToolIsPointToPointProperty =
            DependencyProperty.Register("SelectToolIsPointToPoint", typeof(bool), typeof(ctrlRegionSelectButtons),
                new PropertyMetadata(false, new PropertyChangedCallback(selectToolIsPointToPoint_PropertyChanged)));

        /// <summary>
        /// Point-to-point counterpart of the rectangle callback, using the InspectArea cursor.
        /// </summary>
        private static void selectToolIsPointToPoint_PropertyChanged(
            DependencyObject dobj,
            DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                if ((bool)e.NewValue)
                {
                    (dobj as ctrlRegionSelectButtons).buttonSelectRectangle.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelectCircle.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelecPointToPoint.Visibility = System.Windows.Visibility.Visible;
                    (dobj as ctrlRegionSelectButtons).buttonSelectFreehand.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelectMagicWand.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).raiseToolSelectedEvent();

                    (dobj as ctrlRegionSelectButtons).MapControl.TypeOfCursor = MappingCursorType.InspectArea;
                }
                else if ((dobj as ctrlRegionSelectButtons) is ctrlRegionSelectButtons && !(dobj as ctrlRegionSelectButtons).IsSelectionToolActive)
                {
                    (dobj as ctrlRegionSelectButtons).MapControl.TypeOfCursor = MappingCursorType.Default;

                    (dobj as ctrlRegionSelectButtons).MapControl.DeleteInspectionAreaLayer();
                }
            }
        }

        /// <summary>
        /// Identifies that the freehand selection tool is supported.
        /// </summary>
        public bool SelectToolIsFreehand
        {
            get { return (bool)GetValue(SelectToolIsFreehandProperty); }
            set { SetValue(SelectToolIsFreehandProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SelectToolIsFreehand.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SelectToolIsFreehandProperty =
            DependencyProperty.Register("SelectToolIsFreehand", typeof(bool), typeof(ctrlRegionSelectButtons),
                new PropertyMetadata(false, new PropertyChangedCallback(selectToolIsFreehand_PropertyChanged)));

        /// <summary>
        /// Freehand counterpart of the rectangle callback, using the InspectAreaFreehand cursor.
        /// </summary>
        private static void selectToolIsFreehand_PropertyChanged(
            DependencyObject dobj,
            DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                if ((bool)e.NewValue)
                {
                    (dobj as ctrlRegionSelectButtons).buttonSelectRectangle.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelectCircle.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelecPointToPoint.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelectFreehand.Visibility = System.Windows.Visibility.Visible;
                    (dobj as ctrlRegionSelectButtons).buttonSelectMagicWand.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).raiseToolSelectedEvent();

                    (dobj as ctrlRegionSelectButtons).MapControl.TypeOfCursor = MappingCursorType.InspectAreaFreehand;
                }
                else if ((dobj as ctrlRegionSelectButtons) is ctrlRegionSelectButtons && !(dobj as ctrlRegionSelectButtons).IsSelectionToolActive)
                {
                    (dobj as ctrlRegionSelectButtons).MapControl.TypeOfCursor = MappingCursorType.Default;
                    (dobj as ctrlRegionSelectButtons).MapControl.DeleteInspectionAreaLayer();
                }
            }
        }

        /// <summary>
        /// Identifies that the magic wand selection tool is supported.
        /// </summary>
        public bool SelectToolIsMagicWand
        {
            get { return (bool)GetValue(SelectToolIsMagicWandProperty); }
            set { SetValue(SelectToolIsMagicWandProperty, value); }
        }

        // Using a DependencyProperty as the backing store for SelectToolIsMagicWand.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty SelectToolIsMagicWandProperty =
            DependencyProperty.Register("SelectToolIsMagicWand", typeof(bool), typeof(ctrlRegionSelectButtons),
                new PropertyMetadata(false, new PropertyChangedCallback(selectToolIsMagicWand_PropertyChanged)));

        /// <summary>
        /// Magic-wand counterpart of the rectangle callback, using the InspectAreaMagicWand cursor.
        /// </summary>
        private static void selectToolIsMagicWand_PropertyChanged(
            DependencyObject dobj,
            DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                if ((bool)e.NewValue)
                {
                    (dobj as ctrlRegionSelectButtons).buttonSelectRectangle.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelectCircle.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelecPointToPoint.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelectFreehand.Visibility = System.Windows.Visibility.Collapsed;
                    (dobj as ctrlRegionSelectButtons).buttonSelectMagicWand.Visibility = System.Windows.Visibility.Visible;
                    (dobj as ctrlRegionSelectButtons).raiseToolSelectedEvent();

                    (dobj as ctrlRegionSelectButtons).MapControl.TypeOfCursor = MappingCursorType.InspectAreaMagicWand;
                }
                else if ((dobj as ctrlRegionSelectButtons) is ctrlRegionSelectButtons && !(dobj as ctrlRegionSelectButtons).IsSelectionToolActive)
                {
                    (dobj as ctrlRegionSelectButtons).MapControl.TypeOfCursor = MappingCursorType.Default;
                    (dobj as ctrlRegionSelectButtons).MapControl.DeleteInspectionAreaLayer();
                }
            }
        }

        /// <summary>
        /// Selectel menu item itself
        /// </summary>
        public MenuItem MenuItemSelections
        {
            get { return menuItemSelections; }
        }

        /// <summary>
        /// I need this for resizing event
        /// </summary>
        public Grid RootGrid
        {
            get { return rootGrid; }
        }

        /// <summary>
        /// Amount of pixels to include in buffer
        /// </summary>
        public int EdgeSelectBuffer
        {
            // The cast truncates the slider value, so 3.7 becomes 3 pixels. The same applies to
            // the expand and contract amounts below.
            get { return (int)sliderBuffer.Value; }
        }

        /// <summary>
        /// Amount of pixels to used in Expanding
        /// </summary>
        public int ExpandSelectionAmount
        {
            get { return (int)sliderExpand.Value; }
        }

        /// <summary>
        /// Amount of pixels to used in Contracting
        /// </summary>
        public int ContractSelectionAmount
        {
            get { return (int)sliderContract.Value; }
        }

        /// <summary>
        /// Routed command for SelectAll
        /// </summary>
        public static RoutedUICommand SelectAllCommand = new(
        "SelectAllCommand",
        "SelectAllCommand",
        typeof(Commands));

        public void SelectAllCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            SelectAll(ElevationLayers);
        }
        public void SelectAllCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // When layers are not required the command is always enabled. With ElevationLayers
            // null, SelectAll then only runs the collapse and redraw, and ApplyBitArrays removes
            // the map's selection layer.
            e.CanExecute = ElevationLayersRequired ? ElevationLayers != null : true;
        }

        /// <summary>
        /// Routed command for SelectAllIncludingBackground
        /// </summary>
        public static RoutedUICommand SelectAllIncludingBackgroundCommand = new(
        "SelectAllIncludingBackgroundCommand",
        "SelectAllIncludingBackgroundCommand",
        typeof(Commands));

        public void SelectAllIncludingBackgroundCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            SelectAllIncludingBackground(ElevationLayers);
        }
        public void SelectAllIncludingBackgroundCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Unlike SelectAll, this command ignores ElevationLayersRequired and always needs a
            // bound collection.
            e.CanExecute = ElevationLayers != null;
        }

        /// <summary>
        /// Routed command for SelectNone
        /// </summary>
        public static RoutedUICommand SelectNoneCommand = new(
        "SelectNoneCommand",
        "SelectNoneCommand",
        typeof(Commands));

        public void SelectNoneCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            SelectNone(ElevationLayers);
        }
        public void SelectNoneCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Clearing is offered only while the map actually shows a selection layer, unless
            // layers are not required.
            e.CanExecute = ElevationLayersRequired
                ? ElevationLayers != null && MapControl != null && MapControl.SelectionLayerExists()
                : true;
        }

        /// <summary>
        /// Routed command for SelectInvert
        /// </summary>
        public static RoutedUICommand SelectInvertCommand = new(
        "SelectInvertCommand",
        "SelectInvertCommand",
        typeof(Commands));

        public void SelectInvertCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            InvertSelections(ElevationLayers);
        }
        public void SelectInvertCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = ElevationLayersRequired ? ElevationLayers != null : true;
        }

        /// <summary>
        /// Routed command for SelectExpand
        /// </summary>
        public static RoutedUICommand SelectExpandCommand = new(
        "SelectExpandCommand",
        "SelectExpandCommand",
        typeof(Commands));

        public void SelectExpandCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            ExpandSelections(ElevationLayers, (int)sliderExpand.Value);
        }
        public void SelectExpandCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Expand needs an existing selection layer on the map, since expandSelection leaves
            // layers without a selection unchanged.
            e.CanExecute = ElevationLayers != null && MapControl != null && MapControl.SelectionLayerExists();
        }

        /// <summary>
        /// Routed command for SelectCollapseBackground
        /// </summary>
        public static RoutedUICommand SelectCollapseBackgroundCommand = new(
        "SelectCollapseBackgroundCommand",
        "SelectCollapseBackgroundCommand",
        typeof(Commands));

        public void SelectCollapseBackgroundCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            CollapseSelectionsToFields(ElevationLayers);
        }
        public void SelectCollapseBackgroundCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Collapse works only on existing selections, so it also needs the map's selection
            // layer.
            e.CanExecute = ElevationLayers != null && MapControl != null && MapControl.SelectionLayerExists();
        }

        /// <summary>
        /// Routed command for SelectContract
        /// </summary>
        public static RoutedUICommand SelectContractCommand = new(
        "SelectContractCommand",
        "SelectContractCommand",
        typeof(Commands));

        public void SelectContractCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            ContractSelections(ElevationLayers, (int)sliderContract.Value);
        }
        public void SelectContractCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Contract works only on existing selections, so it needs the map's selection layer as
            // well.
            e.CanExecute = ElevationLayers != null && MapControl != null && MapControl.SelectionLayerExists();
        }

        /// <summary>
        /// Routed command for SelectBuffer
        /// </summary>
        public static RoutedUICommand SelectBufferCommand = new(
        "SelectBufferCommand",
        "SelectBufferCommand",
        typeof(Commands));

        public void SelectBufferCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            SelectLayerEdgeBuffers(ElevationLayers, (int)sliderBuffer.Value);
        }
        public void SelectBufferCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Buffer builds its selection from scratch on each layer, so it needs only the layers
            // and the map, not an existing selection layer.
            e.CanExecute = ElevationLayers != null && MapControl != null;
        }

        /// <summary>
        /// Routed command for SelectLoad
        /// </summary>
        public static RoutedUICommand SelectLoadCommand = new(
        "SelectLoadCommand",
        "SelectLoadCommand",
        typeof(Commands));

        public void SelectLoadCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
        }
        public void SelectLoadCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Load needs the map in both cases. It also needs the layer collection when
            // ElevationLayersRequired is true.
            e.CanExecute = ElevationLayersRequired
                ? ElevationLayers != null && MapControl != null
                : MapControl != null;
        }

        /// <summary>
        /// Routed command for SelectSave
        /// </summary>
        public static RoutedUICommand SelectSaveCommand = new(
        "SelectSaveCommand",
        "SelectSaveCommand",
        typeof(Commands));

        public void SelectSaveCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
        }
        public void SelectSaveCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Save needs a selection layer on the map in both cases, and the layer collection as
            // well when ElevationLayersRequired is true.
            e.CanExecute = ElevationLayersRequired
                ? ElevationLayers != null && MapControl != null && MapControl.SelectionLayerExists()
                : MapControl != null && MapControl.SelectionLayerExists();
        }

        /// <summary>
        /// Connects the map's selection events to this control. Each handler is removed before it
        /// is added. Removing a handler that is not attached does nothing, so repeated tool
        /// activations keep exactly one subscription per event. It then snaps to the first active
        /// layer. If no layer is active, the map keeps its previous RasterToSnapTo.
        /// </summary>
        private void setMapperSnap()
        {
            MapControl.SelectionChangedEvent -= mapper_SelectionChangedEvent;
            MapControl.RectangleAreaSelectedEvent -= mapControl_RectangleAreaSelectedEvent;
            MapControl.PolygonAreaSelectedEvent -= mapControl_PolygonAreaSelectedEvent;
            MapControl.MagicWandInitialPointSelectedEvent -= mapper_MagicWandInitialPointSelectedEvent;
            MapControl.SelectionClearedEvent -= mapControl_SelectionClearedEvent;

            MapControl.SelectionChangedEvent += mapper_SelectionChangedEvent;
            MapControl.RectangleAreaSelectedEvent += mapControl_RectangleAreaSelectedEvent;
            MapControl.PolygonAreaSelectedEvent += mapControl_PolygonAreaSelectedEvent;
            MapControl.MagicWandInitialPointSelectedEvent += mapper_MagicWandInitialPointSelectedEvent;
            MapControl.SelectionClearedEvent += mapControl_SelectionClearedEvent;

            // The first active layer in collection order is the one used for snapping.
            var activeLayer = ElevationLayers.Where(l => l.IsActive).FirstOrDefault();

            if (activeLayer != null)
            {
                MapControl.RasterToSnapTo = activeLayer.MapperId;
            }
        }

        /// <summary>
        /// Do not change the following 2 events
        /// </summary>
        public event EventHandler? ToolSelected;
        /// <summary>
        /// Raised at the end of setSelectionUsingBoundaries, that is, after the map reports a
        /// selection change. The bit-array commands do not raise it.
        /// </summary>
        public event EventHandler? SelectionChangedEvent;

        /// <summary>
        /// Selects every cell of each non-null active layer, removes background cells through
        /// CollapseSelectionsToFields, redraws, and then raises SelectAllEvent.
        /// CollapseSelectionsToFields already redraws, so the map is redrawn twice here.
        /// </summary>
        public void SelectAll(LayerVariablesCollection elevationLayers)
        {
            if (elevationLayers != null)
            {
                foreach (ElevationLayerVariables layer in elevationLayers)
                {
                    if (layer != null && layer.IsActive)
                    {
                        SelectAll(layer);
                    }
                }
            }
            CollapseSelectionsToFields(elevationLayers);
            applyBitArrays();
            if (SelectAllEvent != null)
            {
                SelectAllEvent(this, new EventArgs());
            }
        }
        public void SelectAll(ElevationLayerVariables layer)
        {
            // CreateSingleZone receives the widest double range so that the value test does not
            // narrow the zone. This single-layer overload does not remove background cells itself;
            // the collection overload and selectLayerEdgeBuffer do that afterwards.
            BitArray bitArray = GridHelpers.CreateSingleZone(layer.GridLayer.Grid, double.MinValue, double.MaxValue);
            layer.Selection = bitArray;
        }

        /// <summary>
        /// Attachment key that CollapseSelectionsToFields looks for on each layer to decide whether
        /// the layer carries a selection.
        /// </summary>
        readonly string _selectionAttachmentKey = "selection";

        /// <summary>
        /// Marks every cell of each active elevation layer, background included, then redraws. No
        /// collapse follows, so cells holding the null value stay selected, and no event is raised.
        /// </summary>
        public void SelectAllIncludingBackground(LayerVariablesCollection elevationLayers)
        {
            if (elevationLayers != null)
            {
                foreach (LayerVariables? layer in elevationLayers)
                {
                    ElevationLayerVariables elevationLayer = layer as ElevationLayerVariables;
                    if (elevationLayer != null && elevationLayer.IsActive)
                    {
                        selectAllIncludingBackground(elevationLayer);
                    }
                }
            }
            applyBitArrays();
        }
        private void selectAllIncludingBackground(ElevationLayerVariables layer)
        {
            // Length of a two-dimensional array is columns times rows, so this is one bit per
            // cell.
            BitArray bits = new(layer.GridLayer.Grid.Length);
            bits.SetAll(true);
            layer.Selection = bits;
        }

        /// <summary>
        /// Clears the selection of every layer in the collection, whether active or not, then
        /// redraws and raises SelectNoneEvent. The redraw still runs when the collection is null.
        /// </summary>
        public void SelectNone(LayerVariablesCollection elevationLayers)
        {
            if (elevationLayers != null)
            {
                foreach (LayerVariables? layer in elevationLayers)
                {
                    (layer as ElevationLayerVariables).Selection = null;
                }
            }
            applyBitArrays();
            if (SelectNoneEvent != null)
            {
                SelectNoneEvent(this, new EventArgs());
            }
        }
        /// <summary>
        /// Unlike the collection overload, this leaves an all-false array rather than null. Code
        /// that tests Selection against null, such as ApplyBitArrays and the Add and Subtract
        /// merges, treats the two cases differently.
        /// </summary>
        public void SelectNone(ElevationLayerVariables layer)
        {
            BitArray bitArray = new(layer.GridLayer.Grid.Length);
            bitArray.SetAll(false);
            layer.Selection = bitArray;
        }

        /// <summary>
        /// Next 3 events are raised when specific tasks have been performed. Do not change these!!!
        /// </summary>
        public event EventHandler? SelectAllEvent;

        public event EventHandler? SelectNoneEvent;

        public event EventHandler? InvertSelectionEvent;
        /// <summary>
        /// Inverts each active elevation layer's selection, removes background cells from the
        /// result, redraws, and raises InvertSelectionEvent.
        /// </summary>
        public void InvertSelections(LayerVariablesCollection elevationLayers)
        {
            if (elevationLayers != null)
            {
                foreach (LayerVariables? layer in elevationLayers)
                {
                    ElevationLayerVariables elevationLayer = layer as ElevationLayerVariables;
                    if (elevationLayer != null && elevationLayer.IsActive)
                    {
                        invertSelection(elevationLayer);
                    }
                }
            }
            CollapseSelectionsToFields(elevationLayers);
            applyBitArrays();
            if (InvertSelectionEvent != null)
            {
                InvertSelectionEvent(this, new EventArgs());
            }
        }

        /// <summary>
        /// A layer with no selection is treated as "nothing selected", so inverting it selects
        /// every cell. BitArray.Not flips the existing array in place, and that same instance is
        /// assigned back.
        /// </summary>
        private void invertSelection(ElevationLayerVariables layer)
        {
            BitArray bits = layer.Selection;

            if (bits == null)
            {
                selectAllIncludingBackground(layer);
            }
            else
            {
                layer.Selection = bits.Not();
            }
        }

        /// <summary>
        /// Removes background cells from the selection of each active layer that has a non-null
        /// selection attachment, then redraws. The redraw runs even when the collection is null.
        /// </summary>
        public void CollapseSelectionsToFields(LayerVariablesCollection elevationLayers)
        {
            if (elevationLayers != null)
            {
                // The attachment test picks out layers that carry a selection. The active test is
                // repeated inside the loop, alongside the cast check.
                var selectionLayers = from l in elevationLayers where l.IsActive && l.Attachments.ContainsKey(_selectionAttachmentKey) && l.Attachments[_selectionAttachmentKey] != null select l;

                foreach (LayerVariables? layer in selectionLayers)
                {
                    ElevationLayerVariables elevationLayer = layer as ElevationLayerVariables;
                    if (elevationLayer != null && elevationLayer.IsActive)
                    {
                        collapseSelectionToField(elevationLayer);
                    }
                }
            }
            applyBitArrays();
        }

        /// <summary>
        /// Keeps only selected cells that are not background. Example: selection 1111 and
        /// background mask 0101 give Not 1010, and the And leaves 1010. Both Not and And work in
        /// place, so the layer's existing array is changed directly. A layer without a selection is
        /// skipped.
        /// </summary>
        private void collapseSelectionToField(ElevationLayerVariables layer)
        {
            BitArray bits = layer.Selection;

            if (bits != null)
            {
                BitArray nonDataPlaces = RasterMorphs.GetBackgroundBitArray(layer.GridLayer.Grid, layer.GridLayer.NullValue);
                layer.Selection = bits.And(nonDataPlaces.Not());
            }
        }
        /// <summary>
        /// Shrinks each active layer's selection by the given pixel amount and redraws. No
        /// background collapse follows, since shrinking cannot add cells.
        /// </summary>
        public void ContractSelections(LayerVariablesCollection elevationLayers, int amount)
        {
            if (elevationLayers != null)
            {
                foreach (LayerVariables? layer in elevationLayers)
                {
                    ElevationLayerVariables elevationLayer = layer as ElevationLayerVariables;
                    if (elevationLayer != null && elevationLayer.IsActive)
                    {
                        contractSelection(elevationLayer, amount);
                    }
                }
            }
            applyBitArrays();
        }
        /// <summary>
        /// Erodes the selection. Every unselected cell that GridHelpers.BitArrayIndexIsIsolated
        /// does not report as isolated goes into a point tree, and so does a ring of cells just
        /// outside the grid. A selected cell with any tree point inside the square window of
        /// half-size amount around it becomes unselected. The method returns false and changes
        /// nothing when the layer has no selection.
        /// </summary>
        private bool contractSelection(ElevationLayerVariables layer, int amount)
        {
            BitArray bits = layer.Selection;

            if (bits == null) { return false; }

            // Works on a copy so the layer's current array is left alone until the finished result
            // is assigned at the end.
            bits = (BitArray)bits.Clone();

            int width = layer.GridLayer.Grid.GetLength(0);
            int height = layer.GridLayer.Grid.GetLength(1);

            TwoDTree<double> tree = new();

            for (int i = 0; i < bits.Length; i++)
            {
                // Unselected cells are the erosion seeds. The value 1 inserted with each point is
                // only a payload; the code counts window hits and never reads it.
                if (bits[i] == false)
                {
                    Point<int> pt = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(width, height, (uint)i);

                    if (GridHelpers.BitArrayIndexIsIsolated(bits, width, height, i) == false)
                    {
                        tree.Insert(pt.X, pt.Y, 1);
                    }
                }
            }
            // The sentinel cells one step outside every edge make the grid border erode as well.
            // With amount 2, a selected cell in column 0 has the window -2..2, which contains the
            // sentinel at -1, so that cell is cleared.
            for (int x = 0; x < width; x++)
            {
                tree.Insert(x, -1, 1);
                tree.Insert(x, height, 1);
            }
            for (int y = 0; y < height; y++)
            {
                tree.Insert(-1, y, 1);
                tree.Insert(width, y, 1);
            }
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i])
                {
                    Point<int> pt = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(width, height, (uint)i);

                    // The window runs from (x - amount, y - amount) to (x + amount, y + amount).
                    // With amount 0 it holds only the cell itself, which is selected and therefore
                    // not in the tree, so nothing erodes.
                    var neighborsNear = tree.Range(pt.X - amount, pt.Y - amount, pt.X + amount, pt.Y + amount);

                    if (neighborsNear.Length > 0)
                    {
                        bits[i] = false;
                    }
                    else
                    {
                        // A cell with no seed in its window keeps its selected state.
                        bits[i] = true;
                    }
                }
            }

            layer.Selection = bits;

            return true;
        }
        /// <summary>
        /// Replaces each active layer's selection with a band of data cells lying within the given
        /// pixel amount of the background or of the grid border, then redraws.
        /// </summary>
        public void SelectLayerEdgeBuffers(LayerVariablesCollection elevationLayers, int amount)
        {
            if (elevationLayers != null)
            {
                foreach (LayerVariables? layer in elevationLayers)
                {
                    ElevationLayerVariables elevationLayer = layer as ElevationLayerVariables;
                    if (elevationLayer != null && elevationLayer.IsActive)
                    {
                        selectLayerEdgeBuffer(elevationLayer, amount);
                    }
                }
            }
            applyBitArrays();
        }
        /// <summary>
        /// Order of steps: select all, drop background, shrink by amount, invert, drop background
        /// again. The invert selects the eroded rim along with all background. The second collapse
        /// removes that background, leaving only the data-cell rim. A larger amount gives a wider
        /// band.
        /// </summary>
        private void selectLayerEdgeBuffer(ElevationLayerVariables layer, int amount)
        {
            SelectAll(layer);
            collapseSelectionToField(layer);
            contractSelection(layer, amount);
            invertSelection(layer);
            collapseSelectionToField(layer);
        }

        /// <summary>
        /// Grows each active layer's selection by the given pixel amount. It then removes
        /// background cells, since growth can spread onto them, and redraws.
        /// </summary>
        public void ExpandSelections(LayerVariablesCollection elevationLayers, int amount)
        {
            if (elevationLayers != null)
            {
                foreach (LayerVariables? layer in elevationLayers)
                {
                    ElevationLayerVariables elevationLayer = layer as ElevationLayerVariables;
                    if (elevationLayer != null && elevationLayer.IsActive)
                    {
                        expandSelection(elevationLayer, amount);
                    }
                }
            }
            CollapseSelectionsToFields(elevationLayers);
            applyBitArrays();
        }
        /// <summary>
        /// Dilates the selection. Selected cells that are not reported as isolated go into a point
        /// tree. Every unselected cell with a tree point inside its square window of half-size
        /// amount becomes selected. Unlike contraction, no border sentinels are added. The method
        /// returns false without changes when the layer has no selection or when every cell is
        /// already selected.
        /// </summary>
        private bool expandSelection(ElevationLayerVariables layer, int amount)
        {
            BitArray bits = layer.Selection;

            if (bits == null) { return false; }

            bits = (BitArray)bits.Clone();

            int width = layer.GridLayer.Grid.GetLength(0);
            int height = layer.GridLayer.Grid.GetLength(1);

            // A full selection cannot grow. For example, a 10 x 10 grid with 100 true bits shows
            // the message and keeps the layer unchanged.
            if (bits.Cast<bool>().Where(m => m == true).Count() == height * width)
            {
                System.Windows.MessageBox.Show("There is no room to expand!");

                return false;
            }

            TwoDTree<double> tree = new();

            // Only non-isolated selected cells seed growth. Isolated selected cells still stay
            // selected, because the next loop rewrites only unselected bits.
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i])
                {
                    Point<int> pt = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(width, height, (uint)i);

                    if (GridHelpers.BitArrayIndexIsIsolated(bits, width, height, i) == false)
                    {
                        tree.Insert(pt.X, pt.Y, 1);
                    }
                }
            }
            // Each unselected cell within the window of a seed becomes selected. All others stay
            // unselected.
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i] == false)
                {
                    Point<int> pt = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(width, height, (uint)i);

                    var neighborsNear = tree.Range(pt.X - amount, pt.Y - amount, pt.X + amount, pt.Y + amount);

                    if (neighborsNear.Length > 0)
                    {
                        bits[i] = true;
                    }
                    else
                    {
                        bits[i] = false;
                    }
                }
            }

            layer.Selection = bits;

            return true;
        }

        /// <summary>
        /// Merges a new mask into an existing selection. Example: existing 1100 and new 1010 give
        /// Replace 1010, Add 1110 and Subtract 0100. BitArray.Or, And and Not work in place, so Add
        /// and Subtract change the existing array, Subtract also inverts the new one, and the
        /// result can be the same instance as the layer's current Selection.
        /// </summary>
        private BitArray combineBitArrays(
            BitArray bitArrayExisting,
            BitArray bitArrayNew,
            SelectionType selectionType)
        {
            // Lengths are compared only when there is an existing selection. A mismatch throws a
            // plain Exception, which the polygon handler catches and shows.
            if (bitArrayExisting != null && bitArrayExisting.Length != bitArrayNew.Length)
            {
                throw new Exception("BitArray length must match when attempting to combine.");
            }

            BitArray bits = null;

            switch (selectionType)
            {
                case SelectionType.Replace:
                    bits = bitArrayNew;
                    break;
                case SelectionType.Add:
                    bits = bitArrayExisting == null ? bitArrayNew : bitArrayExisting.Or(bitArrayNew);
                    break;
                case SelectionType.Subtract:
                    // Subtracting from no selection leaves no selection (null) rather than an
                    // empty array.
                    bits = bitArrayExisting == null ? null : bitArrayExisting.And(bitArrayNew.Not());
                    break;
                default:
                    // Any other SelectionType value throws.
                    throw new NotImplementedException();
            }

            return bits;
        }
        /// <summary>
        /// Redraws using the layers bound to the control.
        /// </summary>
        private void applyBitArrays()
        {
            ApplyBitArrays(ElevationLayers);
        }
        /// <summary>
        /// Rebuilds the map's selection layer and the value list from the Selection of every active
        /// layer. Rings from all layers are combined into one list and drawn as a single map layer.
        /// Every selected cell whose value differs from the layer's NullValue is added to
        /// ListOfSelectedValues, whose callback recomputes SelectionStats.
        /// </summary>
        public void ApplyBitArrays(LayerVariablesCollection elevationLayers)
        {
            var listOfBoundaryPointList = new List<List<WinPoint>>();
            var listOfSelectedValues = new List<double>();

            // With no collection or no active layer, the map's selection layer is removed. The
            // value list stays empty, so the callback sets SelectionStats to null.
            if (elevationLayers == null || elevationLayers.Where(rl => rl.IsActive).Count() == 0)
            {
                MapControl.DeleteSelectionLayer();
            }
            else
            {
                var layers = from rl in elevationLayers where rl.IsActive select rl;

                // Active entries are cast to ElevationLayerVariables by the foreach itself.
                foreach (ElevationLayerVariables layer in layers)
                {
                    BitArray bits = layer.Selection;

                    if (bits != null)
                    {
                        listOfBoundaryPointList.AddRange(getBoundariesFromBitArray(layer, bits));

                        double[,] grid = layer.GridLayer.Grid;
                        int colCount = grid.GetLength(0);
                        int rowCount = grid.GetLength(1);

                        //this has to do with gather a list of all the values selected for statistics
                        for (int i = 0; i < bits.Length; i++)
                        {
                            if (bits.Get(i))
                            {
                                // Converts the flat bit index back to a column and row using the
                                // same row-major layout the selection was built with.
                                Point<int> gridLoc = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(colCount, rowCount, (uint)i);
                                if (grid[gridLoc.X, gridLoc.Y] != layer.GridLayer.NullValue)
                                {
                                    listOfSelectedValues.Add(grid[gridLoc.X, gridLoc.Y]);
                                }
                            }
                        }
                    }
                }
                // Called even when every active layer has a null selection, in which case the list
                // of rings is empty.
                MapControl.SetSelectionLayer(listOfBoundaryPointList);
            }
            // this is for the toolbar to update the stats
            ListOfSelectedValues = listOfSelectedValues;
        }

        /// <summary>
        /// Applies the same Replace, Add and Subtract merge as combineBitArrays, without the length
        /// check, and stores the result on the layer. Or, And and Not again work in place. The
        /// selection mode is written to the console on each call.
        /// </summary>
        private void applyBitArray(ElevationLayerVariables layer, BitArray bitArray, SelectionType selectionType)
        {
            BitArray origBits = layer.Selection;
            Console.WriteLine("selectionType = " + selectionType.ToString());
            switch (selectionType)
            {
                case SelectionType.Replace:
                    origBits = bitArray;
                    break;
                case SelectionType.Add:
                    origBits = origBits == null ? bitArray : origBits.Or(bitArray);
                    break;
                case SelectionType.Subtract:
                    origBits = origBits == null ? null : origBits.And(bitArray.Not());
                    break;
                default:
                    throw new NotImplementedException();
            }
            layer.Selection = origBits;
        }

        /// <summary>
        /// Collects the non-null values of the cells marked in SelectedBitArray. columnCount and
        /// rowCount must match the grid's dimensions, because they decide how each flat index maps
        /// to a column and row.
        /// </summary>
        private List<double> getSelectedValues(SerializableGridLayer gridLayer, int columnCount, int rowCount)
        {
            List<double> list = new();

            double[,] grid = gridLayer.Grid;

            for (int i = 0; i < SelectedBitArray.Length; i++)
            {
                if (SelectedBitArray.Get(i))
                {
                    Point<int> gridLoc = GridHelpers.GetRowMajorOrderPointWithoutBoundsChecks(columnCount, rowCount, (uint)i);
                    if (grid[gridLoc.X, gridLoc.Y] != gridLayer.NullValue)
                    {
                        list.Add(grid[gridLoc.X, gridLoc.Y]);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Turns a layer's selection mask into map-space outer rings. It labels cells with clump
        /// ids inside the bounding box of the set bits, flags the ids of unselected cells that lie
        /// on the edge of that box, and traces one ring for each unflagged id. Each ring's cells
        /// are copied into a small local mask, then vectorized and simplified. Rings are gathered
        /// from parallel work, so their order in the returned list is not fixed.
        /// </summary>
        private List<List<WinPoint>> getBoundariesFromBitArray(
            ElevationLayerVariables layer,
            BitArray bitArray)
        {
            SerializableGridLayer gridLayer = layer.GridLayer;
            int columnCount = gridLayer.Grid.GetLength(0);
            int rowCount = gridLayer.Grid.GetLength(1);
            WinRect layerEnvelope = new(
                layer.GridLayer.Origin,
                new WinSize(gridLayer.Grid.GetLength(0) * gridLayer.PixelSize, gridLayer.Grid.GetLength(1) * gridLayer.PixelSize));

            // The bounds are used as cell units: X and Width in columns, Y and Height in rows. The
            // loops below treat X + Width and Y + Height as inclusive stop positions.
            WinRect selectionBounds = GridHelpers.BitArrayBounds(bitArray, columnCount, rowCount);

            int colStart = (int)selectionBounds.X;
            int colStop = (int)selectionBounds.X + (int)selectionBounds.Width;
            int rowStart = (int)selectionBounds.Y;
            int rowStop = (int)selectionBounds.Y + (int)selectionBounds.Height;

            Dictionary<int, List<int>> clumpCombineList;
            // FindOriginalZonesByScanMethod returns a clump id for each cell, indexed the same
            // row-major way as the bit array.
            int[] clumpIdArray = ZoneClumperUsingBitArrayAndArrays.FindOriginalZonesByScanMethod(
                columnCount, rowCount, bitArray, selectionBounds, out clumpCombineList);

            ConcurrentDictionary<int, bool> listOfClumpIds = new();
            // Rows are scanned in parallel. Every id seen is recorded as unflagged. An id is
            // flagged when an unselected cell carrying it sits on the first or last row or column
            // of the scan window.
            Parallel.For(rowStart, rowStop + 1, (y) =>
            {
                int yOffset = y * columnCount;

                for (int x = colStart; x <= colStop; x++)
                {
                    int index = yOffset + x;
                    int id = clumpIdArray[index];

                    // TryAdd leaves an existing entry untouched, so two threads that meet the same
                    // new id still end with a single entry. A flag set to true is never reset to
                    // false.
                    if (!listOfClumpIds.ContainsKey(id))
                    {
                        listOfClumpIds.TryAdd(id, false);
                    }

                    if (bitArray[index] == false)
                    {
                        if (x == colStart || x == colStop || y == rowStart || y == rowStop)
                        {
                            if (listOfClumpIds[id] == false)
                            {
                                listOfClumpIds[id] = true;
                            }
                        }
                    }
                }
            });

            ConcurrentBag<List<WinPoint>> boundaries = new();
            Parallel.ForEach(listOfClumpIds, kvp =>
                {
                    // Flagged ids get no ring. Every other recorded id is traced.
                    if (kvp.Value == false)
                    {
                        // Bounding box of the cells carrying this id, started from extreme values
                        // so the first match sets all four sides.
                        int left = int.MaxValue, right = int.MinValue, top = int.MaxValue, bottom = int.MinValue;
                        bool hasClumpId = false;

                        for (int y = rowStart; y <= rowStop; y++)
                        {
                            int yOffset = y * columnCount;
                            int clumpIdCount = 0;

                            for (int x = colStart; x <= colStop; x++)
                            {
                                if (clumpIdArray[yOffset + x] == kvp.Key)
                                {
                                    hasClumpId = true;
                                    clumpIdCount++;

                                    left = x < left ? x : left;
                                    right = x > right ? x : right;
                                    top = y < top ? y : top;
                                    bottom = y > bottom ? y : bottom;
                                }
                            }
                            // Once the id has been seen, the first row without it ends the scan,
                            // so rows below the clump are not visited.
                            if (hasClumpId && clumpIdCount == 0)
                            {
                                break;
                            }
                        }

                        // The box is inclusive, so left 3 and right 7 give a width of 5 cells.
                        int width = right + 1 - left;
                        int height = bottom + 1 - top;

                        // Map rectangle of the clump, with y measured up from the envelope's
                        // bottom. Example: envelope Y 200, height 400, pixel size 10, top row 5,
                        // height 3 rows. The bottom y is 200 + 400 - 50 - 30 = 520, and the
                        // rectangle spans y 520..550.
                        WinRect clumpBounds = new(layerEnvelope.X + left * gridLayer.PixelSize, layerEnvelope.Y + layerEnvelope.Height - top * gridLayer.PixelSize - height * gridLayer.PixelSize, width * gridLayer.PixelSize, height * gridLayer.PixelSize);

                        BitArray clumpBitArray = new(width * height);

                        // Here y walks the columns left..right and x walks the rows top..bottom.
                        // The index x * columnCount + y is therefore row * columnCount + column,
                        // and the local mask is row-major with width columns.
                        for (int y = left; y <= right; y++)
                        {
                            for (int x = top; x <= bottom; x++)
                            {
                                if (clumpIdArray[x * columnCount + y] == kvp.Key)
                                {
                                    clumpBitArray[(x - top) * width + y - left] = true;
                                }
                            }
                        }

                        // The outer ring is traced in map coordinates from the local mask.
                        // Intermediate points on straight runs are then removed.
                        List<WinPoint> list = BitArrayVectorizer.GetClumpOuterRing(clumpBounds, gridLayer.PixelSize, clumpBitArray, width, height);

                        list = LineSimplifier.RemoveColinearPointsFromRing(list);

                        boundaries.Add(list);
                    }
                });

            return boundaries.ToList();
        }

        /// <summary>
        /// Lists the cells whose clump id equals id, scanning column by column. Once the id has
        /// been found, the first column without it stops the scan.
        /// </summary>
        private List<Point<int>> getListOfGridCellsFromClumpIdArrayWhereIdIs(uint[,] clumpIdArray, uint id)
        {
            bool hasClumpId = false;
            List<Point<int>> list = new();
            int colCount = clumpIdArray.GetLength(0);
            int rowCount = clumpIdArray.GetLength(1);
            for (int x = 0; x < colCount; x++)
            {
                bool idFoundInCurrentCol = false;

                for (int y = 0; y < rowCount; y++)
                {
                    if (clumpIdArray[x, y] == id)
                    {
                        list.Add(new Point<int>(x, y));
                        hasClumpId = true;

                        idFoundInCurrentCol = true;
                    }
                }
                if (hasClumpId && !idFoundInCurrentCol)
                {
                    break;
                }
            }
            return list;
        }

        /// <summary>
        /// Sets the magic-wand slider's maximum to the data range of the active layers and the
        /// tolerance to a tenth of that range. Example: minimum 100 and maximum 350 give a slider
        /// maximum of 250 and a tolerance of 25. Nothing changes when no layer is active.
        /// </summary>
        private void updateTolerances()
        {
            if (ElevationLayers != null)
            {
                if (ElevationLayers.Where(rl => rl.IsActive).Count() > 0)
                {
                    Tuple<double, double> dataRange;
                    double dataMinimum;
                    double dataMaximum;

                    try
                    {
                        // A range failure is shown in a message box owned by this control's
                        // window, and the slider and tolerance keep their old values.
                        dataRange = getRangeFromElevationLayers(ElevationLayers.Where(rl => rl.IsActive));
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(
                                Window.GetWindow(this),
                                ex.Message);
                        return;
                    }

                    dataMinimum = dataRange.Item1;
                    dataMaximum = dataRange.Item2;

                    // The difference overflows to infinity for extreme data, for example a minimum
                    // near -1e308 and a maximum near 1e308. In that case the values are left
                    // untouched.
                    if (Double.IsInfinity(dataMaximum - dataMinimum))
                    {
                        System.Windows.MessageBox.Show(
                                Window.GetWindow(this),
                                "There was an error determining the tolerance. Somehow we got infinity!");
                        return;
                    }
                    sliderWandTolerance.Maximum = dataMaximum - dataMinimum;
                    MagicWandTolerance = (dataMaximum - dataMinimum) / 10;
                }
            }
        }

        /// <summary>
        /// Widest minimum and maximum over the elevation layers in the sequence, taken from each
        /// grid's Stats. Other layer types are skipped. It throws when either extreme is still at
        /// its starting sentinel, for example when the sequence holds no elevation layer.
        /// </summary>
        private Tuple<double, double> getRangeFromElevationLayers(IEnumerable<LayerVariables> listOfLayers)
        {

            double theDataMaximum = double.MinValue;
            double theDataMinimum = double.MaxValue;

            foreach (var rl in listOfLayers)
            {
                if (rl is ElevationLayerVariables evl)
                {
                    theDataMinimum = Math.Min(evl.GridLayer.Stats.Minimum, theDataMinimum);
                    theDataMaximum = Math.Max(evl.GridLayer.Stats.Maximum, theDataMaximum);
                }
            }

            if (theDataMaximum == double.MinValue || theDataMinimum == double.MaxValue)
            {
                throw new Exception("Satisfactory range could not be obtained from raster layers.");
            }

            return Tuple.Create(theDataMinimum, theDataMaximum);
        }

        /// <summary>
        /// Refreshes all three distance labels, for example after a new layer collection changes
        /// the pixel size.
        /// </summary>
        private void updateDistanceDisplay()
        {
            updateExpandDistanceDisplay();
            updateContractDistanceDisplay();
            updateBufferDistanceDisplay();
        }

        private void updateContractDistanceDisplay()
        {
            double contractPixelDist = sliderContract.Value;
            // The label may not exist yet, and with no layers bound it is cleared because there is
            // no pixel size to convert.
            if (textBlockContract != null)
            {
                if (ElevationLayers == null)
                {
                    textBlockContract.Text = string.Empty;
                    return;
                }
                textBlockContract.Text = formatPixelDistanceLabel(contractPixelDist);
            }
        }

        private void updateExpandDistanceDisplay()
        {
            double expandPixelDist = sliderExpand.Value;
            if (textBlockExpand != null)
            {
                if (ElevationLayers == null)
                {
                    textBlockExpand.Text = string.Empty;
                    return;
                }
                textBlockExpand.Text = formatPixelDistanceLabel(expandPixelDist);
            }
        }
        private void updateBufferDistanceDisplay()
        {
            double bufferPixelDist = sliderBuffer.Value;
            if (textBlockBuffer != null)
            {
                if (ElevationLayers == null)
                {
                    textBlockBuffer.Text = string.Empty;
                    return;
                }
                textBlockBuffer.Text = formatPixelDistanceLabel(bufferPixelDist);
            }
        }
        /// <summary>
        /// Builds a label such as "10.0m (5 pixels)": 5 pixels at a pixel size of 2 gives 10
        /// meters, converted to the chosen length unit and shown to one decimal.
        /// </summary>
        private string formatPixelDistanceLabel(double pixelDistance)
        {
            double distMeters = pixelDistance * _surfacePixelSize;
            return $"{Units.Meters2ChosenLengthUnits(distMeters):F1}{Units.CurrentLengthUnitAbbreviation()} ({pixelDistance} pixels)";
        }

        /// <summary>
        /// Pixel size of the first entry in the collection, whether or not it is active. Returns
        /// 0.0 when no layers are bound or the collection is empty, so the labels then show a
        /// distance of zero.
        /// </summary>
        private double _surfacePixelSize
        {
            get
            {
                if (ElevationLayers == null || ElevationLayers.Count == 0)
                {
                    return 0.0;
                }

                return (ElevationLayers[0] as ElevationLayerVariables).GridLayer.PixelSize;
            }
        }
        /// <summary>
        /// Recomputes the selected values and statistics from the map's boundary rings, then raises
        /// SelectionChangedEvent. An empty ring list sets ListOfSelectedValues to null, and its
        /// callback then clears the grid indices, bit array and statistics. Otherwise the cells of
        /// every active layer inside the rings are sampled.
        /// </summary>
        private void setSelectionUsingBoundaries(LayerVariablesCollection elevationLayers, List<List<WinPoint>> listOfSelectionBoundaries)
        {
            if (listOfSelectionBoundaries.Count == 0)
            {
                ListOfSelectedValues = null;
            }
            else
            {
                List<double> listOfSelectedValues = new();
                double nullValue = double.NaN;

                foreach (LayerVariables layer in elevationLayers.Where(x => x.IsActive))
                {
                    SerializableGridLayer gridLayer = ((ElevationLayerVariables)layer).GridLayer;
                    double[,] grid = gridLayer.Grid;
                    double pixSize = gridLayer.PixelSize;
                    WinRect envelope = new(
                        gridLayer.Origin,
                        new WinSize(grid.GetLength(0) * pixSize, grid.GetLength(1) * pixSize));
                    // Overwritten for each layer, so after the loop it holds the last active
                    // layer's NullValue, and that one value is used to filter the statistics
                    // below.
                    nullValue = gridLayer.NullValue;

                    // Grid indices of the cells whose positions fall inside any of the rings,
                    // found by scanline over this layer's envelope.
                    List<uint> listOfSelectedGridIndices = RasterMorphs.GetGridIndicesWithinPolygonsByScanLine(
                        grid,
                        envelope,
                        listOfSelectionBoundaries);

                    listOfSelectedValues.AddRange(RasterMorphs.GetValuesFromGridIndices(grid, nullValue, listOfSelectedGridIndices));
                }
                // this is for the toolbar to update the stats
                if (listOfSelectedValues.Count > 0)
                {
                    SelectionStats = new DataStatistics(listOfSelectedValues.Where(x => x != nullValue));
                }
                else
                {
                    SelectionStats = null;
                }

                // Always a new list, so the property's change callback runs on every call.
                ListOfSelectedValues = listOfSelectedValues;
            }

            // Raised in both branches, including when the rings were empty.
            if (SelectionChangedEvent != null)
            {
                SelectionChangedEvent(this, new EventArgs());
            }
        }
    }
}
