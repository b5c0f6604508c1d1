/*
 * Buffers pending writes of index nodes in the same way DataHistoryCollection buffers data
 * changes, with a single ordering. Each IndexNodeHistory holds a node's pointer, bytes, header
 * data and db time. The collection keys entries by Pointer.Position, so a later change to the same
 * node replaces the earlier one. Write snapshots the entries ordered by position, empties the
 * buffer and blocks any further Write until Clear is called.
 */
using PRISAREN.Common.Cahcing;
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
    public class IndexNodeHistory
    {
        public int DefinitionId { get; set; }
        public NodePointer Pointer { get; set; }
        public long DbTime { get; set; }
        public IndexStorageItem Storage { get; set; }
        public Guid? TransactionId { get; set; }
        public byte[] Data { get; set; }
        public byte[] HeaderData{ get; set; }
        public int HeaderPosition { get; set; }
    }
    public class IndexNodeHistoryCollection
    {
        private Dictionary<int, IndexNodeHistory> _items;
        private long _dbTime;
        private bool isWriting;
        private bool waitWrite;


        private IEnumerable<IndexNodeHistory> _orderedData;

        private object _dbTimeLock = new object();
        private object _itemsLock = new object();
        private object _writeLock = new object();

        public Dictionary<int, IndexNodeHistory> Items
        {
            get
            {
                if (_items == null)
                    lock (this)
                        if (_items == null)
                            _items = new Dictionary<int, IndexNodeHistory>();
                return _items;
            }
        }
        public long DbTime
        {
            get { return _dbTime; }
            private set
            {
                lock (_dbTimeLock)
                    if (value > _dbTime)
                        _dbTime = value;
            }
        }
        public void Add(IndexNodeHistory history)
        {
            if (history == null)
                return;
            // Two changes at position 512 leave only the later one. Pointer must be non-null here.
            lock (_itemsLock)
                Items[history.Pointer.Position] = history;
            DbTime = history.DbTime;
        }

        public void Write()
        {
            lock (_writeLock)
            {
                // Blocks until Clear releases the previous snapshot.
                while (isWriting)
                {
                    waitWrite = true;
                    Monitor.Wait(_writeLock);
                }
                lock (_itemsLock)
                {
                    // ToList copies the entries ordered by file position, so clearing Items
                    // afterwards does not affect them.
                    _orderedData = Items.Values.OrderBy(dh => dh.Pointer.Position).ToList();
                    Items.Clear();
                    isWriting = true;
                }
            }
        }
        /// <summary>
        /// Null before the first Write and after Clear.
        /// </summary>
        public IEnumerable<IndexNodeHistory> GetItemsByData()
        {
            return _orderedData;
        }

        public void Clear()
        {
            lock (_itemsLock)
            {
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
