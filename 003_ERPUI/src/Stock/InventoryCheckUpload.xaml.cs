using System.Windows.Controls;

namespace ERP.UI.Stock
{
    /// <summary>
    /// Loads a stock count from an Excel or CSV file, bound to an InventoryCheckUploadService.
    /// </summary>
    public partial class InventoryCheckUpload : UserControl
    {
        public InventoryCheckUpload()
        {
            InitializeComponent();
        }
    }
}
