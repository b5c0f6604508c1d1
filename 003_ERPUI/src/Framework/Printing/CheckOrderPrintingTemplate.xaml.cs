using System.Windows.Controls;

namespace ERP.UI.Framework.Printing
{
    /// <summary>
    /// The check of a restaurant table; the container sets its width and margin.
    /// </summary>
    public partial class CheckOrderPrintingTemplate : UserControl
    {
        public CheckOrderPrintingTemplate()
        {
            InitializeComponent();
        }
    }
}
