using System.Windows.Controls;

namespace ERP.UI.Stock
{
    /// <summary>
    /// The stock page, bound to the StockService.
    /// </summary>
    public partial class Stock : UserControl
    {
        public Stock()
        {
            InitializeComponent();
        }
    }
}
