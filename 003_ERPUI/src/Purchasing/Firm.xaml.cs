/*
 * Code-behind for a WPF user control; its constructor builds the control from the paired XAML
 * markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Purchasing
{
    /// <summary>
    /// Firm.xaml etkileşim mantığı
    /// </summary>
    public partial class Firm : UserControl
    {
        public Firm()
        {
            InitializeComponent();
        }
    }
}
