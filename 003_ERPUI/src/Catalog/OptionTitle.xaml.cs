using System.Windows.Controls;

namespace ERP.UI.Catalog
{
    /// <summary>
    /// The dialog of the Catalog.OptionTitleService, which has no members yet: its title and a close button.
    /// </summary>
    public partial class OptionTitle : UserControl
    {
        public OptionTitle()
        {
            InitializeComponent();
        }
    }
}
