/*
 * Edits a purchasing return. The user picks a completed or paid purchasing order through the
 * Orders search. That fills the return with the order's lines at amount 0 and works out, for each
 * line, how much earlier completed returns with the same BillNo left returnable. Completion is
 * allowed only while no line flagged IsAutoInit exceeds its limit. It then runs in one data
 * transaction that stamps the date, updates stock and saves, and restores the open state if any
 * step throws. Cancelling marks and saves the return without a stock call.
 */
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Purchasing;
using ERP.Service.Framework;
using PRISAREN.Client.Cache;
using System.Collections;
using System.Linq;

namespace ERP.Service.Purchasing
{
    /// <summary>
    /// Purchasing return: lines of a completed purchasing order go back to its firm, each at most
    /// what the completed returns of that order left of the bought amount. Completing it takes the
    /// goods out of stock.
    /// </summary>
    public class CanceledOrderService : OrderServiceBase<PurchasingCanceledOrder, PurchasingOrderItem>
    {
        #region Properties
        private EntityListSearchModel _orders;
        public EntityListSearchModel Orders
        {
            get
            {
                // Built on first access. A selection is cast to PurchasingOrder; an item of
                // another type becomes null, and the setter then clears the lines.
                return _orders ?? (_orders = new EntityListSearchModel { SearchFunction = SearchOrder, SelectedItemChanged = o => PurchasingOrder = o as PurchasingOrder });
            }
        }

        private PurchasingOrder _purchasingOrder;
        /// <summary>
        /// The order returned from. Choosing it on an open return replaces the lines with its lines
        /// at amount 0, and takes its number as BillNo and its firm.
        /// </summary>
        public PurchasingOrder PurchasingOrder
        {
            get { return _purchasingOrder; }
            set
            {
                // When the return is not editable, the assignment is dropped and the current lines
                // stay as they are.
                if (!IsEditable)
                    return;
                _purchasingOrder = value;
                // Both the model's lines and the line services are cleared, so the two lists stay
                // in step before the new lines are built.
                CurrentItem.OrderItems.Clear();
                OrderItems.Clear();
                if (value != null)
                {
                    CurrentItem.BillNo = value.OrderNo.ToString();
                    CurrentItem.Firm = value.Firm;
                    CurrentItem.FirmId = value.FirmId;
                    // Earlier returns of the same order are found by BillNo equal to the order
                    // number. Only completed ones count. This return is excluded so its own lines
                    // don't lower its limit, and returns without lines are skipped.
                    var returned = DataSource.PurchasingReturnOrders.GetItems(new FilterContext().AddFilter(new TextFilter { FieldName = "BillNo", Value = CurrentItem.BillNo, FilterType = FilterType.Equal }))
                        .Where(r => r.Status == OrderStatus.Completed && r.Id != CurrentItem.Id && r.OrderItems != null).SelectMany(r => r.OrderItems).ToList();
                    foreach (var sourceItem in value.OrderItems ?? Enumerable.Empty<PurchasingOrderItem>())
                    {
                        // Example: 10 bought, with earlier completed returns of this line for 3
                        // and 2, gives a RemainingAmount of 5. The value is written onto the
                        // source line object itself.
                        sourceItem.RemainingAmount = sourceItem.Amount - returned.Where(i => i.OrderItemId == sourceItem.Id).Sum(i => i.Amount);
                        var item = new ReturnOrderItemService(this)
                        {
                            OrderItem = new PurchasingOrderItem { ExpirationDate = sourceItem.ExpirationDate, ShelfCell = sourceItem.ShelfCell, OrderItemId = sourceItem.Id },
                            PurchasingOrderItem = sourceItem
                        };
                        OrderItems.Add(item);
                        item.Product = sourceItem.Product;
                        item.Price = sourceItem.Price;
                        // Every line starts at 0, so nothing is returned until the user enters
                        // amounts.
                        item.Amount = 0;
                    }
                }
                // An empty line is appended and selected, so a barcode match fills a new line.
                // Totals are then recalculated for the replaced lines.
                AddEmptyItem();
                SelectedOrderItem = EmptyOrderItem;
                CalculateTotalPrice();
                OnPropertyChanged("PurchasingOrder");
                // BillNo and Firm read through CurrentItem, so their change events are raised here
                // for the view to reread them.
                OnPropertyChanged("BillNo");
                OnPropertyChanged("Firm");
            }
        }

        public string BillNo
        {
            get { return CurrentItem.BillNo; }
        }

        public Firm Firm
        {
            get { return CurrentItem.Firm; }
        }

        /// <summary>
        /// No line may return more than is left of its source line.
        /// </summary>
        public override bool CompleteOrderEnabled
        {
            get
            {
                // Lines without IsAutoInit pass unchecked. For example, a flagged line with
                // PurchasingOrderAmount 5 and Amount 6 blocks completion.
                return base.CompleteOrderEnabled && OrderItems.OfType<ReturnOrderItemService>().All(i => !i.IsAutoInit || i.Amount <= i.PurchasingOrderAmount);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Completed or paid orders; a numeric key is matched against the order number.
        /// </summary>
        private IList SearchOrder(string searchKey)
        {
            var filters = new FilterContext();
            int orderNo;
            // A non-numeric key adds no filter, so all purchasing orders are fetched and then
            // narrowed in memory to completed or paid ones.
            if (int.TryParse(searchKey, out orderNo))
            {
                filters.AddFilter(new IntFilter { FieldName = "OrderNo", Value = orderNo, FilterType = FilterType.Equal });
            }
            return DataSource.PurchasingOrders.GetItems(filters).Where(o => o.Status == OrderStatus.Completed || o.Status == OrderStatus.Paid).ToList();
        }

        protected override OrderItemService<PurchasingOrderItem> CreateNewOrderItem(PurchasingOrderItem orderItem = null)
        {
            // Lines added here get a fresh PurchasingOrderItem when none is passed. Unlike the
            // lines built when an order is chosen, they have no PurchasingOrderItem source set.
            return new ReturnOrderItemService(this) { OrderItem = orderItem ?? new PurchasingOrderItem() };
        }

        protected override void OnAfterBarcodeMatch(Product product, decimal amount)
        {
            ((PurchasingOrderItemService)SelectedOrderItem).Product = product;
            // An amount of 0 or less leaves the line's amount unchanged.
            if (amount > 0)
            {
                SelectedOrderItem.Amount = amount;
            }
        }

        public override void CompleteOrder()
        {
            if (!CompleteOrderEnabled)
                return;

            try
            {
                // The stock update and the save share one transaction, so a failure in either
                // rolls both back.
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
                // On failure the in-memory return goes back to OPEN. A new return that got an Id
                // during the failed save is reset to 0, so it is handled as new again.
                CurrentItem.Status = OrderStatus.OPEN;
                if (IsNew && CurrentItem.Id > 0)
                {
                    CurrentItem.Id = 0;
                }
                throw;
            }
            finally
            {
                // Commands are refreshed whether completion succeeded or threw.
                RefreshCommands();
            }
        }

        public override void CancelOrder()
        {
            // Opens no transaction and makes no stock call, unlike CompleteOrder.
            if (CancelOrderEnabled)
            {
                CurrentItem.Status = OrderStatus.Canceled;
                CurrentItem.Date = Client.ServerNow;
                Save();
                RefreshCommands();
            }
        }

        protected override void ClearProperties()
        {
            // Only the backing field is reset, bypassing the setter, so the lines are neither
            // cleared nor rebuilt.
            _purchasingOrder = null;
        }
        #endregion
    }
}
