using System.Windows.Controls;

namespace ERP.UI.Sales
{
    /// <summary>
    /// The restaurant sales page: halls, tables and the menu of the open check, bound to the CheckManagerService.
    /// </summary>
    public partial class CheckManager : UserControl
    {
        public CheckManager()
        {
            InitializeComponent();
        }
    }
}
