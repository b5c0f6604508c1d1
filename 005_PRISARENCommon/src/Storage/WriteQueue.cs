/*
 * Double-buffers pending writes of file infos, storage items and index storage items. Producers
 * add into the current buffers under a lock. Write moves those buffers to read-side fields and
 * clears the current ones, so new additions land in fresh buffers while a writer drains the Get
 * methods. Read releases the read side so that the next Write can swap again. Calls must follow
 * the order Write, drain, Read; while a swap is outstanding, Write returns false.
 */
using PRISAREN.Common.Framework;
using System.Collections.Generic;

namespace PRISAREN.Common.Storage
{
    public class WriteQueue
    {
        #region "Variables"
        List<DbFileInfo> _rItems;
        List<DbFileInfo> _items;
        /// <summary>
        /// Keyed by the storage collection's description, then by definition Id. Re-adding the same
        /// pair replaces the earlier item, so only the latest item per definition is written.
        /// </summary>
        Dictionary<string, Dictionary<int, StorageItem>> _storageItems;
        Dictionary<string, Dictionary<int, StorageItem>> _rStorageItems;
        /// <summary>
        /// Keyed by the header's definition id, then by cluster identity cast to int; the same
        /// replace-on-duplicate rule applies.
        /// </summary>
        Dictionary<int, Dictionary<int, IndexStorageItem>> _indexStorageItems;
        Dictionary<int, Dictionary<int, IndexStorageItem>> _rIndexStorageItems;

        SequenceObject _errorCounter;
        bool writing;
        #endregion

        #region "Methods"

        /// <summary>
        /// Null before a successful Write and after Read. Also null if nothing of this kind was
        /// queued before the swap.
        /// </summary>
        public List<DbFileInfo> GetItems()
        {
            return _rItems;
        }

        public Dictionary<string, Dictionary<int, StorageItem>> GetStorageItems()
        {
            return _rStorageItems;
        }

        public Dictionary<int, Dictionary<int, IndexStorageItem>> GetIndexStorageItems()
        {
            return _rIndexStorageItems;
        }

        public SequenceObject ErrorCounter
        {
            get
            {
                if(_errorCounter == null)
                {
                    lock(this)
                    {
                        if(_errorCounter == null)
                        {
                            _errorCounter = new SequenceObject();
                        }
                    }
                }

                return _errorCounter;
            }
        }

        public bool Write()
        {
            // The unlocked check is repeated under the lock, so two concurrent callers cannot both
            // perform the swap; the second one gets false.
            if (!writing)
            {
                lock (this)
                {
                    if (!writing)
                    {
                        writing = true;
                        // The read side takes over the buffers. Nulling the current ones makes the
                        // next AddWriteQueue create new buffers, so items added during a drain
                        // wait for the next swap.
                        _rItems = _items;
                        _items = null;

                        _rStorageItems = _storageItems;
                        _storageItems = null;

                        _rIndexStorageItems = _indexStorageItems;
                        _indexStorageItems = null;

                        return true;
                    }
                }
            }
            return false;
        }

        public void Read()
        {
            // Drops the read-side references without checking that they were drained.
            if (writing)
            {
                lock (this)
                {
                    writing = false;
                    _rItems = null;
                    _rStorageItems = null;
                    _rIndexStorageItems = null;
                }
            }
        }

        public void AddWriteQueue(DbFileInfo file)
        {
            lock (this)
            {
                if (_items == null)
                {
                    _items = new List<DbFileInfo>();
                }

                // Duplicate file infos, compared with Equals, are queued only once per buffer.
                if (!_items.Contains(file))
                {
                    _items.Add(file);
                }
            }
        }

        public void AddWriteQueue(StorageItem storage)
        {
            lock (this)
            {
                if (_storageItems == null)
                {
                    _storageItems = new Dictionary<string, Dictionary<int, StorageItem>>();
                }

                if (!_storageItems.ContainsKey(storage.StorageCollection.Description))
                {
                    _storageItems[storage.StorageCollection.Description] = new Dictionary<int, StorageItem>();
                }

                _storageItems[storage.StorageCollection.Description][storage.Definition.Id] = storage;
            }
        }

        public void AddWriteQueue(IndexStorageItem storage)
        {
            lock (this)
            {
                if (_indexStorageItems == null)
                {
                    _indexStorageItems = new Dictionary<int, Dictionary<int, IndexStorageItem>>();
                }

                if (!_indexStorageItems.ContainsKey(storage.Header.DefinitionId))
                {
                    _indexStorageItems[storage.Header.DefinitionId] = new Dictionary<int, IndexStorageItem>();
                }

                _indexStorageItems[storage.Header.DefinitionId][(int)storage.ClusterIdentity] = storage;
            }
        }

        #endregion
    }
}
