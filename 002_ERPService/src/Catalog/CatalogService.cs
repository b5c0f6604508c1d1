using ERP.Model.Catalog;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// The catalog page (its lists of products and categories) and the catalog values that the
    /// order screens read.
    /// </summary>
    public class CatalogService : ServiceBase
    {
        /// <summary>
        /// The catalog page of the sales product's side menu is usable.
        /// </summary>
        [Permission(AvailablePackages = "BD_A,BD_B,BD_K")]
        public bool Enabled { get { return ActionAllowed(); } }

        private ProductCollectionService _productCollection;
        public ProductCollectionService ProductCollection
        {
            get
            {
                if (_productCollection == null)
                {
                    _productCollection = Client.GetService<ProductCollectionService>();
                    _productCollection.Dataset = DataSource.Products;
                }
                return _productCollection;
            }
        }

        private CategoryCollectionService _categoryCollection;
        public CategoryCollectionService CategoryCollection
        {
            get
            {
                if (_categoryCollection == null)
                {
                    _categoryCollection = Client.GetService<CategoryCollectionService>();
                    _categoryCollection.Dataset = DataSource.Categories;
                }
                return _categoryCollection;
            }
        }

        public override void ResetDataSource()
        {
            base.ResetDataSource();
            _productCollection = null;
            _categoryCollection = null;
            OnPropertyChanged("ProductCollection");
            OnPropertyChanged("CategoryCollection");
        }

        private QuantityType _defaultQuantityType;
        /// <summary>
        /// Quantity type of a line that has no product yet: counted in whole units, one by default,
        /// and changeable.
        /// </summary>
        public QuantityType DefaultQuantityType
        {
            get
            {
                if (_defaultQuantityType == null)
                {
                    _defaultQuantityType = new QuantityType { UpdateQuantity = true, IsInteger = true, DefaultValue = 1 };
                }
                return _defaultQuantityType;
            }
        }
    }
}
