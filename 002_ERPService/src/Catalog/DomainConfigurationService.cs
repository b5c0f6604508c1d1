using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// The domain's definitions page (halls, menu and customer definitions) and the switches of
    /// the licence modules that the screens and reports ask for.
    /// </summary>
    public class DomainConfigurationService : ServiceBase
    {
        #region Permissions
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
    }
}
