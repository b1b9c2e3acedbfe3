/*
 * Wraps an inner Dictionary<TKey, TValue> and raises CollectionChanged and PropertyChanged after
 * each write, while reads are forwarded unchanged. Add and Remove raise an item-level notice plus
 * Count, Values and Keys property notices. The indexer setter goes through upsert, which raises
 * Add or Replace, or through Remove when given null. Clear, HasChanged and EndTransaction raise
 * Reset. Each notifier first checks the transaction flag: between BeginTransaction and
 * EndTransaction, notices are dropped and only a pending flag is set, and EndTransaction turns
 * that flag into one Reset.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace System.Collections.ObjectModel
{
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, ICollection<KeyValuePair<TKey, TValue>>, IEnumerable<KeyValuePair<TKey, TValue>>, IEnumerable, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private const string KEYSNAME = "Keys";

        /// <summary>
        /// Backing delegate for the custom event accessors, which let subscriptions be counted and
        /// combined under the lock.
        /// </summary>
        private NotifyCollectionChangedEventHandler _collectionChanged;

        /// <summary>
        /// AddRange can replace this instance, and its cast requires a Dictionary&lt;TKey,
        /// TValue&gt;, which every constructor here creates.
        /// </summary>
        protected IDictionary<TKey, TValue> Dictionary { get; private set; }

        private readonly object _lockThis = new object();

        public ObservableDictionary()
        {
            Dictionary = new Dictionary<TKey, TValue>();
        }

        public ObservableDictionary(TKey key, TValue value)
        {
            Dictionary = new Dictionary<TKey, TValue>() { { key, value } };
        }

        public ObservableDictionary(int capacity, TKey key, TValue value)
        {
            Dictionary = new Dictionary<TKey, TValue>(capacity) { { key, value } };
        }

        /// <summary>
        /// The entries are copied, so later changes to the passed dictionary don't reach this one.
        /// </summary>
        public ObservableDictionary(IDictionary<TKey, TValue> dictionary)
        {
            Dictionary = new Dictionary<TKey, TValue>(dictionary);
        }

        public ObservableDictionary(IEqualityComparer<TKey> comparer)
        {
            Dictionary = new Dictionary<TKey, TValue>(comparer);
        }

        public ObservableDictionary(int capacity)
        {
            Dictionary = new Dictionary<TKey, TValue>(capacity);
        }

        public ObservableDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
        {
            Dictionary = new Dictionary<TKey, TValue>(dictionary, comparer);
        }

        public ObservableDictionary(int capacity, IEqualityComparer<TKey> comparer)
        {
            Dictionary = new Dictionary<TKey, TValue>(capacity, comparer);
        }

        /// <summary>
        /// The inner Add runs first, so a duplicate key throws before any notice. Keys gets
        /// PropertyChanged twice: once inside onCollectionChanged and once again below.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            Dictionary.Add(key, value);
            onCollectionChanged(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value));
            OnPropertyChanged("Count");
            OnPropertyChanged("Values");
            OnPropertyChanged(KEYSNAME);
        }

        /// <summary>
        /// A null key gives false here instead of the inner dictionary's exception.
        /// </summary>
        public bool ContainsKey(TKey key)
        {
            if (key == null)
            {
                return false;
            }
            return Dictionary.ContainsKey(key);
        }

        public bool Remove(TKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            TValue removedValue;
            // The value is read before removal so the Remove notice can carry it; for an absent
            // key it stays default, but then removed is false and nothing is raised.
            Dictionary.TryGetValue(key, out removedValue);
            bool removed = Dictionary.Remove(key);
            if (removed)
            {
                onCollectionChanged(NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>(key, removedValue));
                OnPropertyChanged("Count");
                OnPropertyChanged("Values");
                OnPropertyChanged(KEYSNAME);
            }
            return removed;
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return Dictionary.TryGetValue(key, out value);
        }

        public TValue this[TKey key]
        {
            get
            {
                // Any failure in the lookup, whether a missing key or a null key, yields
                // default(TValue), so a caller can't tell a missing key from a stored default.
                try
                {
                    return Dictionary[key];
                }
                catch
                {
                    return default(TValue);
                }
            }
            set
            {
                // Assigning null removes the key and raises the same notifications as Remove.
                if (value == null)
                {
                    Remove(key);
                    return;
                }
                // Unlike Add, upsert raises no Count or Values property notices, only the
                // collection notice with its Keys notice.
                upsert(key, value);
            }
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        /// <summary>
        /// Clearing an empty dictionary raises nothing; otherwise one Reset follows, with Keys as
        /// the only PropertyChanged.
        /// </summary>
        public void Clear()
        {
            if (Dictionary.Count > 0)
            {
                Dictionary.Clear();
                onCollectionChanged();
            }
        }

        /// <summary>
        /// Matches only when the key is present and its stored value equals the given one.
        /// </summary>
        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            return Dictionary.Contains(item);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            Dictionary.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removes by key alone: the pair's value is never compared, so a pair with a different
        /// value still removes the entry.
        /// </summary>
        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            return Remove(item.Key);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return Dictionary.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)Dictionary).GetEnumerator();
        }

        /// <summary>
        /// Returns the inner dictionary's own live key collection, not a copy.
        /// </summary>
        public ICollection<TKey> Keys => Dictionary.Keys;

        public ICollection<TValue> Values => Dictionary.Values;

        public int Count => Dictionary.Count;

        public bool IsReadOnly => Dictionary.IsReadOnly;

        /// <summary>
        /// Counts each entry of a subscribed delegate's invocation list, so adding a combined
        /// delegate of three handlers adds 3.
        /// </summary>
        public int CountOfHandlers { get; private set; }

        public event NotifyCollectionChangedEventHandler CollectionChanged
        {
            add
            {
                if (value != null)
                {
                    CountOfHandlers += value.GetInvocationList().Length;
                    lock (_lockThis)
                    {
                        _collectionChanged += value;
                    }
                }
            }
            remove
            {
                if (value != null)
                {
                    CountOfHandlers -= value.GetInvocationList().Length;
                    lock (_lockThis)
                    {
                        _collectionChanged -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Reflects only CountOfHandlers; PropertyChanged subscribers are not counted.
        /// </summary>
        public bool HasEventHandler()
        {
            return CountOfHandlers > 0;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// While true, every notifier records a pending change instead of raising events.
        /// </summary>
        private bool _transactionInProgress { get; set; }

        /// <summary>
        /// Set by any suppressed notice and consumed by EndTransaction.
        /// </summary>
        private bool _transactionChangedCollection { get; set; }

        /// <summary>
        /// No nesting count is kept: repeated calls just set the flag again, and one EndTransaction
        /// ends them all.
        /// </summary>
        public void BeginTransaction()
        {
            lock (_lockThis)
            {
                _transactionInProgress = true;
            }
        }

        /// <summary>
        /// Returns true when it raised a Reset for suppressed changes, false when nothing was
        /// pending.
        /// </summary>
        public bool EndTransaction()
        {
            bool notified = false;
            if (!_transactionInProgress)
            {
                throw new Exception("DEV ERROR: You should not be ending a transaction at this time because none are currently in process.");
            }
            lock (_lockThis)
            {
                // Must be cleared before onCollectionChanged below, or that call would be
                // suppressed too and only set the pending flag again.
                _transactionInProgress = false;
                if (_transactionChangedCollection)
                {
                    _transactionChangedCollection = false;
                    onCollectionChanged();
                    notified = true;
                }
            }
            return notified;
        }

        /// <summary>
        /// A null argument throws; an empty one is a no-op that raises nothing.
        /// </summary>
        public void AddRange(IDictionary<TKey, TValue> items)
        {
            if (items == null)
            {
                throw new ArgumentNullException("items");
            }
            if (items.Count > 0)
            {
                if (Dictionary.Count > 0)
                {
                    // Every key is checked before anything is added, so a clash throws with the
                    // dictionary unchanged.
                    if (items.Keys.Any(k => Dictionary.ContainsKey(k)))
                    {
                        throw new ArgumentException("An item with the same key has already been added.");
                    }
                    foreach (KeyValuePair<TKey, TValue> item in items)
                    {
                        Dictionary.Add(item);
                    }
                }
                else
                {
                    // An empty target takes a copy of the incoming items, keeping the comparer
                    // given at construction.
                    Dictionary = new Dictionary<TKey, TValue>(items, ((Dictionary<TKey, TValue>)Dictionary).Comparer);
                }
                // The pair array serves as the IList of new items, giving one Add notice for the
                // whole batch, with no Count or Values notices.
                onCollectionChanged(NotifyCollectionChangedAction.Add, items.ToArray());
            }
        }

        /// <summary>
        /// An existing key holding an Equals-equal value raises nothing. For example, this["a"] = 1
        /// twice raises Add and then nothing, and this["a"] = 2 then raises Replace with new a:2
        /// and old a:1.
        /// </summary>
        private void upsert(TKey key, TValue value)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            TValue oldValue;
            if (Dictionary.TryGetValue(key, out oldValue))
            {
                if (Equals(oldValue, value))
                {
                    return;
                }
                Dictionary[key] = value;
                onCollectionChanged(NotifyCollectionChangedAction.Replace, new KeyValuePair<TKey, TValue>(key, value), new KeyValuePair<TKey, TValue>(key, oldValue));
                return;
            }
            Dictionary[key] = value;
            onCollectionChanged(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value));
        }

        /// <summary>
        /// Raises a Reset even when nothing changed, or marks the change pending during a
        /// transaction.
        /// </summary>
        public void HasChanged()
        {
            onCollectionChanged();
        }

        /// <summary>
        /// Keys is the only property announced with each collection notice.
        /// </summary>
        private void onPropertyChanged()
        {
            OnPropertyChanged(KEYSNAME);
        }

        /// <summary>
        /// Property notices are suppressed in a transaction too and set the pending flag, so a
        /// transaction that only touched properties still ends with a Reset.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (_transactionInProgress)
            {
                _transactionChangedCollection = true;
                return;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void onCollectionChanged()
        {
            if (_transactionInProgress)
            {
                _transactionChangedCollection = true;
                return;
            }
            onPropertyChanged();
            // Subscribers are invoked outside the lock.
            _collectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void onCollectionChanged(NotifyCollectionChangedAction action, KeyValuePair<TKey, TValue> changedItem)
        {
            if (_transactionInProgress)
            {
                _transactionChangedCollection = true;
                return;
            }
            onPropertyChanged();
            _collectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(action, changedItem));
        }

        private void onCollectionChanged(NotifyCollectionChangedAction action, KeyValuePair<TKey, TValue> newItem, KeyValuePair<TKey, TValue> oldItem)
        {
            if (_transactionInProgress)
            {
                _transactionChangedCollection = true;
                return;
            }
            onPropertyChanged();
            _collectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(action, newItem, oldItem));
        }

        /// <summary>
        /// Used by AddRange to report several added pairs in one notice.
        /// </summary>
        private void onCollectionChanged(NotifyCollectionChangedAction action, IList newItems)
        {
            if (_transactionInProgress)
            {
                _transactionChangedCollection = true;
                return;
            }
            onPropertyChanged();
            _collectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(action, newItems));
        }
    }
}
