/*
 * Exposes a check-order collection service, created on first read with the check orders data set
 * and a new sales order filter, and forwards that service's Enabled flag.
 */
using ERP.Model.Sales;
using ERP.Service.Framework;
using ERP.Service.Sales;
using PRISAREN.Client;
using PRISAREN.Client.Cache;
using System.Windows;

namespace ERP.Service.Raports
{
    public class DomainRaportService : ServiceBase
    {
        private CheckOrderCollectionService _checkOrderCollection;
        public CheckOrderCollectionService CheckOrderCollection
        {
            get
            {
                if (_checkOrderCollection == null)
                {
                    _checkOrderCollection = Client.GetService<CheckOrderCollectionService>();
                    _checkOrderCollection.Dataset = DataSource.CheckOrders;
                    _checkOrderCollection.FilterContext = new SalesOrderFilters();
                }
                return _checkOrderCollection;
            }
        }

        /// <summary>
        /// Reading this creates and configures the collection service if it does not exist yet.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return CheckOrderCollection.Enabled;
            }
        }
    }
}
