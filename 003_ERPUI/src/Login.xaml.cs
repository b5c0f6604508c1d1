using System.Windows;

namespace ERP.UI
{
    /// <summary>
    /// The login window, bound to the client's LoginService.
    /// </summary>
    public partial class Login : Window
    {
        public Login()
        {
            InitializeComponent();
        }
    }
}
