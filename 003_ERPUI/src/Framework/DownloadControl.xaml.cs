/*
 * Code-behind for a user control that only loads its XAML-defined content in the constructor.
 */
using System.IO.Packaging;
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Framework
{
    /// <summary>
    /// Interaction logic for DownloadControl.xaml
    /// </summary>
    public partial class DownloadControl : System.Windows.Controls.UserControl
    {
        public DownloadControl()
        {
            InitializeComponent();
        }
    }
}
