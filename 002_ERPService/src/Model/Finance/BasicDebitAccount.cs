using ERP.Model.Purchasing;
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System;

namespace ERP.Model.Finance
{
    /// <summary>
    /// An expense owed to a firm, and whether and when it was paid.
    /// </summary>
    public class BasicDebitAccount
    {
        [PKProperty]
        public int Id { get; set; }
        public int FirmId { get; set; }

        [FKProperty(PropertyName = "FirmId", AutoLoad = true)]
        [JsonIgnore]
        public Firm Firm { get; set; }

        public DateTime? Date { get; set; }
        public decimal Amount { get; set; }
        public bool Paid { get; set; }
        public DateTime? PaidDate { get; set; }
        public string Description { get; set; }
    }
}
