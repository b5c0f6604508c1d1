namespace ERP.Model.Catalog
{
    /// <summary>
    /// One option of an option group. A check line stores its chosen options as copies, so two
    /// options are equal when they have the same name, amount and price.
    /// </summary>
    public class OptionItem
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public bool IsDefault { get; set; }

        public override bool Equals(object obj)
        {
            var item = obj as OptionItem;
            return item != null && item.Name == Name && item.Amount == Amount && item.Price == Price;
        }

        public override int GetHashCode()
        {
            return (Name ?? string.Empty).GetHashCode() ^ Amount.GetHashCode() ^ Price.GetHashCode();
        }
    }
}
