/*
 * Runs an interactive multi-slice layout on a map: checking the control's toggle lays a rotatable
 * rectangle over the current view, with four drag handles, dashed cut lines and a tool window for
 * editing the same StripsAndSegments values. Handle drags on the MapControl write new center,
 * bearing, segment length or strip width into SliceVariables, and updateShapes rebuilds every
 * edge, handle and cut line from those values. Escape, unchecking or closing the window all lead
 * to deactivateTool, which removes the map layers. If the window closes without being cancelled,
 * ApplyMultiSliceEvent carries the current slice lines. MapControl, ParentWindow and Settings must
 * be set before the tool is checked.
 */
namespace ControlMultiSlice
{
    using CommonLib.HelperCode;
    using GlobalLib;
    using Shapes;
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Mapper;
    using Mapper.HelperCode;
    using Window = System.Windows.Window;

    public partial class ctrlMultiSplitButton : System.Windows.Controls.UserControl
    {
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ctrlMultiSplitButton), new UIPropertyMetadata(false));
        public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register("Settings", typeof(GlobalProperties), typeof(ctrlMultiSplitButton), new UIPropertyMetadata(null));
        /// <summary>
        /// Each inner list is one cut line; updateShapes reads its first two points as the line's
        /// start and end.
        /// </summary>
        public delegate void ApplyMultiSliceHandler(object sender, List<List<Point>> e);
        public event ApplyMultiSliceHandler ApplyMultiSliceEvent;
        public static readonly DependencyProperty ParentWindowProperty = DependencyProperty.Register("ParentWindow", typeof(Window), typeof(ctrlMultiSplitButton), new UIPropertyMetadata(null));
        public static readonly DependencyProperty ProjVarsProperty = DependencyProperty.Register("ProjVars", typeof(GradeDesignProjectVariables.ProjectVariables), typeof(ctrlMultiSplitButton), new PropertyMetadata(null));
        public static readonly DependencyProperty MapControlProperty = DependencyProperty.Register("MapControl", typeof(Mapper.MapControl), typeof(ctrlMultiSplitButton), new UIPropertyMetadata(null));
        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        public static readonly DependencyProperty SliceVariablesProperty = DependencyProperty.Register
            (nameof(SliceVariables), typeof(StripsAndSegments), typeof(ctrlMultiSplitButton), new PropertyMetadata(null));

        private WindowMultSliceControls _toolWindow;

        public const int DEFAULT_STRIP_COUNT = 10;

        /// <summary>
        /// Static and public, so one value is shared by every instance and applies to all three
        /// layers this control draws.
        /// </summary>
        public static int ZIndex = 1000000;
        private static readonly Color EXTENT_COLOR = Colors.LightBlue;
        private static readonly Color EXTENT_BASE_COLOR = Colors.Blue;
        private static readonly Color NODE_COLOR = Colors.Yellow;
        private static readonly Color CUT_LINE_COLOR = Colors.Red;
        private bool _mapperEventsHandled;
        private const string MULTISPLIT_DRAGPOINTS_LAYER = "MultiSplit_DragPoints";
        private const string MULTISPLIT_LINES_LAYER = "MultiSplit_SliceLines";
        private const string MULTISPLIT_EXTENT_LAYER = "MultiSplit_Extent";
        private const double EXTENT_THICKNESS = 2d;
        private const double NODE_SIZE = 15d;
        private const double CUT_LINE_THICKNESS = 2d;

        /// <summary>
        /// Cut-line shapes are kept between redraws and reused, so a redraw only moves existing
        /// lines unless the line count changes.
        /// </summary>
        private readonly List<IShape> _cutShapeLines = new List<IShape>();


        /// <summary>
        /// Backing fields for the lazily built edges below; each edge is created once and then only
        /// has its endpoints moved. Only the bottom edge uses the darker base color, which sets it
        /// apart from the other three.
        /// </summary>
        private ShapeLine _bottomEdge_;
        private ShapeLine _leftEdge_;
        private ShapeLine _topEdge_;
        private ShapeLine _rightEdge_;

        private ShapeLine _bottomEdge =>
            _bottomEdge_ ?? (_bottomEdge_ = new ShapeLine(new Point(0, 0), new Point(0, 0), EXTENT_BASE_COLOR, CUT_LINE_THICKNESS, DashStyles.Solid, PenLineCap.Flat, "BottomEdge", 0));

        private ShapeLine _leftEdge =>
            _leftEdge_ ?? (_leftEdge_ = new ShapeLine(new Point(0, 0), new Point(0, 0), EXTENT_COLOR, CUT_LINE_THICKNESS, DashStyles.Solid, PenLineCap.Flat, "LeftEdge", 1));

        private ShapeLine _topEdge =>
            _topEdge_ ?? (_topEdge_ = new ShapeLine(new Point(0, 0), new Point(0, 0), EXTENT_COLOR, CUT_LINE_THICKNESS, DashStyles.Solid, PenLineCap.Flat, "TopEdge", 2));

        private ShapeLine _rightEdge =>
            _rightEdge_ ?? (_rightEdge_ = new ShapeLine(new Point(0, 0), new Point(0, 0), EXTENT_COLOR, CUT_LINE_THICKNESS, DashStyles.Solid, PenLineCap.Flat, "RightEdge", 3));

        private DraggablePoint _centerNode_;
        private DraggablePoint _rightNode_;
        private DraggablePoint _topNode_;
        private DraggablePoint _bottomNode_;

        private DraggablePoint _centerNode =>
            _centerNode_ ?? (_centerNode_ = new DraggablePoint { DisplayName = false, PointName = "CenterNode", PointToolTip = "Click and drag", DraggablePointType = DraggablePointTypes.Square, FillColor = NODE_COLOR, PixelWidth = NODE_SIZE, PixelHeight = NODE_SIZE });

        private DraggablePoint _rightNode =>
            _rightNode_ ?? (_rightNode_ = new DraggablePoint { DisplayName = false, PointName = "RightNode", PointToolTip = "Click and drag", DraggablePointType = DraggablePointTypes.Circle, FillColor = NODE_COLOR, PixelWidth = NODE_SIZE, PixelHeight = NODE_SIZE });

        private DraggablePoint _topNode =>
            _topNode_ ?? (_topNode_ = new DraggablePoint { DisplayName = false, PointName = "TopNode", PointToolTip = "Click and drag", DraggablePointType = DraggablePointTypes.Circle, FillColor = NODE_COLOR, PixelWidth = NODE_SIZE, PixelHeight = NODE_SIZE });

        private DraggablePoint _bottomNode =>
            _bottomNode_ ?? (_bottomNode_ = new DraggablePoint { DisplayName = false, PointName = "BottomNode", PointToolTip = "Click and drag", DraggablePointType = DraggablePointTypes.Circle, FillColor = NODE_COLOR, PixelWidth = NODE_SIZE, PixelHeight = NODE_SIZE });

        private List<IShape> _edgeShapes_;
        private List<DraggablePoint> _nodePoints_;

        /// <summary>
        /// Each read builds a new list, but it always holds the same four cached edge objects in
        /// bottom, left, top, right order.
        /// </summary>
        private List<IShape> _edgeShapes =>
            _edgeShapes_ = new List<IShape>() { _bottomEdge, _leftEdge, _topEdge, _rightEdge };

        private List<DraggablePoint> _nodePoints => _nodePoints_ = new List<DraggablePoint>() { _centerNode, _topNode, _rightNode, _bottomNode };

        public ctrlMultiSplitButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The tool is set up before the Checked event reaches listeners, and IsChecked already
        /// reads true for them (the binding from the button updates it only afterwards).
        /// </summary>
        private void onChecked(object sender, RoutedEventArgs e)
        {
            IsChecked = true;
            activateTool();
            Checked?.Invoke(sender, e);
        }

        private void onUnchecked(object sender, RoutedEventArgs e)
        {
            IsChecked = false;
            deactivateTool();
            Unchecked?.Invoke(sender, e);
        }

        /// <summary>
        /// Turns a handle drag into new slice values. The cursor offset is taken from the current
        /// center, and its length is doubled so the rectangle stays symmetric about the center.
        /// Example: center (100,200), RightNode dragged to (130,240): the offset is (30,40),
        /// halfDist is 50 and size is 100. The angle is 53.13°, so Bearing becomes 36.87 and
        /// SegmentLength becomes 100 / SegmentCount.
        /// </summary>
        private void mapControl_DraggablePointDraggedEvent(object sender,
            KeyValuePair<string, Point> point)
        {
            double cenX = SliceVariables.UtmCenter.X;
            double cenY = SliceVariables.UtmCenter.Y;

            Point utm = point.Value;

            // the cursor offset relative to the layout origin
            double deltaX = utm.X - cenX;
            double deltaY = utm.Y - cenY;

            // this is 1/2 the distance we are hoping for
            double halfDist = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

            // assume east is 0 deg. CCW positive
            double deltaAngle = UnitConversions.Rad2Deg(Math.Atan2(deltaY, deltaX));

            double size = halfDist * 2;

            switch (point.Key)
            {
                case "CenterNode":
                    SliceVariables.UtmCenter = utm;
                    break;

                case "RightNode":
                    SliceVariables.SegmentLength = size / SliceVariables.SegmentCount;
                    // Converts the math angle to a compass bearing measured clockwise from north;
                    // updateShapes turns it back with 90 - Bearing, so the right handle lands in
                    // the cursor's direction at distance halfDist.
                    SliceVariables.Bearing = 90 - deltaAngle;
                    break;

                case "TopNode":
                    // width of a strip in the cut/fill
                    SliceVariables.StripWidth = size / SliceVariables.StripCount;
                    break;

                case "BottomNode":
                    // width of a strip in the cut/fill
                    SliceVariables.StripWidth = size / SliceVariables.StripCount;
                    break;
            }
        }

        /// <summary>
        /// Redraws once a drag ends, so the shapes match the final values whatever was redrawn
        /// during the drag.
        /// </summary>
        private void mapControl_DraggablePointMouseUpEvent(object sender,
            KeyValuePair<string, Point> point)
        {
            updateShapes();
        }

        /// <summary>
        /// The tool is torn down before the event is raised; the slice lines are still read from
        /// SliceVariables, which deactivateTool leaves in place.
        /// </summary>
        private void toolWindow_Closed(object sender, EventArgs e)
        {
            deactivateTool();

            if (!_toolWindow.IsCancelled)
            {
                ApplyMultiSliceEvent?.Invoke(this, SliceVariables.SliceLines());
            }
        }

        private void sliceVariables_PropertyChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            updateShapes();
        }

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public GlobalProperties Settings
        {
            get { return (GlobalProperties)GetValue(SettingsProperty); }
            set { SetValue(SettingsProperty, value); }
        }

        public Window ParentWindow
        {
            get { return (Window)GetValue(ParentWindowProperty); }
            set { SetValue(ParentWindowProperty, value); }
        }

        public GradeDesignProjectVariables.ProjectVariables ProjVars
        {
            get => (GradeDesignProjectVariables.ProjectVariables)GetValue(ProjVarsProperty);
            set => SetValue(ProjVarsProperty, value);
        }

        public Mapper.MapControl MapControl
        {
            get => (Mapper.MapControl)GetValue(MapControlProperty);
            set => SetValue(MapControlProperty, value);
        }

        public StripsAndSegments SliceVariables
        {
            get => (StripsAndSegments)GetValue(SliceVariablesProperty);
            set => SetValue(SliceVariablesProperty, value);
        }

        /// <summary>
        /// Attached only to the tool window, so Escape acts while that window has focus.
        /// </summary>
        private void keyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                deactivateTool();
        }

        /// <summary>
        /// Lays the extent over the middle of the current view, hooks the handle drags and opens
        /// the tool window; deactivateTool undoes it.
        /// </summary>
        private void activateTool()
        {
            // Closes every window owned by ParentWindow, which includes a tool window left over
            // from an earlier activation, because each tool window is owned by that same window.
            closeParentWindows();

            // The flag keeps the drag handlers from being attached twice when the tool is
            // activated again.
            if (!_mapperEventsHandled)
            {
                MapControl.DraggablePointDraggedEvent += mapControl_DraggablePointDraggedEvent;
                MapControl.DraggablePointMouseUpEvent += mapControl_DraggablePointMouseUpEvent;
                _mapperEventsHandled = true;
            }

            Rect view = MapControl.ViewCoordinatesReal;
            // A fresh StripsAndSegments is built on each activation from the visible map extent.
            // It receives half the view height split into DEFAULT_STRIP_COUNT pieces, the count
            // itself, half the view width, and the view's center point. Example: a 1000×600 view
            // at (0,0) gives 30, 10, 500 and center (500,300).
            SliceVariables = new StripsAndSegments(view.Height / 2d / DEFAULT_STRIP_COUNT, DEFAULT_STRIP_COUNT, view.Width / 2d,
                new Point(view.X + view.Width / 2d, view.Y + view.Height / 2d));
            SliceVariables.PropertyChanged += sliceVariables_PropertyChanged;

            _toolWindow = new WindowMultSliceControls(SliceVariables, Settings) { Owner = ParentWindow };
            _toolWindow.Closed += toolWindow_Closed;
            _toolWindow.KeyUp += keyUp;
            _toolWindow.Show();

            updateShapes();
        }

        /// <summary>
        /// Can run several times in one session, because Escape, unchecking and the window's Closed
        /// handler all reach it. The flag makes the unsubscribe happen only once, while the layer
        /// deletions run each time.
        /// </summary>
        private void deactivateTool()
        {
            if (_mapperEventsHandled)
            {
                MapControl.DraggablePointDraggedEvent -= mapControl_DraggablePointDraggedEvent;
                MapControl.DraggablePointMouseUpEvent -= mapControl_DraggablePointMouseUpEvent;
                _mapperEventsHandled = false;
            }

            if (_toolWindow != null && _toolWindow.IsVisible)
            {
                _toolWindow.Close();
            }

            if (buttonMultiSlice.IsChecked == true)
            {
                buttonMultiSlice.IsChecked = false;
            }

            MapControl.DeleteInteractiveVectorLayer(MULTISPLIT_LINES_LAYER);
            MapControl.DeleteInteractiveVectorLayer(MULTISPLIT_EXTENT_LAYER);
            MapControl.DeleteDraggablePointsLayers(MULTISPLIT_DRAGPOINTS_LAYER);
        }


        /// <summary>
        /// Rebuilds all geometry from SliceVariables. Corners and handles are first placed
        /// axis-aligned around the center, then rotated about it. The segment axis runs along the
        /// rectangle's width, and the strip axis runs along its height.
        /// </summary>
        private void updateShapes()
        {
            // Undoes the bearing conversion made in the drag handler. Bearing 90 gives 0 rad, so
            // the segment axis points east; bearing 0 gives π/2, so it points north.
            double rotAngle = UnitConversions.Deg2Rad(90-SliceVariables.Bearing);

            double width = SliceVariables.SegmentCount * SliceVariables.SegmentLength;
            double height = SliceVariables.StripWidth * SliceVariables.StripCount;

            Point cen = SliceVariables.UtmCenter;

            double cenX = cen.X;
            double cenY = cen.Y;

            // Despite their names, these are half the width and half the height. Example: 4
            // segments of 25 and 10 strips of 4 give a 100×40 rectangle, so the values are 50 and
            // 20.
            double xLeft = width / 2.0;
            double xRight = height / 2.0;

            Point bl = rotatePoint(cen, new Point(cenX - xLeft, cenY - xRight), rotAngle);
            Point br = rotatePoint(cen, new Point(cenX + xLeft, cenY - xRight), rotAngle);
            Point tl = rotatePoint(cen, new Point(cenX - xLeft, cenY + xRight), rotAngle);
            Point tr = rotatePoint(cen, new Point(cenX + xLeft, cenY + xRight), rotAngle);

            _bottomEdge.StartPoint = bl;
            _bottomEdge.EndPoint = br;

            _leftEdge.StartPoint = bl;
            _leftEdge.EndPoint = tl;

            _topEdge.StartPoint = tl;
            _topEdge.EndPoint = tr;

            _rightEdge.StartPoint = tr;
            _rightEdge.EndPoint = br;

            _centerNode.CenterUtm = cen;
            // The right handle sits mid-way along the segment axis, and the top and bottom handles
            // sit on the strip axis. This matches how the drag handler reads each handle's
            // distance as half the full size.
            _rightNode.CenterUtm = rotatePoint(cen, new Point(cenX + xLeft, cenY), rotAngle);
            _bottomNode.CenterUtm = rotatePoint(cen, new Point(cenX, cenY - xRight), rotAngle);
            _topNode.CenterUtm = rotatePoint(cen, new Point(cenX, cenY + xRight), rotAngle);

            MapControl.UpdateInteractiveShapes(MULTISPLIT_EXTENT_LAYER, _edgeShapes);
            MapControl.SetLayerZIndex(MULTISPLIT_EXTENT_LAYER, ZIndex);

            MapControl.UpdateDraggablePointsLayer(MULTISPLIT_DRAGPOINTS_LAYER, _nodePoints,
                true, true, 1);
            MapControl.SetLayerZIndex(MULTISPLIT_DRAGPOINTS_LAYER, ZIndex);

            List<List<Point>> cutlines = SliceVariables.SliceLines();

            // When there are fewer lines than before, the whole layer is dropped and rebuilt, so
            // that surplus shapes do not stay on the map.
            if (_cutShapeLines.Count > cutlines.Count)
            {
                MapControl.DeleteInteractiveVectorLayer(MULTISPLIT_LINES_LAYER);
                _cutShapeLines.Clear();
            }

            while (_cutShapeLines.Count < cutlines.Count)
            {
                // Ids run from 1 upward in creation order.
                _cutShapeLines.Add(createCutLine(_cutShapeLines.Count + 1));
            }

            for (int i = 0; i < cutlines.Count; i++)
            {
                List<Point> pts = cutlines[i];

                // Every entry comes from createCutLine, so the cast yields a ShapeLine; each cut
                // line must supply at least two points.
                ShapeLine shapeLine = _cutShapeLines[i] as ShapeLine;

                shapeLine.StartPoint = pts[0];
                shapeLine.EndPoint = pts[1];
            }

            MapControl.UpdateInteractiveShapes(MULTISPLIT_LINES_LAYER, _cutShapeLines);
            MapControl.SetLayerZIndex(MULTISPLIT_LINES_LAYER, ZIndex);
        }

        /// <summary>
        /// Rotates a point about an origin by converting it to polar form, adding the angle and
        /// converting back. Example: origin (0,0), point (50,0), angle π/2 gives about (0,50). A
        /// point equal to the origin has radius 0, so the origin is returned unchanged.
        /// </summary>
        private Point rotatePoint(Point origin, Point point, double angle)
        {
            double deltaX = point.X - origin.X;
            double deltaY = point.Y - origin.Y;

            // current angle, assuming East is zero, counterClockwise positive
            double currentAngle = Math.Atan2(deltaY, deltaX);

            angle += currentAngle;

            // radius
            double radius = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);

            double newX = origin.X + radius * Math.Cos(angle);
            double newY = origin.Y + radius * Math.Sin(angle);

            return new Point(newX, newY);
        }

        private void closeParentWindows()
        {
            if (ParentWindow != null && ParentWindow.OwnedWindows.Count > 0)
            {
                foreach (Window window in ParentWindow.OwnedWindows)
                {
                    window.Close();
                }
            }
        }

        /// <summary>
        /// New cut lines start with zero length at (0,0) and are dashed red with no label;
        /// updateShapes sets their real endpoints in the same pass that creates them.
        /// </summary>
        private ShapeLine createCutLine(int id)
        {
            ShapeLine shapeLine = new ShapeLine();
            shapeLine.Id = id;
            shapeLine.StartPoint = new Point(0, 0);
            shapeLine.EndPoint = new Point(0, 0);
            shapeLine.Dash = DashStyles.Dash;
            shapeLine.DisplayLabel = false;
            shapeLine.LineColor = CUT_LINE_COLOR;
            shapeLine.LineWidth = CUT_LINE_THICKNESS;

            return shapeLine;
        }
    }
}
