/*
 * Presents several ObservableCollection<T> instances as one flat list and a single change
 * notifier. Sub-collections are kept in order in a private list, and indexing, IndexOf, CopyTo and
 * enumeration walk them in that order. Each of these adds the counts of earlier sub-collections to
 * turn a combined index into a local one, or a local index into a combined one. The class
 * subscribes to each added sub-collection's CollectionChanged and re-raises its changes with
 * indices shifted into the combined view. Item edits must therefore go through the
 * sub-collections, because the item-level Add, Insert, RemoveAt and Remove throw
 * NotImplementedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace CommonLib.HelperCode
{
    public sealed class CompositeObservableCollection<T> : NotifyPropertyChanged, INotifyCollectionChanged, IList<T>
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Ordered sub-collections: their order defines the combined index, and every entry is
        /// subscribed to through onSubCollectionChanged.
        /// </summary>
        private readonly List<ObservableCollection<T>> collections =
            new List<ObservableCollection<T>>();

        /// <summary>
        /// Recomputed on each read by summing sub-collection counts, so it is always current but
        /// costs one pass over the list.
        /// </summary>
        public int Count => collections.Sum(c => c.Count);
        public bool IsReadOnly => throw new NotImplementedException();


        public T this[int index]
        {
            get
            {
                // endIndex is the combined index where the current sub-collection starts. For
                // counts 3 and 2 and index 4, the check 4 < 3 fails and endIndex becomes 3; then 4
                // < 5 holds and the second collection's item 1 is returned. An index at or beyond
                // Count throws.
                var endIndex = 0;
                foreach (var c in collections)
                {
                    if (index < endIndex + c.Count) return c[index - endIndex];
                    endIndex += c.Count;
                }

                throw new ArgumentOutOfRangeException();
            }
            set
            {
                // Finds the same slot and assigns through the owning sub-collection, which raises
                // its own Replace that onSubCollectionChanged then forwards.
                var endIndex = 0;
                foreach (var c in collections)
                {
                    if (index < endIndex + c.Count)
                    {
                        c[index - endIndex] = value;
                        return;
                    }
                    endIndex += c.Count;
                }

                throw new ArgumentOutOfRangeException();
            }
        }

        public void Add(params ObservableCollection<T>[] subCollections)
        {
            // Appends each sub-collection in argument order; a null or already-present one throws
            // at its turn, and sub-collections added earlier in the same call stay in place.
            foreach (var collection in subCollections)
            {
                if (collection == null) throw new ArgumentNullException("subCollection");
                if (collections.Contains(collection)) throw new KeyNotFoundException("Already contains this list.");

                collections.Add(collection);

                // Empty collections raise no event; otherwise the whole collection is reported as
                // the added items, with no starting index.
                if (collection.Any())
                    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Add, collection));

                // From here on, changes inside this collection are forwarded by
                // onSubCollectionChanged.
                collection.CollectionChanged += onSubCollectionChanged;
            }
        }

        public void Remove(params ObservableCollection<T>[] subCollections)
        {
            foreach (var collection in subCollections)
            {
                if (collection == null)
                    throw new ArgumentNullException("subCollection");
                // A Remove event is raised only when the collection was actually in the list and
                // is non-empty.
                if (collections.Remove(collection))
                    if (collection.Any())
                        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                            NotifyCollectionChangedAction.Remove, collection));

                collection.CollectionChanged -= onSubCollectionChanged;
            }
        }

        public void Insert(int index, ObservableCollection<T> subCollection)
        {
            if (subCollection == null) throw new ArgumentNullException(nameof(subCollection));
            if (collections.Contains(subCollection)) throw new KeyNotFoundException("Already contains this list.");

            // Placing the sub-collection at position index shifts the combined indices of items in
            // every later sub-collection by its count.
            collections.Insert(index, subCollection);

            if (subCollection.Any())
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Add, subCollection));

            subCollection.CollectionChanged += onSubCollectionChanged;
        }

        private void onSubCollectionChanged(object source, NotifyCollectionChangedEventArgs args)
        {
            // Add, Remove and Replace are re-raised with their starting index shifted by offsetOf;
            // Reset is passed through unchanged.
            switch (args.Action)
            {
                case NotifyCollectionChangedAction.Add:

                    // Forwarded args carry indices offset into the combined view.
                    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Add, args.NewItems, args.NewStartingIndex + offsetOf(source)));
                    onPropertyChanged(nameof(Count));
                    break;
                case NotifyCollectionChangedAction.Remove:
                    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Remove, args.OldItems, args.OldStartingIndex + offsetOf(source)));
                    onPropertyChanged(nameof(Count));
                    break;
                case NotifyCollectionChangedAction.Reset:
                    CollectionChanged?.Invoke(this, args);
                    onPropertyChanged(nameof(Count));
                    break;
                // Moving an item in any sub-collection throws from inside that
                // collection's notification.
                case NotifyCollectionChangedAction.Replace:
                    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                        NotifyCollectionChangedAction.Replace, args.NewItems, args.OldItems, args.NewStartingIndex + offsetOf(source)));
                    break;
                case NotifyCollectionChangedAction.Move:
                    throw new NotImplementedException();
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Sums the counts of the sub-collections before source, matching by reference; counts 3
        /// and 2 give an offset of 3 for the second. If source is not found, the total count is
        /// returned.
        /// </summary>
        private int offsetOf(object source)
        {
            var offset = 0;
            foreach (var c in collections)
            {
                if (ReferenceEquals(c, source)) return offset;
                offset += c.Count;
            }

            return offset;
        }

        /// <summary>
        /// Returns the first match in list order, so an item at local index 0 of the second
        /// collection, after one of count 3, gives 3.
        /// </summary>
        public int IndexOf(T item)
        {
            var offset = 0;
            foreach (var c in collections)
            {
                var index = c.IndexOf(item);
                if (index != -1) return index + offset;

                offset += c.Count;
            }

            return -1;
        }

        [Obsolete("Not implemented")]
        public void Insert(int index, T item)
        {
            throw new NotImplementedException();
        }

        [Obsolete("Not implemented")]
        public void RemoveAt(int index)
        {
            throw new NotImplementedException();
        }

        [Obsolete("Not implemented")]
        public void Add(T item)
        {
            throw new NotImplementedException();
        }

        public void Clear()
        {
            // Unsubscribing first stops former sub-collections from forwarding later changes; a
            // Reset is raised even when nothing was held.
            foreach (var c in collections) c.CollectionChanged -= onSubCollectionChanged;
            collections.Clear();
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool Contains(T item)
        {
            return collections?.Any(c => c.Contains(item)) == true;
        }

        public bool Contains(ObservableCollection<T> item)
        {
            return collections?.Contains(item) == true;
        }


        /// <summary>
        /// Copies the sub-collections back to back starting at arrayIndex, so the array needs Count
        /// free slots from that position.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex)
        {
            var indexOffset = 0;
            foreach (var c in collections)
            {
                c.CopyTo(array, arrayIndex + indexOffset);
                indexOffset += c.Count;
            }
        }

        [Obsolete("Not implemented")]
        public bool Remove(T item)
        {
            throw new NotImplementedException();
        }


        public IEnumerator<T> GetEnumerator()
        {
            // SelectMany flattens the sub-collections lazily, in list order.
            return collections.SelectMany(c => c).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return collections.SelectMany(c => c).GetEnumerator();
        }
    }
}
