/*
 * Code-behind for a WPF user control whose constructor builds the control's content from its
 * paired XAML markup.
 */
using ERP.Model.Sales;
using ERP.UI.Framework;
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Sales
{
    /// <summary>
    /// Sales.xaml etkileşim mantığı
    /// </summary>
    public partial class Sales : UserControl
    {
        public Sales()
        {
            InitializeComponent();
        }
    }
}
