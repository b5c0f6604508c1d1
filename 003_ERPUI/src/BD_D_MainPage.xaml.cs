using System.Windows.Controls;

namespace ERP.UI
{
    /// <summary>
    /// Home page of the restaurant product: the summary reports of the ReportService.
    /// </summary>
    public partial class BD_D_MainPage : UserControl
    {
        public BD_D_MainPage()
        {
            InitializeComponent();
        }
    }
}
