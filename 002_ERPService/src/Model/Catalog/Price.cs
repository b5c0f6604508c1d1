namespace ERP.Model.Catalog
{
    /// <summary>
    /// Price settings of a product: its tax, whether sales prices exclude tax, the purchasing
    /// price and the list price.
    /// </summary>
    public class Price
    {
        public TaxType TaxType { get; set; }
        public bool WithoutTax { get; set; }
        public decimal PurchasingPrice { get; set; }
        public decimal ListPrice { get; set; }
    }
}
