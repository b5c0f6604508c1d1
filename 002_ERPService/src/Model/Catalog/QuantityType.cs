namespace ERP.Model.Catalog
{
    /// <summary>
    /// How a product is counted: whether the quantity may change, whether it is whole, and its
    /// default.
    /// </summary>
    public class QuantityType
    {
        public bool UpdateQuantity { get; set; }
        public bool IsInteger { get; set; }
        public decimal DefaultValue { get; set; }
    }
}
