using System.Windows;

namespace ERP.UI
{
    /// <summary>
    /// The shell: bound to the container (menu, selected page, commands, alerts); its DialogHost
    /// shows the dialogs.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
