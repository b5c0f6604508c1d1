/*
 * Hosts the services. GetService makes each one and links it back here, while the settings, alert,
 * campaign, authentication and deployment objects are made on first read and then kept. Errors are
 * written to the Logs set through LogException. Every screen action is abstract and carried out by
 * the derived client manager.
 */
using ERP.Model.Framework;
using ERP.Service.Authentication;
using ERP.Service.Catalog;
using ERP.Service.Configuration;
using ERP.Service.Sales.Campaign;
using System;
using System.Reflection;

namespace ERP.Service.Framework
{
    /// <summary>
    /// Host of the services. It makes them, holds the settings, the licence checks, the campaigns
    /// and the clocks; what a screen does is left to the program's client manager.
    /// </summary>
    public abstract class ClientManagerBase
    {
        #region Properties
        private ConfigurationService _configurationService;
        public ConfigurationService ConfigurationService
        {
            get
            {
                if (_configurationService == null)
                {
                    _configurationService = GetService<ConfigurationService>();
                    // The first read loads the settings file and configures the data source, so
                    // any property that reads this one, such as DeploymentService, triggers that
                    // load.
                    _configurationService.Load();
                }
                return _configurationService;
            }
        }

        private AlertCollection _alertCollection;
        public AlertCollection AlertCollection
        {
            get
            {
                if (_alertCollection == null)
                {
                    // Each of these three is handed the host itself and is kept for the host's
                    // lifetime.
                    _alertCollection = new AlertCollection(this);
                }
                return _alertCollection;
            }
        }

        private CampaignManager _campaignManager;
        public CampaignManager CampaignManager
        {
            get
            {
                if (_campaignManager == null)
                {
                    _campaignManager = new CampaignManager(this);
                }
                return _campaignManager;
            }
        }

        private AuthenticationManager _authenticationManager;
        public AuthenticationManager AuthenticationManager
        {
            get
            {
                if (_authenticationManager == null)
                {
                    _authenticationManager = new AuthenticationManager(this);
                }
                return _authenticationManager;
            }
        }

        private DeploymentService _deploymentService;
        public DeploymentService DeploymentService
        {
            get
            {
                if (_deploymentService == null)
                {
                    _deploymentService = GetService<DeploymentService>();
                    // Reading ConfigurationService here loads the settings first if that has not
                    // happened yet.
                    _deploymentService.ConfigurationService = ConfigurationService;
                }
                return _deploymentService;
            }
        }

        private DomainConfigurationService _domainConfiguration;
        public DomainConfigurationService DomainConfiguration
        {
            get
            {
                if (_domainConfiguration == null)
                {
                    // Unlike ConfigurationService, this is made with nothing set beyond its
                    // Client.
                    _domainConfiguration = GetService<DomainConfigurationService>();
                }
                return _domainConfiguration;
            }
        }

        /// <summary>
        /// Both clocks read the machine's time here. A derived host can override ServerNow so that
        /// records are stamped with another source's time.
        /// </summary>
        public virtual DateTime LocalNow
        {
            get { return DateTime.Now; }
        }

        /// <summary>
        /// The time that records are stamped with.
        /// </summary>
        public virtual DateTime ServerNow
        {
            get { return DateTime.Now; }
        }

        /// <summary>
        /// When set, completing, paying and editing are off.
        /// </summary>
        public bool ReadonlyMode { get; set; }

        public abstract double WindowActualHeight { get; }

        public abstract double WindowActualWidth { get; }
        #endregion

        #region Services
        /// <summary>
        /// A new service of type T, hosted here.
        /// </summary>
        public T GetService<T>() where T : ServiceBase
        {
            // The type needs a public parameterless constructor. Each call returns a new instance,
            // so a caller that needs one shared instance must keep it, as the lazy properties here
            // do.
            T service = (T)Activator.CreateInstance(typeof(T));
            service.Client = this;
            return service;
        }

        /// <summary>
        /// Opens the entity screen S on a new T.
        /// </summary>
        public void Open<S, T>(bool dialog) where S : EntityServiceBase<T>
        {
            // The new item is created before the window opens, so the screen binds to it from the
            // start.
            S service = GetService<S>();
            service.CreateNewItem();
            OpenWindow(service, dialog);
        }

        /// <summary>
        /// Opens the entity screen S on the given T.
        /// </summary>
        public void Open<S, T>(T item, bool dialog) where S : EntityServiceBase<T>
        {
            S service = GetService<S>();
            service.EditItem(item);
            OpenWindow(service, dialog);
        }

        /// <summary>
        /// Stores the error in the Logs set, where the exception screen reports it from.
        /// </summary>
        public void LogException(string message)
        {
            // Only text is given, so the message also stands in for the stack trace.
            AddLog(message, message);
        }

        public void LogAndShowException(Exception exception)
        {
            // The log keeps the full exception text, while the user sees only its message.
            AddLog(exception.Message, exception.ToString());
            ShowMessage(exception.Message, MessageType.Error);
        }

        private void AddLog(string message, string stackTrace)
        {
            // Writes to the factory's current data source, whichever database is connected at the
            // time.
            var dataSource = DataSourceFactory.GetInstance().DataSource;
            dataSource.Logs.Add(new LogInfo
            {
                Date = LocalNow,
                Message = message,
                StackTrace = stackTrace,
                FormattedStackTrace = stackTrace,
                IsException = true,
                SolutionVersion = (Assembly.GetEntryAssembly() ?? GetType().Assembly).GetName().Version.ToString()
            });
            // Saved at once, so a failed save throws out of the logging call itself.
            dataSource.SaveChanges();
        }
        #endregion

        #region Screen
        /// <summary>
        /// Everything from here on is done by the derived client manager; this class itself calls
        /// only ShowMessage, from LogAndShowException.
        /// </summary>
        public abstract void ShowMessage(string message, MessageType messageType = MessageType.Info, bool stayOpen = false, Action action = null, string actionText = null);

        public abstract bool ShowComfirmation(string message, string title);

        public abstract void CloseMessageBox();

        public abstract void OpenWindow(IServiceBase service, bool dialog);

        public abstract void OpenPage(ServiceBase service);

        public abstract void CloseDialog(Guid id, object result = null);

        public abstract void Print(object item, PrintingType printingType);

        public abstract void DispatcherInvoke(Action action);

        public abstract string OpenFileDialog(string filter);

        public abstract void CopyText(string text);

        public abstract string GetLocalText(string key);

        public abstract void CheckForUpdate();

        public abstract void Shutdown();
        #endregion
    }
}
