using ERP.Model.Catalog;
using System.Collections.Generic;

namespace ERP.Model.Sales
{
    /// <summary>
    /// The options chosen from one option group on a check line: Item for a single choice, Items
    /// for a multiple one.
    /// </summary>
    public class OptionInstance
    {
        public OptionTitle Title { get; set; }
        public OptionItem Item { get; set; }
        public List<OptionItem> Items { get; set; }
    }
}
