using System.Collections.Generic;

namespace ERP.Model.Catalog
{
    /// <summary>
    /// A group of options offered with a menu item, and how they are chosen and priced.
    /// </summary>
    public class OptionTitle
    {
        public string Name { get; set; }
        public bool MultipleSelect { get; set; }
        public bool PriceFactorIsMultiplier { get; set; }
        public bool IsAmount { get; set; }
        public bool IsFree { get; set; }
        public bool RoundPrice { get; set; }
        public bool IsMandatory { get; set; }
        public decimal FixPrice { get; set; }
        public List<OptionItem> Options { get; set; }
    }
}
