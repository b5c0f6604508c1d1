/*
 * Lists sales payments through the collection base, with deletion turned off, and also supplies
 * the customer list and the payment types next to the payments.
 */
using ERP.Service.Framework;
using PRISAREN.Client.Cache;
using System.Collections.Generic;
using ERP.Model.Sales;

namespace ERP.Service.Sales
{
    /// <summary>
    /// Ödeme koleksiyonu
    /// </summary>
    public class PaymentCollectionService : ERP.Service.Framework.CollectionServiceBase<SalesPayment, PaymentService>
    {
        [Service.Framework.Attributes.Permission(Disabled = true)]
        public override bool CanBeDeletedItem
        {
            get
            {
                // Payments cannot be deleted from this list, whatever item is selected.
                return false;
            }
        }

        PRISAREN.Client.Cache.DataList<Customer> _customers;
        /// <summary>
        /// müşteri
        /// </summary>
        public PRISAREN.Client.Cache.DataList<Customer> Customers
        {
            get
            {
                if(_customers == null)
                {
                    // Loaded on the first read with a null filter and reused afterwards.
                    _customers = DataSource.Customers.GetItems(null);
                }
                return _customers;
            }
        }

        /// <summary>
        /// Ödeme tipleri
        /// </summary>
        public System.Collections.Generic.List<Model.Framework.PaymentType> PaymentTypes
        {
            get
            {
                return DataSource.PaymentTypes;
            }
        }
    }
}
