/*
 * Buffers pending changes to storage items until they are written. Each DataHistory holds one
 * change's data and header bytes, its positions, its db time and its deleted flag.
 * DataHistoryCollection keeps them by Id, so a later Add with the same Id replaces the earlier
 * one. Write snapshots the buffer into two lists, one ordered by HeaderIndex and one by
 * StartIndex, then empties the buffer and marks a write in progress. The lists are read with
 * GetItemsByHeader and GetItemsByData, and Clear ends the write. A second Write blocks until Clear
 * is called.
 */
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PRISAREN.Common.Storage
{
    public class DataHistory
    {
        #region Properties
        public int Id { get; set; }
        public long DbTime { get; set; }
        public StorageItem Storage { get; set; }
        public long StartIndex { get; set; }
        public Guid? TransactionId { get; set; }
        public bool Persist { get; set; }
        public int HeaderIndex { get; set; }
        public bool Deleted { get; set; }
        public byte[] Data { get; set; }
        public byte[] Header { get; set; }
        public int Length
        {
            get
            {
                // Data counts only while the change is not deleted. Example: 100 data bytes, a
                // 16-byte header and a 10-byte description give 100+16+10+4 = 130; if Deleted is
                // set, the result is 30.
                return (Data != null && !Deleted ? Data.Length : 0) + (Header.Length) + Storage.DescriptionAsByte.Length + 4;
            }
        }
        #endregion
        public DataHistory()
        {
        }
    }
    public class DataHistoryCollection
    {
        private Dictionary<int, DataHistory> _items;
        private long _dbTime;
        private bool isWriting;
        private bool waitWrite;


        private IEnumerable<DataHistory> _orderedHeaders;
        private IEnumerable<DataHistory> _orderedData;

        private object _dbTimeLock = new object();
        private object _itemsLock = new object();
        private object _writeLock = new object();

        /// <summary>
        /// Created on first access with a double-checked lock on this.
        /// </summary>
        public Dictionary<int, DataHistory> Items
        {
            get
            {
                if (_items == null)
                    lock (this)
                        if (_items == null)
                            _items = new Dictionary<int, DataHistory>();
                return _items;
            }
        }
        public long DbTime
        {
            get { return _dbTime; }
            // Only ever rises. Adding histories with times 50 and then 40 leaves DbTime at 50.
            private set
            {
                lock (_dbTimeLock)
                    if (value > _dbTime)
                        _dbTime = value;
            }
        }
        public void Add(DataHistory history)
        {
            if (history == null)
                return;
            // Uses only the items lock, so Add is not blocked during a write; changes added then
            // go into the next batch.
            lock (_itemsLock)
                Items[history.Id] = history;
            DbTime = history.DbTime;
        }

        public void Write()
        {
            lock (_writeLock)
            {
                // Waits until Clear ends the previous write, so an unread snapshot is never
                // overwritten. waitWrite tells Clear that a waiter needs PulseAll.
                while (isWriting)
                {
                    waitWrite = true;
                    Monitor.Wait(_writeLock);
                }
                lock (_itemsLock)
                {
                    // ToList takes copies, so clearing Items right after does not empty the
                    // snapshot.
                    _orderedHeaders = Items.Values.OrderBy(dh => dh.HeaderIndex).ToList();
                    _orderedData = Items.Values.OrderBy(dh => dh.StartIndex).ToList();
                    Items.Clear();
                    isWriting = true;
                }
            }
        }
        /// <summary>
        /// Null before the first Write and after Clear.
        /// </summary>
        public IEnumerable<DataHistory> GetItemsByHeader()
        {
            return _orderedHeaders;
        }

        public IEnumerable<DataHistory> GetItemsByData()
        {
            return _orderedData;
        }

        public void Clear()
        {
            lock (_itemsLock)
            {
                _orderedHeaders = null;
                _orderedData = null;
                isWriting = false;
            }
            lock (_writeLock)
                if (waitWrite)
                {
                    waitWrite = false;
                    Monitor.PulseAll(_writeLock);
                }
        }
    }
}
