/*
 * Runs one database instance. Start gives it an instance id, builds the managers in a fixed order,
 * opens storage and then replays logs and transactions through Recover. The public request methods
 * pass work to the cache, storage, configuration or transaction manager. Most of them return a
 * response that starts as Error, is set to Success only on the happy path, and carries start and
 * end times. Most of them catch exceptions, log them through Storage.LogException and return an
 * Error status instead of throwing. Every member reads the managers, so Start must run first; Stop
 * drops them and resets the id, so Start can run again.
 */
using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Locking;
using PRISAREN.Common.Storage;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Framework;
using PRISAREN.Common.Operation;
using System;
using System.IO;

namespace PRISAREN.Common
{
    public class Db
    {
        /// <summary>
        /// Guid.Empty means not started. Start sets a new id and Stop puts it back to Empty, so the
        /// id also acts as the started flag.
        /// </summary>
        private Guid _instanceId;
        public Guid InstanceId { get { return _instanceId; } }

        internal DbConfiguration Configuration { get; private set; }

        internal CachingManager Cache { get; private set; }

        internal StorageManager Storage { get; private set; }

        internal QueryOperation QueryOperation { get; private set; }

        internal SequenceCollection Sequences { get; private set; }

        internal TransactionManager TransactionManager { get; private set; }
        /// <summary>
        /// Replaced by a new context on each Start; OnRecovery reads it.
        /// </summary>
        internal RecoveryContext Recovery { get; private set; }

        public void Start(string databaseName)
        {
            // A null or empty name leaves the instance unstarted, with no error raised.
            if (string.IsNullOrEmpty(databaseName))
                return;
            // A second Start on a running instance does nothing, so the managers are never built
            // twice over live state.
            if (_instanceId != Guid.Empty)
                return;

            _instanceId = Guid.NewGuid();

            startManagers(databaseName);

            // Runs after storage is opened in startManagers, because recovery reads collections
            // and logs through the opened storage.
            Recover();
        }
        public void Stop()
        {
            // A null Storage means the instance was never started or is already stopped, so
            // repeated Stop calls do nothing.
            if (Storage == null)
                return;
            Cache = null;
            // Storage is closed before the transaction manager, and both are closed before their
            // references are dropped.
            this.Storage.Close();
            TransactionManager.Close();
            TransactionManager = null;
            this.Storage = null;
            this.Configuration = null;
            _instanceId = Guid.Empty;
        }

        /// <summary>
        /// False before the first Start; true from the moment Recover creates the context until the
        /// context reports Finished.
        /// </summary>
        public bool OnRecovery { get { return Recovery != null && !Recovery.Finished; } }

        /// <summary>
        /// Also called by Restore to rebuild from restored files. Storage is created before
        /// Configuration because the configuration is loaded through it. Sequences.Load runs after
        /// the configuration exists. Storage.Open comes last, once every manager has its DataBase
        /// back reference.
        /// </summary>
        private void startManagers(string databaseName)
        {
            Sequences = new SequenceCollection(this);
            this.Storage = new StorageManager() { DataBase = this };
            this.Configuration = DbConfiguration.Load(this.Storage, databaseName);
            // Load returns a configuration without the back reference, so it is attached here.
            this.Configuration.Database = this;
            QueryOperation = new QueryOperation() { DataBase = this };
            Cache = new CachingManager() { DataBase = this };
            
            Sequences.Load();

            TransactionManager = new TransactionManager() { DataBase = this };
            this.Storage.Open();
        }
        /// <summary>
        /// Creates the collection if needed, then ensures the identity sequence plus any configured
        /// sequential properties, foreign keys and indexes. A null config is ignored.
        /// </summary>
        public void ConfigureCollection(DataSetConfigurationBase config)
        {
            if (config == null)
                return;

            var col = Configuration.GetCollection(config.CollectionName);
            if (col == null)
            {
                // If creation also yields null, the block below is skipped and nothing is saved or
                // written.
                col = Configuration.CreateCollection(config.CollectionName);
            }
            if (col != null)
            {
                col.CreateSequence(DbConfiguration.IdentityColumn);

                foreach (var prop in config.SequentialProperties)
                {
                    col.CreateSequence(prop);
                }
                // CreateSequence does not save the configuration, so it is saved here.
                Configuration.Persist();
                foreach (var fk in config.FkDefinitionList)
                {
                    col.CreateForeignKey(fk);
                }
                // An index that already exists is left as it is.
                foreach (var index in config.IndexDefinitions)
                {
                    CreateIndex(new IndexRequest() { CollectionName = col.Name, IndexName = index.Name, Fields = index.Fields, IsUnique = index.IsUnique, BitmapIndex = index.BitmapIndex });
                }
                // The data files are written every 30 s; the configuration and the storage item
                // the first rows go to are written now, so the update log can be replayed onto
                // them after a crash.
                _ = Storage.GetCollection(col).CurrentStorageItem;
                Storage.writeToFile();
            }
        }

        /// <summary>
        /// Returns null when a collection with that name already exists; it does not return the
        /// existing one.
        /// </summary>
        public CollectionDefinition CreateCollection(string name)
        {
            if (this.Configuration.GetCollection(name) == null)
            {
                return this.Configuration.CreateCollection(name);
            }
            return null;
        }

        public IndexResponse CreateIndex(IndexRequest request)
        {
            // The request is read before the try, so a null request throws to the caller instead
            // of producing an Error response.
            var res = new IndexResponse()
            {
                RequestId = request.RequestId,
                Status = ResponseStatus.Error,
                StartTime = DateTime.Now
            };
            try
            {
                // Null means the configuration already holds an index of that name; nothing is
                // rebuilt then.
                var index = Configuration.CreateIndex(request);
                if (index != null)
                {
                    var col = Cache.GetCollection(request.CollectionName);
                    // The new index is filled from the cached collection under the request's
                    // transaction. Valid reports the rebuild result, while Status is Success
                    // whenever no exception occurred.
                    res.Valid = col.RebuildIndex(index, request.TransactionId);
                    res.Status = ResponseStatus.Success;
                }
                else
                    res.ErrorMessage = "IndexAllreadyExists";
            }
            catch (Exception ex)
            {
                Storage.LogException(ex);
                res.Status = ResponseStatus.Error;
                // Index, backup and restore errors carry the full ex.ToString(), stack trace
                // included; Shrink and the transaction calls carry only ex.Message.
                res.ErrorMessage = ex.ToString();
            }
            finally
            {
                res.EndTime = DateTime.Now;
            }
            return res;
        }

        public IndexResponse DropIndex(IndexRequest request)
        {
            var res = new IndexResponse()
            {
                RequestId = request.RequestId,
                Status = ResponseStatus.Error,
                StartTime = DateTime.Now
            };
            try
            {
                // The definition is removed from the configuration first, and only then from the
                // cached collection.
                var index = Configuration.DropIndex(request);
                if (index != null)
                {
                    var col = Cache.GetCollection(request.CollectionName);
                    col.DropIndex(index);
                    res.Status = ResponseStatus.Success;
                }
                else
                    res.ErrorMessage = string.Format("IndexDoesnotExists index name: {0}", request.IndexName);
            }
            catch (Exception ex)
            {
                Storage.LogException(ex);
                res.Status = ResponseStatus.Error;
                res.ErrorMessage = ex.ToString();
            }
            finally
            {
                res.EndTime = DateTime.Now;
            }
            return res;
        }

        public BackupResponse Backup(BackupRequest request)
        {
            var res = new BackupResponse()
            {
                RequestId = request.RequestId,
                Status = ResponseStatus.Error,
                StartTime = DateTime.Now
            };
            try
            {
                // Storage decides the file layout from the directory and file name.
                Storage.Backup(request.BackupDirectory, request.BackupFileName);
                res.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                Storage.LogException(ex);
                res.Status = ResponseStatus.Error;
                res.ErrorMessage = ex.ToString();
            }
            finally
            {
                res.EndTime = DateTime.Now;
            }
            return res;
        }
        /// <summary>
        /// The backup is "&lt;BackupDirectory&gt;/&lt;name&gt;.lbbak" as Backup names it, or the path
        /// given; without it nothing is touched. Storage and transactions are closed before the
        /// files are replaced, then all managers are rebuilt from the restored files. If Restore
        /// throws after that, the managers stay closed.
        /// </summary>
        public RestoreResponse Restore(RestoreRequest request)
        {
            var res = new RestoreResponse()
            {
                RequestId = request.RequestId,
                Status = ResponseStatus.Error,
                StartTime = DateTime.Now
            };
            try
            {
                // Example: BackupDirectory "bk" and BackupFileName "daily" give "bk/daily.lbbak".
                // If that file exists, BackupFileName is replaced by the full path. If not,
                // BackupFileName is tried as a path of its own. If neither exists, the
                // FileNotFoundException names the combined path.
                string backupFile = Path.Combine(request.BackupDirectory, request.BackupFileName + ".lbbak");
                if (File.Exists(backupFile))
                    request.BackupFileName = backupFile;
                else if (!File.Exists(request.BackupFileName))
                    throw new FileNotFoundException("Backup not found", backupFile);
                Storage.Close();
                TransactionManager.Close();
                this.Storage.Restore(request);
                // Configuration.Name is read from the old configuration before startManagers
                // replaces it. Unlike Start, no Recover runs here, and the instance id stays the
                // same.
                startManagers(this.Configuration.Name);
                res.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                Storage.LogException(ex);
                res.Status = ResponseStatus.Error;
                res.ErrorMessage = ex.ToString();
            }
            finally
            {
                res.EndTime = DateTime.Now;
            }
            return res;
        }
        public IndexResponse UpdateIndexStatistics(IndexRequest request)
        {
            var res = new IndexResponse()
            {
                RequestId = request.RequestId,
                Status = ResponseStatus.Error,
                StartTime = DateTime.Now
            };
            try
            {
                // Only looks the index up; an unknown name yields the "IndexDoesnotExists" message
                // with Error status.
                var index = Configuration.GetIndex(request);
                if(index != null)
                {
                    var col = Cache.GetCollection(request.CollectionName);
                    // Valid reports the statistics result. The true argument is passed as it
                    // stands.
                    res.Valid= col.UpdateStatistics(index, true);
                    res.Status = ResponseStatus.Success;
                }
                else
                    res.ErrorMessage = string.Format("IndexDoesnotExists index name: {0}", request.IndexName);
            }
            catch (Exception ex)
            {
                Storage.LogException(ex);
                res.Status = ResponseStatus.Error;
                res.ErrorMessage = ex.ToString();
            }
            finally
            {
                res.EndTime = DateTime.Now;
            }
            return res;
        }

        public void CreateSequence(string name)
        {
            // No response and no exception handling; whatever AddSequence does with a duplicate
            // name passes straight through.
            Sequences.AddSequence(name);
        }

        /// <summary>
        /// The four data calls below have no try/catch here; the cache's response, or its
        /// exception, reaches the caller unchanged.
        /// </summary>
        public InsertResponse Insert(InsertRequest request)
        {
            return Cache.AddItem(request);
        }

        public UpdateResponse Update(UpdateRequest request)
        {
            return Cache.Update(request);
        }

        public DeleteResponse Delete(DeleteRequest request)
        {
            return Cache.Delete(request);
        }

        public SelectResponse Read(SelectRequest request)
        {
            return Cache.GetItems(request);
        }
        public ShrinkResponse Shrink(ShrinkRequest request)
        {
            ShrinkResponse res = new ShrinkResponse();
            // The request is attached before validation because RequestValid is a check on the
            // response itself.
            res.Request = request;
            res.StartTime = DateTime.Now;
            try
            {
                if (!res.RequestValid())
                {
                    res.Status = ResponseStatus.NotValid;
                }
                else
                {
                    var col = Storage.GetCollection(request.CollectionName);
                    // An unknown collection name is not an error; the response still reports
                    // Success.
                    if (col != null)
                    {
                        col.ShrinkData(false);
                    }
                    res.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                Storage.LogException(ex);
                res.Status = ResponseStatus.Error;
                res.ErrorMessage = ex.Message;
            }
            finally
            {
                res.EndTime = DateTime.Now;
            }
            return res;
        }

        public BeginTranResponse BeginTransaction()
        {
            // Always reports Success; any exception from BeginTransaction propagates to the
            // caller.
            return new BeginTranResponse() { TransactionId = TransactionManager.BeginTransaction(), Status = ResponseStatus.Success };
        }
        public TransactionResponse CommitTransaction(Guid transactionId)
        {
            TransactionResponse response = null;
            try
            {
                TransactionManager.Commit(transactionId);
                response = new TransactionResponse() { Commit = true, Rollback = false, Status = ResponseStatus.Success };
            }
            catch (Exception ex)
            {
                Storage.LogException(ex);
                // Commit and Rollback are set the same way as on success, so only Status and
                // ErrorMessage tell a failure apart.
                response = new TransactionResponse() { Commit = true, Rollback = false, ErrorMessage = ex.Message, Status = ResponseStatus.Error };
            }
            return response;
        }

        public TransactionResponse RollbackTransaction(Guid transactionId)
        {
            TransactionResponse response = null;
            try
            {
                TransactionManager.Rollback(transactionId);
                response = new TransactionResponse() { Commit = false, Rollback = true, Status = ResponseStatus.Success };
            }
            catch (Exception ex)
            {
                Storage.LogException(ex);
                response = new TransactionResponse() { Commit = false, Rollback = true, ErrorMessage = ex.Message, Status = ResponseStatus.Error };
            }
            return response;
        }

        public SequenceResponse GetSequenceNumber(string collection, string column)
        {
            SequenceResponse response = new SequenceResponse();
            try
            {
                var col = Configuration.GetCollection(collection);
                if (col != null)
                {
                    // Set early but overwritten below unless a sequence is found. An unknown
                    // collection and an unknown column both end as "SequenceNotFound".
                    response.Status = ResponseStatus.Success;
                    var seq = col.GetSequence(column);
                    if (seq != null)
                    {
                        response.SequenceNumber = seq.GetObjectId();
                        // The advanced sequence is written to storage straight after the number is
                        // taken, before the response is returned.
                        Storage.WriteSequence(seq);
                        return response;
                    }
                }
                response.Status = ResponseStatus.Error;
                response.ErrorMessage = "SequenceNotFound";
            }
            catch (Exception ex)
            {
                response.ErrorMessage = ex.Message;
                response.Status = ResponseStatus.Error;
                Storage.LogException(ex);
            }


            return response;
        }
        /// <summary>
        /// Rebuilds state at startup: collection storage, then the update log, then open
        /// transactions, and finally WriteRecovery. Any exception is stored in the context and not
        /// rethrown, so Start completes even when recovery fails. The finally block always closes
        /// the context and writes its logs.
        /// </summary>
        private void Recover()
        {
            Recovery = new RecoveryContext()
            {
                Db = this,
            };

            try
            {
                Recovery.StartRecovery();
                Recovery.AddLog("Collections Recovery Started");
                foreach (var collection in this.Configuration.Collections)
                {
                    // The return value is discarded; the call makes storage exist for every
                    // configured collection before RecoverLog replays into them.
                    Storage.GetCollection(collection);
                }
                this.Storage.RecoverLog(Recovery);
                Recovery.AddLog("Logs Recovery Loaded");
                TransactionManager.RecoverTransactions(Recovery);
                Recovery.AddLog("Transactions Recovery Loaded");
                Recovery.WriteRecovery();

            }
            catch (Exception ex)
            {
                Recovery.AddException(ex);
            }
            finally
            {
                Recovery.Close();
                Recovery.WriteLogs();
            }
        }
    }

}
