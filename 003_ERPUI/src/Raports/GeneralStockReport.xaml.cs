/*
 * Code-behind for a WPF user control whose constructor builds the control's content from its
 * paired XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Raports
{
    /// <summary>
    /// GeneralStockReport.xaml etkileşim mantığı
    /// </summary>
    public partial class GeneralStockReport : UserControl
    {
        public GeneralStockReport()
        {
            InitializeComponent();
        }
    }
}
