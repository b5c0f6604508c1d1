using System.Windows.Controls;

namespace ERP.UI.Catalog
{
    /// <summary>
    /// The dialog of the Catalog.BulkProductService, which has no members yet: its title and a close button.
    /// </summary>
    public partial class BulkProductUpdate : UserControl
    {
        public BulkProductUpdate()
        {
            InitializeComponent();
        }
    }
}
