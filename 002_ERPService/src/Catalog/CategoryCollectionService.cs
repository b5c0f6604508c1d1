using ERP.Model.Catalog;
using ERP.Service.Framework;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// List of categories, from which CategoryService windows are opened.
    /// </summary>
    public class CategoryCollectionService : CollectionServiceBase<Category, CategoryService>
    {
    }
}
