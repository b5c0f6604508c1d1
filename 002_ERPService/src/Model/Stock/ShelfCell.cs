namespace ERP.Model.Stock
{
    /// <summary>
    /// One cell of a shelf layout, built in memory from the layouts and not stored. Stock records
    /// keep its Code.
    /// </summary>
    public class ShelfCell
    {
        public StockScheme StockScheme { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }

        /// <summary>
        /// Layout code, column and row, for example "A-3-2" for column 3, row 2 of layout "A".
        /// </summary>
        public string Code
        {
            get { return $"{StockScheme?.Code}-{Column}-{Row}"; }
        }
    }
}
