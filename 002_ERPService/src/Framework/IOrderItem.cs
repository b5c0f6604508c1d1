namespace ERP.Service.Framework
{
    /// <summary>
    /// An order line as OrderItemService reads and writes it.
    /// </summary>
    public interface IOrderItem
    {
        int Id { get; set; }
        decimal Price { get; set; }
        decimal Amount { get; set; }
        decimal DiscountAmount { get; set; }
        decimal NetPrice { get; set; }
        decimal TotalPrice { get; set; }
        decimal TaxAmount { get; set; }
        decimal TotalDiscount { get; set; }
    }
}
