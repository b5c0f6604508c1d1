using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;

namespace ERP.Model.Stock
{
    /// <summary>
    /// One entry of a stock transfer: an amount of a stock item moved to a new shelf cell, split
    /// into PackageCount units of another product when NewProductId is set.
    /// </summary>
    public class StockTransferEntry
    {
        [SequentialProperty]
        public int Id { get; set; }
        public int StockItemId { get; set; }

        [FKProperty(PropertyName = "StockItemId", AutoLoad = true)]
        [JsonIgnore]
        public StockItem StockItem { get; set; }

        public decimal Amount { get; set; }
        public bool Completed { get; set; }
        public int PackageCount { get; set; }
        public int NewProductId { get; set; }
        public string NewShelfCell { get; set; }
    }
}
