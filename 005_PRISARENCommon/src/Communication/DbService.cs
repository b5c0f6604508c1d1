/*
 * Connect stores a new open Connection under a fresh Guid and returns that id. Every other method
 * finds the caller's Connection by the request's ConnectionId, stamps its LastActionTime and hands
 * the request to the Db that ConnectionManager gives for the connection's database name. The
 * connection table is the only state kept here, it is shared by all callers, and every read and
 * write of it happens under its lock. Connect must come first: a request whose id it did not issue
 * fails in GetDatabase.
 */
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Configuration;
using PRISAREN.Common.Framework.Attributes;
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace PRISAREN.Common.Communication
{
    /// <summary>
    /// What a database server runs for its clients: Connect opens a connection to a database by
    /// name, and each later request runs on the Db of its connection, as DbClient runs it
    /// in-process.
    /// </summary>
    [ServiceInstance]
    public class DbService
    {
        /// <summary>
        /// Keyed by the Guid that Connect returns and each client sends back in
        /// RequestBase.ConnectionId; the dictionary is also its own lock object.
        /// </summary>
        private Dictionary<Guid, Connection> _connections = new Dictionary<Guid, Connection>();

        /// <summary>
        /// Only Connect is marked IncludeSocket and takes the caller's Socket, which it keeps on
        /// the Connection as Client.
        /// </summary>
        [ServiceMethod(ParameterType = typeof(ConnectionRequest), IncludeSocket = true)]
        public ConnectionResponse Connect(ConnectionRequest request, Socket client)
        {
            Connection connection = new Connection()
            {
                Id = Guid.NewGuid(),
                Client = client,
                DatabaseName = request.DatabaseName,
                HostName = request.HostName,
                ApplicationName = request.ApplicationName,
                StartTime = DateTime.Now,
                State = ConnectionState.Open
            };
            // The returned Db is dropped. The call runs before the connection is stored, so if it
            // throws, no id is recorded or returned. Each later request fetches the Db again in
            // GetDatabase.
            ConnectionManager.GetInstance().GetDbInstance(connection.DatabaseName);
            lock (_connections)
            {
                _connections[connection.Id] = connection;
            }
            return new ConnectionResponse() { ConnectionId = connection.Id };
        }

        /// <summary>
        /// An unknown connection id throws, which answers the request with an error.
        /// </summary>
        private Db GetDatabase(RequestBase request)
        {
            Connection connection;
            lock (_connections)
            {
                // The indexer throws KeyNotFoundException for an id Connect never issued, such as
                // a ConnectionId left as Guid.Empty.
                connection = _connections[request.ConnectionId];
            }
            connection.LastActionTime = DateTime.Now;
            // The Db is not kept on the Connection; each request gets the instance
            // ConnectionManager returns for that name.
            return ConnectionManager.GetInstance().GetDbInstance(connection.DatabaseName);
        }

        [ServiceMethod(ParameterType = typeof(ConfigurationRequest))]
        public ConfigurationResponse ConfigureCollection(ConfigurationRequest request)
        {
            GetDatabase(request).ConfigureCollection(new DataSetConfigurationBase()
            {
                CollectionName = request.CollectionName,
                FkDefinitionList = request.FkDefinitions,
                IndexDefinitions = request.IndexDefinitions,
                SequentialProperties = request.SequentialProperties
            });
            // A new response with nothing set; a failure in Db.ConfigureCollection leaves this
            // method as an exception instead.
            return new ConfigurationResponse();
        }

        [ServiceMethod(ParameterType = typeof(InsertRequest))]
        public InsertResponse Insert(InsertRequest request)
        {
            return GetDatabase(request).Insert(request);
        }

        [ServiceMethod(ParameterType = typeof(UpdateRequest))]
        public UpdateResponse Update(UpdateRequest request)
        {
            return GetDatabase(request).Update(request);
        }

        [ServiceMethod(ParameterType = typeof(DeleteRequest))]
        public DeleteResponse Delete(DeleteRequest request)
        {
            return GetDatabase(request).Delete(request);
        }

        [ServiceMethod(ParameterType = typeof(SelectRequest))]
        public SelectResponse Read(SelectRequest request)
        {
            return GetDatabase(request).Read(request);
        }

        [ServiceMethod(ParameterType = typeof(BeginTranRequest))]
        public BeginTranResponse BeginTransaction(BeginTranRequest request)
        {
            return GetDatabase(request).BeginTransaction();
        }

        [ServiceMethod(ParameterType = typeof(TransactionRequest))]
        public TransactionResponse CommitTransaction(TransactionRequest request)
        {
            // The transaction is named by TransactionId in the body; the connection only picks the
            // database.
            return GetDatabase(request).CommitTransaction(request.TransactionId);
        }

        [ServiceMethod(ParameterType = typeof(TransactionRequest))]
        public TransactionResponse RollbackTransaction(TransactionRequest request)
        {
            return GetDatabase(request).RollbackTransaction(request.TransactionId);
        }

        [ServiceMethod(ParameterType = typeof(SequenceRequest))]
        public SequenceResponse GetSequenceNumber(SequenceRequest request)
        {
            // Status and ErrorMessage pass through as the Db sets them; DbClient.GetSequenceNumber
            // turns a non-Ok Status into an exception.
            return GetDatabase(request).GetSequenceNumber(request.CollectionName, request.SequenceName);
        }

        [ServiceMethod(ParameterType = typeof(IndexRequest))]
        public IndexResponse CreateIndex(IndexRequest request)
        {
            return GetDatabase(request).CreateIndex(request);
        }

        [ServiceMethod(ParameterType = typeof(IndexRequest))]
        public IndexResponse DropIndex(IndexRequest request)
        {
            return GetDatabase(request).DropIndex(request);
        }

        [ServiceMethod(ParameterType = typeof(IndexRequest))]
        public IndexResponse UpdateIndexStatistics(IndexRequest request)
        {
            return GetDatabase(request).UpdateIndexStatistics(request);
        }

        [ServiceMethod(ParameterType = typeof(BackupRequest))]
        public BackupResponse Backup(BackupRequest request)
        {
            return GetDatabase(request).Backup(request);
        }

        [ServiceMethod(ParameterType = typeof(RestoreRequest))]
        public RestoreResponse Restore(RestoreRequest request)
        {
            return GetDatabase(request).Restore(request);
        }
    }
}
