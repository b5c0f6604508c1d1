/*
 * Code-behind for a WPF user control; the constructor builds its content from the paired XAML
 * markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Sales
{
    /// <summary>
    /// Customer.xaml etkileşim mantığı
    /// </summary>
    public partial class Customer : UserControl
    {
        public Customer()
        {
            InitializeComponent();
        }
    }
}
