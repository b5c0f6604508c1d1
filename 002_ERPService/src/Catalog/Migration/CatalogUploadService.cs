using ERP.Service.Framework;

namespace ERP.Service.Catalog.Migration
{
    /// <summary>
    /// The service of the catalog import dialog. The screens' containers map it to its view; nothing in the
    /// services opens it or uses a member of it yet.
    /// </summary>
    public class CatalogUploadService : ServiceBase
    {
    }
}
