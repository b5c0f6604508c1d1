using System.Windows.Controls;

namespace ERP.UI.Catalog
{
    /// <summary>
    /// The dialog of the Catalog.CategoryService, which has no members yet: its title and a close button.
    /// </summary>
    public partial class Category : UserControl
    {
        public Category()
        {
            InitializeComponent();
        }
    }
}
