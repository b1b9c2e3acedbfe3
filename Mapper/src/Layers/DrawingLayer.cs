/*
 * Keeps a set of named vector shapes in real map coordinates and rasterizes them on demand into a
 * transparent GDI+ bitmap for a given map window. Each Set method wraps a shape in a ShapeHolder
 * with a type tag and stores it in a name-keyed Hashtable, replacing any shape already under that
 * name, and widens Envelope only for shapes stored under a new name. ReturnBitmap builds a
 * CoordConverter for the requested window, pixel size and heading. drawShapes then walks a copy of
 * the table and switches on the type tag to draw each shape with pens and brushes converted from
 * WPF colors and styles. The converter exists only while a ReturnBitmap call runs, so drawShapes
 * depends on being reached through it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using CommonLib;
using Mapper.HelperCode;
using MapLib;
using Shapes;
using TwoDTree.Double;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Color = System.Windows.Media.Color;
using Pen = System.Drawing.Pen;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Mapper.Layers
{
    /// <summary>
    /// This Drawing Layer contains shapes that need to be drawn on every map level
    /// </summary>
    public class DrawingLayer
    {						
        #region Fields

        /// <summary>
        /// Real-to-pixel mapping for the pass in progress; ReturnBitmap sets it before drawing and
        /// resets it to null afterwards, so it is null outside a ReturnBitmap call.
        /// </summary>
        private CoordConverter _coordConverter;
        /// <summary>
        /// Bitmap produced by the latest drawShapes call; ReturnBitmap hands this same object to
        /// the caller, and the next call points the field at a newly allocated bitmap.
        /// </summary>
        private Bitmap _shapesBitmap;
        private System.Windows.Size _bitmapSize;

        // Hash table containing the ShapeHolders (containers for non-UI geometric shapes)
        private readonly Hashtable _htShapes = new Hashtable();

        #endregion

        #region Properties

        /// <summary>
        /// Union of the bounding boxes of shapes added under a new name, in real map coordinates.
        /// It starts as Rect.Empty so the first such shape sets it directly. Replacing a shape
        /// under an existing name, SetText and DeleteShape leave it unchanged, so it can only grow.
        /// </summary>
        public Rect Envelope { get; set; } = Rect.Empty;

        #endregion

        #region Public Methods

        /// <summary>
        /// Sets text
        /// </summary>
        /// <param name="name">Text name</param>
        /// <param name="location">Upper right corner of the text location in the Real Coord map window</param>
        /// <param name="text">Text string</param>
        /// <param name="color">Text color</param>
        public void SetText(string name, Point location, string text, Color color)
        {
            // Text shapes are upserted by name: an entry of any type already under this name is
            // overwritten. Text never contributes to Envelope. A null name makes the Hashtable
            // throw ArgumentNullException.
            if (_htShapes.ContainsKey(name))
            {
                _htShapes[name] = new ShapeHolder(ShapeTypes.Text, new ShapeText(location, text, color, name));
            }
            else
            {
                _htShapes.Add(name, new ShapeHolder(ShapeTypes.Text, new ShapeText(location, text, color, name)));
            }
        }


        /// <summary>
        /// Sets circle
        /// </summary>
        /// <param name="name">Circle name</param>
        /// <param name="center">Circle center</param>
        /// <param name="radius">Circle radius in meters</param>
        /// <param name="color">Circle color</param>
        public void SetCircle(string name, Point center, float radius, SolidColorBrush color)
        {
            // Reusing a name overwrites the old shape and returns before the Envelope step, so
            // Envelope keeps its previous extent and is not widened for the new circle.
            if (_htShapes.ContainsKey(name))
            {
                _htShapes[name] = new ShapeHolder(ShapeTypes.Circle, new ShapeCircle(center, radius, color, name));
                return;
            }
            else
            {
                _htShapes.Add(name, new ShapeHolder(ShapeTypes.Circle, new ShapeCircle(center, radius, color, name)));
            }

            if (Envelope.IsEmpty)
            {
                // Bounding square of the circle. For center (10, 20) and radius 5 this is the rect
                // at (5, 15) sized 10 by 10. Radius is subtracted directly from the center
                // coordinates, so both must be in the same real units.
                Envelope = new Rect(center.X - radius, center.Y - radius,
                  2 * radius, 2 * radius);
            }
            else
            {
                var circleBoundingRect = new Rect(new Point(center.X - radius, center.Y - radius),
                  new Size(2 * radius, 2 * radius));
                Envelope = GeoRectangle.Union(circleBoundingRect, Envelope);
            }
        }




        /// <summary>
        /// Adds a list circles to the drawing layer
        /// </summary>
        /// <param name="circles"></param>
        public void SetCircles(List<ShapeCircle> circles)
        {
            // Each circle is split back into its parts and passed through SetCircle, so a later
            // circle with the same ShapeName overwrites an earlier one, including one from this
            // same list. A null list throws when Count is read.
            for (var i = 0; i < circles.Count; i++)
            {
                SetCircle(circles[i].ShapeName, circles[i].Center, circles[i].Radius, circles[i].FillBrush);
            }
        }


        /// <summary>
        /// Sets polygon
        /// </summary>
        public void SetPolygon(ShapePolygon polygon)
        {
            // Same upsert-by-ShapeName rule as SetCircle: replacing an existing polygon leaves
            // Envelope as it was.
            if (_htShapes.ContainsKey(polygon.ShapeName))
            {
                _htShapes[polygon.ShapeName] = new ShapeHolder(ShapeTypes.Polygon, polygon);
                return;
            }
            else
            {
                _htShapes.Add(polygon.ShapeName, new ShapeHolder(ShapeTypes.Polygon, polygon));
            }

            if (Envelope.IsEmpty)
            {
                Envelope = new Rect(polygon.BoundingBox.X, polygon.BoundingBox.Y,
                  polygon.BoundingBox.Width, polygon.BoundingBox.Height);
            }
            else
            {
                Envelope = GeoRectangle.Union(polygon.BoundingBox, Envelope);
            }
        }




        /// <summary>
        /// Sets polygons
        /// </summary>
        public void SetPolygons(List<ShapePolygon> polygons)
        {
            // Applied in list order, so a later polygon wins when two share a ShapeName, and
            // Envelope grows only for the first of them.
            for (var i = 0; i < polygons.Count; i++)
            {
					SetPolygon(polygons[i]);
            }
        }


        /// <summary>
        /// Sets line
        /// </summary>
        /// <param name="shapeLine">Shapeline object</param>
        public void SetLine(ShapeLine shapeLine)
        {
            // Lines follow the same name rule; only a line stored under a new name merges its own
            // BoundingBox into Envelope.
            if (_htShapes.ContainsKey(shapeLine.ShapeName))
            {
                _htShapes[shapeLine.ShapeName] = new ShapeHolder(ShapeTypes.Line, shapeLine);
                return;
            }
            else
            {
                _htShapes.Add(shapeLine.ShapeName, new ShapeHolder(ShapeTypes.Line, shapeLine));
            }

            if (Envelope.IsEmpty)
            {
                Envelope = shapeLine.BoundingBox;
            }
            else
            {
                Envelope = GeoRectangle.Union(shapeLine.BoundingBox, Envelope);
            }
        }




        /// <summary>
        /// Sets box
        /// </summary>
        /// <param name="box">ShapeBox object</param>
        public void SetBox(ShapeBox box)
        {
            // Boxes follow the same rule; only a box under a new ShapeName widens Envelope by its
            // BoundingBox.
            if (_htShapes.ContainsKey(box.ShapeName))
            {
                _htShapes[box.ShapeName] = new ShapeHolder(ShapeTypes.Box, box);
                return;
            }
            else
            {
                _htShapes.Add(box.ShapeName, new ShapeHolder(ShapeTypes.Box, box));
            }

            if (Envelope.IsEmpty)
            {
                Envelope = box.BoundingBox;
            }
            else
            {
                Envelope = GeoRectangle.Union(box.BoundingBox, Envelope);
            }
        }




        /// <summary>
        /// Sets polyline
        /// </summary>
        public void SetPolyLine(ShapePolyLine polyLine)
        {
            // A polyline whose name is already in use takes over that entry, even one stored with
            // another tag, and Envelope is not touched.
            if (_htShapes.ContainsKey(polyLine.ShapeName))
            {
                _htShapes[polyLine.ShapeName] = new ShapeHolder(ShapeTypes.Polyline, polyLine);
                return;
            }
            else
            {
                _htShapes.Add(polyLine.ShapeName, new ShapeHolder(ShapeTypes.Polyline, polyLine));
            }

            if (Envelope.IsEmpty)
            {
                Envelope = polyLine.BoundingBox;
            }
            else
            {
                Envelope = GeoRectangle.Union(polyLine.BoundingBox, Envelope);
            }
        }




        /// <summary>
        /// Sets polylines
        /// </summary>
        public void SetPolyLines(List<ShapePolyLine> polyLines)
        {
            for (int i = 0; i < polyLines.Count; i++)
            {
                SetPolyLine(polyLines[i]);
            }
        }

        

        /// <summary>
        /// Sets polygon from the polyline - first point must be exact duplicate of last point
        /// </summary>
        public void SetPolygonFromPolyLine(ShapePolyLine polyLine)
        {
            // Defaults to an outline: the stored tag is PolygonFromPolyLine, which drawShapes
            // strokes with DrawPolygon.
            SetPolygonFromPolyLine(polyLine, false);
        }




        /// <summary>
        /// Sets polygon from the polyline - first point must be exact duplicate of last point
        /// </summary>
        /// <param name="polyLine">Poly line</param>
        /// <param name="filled">If true creates polygon and if false closed polyline</param>
        public void SetPolygonFromPolyLine(ShapePolyLine polyLine, bool filled)
        {
            var theType = ShapeTypes.PolygonFromPolyLine;

            // The flag only picks the type tag. The same polyline is stored either way, and
            // drawShapes chooses between FillPolygon in the line color and DrawPolygon with a pen.
            if (filled)
            {
                theType = ShapeTypes.FilledPolygonFromPolyLine;
            }

            // Keyed by the polyline's ShapeName, so this replaces an ordinary polyline of the same
            // name rather than sitting beside it.
            if (_htShapes.ContainsKey(polyLine.ShapeName))
            {
                _htShapes[polyLine.ShapeName] = new ShapeHolder(theType, polyLine);
                return;
            }
            else
            {
                _htShapes.Add(polyLine.ShapeName, new ShapeHolder(theType, polyLine));
            }

            if (Envelope.IsEmpty)
            {
                Envelope = polyLine.BoundingBox;
            }
            else
            {
                Envelope = GeoRectangle.Union(polyLine.BoundingBox, Envelope);
            }
        }




        /// <summary>
        /// Sets polygon with inner rings from the poly line - first point must be exact duplicate of the last point in each polypart.
        /// </summary>
        public void SetPolygonsWithHolesFromPolyLines(ShapePolyLineWithHoles polyLine)
        {
            // This tag makes drawShapes add every ring larger than one pixel of area to a single
            // GraphicsPath, which is then filled and outlined.
            var theType = ShapeTypes.PolygonWithHolesFromPolyLine;

            if (_htShapes.ContainsKey(polyLine.ShapeName))
            {
                _htShapes[polyLine.ShapeName] = new ShapeHolder(theType, polyLine);
                return;
            }
            else
            {
                _htShapes.Add(polyLine.ShapeName, new ShapeHolder(theType, polyLine));
            }

            if (Envelope.IsEmpty)
            {
                Envelope = new Rect(polyLine.BoundingBox.X, polyLine.BoundingBox.Y,
                  polyLine.BoundingBox.Width, polyLine.BoundingBox.Height);
            }
            else
            {
                Envelope = GeoRectangle.Union(polyLine.BoundingBox, Envelope);
            }
        }



        /// <summary>
        /// Returns the existing ShapePolygons
        /// </summary>
        /// <returns></returns>
        public ShapePolygon[] GetPolygons()
        {
            // Only entries tagged Polygon are returned; polylines stored as polygons and polygons
            // with holes are left out. Order follows Hashtable enumeration, not insertion, and an
            // empty layer yields an empty array.
            var results = new List<ShapePolygon>();

            foreach (var shapeHolder in _htShapes.Values)
            {
                if (((ShapeHolder)shapeHolder).Type == ShapeTypes.Polygon)
                {
                    results.Add((ShapePolygon)((ShapeHolder)shapeHolder).Shape);
                }
            }
            return results.ToArray();
        }


        /// <summary>
        /// Deletes shape by name
        /// </summary>
        public void DeleteShape(string name)
        {
            // Unknown names are ignored. Envelope is not reduced, so it can still cover deleted
            // shapes.
            if (_htShapes.ContainsKey(name))
            {
                _htShapes.Remove(name);
            }
        }
				
        /// <summary>
        /// Returns the bitmap created from bounding box defined
        /// in real map coords.  Note: shape layer does not have boundaries unless
        /// they are manually set, and the real coords can span over 180 degrees.
        /// It is up to the caller to use this with reasonable values.
        /// </summary>
        public Bitmap ReturnBitmap(Rect rectMapWindowCoords, double upHeading, Size szMapWindowPixels)
        {
            // Maps the pixel rectangle from (0,0) to the requested pixel size onto the map-window
            // rect, using the given heading. It is kept in a field because drawShapes reads it for
            // every shape.
            _coordConverter = new CoordConverter(new Rect(new Point(0, 0), szMapWindowPixels), rectMapWindowCoords, upHeading);
            _bitmapSize = szMapWindowPixels;

            // Draws into a newly allocated bitmap on each call; nothing carries over from the
            // previous result.
            drawShapes(_bitmapSize);

            // Cleared so the converter does not outlive the call.
            _coordConverter = null;
            return _shapesBitmap;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Synchronously draw all shapes into a bitmap of the requested dimensions...
        /// </summary>
        /// <param name="bitmapSize"></param>
        private void drawShapes(Size bitmapSize)
        {
            // Width and height are truncated to int, so 800.9 by 600.4 gives an 800 by 600 bitmap.
            // A size below 1 in either dimension makes the Bitmap constructor throw, and nothing
            // here catches that. Premultiplied ARGB is used, and the bitmap is cleared to
            // transparent so only drawn shapes cover whatever it is laid over.
            _shapesBitmap = new Bitmap((int)bitmapSize.Width, (int)bitmapSize.Height,
              PixelFormat.Format32bppPArgb);

            using (var g = Graphics.FromImage(_shapesBitmap))
            {
                g.Clear(System.Drawing.Color.Transparent);

                Pen linePen;
                SolidBrush brush;
                Size szTmp;

                // Real-world size of one pixel. Its area is the threshold below which rings of a
                // polygon with holes are skipped. For example, if one pixel spans 2 by 3 real
                // units, the threshold is 6, so a ring of area 5 is not drawn.
                Size realLineWidth = _coordConverter.PixelToReal_Size(new Size(1, 1));
                double realLineWidthArea = realLineWidth.Height * realLineWidth.Width;

                // Records pixel positions already used by sub-pixel circles and polygons during
                // this pass. Both cases share it, so a tiny polygon landing on the exact converted
                // position of a tiny circle is skipped. Lookups use the converted double
                // coordinates, so only identical positions match.
                TwoDTree<double> DoubleRef = new TwoDTree<double>();
                double dblTmpRef = 0;

                // Enumerates a shallow copy, so later Set or Delete calls on _htShapes do not
                // affect this enumerator. Hashtable order is not insertion order, so which shape
                // ends up on top where shapes overlap is not governed by the order they were
                // added.
                Hashtable htShapes = (Hashtable)(_htShapes.Clone());
                IDictionaryEnumerator shapesEnum = htShapes.GetEnumerator();

                int textShapeCounter = 0;
                int countCircleBigEnough = 0;
                int countCircleBoring = 0;
                int tinyCounter = 0;
                int realCounter = 0;

                // Each shape is handled on its own. Most cases catch and log exceptions so one bad
                // shape does not stop the rest, but the polygon-with-holes case has no catch.
                while (shapesEnum.MoveNext())
                {
                    textShapeCounter++;
                    var theShape = (ShapeHolder)shapesEnum.Value;

                    switch (theShape.Type)
                    {
                        case ShapeTypes.Text:
                            var objText = (ShapeText)theShape.Shape;
                            // Font is fixed at 8 points and does not scale with the map.
                            var fontText = new Font("Arial", 8.0f);

                            try
                            {
                                // The converted location becomes the top-left corner of the text
                                // as DrawString lays it out. Failures go to telemetry and the
                                // console, and the loop moves on.
                                g.DrawString(objText.Text, fontText, new SolidBrush(
                                    DrawingConversions.MediaColor2DrawingColor(objText.TextColor)),
                                  DrawingConversions.Point2PointF(_coordConverter.RealToPixel_Point(objText.Location)));
                            }
                            catch (Exception exc)
                            {
                                Telemetry.TrackException(exc);
                                Console.WriteLine(exc.Message);
                            }

                            break;
                        case ShapeTypes.Circle:
                            {
                                var theCircle = (ShapeCircle)theShape.Shape;
                                var tempBrush = DrawingConversions.MediaSolidColorBrush2DrawingSolidBrush(theCircle.FillBrush);
                                // Corner of the circle's bounding square with the smallest X and
                                // largest Y in real coordinates. The converted point is used as
                                // the ellipse's top-left, which lines up when the converter maps
                                // larger real Y to smaller pixel Y.
                                var tmpP = new Point(Convert.ToSingle(theCircle.Center.X - theCircle.Radius),
                                  Convert.ToSingle(theCircle.Center.Y + theCircle.Radius));
                                var thePoint = _coordConverter.RealToPixel_Point(tmpP);
                                var theSize = new Size(Convert.ToSingle(2 * theCircle.Radius),
                                  Convert.ToSingle(2 * theCircle.Radius));

                                try
                                {
                                    // Diameter in pixels; its Height alone selects the branch
                                    // below.
                                    szTmp = _coordConverter.RealToPixel_Size(theSize);

                                    // Circles under 2 pixels tall are drawn as fixed 2 by 2 dots,
                                    // once per exact position, with no on-screen test. For
                                    // example, a 1.3-pixel circle becomes 2 by 2, and a second
                                    // tiny circle at the same converted point is counted instead
                                    // of drawn.
                                    if (szTmp.Height < 2)
                                    {
                                        szTmp.Height = 2;
                                        szTmp.Width = 2;

                                        if (!DoubleRef.Search(thePoint.X, thePoint.Y, ref dblTmpRef))
                                        {
                                            DoubleRef.Insert(thePoint.X, thePoint.Y, 1);
                                            // Convert.ToInt16 rounds and throws OverflowException
                                            // outside -32768 to 32767; the catch below logs it and
                                            // the circle is not drawn.
                                            g.FillEllipse(tempBrush, Convert.ToInt16(thePoint.X),
                                                Convert.ToInt16(thePoint.Y),
                                                Convert.ToInt16(szTmp.Width), Convert.ToInt16(szTmp.Height));
                                            tinyCounter++;
                                        }
                                        else
                                        {
                                            countCircleBoring++;
                                        }
                                    }
                                    else if (thePoint.X >= (0 - szTmp.Width) &&
                                      thePoint.X <= (bitmapSize.Width + szTmp.Width)
                                      && thePoint.Y >= (0 - szTmp.Width) && thePoint.Y <= (bitmapSize.Height + szTmp.Width))

                                    {
                                        // Larger circles are drawn only when their top-left lies
                                        // within one diameter outside the bitmap. With an 800 by
                                        // 600 bitmap and a 10-pixel circle, X must be from -10 to
                                        // 810 and Y from -10 to 610. Width is used as the margin
                                        // on both axes.
                                        g.FillEllipse(tempBrush, Convert.ToInt16(thePoint.X),
                                            Convert.ToInt16(thePoint.Y),
                                            Convert.ToInt16(szTmp.Width), Convert.ToInt16(szTmp.Height));
                                        countCircleBigEnough++;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    Telemetry.TrackException(exc);
                                    Console.WriteLine(exc.Message);
                                }
                            }
                            break;
                        case ShapeTypes.Line:
                            {
                                var theLine = (ShapeLine)theShape.Shape;
                                // LineWidth is in real units and is converted as a square to get a
                                // pen width in pixels, raised to at least 1 so thin lines stay
                                // visible. For example, at 0.5 real units per pixel a width of 0.2
                                // becomes 0.4 pixels and is drawn at 1.
                                szTmp = _coordConverter.RealToPixel_Size(new Size(theLine.LineWidth, theLine.LineWidth));

                                // be safe with line width
                                if (szTmp.Width < 1)
                                {
                                    szTmp.Width = 1;
                                }
                                // Dash style and end cap are mapped from the shape's WPF-side
                                // settings through DrawingConversions. The pen is disposed after
                                // the try whether or not DrawLine threw, since the catch swallows
                                // the exception.
                                linePen = new Pen(DrawingConversions.MediaColor2DrawingColor(theLine.LineColor),
                                    Convert.ToSingle(szTmp.Width))
                                    {
                                        DashStyle = DrawingConversions.MediaDashStyle2DrawingDashStyle(theLine.Dash),
                                        EndCap = DrawingConversions.LineCap2PenLineCap(theLine.EndCap)
                                    };

                                     try
                                     {
                                        g.DrawLine(linePen, DrawingConversions.Point2PointF(
                                  _coordConverter.RealToPixel_Point(theLine.StartPoint)),
                                DrawingConversions.Point2PointF(_coordConverter.RealToPixel_Point(theLine.EndPoint)));
                                     }
                                     catch (Exception exc)
                                     {
                                         Telemetry.TrackException(exc);
                                         Console.WriteLine(exc.Message);
                                     }
                                linePen.Dispose();

                                break;
                            }
                        case ShapeTypes.Box:
                            {
                                var theBox = (ShapeBox)theShape.Shape;
                                // Boxes get the same minimum pen width but only a dash style, no
                                // end cap. The whole rectangle is converted to pixels in one call.
                                szTmp = _coordConverter.RealToPixel_Size(new Size(theBox.LineWidth, theBox.LineWidth));

                                // be safe with line width
                                if (szTmp.Width < 1)
                                {
                                    szTmp.Width = 1;
                                }
                                linePen = new Pen(DrawingConversions.MediaColor2DrawingColor(theBox.LineColor),
                                    Convert.ToSingle(szTmp.Width))
                                {
                                    DashStyle = DrawingConversions.MediaDashStyle2DrawingDashStyle(theBox.Dash)
                                };

                                try
                                {
                                    g.DrawRectangle(linePen, DrawingConversions.Rect2Rectangle(
                                  _coordConverter.RealToPixel_Rect(theBox.Rectangle)));
                                }
                                catch (Exception exc)
                                {
                                    Telemetry.TrackException(exc);
                                    Console.WriteLine(exc.Message);
                                }
                                linePen.Dispose();

                                break;
                            }
                        case ShapeTypes.Polyline:
                            {
                                var thePolyLine = (ShapePolyLine)theShape.Shape;
                                szTmp = _coordConverter.RealToPixel_Size
                                    (new Size(thePolyLine.LineWidth, thePolyLine.LineWidth));

                                // be safe with line width
                                if (szTmp.Width < 1)
                                {
                                    szTmp.Width = 1;
                                }
                                linePen = new Pen(DrawingConversions.MediaColor2DrawingColor(thePolyLine.LineColor),
                                    Convert.ToSingle(szTmp.Width))
                                    {
                                        DashStyle = DrawingConversions.MediaDashStyle2DrawingDashStyle(thePolyLine.Dash),
                                        EndCap = DrawingConversions.LineCap2PenLineCap(thePolyLine.EndCap)
                                    };

                                                try
                                                {
                                    // Each real point is converted to a pixel point and then to an
                                    // integer GDI+ point through DrawingConversions.
                                    var points = new System.Drawing.Point[thePolyLine.Points.Length];

                                    for (var i = 0; i < thePolyLine.Points.Length; i++)
                                    {
                                        points[i] = DrawingConversions.Point2MediaDrawingPoint(
                                      _coordConverter.RealToPixel_Point(thePolyLine.Points[i]));
                                    }
                                    // DrawCurve draws a cardinal spline through the points using
                                    // the shape's Tension; a tension of 0 gives straight segments
                                    // between points.
                                    g.DrawCurve(linePen, points, thePolyLine.Tension);
                                                }
                                                catch (Exception exc)
                                                {
                                                     Telemetry.TrackException(exc);
                                                    Console.WriteLine(exc.Message);
                                                }
                                linePen.Dispose();

                                break;
                            }
                        case ShapeTypes.PolygonFromPolyLine:
                            {
                                var thePolyLine = (ShapePolyLine)theShape.Shape;
                                szTmp = _coordConverter.RealToPixel_Size
                                    (new Size(thePolyLine.LineWidth, thePolyLine.LineWidth));

                                // be safe with line width
                                if (szTmp.Width < 1)
                                {
                                    szTmp.Width = 1;
                                }
                                linePen = new Pen(DrawingConversions.MediaColor2DrawingColor(thePolyLine.LineColor),
                                    Convert.ToSingle(szTmp.Width))
                                    {
                                        DashStyle = DrawingConversions.MediaDashStyle2DrawingDashStyle(thePolyLine.Dash),
                                        EndCap = DrawingConversions.LineCap2PenLineCap(thePolyLine.EndCap)
                                    };

                                try
                                {
                                    var points = new System.Drawing.Point[thePolyLine.Points.Length];

                                    for (var i = 0; i < thePolyLine.Points.Length; i++)
                                    {
                                        points[i] = DrawingConversions.Point2MediaDrawingPoint(
                                      _coordConverter.RealToPixel_Point(thePolyLine.Points[i]));
                                    }

                                    // DrawPolygon joins the last point back to the first, so the
                                    // outline is closed even when the polyline's ends differ.
                                    g.DrawPolygon(linePen, points);
                                }
                                catch (Exception exc)
                                {
                                     Telemetry.TrackException(exc);
                                    Console.WriteLine(exc.Message);
                                }

                                linePen.Dispose();

                                break;
                            }

                        case ShapeTypes.FilledPolygonFromPolyLine:
                            {
                                var thePolyLine = (ShapePolyLine)theShape.Shape;
                                szTmp = _coordConverter.RealToPixel_Size(new Size(thePolyLine.LineWidth, thePolyLine.LineWidth));
                                if (szTmp.Width < 1)
                                {
                                    szTmp.Width = 1;
                                }
                                // The fill uses the polyline's LineColor as its color, and no
                                // outline is drawn.
                                brush = new SolidBrush(DrawingConversions.MediaColor2DrawingColor(thePolyLine.LineColor));

                                try
                                {
                                    var points = new System.Drawing.Point[thePolyLine.Points.Length];

                                    for (var i = 0; i < thePolyLine.Points.Length; i++)
                                    {
                                        points[i] = DrawingConversions.Point2MediaDrawingPoint(
                      _coordConverter.RealToPixel_Point(thePolyLine.Points[i]));
                                    }

                                    g.FillPolygon(brush, points);
                                }
                                catch (Exception exc)
                                {
                                    Telemetry.TrackException(exc);
                                    Console.WriteLine(exc.Message);
                                }

                                brush.Dispose();

                                break;
                            }
                        case ShapeTypes.PolygonWithHolesFromPolyLine:
                            {
                                var thePolyLine = (ShapePolyLineWithHoles)theShape.Shape;
                                // Fill color again comes from LineColor, while the outline is a
                                // 1-pixel black pen whatever the shape's colors.
                                brush = new SolidBrush(DrawingConversions.MediaColor2DrawingColor(thePolyLine.LineColor));

                                var p = new GraphicsPath();
                                try
                                {
                                    for (var i = 0; i < thePolyLine.PolyParts.Count; i++)
                                    {
                                        // Rings whose stored area does not exceed one pixel's real
                                        // area are left out of the path. PolyPartsAreas must line
                                        // up index by index with PolyParts.
                                        if (thePolyLine.PolyPartsAreas[i] > realLineWidthArea)
                                        {
                                            var k = thePolyLine.PolyParts[i].Length;
                                            var points = new System.Drawing.Point[k];

                                            for (var j = 0; j < k; j++)
                                            {
                                                points[j] = DrawingConversions.Point2MediaDrawingPoint(
                                      _coordConverter.RealToPixel_Point(thePolyLine.PolyParts[i][j]));
                                            }

                                            p.AddPolygon(points);
                                        }
                                    }

                                    // FillPath uses the path's default alternate fill mode, so a
                                    // ring inside another ring is left unfilled, which produces
                                    // the holes. This case has try/finally but no catch, so an
                                    // exception here propagates out of drawShapes and
                                    // ReturnBitmap.
                                    g.FillPath(brush, p);
                                    g.DrawPath(new Pen(System.Drawing.Color.Black), p);
                                }
                                finally
                                {
                                    if (p != null)
                                    {
                                        p.Dispose();
                                    }
                                }

                                brush.Dispose();

                                break;
                            }
                        case ShapeTypes.Polygon:
                            {
                                var thePolygon = (ShapePolygon)theShape.Shape;

                                // be safe with line width
                                szTmp = _coordConverter.RealToPixel_Size(new Size(thePolygon.LineWidth, thePolygon.LineWidth));
                                if (szTmp.Width < 1)
                                {
                                    szTmp.Width = 2;
                                }

                                brush = new SolidBrush(DrawingConversions.MediaColor2DrawingColor(thePolygon.FillColor));
                                // The pixel size of the polygon's bounding box decides whether it
                                // is drawn as a full polygon or as a single dot.
                                szTmp = _coordConverter.RealToPixel_Size(thePolygon.BoundingBox.Size);

                                try
                                {
                                    // When the box is at most 1 pixel in both directions, one
                                    // pixel at the box's center is filled instead, once per exact
                                    // converted position, sharing the point tree with tiny
                                    // circles. For example, a 0.6 by 0.8 pixel box draws one
                                    // pixel, while a 0.6 by 1.5 box takes the full polygon path.
                                    if ((szTmp.Height <= 1) && (szTmp.Width <= 1))
                                    {
                                        var thePPoint = new Point(thePolygon.BoundingBox.X + (thePolygon.BoundingBox.Width / 2),
                                            thePolygon.BoundingBox.Y + (thePolygon.BoundingBox.Height / 2));
                                        var thePoint = _coordConverter.RealToPixel_Point(thePPoint);
                                        if (!DoubleRef.Search(thePoint.X, thePoint.Y, ref dblTmpRef))
                                        {
                                            DoubleRef.Insert(thePoint.X, thePoint.Y, 1);
                                            g.FillRectangle(brush, Convert.ToInt16(thePoint.X),
                                                Convert.ToInt16(thePoint.Y), 1, 1);
                                            tinyCounter++;
                                        }
                                        else
                                        {
                                            countCircleBoring++;
                                        }
                                    }
                                    else
                                    {
                                        var points = new System.Drawing.Point[thePolygon.Points.Length];

                                        for (var i = 0; i < thePolygon.Points.Length; i++)
                                        {
                                            points[i] = DrawingConversions.Point2MediaDrawingPoint(
                                        _coordConverter.RealToPixel_Point(thePolygon.Points[i]));
                                        }

                                        // Larger polygons are filled without an outline and
                                        // without any check that they fall inside the bitmap.
                                        g.FillPolygon(brush, points);
                                        realCounter++;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    Telemetry.TrackException(exc);
                                    Console.WriteLine(exc.Message);
                                }
                                brush.Dispose();

                                break;
                            }
                    }
                }
                DoubleRef = null;
                htShapes.Clear();
                htShapes = null;
                linePen = null;
                brush = null;
            }
        }
        #endregion
    }
}
