using ERP.Model.Purchasing;
using ERP.Model.Sales;
using ERP.Service.Sales;
using ERP.Service.Sales.Campaign;
using ERP.UI.Framework;
using System.Windows;
using System.Windows.Controls;

namespace ERP.UI.Sales
{
    /// <summary>
    /// SalesCampaign.xaml etkileşim mantığı
    /// </summary>
    public partial class SalesCampaign : Window
    {
        public SalesCampaign()
        {
            // Builds the window from its XAML; named controls are unassigned before this call.
            InitializeComponent();
        }

        /// <summary>
        /// Shows a time rule's weekdays as the selection of its day list.
        /// </summary>
        private void Days_Loaded(object sender, RoutedEventArgs e)
        {
            var list = (ListBox)sender;
            foreach (var day in ((DateTimeConditionService)list.DataContext).Days)
            {
                if (day != null && !list.SelectedItems.Contains(day))
                {
                    list.SelectedItems.Add(day);
                }
            }
        }

        /// <summary>
        /// Writes the days picked or dropped in the list to the rule's Days.
        /// </summary>
        private void Days_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var days = ((DateTimeConditionService)((ListBox)sender).DataContext).Days;
            foreach (DatePeriodDayModel day in e.RemovedItems)
            {
                days.Remove(day);
            }
            foreach (DatePeriodDayModel day in e.AddedItems)
            {
                if (!days.Contains(day))
                {
                    days.Add(day);
                }
            }
        }
    }
}
