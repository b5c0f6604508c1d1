using System.Windows.Controls;

namespace ERP.UI.Catalog
{
    /// <summary>
    /// The catalog page, bound to the CatalogService.
    /// </summary>
    public partial class Catalog : UserControl
    {
        public Catalog()
        {
            InitializeComponent();
        }
    }
}
