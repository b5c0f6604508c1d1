/*
 * Serves the definitions page. It offers three permission properties, each granted by the
 * attribute on it, and three lazily built list services for halls, menu items and categories. Each
 * list service is fetched from the client on first read, bound to a dataset of the current
 * DataSource and cached in its field. ResetDataSource clears the fields and raises property
 * changes, so the view reads the getters again and each list is rebuilt on the new source.
 */
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// The domain's definitions page (its lists of halls, menu items and categories) and the switches of
    /// the licence modules that the screens and reports ask for.
    /// </summary>
    public class DomainConfigurationService : ServiceBase
    {
        #region Permissions
        /// <summary>
        /// Granted when the attribute's package list accepts the account's product code; no module
        /// is required. The two properties below need only their module to be in the account's
        /// Modules.
        /// </summary>
        [Permission(AvailablePackages = "BD_D")]
        public bool Enabled { get { return ActionAllowed(); } }

        /// <summary>
        /// Sales cards (contactless card payments) are in use.
        /// </summary>
        [Permission(Modul = "SalesCardOperation")]
        public bool SalesCardOperation { get { return ActionAllowed(); } }

        /// <summary>
        /// The catalog is taken from the central catalog.
        /// </summary>
        [Permission(Modul = "CatalogIntegration")]
        public bool CatalogIntegration { get { return ActionAllowed(); } }
        #endregion

        #region Lists
        /// <summary>
        /// Null until first read, and null again after ResetDataSource.
        /// </summary>
        private DomainSectionCollectionService _sectionCollection;
        public DomainSectionCollectionService SectionCollection
        {
            get
            {
                if (_sectionCollection == null)
                {
                    _sectionCollection = Client.GetService<DomainSectionCollectionService>();
                    _sectionCollection.Dataset = DataSource.Sections;
                }
                return _sectionCollection;
            }
        }

        private MenuItemCollectionService _menuItemCollection;
        public MenuItemCollectionService MenuItemCollection
        {
            get
            {
                if (_menuItemCollection == null)
                {
                    _menuItemCollection = Client.GetService<MenuItemCollectionService>();
                    // Menu items are the Products dataset, the same one CatalogService's product
                    // list uses, but they open MenuItemService windows instead of ProductService
                    // ones.
                    _menuItemCollection.Dataset = DataSource.Products;
                }
                return _menuItemCollection;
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
            _sectionCollection = null;
            _menuItemCollection = null;
            _categoryCollection = null;
            // Raised only after all three fields are cleared, so each getter the view calls builds
            // its list from the current DataSource.
            OnPropertyChanged("SectionCollection");
            OnPropertyChanged("MenuItemCollection");
            OnPropertyChanged("CategoryCollection");
        }
        #endregion
    }
}
