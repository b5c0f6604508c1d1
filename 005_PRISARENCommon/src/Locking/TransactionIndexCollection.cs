using System;
using System.Collections.Generic;
using System.Linq;
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Storage;

namespace PRISAREN.Common.Locking
{
    /// <summary>
    /// Inserted and removed identity which caused by an transaction.
    /// </summary>
    public class TransactionIndexCollection
    {

        #region Properties

        /// <summary>
        /// Keys are byte arrays, matched by content: a lookup finds an entry when given an array
        /// with the same bytes as the one that was stored.
        /// </summary>
        private Dictionary<int, Dictionary<byte[], List<int>>> _indexInsert;

        private static readonly ByteArrayComparer KeyComparer = new ByteArrayComparer();

        /// <summary>
        /// Compares byte array keys by content, length included, as the index compares its keys.
        /// </summary>
        private sealed class ByteArrayComparer : IEqualityComparer<byte[]>
        {
            public bool Equals(byte[] x, byte[] y)
            {
                if (ReferenceEquals(x, y)) return true;
                return x.Compare(y, true) == 0;
            }

            public int GetHashCode(byte[] obj)
            {
                if (obj == null) return 0;
                unchecked
                {
                    int hash = 17;
                    foreach (var b in obj) hash = hash * 31 + b;
                    return hash;
                }
            }
        }

        private Dictionary<int, Dictionary<byte[], List<int>>> _indexRemove;

        /// <summary>
        /// Insert List: Id / DataItem
        /// </summary>
        private Dictionary<int, DataItem> _clusteredIndexInsertList;
        /// <summary>
        /// Remove List : Id / DataItem
        /// </summary>
        private Dictionary<int, DataItem> _clusteredIndexRemoveList;

        /// <summary>
        /// Name of the collection
        /// </summary>
        public string CollectionName { get; set; }

        /// <summary>
        /// Inserted index list (IndexId/Key/Id)
        /// </summary>
        private Dictionary<int, Dictionary<byte[], List<int>>> IndexInsert
        {
            get
            {
                if (_indexInsert == null)
                {
                    _indexInsert = new Dictionary<int, Dictionary<byte[], List<int>>>();

                }
                return _indexInsert;
            }
        }

        /// <summary>
        /// Removed index list (IndexId/Key/Id)
        /// </summary>
        private Dictionary<int, Dictionary<byte[], List<int>>> IndexRemove
        {
            get
            {
                if (_indexRemove == null)
                {
                    _indexRemove = new Dictionary<int, Dictionary<byte[], List<int>>>();
                }
                return _indexRemove;
            }
        }

        /// <summary>
        /// Inserted items by identity (Id/DataItem)
        /// </summary>
        private Dictionary<int, DataItem> ClusteredIndexInsertList
        {
            get
            {
                if (_clusteredIndexInsertList == null)
                {
                    _clusteredIndexInsertList = new Dictionary<int, DataItem>();
                }
                return _clusteredIndexInsertList;
            }
        }

        /// <summary>
        /// Removed items by identity (Id/DataItem)
        /// </summary>
        private Dictionary<int, DataItem> ClusteredIndexRemoveList
        {
            get
            {
                if (_clusteredIndexRemoveList == null)
                {
                    _clusteredIndexRemoveList = new Dictionary<int, DataItem>();
                }
                return _clusteredIndexRemoveList;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Add data and indexes into index collection.
        /// </summary>
        /// <param name="item">Data and index update account</param>
        public void Add(TransactionItem item)
        {
            //Find inserted item.
            if (item.Type == TransactionType.Insert)
            {
                // Keyed by Id, so a second insert of the same record in one transaction replaces
                // the earlier item instead of adding a duplicate.
                ClusteredIndexInsertList[item.Item.Id] = item.Item;
            }
            else if (item.Type == TransactionType.Delete)
            {
                // A delete of an Id already in the insert list leaves that insert entry in place;
                // both lists can hold the same Id.
                ClusteredIndexRemoveList[item.Item.Id] = item.Item;
            }

            //Remove updated indexes if the item is updated
            if (item.Parent != null)
            {
                // An update arrives with a Parent; the parent's inserted keys are withdrawn first
                // so the record is not found under its old key values as well as its new ones.
                foreach (var insertItem in item.Parent.IndexInsert)
                {
                    foreach (var key in insertItem.Value)
                    {
                        // Only the Id is taken out; the key's list stays even when it becomes
                        // empty, so lookups can return an empty list rather than null.
                        RemoveIndexInsert(insertItem.Key, key, item.Item.Id);
                    }
                }
            }

            //Add new or chnaged index to index list.
            foreach (var insertItem in item.IndexInsert)
            {
                // Runs after the parent's keys are withdrawn, so a key present in both old and new
                // sets ends up inserted again.
                foreach (var key in insertItem.Value)
                {
                    AddIndexInsert(insertItem.Key, key, item.Item.Id);
                }
            }
            //Add Removed index to index list.
            foreach (var removeItem in item.IndexRemove)
            {
                foreach (var key in removeItem.Value)
                {
                    AddIndexRemove(removeItem.Key, key, item.Item.Id);
                }
            }

        }

        /// <summary>
        /// Add inserted index by indexid and key
        /// </summary>
        /// <param name="indexId">Index identity</param>
        /// <param name="key">Key map value</param>
        /// <param name="id">Key map value</param>
        private void AddIndexInsert(int indexId, byte[] key, int id)
        {
            if (!IndexInsert.ContainsKey(indexId))
            { IndexInsert.Add(indexId, new Dictionary<byte[], List<int>>(KeyComparer)); }

            if (!IndexInsert[indexId].ContainsKey(key))
            { IndexInsert[indexId].Add(key, new List<int>()); }

            // The Contains check keeps each Id at most once per key, so adding the same change
            // twice has no effect.
            if (!IndexInsert[indexId][key].Contains(id))
            { IndexInsert[indexId][key].Add(id); }

        }

        /// <summary>
        /// Remove index from inserted indexes.
        /// </summary>
        /// <param name="indexId"></param>
        /// <param name="key"></param>
        /// <param name="id"></param>
        private void RemoveIndexInsert(int indexId, byte[] key, int id)
        {
            // Missing index, key or Id is silently ignored, so removing something never inserted
            // is harmless.
            if (IndexInsert.ContainsKey(indexId) && IndexInsert[indexId].ContainsKey(key) && IndexInsert[indexId][key].Contains(id))
            {
                IndexInsert[indexId][key].Remove(id);
            }

        }

        /// <summary>
        /// Add removed index nby indexid and key
        /// </summary>
        /// <param name="indexId">Index identity</param>
        /// <param name="key">Key map value</param>
        /// <param name="id">Key map value</param>
        private void AddIndexRemove(int indexId, byte[] key, int id)
        {
            if (!IndexRemove.ContainsKey(indexId))
            { IndexRemove.Add(indexId, new Dictionary<byte[], List<int>>(KeyComparer)); }

            if (!IndexRemove[indexId].ContainsKey(key))
            { IndexRemove[indexId].Add(key, new List<int>()); }

            // Same rule as inserts: each Id appears at most once per key in the removed list.
            if (!IndexRemove[indexId][key].Contains(id))
            { IndexRemove[indexId][key].Add(id); }

        }

        /// <summary>
        /// Get inserted data indexes
        /// </summary>
        /// <param name="indexId">Index identity</param>
        /// <param name="key">Key value</param>
        /// <returns>Inserted indedx keys</returns>
        public List<int> GetIndexValues(int indexId, byte[] key)
        {

            if (IndexInsert.ContainsKey(indexId) && IndexInsert[indexId].ContainsKey(key))
            {
                // Returns the live list, not a copy; callers that change it change this
                // transaction's state.
                return IndexInsert[indexId][key];
            }
            // Null, not an empty list, means this transaction touched nothing under that index and
            // key.
            return null;
        }

        /// <summary>
        /// Get deleted data indexes
        /// </summary>
        /// <param name="indexId">Index identity</param>
        /// <param name="key">Key value</param>
        /// <returns>Deleted ids</returns>
        public List<int> GetIndexRemovedValues(int indexId, byte[] key)
        {
            if (IndexRemove.ContainsKey(indexId) && IndexRemove[indexId].ContainsKey(key))
            {
                return IndexRemove[indexId][key];
            }
            return null;
        }

        /// <summary>
        /// Get inserted items.
        /// </summary>
        /// <returns>Inserted items</returns>
        public ICollection<DataItem> GetInsertedItems()
        {
            // A live view over the dictionary; it changes as more items are added and must not be
            // enumerated while Add runs.
            return ClusteredIndexInsertList.Values;
        }

        /// <summary>
        /// Get deleted identites.
        /// </summary>
        /// <returns>Deleted ids</returns>
        public ICollection<int> GetDeletedIdentities()
        {
            return ClusteredIndexRemoveList.Keys;
        }

        /// <summary>
        /// Check if the item is present in the deleted item list.
        /// </summary>
        /// <param name="id">Identitgy</param>
        /// <returns>true if data is marked as removed</returns>
        public bool ContainsDeletedIdentity(int id)
        {
            return ClusteredIndexRemoveList.ContainsKey(id);
        }

        /// <summary>
        /// Get inserted item if exists.
        /// </summary>
        /// <param name="id">Identity of data</param>
        /// <returns>Inserted data</returns>
        public DataItem GetInsertedItem(int id)
        {
            if (ClusteredIndexInsertList.ContainsKey(id))
            {
                return ClusteredIndexInsertList[id];
            }
            return null;
        }

        #endregion
    }
}
