/*
 * A catalog product as stored and bound: name, barcode, counting rules, price settings, sales
 * price and option groups, with its category resolved from the inherited CategoryId.
 */
using Newtonsoft.Json;
using PRISAREN.Client.Framework.Attributes;
using System.Collections.Generic;

namespace ERP.Model.Catalog
{
    /// <summary>
    /// A product or menu item of the catalog.
    /// </summary>
    public class Product : ProductBase
    {
        public string Name { get; set; }
        public string Barcode { get; set; }
        public QuantityType QuantityType { get; set; }
        public Price Price { get; set; }
        public decimal SalesPrice { get; set; }
        public List<OptionTitle> Options { get; set; }
        public bool IsFavoriteItem { get; set; }
        public int Order { get; set; }

        /// <summary>
        /// AutoLoad fills Category from CategoryId, and JsonIgnore keeps the object out of
        /// serialized data, which then carries only the id.
        /// </summary>
        [FKProperty(PropertyName = "CategoryId", AutoLoad = true)]
        [JsonIgnore]
        public Category Category { get; set; }
    }
}
