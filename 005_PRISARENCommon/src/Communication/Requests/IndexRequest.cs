/*
 * Describes an index operation on a collection: name, key fields and uniqueness, with flags to
 * drop it, make it a bitmap index, refresh it or update statistics.
 */
using PRISAREN.Common.Configuration;
using System.Collections.Generic;

namespace PRISAREN.Common.Communication.Requests
{
    public class IndexRequest : CollectionRequestBase
    {
        public string IndexName { get; set; }
        public List<IndexKeyField> Fields { get; set; }
        public bool IsUnique { get; set; }
        public bool UpdateStatistics { get; set; }
        public bool DropIndex { get; set; }
        public bool BitmapIndex { get; set; }
        public bool Refresh { get; set; }
    }
}
