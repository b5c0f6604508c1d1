using System.Windows.Controls;

namespace ERP.UI.Catalog
{
    /// <summary>
    /// The dialog of the Catalog.MenuItemService, which has no members yet: its title and a close button.
    /// </summary>
    public partial class MenuItem : UserControl
    {
        public MenuItem()
        {
            InitializeComponent();
        }
    }
}
