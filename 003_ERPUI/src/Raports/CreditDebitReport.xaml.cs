/*
 * Code-behind for a WPF user control whose constructor builds the control's content from its
 * paired XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Raports
{
    /// <summary>
    /// CreditDebitReport.xaml etkileşim mantığı
    /// </summary>
    public partial class CreditDebitReport : UserControl
    {
        public CreditDebitReport()
        {
            InitializeComponent();
        }
    }
}
