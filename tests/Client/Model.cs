/*
 * Declares the entity classes a test client model is built from, and a data source that exposes
 * two of them as data sets. Keys, foreign keys, sequential values and whole-model loading are
 * marked with the framework's attributes rather than in code, and the data source passes the name
 * ShopDb to its base constructor.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PRISAREN.Client.Cache;
using PRISAREN.Client.Framework;
using PRISAREN.Client.Framework.Attributes;

namespace ERP.Tests.Client.Model
{
    public enum Kind
    {
        None,
        Retail,
        Wholesale
    }

    public class Customer
    {
        [PKProperty]
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Active { get; set; }
        public Kind Kind { get; set; }
        public List<int> Scores { get; set; }
        public List<string> Tags { get; set; }
    }

    public class Order
    {
        [PKProperty]
        public int Id { get; set; }
        public int CustomerId { get; set; }
        /// <summary>
        /// The attribute ties this navigation property to the CustomerId value above, and
        /// JsonIgnore keeps the loaded customer out of Newtonsoft.Json output, so a serialized
        /// order carries only the id.
        /// </summary>
        [FKProperty(PropertyName = "CustomerId", AutoLoad = true)]
        [JsonIgnore]
        public Customer Customer { get; set; }
        public int Quantity { get; set; }
        public decimal Total { get; set; }
        public DateTime Date { get; set; }
        public List<OrderLine> Lines { get; set; }
    }

    public class OrderLine
    {
        [SequentialProperty]
        public int Id { get; set; }
        public string Product { get; set; }
    }

    [EntityModel(LoadAllItems = true, LoadAllRelations = true)]
    public class Supplier
    {
        [PKProperty]
        public int Id { get; set; }
        public Contact Contact { get; set; }
    }

    public class Contact
    {
        [PKProperty]
        public int Id { get; set; }
    }

    public class ShopDataSource : DataSource
    {
        public ShopDataSource() : base("ShopDb")
        {
        }

        public DataSet<Customer> Customers { get; set; }
        public DataSet<Order> Orders { get; set; }
    }
}
