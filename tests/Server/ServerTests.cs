/*
 * Exercises the database server over loopback TCP. The tests cover raw request framing through a
 * ComClient, a data source storing through the server compared with in-process, the ERP data
 * source factory in server mode, the connection test, and a separately launched host process. Each
 * test instance runs in a fresh temporary folder made the current directory, where store folders
 * such as StoreDb are created. Servers start on a port the OS picks. Dispose closes the shared
 * server and client connection managers, restores the directory and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ERP.Model.Sales;
using ERP.Service.Framework;
using ERP.Tests.Server.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PRISAREN.Client;
using PRISAREN.Client.Cache;
using PRISAREN.Common;
using PRISAREN.Common.Communication;
using PRISAREN.Common.Communication.Requests;
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Configuration;
using Xunit;
using ClientConnections = PRISAREN.Client.Framework.ConnectionManager;
using ServerConnections = PRISAREN.Common.Communication.ConnectionManager;

namespace ERP.Tests.Server
{
    public class ServerTests : IDisposable
    {
        /// <summary>
        /// A unique folder name per instance keeps tests from sharing store files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "server-" + Guid.NewGuid().ToString("N"));
        private readonly string _startFolder = Environment.CurrentDirectory;

        public ServerTests()
        {
            Directory.CreateDirectory(_folder);
            Environment.CurrentDirectory = _folder;
        }

        public void Dispose()
        {
            // GetInstance returns one shared manager per side. Both are closed before the working
            // directory is reset and the folder removed.
            ServerConnections.GetInstance().Close();
            ClientConnections.GetInstance().Close();
            Environment.CurrentDirectory = _startFolder;
            Directory.Delete(_folder, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port, which is read and then released for the server
            // to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static ComServer StartServer()
        {
            ComServer server = new ComServer() { IP = "127.0.0.1", Port = FreePort() };
            // The tests connect right after Setup, so it leaves the server listening.
            server.Setup();
            return server;
        }

        private static StoreDataSource ConnectRemote(string ip, int port)
        {
            StoreDataSource store = new StoreDataSource();
            // With IsLocal false, Connect goes to the server at ip and port instead of opening the
            // store in-process.
            store.Configuration.IsLocal = false;
            store.Configuration.Ip = ip;
            store.Configuration.Port = port;
            store.Connect();
            return store;
        }

        // Reads on a worker thread, so a read that hangs fails the test instead of the run.
        private static List<Product> Read(StoreDataSource store, FilterContext context = null)
        {
            // Sorting by Id makes remote and local reads comparable, and the 20 s wait puts a
            // bound on a hang.
            Task<List<Product>> read = Task.Run(() => store.Products.GetItems(context).OrderBy(p => p.Id).ToList());
            Assert.True(read.Wait(TimeSpan.FromSeconds(20)), "GetItems did not return");
            return read.Result;
        }

        [Fact]
        public void ComClientRequestsRunOnTheDatabaseOfTheirConnectionAndAreAnsweredUnderTheirId()
        {
            ComServer server = StartServer();
            ComClient client = new ComClient() { IP = "127.0.0.1", Port = server.Port };
            client.Connect();
            ConnectionRequest connect = new ConnectionRequest() { RequestId = Guid.NewGuid(), DatabaseName = "ServerDb" };
            // The response echoes the request's RequestId and carries the ConnectionId that each
            // later request names.
            ConnectionResponse connection = client.SendAndReceive<ConnectionResponse>(connect, "Connect");
            Assert.Equal(connect.RequestId, connection.RequestId);
            Guid id = connection.ConnectionId;
            ConfigurationRequest configure = new ConfigurationRequest() { RequestId = Guid.NewGuid(), ConnectionId = id, CollectionName = "Note",
                SequentialProperties = new List<string>(), FkDefinitions = new List<FkDefinition>(), IndexDefinitions = new List<IndexDefinition>() };
            // Configures the Note collection with no sequential, key or index definitions and
            // expects Ok.
            Assert.Equal(ResponseStatus.Ok, client.SendAndReceive<ConfigurationResponse>(configure, "ConfigureCollection").Status);

            // Two frames in one write, the second longer than one read on either side.
            string longText = new string('x', 300000);
            InsertRequest first = new InsertRequest() { RequestId = Guid.NewGuid(), ConnectionId = id, CollectionName = "Note", Data = new[] { "{\"Text\":\"a\"}" } };
            InsertRequest second = new InsertRequest() { RequestId = Guid.NewGuid(), ConnectionId = id, CollectionName = "Note", Data = new[] { "{\"Text\":\"" + longText + "\"}" } };
            // Both frames go out in one Send with no reply awaited, so the server must split them
            // itself. The select after them sees both rows.
            client.Socket.Send(client.Serialize(first, "Insert").Concat(client.Serialize(second, "Insert")).ToArray());
            SelectRequest select = new SelectRequest() { RequestId = Guid.NewGuid(), ConnectionId = id, CollectionName = "Note", Condition = "{}" };
            SelectResponse selected = client.SendAndReceive<SelectResponse>(select, "Read");

            Assert.Equal(select.RequestId, selected.RequestId);
            // Sorted by length, since the test does not fix the read order.
            Assert.Equal(new[] { "a", longText }, selected.Items.Select(i => (string)JObject.Parse(i)["Text"]).OrderBy(t => t.Length));
            // The server's own ServerDb instance holds the two rows, showing the inserts ran on
            // the connection's database.
            Assert.Equal(2, ServerConnections.GetInstance().GetDbInstance("ServerDb").Read(new SelectRequest() { CollectionName = "Note", Condition = "{}" }).Items.Count);
            // A request on no open connection is answered with an error.
            SelectRequest stranger = new SelectRequest() { RequestId = Guid.NewGuid(), ConnectionId = Guid.NewGuid(), CollectionName = "Note" };
            SelectResponse refused = client.SendAndReceive<SelectResponse>(stranger, "Read");
            Assert.Equal(stranger.RequestId, refused.RequestId);
            Assert.Equal(ResponseStatus.Error, refused.Status);

            // A peer that never answers: the client gives up after its Timeout.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // The listener's socket takes the connection but nothing ever replies, and Timeout is
            // 500 ms.
            ComClient waiting = new ComClient() { IP = "127.0.0.1", Port = ((IPEndPoint)silent.LocalEndpoint).Port, Timeout = 500 };
            waiting.Connect();
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Null(waiting.SendAndReceive<SelectResponse>(new SelectRequest() { RequestId = Guid.NewGuid() }, "Read"));
            // The null arrives no sooner than about the timeout: 450 ms allows for timer slack,
            // and 5 s is the upper bound.
            Assert.InRange(watch.ElapsedMilliseconds, 450, 5000);
            silent.Stop();
        }

        [Fact]
        public void ADataSourceOnTheServerStoresAndReadsWhatItWouldInProcess()
        {
            ComServer server = StartServer();
            StoreDataSource remote = ConnectRemote("localhost", server.Port);
            // A remote data source holds no local database.
            Assert.Null(remote.Client.Database);
            Product tea = new Product() { Name = "Çay", Price = 2.5m };
            // The part takes one value from the Parts.Id sequence, and the local read at the end
            // expects the next value to be 2.
            tea.Parts = new List<ProductPart> { new ProductPart() { Id = remote.Products.GetSequence("Parts.Id"), Name = "Bardak" } };
            Product coffee = new Product() { Name = "Kahve", Price = 4m };
            remote.Products.Add(tea);
            remote.Products.Add(coffee);
            Assert.True(remote.SaveChanges());
            // The price change is saved inside a transaction and rolled back, so both the stored
            // coffee and this object read 4 afterwards.
            remote.BeginTransaction();
            coffee.Price = 5m;
            remote.Products.Update(coffee);
            remote.SaveChanges();
            remote.RollbackTransaction();
            // Water is added and then deleted, leaving only tea and coffee.
            Product water = new Product() { Name = "Su" };
            remote.Products.Add(water);
            remote.SaveChanges();
            remote.Products.Delete(water);
            remote.SaveChanges();

            List<Product> read = Read(remote);
            Assert.Equal(new[] { tea.Id, coffee.Id }, read.Select(p => p.Id));
            // Price > 3 keeps coffee at 4 and drops tea at 2.5.
            Assert.Equal(new[] { coffee.Id }, Read(remote, new FilterContext().AddFilter(new DecimalFilter() { FieldName = "Price", FilterType = FilterType.Greater, Value = 3m })).Select(p => p.Id));
            Assert.Equal(4m, coffee.Price);

            // The server lets go of the store, and the same data source in-process reads the same.
            ServerConnections.GetInstance().Close();
            // With the server closed, a local StoreDb source reads the same folder and must
            // serialize to the same JSON as the remote read.
            StoreDataSource local = new StoreDataSource();
            local.Connect();
            Assert.Equal(JsonConvert.SerializeObject(read), JsonConvert.SerializeObject(Read(local)));
            Assert.Equal(2, local.Products.GetSequence("Parts.Id"));
        }

        [Fact]
        public void TheErpDataSourceStoresAndReadsOnTheServerWhatItWouldInProcess()
        {
            ComServer server = StartServer();
            DataSourceFactory factory = DataSourceFactory.GetInstance();
            // A unique database name per run. Setting the server name and port puts the factory's
            // data source in server mode.
            factory.DataBaseName = "erp" + Guid.NewGuid().ToString("N");
            factory.DBServerPort = server.Port;
            factory.DBServerName = "127.0.0.1";
            try
            {
                Assert.False(factory.DataSource.Configuration.IsLocal);
                factory.DataSource.Customers.Add(new Customer() { Name = "Ayşe", Surname = "Kaya" });
                factory.DataSource.SaveChanges();
                Assert.Equal("Ayşe Kaya", factory.DataSource.Customers.GetItems().Single().FullName);
            }
            finally
            {
                ServerConnections.GetInstance().Close();
                // The server is closed and the server name cleared, and the factory's data source
                // is then expected to read the same customer in-process.
                factory.DBServerName = null;
            }
            Assert.Equal("Ayşe Kaya", factory.DataSource.Customers.GetItems().Single().FullName);
            factory.DataSource.Close();
        }

        [Fact]
        public void TestConnectionTellsAReachableServerAndPackageVersionIsTheEngines()
        {
            ComServer server = StartServer();
            DbClient client = new DbClient();
            client.OpenConnection(new DbConfiguration() { Name = "ServerDb", IsLocal = false, Ip = "127.0.0.1", Port = server.Port });

            // A free port with no listener answers false.
            Assert.True(DbClient.TestConnection("127.0.0.1", server.Port));
            Assert.False(DbClient.TestConnection("127.0.0.1", FreePort()));
            // PackageVersion reports the version of the assembly that holds Db.
            Assert.Equal(typeof(Db).Assembly.GetName().Version, client.PackageVersion());

            // A server disposed while it waits for a client stops listening, and the port can
            // be served again.
            server.Dispose();
            System.Threading.Thread.Sleep(500);
            // After the half-second pause the disposed server's port no longer answers, yet a new
            // server set up on it does.
            Assert.False(DbClient.TestConnection("127.0.0.1", server.Port));
            new ComServer() { IP = "127.0.0.1", Port = server.Port }.Setup();
            Assert.True(DbClient.TestConnection("127.0.0.1", server.Port));
        }

        [Fact]
        public void TheDatabaseServiceHostAnswersOnThePortOfItsArguments()
        {
            int port = FreePort();
            // The host is started with dotnet, its assembly path, the port and the IP, in the test
            // folder, so its store is created there.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = _folder, RedirectStandardOutput = true };
            info.ArgumentList.Add(typeof(DatabaseService.Program).Assembly.Location);
            info.ArgumentList.Add(port.ToString());
            info.ArgumentList.Add("127.0.0.1");
            using (Process host = Process.Start(info))
            {
                try
                {
                    // It listens once it has said so.
                    host.StandardOutput.ReadLine();
                    StoreDataSource remote = ConnectRemote("127.0.0.1", port);
                    remote.Products.Add(new Product() { Name = "Su" });
                    remote.SaveChanges();

                    Assert.Equal(new[] { "Su" }, Read(remote).Select(p => p.Name));
                    // The host created StoreDb in its working directory, the test folder.
                    Assert.True(Directory.Exists(Path.Combine(_folder, "StoreDb")));
                }
                finally
                {
                    // Kill and wait in finally, so the host does not outlive the test when an
                    // assertion fails.
                    host.Kill();
                    host.WaitForExit();
                }
            }
        }
    }
}
