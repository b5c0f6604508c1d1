/*
 * Code-behind for a WPF user control; the constructor loads the paired XAML before any other setup
 * runs.
 */
using ERP.Model.Sales;
using ERP.Service.Sales;
using ERP.UI.Framework;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Sales
{
    /// <summary>
    /// SalesCardCharge.xaml etkileşim mantığı
    /// </summary>
    public partial class SalesCardCharge : UserControl
    {
        public SalesCardCharge()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The base call must stay, because it raises the Initialized event for any handlers
        /// attached in XAML.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            
        }
    }
}
