using PRISAREN.Common;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Configuration;
using System;
using System.Net.Sockets;

namespace PRISAREN.Client
{
    /// <summary>
    /// A data source's door to the engine. With a local configuration it calls the Db of this
    /// process, one per database name.
    /// </summary>
    public class DbClient
    {
        public DbConfiguration Configuration { get; private set; }

        /// <summary>
        /// The engine of this process; null when the database is on a server.
        /// </summary>
        public Db Database { get; private set; }

        /// <summary>
        /// Takes the started Db of this process for the database name.
        /// </summary>
        public void OpenConnection(DbConfiguration configuration)
        {
            Configuration = configuration;
            if (!configuration.IsLocal)
            {
                throw new NotSupportedException("Veritabanı sunucusuna bağlantı desteklenmiyor.");
            }
            Database = PRISAREN.Client.Framework.ConnectionManager.GetInstance().GetDbInstance(configuration.Name);
        }

        public void ConfigureCollection(DataSetConfigurationBase configuration)
        {
            Database.ConfigureCollection(configuration);
        }

        public InsertResponse Insert(InsertRequest request)
        {
            return Database.Insert(request);
        }

        public UpdateResponse Update(UpdateRequest request)
        {
            return Database.Update(request);
        }

        public DeleteResponse Delete(DeleteRequest request)
        {
            return Database.Delete(request);
        }

        public SelectResponse Read(SelectRequest request)
        {
            return Database.Read(request);
        }

        public BeginTranResponse BeginTransaction()
        {
            return Database.BeginTransaction();
        }

        public TransactionResponse CommitTransaction(Guid transactionId)
        {
            return Database.CommitTransaction(transactionId);
        }

        public TransactionResponse RollbackTransaction(Guid transactionId)
        {
            return Database.RollbackTransaction(transactionId);
        }

        /// <summary>
        /// Throws when the engine has no such sequence, so no item is given the id 0.
        /// </summary>
        public long GetSequenceNumber(string collectionName, string sequenceName)
        {
            SequenceResponse response = Database.GetSequenceNumber(collectionName, sequenceName);
            if (response.Status != ResponseStatus.Ok)
            {
                throw new Exception(response.ErrorMessage);
            }
            return response.SequenceNumber;
        }

        public IndexResponse CreateIndex(IndexRequest request)
        {
            return Database.CreateIndex(request);
        }

        public IndexResponse DropIndex(IndexRequest request)
        {
            return Database.DropIndex(request);
        }

        public IndexResponse UpdateIndexStatistics(IndexRequest request)
        {
            return Database.UpdateIndexStatistics(request);
        }

        public BackupResponse Backup(BackupRequest request)
        {
            return Database.Backup(request);
        }

        public RestoreResponse Restore(RestoreRequest request)
        {
            return Database.Restore(request);
        }

        /// <summary>
        /// The version of the database engine.
        /// </summary>
        public Version PackageVersion()
        {
            return typeof(Db).Assembly.GetName().Version;
        }

        /// <summary>
        /// True when a database server answers on the server name (host or IP) at the configured
        /// port.
        /// </summary>
        public bool TestConnection(string server)
        {
            if (string.IsNullOrEmpty(server) || Configuration == null)
            {
                return false;
            }
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    return client.ConnectAsync(server, Configuration.Port).Wait(3000) && client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
