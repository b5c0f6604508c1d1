using System;

namespace PRISAREN.Common.Communication.Requests
{
    /// <summary>
    /// کلاس درخواست های عمومی جمع آوری شده
    /// </summary>
    public class CollectionRequestBase : RequestBase
    {
        /// <summary>
        /// کد تراکنش
        /// </summary>
        public Guid? TransactionId { get; set; }
        /// <summary>
        /// نام کالکشن
        /// </summary>
        public string CollectionName { get; set; }
    }
}
