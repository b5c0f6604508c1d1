/*
 * Manages a database client session for a derived class that declares its data sets as public
 * properties. On first use it creates and wires those sets by reflection, keyed by collection
 * name. Connect runs the Configure hook, opens the client connection, registers each set's
 * collection configuration and then calls OnCreateMetadata. Saving gathers change requests from
 * every set and sends them under a counted, possibly nested server transaction; when the outermost
 * commit or rollback succeeds, each set commits or rolls back and clears its change items. Most
 * other methods wrap one client call, passing the open transaction id on reads, updates and
 * deletes, and turn an Error status into an exception.
 */
using PRISAREN.Client.Cache;
using PRISAREN.Client.Configuration;
using PRISAREN.Client.Framework.Attributes;
using PRISAREN.Client.Transaction;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Configuration;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PRISAREN.Client.Framework
{
    public abstract class DataSource
    {
        #region Public Constructors

        /// <summary>
        /// Only stores the database name and creates the client. No connection is made until
        /// Connect or ReConnect.
        /// </summary>
        public DataSource(string databaseName)
        {
            Configuration = new DbConfiguration() { Name = databaseName };
            Client = new DbClient();
        }

        #endregion Public Constructors

        #region Private Fields

        /// <summary>
        /// Data sets by collection name. Stays null until Collections is first read.
        /// </summary>
        private Dictionary<string, IDataSet> _collections;
        /// <summary>
        /// Depth of nested BeginTransaction calls that succeeded. The server is contacted only when
        /// the depth moves from 0 to 1, or back to 0.
        /// </summary>
        private int transactionCounter;

        #endregion Private Fields

        #region Public Properties
        public bool ModelProxyEnabled { get; set; }
        public DbConfiguration Configuration { get; }
        public DbClient Client { get; }

        #endregion Public Properties

        #region Private Properties

        private Dictionary<string, IDataSet> Collections
        {
            get
            {
                if (_collections == null)
                {
                    _collections = new Dictionary<string, IDataSet>();
                    // Each public property of the runtime type whose type implements an interface
                    // named IDataSet gets a new instance from that type's parameterless
                    // constructor. The instance is assigned back to the property, replacing any
                    // earlier value, and pointed at this source. Until this runs, those properties
                    // are not filled by this class. Two sets with the same collection name leave
                    // only the later one in the dictionary, though both properties are assigned.
                    foreach (var property in this.GetType().GetProperties())
                    {
                        if (property.PropertyType.GetInterface("IDataSet") != null)
                        {
                            IDataSet dataSet = Activator.CreateInstance(property.PropertyType) as IDataSet;
                            property.SetValue(this, dataSet);
                            dataSet.DataSource = this;
                            _collections[dataSet.Configuration.CollectionName] = dataSet;
                        }
                    }
                }

                return _collections;
            }
        }

        /// <summary>
        /// Server transaction id, null when none is open. Only BeginTransaction sets it, from the
        /// server's reply, and the outermost commit or rollback clears it.
        /// </summary>
        private Guid? TransactionId
        {
            get;
            set;
        }

        #endregion Private Properties

        /// <summary>
        /// True while a transaction begun here is open, so saves are not yet committed.
        /// </summary>
        public bool InTransaction
        {
            get { return TransactionId.HasValue; }
        }

        #region Public Methods

        public void BeginTransaction()
        {
            // Only the outermost call talks to the server. If the server refuses, the method
            // returns without counting and TransactionId stays null, so callers must check it, as
            // SaveChanges does. Example: two nested Begin calls give a count of 2 with one server
            // call.
            if (transactionCounter == 0)
            {
                BeginTranResponse response = Client.BeginTransaction();
                if (response.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Ok)
                    TransactionId = response.TransactionId;
                else return;
            }

            transactionCounter++;
        }

        public void CommitTransaction()
        {
            // Without an open transaction this does nothing. Each call lowers the count; with a
            // count of 2, the first call only decrements and the second sends the commit.
            if (!TransactionId.HasValue) return;
            transactionCounter--;
            if (transactionCounter == 0)
            {
                TransactionResponse Response = Client.CommitTransaction(TransactionId.Value);
                // The id is cleared before the status check. A refused commit therefore still
                // leaves no transaction open, and the exception skips CommitChanges, leaving the
                // sets' change items in place.
                TransactionId = null;
                if (Response.Status != PRISAREN.Common.Communication.Response.ResponseStatus.Ok) throw new Exception(Response.ErrorMessage);
                // Local change items are committed only after the server accepted the commit.
                CommitChanges();
            }
        }

        public void RollbackTransaction()
        {
            if (!TransactionId.HasValue) return;
            // An inner rollback only lowers the count and sends nothing. What the server does is
            // settled by whichever commit or rollback brings the count to zero.
            transactionCounter--;
            if (transactionCounter == 0)
            {
                TransactionResponse Response = Client.RollbackTransaction(TransactionId.Value);
                // As in CommitTransaction, the id is cleared first, and a refused rollback throws
                // before RollbackChanges runs.
                TransactionId = null;
                if (Response.Status != PRISAREN.Common.Communication.Response.ResponseStatus.Ok) throw new Exception(Response.ErrorMessage);
                RollbackChanges();
            }
        }

        public void Connect()
        {
            // Configure runs first, so a derived class can fill Configuration before the
            // connection is opened with it.
            Configure();

            Client.OpenConnection(this.Configuration);

            CreateMetadata();
        }

        public void ReConnect()
        {
            // Reopens with the existing Configuration without calling Configure again, then
            // registers all collections again.
            Client.OpenConnection(this.Configuration);
            CreateMetadata();
        }

        public void Close()
        {
            // Does nothing when there is no client or no database object.
            if (Client != null && Client.Database != null)
                Client.Database.Stop();
        }

        public void RefreshDataSets()
        {
            // The Collections getter always returns a dictionary and builds the sets if needed, so
            // this check always passes and the first call also creates the sets.
            if (Collections != null)
            {
                foreach (IDataSet dataSet in Collections.Values)
                {
                    dataSet.Refresh();
                }
            }
        }

        #endregion Public Methods

        #region Protected Methods

        protected virtual void Configure()
        {
        }

        #endregion Protected Methods

        #region Internal Methods

        public List<RequestBase> GetChanges()
        {
            try
            {
                List<RequestBase> requests = new List<RequestBase>();
                foreach (var col in Collections.Values)
                {
                    // Each change item appends its own requests to the shared list, so one item
                    // may add none or several. Their order follows the iteration of the sets and
                    // of each set's entries.
                    foreach (ChangeItem item in col.GetEntries())
                    {
                        item.ExecuteChange(requests);
                    }
                }

                return requests;
            }
            catch
            {
                throw;
            }
        }

        private void CommitChanges()
        {
            try
            {
                // Runs only after the server committed.
                foreach (var col in Collections.Values)
                {
                    col.CommitChangeItems();
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Every set's ClearChange runs even if one set's CommitChangeItems throws, and the
                // exception then propagates.
                foreach (var col in Collections.Values)
                {
                    col.ClearChange();
                }
            }
        }

        private void RollbackChanges()
        {
            try
            {
                foreach (var col in Collections.Values)
                {
                    col.RollbackChangeItems();
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // As in CommitChanges, every set is cleared even when one rollback throws.
                foreach (var col in Collections.Values)
                {
                    col.ClearChange();
                }
            }
        }

        #endregion Internal Methods

        #region Public Methods

        /// <summary>
        /// Sends all pending changes inside one transaction, or a nested one if a transaction is
        /// already open. It returns true when there was nothing to send. Any failure, or a change
        /// the engine refuses, rolls back and rethrows.
        /// </summary>
        public bool SaveChanges()
        {
            try
            {
                // Gathered before any transaction begins; an empty list skips the server entirely.
                List<RequestBase> requests = GetChanges();
                if (requests.Count > 0)
                {
                    try
                    {
                        BeginTransaction();
                        // BeginTransaction does not throw when the server refuses; it leaves the
                        // id null, and this check turns that into an exception. The catch then
                        // calls RollbackTransaction, which returns at once because no id is set.
                        if (!TransactionId.HasValue)
                            throw new Exception("Transaction could not be started.");
                        foreach (var req in requests)
                        {
                            // Every request must be a CollectionRequestBase. Any other type throws
                            // InvalidCastException, which rolls the transaction back like any
                            // other failure.
                            CollectionRequestBase request = (CollectionRequestBase)req;
                            // Read after BeginTransaction so each request carries the server id.
                            request.TransactionId = TransactionId;
                            ResponseBase response = null;
                            // A request of none of the three kinds is not sent and leaves response
                            // null, so the status check below lets it pass.
                            if (request is InsertRequest)
                                response = Client.Insert(request as InsertRequest);
                            else if (request is UpdateRequest)
                                response = Client.Update(request as UpdateRequest);
                            else if (request is DeleteRequest)
                                response = Client.Delete(request as DeleteRequest);
                            // A change the engine refuses ends the save, so the transaction rolls
                            // back.
                            if (response != null && response.Status != PRISAREN.Common.Communication.Response.ResponseStatus.Ok)
                                throw new Exception(response.ErrorMessage);
                        }

                        // When a transaction was already open, this only lowers the count. Nothing
                        // is committed on the server or locally until the outer caller commits.
                        CommitTransaction();
                    }
                    catch
                    {
                        // If CommitTransaction itself threw after clearing the id, this returns at
                        // once and the sets' change items stay as they were.
                        RollbackTransaction();
                        throw;
                    }
                }

                // True is also returned after changes were sent; failures never give false, they
                // throw.
                return true;
            }
            catch
            {
                throw;
            }
        }

        private void CreateMetadata()
        {
            // Sets whose Configuration is null are skipped. OnCreateMetadata runs only after all
            // other sets have been registered.
            foreach (var col in Collections.Values)
            {
                if (col.Configuration != null)
                    Client.ConfigureCollection(col.Configuration);
            }

            OnCreateMetadata();
        }

        public long GetSequenceNumber(string collectionName, string sequenceName)
        {
            // Passed straight to the client, with no status handling and no transaction id.
            return Client.GetSequenceNumber(collectionName, sequenceName);
        }

        public string Read(string collectionName, int id)
        {
            long version;
            // Shorthand that discards the version.
            return Read(collectionName, id, out version);
        }

        /// <summary>
        /// Returns the first raw item for the id, or null on a non-Ok status or an empty result; it
        /// never throws on a server status. The version is the database time it was read at.
        /// </summary>
        public string Read(string collectionName, int id, out long version)
        {
            SelectResponse selrsp = Client.Read(new SelectRequest() { CollectionName = collectionName, TransactionId = TransactionId, GetById = true, Id = id });
            // The version is 0 when the client gave no response.
            version = selrsp != null ? selrsp.MaxDbTime : 0;

            if (selrsp != null && selrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Ok &&
                selrsp.Items != null && selrsp.Items.Count > 0)
            {
                return selrsp.Items[0];
            }
            else
                return null;

        }

        public SelectResponse Read(string collectionName, string Condition, string parameters = null, long maxDbTime = 0)
        {
            // Runs inside the open transaction if there is one. Ok returns the response, Error
            // throws with the server message, and any other status returns null, so callers must
            // handle null as well as exceptions.
            SelectResponse selrsp = Client.Read(new SelectRequest()
            {
                CollectionName = collectionName,
                TransactionId = TransactionId,
                Condition = Condition,
                ParameterCollection = parameters,
                MaxDbTime = maxDbTime
            });

            if (selrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Ok)
                return selrsp;
            else if (selrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Error)
                throw new Exception(selrsp.ErrorMessage);
            else
                return null;
        }

        public SelectResponse Read(string collectionName, ConditionCollection condition, long maxDbTime = 0)
        {
            return Read(collectionName, condition.Condition, condition.ParameterCollection, maxDbTime);
        }

        public async Task<SelectResponse> ReadAsync(string collectionName, ConditionCollection condition, long maxDbTime = 0)
        {
            // Runs the synchronous Read on a thread-pool thread. The transaction id is taken when
            // that thread builds the request, not when ReadAsync is called.
            return await Task.Run(() => Read(collectionName, condition.Condition, condition.ParameterCollection, maxDbTime));
        }

        public DeleteResponse Delete(string collectionName, ConditionCollection condition)
        {
            return Delete(collectionName, condition.Condition, condition.ParameterCollection);
        }

        public DeleteResponse Delete(string collectionName, string Condition, string parameters = null)
        {
            // Deletes right away through the client, inside any open transaction. Unlike
            // SaveChanges, it uses no change items and does not begin a transaction itself.
            DeleteRequest request = new DeleteRequest()
            {
                CollectionName = collectionName,
                TransactionId = TransactionId,
                Condition = Condition,
                ParameterCollection = parameters
            };

            return Delete(request);
        }

        public DeleteResponse Delete(DeleteRequest request)
        {
            DeleteResponse dltrsp = Client.Delete(request);

            // Same status mapping as Read: Ok returns the response, Error throws, and anything
            // else gives null.
            if (dltrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Ok)
                return dltrsp;
            else if (dltrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Error)
                throw new Exception(dltrsp.ErrorMessage);
            else
                return null;
        }

        public UpdateResponse Update(string collectionName, ConditionCollection condition, string udpdatePart)
        {
            return Update(collectionName, condition.Condition, udpdatePart, condition.ParameterCollection);
        }

        public UpdateResponse Update(string collectionName, string Condition, string udpdatePart, string parameters = null)
        {
            // Sends an immediate update with the open transaction id, if any. The condition's
            // parameters are passed last, after udpdatePart.
            UpdateRequest request = new UpdateRequest()
            {
                CollectionName = collectionName,
                TransactionId = TransactionId,
                Condition = Condition,
                UpdatePart = udpdatePart,
                ParameterCollection = parameters
            };

            return Update(request);
        }

        public UpdateResponse Update(UpdateRequest request)
        {
            UpdateResponse updrsp = Client.Update(request);

            if (updrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Ok)
                return updrsp;
            else if (updrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Error)
                throw new Exception(updrsp.ErrorMessage);
            else
                return null;
        }

        public IndexResponse CreateIndex(IndexRequest request)
        {
            // Index requests carry no transaction id here. Error throws, and other non-Ok statuses
            // give null.
            IndexResponse idxrsp = Client.CreateIndex(request);

            if (idxrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Ok)
                return idxrsp;
            else if (idxrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Error)
                throw new Exception(idxrsp.ErrorMessage);
            else
                return null;
        }

        public void Backup(string fileName, string backupDirectory)
        {
            // The response is discarded: an Error status still throws, but any other non-Ok status
            // passes silently.
            Backup(new BackupRequest() { BackupFileName = fileName, BackupDirectory = backupDirectory });
        }

        public BackupResponse Backup(BackupRequest request)
        {
            BackupResponse bkprsp = Client.Backup(request);

            if (bkprsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Ok)
                return bkprsp;
            else if (bkprsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Error)
                throw new Exception(bkprsp.ErrorMessage);
            else
                return null;
        }

        public void Restore(string fileName, string restoreDirectory, string backupDirectory, bool restoreLogs = false, bool restoreTransactions = false)
        {
            // Restoring logs and transaction logs stays off unless asked for.
            Restore(new RestoreRequest() { BackupFileName = fileName, BackupDirectory = backupDirectory, RestoreDirectory = restoreDirectory, RestoreLogs = restoreLogs, RestoreTransactionLogs = restoreTransactions });
        }

        public RestoreResponse Restore(RestoreRequest request)
        {
            RestoreResponse rstrsp = Client.Restore(request);

            // Only an Ok restore refreshes the sets; an Error throws before any refresh.
            if (rstrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Ok)
            {
                // The sets still hold the rows from before the restore.
                RefreshDataSets();
                return rstrsp;
            }
            else if (rstrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Error)
                throw new Exception(rstrsp.ErrorMessage);
            else
                return null;
        }

        public IndexResponse DropIndex(IndexRequest request)
        {
            IndexResponse idxrsp = Client.DropIndex(request);

            if (idxrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Ok)
                return idxrsp;
            else if (idxrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Error)
                throw new Exception(idxrsp.ErrorMessage);
            else
                return null;
        }

        public IndexResponse UpdateIndexStatistics(IndexRequest request)
        {
            IndexResponse idxrsp = Client.UpdateIndexStatistics(request);

            // Same status mapping as CreateIndex.
            if (idxrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Ok)
                return idxrsp;
            else if (idxrsp.Status == PRISAREN.Common.Communication.Response.ResponseStatus.Error)
                throw new Exception(idxrsp.ErrorMessage);
            else
                return null;
        }

        /// <summary>
        /// Hook called at the end of CreateMetadata, on both Connect and ReConnect, after every
        /// collection has been registered.
        /// </summary>
        protected virtual void OnCreateMetadata()
        {
        }

        #endregion Public Methods

        #region Internal Methods

        public object GetItemById(string collectionName, int id)
        {
            // An unknown collection name gives null instead of throwing.
            if (Collections.ContainsKey(collectionName))
                return Collections[collectionName].GetItemById(id);
            return null;
        }

        public int GetItemIdentity(string collectionName, object item, out ChangeItem changeitem)
        {
            changeitem = null;
            // A null item or an unknown collection gives 0 with changeitem left null; otherwise
            // the set fills both.
            if (item != null && Collections.ContainsKey(collectionName))
                return Collections[collectionName].GetItemIdentity(item, out changeitem);
            return 0;
        }

        public int GetIdentity(string collectionName, object item)
        {
            if (item != null && Collections.ContainsKey(collectionName))
                return Collections[collectionName].GetIdentity(item);
            return 0;
        }

        public DataSet<T> GetDataSet<T>()
        {
            // Asking ConfigManager for T's configuration creates and loads it if it is not cached
            // yet. An unregistered collection name gives null. The cast throws
            // InvalidCastException if the set registered under that name is not a DataSet<T>.
            var contig = ConfigManager.GetInstance().GetConfig(typeof(T));
            if (contig != null && Collections.ContainsKey(contig.CollectionName))
                return (DataSet<T>)Collections[contig.CollectionName];
            return null;
        }

        #endregion Internal Methods
    }
}
