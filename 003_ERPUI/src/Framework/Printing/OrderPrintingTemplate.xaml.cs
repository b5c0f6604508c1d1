using System.Windows.Controls;

namespace ERP.UI.Framework.Printing
{
    /// <summary>
    /// The bill of a sales order; the container sets its title, footer, width and margin.
    /// </summary>
    public partial class OrderPrintingTemplate : UserControl
    {
        public OrderPrintingTemplate()
        {
            InitializeComponent();
        }
    }
}
