using ERP.Service.Configuration;
using ERP.Service.Framework;
using ERP.UI.Framework.Containers;
using System.Windows;
using System.Windows.Threading;

namespace ERP.UI
{
    /// <summary>
    /// Starts the program: the host of the services, the settings (which configure the data
    /// source), the licence account, the container of its product, the login, then the main
    /// window, or the payment window while the account requires payment.
    /// </summary>
    public partial class App : Application
    {
        public ClientManager Client { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // No window closes the program before the shell is shown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            Client = new ClientManager();
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            // The first read loads the settings (ConfigurationService.Load), which configure the
            // data source.
            AccountService account = Client.ConfigurationService.AccountService;
            account.Load();
            Client.Container = CreateContainer(account);

            Window login = Client.Container.LoginWindow;
            Client.Container.AddControl(Client.LoginService.Id, login);
            login.ShowDialog();
            if (!Client.LoginService.LoggedIn)
            {
                Shutdown();
                return;
            }
            ShowShell();
        }

        /// <summary>
        /// An exception that a command throws is logged and shown as the services show theirs, and
        /// the program goes on. While no window is shown (before the login, and between the login
        /// and the main window) there is nothing to go on with, and it ends the program.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (MainWindow == null || !MainWindow.IsVisible)
            {
                return;
            }
            e.Handled = true;
            try
            {
                Client.LogAndShowException(e.Exception);
            }
            catch
            {
                // The log goes to the database; when that fails too, the message is still shown.
                Client.ShowMessage(e.Exception.Message, MessageType.Error);
            }
        }

        /// <summary>
        /// BD_D is the restaurant product ("adisyon"); the other packages are the sales product
        /// ("bd").
        /// </summary>
        private ContainerBase CreateContainer(AccountService account)
        {
            if (account.ProductCode == "BD_D")
            {
                return new BasicServiceContainer(Client);
            }
            return new BasicSalesContainer(Client);
        }

        /// <summary>
        /// Shows the main window of the account's product, or PaymentRequired while the account
        /// holds no package. Shown again after a package is activated, it opens a new container,
        /// as the product may have changed, and closes the window shown before.
        /// </summary>
        public void ShowShell()
        {
            AccountService account = Client.ConfigurationService.AccountService;
            Window previous = MainWindow != null && MainWindow.IsVisible ? MainWindow : null;
            if (previous != null)
            {
                Client.Container = CreateContainer(account);
            }

            Window window;
            if (account.PaymentRequired)
            {
                window = Client.Container.PaymentRequired;
                window.DataContext = Client.Container;
            }
            else
            {
                window = Client.Container.MainWindow;
            }
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
            if (previous != null)
            {
                previous.Close();
            }

            if (!account.PaymentRequired)
            {
                // A mandatory new version is downloaded and installed at once.
                Client.DeploymentService.GetProductInfo();
                Client.DeploymentService.AutoDownLoad();
            }
        }
    }
}
