using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Model.Sales.Campaign;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using PRISAREN.Client.Cache;
using System;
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

        /// <summary>
        /// A returned line is refunded what was paid for it: the sold line's own discount and its
        /// share of the order discount come off, as a discount on the return line. Example: a
        /// line of 20.00 in an order paid 130.00 for 155.50 of lines, returned whole, gives 16.72.
        /// </summary>
        public override DiscountItem GetAvailableDiscount(OrderItemService<SalesOrderItem> orderItemService)
        {
            var item = (ReturnOrderItemService)orderItemService;
            var sold = item.SalesOrderItem;
            var linesTotal = _salesOrder?.OrderItems.Sum(i => i.TotalPrice) ?? 0;
            if (sold == null || sold.Amount <= 0 || linesTotal <= 0 || item.CatalogPrice == null)
            {
                return null;
            }
            var paid = Math.Round(sold.TotalPrice * item.Amount * _salesOrder.TotalPrice / (sold.Amount * linesTotal), Decimalplaces);
            if (item.CatalogPrice.WithoutTax)
            {
                // The line adds its tax on top of the discounted net, so the discount is taken
                // off the net.
                paid = Math.Round(paid * 100 / (100 + item.TaxRate), Decimalplaces);
            }
            return new DiscountItem { TotalDiscount = Math.Round(item.Amount * item.Price, Decimalplaces) - paid };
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
