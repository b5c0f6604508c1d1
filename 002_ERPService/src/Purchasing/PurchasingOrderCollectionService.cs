/*
 * Lists purchasing orders, with PurchasingOrderService as the service for each item. Deleting is
 * switched off twice: by a disabled permission and by a fixed false. It also passes the data
 * source's order statuses straight through.
 */
using ERP.Model.Framework;
using ERP.Model.Purchasing;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using System.Collections.Generic;

namespace ERP.Service.Purchasing
{
    /// <summary>
    /// Purchasing orders cannot be deleted from this list.
    /// </summary>
    public class PurchasingOrderCollectionService : CollectionServiceBase<PurchasingOrder, PurchasingOrderService>
    {
        [Permission(Disabled = true)]
        public override bool CanBeDeletedItem
        {
            get { return false; }
        }

        public List<OrderStatus> OrderStatuses
        {
            get { return DataSource.OrderStatuses; }
        }
    }
}
