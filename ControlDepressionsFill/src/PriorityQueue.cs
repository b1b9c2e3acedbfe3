/*
 * Priority queue that groups items by priority in a SortedDictionary. Priorities stay in ascending
 * order, and items of equal priority come out first in, first out. Count tracks items across all
 * buckets. Dequeue and Peek scan from the lowest priority to the first non-empty bucket, while
 * Dequeue(T) takes from a named priority.
 */
using System;
using System.Collections.Generic;

namespace ControlDepressionsFill
{
    public class PriorityQueue<T, U>
    {
        private SortedDictionary<T, Queue<U>> storage
            = new SortedDictionary<T, Queue<U>>();

        public PriorityQueue()
        {

        }

        public bool IsEmpty
        {
            get { return Count == 0; }
        }

        public int Count { get; private set; }

        /// <summary>
        /// Buckets emptied here stay in storage and later calls skip them, whereas Dequeue(T)
        /// removes a bucket once it is empty.
        /// </summary>
        public U Dequeue()
        {
            if (IsEmpty)
            {
                throw new Exception("Please check that priorityQueue is not empty before dequeing");
            }
            foreach (Queue<U> q in storage.Values)
            {
                if (q.Count > 0)
                {
                    Count--;
                    return q.Dequeue();
                }
            }
            return default(U); //should not reach here
        }

        public U Peek()
        {
            if (IsEmpty)
            {
                throw new Exception("Please check that priorityQueue is not empty before dequeing");
            }
            foreach (Queue<U> q in storage.Values)
            {
                if (q.Count > 0)
                {
                    return q.Peek();
                }
            }
            return default(U);//should not reach here
        }


        /// <summary>
        /// Throws when no bucket exists for the priority, and removes the bucket after taking its
        /// last item.
        /// </summary>
        public U Dequeue(T priority)
        {
            if (storage.ContainsKey(priority))
            {
                var item = storage[priority].Dequeue();
                if (storage[priority].Count == 0)
                {
                    storage.Remove(priority);
                }
                Count--;
                return item;
            }
            else
            {
                throw new Exception("The priority you are looking for does not exist...");
            }

        }
        public void Enqueue(U item, T priority)
        {
            // A missing priority gets an empty bucket and the call repeats once, now taking the
            // else branch that adds the item and increments Count.
            if (!storage.ContainsKey(priority))
            {
                storage.Add(priority, new Queue<U>());
                this.Enqueue(item, priority);
            }
            else
            {
                storage[priority].Enqueue(item);
                Count++;
            }
        }

        /// <summary>
        /// Returns the smallest key whose queue still holds items, skipping queues already emptied by Dequeue().
        /// </summary>
        public T PriorityPeek()
        {
            if (IsEmpty)
            {
                throw new Exception("Please check that priorityQueue is not empty before dequeing");
            }
            foreach (KeyValuePair<T, Queue<U>> entry in storage)
            {
                if (entry.Value.Count > 0)
                {
                    return entry.Key;
                }
            }
            return default(T);
        }
    }
}
