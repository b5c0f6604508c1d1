using PRISAREN.Common;
using PRISAREN.Common.Communication;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Configuration;
using System;
using System.Linq;
using System.Net.Sockets;

namespace PRISAREN.Client
{
    /// <summary>
    /// A data source's door to the engine. With a local configuration it calls the Db of this
    /// process, one per database name; otherwise it sends every call to the database server at
    /// Ip:Port.
    /// </summary>
    public class DbClient
    {
        private ComClient _server;
        private Guid _connectionId;

        public DbConfiguration Configuration { get; private set; }

        /// <summary>
        /// The engine of this process; null when the database is on a server.
        /// </summary>
        public Db Database { get; private set; }

        /// <summary>
        /// Takes the started Db of this process for the database name, or connects to the
        /// database server and opens a connection to the database there.
        /// </summary>
        public void OpenConnection(DbConfiguration configuration)
        {
            Configuration = configuration;
            if (!configuration.IsLocal)
            {
                Database = null;
                _server = new ComClient() { IP = configuration.Ip, Port = configuration.Port };
                _server.Connect();
                _connectionId = Send<ConnectionResponse>(new ConnectionRequest()
                {
                    DatabaseName = configuration.Name,
                    HostName = Environment.MachineName,
                    ApplicationName = AppDomain.CurrentDomain.FriendlyName
                }, "Connect").ConnectionId;
                return;
            }
            Database = PRISAREN.Client.Framework.ConnectionManager.GetInstance().GetDbInstance(configuration.Name);
        }

        /// <summary>
        /// Runs the request on the server under a new RequestId and this connection; throws when
        /// no answer comes within the client's Timeout.
        /// </summary>
        private T Send<T>(RequestBase request, string methodName) where T : ResponseBase
        {
            request.RequestId = Guid.NewGuid();
            request.ConnectionId = _connectionId;
            T response = _server.SendAndReceive<T>(request, methodName);
            if (response == null)
            {
                throw new TimeoutException("Veritabanı sunucusu cevap vermedi.");
            }
            return response;
        }

        public void ConfigureCollection(DataSetConfigurationBase configuration)
        {
            if (Configuration.IsLocal)
            {
                Database.ConfigureCollection(configuration);
                return;
            }
            ConfigurationResponse response = Send<ConfigurationResponse>(new ConfigurationRequest()
            {
                CollectionName = configuration.CollectionName,
                IndexDefinitions = configuration.IndexDefinitions.ToList(),
                SequentialProperties = configuration.SequentialProperties,
                FkDefinitions = configuration.FkDefinitionList.ToList()
            }, "ConfigureCollection");
            if (response.Status != ResponseStatus.Ok)
            {
                throw new Exception(response.ErrorMessage);
            }
        }

        public InsertResponse Insert(InsertRequest request)
        {
            return Configuration.IsLocal ? Database.Insert(request) : Send<InsertResponse>(request, "Insert");
        }

        public UpdateResponse Update(UpdateRequest request)
        {
            return Configuration.IsLocal ? Database.Update(request) : Send<UpdateResponse>(request, "Update");
        }

        public DeleteResponse Delete(DeleteRequest request)
        {
            return Configuration.IsLocal ? Database.Delete(request) : Send<DeleteResponse>(request, "Delete");
        }

        public SelectResponse Read(SelectRequest request)
        {
            return Configuration.IsLocal ? Database.Read(request) : Send<SelectResponse>(request, "Read");
        }

        public BeginTranResponse BeginTransaction()
        {
            return Configuration.IsLocal ? Database.BeginTransaction() : Send<BeginTranResponse>(new BeginTranRequest(), "BeginTransaction");
        }

        public TransactionResponse CommitTransaction(Guid transactionId)
        {
            return Configuration.IsLocal ? Database.CommitTransaction(transactionId)
                : Send<TransactionResponse>(new TransactionRequest() { TransactionId = transactionId }, "CommitTransaction");
        }

        public TransactionResponse RollbackTransaction(Guid transactionId)
        {
            return Configuration.IsLocal ? Database.RollbackTransaction(transactionId)
                : Send<TransactionResponse>(new TransactionRequest() { TransactionId = transactionId }, "RollbackTransaction");
        }

        /// <summary>
        /// Throws when the engine has no such sequence, so no item is given the id 0.
        /// </summary>
        public long GetSequenceNumber(string collectionName, string sequenceName)
        {
            SequenceResponse response = Configuration.IsLocal ? Database.GetSequenceNumber(collectionName, sequenceName)
                : Send<SequenceResponse>(new SequenceRequest() { CollectionName = collectionName, SequenceName = sequenceName }, "GetSequenceNumber");
            if (response.Status != ResponseStatus.Ok)
            {
                throw new Exception(response.ErrorMessage);
            }
            return response.SequenceNumber;
        }

        public IndexResponse CreateIndex(IndexRequest request)
        {
            return Configuration.IsLocal ? Database.CreateIndex(request) : Send<IndexResponse>(request, "CreateIndex");
        }

        public IndexResponse DropIndex(IndexRequest request)
        {
            return Configuration.IsLocal ? Database.DropIndex(request) : Send<IndexResponse>(request, "DropIndex");
        }

        public IndexResponse UpdateIndexStatistics(IndexRequest request)
        {
            return Configuration.IsLocal ? Database.UpdateIndexStatistics(request) : Send<IndexResponse>(request, "UpdateIndexStatistics");
        }

        public BackupResponse Backup(BackupRequest request)
        {
            return Configuration.IsLocal ? Database.Backup(request) : Send<BackupResponse>(request, "Backup");
        }

        public RestoreResponse Restore(RestoreRequest request)
        {
            return Configuration.IsLocal ? Database.Restore(request) : Send<RestoreResponse>(request, "Restore");
        }

        /// <summary>
        /// The version of the database engine.
        /// </summary>
        public Version PackageVersion()
        {
            return typeof(Db).Assembly.GetName().Version;
        }

        /// <summary>
        /// True when a database server answers on the server name (host or IP) at the port.
        /// </summary>
        public static bool TestConnection(string server, int port)
        {
            if (string.IsNullOrEmpty(server))
            {
                return false;
            }
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    return client.ConnectAsync(server, port).Wait(3000) && client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
