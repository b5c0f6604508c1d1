/*
 * Checks a remote account endpoint for newer releases of the running program and of a locally
 * hosted database service, then downloads and installs them. Product info and service info are
 * fetched as JSON into Product objects. The version properties parse that info lazily and compare
 * it with the entry assembly version or with the version the data source reports. Two lazily
 * created DownloadPackageService instances do the downloads and call back into
 * OnCurrentPackageDownloaded or OnDatabasePackageDownloaded when a file arrives. The program
 * update hands off to an external deploy tool and shuts down, while the database update extracts
 * the archive, registers the service if needed and restarts it.
 */
using ERP.Service.Configuration;
using ERP.Service.Framework;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Windows.Input;

namespace ERP.Service.Configuration
{
    public class DeploymentService : ServiceBase
    {
        /// <summary>
        /// Created on first read of ProductPackage or DatabasePackage; Clear resets and nulls them
        /// so the next read builds fresh ones.
        /// </summary>
        private DownloadPackageService _productPackage;
        private DownloadPackageService _databasePackage;
        /// <summary>
        /// Version caches: null means not read yet or not parseable, so the getters try again on
        /// the next read.
        /// </summary>
        private Version _latestVersion;
        private Version _currentVersion;
        private Version _databaseCurrentVersion;
        private Version _databaseLatestVersion;
        private ICommand _downloadCommand;
        private ICommand _downloanServiceCommand;

        public ConfigurationService ConfigurationService { get; set; }
        public string GetProductInfoURL
        {
            get
            {
                // Domain followed by the account path and the account's product code, with a
                // trailing slash; domain D and code C give
                // "D/AccountManagement/GetProductInfo/C/".
                return string.Format("{0}/AccountManagement/GetProductInfo/{1}/", ConfigurationService.DomainName, ConfigurationService.AccountService.ProductCode);
            }
        }
        public string GetDatabaseInfoURL
        {
            get
            {
                // Same endpoint as GetProductInfoURL, but with a fixed product code in place of
                // the account's, for the database service release.
                return string.Format("{0}/AccountManagement/GetProductInfo/PRISAREN/", ConfigurationService.DomainName);
            }
        }
        public DownloadPackageService ProductPackage
        {
            get
            {
                // Built once; its creation also calls GetProductInfo, which reaches the server
                // only when nothing is cached or the product code has changed.
                if (_productPackage == null)
                {
                    _productPackage = new DownloadPackageService { Client = this.Client };

                    // Substring(1) drops the first character of ReleaseFolder, so a value such as
                    // "\Release" is joined under the working directory; Path.Combine would return
                    // a rooted second part on its own.
                    _productPackage.ReleasePath = Path.Combine(Environment.CurrentDirectory, ConfigurationService.ReleaseFolder.Substring(1));
                    // The download target is named after the package Id with a .tmp extension
                    // inside the release folder.
                    _productPackage.ReleaseFile = Path.Combine(_productPackage.ReleasePath, _productPackage.Id + ".tmp");
                    GetProductInfo();
                    // If the info request failed, no URL is set and the package has nothing to
                    // download from.
                    if (CurrentProductInfo != null)
                    {
                        _productPackage.SetUrl(CurrentProductInfo.releasePackageUrl);
                    }
                    _productPackage.OnDownloadFileCompleted = OnCurrentPackageDownloaded;
                }
                return _productPackage;
            }
        }
        public DownloadPackageService DatabasePackage
        {
            get
            {
                // Stays null whenever database deployment is disabled, so callers must check for
                // null, as DownloadServicePackage does.
                if (_databasePackage == null && DatabaseDeploymentEnabled)
                {
                    _databasePackage = new DownloadPackageService { Client = this.Client };

                    _databasePackage.ReleasePath = Path.Combine(Environment.CurrentDirectory, ConfigurationService.ReleaseFolder.Substring(1));
                    _databasePackage.ReleaseFile = Path.Combine(_databasePackage.ReleasePath, _databasePackage.Id + ".tmp");
                    // Unlike ProductPackage, service info is fetched only when none is cached yet.
                    if (CurrentServiceInfo == null)
                    {
                        GetServiceInfo();
                    }
                    if (CurrentServiceInfo != null)
                    {
                        _databasePackage.SetUrl(CurrentServiceInfo.releasePackageUrl);
                    }
                    _databasePackage.OnDownloadFileCompleted = OnDatabasePackageDownloaded;
                }
                return _databasePackage;
            }
        }
        public bool DatabaseDeploymentEnabled
        {
            get { return ConfigurationService != null && ConfigurationService.DatabaseConfigurationService.UseLocalServer; }
        }
        public string CurrentProductCode
        {
            get; set;
        }
        public Product CurrentProductInfo
        {
            get; set;
        }
        public Product CurrentServiceInfo
        {
            get; set;
        }
        public Version LatestVersion
        {
            get
            {
                // Parsed only once CurrentProductInfo exists; an unparsable currentVersion leaves
                // the field null, so parsing is tried again on the next read.
                if (_latestVersion == null && CurrentProductInfo != null)
                {
                    Version.TryParse(CurrentProductInfo.currentVersion, out _latestVersion);
                }
                return _latestVersion;
            }
        }
        public Version CurrentVersion
        {
            get
            {
                if (_currentVersion == null)
                {
                    _currentVersion = Assembly.GetEntryAssembly().GetName().Version;
                }
                return _currentVersion;
            }
        }
        public Version DatabaseCurrentVersion
        {
            get
            {
                if (_databaseCurrentVersion == null)
                {
                    // Asked of the data source once; OnDatabasePackageDownloaded resets the field
                    // so the next read reports the newly installed version.
                    _databaseCurrentVersion = DataSource.Client.PackageVersion();
                }
                return _databaseCurrentVersion;
            }
        }
        public Version DatabaseLatestVersion
        {
            get
            {
                if (_databaseLatestVersion == null && CurrentServiceInfo != null)
                {
                    Version.TryParse(CurrentServiceInfo.currentVersion, out _databaseLatestVersion);
                }
                return _databaseLatestVersion;
            }
        }
        public bool AvailablePackage
        {
            get { return LatestVersion != null && CurrentVersion != null && CurrentVersion < LatestVersion; }
        }
        public bool AvailableDatabasePackage
        {
            get { return DatabaseLatestVersion != null && DatabaseCurrentVersion != null && DatabaseCurrentVersion < DatabaseLatestVersion; }
        }
        public bool LatestPackage
        {
            // Also true when the latest version is unknown, since AvailablePackage is then false.
            get { return !AvailablePackage; }
        }
        public bool CanDownloadPackage
        {
            // AvailablePackage is checked first, so ProductPackage is only created here when a
            // newer version is already known.
            get { return AvailablePackage && ProductPackage.CanDownloadPackage; }
        }
        public bool CanDownloadServicePackage
        {
            get { return AvailableDatabasePackage && DatabasePackage.CanDownloadPackage; }
        }
        public Product GetProductInfo()
        {
            // Refetches when nothing is cached or the account's product code differs from the one
            // the cached info was fetched for; both paths return the same property.
            if (CurrentProductInfo == null || CurrentProductCode != ConfigurationService.AccountService.ProductCode)
            {
                CurrentProductInfo = GetInfo(GetProductInfoURL);
                CurrentProductCode = ConfigurationService.AccountService.ProductCode;
                OnPropertyChanged("LatestVersion");
                return CurrentProductInfo;
            }
            return CurrentProductInfo;
        }
        public void AutoDownLoad()
        {
            // Downloads without user action only when a newer version is published and flagged
            // mandatory; a null flag counts as not mandatory.
            if (AvailablePackage && CurrentProductInfo.currentVersionMandatory == true)
            {
                DownloadPackage();
            }
        }
        public Product GetServiceInfo()
        {
            // Always refetches, unlike GetProductInfo; a failed request sets CurrentServiceInfo to
            // null.
            CurrentServiceInfo = GetInfo(GetDatabaseInfoURL);
            OnPropertyChanged("DatabaseLatestVersion");
            return CurrentServiceInfo;
        }
        /// <summary>
        /// Blocks on the HTTP call through Result; non-success responses and exceptions are logged
        /// and both yield null, so callers see null for every failure.
        /// </summary>
        private Product GetInfo(string url)
        {
            HttpClient accountClient = null;
            try
            {
                accountClient = new HttpClient
                {
                    BaseAddress = new Uri(url)
                };
                accountClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                HttpResponseMessage response = accountClient.GetAsync(url).Result;
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<Product>(response.Content.ReadAsStringAsync().Result);
                }
                else
                {
                    Client.LogException(response.ToString());
                }
            }
            catch (Exception ex)
            {
                Client.LogException(ex.ToString());
            }
            finally
            {
                if (accountClient != null)
                {
                    // A client is created per request and disposed on every path.
                    accountClient.Dispose();
                }
            }
            return null;
        }
        public void DownloadPackage()
        {
            // Re-checks availability, so the command does nothing when no newer version exists.
            if (!CanDownloadPackage) return;
            ProductPackage.Download();
        }
        public void DownloadServicePackage()
        {
            if (DatabasePackage == null) return;
            DatabasePackage.Download();
        }

        private void OnCurrentPackageDownloaded(string filename)
        {
            Backup();
            var extension = Path.GetExtension(filename);
            // Only a .zip download starts the install; any other extension leaves the program
            // running.
            if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // Three quoted arguments for the deploy tool: the downloaded archive, the full
                // path of the running executable and the process name.
                var args = new System.Text.StringBuilder("\"" + filename + "\" \"" + Process.GetCurrentProcess().MainModule.FileName + "\" \"" + Process.GetCurrentProcess().ProcessName + "\"");
                var shellProcessStartInfo = new ProcessStartInfo
                {
                    FileName = "\"" + "Deploy.Client.exe" + "\"",
                    UseShellExecute = true,
                    Arguments = args.ToString()
                };
                // The runas verb together with UseShellExecute asks Windows to start the tool
                // elevated.
                shellProcessStartInfo.Verb = "runas";
                try
                {
                    Process.Start(shellProcessStartInfo);
                }
                catch (System.ComponentModel.Win32Exception win32Exception)
                {
                    // A Win32 error with native code 1223 is swallowed and the method goes on to
                    // Shutdown; any other code is rethrown and the program keeps running.
                    if (win32Exception.NativeErrorCode != 1223)
                        throw;
                }
                // Shuts down right after starting the tool, without waiting for it.
                Client.Shutdown();
            }
        }
        public void OnDatabasePackageDownloaded(string filename)
        {
            var extension = Path.GetExtension(filename);

            // Archives are extracted into a Database folder under the working directory, which is
            // created if missing.
            var path = Path.Combine(Environment.CurrentDirectory, "Database");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            if (extension.Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // The database service is stopped before its files are overwritten.
                ConfigurationService.DatabaseConfigurationService.StopService();

                string executableFile = string.Empty;
                var basePath = Path.GetFullPath(path);
                // The trailing separator makes the prefix check below exact; without it, a path in
                // a sibling folder such as "Database2" would also start with the base path.
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                using (ZipStorer zip = ZipStorer.Open(filename, FileAccess.Read))
                {

                    var dir = zip.ReadCentralDir();
                    for (int i = 0; i < dir.Count; i++)
                    {
                        ZipStorer.ZipFileEntry entry = dir[i];
                        var destination = Path.GetFullPath(Path.Combine(basePath, entry.FilenameInZip));
                        // Entries whose resolved path leaves the Database folder, such as
                        // "..\x.exe", are skipped and not extracted.
                        if (!destination.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (Path.GetExtension(entry.FilenameInZip).Equals(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            // If the archive holds several .exe entries, the last one in the
                            // central directory becomes the service binary.
                            executableFile = destination;
                        }
                        zip.ExtractFile(entry, destination);
                    }
                    zip.Close();
                }

                // Registers the service only when none exists; an existing service keeps its
                // registration and just gets the new files.
                if (ConfigurationService.DatabaseConfigurationService.GetDatabaseService() == null)
                {
                    // Quotes are removed so the path can sit inside the quoted binpath value.
                    var quotedExecutableFile = executableFile.Replace("\"", string.Empty);

                    // One cmd /c line chains sc create with auto start, sc start and a netsh
                    // inbound TCP rule for ServerPort using &&, so each step runs only if the
                    // previous one succeeded.
                    var args = new System.Text.StringBuilder("/c sc create \"" + DatabaseConfigurationService.DatabaseServiceName + "\" binpath=\"" + quotedExecutableFile +
                        "\" start=auto && sc start \"" + DatabaseConfigurationService.DatabaseServiceName + "\" && " + string.Format("netsh advfirewall firewall add rule name={0} dir=in action=allow protocol=TCP localport={1} ",
                                        DatabaseConfigurationService.DatabaseServiceName,
                                        ConfigurationService.DatabaseConfigurationService.ServerPort));

                    var shellProcessStartInfo = new ProcessStartInfo
                    {
                        WorkingDirectory = path,
                        FileName = "cmd.exe",
                        UseShellExecute = true,
                        Arguments = args.ToString()
                    };
                    shellProcessStartInfo.Verb = "runas";
                    try
                    {
                        // Process.Start returns without waiting, so StartService below may run
                        // while the cmd line is still working.
                        Process.Start(shellProcessStartInfo);
                    }
                    catch (System.ComponentModel.Win32Exception win32Exception)
                    {
                        if (win32Exception.NativeErrorCode != 1223)
                            throw;
                    }
                }
                ConfigurationService.DatabaseConfigurationService.StartService();
                // Clearing the cached version and raising these notifications makes bindings
                // re-read the installed version and the download state.
                _databaseCurrentVersion = null;
                OnPropertyChanged("DatabaseCurrentVersion");
                OnPropertyChanged("CanDownloadServicePackage");
            }
        }

        protected override void Close()
        {
            // Resets packages and product caches before closing the dialog identified by this
            // service's Id.
            this.Clear();
            this.Client.CloseDialog(this.Id, null);
        }

        public ICommand DownloadCommand
        {
            get
            {
                if (_downloadCommand == null)
                {
                    // Created once; the command parameter is ignored.
                    _downloadCommand = new RelayCommand(p => DownloadPackage());
                }
                return _downloadCommand;
            }
        }
        public ICommand DownloadServiceCommand
        {
            get
            {
                if (_downloanServiceCommand == null)
                {
                    _downloanServiceCommand = new RelayCommand(p =>
                    {
                        // The database download starts only after the user confirms a warning that
                        // the whole system will stop during the update.
                        if (this.Client.ShowComfirmation("Veritabanı güncellemesi başlatıldığında tüm sistem duracaktır. Güncelleme yapmak istediğinize emin misiniz? ", "Veritabanı Güncelleme İşlemi"))
                        {
                            DownloadServicePackage();
                        }
                    });
                }
                return _downloanServiceCommand;
            }
        }
        private void Backup()
        {
        }

        public void Clear()
        {
            // Packages are cleared and dropped so the next access builds new ones and fetches
            // product info again; database version caches and CurrentServiceInfo are kept.
            if (_productPackage != null)
            {
                _productPackage.Clear();
                _productPackage = null;
            }
            if (_databasePackage != null)
            {
                _databasePackage.Clear();
                _databasePackage = null;
            }
            _latestVersion = null;
            CurrentProductInfo = null;
        }
        /// <summary>
        /// JSON shape returned by the GetProductInfo endpoint; currentVersion stays a string and is
        /// parsed by the version properties.
        /// </summary>
        public class Product
        {
            public string currentVersion
            {
                get;set;
            }
            public bool? currentVersionMandatory
            {
                get; set;
            }
            public string releasePackageUrl
            {
                get; set;
            }
            public string releaseChangeLogUrl
            {
                get; set;
            }
            public bool IsFree { get; set; }

            public int TrialTime { get; set; }
        }
    }
}
