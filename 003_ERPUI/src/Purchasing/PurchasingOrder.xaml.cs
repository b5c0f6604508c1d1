/*
 * Code-behind for a WPF window; the constructor runs InitializeComponent, which loads the paired
 * XAML and connects the elements that the markup names.
 */
using ERP.Model.Purchasing;
using ERP.Service.Purchasing;
using ERP.UI.Framework;
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Purchasing
{
    /// <summary>
    /// PurchasingOrder.xaml etkileşim mantığı
    /// </summary>
    public partial class PurchasingOrder : Window
    {
        public PurchasingOrder()
        {
            InitializeComponent();
        }
    }
}
