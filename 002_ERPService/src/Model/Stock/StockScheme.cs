using PRISAREN.Client.Framework.Attributes;

namespace ERP.Model.Stock
{
    /// <summary>
    /// A shelf layout of the warehouse: a grid of ColumnCount x RowCount cells at a position on the
    /// plan.
    /// </summary>
    public class StockScheme
    {
        [PKProperty]
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int ColumnCount { get; set; }
        public int RowCount { get; set; }
        public int XPosition { get; set; }
        public int YPosition { get; set; }
    }
}
