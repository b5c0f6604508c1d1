using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System;

namespace ERP.Model.Sales.Card
{
    /// <summary>
    /// A charge (top-up) of a sales card, kept in its own set.
    /// </summary>
    public class SalesCardCharge
    {
        [PKProperty]
        public int Id { get; set; }
        public int CardId { get; set; }

        [FKProperty(PropertyName = "CardId", AutoLoad = true)]
        [JsonIgnore]
        public SalesCard Card { get; set; }

        public DateTime Date { get; set; }
        public decimal Amount { get; set; }
    }
}
