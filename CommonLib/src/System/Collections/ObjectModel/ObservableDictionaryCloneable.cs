/*
 * Extends the observable dictionary with a deep Clone and a lookup that accepts missing keys;
 * values must implement ISerializable. Clone walks the inner dictionary and copies each value with
 * its own ICloneable<TValue>.Clone when it has one, otherwise with
 * ObjectHelper.DeepCopyBySerializing. It then wraps the copies in a new instance that reuses the
 * same keys.
 */
using CommonLib.HelperCode;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace System.Collections.ObjectModel
{
    public class ObservableDictionaryCloneable<TKey, TValue> : ObservableDictionary<TKey, TValue>, ICloneable where TValue : ISerializable
    {
        public ObservableDictionaryCloneable()
        {
        }

        public ObservableDictionaryCloneable(TKey key, TValue value) : base(key, value)
        {
        }

        public ObservableDictionaryCloneable(int capacity, TKey key, TValue value) : base(capacity, key, value)
        {
        }

        public ObservableDictionaryCloneable(IDictionary<TKey, TValue> dictionary) : base(dictionary)
        {
        }

        public ObservableDictionaryCloneable(IEqualityComparer<TKey> comparer) : base(comparer)
        {
        }

        public ObservableDictionaryCloneable(int capacity) : base(capacity)
        {
        }

        public ObservableDictionaryCloneable(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer) : base(dictionary, comparer)
        {
        }

        public ObservableDictionaryCloneable(int capacity, IEqualityComparer<TKey> comparer) : base(capacity, comparer)
        {
        }

        public object Clone()
        {
            var copy = new Dictionary<TKey, TValue>();
            foreach (KeyValuePair<TKey, TValue> pair in Dictionary)
            {
                // A null value fails the as-cast and so takes the serializing branch.
                var cloneable = pair.Value as ICloneable<TValue>;
                if (cloneable != null)
                {
                    TValue clonedValue = cloneable.Clone();
                    copy.Add(pair.Key, clonedValue);
                }
                else
                {
                    copy.Add(pair.Key, ObjectHelper.DeepCopyBySerializing<TValue>(pair.Value));
                }
            }
            // The base constructor copies these entries once more into its own inner dictionary;
            // the new instance starts with no subscribers and no transaction.
            return new ObservableDictionaryCloneable<TKey, TValue>(copy);
        }

        public TValue GetValueIfExist(TKey key)
        {
            // A null or absent key gives default(TValue) without throwing, and a missing key never
            // reaches the indexer's catch.
            if (key == null || !Dictionary.ContainsKey(key))
            {
                return default(TValue);
            }
            return this[key];
        }
    }
}
