/*
 * Backs a database connection settings screen. Bindable flags choose between a local database, a
 * database service on this machine, or a named network server, and each setter clears the
 * conflicting choices and raises change notifications for the derived properties. A server can be
 * picked from a list built on first use: every address in the /24 subnet of the IPv4 gateway is
 * pinged, and host names are resolved for the ones that answer. The local service is found by name
 * among installed Windows services and started or stopped through an elevated sc.exe. Save tests
 * the chosen server, writes the choice and the port to the application config, then pushes them
 * into DataSourceFactory and reloads accounts.
 */
using ERP.Service.Framework;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ERP.Service.Configuration
{
    public class DatabaseConfigurationService : Framework.ServiceBase
    {
        /// <summary>
        /// Save dereferences this at its last step to reload the account service, so it must be
        /// assigned before saving.
        /// </summary>
        public ConfigurationService Configuration { get; set; }

        #region Properties

        private bool _useLocalDataBase;
        /// <summary>
        /// Turning this on sets UseServer to false, whose setter clears UseLocalServer and
        /// DataBaseServer. Turning it off changes nothing else. Because setters only cascade in one
        /// direction, they cannot call each other in a loop.
        /// </summary>
        public bool UseLocalDataBase
        {
            get { return _useLocalDataBase; }
            set
            {
                _useLocalDataBase = value;
                if (_useLocalDataBase)
                {
                    UseServer = false;
                    UseLocalServer = false;
                    DataBaseServer = null;
                }
                OnPropertyChanged("UseLocalDataBase");
                OnPropertyChanged("HasErrors");
            }
        }

        private bool _useServer;
        /// <summary>
        /// Turning it on only clears UseLocalDataBase. Turning it off also drops the local-server
        /// choice and the typed server name, which is why ServerNameEnabled is renotified here.
        /// </summary>
        public bool UseServer
        {
            get { return _useServer; }
            set
            {
                _useServer = value;
                if (_useServer)
                    UseLocalDataBase = false;
                else
                {
                    UseLocalServer = false;
                    DataBaseServer = null;
                }
                OnPropertyChanged("UseServer");
                OnPropertyChanged("HasErrors");
                OnPropertyChanged("ServerNameEnabled");
            }
        }

        private bool _useLocalServer;
        /// <summary>
        /// Turning it on clears the local database choice and the server name, then looks up the
        /// Windows service. That lookup lets DatabaseServerActive, ServerStatus and
        /// CreateServerEnabled report the service's current state when they are renotified below.
        /// UseServer is left as it is.
        /// </summary>
        public bool UseLocalServer
        {
            get { return _useLocalServer; }
            set
            {
                _useLocalServer = value;
                if (_useLocalServer)
                {
                    UseLocalDataBase = false;
                    DataBaseServer = null;
                    GetDatabaseService();
                    OnPropertyChanged("DatabasePackage");
                }
                OnPropertyChanged("UseLocalServer");
                OnPropertyChanged("HasErrors");
                OnPropertyChanged("DatabaseServerActive");
                OnPropertyChanged("CreateServerEnabled");
                OnPropertyChanged("ServerStatus");
                OnPropertyChanged("ServerNameEnabled");
            }
        }

        private string _dataBaseServer;
        public string DataBaseServer
        {
            get { return _dataBaseServer; }
            set
            {
                _dataBaseServer = value;
                // A test result belongs to the old name, so it is cleared on every change, which
                // also turns HasTest false.
                ServerTest = null;
                OnPropertyChanged("DataBaseServer");
                OnPropertyChanged("HasErrors");
            }
        }

        private string _serverTest;
        public string ServerTest
        {
            get { return _serverTest; }
            set
            {
                _serverTest = value;
                OnPropertyChanged("ServerTest");
                OnPropertyChanged("HasTest");
            }
        }

        public bool HasTest
        {
            get { return !string.IsNullOrEmpty(ServerTest); }
        }

        public bool DatabaseConfigured
        {
            // True for the local database, for the local server only while its service runs, or
            // whenever a server name is set, whatever UseServer says.
            get { return UseLocalDataBase || (UseLocalServer && DatabaseServerActive) || !string.IsNullOrEmpty(DataBaseServer); }
        }

        public bool DatabaseServerActive
        {
            get
            {
                // Reads the status cached in the ServiceController as of its last Refresh. It is
                // false when the service was never found.
                return _databaseService != null && _databaseService.Status == ServiceControllerStatus.Running;
            }
        }

        public bool ServerNameEnabled
        {
            get { return UseServer && !UseLocalServer; }
        }

        public DownloadPackageService DatabasePackage
        {
            get { return Client.DeploymentService.DatabasePackage; }
        }

        public EntityListSearchModel DataBaseServers
        {
            get
            {
                // Created once on first read. Its search calls SearchDataBaseServer, which
                // triggers the network scan the first time it runs.
                if (_dataBaseServers == null)
                    _dataBaseServers = new EntityListSearchModel() { SearchFunction = SearchDataBaseServer };
                return _dataBaseServers;
            }
        }


        public string ServerStatus
        {
            get
            {
                // Three states: service not found, found but not running, and running.
                if (_databaseService != null)
                {
                    if (DatabaseServerActive)
                        return "Veri tabanı hizmete hazır";
                    else
                        return "Veri tabanı hizmetini Başlatınız!";
                }
                return "Veri tabanı hizmeti Kurulmalıdır!";
            }
        }

        public bool CreateServerEnabled
        {
            get { return !DatabaseServerActive; }
        }
        #endregion
        #region DataBase Server
        /// <summary>
        /// The same name is used to find the service, as the sc.exe argument and as the firewall
        /// rule name.
        /// </summary>
        public static string DatabaseServiceName = "PRISARENService";
        public static string LocalHost = "localhost";

        /// <summary>
        /// An empty key returns the whole list. Otherwise it matches host names as a
        /// case-insensitive substring and IPs as a case-sensitive substring.
        /// </summary>
        private IList SearchDataBaseServer(string searchKey)
        {
            if (!string.IsNullOrEmpty(searchKey))
            {
                return ServerList.Where(c => (!string.IsNullOrEmpty(c.HostName) && c.HostName.ToUpper().Contains(searchKey.ToUpper())) || (!string.IsNullOrEmpty(c.Ip) && c.Ip.Contains(searchKey))).ToList();
            }
            return ServerList;
        }


        private ServerInfo _selectedDataBase;
        public ServerInfo SelectedDataBase
        {
            get
            {
                // Resolved lazily by exact host name against ServerList, which can start the
                // subnet scan.
                if (_selectedDataBase == null && !string.IsNullOrEmpty(DataBaseServer))
                {
                    _selectedDataBase = ServerList.FirstOrDefault(s => s.HostName == DataBaseServer);
                }
                return _selectedDataBase;
            }
            set
            {
                _selectedDataBase = value;
                // Prefers the host name and falls back to the IP. Setting DataBaseServer also
                // clears any earlier test result.
                if (_selectedDataBase != null)
                    DataBaseServer = !string.IsNullOrEmpty(_selectedDataBase.HostName) ? _selectedDataBase.HostName : _selectedDataBase.Ip;
                else
                    DataBaseServer = null;
                OnPropertyChanged("SelectedDataBase");
            }
        }

        ObservableCollection<ServerInfo> _serverList;
        EntityListSearchModel _dataBaseServers;

        private ObservableCollection<ServerInfo> ServerList
        {
            get
            {
                if (_serverList == null)
                {
                    // The field is assigned before Ping_all runs, so Ping can add results to it
                    // without re-entering this getter. The first read blocks until the whole scan
                    // ends.
                    _serverList = new ObservableCollection<ServerInfo>();
                    Ping_all();
                }
                return _serverList;
            }
        }

        private string _localIpAddress;
        private string LocalIpAddress
        {
            get { return _localIpAddress; }
            set { _localIpAddress = value; }
        }


        /// <summary>
        /// Scans every interface that is up and keeps the last IPv4 gateway it sees. For an
        /// interface with a gateway, it records that interface's first IPv4 unicast address as
        /// LocalIpAddress, so Ping_all can skip this machine. Returns null when no IPv4 gateway
        /// exists.
        /// </summary>
        public string NetworkGateway()
        {
            string networkaddress = null;
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus == OperationalStatus.Up)
                {
                    bool hasAddress = false;
                    foreach (GatewayIPAddressInformation gateway in n.GetIPProperties().GatewayAddresses)
                    {
                        if (gateway.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                            continue;
                        networkaddress = gateway.Address.ToString();
                        hasAddress = true;
                    }
                    if (hasAddress)
                        LocalIpAddress = n.GetIPProperties().UnicastAddresses.FirstOrDefault(i => i.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString();
                }
            }
            return networkaddress;
        }
        private double _serverListLoadingRate;
        /// <summary>
        /// Percentage from 0 to 100, fed by pingCount under the same lock in every scan path.
        /// </summary>
        public double ServerListLoadingRate
        {
            get { return _serverListLoadingRate; }
            set { _serverListLoadingRate = value; OnPropertyChanged("ServerListLoadingRate"); }
        }
        int pingCount = 0;
        /// <summary>
        /// Resets the progress counter and probes the 254 host addresses of the gateway's /24. Each
        /// probe is one attempt with a 4000 ms timeout and runs on its own pool task. The call
        /// blocks until all probes finish.
        /// </summary>
        public void Ping_all()
        {
            string networkaddress = NetworkGateway();
            pingCount = 0;
            if (string.IsNullOrEmpty(networkaddress))
                return;
            string[] splitaddr = networkaddress.Split(new char[] { '.' });
            List<Task> tasks = new List<Task>();
            // For a gateway a.b.c.1 this builds a.b.c.2 through a.b.c.255, which is 254 addresses.
            // Integer division in the progress formula gives, for example, 127 × 100 / 254 = 50.
            for (int i = 2; i < 256; i++)
            {
                string networkAdd = string.Format("{0}.{1}.{2}.{3}", new object[] { splitaddr[0], splitaddr[1], splitaddr[2], i });
                // The machine's own address is not pinged but is still counted, so progress can
                // reach 100.
                if (networkAdd != LocalIpAddress)
                    tasks.Add(Task.Run(() => Ping(networkAdd, 1, 4000, null)));
                else
                    lock (this) { pingCount++; ServerListLoadingRate = ((pingCount * 100) / 254); }
            }
            Task.WaitAll(tasks.ToArray());
        }

        /// <summary>
        /// Same sweep with two attempts per address and the Ping task awaited directly. It does not
        /// reset pingCount first.
        /// </summary>
        public void Ping_allasync()
        {
            string networkaddress = NetworkGateway();
            if (string.IsNullOrEmpty(networkaddress))
                return;
            string[] splitaddr = networkaddress.Split(new char[] { '.' });
            List<Task> tasks = new List<Task>();
            for (int i = 2; i < 256; i++)
            {
                string networkAdd = string.Format("{0}.{1}.{2}.{3}", new object[] { splitaddr[0], splitaddr[1], splitaddr[2], i });
                if (networkAdd != LocalIpAddress)
                    tasks.Add(Ping(networkAdd, 2, 4000, null));
                else
                    lock (this) { pingCount++; ServerListLoadingRate = ((pingCount * 100) / 254); }
            }
            Task.WaitAll(tasks.ToArray());
        }

        /// <summary>
        /// On a successful reply it resolves the host name (waiting up to 3000 ms) and appends the
        /// server to _serverList. On failure or exception it retries with the same Ping object
        /// until the attempts run out. Either way, each address adds exactly one to pingCount.
        /// </summary>
        public async Task<ServerInfo> Ping(string host, int attempts, int timeout, Ping ping)
        {
            var success = false;
            try
            {
                if (ping == null)
                    ping = new Ping();

                var result = await ping.SendPingAsync(host, timeout);
                if (result != null && result.Status == IPStatus.Success)
                {
                    var serverInfo = new ServerInfo { Ip = host, HostName = GetHostName(host) };
                    lock (this)
                    {
                        // The backing field is used directly because ServerList's getter is what
                        // launched this scan. The lock serialises adds and progress updates coming
                        // from the many concurrent probes.
                        _serverList.Add(serverInfo);
                        pingCount++;
                        ServerListLoadingRate = ((pingCount * 100) / 254);
                    }
                    return serverInfo;
                }
            }
            catch
            {
            }
            if (!success)
            {
                // With attempts = 2, the first failure retries once. The second failure reaches 0
                // and falls through to the final count.
                --attempts;
                if (attempts > 0)
                    return await Ping(host, attempts, timeout, ping);
            }
            lock (this) { pingCount++; ServerListLoadingRate = ((pingCount * 100) / 254); }
            return null;
        }
        /// <summary>
        /// Like Ping, but it neither records the result nor updates progress. A
        /// DestinationHostUnreachable reply marks success, so that host is not retried.
        /// </summary>
        public async Task<ServerInfo> PingAsync(string host, int attempts, int timeout, Ping ping)

        {
            var success = false;
            try
            {
                if (ping == null)
                    ping = new Ping();

                var result = await ping.SendPingAsync(host, timeout);
                if (result != null && result.Status == IPStatus.Success)
                {
                    return new ServerInfo { Ip = host, HostName = GetHostName(host) };
                }
                else if (result != null && result.Status == IPStatus.DestinationHostUnreachable)
                    success = true;
            }
            catch
            {
            }
            if (!success)
            {
                --attempts;
                if (attempts > 0)
                    return await PingAsync(host, attempts, timeout, ping);
            }
            return null;
        }
        /// <summary>
        /// Blocks for at most 3000 ms on reverse DNS. It returns null on timeout, on failure, or
        /// when the lookup throws.
        /// </summary>
        public string GetHostName(string ipAddress)
        {
            try
            {
                var task = Dns.GetHostEntryAsync(ipAddress);
                if (task != null)
                {
                    task.Wait(3000);
                    if (task.IsCompleted && task.Result != null)
                        return task.Result.HostName;
                }
            }
            catch
            {
            }
            return null;
        }


        ServiceController _databaseService = null;
        /// <summary>
        /// Once found, the controller is cached and only refreshed on later calls. Until then it
        /// searches all installed services for an exact name match and returns null when there is
        /// none.
        /// </summary>
        public ServiceController GetDatabaseService()
        {
            if (_databaseService != null)
            {
                _databaseService.Refresh();
                return _databaseService;
            }
            ServiceController[] scServices;
            scServices = ServiceController.GetServices();

            foreach (ServiceController scTemp in scServices)
            {
                if (scTemp.ServiceName == DatabaseServiceName)
                {
                    _databaseService = scTemp;
                }
            }
            return _databaseService;
        }

        /// <summary>
        /// Returns null when the service is not installed, false when starting throws, and
        /// otherwise whether the service ended up Running. An already running service skips the
        /// start and reports true.
        /// </summary>
        public bool? StartService()
        {
            if (_databaseService == null)
                GetDatabaseService();
            if (_databaseService != null)
            {
                _databaseService.Refresh();
                if (_databaseService.Status != ServiceControllerStatus.Running)
                {
                    try
                    {
                        // Runs sc.exe elevated and waits for it. The Refresh that follows is
                        // needed because ServiceController caches its status.
                        windowsServiceAction("start");
                        _databaseService.Refresh();
                        // This loop has no time limit while the service reports that it is
                        // starting.
                        while (_databaseService.Status == ServiceControllerStatus.StartPending)
                        {
                            System.Threading.Thread.Sleep(1000);
                            _databaseService.Refresh();
                        }

                    }
                    catch
                    {
                        return (false);
                    }
                }
                // Renotified even when no start was needed, so the screen picks up the refreshed
                // status.
                OnPropertyChanged("DatabaseServerActive");
                OnPropertyChanged("CreateServerEnabled");
                OnPropertyChanged("ServerStatus");
                return _databaseService.Status == ServiceControllerStatus.Running;
            }
            return null;
        }

        /// <summary>
        /// Builds an sc.exe command line with the action and the quoted service name, runs it from
        /// the Database folder under the current directory, and waits for the process to exit.
        /// </summary>
        private void windowsServiceAction(string action)

        {
            var res = Path.Combine(Environment.CurrentDirectory, "Database");
            var arguments = new StringBuilder(action + " \"" + DatabaseServiceName + "\"");
            var processInfo = new ProcessStartInfo()
            {
                WorkingDirectory = res,
                FileName = "sc.exe",
                UseShellExecute = true,
                Arguments = arguments.ToString()
            };
            // The runas verb requests elevation and only works with UseShellExecute set to true.
            processInfo.Verb = "runas";
            try
            {
                Process proc = Process.Start(processInfo);
                if (proc != null)
                    proc.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Native error code 1223 returns quietly without running the action. Any other
                // Win32 error is rethrown to the caller, where StartService turns it into false.
                if (ex.NativeErrorCode == 1223)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Stops the service only if its cached status is Running, then waits out StopPending. It
        /// returns whether the status is Stopped, and false when the service is not installed.
        /// </summary>
        public bool StopService()
        {
            if (_databaseService == null)
                GetDatabaseService();
            if (_databaseService != null)
            {
                if (_databaseService.Status == ServiceControllerStatus.Running)
                {
                    windowsServiceAction("stop");
                    _databaseService.Refresh();
                    // Like start, this waits with no time limit while the service reports that it
                    // is stopping.
                    while (_databaseService.Status == ServiceControllerStatus.StopPending)
                    {
                        Thread.Sleep(1000);
                        _databaseService.Refresh();
                    }
                    OnPropertyChanged("DatabaseServerActive");
                    OnPropertyChanged("CreateServerEnabled");
                    OnPropertyChanged("ServerStatus");
                }

                return _databaseService.Status == ServiceControllerStatus.Stopped;
            }
            return false;
        }

        public bool CanDownloadServicePackage
        {
            // Offered only for the local-server choice, and only when a package exists that allows
            // downloading.
            get { return !UseLocalDataBase && UseLocalServer && DatabasePackage != null && DatabasePackage.CanDownloadPackage; }
        }

        #endregion
        #region Commands
        private ICommand _checkConnection;
        public ICommand CheckConnection
        {
            get
            {
                if (_checkConnection == null)
                    _checkConnection = new RelayCommand(
                       (p) =>
                       {
                           return;
                       });
                return _checkConnection;
            }
        }



        private ICommand _createServer;
        public ICommand CreateServer
        {
            get
            {
                if (_createServer == null)
                    _createServer = new RelayCommand(
                       (p) =>
                       {
                           // Both null (not installed) and false (start failed) lead to
                           // downloading the service package.
                           if (StartService() != true)
                           {
                               Client.DeploymentService.DownloadServicePackage();
                           }
                       });
                return _createServer;
            }
        }

        private ICommand _saveCommand;
        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                    _saveCommand = new RelayCommand(
                       (p) =>
                       {
                           Save();
                       });
                return _saveCommand;
            }
        }

        private ICommand _testConnectionCommand;
        public ICommand TestConnectionCommand
        {
            get
            {
                if (_testConnectionCommand == null)
                    _testConnectionCommand = new RelayCommand(
                       (p) =>
                       {
                           TestConnection(DataBaseServer);
                       });
                return _testConnectionCommand;
            }
        }

        private ICommand _refreshServerList;
        public ICommand RefreshServerList
        {
            get
            {
                if (_refreshServerList == null)
                    _refreshServerList = new RelayCommand(
                       (p) =>
                       {
                           // Only drops the cached list. The next read of ServerList rescans the
                           // subnet.
                           _serverList = null;
                       });
                return _refreshServerList;
            }
        }

        #endregion

        #region Methods
        /// <summary>
        /// Saves the settings in the config file
        /// </summary>
        public void Save()
        {
            // A server that does not answer is refused before anything is saved or reconnected.
            if (!UseLocalDataBase && !TestConnection(UseLocalServer ? LocalHost : DataBaseServer))
                return;
            // Setting the settings in the config file
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // Each of the four keys is updated in place or added when missing. Flags are stored as
            // "1" or "0", and DataBaseServer is written as-is, null included.
            if (config.AppSettings.Settings.AllKeys.Contains("UseLocalDataBase"))
                config.AppSettings.Settings["UseLocalDataBase"].Value = UseLocalDataBase ? "1" : "0";
            else
                config.AppSettings.Settings.Add(new KeyValueConfigurationElement("UseLocalDataBase", UseLocalDataBase ? "1" : "0"));
            if (config.AppSettings.Settings.AllKeys.Contains("UseLocalServer"))
                config.AppSettings.Settings["UseLocalServer"].Value = UseLocalServer ? "1" : "0";
            else
                config.AppSettings.Settings.Add(new KeyValueConfigurationElement("UseLocalServer", UseLocalServer ? "1" : "0"));
            if (config.AppSettings.Settings.AllKeys.Contains("DataBaseServer"))
                config.AppSettings.Settings["DataBaseServer"].Value = DataBaseServer;
            else
                config.AppSettings.Settings.Add(new KeyValueConfigurationElement("DataBaseServer", DataBaseServer));
            if (config.AppSettings.Settings.AllKeys.Contains("ServerPort"))
                config.AppSettings.Settings["ServerPort"].Value = ServerPort.ToString();
            else
                config.AppSettings.Settings.Add(new KeyValueConfigurationElement("ServerPort", ServerPort.ToString()));
            config.Save();
            // Without this, ConfigurationManager would keep serving the appSettings it had already
            // loaded.
            ConfigurationManager.RefreshSection("appSettings");
            // Pushes the saved choice into the data source before the account service reloads
            // through it.
            ConfigureDataSource();
            Configuration.AccountService.Load();
        }

        /// <summary>
        /// Tests the server at the port on the screen and shows the result in ServerTest.
        /// </summary>
        private bool TestConnection(string server)
        {
            // The result is also returned, so Save can stop when the server does not answer.
            bool connected = PRISAREN.Client.DbClient.TestConnection(server, ServerPort);
            if (connected)
                ServerTest = "Bağlantı başarılı";
            else
                ServerTest = "Bağlantı başarısız! Veri tabanınına Bağlanılamadı!";
            return connected;
        }

        bool validated = false;
        /// <summary>
        /// Turns on HasErrors reporting, which stays false until this first runs. It also refreshes
        /// the service lookup so the local-server check sees its current status.
        /// </summary>
        public bool Validate()
        {
            validated = true;
            GetDatabaseService();
            OnPropertyChanged("HasErrors");
            return !HasErrors;
        }
        /// <summary>
        /// Used by the connection test, the saved settings, the data source and both firewall
        /// routines.
        /// </summary>
        public int ServerPort { get; set; } = 4040;
        /// <summary>
        /// Uses the COM firewall manager and returns quietly if it cannot be created. An existing
        /// globally open port with ServerPort's number is enabled. Otherwise a new TCP entry named
        /// after the service is added with an all-networks scope. Any exception during the update
        /// is caught and ignored.
        /// </summary>
        public void OpenPort()/*Port Aç*/
        {
            NetFwTypeLib.INetFwMgr mgr = null;
            try
            {
                mgr = (NetFwTypeLib.INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr"));
            }
            catch
            {
                return;
            }

            try
            {
                Type TypeObject = null;
                NetFwTypeLib.INetFwProfile profile = default(NetFwTypeLib.INetFwProfile);

                NetFwTypeLib.INetFwOpenPort portClass;
                TypeObject = Type.GetTypeFromProgID("HNetCfg.FWOpenPort");
                profile = mgr.LocalPolicy.CurrentProfile;

                bool PortFound = false;
                // The loop stops at the first port entry with the same number, so only that entry
                // is enabled.
                foreach (NetFwTypeLib.INetFwOpenPort port in profile.GloballyOpenPorts)
                {
                    if (port.Port == ServerPort)
                    {
                        if (!port.Enabled)
                            port.Enabled = true;
                        PortFound = true;
                        break;
                    }
                }
                if (!PortFound)
                { // needs to create open port rule
                    portClass = (NetFwTypeLib.INetFwOpenPort)Activator.CreateInstance(TypeObject);
                    //Scope=0 all networks
                    // Sets the scope for the open port entity
                    portClass.Scope = NetFwTypeLib.NET_FW_SCOPE_.NET_FW_SCOPE_ALL;

                    //Enables the port
                    portClass.Enabled = true;

                    //Sets the protocol
                    portClass.Protocol = NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                    portClass.Name = DatabaseServiceName;
                    //Sets the port number
                    portClass.Port = ServerPort;
                    profile.GloballyOpenPorts.Add(portClass);
                }
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// Adds an inbound TCP allow rule for ServerPort through an elevated netsh call and does
        /// not wait for it. Native error code 1223 returns quietly, and other Win32 errors are
        /// rethrown.
        /// </summary>
        private void OpenPortCmd()
        {
            var arguments = new StringBuilder(string.Format("advfirewall firewall add rule name={0} dir=in action=allow protocol=TCP localport={1} ", DatabaseServiceName, ServerPort));
            var processInfo = new ProcessStartInfo()
            {
                WorkingDirectory = Environment.CurrentDirectory,
                FileName = "netsh.exe",
                UseShellExecute = true,
                Arguments = arguments.ToString()
            };
            processInfo.Verb = "runas";
            try
            {
                Process proc = Process.Start(processInfo);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                if (ex.NativeErrorCode == 1223)
                {
                    return;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The port is always set. The server name is null for the local database, "localhost" for
        /// the local server, and otherwise the typed name.
        /// </summary>
        public void ConfigureDataSource()
        {
            DataSourceFactory.GetInstance().DBServerPort = ServerPort;
            if (UseLocalDataBase)
                DataSourceFactory.GetInstance().DBServerName = null;
            else if (UseLocalServer)
                DataSourceFactory.GetInstance().DBServerName = LocalHost;
            else
                DataSourceFactory.GetInstance().DBServerName = DataBaseServer;
        }
        public bool HasErrors
        {
            get
            {

                // Once validated, three cases are errors: no option chosen and no server name,
                // both local options on together, or the local server chosen while its service is
                // not running.
                return validated && ((!UseLocalDataBase && !UseLocalServer && string.IsNullOrEmpty(DataBaseServer)) || (UseLocalServer && UseLocalDataBase) || (UseLocalServer && !DatabaseServerActive));
            }
        }
        #endregion
    }
}
