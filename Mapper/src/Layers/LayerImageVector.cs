/*
 * Renders a set of named vector shapes into a WriteableBitmap that serves as the Source of this
 * WPF Image. Set calls add or replace shapes in a name-keyed dictionary, grow or rebuild the
 * real-world Envelope and may mark the layer dirty. Update then queues either a complete redraw or
 * a pan-only update and runs it at once or from a 100 ms timer, applying only the newest queued
 * entry. A complete redraw paints the visible shapes through GDI+ straight into the bitmap's back
 * buffer. A pan shifts the existing pixels through a second buffer and repaints only the strips
 * the shift uncovered.
 */
using CommonLib;
using Mapper.HelperCode;
using Microsoft.Win32.SafeHandles;
using Shapes;
using Shapes2DHelper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TwoDTree;
using Color = System.Windows.Media.Color;
using Size = System.Windows.Size;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using MapLib;

namespace Mapper.Layers
{
    /// <summary>
    /// Real-world coordinates are mapped to pixels by CoordConverter; the pixel geometry below puts
    /// larger real Y values nearer the top of the bitmap, since a circle's top-left corner is taken
    /// at Center.Y + Radius.
    /// </summary>
    public class LayerImageVector : System.Windows.Controls.Image
    {
        #region variables
        /// <summary>
        /// GDI+ bitmap wrapping the back buffer of whichever WriteableBitmap drawShapes is
        /// painting, so GDI+ calls write straight into WPF pixel memory; replaced on every
        /// drawShapes call.
        /// </summary>
        private System.Drawing.Bitmap _shapesBitmap;

        /// <summary>
        /// Bitmap shown by the control through Source; recreated together with _wbBackBuffer
        /// whenever the pixel size changes.
        /// </summary>
        private WriteableBitmap _wb;
        /// <summary>
        /// Scratch bitmap the size of _wb, where a pan assembles the shifted pixels and the newly
        /// drawn strips before the result is copied back into _wb.
        /// </summary>
        private WriteableBitmap _wbBackBuffer;
        /// <summary>
        /// _wbHorizontalFill holds the rows and _wbVerticalFill the columns that a pan uncovers;
        /// each is reallocated at its strip's size whenever that strip overlaps the Envelope and is
        /// drawn.
        /// </summary>
        private WriteableBitmap _wbHorizontalFill;
        private WriteableBitmap _wbVerticalFill;

        /// <summary>
        /// Pixel size of the last rendered frame; Update compares it with the requested size to
        /// decide whether a pan alone is enough.
        /// </summary>
        private Size _bitmapSize = new Size();
        /// <summary>
        /// Spatial index that drawShapes queries for the current view; only SetCircles fills it, by
        /// reinserting every stored shape and then the new circles.
        /// </summary>
        private QuadTree<IShape> _quadTree;

        /// <summary>
        /// Shape count recorded when the clean path of Update queues a complete redraw; a different
        /// count on a later call forces a complete redraw instead of a pan.
        /// </summary>
        private int _lastShapeCount = 0;

        /// <summary>
        /// Pending redraw requests; processQueuedUpdates applies only the newest entry and discards
        /// the rest.
        /// </summary>
        private readonly Queue<PendingUpdate> _queuedUpdates = new Queue<PendingUpdate>();

        /// <summary>
        /// Brushes keyed by WPF colour, kept for the life of the layer; cached pens are built on
        /// these brushes.
        /// </summary>
        private readonly Dictionary<Color, System.Drawing.SolidBrush> _systemDrawingSolidBrushCache = new Dictionary<System.Windows.Media.Color, System.Drawing.SolidBrush> { };
        /// <summary>
        /// Pens keyed by colour and width text; emptied, with its pens disposed, at the start of
        /// each drawShapes call.
        /// </summary>
        private readonly Dictionary<string, System.Drawing.Pen> _systemDrawingPenCache = new Dictionary<string, System.Drawing.Pen>();

        /// <summary>
        /// Union of the real-world bounding boxes of the stored shapes, Rect.Empty until one is
        /// added; grown step by step by the Set methods and rebuilt by recalculateEnvelope.
        /// </summary>
        public Rect Envelope { get; set; } = Rect.Empty;
        /// <summary>
        /// Every stored shape keyed by ShapeName. SetLine and SetPolygonFromPolyLine replace an
        /// existing name in place; SetCircles removes old circles first, so a new circle named like
        /// a stored non-circle shape, or a name repeated in its list, makes Add throw
        /// ArgumentException.
        /// </summary>
        private readonly Dictionary<string, IShape> _dictShapes = new Dictionary<string, IShape>();

        /// <summary>
        /// When true, the next Update whose bitmap has area queues a complete redraw and clears the
        /// flag. New lines or polylines that start or grow the Envelope leave it unchanged; they
        /// are caught by the shape-count comparison in Update.
        /// </summary>
        private bool _isDirty = true;

        private readonly int _minViewRefreshInterval = 100; // milliseconds, ~10fps 
        /// <summary>
        /// Starts at DateTime.MinValue, so the first comparison in the tick handler passes.
        /// </summary>
        private DateTime _lastViewRefreshTime = DateTime.MinValue;
        /// <summary>
        /// Fires every _minViewRefreshInterval ms while enabled; Update enables it when more than
        /// one update is pending, and processQueuedUpdates disables it once the queue is empty.
        /// </summary>
        private readonly DispatcherTimer _viewRefreshTimer = new DispatcherTimer();
        /// <summary>
        /// Real-world rectangle currently rendered into _wb. Pan shifts are measured from it, and a
        /// complete redraw requested with an empty view replaces it with a view fitted around the
        /// Envelope.
        /// </summary>
        private System.Windows.Rect _viewCoordinatesReal = Rect.Empty;
        #endregion

        #region constructor & destructor

        /// <summary>
        /// Creates an empty index and configures the refresh timer without starting it; the control
        /// stretches to fill its layout slot.
        /// </summary>
        public LayerImageVector(string name)
        {
            resetQuadTree();
            LayerName = name;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;

            // The period comes from the same field the tick handler checks, so timer spacing and
            // minimum refresh spacing stay equal.
            _viewRefreshTimer.Interval = new TimeSpan(0, 0, 0, 0, this._minViewRefreshInterval);
            _viewRefreshTimer.Tick += viewRefreshTimer_Tick;
        }

        #endregion

        #region methods

        /// <summary>
        /// Discards the current index; callers must reinsert every shape that drawShapes should
        /// find through a query.
        /// </summary>
        private void resetQuadTree()
        {
            _quadTree = new QuadTree<IShape>(new Size(10, 10), 0, true);
        }


        /// <summary>
        /// Applies pending updates only once the minimum interval has passed since
        /// _lastViewRefreshTime; otherwise the timer keeps running and the next tick tries again.
        /// </summary>
        private void viewRefreshTimer_Tick(object sender, EventArgs e)
        {
            if (DateTime.Now.Subtract(_lastViewRefreshTime).TotalMilliseconds >= _minViewRefreshInterval)
            {
                processQueuedUpdates();
            }
        }

        /// <summary>
        /// Nearest-neighbour scaling keeps pixel edges hard when layout stretches the bitmap to a
        /// size other than its pixel size, instead of blurring them.
        /// </summary>
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            VisualBitmapScalingMode = BitmapScalingMode.NearestNeighbor;
            base.OnRender(dc);
        }

        /// <summary>
        /// Heading handed to CoordConverter with each view. Queued updates use the value current
        /// when they run, since PendingUpdate does not carry one.
        /// </summary>
        public double UpHeading { get; set; }

        public string LayerName { get; set; }

        /// <summary>
        /// Replaces all stored circles with the given list and keeps the other shapes. OfType
        /// matches ShapeCircle and any type derived from it, so all such entries are removed.
        /// </summary>
        public void SetCircles(List<ShapeCircle> circles)
        {
            // The index is rebuilt from scratch: the remaining shapes are reinserted below, then
            // each new circle as it is added.
            resetQuadTree();
            _isDirty = true;

            // Copied to a list first because removing from the dictionary while enumerating its
            // Values would throw.
            var copyShapes = _dictShapes.Values.OfType<ShapeCircle>().ToList();
            foreach (ShapeCircle circle in copyShapes)
            {
                _dictShapes.Remove(circle.ShapeName);
            }

            foreach (IShape shape in _dictShapes.Values)
            {
                _quadTree.Insert(shape);
            }
            // The Envelope is recomputed from the remaining shapes so removed circles no longer
            // widen it, then grown by each new circle's bounding square.
            recalculateEnvelope();

            // Walks the list from last to first; a name already stored makes Add throw partway,
            // leaving the circles handled before it in place.
            for (int i = circles.Count - 1; i >= 0; i--)
            {
                var circle = circles[i];

                _dictShapes.Add(circle.ShapeName, circle);
                _quadTree.Insert(circle);

                if (Envelope.IsEmpty)
                {
                    // Bounding square of a circle: centre 5,5 with radius 2 gives X 3, Y 3, width
                    // and height 4.
                    Envelope = new Rect(circle.Center.X - circle.Radius, circle.Center.Y - circle.Radius, 2 * circle.Radius, 2 * circle.Radius);
                    continue;
                }
                var shapeBoundingRect = new Rect(new System.Windows.Point(circle.Center.X - circle.Radius, circle.Center.Y - circle.Radius), new System.Windows.Size(2 * circle.Radius, 2 * circle.Radius));
                // A circle inside the current Envelope leaves the union equal to it and only
                // requests a redraw; otherwise the Envelope grows to include it.
                var union = GeoRectangle.Union(shapeBoundingRect, Envelope);
                if (union == Envelope)
                    _isDirty = true;
                else
                    Envelope = union;
            }
        }

        /// <summary>
        /// Stores a line under its name. A replacement rebuilds the whole Envelope because the old
        /// line may have defined its outer edge; a new line only grows it. The line is not put into
        /// the quad tree, and drawShapes finds it through its bounding-box scan.
        /// </summary>
        public void SetLine(ShapeLine shapeLine)
        {
            if (_dictShapes.ContainsKey(shapeLine.ShapeName))
            {
                _dictShapes[shapeLine.ShapeName] = shapeLine;
                recalculateEnvelope();
                _isDirty = true;
                return;
            }
            _dictShapes.Add(shapeLine.ShapeName, shapeLine);

            if (Envelope.IsEmpty)
            {
                Envelope = shapeLine.BoundingBox;
                return;
            }
            var union = GeoRectangle.Union(shapeLine.BoundingBox, Envelope);
            if (union == Envelope)
                _isDirty = true;
            else
                Envelope = union;
        }

        /// <summary>
        /// Applies the same add-or-replace rules as SetLine to a polyline, which is stored
        /// unchanged and also stays out of the quad tree.
        /// </summary>
        public void SetPolygonFromPolyLine(ShapePolyLine polyLine, bool filled)
        {
            if (_dictShapes.ContainsKey(polyLine.ShapeName))
            {
                _dictShapes[polyLine.ShapeName] = polyLine;
                recalculateEnvelope();
                _isDirty = true;
                return;
            }
            _dictShapes.Add(polyLine.ShapeName, polyLine);

            if (Envelope.IsEmpty)
            {
                Envelope = polyLine.BoundingBox;
                return;
            }

            var union = GeoRectangle.Union(polyLine.BoundingBox, Envelope);
            if (union == Envelope)
                _isDirty = true;
            else
                Envelope = union;
        }

        /// <summary>
        /// Behaves like the three-argument overload, except that forceUpdate true makes the next
        /// queued update a complete redraw.
        /// </summary>
        public void Update(System.Windows.Rect viewCoordinatesReal, double upHeading, System.Windows.Size bitmapSize, bool forceUpdate)
        {
            // Passing true forces a redraw. A redraw already requested by a Set call is kept.
            _isDirty = _isDirty || forceUpdate;

            Update(viewCoordinatesReal, upHeading, bitmapSize);
        }

        /// <summary>
        /// Chooses between a complete redraw and a pan. A pan is queued only when the layer is
        /// clean, the view is non-empty, the view width and height and the bitmap size match those
        /// last drawn, and the shape count is unchanged; a change of view position alone therefore
        /// counts as a pan.
        /// </summary>
        public void Update(System.Windows.Rect viewCoordinatesReal, double upHeading, Size bitmapSize)
        {
            UpHeading = upHeading;


            // don't process if bitmapSize has no area
            if (bitmapSize.Width * bitmapSize.Height == 0) return;

            // A pending change from a Set call or a forced update wins over any pan check.
            if (_isDirty)
            {
                _queuedUpdates.Enqueue(new PendingUpdate(viewCoordinatesReal, bitmapSize, Mapper.HelperCode.LayerUpdateTypes.UpdateByCompleteRedraw));
                _isDirty = false;
            }
            else
            {
                if (!viewCoordinatesReal.IsEmpty
                    && viewCoordinatesReal.Width == this._viewCoordinatesReal.Width
                    && viewCoordinatesReal.Height == this._viewCoordinatesReal.Height
                    && bitmapSize == this._bitmapSize
                    && this._dictShapes.Count == this._lastShapeCount
                    )
                {
                    // no width/height/bitmapSize change, just a pan of the view
                    _queuedUpdates.Enqueue(new PendingUpdate(viewCoordinatesReal, bitmapSize, Mapper.HelperCode.LayerUpdateTypes.UpdateByPanOnly));

                }
                else
                {
                    // the world moved underneath us, do a complete redraw
                    this._lastShapeCount = _dictShapes.Count;

                    // With the count recorded, the next call with the same count and size can take
                    // the pan path.
                    _queuedUpdates.Enqueue(new PendingUpdate(viewCoordinatesReal, bitmapSize, Mapper.HelperCode.LayerUpdateTypes.UpdateByCompleteRedraw));
                }
            }
            // With more than one entry pending the timer collects them; otherwise the single entry
            // is applied right away.
            if (_queuedUpdates.Count > 1)
            {
                _viewRefreshTimer.IsEnabled = true;
            }
            else
            {
                processQueuedUpdates();
            }
        }

        /// <summary>
        /// Repaints the whole bitmap for the given view. Sizes are rounded with Convert.ToInt32,
        /// which rounds halves to even, so 800.5 becomes 800 and 801.5 becomes 802.
        /// </summary>
        private void updateByCompleteRedraw(System.Windows.Rect viewCoordinatesReal, double upHeading, System.Windows.Size bitmapSize)
        {
            var w = Convert.ToInt32(bitmapSize.Width);
            var h = Convert.ToInt32(bitmapSize.Height);
            // At 96 DPI a WriteableBitmap's Width in device-independent units equals its pixel
            // width, so this detects a resize; both bitmaps are reallocated together so a later
            // pan finds a back buffer of the same size.
            if (_wb is null || _wb.Width != w || _wb.Height != h)
            {
                _wb = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
                _wbBackBuffer = new WriteableBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
                Source = _wb;
            }

            UpHeading = upHeading;
            if (viewCoordinatesReal.IsEmpty)
            {
                // With no view and no shapes there is nothing to fit, so the frame is left as it
                // is; a just-allocated bitmap stays blank.
                if (Envelope.IsEmpty) return;
                // An empty view means fit to content: GeoRectangle picks view coordinates around
                // the Envelope for this bitmap size.
                _viewCoordinatesReal = GeoRectangle.MinimumSetDimensionBoundingCoordinates(bitmapSize, Envelope);
            }
            else
                _viewCoordinatesReal = viewCoordinatesReal;

            _bitmapSize = bitmapSize;
            // drawShapes clears the whole bitmap before painting, so nothing of the previous frame
            // survives.
            drawShapes(ref _wb, _viewCoordinatesReal, UpHeading, _bitmapSize);

            // AddDirtyRect is only valid between Lock and Unlock; marking the full area makes WPF
            // present the pixels GDI+ wrote into the back buffer.
            _wb.Lock();
            _wb.AddDirtyRect(new System.Windows.Int32Rect(0, 0, Convert.ToInt32(bitmapSize.Width), Convert.ToInt32(bitmapSize.Height)));
            _wb.Unlock();
        }


        /// <summary>
        /// Reuses the current frame after a pan: existing pixels move by the pan distance into
        /// _wbBackBuffer, the uncovered column strip and row strip are drawn fresh, and the result
        /// is copied back into _wb.
        /// </summary>
        private void updateByPanOnly(System.Windows.Rect viewCoordinatesReal, System.Windows.Size bitmapSize)
        {
            int bWidth = Convert.ToInt32(bitmapSize.Width);
            int bHeight = Convert.ToInt32(bitmapSize.Height);
            // Shift in pixels from the change of view origin. Example: bitmap 800 wide, view 1000
            // units wide, origin X moving from 100 to 50 gives round(800 * 50 / 1000) = 40, so
            // content moves 40 pixels right; yShift comes from Y the same way.
            var xShift = (int)Math.Round(bitmapSize.Width * (_viewCoordinatesReal.X - viewCoordinatesReal.X) / viewCoordinatesReal.Width, 0);
            var yShift = (int)Math.Round(bitmapSize.Height * (_viewCoordinatesReal.Y - viewCoordinatesReal.Y) / viewCoordinatesReal.Height, 0);

            // When both shifts round to zero the frame is kept and the stored origin is not
            // updated, so small moves add up until they reach a whole pixel.
            if (xShift == 0 && yShift == 0) return;

            if (_wb is null || _wb.Width != bWidth || _wb.Height != bHeight)
            {
                _wb = new WriteableBitmap(bWidth, bHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
                _wbBackBuffer = new WriteableBitmap(bWidth, bHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
                Source = _wb;
            }
            if (_wbBackBuffer is null) _wbBackBuffer = new WriteableBitmap(bWidth, bHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
            // Stored before drawing, since the real rectangles of the strips below are computed
            // from it.
            _viewCoordinatesReal = viewCoordinatesReal;

            // setup the blank rectangles based on the shift
            System.Windows.Point sourceLocation = new System.Windows.Point(0, 0);

            // Size of the block that still holds valid pixels after the shift.
            int w = _wb.PixelWidth - Math.Abs(xShift);
            int h = _wb.PixelHeight - Math.Abs(yShift);

            // dont try to blit a negative size
            if (w < 0 || h < 0)
            {
                // A shift larger than the bitmap leaves nothing to reuse, so the whole frame is
                // redrawn.
                updateByCompleteRedraw(viewCoordinatesReal, UpHeading, bitmapSize);
                return;
            }



            System.Windows.Size sizeBlit = new System.Windows.Size(w, h);
            System.Windows.Size fillSize = new System.Windows.Size(sizeBlit.Width, sizeBlit.Height);
            System.Windows.Point destinationPixelOffset = new System.Windows.Point(0, 0);

            // Each case picks where the kept block comes from and goes to, plus two strips: a
            // full-height column on the side the content moved away from, and a row that skips the
            // column's width so no pixel is drawn twice.
            System.Windows.Rect rectFillVertical = System.Windows.Rect.Empty;
            System.Windows.Rect rectFillHorizontal = System.Windows.Rect.Empty;
            // Content moves right and up. Example: xShift 40 and yShift 20 on 800 by 600 copies a
            // 760 by 580 block from (0, 20) to (40, 0), then fills columns 0 to 39 and rows 580 to
            // 599 of columns 40 to 799.
            if (xShift >= 0 && yShift >= 0)
            {
                sourceLocation = new System.Windows.Point(0, yShift);
                destinationPixelOffset = new System.Windows.Point(xShift, 0);

                rectFillVertical = new System.Windows.Rect(0, 0, xShift, _wb.PixelHeight);
                rectFillHorizontal = new System.Windows.Rect(xShift, _wb.PixelHeight - yShift, sizeBlit.Width, yShift);
            }
            else if (xShift <= 0 && yShift >= 0)
            {
                // Content moves left and up; the column strip sits on the right, starting at x =
                // w.
                sourceLocation = new System.Windows.Point(Math.Abs(xShift), yShift);
                destinationPixelOffset = new System.Windows.Point(0, 0);
                rectFillVertical = new System.Windows.Rect(w, 0, Math.Abs(xShift), _wb.PixelHeight);
                rectFillHorizontal = new System.Windows.Rect(0, _wb.PixelHeight - yShift, w, yShift);
            }
            else if (xShift <= 0 && yShift <= 0)
            {
                // Content moves left and down; the row strip sits at the top.
                sourceLocation = new System.Windows.Point(Math.Abs(xShift), 0);
                destinationPixelOffset = new System.Windows.Point(0, Math.Abs(yShift));

                rectFillVertical = new System.Windows.Rect(w, 0, Math.Abs(xShift), _wb.PixelHeight);
                rectFillHorizontal = new System.Windows.Rect(0, 0, w, Math.Abs(yShift));
            }
            else if (xShift >= 0 && yShift <= 0)
            {
                // Content moves right and down; column strip on the left, row strip at the top.
                sourceLocation = new System.Windows.Point(0, 0);
                destinationPixelOffset = new System.Windows.Point(xShift, Math.Abs(yShift));

                rectFillVertical = new System.Windows.Rect(0, 0, xShift, _wb.PixelHeight);
                rectFillHorizontal = new System.Windows.Rect(xShift, 0, w, Math.Abs(yShift));
            }
            else
            {
                Console.WriteLine("wtf");
            }

            // Cleared so any pixel covered by neither the kept block nor a drawn strip ends up
            // transparent.
            _wbBackBuffer.Clear(System.Windows.Media.Colors.Transparent);
            // Copies the still-valid block of the old frame to its shifted position.
            _wbBackBuffer.Blit(new System.Windows.Rect((int)destinationPixelOffset.X, (int)destinationPixelOffset.Y, (int)sizeBlit.Width, (int)sizeBlit.Height), _wb, new System.Windows.Rect((int)sourceLocation.X, (int)sourceLocation.Y, w, h));

            _wb.Clear(System.Windows.Media.Colors.Transparent);


            // A zero shift on this axis still yields a non-empty Rect of zero width, which the
            // Width check skips.
            if (!rectFillVertical.IsEmpty && rectFillVertical.Width > 0)
            {
                // Pixel column range turned back into real units. Example: a strip at x 0, 40
                // wide, on an 800-pixel bitmap showing 1000 units from X 50 covers X 50 to 100
                // over the whole view height.
                var rectVerticalFill = new Rect(_viewCoordinatesReal.X + (_viewCoordinatesReal.Width * rectFillVertical.X / _wb.Width),
                    _viewCoordinatesReal.Y,
                    (_viewCoordinatesReal.Width * rectFillVertical.Width / _wb.Width),
                    (_viewCoordinatesReal.Height)
                    );


                // A strip outside the Envelope cannot contain shapes, so it is left transparent
                // without drawing.
                if (GeoRectangle.ContainsAnyPartOf(Envelope, rectVerticalFill))
                {
                    // The strip bitmap has the strip's own pixel size, so drawShapes maps the
                    // strip's real rectangle onto it at the same scale as the main view.
                    _wbVerticalFill = new WriteableBitmap((int)rectFillVertical.Size.Width, (int)rectFillVertical.Size.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);

                    drawShapes(ref _wbVerticalFill, rectVerticalFill, UpHeading, rectFillVertical.Size);
                    _wbBackBuffer.Blit(rectFillVertical, _wbVerticalFill, new System.Windows.Rect(0, 0, _wbVerticalFill.Width, _wbVerticalFill.Height));
                }


            }

            if (!rectFillHorizontal.IsEmpty && rectFillHorizontal.Height > 0)
            {
                // Pixel rows are flipped into real Y, because rows grow downwards while real Y
                // grows upwards. Example: rows 580 to 599 of 600 with a view 750 high from Y 175
                // give Y 175 + 750 - 750 * 600 / 600 = 175 and height 750 * 20 / 600 = 25.
                var rectHorizontalFill = new Rect(_viewCoordinatesReal.X + (_viewCoordinatesReal.Width * rectFillHorizontal.X / _wb.Width),
                    _viewCoordinatesReal.Y + _viewCoordinatesReal.Height -
                        ((_viewCoordinatesReal.Height * ((rectFillHorizontal.Y + rectFillHorizontal.Height)) / _wb.Height)),
                    (_viewCoordinatesReal.Width * rectFillHorizontal.Width / _wb.Width),
                    (_viewCoordinatesReal.Height * rectFillHorizontal.Height / _wb.Height)
                    );
                if (GeoRectangle.ContainsAnyPartOf(Envelope, rectHorizontalFill))
                {
                    _wbHorizontalFill = new WriteableBitmap((int)rectFillHorizontal.Size.Width, (int)rectFillHorizontal.Size.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null);
                    drawShapes(ref _wbHorizontalFill, rectHorizontalFill, UpHeading, rectFillHorizontal.Size);
                    _wbBackBuffer.Blit(rectFillHorizontal, _wbHorizontalFill, new System.Windows.Rect(0, 0, _wbHorizontalFill.Width, _wbHorizontalFill.Height));
                }
            }
            // Publishes the composed frame by copying the whole back buffer into the displayed
            // bitmap.
            _wb.Blit(new System.Windows.Rect(0, 0, bWidth, bHeight), _wbBackBuffer, new System.Windows.Rect(0, 0, bWidth, bHeight));
        }

        /// <summary>
        /// Drains the queue and applies only the last entry, so a burst of view changes costs one
        /// draw; the heading used is the current UpHeading, not the one at queue time.
        /// </summary>
        private void processQueuedUpdates()
        {
            PendingUpdate nextUpdate = null;
            while (_queuedUpdates.Count > 0)
            {
                nextUpdate = _queuedUpdates.Dequeue();
            }

            if (nextUpdate is not null)
                switch (nextUpdate.LayerUpdateType)
                {
                    case Mapper.HelperCode.LayerUpdateTypes.UpdateByPanOnly:
                        updateByPanOnly(nextUpdate.ViewCoordinatesReal, nextUpdate.BitmapSize);
                        break;
                    case Mapper.HelperCode.LayerUpdateTypes.UpdateByCompleteRedraw:
                        updateByCompleteRedraw(nextUpdate.ViewCoordinatesReal, UpHeading, nextUpdate.BitmapSize);
                        break;
                }
            // The queue is empty after the loop above, so the timer stops.
            if (_queuedUpdates.Count == 0) this._viewRefreshTimer.IsEnabled = false;
        }

        /// <summary>
        /// Rebuilds the Envelope from every stored shape. Types are matched exactly with GetType,
        /// so only the listed types contribute; text is skipped, and any other type adds nothing.
        /// </summary>
        private void recalculateEnvelope()
        {
            Envelope = Rect.Empty;
            foreach (var shape in _dictShapes)
            {
                var shapeIn = shape.Value;
                if (shapeIn.GetType() == typeof(ShapeText))
                {
                    continue;
                }

                // Circles contribute the square around their centre rather than a reported
                // bounding box.
                if (shapeIn.GetType() == typeof(ShapeCircle)
                    || shapeIn.GetType() == typeof(ShapeSelectableDirectionalCircle))
                {
                    var shapeCircle = (ShapeCircle)shapeIn;
                    if (Envelope.IsEmpty)
                    {
                        Envelope = new Rect(shapeCircle.Center.X - shapeCircle.Radius, shapeCircle.Center.Y - shapeCircle.Radius, 2 * shapeCircle.Radius, 2 * shapeCircle.Radius);
                        continue;
                    }
                    var shapeBoundingRect = new Rect(new System.Windows.Point(shapeCircle.Center.X - shapeCircle.Radius, shapeCircle.Center.Y - shapeCircle.Radius), new System.Windows.Size(2 * shapeCircle.Radius, 2 * shapeCircle.Radius));
                    Envelope = GeoRectangle.Union(shapeBoundingRect, Envelope);
                    continue;
                }
                // Arcs, lines, boxes, polylines and polygons contribute the bounding box they
                // report.
                if (shapeIn.GetType() == typeof(ShapeCircleArc))
                {
                    var shapeCircleArc = (ShapeCircleArc)shapeIn;
                    if (Envelope.IsEmpty)
                    {
                        Envelope = new Rect(shapeCircleArc.BoundingBox.X, shapeCircleArc.BoundingBox.Y, shapeCircleArc.BoundingBox.Width, shapeCircleArc.BoundingBox.Height);
                        continue;
                    }
                    Envelope = GeoRectangle.Union(shapeCircleArc.BoundingBox, Envelope);
                    continue;
                }
                if (shapeIn.GetType() == typeof(ShapeLine))
                {
                    var shapeLine = (ShapeLine)shapeIn;
                    if (Envelope.IsEmpty)
                    {
                        Envelope = shapeLine.BoundingBox;
                        continue;
                    }
                    Envelope = GeoRectangle.Union(shapeLine.BoundingBox, Envelope);
                    continue;
                }
                if (shapeIn.GetType() == typeof(ShapeBox))
                {
                    var shapeBox = (ShapeBox)shapeIn;
                    if (Envelope.IsEmpty)
                    {
                        Envelope = shapeBox.BoundingBox;
                        continue;
                    }
                    Envelope = MapLib.GeoRectangle.Union(shapeBox.BoundingBox, Envelope);
                    continue;
                }
                if (shapeIn.GetType() == typeof(ShapePolyLine))
                {
                    var shapePolyLine = (ShapePolyLine)shapeIn;

                    if (Envelope.IsEmpty)
                    {
                        Envelope = shapePolyLine.BoundingBox;
                        continue;
                    }
                    Envelope = GeoRectangle.Union(shapePolyLine.BoundingBox, Envelope);
                    continue;
                }
                if (shapeIn.GetType() == typeof(ShapePolyLineWithHoles))
                {
                    var shapePolyLine = (ShapePolyLineWithHoles)shapeIn;
                    if (Envelope.IsEmpty)
                    {
                        Envelope = new Rect(shapePolyLine.BoundingBox.X, shapePolyLine.BoundingBox.Y, shapePolyLine.BoundingBox.Width, shapePolyLine.BoundingBox.Height);
                        continue;
                    }
                    Envelope = GeoRectangle.Union(shapePolyLine.BoundingBox, Envelope);
                    continue;
                }
                if (shapeIn.GetType() == typeof(ShapePolygon))
                {
                    var shapePolygon = (ShapePolygon)shapeIn;
                    if (Envelope.IsEmpty)
                    {
                        Envelope = new Rect(shapePolygon.BoundingBox.X, shapePolygon.BoundingBox.Y, shapePolygon.BoundingBox.Width, shapePolygon.BoundingBox.Height);
                        continue;
                    }
                    Envelope = GeoRectangle.Union(shapePolygon.BoundingBox, Envelope);
                    continue;
                }
            }
        }

        /// <summary>
        /// Paints every shape that may fall inside bitmapCoordinatesReal into wb, mapping that real
        /// rectangle onto the full pixel area; wb is only drawn into, never reassigned.
        /// </summary>
        private void drawShapes(
            ref WriteableBitmap wb,
            System.Windows.Rect bitmapCoordinatesReal,
            double upHeading,
            System.Windows.Size bitmapSizePixels,
            bool antialiased = false
            )
        {
            // The heading passed in becomes the layer's current heading as well as the
            // converter's.
            UpHeading = upHeading;

            // Pens are rebuilt on each pass because their widths depend on this pass's scale; the
            // old ones are disposed first.
            foreach (var cachedPen in _systemDrawingPenCache.Values) cachedPen.Dispose();
            _systemDrawingPenCache.Clear();

            // Maps between this bitmap's pixel rectangle and the real rectangle it shows, using
            // the current heading.
            CoordConverter scaleTransformCoordConverter = new HelperCode.CoordConverter(new System.Windows.Rect(0, 0, bitmapSizePixels.Width, bitmapSizePixels.Height), bitmapCoordinatesReal, UpHeading);
            // Wraps wb's back buffer with the same stride; Format32bppPArgb matches the byte
            // layout of Pbgra32, so GDI+ writes premultiplied pixels straight into WPF memory
            // without a copy.
            _shapesBitmap = new System.Drawing.Bitmap(Convert.ToInt32(bitmapSizePixels.Width), Convert.ToInt32(bitmapSizePixels.Height), wb.BackBufferStride, PixelFormat.Format32bppPArgb, wb.BackBuffer);

            int drawCountPixelRect = 0;
            int drawCountPixel = 0;
            int duplicatePixelDraws = 0;
            int drawCountObject = 0;

            HashSet<IShape> visibleShapes;
            using (System.Drawing.Graphics shapesGraphics = Graphics.FromImage(_shapesBitmap))
            {
                shapesGraphics.Clear(System.Drawing.Color.Transparent);
                // No call in this class passes antialiased, so drawing uses the high-speed
                // settings.
                if (antialiased)
                {
                    shapesGraphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    shapesGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                }
                else
                {
                    shapesGraphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                    shapesGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
                }



                System.Drawing.Pen sysPen = null;
                System.Drawing.SolidBrush sysBrush;
                System.Windows.Size pixelSize, pixelPartSize;
                // Real-world size of one pixel; its area is the threshold below which polygon
                // parts are skipped. Example: 1000 units over 800 pixels is 1.25 units per pixel,
                // and with the same vertical scale pixelArea is 1.5625.
                System.Windows.Size oneRealSize = scaleTransformCoordConverter.PixelToReal_Size(new System.Windows.Size(1, 1));
                double pixelArea = oneRealSize.Height * oneRealSize.Width;

                // Records pixel positions already painted by tiny arcs and polygons, keyed on
                // unrounded pixel coordinates, so an exact repeat is counted and skipped.
                TwoDTree.Double.TwoDTree<double> pixelTree = new TwoDTree.Double.TwoDTree<double>();
                double tempVal = 0;

                // When the view holds the whole Envelope every shape is visible, and the index
                // query is skipped.
                if (bitmapCoordinatesReal.X <= Envelope.X
                    && bitmapCoordinatesReal.X + bitmapCoordinatesReal.Width >= Envelope.X + Envelope.Width
                    && bitmapCoordinatesReal.Y <= Envelope.Y
                    && bitmapCoordinatesReal.Y + bitmapCoordinatesReal.Height >= Envelope.Y + Envelope.Height)
                {
                    visibleShapes = new HashSet<IShape>(_dictShapes.Values);
                }
                else
                {
                    // The query result is extended by a bounding-box test of every other stored
                    // shape, which picks up shapes held only by the dictionary, such as those from
                    // SetLine or SetPolygonFromPolyLine; the set keeps each shape once.
                    visibleShapes = new HashSet<IShape>(_quadTree.Query(bitmapCoordinatesReal));

                    foreach (var shape in _dictShapes.Values)
                    {
                        if (!visibleShapes.Contains(shape))
                        {
                            if (GeoRectangle.ContainsAnyPartOf(bitmapCoordinatesReal, ((IExtent)shape).BoundingBox))
                                visibleShapes.Add(shape);
                        }
                    }
                }


                // Most branches catch their own drawing errors; an exception that escapes them
                // lands in the outer catch and ends the pass, leaving the remaining shapes
                // undrawn.
                try
                {
                    foreach (IShape shape in visibleShapes)
                    {
                        drawCountObject++;
                        if (shape.GetType() == typeof(ShapeText))
                        {
                            var text = (ShapeText)shape;
                            // Text uses a fixed 12-point Arial at its converted anchor point, so
                            // its size does not follow the zoom.
                            var fontTextSystemDrawing =
                                new System.Drawing.Font("Arial", 12);
                            try
                            {
                                shapesGraphics.DrawString(text.Text, fontTextSystemDrawing, getSystemDrawingSolidBrush(text.TextColor), (Mapper.HelperCode.DrawingConversions.Point2PointF(scaleTransformCoordConverter.RealToPixel_Point(text.Location))));
                            }
                            catch (Exception ex)
                            {
                                Telemetry.TrackException(ex);
                                Console.WriteLine(ex.Message);
                            }
                            continue;
                        }

                        if (shape.GetType() == typeof(ShapeCircle)
                            || shape.GetType() == typeof(ShapeSelectableDirectionalCircle))
                        {
                            var circle = (ShapeCircle)shape;
                            // Top-left corner of the circle's bounding square in real units; with
                            // real Y growing upwards the top edge is at Center.Y + Radius.
                            System.Windows.Point location = new System.Windows.Point(circle.Center.X - circle.Radius, circle.Center.Y + circle.Radius);
                            System.Windows.Point loc = scaleTransformCoordConverter.RealToPixel_Point(location);
                            System.Windows.Size size = new System.Windows.Size(2 * circle.Radius, 2 * circle.Radius);
                            pixelSize = scaleTransformCoordConverter.RealToPixel_Size(size);
                            // Pixel radius, used for the pen width and the direction indicator.
                            var ps = pixelSize.Width / 2;
                            if (circle.BoundaryBrush is not null)
                            {
                                // Boundary width is scaled by the same pixels-per-unit ratio as
                                // the radius. Example: radius 10 units drawn as 25 pixels with
                                // BoundaryWidth 2 gives a 5-pixel pen.
                                var penWidth = (float)ps * circle.BoundaryWidth / circle.Radius;
                                sysPen = getSystemDrawingPen(circle.BoundaryBrush.Color, penWidth);
                            }

                            // Without a fill brush the boundary colour is used for the fill.
                            sysBrush = circle.FillBrush is null ? getSystemDrawingSolidBrush(circle.BoundaryBrush.Color) : getSystemDrawingSolidBrush(circle.FillBrush.Color);

                            // Circles under two pixels across are reduced to one pixel at the
                            // corner point when it lies inside the bitmap; setting the size to 2
                            // also keeps the direction indicator below from being drawn.
                            if (pixelSize.Height < 2)
                            {
                                pixelSize.Height = 2;
                                pixelSize.Width = 2;
                                try
                                {

                                    if (loc.X >= 0 && loc.Y >= 0 && loc.X < _shapesBitmap.Width && loc.Y < _shapesBitmap.Height)
                                        if (_shapesBitmap.GetPixel((int)loc.X, (int)loc.Y) != System.Drawing.Color.Transparent)
                                        {
                                            _shapesBitmap.SetPixel((int)loc.X, (int)loc.Y, sysBrush.Color);
                                            drawCountPixel++;
                                        }
                                }
                                catch (Exception ex)
                                {
                                    Telemetry.TrackException(ex);
                                    Console.WriteLine(ex.Message);
                                }
                            }
                            else if ((circle.BoundaryBrush is not null))
                            {
                                // Fill is drawn only when a fill brush exists, and the outline
                                // only above five pixels across, so small circles show their fill
                                // alone.
                                if ((circle.FillBrush is not null))
                                {
                                    shapesGraphics.FillEllipse(sysBrush, (int)loc.X, (int)loc.Y, (int)pixelSize.Width, (int)pixelSize.Height);
                                }
                                if (pixelSize.Height > 5)
                                {
                                    shapesGraphics.DrawEllipse(sysPen, (int)loc.X, (int)loc.Y, (int)pixelSize.Width, (int)pixelSize.Height);
                                }
                                drawCountPixelRect++;
                            }
                            else
                            {
                                // Circle without a boundary brush: filled only.
                                shapesGraphics.FillEllipse(sysBrush, (int)loc.X, (int)loc.Y, (int)pixelSize.Width, (int)pixelSize.Height);
                                drawCountPixelRect++;
                            }

                            // direction indicator
                            if ((pixelSize.Height > 5) && (shape.GetType() == typeof(ShapeSelectableDirectionalCircle)) && (circle.BoundaryBrush is not null))
                            {
                                // Direction is treated as a bearing, 0 pointing up and growing
                                // clockwise; 90 - Direction turns it into a maths angle, and dy is
                                // negated because pixel y grows downwards. Example: Direction 90
                                // gives dx = radius, dy = 0, a line to the right.
                                var radius = ps;
                                double headingAngle = (90 - ((ShapeSelectableDirectionalCircle)shape).Direction) * Math.PI / 180.0f;
                                double dx = Math.Cos(headingAngle) * radius, dy = -Math.Sin(headingAngle) * radius;
                                // Drawn from the circle's pixel centre out to its edge with the
                                // boundary pen.
                                shapesGraphics.DrawLine(sysPen, (float)(loc.X + ps), (float)(loc.Y + ps), (float)(loc.X + ps + dx), (float)(loc.Y + ps + dy));
                            }
                            continue;
                        }
                        if (shape.GetType() == typeof(ShapeCircleArc))
                        {
                            var circle = (ShapeCircleArc)shape;
                            if (circle.BoundaryBrush is not null)
                            {
                                // Arc boundary width is used directly as a pixel width, not scaled
                                // with the view.
                                sysPen = getSystemDrawingPen(circle.BoundaryBrush.Color, (float)circle.BoundaryWidth);
                            }

                            // Top-left of the arc's full circle in real units, as for circles.
                            System.Windows.Point location = new System.Windows.Point(Convert.ToSingle(circle.X - circle.Radius), Convert.ToSingle(circle.Y + circle.Radius));
                            System.Windows.Point loc = scaleTransformCoordConverter.RealToPixel_Point(location);
                            System.Windows.Size size = new System.Windows.Size(Convert.ToSingle(2 * circle.Radius), Convert.ToSingle(2 * circle.Radius));
                            try
                            {
                                pixelSize = scaleTransformCoordConverter.RealToPixel_Size(size);
                                // Arcs under two pixels across become a 2 by 2 dot in the boundary
                                // colour, skipped when the same point was already painted.
                                if (pixelSize.Height < 2)
                                {
                                    pixelSize.Height = 2;
                                    pixelSize.Width = 2;
                                    if (!pixelTree.Search(loc.X, loc.Y, out tempVal))
                                    {
                                        pixelTree.Insert(loc.X, loc.Y, 1);
                                        shapesGraphics.FillEllipse(DrawingConversions.MediaSolidColorBrush2DrawingSolidBrush(circle.BoundaryBrush), (int)loc.X, (int)loc.Y, (int)pixelSize.Width, (int)pixelSize.Height);
                                        drawCountPixel++;
                                    }
                                    else
                                    {
                                        duplicatePixelDraws++;
                                    }
                                }
                                else if ((loc.X >= 0 - pixelSize.Width && loc.X <= bitmapSizePixels.Width + pixelSize.Width && loc.Y >= 0 - pixelSize.Width && loc.Y <= bitmapSizePixels.Height + pixelSize.Width))
                                {
                                    // Arcs are drawn only when their corner lies within one
                                    // diameter of the bitmap. GDI+ measures angles clockwise from
                                    // the positive x axis, so subtracting 90 makes StartAngle
                                    // count clockwise from the top: StartAngle 0 starts at twelve
                                    // o'clock. Both angles are truncated to whole degrees.
                                    shapesGraphics.DrawArc(sysPen, (int)loc.X, (int)loc.Y, (int)pixelSize.Width, (int)pixelSize.Height, (int)circle.StartAngle - 90, (int)(circle.SweepAngle));

                                    drawCountPixelRect++;
                                }
                            }
                            catch (Exception ex)
                            {
                                Telemetry.TrackException(ex);
                                Console.WriteLine(ex.Message);
                            }
                            continue;
                        }

                        if (shape.GetType() == typeof(ShapeLine))
                        {
                            var line = (ShapeLine)shape;
                            // Line width in real units turned into pixels, at least 1.
                            pixelSize = scaleTransformCoordConverter.RealToPixel_Size(new System.Windows.Size(line.LineWidth, line.LineWidth));
                            if (pixelSize.Width < 1) pixelSize.Width = 1;
                            sysPen = getSystemDrawingPen(line.LineColor, Convert.ToSingle(pixelSize.Width));
                            // Dash style and end cap are set on the shared cached pen;
                            // getSystemDrawingPen resets them on the next lookup of the same key.
                            sysPen.DashStyle = DrawingConversions.MediaDashStyle2DrawingDashStyle(line.Dash);
                            sysPen.EndCap = DrawingConversions.LineCap2PenLineCap(line.EndCap);

                            try
                            {
                                shapesGraphics.DrawLine(sysPen, (DrawingConversions.Point2PointF(scaleTransformCoordConverter.RealToPixel_Point(line.StartPoint))), (DrawingConversions.Point2PointF(scaleTransformCoordConverter.RealToPixel_Point(line.EndPoint))));
                            }
                            catch (Exception ex)
                            {
                                Telemetry.TrackException(ex);
                                Console.WriteLine(ex.Message);
                            }
                            continue;
                        }

                        if (shape.GetType() == typeof(ShapeBox))
                        {
                            var box = (ShapeBox)shape;
                            pixelSize = scaleTransformCoordConverter.RealToPixel_Size(new System.Windows.Size(box.LineWidth, box.LineWidth));
                            if (pixelSize.Width < 1) pixelSize.Width = 1;
                            sysPen = getSystemDrawingPen(box.LineColor, Convert.ToSingle(pixelSize.Width));
                            sysPen.DashStyle = DrawingConversions.MediaDashStyle2DrawingDashStyle(box.Dash);

                            try
                            {
                                // The box rectangle is converted as a whole and outlined, never
                                // filled.
                                shapesGraphics.DrawRectangle(sysPen, DrawingConversions.Rect2Rectangle(scaleTransformCoordConverter.RealToPixel_Rect(box.Rectangle)));
                            }
                            catch (Exception ex)
                            {
                                Telemetry.TrackException(ex);
                                Console.WriteLine(ex.Message);
                            }
                            continue;
                        }

                        if (shape.GetType() == typeof(ShapePolyLine))
                        {
                            var polyLine = (ShapePolyLine)shape;
                            pixelSize = scaleTransformCoordConverter.RealToPixel_Size(new System.Windows.Size(polyLine.LineWidth, polyLine.LineWidth));
                            if (pixelSize.Width < 1) pixelSize.Width = 1;
                            sysPen = getSystemDrawingPen(polyLine.LineColor, Convert.ToSingle(pixelSize.Width));
                            sysPen.DashStyle = DrawingConversions.MediaDashStyle2DrawingDashStyle(polyLine.Dash);
                            sysPen.EndCap = DrawingConversions.LineCap2PenLineCap(polyLine.EndCap);

                            try
                            {
                                System.Drawing.Point[] points = new System.Drawing.Point[polyLine.Points.Length];
                                for (int j = 0; j < polyLine.Points.Length; j++)
                                {
                                    // Points become integer pixel coordinates.
                                    points[j] = DrawingConversions.Point2MediaDrawingPoint(scaleTransformCoordConverter.RealToPixel_Point(polyLine.Points[j]));
                                }
                                // DrawCurve draws a cardinal spline through the points; Tension 0
                                // gives straight segments, larger values round the corners.
                                shapesGraphics.DrawCurve(sysPen, points, polyLine.Tension);
                            }
                            catch (Exception ex)
                            {
                                Telemetry.TrackException(ex);
                                Console.WriteLine(ex.Message);
                            }
                            continue;
                        }

                        if (shape.GetType() == typeof(ShapePolyLineWithHoles))
                        {
                            var polyLineRegion = (ShapePolyLineWithHoles)shape;
                            // The fill uses LineColor; the outline is drawn with a 1-pixel black
                            // pen.
                            sysBrush = getSystemDrawingSolidBrush(polyLineRegion.LineColor);
                            System.Drawing.Point[] points;
                            int pointCount;
                            using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                            {
                                try
                                {
                                    for (int i = 0; i < polyLineRegion.PolyParts.Count; i++)
                                    {
                                        // Parts whose area is not above one pixel are left out;
                                        // PolyPartsAreas is read at the same index as PolyParts.
                                        if (polyLineRegion.PolyPartsAreas[i] <= pixelArea) continue;
                                        pointCount = polyLineRegion.PolyParts[i].Length;
                                        points = new System.Drawing.Point[pointCount];
                                        for (int j = 0; j < pointCount; j++)
                                        {
                                            points[j] = DrawingConversions.Point2MediaDrawingPoint(scaleTransformCoordConverter.RealToPixel_Point(polyLineRegion.PolyParts[i][j]));
                                        }
                                        // All parts go into one path; a GraphicsPath fills with
                                        // the alternate rule by default, so a ring inside another
                                        // is left unfilled and shows as a hole.
                                        path.AddPolygon(points);

                                    }
                                    shapesGraphics.FillPath(sysBrush, path);
                                    shapesGraphics.DrawPath(getSystemDrawingPen(System.Windows.Media.Colors.Black, 1f), path);
                                }
                                finally
                                {
                                }
                            }
                            continue;
                        }

                        if (shape.GetType() == typeof(ShapePolygon))
                        {
                            var polyLineRegion = (ShapePolygon)shape;
                            pixelSize = scaleTransformCoordConverter.RealToPixel_Size(new System.Windows.Size(polyLineRegion.LineWidth, polyLineRegion.LineWidth));
                            if (pixelSize.Width < 1) pixelSize.Width = 2;
                            sysBrush = getSystemDrawingSolidBrush(polyLineRegion.FillColor);
                            // Pixel size of the polygon's bounding box, which decides whether it
                            // is drawn as more than one pixel.
                            pixelPartSize = scaleTransformCoordConverter.RealToPixel_Size(((IExtent)polyLineRegion).BoundingBox.Size);

                            try
                            {
                                // draw single pixel faster if the polyline is the same as a single pixel
                                if (pixelPartSize.Height <= 1 && pixelPartSize.Width <= 1)
                                {
                                    // A polygon no bigger than a pixel is drawn as one pixel at
                                    // the centre of its bounding box, once per exact position.
                                    System.Windows.Point pixelCenter = new System.Windows.Point(((IExtent)polyLineRegion).BoundingBox.X + (((IExtent)polyLineRegion).BoundingBox.Width / 2.0), ((IExtent)polyLineRegion).BoundingBox.Y + (((IExtent)polyLineRegion).BoundingBox.Height / 2.0));
                                    System.Windows.Point pixelPoint = scaleTransformCoordConverter.RealToPixel_Point(pixelCenter);
                                    if (!pixelTree.Search(pixelPoint.X, pixelPoint.Y, out tempVal))
                                    {
                                        pixelTree.Insert(pixelPoint.X, pixelPoint.Y, 1);
                                        shapesGraphics.FillRectangle(sysBrush, (int)(pixelPoint.X), (int)(pixelPoint.Y), 1, 1);

                                        drawCountPixel++;
                                    }
                                    else
                                    {
                                        duplicatePixelDraws++;
                                    }
                                }
                                else
                                {
                                    System.Drawing.Point[] points = new System.Drawing.Point[polyLineRegion.Points.Length];
                                    for (int j = 0; j < polyLineRegion.Points.Length; j++)
                                    {
                                        points[j] = DrawingConversions.Point2MediaDrawingPoint(scaleTransformCoordConverter.RealToPixel_Point(polyLineRegion.Points[j]));
                                    }
                                    // Winding fill paints every enclosed area, including overlaps
                                    // of self-crossing outlines; no outline is drawn.
                                    shapesGraphics.FillPolygon(sysBrush, points, FillMode.Winding);
                                    drawCountPixelRect++;
                                }
                            }
                            catch (Exception ex)
                            {
                                Telemetry.TrackException(ex);
                                Console.WriteLine(ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Telemetry.TrackException(ex);
                    Console.WriteLine(ex.Message);
                }

                pixelTree = null;
            }
            // Writes the count of dot and filled-shape draws and the number of visible shapes to
            // the console.
            Console.WriteLine((drawCountPixel + drawCountPixelRect).ToString() + ", " + visibleShapes.Count);
        }

        /// <summary>
        /// Returns the cached brush for the colour, or creates and caches one, so each colour is
        /// converted once for the life of the layer.
        /// </summary>
        private System.Drawing.SolidBrush getSystemDrawingSolidBrush(Color color)
        {
            if (_systemDrawingSolidBrushCache.ContainsKey(color)) return _systemDrawingSolidBrushCache[color];
            var sysBrush = new System.Drawing.SolidBrush(DrawingConversions.MediaColor2DrawingColor(color));
            _systemDrawingSolidBrushCache.Add(color, sysBrush);
            return sysBrush;
        }

        /// <summary>
        /// Looks up or creates a pen of the given colour and pixel width. Example key: opaque red
        /// at width 1.5 gives #FFFF0000_1.5 where the culture uses a dot as decimal separator.
        /// </summary>
        private System.Drawing.Pen getSystemDrawingPen(Color color, float width)
        {
            // Pen keys join colour and width text. Callers may set DashStyle and EndCap on the
            // shared cached pen; these are reset to the defaults each time the pen is returned.
            var lookupKey = color.ToString() + "_" + width.ToString();
            if (_systemDrawingPenCache.ContainsKey(lookupKey))
            {
                var cachedPen = _systemDrawingPenCache[lookupKey];
                cachedPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Solid;
                cachedPen.EndCap = System.Drawing.Drawing2D.LineCap.Flat;
                return cachedPen;
            }

            // The pen is built on the cached brush for the colour, so both caches share that
            // brush.
            var sysPen = new System.Drawing.Pen(getSystemDrawingSolidBrush(color), width);
            _systemDrawingPenCache.Add(lookupKey, sysPen);
            return sysPen;
        }

        #endregion

        /// <summary>
        /// One queued request: the view, the bitmap size and whether it is a pan or a complete
        /// redraw. The heading is not stored; the layer's current value is used when the request
        /// runs.
        /// </summary>
        public class PendingUpdate
        {
            public PendingUpdate(Rect viewCoordinatesReal, Size bitmapSize, LayerUpdateTypes layerUpdateType)
            {
                ViewCoordinatesReal = viewCoordinatesReal;
                BitmapSize = bitmapSize;
                LayerUpdateType = layerUpdateType;
            }
            public Rect ViewCoordinatesReal { get; set; }
            public Size BitmapSize { get; set; }
            public LayerUpdateTypes LayerUpdateType { get; set; }

        }

    }
}
