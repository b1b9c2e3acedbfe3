/*
 * Holds ordered, in-memory collections of map shapes that an overlay editor positions and styles
 * after creating them. ShapeList takes mixed IShape kinds, and its public style fields supply the
 * defaults for its id-only Add overloads. TextList and LineList hold only ShapeText or only
 * ShapeArrow. Every shape is built at the origin with zero extent, so the owner must set its
 * geometry before it shows anything useful. In all three classes FindById is a linear scan, Remove
 * pops from the end, and GetList hands out the live backing list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Shapes;

namespace ControlOverlays
{
    internal class ShapeList
    {
        /// <summary>
        /// Entries stay in insertion order, so an index matches the order of the Add calls; the
        /// indexer throws for an index outside 0..Count-1.
        /// </summary>
        private readonly List<IShape> _list = new List<IShape>();

        /// <summary>
        /// These style fields are read when an id-only Add overload runs. Assigning a new value
        /// later leaves shapes already in the list unchanged.
        /// </summary>
        public Color LineColor = Colors.Blue;
        public SolidColorBrush FillBrush = new SolidColorBrush(Colors.LightBlue);
        public SolidColorBrush LineBrush = new SolidColorBrush(Colors.Blue);
        public float LineThickness = 1f;
        public float Radius = 3f;
        public double TextOffset = 0.0;
        public double TextOffsetAngle = 0.0;
        public Color TextColor = Colors.Black;
        public double TextSize = 10.0;
        public Typeface TextTypeface = new Typeface("Arial");
        public DashStyle LineDashStyle = DashStyles.Solid;
        public bool ArrowAtStart = false;
        public bool ArrowAtEnd = false;

        public IShape this[int index] => _list[index];

        public void AddLine(int id)
        {
            // Forwards the current style fields, including both arrow flags, to the full overload.
            AddLine(LineColor, LineThickness, LineDashStyle, ArrowAtStart, ArrowAtEnd, id);
        }

        public void AddLine(Color lineColor, double lineThickness, DashStyle dashStyle, int id)
        {
            AddLine(lineColor, lineThickness, dashStyle, false, false, id);
        }

        public void AddLine(Color lineColor, double lineThickness, DashStyle dashStyle, bool arrowAtStart, bool arrowAtEnd, int id)
        {
            // Start and end are both (0,0), so the arrow is degenerate until its owner sets
            // StartPoint and EndPoint.
            ShapeArrow line = new ShapeArrow(new Point(0, 0), new Point(0, 0), lineColor, lineThickness, dashStyle, arrowAtStart, arrowAtEnd, null, id);

            _list.Add(line);
        }

        public void AddText(int id)
        {
            AddText("", TextColor, TextSize, id);
        }

        public void AddText(string text, Color color, double size, int id)
        {
            // Offset and OffsetAngle are copied from TextOffset and TextOffsetAngle at this
            // moment.
            ShapeText textShape = new ShapeText(new Point(0, 0), text, color, null, size)
            {
                Id = id,
                Offset = TextOffset,
                OffsetAngle = TextOffsetAngle
            };

            _list.Add(textShape);
        }

        public void AddCircle(int id)
        {
            AddCircle(FillBrush, LineBrush, LineThickness, id);
        }

        public void AddCircle(SolidColorBrush fillBrush, SolidColorBrush lineBrush, float lineThickness, int id)
        {
            // The constructor gets radius 0, and the initializer then replaces it with the Radius
            // field.
            ShapeCircle circle = new ShapeCircle(new Point(0, 0), 0, fillBrush, lineBrush, lineThickness, null, id)
            {
                Radius = Radius
            };

            _list.Add(circle);
        }

        public void AddPoint(int id)
        {
            // Uses fixed defaults (a 2.0 box filled light blue) rather than the style fields
            // above.
            AddPoint(PointTypes.Box, 2.0, Brushes.LightBlue, id);
        }

        public void AddPoint(PointTypes type, double size, SolidColorBrush fill, int id)
        {
            // The outline is always black at 0.5 thickness, whatever fill is passed.
            ShapePoint point = new ShapePoint(type, size, fill, id)
            {
                LineBrush = Brushes.Black,
                LineThickness = 0.5
            };

            _list.Add(point);
        }

        public void AddArc(int id)
        {
            AddArc(LineBrush, LineThickness, LineDashStyle, id);
        }

        public void AddArc(SolidColorBrush lineBrush, double lineThickness, DashStyle dashStyle, int id)
        {
            // Center, radius and both angles start at zero, and the id is set through the
            // initializer; the arc is invisible until those are assigned.
            ShapeCircleArc arc = new ShapeCircleArc(new Point(0, 0), 0, 0, 0, lineBrush, lineThickness, null)
            {
                Id = id
            };

            _list.Add(arc);
        }

        public void Clear()
        {
            _list.Clear();
        }

        public int Count => _list.Count;

        /// <summary>
        /// Scans in insertion order, so with duplicate ids the earliest shape wins; returns null
        /// when no shape has the id.
        /// </summary>
        public IShape FindById(int id)
        {
            foreach (IShape shape in _list)
            {
                if (shape.Id == id)
                {
                    return shape;
                }
            }
            return null;
        }

        // returns the actual list
        public List<IShape> GetList()
        {
            // Callers that add to or remove from this list change the ShapeList itself.
            return _list;
        }

        // returns sublist of specified size
        public List<IShape> GetList(int first)
        {
            // first must lie between 0 and Count, because List.GetRange throws ArgumentException
            // otherwise. The result is a new list holding the same shape references.
            return _list.GetRange(0, first);
        }

        public void Remove()
        {
            Remove(1);
        }

        public void Remove(int count)
        {
            // Removes up to count shapes from the end and stops early once the list is empty. A
            // count of zero or less removes nothing; for example, count 3 on a two-item list
            // removes both and then exits.
            while (count-- > 0)
            {
                if (_list.Count <= 0) break;
                _list.RemoveAt(_list.Count - 1);
            }
        }
    }

    /// <summary>
    /// Typed list of text shapes with no style defaults; every Add takes explicit values or a
    /// ready-made shape.
    /// </summary>
    internal class TextList
    {
        private readonly List<ShapeText> _list = new List<ShapeText>();

        public ShapeText this[int index] => _list[index];

        public void Add(string text, Color color, double size, int id)
        {
            // Unlike ShapeList.AddText, no Offset or OffsetAngle is set here, so those keep the
            // ShapeText defaults.
            ShapeText textShape = new ShapeText(new Point(0, 0), text, color, null, size) { Id = id };

            Add(textShape);
        }

        public void Add(ShapeText textShape)
        {
            _list.Add(textShape);
        }

        public void Clear()
        {
            _list.Clear();
        }

        public int Count => _list.Count;

        /// <summary>
        /// Returns the first text with a matching id, or null.
        /// </summary>
        public ShapeText FindById(int id)
        {
            foreach (ShapeText text in _list)
            {
                if (text.Id == id)
                {
                    return text;
                }
            }
            return null;
        }

        // returns the actual list
        public List<ShapeText> GetList()
        {
            return _list;
        }

        public void Remove()
        {
            Remove(1);
        }

        public void Remove(int count)
        {
            while (count-- > 0)
            {
                if (_list.Count <= 0) break;
                // Trims from the end, so the indices of the remaining texts do not change.
                _list.RemoveAt(_list.Count - 1);
            }
        }
    }

    /// <summary>
    /// Typed list of arrow shapes, filled either with degenerate arrows at the origin or with
    /// arrows built elsewhere.
    /// </summary>
    internal class LineList
    {
        private readonly List<ShapeArrow> _list = new List<ShapeArrow>();

        public ShapeArrow this[int index] => _list[index];

        public void Add(Color lineColor, double lineThickness, DashStyle dashStyle, int id)
        {
            // Forwards with no arrowheads at either end.
            Add(lineColor, lineThickness, dashStyle, false, false, id);
        }

        public void Add(Color lineColor, double lineThickness, DashStyle dashStyle, bool arrowAtStart, bool arrowAtEnd, int id)
        {
            ShapeArrow line = new ShapeArrow(new Point(0, 0), new Point(0, 0), lineColor, lineThickness, dashStyle, arrowAtStart, arrowAtEnd, null, id);
            Add(line);
        }

        public void Add(ShapeArrow line)
        {
            _list.Add(line);
        }

        public void Clear()
        {
            _list.Clear();
        }

        public int Count => _list.Count;

        /// <summary>
        /// Returns the first arrow with a matching id, or null.
        /// </summary>
        public ShapeArrow FindById(int id)
        {
            foreach (ShapeArrow line in _list)
            {
                if (line.Id == id)
                {
                    return line;
                }
            }
            return null;
        }

        public void Remove()
        {
            Remove(1);
        }

        public void Remove(int count)
        {
            while (count-- > 0)
            {
                if (_list.Count <= 0) break;
                _list.RemoveAt(_list.Count - 1);
            }
        }

        // returns the actual list
        public List<ShapeArrow> GetList()
        {
            // Callers get the backing list, not a copy.
            return _list;
        }
    }
}
