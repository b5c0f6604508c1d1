/*
 * Keeps an order's item rows, totals and command states in step for a view bound through
 * property-change notifications. When the current order changes, OnCurrentItemChanged rebuilds the
 * row list from the model's items, takes stored totals (or zeros for a new order) and appends a
 * blank row for editable orders. Adding or removing rows and changing discounts trigger
 * CalculateTotalPrice, which resums the valid rows, applies rate and fixed discounts, and spreads
 * the discount over tax buckets. OnBeforeSave writes the computed totals back to the order model,
 * and ValuesChanged compares them against it. Subclasses supply row creation, completion and
 * cancellation, and hook in through the virtual On... methods.
 */
namespace ERP.Service.Framework
{
    using ERP.Model.Authentication;
    using ERP.Model.Catalog;
    using ERP.Model.Framework;
    using ERP.Service.Authentication;
    using ERP.Service.Catalog;
    using ERP.Service.Framework.Attributes;
    using ERP.Service.Stock;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using ERP.Model.Sales.Campaign;


    /// <summary>
    /// T is the order model and K its item type; each row in OrderItems wraps one K through
    /// OrderItemService&lt;K&gt;.
    /// </summary>
    [Authentication]
    public abstract class OrderServiceBase<T, K> : EntityServiceBase<T>, IOrderService<K>
        where T : IOrder<K> 
        where K: IOrderItem
    {
        /// <summary>
        /// Sequence key passed to Dataset.GetSequence when AddOrderItem numbers a new row.
        /// </summary>
        protected static string OrderItemIdentity = "OrderItems.Id";
        protected static string OrderNoIdentity = "OrderNo";

        /// <summary>
        /// Prompt and title returned by ConfirmationMessage and ConfirmationTitle while the order
        /// is still OPEN.
        /// </summary>
        public const string c_OrderComfirmationMessage = "Siparişi tamamlamadınız, işleme devam etmek istiyor musunuz?";
        public const string c_OrderComfirmationTitle = "Tamamlanmamış Sipariş Onayı";


        /// <summary>
        /// View-side rows, each wrapping one model item; OnCurrentItemChanged sets this to null so
        /// the getter starts a fresh collection for each order.
        /// </summary>
        private ObservableCollection<OrderItemService<K>> _orderItems;


        private StockService _stock;

        private CatalogService _catalog;

        public ObservableCollection<OrderItemService<K>> OrderItems
        {
            get
            {
                if (_orderItems == null)
                {
                    _orderItems = new ObservableCollection<OrderItemService<K>>();
                }
                return _orderItems;
            }
        }

        /// <summary>
        /// Reads CurrentItem directly, so it needs a loaded order; IsEditable, AddEmptyOrderItem
        /// and the confirmation texts all depend on it.
        /// </summary>
        public OrderStatus Status
        {
            get
            {
                return CurrentItem.Status;
            }
        }

        public virtual bool IsEditable
        {
            get
            {
                return Status == OrderStatus.OPEN;
            }
        }

        public virtual Boolean AddProductEnabled { get { return true; } }

        /// <summary>
        /// Decides whether OnCurrentItemChanged adds a blank trailing row; by default only OPEN
        /// orders get one.
        /// </summary>
        public virtual Boolean AddEmptyOrderItem { get { return IsEditable; } }

        /// <summary>
        /// An OPEN order swaps in the unfinished-order prompt; any other status falls back to the
        /// base text.
        /// </summary>
        protected override string ConfirmationMessage
        {
            get
            {
                if (Status == OrderStatus.OPEN)
                {
                    return c_OrderComfirmationMessage;
                }
                else
                {
                    return base.ConfirmationMessage;
                }
            }
        }

        protected override String ConfirmationTitle
        {
            get
            {
                if (Status == OrderStatus.OPEN)
                {
                    return c_OrderComfirmationTitle;
                }
                else
                {
                    return base.ConfirmationTitle;
                }
            }
        }

        /// <summary>
        /// Created on first access through Client, so Client must be set before Stock or Catalog is
        /// read.
        /// </summary>
        public StockService Stock
        {
            get
            {
                if (_stock == null)
                {
                    _stock = Client.GetService<StockService>();
                }
                return _stock;
            }
        }

        public CatalogService Catalog
        {
            get
            {
                if (_catalog == null)
                {
                    _catalog = Client.GetService<CatalogService>();
                }
                return _catalog;
            }
        }

        public abstract void CompleteOrder();

        public abstract void CancelOrder();


        /// <summary>
        /// Tax buckets for CalculateTotalPrice: the key is a tax rate, the value the summed
        /// TotalPrice of valid rows at that rate. ClearPrices empties it before each recalculation.
        /// </summary>
        protected Dictionary<Int32, decimal> _taxlist = new Dictionary<int, decimal>();

        private decimal _price;
        public decimal Price
        {
            get
            {
                return _price;
            }
            set
            {
                _price = value;
                OnPropertyChanged("Price");
            }
        }

        private decimal _totalPrice;
        public decimal TotalPrice
        {
            get
            {
                return _totalPrice;
            }
            // Also raises a change for CashChange, so anything bound to it re-reads whenever the
            // total moves.
            set
            {
                _totalPrice = value;
                OnPropertyChanged("TotalPrice");
                OnPropertyChanged("CashChange");
            }
        }

        private decimal _totalTax;
        public decimal TotalTax
        {
            get
            {
                return _totalTax;
            }
            set
            {
                _totalTax = value;
                OnPropertyChanged("TotalTax");
            }
        }

        private decimal _totalDiscount;
        public decimal TotalDiscount
        {
            get
            {
                return _totalDiscount;
            }
            set
            {
                _totalDiscount = value;
                OnPropertyChanged("TotalDiscount");
            }
        }

        /// <summary>
        /// Order-level discount that ClearPrices seeds into TotalDiscount before row discounts are
        /// added, so it survives each recalculation.
        /// </summary>
        private decimal _orderDiscount;
        public decimal OrderDiscount
        {
            get
            {
                return _orderDiscount;
            }
            set
            {
                _orderDiscount = value;
                OnPropertyChanged("OrderDiscount");
            }
        }

        private decimal _discountRate;
        public decimal DiscountRate
        {
            get
            {
                return _discountRate;
            }
            // Setting the rate recalculates all totals at once; it is a percent of the summed row
            // totals, e.g. 10 on 226.00 gives 22.60.
            set
            {
                _discountRate = value;
                CalculateTotalPrice();
                OnPropertyChanged("DiscountRate");
            }
        }

        private decimal _fixDiscount;
        public decimal FixDiscount
        {
            get
            {
                return _fixDiscount;
            }
            // Fixed amount added on top of the rate discount; setting it also recalculates.
            set
            {
                _fixDiscount = value;
                CalculateTotalPrice();
                OnPropertyChanged("FixDiscount");
            }
        }

        /// <summary>
        /// Sum of order-level discounts for the current calculation; CalculateDiscountAmount resets
        /// it and CalculateTotalPrice builds it up.
        /// </summary>
        private decimal _discountAmount;
        public decimal DiscountAmount
        {
            get
            {
                return _discountAmount;
            }
            set
            {
                _discountAmount = value;
            }
        }

        /// <summary>
        /// The blank row used for entering a new item; AddOrderItem compares ids against it to tell
        /// when it has been filled.
        /// </summary>
        public OrderItemService<K> EmptyOrderItem { get; set; }


        private OrderItemService<K> _selectedOrderItem;
        public OrderItemService<K> SelectedOrderItem
        {
            get
            {
                return _selectedOrderItem;
            }
            set
            {
                _selectedOrderItem = value;
                OnSelectedOrderItemChanged();
            }
        }

        protected virtual void OnSelectedOrderItemChanged()
        {
            OnPropertyChanged(nameof(SelectedOrderItem));
            OnPropertyChanged("RemoveEnabled");
        }

        /// <summary>
        /// Requires write mode, permission for this property's name, an OPEN order and a positive
        /// total, so an empty or fully discounted order cannot be completed. CalculateTotalPrice
        /// raises a change for it on every run.
        /// </summary>
        [Permission(Type = PermissionType.Enabled)]
        public virtual Boolean CompleteOrderEnabled
        {
            get
            {
                return !Client.ReadonlyMode && ActionAllowed() && CurrentItem != null
                    && CurrentItem.Status == OrderStatus.OPEN && TotalPrice > 0;
            }
        }

        public virtual Boolean OrderItemsReadonly
        {
            get
            {
                return !IsEditable;
            }
        }

        /// <summary>
        /// Same checks as completing, except that no positive total is needed.
        /// </summary>
        [Permission(Type = PermissionType.Enabled)]
        public virtual Boolean CancelOrderEnabled
        {
            get
            {
                return !Client.ReadonlyMode && ActionAllowed() && CurrentItem != null && CurrentItem.Status == OrderStatus.OPEN;
            }
        }

        public virtual Boolean RemoveItemEnabled
        {
            get
            {
                return SelectedOrderItem != null && SelectedOrderItem.RemoveEnabled;
            }
        }

        /// <summary>
        /// Printing is for finished orders only, FINAL or SUMMARY, and unlike completion and
        /// cancellation it does not check ReadonlyMode.
        /// </summary>
        [Permission(Type = PermissionType.Enabled)]
        public virtual Boolean PrintEnabled
        {
            get
            {
                return ActionAllowed() && CurrentItem != null
                    && (CurrentItem.Status == OrderStatus.FINAL
                    || CurrentItem.Status == OrderStatus.SUMMARY);
            }
        }

        /// <summary>
        /// ActionAllowed receives "StockInfoVisible" as its caller name, so visibility follows that
        /// property's permission.
        /// </summary>
        [Permission]
        public bool StockInfoVisible => ActionAllowed();

        /// <summary>
        /// Each command is created on first read and reused; its lambda reads SelectedOrderItem and
        /// CurrentItem when run, not when created.
        /// </summary>
        private ICommand _removeItemCommand;
        public ICommand RemoveItemCommand
        {
            get
            {
                if (_removeItemCommand == null)
                {
                    _removeItemCommand = new RelayCommand((p) =>
                    {
                        RemoveItem(SelectedOrderItem);
                    });
                }
                return _removeItemCommand;
            }
        }


        private ICommand _completeOrderCommand;
        public ICommand CompleteOrderCommand
        {
            get
            {
                if (_completeOrderCommand == null)
                {
                    _completeOrderCommand = new RelayCommand((p) =>
                    {
                        // Re-checks the enabled state, so invoking the command directly cannot
                        // complete a closed or empty order.
                        if (CompleteOrderEnabled)
                        {
                            CompleteOrder();
                            Client.ShowMessage("Sipariş Tamamlandı");
                        }
                    });
                }
                return _completeOrderCommand;
            }
        }

        private ICommand _cancelOrderCommand;
        public ICommand CancelOrderCommand
        {
            get
            {
                if (_cancelOrderCommand == null)
                {
                    _cancelOrderCommand = new RelayCommand((p) =>
                    {
                        // && short-circuits, so the confirmation dialog appears only when
                        // cancelling is allowed.
                        if (CancelOrderEnabled && Client.ShowComfirmation("Siparişi iptal etmek istediğinize emin misiniz?", "İptal İşlemi"))
                        {
                            CancelOrder();
                            Client.ShowMessage("Sipariş İptal Edildi");
                        }
                    });
                }
                return _cancelOrderCommand;
            }
        }

        private ICommand _printCommand;
        public ICommand PrintCommand
        {
            get
            {
                if (_printCommand == null)
                {
                    _printCommand = new RelayCommand((p) =>
                    {
                        Client.Print(CurrentItem, PrintingType.Billing);
                    });
                }
                return _printCommand;
            }
        }


        private ICommand _openNewProductCommand;
        public ICommand OpenNewProductCommand
        {
            get
            {
                if (_openNewProductCommand == null)
                {
                    _openNewProductCommand = new RelayCommand((p) =>
                    {
                        var tmp = Client.GetService<ProductService>();
                        // Links the new product window back to this order service through its Id.
                        tmp.ParentSeriviceId = this.Id;
                        tmp.CreateNewItem();
                        Client.OpenWindow(tmp, true);
                    });
                }
                return _openNewProductCommand;
            }
        }


        /// <summary>
        /// Removes the row from both the model list and the view list, moves the selection to the
        /// blank row, then recalculates so the totals exclude the removed row.
        /// </summary>
        public virtual void RemoveItem(OrderItemService<K> orderItemService)
        {
            CurrentItem.OrderItems.Remove(orderItemService.OrderItem);
            OrderItems.Remove(orderItemService);
            SelectedOrderItem = EmptyOrderItem;
            CalculateTotalPrice();
            OnOrderItemsChanged();
        }


        /// <summary>
        /// Subclasses wrap an existing model item, or build a blank row when called with no
        /// argument.
        /// </summary>
        protected abstract OrderItemService<K> CreateNewOrderItem(K orderItem = default(K));

        public virtual bool ValidateProductChange(Product product)
        {
            return true;
        }

        /// <summary>
        /// Acts only on new rows: numbers the row from the OrderItems.Id sequence and adds its
        /// model item to the order only when that id is positive. When the row was the blank row, a
        /// fresh blank row is appended so one is always left to fill.
        /// </summary>
        public void AddOrderItem(OrderItemService<K> item)
        {
            if (item != null && item.IsNew)
            {
                item.OrderItem.Id = Dataset.GetSequence(OrderItemIdentity);
                item.OnPropertyChanged("RemoveEnabled");
                item.OnPropertyChanged("QuantityChangeEnabled");
                if (item.OrderItem.Id > 0)
                {
                    CurrentItem.OrderItems.Add(item.OrderItem);
                }

                if (EmptyOrderItem != null && EmptyOrderItem.OrderItem.Id == item.OrderItem.Id)
                {
                    AddEmptyItem();
                }

                OnOrderItemsChanged();
            }
        }

        protected virtual void OnOrderItemsChanged()
        {
        }

        protected void AddEmptyItem()
        {
            EmptyOrderItem = CreateNewOrderItem();
            OrderItems.Add(EmptyOrderItem);
        }

        /// <summary>
        /// A scanned barcode sets the product on the selected row; with the blank row selected,
        /// this fills it.
        /// </summary>
        protected override void OnAfterBarcodeMatch(Product product, decimal amount)
        {
            SelectedOrderItem.Product = product;
        }

        /// <summary>
        /// Zeroes the running sums so CalculateTotalPrice can add each row back in.
        /// </summary>
        protected virtual void ClearPrices()
        {
            Price = 0;
            TotalPrice = 0;
            TotalTax = 0;
            TotalDiscount = OrderDiscount; //indirimler sipariş kalemlerinden toplanacağı için bu noktada bir sıfırlama yapılmalı
            _taxlist.Clear();
        }

        /// <summary>
        /// Adds one row's net price, total price and discount to the running sums, and its total to
        /// the bucket for its tax rate.
        /// </summary>
        protected virtual void CalculateTotalPrice(OrderItemService<K> item)
        {
            Price += item.NetPrice;
            TotalPrice += item.TotalPrice;

            TotalDiscount += item.TotalDiscount;
            if (!_taxlist.ContainsKey(item.TaxRate))
            {
                _taxlist.Add(item.TaxRate, 0);
            }
            _taxlist[item.TaxRate] += item.TotalPrice;
        }

        /// <summary>
        /// Recomputes from scratch: clear, sum valid rows, apply order discounts, then derive tax.
        /// Example: rows of 118.00 at 18% and 108.00 at 8% with DiscountRate 10 give DiscountAmount
        /// 22.60 and TotalPrice 203.40.
        /// </summary>
        public void CalculateTotalPrice()
        {
            ClearPrices();
            foreach (OrderItemService<K> item in OrderItems)
            {
                if (item.IsValid)
                {
                    CalculateTotalPrice(item);
                }
            }
            CalculateDiscountAmount();
            if (DiscountRate > 0)
            {
                // Rounded to the shared Decimalplaces, which is 2 by default.
                DiscountAmount += Math.Round(TotalPrice * DiscountRate / 100, Decimalplaces);
            }

            if (FixDiscount > 0)
            {
                DiscountAmount += FixDiscount;
            }

            // The order discount is both counted in TotalDiscount and subtracted from TotalPrice.
            TotalDiscount += DiscountAmount;
            TotalPrice -= DiscountAmount;

            //Toplam vergiler
            var totalprice = _taxlist.Sum(t => t.Value); //Vergi toplamları için noktasal indirim tutarı çıkarılmalı
            // Each bucket takes a share of DiscountAmount in proportion to its size, then tax is
            // extracted as from a tax-inclusive amount: 118 − 11.80 = 106.20 at 18% gives 106.20 ×
            // 18 / 118 = 16.20, and 97.20 at 8% gives 7.20, so TotalTax is 23.40.
            foreach (var tax in _taxlist)
            {
                var taxprice = tax.Value;
                // Skipped when there are no valid rows or all bucket totals are zero, which avoids
                // a division by zero.
                if (totalprice > 0)
                {
                    taxprice -= tax.Value * DiscountAmount / totalprice;
                }
                TotalTax += Math.Round((taxprice * tax.Key / (100 + tax.Key)), Decimalplaces);
            }
            OnPropertyChanged(nameof(CompleteOrderEnabled));
            OnAfterCalculateTotalPrice();
        }

        protected virtual void OnAfterCalculateTotalPrice()
        {

        }

        public virtual DiscountItem GetAvailableDiscount(OrderItemService<K> orderItemService) { return null; }

        /// <summary>
        /// The order's own discount before the rate and fixed discounts are added onto it: none here,
        /// so each recalculation starts from 0.
        /// </summary>
        protected virtual void CalculateDiscountAmount()
        {
            DiscountAmount = 0;
        }

        /// <summary>
        /// Copies the computed totals into the model so they are saved, and so ValuesChanged finds
        /// no difference afterward.
        /// </summary>
        protected override void OnBeforeSave()
        {
            base.OnBeforeSave();
            CurrentItem.Price = Price;
            CurrentItem.TotalDiscount = TotalDiscount;
            CurrentItem.TotalPrice = TotalPrice;
            CurrentItem.TotalTaxAmount = TotalTax;
        }

        /// <summary>
        /// Only OPEN orders can report unsaved changes, by comparing the totals computed here with
        /// those stored on the model.
        /// </summary>
        public override bool ValuesChanged()
        {
            if (Status == OrderStatus.OPEN)
            {
                return CurrentItem.Price != Price
                    || CurrentItem.TotalDiscount != TotalDiscount
                    || CurrentItem.TotalPrice != TotalPrice
                    || CurrentItem.TotalTaxAmount != TotalTax;
            }
            return false;
        }

        protected virtual void ClearProperties()
        {

        }

        /// <summary>
        /// Order matters: the status must be OPEN before AddEmptyOrderItem is checked, because
        /// IsEditable reads it.
        /// </summary>
        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();
            if (CurrentItem != null)
            {
                _orderItems = null;
                ClearProperties();
                if (IsNew)
                {
                    CurrentItem.Status = OrderStatus.OPEN;
                    Price = 0;
                    TotalDiscount = 0;
                    TotalPrice = 0;
                    TotalTax = 0;
                }
                else
                {
                    // A loaded order shows its stored totals; nothing is recalculated here.
                    Price = CurrentItem.Price;
                    TotalDiscount = CurrentItem.TotalDiscount;
                    TotalPrice = CurrentItem.TotalPrice;
                    TotalTax = CurrentItem.TotalTaxAmount;
                }
                LoadOrderItems();
                OnPropertyChanged(nameof(OrderItems));
                OnOrderItemsLoaded();
                // By default only editable orders get a blank row, which becomes the selection.
                if (AddEmptyOrderItem)
                {
                    AddEmptyItem();
                    SelectedOrderItem = EmptyOrderItem;
                }
                if (IsNew)
                {
                    CurrentItem.Status = OrderStatus.OPEN;
                }
            }
            // Runs even when CurrentItem is null, so bound states update after the order is
            // cleared.
            RefreshCommands();
        }

        /// <summary>
        /// A missing item list is replaced with an empty one so later Add and Remove calls on it
        /// work; otherwise each existing item is wrapped in a row.
        /// </summary>
        protected virtual void LoadOrderItems()
        {
            if (CurrentItem.OrderItems == null)
            {
                CurrentItem.OrderItems = new List<K>();
            }
            else
            {
                foreach (var item in CurrentItem.OrderItems)
                {
                    OrderItems.Add(CreateNewOrderItem(item));
                }
            }
        }

        protected virtual void OnOrderItemsLoaded()
        {

        }

        /// <summary>
        /// Raises change notifications for every state that depends on status or selection, then
        /// lets each row refresh its own.
        /// </summary>
        protected virtual void RefreshCommands()
        {

            OnPropertyChanged(nameof(OrderItems));
            OnPropertyChanged(nameof(CancelOrderEnabled));
            OnPropertyChanged(nameof(PrintEnabled));
            OnPropertyChanged("PrintPackageEnabled");
            OnPropertyChanged(nameof(CompleteOrderEnabled));
            OnPropertyChanged(nameof(RemoveItemEnabled));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(IsEditable));
            OnPropertyChanged(nameof(OrderItemsReadonly));
            if (OrderItems != null)
            {
                foreach (var item in OrderItems)
                {
                    item.RefreshCommands();
                }
            }
        }
    }
}
