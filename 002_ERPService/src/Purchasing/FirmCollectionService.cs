using ERP.Model.Purchasing;
using ERP.Service.Framework;

namespace ERP.Service.Purchasing
{
    /// <summary>
    /// Firm list.
    /// </summary>
    public class FirmCollectionService : CollectionServiceBase<Firm, FirmService>
    {
    }
}
