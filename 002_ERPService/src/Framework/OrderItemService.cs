/*
 * Wraps one order line for a data-bound UI: a chosen Product and a T order item, whose amount,
 * unit price and discount produce net price, tax, discount total and line total, all stored back
 * on the item. Setting Product registers this wrapper with the shared IOrderService, starts
 * loading its stock items and raises change notices for the properties that depend on it. Changing
 * Price, Amount or DiscountAmount recomputes the stored figures, and each write to TotalPrice
 * makes the order service recalculate the order total. Cached commands route plus, minus, remove
 * and stock-visibility actions to virtual methods that subclasses can override.
 */
using ERP.Model.Catalog;
using ERP.Model.Framework;
using PRISAREN.Client.Cache;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ERP.Service.Framework
{
    public abstract class OrderItemService<T> : ServiceBase where T : IOrderItem
    {
        /// <summary>
        /// The order this line belongs to; it supplies the catalog, stock, status and order-total
        /// recalculation used throughout.
        /// </summary>
        readonly IOrderService<T> _orderService;
        Product _product;
        T _orderItem;
        DataList<Model.Stock.StockItem> _currentStockItems;
        bool _stokItemsVisible;

        public OrderItemService(IOrderService<T> orderService)
        {
            _orderService = orderService;
        }

        public IOrderService<T> OrderService
        {
            get
            {
                return _orderService;
            }
        }

        public Product Product
        {
            get { return _product; }
            set
            {
                // AddOrderItem runs on every non-null assignment, so choosing a different product
                // for the same line calls it again.
                _product = value;
                if (_product != null)
                    OrderService.AddOrderItem(this);
                // The returned task is not awaited, so the setter finishes before the stock list
                // arrives; CurrentStockItems and StockAmount are announced later, when
                // LoadStockItems completes.
                LoadStockItems();
                OnPropertyChanged("QuantityChangeEnabled");
                OnPropertyChanged("QuantityType");
                OnPropertyChanged("ProductName");
                OnPropertyChanged("Barcode");
                OnPropertyChanged("IsNotEmpty");
                OnProductChanged();
            }
        }

        protected virtual void OnProductChanged()
        {
        }

        public T OrderItem
        {
            get { return _orderItem; }
            set
            {
                _orderItem = value;
                OnPropertyChanged("OrderItem");
                OnPropertyChanged("RemoveEnabled");
                OnPropertyChanged("QuantityChangeEnabled");
                OnOrderItemChanged();
            }
        }

        protected virtual void OnOrderItemChanged()
        {
        }

        public int TaxRate
        {
            get
            {
                // Reached through Product.Price, so it needs a product that has a price; the rate
                // is a whole percent, as the divisions by 100 below show.
                return CatalogPrice.TaxType.Rate;
            }
        }

        public string ProductName
        {
            get
            {
                if (Product == null)
                    return null;
                return Product.Name;
            }
        }

        public string Barcode
        {
            get
            {
                return Product?.Barcode;
            }
        }

        /// <summary>
        /// With no product chosen, or a product without a unit, the catalog default decides whether the quantity can be changed.
        /// </summary>
        public virtual QuantityType QuantityType
        {
            get
            {
                if (Product != null && Product.QuantityType != null)
                    return Product.QuantityType;
                else
                    return OrderService.Catalog.DefaultQuantityType;
            }
        }

        public virtual Price CatalogPrice
        {
            get
            {
                return Product?.Price;
            }
        }

        public virtual decimal Price
        {
            get { return OrderItem.Price; }
            set
            {
                // The new price is stored before the recalculation, so OnPriceChanging reads the
                // new value through Price.
                OrderItem.Price = value;
                OnPriceChanging();
                OnPropertyChanged("Price");
            }
        }

        /// <summary>
        /// Does nothing without a catalog price. TotalPrice is assigned last because its setter
        /// starts the order-total recalculation, and in the tax-exclusive branch it adds the
        /// TaxAmount stored just before it.
        /// </summary>
        protected virtual void OnPriceChanging()
        {
            if (CatalogPrice != null)
            {
                if (CatalogPrice.WithoutTax)
                {
                    // Prices exclude tax. With Price 10, Amount 3, DiscountAmount 1, rate 20 and
                    // Decimalplaces 2: NetPrice 30, TotalDiscount 10, TaxAmount 2*10*20/100 = 4,
                    // TotalPrice 20 + 4 = 24.
                    NetPrice = decimal.Round(Amount * Price, Decimalplaces);
                    TotalDiscount = decimal.Round(DiscountAmount * Price, Decimalplaces);
                    TaxAmount = decimal.Round(TotalAmount * Price * TaxRate / 100, Decimalplaces);
                    TotalPrice = decimal.Round(TotalAmount * Price, Decimalplaces) + TaxAmount;
                }
                else
                {
                    // Prices include tax, so money is divided by 1 + rate/100. With the same
                    // inputs: TotalDiscount 10/1.2 = 8.33, TaxAmount 2*10*20/120 = 3.33, NetPrice
                    // 30/1.2 = 25, TotalPrice 20.
                    TotalDiscount = decimal.Round(DiscountAmount * Price / ((decimal)TaxRate / 100 + 1), Decimalplaces);
                    TaxAmount = decimal.Round(TotalAmount * Price * TaxRate / (100 + TaxRate), Decimalplaces);
                    NetPrice = decimal.Round(Amount * Price / ((decimal)TaxRate / 100 + 1), Decimalplaces);
                    TotalPrice = decimal.Round(TotalAmount * Price, Decimalplaces);
                }
            }
        }

        public virtual decimal Amount
        {
            get { return OrderItem.Amount; }
            set
            {
                // A negative amount is not stored, but OnAmountChanged still raises Amount, so a
                // binding that sent the negative value re-reads the stored one.
                if (value >= 0)
                {
                    OrderItem.Amount = value;
                    OnAmountChanging();
                }
                OnAmountChanged();
            }
        }

        /// <summary>
        /// Same formulas as OnPriceChanging, except that TotalDiscount is left alone because it
        /// depends only on DiscountAmount and Price, not on Amount.
        /// </summary>
        protected virtual void OnAmountChanging()
        {
            if (CatalogPrice != null)
            {
                if (CatalogPrice.WithoutTax)
                {
                    NetPrice = decimal.Round(Amount * Price, Decimalplaces);
                    TaxAmount = decimal.Round(TotalAmount * Price * TaxRate / 100, Decimalplaces);
                    TotalPrice = decimal.Round(TotalAmount * Price, Decimalplaces) + TaxAmount;
                }
                else
                {
                    TaxAmount = decimal.Round(TotalAmount * Price * TaxRate / (100 + TaxRate), Decimalplaces);
                    NetPrice = decimal.Round(Amount * Price / ((decimal)TaxRate / 100 + 1), Decimalplaces);
                    TotalPrice = decimal.Round(TotalAmount * Price, Decimalplaces);
                }
            }
        }

        protected virtual void OnAmountChanged()
        {
            OnPropertyChanged("Amount");
            OnPropertyChanged("MinusQuantityEnabled");
            OnPropertyChanged("PlusQuantityEnabled");
        }

        /// <summary>
        /// Replaces the cached list with the result for the current Product and then announces both
        /// stock properties.
        /// </summary>
        protected virtual async Task LoadStockItems()
        {
            _currentStockItems = await OrderService.Stock.GetStockItemsAsync(Product);
            OnPropertyChanged("CurrentStockItems");
            OnPropertyChanged("StockAmount");
        }

        public DataList<Model.Stock.StockItem> CurrentStockItems
        {
            get
            {
                return _currentStockItems;
            }
        }

        public virtual decimal StockAmount
        {
            get
            {
                // Adds up the Amount of every loaded stock item; it stays 0 until the first load
                // completes.
                if (CurrentStockItems != null)
                    return CurrentStockItems.Sum(delegate (Model.Stock.StockItem si)
                    {
                        return si.Amount;
                    });
                return 0;
            }
        }

        public bool StokItemsVisible
        {
            get
            {
                return _stokItemsVisible;
            }
            set
            {
                _stokItemsVisible = value;
                OnPropertyChanged("StokItemsVisible");
            }
        }

        public virtual decimal DiscountAmount
        {
            get { return OrderItem.DiscountAmount; }
            set
            {
                // The value is ignored, and no notice is raised, when it is negative or when there
                // is no catalog price. All four derived figures are recomputed because the
                // discount changes TotalAmount.
                if (value >= 0 && CatalogPrice != null)
                {
                    OrderItem.DiscountAmount = value;
                    if (CatalogPrice.WithoutTax)
                    {
                        NetPrice = decimal.Round(Amount * Price, Decimalplaces);
                        TotalDiscount = decimal.Round(DiscountAmount * Price, Decimalplaces);
                        TaxAmount = decimal.Round(TotalAmount * Price * TaxRate / 100, Decimalplaces);
                        TotalPrice = decimal.Round(TotalAmount * Price, Decimalplaces) + TaxAmount;
                    }
                    else
                    {
                        TotalDiscount = decimal.Round(DiscountAmount * Price / ((decimal)TaxRate / 100 + 1), Decimalplaces);
                        TaxAmount = decimal.Round(TotalAmount * Price * TaxRate / (100 + TaxRate), Decimalplaces);
                        NetPrice = decimal.Round(Amount * Price / ((decimal)TaxRate / 100 + 1), Decimalplaces);
                        TotalPrice = decimal.Round(TotalAmount * Price, Decimalplaces);
                    }
                    OnPropertyChanged("DiscountAmount");
                }
            }
        }

        protected virtual decimal TotalAmount
        {
            get
            {
                // DiscountAmount is a count of units, not money, since it is multiplied by Price:
                // Amount 3 with DiscountAmount 1 bills 2 units.
                return Amount - DiscountAmount;
            }
        }

        public decimal NetPrice
        {
            get { return OrderItem.NetPrice; }
            set
            {
                // Only stores the value on the item; nothing is recomputed here.
                OrderItem.NetPrice = value;
                OnPropertyChanged("NetPrice");
            }
        }

        public decimal TotalPrice
        {
            get { return OrderItem.TotalPrice; }
            set
            {
                OrderItem.TotalPrice = value;
                OnPropertyChanged("TotalPrice");
                // Every recalculation of a line therefore also refreshes the order total through
                // the order service.
                OnTotalPriceChanged();
            }
        }

        protected virtual void OnTotalPriceChanged()
        {
            OrderService.CalculateTotalPrice();
        }

        public decimal TaxAmount
        {
            get { return OrderItem.TaxAmount; }
            set
            {
                OrderItem.TaxAmount = value;
                OnPropertyChanged("TaxAmount");
            }
        }

        public decimal TotalDiscount
        {
            get { return OrderItem.TotalDiscount; }
            set
            {
                OrderItem.TotalDiscount = value;
                OnPropertyChanged("TotalDiscount");
            }
        }

        public virtual bool QuantityChangeEnabled
        {
            get
            {
                // Needs an editable order and a quantity type that allows updates, which comes
                // from the product or else the catalog default.
                return OrderService != null && OrderService.Status == OrderStatus.Editable && QuantityType.UpdateQuantity;
            }
        }

        public virtual bool RemoveEnabled
        {
            get
            {
                // Only lines with a nonzero Id, that is lines that are not new, can be removed.
                return OrderService != null && OrderService.Status == OrderStatus.Editable && !IsNew;
            }
        }

        public virtual bool MinusQuantityEnabled
        {
            get
            {
                // Stops at zero, so MinusQuantity is not offered when Amount is 0.
                return QuantityChangeEnabled && Amount > 0;
            }
        }

        public virtual bool PlusQuantityEnabled
        {
            get
            {
                return QuantityChangeEnabled;
            }
        }

        public ICommand PlusQuantityCommand
        {
            get
            {
                // Built once on first read and cached, so bindings always get the same instance.
                // Only an execute delegate is passed; enablement is exposed separately through the
                // Enabled properties.
                if (_plusQuantityCommand == null)
                    _plusQuantityCommand = new RelayCommand(delegate (object p)
                    {
                        PlusQuantity();
                    });
                return _plusQuantityCommand;
            }
        }

        protected virtual void PlusQuantity()
        {
            // Goes through the Amount setter, so the derived figures and change notices follow.
            Amount = Amount + 1;
        }

        ICommand _plusQuantityCommand;
        ICommand _minusQuantityCommand;
        ICommand _removeCommand;
        ICommand _stokItemsVisibilityChanged;

        public ICommand MinusQuantityCommand
        {
            get
            {
                if (_minusQuantityCommand == null)
                    _minusQuantityCommand = new RelayCommand(delegate (object p)
                    {
                        MinusQuantity();
                    });
                return _minusQuantityCommand;
            }
        }

        public ICommand RemoveCommand
        {
            get
            {
                if (_removeCommand == null)
                    _removeCommand = new RelayCommand(delegate (object p)
                    {
                        Remove();
                    });
                return _removeCommand;
            }
        }

        public ICommand StokItemsVisibilityChanged
        {
            get
            {
                if (_stokItemsVisibilityChanged == null)
                    _stokItemsVisibilityChanged = new RelayCommand(
                        delegate (object p)
                        {
                            // The parameter must be a boxed bool; any other type fails at the
                            // cast, and null fails when it is unboxed.
                            StokItemsVisible = (bool)p;
                        }
                     );
                return _stokItemsVisibilityChanged;
            }
        }

        protected virtual void Remove()
        {
            // The order service handles removing this wrapper from the order.
            OrderService.RemoveItem(this);
        }

        protected virtual void MinusQuantity()
        {
            // The Amount setter ignores a result below zero, so a decrease from 0 stores nothing.
            Amount = Amount - 1;
        }

        public virtual bool IsNotEmpty
        {
            get
            {
                return Product != null;
            }
        }

        public virtual bool IsValid
        {
            get
            {
                // Example: a product with Amount 2 but TotalPrice 0, as when there is no catalog
                // price, is not valid.
                return (Product != null && Amount > 0 && TotalPrice > 0);
            }
        }

        public bool IsNew
        {
            get
            {
                // An Id of 0 marks an item that has not been saved yet.
                return OrderItem.Id == 0;
            }
        }

        /// <summary>
        /// The enablement properties depend on OrderService.Status, which this class does not
        /// watch, so callers re-announce them here after the status changes.
        /// </summary>
        public virtual void RefreshCommands()
        {
            OnPropertyChanged("MinusQuantityEnabled");
            OnPropertyChanged("PlusQuantityEnabled");
            OnPropertyChanged("QuantityChangeEnabled");
            OnPropertyChanged("RemoveEnabled");
        }
    }
}
