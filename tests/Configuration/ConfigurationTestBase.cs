/*
 * Builds a small web server project from the repository once per test class and points each
 * configuration test's client at it. The fixture builds the project with dotnet, picks a free
 * loopback port, and starts the built program on that port with a temporary site folder. On
 * disposal it kills the process and removes the folder. The test base snapshots the program's
 * config file when a test starts, and on disposal writes it back, resets the database server
 * settings and reloads appSettings before the base class cleans up.
 */
using ERP.Service.Framework;
using ERP.Tests.Service;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

namespace ERP.Tests.Configuration
{
    /// <summary>
    /// The web stand-in (stubs/WebStandIn) run as a process on 127.0.0.1 at a free port, serving
    /// a temporary folder.
    /// </summary>
    public sealed class WebStandInFixture : IDisposable
    {
        private readonly Process _process;
        private readonly string _root = Path.Combine(Path.GetTempPath(), "erp-web-" + Guid.NewGuid().ToString("N"));

        public WebStandInFixture()
        {
            Folder = Directory.CreateDirectory(Path.Combine(_root, "site")).FullName;
            string output = Path.Combine(_root, "bin");
            Run("build \"" + Path.Combine(RepositoryRoot(), "stubs", "WebStandIn", "WebStandIn.csproj") + "\" -o \"" + output + "\" -v q");
            int port = FreePort();
            _process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(output, "WebStandIn.dll") + "\" " + port + " \"" + Folder + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the started program writes its first output line, so the constructor
            // does not return while the program is still starting.
            _process.StandardOutput.ReadLine();
            Url = "http://127.0.0.1:" + port;
        }

        public string Folder { get; }

        public string Url { get; }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose an unused port, and the listener is stopped
            // at once so the caller can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void Run(string arguments)
        {
            using (Process build = Process.Start(new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Reading all output before WaitForExit keeps the build from stalling on a full
                // redirected pipe, and a non-zero exit fails the test with the build log as the
                // message.
                string log = build.StandardOutput.ReadToEnd();
                build.WaitForExit();
                Assert.True(build.ExitCode == 0, log);
            }
        }

        private static string RepositoryRoot([CallerFilePath] string sourceFile = null)
        {
            // Walks up first from the test output folder, then from the folder of this source file
            // as recorded at compile time, until it finds a folder that holds the web server
            // project.
            foreach (string start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(sourceFile) })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    if (File.Exists(Path.Combine(dir.FullName, "stubs", "WebStandIn", "WebStandIn.csproj")))
                        return dir.FullName;
                }
            }
            throw new DirectoryNotFoundException("stubs/WebStandIn");
        }

        public void Dispose()
        {
            // The process is killed and waited for before the folder it serves and runs from is
            // deleted.
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(_root, true);
        }
    }

    /// <summary>
    /// A service test whose host talks to the web stand-in. The program's config file is put back
    /// as it was, and the data source back to the local database, after each test.
    /// </summary>
    public abstract class ConfigurationTestBase : ServiceTestBase, IClassFixture<WebStandInFixture>, IDisposable
    {
        private readonly string _configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
        private readonly string _configText;

        protected ConfigurationTestBase(WebStandInFixture standIn)
        {
            StandIn = standIn;
            // Null marks a config file that did not exist, so Dispose deletes whatever the test
            // created instead of restoring it.
            _configText = File.Exists(_configFile) ? File.ReadAllText(_configFile) : null;
            Client.ConfigurationService.DomainName = standIn.Url;
        }

        protected WebStandInFixture StandIn { get; }

        /// <summary>
        /// IDisposable is listed again on this class, so xUnit calls this method rather than the
        /// hidden base one, and this method ends by calling the base Dispose.
        /// </summary>
        public new void Dispose()
        {
            DataSourceFactory.GetInstance().DBServerPort = 0;
            DataSourceFactory.GetInstance().DBServerName = null;
            if (_configText != null)
                File.WriteAllText(_configFile, _configText);
            else
                File.Delete(_configFile);
            // Without the refresh, ConfigurationManager would keep serving the appSettings values
            // it cached during the test.
            ConfigurationManager.RefreshSection("appSettings");
            base.Dispose();
        }
    }
}
