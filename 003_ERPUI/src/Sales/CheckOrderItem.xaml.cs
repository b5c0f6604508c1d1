using System.Windows.Controls;

namespace ERP.UI.Sales
{
    /// <summary>
    /// A line of a restaurant check with its options, bound to a CheckOrderItemService.
    /// </summary>
    public partial class CheckOrderItem : UserControl
    {
        public CheckOrderItem()
        {
            InitializeComponent();
        }
    }
}
