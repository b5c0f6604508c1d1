/*
 * A purchase return shaped as IOrder<PurchasingOrderItem>, so order services read and write its
 * status, lines and totals; the firm is resolved from FirmId and left out of JSON.
 */
using ERP.Model.Framework;
using ERP.Service.Framework;
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System;
using System.Collections.Generic;

namespace ERP.Model.Purchasing
{
    /// <summary>
    /// A return of purchased goods, with the bill it refers to.
    /// </summary>
    public class PurchasingCanceledOrder : IOrder<PurchasingOrderItem>
    {
        /// <summary>
        /// Unlike PurchasingOrder, a return has only this key and no sequential order number.
        /// </summary>
        [PKProperty]
        public int Id { get; set; }
        public string BillNo { get; set; }
        public DateTime Date { get; set; }
        public int FirmId { get; set; }

        [FKProperty(PropertyName = "FirmId", AutoLoad = true)]
        [JsonIgnore]
        public Firm Firm { get; set; }

        public OrderStatus Status { get; set; }
        public List<PurchasingOrderItem> OrderItems { get; set; }
        public decimal Price { get; set; }
        public decimal TotalDiscount { get; set; }
        public decimal TotalPrice { get; set; }
        public decimal TotalTaxAmount { get; set; }
    }
}
