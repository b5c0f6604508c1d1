using System.Windows.Controls;

namespace ERP.UI.Authentication
{
    /// <summary>
    /// The dialog of the Authentication.UserService, which has no members yet: its title and a close button.
    /// </summary>
    public partial class User : UserControl
    {
        public User()
        {
            InitializeComponent();
        }
    }
}
