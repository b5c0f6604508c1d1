/*
 * A response payload that returns reference items for products, categories and measure types,
 * along with an optional version timestamp.
 */
using System;

namespace ERP.Service.DataSync
{
    public class CatalogItemsResponseData
    {
        public RefItem[] Products { get; set; }
        public RefItem[] Categories { get; set; } 
        public RefItem[] MeasureTypes { get; set; } 
        
        public DateTime? Version { get; set; }

        public class RefItem
        {
            /// <summary>
            /// The id is nullable while mid is a plain int, so an item can come back with no id,
            /// but mid always has a value (0 by default).
            /// </summary>
            public int? id { get; set; }
            public int mid { get; set; }
            public DateTime? Version { get; set; }   
        }
    }
}
