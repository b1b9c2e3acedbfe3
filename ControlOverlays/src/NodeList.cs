/*
 * Keeps an ordered list of draggable map points whose names encode their position: each name is
 * the prefix given to the constructor, then "Node", then the list index at the moment of adding.
 * GetIndexByName reverses that encoding without searching the list, and the string indexer depends
 * on it. The name stays in step with the position only because removal happens from the end and
 * Clear empties everything.
 */
using Mapper.HelperCode;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ControlOverlays
{
    public class NodeList
    {
        private readonly List<DraggablePoint> _list = new List<DraggablePoint>();
        /// <summary>
        /// The constructor overwrites this value, so name encoding and decoding use whatever prefix
        /// the caller supplied.
        /// </summary>
        private readonly string _namePrefix = string.Empty;

        public NodeList(string namePrefix)
        {
            _namePrefix = namePrefix;
        }

        public DraggablePoint this[int index] => _list[index];

        public DraggablePoint this[string name]
        {
            get
            {
                int index = GetIndexByName(name);
                if (index < 0)
                {
                    return null;
                }
                return _list[index];
            }
        }

        /// <summary>
        /// Parses the text after prefix plus the four characters of "Node". With prefix "L1",
        /// "L1Node3" yields 3. The prefix text itself is not compared, and a name no longer than
        /// prefix plus four, such as "L1Node", returns -1.
        /// </summary>
        public int GetIndexByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return -1;
            }
            int prefixLength = _namePrefix.Length + 4;
            if (name.Length <= prefixLength)
            {
                return -1;
            }
            int index;
            // A suffix that is not an integer gives -1. A parsed index is not checked against
            // Count, so the string indexer can still throw for a name beyond the list.
            return !int.TryParse(name.Substring(prefixLength), out index) ? -1 : index;
        }

        public string Add(DraggablePointTypes pointType, System.Windows.Media.Color fillColor, double size)
        {
            // Uses the default tooltip text.
            return Add(pointType, fillColor, size, "Click and drag (right-click to delete)");
        }

        public string Add(DraggablePointTypes pointType, System.Windows.Media.Color fillColor, double size, string tooltip)
        {
            // Width and height are both set to size, so the point is square in pixels.
            DraggablePoint point = new DraggablePoint
            {
                DisplayName = false,
                PointToolTip = tooltip,
                DraggablePointType = pointType,
                FillColor = fillColor,
                PixelWidth = size,
                PixelHeight = size
            };

            Add(point);
            return point.PointName;
        }

        public string Add(DraggablePoint node)
        {
            // The new node's index is the current Count, so on an empty list the first node is
            // named prefix + "Node0".
            int index = _list.Count;
            // Assigning PointName here replaces any name the caller set.
            node.PointName = _namePrefix + "Node" + index.ToString();
            _list.Add(node);
            return node.PointName;
        }

        public void Clear()
        {
            _list.Clear();
        }

        public int Count => _list.Count;

        // returns the actual list
        public List<DraggablePoint> GetList()
        {
            // Callers get the backing list, not a copy.
            return _list;
        }

        // returns the first count items
        public List<DraggablePoint> GetList(int count)
        {
            // For count at or above Count the live list itself is returned, otherwise a copy of
            // the first count items. A negative count makes GetRange throw.
            return count >= _list.Count ? _list : _list.GetRange(0, count);
        }

        public void Remove()
        {
            Remove(1);
        }

        public void Remove(int count)
        {
            // Pops from the end, so every remaining node keeps a name that matches its index.
            while (count-- > 0)
            {
                if (_list.Count <= 0) break;
                _list.RemoveAt(_list.Count - 1);
            }
        }
    }
}
