using ERP.Service.Framework;
using System;
using System.IO;

namespace ERP.Tests.Service
{
    /// <summary>
    /// Each test gets a new database in a temporary working folder, and a host of its own.
    /// </summary>
    public abstract class ServiceTestBase : IDisposable
    {
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "erp-" + Guid.NewGuid().ToString("N"));

        protected ServiceTestBase()
        {
            Directory.CreateDirectory(_folder);
            Environment.CurrentDirectory = _folder;
            DataSourceFactory.GetInstance().DataBaseName = "erp" + Guid.NewGuid().ToString("N");
        }

        protected TestClientManager Client { get; } = new TestClientManager();

        protected ERPDataSource DataSource
        {
            get { return DataSourceFactory.GetInstance().DataSource; }
        }

        /// <summary>
        /// The test's own call gives the host a licence account: the tests begin behind the check.
        /// </summary>
        protected void GiveAccount(string productCode, params string[] modules)
        {
            Client.ConfigurationService.AccountService.ProductCode = productCode;
            Client.ConfigurationService.AccountService.Modules.AddRange(modules);
        }

        protected T GetService<T>() where T : ServiceBase
        {
            return Client.GetService<T>();
        }

        public void Dispose()
        {
            DataSource.Close();
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(_folder, true);
        }
    }
}
