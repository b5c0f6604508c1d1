using ERP.Model.Framework;

namespace ERP.Model.Sales
{
    /// <summary>
    /// An amount paid with one payment type; a check keeps its payments as these.
    /// </summary>
    public class SalesPaymentBase
    {
        public decimal Amount { get; set; }
        public PaymentType PaymentType { get; set; }
    }
}
