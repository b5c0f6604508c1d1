/*
 * A sales request payload that carries an account id and a list of orders. Each order has a date,
 * a total price and its line items, and each item has a product id, an amount and a total.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ERP.Service.DataSync
{
    public class SalesRequestData
    {
        public Guid AccountId { get; set; }

        /// <summary>
        /// Newtonsoft skips this property when it serializes and deserializes, so MaxDate stays in
        /// memory and never travels in the JSON.
        /// </summary>
        [JsonIgnore]
        public DateTime? MaxDate { get; set; }
        
        public List<SalesOrderData> SalesOrder { get; set; }

        public class SalesOrderData
        {
            public int id { get; set; }
            public DateTime date { get; set; }

            public decimal totalPrice { get; set; }

            public IEnumerable<SalesOrderItemData> items { get; set; }
        }

        public class SalesOrderItemData
        {
            public int productId { get; set; }
            public decimal amount { get; set; }
            public decimal totalPrice { get; set; }
        }
    }
}
