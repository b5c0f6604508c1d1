namespace ERP.Service.Stock
{
    using ERP.Model.Stock;
    using ERP.Service.Framework;
    using ERP.Service.Framework.Attributes;

    /// <summary>
    /// Read-only list of stock items, the stock of each product per price, expiry date and shelf
    /// cell. Amounts change only through stock movements, so adding, editing and deleting are off.
    /// </summary>
    public class StockItemCollectionService : CollectionServiceBase<StockItem, EntityServiceBase<StockItem>>
    {
        #region Overrides
        [Permission(Disabled = true)]
        public override bool CanBeDeletedItem { get { return false; } }
        [Permission(Disabled = true)]
        public override bool CanBeAddNewItem { get { return false; } }
        [Permission(Disabled = true)]
        public override bool CanBeEditItem { get { return false; } }
        #endregion
    }
}
