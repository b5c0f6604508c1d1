using ERP.Model.Purchasing;
using ERP.Model.Sales;
using ERP.Service.Purchasing;
using ERP.UI.Framework;
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Sales
{
    /// <summary>
    /// SalesReturnOrder.xaml etkileşim mantığı
    /// </summary>
    public partial class SalesReturnOrder : Window
    {
        public SalesReturnOrder()
        {
            // Builds the window from its XAML; named controls are unassigned before this call.
            InitializeComponent();
        }
    }
}
