using System.Windows.Controls;

namespace ERP.UI.Stock
{
    /// <summary>
    /// A stock count, bound to an InventoryCheckService.
    /// </summary>
    public partial class InventoryCheck : UserControl
    {
        public InventoryCheck()
        {
            InitializeComponent();
        }
    }
}
