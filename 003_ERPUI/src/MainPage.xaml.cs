using System.Windows.Controls;

namespace ERP.UI
{
    /// <summary>
    /// Home page of the sales product: the summary reports of the ReportService.
    /// </summary>
    public partial class MainPage : UserControl
    {
        public MainPage()
        {
            InitializeComponent();
        }
    }
}
