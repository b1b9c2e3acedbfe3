/*
 * A priority queue built on a SortedDictionary of FIFO buckets: the lowest key is served first,
 * and items sharing a key come out in insertion order. Count is tracked apart from the buckets.
 * The parameterless Dequeue leaves emptied buckets in place, so Peek, Dequeue and PriorityPeek
 * scan past them to the first non-empty bucket. Each of those read methods throws when the queue
 * is empty.
 */
using System;
using System.Collections.Generic;

namespace ControlDepressions
{
    public class PriorityQueue<T, U>
    {
        private SortedDictionary<T, Queue<U>> storage = new SortedDictionary<T, Queue<U>>();

        //this section is QoL not very necessary for the algorithm.
        public bool IsEmpty
        {
            get
            {
                return Count == 0;
            }
        }

        public int Count
        {
            get; private set;
        }

        public U Dequeue()
        {
            if (IsEmpty)
                throw new Exception("Please check that priorityQueue is not empty before dequeing");

            // Keys enumerate in ascending order, so the first non-empty bucket holds the lowest
            // priority.
            foreach (var queue in storage.Values)
            {
                if (queue.Count > 0)
                {
                    Count--;
                    return queue.Dequeue();
                }

            }

            return default(U);
        }

        public U Peek()
        {
            if (IsEmpty)
                throw new Exception("Please check that priorityQueue is not empty before dequeing");

            foreach (var queue in storage.Values)
            {
                if (queue.Count > 0)
                    return queue.Peek();
            }
            return default(U);
        }

        public U Dequeue(T priority)
        {
            // Takes from one exact key and, unlike the parameterless Dequeue, deletes that bucket
            // once it is empty; an absent key throws.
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
            else { throw new Exception("The priority you are looking for does not exist..."); }
        }

        public void Enqueue(U item, T priority)
        {
            // A new key first gets an empty bucket, then the method calls itself once, which takes
            // the else branch to store the item and increment Count.
            if (!storage.ContainsKey(priority))
            {
                storage.Add(priority, new Queue<U>());
                Enqueue(item, priority);
            }
            else
            {
                storage[priority].Enqueue(item);
                Count++;
                return;
            }
        }

        /// <summary>
        /// Returns the lowest key whose bucket still holds items.
        /// </summary>
        public T PriorityPeek()
        {
            if(IsEmpty)
                throw new Exception("Please check that priorityQueue is not empty before dequeing");

            foreach (var priority in storage.Keys)
            {
                if (storage[priority].Count > 0)
                    return priority;
            }
            return default(T);
        }
    }
}
