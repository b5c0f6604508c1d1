using ERP.Service.Configuration;
using ERP.Service.Framework;
using ERP.UI.Framework;
using ERP.UI.Framework.Containers;
using MaterialDesignThemes.Wpf;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ERP.UI
{
    /// <summary>
    /// The program's host of the services: the screen work of ClientManagerBase. Windows, pages,
    /// dialogs and print templates come from the container of the licensed product.
    /// </summary>
    public class ClientManager : ClientManagerBase
    {
        private LoginService _loginService;
        private Window _messageBox;
        private readonly DispatcherTimer _alertTimer;

        public ClientManager()
        {
            // Alerts that do not stay open leave the main window's list after a few seconds.
            AlertCollection.AlertDuration = 5;
            _alertTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _alertTimer.Tick += (s, e) =>
            {
                while (AlertCollection.RemoveFromShown())
                {
                }
            };
            _alertTimer.Start();
        }

        #region Properties
        public ContainerBase Container { get; set; }

        public LoginService LoginService
        {
            get
            {
                if (_loginService == null)
                {
                    _loginService = GetService<LoginService>();
                }
                return _loginService;
            }
        }

        public override double WindowActualHeight
        {
            get { return Application.Current.MainWindow != null ? Application.Current.MainWindow.ActualHeight : 0; }
        }

        public override double WindowActualWidth
        {
            get { return Application.Current.MainWindow != null ? Application.Current.MainWindow.ActualWidth : 0; }
        }

        /// <summary>
        /// The window a dialog opens over: the active one, else the last one shown.
        /// </summary>
        private static Window ActiveWindow
        {
            get
            {
                var windows = Application.Current.Windows.OfType<Window>();
                return windows.FirstOrDefault(w => w.IsActive) ?? windows.LastOrDefault(w => w.IsVisible);
            }
        }
        #endregion

        #region Messages
        public override void ShowMessage(string message, MessageType messageType = MessageType.Info, bool stayOpen = false, Action action = null, string actionText = null)
        {
            DispatcherInvoke(() =>
            {
                // The main window lists messages as alerts; before it is shown a message box shows them.
                if (Application.Current.MainWindow is MainWindow && Application.Current.MainWindow.IsVisible)
                {
                    AlertCollection.ShowAlert(message, messageType, stayOpen, action, actionText);
                }
                else if (messageType == MessageType.Error)
                {
                    MessageBox.Show(message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (messageType == MessageType.Warning)
                {
                    MessageBox.Show(message, "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                {
                    MessageBox.Show(message, "Bilgilendirme", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            });
        }

        /// <summary>
        /// Asks in a modal message dialog; true when the user confirms.
        /// </summary>
        public override bool ShowComfirmation(string message, string title)
        {
            MessageDialogService dialog = GetService<MessageDialogService>();
            dialog.Title = title;
            dialog.Message = message;
            _messageBox = new MessageDialog { DataContext = dialog, Owner = ActiveWindow };
            _messageBox.ShowDialog();
            return dialog.Result == MessageBoxResult.Yes;
        }

        public override void CloseMessageBox()
        {
            if (_messageBox != null)
            {
                _messageBox.Close();
                _messageBox = null;
            }
        }
        #endregion

        #region Windows and pages
        /// <summary>
        /// A window view opens over the active window; any other view opens as a dialog in the
        /// active window's DialogHost. A service without a view opens nothing.
        /// </summary>
        public override void OpenWindow(IServiceBase service, bool dialog)
        {
            DispatcherInvoke(() =>
            {
                ContentControl control = Container.GetWindow(service);
                if (control == null)
                {
                    return;
                }
                Window owner = ActiveWindow;
                Window window = control as Window;
                if (window != null)
                {
                    window.Owner = owner;
                    if (dialog)
                    {
                        window.ShowDialog();
                    }
                    else
                    {
                        window.Show();
                    }
                }
                else if (owner != null)
                {
                    DialogHost.OpenDialogCommand.Execute(control, owner.Content as IInputElement);
                }
            });
        }

        /// <summary>
        /// Shows the page of the service; a report without details hands over no service and
        /// opens nothing.
        /// </summary>
        public override void OpenPage(ServiceBase service)
        {
            if (service == null)
            {
                return;
            }
            DispatcherInvoke(() => Container.GetPage(service));
        }

        public override void CloseDialog(Guid id, object result = null)
        {
            DispatcherInvoke(() => Container.CloseDialog(id));
        }
        #endregion

        #region Printing
        /// <summary>
        /// Prints the item on the default printer with the container's template for its model type
        /// and the printing type.
        /// </summary>
        public override void Print(object item, PrintingType printingType)
        {
            DispatcherInvoke(() =>
            {
                // The data source hands out run-time subclasses of the model types; the template
                // is picked by the model type.
                Type type = item.GetType();
                while (type.Assembly.IsDynamic)
                {
                    type = type.BaseType;
                }
                ContentControl template = Container.GetPrintingControl(type, printingType);
                if (template == null)
                {
                    return;
                }
                template.DataContext = item;
                template.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                template.Arrange(new Rect(template.DesiredSize));
                template.UpdateLayout();
                new PrintDialog().PrintVisual(template, GetLocalText(type.FullName.Replace('.', '_')));
            });
        }
        #endregion

        #region Desktop
        public override void DispatcherInvoke(Action action)
        {
            Application.Current.Dispatcher.Invoke(action);
        }

        public override string OpenFileDialog(string filter)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter };
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        public override void CopyText(string text)
        {
            Clipboard.SetText(text);
        }

        /// <summary>
        /// The text of a key of Properties.Resources (e.g. ERP_Model_Sales_SalesOrder); a key
        /// without a text gives the key itself.
        /// </summary>
        public override string GetLocalText(string key)
        {
            return Properties.Resources.ResourceManager.GetString(key, Properties.Resources.Culture) ?? key;
        }

        public override void Shutdown()
        {
            DispatcherInvoke(() => Application.Current.Shutdown());
        }
        #endregion

        #region Licence and updates
        /// <summary>
        /// Asks the product server for the latest version and, when it is newer and the user
        /// agrees, downloads it; the downloaded package is installed by Deploy.Client.
        /// </summary>
        public override void CheckForUpdate()
        {
            DeploymentService.Clear();
            if (DeploymentService.GetProductInfo() == null)
            {
                ShowMessage("Sürüm bilgisi alınamadı.", MessageType.Warning);
                return;
            }
            if (!DeploymentService.AvailablePackage)
            {
                ShowMessage("Programınız güncel.");
                return;
            }
            if (ShowComfirmation(string.Format("Yeni sürüm bulundu ({0}). İndirilip kurulsun mu?", DeploymentService.LatestVersion), "Güncelleme"))
            {
                DeploymentService.DownloadPackage();
            }
        }

        /// <summary>
        /// Reads the licence account again, after a package was bought; the program then opens
        /// the product the account holds. Without a package the program keeps asking for payment.
        /// </summary>
        public void ActivatePackage()
        {
            AccountService account = ConfigurationService.AccountService;
            account.Load();
            if (account.PaymentRequired)
            {
                ShowMessage("Hesabınızda etkin bir paket bulunamadı. Paket satın alındıktan sonra tekrar deneyiniz.", MessageType.Warning);
                return;
            }
            ((App)Application.Current).ShowShell();
        }
        #endregion
    }
}
