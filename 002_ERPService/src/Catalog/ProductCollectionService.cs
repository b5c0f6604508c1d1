using ERP.Model.Catalog;
using ERP.Service.Framework;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// List of products, from which ProductService windows are opened.
    /// </summary>
    public class ProductCollectionService : CollectionServiceBase<Product, ProductService>
    {
    }
}
