using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Operation;

namespace PRISAREN.Common.Communication.Requests
{
    /// <summary>
    /// درخواست جستجو در کالکشن
    /// </summary>
    public class SelectRequest : SearchRequestBase
    {
        /// <summary>
        /// زمان آخرین بروزسازی داده
        /// </summary>
        public long MaxDbTime { get; set; }
    }
}
