/*
 * Exercises the client's configuration services against the local web server. The tests cover
 * settings that are saved and then read back by a fresh client manager, the database connection
 * test and save, downloading a newer package, reporting grouped exceptions and picking up a solved
 * issue, behaviour when the server is unreachable, and a refused account. Each test prepares files
 * in the server's folder or opens a local listener, drives a command or method, and then checks
 * the client's state, its log rows or the files the server wrote.
 */
using ERP.Model.Framework;
using ERP.Service.Framework;
using ERP.Service.Sales;
using ERP.Tests.Service;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ERP.Tests.Configuration
{
    public class ConfigurationTests : ConfigurationTestBase
    {
        public ConfigurationTests(WebStandInFixture standIn) : base(standIn)
        {
        }

        [Fact]
        public void SettingsAreSavedAndLoadedAtStartAndTheDataSourceFollowsTheDatabaseMode()
        {
            var settings = Client.ConfigurationService;
            settings.DeleteItemsEnabled = true;
            // Quotes and non-ASCII letters check that saved text comes back unchanged after the
            // restart below.
            settings.BillConfiguration.BillFooter = "Teşekkürler \"iyi günler\"";
            settings.BillConfiguration.InfoBillWidth = 5.8m;
            settings.SalesOrderConfiguration.DefaultPaymentType = PaymentType.POS;
            settings.SalesOrderConfiguration.SelectedpaymentTypes.Add(PaymentType.Cash);
            settings.SalesOrderConfiguration.SelectedpaymentTypes.Add(PaymentType.POS);
            settings.SaveCommand.Execute(null);
            DataSource.Logs.Add(new LogInfo { Message = "yerel" });
            DataSource.SaveChanges();

            // This port was freed right after it was found, so nothing accepts connections there
            // and the save must fail.
            int port = WebStandInFixture.FreePort();
            var database = settings.DatabaseConfigurationService;
            database.UseServer = true;
            database.DataBaseServer = "127.0.0.1";
            database.ServerPort = port;
            // Nothing listens there: refused with the message before anything is saved or reconnected.
            database.SaveCommand.Execute(null);
            Assert.Equal("Bağlantı başarısız! Veri tabanınına Bağlanılamadı!", database.ServerTest);
            Assert.True(DataSource.Configuration.IsLocal);
            Assert.Null(ConfigurationManager.AppSettings["DataBaseServer"]);

            // Saving in local mode succeeds and keeps the log row written earlier, which shows the
            // data source was not swapped.
            database.UseLocalDataBase = true;
            database.SaveCommand.Execute(null);
            Assert.True(DataSource.Configuration.IsLocal);
            Assert.Equal("yerel", DataSource.Logs.GetItems().Single().Message);

            // A new client manager models a restart, so every value it shows must come from what
            // was saved, including the port typed above.
            var restarted = new TestClientManager().ConfigurationService;
            Assert.Equal(StandIn.Url, restarted.DomainName);
            Assert.True(restarted.DeleteItemsEnabled);
            Assert.Equal(5.8m, restarted.BillConfiguration.InfoBillWidth);
            Assert.Equal("Teşekkürler \"iyi günler\"", restarted.BillConfiguration.BillFooter);
            Assert.Equal(PaymentType.POS, restarted.SalesOrderConfiguration.DefaultPaymentType);
            Assert.Equal(new[] { PaymentType.Cash, PaymentType.POS }, restarted.SalesOrderConfiguration.SelectedpaymentTypes);
            Assert.True(restarted.DatabaseConfigurationService.UseLocalDataBase);
            Assert.Equal(port, restarted.DatabaseConfigurationService.ServerPort);
        }

        [Fact]
        public void TheConnectionTestTriesTheTypedServerAndPort()
        {
            // A real listener on a random loopback port gives the connection test something to
            // reach, and it is stopped only after the test command has run.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var database = Client.ConfigurationService.DatabaseConfigurationService;
            database.UseServer = true;
            database.DataBaseServer = "127.0.0.1";
            database.ServerPort = ((IPEndPoint)listener.LocalEndpoint).Port;

            database.TestConnectionCommand.Execute(null);
            listener.Stop();

            Assert.Equal("Bağlantı başarılı", database.ServerTest);
        }

        [Fact]
        public void ANewerVersionIsDownloadedAsAZipAndHandedToDeployClient()
        {
            var package = new MemoryStream();
            // leaveOpen is true, so the memory stream outlives the archive and ToArray returns the
            // finished zip, which is later compared byte for byte with the download.
            using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
            using (var entry = new StreamWriter(zip.CreateEntry("ERP.exe").Open()))
            {
                entry.Write("yeni sürüm");
            }
            File.WriteAllBytes(Path.Combine(StandIn.Folder, "BD_K.zip"), package.ToArray());
            File.WriteAllText(Path.Combine(StandIn.Folder, "BD_K.json"), "{\"currentVersion\":\"999.0.0.0\",\"currentVersionMandatory\":false}");
            GiveAccount("BD_K");
            var deployment = Client.DeploymentService;
            deployment.GetProductInfo();
            Assert.True(deployment.AvailablePackage);

            Exception start = Record.Exception(() => deployment.DownloadCommand.Execute(null));

            // The package is expected to be the only file in a Release folder under the working
            // directory.
            string downloaded = Directory.GetFiles(Path.Combine(Environment.CurrentDirectory, "Release")).Single();
            Assert.Equal(".zip", Path.GetExtension(downloaded));
            Assert.Equal(package.ToArray(), File.ReadAllBytes(downloaded));
            // Deploy.Client is started with runas, as written for Windows: here that start fails.
            Assert.IsType<Win32Exception>(start);
        }

        [Fact]
        public void ExceptionsAreReportedGroupedAsValidJsonAndASolvedIssueRaisesAnUpdateAlert()
        {
            GiveAccount("BD_K");
            Exception error;
            try
            {
                // The message holds quotes, backslashes, a newline and a tab, so the report file
                // only parses if all of them were escaped.
                throw new InvalidOperationException("Dosya \"C:\\ERP\\fiş.txt\" açılamadı\n\tikinci satır");
            }
            catch (Exception ex)
            {
                error = ex;
            }
            // The same exception logged twice must arrive as one issue with an error_quantity of
            // 2.
            Client.LogAndShowException(error);
            Client.LogAndShowException(error);
            var exceptions = Client.ConfigurationService.ExceptionsCollection;

            exceptions.PushLogs();

            // Both log rows must carry one and the same issue id, and the server's report file is
            // found under that id.
            int issue = DataSource.Logs.GetItems().Select(l => l.IssueId).Distinct().Single().Value;
            string issueFile = Path.Combine(StandIn.Folder, "Issues", issue + ".json");
            JObject report = JObject.Parse(File.ReadAllText(issueFile));
            Assert.Equal(error.ToString(), (string)report["error_stackTrace"]);
            Assert.Equal(error.Message, (string)report["error_message"]);
            Assert.Equal(2, (int)report["error_quantity"]);
            Assert.Equal("BD_K", (string)report["product_code"]);
            Assert.Empty(Client.AlertCollection.AlertItems);

            report["currentSolution"] = new JObject { ["description"] = "Düzeltildi", ["solutionVersion"] = "999.1.0.0" };
            File.WriteAllText(issueFile, report.ToString(), Encoding.UTF8);
            exceptions.PushLogs();

            Assert.All(DataSource.Logs.GetItems(), l => Assert.Equal("999.1.0.0", l.SolutionVersion));
            Alert alert = Client.AlertCollection.AlertItems.Single();
            Assert.Contains("999.1.0.0", alert.Message);
            Assert.True(alert.StayOpen);
        }

        [Fact]
        public void WithoutTheServerPushLogsKeepsTheLogsAndSaysSo()
        {
            Client.ConfigurationService.DomainName = "http://127.0.0.1:" + WebStandInFixture.FreePort();
            // One row was already reported under issue 7 and one row is new, and the expected
            // message list holds the same text twice.
            DataSource.Logs.Add(new LogInfo { Message = "bildirildi", IsException = true, IssueId = 7 });
            DataSource.SaveChanges();
            Client.LogException("yeni");

            Client.ConfigurationService.ExceptionsCollection.PushLogs();

            Assert.Equal(new[] { "İnternet bağlantısı yok!", "İnternet bağlantısı yok!" }, Client.Messages);
            // The row that could not be sent is left without an issue id.
            Assert.Null(DataSource.Logs.GetItems().Single(l => l.Message == "yeni").IssueId);
        }

        [Fact]
        public void TheAccountServerRefusesSoNoPackageIsGrantedAndTheProgramIsReadOnly()
        {
            GiveAccount("BD_K", "CampaignManagement");
            var account = Client.ConfigurationService.AccountService;

            // After loading, nothing is granted: the client turns read-only and denies completing
            // a sales order.
            account.Load();

            Assert.Null(account.ProductCode);
            Assert.Empty(account.Modules);
            Assert.True(account.PaymentRequired);
            Assert.True(Client.ReadonlyMode);
            Assert.False(Client.AuthenticationManager.ActionAllowed(typeof(SalesOrderService), "CompleteOrderEnabled"));
        }
    }
}
