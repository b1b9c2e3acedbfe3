using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Shapes;

namespace TwoDTree
{
    /// <summary>
    /// Finds the items whose bounding boxes meet an area. Items are kept in insertion order and their boxes are
    /// read at query time, so a box that changes after insertion is still found where it now is.
    /// </summary>
    public class QuadTree<T> where T : IExtent
    {
        private readonly List<T> _items = new List<T>();

        /// <param name="minLeafSize">Smallest cell worth splitting; the items are scanned whole, so it is not used.</param>
        /// <param name="maxNumberOfObjectsInLeaf">Items per cell before splitting; not used, as above.</param>
        /// <param name="sort">Query results come in insertion order either way.</param>
        public QuadTree(Size minLeafSize, int maxNumberOfObjectsInLeaf, bool sort)
        {
        }

        public void Insert(T item)
        {
            _items.Add(item);
        }

        public List<T> Query(Rect area)
        {
            return _items.Where(item => area.IntersectsWith(item.BoundingBox)).ToList();
        }
    }
}
