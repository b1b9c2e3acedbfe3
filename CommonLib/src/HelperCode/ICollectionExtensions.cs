using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonLib.HelperCode
{
    public static class ICollectionExtensions
    {
        /// <summary>
        /// Makes target hold the same items as source, keeping target's existing order. Returns
        /// true when anything was added or removed. Duplicates in target are both removed only if
        /// absent from source.
        /// </summary>
        public static bool SyncWith<T>(this ICollection<T> target, IEnumerable<T> source)
        {
            bool result = false;

            // temporary list, to avoid modifying the collection while
            // iterating over it
            var itemsToRemove = new List<T>();
            foreach (var item in target)
            {
                // if there is an item in the Target but not in the Source
                if (!source.Contains(item))
                {
                    // mark it for removal
                    itemsToRemove.Add(item);
                    // yes there was a Change made
                    result = true;
                }
            }

            // now that we finish with the first iteration,
            // lets perform the actual removing
            target.RemoveAll(itemsToRemove);

            // source is enumerated more than once, so it must yield the same items each time.
            foreach (var item in source)
            {
                if (!target.Contains(item))
                {
                    target.Add(item);
                    // yes Hermione, there was a change made
                    result = true;
                }
            }

            return result;
        }
    }
}
