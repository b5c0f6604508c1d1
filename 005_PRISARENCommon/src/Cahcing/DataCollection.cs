/*
 * Keeps one collection's items in memory by integer id, alongside lazily built indexes, per-index
 * statistics and per-item lock entries, all backed by a storage collection taken from the owning
 * manager's database. AddItem, UpdateItem and DeleteItem each lock the item and attach a
 * TransactionItem whose Commit delegate is AddCommit, UpdateCommit or DeleteCommit. Each then
 * validates the item against every named index and commits at once, or, when a transaction id is
 * given, hands the item to that transaction to commit later. The commit callbacks apply the change
 * to the in-memory map, the indexes and storage, and record a change time so GetChangeList can
 * report ids changed after a given time. A reader-writer lock guards the index map, while the
 * per-item lock entries serialize writers on the same id.
 */
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Locking;
using PRISAREN.Common.Operation;
using PRISAREN.Common.Storage;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PRISAREN.Common.Cahcing
{
    public class DataCollection
    {
        /// <summary>
        /// Null until the StorageCollection getter first fetches it from Manager.DataBase.Storage
        /// for this definition.
        /// </summary>
        private StorageCollection _storageCollection;
        /// <summary>
        /// Loaded indexes keyed by their definition, filled by GetIndex and trimmed by DropIndex,
        /// both under _lockerReaderWriter.
        /// </summary>
        private Dictionary<IndexDefinition, IndexData> _indexes;
        /// <summary>
        /// Statistics keyed by index name, seeded from the storage collection and replaced per name
        /// by UpdateStatistics; read and written under the static _lockObject.
        /// </summary>
        private Dictionary<string, StatisticsCollection> _statisticsByName;
        /// <summary>
        /// Lock entries by item id; Unlock removes an entry only when no transaction holds it and
        /// no request waits on it, so transaction-held entries stay until removed elsewhere.
        /// </summary>
        private Dictionary<int, LockItem> _lockItems;
        /// <summary>
        /// GetIndex holds it in read mode on the fast path and moves to upgradeable and write mode
        /// only when an index must be built; DropIndex takes write mode.
        /// </summary>
        private ReaderWriterLockSlim _lockerReaderWriter = new ReaderWriterLockSlim();
        /// <summary>
        /// Created empty on first access, or replaced wholesale by Load with the id map the storage
        /// collection builds.
        /// </summary>
        private IdentityCollection<int, DataItem> _data;

        public DataCollection(CachingManager manager, CollectionDefinition definition)
        {
            Definition = definition;
            Manager = manager;
        }

        public CachingManager Manager { get; }

        internal TransactionManager TransactionManager
        {
            get
            {
                return Manager.DataBase.TransactionManager;
            }
        }

        public CollectionDefinition Definition { get; }

        public StorageCollection StorageCollection
        {
            get
            {
                // Double-checked initialization: the unlocked test skips the monitor once the
                // collection is set, and the second test inside the lock stops two threads both
                // fetching it.
                if (_storageCollection == null)
                {
                    lock (this)
                    {
                        if (_storageCollection == null)
                        {
                            _storageCollection = Manager.DataBase.Storage.GetCollection(Definition);
                        }
                    }
                }
                return _storageCollection;
            }
        }

        private Dictionary<IndexDefinition, IndexData> Indexes
        {
            get
            {
                if (_indexes == null)
                {
                    lock (this)
                    {
                        if (_indexes == null)
                        {
                            _indexes = new Dictionary<IndexDefinition, IndexData>();
                        }
                    }
                }
                return _indexes;
            }
        }

        private Dictionary<string, StatisticsCollection> StatisticsByName
        {
            get
            {
                if (_statisticsByName == null)
                {
                    // Uses the static _lockObject, shared by every DataCollection instance,
                    // instead of the per-instance lock(this) of the other lazy properties.
                    lock (_lockObject)
                    {
                        if (_statisticsByName == null)
                        {
                            // Only statistics with an index name are kept; if two share a name,
                            // the later one in storage order wins.
                            Dictionary<string, StatisticsCollection> statistics = new Dictionary<string, StatisticsCollection>(StorageCollection.Statistics.Count);
                            foreach (var stat in StorageCollection.Statistics)
                            {
                                if (stat.IndexName != null)
                                    statistics[stat.IndexName] = stat;
                            }
                            // Assigned only once fully built, so a thread passing the unlocked
                            // null check never sees a partly filled map.
                            _statisticsByName = statistics;
                        }
                    }
                }
                return _statisticsByName;
            }
        }

        private Dictionary<int, LockItem> LockItems
        {
            get
            {
                if (_lockItems == null)
                {
                    lock (_lockObject)
                    {
                        if (_lockItems == null)
                        {
                            _lockItems = new Dictionary<int, LockItem>();
                        }
                    }
                }
                return _lockItems;
            }
        }

        private IdentityCollection<int, DataItem> Data
        {
            get
            {
                if (_data == null)
                {
                    lock (this)
                    {
                        if (_data == null)
                        {
                            // Built in a local and published only after UpdateCapacity, so other
                            // threads never see the map before it is set up.
                            var dataLocal = new IdentityCollection<int, DataItem>();
                            dataLocal.UpdateCapacity(10);
                            _data = dataLocal;
                        }
                    }
                }
                return _data;
            }
        }

        /// <summary>
        /// Static, so this one monitor is shared by every collection instance; it guards
        /// StatisticsByName and the creation of LockItems.
        /// </summary>
        private static object _lockObject = new object();

        /// <summary>
        /// Returns null when no statistics exist for the name. The StatisticsByName getter
        /// re-enters the same _lockObject monitor, which Monitor allows. A null name throws from
        /// the dictionary lookup.
        /// </summary>
        public StatisticsCollection GetStatistics(string name)
        {
            lock (_lockObject)
            {
                if (StatisticsByName.ContainsKey(name))
                    return StatisticsByName[name];
            }
            return null;
        }

        public int Count
        {
            get
            {
                try
                {
                    _lockerReaderWriter.EnterReadLock();
                    return Data.Count;
                }
                catch
                {
                    throw;
                }
                finally
                {
                    _lockerReaderWriter.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Returns the live value view of the committed map with no locking and no transaction
        /// filtering: items inserted in an open transaction are absent, and items it deleted are
        /// still listed.
        /// </summary>
        public IEnumerable<DataItem> AllItems()
        {
            return Data.Values;
        }

        /// <summary>
        /// Ids deleted inside the given transaction for this collection. Returns null when no id is
        /// given, the transaction is not found, or it has no changes here.
        /// </summary>
        public ICollection<int> GetRemovedItems(Guid? transactionId)
        {
            var tranCtx = transactionId != null ? TransactionManager.GetTransaction(transactionId.Value) : null;
            var indexCollection = tranCtx != null ? tranCtx.GetIndexCollection(Definition.Name) : null;
            if (indexCollection != null)
                return indexCollection.GetDeletedIdentities();
            return null;
        }

        /// <summary>
        /// Items inserted inside the given transaction for this collection; null in the same cases
        /// as GetRemovedItems.
        /// </summary>
        public ICollection<DataItem> GetInsertedItems(Guid? transactionId)
        {
            var tranCtx = transactionId != null ? TransactionManager.GetTransaction(transactionId.Value) : null;
            var indexCollection = tranCtx != null ? tranCtx.GetIndexCollection(Definition.Name) : null;
            if (indexCollection != null)
                return indexCollection.GetInsertedItems();
            return null;
        }

        /// <summary>
        /// Highest change time seen among committed changes; only setLastUpdateTime assigns it, and
        /// only ever raises it.
        /// </summary>
        public long LastUpdateTime { get; private set; }

        /// <summary>
        /// Returns the cached IndexData for a definition, building and loading it on the first
        /// request. rebuild reaches IndexData.Load only when the index is built here, so a cached
        /// index comes back unchanged even with rebuild true.
        /// </summary>
        public IndexData GetIndex(IndexDefinition index, bool rebuild = false)
        {
            if (index == null)
                return null;
            bool isRead = true;
            // Fast path: most calls find the index under the shared read lock, which many readers
            // can hold at once.
            _lockerReaderWriter.EnterReadLock();
            try
            {
                IndexData indexData;
                if (Indexes.TryGetValue(index, out indexData))
                {
                    return indexData;
                }
                else
                {
                    // A plain read lock cannot be upgraded, so it is released and an upgradeable
                    // read lock is taken; isRead tells the finally block which one to release.
                    _lockerReaderWriter.ExitReadLock();
                    isRead = false;
                    _lockerReaderWriter.EnterUpgradeableReadLock();
                    // Checked again because another thread may have added the index between
                    // releasing the read lock and entering upgradeable mode.
                    if (Indexes.TryGetValue(index, out indexData))
                    {
                        return indexData;
                    }
                    else
                    {
                        _lockerReaderWriter.EnterWriteLock();
                        try
                        {
                            index.Collection = Definition;
                            indexData = new IndexData(this, index);
                            // Loading runs while the write lock is held, so every other GetIndex
                            // or DropIndex call waits until it finishes.
                            indexData.Load(rebuild);
                            // Cached only after Load returns; if Load throws, nothing is stored
                            // and a later call tries again.
                            Indexes.Add(index, indexData);
                            return indexData;
                        }
                        catch
                        {
                            throw;
                        }
                        finally
                        {
                            _lockerReaderWriter.ExitWriteLock();
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (isRead)
                    _lockerReaderWriter.ExitReadLock();
                else
                    _lockerReaderWriter.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Committed data is checked first. A committed item is hidden when the transaction deleted
        /// it, and an id missing from committed data is looked up among the transaction's inserts.
        /// Without a transaction, or when it has no changes here, the result is the committed item
        /// or null.
        /// </summary>
        public DataItem GetItem(int id, Guid? transactionId = null)
        {
            var tranCtx = transactionId != null ? TransactionManager.GetTransaction(transactionId.Value) : null;
            var removeIndexCollection = tranCtx != null ? tranCtx.GetIndexCollection(Definition.Name) : null;
            DataItem item;
            if (Data.TryGetValue(id, out item))
            {
                if (removeIndexCollection == null || !removeIndexCollection.ContainsDeletedIdentity(id))
                    return item;
            }
            else
                return removeIndexCollection?.GetInsertedItem(id);
            return null;
        }

        /// <summary>
        /// Drops ids from the in-memory map only; storage and indexes are left unchanged.
        /// </summary>
        internal void RemoveItems(List<int> items)
        {
            foreach (var id in items)
                Data.Remove(id);
        }

        /// <summary>
        /// Uses the request's id when one is given, otherwise draws the next int from the
        /// collection's id sequence, then fills sequence columns and the identity column.
        /// </summary>
        private DataItem getNewItem(string json, int? id)
        {
            DataItem item = new DataItem();
            if (id == null)
                id = Definition.IdSequence.GetObjectIdInt();
            item.Id = id.Value;
            item.Data = json;
            setSequenceProperties(item);
            return item;
        }

        /// <summary>
        /// Sequence columns that are missing or zero get the next sequence value; dotted nested
        /// names and the identity column are skipped, since the identity column is forced to
        /// equal the item id. The text is rebuilt from the object only when something was set.
        /// </summary>
        private void setSequenceProperties(DataItem data)
        {
            bool dataUpdated = false;
            if (Definition.SequenceColumns != null && Definition.SequenceColumns.Count > 0)
            {
                foreach (var item in Definition.SequenceColumns)
                {
                    var sequence = Definition.GetSequence(item);
                    if (sequence != null && !item.Contains('.') && item != DbConfiguration.IdentityColumn)
                    {
                        if (data.JsonObject[item] == null)
                            data.JsonObject[item] = new JValue(sequence.GetObjectId());
                        else if (data.JsonObject.GetPropertyValue<long>(item) == 0)
                            data.JsonObject[item] = new JValue(sequence.GetObjectId());
                        // Set for every eligible sequence column, even one that already held a
                        // non-zero value, so the text is rebuilt whenever such a column exists.
                        dataUpdated = true;
                    }
                }
            }
            // Example: for item Id 42 and JSON whose identity column is missing or holds 7, the
            // column is set to 42.
            if (data.JsonObject[DbConfiguration.IdentityColumn] == null || data.JsonObject.GetPropertyValue<int>(DbConfiguration.IdentityColumn) != data.Id)
            {
                data.JsonObject[DbConfiguration.IdentityColumn] = new JValue(data.Id);
                dataUpdated = true;
            }
            if (dataUpdated)
                data.UpdateFromJsonObject();
        }

        /// <summary>
        /// Appends the change time and id to two parallel lists under the instance monitor, in
        /// commit order.
        /// </summary>
        private void setLastUpdateTime(DataItem data)
        {
            lock (this)
            {
                if (LastUpdateTime < data.LastUpdateTime)
                    LastUpdateTime = data.LastUpdateTime;
                if (changeList == null)
                    changeList = new List<long>();
                if (changeListIdentities == null)
                    changeListIdentities = new List<int>();
                changeList.Add(data.LastUpdateTime);
                changeListIdentities.Add(data.Id);
            }
        }

        /// <summary>
        /// Parallel lists: changeList[i] is the update time of the change to id
        /// changeListIdentities[i]; they are only ever appended to.
        /// </summary>
        List<long> changeList;
        List<int> changeListIdentities;

        /// <summary>
        /// Takes every entry from the first recorded time greater than dbTime onward, which means
        /// "changed after dbTime" only while times grow along the list. Returns null when nothing
        /// is newer or nothing was recorded. Example: times [5, 8, 12] for ids [1, 2, 1] with
        /// dbTime 8 give index 2 and {1}; dbTime 4 gives {1, 2}.
        /// </summary>
        public HashSet<int> GetChangeList(long dbTime)
        {
            int index = -1;
            if (changeList != null)
            {
                for (int i = 0; i < changeList.Count; i++)
                {
                    if (dbTime < changeList[i])
                    {
                        index = i;
                        break;
                    }
                }
                if (index > -1 && changeListIdentities != null)
                {
                    return new HashSet<int>(changeListIdentities.GetRange(index, changeListIdentities.Count - index));
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for null or empty json without side effects. Otherwise the new item is
        /// locked and given a Create transaction whose Commit is AddCommit. Without a transaction
        /// id it is committed at once. With one, it is handed to that transaction if found and
        /// stays out of Data until committed.
        /// </summary>
        public DataItem AddItem(string json, InsertRequest request)
        {
            if (!string.IsNullOrEmpty(json))
            {
                var item = getNewItem(json, request.Id);
                try
                {
                    Lock(item, request);
                    item.Transaction = new TransactionItem()
                    {
                        Item = item,
                        Type = TransactionType.Create,
                        DbTime = Manager.DataBase.Sequences.DbTime.GetObjectId(),
                        Commit = AddCommit,
                        JsonObject = item.JsonObject,
                        Data = item.Data,
                        TransactionId = request.TransactionId
                    };
                    // Validation runs before any commit, so if it throws, the commit step is
                    // skipped and the finally block still releases the lock.
                    ValidateIndexes(item);
                    if (request.TransactionId == null)
                        item.Commit();
                    else
                    {
                        var transaction = TransactionManager.GetTransaction(request.TransactionId.Value);
                        if (transaction != null)
                            transaction.AddIndexes(Definition.Name, item.Transaction);
                    }
                    return item;
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    Unlock(item, request);
                }
            }
            return null;
        }

        /// <summary>
        /// Same flow as AddItem but with a Delete transaction whose Commit is DeleteCommit; the
        /// item stays in Data and the indexes until the delete commits.
        /// </summary>
        internal void DeleteItem(DataItem data, DeleteRequest request)
        {
            try
            {
                Lock(data, request);
                data.Transaction = new TransactionItem()
                {
                    Item = data,
                    DbTime = Manager.DataBase.Sequences.DbTime.GetObjectId(),
                    Type = TransactionType.Delete,
                    Commit = DeleteCommit,
                    JsonObject = data.JsonObject,
                    TransactionId = request.TransactionId
                };
                ValidateIndexes(data);
                if (request.TransactionId == null)
                    data.Commit();
                else
                {
                    var transaction = TransactionManager.GetTransaction(request.TransactionId.Value);
                    if (transaction != null)
                        transaction.AddIndexes(Definition.Name, data.Transaction);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                Unlock(data, request);
            }
        }

        /// <summary>
        /// A null item is ignored. The new JSON is built in the transaction copy by
        /// DataItem.Update, while the item's own text stays as it was until UpdateCommit copies it
        /// over.
        /// </summary>
        public void UpdateItem(DataItem data, UpdateRequest request)
        {
            if (data != null)
            {
                try
                {
                    // Locks before attaching the TransactionItem. If the same transaction already
                    // holds the item, its earlier TransactionItem is still set and becomes Parent
                    // of the new one through the DataItem.Transaction setter.
                    Lock(data, request);
                    // The transaction copy is a separate parse of the current text, so edits to it
                    // leave the item's own JsonObject intact as the before image.
                    data.Transaction = new TransactionItem()
                    {
                        Item = data,
                        DbTime = Manager.DataBase.Sequences.DbTime.GetObjectId(),
                        Commit = UpdateCommit,
                        Type = TransactionType.Update,
                        JsonObject = new JsonObject(data.Data),
                        Data = data.Data,
                        TransactionId = request.TransactionId
                    };
                    data.Update(request.UpdatePart, request.Replace);

                    ValidateIndexes(data);

                    if (request.TransactionId == null)
                        data.Commit();
                    else
                    {
                        var transaction = TransactionManager.GetTransaction(request.TransactionId.Value);
                        if (transaction != null)
                            transaction.AddIndexes(Definition.Name, data.Transaction);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    Unlock(data, request);
                }
            }
        }

        /// <summary>
        /// With commit true, the item is flagged deleted and removed from Data and storage. With
        /// commit false, the flag is cleared and the item goes back into Data and storage. Both
        /// paths re-feed the indexes; only the commit path records a change time.
        /// </summary>
        public void DeleteCommit(DataItem data, bool commit)
        {
            if (commit)
            {
                data.Deleted = true;
                Data.Remove(data.Id);
                // Deleted is set before ReorganizeIndexes runs, so the index code sees the item
                // already flagged.
                ReorganizeIndexes(data);
                StorageCollection.Delete(data);
                setLastUpdateTime(data);
            }
            else
            {
                data.Deleted = false;
                Data[data.Id] = data;
                ReorganizeIndexes(data);
                StorageCollection.AddItem(data);
            }
        }

        /// <summary>
        /// Ignores the commit flag: the new or before image is chosen by Transaction.Rollback,
        /// which DataItem.Rollback sets before calling Commit with false. Storage is written and a
        /// change time recorded either way.
        /// </summary>
        public void UpdateCommit(DataItem data, bool commit)
        {
            data.SetDataFromTransaction();
            ReorganizeIndexes(data);
            StorageCollection.Update(data);
            setLastUpdateTime(data);
        }

        /// <summary>
        /// Takes the text from the transaction first (the before image on rollback), then re-feeds
        /// the indexes. Commit inserts into Data and storage and records the change; rollback
        /// removes the id from both.
        /// </summary>
        public void AddCommit(DataItem data, bool commit)
        {
            data.SetDataFromTransaction();
            ReorganizeIndexes(data);
            if (commit)
            {
                Data[data.Id] = data;
                StorageCollection.AddItem(data);
                setLastUpdateTime(data);
            }
            else
            {
                Data.Remove(data.Id);
                StorageCollection.Delete(data);
            }
        }

        /// <summary>
        /// Feeds the item to every named index of the definition, loading any index not yet cached
        /// through GetIndex; unnamed index definitions are skipped.
        /// </summary>
        private void ReorganizeIndexes(DataItem data)
        {
            foreach (var index in Definition.Indexes)
            {
                if (!string.IsNullOrEmpty(index.Name))
                {
                    var indexData = GetIndex(index);
                    if (indexData != null)
                        indexData.AddItem(data);
                }
            }
        }

        /// <summary>
        /// Same walk as ReorganizeIndexes, but asks each named index to validate the item instead
        /// of adding it.
        /// </summary>
        private void ValidateIndexes(DataItem data)
        {
            IndexData indexData = null;
            foreach (var index in Definition.Indexes)
            {
                if (!string.IsNullOrEmpty(index.Name))
                {
                    indexData = GetIndex(index);
                    if (indexData != null)
                        indexData.ValidateItem(data);
                }
            }
        }

        /// <summary>
        /// Returns a fixed 100, whatever the property and value.
        /// </summary>
        public int GetSelectivityPercentage(string proeprtyName, JToken value)
        {
            return 100;
        }

        /// <summary>
        /// Replaces the in-memory map with the one the storage collection builds after loading its
        /// data; the StorageCollection getter fetches the collection first if needed.
        /// </summary>
        public void Load()
        {
            if (StorageCollection != null)
            {
                StorageCollection.LoadData();
                _data = StorageCollection.GetDataById();
            }
        }

        /// <summary>
        /// Gets the index with rebuild true, which only matters if it is not cached yet. It then
        /// recreates its ordered nodes and inserts each non-deleted item. Finally it writes the
        /// index through storage and refreshes its statistics, returning whether they are valid.
        /// </summary>
        public bool RebuildIndex(IndexDefinition definition, Guid? transactionId)
        {
            var indexData = GetIndex(definition, true);
            if (indexData != null)
            {
                indexData.Nodes.CreateOrderedNodes();
                foreach (var data in Data.Values)
                {
                    if (!data.Deleted)
                        indexData.InsetItem(data);
                    // Drops each item's parsed JSON after use so the rebuild does not keep every
                    // parsed object in memory; the JsonObject getter parses again on next access.
                    data.ClearObjects();
                }
                indexData.UpdateHeader();
                indexData.ValidateNodes();
                StorageCollection.WriteIndex(indexData, transactionId);
                return UpdateStatistics(definition, true);
            }
            return false;
        }

        /// <summary>
        /// Replays one logged change into the indexes only: it attaches a TransactionItem of the
        /// given type with the logged time, validates and re-feeds the indexes, and calls no
        /// commit. Exceptions are logged, not thrown. The finally block drops the item's text and
        /// transaction, so Data reloads on next access.
        /// </summary>
        public void RecoverIndexes(DataItem dataItem, string newData, TransactionType transactionType, long updateTime)
        {
            try
            {
                if (transactionType == TransactionType.Create)
                {
                    dataItem.Transaction = new TransactionItem()
                    {
                        Item = dataItem,
                        Type = TransactionType.Create,
                        DbTime = updateTime,
                        Commit = AddCommit,
                        JsonObject = dataItem.JsonObject,
                        Data = dataItem.Data,
                        Recovery = true
                    };
                }
                else if (transactionType == TransactionType.Delete)
                {
                    dataItem.Transaction = new TransactionItem()
                    {
                        Item = dataItem,
                        DbTime = updateTime,
                        Type = TransactionType.Delete,
                        JsonObject = dataItem.JsonObject
                    };
                }
                else
                {
                    dataItem.Transaction = new TransactionItem()
                    {
                        Item = dataItem,
                        DbTime = updateTime,
                        Type = TransactionType.Update,
                        JsonObject = new JsonObject(dataItem.Data),
                        Data = dataItem.Data,
                        Recovery = true
                    };
                    // For updates, newData replaces the transaction copy whole, while the item's
                    // current text becomes the before image.
                    dataItem.Update(newData, true);
                }
                ValidateIndexes(dataItem);
                ReorganizeIndexes(dataItem);
            }
            catch (Exception exp)
            {
                Manager.DataBase.Storage.LogException(exp);
            }
            finally
            {
                dataItem.Data = null;
                dataItem.DataLoaded = false;
                dataItem.Transaction = null;
            }
        }

        /// <summary>
        /// Removes the cached index under the write lock; a null definition is ignored, and only
        /// the in-memory entry is dropped here.
        /// </summary>
        public void DropIndex(IndexDefinition definition)
        {
            if (definition == null)
                return;
            try
            {
                _lockerReaderWriter.EnterWriteLock();
                if (Indexes.ContainsKey(definition))
                    Indexes.Remove(definition);
            }
            catch
            {
                throw;
            }
            finally
            {
                _lockerReaderWriter.ExitWriteLock();
            }
        }

        /// <summary>
        /// Computes fresh statistics from the index (loading it if needed) and stores them by index
        /// name under _lockObject. It passes them to storage with the persist flag and returns
        /// their Valid flag; the result is false for a null definition.
        /// </summary>
        public bool UpdateStatistics(IndexDefinition definition, bool persist = true)
        {
            IndexData indexData = GetIndex(definition, false);
            if (indexData != null)
            {
                StatisticsCollection statistics = new StatisticsCollection();
                indexData.UpdateStatistics(statistics);
                lock (_lockObject)
                    StatisticsByName[definition.Name] = statistics;
                StorageCollection.UpdateStatistics(statistics, persist);
                return statistics.Valid;
            }
            return false;
        }

        /// <summary>
        /// Gets or creates the item's lock entry and runs the deadlock check. Under the item's
        /// monitor it then waits while another request is updating the item, or while a different
        /// transaction holds it and this request has one too. On exit the entry marks this request
        /// as updating and, for a transactional request, binds the transaction and adds the entry
        /// to it.
        /// </summary>
        private void Lock(DataItem item, CollectionRequestBase request)
        {
            LockItem lockItem = null;
            lock (LockItems)
            {
                if (!LockItems.ContainsKey(item.Id))
                    LockItems[item.Id] = new LockItem()
                    {
                        CollectionName = request.CollectionName,
                        Item = item,
                        Request = request,
                        Updating = false
                    };
                lockItem = LockItems[item.Id];
            }
            TransactionContext transactionItem = null;
            if (request.TransactionId != null)
                transactionItem = TransactionManager.GetTransaction(request.TransactionId.Value);
            // Runs once, before any waiting and outside the item's monitor, with the entry and
            // this request's transaction, which may be null.
            TransactionManager.CheckDeadlock(lockItem, transactionItem);
            lock (item)
            {
                // Puts the entry back if Unlock removed it before this request took the item. A
                // waiting request is among the blocked ones, so Unlock keeps the entry meanwhile.
                lock (LockItems)
                {
                    if (!LockItems.ContainsKey(item.Id))
                        LockItems[item.Id] = lockItem;
                    lockItem = LockItems[item.Id];
                }
                while (lockItem.Updating || (lockItem.Transaction != null && transactionItem != null && lockItem.Transaction.Id != transactionItem.Id))
                {
                    // Being listed as blocked makes Unlock keep the entry and PulseAll the waiters
                    // instead of deleting it.
                    lockItem.BlockedRequests.Add(request);
                    TransactionContext blockingTransaction = null;
                    if (lockItem.Transaction != null)
                    {
                        if (transactionItem == null || transactionItem.Id != lockItem.Transaction.Id)
                        {
                            blockingTransaction = lockItem.Transaction;
                            // The holding transaction records that this request's transaction
                            // (null without one) waits on it; the record is undone after each
                            // wake-up.
                            blockingTransaction.AddBlockingTransactions(lockItem, transactionItem?.Id);
                        }
                    }
                    // Wait releases the item's monitor and reacquires it on wake-up; the loop
                    // re-tests the condition, because PulseAll wakes every waiter and only one can
                    // take the item.
                    System.Threading.Monitor.Wait(item);
                    lockItem.BlockedRequests.Remove(request);
                    if (blockingTransaction != null)
                        blockingTransaction.RemoveBlockingTransactions(lockItem, transactionItem?.Id);
                }
                lockItem.Request = request;
                // Stays true until Unlock, which is what makes later requests for the item wait.
                lockItem.Updating = true;
                if (transactionItem != null)
                {
                    lockItem.Transaction = transactionItem;
                    lockItem.Transaction.LastOperationTime = DateTime.Now;
                    // Because Unlock keeps a transaction-held entry, binding it here keeps other
                    // transactional requests waiting until the transaction releases the entry.
                    lockItem.Transaction.Add(Definition.Name, lockItem);
                }
            }
        }

        /// <summary>
        /// If the entry is missing, one is created just to be cleared. Updating is reset. A hold
        /// without a transaction also detaches the item's TransactionItem and either wakes waiters
        /// or, with none, deletes the entry. A transaction-held entry is kept and only its waiters
        /// are woken.
        /// </summary>
        private void Unlock(DataItem item, CollectionRequestBase request)
        {
            LockItem lockItem = null;
            lock (LockItems)
            {
                if (!LockItems.ContainsKey(item.Id))
                    LockItems[item.Id] = new LockItem()
                    {
                        CollectionName = request.CollectionName,
                        Item = item,
                        Request = request,
                        Updating = true
                    };
                lockItem = LockItems[item.Id];
            }
            bool deleteLockItem = false;
            lock (item)
            {
                lockItem.Updating = false;
                if (lockItem.Transaction == null)
                {
                    lockItem.Item.Transaction = null;
                    if (lockItem.BlockedRequests.Count > 0)
                        System.Threading.Monitor.PulseAll(item);
                    else
                        deleteLockItem = true;
                }
                else if (lockItem.BlockedRequests.Count > 0)
                    System.Threading.Monitor.PulseAll(item);
                if (deleteLockItem)
                {
                    lock (LockItems)
                    {
                        if (LockItems.ContainsKey(item.Id))
                            LockItems.Remove(item.Id);
                    }
                }
            }
        }
    }
}
