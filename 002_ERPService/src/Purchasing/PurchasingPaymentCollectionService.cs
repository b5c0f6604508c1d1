using ERP.Model.Purchasing;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;

namespace ERP.Service.Purchasing
{
    /// <summary>
    /// Payments cannot be deleted from this list.
    /// </summary>
    public class PurchasingPaymentCollectionService : CollectionServiceBase<PurchasingPayment, PurchasingPaymentService>
    {
        [Permission(Disabled = true)]
        public override bool CanBeDeletedItem
        {
            get { return false; }
        }
    }
}
