using ERP.Model.Catalog;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// Catalog values that the order screens read.
    /// </summary>
    public class CatalogService : ServiceBase
    {
        /// <summary>
        /// The catalog page of the sales product's side menu is usable.
        /// </summary>
        [Permission(AvailablePackages = "BD_A,BD_B,BD_K")]
        public bool Enabled { get { return ActionAllowed(); } }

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
