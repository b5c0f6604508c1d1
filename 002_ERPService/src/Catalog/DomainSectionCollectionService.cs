using ERP.Model.Sales;
using ERP.Service.Framework;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// List of the restaurant's halls, from which DomainSectionService windows are opened.
    /// </summary>
    public class DomainSectionCollectionService : CollectionServiceBase<DomainSection, DomainSectionService>
    {
    }
}
