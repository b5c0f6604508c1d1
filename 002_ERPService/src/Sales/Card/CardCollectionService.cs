/*
 * List service for sales cards that forbids deletion and exposes the full customer list.
 */
namespace ERP.Service.Sales.Card
{
    using ERP.Model.Sales;
    using ERP.Model.Sales.Card;
    using ERP.Service.Framework;
    using ERP.Service.Framework.Attributes;
    using PRISAREN.Client.Cache;

    /// <summary>
    /// Deletion is switched off both by the false result and by the disabled permission on the
    /// property.
    /// </summary>
    [Authentication(AvailablePackages = "BD_K,BD_B", Modul = "SalesCardOperation")]
    public class CardCollectionService : CollectionServiceBase<SalesCard, CardService>
    {
        [Permission(Disabled = true)]
        public override bool CanBeDeletedItem
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Loaded once with a null filter on first read and then reused, so customers added later
        /// are not picked up by this property.
        /// </summary>
        private DataList<Customer> _customers;

        public DataList<Customer> Customers
        {
            get
            {
                if (_customers == null)
                {
                    _customers = DataSource.Customers.GetItems(null);
                }
                return _customers;
            }
        }
    }
}
