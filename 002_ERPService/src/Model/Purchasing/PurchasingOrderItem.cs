using ERP.Model.Catalog;
using ERP.Service.Framework;
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System;

namespace ERP.Model.Purchasing
{
    /// <summary>
    /// A line of a purchasing or purchasing return order. On a return line OrderItemId is the bought line.
    /// </summary>
    public class PurchasingOrderItem : IOrderItem
    {
        [SequentialProperty]
        public int Id { get; set; }
        public int ProductId { get; set; }

        [FKProperty(PropertyName = "ProductId", AutoLoad = true)]
        [JsonIgnore]
        public Product Product { get; set; }

        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal NetPrice { get; set; }
        public decimal TotalPrice { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalDiscount { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string ShelfCell { get; set; }

        /// <summary>
        /// Amount that may still be returned.
        /// </summary>
        public decimal RemainingAmount { get; set; }
        public int? OrderItemId { get; set; }
    }
}
