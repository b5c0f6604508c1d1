using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using PRISAREN.Client.Cache;
using System.Collections.Generic;
using System.Linq;

namespace ERP.Service.Sales
{
    /// <summary>
    /// Satış iadesi: the return of a completed sales order's lines. The order is found by its
    /// number (BillNo); each of its lines can be returned up to the amount that earlier returns of
    /// the same order left, and completing the return puts the amounts back into stock.
    /// </summary>
    [Authentication(AvailablePackages = "BD_A,BD_B,BD_K")]
    public class SalesReturnOrderService : OrderServiceBase<SalesCanceledOrder, SalesOrderItem>
    {
        private SalesOrder _salesOrder;
        /// <summary>
        /// The returned order; null while BillNo names no completed order.
        /// </summary>
        public SalesOrder SalesOrder
        {
            get { return _salesOrder; }
        }

        /// <summary>
        /// Number of the returned order. Setting it on an open return loads that order's lines.
        /// </summary>
        public string BillNo
        {
            get { return CurrentItem.BillNo; }
            set
            {
                CurrentItem.BillNo = value;
                if (IsEditable)
                {
                    LoadSalesOrder();
                }
                OnPropertyChanged("BillNo");
                OnPropertyChanged("SalesOrder");
            }
        }

        /// <summary>
        /// Lines come only from the returned order, so no blank row is offered.
        /// </summary>
        public override bool AddEmptyOrderItem
        {
            get { return false; }
        }

        /// <summary>
        /// A line returns more than is left of its sale.
        /// </summary>
        protected override bool HasErrors
        {
            get { return OrderItems.OfType<ReturnOrderItemService>().Any(i => i.SalesOrderItem != null && i.Amount > i.SalesOrderAmount); }
        }

        public override bool CompleteOrderEnabled
        {
            get { return base.CompleteOrderEnabled && !HasErrors; }
        }

        /// <summary>
        /// One line per line of the order, at the sold price and amount zero; what is left of each
        /// sold amount is the sold amount less the completed returns of the same order.
        /// </summary>
        private void LoadSalesOrder()
        {
            OrderItems.Clear();
            CurrentItem.OrderItems.Clear();
            _salesOrder = null;
            int orderNo;
            if (int.TryParse(CurrentItem.BillNo, out orderNo))
            {
                _salesOrder = DataSource.SalesOrders.GetItems(new FilterContext().AddFilter(new IntFilter { FieldName = "OrderNo", Value = orderNo, FilterType = FilterType.Equal }))
                    .FirstOrDefault(o => o.Status == OrderStatus.Completed || o.Status == OrderStatus.PackageOut || o.Status == OrderStatus.Paid);
            }
            if (_salesOrder != null && _salesOrder.OrderItems != null)
            {
                var returned = new Dictionary<int, decimal>();
                var returns = DataSource.SalesReturnOrders.GetItems(new FilterContext().AddFilter(new TextFilter { FieldName = "BillNo", Value = CurrentItem.BillNo, FilterType = FilterType.Equal }));
                foreach (var returnOrder in returns.Where(r => r.Status == OrderStatus.Completed && r.Id != CurrentItem.Id && r.OrderItems != null))
                {
                    foreach (var returnItem in returnOrder.OrderItems.Where(i => i.OrderItemId.HasValue))
                    {
                        decimal amount;
                        returned.TryGetValue(returnItem.OrderItemId.Value, out amount);
                        returned[returnItem.OrderItemId.Value] = amount + returnItem.Amount;
                    }
                }

                foreach (var salesOrderItem in _salesOrder.OrderItems)
                {
                    decimal amount;
                    returned.TryGetValue(salesOrderItem.Id, out amount);
                    salesOrderItem.RemainingAmount = salesOrderItem.Amount - amount;

                    var item = new ReturnOrderItemService(this) { OrderItem = new SalesOrderItem { ShelfCell = salesOrderItem.ShelfCell } };
                    item.SalesOrderItem = salesOrderItem;
                    OrderItems.Add(item);
                    item.Product = salesOrderItem.Product;
                    item.Price = salesOrderItem.Price;
                }
            }
            CalculateTotalPrice();
            OnPropertyChanged("OrderItems");
        }

        protected override OrderItemService<SalesOrderItem> CreateNewOrderItem(SalesOrderItem orderItem = null)
        {
            return new ReturnOrderItemService(this) { OrderItem = (orderItem != null ? orderItem : new SalesOrderItem()) };
        }

        /// <summary>
        /// Stores the return as Completed and puts its amounts back into stock, in one transaction.
        /// </summary>
        public override void CompleteOrder()
        {
            if (!CompleteOrderEnabled)
                return;

            try
            {
                DataSource.BeginTransaction();
                CurrentItem.Date = Client.ServerNow;
                CurrentItem.Status = OrderStatus.Completed;
                Stock.UpdateStock(CurrentItem);
                Save();
                DataSource.CommitTransaction();
            }
            catch
            {
                DataSource.RollbackTransaction();
                CurrentItem.Status = OrderStatus.OPEN;
                if (IsNew && CurrentItem.Id > 0)
                {
                    CurrentItem.Id = 0;
                }
                throw;
            }
            finally
            {
                RefreshCommands();
            }
        }

        public override void CancelOrder()
        {
            if (CancelOrderEnabled)
            {
                CurrentItem.Status = OrderStatus.Canceled;
                CurrentItem.Date = Client.ServerNow;
                Save();
                RefreshCommands();
            }
        }
    }
}
