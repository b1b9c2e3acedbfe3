/*
 * Draws a set of named map points as small shapes on a canvas and lets the user drag them,
 * reporting positions back in real map coordinates. A coordinate converter maps each point's
 * CenterUtm to a pixel position; it is built from the canvas pixel size, the visible
 * real-coordinate rectangle and the up heading. It stays null until ViewCoordinatesReal is first
 * set, and nothing is drawn before then. Each shape and its optional label carry the point name in
 * Tag, which is how position updates and the mouse handlers find them. Mouse down, move and up on
 * a shape drive a drag flag and raise the layer's events with the point name and a real
 * coordinate.
 */
using Mapper.HelperCode;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Mapper.Layers
{
    public class DraggablePointsLayer : Canvas
    {
        #region events
        /// <summary>
        /// Handlers receive the point name as Key and a position in real map coordinates as Value;
        /// the double-click event passes a default Point instead.
        /// </summary>
        public delegate void PointDraggedEventHandler(object sender, KeyValuePair<string, Point> point);

        public event PointDraggedEventHandler PointDraggedEvent;
        public event PointDraggedEventHandler PointMouseDownEvent;
        public event PointDraggedEventHandler PointMouseUpEvent;
        public event PointDraggedEventHandler PointMouseDoubleClickEvent;
        #endregion
        #region fields
        /// <summary>
        /// Consulted only on mouse down: while it reports a cursor override, presses on points are
        /// ignored.
        /// </summary>
        private readonly MapControl _mapControl;
        private List<DraggablePoint> _draggablePoints;
        /// <summary>
        /// True from a left-button press (with the right button up) on a shape until the matching
        /// mouse up or capture loss; move events do nothing while it is false.
        /// </summary>
        private bool _dragging;

        #endregion
        #region properties

        public string LayerName { get; set; } = String.Empty;

        private Rect _viewCoordinatesReal = Rect.Empty;
        private CoordConverter _coordConverter;
        /// <summary>
        /// Heading the current converter was built with, so the ViewCoordinatesReal setter can
        /// rebuild when only UpHeading has changed.
        /// </summary>
        private double _converterUpHeading;
        private List<Point> _boundaryCoordinatesReal = new List<Point>();

        /// <summary>
        /// Read when shapes are created, so changing it affects only shapes drawn by a later
        /// redraw.
        /// </summary>
        public bool PointsAreDraggable { get; set; } = true;
        public bool MovePointWhenDragged { get; set; } = true;

        /// <summary>
        /// Applied to the whole layer while a point moves; mouse up and capture loss set the layer
        /// back to 1.0, not to any earlier value.
        /// </summary>
        public double LayerOpacityDuringDrag { get; set; } = 1.0;

        #endregion
        #region constructor

        /// <summary>
        /// Only stores the name and map control; no converter or points exist until
        /// ViewCoordinatesReal and DraggablePoints are set.
        /// </summary>
        public DraggablePointsLayer(string name, MapControl mapControl)
        {
            LayerName = name;

            SizeChanged += layer_SizeChanged;

            _mapControl = mapControl;
        }

        void layer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only an existing converter is rebuilt for the new pixel size; before the first
            // ViewCoordinatesReal set there is no view to map, and the redraw below then returns
            // at once.
            if (_coordConverter != null)
            {
                _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
            }
            updatePointsByFullRedraw();
        }

        #endregion
        #region properties

        /// <summary>
        /// Must be set before ViewCoordinatesReal for a new heading to enter the converter, which
        /// is the order the Update methods use.
        /// </summary>
        public double UpHeading { get; set; }

        public Rect ViewCoordinatesReal
        {
            get { return _viewCoordinatesReal; }
            set
            {
                // A new converter is built when the rectangle differs or when UpHeading differs
                // from the heading of the last build.
                if (_viewCoordinatesReal != value || _converterUpHeading != UpHeading)
                {
                    _viewCoordinatesReal = value;
                    _converterUpHeading = UpHeading;
                    _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), ViewCoordinatesReal, UpHeading);
                }
            }
        }
        public List<Point> BoundaryCoordinatesReal
        {
            get
            {
                // The four corners are computed from the current view only while the list is empty
                // and are then kept, so a later view change does not refresh them unless the list
                // is emptied or replaced. For a view at (100, 200) sized 50×30 the corners are
                // (100,200), (100,230), (150,230), (150,200).
                if (_boundaryCoordinatesReal.Count == 0)  // too expensive to re-calculate
                {
                    _boundaryCoordinatesReal = new List<Point>
                                                   {
                                                       new Point(ViewCoordinatesReal.X, ViewCoordinatesReal.Y),
                                                       new Point(ViewCoordinatesReal.X, ViewCoordinatesReal.Y + ViewCoordinatesReal.Height),
                                                       new Point(ViewCoordinatesReal.X + ViewCoordinatesReal.Width,
                                                                 ViewCoordinatesReal.Y + ViewCoordinatesReal.Height),
                                                       new Point(ViewCoordinatesReal.X + ViewCoordinatesReal.Width,
                                                                 ViewCoordinatesReal.Y)
                                                   };
                }
                return _boundaryCoordinatesReal;
            }
            set
            {
                if (_boundaryCoordinatesReal != value)
                {
                    _boundaryCoordinatesReal = value;
                }
            }
        }

        public List<DraggablePoint> DraggablePoints
        {
            get { return _draggablePoints; }

            set
            {
                // Replacing the list clears the canvas and redraws every point.
                _draggablePoints = value;
                updatePointsByFullRedraw();
            }
        }
        #endregion
        #region methods

        /// <summary>
        /// Keeps the current points but clears and redraws them all for the new view rectangle and
        /// heading.
        /// </summary>
        public void Update(Rect viewCoordinatesReal, double upHeading)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            updatePointsByFullRedraw();
        }

        public void Update(Rect viewCoordinatesReal, List<DraggablePoint> draggablePoints,
            double upHeading)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;
            DraggablePoints = draggablePoints;
        }

        /// <summary>
        /// Merges incoming points into the current list by PointName and moves existing shapes
        /// instead of rebuilding the canvas. A known name replaces the entry at the same index; an
        /// unknown name is appended and drawn as a new shape. Names in the current list must be
        /// unique, or building the lookup throws.
        /// </summary>
        public void UpdatePointPosition(Rect viewCoordinatesReal, List<DraggablePoint> draggablePoints,
            double upHeading)
        {
            UpHeading = upHeading;
            ViewCoordinatesReal = viewCoordinatesReal;

            if (DraggablePoints == null)
            {
                DraggablePoints = draggablePoints;
                return;
            }

            // This is the same list object as DraggablePoints, so the replacements and appends
            // below change the list last assigned in place.
            var pointsRefToUpdate = _draggablePoints;
            var newPoints = new List<DraggablePoint>();
            var pointsRefIDs = new Dictionary<string, Tuple<int, DraggablePoint>>();
            for (int i = 0; i < DraggablePoints.Count; i++)
            {
                pointsRefIDs.Add(DraggablePoints[i].PointName, new Tuple<int, DraggablePoint>(i, DraggablePoints[i]));
            }

            foreach (var draggablePoint in draggablePoints)
            {
                if (pointsRefIDs.ContainsKey(draggablePoint.PointName))
                {
                    pointsRefToUpdate[pointsRefIDs[draggablePoint.PointName].Item1] = draggablePoint;
                }
                else
                {
                    pointsRefToUpdate.Add(draggablePoint);
                    newPoints.Add(draggablePoint);
                }
            }

            if (newPoints.Count > 0)
            {
                // Draws only the appended points without clearing the canvas, so existing shapes
                // remain and the position pass below can find the new ones too.
                updatePointsByFullRedraw(newPoints);
            }

            // Set position of our draggable point.

            _draggablePoints = pointsRefToUpdate;
            // Shapes and labels are indexed by Tag, the point name; two children of the same kind
            // with one tag make Add throw.
            var pathEllipses = Children.OfType<Shape>().ToList();
            var pathEllipsesDictionary = new Dictionary<string, Shape>();
            foreach (var ellipse in pathEllipses)
            {
                pathEllipsesDictionary.Add(ellipse.Tag.ToString(), ellipse);
            }

            var displayNames = Children.OfType<TextBlock>().ToList();
            var displayNamesDictionary = new Dictionary<string, TextBlock>();
            foreach (var textBlock in displayNames)
            {
                displayNamesDictionary.Add(textBlock.Tag.ToString(), textBlock);
            }

            // Only the incoming points are moved; each must have a shape on the canvas by now, or
            // the dictionary lookup throws.
            foreach (var draggablePoint in draggablePoints)
            {
                Point pickup = _coordConverter.RealToPixel_Point(draggablePoint.CenterUtm);
                Shape shapeByTag = pathEllipsesDictionary[draggablePoint.PointName];
                SetLeft(shapeByTag, pickup.X - (shapeByTag.Width / 2));
                SetTop(shapeByTag, pickup.Y - (shapeByTag.Height / 2));
                // Fill is refreshed on every update; size, border and tooltip keep the values from
                // when the shape was drawn.
                shapeByTag.Fill = draggablePoint.Fill;

                // A label is looked up only when DisplayName is true, and it must have been
                // created by an earlier draw with DisplayName true.
                if (draggablePoint.DisplayName)
                {
                    //find a textblock with same name and update its position
                    var textblock = displayNamesDictionary[draggablePoint.PointName];
                    textblock.IsHitTestVisible = false;
                    textblock.Text = string.IsNullOrEmpty(draggablePoint.DisplayPointName)
                                         ? draggablePoint.PointName
                                         : draggablePoint.DisplayPointName;
                    // Same label offset as when drawing: right by two thirds of the width and up
                    // by the full height.
                    SetLeft(textblock, pickup.X + (draggablePoint.PixelWidth / 1.5));
                    SetTop(textblock, pickup.Y - draggablePoint.PixelHeight);
                }
            }
        }
        /// <summary>
        /// Linear search by name; returns the first matching index, or -1 when no point has that
        /// name.
        /// </summary>
        private int getIndexOfDraggablePoint(string name)
        {
            for (int i = 0; i < DraggablePoints.Count; i++)
            {
                if (DraggablePoints[i].PointName == name)
                {
                    return i;
                }
            }
            return -1;
        }

        private void updatePointsByFullRedraw()
        {
            // Without a converter there are no pixel positions, and without points nothing to
            // draw; the canvas is left untouched in both cases.
            if (_coordConverter == null || DraggablePoints == null)
            {
                return;
            }
            Children.Clear();  // destroy all points that may be up

            updatePointsByFullRedraw(DraggablePoints);
        }

        /// <summary>
        /// Appends one shape, plus an optional label, per point without removing anything, so a
        /// full rebuild must clear the canvas first. The shape kind follows DraggablePointType; a
        /// type matched by no case adds no shape, though its label is still added.
        /// </summary>
        private void updatePointsByFullRedraw(List<DraggablePoint> newPoints)
        {
            // Shape names are numbered from zero within each call, so a partial redraw starts
            // again at pt0.
            int count = 0;
            foreach (var draggablePoint in newPoints)
            {
                Point pickup = _coordConverter.RealToPixel_Point(draggablePoint.CenterUtm);
                switch (draggablePoint.DraggablePointType)
                {
                    case DraggablePointTypes.Circle:
                        // Tag holds the point name, which the mouse handlers and
                        // UpdatePointPosition use to identify this shape.
                        var ellipse = new Ellipse
                        {
                            Fill = draggablePoint.Fill,
                            StrokeThickness = draggablePoint.BorderThickness,
                            Stroke = new SolidColorBrush(draggablePoint.BorderColor),
                            Width = draggablePoint.PixelWidth,
                            Height = draggablePoint.PixelHeight,
                            Tag = draggablePoint.PointName,
                            Name = "pt" + count.ToString(),
                            ToolTip = draggablePoint.PointToolTip
                        };

                        // Drag cursor and handlers are attached only if dragging is enabled when
                        // the shape is created.
                        if (PointsAreDraggable)
                        {
                            ellipse.Cursor = draggablePoint.DragCursor;
                            ellipse.MouseDown += dragPoint_MouseDown;
                            ellipse.MouseUp += dragPoint_MouseUp;
                            ellipse.MouseMove += dragPoint_MouseMove;
                            ellipse.LostMouseCapture += dragPoint_LostMouseCapture;
                        }

                        Children.Add(ellipse);
                        // Offset by half the size so the shape is centred on the point: pixel
                        // (200,150) and a 10×10 shape give left 195, top 145.
                        SetLeft(ellipse, pickup.X - (ellipse.Width / 2));
                        SetTop(ellipse, pickup.Y - (ellipse.Height / 2));
                        break;
                    case DraggablePointTypes.Square:
                        var rectangle = new Rectangle
                        {
                            Fill = draggablePoint.Fill,
                            StrokeThickness = draggablePoint.BorderThickness,
                            Stroke = new SolidColorBrush(draggablePoint.BorderColor),
                            Width = draggablePoint.PixelWidth,
                            Height = draggablePoint.PixelHeight,
                            Tag = draggablePoint.PointName,
                            Name = "pt" + count.ToString(),
                            ToolTip = draggablePoint.PointToolTip
                        };

                        if (PointsAreDraggable)
                        {
                            rectangle.Cursor = draggablePoint.DragCursor;
                            rectangle.MouseDown += dragPoint_MouseDown;
                            rectangle.MouseUp += dragPoint_MouseUp;
                            rectangle.MouseMove += dragPoint_MouseMove;
                            rectangle.LostMouseCapture += dragPoint_LostMouseCapture;
                        }

                        Children.Add(rectangle);
                        SetLeft(rectangle, pickup.X - (rectangle.Width / 2));
                        SetTop(rectangle, pickup.Y - (rectangle.Height / 2));
                        break;
                    case DraggablePointTypes.Triangle:
                        var polygon = new Polygon
                        {
                            Fill = draggablePoint.Fill,
                            StrokeThickness = draggablePoint.BorderThickness,
                            Stroke = new SolidColorBrush(draggablePoint.BorderColor)
                        };

                        // Unit-square vertices bottom-left, top-centre, bottom-right, stretched to
                        // the point's size, give an upward-pointing triangle.
                        var polyPoints = new PointCollection { new Point(0, 1), new Point(0.5, 0), new Point(1, 1) };
                        polygon.Points = polyPoints;
                        polygon.Stretch = Stretch.Fill;
                        polygon.Width = draggablePoint.PixelWidth;
                        polygon.Height = draggablePoint.PixelHeight;
                        polygon.Tag = draggablePoint.PointName;
                        polygon.Name = "pt" + count.ToString();
                        polygon.ToolTip = draggablePoint.PointToolTip;

                        if (PointsAreDraggable)
                        {
                            polygon.Cursor = draggablePoint.DragCursor;
                            polygon.MouseDown += dragPoint_MouseDown;
                            polygon.MouseUp += dragPoint_MouseUp;
                            polygon.MouseMove += dragPoint_MouseMove;
                            polygon.LostMouseCapture += dragPoint_LostMouseCapture;
                        }

                        Children.Add(polygon);
                        SetLeft(polygon, pickup.X - (polygon.Width / 2));
                        SetTop(polygon, pickup.Y - (polygon.Height / 2));
                        break;
                    case DraggablePointTypes.Cross:
                        var polygonCross = new Polygon
                        {
                            Fill = draggablePoint.Fill,
                            StrokeThickness = draggablePoint.BorderThickness,
                            Stroke = new SolidColorBrush(draggablePoint.BorderColor)
                        };

                        // Arm thickness as a fraction of the shape size; with PixelWidth 20 the
                        // vertical arm is 1 pixel wide.
                        double delta = 0.05;
                        // Twelve vertices trace the outline of a plus sign; they reach 0 and 1 on
                        // both axes, so Stretch.Fill maps them onto the whole width and height.
                        var polyPointsCross = new PointCollection
                                                  {
                                                      new Point(0, 0.5 - (delta / 2)),
                                                      new Point(0.5 - (delta / 2), 0.5 - (delta / 2)),
                                                      new Point(0.5 - (delta / 2), 0),
                                                      new Point(0.5 + (delta / 2), 0),
                                                      new Point(0.5 + (delta / 2), 0.5 - (delta / 2)),
                                                      new Point(1, 0.5 - (delta / 2)),
                                                      new Point(1, 0.5 + (delta / 2)),
                                                      new Point(0.5 + (delta / 2), 0.5 + (delta / 2)),
                                                      new Point(0.5 + (delta / 2), 1),
                                                      new Point(0.5 - (delta / 2), 1),
                                                      new Point(0.5 - (delta / 2), 0.5 + (delta / 2)),
                                                      new Point(0, 0.5 + (delta / 2))
                                                  };
                        polygonCross.Points = polyPointsCross;
                        polygonCross.Stretch = Stretch.Fill;
                        polygonCross.Width = draggablePoint.PixelWidth;
                        polygonCross.Height = draggablePoint.PixelHeight;
                        polygonCross.Tag = draggablePoint.PointName;
                        polygonCross.Name = "pt" + count.ToString();
                        polygonCross.ToolTip = draggablePoint.PointToolTip;

                        if (PointsAreDraggable)
                        {
                            polygonCross.Cursor = draggablePoint.DragCursor;
                            polygonCross.MouseDown += dragPoint_MouseDown;
                            polygonCross.MouseUp += dragPoint_MouseUp;
                            polygonCross.MouseMove += dragPoint_MouseMove;
                            polygonCross.LostMouseCapture += dragPoint_LostMouseCapture;
                        }

                        Children.Add(polygonCross);
                        SetLeft(polygonCross, pickup.X - (polygonCross.Width / 2));
                        SetTop(polygonCross, pickup.Y - (polygonCross.Height / 2));
                        break;
                    case DraggablePointTypes.Custom:
                        // The caller's shape instance is used directly. A WPF element can have
                        // only one parent, so the same shape cannot sit on two canvases. Handlers
                        // are removed before they are added, so a rebuild does not stack them.
                        var customPointShape = draggablePoint.CustomPointShape;
                        // Sized, tagged and named like the built-in shapes, while its fill and
                        // stroke stay as the caller set them.
                        customPointShape.Width = draggablePoint.PixelWidth;
                        customPointShape.Height = draggablePoint.PixelHeight;
                        customPointShape.Tag = draggablePoint.PointName;
                        customPointShape.Name = "pt" + count.ToString();
                        customPointShape.ToolTip = draggablePoint.PointToolTip;

                        if (PointsAreDraggable)
                        {
                            customPointShape.Cursor = draggablePoint.DragCursor;
                            customPointShape.MouseDown -= dragPoint_MouseDown;
                            customPointShape.MouseUp -= dragPoint_MouseUp;
                            customPointShape.MouseMove -= dragPoint_MouseMove;
                            customPointShape.LostMouseCapture -= dragPoint_LostMouseCapture;
                            customPointShape.MouseDown += dragPoint_MouseDown;
                            customPointShape.MouseUp += dragPoint_MouseUp;
                            customPointShape.MouseMove += dragPoint_MouseMove;
                            customPointShape.LostMouseCapture += dragPoint_LostMouseCapture;
                        }
                        Children.Add(customPointShape);
                        SetLeft(customPointShape, pickup.X - (customPointShape.Width / 2));
                        SetTop(customPointShape, pickup.Y - (customPointShape.Height / 2));
                        break;
                }
                // The label carries the same Tag as its shape, so it can be found and moved with
                // it.
                if (draggablePoint.DisplayName)
                {
                    // IsHitTestVisible false keeps the label from taking mouse input meant for the
                    // shape beneath it.
                    var textBlock = new TextBlock
                    {
                        IsHitTestVisible = false,
                        Text = string.IsNullOrEmpty(draggablePoint.DisplayPointName)
                                    ? draggablePoint.PointName
                                    : draggablePoint.DisplayPointName,
                        Tag = draggablePoint.PointName,
                        FontSize = draggablePoint.FontSize
                    };

                    Children.Add(textBlock);
                    // For pixel (200,150) and a 12×12 point the label's top-left sits at
                    // (208,138).
                    SetLeft(textBlock, pickup.X + (draggablePoint.PixelWidth / 1.5));
                    SetTop(textBlock, pickup.Y - draggablePoint.PixelHeight);
                }
                count++;
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Name of the point last pressed; move and up events report it, while they move or release
        /// the shape that sent them.
        /// </summary>
        public string NameOfDragPoint { get; set; }

        void dragPoint_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The press is returned without being marked handled, so it stays available to other
            // handlers.
            if (_mapControl.TypeOfCursorOverride.HasValue)
            {
                return;
            }
            var shape = (Shape)sender;
            NameOfDragPoint = shape.Tag.ToString();
            // A second click within the double-click interval raises only the double-click event,
            // with a default Point, and starts no drag.
            if (e.ClickCount > 1) //mouse double click event
            {
                if (e.LeftButton == MouseButtonState.Pressed && PointMouseDoubleClickEvent != null)
                {
                    PointMouseDoubleClickEvent(this,
                                               new KeyValuePair<string, Point>(NameOfDragPoint, new Point()));
                }
            }
            else
            {
                _dragging = e.LeftButton == MouseButtonState.Pressed && e.RightButton == MouseButtonState.Released;
                Point pickup = _coordConverter.PixelToReal_Point(e.GetPosition(this));
                // When a drag starts, the reported position is the CenterUtm of the nearest point
                // in the whole layer, not necessarily the clicked one; otherwise it is the cursor
                // in real coordinates.
                if (_dragging)
                {
                    //find the closest point and return that so that user can drag and drop without scouting for the point to be dragged
                    pickup = findClosestPointInDraggablePoints(
                        _coordConverter.PixelToReal_Point(e.GetPosition(this)));
                    // Capturing the mouse keeps move and up events arriving at this shape even
                    // when the cursor leaves it.
                    shape.CaptureMouse();
                }
                if (PointMouseDownEvent != null)
                    PointMouseDownEvent(
                        this,
                        new KeyValuePair<string, Point>(NameOfDragPoint, pickup));
            }

            // Marked handled so parent elements do not also act on the press.
            e.Handled = true;
        }

        /// <summary>
        /// Euclidean search in real coordinates over all points; ties keep the earlier point, and
        /// an empty list returns (0,0).
        /// </summary>
        private Point findClosestPointInDraggablePoints(Point clickPoint)
        {
            Point closestPoint = new Point();
            double distance = double.MaxValue;
            foreach (var item in DraggablePoints)
            {
                double distTemp = (clickPoint - item.CenterUtm).Length;
                if (distTemp < distance)
                {
                    closestPoint = item.CenterUtm;
                    distance = distTemp;
                }
            }
            return closestPoint;
        }

        void dragPoint_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragging)
            {
                // Cleared before ReleaseMouseCapture, which raises LostMouseCapture; that handler
                // then sees no drag and raises no second mouse-up event.
                _dragging = false;
                // Reports the cursor position converted to real coordinates, not a snapped point
                // position.
                if (PointMouseUpEvent != null)
                    PointMouseUpEvent(
                        this,
                        new KeyValuePair<string, Point>(NameOfDragPoint, _coordConverter.PixelToReal_Point(e.GetPosition(this))));
                Opacity = 1.0;
                var shape = (Shape)sender;
                shape.ReleaseMouseCapture();
            }
        }
        /// <summary>
        /// Ends a drag when capture is lost without a mouse up, raising the same mouse-up event so
        /// listeners still see the drag end.
        /// </summary>
        void dragPoint_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_dragging)
            {
                _dragging = false;
                if (PointMouseUpEvent != null)
                    PointMouseUpEvent(
                        this,
                        new KeyValuePair<string, Point>(NameOfDragPoint, _coordConverter.PixelToReal_Point(e.GetPosition(this))));
                Opacity = 1.0;
                var shape = (Shape)sender;
                shape.ReleaseMouseCapture();
            }
        }
        void dragPoint_MouseMove(object sender, MouseEventArgs e)
        {
            // With MovePointWhenDragged false the shape stays put and no dragged events are
            // raised, though down and up events still are.
            if (_dragging && MovePointWhenDragged)
            {
                var shape = (Shape)sender;
                Opacity = LayerOpacityDuringDrag;
                Point pickup = e.GetPosition(this);
                // The shape is centred on the cursor in pixel coordinates; only the event value is
                // converted to real coordinates.
                SetLeft(shape, pickup.X - (shape.Width / 2));
                SetTop(shape, pickup.Y - (shape.Height / 2));

                //also move text block
                var textBlock = Children.OfType<TextBlock>().FirstOrDefault(i => i.Tag.ToString() == shape.Tag.ToString());
                // The label is found by matching Tag in a scan of the children, and its offset
                // uses the rendered size rather than PixelWidth and PixelHeight.
                if (textBlock != null)
                {
                    SetLeft(textBlock, pickup.X + (shape.ActualWidth / 1.5));
                    SetTop(textBlock, pickup.Y - shape.ActualHeight);
                }

                if (PointDraggedEvent != null)
                    PointDraggedEvent(
                        this,
                        new KeyValuePair<string, Point>(NameOfDragPoint, _coordConverter.PixelToReal_Point(pickup)));
            }
        }

        public EventHandler dragPointEllipse_LayoutUpdated { get; set; }

        #endregion
    }
}
