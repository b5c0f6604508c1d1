using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System;
using System.Collections.Generic;

namespace ERP.Model.Sales
{
    /// <summary>
    /// A payment taken from a customer, split over the orders it pays by its details.
    /// </summary>
    public class SalesPayment : SalesPaymentBase
    {
        [PKProperty]
        public int Id { get; set; }
        public int CustomerId { get; set; }

        [FKProperty(PropertyName = "CustomerId", AutoLoad = true)]
        [JsonIgnore]
        public Customer Customer { get; set; }

        public DateTime Date { get; set; }
        public bool Paid { get; set; }
        public decimal RemainingAmount { get; set; }
        public List<SalesPaymentDetail> PaymentDetails { get; set; }
    }
}
