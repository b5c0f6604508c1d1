/*
 * Code-behind for a WPF user control; its constructor runs InitializeComponent, which loads the
 * paired XAML and connects the elements and handlers that the markup declares.
 */
using ERP.Model.Purchasing;
using ERP.Service.Purchasing;
using ERP.UI.Framework;
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Purchasing
{
    /// <summary>
    /// PurchasingPayment.xaml etkileşim mantığı
    /// </summary>
    public partial class PurchasingPayment : UserControl
    {
        public PurchasingPayment()
        {
            InitializeComponent();
        }
    }
}
