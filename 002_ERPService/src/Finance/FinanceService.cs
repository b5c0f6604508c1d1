/*
 * A finance service that creates its debit-account collection service lazily from Client on the
 * first read. It binds that service to DataSource.BasicDebitAccounts and gives it a filter built
 * on the service's own Firms. ResetDataSource drops the cached instance so the next read builds a
 * fresh one. Enabled reads through the property, so reading it also triggers that creation.
 */
using ERP.Service.Framework;
using ERP.Model;

namespace ERP.Service.Finance
{
    public class FinanceService : ServiceBase
    {
        private BasicDebitAccountCollectionService _basicDebitAccountCollection;
        public BasicDebitAccountCollectionService BasicDebitAccountCollection
        {
            get
            {
                if (_basicDebitAccountCollection == null)
                {
                    _basicDebitAccountCollection = Client.GetService<BasicDebitAccountCollectionService>();
                    _basicDebitAccountCollection.Dataset = DataSource.BasicDebitAccounts;
                    // The filter is built after the service exists, because it reads that
                    // service's Firms.
                    _basicDebitAccountCollection.FilterContext = new BasicDebitAccountFilters { FirmSource = _basicDebitAccountCollection.Firms };
                }
                return _basicDebitAccountCollection;
            }
        }

        public override void ResetDataSource()
        {
            base.ResetDataSource();
            _basicDebitAccountCollection = null;
            // Raising the change notice lets listeners re-read the property, and that read
            // rebuilds the collection against the reset data source.
            OnPropertyChanged("BasicDebitAccountCollection");
        }

        public bool Enabled => BasicDebitAccountCollection.Enabled;
    }
}
