using ERP.Model.Catalog;
using ERP.Service.Framework;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// Ürün kartı: the product window that the order screens open for a new product.
    /// </summary>
    public class ProductService : EntityServiceBase<Product>
    {
    }
}
