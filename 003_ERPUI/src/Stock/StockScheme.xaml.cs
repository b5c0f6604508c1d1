using System.Windows.Controls;

namespace ERP.UI.Stock
{
    /// <summary>
    /// A shelf layout, bound to a StockSchemeService.
    /// </summary>
    public partial class StockScheme : UserControl
    {
        public StockScheme()
        {
            InitializeComponent();
        }
    }
}
