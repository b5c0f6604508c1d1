using System;
using System.Collections.Generic;
using System.Linq;
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Storage;
using System.IO;
using PRISAREN.Common.Framework;

namespace PRISAREN.Common.Locking
{
    /// <summary>
    /// Per-transaction state: held locks, index changes, unsaved history, the log file and the
    /// blocking set used for deadlock checks.
    /// </summary>
    public class TransactionContext
    {
        #region Transaction Properties
        /// <summary>
        /// Transaction identity
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Starttime
        /// </summary>
        public DateTime StartTime { get; set; }


        /// <summary>
        /// Last operation time
        /// </summary>
        public DateTime LastOperationTime { get; set; }

        #region Log File
        private TransactionLogFile _logFile;
        /// <summary>
        /// Log file
        /// </summary>
        public TransactionLogFile LogFile
        {
            get
            {
                if (_logFile == null)
                {
                    // Created lazily from Id, so Id must be set before the log file is first used.
                    _logFile = new TransactionLogFile(Id);
                }
                return _logFile;
            }
        }

        /// <summary>
        /// Transaction completed status.
        /// </summary>
        public bool Committed { get; set; }

        /// <summary>
        /// Make a transaction as rolled back
        /// </summary>
        public bool Failed { get; set; }

        /// <summary>
        /// Persisted Flag
        /// </summary>
        public bool Persist { get; set; }

        /// <summary>
        /// Transaction is finished
        /// </summary>
        public bool Finished { get; set; }

        /// <summary>
        /// Transaction is committed or rolled back.
        /// </summary>
        public bool Completed
        {
            get
            {
                return Committed || Failed;
            }
        }

        /// <summary>
        /// Transaction duration
        /// </summary>
        public int Duration
        {
            get
            {
                // Wall-clock time in milliseconds truncated to int; after about 24.8 days the cast
                // no longer gives the real duration.
                return (int)DateTime.Now.Subtract(StartTime).TotalMilliseconds;
            }
        }

        public int IdleDuration
        {
            get
            {
                return (int)DateTime.Now.Subtract(LastOperationTime).TotalMilliseconds;
            }
        }
        #endregion

        /// <summary>
        /// Lock items
        /// </summary>
        private List<LockItem> _items;

        /// <summary>
        /// Lock items
        /// </summary>
        public List<LockItem> Items
        {
            get
            {
                if (_items == null)
                {
                    _items = new List<LockItem>();
                }
                return _items;
            }
        }

        /// <summary>
        /// Data persited to update.
        /// </summary>
        private Dictionary<string, TransactionIndexCollection> _indexCollection;

        /// <summary>
        /// Data persited to update.
        /// </summary>
        private Dictionary<string, TransactionIndexCollection> IndexCollection
        {
            get
            {
                if (_indexCollection == null)
                {
                    // Double-checked so concurrent first access builds only one dictionary.
                    lock (this)
                    {
                        if (_indexCollection == null)
                        {
                            _indexCollection = new Dictionary<string, TransactionIndexCollection>();
                        }
                    }
                }
                return _indexCollection;
            }
        }

        /// <summary>
        /// Unsaved data updates
        /// </summary>
        private List<DataHistory> _history;

        /// <summary>
        /// Unsaved data updates
        /// </summary>
        public List<DataHistory> History
        {
            get
            {
                if (_history == null)
                {
                    _history = new List<DataHistory>();
                }

                return _history;
            }
        }

        /// <summary>
        /// Get data from index collection
        /// </summary>
        /// <param name="collectionName">Name of the collection</param>
        /// <returns></returns>
        public TransactionIndexCollection GetIndexCollection(string collectionName)
        {
            if (IndexCollection.ContainsKey(collectionName))
            {
                return IndexCollection[collectionName];
            }
            return null;
        }

        /// <summary>
        /// Unblocking list
        /// </summary>
        private List<LockItem> _blockingItems;
        /// <summary>
        /// Unblocking list
        /// </summary>
        internal List<LockItem> BlockingItems
        {
            get
            {
                if (_blockingItems == null)
                {
                    _blockingItems = new List<LockItem>();
                }
                return _blockingItems;
            }
        }

        /// <summary>
        /// Detect deadlock
        /// </summary>
        private HashSet<Guid> _blockingTransactions;
        private HashSet<Guid> BlockingTransactions
        {
            get
            {
                if (_blockingTransactions == null)
                {
                    _blockingTransactions = new HashSet<Guid>();
                }
                return _blockingTransactions;
            }
        }

        /// <summary>
        /// Add blocking transaction.
        /// </summary>
        /// <param name="item">Lock item</param>
        /// <param name="transactionid">Transaction</param>
        public void AddBlockingTransactions(LockItem item, Guid? transactionid)
        {
            // A committed or failed transaction records no more dependencies, so it can no longer
            // be reported as part of a deadlock.
            if (Completed)
            {
                return;
            }
            lock(this)
            {
                //Cerate element dependency
                if (!BlockingItems.Contains(item))
                {
                    BlockingItems.Add(item);
                }

                //Create Transaction Dependency
                if (transactionid.HasValue)
                {
                    // A HashSet, so blocking on the same transaction twice keeps one entry and a
                    // single removal clears it.
                    BlockingTransactions.Add(transactionid.Value);
                }
            }
           
        }

        /// <summary>
        /// Remove blocking transactions
        /// </summary>
        /// <param name="item">Lock item</param>
        /// <param name="transactionid">Transaction</param>
        public void RemoveBlockingTransactions(LockItem item, Guid? transactionid)
        {
            if (Completed)
            {
                return;
            }
            lock (this)
            {
                BlockingItems.Remove(item);
                if (transactionid.HasValue && BlockingTransactions.Contains(transactionid.Value))
                {
                    BlockingTransactions.Remove(transactionid.Value);
                }
            }
        }
        /// <summary>
        /// Check blocking transaction.
        /// </summary>
        /// <param name="transactionId">Transaction of waitting event</param>
        /// <returns></returns>
        public bool ContainsBlockingTransactions(Guid transactionId)
        {
            lock(this)
            {
                // The Contains test runs under the same lock as the Add and Remove calls above.
                return BlockingTransactions.Contains(transactionId);
            }
        }

        #endregion

        /// <summary>
        /// Add reserved item to transaction context
        /// </summary>
        /// <param name="collectionName">Name of the collection</param>
        /// <param name="item">Lock item</param>
        public void Add(string collectionName, LockItem item)
        {
            // collectionName is not used; items go into one list whatever the collection.
            Items.Add(item);
        }

        /// <summary>
        /// Add item types.
        /// </summary>
        /// <param name="collectionName">Name of the collection</param>
        /// <param name="item">Transaction item</param>
        public void AddIndexes (string collectionName, TransactionItem item)
        {
            // Items with no DataItem add no index changes.
            if (item.Item != null)
            {
                if (!IndexCollection.ContainsKey(collectionName))
                {
                    IndexCollection.Add(collectionName, new TransactionIndexCollection { CollectionName = collectionName });
                }

                IndexCollection[collectionName].Add(item);
            }
        }

        /// <summary>
        /// Add update or inser history for transaction
        /// </summary>
        /// <param name="data">Data update account object</param>
        public void AddTransactionLog(DataHistory data)
        {

            // History holds what is still unsaved; entries leave through RemoveHisotry once
            // persisted, while the log file keeps them all.
            History.Add(data);
            LogFile.Add(data);
        }

        /// <summary>
        /// Remove updated tranaction from history
        /// </summary>
        /// <param name="data">Updated log account item</param>
        public void RemoveHisotry(DataHistory data)
        {
            History.Remove(data);
        }

        /// <summary>
        /// Rollback transnaction
        /// </summary>
        public void RollBack()
        {
            // Locks are released before Failed is set; Completed stays false while the unlock
            // runs.
            Unlock();
            Failed = true;
        }

        /// <summary>
        /// Unlock lock resources
        /// </summary>
        public void Unlock()
        {
            foreach (var lockItem in Items)
            {
                // Locking on the item itself pairs with PulseAll below, which the Monitor rules
                // allow only while that lock is held.
                lock (lockItem.Item)
                {
                    lockItem.Item.Transaction = null;
                    // Clearing both sides of the link is what makes the record free for other
                    // transactions.
                    lockItem.Transaction = null;
                    // Waiters are woken whenever requests wait on this record.
                    if(lockItem.BlockedRequests.Count>0)
                    {
                        //Stop waiting the resource if it is busy.
                        System.Threading.Monitor.PulseAll(lockItem.Item);
                    } 
                }
            }
        }



    }
}
