/*
 * Keeps one collection's data files and index files: it tracks the data storage items and the
 * per-index, per-cluster index storages, and writes its own state to a JSON file through the
 * manager. Load must run before most other members, because it fills StorageDefinitions,
 * Statistics and the index header tables from disk, or makes empty ones for a new collection.
 * Writes of items go through a current storage item, and a new one is made when it refuses an
 * item. Index nodes are written as change histories, and the index header's bytes are attached
 * when its layout changes. The lazy members share a double-checked lock on the instance.
 */
using System;
using System.Collections.Generic;
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Configuration;
using Newtonsoft.Json;
using PRISAREN.Common.Framework;
using System.IO;
using System.Linq;

namespace PRISAREN.Common.Storage
{
    public class StorageCollection
    {
        /// <summary>
        /// Built on first access and points back at this collection, so Persist writes this
        /// object's serialized state to it.
        /// </summary>
        DbFileInfo _file;
        /// <summary>
        /// Index file descriptor; LoadIndexHeaders reads all header records from it in sequence.
        /// </summary>
        DbFileInfo _indexFile;
        SequenceObject _idSequence;

        /// <summary>
        /// Data storage items keyed by their StorageDefinition Id, the same Id that
        /// CurrentStorageItem draws from IdSequence.
        /// </summary>
        Dictionary<int, StorageItem> _items;
        /// <summary>
        /// Index storages keyed first by index DefinitionId, then by cluster identity, which starts
        /// at 1.
        /// </summary>
        Dictionary<int, Dictionary<short, IndexStorageItem>> _indexStorageItems;
        /// <summary>
        /// Guards creation of the per-definition maps in _indexStorageItems; access to a single
        /// cluster map is guarded by locking its IndexHeader instead.
        /// </summary>
        object indexStorageLock = new object();
        /// <summary>
        /// Guards OrderedIndexHeaders and header positions; SetHeaderHistory holds it while calling
        /// AddOrderedIndexHeaders, which takes it again, and C# monitors allow this re-entry.
        /// </summary>
        object indexHeadersLock = new object();
        /// <summary>
        /// Serializes item writes and the swap of the current storage item across AddItem, Update
        /// and Delete.
        /// </summary>
        object updateLock = new object();

        /// <summary>
        /// Storage item that receives new items; AddItem and Update set it to null so the property
        /// makes a fresh one.
        /// </summary>
        StorageItem _currentStorageItem;

        /// <summary>
        /// Made on the first RecoverIndexes call that has indexes to replay, then reused for later
        /// calls.
        /// </summary>
        DataCollection recoveryCollection;

        public StorageCollection(CollectionDefinition definition, StorageManager manager)
        {
            this.Definition = definition;
            this.Manager = manager;
        }

        [JsonIgnore]
        public StorageManager Manager { get; }

        [JsonIgnore]
        public DbFileInfo File
        {
            get
            {
                // Double-checked lazy build: the outer test skips the lock once the value exists,
                // and the inner test stops two threads that both saw null from building it twice.
                if (_file == null)
                {
                    lock (this)
                    {
                        if (_file == null)
                        {
                            _file = new DbFileInfo
                            {
                                FileType = DbConfiguration.SysTypeName,
                                Directory = this.Definition.BaseDirectory,
                                FileName = this.Definition.Name,
                                Item = this
                            };
                        }
                    }
                }
                return _file;
            }
        }

        [JsonIgnore]
        public DbFileInfo IndexFile
        {
            get
            {
                if (_indexFile == null)
                {
                    lock (this)
                    {
                        if (_indexFile == null)
                        {
                            _indexFile = new DbFileInfo
                            {
                                FileType = DbConfiguration.IndexTypeName,
                                Directory = this.Definition.BaseDirectory,
                                FileName = this.Definition.Name,
                            };
                        }
                    }
                }
                return _indexFile;
            }
        }

        [JsonIgnore]
        public JsonSerializer JsonSerializer { get { return File.JsonSerializer; } }

        [JsonIgnore]
        public string IdSequenceName { get { return string.Format("{0}_Storage_Id", Definition.Name); } }

        [JsonIgnore]
        public SequenceObject IdSequence
        {
            get
            {
                if (_idSequence == null)
                {
                    lock (this)
                    {
                        if (_idSequence == null)
                        {
                            // Looks the sequence up by name; Load adds a sequence with this name
                            // when the collection has no saved file.
                            _idSequence = Manager.DataBase.Sequences.GetSequence(IdSequenceName);
                        }
                    }
                }
                return _idSequence;
            }
        }

        /// <summary>
        /// Public and not JsonIgnore, so together with Statistics it is what the saved JSON carries
        /// and what Load reads back.
        /// </summary>
        public List<StorageDefinition> StorageDefinitions { get; set; }
        public List<StatisticsCollection> Statistics { get; set; }

        Dictionary<int, StorageItem> Items
        {
            get
            {
                if (_items == null)
                {
                    lock (this)
                    {
                        if (_items == null)
                            _items = new Dictionary<int, StorageItem>();
                    }
                }
                return _items;
            }
        }

        Dictionary<int, Dictionary<short, IndexStorageItem>> IndexStorageItems
        {
            get
            {
                if (_indexStorageItems == null)
                {
                    lock (this)
                    {
                        if (_indexStorageItems == null)
                            _indexStorageItems = new Dictionary<int, Dictionary<short, IndexStorageItem>>();
                    }
                }
                return _indexStorageItems;
            }
        }

        /// <summary>
        /// Latest version of each live item by Id; it stays null until LoadData runs, and
        /// AddDataItem ignores items until then.
        /// </summary>
        IdentityCollection<int, DataItem> DataItems
        {
            get;
            set;
        }

        [JsonIgnore]
        public StorageItem CurrentStorageItem
        {
            get
            {
                if (_currentStorageItem == null)
                {
                    lock (this)
                    {
                        if (_currentStorageItem == null)
                        {
                            // A new storage item gets the next sequence Id, the configured header
                            // size and the collection's FileSize as its limit.
                            var storageDef = new StorageDefinition
                            {
                                Id = IdSequence.GetObjectIdInt(),
                                HeaderSize = this.Manager.DataBase.Configuration.StorageItemHeaderSize,
                                MaxSize = this.Definition.FileSize
                            };
                            _currentStorageItem = new StorageItem(this, storageDef);
                            // The definition is added and the collection persisted at once, so a
                            // restart's Load rebuilds this storage item from the saved list.
                            StorageDefinitions.Add(storageDef);
                            Items[_currentStorageItem.Definition.Id] = _currentStorageItem;
                            Persist();
                        }
                    }
                }
                return _currentStorageItem;
            }
        }

        [JsonIgnore]
        public CollectionDefinition Definition { get; private set; }

        [JsonIgnore]
        public virtual string Description
        {
            get
            {
                return this.Definition.Name;
            }
        }

        /// <summary>
        /// Header records in file order, superseded ones included; Position and Size give where
        /// each sits in the index file.
        /// </summary>
        [JsonIgnore]
        List<IndexHeader> OrderedIndexHeaders { get; set; }
        /// <summary>
        /// Latest header for each index DefinitionId.
        /// </summary>
        Dictionary<int, IndexHeader> IndexHeaders { get; set; }

        public StorageItem GetStorageItem(int id)
        {
            if (Items.ContainsKey(id))
            {
                return Items[id];
            }
            return null;
        }

        public List<IndexStorageItem> GetIndexStorages()
        {
            var storages = new List<IndexStorageItem>();
            foreach (var indexStorageDic in IndexStorageItems.Values)
            {
                foreach (var indexStorage in indexStorageDic.Values)
                {
                    storages.Add(indexStorage);
                }
            }
            return storages;
        }

        /// <summary>
        /// Returns the index storage for one cluster, making it on demand when clusterId is not
        /// past header.CurrentClusterIdentity. With CurrentClusterIdentity 3, cluster 2 is made if
        /// missing, while cluster 4 gives null.
        /// </summary>
        public IndexStorageItem GetIndexStorageItem(IndexHeader header, short clusterId)
        {
            Dictionary<short, IndexStorageItem> ndStorages = null;
            lock (indexStorageLock)
            {
                if (!IndexStorageItems.ContainsKey(header.DefinitionId))
                {
                    IndexStorageItems.Add(header.DefinitionId, new Dictionary<short, IndexStorageItem>());
                }
                ndStorages = IndexStorageItems[header.DefinitionId];
            }

            lock (header)
            {
                if (ndStorages.ContainsKey(clusterId))
                {
                    return ndStorages[clusterId];
                }
                else if (header.CurrentClusterIdentity >= clusterId)
                {
                    ndStorages[clusterId] = new IndexStorageItem(this, header, clusterId);
                    return ndStorages[clusterId];
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces each statistics entry with the same IndexName, or appends when none matches;
        /// persist false lets a caller defer the file write.
        /// </summary>
        public void UpdateStatistics(StatisticsCollection statistics, bool persist = true)
        {
            bool index = false;
            for (int i = 0; i < Statistics.Count; i++)
            {
                if (Statistics[i].IndexName == statistics.IndexName)
                {
                    Statistics[i] = statistics;
                    index = true;
                }
            }
            if (!index)
            {
                Statistics.Add(statistics);
            }
            if (persist)
            {
                Persist();
            }
        }

        public IndexHeader GetIndexHeader(int definitionId)
        {
            if (IndexHeaders.ContainsKey(definitionId))
            {
                return IndexHeaders[definitionId];
            }
            return null;
        }

        /// <summary>
        /// Loads nodes only from cluster storages already in the map; clusters never built by Load,
        /// WriteIndex or GetIndexStorageItem are not read.
        /// </summary>
        public void LoadAllNodes(IndexHeader header, NodeCollection nodeCollection)
        {
            Dictionary<short, IndexStorageItem> ndStorages = null;
            lock (indexStorageLock)
            {
                if (!IndexStorageItems.ContainsKey(header.DefinitionId))
                {
                    IndexStorageItems.Add(header.DefinitionId, new Dictionary<short, IndexStorageItem>());
                }
                ndStorages = IndexStorageItems[header.DefinitionId];
            }

            lock (header)
            {
                foreach (var item in ndStorages.Values)
                {
                    nodeCollection.LoadNodes(item.LoadAll());
                }
            }
        }

        /// <summary>
        /// Gives the header a place in the index file. An older entry with the same DefinitionId is
        /// reused when the new size ends at or before the next entry's Position, or when it is the
        /// last entry. Otherwise the header is appended after the last entry that advanced lastPos,
        /// and deleted entries of other definitions do not advance it.
        /// </summary>
        private void AddOrderedIndexHeaders(IndexHeader header)
        {
            lock (indexHeadersLock)
            {
                int lastPos = 0;
                bool completed = false;

                for (int i = 0; i < OrderedIndexHeaders.Count; i++)
                {
                    if (OrderedIndexHeaders[i].DefinitionId == header.DefinitionId)
                    {
                        // Example: entries at 0 (size 40) and 40 (size 30). A size of 40 for the
                        // first ends at 40, so it replaces that entry at Position 0. A size of 50
                        // would end at 90, so the slot is skipped and the header goes to 70.
                        if (i + 1 < OrderedIndexHeaders.Count &&
                            OrderedIndexHeaders[i].Position + header.Size > OrderedIndexHeaders[i + 1].Position)
                        {
                            continue;
                        }

                        completed = true;
                        header.Position = OrderedIndexHeaders[i].Position;
                        OrderedIndexHeaders[i] = header;
                    }
                    else if (OrderedIndexHeaders[i].Deleted)
                    {
                        continue;
                    }
                    lastPos = OrderedIndexHeaders[i].Position + OrderedIndexHeaders[i].Size;
                }

                if (!completed)
                {
                    header.Position = lastPos;
                    OrderedIndexHeaders.Add(header);
                }
            }
        }

        /// <summary>
        /// Makes a header stamped with the database time and puts it in both tables. An existing
        /// header of the same definition is either superseded and marked Deleted when the new one
        /// is bigger, or its larger Size is kept, so the new header fits its old slot.
        /// </summary>
        public IndexHeader AddNewIndexHeader(IndexDefinition definition)
        {
            var indexHeader = new IndexHeader()
            {
                Definition = definition,
                DefinitionId = definition.Id,
                LastUpdateTime = Manager.DataBase.Sequences.DbTime.GetObjectId(),
            };
            indexHeader.Size = indexHeader.CalculateSize();

            if (IndexHeaders.ContainsKey(indexHeader.DefinitionId))
            {
                if (IndexHeaders[indexHeader.DefinitionId].Size < indexHeader.Size)
                {
                    IndexHeaders[indexHeader.DefinitionId].Deleted = true;
                    AddOrderedIndexHeaders(indexHeader);
                }
                else
                {
                    // Taking the old, larger size means the Position + Size check in
                    // AddOrderedIndexHeaders passes, so the old position is reused.
                    indexHeader.Size = IndexHeaders[indexHeader.DefinitionId].Size;
                    AddOrderedIndexHeaders(indexHeader);
                }

                IndexHeaders[indexHeader.DefinitionId] = indexHeader;
            }
            else
            {
                IndexHeaders[indexHeader.DefinitionId] = indexHeader;
                AddOrderedIndexHeaders(indexHeader);
            }
            return indexHeader;
        }

        /// <summary>
        /// Storage items whose Size is 0 or less count at their MaxSize; sizes 100 and 0 with
        /// MaxSize 500 give 600.
        /// </summary>
        public double GetDataSize()
        {
            return Items.Values.Sum(i => i.Size > 0 ? i.Size : i.Definition.MaxSize);
        }

        /// <summary>
        /// With full set, the latest versions of every mapped Id are fetched from the transaction
        /// manager; otherwise only those of Ids the storage item reports as corrupted. Storage
        /// items are rewritten and shrunk only when something came back.
        /// </summary>
        public void ShrinkData(bool full = false)
        {
            foreach (var item in this.Items.Values)
            {
                List<DataItem> lastItems = null;
                if (full)
                {
                    lastItems = Manager.DataBase.TransactionManager.GetLastUpdatedItemsById(item, item.MappingItemsById.Keys);
                }
                else
                {
                    var corruptedIds = item.GetCorruptedList();
                    lastItems = Manager.DataBase.TransactionManager.GetLastUpdatedItemsById(item, corruptedIds);
                }
                if (lastItems != null && lastItems.Count > 0)
                {
                    item.UpdateItems(lastItems);
                    item.ShrinkData();
                }
            }
        }

        public void LoadData()
        {
            // Capacity is the sum of mappings over all storage items, so the identity collection
            // can be sized before the parallel fill.
            int capacity = 0;
            foreach (var item in Items.Values)
            {
                capacity += item.GetMappingsCount();
            }
            this.DataItems = new IdentityCollection<int, DataItem>()
            {
                UpdateEntryFunc = (exItem, newItem) =>
                {
                    // A new entry is taken when none exists or when it is strictly newer: an
                    // existing time of 5 is replaced by 7 but kept against 5 or 3, and a null new
                    // item never replaces one.
                    return exItem != null ? (newItem != null ? exItem.LastUpdateTime < newItem.LastUpdateTime : false) : true;
                }
            };
            this.DataItems.UpdateCapacity(capacity);
            // Storage items load in parallel. When a storage item's LoadData returns false, its
            // mapped items are added here one by one, and the update rule keeps the newest copy of
            // each Id.
            System.Threading.Tasks.Parallel.ForEach(Items.Values, i =>
            {
                if (!i.LoadData())
                {
                    foreach (var item in i.MappingItemsById.Values)
                    {
                        AddDataItem(item);
                    }
                }
            });
        }

        /// <summary>
        /// Null and deleted items are skipped, as are all items before LoadData has made DataItems.
        /// </summary>
        public void AddDataItem(DataItem item)
        {
            if (item != null && !item.Deleted && DataItems != null)
            {
                DataItems[item.Id] = item;
            }
        }

        public IdentityCollection<int, DataItem> GetDataById()
        {
            return this.DataItems;
        }

        /// <summary>
        /// Builds the record written for an item change. The time comes from the item's transaction
        /// when there is one, else from LastUpdateTime, and deleted items or null data give null
        /// bytes.
        /// </summary>
        internal DataHistory GetHistory(DataItem item)
        {
            var history = new DataHistory()
            {
                Id = item.Id,
                DbTime = item.Transaction != null ? item.Transaction.DbTime : item.LastUpdateTime,
                Data = !item.Deleted && item.Data != null ? System.Text.Encoding.UTF8.GetBytes(item.Data) : null,
                TransactionId = item.Transaction?.TransactionId
            };
            return history;
        }

        /// <summary>
        /// When the current storage item refuses the item, the field is cleared so the next loop
        /// pass makes and persists a new storage item and tries again; the history is written after
        /// the lock is released.
        /// </summary>
        public void AddItem(DataItem item)
        {
            var history = GetHistory(item);
            lock (updateLock)
            {
                while (!CurrentStorageItem.AddItem(item, history)) _currentStorageItem = null;
            }
            Manager.Write(history);
        }

        /// <summary>
        /// First tries an in-place update in the storage that holds the item. If that fails, the
        /// first history is written, a fresh history is built, and the item is appended to the
        /// current storage item the way AddItem does.
        /// </summary>
        public void Update(DataItem item)
        {
            var history = GetHistory(item);
            bool result = false;
            lock (updateLock)
            {
                result = item.Storage.Update(item, history, true);
            }
            if (!result)
            {
                Manager.Write(history);
                history = GetHistory(item);
                lock (updateLock)
                {
                    while (!CurrentStorageItem.AddItem(item, history)) _currentStorageItem = null;
                }
            }
            Manager.Write(history);
        }

        /// <summary>
        /// The history is written only when the item's storage reports a successful delete.
        /// </summary>
        public void Delete(DataItem item)
        {
            var history = GetHistory(item);
            bool result = false;
            lock(updateLock)
            {
                result = item.Storage.Delete(item, history);
            }
            if (result)
            {
                Manager.Write(history);
            }
        }

        /// <summary>
        /// Writes one node change at once: the storage for the node's cluster gets a history
        /// stamped with the transaction time, and live nodes also carry the header bytes before the
        /// storage is written.
        /// </summary>
        public void UpdateIndexNode(IndexNodeBase indexNodeBase, IndexHeader indexHeader, Locking.TransactionItem transaction)
        {
            var ndStorage = GetIndexStorageItem(indexHeader, indexNodeBase.Pointer.ClusterIdentity);
            var ndHistory = new IndexNodeHistory()
            {
                Pointer = indexNodeBase.Pointer,
                DbTime = transaction.DbTime,
                Data = indexNodeBase.GetData(),
                TransactionId = transaction?.TransactionId,
                Storage = ndStorage
            };

            //Head history
            if (!indexNodeBase.Deleted)
            {
                SetHeaderHistory(ndHistory, indexHeader);
            }
            ndStorage.AddChangeHistory(ndHistory);
            Manager.Write(ndStorage);
        }

        /// <summary>
        /// Recomputes the header size and may move its Position before capturing it. LastUpdateTime
        /// is set before GetData, so the captured bytes hold the new time and the position they are
        /// to be written at.
        /// </summary>
        void SetHeaderHistory(IndexNodeHistory indexNodeHistory, IndexHeader indexHeader)
        {            
            lock (indexHeadersLock)
            {
                indexHeader.Size = indexHeader.CalculateSize();
                AddOrderedIndexHeaders(indexHeader);
                indexHeader.LastUpdateTime = indexNodeHistory.DbTime;

                //Head history
                indexNodeHistory.HeaderData = indexHeader.GetData();
                indexNodeHistory.HeaderPosition = indexHeader.Position;
            }
        }

        /// <summary>
        /// Queues a node change without writing; WriteIndex writes each storage after its nodes.
        /// The time is the header's LastUpdateTime, and header bytes are attached only when
        /// writeHeader is set and the node is live.
        /// </summary>
        public void UpdateIndexNode(IndexNodeBase indexNodeBase, IndexStorageItem storageItem, IndexHeader indexHeader, Guid? transactionId, bool writeHeader = false)
        {
            var ndHistory = new IndexNodeHistory()
            {
                Pointer = indexNodeBase.Pointer,
                DbTime = indexHeader.LastUpdateTime,
                Data = indexNodeBase.GetData(),
                TransactionId = transactionId,
                Storage = storageItem
            };

            if (writeHeader && !indexNodeBase.Deleted)
            {
                SetHeaderHistory(ndHistory, indexHeader);
            }
            storageItem.AddChangeHistory(ndHistory);
        }

        /// <summary>
        /// The collection is persisted before any index storage is written.
        /// </summary>
        public void WriteIndex(IndexData index, Guid? transactionId)
        {
            Persist();
            Dictionary<short, IndexStorageItem> ndStorages = null;
            lock (indexStorageLock)
            {
                if (!IndexStorageItems.ContainsKey(index.Header.DefinitionId))
                {
                    IndexStorageItems.Add(index.Header.DefinitionId, new Dictionary<short, IndexStorageItem>());
                    // Cluster storages 1..CurrentClusterIdentity are made only when the definition
                    // has no map yet; later clusters come from GetIndexStorageItem.
                    for (short i = 1; i <= index.Header.CurrentClusterIdentity; i++)
                    {
                        IndexStorageItems[index.Header.DefinitionId][i] = new IndexStorageItem(this, index.Header, i);
                    }
                }
                ndStorages = IndexStorageItems[index.Header.DefinitionId];
            }

            // Header data goes with the first node written across all clusters only, since the
            // flag drops after that node.
            bool writeHeader = true;
            foreach (var storage in ndStorages.Values)
            {
                var nds = index.GetNodes(storage.ClusterIdentity);
                if (nds != null)
                {
                    foreach (var nd in nds)
                    {
                        UpdateIndexNode(nd, storage, index.Header, transactionId, writeHeader);
                        writeHeader = false;
                    }
                }
                // Every cluster storage is written, even those with no nodes in this index.
                Manager.Write(storage);
            }
        }

        /// <summary>
        /// Returns null when the pointer's cluster is past the header's CurrentClusterIdentity.
        /// </summary>
        public IndexNodeBase LoadNode(NodePointer nodePointer, IndexHeader indexHeader)
        {
            var ndStorage = GetIndexStorageItem(indexHeader, nodePointer.ClusterIdentity);
            if (ndStorage != null) return ndStorage.GetNode(nodePointer);
            return null;
        }

        /// <summary>
        /// Replays an item change into the indexes during recovery. It does nothing when the
        /// collection defines no indexes.
        /// </summary>
        public void RecoverIndexes(DataItem exItem, DataItem newItem, DataHistory history)
        {
            if (this.Definition.Indexes.Count == 0) return;

            if (this.recoveryCollection == null)
            {
                this.recoveryCollection = new DataCollection(this.Manager.DataBase.Cache, this.Definition);
            }

            // A change is replayed only when there is no existing item or the existing one is
            // older than the history. A missing item gives a Create of newItem, a deleted history
            // gives a Delete of the existing item, and otherwise an Update carries newItem's data.
            if (exItem == null || exItem.LastUpdateTime < history.DbTime)
            {
                DataItem recoveryItem = exItem;
                var transactionType = TransactionType.Create;
                string recoveryData = null;

                if (recoveryItem == null)
                {
                    recoveryItem = newItem;
                }
                else if (history.Deleted)
                {
                    transactionType = TransactionType.Delete;
                }
                else
                {
                    recoveryData = newItem.Data;
                    transactionType = TransactionType.Update;
                }

                recoveryCollection.RecoverIndexes(recoveryItem, recoveryData, transactionType, history.DbTime);
            }
        }

        /// <summary>
        /// Reads the saved JSON copy of this collection; a missing copy means a new collection, so
        /// its Id sequence and empty lists are made instead.
        /// </summary>
        public void Load()
        {
            StorageCollection collection = null;
            if (this.Manager != null && this.Definition != null)
            {
                collection = this.Manager.Read <StorageCollection>(this.File.FullFileName, true, false);
            }

            if (collection != null)
            {
                if (collection.StorageDefinitions != null)
                {
                    this.StorageDefinitions = collection.StorageDefinitions;
                    this._items = new Dictionary<int, StorageItem>();
                    foreach (var storageDef in this.StorageDefinitions)
                    {
                        var storageItem = new StorageItem(this, storageDef);
                        // Each storage item goes through the manager's recovery before it is
                        // registered.
                        this.Manager.RecoverStorageItem(storageItem);
                        this.Items[storageDef.Id] = storageItem;
                        // Only storage items whose header size matches the current configuration
                        // can become current, and the smallest one wins: sizes 800 and 300 pick
                        // the one at 300.
                        if (this.Items[storageDef.Id].HeaderSize ==
                            this.Manager.DataBase.Configuration.StorageItemHeaderSize)
                        {
                            if (_currentStorageItem == null || _currentStorageItem.Size > this.Items[storageDef.Id].Size)
                            {
                                _currentStorageItem = this.Items[storageDef.Id];
                            }
                        }
                    }
                }
                if (collection.Statistics != null)
                {
                    this.Statistics = collection.Statistics;
                }
                else
                {
                    this.Statistics = new List<StatisticsCollection>();
                }
                // Index headers come from the index file, not the JSON copy, and each header gets
                // one storage per cluster from 1 to its CurrentClusterIdentity.
                LoadIndexHeaders();
                if (this.IndexHeaders != null)
                {
                    foreach (var indexHeader in this.IndexHeaders.Values)
                    {
                        if (!IndexStorageItems.ContainsKey(indexHeader.DefinitionId))
                        {
                            IndexStorageItems.Add(indexHeader.DefinitionId, new Dictionary<short, IndexStorageItem>());
                        }
                        for (short i = 1; i <= indexHeader.CurrentClusterIdentity; i++)
                        {
                            var ndStorage = new IndexStorageItem(this, indexHeader, i);
                            IndexStorageItems[indexHeader.DefinitionId][i] = ndStorage;
                        }
                    }
                }
            }
            else
            {
                this.Manager.DataBase.Sequences.AddSequence(this.IdSequenceName);
                this.StorageDefinitions = new List<StorageDefinition>();
                this.Statistics = new List<StatisticsCollection>();
                this.IndexHeaders = new Dictionary<int, IndexHeader>();
                this.OrderedIndexHeaders = new List<IndexHeader>();
            }
        }

        /// <summary>
        /// Reads the whole index file and parses header records back to back, each record's Size
        /// moving to the next one. A later record for the same DefinitionId supersedes an earlier
        /// one, which is marked Deleted but kept in the ordered list with its place. Exceptions are
        /// logged, and whatever was parsed before the failure is kept.
        /// </summary>
        void LoadIndexHeaders()
        {
            try
            {
                this.IndexHeaders = new Dictionary<int, IndexHeader>();
                this.OrderedIndexHeaders = new List<IndexHeader>();
                var stream = Manager.ReadStream(IndexFile.FullFileName, true);
                if (stream != null)
                {
                    var buff = stream.ToArray();
                    int position = 0;
                    while (position < buff.Length)
                    {
                        var indexHeader = IndexHeader.GetInstance(position, buff);
                        indexHeader.Definition = Definition.GetIndexById(indexHeader.DefinitionId);
                        OrderedIndexHeaders.Add(indexHeader);
                        if (IndexHeaders.ContainsKey(indexHeader.DefinitionId))
                        {
                            IndexHeaders[indexHeader.DefinitionId].Deleted = true;
                        }
                        IndexHeaders[indexHeader.DefinitionId] = indexHeader;
                        position += indexHeader.Size;
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.LogException(ex);
            }
        }

        /// <summary>
        /// The file descriptor holds this object, so SetData takes the current state before the
        /// manager writes it.
        /// </summary>
        public virtual void Persist()
        {
            this.File.SetData();
            this.Manager.Write(this.File);
        }
    }
}
