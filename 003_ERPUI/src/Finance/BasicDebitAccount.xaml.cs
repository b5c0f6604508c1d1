/*
 * Code-behind for a WPF user control whose constructor only loads the layout defined in its XAML.
 */
using ERP.Model;
using ERP.Model.Common;
using ERP.Service.Framework;
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Finance
{
    public partial class BasicDebitAccount : UserControl
    {
        public BasicDebitAccount()
        {
            InitializeComponent();
        }
    }
}
