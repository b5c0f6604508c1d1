using System;

namespace ERP.Model.Purchasing
{
    /// <summary>
    /// One planned payment of a purchasing order.
    /// </summary>
    public class PurchasingPaymentPlan
    {
        public decimal Amount { get; set; }
        public DateTime Date { get; set; }
        public bool Paid { get; set; }
        public DateTime? PaidDate { get; set; }
    }
}
