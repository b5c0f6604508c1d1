using System.Windows.Controls;

namespace ERP.UI.Catalog
{
    /// <summary>
    /// The product card, bound to a ProductService.
    /// </summary>
    public partial class Product : UserControl
    {
        public Product()
        {
            InitializeComponent();
        }
    }
}
