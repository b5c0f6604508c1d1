using ERP.Service.Framework;

namespace ERP.Service.Raports
{
    /// <summary>
    /// The service of the sales trend report page (003 maps SalesTrendReport to it). Nothing in
    /// the services opens it or names any of its members.
    /// </summary>
    public class SalesTrendRaportService : ServiceBase
    {
    }
}
