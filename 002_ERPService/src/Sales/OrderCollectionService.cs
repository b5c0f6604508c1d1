/*
 * Lists sales orders through the collection base, with deletion turned off, and also supplies the
 * customer list and the order statuses next to the orders.
 */
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using PRISAREN.Client.Cache;
using System.Collections.Generic;
using ERP.Model.Sales;

namespace ERP.Service.Sales
{
    [Authentication(AvailablePackages = "BD_A,BD_B,BD_K")]
    public class OrderCollectionService : CollectionServiceBase<SalesOrder, SalesOrderService>
    {
        [Service.Framework.Attributes.Permission(Disabled = true)]
        public override bool CanBeDeletedItem
        {
            get
            {
                // Orders cannot be deleted from this list, whatever item is selected.
                return false;
            }
        }

        PRISAREN.Client.Cache.DataList<Customer> _customers;
        /// <summary>
        /// Müşteriler
        /// </summary>
        public PRISAREN.Client.Cache.DataList<Customer> Customers
        {
            get
            {
                if(_customers == null)
                {
                    // Fetched on the first read with a null filter and kept for later reads.
                    _customers = DataSource.Customers.GetItems(null);
                }
                return _customers;
            }
        }

        /// <summary>
        /// Sipariş durumları
        /// </summary>
        public System.Collections.Generic.List<Model.Framework.OrderStatus> OrderStatuses
        {
            get
            {
                // Not cached here; each read returns what the data source currently holds.
                return DataSource.OrderStatuses;
            }
        }
    }
}
