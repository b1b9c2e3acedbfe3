/*
 * Draws a set of IShape objects as WPF Path children of a Grid. The shapes are given in real-world
 * coordinates and are re-projected to pixels through a CoordConverter built from the current view
 * rectangle, the control size and UpHeading. Every redraw discards all paths and builds new ones,
 * each tagged with its shape and carrying tooltip and mouse handlers. Presses and releases are
 * re-raised as ShapeMouseDown and ShapeMouseUp. Nothing is drawn until a view rectangle has been
 * set through Update or Add and the control has a non-zero size. Each size change redraws with the
 * same view.
 */
using Mapper.HelperCode;
using Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Path = System.Windows.Shapes.Path;

namespace Mapper.Layers
{
    /// <summary>
    /// Grid that draws IShape objects, given in real-world coordinates, as one hit-testable Path
    /// each, re-projected into pixels on every update, and reports mouse presses on them.
    /// Angles of arcs, offsets and text are degrees counter-clockwise from east in the real-world
    /// frame; offsets and unscaled radii and sizes are in pixels.
    /// </summary>
    public class InteractiveVectorLayer : Grid
    {
        #region properties

        private readonly MapControl _owner;
        /// <summary>
        /// Drawing order follows this list, so later shapes lie on top of earlier ones.
        /// </summary>
        private readonly List<IShape> _shapes = new List<IShape>();
        /// <summary>
        /// Holds only the paths of the last redraw, so UpdateShapeTooltip can reach a drawn shape
        /// without rebuilding.
        /// </summary>
        private readonly Dictionary<IShape, Path> _paths = new Dictionary<IShape, Path>();
        /// <summary>
        /// Empty until Update or Add sets a view; while empty, redraw draws nothing.
        /// </summary>
        private Rect _viewCoordinatesReal = Rect.Empty;
        /// <summary>
        /// Rebuilt at the start of each drawing pass; toPixel and the helpers after it read this
        /// field, so they may only run inside redraw.
        /// </summary>
        private CoordConverter _coordConverter;

        public event MapControl.ShapeMouseDownEventHandler ShapeMouseDown;
        public event MapControl.ShapeMouseUpEventHandler ShapeMouseUp;

        public string LayerName { get; set; }
        /// <summary>
        /// Passed to the converter on the next redraw; setting it directly does not redraw.
        /// </summary>
        public double UpHeading { get; set; }

        /// <summary>
        /// Union of the bounding boxes of all shapes; Rect.Empty when there are none.
        /// </summary>
        public Rect Envelope { get; private set; } = Rect.Empty;

        #endregion
        #region constructor

        public InteractiveVectorLayer(string layerName, MapControl owner)
        {
            LayerName = layerName;
            _owner = owner;
            SizeChanged += interactiveVectorLayer_SizeChanged;
        }

        private void interactiveVectorLayer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            redraw();
        }

        #endregion
        #region methods

        /// <summary>
        /// Replaces the shapes without drawing them, so the envelope can define the first view.
        /// </summary>
        public void SetShapes(IEnumerable<IShape> shapes)
        {
            _shapes.Clear();
            _shapes.AddRange(shapes);
            recalculateEnvelope();
        }

        public void Update(Rect viewCoordinatesReal, double upHeading)
        {
            UpHeading = upHeading;
            _viewCoordinatesReal = viewCoordinatesReal;
            redraw();
        }

        public void Update(Rect viewCoordinatesReal, IEnumerable<IShape> shapes, double upHeading)
        {
            // Replaces the shapes and recomputes the envelope; the Update call then performs the
            // single redraw.
            SetShapes(shapes);
            Update(viewCoordinatesReal, upHeading);
        }

        /// <summary>
        /// Appends shapes not yet in the layer; shapes already in it are redrawn with their
        /// current values.
        /// </summary>
        public void Add(Rect viewCoordinatesReal, IEnumerable<IShape> shapes)
        {
            foreach (var shape in shapes)
            {
                // Duplicates are detected with List.Contains, that is, by the shapes' own
                // equality.
                if (!_shapes.Contains(shape))
                {
                    _shapes.Add(shape);
                }
            }
            recalculateEnvelope();
            _viewCoordinatesReal = viewCoordinatesReal;
            redraw();
        }

        public void UpdateShapeTooltip(IShape shape)
        {
            // Has no effect on a shape that was skipped or not drawn in the last redraw.
            if (_paths.TryGetValue(shape, out var path))
            {
                path.ToolTip = string.IsNullOrEmpty(shape.ShapeName) ? null : shape.ShapeName;
            }
        }

        private void recalculateEnvelope()
        {
            var envelope = Rect.Empty;
            foreach (var shape in _shapes)
            {
                // Rect.Union keeps the other rectangle when one of them is empty.
                envelope.Union(shape.BoundingBox);
            }
            Envelope = envelope;
        }

        private void redraw()
        {
            // All earlier paths and their handlers are dropped here, so nothing from a previous
            // view survives.
            Children.Clear();
            _paths.Clear();
            // Without a view or a size there is nothing to project onto; SizeChanged redraws.
            if (_viewCoordinatesReal.IsEmpty || ActualWidth == 0 || ActualHeight == 0)
            {
                return;
            }
            // Maps the full control area in pixels to the real-world view, rotated by UpHeading.
            _coordConverter = new CoordConverter(new Rect(0, 0, ActualWidth, ActualHeight), _viewCoordinatesReal, UpHeading);

            foreach (var shape in _shapes)
            {
                var path = createPath(shape);
                // Unsupported shapes, point shapes without geometry and empty texts produce no
                // path.
                if (path == null)
                {
                    continue;
                }
                // The Tag links the Path back to its shape, and the mouse handlers read it from
                // there.
                path.Tag = shape;
                path.ToolTip = string.IsNullOrEmpty(shape.ShapeName) ? null : shape.ShapeName;
                path.MouseDown += path_MouseDown;
                path.MouseUp += path_MouseUp;
                path.MouseEnter += path_MouseEnter;
                path.MouseLeave += path_MouseLeave;
                _paths[shape] = path;
                Children.Add(path);
            }
        }

        private Path createPath(IShape shape)
        {
            // Type patterns are tried in order and the first match wins; any other type ends in
            // the null return below.
            switch (shape)
            {
                case ShapeArrow arrow:
                    {
                        // Both ends move by the same pixel offset in the same direction, so the
                        // arrow keeps its length and angle.
                        var start = offsetPixel(arrow.StartPoint, arrow.Offset, arrow.OffsetAngle);
                        var end = offsetPixel(arrow.EndPoint, arrow.Offset, arrow.OffsetAngle);
                        var brush = new SolidColorBrush(arrow.LineColor);
                        // The fill shows the heads and the distance text built into the geometry.
                        return stroked(new Path { Data = arrow.GetGeometry(start, end), Fill = brush }, brush, arrow.LineWidth, arrow.Dash);
                    }
                case ShapeLine line:
                    {
                        var path = stroked(new Path { Data = new LineGeometry(toPixel(line.StartPoint), toPixel(line.EndPoint)) },
                            new SolidColorBrush(line.LineColor), line.LineWidth, line.Dash);
                        // One cap style serves both ends.
                        path.StrokeStartLineCap = line.EndCap;
                        path.StrokeEndLineCap = line.EndCap;
                        return path;
                    }
                case ShapePolyLine polyLine:
                    return stroked(new Path { Data = figures(new[] { polyLine.Points }, false) },
                        new SolidColorBrush(polyLine.LineColor), polyLine.LineWidth, polyLine.Dash);
                case ShapePolygon polygon:
                    return stroked(new Path { Data = figures(new[] { polygon.Points }, true), Fill = polygon.FillBrush },
                        new SolidColorBrush(polygon.LineColor), polygon.LineWidth, polygon.Dash);
                case ShapePolyLineWithHoles polyLineWithHoles:
                    return stroked(new Path { Data = figures(polyLineWithHoles.PolyParts, true), Fill = polyLineWithHoles.Fill },
                        new SolidColorBrush(polyLineWithHoles.LineColor), polyLineWithHoles.LineWidth, polyLineWithHoles.Dash);
                case ShapeBox box:
                    {
                        var r = box.Rectangle;
                        // The rectangle's corners are projected one by one, so on a rotated map
                        // the box turns with it.
                        var corners = new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft };
                        return stroked(new Path { Data = figures(new[] { corners }, true) },
                            new SolidColorBrush(box.LineColor), box.LineWidth, box.Dash);
                    }
                case ShapeCircle circle:
                    {
                        // When RadiusIsUtm is set, the radius is in real-world units and is scaled
                        // to pixels; otherwise it is already in pixels.
                        double radius = circle.RadiusIsUtm ? pixelLength(circle.Radius) : circle.Radius;
                        return new Path
                        {
                            Data = new EllipseGeometry(toPixel(circle.Center), radius, radius),
                            Fill = circle.FillBrush,
                            Stroke = circle.BoundaryBrush,
                            StrokeThickness = circle.BoundaryWidth
                        };
                    }
                case ShapeCircleArc arc:
                    {
                        double radius = arc.RadiusIsUtm ? pixelLength(arc.Radius) : arc.Radius;
                        var center = toPixel(arc.Center);
                        // The end points follow the map rotation, while the radius is a pixel
                        // length.
                        var start = center + radius * pixelDirection(arc.Center, arc.StartAngle);
                        var end = center + radius * pixelDirection(arc.Center, arc.StopAngle);
                        // The arc runs clockwise on screen from StartAngle to StopAngle.
                        double sweep = ((arc.StartAngle - arc.StopAngle) % 360 + 360) % 360;
                        var figure = new PathFigure(start, new PathSegment[]
                            {
                                new ArcSegment(end, new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise, true)
                            }, false);
                        return new Path
                        {
                            Data = new PathGeometry(new[] { figure }),
                            Fill = arc.FillBrush,
                            Stroke = arc.BoundaryBrush,
                            StrokeThickness = arc.BoundaryWidth
                        };
                    }
                case ShapePoint point:
                    {
                        // The geometry is built around the projected centre, so its size is in
                        // pixels.
                        var geometry = point.GetGeometry(toPixel(point.Center));
                        if (geometry == null)
                        {
                            return null;
                        }
                        return new Path { Data = geometry, Fill = point.FillBrush, Stroke = point.LineBrush, StrokeThickness = point.LineThickness };
                    }
                case ShapeText text:
                    {
                        if (string.IsNullOrEmpty(text.Text))
                        {
                            return null;
                        }
                        var location = offsetPixel(text.Location, text.Offset, text.OffsetAngle);
                        // The bounds of the untransformed text geometry are used to centre it.
                        var bounds = text.Geometry.Bounds;
                        // The text is centred on its location and turned by TextAngle.
                        var transform = new TransformGroup();
                        // The order of transforms matters: centring at the origin first makes the
                        // rotation turn the text about its own centre before it moves to the
                        // location.
                        transform.Children.Add(new TranslateTransform(-bounds.X - bounds.Width / 2, -bounds.Y - bounds.Height / 2));
                        transform.Children.Add(new RotateTransform(pixelAngle(text.Location, text.TextAngle)));
                        transform.Children.Add(new TranslateTransform(location.X, location.Y));
                        // The transform is applied to a copy, so text.Geometry itself stays
                        // untransformed and its bounds stay valid for later redraws.
                        var geometryText = text.Geometry.Clone();
                        geometryText.Transform = transform;
                        return new Path { Data = geometryText, Fill = new SolidColorBrush(text.TextColor) };
                    }
            }
            return null;
        }

        private static Path stroked(Path path, Brush stroke, double thickness, DashStyle dash)
        {
            path.Stroke = stroke;
            path.StrokeThickness = thickness;
            // A null dash leaves the stroke solid.
            if (dash != null)
            {
                path.StrokeDashArray = dash.Dashes;
                path.StrokeDashOffset = dash.Offset;
            }
            return path;
        }

        private Geometry figures(IEnumerable<Point[]> parts, bool closed)
        {
            // EvenOdd makes every part that lies inside another cut a hole, which is how PolyParts
            // shows its holes.
            var geometry = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var ctx = geometry.Open())
            {
                // Null and empty parts are skipped. A one-point part begins a figure with no
                // segments.
                foreach (var part in parts.Where(p => p != null && p.Length > 0))
                {
                    // closed sets both isFilled and isClosed, so polylines are neither filled nor
                    // closed while polygons and boxes are both.
                    ctx.BeginFigure(toPixel(part[0]), closed, closed);
                    ctx.PolyLineTo(part.Skip(1).Select(toPixel).ToList(), true, true);
                }
            }
            // Freezing makes the geometry read-only once it has been built.
            geometry.Freeze();
            return geometry;
        }

        private Point toPixel(Point pointReal)
        {
            return _coordConverter.RealToPixel_Point(pointReal);
        }

        private double pixelLength(double lengthReal)
        {
            // A square size is converted and its width is kept as the pixel length.
            return _coordConverter.RealToPixel_Size(new Size(lengthReal, lengthReal)).Width;
        }

        /// <summary>
        /// Screen direction of a real-world angle at a location, so a rotated map turns it too.
        /// </summary>
        private Vector pixelDirection(Point locationReal, double angleDegrees)
        {
            // The probe step is as long as the larger side of the view; after the subtraction only
            // its direction is kept.
            double length = Math.Max(_viewCoordinatesReal.Width, _viewCoordinatesReal.Height);
            double radians = angleDegrees * Math.PI / 180;
            // Steps from the location along the real-world angle, measured counter-clockwise from
            // east, and takes the difference of the two projected points as the screen direction.
            var direction = toPixel(locationReal + new Vector(Math.Cos(radians), Math.Sin(radians)) * length) - toPixel(locationReal);
            direction.Normalize();
            return direction;
        }

        private double pixelAngle(Point locationReal, double angleDegrees)
        {
            var direction = pixelDirection(locationReal, angleDegrees);
            // Screen y grows downward, so this angle grows clockwise, the same sense
            // RotateTransform uses.
            return Math.Atan2(direction.Y, direction.X) * 180 / Math.PI;
        }

        private Point offsetPixel(Point pointReal, double offset, double offsetAngle)
        {
            var pixel = toPixel(pointReal);
            // A zero offset skips the direction computation entirely.
            return offset == 0 ? pixel : pixel + offset * pixelDirection(pointReal, offsetAngle);
        }

        private void path_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ShapeMouseDown?.Invoke(this, new OnShapeMouseButtonEventArgs { Shape = (IShape)((Path)sender).Tag, MouseButtonEventArgs = e });
            // The press belongs to the shape, so the map does not treat it as its own as well.
            e.Handled = true;
        }

        private void path_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ShapeMouseUp?.Invoke(this, new ShapeMouseEventArgs { Shape = (IShape)((Path)sender).Tag, MouseEventArgs = e });
        }

        private void path_MouseEnter(object sender, MouseEventArgs e)
        {
            // The fade happens only when the owning map asks for it, but leaving a path always
            // restores full opacity.
            if (_owner.IndicateVectorLayerMouseover)
            {
                ((Path)sender).Opacity = 0.6;
            }
        }

        private void path_MouseLeave(object sender, MouseEventArgs e)
        {
            ((Path)sender).Opacity = 1;
        }

        #endregion
    }
}
