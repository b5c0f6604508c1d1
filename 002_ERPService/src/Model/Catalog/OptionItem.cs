namespace ERP.Model.Catalog
{
    /// <summary>
    /// One option of an option group.
    /// </summary>
    public class OptionItem
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public bool IsDefault { get; set; }
    }
}
