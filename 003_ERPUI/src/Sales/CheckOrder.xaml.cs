using System.Windows.Controls;

namespace ERP.UI.Sales
{
    /// <summary>
    /// A restaurant check: its lines, payments and commands, bound to a CheckOrderService.
    /// </summary>
    public partial class CheckOrder : UserControl
    {
        public CheckOrder()
        {
            InitializeComponent();
        }
    }
}
