using System;

namespace ERP.Model.Sales.Card
{
    /// <summary>
    /// A record of a card number change, with the old number and the balance at that time.
    /// </summary>
    public class CardChangeLog
    {
        public string ExCardNo { get; set; }
        public string ChangeReason { get; set; }
        public DateTime ChangeDate { get; set; }
        public decimal Balance { get; set; }
        public decimal CreditAmount { get; set; }
    }
}
