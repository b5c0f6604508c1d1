namespace ERP.Service.Sales.Card
{
    using ERP.Model.Sales.Card;
    using ERP.Service.Framework;
    using ERP.Service.Framework.Attributes;

    /// <summary>
    /// List of card charges. Available only under the listed packages and the card operation
    /// module.
    /// </summary>
    [Authentication(AvailablePackages = "BD_K,BD_B", Modul = "SalesCardOperation")]
    public class CardChargeCollectionService : CollectionServiceBase<SalesCardCharge, CardChargeService>
    {
        /// <summary>
        /// Charges are never deleted: the card balances rest on them.
        /// </summary>
        [Permission(Disabled = true)]
        public override bool CanBeDeletedItem
        {
            get { return false; }
        }
    }
}
