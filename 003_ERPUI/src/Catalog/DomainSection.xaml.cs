using System.Windows.Controls;

namespace ERP.UI.Catalog
{
    /// <summary>
    /// The dialog of the Catalog.DomainSectionService, which has no members yet: its title and a close button.
    /// </summary>
    public partial class DomainSection : UserControl
    {
        public DomainSection()
        {
            InitializeComponent();
        }
    }
}
