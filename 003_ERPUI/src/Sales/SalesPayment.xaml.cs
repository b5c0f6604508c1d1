using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Sales
{
    /// <summary>
    /// SalesPayment.xaml etkileşim mantığı
    /// </summary>
    public partial class SalesPayment : UserControl
    {
        public SalesPayment()
        {
            // Loads the XAML layout; named controls stay null until this runs.
            InitializeComponent();
        }
    }
}
