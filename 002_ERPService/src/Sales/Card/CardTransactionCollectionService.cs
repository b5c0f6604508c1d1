/*
 * Lists the card transactions of the sales card module. The entity type is the plain
 * EntityServiceBase, and the add, edit and delete switches all return false. The list also offers
 * DataSource's transaction types.
 */
namespace ERP.Service.Sales.Card
{
    using System.Collections.Generic;
    using ERP.Model.Framework;
    using ERP.Model.Sales.Card;
    using ERP.Service.Framework;
    using ERP.Service.Framework.Attributes;

    /// <summary>
    /// Read-only list of card movements (charges and payments): adding, editing and deleting are
    /// switched off.
    /// </summary>
    [Authentication(AvailablePackages = "BD_K,BD_B", Modul = "SalesCardOperation")]
    public class CardTransactionCollectionService : CollectionServiceBase<SalesCardTransaction, EntityServiceBase<SalesCardTransaction>>
    {
        [Permission(Disabled = true)]
        public override bool CanBeDeletedItem { get { return false; } }
        [Permission(Disabled = true)]
        public override bool CanBeAddNewItem { get { return false; } }
        [Permission(Disabled = true)]
        public override bool CanBeEditItem { get { return false; } }

        /// <summary>
        /// The types are read from DataSource on every access.
        /// </summary>
        public List<TransactionType> TransactionTypes
        {
            get { return DataSource.TransactionTypes; }
        }
    }
}
