using System.Windows.Controls;

namespace ERP.UI.Configuration
{
    /// <summary>
    /// The settings page, bound to the ConfigurationService: program, bill, database, update and error report settings.
    /// </summary>
    public partial class Configuration : UserControl
    {
        public Configuration()
        {
            InitializeComponent();
        }
    }
}
