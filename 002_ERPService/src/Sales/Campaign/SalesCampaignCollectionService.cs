using ERP.Model.Sales.Campaign;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;

namespace ERP.Service.Sales.Campaign
{
    /// <summary>
    /// List of campaigns, from which SalesCampaignService windows are opened.
    /// </summary>
    [Authentication(Modul = "CampaignManagement")]
    public class SalesCampaignCollectionService : CollectionServiceBase<SalesCampaign, SalesCampaignService>
    {
    }
}
