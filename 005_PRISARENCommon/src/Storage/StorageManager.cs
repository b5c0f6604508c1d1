/*
 * Keeps a database's changes on disk, reads stored files back, and handles log recovery, backup
 * and restore. Callers queue changed storage items, index items and raw files through the Write
 * overloads, and a background persist thread wakes every PersistInterval to call writeToFile.
 * writeToFile drains the WriteQueue into data, mapping and index files, then stores the highest
 * DbTime in the sequence file and clears the log queue and completed transactions. When LogUpdates
 * is on, a second thread flushes update logs every LogInterval, and RecoverLog later replays them
 * through LoadDataHistories. Backup and Restore set backupDatabase to hold the persist loop while
 * the database folder is archived or replaced.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Locking;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Snappy;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace PRISAREN.Common.Storage
{
    public class StorageManager : IStorageManager
    {
        #region PrivateFields

        /// <summary>
        /// DbTime last stored in the sequence file by writeSequences. Backup and Restore use it to
        /// name archives and fall back to the current DbTime sequence value while it is still zero.
        /// </summary>
        private long lastWrittenDBtime;
        /// <summary>
        /// Cache of loaded collections keyed by collection name. It is created lazily by
        /// Collections and filled by GetCollection.
        /// </summary>
        private Dictionary<string, StorageCollection> _collections;
        /// <summary>
        /// closing is set once by Close and ends both thread loops. backupDatabase is true for the
        /// length of a Backup or Restore call, and while it is set the persist loop skips its
        /// writes.
        /// </summary>
        private bool closing, backupDatabase;
        /// <summary>
        /// Each flag is set true by its thread just before it waits on its monitor and false once
        /// the wait returns. Close, Backup and Restore read the flags to decide whether to pulse
        /// the monitor or wait on it.
        /// </summary>
        private bool persistWaiting, logWaiting;
        /// <summary>
        /// Both threads are created on first access through PersistThread and LogThread, and Open
        /// starts them.
        /// </summary>
        private Thread _persistThread, _logThread;       
        private JsonSerializer _jsonSerializer;
        private WriteQueue _writeQueue;
        private LogQueue _logQueue;

        /// <summary>
        /// ioLocker serializes the file reads and writes done here across the caller and both
        /// threads.
        /// </summary>
        private object ioLocker = new object();
        /// <summary>
        /// persistLocker and logLocker are the monitors the persist and log threads wait on. Close
        /// pulses them to wake the threads early.
        /// </summary>
        private object persistLocker = new object();
        private object logLocker = new object();

        #endregion

        #region PublicProperties

        /// <summary>
        /// Supplies configuration, sequences, the transaction manager and the recovery folder. It
        /// must be set before Open or any member that reads configuration.
        /// </summary>
        public Db DataBase { get; set; }

        private Dictionary<string, StorageCollection> Collections
        {
            get
            {
                // Double-checked creation under lock(this), so concurrent first callers share one
                // dictionary.
                if (_collections == null)
                    lock (this)
                        if (_collections == null)
                            _collections = new Dictionary<string, StorageCollection>();
                return _collections;
            }
        }

        public StorageCollection GetCollection(string collectionName)
        {
            // The name is resolved to a definition first. If the configuration returns null for
            // it, the overload below returns null.
            return GetCollection(DataBase.Configuration.GetCollection(collectionName));
        }

        /// <summary>
        /// The first request for a name creates the StorageCollection and calls Load on it while
        /// still holding lock(this). Callers for any collection therefore wait until that load is
        /// done, and later requests get the cached instance.
        /// </summary>
        public StorageCollection GetCollection(CollectionDefinition collection)
        {
            if (collection == null)
                return null;
            lock (this)
            {
                if (!Collections.ContainsKey(collection.Name))
                {
                    Collections[collection.Name] = new StorageCollection(collection, this);
                    Collections[collection.Name].Load();
                }
                return Collections[collection.Name];
            }
        }

        internal StorageItem GetStorageItem(string description)
        {
            if (!string.IsNullOrEmpty(description))
            {
                // The description must have the form "<collection>-<item index>". For example,
                // "Orders-12" gives collection "Orders" and item 12. A description with no dash,
                // with more than one dash, or with a non-numeric index returns null.
                string[] splitDescription = description.Split('-');
                int index = 0;
                if (splitDescription.Length == 2 && int.TryParse(splitDescription[1], out index))
                {
                    StorageCollection collection = GetCollection(splitDescription[0]);
                    if (collection == null)
                        return null;
                    // Collection data is loaded on demand, so log replay can resolve items in
                    // collections not yet read.
                    if (collection.GetDataById() == null)
                        collection.LoadData();
                    return collection.GetStorageItem(index);
                }
            }
            return null;
        }

        private Thread PersistThread
        {
            get
            {
                // A background thread does not keep the process alive. A Thread can be started
                // only once, so a second Open on the same instance throws.
                if (_persistThread == null)
                    _persistThread = new Thread(persist) { IsBackground = true };
                return _persistThread;
            }
        }

        private Thread LogThread
        {
            get
            {
                // Same lazy creation as PersistThread, running logChanges.
                if (_logThread == null)
                    _logThread = new Thread(logChanges) { IsBackground = true };
                return _logThread;
            }
        }

        public JsonSerializer JsonSerializer
        {
            get
            {
                // One serializer is shared by all BSON reads and writes in this class, and it is
                // created on first use.
                if (_jsonSerializer == null)
                    lock (this)
                        if(_jsonSerializer==null)
                            _jsonSerializer = new JsonSerializer();
                return _jsonSerializer;
            }
        }

        private WriteQueue WriteQueue
        {
            get
            {
                // Created on first use under lock(this).
                if (_writeQueue == null)
                    lock (this)
                        if (_writeQueue == null)
                            _writeQueue = new WriteQueue();
                return _writeQueue;
            }
        }

        private LogQueue LogQueue
        {
            get
            {
                // LogFileSize and LogDiretcory are read from configuration only once, when the
                // queue is first created. Later configuration changes do not reach an existing
                // queue.
                if (_logQueue == null)
                    lock (this)
                        if (_logQueue == null)
                            _logQueue = new LogQueue() { MaxFileLenght = DataBase.Configuration.LogFileSize, Directory =DataBase.Configuration.LogDiretcory };
                return _logQueue;
            }
        }

        #endregion

        #region PrivateMethods

        private bool PersistAvailable { get { return !closing; }}

        /// <summary>
        /// Each round sets persistWaiting, waits on persistLocker for up to PersistInterval or
        /// until pulsed, and then flushes the queue. A round does not flush when closing is set or
        /// a backup is running.
        /// </summary>
        private void persist()
        {
            while (PersistAvailable)
            {
                persistWaiting = true;
                if (closing)
                    break;
                lock (persistLocker)
                {
                    // Backup and Restore may be blocked in Monitor.Wait on this monitor. The pulse
                    // releases them once the loop is at a point where it is not writing.
                    if (backupDatabase)
                        Monitor.Pulse(persistLocker);
                    Monitor.Wait(persistLocker, DataBase.Configuration.PersistInterval);
                    persistWaiting = false;
                }
                if (closing)
                    break;
                // The backup caller runs writeToFile itself, so the loop only goes back to
                // waiting.
                if (backupDatabase)
                {
                    continue;
                }
                writeToFile();
            }
        }

        /// <summary>
        /// The sequence file is copied to its copy file (overwriting) before the 8-byte slots are
        /// patched in place. The copy is deleted only after every write succeeded. The DbTime slot
        /// is skipped in the loop because it is written last with the dbTime argument, not the
        /// sequence's own value. Errors are logged and rethrown.
        /// </summary>
        private void writeSequences(Int64 dbTime)
        {
            try
            {
                lock (ioLocker)
                {
                    if (DataBase.Sequences.DataFile.Exists)
                        CopyFile(DataBase.Sequences.DataFile.FullFileName, DataBase.Sequences.DataFile.CopyFileName, true);
                    using (FileStream fs = new FileStream(DataBase.Sequences.DataFile.FullFileName, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        byte[] buff = null;
                        foreach (SequenceObject seq in DataBase.Sequences.GetChangedSequences())
                        {
                            if (seq.Name == DataBase.Sequences.DbTime.Name)
                                continue;
                            // A value of -1 or less from Write leaves that slot untouched.
                            long val = seq.Write();
                            if (val > -1)
                            {
                                // BitConverter gives 8 bytes in machine byte order at the
                                // sequence's StartIndex.
                                buff = BitConverter.GetBytes(val);
                                fs.Position = seq.StartIndex;
                                fs.Write(buff, 0, buff.Length);
                            }
                        }
                        buff = BitConverter.GetBytes(dbTime);
                        fs.Position = DataBase.Sequences.DbTime.StartIndex;
                        fs.Write(buff, 0, buff.Length);
                    }
                    if(DataBase.Sequences.DataFile.Exists)
                        DeleteFile(DataBase.Sequences.DataFile.CopyFileName);
                }
                // Updated only after the file work has finished, so a failed write keeps the
                // earlier value.
                lastWrittenDBtime = dbTime;
                DataBase.Sequences.DataFile.Exists = true;
            }
            catch(Exception ex)
            {
                LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Does nothing until the sequence file has been written once, because Exists is set only
        /// by the writers here. A single value is patched in place, and unlike writeSequences no
        /// copy is made first.
        /// </summary>
        public void WriteSequence(SequenceObject item)
        {
            if (!DataBase.Sequences.DataFile.Exists)
                return;
            long val = item.Write();
            if (val > -1)
            {
                lock (ioLocker)
                {
                    using (FileStream fs = new FileStream(DataBase.Sequences.DataFile.FullFileName, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        byte[] buff = null;
                        buff = BitConverter.GetBytes(val);
                        fs.Position = item.StartIndex;
                        try
                        {
                            fs.Write(buff, 0, buff.Length);
                        }
                        catch 
                        {
                            // The message carries the sequence id and value before the exception
                            // is rethrown.
                            LogInfo(string.Format("{0} id'li sequence için {1} değeri yazılamadı!", item.Id, val));
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the DbTime sequence's own current value into its slot, if Write returns a value
        /// of zero or more. It then marks the sequence file as existing.
        /// </summary>
        private void writeDbTime()
        {
            try
            {
                lock (ioLocker)
                {                    
                    using (FileStream fs = new FileStream(DataBase.Sequences.DataFile.FullFileName, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        long val = DataBase.Sequences.DbTime.Write();
                        if (val > -1)
                        {
                            byte[] buff = BitConverter.GetBytes(val);
                            fs.Position = DataBase.Sequences.DbTime.StartIndex;
                            fs.Write(buff, 0, buff.Length);
                        }                        
                    }                    
                }
                DataBase.Sequences.DataFile.Exists = true;
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
        }

        internal void writeToFile()
        {
            // A flush starts only when WriteQueue.Write() returns true, and the finally block
            // always calls WriteQueue.Read(). The two calls bracket one pass over the queued
            // items.
            if (!WriteQueue.Write())
                return;
            try
            {
                List<DbFileInfo> dbFiles = WriteQueue.GetItems();
                var storageItems = WriteQueue.GetStorageItems();
                var indexStorageItems = WriteQueue.GetIndexStorageItems();
                // Raised by each WriteToFile call to the highest DbTime seen among the written
                // histories.
                long maxDbTime = 0;
                if (dbFiles != null && dbFiles.Count > 0)
                {
                    // A raw file that fails to write is logged and collected instead of stopping
                    // the pass. All such files go together into one .error file.
                    List<DbFileInfo> errorItems = new List<DbFileInfo>();
                    foreach (DbFileInfo item in dbFiles)
                    {
                        CreateDirectory(item.Directory);
                        try
                        {
                            write(item.FullFileName, item.Data, item.Compress);
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                            errorItems.Add(item);
                        }
                    }
                    writeErrorFiles(errorItems);
                }
                // Index files are written before data files. Either loop stops at the first
                // exception, which is logged in the catch below, so later items are not written in
                // this pass.
                if (indexStorageItems != null && indexStorageItems.Count > 0)
                {
                    foreach (var indexStorages in indexStorageItems)
                    {
                        foreach (IndexStorageItem item in indexStorages.Value.Values)
                        {
                            WriteToFile(item, ref maxDbTime);
                        }
                    }
                }
                if (storageItems != null && storageItems.Count > 0)
                {
                    foreach (var storageFiles in storageItems)
                    {
                        foreach (StorageItem item in storageFiles.Value.Values)
                        {
                            WriteToFile(item, ref maxDbTime);
                        }
                    
                    }
                }
                // The sequence file is written only after the data it covers, and only when some
                // item reported a DbTime above zero.
                if (maxDbTime > 0)
                {                    
                    writeSequences(maxDbTime);
                }
                // Log entries up to maxDbTime are released from the log queue only now that their
                // data is on disk. The call is also made when maxDbTime is 0.
                LogQueue.Clear(maxDbTime);                
                DataBase.TransactionManager.ClearCompletedTransactions();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            finally
            {
                WriteQueue.Read();
            }
        }

        /// <summary>
        /// Writes recovered storage items and the index storages of recovered collections straight
        /// to disk, without the queue. If the recovered maxDbTime is higher than the current
        /// DbTime, the sequence is advanced and EndDbTime is recorded. Otherwise the current value
        /// is written. For example, recovered 120 over current 100 stores 120, while recovered 90
        /// stores 100.
        /// </summary>
        public void WriteRecovery(RecoveryContext context)
        {
            long maxDbTime = 0;
            foreach (StorageItem item in context.StorageItems)
            {
                WriteToFile(item, ref maxDbTime);
            }
            foreach (StorageCollection collection in context.StorageCollections)
            {
                var indexStorages = collection.GetIndexStorages();
                if (indexStorages != null)
                {
                    foreach (IndexStorageItem indexItem in indexStorages)
                    {
                        WriteToFile(indexItem, ref maxDbTime);
                    }
                }
            }
            if (maxDbTime > 0)
            {
                if (maxDbTime > DataBase.Sequences.DbTime.CurrentValue)
                {
                    DataBase.Sequences.DbTime.UpdateCurrentValue(maxDbTime);
                    context.EndDbTime = maxDbTime;
                }
                else
                {
                    maxDbTime = DataBase.Sequences.DbTime.CurrentValue;
                }
                writeSequences(maxDbTime);            
            }
        }

        /// <summary>
        /// Writes one index file in place. A fresh copy of the file is made, each node history
        /// accepted by TransactionManager.PersistItem is written at its pointer position, and the
        /// copy is removed afterwards. The node with the highest DbTime among those that carry
        /// header data then has that header written into the collection's IndexFile. The history is
        /// cleared only after everything succeeds.
        /// </summary>
        private void WriteToFile(IndexStorageItem item, ref long writetime)
        {
            try
            {   
                CreateDirectory(item.File.Directory);
                
                // A copy left by an earlier failed write is removed first. CopyFile without
                // overwrite would otherwise throw when the fresh copy is made.
                if (item.File.Exists)
                    DeleteFile(item.File.CopyFileName);

                IndexNodeHistoryCollection nodes = item.GetChangeHistory();
                if (nodes.DbTime > writetime)
                    writetime = nodes.DbTime;

                if (item.File.Exists)
                    CopyFile(item.File.FullFileName, item.File.CopyFileName);
             
                IndexNodeHistory latestNode = null;
                lock (ioLocker)
                {
                    using (FileStream fsi = new FileStream(item.File.FullFileName, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        foreach (IndexNodeHistory node in nodes.GetItemsByData())
                        {
                            if (DataBase.TransactionManager.PersistItem(node))
                            {
                                fsi.Position = node.Pointer.Position;
                                fsi.Write(node.Data, 0, node.Data.Length);
                                if (node.HeaderData != null)
                                {
                                    // Only the newest header is written. For example, among nodes
                                    // with DbTime 5 and 9 that both carry headers, only the header
                                    // of the node with DbTime 9 is written.
                                    if (latestNode == null || latestNode.DbTime < node.DbTime)
                                        latestNode = node;
                                }
                            }
                        }
                    }
                    if (latestNode != null)
                    {
                        using (FileStream fsd = new FileStream(item.StorageCollection.IndexFile.FullFileName, FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            fsd.Position = latestNode.HeaderPosition;
                            fsd.Write(latestNode.HeaderData, 0, latestNode.HeaderData.Length);
                        }
                    }
                   
                }
                if (item.File.Exists)
                    DeleteFile(item.File.CopyFileName);
                // Marking the file as existing makes the next write take a copy before patching
                // it.
                item.File.Exists = true;
                nodes.Clear();
            }
            catch (Exception ex)
            {
                LogInfo("WriteToFile(StorageItem item, ref long writetime)");
                LogException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Writes a storage item's data file, then its mapping file, each patched in place with a
        /// copy taken first. Data bytes go to StartIndex only for histories that PersistItem
        /// accepts and that are not deleted. Header bytes go to HeaderIndex for every history with
        /// Persist set, deleted ones included, so a deletion reaches only the mapping file. Errors
        /// are logged and rethrown.
        /// </summary>
        private void WriteToFile(StorageItem item, ref long writetime)
        {
            try
            {   
                CreateDirectory(item.DataFile.Directory);
                CreateDirectory(item.MappingFile.Directory);
                
                // Stale copies from an earlier failed write are deleted first, because CopyFile
                // below does not overwrite.
                if (item.DataFile.Exists)
                    DeleteFile(item.DataFile.CopyFileName);
                if (item.MappingFile.Exists)
                    DeleteFile(item.MappingFile.CopyFileName);

                DataHistoryCollection dataHistories = item.GetChangeHistory();
                if (dataHistories.DbTime > writetime)
                    writetime = dataHistories.DbTime;

                if (item.DataFile.Exists)
                    CopyFile(item.DataFile.FullFileName, item.DataFile.CopyFileName);

                // This Monitor.Enter/Exit pair with lockWasTaken is the expanded form of
                // lock(ioLocker). The finally releases the lock only if it was acquired.
                object temp = ioLocker;
                bool lockWasTaken = false;
                try
                {
                    Monitor.Enter(temp, ref lockWasTaken);
                    using (FileStream fsd = new FileStream(item.DataFile.FullFileName, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        foreach (DataHistory dh in dataHistories.GetItemsByData())
                        {
                            if (DataBase.TransactionManager.PersistItem(dh) && !dh.Deleted )
                            {
                                fsd.Position = dh.StartIndex;
                                fsd.Write(dh.Data, 0, dh.Data.Length);
                            }
                        }
                    }
                }

                finally
                {
                    if (lockWasTaken) Monitor.Exit(temp);
                }

                // The mapping file's copy is taken only now, after the data file has been written.
                if (item.MappingFile.Exists)
                    CopyFile(item.MappingFile.FullFileName, item.MappingFile.CopyFileName);

                temp = ioLocker;
                lockWasTaken = false;
                try
                {
                    Monitor.Enter(temp, ref lockWasTaken);
                    using (FileStream fsm = new FileStream(item.MappingFile.FullFileName, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        foreach (DataHistory dh in dataHistories.GetItemsByHeader())
                        {
                            if (dh.Persist)
                            {
                                fsm.Position = dh.HeaderIndex;
                                fsm.Write(dh.Header, 0, dh.Header.Length);
                            }
                        }
                    }
                }
                finally
                {
                    if (lockWasTaken) Monitor.Exit(temp);
                }
                
                // Copies are deleted only after both files are written. An exception before this
                // point leaves them behind for RecoverStorageItem to restore.
                if (item.DataFile.Exists)
                    DeleteFile(item.DataFile.CopyFileName);
                if (item.MappingFile.Exists)
                    DeleteFile(item.MappingFile.CopyFileName);
            
                item.DataFile.Exists = true;
                item.MappingFile.Exists = true;
                dataHistories.Clear();
            }
            catch (Exception ex)
            {
                LogInfo("WriteToFile(StorageItem item, ref long writetime)");
                LogException(ex);
                throw ex;
            }
        }


        

        /// <summary>
        /// The whole list is serialized as one BSON document into "&lt;id&gt;.error" in the log
        /// folder, where the id comes from WriteQueue.ErrorCounter.GetObjectId(). The file is
        /// Snappy-compressed when CompressLogFiles is set.
        /// </summary>
        private void writeErrorFiles(List<DbFileInfo> items)
        {
            if (items != null && items.Count > 0)
            {
                using (MemoryStream ms = new MemoryStream())
                using (var writer = new BsonDataWriter(ms))
                {
                    JsonSerializer.Serialize(writer, items);
                    write(Path.Combine(DataBase.Configuration.LogDiretcory, string.Format("{0}.error", WriteQueue.ErrorCounter.GetObjectId())), ms.ToArray(), DataBase.Configuration.CompressLogFiles);
                }
            }
        }

        #endregion        

        #region UpdateLogRelatedMethods

        /// <summary>
        /// Same wait-then-work loop as persist, with no backup check. Each round waits up to
        /// LogInterval on logLocker, or until Close pulses it, and then calls writeLogs.
        /// </summary>
        private void logChanges()
        {
            while (!closing)
            {
                logWaiting = true;
                if (closing)
                    break;
                lock (logLocker)
                {
                    Monitor.Wait(logLocker, DataBase.Configuration.LogInterval);
                    logWaiting = false;
                }
                if (closing)
                    break;
                writeLogs();
            }
        }

        /// <summary>
        /// Handles each log file from LogQueue.GetLogInfo in turn. Files marked Delete are removed
        /// once. Files marked Write are serialized and written whole, replacing the earlier file
        /// content. The count of written entries and the elapsed time go to info.log when any were
        /// written. An exception is logged and swallowed, so the remaining files wait for the next
        /// round.
        /// </summary>
        private void writeLogs()
        {
            Stopwatch sw = Stopwatch.StartNew();
            int count = 0;
            try
            {                
                foreach (UpdateLogFile updateLog in LogQueue.GetLogInfo())
                {  
                    if (updateLog.Delete)
                    {
                        // A log file is deleted only if it was actually written and has not
                        // already been removed. One never written is done with too, so the next
                        // entries go to a new log.
                        if (!updateLog.Deleted && updateLog.Written)
                        {
                            DeleteFile(updateLog.FullFileName);
                        }
                        updateLog.Deleted = true;
                    }
                    else if (updateLog.Write)
                    {                        
                        byte[] data = null;
                        updateLog.Serialize(JsonSerializer);
                        data = updateLog.GetData();
                        // Compression applies only above CompressLogSize. For example, with a
                        // limit of 4096, a 10000-byte log is compressed and a 2000-byte one is
                        // written raw. LoadLogs tells the two forms apart with
                        // SnappyCodec.Validate.
                        if (DataBase.Configuration.CompressLogFiles && DataBase.Configuration.CompressLogSize < updateLog.Length)
                        {
                            data = SnappyCodec.Compress(data);
                        }
                        lock (ioLocker)
                        {
                            File.WriteAllBytes(updateLog.FullFileName, data);
                        }
                        count += updateLog.Count;
                        // Written lets a later Delete remove the file from disk. Clearing Write
                        // stops an unchanged log from being rewritten.
                        updateLog.Written = true;
                        updateLog.Write = false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
            }            
            sw.Stop();
            if (count > 0)
            {
                LogInfo(string.Format("LogCount: {0}, Duration: {1}, Date:{2}", count, sw.ElapsedMilliseconds, DateTime.Now));
            }
        }

        #endregion

        #region PublicMethods

        public void Write(IndexStorageItem item)
        {
            // Only queued here. The next persist round, or an explicit writeToFile, puts the item
            // on disk.
            WriteQueue.AddWriteQueue(item);
        }

        public void Write(DbFileInfo file)
        {
            // A file without data is ignored and nothing is queued.
            if (file == null || file.Data == null)
                return;
            WriteQueue.AddWriteQueue(file);
        }

        public bool Write(DataHistory data)
        {
            // A history is rejected if it is null, has no header, or has no data while not
            // deleted. For example, a deleted entry with a header but no data is accepted.
            if (data == null || ((!data.Deleted && data.Data == null) || (data.Header == null)))
                return false;
            try
            {
                // When TransactionManager.Write returns false, the change is also appended to the
                // update log if LogUpdates is on. The storage item is queued in both cases.
                if (!DataBase.TransactionManager.Write(data))
                {
                    if (DataBase.Configuration.LogUpdates)
                        LogQueue.AddLogQueue(data);
                }
                WriteQueue.AddWriteQueue(data.Storage);
            }
            catch (Exception ex)
            {
                LogException(ex);
                throw;
            }
            return true;
        }

        public bool Commit(TransactionLogFile transactionLog)
        {
            try
            {
                // Writes the log's bytes at CurrentIndex in its file, and a zero Length writes
                // nothing. The method returns true or throws after logging.
                if (transactionLog.Length > 0)
                {
                    lock (ioLocker)
                    {
                        using (FileStream fs = new FileStream(transactionLog.FullFileName, FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            fs.Position = transactionLog.CurrentIndex;
                            fs.Write(transactionLog.GetData(), 0, transactionLog.Length);
                        }
                    } 
                }                             
            }
            catch (Exception ex)
            {
                LogException(ex);                
                throw ex;
            }
            return true;
        }

        public bool Rollback(Guid transactionId)
        {
            return true;
        }

        /// <summary>
        /// Data db'yi okur.
        /// </summary>
        public DbFileInfo Read(DbFileInfo fileInfo, bool checkFilExists)
        {
            // A null fileInfo gives null. With checkFilExists, a missing file gives null. Without
            // it, File.ReadAllBytes throws for a missing file. The bytes are read as BSON with no
            // decompression.
            if (fileInfo == null)
                return null;
            if (checkFilExists && !File.Exists(fileInfo.FullFileName))
                return null;
            using (MemoryStream ms = new MemoryStream(File.ReadAllBytes(fileInfo.FullFileName)))
            {
                using (BsonDataReader reader = new BsonDataReader(ms))
                {
                    return JsonSerializer.Deserialize<DbFileInfo>(reader);
                }
            }
        }

        /// <summary>
        /// Data db'yi okur.
        /// </summary>
        public DbFileInfo Read(string fileName)
        {
            // Same as the overload below with no existence check, so a missing file throws.
            return Read(fileName, false);
        }

        /// <summary>
        /// Data db'yi okur.
        /// </summary>
        public DbFileInfo Read(string fileName, bool checkFilExists)
        {
            // Always read uncompressed.
            return Read<DbFileInfo>(fileName, checkFilExists, false);
        }


        /// <summary>
        /// Data db'yi okur.
        /// </summary>
        public T Read<T>(string fileName, bool checkFilExists, bool compress)
        {
            // Reads the raw bytes, Snappy-decompressing them when compress is set, and
            // deserializes one BSON document. A null result from the byte read gives default(T).
            byte[] data = Read(fileName, checkFilExists, compress);
            if (data == null)
                return default(T);
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (BsonDataReader reader = new BsonDataReader(ms))
                {
                    return JsonSerializer.Deserialize<T>(reader);
                }
            }
        }

        public T Deserialize<T>(byte[] data, ref int startIndex, int length = 0)
        {
            // A length of 0 means the rest of the array from startIndex. The stream is a view over
            // data, so its Position counts from startIndex.
            using (MemoryStream ms = new MemoryStream(data, startIndex, length > 0 ? length : data.Length - startIndex))
            {
                using (BsonDataReader reader = new BsonDataReader(ms))
                {
                    var deserializeData = JsonSerializer.Deserialize<T>(reader);
                    // startIndex is moved past the bytes the reader consumed, so the caller can go
                    // on with raw bytes after the document. For example, a start of 0 and a
                    // 57-byte header leave startIndex at 57.
                    startIndex = startIndex + (int)ms.Position;
                    return deserializeData;
                }
            }
        }

        /// <summary>
        /// A null or empty name gives null, and so does a missing file when checkFilExists is set.
        /// Otherwise the whole file is read and decompressed if compress is set.
        /// </summary>
        public byte[] Read(string fileName, bool checkFilExists, bool compress)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;
            if (checkFilExists && !File.Exists(fileName))
                return null;
            var data = File.ReadAllBytes(fileName);

            if (compress)
                data = SnappyCodec.Uncompress(data);
            return data;
            
        }

        /// <summary>
        /// Reads the file in bufferSize chunks, each into a new full-size buffer, taking ioLocker
        /// only around each read. A short last read still yields a full-size buffer with a zero
        /// tail. For example, 10240 bytes with bufferSize 4096 give buffers of 4096 bytes, and the
        /// third holds 2048 zeros at its end.
        /// </summary>
        public List<MemoryStream> ReadStream(string fileName, bool checkFilExists, int bufferSize)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;
            if (checkFilExists && !File.Exists(fileName))
                return null;
            int total = 0;
            byte[] buffer = null;
            List<MemoryStream> streams = new List<MemoryStream>();
            
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                while (total < fs.Length) 
                {
                    buffer = new byte[bufferSize];
                    int read;
                    lock (ioLocker)
                    {
                        read = fs.Read(buffer, 0, buffer.Length);
                    }
                    if (read == 0)
                        break;
                    total += read;
                    // FirstOrDefault returns the first non-zero byte, or 0 when there is none. A
                    // chunk made only of zero bytes is therefore dropped.
                    if (buffer.FirstOrDefault(b => !b.Equals((byte)0)) != 0)
                    {
                        streams.Add(new MemoryStream(buffer));
                    }
                }
                
            }
            return streams;
        }

        public MemoryStream ReadStream(string fileName, bool checkFilExists)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;
            if (checkFilExists && !File.Exists(fileName))
                return null;

            // After CopyTo, the returned stream is positioned at its end, so a reader must rewind
            // it first.
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                MemoryStream ms = new MemoryStream();
                lock (ioLocker)
                {
                    fs.CopyTo(ms);
                }
                return ms;
            }
        }

        /// <summary>
        /// Reads the file as consecutive 8-byte Int64 values. The array holds fs.Length / 8 entries
        /// and a trailing partial group is ignored. For example, a 20-byte file gives two values,
        /// and the third read returns 4 bytes and ends the loop.
        /// </summary>
        public long[] ReadStreamAsLogArray(string fileName, bool checkFilExists)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;
            if (checkFilExists && !File.Exists(fileName))
                return null;
            long[] longValues = null;
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                int total = 0;
                int index = 0;
                longValues = new long[fs.Length / 8];                
                while (total < fs.Length)
                {
                    long val = 0;
                    byte[] temp = new byte[8];
                    int read;
                    lock (ioLocker)
                    {
                        read = fs.Read(temp, 0, temp.Length);
                    }
                    if (read < temp.Length)
                        break;
                    val = BitConverter.ToInt64(temp, 0);
                    longValues[index] = val;
                    index++;
                    total += read;
                    temp.FirstOrDefault(b => !b.Equals((byte)0));
                }

            }
            return longValues;
        }

        public void RecoverLog(RecoveryContext context)
        {
            // With update logging off there are no log files to replay.
            if (!DataBase.Configuration.LogUpdates)
                return;
            try
            {
                // Only files with the LogFileType extension directly in the log folder are
                // replayed. The first exception stops the remaining files and is stored on the
                // context instead of being thrown.
                foreach (string file in GetFiles(DataBase.Configuration.LogDiretcory, LogFileType, SearchOption.TopDirectoryOnly))
                {
                    LoadLogs(context, file);
                    context.AddFile(file);
                } 
            }
            catch (Exception ex)
            {
                context.AddException(ex);
            }
        }

        public void LoadLogs(RecoveryContext context, string fileName)
        {
            // The file is read raw, because the flag alone cannot tell whether a given log was
            // compressed.
            byte[] data = Read(fileName, false, false);
            if (data == null)
                return;
            // Snappy validation decides whether to decompress. This matches writeLogs, which
            // compresses only logs above CompressLogSize.
            if (DataBase.Configuration.CompressLogFiles && SnappyCodec.Validate(data, 0, data.Length))
            {
                data = SnappyCodec.Uncompress(data);
            }
            int index = 0;
            // A log starts with one BSON UpdateLogFile document, and index then points at the
            // first record after it.
            UpdateLogFile log = Deserialize<UpdateLogFile>(data, ref index);
            // A log that ended before the recovery start time is skipped whole.
            if (log.EndTime < context.StartDbTime)
                return;
            LoadDataHistories(data, context, index);
        }

        /// <summary>
        /// Replays records laid out as a 4-byte description length, the UTF-8 description
        /// "&lt;collection&gt;-&lt;index&gt;", a HeaderSize-byte BSON DataItem header, and then
        /// Lenght data bytes unless the item is deleted. Each record rebuilds a DataHistory,
        /// recovers the item and its indexes, and registers it on the context. The return value is
        /// the offset where parsing stopped.
        /// </summary>
        public int LoadDataHistories(byte[] data, RecoveryContext context, int startIndex = 0, int endIndex = 0)
        {
            int index = startIndex;
            if (endIndex == 0)
                endIndex = data.Length;
            while (index < endIndex)
            {
                int storageDescriptionLenght = BitConverter.ToInt32(data, index);
                // A length that is not positive, such as zero padding, ends parsing. So does a
                // length at or past endIndex.
                if (storageDescriptionLenght <= 0 || storageDescriptionLenght >= endIndex)
                    break;
                index += 4;
                string storageItemDesciription = Encoding.UTF8.GetString(data, index, storageDescriptionLenght);

                StorageItem storage = GetStorageItem(storageItemDesciription);


                index += storageDescriptionLenght;
                if (storage != null)
                {
                    
                    context.AddItem(storage);                    
                    // The header region has the fixed size HeaderSize whatever the BSON document's
                    // own size. The index therefore moves by HeaderSize, not by what the reader
                    // consumed.
                    using (MemoryStream ms = new MemoryStream(data, index, storage.Definition.HeaderSize))
                    {
                        using (BsonDataReader reader = new BsonDataReader(ms))
                        {
                            DataItem dataItem = storage.StorageCollection.JsonSerializer.Deserialize<DataItem>(reader);
                            index += storage.Definition.HeaderSize;
                            if (dataItem != null)
                            {
                                dataItem.Storage = storage;
                                DataHistory dataHistory = storage.StorageCollection.GetHistory(dataItem);
                                dataHistory.Storage = storage;
                                dataHistory.StartIndex = dataItem.StartIndex;
                                // The stored header index is a slot number. It is scaled to a byte
                                // offset in the mapping file, so slot 3 with a HeaderSize of 256
                                // gives 768.
                                dataHistory.HeaderIndex = dataItem.HeaderIndex * storage.HeaderSize;
                                // ToArray returns the whole HeaderSize-byte slice, whatever the
                                // reader's position.
                                dataHistory.Header = ms.ToArray();
                                dataHistory.Deleted = dataItem.Deleted;
                                if (!dataItem.Deleted)
                                {
                                    dataHistory.Data = new byte[dataItem.Lenght];
                                    Array.Copy(data, index, dataHistory.Data, 0, dataItem.Lenght);
                                    dataItem.DataSource = dataHistory.Data;
                                    dataItem.DataLoaded = false;
                                    index += dataItem.Lenght;
                                    context.AddDataItem(storage, dataItem);
                                }
                                // The recovered clone feeds index recovery, and the item's object
                                // references are then released.
                                var clone = storage.Recover(dataItem, dataHistory);
                                storage.StorageCollection.RecoverIndexes(clone, dataItem, dataHistory);
                                dataItem.ClearObjects();
                            }
                            else
                            {
                                string message = string.Format("dataItem null Position:{0}", ms.Position);
                                LogInfo(message);
                            }
                        }
                    }
                }
                else
                {
                    // If the description cannot be resolved, its header and data are not read, so
                    // parsing stops here instead of reading later lengths from inside this record.
                    string message = string.Format("Storage item yüklenemedi:{0}", storageItemDesciription);
                    LogInfo(message);
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Uses the same record layout as LoadDataHistories, but only collects non-deleted data
        /// items into the context. It builds no histories and recovers nothing. An unresolved
        /// description stops parsing without logging.
        /// </summary>
        public int LoadDataItems(byte[] data, RecoveryContext context, int startIndex = 0, int endIndex = 0)
        {
            int index = startIndex;
            if (endIndex == 0)
                endIndex = data.Length;
            while (index < endIndex)
            {
                int storageDescriptionLenght = BitConverter.ToInt32(data, index);
                if (storageDescriptionLenght <= 0 || storageDescriptionLenght >= endIndex)
                    break;
                index += 4;
                string storageItemDesciription = Encoding.UTF8.GetString(data, index, storageDescriptionLenght);
                StorageItem storage = GetStorageItem(storageItemDesciription);
                index += storageDescriptionLenght;
                if (storage != null)
                {
                    context.AddItem(storage);
                    using (MemoryStream ms = new MemoryStream(data, index, storage.Definition.HeaderSize))
                    {
                        using (BsonDataReader reader = new BsonDataReader(ms))
                        {
                            DataItem dataItem = storage.StorageCollection.JsonSerializer.Deserialize<DataItem>(reader);
                            index += storage.Definition.HeaderSize;
                            if (dataItem != null)
                            {
                                dataItem.Storage = storage;
                                if (!dataItem.Deleted)
                                {
                                    byte[] dataSource = new byte[dataItem.Lenght];
                                    Array.Copy(data, index, dataSource, 0, dataItem.Lenght);
                                    dataItem.DataSource = dataSource;
                                    dataItem.DataLoaded = false;
                                    index += dataItem.Lenght;
                                    context.AddDataItem(storage, dataItem);
                                }
                            }
                        }
                    }
                }
                else
                    break;
            }
            return index;
        }

        #endregion

        #region FileAndDirectoryRelatedMethods

        public string[] GetFiles(string directory, string fileType = null, SearchOption searchOption = SearchOption.AllDirectories)
        {
            // The search pattern is "*.<fileType>", and a null or empty type gives "*.*" through
            // FileTypeAll.
            return Directory.GetFiles(directory, string.Format("*.{0}", string.IsNullOrEmpty(fileType) ? FileTypeAll : fileType), searchOption);
        }

        public List<DbFileInfo> ReadDirectory(string directory)
        {
            // Every file under the folder, at any depth, is read as an uncompressed BSON
            // DbFileInfo. Non-null results are kept.
            string[] files = GetFiles(directory, null, System.IO.SearchOption.AllDirectories);
            List<DbFileInfo> result = new List<DbFileInfo>();
            foreach (string file in files)
            {
                DbFileInfo item = Read(file);
                if (item != null)
                    result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Serializes the item to BSON and writes it to its own FullFileName, compressed if the
        /// item asks for it.
        /// </summary>
        private void write<T>(T item) where T : IDbFileInfo
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BsonDataWriter writer = new BsonDataWriter(ms))
                {
                    JsonSerializer.Serialize(writer, item);
                    write(item.FullFileName, ms.ToArray(), item.Compress);
                }
            }
        }

        private void write(string fullFileName, byte[] data, bool compress)
        {
            lock (ioLocker)
            {
                // Compression runs inside the lock, so one compressed write completes before
                // another file write starts.
                if (compress)
                    data = SnappyCodec.Compress(data);
                File.WriteAllBytes(fullFileName, data);
            }
        }

        public void DeleteFile(string fullfileName)
        {
            // File.Delete does not throw when the file is already gone.
            File.Delete(fullfileName);
        }

        /// <summary>
        /// Without overwrite, File.Copy throws when the destination exists. checkExists turns a
        /// missing source into a no-op instead of an exception.
        /// </summary>
        public void CopyFile(string sourceFileName, string destinationFileName, bool overwrite = false, bool checkExists = false)
        {
            if (checkExists && !File.Exists(sourceFileName))
                return;
            File.Copy(sourceFileName, destinationFileName, overwrite);
        }

        public void CreateDirectory(string directoryName)
        {
            if (!Directory.Exists(directoryName))
                Directory.CreateDirectory(directoryName);
        }

        public void DeleteDirectory(string directoryName, bool checkFiles)
        {
            // With checkFiles, the folder is deleted only if it exists and holds no files
            // directly. Directory.Delete without recursion still throws if subfolders remain.
            if (checkFiles)
            {
                string[] files = GetDirectoryFiles(directoryName);
                if (files == null || files.Length != 0)
                    return;
            }
            Directory.Delete(directoryName);
        }

        public string[] GetDirectoryFiles(string directoryName)
        {
            if (Directory.Exists(directoryName))
                return Directory.GetFiles(directoryName);
            return null;
        }

        /// <summary>
        /// For the mapping file and then the data file, a leftover copy means a WriteToFile pass
        /// did not finish. The current file is saved under the recovery folder in a subfolder named
        /// after the collection description. The copy is then put back over the file and deleted.
        /// CopyFile into the recovery folder does not overwrite, so a file already saved there
        /// under the same name makes it throw.
        /// </summary>
        public void RecoverStorageItem(StorageItem storageItem)
        {
            if (storageItem != null)
            {
                if (File.Exists(storageItem.MappingFile.CopyFileName))
                {
                    string filename = GetRecoveryFileName(storageItem.MappingFile, storageItem.StorageCollection.Description);
                    CreateDirectory(GetRecoveryFileName(storageItem.StorageCollection.Description));
                    CopyFile(storageItem.MappingFile.FullFileName, filename);
                    CopyFile(storageItem.MappingFile.CopyFileName, storageItem.MappingFile.FullFileName, true);
                    DeleteFile(storageItem.MappingFile.CopyFileName);

                }
                if (File.Exists(storageItem.DataFile.CopyFileName))
                {
                    CreateDirectory(GetRecoveryFileName(storageItem.StorageCollection.Description));
                    string filename = GetRecoveryFileName(storageItem.DataFile, storageItem.StorageCollection.Description);
                    CopyFile(storageItem.DataFile.FullFileName, filename);
                    CopyFile(storageItem.DataFile.CopyFileName, storageItem.DataFile.FullFileName, true);
                    DeleteFile(storageItem.DataFile.CopyFileName);
                }

            }
        }

        public string GetRecoveryFileName(DbFileInfo file, string subDirectory)
        {
            // For example, FileName "items" and FileType "dat" give
            // "<RecoveryDirectory>/<subDirectory>/items.dat".
            return Path.Combine(DataBase.Recovery.RecoveryDirectory, subDirectory, string.Format("{0}.{1}", file.FileName, file.FileType));
        }

        public string GetRecoveryFileName(string subDirectory)
        {
            return Path.Combine(DataBase.Recovery.RecoveryDirectory, subDirectory);
        }

        #endregion

        #region LogRelatedMethods

        /// <summary>
        /// Appends one line to info.log in the log folder under ioLocker. Any failure is swallowed,
        /// so logging never breaks the caller.
        /// </summary>
        public void LogInfo(string infoLine)
        {
            try
            {
                lock (ioLocker)
                {
                    File.AppendAllText(Path.Combine(DataBase.Configuration.LogDiretcory, "info.log"), string.Format("{0}  \n", infoLine));
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Appends the message, local time and stack trace to exceptions.log. Like LogInfo, it
        /// swallows its own failures.
        /// </summary>
        public void LogException(Exception ex)
        {
            try
            {
                lock (ioLocker)
                {
                    File.AppendAllText(Path.Combine(DataBase.Configuration.LogDiretcory, "exceptions.log"), string.Format("Exception:{0}, Date:{1}, StackTrace: {2} \n", ex.Message, DateTime.Now, ex.StackTrace));
                }
            }
            catch (Exception e) { }
        }

        #endregion

        #region BackupAndRestoreRelatedMethods

        /// <summary>
        /// LogFileType is the extension RecoverLog searches for. FileTypeAll turns a missing type
        /// into "*.*" in GetFiles.
        /// </summary>
        public static string LogFileType = "dblog";
        public static string FileTypeAll = "*";
        public void Backup(string backupDirectory, string backupFileName)
        {                    
            try
            {
                // While the flag is set, the persist loop pulses persistLocker and skips its
                // writes. If that thread is not already waiting, this caller blocks until the
                // pulse, so the loop is not mid-write when the backup starts.
                backupDatabase = true;
                if (!persistWaiting)
                {
                    lock (persistLocker)
                    {
                        if (!persistWaiting)
                        {
                            Monitor.Wait(persistLocker);
                        }
                    }
                }
                // Changes still only in the update logs are written to the data files first, so
                // the archive holds them.
                writeToFile();
                // Zero means the sequence file has not been written yet in this run, so the
                // current DbTime names the archive.
                if (lastWrittenDBtime == 0)
                {
                    lastWrittenDBtime = DataBase.Sequences.DbTime.CurrentValue;
                }
                if (string.IsNullOrEmpty(backupFileName))
                {
                    backupFileName = lastWrittenDBtime.ToString();
                }
                // The archive is written as "<backupDirectory>/<name>.lbbak". If backupFileName is
                // empty, the name is the DbTime, so a DbTime of 1523 gives "1523.lbbak".
                string newBackupFile = Path.Combine(backupDirectory, backupFileName + ".lbbak");
                CompressAllFiles(backupDirectory, newBackupFile);
            }
            catch
            {
                throw;
            }
            finally
            {
                // Cleared in every case, so the persist loop goes back to writing.
                backupDatabase = false;
            }            
        }

        /// <summary>
        /// Every file under the database folder (Configuration.Name), at any depth, is appended as
        /// a record through CompressFile. The backup folder is created first.
        /// </summary>
        private void CompressAllFiles(string directory, string filename)
        {
            CreateDirectory(directory);            
            string[] files = Directory.GetFiles(DataBase.Configuration.Name, "*.*", SearchOption.AllDirectories);
            // Create truncates, so writing over an existing file of the same name leaves no old
            // bytes after the new records.
            using (FileStream backupFile = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                foreach (string file in files)
                {
                    CompressFile(file, backupFile);
                }
            }
        }

        /// <summary>
        /// Pauses the persist loop as Backup does, unless closing, and saves the current state as
        /// "restore_&lt;DbTime&gt;.lbbak" in the backup folder. It then deletes the database folder
        /// and rewrites files from the requested archive. It returns false if a record has a zero
        /// name length, and true once the archive has been read to its end.
        /// </summary>
        public bool Restore(RestoreRequest request)
        {
            try
            {
                backupDatabase = true;
                if (!persistWaiting && !closing)
                {
                    lock (persistLocker)
                    {
                        if (!persistWaiting)
                            Monitor.Wait(persistLocker);
                    }
                }
                if (lastWrittenDBtime == 0)
                    lastWrittenDBtime = DataBase.Sequences.DbTime.CurrentValue;
                string lastWrittenDBtimeStr = lastWrittenDBtime.ToString();
                string bakckup = Path.Combine(request.BackupDirectory, string.Format("restore_{0}.lbbak", lastWrittenDBtimeStr));
                CompressAllFiles(request.BackupDirectory, bakckup);
                // Opening and closing the archive makes a missing or locked file fail before the
                // database folder is deleted.
                using (new FileStream(request.BackupFileName, FileMode.Open, FileAccess.Read)) { }
                Directory.Delete(DataBase.Configuration.Name, true);
                try
                {
                    HashSet<string> directories = new HashSet<string>();
                    using (FileStream backupFile = new FileStream(request.BackupFileName, FileMode.Open, FileAccess.Read))
                    {
                        // Records are read in the layout CompressFile writes: a 4-byte name
                        // length, the UTF-8 path, a 4-byte compressed length, and the Snappy
                        // bytes.
                        while (backupFile.Position < backupFile.Length)
                        {
                            byte[] buff = new byte[4];
                            backupFile.Read(buff, 0, buff.Length);
                            int fileNameLenght = BitConverter.ToInt32(buff, 0);
                            // Restore ends with false on a zero name length. Files already
                            // rewritten from earlier records stay.
                            if (fileNameLenght == 0)
                                return false;
                            
                            buff = new byte[fileNameLenght];
                            backupFile.Read(buff, 0, buff.Length);
                            string fileName = Encoding.UTF8.GetString(buff);

                            buff = new byte[4];
                            backupFile.Read(buff, 0, buff.Length);

                            buff = new byte[BitConverter.ToInt32(buff, 0)];
                            backupFile.Read(buff, 0, buff.Length);
                            buff = SnappyCodec.Uncompress(buff);

                            // A record whose path resolves outside the database folder is skipped.
                            // Its bytes have already been consumed, so the next iteration starts
                            // at the next record.
                            if (!IsInDatabaseDirectory(fileName))
                                continue;

                            // The folder of the stored path is the target folder. Log and
                            // transaction-log folders are skipped unless the request asks for
                            // them.
                            string directory = Path.GetDirectoryName(fileName);
                            if (!request.RestoreLogs && directory.StartsWith(DataBase.Configuration.LogDiretcory))
                                continue;
                            if (!request.RestoreTransactionLogs && directory.StartsWith(DataBase.Configuration.TransactionLogDiretcory))
                                continue;
                            
                            // The HashSet makes each target folder be checked and created only
                            // once.
                            if (directories.Add(directory))
                            {
                                CreateDirectory(directory);
                            }
                            // FileMode.Create truncates, so the file ends up holding exactly the
                            // restored bytes.
                            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
                            {
                                fs.Write(buff, 0, buff.Length);
                            }                            
                        }
                    }
                }
                catch
                {
                    throw;
                }
                return true;
            }
            catch
            {
                throw;
            }
            finally
            {
                backupDatabase = false;
            }
           
        }        

        private bool IsInDatabaseDirectory(string fileName)
        {
            // The trailing separator stops a sibling such as "Db2" matching base "Db". For
            // example, base "C:\data\Db\" does not match "C:\data\Db2\a". The comparison ignores
            // case.
            string baseDirectory = Path.GetFullPath(DataBase.Configuration.Name).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(fileName);
            return fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase);
        }

        private void CompressFile(string fileName, FileStream backupFile)
        {
            // The path is stored exactly as given, as enumerated from Configuration.Name, and
            // Restore writes back to that same path.
            byte[] buff = Encoding.UTF8.GetBytes(fileName);
            backupFile.Write(BitConverter.GetBytes(buff.Length), 0, 4);
            backupFile.Write(buff, 0, buff.Length);

            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                buff = new byte[fs.Length];
                // The whole file is read with one Read call and Snappy-compressed before its
                // length and bytes are appended.
                fs.Read(buff, 0, buff.Length);
                buff = SnappyCodec.Compress(buff);
                backupFile.Write(BitConverter.GetBytes(buff.Length), 0, 4);
                backupFile.Write(buff, 0, buff.Length);
            }
        }

        #endregion

        #region DatabaseLevelRelatedMethods

        public void Open()
        {
            // The log folder must exist before the log thread first writes into it. The persist
            // thread is started whether or not logging is on.
            if (DataBase.Configuration.LogUpdates)
            {
                CreateDirectory(DataBase.Configuration.LogDiretcory);
                LogThread.Start();
            }
            PersistThread.Start();
        }

        public void Close()
        {            
            // Setting closing first makes both loops exit after their current wait instead of
            // starting another round.
            closing = true;
            if (logWaiting)
            {
                lock (logLocker)
                {
                    if (logWaiting)
                        Monitor.PulseAll(logLocker);
                }
            }
            // Logs are flushed before data, on the calling thread, so entries that were pending at
            // shutdown reach the log files.
            writeLogs();
            if (persistWaiting)
            {
                lock (persistLocker)
                {
                    if (persistWaiting)
                        Monitor.PulseAll(persistLocker);
                }
            }
            // A final flush writes whatever is still queued, because the woken persist thread
            // exits without writing.
            writeToFile();            
        }

        #endregion
    }
}
