using ERP.Model.Purchasing;
using ERP.Model.Sales;
using ERP.Service.Sales;
using ERP.UI.Framework;
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Sales
{
    /// <summary>
    /// SalesCampaign.xaml etkileşim mantığı
    /// </summary>
    public partial class SalesCampaign : Window
    {
        public SalesCampaign()
        {
            // Builds the window from its XAML; named controls are unassigned before this call.
            InitializeComponent();
        }
    }
}
