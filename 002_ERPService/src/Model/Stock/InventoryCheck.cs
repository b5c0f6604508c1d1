/*
 * Data model of a stock count, with its status and type, its start and end dates, a nullable
 * approval date and its counted lines.
 */
using ERP.Model.Framework;
using PRISAREN.Client.Framework.Attributes;
using System;
using System.Collections.Generic;

namespace ERP.Model.Stock
{
    /// <summary>
    /// A stock count with its counted lines.
    /// </summary>
    public class InventoryCheck
    {
        [PKProperty]
        public int Id { get; set; }
        public string Name { get; set; }
        public InventoryCheckStatus Status { get; set; }
        public InventoryCheckType CheckType { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public DateTime? ApproveDate { get; set; }
        public List<InventoryCheckItem> Items { get; set; }
    }
}
