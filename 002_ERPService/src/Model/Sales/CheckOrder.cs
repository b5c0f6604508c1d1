/*
 * Data model of a restaurant check. It implements IOrder over CheckOrderItem lines, so it shares
 * the order contract with sales and return orders. It holds the check's status and totals, and
 * keeps its payments as plain SalesPaymentBase entries that carry only an amount and a payment
 * type.
 */
using ERP.Model.Framework;
using ERP.Service.Framework;
using PRISAREN.Client.Framework.Attributes;
using System;
using System.Collections.Generic;

namespace ERP.Model.Sales
{
    /// <summary>
    /// A restaurant check of one table, with its lines and payments.
    /// </summary>
    public class CheckOrder : IOrder<CheckOrderItem>
    {
        [PKProperty]
        public int Id { get; set; }
        /// <summary>
        /// OrderNo carries SequentialProperty while Id is the primary key, so the two are separate
        /// numbers.
        /// </summary>
        [SequentialProperty]
        public int OrderNo { get; set; }
        public DateTime Date { get; set; }
        public DateTime StartDate { get; set; }
        public OrderStatus Status { get; set; }
        public Account Account { get; set; }
        public List<SalesPaymentBase> Payments { get; set; }
        public List<CheckOrderItem> OrderItems { get; set; }
        public decimal Price { get; set; }
        public decimal TotalDiscount { get; set; }
        public decimal DiscountRate { get; set; }
        public decimal TotalPrice { get; set; }
        public decimal TotalTaxAmount { get; set; }
    }
}
