using ERP.Service.Framework;

namespace ERP.Service.Configuration
{
    /// <summary>
    /// The program's settings.
    /// </summary>
    public partial class ConfigurationService : ServiceBase
    {
        private SalesOrderConfigurationService _salesOrderConfiguration;
        public SalesOrderConfigurationService SalesOrderConfiguration
        {
            get
            {
                if (_salesOrderConfiguration == null)
                {
                    _salesOrderConfiguration = new SalesOrderConfigurationService();
                }
                return _salesOrderConfiguration;
            }
        }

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
