/*
 * A request payload that pairs an account id and an optional version with a list of reference
 * items, reusing the catalog response's RefItem type.
 */
using System;
using System.Collections.Generic;

namespace ERP.Service.DataSync
{
    public class ProductRefRequestData
    {
        public Guid AccountId { get; set; }
        public DateTime? Version { get; set; }
        public List<CatalogItemsResponseData.RefItem> Items { get; set; }
    }
}
