using ERP.Model.Catalog;
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System;

namespace ERP.Model.Stock
{
    /// <summary>
    /// One counted line of an inventory check; Difference is the count less the stock.
    /// </summary>
    public class InventoryCheckItem
    {
        [SequentialProperty]
        public int Id { get; set; }
        public int ProductId { get; set; }

        [FKProperty(PropertyName = "ProductId", AutoLoad = true)]
        [JsonIgnore]
        public Product Product { get; set; }

        public decimal Amount { get; set; }
        public decimal Difference { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string ShelfCell { get; set; }
    }
}
