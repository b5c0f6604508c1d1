/*
 * Edits one line of a check: its menu item, quantity, option instances and status, and keeps the
 * line's price and stored Amount in step with them. Choosing a menu item sets price and quantity,
 * and OptionInstances is built lazily, from the item's option titles for a new line or from the
 * saved options otherwise. Each option service calls OnOptionsChanged when its validity changes,
 * and that recomputes Amount and Price. Quantity is what the user edits and Amount is what is
 * stored; with an amount option selected, Amount is Quantity times that option's amount. Save
 * writes the options back, adds a new line to the parent CheckOrderService, recalculates the
 * totals, saves the check and closes the dialog.
 */
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ERP.Service.Sales
{
    [Authentication(AvailablePackages = "BD_D")]
    public class CheckOrderItemService : OrderItemService<CheckOrderItem>
    {
        public CheckOrderItemService(IOrderService<CheckOrderItem> orderService)
            : base(orderService)
        {
        }

        #region Public Properties

        public Product MenuItem
        {
            get { return OrderItem.MenuItem; }
            // Picking a menu item resets price to the item's sales price and quantity to the
            // quantity type's default (the catalog's for an item without a unit); the default is
            // cast to int, so fractional defaults are cut.
            set
            {
                OrderItem.MenuItem = value;
                // Price is reset only when a menu item is chosen; setting MenuItem to null keeps
                // the previous price.
                if (MenuItem != null)
                {
                    Price = MenuItemPrice;
                }
                Quantity = QuantityType != null ? (int)QuantityType.DefaultValue : 1;
                OnPropertyChanged("MenuItem");
                OnPropertyChanged("Titles");
                OnPropertyChanged("QuantityChangeEnabled");
                OnPropertyChanged("MinusQuantityEnabled");
                OnPropertyChanged("PlusQuantityEnabled");
            }
        }

        public override Model.Catalog.Price CatalogPrice
        {
            // Null when no menu item is set.
            get { return MenuItem?.Price; }
        }

        public override QuantityType QuantityType
        {
            // Falls back to the catalog's default quantity type when there is no menu item or the
            // item has no type of its own.
            get { return MenuItem?.QuantityType ?? OrderService.Catalog.DefaultQuantityType; }
        }

        public override bool MinusQuantityEnabled
        {
            get
            {
                // With an amount option selected, minus stays enabled while Amount is above zero,
                // e.g. quantity 1 with an option amount of 0.5 gives Amount 0.5.
                if (AmountOptionInstance?.InstanceSelected ?? false)
                {
                    return Amount > 0;
                }
                return base.MinusQuantityEnabled;
            }
        }

        public override bool PlusQuantityEnabled
        {
            get
            {
                // With an amount option selected there is no upper limit on plus.
                if (AmountOptionInstance?.InstanceSelected ?? false)
                {
                    return true;
                }
                return base.PlusQuantityEnabled;
            }
        }

        public decimal MenuItemPrice
        {
            get { return MenuItem?.SalesPrice ?? 0; }
        }

        private OptionInstanceService _priceMultiplierInstance;

        public OptionInstanceService PriceMultiplierInstance
        {
            get { return _priceMultiplierInstance; }
            private set
            {
                _priceMultiplierInstance = value;
                OnPropertyChanged("PriceMultiplierInstance");
            }
        }

        private OptionInstanceService _amountOptionInstance;

        public OptionInstanceService AmountOptionInstance
        {
            get { return _amountOptionInstance; }
            private set
            {
                _amountOptionInstance = value;
                OnPropertyChanged("AmountOptionInstance");
            }
        }

        private decimal _quantity;

        /// <summary>
        /// The stored Amount is derived from this value and never edited directly.
        /// </summary>
        public decimal Quantity
        {
            get { return _quantity; }
            set
            {
                _quantity = value;
                // Every set rewrites Amount. With a selected option amount of 0.25 and a quantity
                // of 3, Amount becomes 0.75; without one, Amount equals the quantity.
                if (AmountOptionInstance?.InstanceSelected ?? false)
                {
                    Amount = AmountOptionInstance.Amount * _quantity;
                }
                else
                {
                    Amount = value;
                }
                OnPropertyChanged(nameof(Quantity));
            }
        }

        protected override void MinusQuantity()
        {
            // Integer types and amount-option lines first cut the fraction and then step by one,
            // so 2.7 goes to 1 on minus; other types step by 0.1.
            if (QuantityType.IsInteger || (AmountOptionInstance?.InstanceSelected ?? false))
            {
                this.Quantity = (int)this.Quantity - 1;
            }
            else
            {
                this.Quantity -= 0.1M;
            }
        }

        protected override void PlusQuantity()
        {
            if (QuantityType.IsInteger || (AmountOptionInstance?.InstanceSelected ?? false))
            {
                // Same cut as minus, so 2.7 goes to 3 on plus.
                this.Quantity = (int)this.Quantity + 1;
            }
            else
            {
                this.Quantity += 0.1M;
            }
        }

        public OrderStatus Status
        {
            get
            {
                return OrderItem.Status;
            }
            set
            {
                this.OrderItem.Status = value;
                this.OnPropertyChanged(nameof(Status));
                // CancelEnabled depends on Status, so the view is told to re-read it.
                this.OnPropertyChanged(nameof(this.CancelEnabled));
            }
        }

        public List<OptionTitle> Titles
        {
            get
            {
                // Null when no menu item is set, which leaves AddInstance with no titles.
                return this.MenuItem?.Options;
            }
        }

        private List<OptionInstanceService> _optionInstances;

        public List<OptionInstanceService> OptionInstances
        {
            get
            {
                // Builds the list on the first read where both an order item and a menu item
                // exist; before that it returns null.
                this.LoadOptionInstances();
                return this._optionInstances;
            }
        }

        protected override void OnOrderItemChanged()
        {
            // Options load before the quantity so that AmountOptionInstance is already set when
            // loadQuantity divides the stored Amount back into a quantity.
            this.LoadOptionInstances();
            this.loadQuantity();
            this.OnPropertyChanged(nameof(this.OptionInstances));
            this.OnPropertyChanged(nameof(this.MenuItem));
            this.OnPropertyChanged(nameof(this.Titles));
        }

        public bool CanBeSave
        {
            get
            {
                // False in read-only mode and false while the option list cannot be built.
                // Otherwise every option instance must be valid, and an empty list counts as
                // valid.
                if (this.Client.ReadonlyMode)
                {
                    return false;
                }
                if (this.OptionInstances != null)
                {
                    foreach (var optionInstance in this.OptionInstances)
                    {
                        if (!optionInstance.IsValid)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return false;
            }
        }

        public bool CancelEnabled
        {
            get
            {
                // Only lines that are waiting or preparing can be cancelled.
                return this.Status == OrderStatus.WaitingSummary || this.Status == OrderStatus.Preparing;
            }
        }

        public override bool IsValid
        {
            get
            {
                // A line counts only with a menu item, savable options, a positive total and a
                // status that still allows cancelling.
                return this.MenuItem != null && this.CanBeSave && this.TotalPrice > 0 && (this.Status == OrderStatus.WaitingSummary || this.Status == OrderStatus.Preparing);
            }
        }

        private ICommand _saveCommand;

        public ICommand SaveCommand
        {
            get
            {
                if (this._saveCommand == null)
                {
                    // The command is created on first read and reused afterwards.
                    this._saveCommand = new RelayCommand(p =>
                    {
                        this.Save();
                    });
                }
                return this._saveCommand;
            }
        }

        public bool PriceByQuantityEnabled
        {
            get
            {
                // True only for a fixed-price amount option, whose own TotalPrice then replaces
                // the price × quantity display.
                return AmountOptionInstance != null && AmountOptionInstance.FixPriceAmountOption;
            }
        }

        public decimal PriceByQuantity
        {
            get
            {
                if (PriceByQuantityEnabled)
                {
                    return AmountOptionInstance.TotalPrice;
                }
                return decimal.Zero;
            }
        }
        #endregion

        #region Eventler

        /// <summary>
        /// Each option service calls this through ValidChanged, and LoadOptionInstances calls it
        /// after loading. When loading is true, the saved line keeps its stored Amount and Price
        /// and only the dependent flags are raised.
        /// </summary>
        public void OnOptionsChanged(bool loading = false)
        {
            if (!loading)
            {
                this.OnOptionAmountChanged();
                this.OnPriceChanged();
            }
            this.OnPropertyChanged(nameof(this.CanBeSave));
            this.OnPropertyChanged(nameof(this.PlusQuantityEnabled));
            this.OnPropertyChanged(nameof(this.MinusQuantityEnabled));
            this.OnPropertyChanged(nameof(this.PriceByQuantityEnabled));
            this.OnPropertyChanged(nameof(this.PriceByQuantity));
        }

        private void OnOptionAmountChanged()
        {
            // With a selected amount option and a positive quantity, Amount becomes quantity ×
            // option amount, e.g. 2 × 0.5 = 1; otherwise Amount falls back to Quantity. Each
            // branch assigns only when the value differs.
            if ((AmountOptionInstance?.InstanceSelected ?? false) && this.Quantity > 0)
            {
                var total = this.Quantity * this.AmountOptionInstance.Amount;
                if (Amount != total)
                {
                    Amount = total;
                }
            }
            else if (Amount != Quantity)
            {
                Amount = Quantity;
            }
        }

        #region Private Method

        private void loadQuantity()
        {
            // Reverses the Quantity setter for a saved line. Amount 1.5 with an option amount of
            // 0.5 gives a quantity of 3. The field is set directly so Amount is not rewritten. A
            // zero or negative Amount leaves the quantity unchanged.
            if (this.Amount > 0)
            {
                decimal quantity = Amount;

                if (AmountOptionInstance?.InstanceSelected ?? false)
                {
                    if (this.AmountOptionInstance.Amount > 0)
                    {
                        quantity = quantity / this.AmountOptionInstance.Amount;
                    }
                }

                this._quantity = quantity;
                OnPropertyChanged(nameof(Quantity));
            }
        }

        private void OnPriceChanged()
        {
            // When a valid multiplier option is selected, the option totals alone set the price;
            // when it is not selected, the menu item price is added to them.
            if (PriceMultiplierInstance != null && PriceMultiplierInstance.IsValid)
            {
                Price = OptionInstances.Select(oi => oi.TotalPrice).Sum();
                if (!PriceMultiplierInstance.InstanceSelected)
                {
                    Price = Price + MenuItemPrice;
                }
            }
            else if (AmountOptionInstance != null && AmountOptionInstance.FixPriceAmountOption && AmountOptionInstance.Amount > 0)
            {
                // A fixed-price amount option sets the unit price to its total divided by its
                // amount, e.g. 30 / 1.5 = 20.
                Price = AmountOptionInstance.TotalPrice / AmountOptionInstance.Amount;
            }
            else
            {
                // Default price: the menu item price plus every option's total.
                Price = MenuItemPrice + OptionInstances.Select(oi => oi.TotalPrice).Sum();
            }
        }

        private void LoadOptionInstances()
        {
            // A new line gets one empty instance per option title and recomputes Amount and Price.
            // A saved line restores its stored options and keeps its stored values.
            if (this._optionInstances == null && this.OrderItem != null && this.MenuItem != null)
            {
                this._optionInstances = new List<OptionInstanceService>();
                if (this.IsNew)
                {
                    if (this.Titles != null)
                    {
                        foreach (var title in this.Titles)
                        {
                            this.AddInstance(new OptionInstance() { Title = title });
                        }
                    }
                    this.OnOptionsChanged();
                }
                else
                {
                    if (this.OrderItem.Options != null)
                    {
                        foreach (var opt in this.OrderItem.Options)
                        {
                            this.AddInstance(opt, true);
                        }
                    }
                    this.OnOptionsChanged(true);
                }
            }
        }

        private void AddInstance(OptionInstance instance, bool existingItem = false)
        {
            // Instances whose Title is null are never added to the list.
            var optionInstance = Client.GetService<OptionInstanceService>();
            optionInstance.Item = instance;
            if (instance.Title != null)
            {
                if (instance.Title.PriceFactorIsMultiplier)
                {
                    // Only the first multiplier title is kept; later ones return before they are
                    // wired or added.
                    if (PriceMultiplierInstance != null)
                    {
                        return;
                    }
                    PriceMultiplierInstance = optionInstance;
                    // The multiplier is given the menu item price at this point only; the MenuItem
                    // setter does not pass a new price on.
                    optionInstance.MenuItemPrice = this.MenuItemPrice;
                }
                else if (instance.Title.IsAmount)
                {
                    // A later amount title replaces an earlier AmountOptionInstance.
                    AmountOptionInstance = optionInstance;
                }

                // The callback is wired before LoadOptions runs, so it is in place for anything
                // the load triggers.
                optionInstance.ValidChanged = this.OnOptionsChanged;
                optionInstance.LoadOptions(existingItem);

                this._optionInstances.Add(optionInstance);
            }
        }

        /// <summary>
        /// Empty and without a call to the base, so a total price change triggers nothing in this
        /// class.
        /// </summary>
        protected override void OnTotalPriceChanged()
        {
        }

        private void Save()
        {
            if (this.CanBeSave)
            {
                // When CanBeSave is false nothing happens and the dialog stays open. Otherwise the
                // stored option list is rebuilt from every instance, so it mirrors
                // OptionInstances.
                this.OrderItem.Options = OptionInstances.Select(oi => oi.ReadItem()).ToList();

                if (this.IsNew)
                {
                    // A new line starts as waiting and joins the parent's OrderItems before
                    // AddOrderItem, and the totals are recalculated before the whole check is
                    // saved.
                    Status = OrderStatus.WaitingSummary;
                    ((CheckOrderService)OrderService).OrderItems.Add(this);
                    OrderService.AddOrderItem(this);
                }

                this.OrderService.CalculateTotalPrice();

                ((CheckOrderService)this.OrderService).Save();

                this.Close();
            }
        }
        #endregion


        private ICommand _cancelCommand;

        public ICommand CancelCommand
        {
            get
            {
                if (this._cancelCommand == null)
                {
                    this._cancelCommand = new RelayCommand(p =>
                    {
                        this.Cancel();
                    });
                }
                return this._cancelCommand;
            }
        }

        public void Cancel()
        {
            if (CancelEnabled)
            {
                // A waiting line is removed outright, while a preparing one stays on the check
                // marked as cancelled. Both then go through Save, which still requires CanBeSave
                // and closes the dialog.
                if (Status == OrderStatus.WaitingSummary)
                {
                    Remove();
                }
                else
                {
                    Status = OrderStatus.Canceled;
                }
                Save();
            }
        }
        #endregion

        #region Close

        protected override void Close()
        {

            // Closes the dialog opened for this line, found by its Id.
            this.Client.CloseDialog(this.Id);
        }

        #endregion

    }
}
