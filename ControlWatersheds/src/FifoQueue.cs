using System.Collections.Generic;
using System.Linq;

namespace ControlWatersheds
{
    /// <summary>
    /// A first-in, first-out queue of pixels used for the breadth-first steps of the immersion
    /// segmentation.
    /// </summary>
    public class FifoQueue
    {
        #region Fields

        private List<WatershedPixel> queue = new List<WatershedPixel>();

        /// <summary>
        /// Gets the number of entries in the fifo queue.
        /// </summary>
        public int Count
        {
            get { return queue.Count; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Adds an entry to the fifo queue.
        /// </summary>
        /// <param name="p"></param>
        public void AddToEnd(WatershedPixel p)
        {
            queue.Add(p);
        }

        /// <summary>
        /// Removes an item from the fifo queue.
        /// </summary>
        /// <returns></returns>
        public WatershedPixel RemoveAtFront()
        {
            // Throws if the queue is empty. Removing index 0 moves every remaining entry, so each
            // removal costs time in proportion to the queue length.
            WatershedPixel front = queue[0];
            queue.RemoveAt(0);
            return front;
        }

        /// <summary>
        /// Gets a value indicating whether the queue is empty.
        /// </summary>
        public bool IsEmpty
        {
            get { return queue.Count == 0; }
        }

        /// <summary>
        /// Clears the fifo queue.
        /// </summary>
        public void Clear()
        {
            queue.Clear();
        }
        #endregion

    }

}
