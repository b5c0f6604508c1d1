using ERP.Model.Purchasing;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;

namespace ERP.Service.Purchasing
{
    /// <summary>
    /// Purchasing returns cannot be deleted from this list.
    /// </summary>
    public class CanceledOrderCollectionService : CollectionServiceBase<PurchasingCanceledOrder, CanceledOrderService>
    {
        [Permission(Disabled = true)]
        public override bool CanBeDeletedItem
        {
            get { return false; }
        }
    }
}
