/*
 * Holds the state of one recovery run: the database time at its start, an identity built from the
 * clock and that time, the storage items touched with their collections, data items grouped per
 * storage and id, and pending file names, log lines and exceptions. StartRecovery must run first,
 * because AddLog prefixes Identity and WriteRecovery moves files into RecoveryDirectory.
 * WriteRecovery then relocates the files and hands the context to Db.Storage, keeping failures
 * instead of throwing. WriteLogs flushes the gathered logs and exceptions to Db.Storage, and Close
 * clears each storage item's data and sets Finished.
 */
using PRISAREN.Common.Cahcing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRISAREN.Common.Storage
{
    public class RecoveryContext
    {
        public Db Db { get; set; }

        public string Identity { get; private set; }

        public string RecoveryDirectory { get; private set; }
        /// <summary>
        /// Filled by StartRecovery from the current value of the DbTime sequence; EndDbTime is only
        /// set from outside.
        /// </summary>
        public long StartDbTime { get; set; }

        public long EndDbTime { get; set; }

        /// <summary>
        /// Created lazily by the getter below, so StorageItems never returns null, even before any
        /// item is added.
        /// </summary>
        private HashSet<StorageItem> _storageItems;

        public HashSet<StorageItem> StorageItems
        {
            get
            {
                if (_storageItems == null)
                {
                    _storageItems = new HashSet<StorageItem>();
                }
                return _storageItems;
            }
        }

        private HashSet<StorageCollection> _storageCollections;

        public HashSet<StorageCollection> StorageCollections
        {
            get
            {
                if (_storageCollections == null)
                {
                    _storageCollections = new HashSet<StorageCollection>();
                }
                return _storageCollections;
            }
        }

        /// <summary>
        /// A storage item already in the set is ignored, so its collection is added only when the
        /// item is new.
        /// </summary>
        public void AddItem(StorageItem storageItem)
        {
            if (StorageItems.Add(storageItem))
            {
                StorageCollections.Add(storageItem.StorageCollection);
            }
        }

        public bool Finished { get; private set; }


        private List<string> _files;

        private List<string> Files
        {
            get
            {
                if (_files == null)
                {
                    _files = new List<string>();
                }
                return _files;
            }
        }

        private List<string> _logs;

        private List<string> Logs
        {
            get
            {
                if (_logs == null)
                {
                    _logs = new List<string>();
                }
                return _logs;
            }
        }

        private List<Exception> _exceptions;

        private List<Exception> Exceptions
        {
            get
            {
                if (_exceptions == null)
                {
                    _exceptions = new List<Exception>();
                }
                return _exceptions;
            }
        }

        /// <summary>
        /// Maps each storage item to its data items grouped by DataItem.Id; stays null until the
        /// first AddDataItem.
        /// </summary>
        private Dictionary<StorageItem, Dictionary<int, List<DataItem>>> _itemsByStorage;

        public Dictionary<StorageItem, Dictionary<int, List<DataItem>>> ItemsByStorage
        {
            get { return _itemsByStorage; }
        }

        /// <summary>
        /// Builds the nested maps on demand; for example, two items with Id 5 for the same storage
        /// end up in one list of length 2 under key 5.
        /// </summary>
        public void AddDataItem(StorageItem storage, DataItem item)
        {
            if (_itemsByStorage == null)
            {
                _itemsByStorage = new Dictionary<StorageItem, Dictionary<int, List<DataItem>>>();

            }
            if (!_itemsByStorage.ContainsKey(storage))
            {
                _itemsByStorage.Add(storage, new Dictionary<int, List<DataItem>>());
            }
            if (!_itemsByStorage[storage].ContainsKey(item.Id))
            {
                _itemsByStorage[storage].Add(item.Id, new List<DataItem>());
            }
            _itemsByStorage[storage][item.Id].Add(item);
        }

        public void LogItems()
        {
            if (_itemsByStorage != null)
            {
                foreach (var stor in _itemsByStorage)
                {
                    var overlap = false;
                    // Sorting mapped items by StartIndex lets a single pass compare neighbours:
                    // overlap is set once an item starts before the previous one ends.
                    var orderItems = stor.Key.MappingItemsById.Values.OrderBy(i => i.StartIndex).ToArray();
                    for (int i = 1; i < orderItems.Length; i++)
                    {
                        if (orderItems[i].StartIndex < orderItems[i - 1].EndIndex)
                        {
                            overlap = true;
                        }
                    }
                    foreach (var item in stor.Value)
                    {
                        DataItem ite = null;
                        DataItem ite2 = null;
                        if (stor.Key.MappingItemsById.ContainsKey(item.Key))
                        {
                            ite = stor.Key.MappingItemsById[item.Key];
                        }
                        // Keeps the item with the latest LastUpdateTime; the list is never empty,
                        // because AddDataItem creates it together with its first item.
                        foreach (var i in item.Value)
                        {
                            if (ite2 == null || ite2.LastUpdateTime < i.LastUpdateTime)
                            {
                                ite2 = i;
                            }
                        }
                        if (ite != null)
                        {
                            var a = ite.LastUpdateTime;
                            var b = ite2.LastUpdateTime;
                            if (ite.LastUpdateTime == ite2.LastUpdateTime
                                && ite.StartIndex == ite2.StartIndex
                                && ite.EndIndex == ite2.EndIndex)
                            {
                                var a2 = ite.Lenght;
                                var b2 = ite2.Lenght;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Before StartRecovery, Identity is null and the line becomes "-" plus the text.
        /// </summary>
        public void AddLog(string info)
        {
            Logs.Add(string.Format("{0}-{1}", Identity, info));
        }

        public void AddException(Exception exception)
        {
            Exceptions.Add(exception);
        }

        public void AddFile(string fileName)
        {
            Files.Add(fileName);
        }

        /// <summary>
        /// The identity joins the local time at second precision with StartDbTime, so a start time
        /// of 42 gives a name ending in "-42".
        /// </summary>
        public void StartRecovery()
        {
            StartDbTime = Db.Sequences.DbTime.CurrentValue;
            Identity = string.Format("Recovery{0}-{1}", DateTime.Now.ToString("yyyyMMddHHmmss"), StartDbTime);
            RecoveryDirectory = System.IO.Path.Combine(Db.Configuration.LogDiretcory, Identity);
        }

        public void WriteRecovery()
        {
            try
            {
                if (Files.Count > 0)
                {
                    Db.Storage.CreateDirectory(RecoveryDirectory);
                    foreach (var file in Files)
                    {
                        // Replace swaps every occurrence of the log directory in the path, so a
                        // file directly under it lands directly under RecoveryDirectory. The copy
                        // comes before the delete, so an original is removed only once its copy
                        // succeeded.
                        Db.Storage.CopyFile(file, file.Replace(Db.Configuration.LogDiretcory, RecoveryDirectory), false, false);
                        Db.Storage.DeleteFile(file);
                    }
                }
                Db.Storage.WriteRecovery(this);
                AddLog("Recovery Completed");
            }
            catch (Exception exception)
            {
                AddException(exception);
            }
        }

        public void Close()
        {
            // Goes through the lazy getter, so closing with no storage items only sets Finished.
            foreach (var stor in StorageItems)
            {
                stor.ClearData();
            }
            Finished = true;
        }

        /// <summary>
        /// Logs are written before exceptions, each in the order it was added.
        /// </summary>
        public void WriteLogs()
        {
            foreach (var log in Logs)
            {
                Db.Storage.LogInfo(log);
            }
            foreach (var exception in Exceptions)
            {
                Db.Storage.LogException(exception);
            }
        }
    }
}
