namespace ERP.Service.Stock
{
    using PRISAREN.Client.Cache;

    /// <summary>
    /// Filters for the stock item list. Each filter is created and registered on first access, so
    /// only filters the view touches are added to the context.
    /// </summary>
    public class StockItemFilters : FilterContext
    {
        private TextFilter _name;

        /// <summary>
        /// Products whose name starts with the text typed.
        /// </summary>
        public TextFilter Name
        {
            get
            {
                if (_name == null)
                {
                    _name = new TextFilter { FieldName = "ProductId.Name", FilterType = FilterType.Like, ValueSuffix = FilterBase.LikeChar };
                    AddFilter(_name);
                }
                return _name;
            }
        }

        private TextFilter _shelfCell;

        /// <summary>
        /// Shelf cells whose code starts with the text typed, so a layout code lists all its cells.
        /// </summary>
        public TextFilter ShelfCell
        {
            get
            {
                if (_shelfCell == null)
                {
                    _shelfCell = new TextFilter { FieldName = "ShelfCell", FilterType = FilterType.Like, ValueSuffix = FilterBase.LikeChar };
                    AddFilter(_shelfCell);
                }
                return _shelfCell;
            }
        }
    }
}
