using System.Windows.Controls;

namespace ERP.UI.Sales
{
    /// <summary>
    /// A sales card, bound to a CardService.
    /// </summary>
    public partial class SalesCard : UserControl
    {
        public SalesCard()
        {
            InitializeComponent();
        }
    }
}
