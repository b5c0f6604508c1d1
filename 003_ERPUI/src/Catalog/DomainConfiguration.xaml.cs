using System.Windows.Controls;

namespace ERP.UI.Catalog
{
    /// <summary>
    /// The definitions page of the restaurant product, bound to the DomainConfigurationService.
    /// </summary>
    public partial class DomainConfiguration : UserControl
    {
        public DomainConfiguration()
        {
            InitializeComponent();
        }
    }
}
