using System.Windows.Controls;

namespace ERP.UI.Finance
{
    /// <summary>
    /// The finance page, bound to the FinanceService.
    /// </summary>
    public partial class Finance : UserControl
    {
        public Finance()
        {
            InitializeComponent();
        }
    }
}
