/*
 * Adds update content and a Replace flag to a search request; UpdateResponse treats an empty
 * UpdatePart as invalid.
 */
using PRISAREN.Common.Cahcing;

namespace PRISAREN.Common.Communication.Requests
{
    public class UpdateRequest : SearchRequestBase
    {
        public string UpdatePart { get; set; }
        public bool Replace { get; set; }
    }
}
