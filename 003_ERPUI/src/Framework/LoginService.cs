using ERP.Service.Framework;
using System.Windows.Input;

namespace ERP.UI.Framework
{
    /// <summary>
    /// Model of the login window. The data holds no users or roles, so logging in confirms the
    /// licence account shown and goes on to the program; the account alone decides whether the
    /// program asks for a payment.
    /// </summary>
    public class LoginService : ServiceBase
    {
        private ICommand _loginCommand;

        public string AccountName
        {
            get { return Client.ConfigurationService.AccountService.AccountName; }
        }

        public bool PaymentRequired
        {
            get { return Client.ConfigurationService.AccountService.PaymentRequired; }
        }

        /// <summary>
        /// Stays false when the window is closed without logging in.
        /// </summary>
        public bool LoggedIn { get; private set; }

        public ICommand LoginCommand
        {
            get
            {
                if (_loginCommand == null)
                {
                    _loginCommand = new RelayCommand(p =>
                    {
                        LoggedIn = true;
                        Client.CloseDialog(Id);
                    });
                }
                return _loginCommand;
            }
        }

        protected override void Close()
        {
            Client.CloseDialog(Id);
        }
    }
}
