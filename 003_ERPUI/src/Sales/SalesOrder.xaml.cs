/*
 * Code-behind for a WPF window that moves keyboard focus for the order entry screen. A list
 * selection handler sends focus back to the card text box, and a cached command jumps to the last
 * row of the order item grid. Both work on elements that InitializeComponent creates from the
 * paired XAML.
 */
using ERP.Model.Purchasing;
using ERP.Model.Sales;
using ERP.Service.Framework;
using ERP.Service.Purchasing;
using ERP.Service.Sales;
using ERP.UI.Framework;
using PRISAREN.Client.Proxy;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ERP.UI.Sales
{
    /// <summary>
    /// SalesOrder.xaml etkileşim mantığı
    /// </summary>
    public partial class SalesOrder : Window
    {
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The DataContext must be a SalesOrderService. Focus moves only in card mode, and only
            // when a selection was dropped; a pure addition leaves focus where it is.
            if ((DataContext as SalesOrderService).SalesCardOperation && e.RemovedItems != null && e.RemovedItems.Count > 0)
            {
                // Focus is queued at Background priority so that it runs after the list box has
                // finished its own selection and focus handling, which would otherwise take focus
                // back.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    TextBoxSalesCard.Focus();
                }));
            }
        }

        private ICommand _searchProductCommand;
        /// <summary>
        /// The command is created on the first get and cached, so every binding that reads this
        /// property shares one instance.
        /// </summary>
        public ICommand SearchProductCommand
        {
            get
            {
                if(_searchProductCommand == null)
                {
                    _searchProductCommand = new ERP.Service.Framework.RelayCommand((o) =>
                    {
                       OrderItemDataGrid.Focus(); 
                       // With three rows this selects index 2. With an empty grid the index is -1,
                       // which clears the selection.
                       OrderItemDataGrid.SelectedIndex = OrderItemDataGrid.Items.Count - 1;
                       // CurrentCell is set only when a cell is selected, so an empty grid keeps
                       // its current cell.
                       if (OrderItemDataGrid.SelectedCells.Count > 0)
                           OrderItemDataGrid.CurrentCell = OrderItemDataGrid.SelectedCells[0];
                    });
                }
                return _searchProductCommand;
            }
        }


        public SalesOrder()
        {
            InitializeComponent();
        }
    }
}
