using PRISAREN.Client.Framework.Attributes;

namespace ERP.Model.Sales
{
    /// <summary>
    /// The part of a payment that goes to one sales order.
    /// </summary>
    public class SalesPaymentDetail
    {
        [SequentialProperty]
        public int Id { get; set; }
        public int SalesOrderId { get; set; }
        public decimal Amount { get; set; }
    }
}
