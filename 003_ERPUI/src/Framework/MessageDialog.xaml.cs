using System.Windows;

namespace ERP.UI.Framework
{
    /// <summary>
    /// The confirm/reject box, bound to a MessageDialogService.
    /// </summary>
    public partial class MessageDialog : Window
    {
        public MessageDialog()
        {
            InitializeComponent();
        }
    }
}
