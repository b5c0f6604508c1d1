using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Storage;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PRISAREN.Common.Locking
{
    /// <summary>
    /// Chekcs records locks and manages transactions.
    /// </summary>
    public class TransactionManager
    {
        /// <summary>
        /// File extension
        /// </summary>
        public static string LogFileType = "tran";

        /// <summary>
        /// Db
        /// </summary>
        public Db DataBase { get; set; }

        /// <summary>
        /// Db file manager.
        /// </summary>
        public StorageManager Storage
        {
            get
            {
                // DataBase must be set before any storage access.
                return DataBase.Storage;
            }
        }

        /// <summary>
        /// Create json serializer
        /// </summary>
        private JsonSerializer _jsonSerializer;

        /// <summary>
        /// Json serializer
        /// </summary>
        public JsonSerializer JsonSerializer
        {
            get
            {
                if (_jsonSerializer == null)
                {
                    _jsonSerializer = new JsonSerializer();
                }

                return _jsonSerializer;
            }
        }

        /// <summary>
        /// Transaction log file current index
        /// </summary>
        private int _fileCurrentIndex;

        /// <summary>
        /// Previousr transaction
        /// </summary>
        private TransactionContext _previousTransaction;

        /// <summary>
        /// Waitting transaction
        /// </summary>
        private TransactionContext _waitTransaction;

        /// <summary>
        /// Transaction file counter.
        /// </summary>
        private int _fileCounter = 1;

        /// <summary>
        /// Reserved files by transaction.
        /// </summary>
        private Dictionary<Guid, TransactionContext> _transactions;

        /// <summary>
        /// Data persited to update.
        /// </summary>
        private Dictionary<StorageItem, Dictionary<int, List<DataItem>>> _itemsByStorage;

        /// <summary>
        /// Reserved files by transaction.
        /// </summary>
        private Dictionary<Guid, TransactionContext> Transactions
        {
            get
            {
                if (_transactions == null)
                {
                    lock (this)
                    {
                        if (_transactions == null)
                        {
                            _transactions = new Dictionary<Guid, TransactionContext>();
                        }
                    }
                }
                return _transactions;
            }
        }

        /// <summary>
        /// Data persited to update.
        /// </summary>
        private Dictionary<StorageItem, Dictionary<int, List<DataItem>>> ItemsByStorage
        {
            get
            {
                if (_itemsByStorage == null)
                {
                    lock (this)
                    {
                        if (_itemsByStorage == null)
                        {
                            //Get Tran log files by chronological orders.
                            Storage.CreateDirectory(DataBase.Configuration.TransactionLogDiretcory);
                            string[] tranLogFiles = Storage.GetFiles(DataBase.Configuration.TransactionLogDiretcory, LogFileType);

                            var context = new RecoveryContext();
                            if (tranLogFiles != null && tranLogFiles.Length > 0)
                            {
                                foreach (var tranLogFileName in tranLogFiles)
                                {
                                    try
                                    {
                                        //Read all log file.
                                        byte[] buffer = Storage.Read(tranLogFileName, false, false);
                                        // An unreadable file is skipped, but the finally block
                                        // still registers it with the context.
                                        if (buffer == null)
                                        {
                                            continue;
                                        }

                                        //Parse  log file.
                                        int index = 0;
                                        while (index < buffer.Length)
                                        {
                                            // Each entry is a header followed by DataLength bytes;
                                            // Deserialize advances index past the header only.
                                            TransactionLogFile log = Storage.Deserialize<TransactionLogFile>(buffer, ref index);
                                            Storage.LoadDataItems(buffer, context, index, index + log.DataLength);
                                            // Skipping by DataLength keeps the next read on a
                                            // header boundary; a wrong length misreads all later
                                            // entries in the file.
                                            index += log.DataLength;
                                        }
                                    }
                                    catch (Exception exp)
                                    {
                                        // A damaged file is recorded and reading goes on with the
                                        // next file instead of stopping recovery.
                                        context.AddException(exp);
                                    }
                                    finally
                                    {
                                        context.AddFile(tranLogFileName);
                                    }
                                }
                                // When no log files exist an empty dictionary is set instead, so
                                // the getter never returns null.
                                _itemsByStorage = context.ItemsByStorage;
                            }
                            else
                            {
                                _itemsByStorage = new Dictionary<StorageItem, Dictionary<int, List<DataItem>>>();
                            }
                        }
                    }
                }
                return _itemsByStorage;
            }
        }

        #region Methods

        /// <summary>
        /// Detect DeadLock situation.
        /// if 2 tranasction trying to update, delete , insert the same record
        /// you have to save the your reservation list.
        /// </summary>
        /// <param name="item">Requested item to detect.</param>
        /// <param name="transactionInfo">Transaction navigation info</param>
        public void CheckDeadlock(LockItem item, TransactionContext transactionInfo)
        {
            /// Get rserved item to create blocking transaction list.
            TransactionContext lockTransaction = item.Transaction;
            ///Check if the referenced record is already blocked by a transaction.
            if (lockTransaction != null && transactionInfo != null && lockTransaction.Id != transactionInfo.Id)
            {
                ///Detect DeadLock 
                ///Check if the transactioninfo is contain in block list of the lockTransaction.
                if (transactionInfo.ContainsBlockingTransactions(lockTransaction.Id))
                {
                    throw new Exception(string.Format("Dead Lock Exception. Tran 1 : {0}, Tran 2 {1}", lockTransaction.Id, transactionInfo.Id));
                }
            }
        }

        /// <summary>
        /// Begin transaction and get identity of the transaction
        /// </summary>
        /// <returns>New transaction identitfy</returns>
        public Guid BeginTransaction()
        {
            Guid id = Guid.NewGuid();
            // A static lock, so every manager in the process shares it.
            lock (_lockTransaction)
            {
                Transactions[id] = new TransactionContext { Id = id, StartTime = DateTime.Now };
            }
            return id;
        }

        /// <summary>
        /// Get a transaction.
        /// </summary>
        /// <param name="tranId">Transaction id</param>
        /// <returns></returns>
        public TransactionContext GetTransaction(Guid tranId)
        {
            lock (_lockTransaction)
            {
                if (Transactions.ContainsKey(tranId))
                {
                    return Transactions[tranId];
                }
            }
            return null;
        }

        /// <summary>
        /// Commit transaction
        /// </summary>
        /// <param name="transactionId">Transaction iden</param>
        public void Commit(Guid transactionId)
        {
            var transactionInfo = GetTransaction(transactionId);
            // GetTransaction returns null for unknown ids, which throws here; a transaction with
            // no locks commits nothing, is never marked Committed and is dropped at once, as a
            // rolled-back one is.
            if (transactionInfo.Items.Count == 0)
            {
                Remove(transactionInfo);
                return;
            }
            try
            {
                foreach (var item in transactionInfo.Items)
                {
                    // Items are committed before the log is written; if writing fails the catch
                    // undoes the committed items.
                    item.Commit();
                }
                ///Write history item.
                Write(transactionInfo);
            }
            catch
            {
                foreach (var item in transactionInfo.Items)
                {
                    item.RollBack();
                }
                throw;
            }
            finally
            {
                // Locks are released whether or not the commit succeeded; Committed is set only on
                // success.
                transactionInfo.Unlock();
            }
            transactionInfo.Committed = true;
        }

        /// <summary>
        /// Rollback uncomited temporary data and free resources.
        /// </summary>
        /// <param name="transactionId">Transaction identity</param>
        public void Rollback(Guid transactionId)
        {
            var transactionInfo = GetTransaction(transactionId);
            transactionInfo.RollBack();
            // Rolled-back transactions are dropped at once; committed ones stay until
            // ClearCompletedTransactions.
            Remove(transactionInfo);
        }

        /// <summary>
        /// Remove transaction
        /// </summary>
        /// <param name="transactionInfo">Transaction to remove</param>
        private void Remove(TransactionContext transactionInfo)
        {
            lock (_lockTransaction)
            {
                Transactions.Remove(transactionInfo.Id);
            }
        }

        /// <summary>
        /// Save transaction log in log file and persist in trasnsnaction log.
        /// </summary>
        /// <param name="data">Log data without data in case of Select transaction</param>
        public bool Write(DataHistory data)
        {
            //Write transaction log to file
            if (data.TransactionId != null)
            {
                // False means the history is not part of a live transaction and nothing was
                // logged.
                var transactionInfo = GetTransaction(data.TransactionId.Value);
                if (transactionInfo != null)
                {
                    transactionInfo.AddTransactionLog(data);
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Recover aborted transaction and undo operations.
        /// </summary>
        public void RecoverTransactions(RecoveryContext context)
        {
            //get all files .tran
            string[] transactionLogFiles = Storage.GetFiles(DataBase.Configuration.LogDiretcory, LogFileType);
            int index = 0;
            foreach (var tranLogFileName in transactionLogFiles)
            {
                index++;
                long endTime = 0;
                try
                {
                    //Get data from wal file
                    endTime = LoadTransactionLogs(context, tranLogFileName);
                }
                catch (Exception exp)
                {
                    context.AddException(exp);
                }
                finally
                {
                    context.AddFile(tranLogFileName);
                    ///Backup wal files mneaning data has written in to database data file successfully.
                    if (endTime > 0)
                    {
                        // Format slots: 0 position in this run, 1 extension, 2 latest
                        // end time, e.g. dir/1700_R_2.tran for index 2, end time 1700.
                        BackupLogFile(tranLogFileName, Path.Combine(DataBase.Configuration.TransactionLogDiretcory, string.Format("{2}_R_{0}.{1}", index, LogFileType, endTime)), false);
                    }
                }
            }
        }

        /// <summary>
        /// Get last cahnged items by Ids
        /// </summary>
        /// <param name="idList">Id list</param>
        /// <returns>Data items</returns>
        public List<DataItem> GetLastUpdatedItemsById(StorageItem storageItem, IEnumerable<int> idList)
        {
            if (ItemsByStorage != null && storageItem != null && idList != null && ItemsByStorage.ContainsKey(storageItem))
            {
                List<DataItem> lastUpdatedValues = new List<DataItem>();
                foreach (var id in idList)
                {
                    if (ItemsByStorage[storageItem].ContainsKey(id))
                    {
                        DataItem lastUpdatedValue = null;
                        // Several logged versions of one Id can exist; the one with the greatest
                        // LastUpdateTime wins, and on equal times the first seen stays.
                        foreach (var logItem in ItemsByStorage[storageItem][id])
                        {
                            if (lastUpdatedValue == null || logItem.LastUpdateTime > lastUpdatedValue.LastUpdateTime)
                            {
                                lastUpdatedValue = logItem;
                            }
                        }
                        lastUpdatedValues.Add(lastUpdatedValue);
                    }
                }
                return lastUpdatedValues;
            }
            // Null, not empty, when the storage has no logged items or an argument is null.
            return null;
        }


        /// <summary>
        /// Load transaction log and validata with last updates.
        /// </summary>
        /// <param name="fileName">Transaction log file.</param>
        private long LoadTransactionLogs(RecoveryContext context, string fileName)
        {
            byte[] buffer = Storage.Read(fileName, false, false);
            long endDatetime = 0;
            if (buffer != null)
            {
                int index = 0;
                while (index < buffer.Length)
                {
                    ///Cehck if the transactions ecorded in data file.
                    TransactionLogFile log = Storage.Deserialize<TransactionLogFile>(buffer, ref index);
                    if (log.EndTime > endDatetime)
                    {
                        endDatetime = log.EndTime;
                    }
                    // Entries that ended at or before the database's start time are already in the
                    // data file and are skipped, but still count toward the returned end time.
                    if (log.EndTime <= context.StartDbTime)
                    {
                        index += log.DataLength;
                        continue;
                    }
                    Storage.LoadDataHistories(buffer, context, index, index + log.DataLength);
                    index += log.DataLength;
                }
            }
            return endDatetime;
        }

        /// <summary>
        /// Write log
        /// </summary>
        /// <param name="transactionInfo">Transaction </param>
        private void Write(TransactionContext transactionInfo)
        {
            ///Calculate file location
            TransactionContext prevTransaction = null;
            transactionInfo.LogFile.Directory = DataBase.Configuration.LogDiretcory;
            transactionInfo.LogFile.FileType = LogFileType;
            // Serializing before taking the lock gives the final Length, so the file offset can be
            // reserved while the lock is held.
            transactionInfo.LogFile.Serialize(JsonSerializer);

            lock (_lockWrite)
            {
                ///Save previous transaction to wait transaction complete
                if (_fileCurrentIndex > 0)
                {
                    prevTransaction = _previousTransaction;
                }

                transactionInfo.LogFile.FileNo = _fileCounter;
                transactionInfo.LogFile.CurrentIndex = _fileCurrentIndex;
                // Reserves a byte range, e.g. offset 900 plus Length 200 gives the next writer
                // offset 1100 in the same file.
                _fileCurrentIndex = transactionInfo.LogFile.CurrentIndex + transactionInfo.LogFile.Length;

                ///If size of file is over data base configuration size, change the file
                if (_fileCurrentIndex > DataBase.Configuration.TransactionFileSize)
                {
                    _fileCurrentIndex = 0;
                    _fileCounter++;
                }
                _previousTransaction = transactionInfo;
            }

            ///Check is previous transaction completed
            if (prevTransaction != null)
            {
                if (!prevTransaction.Persist)
                {
                    lock (_lockPresist)
                    {
                        // Checked again under the lock so a Persist set between the two checks is
                        // not missed, which would leave this thread waiting forever.
                        while (!prevTransaction.Persist)
                        {
                            // Only one waiter is remembered; a later writer overwrites it.
                            _waitTransaction = transactionInfo;
                            System.Threading.Monitor.Wait(_lockPresist);
                        }
                    }
                }
            }

            try
            {
                DataBase.Storage.Commit(transactionInfo.LogFile);
            }
            catch
            {
                throw;
            }
            finally
            {
                // Persist is set even when Commit throws, so a waiter is not left blocked by a
                // failed write.
                lock (_lockPresist)
                {
                    transactionInfo.Persist = true;

                    // Wakes every waiter; each one checks again whether its previous transaction
                    // is persisted.
                    if (_waitTransaction != null)
                    {
                        System.Threading.Monitor.PulseAll(_lockPresist);
                    }
                }
            }
        }

        private static object _lockTransaction = new object();
        private static object _lockWrite = new object();
        private static object _lockPresist = new object();

        /// <summary>
        /// Updata or insert item
        /// </summary>
        /// <param name="historyItem">Data update object</param>
        /// <returns>Return false in case of updating item is belong to transaction other item then true </returns>
        public bool PersistItem(DataHistory historyItem)
        {
            if (historyItem.TransactionId != null)
            {
                var transactionInfo = GetTransaction(historyItem.TransactionId.Value);
                if (transactionInfo != null)
                {

                    if (!transactionInfo.Persist)
                    {
                        ///Check index is alrady updated. otherwise do not save
                        historyItem.Storage.AddChangeHistory(historyItem);
                        DataBase.Storage.Write(historyItem);
                        // While the transaction is not yet durable, the change goes to storage
                        // with Persist left false, and false is returned.
                        historyItem.Persist = false;
                        return false;
                    }
                    // Once the log is durable the history entry is no longer pending, which lets
                    // ClearCompletedTransactions drop the transaction.
                    transactionInfo.RemoveHisotry(historyItem);
                }
            }
            historyItem.Persist = true;
            return true;
        }

        public bool PersistItem(IndexNodeHistory historyItem)
        {
            if (historyItem.TransactionId != null)
            {
                var transactionInfo = GetTransaction(historyItem.TransactionId.Value);
                if (transactionInfo != null)
                {

                    if (!transactionInfo.Persist)
                    {
                        ///Check index is alrady updated. otherwise do not save
                        historyItem.Storage.AddChangeHistory(historyItem);
                        DataBase.Storage.Write(historyItem.Storage);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Remove all transactions whic s completed history operation.
        /// </summary>
        public void ClearCompletedTransactions()
        {
            lock (_lockTransaction)
            {
                List<Guid> removedItems = new List<Guid>();
                Dictionary<int, string> walfileNames = new Dictionary<int, string>();

                foreach (var trans in Transactions)
                {
                    //Remove completed operations.
                    if (trans.Value.Persist && trans.Value.History.Count == 0)
                    {
                        trans.Value.Finished = true;
                        // Only a transaction whose log crossed the size limit marks its file as
                        // full and ready to back up.
                        if (trans.Value.LogFile.CurrentIndex + trans.Value.LogFile.Length > DataBase.Configuration.TransactionFileSize)
                        {
                            walfileNames[trans.Value.LogFile.FileNo] = trans.Value.LogFile.FullFileName;
                        }
                        removedItems.Add(trans.Key);
                    }
                }
                foreach (var tran in removedItems)
                {
                    Transactions.Remove(tran);
                }

                // A full file still used by a remaining transaction is kept, so it is not moved
                // while still needed.
                foreach (var tran in Transactions)
                {
                    if (walfileNames.ContainsKey(tran.Value.LogFile.FileNo))
                    {
                        walfileNames.Remove(tran.Value.LogFile.FileNo);
                    }
                }

                foreach (var fileName in walfileNames)
                {
                    BackupLogFile(fileName.Value, fileName.Key);
                }
            }
        }

        /// <summary>
        /// Backup wal file
        /// </summary>
        /// <param name="fullfileName">Wal file to back up</param>
        /// <param name="fileNo">Wal file number</param>
        /// <param name="delete">Delete the wal file after backup</param>
        private void BackupLogFile(string fullfileName, int fileNo, bool delete = true)
        {

            // The backup name ends in the current DbTime, so backups of the same file number at
            // different times do not collide.
            BackupLogFile(fullfileName, Path.Combine(DataBase.Configuration.TransactionLogDiretcory, string.Format("{2}_{0}.{1}", fileNo, LogFileType, DataBase.Sequences.DbTime.CurrentValue)), delete);

        }

        /// <summary>
        /// Backup wal file
        /// </summary>
        /// <param name="fullfileName">Wal file to back up</param>
        /// <param name="targetFileName">Backup file name</param>
        /// <param name="delete">Delete the wal file after backup</param>
        private void BackupLogFile(string fullfileName, string targetFileName, bool delete = true)
        {

            //Take snapshot of wal file for db crash !

            DataBase.Storage.CreateDirectory(DataBase.Configuration.TransactionLogDiretcory);
            // A failed copy is logged, and the source file is then kept.
            try
            {
                DataBase.Storage.CopyFile(fullfileName, targetFileName, false, true);
            }
            catch (Exception exp)
            {
                DataBase.Storage.LogException(exp);
                return;
            }
            if (delete)
            {
                DataBase.Storage.DeleteFile(fullfileName);
            }
        }

        public void Close()
        {
            // Backs up every file number from the counter down to 1 and deletes each one.
            for (int i = _fileCounter; i > 0; i--)
            {
                BackupLogFile(Path.Combine(DataBase.Configuration.LogDiretcory, string.Format("{0}.{1}", i, LogFileType)), i);
            }
        }

        #endregion

    }
}
