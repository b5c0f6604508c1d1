/*
 * Edits one payment detail line. Amount reads and writes straight through to Item, and setting
 * Order stores the order's Id on the item, so Item must be assigned before Order or Amount is
 * used.
 */
using ERP.Model.Catalog;
using ERP.Service.Framework;

namespace ERP.Service.Sales
{
    /// <summary>
    /// Ödeme Detayların entity ve datasources  aktarılan
    /// </summary>
    public class PaymentDetailService : ERP.Service.Framework.ServiceBase
    {
    
        ERP.Model.Sales.SalesPaymentDetail _item;
        
        /// <summary>
        /// Ödeme
        /// </summary>
        public ERP.Model.Sales.SalesPaymentDetail Item
        {
            get
            {
                return _item;
            }
            set
            {
                _item = value;
                OnPropertyChanged(nameof(Item));
            }
        }

        ERP.Model.Sales.SalesOrder _order;
        public ERP.Model.Sales.SalesOrder Order
        {
            get
            {
                return _order;
            }
            set
            {
                _order = value;
                // A null order stores 0 as SalesOrderId; an order with Id 42 stores 42.
                this.Item.SalesOrderId = _order != null ? _order.Id : 0;
            }
        }

        /// <summary>
        /// Miktar
        /// </summary>
        public decimal Amount
        {
            get
            {
                return Item.Amount;
            }
            set
            {
                // No local copy is kept, so the change lands on the entity at once.
                Item.Amount = value;
            }
        }

    }
}
