/*
 * Code-behind for a WPF navigation page; its constructor builds the page from the paired XAML
 * markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Raports
{
    /// <summary>
    /// Raport.xaml etkileşim mantığı
    /// </summary>
    public partial class Raport : Page
    {
        public Raport()
        {
            InitializeComponent();
        }
    }
}
