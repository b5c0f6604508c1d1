/*
 * Lists SalesCanceledOrder items, each opened through SalesReturnOrderService, and always refuses
 * deletion. The customer list is fetched from the data source on first access and then kept, while
 * OrderStatuses is read again on every access.
 */
using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using PRISAREN.Client.Cache;
using System.Collections.Generic;

namespace ERP.Service.Sales
{
    [Authentication(AvailablePackages = "BD_A,BD_B,BD_K")]
    public class ReturnOrderCollectionService : CollectionServiceBase<SalesCanceledOrder, SalesReturnOrderService>
    {
        [Permission(Disabled = true)]
        public override bool CanBeDeletedItem
        {
            get { return false; }
        }

        private DataList<Customer> _customers;

        public DataList<Customer> Customers
        {
            get
            {
                if (_customers == null)
                {
                    _customers = DataSource.Customers.GetItems();
                }
                return _customers;
            }
        }

        public List<OrderStatus> OrderStatuses
        {
            get { return DataSource.OrderStatuses; }
        }
    }
}
