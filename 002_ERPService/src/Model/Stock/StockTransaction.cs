using ERP.Model.Framework;
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System;

namespace ERP.Model.Stock
{
    /// <summary>
    /// One stock movement. The line that caused it is kept by id (sales, purchasing, transfer or
    /// inventory check line).
    /// </summary>
    public class StockTransaction
    {
        [PKProperty]
        public int Id { get; set; }
        public int StockItemId { get; set; }

        [FKProperty(PropertyName = "StockItemId", AutoLoad = true)]
        [JsonIgnore]
        public StockItem StockItem { get; set; }

        public DateTime TransactionDate { get; set; }
        public TransactionType Type { get; set; }
        public decimal Amount { get; set; }
        public decimal StockAmount { get; set; }
        public decimal CurrentStockAmount { get; set; }
        public decimal TransactionPrice { get; set; }
        public decimal TotalPrice { get; set; }
        public int SalesOrderItemId { get; set; }
        public int PurchasingOrderItemId { get; set; }
        public int StockTransferEntryId { get; set; }
        public int InventoryCheckItemId { get; set; }
    }
}
