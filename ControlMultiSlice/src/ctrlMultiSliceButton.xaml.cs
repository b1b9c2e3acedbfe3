/*
 * Button control that lets the user lay out a grid of slice lines on a MapControl and hands them
 * back as point lists. A click opens a WindowMultSliceControls owned by ParentWindow, built around
 * a fresh StripsAndSegments centred on the current map view. The map's draggable handles, the
 * window and that object's PropertyChanged all act on the same object, and each change redraws the
 * extent outline, the slice lines and the handles on three named map layers. When the window
 * closes the layers are removed, and unless it was cancelled ApplyMultiSliceEvent receives
 * SliceLines().
 */
using CommonLib.HelperCode;
using GlobalLib;
using Mapper;
using Mapper.HelperCode;
using Shapes;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ControlMultiSlice
{
    public partial class ctrlMultiSliceButton : UserControl
    {
        /// <summary>
        /// Each inner list is the points of one slice line, as produced by
        /// SliceVariables.SliceLines() when the window closes via OK.
        /// </summary>
        public delegate void ApplyMultiSliceHandler(object sender, List<List<Point>> e);
        public event ApplyMultiSliceHandler ApplyMultiSliceEvent;
        public event EventHandler ControlsWindowLoaded;
        public event EventHandler ControlsWindowClosed;

        // Dependency Property - Settings
        public static readonly DependencyProperty SettingsProperty =
            DependencyProperty.Register("Settings", typeof(GlobalProperties), typeof(ctrlMultiSliceButton), new UIPropertyMetadata(null));
        public GlobalProperties Settings
        {
            get => (GlobalProperties)GetValue(SettingsProperty);
            set => SetValue(SettingsProperty, value);
        }

        // Dependency Property - ParentWindow
        public static readonly DependencyProperty ParentWindowProperty =
            DependencyProperty.Register("ParentWindow", typeof(Window), typeof(ctrlMultiSliceButton), new UIPropertyMetadata(null));
        public Window ParentWindow
        {
            get => (Window)GetValue(ParentWindowProperty);
            set => SetValue(ParentWindowProperty, value);
        }

        // Dependency Property - ProjVars
        public static readonly DependencyProperty ProjVarsProperty =
            DependencyProperty.Register("ProjVars", typeof(GradeDesignProjectVariables.ProjectVariables), typeof(ctrlMultiSliceButton), new PropertyMetadata(null));
        public GradeDesignProjectVariables.ProjectVariables ProjVars
        {
            get => (GradeDesignProjectVariables.ProjectVariables)GetValue(ProjVarsProperty);
            set => SetValue(ProjVarsProperty, value);
        }

        // Dependency Property - MapControl
        public static readonly DependencyProperty MapControlProperty =
            DependencyProperty.Register("MapControl", typeof(MapControl), typeof(ctrlMultiSliceButton), new UIPropertyMetadata(null));
        public MapControl MapControl
        {
            get => (MapControl)GetValue(MapControlProperty);
            set => SetValue(MapControlProperty, value);
        }

        // Dependency Property - SliceVariables
        public static readonly DependencyProperty SliceVariablesProperty =
            DependencyProperty.Register("SliceVariables", typeof(StripsAndSegments), typeof(ctrlMultiSliceButton), new PropertyMetadata(null));
        public StripsAndSegments SliceVariables
        {
            get => (StripsAndSegments)GetValue(SliceVariablesProperty);
            set => SetValue(SliceVariablesProperty, value);
        }

        /// <summary>
        /// Replaced on every open; compared by reference against ParentWindow.OwnedWindows to
        /// decide whether the tool is still active.
        /// </summary>
        private WindowMultSliceControls _windowControls;

        /// <summary>
        /// These layer names are shared by the draw, update and delete calls below, so a layer
        /// drawn under one name is only cleared under the same name.
        /// </summary>
        private readonly string _draggablePointsLayerName = "DraggableMultiSlicePoints";
        private readonly string _sliceLinesLayerName = "RegionsSliceLines";
        private readonly string _sliceLinesExtentLayerName = "RegionsSliceLinesExtent";

        public ctrlMultiSliceButton()
        {
            InitializeComponent();

            Loaded += CtrlMultiSliceButton_Loaded;
        }

        private void CtrlMultiSliceButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached first because Loaded can fire more than once, which would otherwise
            // subscribe the map handlers again.
            Loaded -= CtrlMultiSliceButton_Loaded;

            InitializeControl();
        }

        /// <summary>
        /// MapControl must already be set when this runs, since its events are subscribed on the
        /// first line.
        /// </summary>
        public void InitializeControl()
        {
            MapControl.DraggablePointDraggedEvent += mapControl_DraggablePointDraggedEvent;
            MapControl.DraggablePointMouseUpEvent += mapControl_DraggablePointMouseUpEvent;

            DataContext = this;
        }
        #region # map control Event Handlers #

        /// <summary>
        /// The key is the PointName given to each handle in displayLayoutHandles; each handle
        /// rewrites one SliceVariables property. Drags are ignored while no controls window is
        /// open.
        /// </summary>
        private void mapControl_DraggablePointDraggedEvent(object sender, KeyValuePair<string, Point> point)
        {
            if (controlsWindowIsOpen())
            {
                var stripsWidth = SliceVariables.StripCount * SliceVariables.StripWidth;
                var segmentsLength = SliceVariables.SegmentCount * SliceVariables.SegmentLength;

                if (point.Key == "Rotate")
                    SliceVariables.Bearing = GeoCalcs.Points2Bearing(SliceVariables.UtmCenter, point.Value);
                else if (point.Key == "Drag")
                {
                    SliceVariables.UtmCenter = point.Value;
                }
                else if (point.Key == "Width")
                {
                    // stripsWidth / StripWidth gives back the strip count as an int, e.g. 10
                    // strips of 25 give 250 / 25 = 10.
                    var numberOfLines = Convert.ToInt32(stripsWidth / SliceVariables.StripWidth);
                    // The Width handle sits half the total width from the centre, so twice its
                    // distance is the total width; e.g. a handle dragged to 150 away with 10
                    // strips gives 300 / 10 = 30 per strip.
                    var dist = 2d * GeoCalcs.Distance(SliceVariables.UtmCenter, point.Value);
                    var newWidth = dist / numberOfLines;
                    SliceVariables.StripWidth = newWidth;
                }
                else if (point.Key == "Length")
                {
                    // Same halving rule along the bearing: the Length handle dragged to 300 from
                    // the centre with 6 segments gives 600 / 6 = 100 per segment.
                    var newLength = 2d * GeoCalcs.Distance(SliceVariables.UtmCenter, point.Value) / SliceVariables.SegmentCount;
                    SliceVariables.SegmentLength = newLength;
                }

                // Redrawn on every drag event so the lines follow the pointer; the empty string
                // leaves no handle out, so all four are rebuilt at their new positions.
                displayMultiSliceLines();
                displayLayoutHandles("", SliceVariables);
            }
        }

        private void mapControl_DraggablePointMouseUpEvent(object sender, KeyValuePair<string, Point> point)
        {
            if (controlsWindowIsOpen())
            {
                // On release the handles are rebuilt from the final SliceVariables values.
                displayLayoutHandles("", SliceVariables);
            }
        }
        #endregion

        #region # control event handlers #

        private void buttonMultiSlice_Click(object sender, RoutedEventArgs e)
        {
            openMultiSliceControlsWindow();
        }

        private void windowControls_Closed(object sender, EventArgs e)
        {
            // Clears the map layers first, then reports the lines only when the window was closed
            // via OK.
            RemoveMultiSliceLines();

            if (!_windowControls.IsCancelled && ApplyMultiSliceEvent != null)
                ApplyMultiSliceEvent(this, SliceVariables.SliceLines());

            if (ControlsWindowClosed != null)
                ControlsWindowClosed(this, new EventArgs());
        }

        private void windowControls_Loaded(object sender, RoutedEventArgs e)
        {
            // Detached so ControlsWindowLoaded is raised once per window.
            _windowControls.Loaded -= windowControls_Loaded;

            if (ControlsWindowLoaded != null)
                ControlsWindowLoaded(this, new EventArgs());
        }

        /// <summary>
        /// Keeps the map in step with any change to SliceVariables, but only while the controls
        /// window is open.
        /// </summary>
        private void sliceVariables_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (controlsWindowIsOpen())
            {
                displayMultiSliceLines();
                displayLayoutHandles("", SliceVariables);
            }
        }
        #endregion

        #region # programmer defined functions #

        private void openMultiSliceControlsWindow()
        {
            // Resets the map cursor to the default before the handles are shown.
            MapControl.TypeOfCursor = MappingCursorType.Default;

            // A second click while the window is open acts as a toggle: it closes the window and
            // clears the layers instead of opening another.
            if (controlsWindowIsOpen())
            {
                RemoveMultiSliceLines();
                return;
            }

            // Every window owned by ParentWindow is closed first, so this tool's window is then
            // the only owned window.
            closeParentWindows();

            var currentViewCoords = MapControl.ViewCoordinatesReal;
            // Defaults fit the current view: stripWidth is a twentieth of the view height and
            // segmentLength half its width, centred on the view; e.g. a view 2000 wide and 1000
            // high gives 50 and 1000 around its midpoint.
            var stripWidth = currentViewCoords.Height / 20d;
            var segmentLength = currentViewCoords.Width / 2d;
            SliceVariables = new StripsAndSegments(
                stripWidth, 10, segmentLength,
                new Point(currentViewCoords.X + currentViewCoords.Width / 2d, currentViewCoords.Y + currentViewCoords.Height / 2d));
            // Each open creates a new StripsAndSegments, so this handler is attached to that new
            // object.
            SliceVariables.PropertyChanged += sliceVariables_PropertyChanged;

            // Owner is ParentWindow, which is what lets controlsWindowIsOpen find the window among
            // OwnedWindows.
            _windowControls = new WindowMultSliceControls(SliceVariables, Settings)
            {
                Owner = ParentWindow
            };
            // Handlers are attached before Show so the first Loaded is not missed.
            _windowControls.Loaded += windowControls_Loaded;
            _windowControls.Closed += windowControls_Closed;
            _windowControls.Show();

            // Initial draw; later redraws come from property changes and handle drags.
            displayMultiSliceLines();
            displayLayoutHandles("", SliceVariables);

        }

        private void closeParentWindows()
        {
            // Does nothing without ParentWindow; otherwise closes every window ParentWindow owns,
            // which includes an earlier controls window.
            if (ParentWindow != null)
            {
                var childWindows = ParentWindow.OwnedWindows;

                if (childWindows.Count > 0)
                    foreach (var window in childWindows)
                        ((Window)window).Close();
            }
        }

        /// <summary>
        /// Open means the current _windowControls is still owned by ParentWindow; with no
        /// ParentWindow this always reports closed, which turns off all drag handling and redraws.
        /// </summary>
        private bool controlsWindowIsOpen()
        {
            if (ParentWindow != null)
            {
                var openWindows = ParentWindow.OwnedWindows;

                if (openWindows.Count > 0)
                    foreach (var window in openWindows)
                        if ((Window)window == _windowControls)
                            return true;
            }

            return false;
        }

        private void displayMultiSliceLines()
        {
            // The outer extent is drawn as one solid green polyline on its own layer, separate
            // from the dashed red slice lines.
            var boundaryPoints = SliceVariables.Boundary(SliceVariables);
            var interactiveShapeExtent = new List<IShape>
            {
                new ShapePolyLine(boundaryPoints.ToArray(), System.Windows.Media.Colors.Green, 2d, System.Windows.Media.DashStyles.Solid, System.Windows.Media.PenLineCap.Flat, "Slice Extent", 0)
            };
            MapControl.SetInteractiveShapes(_sliceLinesExtentLayerName, interactiveShapeExtent);

            var interactiveShapes = new List<IShape>();
            var indexNumber = 1;

            // Lines are named and indexed from 1 in SliceLines order; each call replaces the whole
            // layer.
            foreach (var line in SliceVariables.SliceLines())
            {
                var lineName = "Slice + " + indexNumber.ToString();
                interactiveShapes.Add(new ShapePolyLine(line.ToArray(), System.Windows.Media.Colors.Red, 2d, System.Windows.Media.DashStyles.Dash, System.Windows.Media.PenLineCap.Flat, lineName, indexNumber));
                indexNumber++;
            }

            MapControl.SetInteractiveShapes(_sliceLinesLayerName, interactiveShapes);
        }

        public void RemoveMultiSliceLines()
        {
            // Closing an open window raises windowControls_Closed, which reports the lines unless
            // cancelled; the three layers are deleted here either way.
            if (controlsWindowIsOpen())
                _windowControls.Close();

            MapControl.DeleteInteractiveVectorLayer(_sliceLinesLayerName);
            MapControl.DeleteInteractiveVectorLayer(_sliceLinesExtentLayerName);
            MapControl.DeleteDraggablePointsLayers(_draggablePointsLayerName);
        }

        /// <summary>
        /// handleNoUpdate names one handle to leave out of the rebuilt set; every caller here
        /// passes an empty string, so all four handles are drawn.
        /// </summary>
        private void displayLayoutHandles(string handleNoUpdate, StripsAndSegments sliceVariables)
        {
            var stripsWidth = sliceVariables.StripCount * sliceVariables.StripWidth;
            var segmentsLength = sliceVariables.SegmentCount * sliceVariables.SegmentLength;

            // Positions from the centre: controlDragHandle, used for the Rotate handle, sits 30
            // beyond half the total length along the bearing; Width is half the total width at
            // bearing + 90; Length is half the total length behind. E.g. 6 segments of 100 at
            // bearing 0 put Rotate 330 ahead and Length 300 behind.
            Point controlDragHandle = GeoCalcs.MovePoint(sliceVariables.UtmCenter, sliceVariables.Bearing, (segmentsLength / 2d) + 30d);
            Point controlWidthHandle = GeoCalcs.MovePoint(sliceVariables.UtmCenter, sliceVariables.Bearing + 90, stripsWidth / 2d);
            Point controlLengthHandle = GeoCalcs.MovePoint(sliceVariables.UtmCenter, sliceVariables.Bearing, (segmentsLength / -2d));

            // With the window closed the handle layer is deleted instead of rebuilt.
            if (controlsWindowIsOpen())
            {
                var draggablePoints = new List<DraggablePoint>();

                // The Drag handle sits on the centre itself, so dragging it moves UtmCenter
                // directly.
                if (handleNoUpdate != "Drag")
                    draggablePoints.Add(new DraggablePoint
                    {
                        DisplayName = true,
                        PointName = "Drag",
                        CenterUtm = sliceVariables.UtmCenter,
                        PointToolTip = "Click and drag to move slice lines",
                        DraggablePointType = DraggablePointTypes.Square,
                        FillColor = System.Windows.Media.Colors.Gray,
                    });

                if (handleNoUpdate != "Width")
                    draggablePoints.Add(new DraggablePoint
                    {
                        DisplayName = true,
                        PointName = "Width",
                        CenterUtm = controlWidthHandle,
                        PointToolTip = "Click and drag to alter the strip width",
                        DraggablePointType = DraggablePointTypes.Circle,
                        FillColor = System.Windows.Media.Colors.Yellow,
                    });

                if (handleNoUpdate != "Length")
                    draggablePoints.Add(new DraggablePoint
                    {
                        DisplayName = true,
                        PointName = "Length",
                        CenterUtm = controlLengthHandle,
                        PointToolTip = "Click and drag to alter the length of the slices",
                        DraggablePointType = DraggablePointTypes.Circle,
                        FillColor = System.Windows.Media.Colors.Yellow,
                    });

                if (handleNoUpdate != "Rotate")
                    draggablePoints.Add(new DraggablePoint
                    {
                        DisplayName = true,
                        PointName = "Rotate",
                        CenterUtm = controlDragHandle,
                        PointToolTip = "Click and drag to rotate the slices",
                        DraggablePointType = DraggablePointTypes.Triangle,
                        FillColor = System.Windows.Media.Colors.White,
                    });

                MapControl.UpdateDraggablePointsLayer(_draggablePointsLayerName, draggablePoints, true, false, 1d);
            }
            else
                MapControl.DeleteDraggablePointsLayers(_draggablePointsLayerName);
        }
        #endregion
    }
}
