using ERP.Model.Sales;
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System.Collections.Generic;

namespace ERP.Model.Sales.Card
{
    /// <summary>
    /// A customer's sales card; CreditAmount is how far its balance may go below zero.
    /// </summary>
    public class SalesCard
    {
        [PKProperty]
        public int Id { get; set; }
        public string CardNo { get; set; }
        public string IdentityNo { get; set; }
        public int CustomerId { get; set; }

        [FKProperty(PropertyName = "CustomerId", AutoLoad = true)]
        [JsonIgnore]
        public Customer Customer { get; set; }

        public decimal CreditAmount { get; set; }
        public bool Active { get; set; }
        public List<CardChangeLog> ChangeLogs { get; set; }
    }
}
