/*
 * Record of one sales card movement. It is tied to its card by CardId and, optionally, to a sales
 * order by OrderId. The Card and Order objects are marked JsonIgnore, so only the ids are
 * serialized.
 */
using ERP.Model.Framework;
using ERP.Model.Sales;
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System;

namespace ERP.Model.Sales.Card
{
    /// <summary>
    /// A movement on a sales card: Balance before it and CurrentBalance after it.
    /// </summary>
    public class SalesCardTransaction
    {
        [PKProperty]
        public int Id { get; set; }
        public int CardId { get; set; }

        [FKProperty(PropertyName = "CardId")]
        [JsonIgnore]
        public SalesCard Card { get; set; }

        /// <summary>
        /// Null when the movement belongs to no order.
        /// </summary>
        public int? OrderId { get; set; }

        [FKProperty(PropertyName = "OrderId")]
        [JsonIgnore]
        public SalesOrder Order { get; set; }

        public DateTime TransactionDate { get; set; }
        public TransactionType Type { get; set; }
        public decimal Amount { get; set; }
        public decimal Balance { get; set; }
        public decimal CurrentBalance { get; set; }
    }
}
