namespace ERP.Model.Sales.Campaign
{
    /// <summary>
    /// A campaign discount for a product or a category, and, once applied to an order or a line,
    /// its total.
    /// </summary>
    public class DiscountItem
    {
        public int CampaignId { get; set; }
        public int ProductId { get; set; }
        public int? CategoryId { get; set; }
        public decimal MinAmount { get; set; }
        public decimal Discount { get; set; }
        public decimal DiscountRate { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TotalDiscount { get; set; }
    }
}
