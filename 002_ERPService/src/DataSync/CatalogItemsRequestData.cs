/*
 * A request payload that carries an account id, catalog products, categories and measure types,
 * along with a flag and an optional version timestamp. Each nested class is a flat set of
 * properties with no logic, so none of their values are checked or linked here. A product holds
 * plain int values in measureType and category. Nothing in this class ties those values to the
 * category or measure type lists.
 */
using System;
using System.Collections.Generic;

namespace ERP.Service.DataSync
{
    public class CatalogItemsRequestData
    {
        public Guid AccountId { get; set; }
        public bool FullData { get; set; }
        public List<ProductData> Products { get; set; }
        public List<CategoryData> Categories { get; set; } 
        /// <summary>
        /// Like Products and Categories, this list has no initializer, so it stays null until it is
        /// assigned.
        /// </summary>
        public List<QuantityTypeData> MeasureTypes { get; set; } 
        
        /// <summary>
        /// Version is nullable, so a request may carry no timestamp at all.
        /// </summary>
        public DateTime? Version { get; set; }
        
        public class ProductData
        {
            public int id { get; set; }
            public int m_id { get; set; }
            public string name { get; set; }
            public string barcode { get; set; }
            public decimal price { get; set; }

            public int taxRate { get; set; }
            /// <summary>
            /// The taxRate and withoutTax values are set separately, and nothing here checks that
            /// they agree.
            /// </summary>
            public bool withoutTax { get; set; }

            public int measureType { get; set; }
            /// <summary>
            /// Категорія організації товарів
            /// </summary>
            public int category { get; set; }//Категория товара
        }
        
        public class CategoryData
        {
            public int id { get; set; }
            public int m_id { get; set; }
            public string code { get; set; }
            public string description { get; set; }
        }
        
        public class QuantityTypeData
        {
            public int id { get; set; }
            public int m_id { get; set; }

            public string code { get; set; }
            public string description { get; set; }
            public int defaultValue { get; set; }
            public bool quantityCanBeChanged { get; set; }
            public bool isInteger { get; set; }
            /// <summary>
            /// Together with codeLen, this looks like a start index and length into a code string.
            /// No range check is made in this class, so a negative or too-long value reaches
            /// whatever reads it.
            /// </summary>
            public int codeStartIndex { get; set; }
            public int codeLen { get; set; }
            public int quantityFormat { get; set; }
        }
    }
}
