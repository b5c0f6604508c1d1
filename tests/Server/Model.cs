/*
 * Minimal stored types for the server tests: a product keyed by Id with a list of parts whose Id
 * is sequential, and a data source named StoreDb that exposes the product set.
 */
using System.Collections.Generic;
using PRISAREN.Client.Cache;
using PRISAREN.Client.Framework;
using PRISAREN.Client.Framework.Attributes;

namespace ERP.Tests.Server.Model
{
    public class Product
    {
        [PKProperty]
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Price { get; set; }
        public List<ProductPart> Parts { get; set; }
    }

    public class ProductPart
    {
        [SequentialProperty]
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class StoreDataSource : DataSource
    {
        public StoreDataSource() : base("StoreDb")
        {
        }

        public DataSet<Product> Products { get; set; }
    }
}
