using System.Windows.Controls;

namespace ERP.UI.Catalog.Migration
{
    /// <summary>
    /// The dialog of the Catalog.Migration.CatalogUploadService, which has no members yet: its title and a close button.
    /// </summary>
    public partial class CatalogDataImport : UserControl
    {
        public CatalogDataImport()
        {
            InitializeComponent();
        }
    }
}
