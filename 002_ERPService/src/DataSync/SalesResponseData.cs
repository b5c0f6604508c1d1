/*
 * A sales response payload that holds order reference items and an optional version. Its RefItem
 * has the same shape as the catalog one but is a separate type.
 */
using System;

namespace ERP.Service.DataSync
{
    public class SalesResponseData
    {
        public SalesResponseData.RefItem[] Orders { get; set; }

        public DateTime? Version { get; set; }

        public class RefItem
        {
            public int? id { get; set; }
            public int mid { get; set; }
            public DateTime? Version { get; set; }   
        }
    }
}
