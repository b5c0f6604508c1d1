/*
 * Indexes items under a key computed by KeyFunc and offers typed and object-keyed lookups. AddItem
 * and RemoveItem both compute the key again from the item, so KeyFunc must be set before either
 * runs, and an item whose key changes while indexed is looked up under its new key on removal.
 */
using PRISAREN.Common.Framework;
using System;
using System.Collections.Generic;

namespace PRISAREN.Client.Cache
{
    public class DataListUniqueIndex<T,K> : IDataListUniqueIndex<T>
    {
        public string Name { get; set; }
        public Func<T, K> KeyFunc { get; set; }

        private IdentityCollection<K, T> _collection = new IdentityCollection<K, T>();

        /// <summary>
        /// A missing key gives default(T), which looks the same as a stored default value; TryToGet
        /// tells the two apart.
        /// </summary>
        public T Get(K key)
        {
            T item;
            if (!_collection.TryGetValue(key, out item)) { return default(T); }
            return item;
        }

        public bool TryToGet(K key, out T item)
        {
            return _collection.TryGetValue(key, out item);
        }


        /// <summary>
        /// The object key is cast to K, so a key of another type throws InvalidCastException.
        /// </summary>
        public T GetItem(object key)
        {
            return Get((K)key);
        }

        public bool TryToGetItem(object key, out T item)
        {
            return TryToGet((K)key, out item);
        }


        public void AddItem(T item)
        {
            var key = KeyFunc(item);
            _collection[key] = item;
        }

        public void ClearData()
        {
            _collection = new IdentityCollection<K, T>();
        }

        public bool RemoveItem(T item)
        {
            var key = KeyFunc(item);
            // A null key removes nothing and returns false.
            if (key == null) { return false; }

            return _collection.Remove(key);
        }
    }
}
