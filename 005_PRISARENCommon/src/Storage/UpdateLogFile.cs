/*
 * Adds flags for requested and completed delete and write to a log file; JsonIgnore keeps them out
 * of its serialized JSON.
 */
using PRISAREN.Common.Framework;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace PRISAREN.Common.Storage
{
    public class UpdateLogFile : LogFile
    {
        [JsonIgnore]
        public bool Delete { get; set; }

        [JsonIgnore]
        public bool Deleted { get; set; }

        [JsonIgnore]
        public bool Write { get; set; }

        [JsonIgnore]
        public bool Written { get; set; }
    }
}
