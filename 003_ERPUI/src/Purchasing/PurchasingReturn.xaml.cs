/*
 * Code-behind for a WPF window; the constructor loads the paired XAML through InitializeComponent
 * and connects the elements that the markup names.
 */
using ERP.Model.Purchasing;
using ERP.Service.Purchasing;
using ERP.UI.Framework;
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Purchasing
{
    /// <summary>
    /// PurchasingReturn.xaml etkileşim mantığı
    /// </summary>
    public partial class PurchasingReturn : Window
    {
        public PurchasingReturn()
        {
            InitializeComponent();
        }
    }
}
