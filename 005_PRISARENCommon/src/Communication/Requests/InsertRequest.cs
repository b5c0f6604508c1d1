using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Communication.Response;
using PRISAREN.Common.Operation;

namespace PRISAREN.Common.Communication.Requests
{
    /// <summary>
    /// درخواست افزودن عنصر به کالکشن
    /// </summary>
    public class InsertRequest : CollectionRequestBase
    {
        /// <summary>
        /// شماره شناسائی عنصر
        /// </summary>
        public int? Id { get; set; }
        /// <summary>
        /// لیست پارامترهای مورد استفاده
        /// </summary>
        public string ParameterCollection { get; set; }
        /// <summary>
        /// لیست داده های ذخیره سازی
        /// </summary>
        public string[] Data { get; set; }
    }

}
