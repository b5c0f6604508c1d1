using ERP.Model.Catalog;
using ERP.Model.Sales.Campaign;
using ERP.Service.Framework;
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;

namespace ERP.Model.Sales
{
    /// <summary>
    /// A line of a sales or return order. On a return line OrderItemId is the sold line.
    /// </summary>
    public class SalesOrderItem : IOrderItem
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
        public DiscountItem DiscountItem { get; set; }
        public string ShelfCell { get; set; }

        /// <summary>
        /// Amount that may still be returned.
        /// </summary>
        public decimal RemainingAmount { get; set; }
        public int? OrderItemId { get; set; }
    }
}
