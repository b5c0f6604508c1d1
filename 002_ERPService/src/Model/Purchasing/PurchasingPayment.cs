using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System;

namespace ERP.Model.Purchasing
{
    /// <summary>
    /// A payment to a firm; Debit is what was still owed after it.
    /// </summary>
    public class PurchasingPayment
    {
        [PKProperty]
        public int Id { get; set; }
        public int FirmId { get; set; }

        [FKProperty(PropertyName = "FirmId", AutoLoad = true)]
        [JsonIgnore]
        public Firm Firm { get; set; }

        public DateTime Date { get; set; }
        public decimal Amount { get; set; }
        public decimal Debit { get; set; }
        public bool Paid { get; set; }
        public string Description { get; set; }
    }
}
