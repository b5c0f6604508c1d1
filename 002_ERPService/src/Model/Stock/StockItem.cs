using ERP.Model.Catalog;
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System;

namespace ERP.Model.Stock
{
    /// <summary>
    /// Stock of one product at one price, expiration date and shelf cell.
    /// </summary>
    public class StockItem
    {
        [PKProperty]
        public int Id { get; set; }
        public int ProductId { get; set; }

        [FKProperty(PropertyName = "ProductId", AutoLoad = true)]
        [JsonIgnore]
        public Product Product { get; set; }

        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// Code of the shelf cell (ShelfCell.Code).
        /// </summary>
        public string ShelfCell { get; set; }
    }
}
