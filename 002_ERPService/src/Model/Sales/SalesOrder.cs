/*
 * Data model of a counter sale: an IOrder over SalesOrderItem lines, linked to a customer by
 * CustomerId. The Customer object is auto-loaded and kept out of JSON. The sale carries an
 * order-level DiscountItem next to the per-line DiscountItems.
 */
using ERP.Model.Framework;
using ERP.Model.Sales.Campaign;
using ERP.Service.Framework;
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System;
using System.Collections.Generic;

namespace ERP.Model.Sales
{
    /// <summary>
    /// A sale at the counter with its lines, payment type, customer and campaign discount.
    /// </summary>
    public class SalesOrder : IOrder<SalesOrderItem>
    {
        [PKProperty]
        public int Id { get; set; }
        /// <summary>
        /// OrderNo is numbered through SequentialProperty, apart from the primary key Id.
        /// </summary>
        [SequentialProperty]
        public int OrderNo { get; set; }
        public DateTime Date { get; set; }
        public OrderStatus Status { get; set; }
        public PaymentType PaymentType { get; set; }
        public int CustomerId { get; set; }

        [FKProperty(PropertyName = "CustomerId", AutoLoad = true)]
        [JsonIgnore]
        public Customer Customer { get; set; }

        /// <summary>
        /// Order-level campaign discount.
        /// </summary>
        public DiscountItem DiscountItem { get; set; }
        public List<SalesOrderItem> OrderItems { get; set; }
        public decimal Price { get; set; }
        public decimal TotalDiscount { get; set; }
        public decimal TotalPrice { get; set; }
        public decimal TotalTaxAmount { get; set; }
    }
}
