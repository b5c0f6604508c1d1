/*
 * Data model of one check line, an IOrderItem whose menu item is a catalog Product loaded through
 * MenuItemId. The line keeps its own OrderStatus, so each line can be at a different stage than
 * the check. Its option choices are kept as a list of OptionInstance.
 */
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Service.Framework;
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System.Collections.Generic;

namespace ERP.Model.Sales
{
    /// <summary>
    /// A line of a check: a menu item with its chosen options and its kitchen status.
    /// </summary>
    public class CheckOrderItem : IOrderItem
    {
        /// <summary>
        /// Id is marked SequentialProperty rather than PKProperty, as on the other order lines.
        /// </summary>
        [SequentialProperty]
        public int Id { get; set; }
        public int MenuItemId { get; set; }

        [FKProperty(PropertyName = "MenuItemId", AutoLoad = true)]
        [JsonIgnore]
        public Product MenuItem { get; set; }

        public OrderStatus Status { get; set; }
        public List<OptionInstance> Options { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal NetPrice { get; set; }
        public decimal TotalPrice { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalDiscount { get; set; }
    }
}
