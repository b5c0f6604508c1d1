using PRISAREN.Common.Cahcing;

namespace PRISAREN.Common.Communication.Requests
{
    /// <summary>
    /// Base of requests that match items by condition or, with GetById, by Id.
    /// </summary>
    public class SearchRequestBase : CollectionRequestBase
    {
        /// <summary>
        /// شرط درخواست
        /// </summary>
        public string Condition { get; set; }
        /// <summary>
        /// پارامترهای استفاده شده
        /// </summary>
        public string ParameterCollection { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// When set and Id is positive, the lookup goes by Id and the condition is not used.
        /// </summary>
        public bool GetById { get; set; }
    }
}
