/*
 * Lets a user pick a subset of a map's XYZ points with rectangle, circle, point-to-point, freehand
 * and magic-wand tools, stores that subset in SelectedPoints and draws it as circles on a map
 * drawing layer. Setting one of the SelectToolIs flags shows that tool's button, hooks the map's
 * selection events through setMapperSnap and sets the map cursor. From then on the map reports
 * each drawn area, which is matched against Points with a bounding-rectangle prefilter and a
 * point-in-polygon test, then merged into the selection: Shift adds, Ctrl subtracts, anything else
 * replaces. Each newly assigned SelectedPoints instance recomputes SelectionStats and
 * SelectedPointsExist, and each change of Points clears the selection and refreshes ValuesRangeMin
 * and ValuesRangeMax from the Z values. MapControl must be set before Points or any tool flag is
 * set, because those paths call into it without checking for null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Mapper;
using Mapper.HelperCode;

using MapLib;
using Shapes;
using Shapes2DHelper;
using static Shapes2DHelper.PolygonMath;
using CommonLib.HelperCode;
using ControlRegionSelection;
using System.Windows.Shapes;

namespace ControlPointsSelection
{
    public partial class ctrlPointsSelectButtons : UserControl
    {
        /// <summary>
        /// Raised when a tool flag turns on, after setMapperSnap has hooked the map's events, so
        /// listeners can rely on the map already reporting to this control.
        /// </summary>
        public event EventHandler ToolSelected;
        /// <summary>
        /// Raised only from the map's SelectionChangedEvent path, after SelectedPoints has been
        /// rebuilt and drawn; rectangle and polygon selections made through SelectRectangleArea or
        /// SelectPolygonArea do not raise it.
        /// </summary>
        public event EventHandler SelectionChangedEvent;
        /// <summary>
        /// These three are raised as the last step of SelectAll, SelectNone and invertSelection, so
        /// handlers already see the new SelectedPoints value.
        /// </summary>
        public event EventHandler SelectAllEvent;
        public event EventHandler SelectNoneEvent;
        public event EventHandler InvertSelectionEvent;

        /// <summary>
        /// Name of the map drawing layer that holds the selection circles; every redraw deletes and
        /// recreates it, and SelectNone deletes it.
        /// </summary>
        private const string SELECTEDPOINTSLAYERNAME = "selectedpointslayer";

        /// <summary>
        /// Static routed commands; the public Handler and CanExecute methods further down have the
        /// signatures that a CommandBinding needs to route these commands to this control.
        /// </summary>
        public static RoutedUICommand SelectAllCommand = new RoutedUICommand("SelectAllCommand", "SelectAllCommand", typeof(Commands));
        public static RoutedUICommand SelectAllIncludingBackgroundCommand = new RoutedUICommand("SelectAllIncludingBackgroundCommand", "SelectAllIncludingBackgroundCommand", typeof(Commands));
        public static RoutedUICommand SelectNoneCommand = new RoutedUICommand("SelectNoneCommand", "SelectNoneCommand", typeof(Commands));
        public static RoutedUICommand SelectInvertCommand = new RoutedUICommand("SelectInvertCommand", "SelectInvertCommand", typeof(Commands));

        public ctrlPointsSelectButtons()
        {
            // DataContext is set to the control itself so bindings in its XAML that name no source
            // resolve against its own dependency properties.
            InitializeComponent();

            Loaded += ctrlPointsSelectButtons_Loaded;
            DataContext = this;
        }

        private void ctrlPointsSelectButtons_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler removes itself, so its body runs only on the first Loaded even if the
            // control is later unloaded and loaded again.
            Loaded -= ctrlPointsSelectButtons_Loaded;
            var mapper = MapControl;
        }

        private void mapper_SelectionChangedEvent(object sender, EventArgs e)
        {
            // Ignored until a point store is set. The map hands over all of its current selection
            // boundaries, so the selection is rebuilt from scratch here rather than merged with
            // the old one.
            if (Points != null)
            {
                var boundaries = MapControl.GetSelectionBoundaries();

                // getPointsWithinBoundaries can return null, for an empty boundary list or when no
                // point lies in any bounding rectangle; displaySelectionsOnMap then deletes the
                // layer instead of drawing.
                SelectedPoints = getPointsWithinBoundaries(boundaries);

                displaySelectionsOnMap(SelectedPoints, SELECTEDPOINTSLAYERNAME);

                SelectionChangedEvent?.Invoke(this, new EventArgs());
            }
        }

        private void mapControl_SelectionClearedEvent(object sender, EventArgs e)
        {
            SelectNone();
        }
        /// <summary>
        /// Radius given to every selection circle; displaySelectionsOnMap converts it to float for
        /// ShapeCircle.
        /// </summary>
        private readonly double _selectedPointRadius = 5;

        private void mapControl_RectangleAreaSelectedEvent(object sender, MapControl.OnRectangleAreaSelectedEventArgs e)
        {
            // The modifier test is an exact comparison: Shift alone adds, Control alone subtracts,
            // and every other state, including Shift and Control held together, replaces.
            SelectionType selectionType = SelectionType.Replace;
            if (e.ModifierKeysKeyDown == ModifierKeys.Shift)
                selectionType = SelectionType.Add;
            else if (e.ModifierKeysKeyDown == ModifierKeys.Control)
                selectionType = SelectionType.Subtract;


            SelectRectangleArea(e.Rectangle, selectionType);
        }

        /// <summary>
        /// Matches the rectangle against Points and combines the hits with the current selection
        /// according to selectionType. While Points is null the call changes nothing, not even the
        /// drawing.
        /// </summary>
        public void SelectRectangleArea(Rect rectangle, SelectionType selectionType)
        {
            if (Points == null)
                return;

            // With one rectangle getPointsWithinRects always returns a set, possibly empty, so no
            // null check follows. A Replace that hits nothing therefore stores an empty set, which
            // clears the stats and draws an empty layer.
            var inspectionArea = new List<Rect>(); inspectionArea.Add(rectangle);
            var pointsWithinArea = getPointsWithinRects(inspectionArea);

            switch (selectionType)
            {
                case SelectionType.Replace: SelectedPoints = pointsWithinArea; break;

                case SelectionType.Add:
                    // Adding to a null selection starts from an empty set. The set is changed in
                    // place and then assigned again as a new instance, so the stats callback runs.
                    if (SelectedPoints == null)
                        SelectedPoints = new HashSet<CommonLib.HelperCode.XYZPoint>();
                    foreach (var p in pointsWithinArea)
                        if (!SelectedPoints.Contains(p))
                            SelectedPoints.Add(p);
                    break;

                case SelectionType.Subtract:
                    if (SelectedPoints == null)
                        break;
                    // Removing a point that is not selected does nothing. Example: selection {A,
                    // B} and area hits {B, C} leave {A}.
                    foreach (var p in pointsWithinArea)
                        SelectedPoints.Remove(p);
                    break;
            }

            // Replace has already stored the freshly built set, so only Add and Subtract need the
            // copy.
            if (selectionType != SelectionType.Replace && SelectedPoints != null)
                SelectedPoints = new HashSet<CommonLib.HelperCode.XYZPoint>(SelectedPoints);

            // The layer is redrawn on every path, even when the merge left the selection
            // unchanged.
            displaySelectionsOnMap(SelectedPoints, SELECTEDPOINTSLAYERNAME);
        }


        private void mapControl_PolygonAreaSelectedEvent(object sender, MapControl.OnPolygonAreaSelectedEventArgs e)
        {
            SelectionType selectionType = SelectionType.Replace;
            if (e.ModifierKeysKeyDown == ModifierKeys.Shift)
                selectionType = SelectionType.Add;
            else if (e.ModifierKeysKeyDown == ModifierKeys.Control)
                selectionType = SelectionType.Subtract;

            SelectPolygonArea(e.Boundary, selectionType);
        }

        /// <summary>
        /// Same merge as SelectRectangleArea but for a closed polygon; a boundary with fewer than
        /// three vertices encloses no area and is ignored along with a null Points or boundary.
        /// </summary>
        public void SelectPolygonArea(List<Point> boundary, SelectionType selectionType)
        {
            if (Points == null || boundary == null || boundary.Count < 3)
                return;

            var boundariesList= new List<List<Point>>(); boundariesList.Add(boundary);
            // The result is null when no point lies in the polygon's bounding rectangle, but an
            // empty set when points lie in that rectangle and none inside the polygon. Replace can
            // thus store null and clear the selection, while Add and Subtract skip a null result
            // and keep the current selection.
            var pointsWithinArea = getPointsWithinBoundaries(boundariesList);


            switch (selectionType)
            {
                case SelectionType.Replace: SelectedPoints = pointsWithinArea; break;

                case SelectionType.Add:
                    if (pointsWithinArea == null)
                        break;
                    if (SelectedPoints == null)
                        SelectedPoints = new HashSet<CommonLib.HelperCode.XYZPoint>();
                    foreach (var p in pointsWithinArea)
                        if (!SelectedPoints.Contains(p))
                            SelectedPoints.Add(p);
                    break;

                case SelectionType.Subtract:
                    if (pointsWithinArea == null || SelectedPoints == null)
                        break;
                    foreach (var p in pointsWithinArea)
                        SelectedPoints.Remove(p);
                    break;
            }

            if (selectionType != SelectionType.Replace && SelectedPoints != null)
                SelectedPoints = new HashSet<CommonLib.HelperCode.XYZPoint>(SelectedPoints);

            displaySelectionsOnMap(SelectedPoints, SELECTEDPOINTSLAYERNAME);
        }



        /// <summary>
        /// Maps the modifier keys exactly as the rectangle and polygon handlers do, and passes the
        /// picked location in real map coordinates.
        /// </summary>
        private void mapper_MagicWandInitialPointSelectedEvent(object sender, MapControl.OnPointPickedEventArgs e)
        {
            SelectionType selectionType = SelectionType.Replace;
            if (e.ModifierKeysKeyDown == ModifierKeys.Shift)
                selectionType = SelectionType.Add;
            else if (e.ModifierKeysKeyDown == ModifierKeys.Control)
                selectionType = SelectionType.Subtract;

            SelectMagicWandArea(e.location_Real, selectionType);
        }

        public void SelectMagicWandArea(Point location, SelectionType selectionType)
        {
        }



        /// <summary>
        /// Opens the grid's context menu directly below it on a left press, not on the usual right
        /// click. The Preview event tunnels, so it fires before child elements can handle the
        /// press.
        /// </summary>
        private void gridChooseSelectionTool_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            gridChooseSelectionTool.ContextMenu.PlacementTarget = gridChooseSelectionTool;
            gridChooseSelectionTool.ContextMenu.Placement = PlacementMode.Bottom;
            gridChooseSelectionTool.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// The map's events are hooked before ToolSelected is raised, so a listener that reacts by
        /// drawing on the map already gets its areas routed here.
        /// </summary>
        private void raiseToolSelectedEvent()
        {
            setMapperSnap();
            ToolSelected?.Invoke(this, new EventArgs());
        }



        /// <summary>
        /// Point store that all selection tools search. Assigning it, even to null, clears the
        /// current selection.
        /// </summary>
        public MapLib.PointsStore Points
        {
            get { return (MapLib.PointsStore)GetValue(PointsProperty); }
            set { SetValue(PointsProperty, value); }
        }


        public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
            "Points", typeof(MapLib.PointsStore), typeof(ctrlPointsSelectButtons),
            new FrameworkPropertyMetadata(null, PointsPropertyChanged));

        /// <summary>
        /// The handler is removed and then added again, so assigning the same store twice leaves
        /// one subscription. SelectNone runs for null as well, and it calls MapControl, so the map
        /// must already be set. updatePointStats leaves the range values unchanged when the new
        /// store is null or empty.
        /// </summary>
        public static void PointsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null)
            {
                ((ctrlPointsSelectButtons)d).Points.CollectionChanged -= ((ctrlPointsSelectButtons)d).points_CollectionChanged;
                ((ctrlPointsSelectButtons)d).Points.CollectionChanged += ((ctrlPointsSelectButtons)d).points_CollectionChanged;
            }

            ((ctrlPointsSelectButtons)d).SelectNone();
            ((ctrlPointsSelectButtons)d).updatePointStats();
        }

        /// <summary>
        /// A change to the store refreshes only the Z range; the current selection is kept as it
        /// is, even if it holds points the store no longer contains.
        /// </summary>
        private void points_CollectionChanged(object sender, EventArgs e)
        {
            if (Points != null)
            {
                updatePointStats();
            }
        }


        /// <summary>
        /// Null means nothing is selected, but an empty set can also appear, for example from a
        /// rectangle Replace with no hits. Both give null SelectionStats and false
        /// SelectedPointsExist.
        /// </summary>
        public HashSet<CommonLib.HelperCode.XYZPoint> SelectedPoints
        {
            get { return (HashSet<CommonLib.HelperCode.XYZPoint>)GetValue(SelectedPointsProperty); }
            set { SetValue(SelectedPointsProperty, value); }
        }


        public static readonly DependencyProperty SelectedPointsProperty = DependencyProperty.Register(
            "SelectedPoints", typeof(HashSet<CommonLib.HelperCode.XYZPoint>), typeof(ctrlPointsSelectButtons), new PropertyMetadata(null, listOfSelectedValues_PropertyChanged));


        /// <summary>
        /// Keeps SelectionStats and SelectedPointsExist in step with the set. Both are recomputed
        /// only when a different set instance is assigned. Adding to or removing from the existing
        /// set in place does not raise this callback, so Add and Subtract assign a new set
        /// after changing the existing one.
        /// </summary>
        private static void listOfSelectedValues_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
        {
            // NewValue and OldValue are compared as object references, so a new set with the same
            // points still counts as a change and refreshes the stats. An empty set is treated
            // like null. Example: points with Z 1, 4 and 7 give statistics over those three values
            // and SelectedPointsExist true.
            if (e.NewValue != e.OldValue)
            {
                if (e.NewValue == null)
                {
                    ((ctrlPointsSelectButtons)dobj).SelectionStats = null;
                    ((ctrlPointsSelectButtons)dobj).SelectedPointsExist = false;
                }
                else
                {
                    ((ctrlPointsSelectButtons)dobj).SelectionStats = ((HashSet<CommonLib.HelperCode.XYZPoint>)e.NewValue).Count == 0 ? null : new DataStatistics(((HashSet<CommonLib.HelperCode.XYZPoint>)e.NewValue).Select(p => p.Z));
                    ((ctrlPointsSelectButtons)dobj).SelectedPointsExist = ((HashSet<CommonLib.HelperCode.XYZPoint>)e.NewValue).Count > 0;
                }
            }
        }

        /// <summary>
        /// True only while SelectedPoints holds at least one point; it is written only by the
        /// SelectedPoints change callback.
        /// </summary>
        public bool SelectedPointsExist
        {
            get { return (bool)GetValue(SelectedPointsExistProperty); }
            set { SetValue(SelectedPointsExistProperty, value); }
        }

        public static readonly DependencyProperty SelectedPointsExistProperty = DependencyProperty.Register("SelectedPointsExist", typeof(bool), typeof(ctrlPointsSelectButtons), new PropertyMetadata(false));



        /// <summary>
        /// Statistics over the Z values of the selected points; null when the selection is null or
        /// empty.
        /// </summary>
        public DataStatistics SelectionStats
        {
            get { return (DataStatistics)GetValue(SelectionStatsProperty); }
            set { SetValue(SelectionStatsProperty, value); }
        }

        public static readonly DependencyProperty SelectionStatsProperty = DependencyProperty.Register(
            "SelectionStats", typeof(DataStatistics), typeof(ctrlPointsSelectButtons),
            new UIPropertyMetadata(null));



        /// <summary>
        /// Map the control draws on and listens to. setMapperSnap reads this property each time a
        /// tool turns on; assigning the property on its own subscribes nothing.
        /// </summary>
        public Mapper.MapControl MapControl
        {
            get { return (Mapper.MapControl)GetValue(MapControlProperty); }
            set { SetValue(MapControlProperty, value); }
        }

        public static readonly DependencyProperty MapControlProperty = DependencyProperty.Register("MapControl",
            typeof(Mapper.MapControl), typeof(ctrlPointsSelectButtons),
            new UIPropertyMetadata(null));







        public double MagicWandTolerance
        {
            get { return (double)GetValue(MagicWandToleranceProperty); }
            set { SetValue(MagicWandToleranceProperty, value); }
        }

        public static readonly DependencyProperty MagicWandToleranceProperty = DependencyProperty.Register("MagicWandTolerance",
            typeof(double), typeof(ctrlPointsSelectButtons), new UIPropertyMetadata(0.0));

        public bool MagicWandIsContiguous
        {
            get { return (bool)GetValue(MagicWandIsContiguousProperty); }
            set { SetValue(MagicWandIsContiguousProperty, value); }
        }
        public static readonly DependencyProperty MagicWandIsContiguousProperty = DependencyProperty.Register("MagicWandIsContiguous",
            typeof(bool), typeof(ctrlPointsSelectButtons), new UIPropertyMetadata(true));



        public bool SelectToolIsRectangle
        {
            get { return (bool)GetValue(SelectToolIsRectangleProperty); }
            set { SetValue(SelectToolIsRectangleProperty, value); }
        }
        public static readonly DependencyProperty SelectToolIsRectangleProperty = DependencyProperty.Register("SelectToolIsRectangle", 
            typeof(bool), typeof(ctrlPointsSelectButtons), 
            new PropertyMetadata(false, selectToolIsRectangle_PropertyChanged));

        /// <summary>
        /// Turning the flag on shows only the rectangle button and collapses the other four, hooks
        /// the map events, then sets the box cursor. Turning it off resets the cursor to Pan and
        /// deletes the inspection drawing only if no other tool flag is still true, so switching
        /// off one tool while another is on keeps the other tool's cursor.
        /// </summary>
        private static void selectToolIsRectangle_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                if ((bool)e.NewValue == true)
                {
                    (dobj as ctrlPointsSelectButtons).buttonSelectRectangle.Visibility = Visibility.Visible;

                    (dobj as ctrlPointsSelectButtons).buttonSelectCircle.Visibility = Visibility.Collapsed;
                    (dobj as ctrlPointsSelectButtons).buttonSelecPointToPoint.Visibility = Visibility.Collapsed;
                    (dobj as ctrlPointsSelectButtons).buttonSelectFreehand.Visibility = Visibility.Collapsed;
                    (dobj as ctrlPointsSelectButtons).buttonSelectMagicWand.Visibility = Visibility.Collapsed;

                    (dobj as ctrlPointsSelectButtons).raiseToolSelectedEvent();

                    (dobj as ctrlPointsSelectButtons).MapControl.TypeOfCursor = MappingCursorType.InspectBox;
                }
                else
                {
                    if (!(dobj as ctrlPointsSelectButtons).IsSelectionToolActive)
                    {
                        (dobj as ctrlPointsSelectButtons).MapControl.TypeOfCursor = MappingCursorType.Pan;
                        (dobj as ctrlPointsSelectButtons).MapControl.DeleteInspectionAreaLayer();
                    }
                }
            }
        }
        
        /// <summary>
        /// True while any of the five tool flags is set; each flag's off branch uses it to decide
        /// whether to return the map to panning.
        /// </summary>
        public bool IsSelectionToolActive
        {
            get { return SelectToolIsRectangle || SelectToolIsCircle || SelectToolIsPointToPoint || SelectToolIsFreehand || SelectToolIsMagicWand; }
        }

        /// <summary>
        /// Clears only the first set flag, in the order rectangle, circle, point-to-point,
        /// freehand, magic wand, and returns. If several flags are set, it must be called once per
        /// flag. The cleared flag's callback resets the cursor once none remain.
        /// </summary>
        public void DeactivateSelectionTool()
        {
            if (SelectToolIsRectangle == true) { SelectToolIsRectangle = false; return; }
            if (SelectToolIsCircle == true) { SelectToolIsCircle = false; return; }
            if (SelectToolIsPointToPoint == true) { SelectToolIsPointToPoint = false; return; }
            if (SelectToolIsFreehand == true) { SelectToolIsFreehand = false; return; }
            if (SelectToolIsMagicWand == true) { SelectToolIsMagicWand = false; return; }
        }

        public bool SelectToolIsCircle
        {
            get { return (bool)GetValue(SelectToolIsCircleProperty); }
            set { SetValue(SelectToolIsCircleProperty, value); }
        }
        public static readonly DependencyProperty SelectToolIsCircleProperty = DependencyProperty.Register("SelectToolIsCircle", 
            typeof(bool), typeof(ctrlPointsSelectButtons), 
            new PropertyMetadata(false, selectToolIsCircle_PropertyChanged));

        /// <summary>
        /// Same pattern as the rectangle flag: this flag's button is shown, the others are
        /// collapsed, and the map gets the circle inspection cursor.
        /// </summary>
        private static void selectToolIsCircle_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                if ((bool)e.NewValue == true)
                {
                    (dobj as ctrlPointsSelectButtons).buttonSelectRectangle.Visibility = Visibility.Collapsed;

                    (dobj as ctrlPointsSelectButtons).buttonSelectCircle.Visibility = Visibility.Visible;
                    (dobj as ctrlPointsSelectButtons).buttonSelecPointToPoint.Visibility = Visibility.Collapsed;
                    (dobj as ctrlPointsSelectButtons).buttonSelectFreehand.Visibility = Visibility.Collapsed;
                    (dobj as ctrlPointsSelectButtons).buttonSelectMagicWand.Visibility = Visibility.Collapsed;

                    (dobj as ctrlPointsSelectButtons).raiseToolSelectedEvent();

                    (dobj as ctrlPointsSelectButtons).MapControl.TypeOfCursor = MappingCursorType.InspectCircle;
                }
                else
                {
                    if (!(dobj as ctrlPointsSelectButtons).IsSelectionToolActive)
                    {
                        (dobj as ctrlPointsSelectButtons).MapControl.TypeOfCursor = MappingCursorType.Pan;
                        (dobj as ctrlPointsSelectButtons).MapControl.DeleteInspectionAreaLayer();
                    }
                }
            }
        }

        public bool SelectToolIsPointToPoint
        {
            get { return (bool)GetValue(SelectToolIsPointToPointProperty); }
            set { SetValue(SelectToolIsPointToPointProperty, value); }
        }
        public static readonly DependencyProperty SelectToolIsPointToPointProperty = DependencyProperty.Register("SelectToolIsPointToPoint",
            typeof(bool), typeof(ctrlPointsSelectButtons),
            new PropertyMetadata(false, selectToolIsPointToPoint_PropertyChanged));

        /// <summary>
        /// Same pattern as the rectangle flag, with the area inspection cursor for a boundary built
        /// point by point.
        /// </summary>
        private static void selectToolIsPointToPoint_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                if ((bool)e.NewValue == true)
                {
                    (dobj as ctrlPointsSelectButtons).buttonSelectRectangle.Visibility = Visibility.Collapsed;
                    (dobj as ctrlPointsSelectButtons).buttonSelectCircle.Visibility = Visibility.Collapsed;

                    (dobj as ctrlPointsSelectButtons).buttonSelecPointToPoint.Visibility = Visibility.Visible;
                    (dobj as ctrlPointsSelectButtons).buttonSelectFreehand.Visibility = Visibility.Collapsed;
                    (dobj as ctrlPointsSelectButtons).buttonSelectMagicWand.Visibility = Visibility.Collapsed;

                    (dobj as ctrlPointsSelectButtons).raiseToolSelectedEvent();

                    (dobj as ctrlPointsSelectButtons).MapControl.TypeOfCursor = MappingCursorType.InspectArea;
                }
                else
                {
                    if (!(dobj as ctrlPointsSelectButtons).IsSelectionToolActive)
                    {
                        (dobj as ctrlPointsSelectButtons).MapControl.TypeOfCursor = MappingCursorType.Pan;
                        (dobj as ctrlPointsSelectButtons).MapControl.DeleteInspectionAreaLayer();
                    }
                }
            }
        }

        public bool SelectToolIsFreehand
        {
            get { return (bool)GetValue(SelectToolIsFreehandProperty); }
            set { SetValue(SelectToolIsFreehandProperty, value); }
        }
        public static readonly DependencyProperty SelectToolIsFreehandProperty = DependencyProperty.Register("SelectToolIsFreehand",
            typeof(bool), typeof(ctrlPointsSelectButtons),
            new PropertyMetadata(false, selectToolIsFreehand_PropertyChanged));

        /// <summary>
        /// Same pattern as the rectangle flag, with the freehand area cursor.
        /// </summary>
        private static void selectToolIsFreehand_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                if ((bool)e.NewValue == true)
                {
                    (dobj as ctrlPointsSelectButtons).buttonSelectRectangle.Visibility = Visibility.Collapsed;
                    (dobj as ctrlPointsSelectButtons).buttonSelectCircle.Visibility = Visibility.Collapsed;
                    (dobj as ctrlPointsSelectButtons).buttonSelecPointToPoint.Visibility = Visibility.Collapsed;

                    (dobj as ctrlPointsSelectButtons).buttonSelectFreehand.Visibility = Visibility.Visible;
                    (dobj as ctrlPointsSelectButtons).buttonSelectMagicWand.Visibility = Visibility.Collapsed;

                    (dobj as ctrlPointsSelectButtons).raiseToolSelectedEvent();

                    (dobj as ctrlPointsSelectButtons).MapControl.TypeOfCursor = MappingCursorType.InspectAreaFreehand;
                }
                else
                {
                    if (!(dobj as ctrlPointsSelectButtons).IsSelectionToolActive)
                    {
                        (dobj as ctrlPointsSelectButtons).MapControl.TypeOfCursor = MappingCursorType.Pan;
                        (dobj as ctrlPointsSelectButtons).MapControl.DeleteInspectionAreaLayer();
                    }
                }
            }
        }


        public bool SelectToolIsMagicWand
        {
            get { return (bool)GetValue(SelectToolIsMagicWandProperty); }
            set { SetValue(SelectToolIsMagicWandProperty, value); }
        }
        public static readonly DependencyProperty SelectToolIsMagicWandProperty = DependencyProperty.Register("SelectToolIsMagicWand",
            typeof(bool), typeof(ctrlPointsSelectButtons), 
            new PropertyMetadata(false, selectToolIsMagicWand_PropertyChanged));


        /// <summary>
        /// Same pattern as the rectangle flag, with the magic-wand cursor; the map then reports a
        /// start point through MagicWandInitialPointSelectedEvent.
        /// </summary>
        private static void selectToolIsMagicWand_PropertyChanged(DependencyObject dobj, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != e.OldValue)
            {
                if ((bool)e.NewValue == true)
                {
                    (dobj as ctrlPointsSelectButtons).buttonSelectRectangle.Visibility = Visibility.Collapsed;
                    (dobj as ctrlPointsSelectButtons).buttonSelectCircle.Visibility = Visibility.Collapsed;
                    (dobj as ctrlPointsSelectButtons).buttonSelecPointToPoint.Visibility = Visibility.Collapsed;
                    (dobj as ctrlPointsSelectButtons).buttonSelectFreehand.Visibility = Visibility.Collapsed;

                    (dobj as ctrlPointsSelectButtons).buttonSelectMagicWand.Visibility = Visibility.Visible;

                    (dobj as ctrlPointsSelectButtons).raiseToolSelectedEvent();

                    (dobj as ctrlPointsSelectButtons).MapControl.TypeOfCursor = MappingCursorType.InspectAreaMagicWand;
                }
                else
                {
                    if (!(dobj as ctrlPointsSelectButtons).IsSelectionToolActive)
                    {
                        (dobj as ctrlPointsSelectButtons).MapControl.TypeOfCursor = MappingCursorType.Pan;
                        (dobj as ctrlPointsSelectButtons).MapControl.DeleteInspectionAreaLayer();
                    }
                }
            }
        }










        /// <summary>
        /// Lowest Z in the whole store, written by updatePointStats. It keeps its default of 0
        /// until a non-empty store arrives.
        /// </summary>
        public double ValuesRangeMin
        {
            get { return (double)GetValue(ValuesRangeMinProperty); }
            set { SetValue(ValuesRangeMinProperty, value); }
        }

        public static readonly DependencyProperty ValuesRangeMinProperty = DependencyProperty.Register("ValuesRangeMin", typeof(double), typeof(ctrlPointsSelectButtons), new UIPropertyMetadata(0.0));



        /// <summary>
        /// Highest Z in the whole store, written together with ValuesRangeMin and under the same
        /// conditions.
        /// </summary>
        public double ValuesRangeMax
        {
            get { return (double)GetValue(ValuesRangeMaxProperty); }
            set { SetValue(ValuesRangeMaxProperty, value); }
        }
        public static readonly DependencyProperty ValuesRangeMaxProperty = DependencyProperty.Register("ValuesRangeMax", typeof(double), typeof(ctrlPointsSelectButtons), new UIPropertyMetadata(0.0));






        public void SelectAllCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            SelectAll();
        }
        /// <summary>
        /// Select all needs a store with at least one point, which also keeps SelectAll from
        /// reading a null Points.
        /// </summary>
        public void SelectAllCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Points != null && Points.NumberOfPoints > 0;
        }


        public void SelectNoneCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            SelectNone();
        }
        /// <summary>
        /// Clearing additionally needs a non-empty selection, so the command is disabled when
        /// SelectedPoints is null or empty.
        /// </summary>
        public void SelectNoneCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Points != null && Points.NumberOfPoints > 0 && SelectedPoints != null && SelectedPoints.Count > 0;
        }


        public void SelectInvertCommandHandler(object sender, ExecutedRoutedEventArgs e)
        {
            invertSelection();
        }
        /// <summary>
        /// Invert has the same requirement as select all, since invertSelection reads Points.Points
        /// on both of its branches.
        /// </summary>
        public void SelectInvertCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Points != null && Points.NumberOfPoints > 0;
        }










        /// <summary>
        /// Each handler is removed before it is added, so it stays attached once however often
        /// tools are switched on; removing a handler that is not attached has no effect. Until the
        /// first tool turns on, the map's selection events do not reach this control.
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
        }



        /// <summary>
        /// Copies every point of the store into a new set, which triggers the stats callback. It
        /// needs a non-null Points, and it draws nothing on the map itself.
        /// </summary>
        public void SelectAll()
        {
            SelectedPoints = new HashSet<CommonLib.HelperCode.XYZPoint>(Points.Points.Select(p => p).ToList());

            SelectAllEvent?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Null makes the SelectedPoints callback clear the stats and set SelectedPointsExist to
        /// false; the selection layer is deleted directly rather than through
        /// displaySelectionsOnMap.
        /// </summary>
        public void SelectNone()
        {
            SelectedPoints = null;
            MapControl.DeleteDrawingLayer(SELECTEDPOINTSLAYERNAME);
            SelectNoneEvent?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Computes the complement against the whole store. Example: store {A, B, C, D, E} with {B,
        /// D} selected becomes {A, C, E}. A null selection, like an empty set, inverts to every
        /// point.
        /// </summary>
        private void invertSelection()
        {
            if (SelectedPoints == null)
                SelectedPoints = new HashSet<CommonLib.HelperCode.XYZPoint>(Points.Points.Select(p => p).ToList());
            else
            {
                var inverseSelection = new HashSet<CommonLib.HelperCode.XYZPoint>();

                foreach (var p in Points.Points)
                    if (!SelectedPoints.Contains(p))
                        inverseSelection.Add(p);

                SelectedPoints = inverseSelection;
            }

            displaySelectionsOnMap(SelectedPoints, SELECTEDPOINTSLAYERNAME);
            InvertSelectionEvent?.Invoke(this, new EventArgs());
        }










        /// <summary>
        /// Each boundary is reduced to its bounding rectangle for a cheap prefilter, and only the
        /// candidates from that pass get the exact point-in-polygon test. Example: for the triangle
        /// (0,0), (4,0), (0,4), both (1,1) and (3,3) pass the rectangle, but only (1,1) passes the
        /// polygon test. Returns null for an empty list or when no candidate exists.
        /// </summary>
        private HashSet<XYZPoint> getPointsWithinBoundaries(List<List<Point>> listOfSelectionBoundaries)
        {
            if (listOfSelectionBoundaries.Count == 0)
                return null;

            var listOfRects = new List<Rect>();
            foreach (var boundary in listOfSelectionBoundaries)
            {
                var xStats = new DataStatistics(boundary.Select((Point p) => { return p.X; }));
                var yStats = new DataStatistics(boundary.Select((Point p) => { return p.Y; }));
                // The rectangle starts at the minimum X and Y, with width and height taken from
                // the Range statistics of each axis.
                listOfRects.Add(new Rect(xStats.Minimum, yStats.Minimum, xStats.Range, yStats.Range));
            }


            // first get only points within rectangles
            var pointsWithinRect = getPointsWithinRects(listOfRects);

            if (pointsWithinRect == null || pointsWithinRect.Count == 0)
                return null;

            var selectedPoints = new HashSet<CommonLib.HelperCode.XYZPoint>();
            foreach (var boundary in listOfSelectionBoundaries)
            {
                // Matches are collected first and removed after the loop, because changing a
                // HashSet while enumerating it throws. Points that move to the result are not
                // tested against later boundaries, so a point inside two boundaries is added once.
                var pointsToRemove = new List<CommonLib.HelperCode.XYZPoint>();
                foreach (var p in pointsWithinRect)
                {
                    if (PolygonMath.PointInPolygon(boundary, new Point(p.X, p.Y)))
                    {
                        pointsToRemove.Add(p);
                    }
                }

                foreach (var p in pointsToRemove)
                {
                    pointsWithinRect.Remove(p);
                    selectedPoints.Add(p);
                }
            }

            return selectedPoints;
        }

        /// <summary>
        /// Scans the entire store once per rectangle and keeps a single entry for each point that
        /// several rectangles share. Returns null only for an empty rectangle list.
        /// </summary>
        private HashSet<XYZPoint> getPointsWithinRects(List<Rect> rects)
        {
            if (rects.Count == 0)
                return null;

            //Keep each highlighted point only once
            HashSet<CommonLib.HelperCode.XYZPoint> selectedPoints = new HashSet<CommonLib.HelperCode.XYZPoint>();
            foreach (var r in rects)
            {
                //get points within rect
                foreach (var p in Points.Points)
                {
                    // The bounds are inclusive on all sides. Example: X = 10 and Width = 5 keep
                    // points with X from 10 through 15, both edges included.
                    if (p.X >= r.X && p.X <= r.X + r.Width && p.Y >= r.Y && p.Y <= r.Y + r.Height)
                        selectedPoints.Add(p);
                }
            }
            return selectedPoints;
        }

        /// <summary>
        /// Replaces the named layer with one circle per selected point; a null selection deletes
        /// the layer and draws nothing.
        /// </summary>
        private void displaySelectionsOnMap(HashSet<CommonLib.HelperCode.XYZPoint> listOfSelectedPoints, string layerName)
        {
            if (listOfSelectedPoints == null)
            {
                MapControl.DeleteDrawingLayer(layerName);
                return;
            }

            List<ShapeCircle> selectedCircles = new List<ShapeCircle>(listOfSelectedPoints.Count);

            // Alpha 100 of 255 gives a translucent black. Freezing the brush makes it
            // unmodifiable, so the single instance can be shared by every circle.
            SolidColorBrush selectionBrush = new SolidColorBrush(Color.FromArgb(100, 0, 0, 0));
            selectionBrush.Freeze();

            // Circle ids are "0", "1", ... in the set's enumeration order, unique within the
            // layer.
            int id = 0;
            var pointRadius = _selectedPointRadius;

            foreach (var p in listOfSelectedPoints)
            {
                selectedCircles.Add(new ShapeCircle(new Point(p.X, p.Y), (float)pointRadius, selectionBrush, id.ToString()));
                id++;
            }

            // The layer is deleted and added again, so circles from the previous selection do not
            // remain.
            MapControl.DeleteDrawingLayer(layerName);
            MapControl.AddDrawingLayer(layerName);
            MapControl.SetCircles(layerName, selectedCircles, true);
        }






        /// <summary>
        /// Copies the minimum and maximum Z of the whole store into ValuesRangeMin and
        /// ValuesRangeMax; a null or empty store leaves both values as they were.
        /// </summary>
        private void updatePointStats()
        {
            if (Points != null && Points.NumberOfPoints > 0)
            {
                DataStatistics pointsStats = new DataStatistics(Points.Points.Select(p => p.Z));
                ValuesRangeMin = pointsStats.Minimum;
                ValuesRangeMax = pointsStats.Maximum;
            }
        }







    }

}
