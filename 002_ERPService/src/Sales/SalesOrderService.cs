/*
 * Runs a point-of-sale sales order screen on top of OrderServiceBase: payment type choice,
 * customer and sales card lookup, campaign discounts, kept draft orders and a scales reading over
 * a serial port. Choosing a card loads that card's transactions, and the newest one supplies
 * Balance, which CompleteOrderEnabled and the insufficient-balance validation compare with
 * TotalPrice. CompleteOrder works inside one data source transaction: it stamps the order, records
 * a payment or marks the order PackageOut, updates stock, saves and, for card payments, writes a
 * card transaction; on any failure it rolls back and reopens the order. The campaign list is
 * refreshed when the customer changes and inside GetAvailableDiscount, and CalculateDiscount keeps
 * the campaign giving the largest total discount. OnOrderItemsLoaded opens the serial port, and
 * its background reader runs until OnAfterClosed clears the reading flag.
 */
using ERP.Model;
using ERP.Model.Authentication;
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Model.Sales.Campaign;
using ERP.Model.Sales.Card;
using ERP.Service.Catalog;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using ERP.Service.Sales.Card;
using PRISAREN.Client.Cache;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ERP.Service.Sales
{
    [Authentication(AvailablePackages = "BD_A,BD_B,BD_K")]
    public class SalesOrderService : OrderServiceBase<SalesOrder, SalesOrderItem>
    {
        /// <summary>
        /// Payment types offered to the user, built once on first read. The configured selection is
        /// used when it has any entries; otherwise every configured payment type value is used.
        /// Later configuration changes are not seen because the list is cached.
        /// </summary>
        private List<PaymentType> _paymentTypes;
        public List<PaymentType> PaymentTypes
        {
            get
            {
                if (_paymentTypes == null)
                {
                    if (SalesConfiguration.SelectedpaymentTypes.Count > 0)
                    {
                        _paymentTypes = SalesConfiguration.SelectedpaymentTypes.ToList();
                    }
                    else
                    {
                        _paymentTypes = SalesConfiguration.PaymentTypes.Select(pt => pt.Value).ToList();
                    }
                }
                return _paymentTypes;
            }
        }

        /// <summary>
        /// Orders set aside by addDraftOrders. Created on first read, so it is never null;
        /// DraftOrdersEditable is re-raised whenever it changes.
        /// </summary>
        private ObservableCollection<SalesOrder> _draftOrderList;
        public ObservableCollection<SalesOrder> DraftOrderList
        {
            get
            {
                if (_draftOrderList == null)
                {
                    _draftOrderList = new ObservableCollection<SalesOrder>();
                }
                return _draftOrderList;
            }
        }

        /// <summary>
        /// Read through to the client configuration on every access rather than cached.
        /// </summary>
        public Configuration.SalesOrderConfigurationService SalesConfiguration
        {
            get { return Client.ConfigurationService.SalesOrderConfiguration; }
        }

        /// <summary>
        /// Customer search box model; SearchCustomer receives the typed key and returns the
        /// matching customers.
        /// </summary>
        private EntityListSearchModel _customers;
        public EntityListSearchModel Customers
        {
            get
            {
                if (_customers == null)
                {
                    _customers = new EntityListSearchModel { SearchFunction = SearchCustomer };
                }
                return _customers;
            }
        }

        /// <summary>
        /// Card search box model. SearchCards selects the card itself as a side effect and returns
        /// no list.
        /// </summary>
        private EntityListSearchModel _cards;
        public EntityListSearchModel Cards
        {
            get
            {
                if (_cards == null)
                {
                    _cards = new EntityListSearchModel { SearchFunction = SearchCards };
                }
                return _cards;
            }
        }

        /// <summary>
        /// Product search box model; choosing a result calls ProductSelected, which puts the
        /// product on the blank order row.
        /// </summary>
        private EntityListSearchModel _products;
        public EntityListSearchModel Products
        {
            get
            {
                if (_products == null)
                {
                    _products = new EntityListSearchModel { SearchFunction = SearchProduct, SelectedItemChanged = ProductSelected };
                }
                return _products;
            }
        }

        private CustomerService _customerService;
        public CustomerService CustomerService
        {
            get
            {
                if (_customerService == null)
                {
                    // Created on first use and tied to this service through its Id as parent.
                    _customerService = Client.GetService<CustomerService>();
                    _customerService.ParentSeriviceId = Id;
                }
                return _customerService;
            }
        }

        private ProductService _productService;
        public ProductService ProductService
        {
            get
            {
                if (_productService == null)
                {
                    _productService = Client.GetService<ProductService>();
                    _productService.ParentSeriviceId = Id;
                }
                return _productService;
            }
        }

        private IEnumerable<Product> _favoriteItems;
        public IEnumerable<Product> FavoriteItems
        {
            get
            {
                if (_favoriteItems == null)
                {
                    // Cached as a deferred LINQ query, so each enumeration filters and sorts again
                    // the product list fetched on the first read.
                    _favoriteItems = DataSource.Products.GetItems().Where(sp => sp.IsFavoriteItem).OrderBy(s => s.Order);
                }

                return _favoriteItems;
            }
        }
        /// <summary>
        /// Column count for the favourites panel. Tiles per column = usable height / tile height,
        /// and the rows needed = ceil(count / that). The result is capped by how many tile widths
        /// fit in the configured percentage of the window width. Example: 30 favourites, window 875
        /// high and 1200 wide, tile 80 high and 100 wide, 50% panel: height 800, 10 per column,
        /// ceil(30/10) = 3; cap 1200*50/(100*100) = 6; returns 3.
        /// </summary>
        public int FavoriteProductsColumnCount
        {
            get
            {
                var height = Client.WindowActualHeight - 75;
                var width = Client.WindowActualWidth;

                int row = (int)Math.Ceiling(FavoriteItems.Count() / (height / SalesConfiguration.FavoriteProductHeight));

                int column = (int)(width * SalesConfiguration.FavoritePanelMaxWidht / (100 * SalesConfiguration.FavoriteProductWidht));

                if (row > column)
                    row = column;
                return row;
            }
        }

        private PaymentType _paymentType;
        public PaymentType PaymentType
        {
            get { return _paymentType; }
            // Raises every property that derives from the payment type. It does not write
            // CurrentItem.PaymentType; OnBeforeSave copies it there, and ValuesChanged compares
            // the two.
            set
            {
                _paymentType = value;
                OnPropertyChanged("PaymentType");
                OnPropertyChanged("SalesCardOperation");
                OnPropertyChanged("CompleteOrderEnabled");
                OnPropertyChanged("CashCalculationVisibility");
                OnPropertyChanged("CashAmountVisibled");
            }
        }

        public int SelectedDraftIndex { get; set; }

        public bool SalesCardOperation
        {
            get { return PaymentType == PaymentType.Card; }
        }

        private int _selectedDiscountRate;
        public int SelectedDiscountRate
        {
            get
            {
                return _selectedDiscountRate;
            }
            // Maps the chosen index to a percentage in DiscountRate: 0→0, 1→10, 2→15, 3→20, 4→25.
            // Any other index is stored but leaves DiscountRate as it was.
            set
             {
                    _selectedDiscountRate = value;

                    if (_selectedDiscountRate == 0)
                    {
                        DiscountRate = 0;
                    }
                    else if (_selectedDiscountRate == 1)
                    {
                        DiscountRate = 10;
                    }
                    else if (_selectedDiscountRate == 2)
                    {
                        DiscountRate = 15;
                    }
                    else if (_selectedDiscountRate == 3)
                    {
                        DiscountRate = 20;
                    }
                    else if (_selectedDiscountRate == 4)
                    {
                        DiscountRate = 25;
                    }

                    OnPropertyChanged("SelectedDiscountRate");
                }
            
        }

        private bool? _campaignEnabled;
        [Permission(Modul = "CampaignManagement")]
        public bool CampaignEnabled
        {
            get
            {
                // The permission check runs once and is cached, so a change in permissions later
                // in the session is not seen here.
                if (!_campaignEnabled.HasValue)
                {
                    _campaignEnabled = ActionAllowed("CampaignEnabled");
                }
                return _campaignEnabled.Value;
            }
        }

        public bool IsCardPos
        {
            get { return Client.ConfigurationService.AccountService.Release_BD_K; }
        }

        /// <summary>
        /// Card credit extends the balance. Example: balance 40, credit 20, total 70 gives 60 &lt;
        /// 70, so true. False when no card is selected.
        /// </summary>
        public bool InsufficientBalance
        {
            get
            {
                return SelectedCard != null && Balance + SelectedCard.CreditAmount < TotalPrice;
            }
        }

        /// <summary>
        /// The discount panel is only offered while the order is neither PackageOut nor Completed;
        /// RefreshCommands re-raises this after status changes.
        /// </summary>
        public bool OpenDiscountEnabled
        {
            get
            {
                return CurrentItem.Status != OrderStatus.PackageOut && CurrentItem.Status != OrderStatus.Completed;
            }
        }

        public bool CashCalculationVisibility
        {
            get { return PaymentType == PaymentType.Cash; }
        }

        private bool _discountIsVisible;
        public bool DiscountIsVisible
        {
            get { return _discountIsVisible; }
            set
            {
                _discountIsVisible = value;
                OnPropertyChanged("DiscountIsVisible");
            }
        }
        private bool _showDraftOrders;
        public bool ShowDraftOrders
        {
            get { return _showDraftOrders; }
            set
            {
                _showDraftOrders = value;
                OnPropertyChanged("ShowDraftOrders");
            }
        }

        [Permission(Modul = "SalesCardOperation", Type = PermissionType.Full)]
        public bool CardChargeVisibility
        {
            // Needs both a selected card and the permission; the SelectedCard setter re-raises it.
            get { return SelectedCard != null && ActionAllowed("CardChargeVisibility"); }
        }

        [Permission(Type = PermissionType.Full)]
        public bool DiscountVisibility
        {
            get { return ActionAllowed("DiscountVisibility"); }
        }

        public bool PackageInfoVisibility
        {
            get { return Client.ConfigurationService.BillConfiguration.PackageInfoEnabled; }
        }

        [Permission(Type = PermissionType.Full)]
        public bool DraftOrdersVisibility
        {
            get { return ActionAllowed("DraftOrdersVisibility"); }
        }

        public bool DraftOrdersEditable
        {
            get { return DraftOrderList.Count > 0; }
        }

        [Permission(Type = PermissionType.Full)]
        public bool CancelOrderVisibility
        {
            get { return ActionAllowed("CancelOrderVisibility"); }
        }

        /// <summary>
        /// Cash handed over by the customer; the setter also raises CashChange, which derives from
        /// it.
        /// </summary>
        private decimal _cashAmount;
        public decimal CashAmount
        {
            get
            {
                return _cashAmount;
            }
            set
            {
                _cashAmount = value;
                OnPropertyChanged("CashAmount");
                OnPropertyChanged("CashChange");
            }
        }
        /// <summary>
        /// Change due. It is 0 while no cash is entered, otherwise tendered minus total: 50
        /// tendered on 37.50 gives 12.50. When cash is short the value is negative.
        /// </summary>
        public decimal CashChange
        {
            get
            {
                if (CashAmount == 0)
                {
                    return 0;
                }

                return CashAmount - TotalPrice;
            }
        }

        [Permission(Type = PermissionType.Read)]
        public virtual bool PrintPackageEnabled
        {
            // Package printing needs the permission, an order with a customer, and a status of
            // Completed or PackageOut.
            get { return ActionAllowed("PrintPackageEnabled") && CurrentItem != null && Customer != null && (CurrentItem.Status == OrderStatus.Completed || CurrentItem.Status == OrderStatus.PackageOut); }
        }

        public DiscountItem Discount
        {
            get { return CurrentItem.DiscountItem; }
            // Setting the discount also sets DiscountAmount from its TotalDiscount, or 0 when
            // cleared. CalculateDiscount and ClearProperties both go through this setter.
            set
            {
                CurrentItem.DiscountItem = value;
                if (CurrentItem.DiscountItem != null)
                    DiscountAmount = CurrentItem.DiscountItem.TotalDiscount;
                else
                    DiscountAmount = 0;
                OnPropertyChanged("Discount");
            }
        }

        public new SalesOrderItemService EmptyOrderItem
        {
            // Typed view over the base blank row; the `as` cast yields null if the base holds
            // another OrderItemService type.
            get { return base.EmptyOrderItem as SalesOrderItemService; }
            set { base.EmptyOrderItem = value; }
        }

        public Customer Customer
        {
            get { return CurrentItem.Customer; }
            // Setting the customer refreshes the campaign list and, when campaigns are enabled,
            // recalculates the total price against the new list. The completion and print flags
            // are re-raised because both depend on the customer.
            set
            {
                CurrentItem.Customer = value;
                OnPropertyChanged("Customer");

                RefreshCampaigns();
                if (CampaignEnabled)
                {
                    CalculateTotalPrice();
                }
                OnPropertyChanged("CompleteOrderEnabled");
                OnPropertyChanged("PrintPackageEnabled");
            }
        }

        /// <summary>
        /// A product picked in the search box goes on the blank row, as a read barcode does.
        /// </summary>
        public void ProductSelected(object product)
        {
            SelectedProduct = (Product)product;
            SetProduct(SelectedProduct);
        }

        /// <summary>
        /// Text in the card entry box; cleared after an automatic completion and when a new order
        /// is loaded.
        /// </summary>
        private string _cardDisplayText;
        public string CardDisplayText
        {
            get { return _cardDisplayText; }
            set
            {
                _cardDisplayText = value;
                OnPropertyChanged("CardDisplayText");
            }
        }

        private SalesCard _selectedCard;
        /// <summary>
        /// Selecting a card copies its customer onto the order, which refreshes campaigns. It then
        /// loads the card transactions so Balance is current. If configured, and completion is
        /// allowed, it completes the order at once. Clearing the card drops the transactions, so
        /// Balance reads 0.
        /// </summary>
        public SalesCard SelectedCard
        {
            get { return _selectedCard; }
            set
            {
                _selectedCard = value;

                if (_selectedCard != null)
                {
                    if (_selectedCard.Customer != null)
                    {
                        Customer = _selectedCard.Customer;
                    }

                    loadTransactions();

                    // Completion is checked after loadTransactions because CompleteOrderEnabled
                    // needs the card balance.
                    if (CompleteOrderEnabled && SalesConfiguration.AfterSalesCardSelectedComplete)
                    {
                        CompleteOrder();

                        Client.ShowMessage("Sipariş Tamamlandı", MessageType.Info);
                        CardDisplayText = string.Empty;
                    }
                }
                else
                {
                    _transactions = null;
                    LastTransaction = null;
                }

                OnPropertyChanged("SelectedCard");
                OnPropertyChanged("CardChargeVisibility");
            }
        }

        
        /// <summary>
        /// Filled only by loadTransactions and cleared with the card; the getter raises no change
        /// notification.
        /// </summary>
        private DataList<SalesCardTransaction> _transactions;
        public DataList<SalesCardTransaction> Transactions
        {
            get
            {
               
                return _transactions;
            }
        }

        private SalesCardTransaction _lastTransaction;
        /// <summary>
        /// Set by loadTransactions and CardCharged. The setter re-raises Balance and
        /// CompleteOrderEnabled, which are both derived from it.
        /// </summary>
        public SalesCardTransaction LastTransaction
        {
            get { return _lastTransaction; }
            private set
            {
                _lastTransaction = value;
                OnPropertyChanged("LastTransaction");
                OnPropertyChanged("Balance");
                OnPropertyChanged("CompleteOrderEnabled");
            }
        }
        /// <summary>
        /// CurrentBalance of the transaction with the highest Id, or 0 when there is none.
        /// </summary>
        public decimal Balance
        {
            get
            {
                if (LastTransaction != null)
                {
                    return (LastTransaction.CurrentBalance);
                }
                return 0;
            }
        }

        private Product _selectedProduct;
        public Product SelectedProduct
        {
            get { return _selectedProduct; }
            set
            {
               
                    _selectedProduct = value;
                    OnPropertyChanged("SelectedProduct");
               
            }
        }

        #region Serial Port
        /// <summary>
        /// Last weight parsed from the scales. SerialPortTotalPrice and the row flag are re-raised
        /// because both depend on it.
        /// </summary>
        private decimal _serialPortAmount;
        public decimal SerialPortAmount
        {
            get { return _serialPortAmount; }
            set
            {
                _serialPortAmount = value;
                OnPropertyChanged("SerialPortAmount");
                OnPropertyChanged("SerialPortTotalPrice");
                OnPropertyChanged("SelectedOrderItemForSerialPort");
            }
        }

        /// <summary>
        /// Price of the weighed amount, given only for product rows whose quantity type is not
        /// integer, and rounded to Decimalplaces. Example: price 12.50 and weight 1.234 give
        /// 15.425, which rounds to 15.42 under the default to-even midpoint rule.
        /// </summary>
        public decimal SerialPortTotalPrice
        {
            get
            {
                if (SelectedOrderItem?.Product != null && !SelectedOrderItem.QuantityType.IsInteger)
                {
                    return Math.Round(SelectedOrderItem.Price * SerialPortAmount, Decimalplaces);
                }
                return 0;
            }
        }

        /// <summary>
        /// Same condition as SerialPortTotalPrice; it decides whether the scales amount can be
        /// applied to the selected row.
        /// </summary>
        public bool SelectedOrderItemForSerialPort
        {
            get { return (SelectedOrderItem?.Product != null && !SelectedOrderItem.QuantityType.IsInteger); }
        }

        /// <summary>
        /// Keeps the reader loop running; set true after the port opens and false by OnAfterClosed.
        /// </summary>
        private bool _serialPortReading;
        private SerialPort _serialPort;
        private Task _readThread;

        /// <summary>
        /// Opens a port only when the integration is on and no port exists yet, so repeated calls
        /// from OnOrderItemsLoaded reuse the running reader. Without a configured port name the
        /// default SerialPort constructor is used. The 500 ms timeouts make ReadLine return through
        /// TimeoutException, so the reader loop can see the flag.
        /// </summary>
        private void OpenSerialPort()
        {
            if (SalesConfiguration.ScalesSerialPortIntegration && _serialPort == null)
            {
                if (!string.IsNullOrEmpty(SalesConfiguration.ScalesSerialPort))
                {
                    _serialPort = new SerialPort(SalesConfiguration.ScalesSerialPort);
                }
                else
                {
                    _serialPort = new SerialPort();
                }
                _serialPortReading = false;
                _serialPort.ReadTimeout = 500;
                _serialPort.WriteTimeout = 500;

                try
                {
                    _serialPort.Open();
                    _serialPortReading = true;
                    _readThread = Task.Run(() => ReadSerialPort());
                }
                catch (Exception ae)
                {
                    // Open failures are logged and shown, not rethrown, so loading the order goes
                    // on without the scales.
                    Client.LogAndShowException(ae);
                }
            }
        }

        /// <summary>
        /// Worker-thread loop. For each line it drops the first three characters and removes "kg".
        /// If the current culture's decimal separator is missing, it replaces '.' with that
        /// separator and parses with the current culture. Example: "ABC1.250kg" becomes "1.250".
        /// Under a comma culture this becomes "1,250", which parses to 1.25. Lines of three
        /// characters or fewer are ignored.
        /// </summary>
        private void ReadSerialPort()
        {
            while (_serialPortReading)
            {
                try
                {
                    var data = _serialPort.ReadLine();

                    if (!string.IsNullOrEmpty(data) && data.Length > 3)
                    {
                        decimal amount;
                        var dataAmount = data.Substring(3);
                        dataAmount = dataAmount.Replace("kg", "");

                        if (dataAmount.IndexOf(Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator) == -1)
                        {
                            dataAmount = dataAmount.Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                        }

                        if ((decimal.TryParse(dataAmount, out amount)))
                        {
                            // The amount is set on the dispatcher because the setter raises
                            // bound-property notifications.
                            Client.DispatcherInvoke(() =>
                            {
                                SerialPortAmount = amount;
                            });
                        }
                    }
                }
                catch (TimeoutException) { }
            }
            // Once the loop ends the port is closed and both fields are cleared, so a later
            // OpenSerialPort builds a new port.
            if (_serialPort != null && _serialPort.IsOpen)
            {
                _serialPort.Close();
            }
            _readThread = null;
            _serialPort = null;
        }

        private void SetSerialPortAmount()
        {
            // Applies the last weight to the selected row only when that row is a product with a
            // non-integer quantity type.
            if (SelectedOrderItemForSerialPort)
            {
                SelectedOrderItem.Amount = SerialPortAmount;
            }
        }
        #endregion

        #region Commands
        #region OpenDiscountCommand
        private ICommand _openDiscountCommand;

        public ICommand OpenDiscountCommand
        {
            get
            {
                if (_openDiscountCommand == null)
                {
                    _openDiscountCommand = new RelayCommand(p =>
                    {
                        // Toggles the discount panel's visibility.
                        DiscountIsVisible = !DiscountIsVisible;

                    });
                }
                return _openDiscountCommand;
            }
        }
        #endregion.

        #region ChangeOrderCommand
        private ICommand _changeOrderCommand;

        public ICommand ChangeOrderCommand
        {
            get
            {
                if (_changeOrderCommand == null)
                {
                    _changeOrderCommand = new RelayCommand<SalesOrder>(p =>
                    {
                        changeOrder(p);

                    });
                }
                return _changeOrderCommand;
            }
        }

        public void changeOrder(SalesOrder salesOrder)
        {
            // The index is found before the current order is parked, and addDraftOrders appends to
            // the end, so the index still points to the chosen draft. Only orders in the list are
            // accepted.
            int index = DraftOrderList.IndexOf(salesOrder);
            if (index > -1)
            {
                // Unsaved changes on the current order must be confirmed before it is swapped out.
                if (!ValuesChanged() || Client.ShowComfirmation(ConfirmationMessage, ConfirmationTitle))
                {
                    ShowDraftOrders = false;

                    // The current order, if it is saved and open, goes to the drafts before the
                    // chosen one is removed and loaded.
                    addDraftOrders();

                    DraftOrderList.RemoveAt(index);
                    OnPropertyChanged("DraftOrdersEditable");

                    EditItem(salesOrder);

                }
            }
        }

        #endregion.

        #region SerialPortAmountCommand
        private ICommand _setSerialPortAmountCommand;

        public ICommand SetSerialPortAmountCommand
        {
            get
            {
                if (_setSerialPortAmountCommand == null)
                {
                    _setSerialPortAmountCommand = new RelayCommand(p =>
                    {
                        SetSerialPortAmount();

                    });
                }
                return _setSerialPortAmountCommand;
            }
        }
        #endregion.

        #region DraftOrdersCommand
        private ICommand _draftOrdersCommand;

        public ICommand DraftOrdersCommand
        {
            get
            {
                if (_draftOrdersCommand == null)
                {
                    _draftOrdersCommand = new RelayCommand(p =>
                    {
                        // Toggles the draft order list.
                        ShowDraftOrders = !ShowDraftOrders;

                    });
                }
                return _draftOrdersCommand;
            }
        }
        #endregion.

        #region KeepOrderCommand
        private ICommand _keepOrderCommand;

        /// <summary>
        /// Keeps the open order and starts a new one; the kept order is listed in DraftOrderList
        /// and taken up again with ChangeOrderCommand.
        /// </summary>
        public ICommand KeepOrderCommand
        {
            get
            {
                if (_keepOrderCommand == null)
                {
                    _keepOrderCommand = new RelayCommand(p =>
                    {
                        // Only an editable order with a positive total that saves successfully is
                        // kept before a new order starts.
                        if (IsEditable && TotalPrice > 0 && Save())
                        {
                            CreateNewItem();
                        }
                    });
                }
                return _keepOrderCommand;
            }
        }
        #endregion.

        #region CardChargeCommand
        private CardChargeService _cardChargeService;
        private ICommand _cardChargeCommand;

        public ICommand CardChargeCommand
        {
            get
            {
                if (_cardChargeCommand == null)
                {
                    _cardChargeCommand = new RelayCommand(p =>
                    {
                        // A fresh charge service per run, kept in a field so CardCharged can read
                        // its Transaction after the charge window saves.
                        _cardChargeService = Client.GetService<CardChargeService>();
                        _cardChargeService.ParentSeriviceId = Id;
                        _cardChargeService.CreateNewItem();
                        _cardChargeService.SelectedCard = SelectedCard;
                        _cardChargeService.OnAfterSaveMethod = CardCharged;

                        Client.OpenWindow(_cardChargeService, true);
                    });
                }
                return _cardChargeCommand;
            }
        }

        private ICommand _printPackageCommand;

        public ICommand PrintPackageCommand
        {
            get
            {
                if (_printPackageCommand == null)
                {
                    _printPackageCommand = new RelayCommand(p =>
                    {
                        // Prints nothing unless package info is enabled and PrintPackageEnabled
                        // allows it.
                        if (PackageInfoVisibility && PrintPackageEnabled)
                            Client.Print(CurrentItem, PrintingType.OrderPackage);
                    });
                }
                return _printPackageCommand;
            }
        }

        /// <summary>
        /// Takes the saved charge transaction as the newest one, updating Balance and completion
        /// without reloading from the data source.
        /// </summary>
        public void CardCharged()
        {
            if (_cardChargeService != null && _cardChargeService.Transaction != null)
            {
                LastTransaction = _cardChargeService.Transaction;
            }
        }
        #endregion
        #endregion .
        /// <summary>
        /// Besides the base behaviour, re-raises the scale-dependent fields when the scales
        /// integration is on.
        /// </summary>
        protected override void OnSelectedOrderItemChanged()
        {
            base.OnSelectedOrderItemChanged();
            if (SalesConfiguration.ScalesSerialPortIntegration)
            {
                OnPropertyChanged("SerialPortTotalPrice");
                OnPropertyChanged("SelectedOrderItemForSerialPort");
            }
        }
        protected override void OnOrderItemsChanged()
        {
            base.OnOrderItemsChanged();
            if (SalesConfiguration.ScalesSerialPortIntegration)
            {
                OnPropertyChanged("SerialPortTotalPrice");
                OnPropertyChanged("SelectedOrderItemForSerialPort");
            }
        }

        /// <summary>
        /// Account payment needs a customer. Card payment needs a card whose balance plus credit
        /// covers the total. Example: balance 40, credit 20, total 60 is allowed; total 60.01 is
        /// not.
        /// </summary>
        public override bool CompleteOrderEnabled
        {
            get
            {
                return
                    base.CompleteOrderEnabled &&
                    (PaymentType != PaymentType.Account || CurrentItem.Customer != null) &&
                    (PaymentType != PaymentType.Card || (SelectedCard != null && (Balance + SelectedCard.CreditAmount) >= TotalPrice));
            }
        }
        public bool CashAmountVisibled
        {
            get
            {
                return PaymentType == PaymentType.Cash;
            }
        }

        /// <summary>
        /// Quick cash buttons: index 0 to 5 set 5, 10, 20, 50, 100 or 200. The initial -1 or any
        /// other index leaves CashAmount unchanged.
        /// </summary>
        int _selectedAmountIndex = -1;
        public int SelectedAmountIndex
        {
            get
            {
                return _selectedAmountIndex;
            }
            set
            {
                _selectedAmountIndex = value;

                if (_selectedAmountIndex == 0)
                {
                    CashAmount = 5;
                }
                else if (_selectedAmountIndex == 1)
                {
                    CashAmount = 10;
                }
                else if (_selectedAmountIndex == 2)
                {
                    CashAmount = 20;
                }
                else if (_selectedAmountIndex == 3)
                {
                    CashAmount = 50;
                }
                else if (_selectedAmountIndex == 4)
                {
                    CashAmount = 100;
                }
                else if (_selectedAmountIndex == 5)
                {
                    CashAmount = 200;
                }
            }
        }

        /// <summary>
        /// Needs SelectedCard to be set. It fetches the card's transactions by CardId and takes the
        /// highest Id as the latest, not the latest date. An empty or null result leaves
        /// LastTransaction null, so Balance is 0.
        /// </summary>
        private void loadTransactions()
        {
            _transactions = DataSource.SalesCardTransactions.GetItems(new FilterContext().AddFilter(new IntFilter { FieldName = "CardId", Value = SelectedCard.Id }));
            SalesCardTransaction lastTransaction = null;
            if (_transactions != null)
            {
                foreach (SalesCardTransaction transaction in _transactions)
                {
                    if (lastTransaction == null || transaction.Id > lastTransaction.Id)
                    {
                        lastTransaction = transaction;
                    }
                }
            }

            LastTransaction = lastTransaction;
        }

        protected override void OnAfterCalculateTotalPrice()
        {
            base.OnAfterCalculateTotalPrice();
            // InsufficientBalance depends on TotalPrice, so the Balance error is re-evaluated
            // after every total change.
            InvokeErrorsChanged("Balance");
        }

        /// <summary>
        /// A product already on the order gets its quantity incremented instead of a new row, when
        /// that row allows quantity changes. Returning false stops the caller from putting the
        /// product on another row. Otherwise the base rule decides.
        /// </summary>
        public override bool ValidateProductChange(Product product)
        {
            if (product != null)
            {
                var orderItem = OrderItems.FirstOrDefault(o => o.Product != null && o.Product.Id == product.Id);
                if (orderItem != null && orderItem.QuantityChangeEnabled)
                {
                    orderItem.PlusQuantityCommand.Execute(null);
                    return false;
                }
            }

            return base.ValidateProductChange(product);
        }

        /// <summary>
        /// Only a new blank row takes the product; otherwise the call does nothing.
        /// </summary>
        private void SetProduct(Product product)
        {
            if (EmptyOrderItem != null && EmptyOrderItem.IsNew)
            {
                EmptyOrderItem.Product = product;
            }
        }

        /// <summary>
        /// Row service bound to this order, wrapping the given item or a new empty one.
        /// </summary>
        protected override OrderItemService<SalesOrderItem> CreateNewOrderItem(SalesOrderItem orderItem = null)
        {
            return new SalesOrderItemService(this) { OrderItem = (orderItem != null ? orderItem : new SalesOrderItem()) };
        }

        public override void CompleteOrder()
        {
            // The same rule the UI uses; calling it while not allowed is a silent no-op.
            if (!CompleteOrderEnabled)
                return;

            try
            {
                // Payment, stock, order and card transaction are written in one transaction, so a
                // failure in any of them undoes the others.
                DataSource.BeginTransaction();

                CurrentItem.Date = Client.ServerNow;

                // An order keeps its number once assigned; OnBeforeSave applies the same rule.
                if (CurrentItem.OrderNo == 0)
                {
                    CurrentItem.OrderNo = Dataset.GetSequence(OrderNoIdentity);
                }

                // Cash, POS and Card record a paid payment for the full total and complete the
                // order. Any other type, Account included, records no payment and only marks the
                // order PackageOut.
                if (PaymentType == PaymentType.Cash || PaymentType == PaymentType.POS || PaymentType == PaymentType.Card)
                {
                    DataSource.SalesPayments.Add(new SalesPayment()
                    {
                        CustomerId = Customer != null ? Customer.Id : 0,
                        Customer = Customer,
                        Amount = TotalPrice,
                        PaymentType = PaymentType,
                        Date = CurrentItem.Date,
                        Paid = true
                    });

                    CurrentItem.Status = OrderStatus.Completed;
                }
                else
                {
                    CurrentItem.Status = OrderStatus.PackageOut;
                }        

                Stock.UpdateStock(CurrentItem);

                Save();
                
                // Runs after Save, inside the same transaction; it throws when the card balance is
                // insufficient, which rolls everything back.
                AddCardTransaction();

                DataSource.CommitTransaction();
            }
            catch
            {
                // On failure the order is reopened. A new order gets Id 0 back so a retry inserts
                // it again, and the error is rethrown to the caller.
                DataSource.RollbackTransaction();

                CurrentItem.Status = OrderStatus.Open;

                if (IsNew && CurrentItem.Id > 0)
                {
                    CurrentItem.Id = 0;
                }

                throw;
            }
            finally
            {
                // Runs on both paths, so the command states match the status after success or
                // rollback.
                RefreshCommands();
            }

            // Reached only on success, because the catch rethrows.
            if (SalesConfiguration.AfterCompletedPrint)
                PrintCommand.Execute(null);

            if (SalesConfiguration.AfterCompletedAddNewItem)
                AddItemCommand.Execute(null);

        }

        protected override void RefreshCommands()
        {
            base.RefreshCommands();
            OnPropertyChanged("OpenDiscountEnabled");
        }

        /// <summary>
        /// Only for card payment. It reloads the transactions so the balance comes from the store,
        /// then checks the balance again. It writes a Payment transaction with the balance before
        /// and after. Example: balance 100, total 30 gives Balance 100 and CurrentBalance 70.
        /// Balance 10 with credit 50 on a total of 40 passes and gives CurrentBalance -30.
        /// </summary>
        public void AddCardTransaction()
        {
            if (SalesCardOperation)
            {
                loadTransactions();

                if (SelectedCard != null && Balance + SelectedCard.CreditAmount < TotalPrice)
                {
                    throw new Exception("Bakiye Yetersiz!");
                }
                var transaction = new SalesCardTransaction()
                {
                    TransactionDate = CurrentItem.Date,
                    Card = SelectedCard,
                    Type = TransactionType.Payment,
                    Amount = TotalPrice,
                    Balance = Balance,
                    CurrentBalance = Balance - TotalPrice,
                    Order = CurrentItem
                };

                DataSource.SalesCardTransactions.Add(transaction);
                DataSource.SaveChanges();
            }
        }



        /// <summary>
        /// Null until RefreshCampaigns runs with campaigns enabled; shared by CalculateDiscount and
        /// GetAvailableDiscount.
        /// </summary>
        List<SalesCampaign> availableCampaigns;
        private void RefreshCampaigns()
        {
            if (CampaignEnabled)
            {
                availableCampaigns = Client.CampaignManager.GetAvailableCampaigns(this);
            }

        }
        /// <summary>
        /// The order-level discount comes only from campaigns, through CalculateDiscount.
        /// </summary>
        protected override void CalculateDiscountAmount()
        {
            CalculateDiscount();
        }

        /// <summary>
        /// Considers campaigns whose order total limit is met and that give a rate or an amount.
        /// Each one's total = amount + round(total * rate / 100). The largest total wins, and on a
        /// tie the first one is kept. Example: total 200, campaign A amount 15 gives 15, campaign B
        /// rate 10% gives 20, so B wins and DiscountAmount becomes 20. With no campaigns the
        /// discount is cleared; with campaigns that all fail, it is set to null too.
        /// </summary>
        private void CalculateDiscount()
        {
            if (availableCampaigns != null && availableCampaigns.Count > 0)
            {
                DiscountItem discount = null;
                decimal totalDiscount = 0;
                foreach (var salesCampaign in availableCampaigns)
                {
                    if (salesCampaign.OrderTotalPriceLimit <= TotalPrice)
                    {
                        if (salesCampaign.DiscountRate > 0 || salesCampaign.DiscountAmount > 0)
                        {
                            totalDiscount = salesCampaign.DiscountAmount;
                            totalDiscount += Math.Round(TotalPrice * salesCampaign.DiscountRate / 100, Decimalplaces);

                            if (discount == null)
                            {
                                discount = new DiscountItem()
                                {
                                    CampaignId = salesCampaign.Id,
                                    Discount = salesCampaign.DiscountAmount,
                                    DiscountRate = salesCampaign.DiscountRate,
                                    TotalDiscount = totalDiscount
                                };
                            }
                            else if (discount.TotalDiscount < totalDiscount)
                            {
                                discount.CampaignId = salesCampaign.Id;
                                discount.Discount = salesCampaign.DiscountAmount;
                                discount.DiscountRate = salesCampaign.DiscountRate;
                                discount.TotalDiscount = totalDiscount;
                            }
                        }
                    }
                }
                Discount = discount;
            }
            else
            {
                Discount = null;
            }
        }

        public override DiscountItem GetAvailableDiscount(OrderItemService<SalesOrderItem> orderItemService)
        {
            // Casts to the sales row service; passing another row service type throws
            // InvalidCastException.
            return GetAvailableDiscount((SalesOrderItemService)orderItemService);
        }

        /// <summary>
        /// Refreshes campaigns on every call and needs a product with a positive price and amount.
        /// A condition applies when it matches by product id or category and its MinAmount ≤
        /// amount. Its total = Discount*amount + round(amount*price*rate/100), plus, when MinAmount
        /// and DiscountAmount are positive, truncate(amount/MinAmount)*DiscountAmount*price.
        /// Example: price 10, amount 7, MinAmount 3, DiscountAmount 1 gives 2*1*10 = 20, with
        /// discountAmount 2. The largest total across campaigns wins; with none, it returns null.
        /// </summary>
        public DiscountItem GetAvailableDiscount(SalesOrderItemService orderItemService)
        {
            RefreshCampaigns();
            if (availableCampaigns != null && availableCampaigns.Count > 0 && orderItemService.Product != null && orderItemService.Price > 0 && orderItemService.Amount > 0)
            {
                DiscountItem discount = null;
                decimal totalDiscount = 0;
                foreach (var salesCampaign in availableCampaigns)
                {
                    if (salesCampaign.DiscountConditions != null && salesCampaign.OrderTotalPriceLimit <= TotalPrice)
                    {
                        foreach (var discountCondition in salesCampaign.DiscountConditions)
                        {
                            if ((discountCondition.ProductId == orderItemService.Product.Id ||
                                (discountCondition.CategoryId != null && CategoryMatch(discountCondition.CategoryId.Value, orderItemService.Product.CategoryId))) &&
                                discountCondition.MinAmount <= orderItemService.Amount)
                            {
                                decimal discountAmount = 0;
                                totalDiscount = discountCondition.Discount * orderItemService.Amount;
                                if (discountCondition.DiscountRate > 0)
                                {
                                    totalDiscount += Math.Round(orderItemService.Amount * orderItemService.Price * discountCondition.DiscountRate / 100, Decimalplaces);
                                }
                                if (discountCondition.MinAmount > 0 && discountCondition.DiscountAmount > 0 && orderItemService.Amount >= discountCondition.MinAmount)
                                {
                                    totalDiscount += Math.Round(((int)(orderItemService.Amount / discountCondition.MinAmount)) * discountCondition.DiscountAmount * orderItemService.Price, Decimalplaces);
                                    discountAmount = Math.Round(((int)(orderItemService.Amount / discountCondition.MinAmount)) * discountCondition.DiscountAmount, Decimalplaces);
                                }

                                if (discount == null)
                                {
                                    discount = new DiscountItem()
                                    {
                                        CampaignId = salesCampaign.Id,
                                        ProductId = discountCondition.ProductId,
                                        CategoryId = discountCondition.CategoryId,
                                        DiscountAmount = discountAmount,
                                        MinAmount = discountCondition.MinAmount,
                                        Discount = discountCondition.Discount,
                                        DiscountRate = discountCondition.DiscountRate,
                                        TotalDiscount = totalDiscount
                                    };
                                }
                                else if (discount.TotalDiscount < totalDiscount)
                                {
                                    discount.CampaignId = salesCampaign.Id;
                                    discount.ProductId = discountCondition.ProductId;
                                    discount.CategoryId = discountCondition.CategoryId;
                                    discount.DiscountAmount = discountAmount;
                                    discount.MinAmount = discountCondition.MinAmount;
                                    discount.Discount = discountCondition.Discount;
                                    discount.DiscountRate = discountCondition.DiscountRate;
                                    discount.TotalDiscount = totalDiscount;
                                }
                            }
                        }
                    }
                }
                return discount;
            }
            return null;
        }

        /// <summary>
        /// Equal ids match. Otherwise the child's Code must start with the parent's Code: parent
        /// "01" matches child "0103". A parent without a Code, or a missing parent, never matches.
        /// </summary>
        public bool CategoryMatch(int parentId, int childid)
        {
            if (parentId == childid)
            {
                return true;
            }

            DataList<Category> cats = DataSource.Categories.GetItems();

            Category category = cats.GetById(parentId);

            return category != null && !string.IsNullOrEmpty(category.Code) && cats.FirstOrDefault(c => !string.IsNullOrEmpty(c.Code) && c.Code.StartsWith(category.Code) && c.Id == childid) != null;
        }

        #region AddFavoriteItemCommand
        private ICommand _addFavoriteItemCommand;

        public ICommand AddFavoriteItemCommand
        {
            get
            {
                if (_addFavoriteItemCommand == null)
                {
                    // Puts the favourite product on the blank row like ProductSelected, but leaves
                    // SelectedProduct unchanged.
                    _addFavoriteItemCommand = new RelayCommand<Product>(o =>
                    {
                        SetProduct(o);
                    });
                }
                return _addFavoriteItemCommand;
            }
        }
        #endregion

        public override void CancelOrder()
        {
            // When allowed, the order is stamped Cancelled with server time and saved; there is no
            // payment or stock step here.
            if (CancelOrderEnabled)
            {
                CurrentItem.Status = OrderStatus.Cancelled;
                CurrentItem.Date = Client.ServerNow;
                Save();
                RefreshCommands();
            }
        }

        protected override void OnAfterBarcodeMatch(Product product, decimal amount)
        {
            ((SalesOrderItemService)SelectedOrderItem).Product = product;
            // A positive amount from the barcode replaces the row's amount; 0 keeps the row's
            // current amount.
            if (amount > 0)
            {
                ((SalesOrderItemService)SelectedOrderItem).Amount = amount;
            }
        }

        /// <summary>
        /// The key is uppercased. A key that parses as a long matches active customers by a
        /// substring of the phone number. Any other key matches active customers whose uppercased
        /// full name contains it. An empty key lists all active customers.
        /// </summary>
        private IList SearchCustomer(string searchKey)
        {
            if (!string.IsNullOrEmpty(searchKey))
            {
                searchKey = searchKey.ToUpper();

                long key = 0;
                if (long.TryParse(searchKey, out key))
                {
                    return DataSource.Customers.GetItems().Where(c => !c.Deactive && c.Phone != null && c.Phone.Contains(searchKey)).ToList();
                }

                return DataSource.Customers.GetItems().Where(c => c.FullName.ToUpper().Contains(searchKey) && !c.Deactive).ToList();
            }
            return DataSource.Customers.GetItems().Where(c => !c.Deactive).ToList();
        }
        
        /// <summary>
        /// Matches active cards by exact card number first, then by identity number, ignoring case.
        /// A match sets SelectedCard, which may complete the order. A key with no match clears the
        /// card, and an empty key leaves it as it is. It always returns null, so the box shows no
        /// result list.
        /// </summary>
        private IList SearchCards(string searchKey)
        {
            DataList<SalesCard> cards = DataSource.SalesCards.GetItems();
            if (!string.IsNullOrEmpty(searchKey))
            {
                searchKey = searchKey.ToUpper();

                var card = cards.FirstOrDefault(c => c.Active && c.CardNo.ToUpper() == searchKey);
                if (card != null)
                {
                    SelectedCard = card;
                    return null;
                }

                card = cards.FirstOrDefault(c => c.Active && c.IdentityNo != null && c.IdentityNo.ToUpper() == searchKey);
                if (card != null)
                {
                    SelectedCard = card;
                    return null;
                }
                SelectedCard = null;
            }
            return null;
        }

        protected override bool HasErrors
        {
            // An insufficient card balance counts as an error alongside the base errors.
            get { return base.HasErrors || InsufficientBalance; }
        }

        protected override IEnumerable GetValidationText(string propertyName)
        {
            // This text is raised through OnAfterCalculateTotalPrice's
            // InvokeErrorsChanged("Balance").
            if (propertyName == "Balance" && InsufficientBalance)
            {
                return new List<string>() { "Yetersiz Bakiye!" };
            }

            return base.GetValidationText(propertyName);
        }

        protected override void OnBeforeSave()
        {
            base.OnBeforeSave();
            // Copies the view's payment type onto the order and gives it a number if it has none,
            // so kept drafts are numbered too.
            CurrentItem.PaymentType = PaymentType;
            if (CurrentItem.OrderNo == 0)
            {
                CurrentItem.OrderNo = Dataset.GetSequence(OrderNoIdentity);
            }
        }

        public override bool ValuesChanged()
        {
            // A changed payment type counts as an unsaved change, so changeOrder asks for
            // confirmation.
            return (CurrentItem.PaymentType != PaymentType || base.ValuesChanged());
        }

        protected override void OnBeforeCreateNewItem()
        {
            // Before a new order starts, the current saved open order is parked in the drafts.
            addDraftOrders();
        }

        private void addDraftOrders()
        {
            // Only saved (not new) orders that are still Open are parked; new, completed,
            // cancelled or PackageOut orders are not.
            if (CurrentItem != null && !IsNew && CurrentItem.Status == OrderStatus.Open)
            {
                DraftOrderList.Add(CurrentItem);
                OnPropertyChanged("DraftOrdersEditable");
            }
        }
        protected override void OnOrderItemsLoaded()
        {
            base.OnOrderItemsLoaded();
            // New orders start with the configured default payment type, or Cash, with no card and
            // an empty card box. Loaded orders keep their stored type.
            if (IsNew)
            {
                if (SalesConfiguration.DefaultPaymentType.HasValue)
                {
                    CurrentItem.PaymentType = SalesConfiguration.DefaultPaymentType.Value;
                }
                else
                {
                    CurrentItem.PaymentType = PaymentType.Cash;
                }

                OnPropertyChanged("Customer");
                SelectedCard = null;

                if (CardDisplayText != null)
                {
                    CardDisplayText = null;
                }
            }
            // Syncs the view's payment type to the order so ValuesChanged starts out equal.
            PaymentType = CurrentItem.PaymentType;
            // Repeated calls keep the reader that is already running, since OpenSerialPort only
            // acts when no port exists.
            OpenSerialPort();
        }

        /// <summary>
        /// A new order starts without the previous order's discounts; its totals are zeroed after
        /// this.
        /// </summary>
        protected override void ClearProperties()
        {
            base.ClearProperties();
            // The card is dropped for every order, new or loaded, which also clears its
            // transactions and Balance.
            SelectedCard = null;
            if (IsNew)
            {
                SelectedDiscountRate = 0;
                FixDiscount = 0;
                Discount = null;
            }
        }

        protected override void OnAfterClosed()
        {
            base.OnAfterClosed();
            // Stops the reader loop; within one read timeout it leaves the loop and closes the
            // port.
            _serialPortReading = false;
        }
    }
}
