/*
 * Adapts a sales order line for a return order. Each return line points at an original
 * SalesOrderItem, starts at quantity zero and can be raised only up to that item's
 * RemainingAmount. The delete-all and return-all commands jump the quantity to zero or to that
 * remaining amount. Their enabled flags also need the order in Created status and are re-raised
 * whenever the amount changes or commands refresh.
 */
using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Model.Stock;
using ERP.Service.Framework;
using System.Windows.Input;

namespace ERP.Service.Sales
{
    public class ReturnOrderItemService : SalesOrderItemService
    {
        private SalesOrderItem _salesOrderItem;

        public ReturnOrderItemService(SalesReturnOrderService orderService) : base(orderService)
        {
        }

        /// <summary>
        /// Linking the original item also stores its id on the return line, or null when cleared.
        /// It then re-raises every flag that depends on the remaining amount.
        /// </summary>
        public SalesOrderItem SalesOrderItem
        {
            get { return _salesOrderItem; }
            set
            {
                _salesOrderItem = value;
                OrderItem.OrderItemId = _salesOrderItem?.Id;
                OnPropertyChanged("SalesOrderItem");
                OnPropertyChanged("MinusQuantityEnabled");
                OnPropertyChanged("PlusQuantityEnabled");
                OnPropertyChanged("SalesOrderAmount");
            }
        }

        /// <summary>
        /// Return lines start empty rather than at the product's default quantity, so choosing a
        /// product returns nothing by itself.
        /// </summary>
        protected override decimal GetDefaultAmount()
        {
            return 0;
        }

        public decimal SalesOrderAmount
        {
            get
            {
                if (SalesOrderItem == null)
                    return 0;
                return SalesOrderItem.RemainingAmount;
            }
        }

        public override bool MinusQuantityEnabled
        {
            get { return QuantityChangeEnabled && Amount > 0; }
        }

        /// <summary>
        /// Example: with 5 remaining and Amount 3, plus is allowed; once Amount reaches 5 it is
        /// not.
        /// </summary>
        public override bool PlusQuantityEnabled
        {
            get { return QuantityChangeEnabled && SalesOrderItem != null && SalesOrderAmount > Amount; }
        }

        public bool DeleteAllEnabled
        {
            get { return OrderService != null && OrderService.Status == OrderStatus.Created && SalesOrderItem != null && Amount > 0; }
        }

        public bool ReturnAllEnabled
        {
            get { return OrderService != null && OrderService.Status == OrderStatus.Created && SalesOrderItem != null && SalesOrderAmount > Amount; }
        }

        protected override void OnAmountChanged()
        {
            base.OnAmountChanged();
            OnPropertyChanged("DeleteAllEnabled");
            OnPropertyChanged("ReturnAllEnabled");
        }

        #region Commands

        private ICommand _deleteAllCommand;
        private ICommand _returnAllCommand;

        public ICommand DeleteAllCommand
        {
            get
            {
                if (_deleteAllCommand == null)
                {
                    _deleteAllCommand = new RelayCommand(p => Amount = 0);
                }

                return _deleteAllCommand;
            }
        }

        public ICommand ReturnAllCommand
        {
            get
            {
                if (_returnAllCommand == null)
                {
                    // Sets the quantity straight to everything still returnable on the original
                    // item, or to 0 when none is linked.
                    _returnAllCommand = new RelayCommand(p => Amount = SalesOrderAmount);
                }

                return _returnAllCommand;
            }
        }

        public override void RefreshCommands()
        {
            base.RefreshCommands();
            OnPropertyChanged("ReturnAllEnabled");
            OnPropertyChanged("DeleteAllEnabled");
        }

        #endregion

    }
}
