using System.Windows;

namespace ERP.UI
{
    /// <summary>
    /// Shown instead of the main window while the licence account requires payment; bound to the
    /// container, whose UpgradeCommand activates a bought package.
    /// </summary>
    public partial class PaymentRequired : Window
    {
        public PaymentRequired()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
