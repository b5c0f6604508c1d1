/*
 * Code-behind for a WPF user control whose constructor builds its visual tree from the paired XAML
 * markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Purchasing
{
    /// <summary>
    /// Purchasing.xaml etkileşim mantığı
    /// </summary>
    public partial class Purchasing : UserControl
    {
        public Purchasing()
        {
            InitializeComponent();
        }
    }
}
