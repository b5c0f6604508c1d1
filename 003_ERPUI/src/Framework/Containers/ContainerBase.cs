/*
 * Abstract base for the shell's view-model: it lazily builds the windows, menu links and page
 * controls, and exposes the page on screen through SelectedPage with change notification. Pages
 * are cached in a list so that each can be fetched again rather than rebuilt. Subclasses supply
 * the main window, the menu, and the mappings between page types and services, which the GetPage
 * overloads use to pick a page's DataContext. A Guid-keyed dictionary tracks open dialogs and
 * windows so that CloseDialog can close and forget them. Each command is created on first read and
 * acts on the client manager, the main window or the page cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ERP.Service.Framework;
using ERP.UI.Catalog.ChannelManager;
using MaterialDesignThemes.Wpf;

namespace ERP.UI.Framework.Containers
{
    public abstract class ContainerBase : INotifyPropertyChanged
    {
        #region Fields

        private readonly ClientManager _client;
        private List<MenuLinkItem> _menuLinks;
        private MenuLinkItem _selectedMenuLink;
        private bool _menuOpened;
        private PaletteSelectorViewModel _paletteSelector;
        private Window _mainWindow;
        private Window _loginWindow;
        private Window _paymentRequired;
        private List<UserControl> _pages;
        private UserControl _selectedPage;
        /// <summary>
        /// Maps an id, which CloseDialog treats as a service id, to the dialog or window opened for
        /// it; the OpenedWindows property creates it on first use.
        /// </summary>
        private Dictionary<Guid, ContentControl> _openedWindows;
        private ICommand _openPaletteCommand;
        private ICommand _closeCommand;
        private ICommand _minimizeCommand;
        private ICommand _checkForUpdateCommand;
        private ICommand _openConfigurationCommand;
        private ICommand _upgradeCommand;

        #endregion

        #region Abstract Methods

        protected abstract Window GenerateMainWindow();
        protected abstract List<MenuLinkItem> LoadMenuLinks();
        /// <summary>
        /// Used by GetPage&lt;T&gt; only when it creates a page and the caller passed no service,
        /// to choose that page's DataContext.
        /// </summary>
        protected abstract ServiceBase GetServiceByPage(Type pageType);

        #endregion Abstract Methods

        #region Public Methods

        /// <summary>
        /// Used by the non-generic GetPage; a null result makes that method return null without
        /// creating or selecting a page.
        /// </summary>
        public abstract Type GetPageTypeByServiceType(Type serviceType);

        public abstract ContentControl GetPrintingControl(Type serviceType, PrintingType printingType);

        public abstract ContentControl GetWindow(IServiceBase service);

        public ContainerBase(ClientManager client)
        {
            _client = client;

        }

        #endregion

        #region Properties

        public ClientManager Client
        {
            get { return _client; }
        }

        public virtual string ProductName
        {
            get { return "bd"; }
        }

        public string AccountName
        {
            get
            {
                return Client.ConfigurationService.AccountService.AccountName;
            }
        }

        public AlertCollection AlertCollection
        {
            get { return Client.AlertCollection; }
        }

        public List<MenuLinkItem> MenuLinks
        {
            get
            {
                // Loaded once; if LoadMenuLinks returns null, the next read calls it again.
                if (_menuLinks == null)
                {
                    _menuLinks = LoadMenuLinks();
                }

                return _menuLinks;
            }
        }

        public MenuLinkItem SelectedMenuLink
        {
            get { return _selectedMenuLink; }
            // The previous link is deactivated only when a non-null link arrives, so setting null
            // clears the selection but leaves the old link marked active; this setter raises no
            // change notification.
            set
            {
                if (value != null && _selectedMenuLink != null)
                {
                    _selectedMenuLink.IsActive = false;
                }

                _selectedMenuLink = value;

                if (_selectedMenuLink != null)
                {
                    _selectedMenuLink.IsActive = true;
                }
            }
        }

        public bool MenuOpened
        {
            get { return _menuOpened; }
            set
            {
                _menuOpened = value;
                OnPropertyChanged("MenuOpened");
            }
        }

        public PaletteSelectorViewModel PaletteSelector
        {
            get
            {
                if (_paletteSelector == null)
                {
                    _paletteSelector = new PaletteSelectorViewModel();
                }

                return _paletteSelector;
            }
        }

        public Window MainWindow
        {
            get
            {
                if (_mainWindow == null)
                {
                    // Built once by the subclass; CloseCommand and MinimizeCommand act on this
                    // cached instance.
                    _mainWindow = GenerateMainWindow();
                }

                return _mainWindow;
            }
        }

        public Window LoginWindow
        {
            get
            {
                if (_loginWindow == null)
                {
                    // Created once and bound to the client's login service; later reads return the
                    // same instance.
                    _loginWindow = new Login { DataContext = Client.LoginService };
                }

                return _loginWindow;
            }
        }

        public Window PaymentRequired
        {
            get
            {
                if (_paymentRequired == null)
                {
                    _paymentRequired = new PaymentRequired();
                }

                return _paymentRequired;
            }
        }

        public List<UserControl> Pages
        {
            // Cache for both GetPage overloads, which search it in list order by type.
            get { return _pages ?? (_pages = new List<UserControl>()); }
        }

        public UserControl SelectedPage
        {
            get { return _selectedPage; }
            set
            {
                _selectedPage = value;
                OnPropertyChanged("SelectedPage");
            }
        }

        private Dictionary<Guid, ContentControl> OpenedWindows
        {
            get { return _openedWindows ?? (_openedWindows = new Dictionary<Guid, ContentControl>()); }
        }

        // Commands
        public ICommand OpenPaletteCommand
        {
            get
            {
                // Created on first read and cached, so every binding shares one command instance.
                return _openPaletteCommand ?? (_openPaletteCommand = new RelayCommand((p) =>
                {
                    // Fetches or creates the palette page and makes it SelectedPage, then replaces
                    // its DataContext with the palette view-model.
                    GetPage<UI.Catalog.ChannelManager.PaletteSelector>();
                    SelectedPage.DataContext = PaletteSelector;
                }));
            }
        }

        public ICommand CloseCommand
        {
            get
            {
                return _closeCommand ?? (_closeCommand = new RelayCommand((p) =>
                {
                    MainWindow.Close();
                }));
            }
        }

        public ICommand MinimizeCommand
        {
            get
            {
                return _minimizeCommand ?? (_minimizeCommand = new RelayCommand((p) =>
                {
                    // Only a maximized window is minimized; in any other state the command does
                    // nothing.
                    if (MainWindow.WindowState == WindowState.Maximized)
                    {
                        MainWindow.WindowState = WindowState.Minimized;
                    }
                }));
            }
        }

        public ICommand CheckForUpdateCommand
        {
            get
            {
                return _checkForUpdateCommand ?? (_checkForUpdateCommand = new RelayCommand((p) =>
                {
                    Client.CheckForUpdate();
                }));
            }
        }

        public ICommand OpenConfigurationCommand
        {
            get
            {
                return _openConfigurationCommand ?? (_openConfigurationCommand = new RelayCommand((p) =>
                {
                    // The configuration service is passed explicitly, so GetServiceByPage is not
                    // consulted when this page is first created.
                    GetPage<UI.Configuration.Configuration>(Client.ConfigurationService);
                }));
            }
        }

        public ICommand UpgradeCommand
        {
            get
            {
                return _upgradeCommand ?? (_upgradeCommand = new RelayCommand((p) =>
                {
                    Client.ActivatePackage();
                }));
            }
        }

        public ContentControl GetControl(Guid id)
        {
            // Returns null for an unknown id instead of throwing.
            if (OpenedWindows.ContainsKey(id))
            {
                return OpenedWindows[id];
            }

            return null;
        }

        public void RemoveControl(Guid id)
        {
            if (OpenedWindows.ContainsKey(id))
            {
                OpenedWindows.Remove(id);
            }
        }

        public void AddControl(Guid id, ContentControl control)
        { 
            // Indexer assignment replaces any control already stored under the same id instead of
            // throwing on a duplicate.
            OpenedWindows[id] = control;
        }

        public T GetPage<T>(ServiceBase serviceBase = null, bool isSelectedPage = true) where T : UserControl
        {
            // The match uses 'is', so a cached page whose type derives from T also satisfies the
            // lookup; the first match in the list wins.
            var ret = (T)Pages.FirstOrDefault(p => p is T);
            if (ret == null)
            {
                ret = Activator.CreateInstance<T>();

                // The service, given or looked up, is applied only to a newly created page; a
                // cached page keeps its current DataContext.
                if (serviceBase == null)
                {
                    serviceBase = GetServiceByPage(typeof(T));
                }
                ret.DataContext = serviceBase;

                Pages.Add(ret);
            }

            // Pass false to fetch or build a page without showing it.
            if (isSelectedPage)
                SelectedPage = ret;


            return ret;
        }

        public UserControl GetPage(ServiceBase serviceBase, bool isSelectedPage = true)
        {
            // serviceBase must not be null, because its runtime type is dereferenced here to look
            // up the page type.
            var pageType = GetPageTypeByServiceType(serviceBase.GetType());
            if (pageType != null)
            {
                // Exact type comparison, unlike the 'is' test in GetPage<T>.
                var page = Pages.FirstOrDefault(p => p.GetType() == pageType);
                if (page == null)
                {
                    page = (UserControl)Activator.CreateInstance(pageType);
                    page.DataContext = serviceBase;
                    Pages.Add(page);
                }
                else
                {
                    // Unlike GetPage<T>, a cached page is rebound to the service passed in on
                    // every call.
                    page.DataContext = serviceBase;
                }
                if (isSelectedPage)
                {
                    SelectedPage = page;
                }

                return page;
            }

            return null;
        }

        public void CloseDialog(Guid serviceId)
        {
            if(OpenedWindows.ContainsKey(serviceId))
            {
                var window = OpenedWindows[serviceId];

                // A Window is closed directly; any other control is treated as DialogHost content
                // and closed by executing CloseDialogCommand with the control as both parameter
                // and target.
                if (window is Window)
                {
                    ((Window)window).Close();
                }
                else
                {
                    DialogHost.CloseDialogCommand.Execute(window, window);
                }

                // The entry is removed after closing, so a second CloseDialog with the same id
                // does nothing.
                OpenedWindows.Remove(serviceId);
            }
        }

        public bool CatalogEntagrationEnbaled
        {
            get
            {
                // False when the client or its domain configuration is null, because the
                // null-conditional chain then produces null, and null is not equal to true.
                return Client?.DomainConfiguration?.CatalogIntegration == true;
            }
        }

        /// <summary>
        /// Virtual so that subclasses can extend the reset, which reaches only the cached pages.
        /// </summary>
        public virtual void ResetDataSource()
        {
            foreach (var page in Pages)
            {
                if (page.DataContext != null)
                {
                    // Pages whose DataContext is not a ServiceBase are skipped.
                    var datacontext = page.DataContext as ServiceBase;
                    if (datacontext != null)
                    {
                        datacontext.ResetDataSource();
                    }
                }
            }
        }

        public bool IsDemoDataBase
        {
            get
            {
                // Gives false only when Client is null; the configuration and account services are
                // read without null checks.
                return Client?.ConfigurationService.AccountService.IsDemoDataBase ?? false;
            }
        }

        #endregion

        #region INPC

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Within this class it is raised only by the MenuOpened and SelectedPage setters; because
        /// it is public, other code can raise it with any property name.
        /// </summary>
        public void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }

        #endregion
    }
}
