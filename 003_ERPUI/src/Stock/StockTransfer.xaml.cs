using System.Windows.Controls;

namespace ERP.UI.Stock
{
    /// <summary>
    /// A stock transfer, bound to a StockTransferService.
    /// </summary>
    public partial class StockTransfer : UserControl
    {
        public StockTransfer()
        {
            InitializeComponent();
        }
    }
}
