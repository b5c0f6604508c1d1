using ERP.Service.Framework;

namespace ERP.Service.Configuration
{
    /// <summary>
    /// The program's settings.
    /// </summary>
    public class ConfigurationService : ServiceBase
    {
        private AccountService _accountService;
        public AccountService AccountService
        {
            get
            {
                if (_accountService == null)
                {
                    _accountService = new AccountService();
                }
                return _accountService;
            }
        }
    }
}
