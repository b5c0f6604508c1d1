using ERP.Model.Framework;
using PRISAREN.Client.Framework.Attributes;
using System;
using System.Collections.Generic;

namespace ERP.Model.Stock
{
    /// <summary>
    /// A move of stock to other shelf cells or packages, with its entries.
    /// </summary>
    public class StockTransfer
    {
        [PKProperty]
        public int Id { get; set; }
        public string Name { get; set; }
        public StockTransferStatus Status { get; set; }
        public DateTime? CompletedDate { get; set; }
        public List<StockTransferEntry> Entries { get; set; }
    }
}
