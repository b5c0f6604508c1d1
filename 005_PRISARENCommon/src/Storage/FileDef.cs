/*
 * Keeps one storage unit's records as a mapping file of fixed-size BSON header rows, one per
 * DataItem, plus a data file holding each item's UTF-8 payload at its StartIndex. StorageItem
 * loads rows once into a per-id dictionary, tracks the end offset (Size) and the next free header
 * row (HeaderIndex), and turns add, update, relocate and delete calls into DataHistory entries.
 * Those entries collect in a change-history collection that GetChangeHistory writes out. The
 * mapping stream must be read by GetMappingsCount before the dictionary is first built. LogQueue
 * batches non-transactional histories into numbered update-log files that roll over at a length
 * limit.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Snappy;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PRISAREN.Common.Storage
{
    /// <summary>
    /// One storage unit of a StorageCollection, named by the collection description and its
    /// definition id, with its size and header size kept on the StorageDefinition.
    /// </summary>
    public class StorageItem
    {
        #region MemberField

        private byte[] _descriptionAsByte;

        /// <summary>
        /// Built on first use and cached, so the Exists flag and Stream set on them persist across
        /// calls.
        /// </summary>
        private DbFileInfo _mappingFile;
        private DbFileInfo _dataFile;
        /// <summary>
        /// Null until LoadItems runs once; after that it is the only in-memory index of rows, keyed
        /// by item id.
        /// </summary>
        private Dictionary<int, DataItem> _mappingItemsById;
        /// <summary>
        /// One stream per header row, read by GetMappingsCount and dropped by LoadItems once
        /// parsed.
        /// </summary>
        private List<MemoryStream> _mappingStream;
        private DataHistoryCollection _changeHistory;

        private object _changeHistoryLock = new object();
        /// <summary>
        /// Serializes seeking and reading on the shared data-file stream in LoadItem.
        /// </summary>
        private object _updateLock = new object();
        #endregion MemberField

        #region Constructor

        public StorageItem(StorageCollection collection, StorageDefinition definition)
        {
          this.StorageCollection =collection;
            Definition = definition;
        }
        #endregion Constructor

        #region Property

        public StorageCollection StorageCollection { get; }

        public StorageDefinition Definition
        {
            get;
        }

        public virtual string Description
        {
            get { return string.Format("{0}-{1}", StorageCollection.Description, Definition.Id); }
        }

        /// <summary>
        /// Encoded once; later changes to the collection description are not reflected.
        /// </summary>
        public byte[] DescriptionAsByte
        {
            get
            {
                if (_descriptionAsByte == null)
                {
                    _descriptionAsByte = Encoding.UTF8.GetBytes(Description);
                }
                return _descriptionAsByte;
            }
        }

        public DbFileInfo MappingFile
        {
            get
            {
                if (_mappingFile == null)
                {
                    _mappingFile = new DbFileInfo
                    {
                        FileType = DbConfiguration.MapTypeName,
                        Directory = StorageCollection.Definition.BaseDirectory,
                        FileName =Definition.Id.ToString()
                    };
                }
                return _mappingFile;
            }
        }

        public DbFileInfo DataFile
        {
            get
            {
                if (_dataFile == null)
                {
                    _dataFile = new DbFileInfo
                    {
                        FileType = DbConfiguration.DataTypeName,
                        Directory = StorageCollection.Definition.BaseDirectory,
                        FileName = Definition.Id.ToString()
                    };
                }
                return _dataFile;
            }
        }
        /// <summary>
        /// Offset one past the last allocated byte; new and relocated items start here.
        /// </summary>
        public long Size
        {
            get { return Definition.Size; }
            private set { Definition.Size = value; }

        }

        /// <summary>
        /// Row number the next added item gets in the mapping file; header byte offset is this
        /// times HeaderSize.
        /// </summary>
        private int HeaderIndex { get; set; }

        public int HeaderSize
        {
            get
            {
                return Definition.HeaderSize;
            }
            // Ignored once a mapping file exists, since existing rows were laid out with the old
            // header size.
            set
            {
                if (!MappingFile.Exists)
                {
                    Definition.HeaderSize = value;
                }
            }
        }

        #endregion Property

        /// <summary>
        /// Each access goes through LoadItems, which only does work the first time.
        /// </summary>
        internal Dictionary<int, DataItem> MappingItemsById
        {
            get
            {
                LoadItems();
                return _mappingItemsById;
            }

        }

        /// <summary>
        /// Reads the mapping stream split into rows of HeaderSize bytes. After LoadItems clears the
        /// stream, a later call reads the file again.
        /// </summary>
        public int GetMappingsCount()
        {
            if (_mappingStream == null)
            {

                _mappingStream = StorageCollection.Manager.ReadStream(MappingFile.FullFileName, true, Definition.HeaderSize);
            }
            // A storage item whose rows have not reached the disk yet has no mapping file.
            return _mappingStream == null ? 0 : _mappingStream.Count;
        }

        /// <summary>
        /// Returns true only for the call that builds the dictionary. If no mapping stream was read
        /// beforehand, the dictionary is created empty and is never filled later.
        /// </summary>
        private bool LoadItems()
        {
            if (_mappingItemsById == null)
            {
                // Double-checked under the instance lock so concurrent first callers parse the
                // rows only once.
                lock (this)
                {
                    if (_mappingItemsById == null)
                    {
                        Dictionary<int, DataItem> temp = null;
                        if (_mappingStream != null)
                        {
                            MappingFile.Exists = true;
                        }
                        if (_mappingStream != null)
                        {
                            temp = new Dictionary<int, DataItem>(_mappingStream.Count);
                            DataItem dataItem = null;
                            int headerIndex = 0;
                            long size = 0;
                            // Every parsed item is also registered with the collection and marked
                            // as not yet having its data read from the data file.
                            foreach (var item in _mappingStream)
                            {
                                try
                                {
                                    using (BsonDataReader reader = new BsonDataReader(item))
                                    {
                                        dataItem = StorageCollection.JsonSerializer.Deserialize<DataItem>(reader);
                                        if (dataItem != null)
                                        {
                                            // HeaderIndex is the row's own position in the file;
                                            // a row that fails to deserialize still takes its
                                            // index, so later rows keep theirs.
                                            dataItem.HeaderIndex = headerIndex;
                                            this.StorageCollection.AddDataItem(dataItem);
                                            dataItem.Storage = this;
                                            dataItem.DataLoaded = false;
                                            // Size ends as the largest EndIndex seen, e.g. rows
                                            // ending at 40, 120 and 90 give Size 120.
                                            if (size < dataItem.EndIndex)
                                            {
                                                size = dataItem.EndIndex;
                                            }
                                            temp[dataItem.Id] = dataItem;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    StorageCollection.Manager.LogException(ex);
                                    StorageCollection.Manager.LogInfo(string.Format("Loading row error!!! Storage Item Description: {0}, Row: {1}", Description, headerIndex));
                                    // A bad row is logged and skipped; the finally block still
                                    // advances the row counter.
                                    continue;
                                }
                                finally
                                {
                                    headerIndex++;
                                }
                            }
                            // HeaderIndex becomes the total row count, including rows that failed,
                            // so new items append after them.
                            Size = size;
                            HeaderIndex = headerIndex;
                            _mappingStream = null;
                        }
                        _mappingItemsById = temp == null ? new Dictionary<int, DataItem>() : temp;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns null while the database is recovering. Otherwise it sorts items by StartIndex
        /// and flags any item that starts before the highest EndIndex seen among earlier items.
        /// </summary>
        public HashSet<int> GetCorruptedList()
        {

            if (StorageCollection.Manager.DataBase.OnRecovery)
                return null;
            HashSet<int> result = new HashSet<int>();
            var items = MappingItemsById.Values
                .OrderBy(i => i.StartIndex)
                .ToArray();
            long size = 0;
            // Example: A at 0..50 then B at 30..80 gives size 50; 30 < 50, so A and B are both
            // flagged. Fewer than two items give an empty set.
            for (int index = 1; index < items.Length; index++)
            {
                if (size < items[index - 1].EndIndex)
                {
                    size = items[index - 1].EndIndex;
                }
                if (items[index].StartIndex < size)
                {
                    result.Add(items[index].Id);
                    result.Add(items[index - 1].Id);
                    StorageCollection.Manager.LogInfo(string.Format("corrupted item Id : {0},  StartIndex: {1} , EndIndex: {2}", items[index].Id, items[index].StartIndex, items[index].EndIndex));
                }
            }
            return result;
        }

        /// <summary>
        /// Ids not in the mapping are ignored. Matched items take the incoming source and data, and
        /// their length is recomputed from the new source.
        /// </summary>
        public void UpdateItems(List<DataItem> corruptedItems)
        {
            if (corruptedItems != null)
            {
                foreach (var item in corruptedItems)
                {
                    if (MappingItemsById.ContainsKey(item.Id))
                    {
                        MappingItemsById[item.Id].DataSource = item.DataSource;
                        MappingItemsById[item.Id].DataLoaded = false;
                        MappingItemsById[item.Id].SetLenght(MappingItemsById[item.Id].DataSource, StorageCollection.Definition.AllocationRate);
                        MappingItemsById[item.Id].Data = item.Data;

                    }
                }
            }
        }

        /// <summary>
        /// Lays out every non-deleted item again from offset zero in dictionary order, starting
        /// each at the Size left by the previous kept item's EndIndex.
        /// </summary>
        public void ShrinkData()
        {
            Size = 0;
            foreach (var item in MappingItemsById)
            {
                if (!item.Value.Deleted)
                {
                    DataHistory history = new DataHistory
                    {
                        Id = item.Value.Id,
                        DbTime = item.Value.LastUpdateTime,
                        Data = item.Value.Data == null ? null : Encoding.UTF8.GetBytes(item.Value.Data)
                    };
                    item.Value.StartIndex = Size;
                    Size = item.Value.EndIndex;
                    SetHistoryHeader(item.Value, history);
                    AddChangeHistory(history);
                    // Each rewritten item is queued in the change history and also passed straight
                    // to the manager's Write.
                    this.StorageCollection.Manager.Write(history);
                }
            }
        }

        /// <summary>
        /// Opens the data file stream lazily under the instance lock; if the manager returns no
        /// stream, Stream stays null and Exists is not set.
        /// </summary>
        public void ReadData()
        {
            if (DataFile != null)
            {
                if (DataFile.Stream == null)
                {
                    lock (this)
                    {
                        if (DataFile.Stream == null)
                        {
                            DataFile.Stream = StorageCollection.Manager.ReadStream(DataFile.FullFileName, true);
                            if (DataFile.Stream != null)
                            {
                                DataFile.Exists = true;
                            }
                        }
                    }
                }
            }
        }
        public void ClearData()
        {
            if (DataFile.Stream != null)
            {
                DataFile.Stream.Close();
                DataFile.Stream = null;
            }
        }

        /// <summary>
        /// Builds the item index, then always closes the data stream, whether or not loading threw.
        /// </summary>
        public bool LoadData()
        {
            try
            {
                return LoadItems();
            }
            catch
            {
                throw;
            }
            finally
            {
                ClearData();
            }
        }

        /// <summary>
        /// Fills data.Data by reading Lenght bytes at StartIndex and decoding them as UTF-8.
        /// Deleted or null items are skipped.
        /// </summary>
        internal void LoadItem(DataItem data)
        {
            if (data != null && !data.Deleted)
            {
                ReadData();
                if (DataFile.Stream != null)
                {
                    // A range past the end of the file is logged and data.Data is left unchanged
                    // instead of failing.
                    if (data.StartIndex + data.Lenght > this.DataFile.Stream.Length)
                    {
                        StorageCollection.Manager.LogInfo(string.Format(" Definition : {3} Capacity: {0} Id: {1} EndIndex: {2}", DataFile.Stream.Length, data.Id, data.EndIndex, Description));
                        return;
                    }
                    byte[] dataAsByte = null;
                    int readDatasize = 0;
                    // Position and Read must happen together because the stream is shared; another
                    // thread moving Position in between would read the wrong bytes.
                    lock (_updateLock)
                    {
                        dataAsByte = new byte[data.Lenght];
                        DataFile.Stream.Position = data.StartIndex;
                        readDatasize = DataFile.Stream.Read(dataAsByte, 0, data.Lenght);
                    }
                    // A short read throws rather than storing a partial string.
                    if (readDatasize != data.Lenght)
                    {
                        throw new Exception("Data bozuk");
                    }
                    else
                    {
                        data.Data = Encoding.UTF8.GetString(dataAsByte);
                    }


                }
            }
        }



        #region ChangeMethods

        private DataHistoryCollection ChangeHistory
        {
            get
            {
                if (_changeHistory == null)
                {
                    lock (_changeHistoryLock)
                    {
                        if (_changeHistory == null)
                        {
                            _changeHistory = new DataHistoryCollection();
                        }
                    }
                }
                return _changeHistory;
            }
        }

        /// <summary>
        /// Rejects an id that is already mapped. Otherwise it appends the item at Size, gives it
        /// the next header row and queues a history holding its serialized header.
        /// </summary>
        public bool AddItem(DataItem item, DataHistory history)
        {
            if (MappingItemsById.ContainsKey(item.Id))
            {
                return false;
            }
            // Allocated length is derived from the history payload and the collection's allocation
            // rate, so it can exceed the payload length.
            item.SetLenght(history.Data, StorageCollection.Definition.AllocationRate);
            // New items are appended at the current end. An item that would end past MaxSize is
            // rejected before Size moves, so the file keeps its size.
            item.StartIndex = Size;
            if (item.EndIndex > Definition.MaxSize)
            {
                return false;
            }
            Size = item.EndIndex;
            // HeaderIndex is consumed only after the MaxSize check passes, so a rejected item
            // leaves no gap in the rows.
            item.HeaderIndex = HeaderIndex;
            HeaderIndex++;
            MappingItemsById[item.Id] = item;
            SetHistoryHeader(item, history);
            AddChangeHistory(history);
            return true;
        }

        /// <summary>
        /// Gives the item a new allocation sized for history.Data; with checkFileSize false the
        /// MaxSize limit is skipped.
        /// </summary>
        public bool RelocateItem(DataItem item, DataHistory history, bool checkFileSize = true)
        {
            // The last item in the file can grow in place because nothing follows it; any other
            // item moves to the current end.
            if (item.EndIndex == Size)
            {
                item.SetLenght(history.Data, StorageCollection.Definition.AllocationRate);
            }
            else
            {
                item.SetLenght(history.Data, StorageCollection.Definition.AllocationRate);
                item.StartIndex = Size;
            }
            if (checkFileSize)
            {
                if (item.EndIndex > Definition.MaxSize)
                {
                    // When relocation would exceed MaxSize the item is removed from the mapping
                    // and the history is marked deleted, before Size moves.
                    Delete(item, history);
                    return false;
                }
            }
            Size = item.EndIndex;
            SetHistoryHeader(item, history);
            AddChangeHistory(history);
            return true;
        }
        /// <summary>
        /// Refuses items whose header size no longer matches configuration by deleting them.
        /// Otherwise it keeps the item in place when UpdateLenght accepts the new length and
        /// relocates it when it does not. history.Data must be non-null.
        /// </summary>
        public bool Update(DataItem item, DataHistory history, bool checkFileSize = true)
        {
            if (HeaderSize != StorageCollection.Manager.DataBase.Configuration.StorageItemHeaderSize)
            {
                Delete(item, history);
                return false;
            }
            if (item.UpdateLenght(history.Data.Length))
            {
                SetHistoryHeader(item, history);
                AddChangeHistory(history);
            }
            else
            {
                return RelocateItem(item, history, checkFileSize);
            }
            return true;
        }
        /// <summary>
        /// Returns false and queues nothing when the id is not mapped; otherwise the history is
        /// marked deleted before the header is serialized.
        /// </summary>
        public bool Delete(DataItem item, DataHistory history)
        {
            if (MappingItemsById.ContainsKey(item.Id))
            {
                history.Deleted = true;
                MappingItemsById.Remove(item.Id);
                SetHistoryHeader(item, history);
                AddChangeHistory(history);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Serializes the item into history.Header and records where the header and data belong in
        /// their files.
        /// </summary>
        private void SetHistoryHeader(DataItem item, DataHistory history)
        {
            item.Storage = this;
            if (history != null)
            {
                item.LastUpdateTime = history.DbTime;
                history.Storage = this;
                history.StartIndex = item.StartIndex;
                // Deleted is set from the history only while the item is serialized, so the header
                // shows the deletion but the in-memory item keeps its flag.
                bool deleted = item.Deleted;
                item.Deleted = history.Deleted;
                using (MemoryStream ms = new MemoryStream())
                {
                    using (BsonDataWriter bw = new BsonDataWriter(ms))
                    {
                        StorageCollection.JsonSerializer.Serialize(bw, item);
                        history.Header = ms.ToArray();

                    }
                }
                // Byte offset of the row in the mapping file, e.g. row 3 with HeaderSize 256 gives
                // 768.
                history.HeaderIndex = item.HeaderIndex * HeaderSize;
                item.Deleted = deleted;
            }
        }

        internal void AddChangeHistory(DataHistory history)
        {
            ChangeHistory.Add(history);
        }


        /// <summary>
        /// Replays a history during recovery and returns the item it replaced, or null if the id
        /// was new.
        /// </summary>
        internal DataItem Recover(DataItem dataItem, DataHistory history)
        {
            DataItem oldItem = null;
            if (MappingItemsById.ContainsKey(history.Id))
            {
                oldItem = MappingItemsById[history.Id];
                // An existing item at least as recent as the history wins; the history is not
                // queued and the sequence is not updated.
                if (oldItem.LastUpdateTime >= history.DbTime)
                    return oldItem;
                if (oldItem.HeaderIndex != dataItem.HeaderIndex)
                {
                    StorageCollection.Manager.LogInfo(string.Format("Definition : {3} HeaderIndex:{0} - {1} Id: {2}", oldItem.HeaderIndex, dataItem.HeaderIndex, history.Id, Description));
                }
                AddChangeHistory(history);
                if (!dataItem.Deleted)
                {
                    MappingItemsById[dataItem.Id] = dataItem;
                    StorageCollection.AddDataItem(dataItem);
                    // HeaderIndex and Size only ever grow here, staying one past the highest row
                    // and at the largest end seen.
                    if (HeaderIndex <= dataItem.HeaderIndex + 1)
                    {
                        HeaderIndex = dataItem.HeaderIndex + 1;
                    }
                    if (Size < dataItem.EndIndex)
                    {
                        Size = dataItem.EndIndex;
                    }

                }
                else
                {
                    MappingItemsById.Remove(dataItem.Id);
                }
            }
            else
            {
                MappingItemsById[dataItem.Id] = dataItem;
                StorageCollection.AddDataItem(dataItem);
                if (HeaderIndex <= dataItem.HeaderIndex)
                {
                    HeaderIndex = dataItem.HeaderIndex + 1;
                }
                if (Size < dataItem.EndIndex)
                {
                    Size = dataItem.EndIndex;
                }
                AddChangeHistory(history);
            }
            // Updates the collection sequence for every replayed history that is not stale.
            StorageCollection.Definition.UpdateSequence(dataItem);
            return oldItem;
        }
        /// <summary>
        /// Writes the pending change history and returns the same collection.
        /// </summary>
        public DataHistoryCollection GetChangeHistory()
        {
            ChangeHistory.Write();
            return ChangeHistory;
        }

        #endregion ChangeMethods

    }

    /// <summary>
    /// Buffers histories and spreads them over numbered update-log files, each closed once it
    /// reaches MaxFileLenght.
    /// </summary>
    public class LogQueue
    {
        private object _itemsLock = new object();
        /// <summary>
        /// Pending histories, swapped out wholesale by GetLogInfo; null when nothing is queued.
        /// </summary>
        private List<DataHistory> _items;
        private List<UpdateLogFile> _updateLogs;
        private UpdateLogFile _currentUpdateLog;
        /// <summary>
        /// Cutoff set by Clear; logs whose EndTime is at or before it are flagged for deletion.
        /// Zero disables the cleanup.
        /// </summary>
        private long _lastwriteTime;
        public Func<string, string> CompressFunction
        {
            get;
            set;
        }
        public int MaxFileLenght { get; set; }
        public string Directory { get; set; }
        /// <summary>
        /// Histories carrying a TransactionId are dropped here and never reach a log file.
        /// </summary>
        public void AddLogQueue(DataHistory file)
        {
            if (file.TransactionId != null)
            {
                return;
            }
            lock (_itemsLock)
            {
                if (_items == null)
                {
                    _items = new List<DataHistory>();
                }
                _items.Add(file);
            }
        }
        /// <summary>
        /// Starts the next log file, numbered one above the current one, or 1 for the first.
        /// </summary>
        private void createUpdateLog()
        {
            if (_updateLogs == null)
                _updateLogs = new List<UpdateLogFile>();
            if (_currentUpdateLog == null)
                _currentUpdateLog = new UpdateLogFile
                {
                    FileNo = 1,
                    Directory = Directory,
                    FileType = StorageManager.LogFileType
                };
            else
                _currentUpdateLog = new UpdateLogFile
                {
                    FileNo = _currentUpdateLog.FileNo + 1,
                    Directory = Directory,
                    FileType = StorageManager.LogFileType
                };
            _updateLogs.Add(_currentUpdateLog);

        }
        /// <summary>
        /// Marks the current log file as ready to be written.
        /// </summary>
        private void setUpdateLog()
        {
            _currentUpdateLog.Write = true;
        }
        /// <summary>
        /// Moves pending histories into log files, then prunes old logs and returns the full list
        /// of log files.
        /// </summary>
        public List<UpdateLogFile> GetLogInfo()
        {
            // The current batch is captured and detached under the lock, so items added after the
            // swap land in a fresh list for the next call.
            List<DataHistory> dataHistories;

            // A current log that has been deleted is replaced before new entries go in.
            if (_currentUpdateLog == null || _currentUpdateLog.Deleted == true)
            {
                createUpdateLog();
            }
            lock (_itemsLock)
            {
                dataHistories = _items;
                _items = null;
            }

            if (dataHistories != null && dataHistories.Count > 0)
            {
                foreach (var i in dataHistories)
                {

                    _currentUpdateLog.Add(i);
                    // Example: MaxFileLenght 100 and a log reaching 120 bytes after an add is
                    // marked for writing and a new file takes the next entries.
                    if (_currentUpdateLog.Length >= MaxFileLenght)
                    {
                        setUpdateLog();
                        createUpdateLog();
                    }
                }

                // Skips marking the fresh, empty file that exists when the last entry exactly
                // filled the previous one.
                if (_currentUpdateLog.Length > 0)
                {
                    setUpdateLog();
                }
            }
            if (_lastwriteTime > 0)
            {
                // Iterates a copy so entries can be removed from the list while looping.
                foreach (var item in _updateLogs.ToList())
                {
                    if (item.Deleted == true)
                    {
                        _updateLogs.Remove(item);
                    }
                    if (item.EndTime <= _lastwriteTime)
                    {
                        item.Delete = true;
                    }
                }
            }
            return _updateLogs;
        }

        /// <summary>
        /// Only records the cutoff; logs are flagged on the next GetLogInfo call.
        /// </summary>
        public void Clear(long writeTime)
        {
            _lastwriteTime = writeTime;
        }
    }
}
