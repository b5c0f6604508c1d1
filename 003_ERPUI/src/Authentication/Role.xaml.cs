using System.Windows.Controls;

namespace ERP.UI.Authentication
{
    /// <summary>
    /// The dialog of the Authentication.RoleService, which has no members yet: its title and a close button.
    /// </summary>
    public partial class Role : UserControl
    {
        public Role()
        {
            InitializeComponent();
        }
    }
}
