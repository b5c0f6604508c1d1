using ERP.Model.Catalog;
using ERP.Service.Framework;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// List of the restaurant's menu items (its products), from which MenuItemService windows are opened.
    /// </summary>
    public class MenuItemCollectionService : CollectionServiceBase<Product, MenuItemService>
    {
    }
}
