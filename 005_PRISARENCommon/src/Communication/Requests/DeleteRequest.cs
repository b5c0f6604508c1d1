using PRISAREN.Common.Cahcing;
using PRISAREN.Common.Operation;

namespace PRISAREN.Common.Communication.Requests
{
    /// <summary>
    /// درخواست حذف عناصر از کالکشن
    /// </summary>
    public class DeleteRequest : SearchRequestBase
    {
    }
}
