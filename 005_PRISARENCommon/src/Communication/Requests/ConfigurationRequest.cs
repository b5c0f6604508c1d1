using PRISAREN.Common.Configuration;
using System.Collections.Generic;

namespace PRISAREN.Common.Communication.Requests
{
    /// <summary>
    /// Request that sets a collection's indexes, sequential properties and foreign keys.
    /// </summary>
    public class ConfigurationRequest : CollectionRequestBase
    {
        /// <summary>
        /// ایندکس های تعریف شده
        /// </summary>
        public List<IndexDefinition> IndexDefinitions { get; set; }
        /// <summary>
        /// پراپرتی های دارای مقدار خودافزا
        /// </summary>
        public List<string> SequentialProperties { get; set; }
        /// <summary>
        /// Foreign key definitions of the collection.
        /// </summary>
        public List<FkDefinition> FkDefinitions { get; set; }
    }
}
