/*
 * Lists stock schemes with StockSchemeService as the item service, under an Authentication
 * attribute naming two packages and the RayonManagement module, and reports that no item can be
 * deleted.
 */
using System.Windows;
using ERP.Model.Stock;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using PRISAREN.Client.Cache;

namespace ERP.Service.Stock
{
    [Authentication(AvailablePackages = "BD_B,BD_K", Modul = "RayonManagement")]
    public class StockSchemeCollectionService : CollectionServiceBase<StockScheme, StockSchemeService>
    {
        [Permission(Disabled = true)]
        public override bool CanBeDeletedItem
        {
            get
            {
                return false;
            }
        }
    }
}
