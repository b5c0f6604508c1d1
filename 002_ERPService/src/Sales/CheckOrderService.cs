/*
 * Runs one check from ordering to payment: it holds the check's account, its line-item services,
 * the payments and a discount choice, and saves through the base order service after each step.
 * Send moves lines from WaitingSummary to Preparing, and AddPayment records payments. When a
 * payment brings the remaining total to zero, CompleteOrder numbers the check, updates stock and
 * saves it in a transaction, and the account is handed back to the CheckManagerService. Payments
 * are kept twice, in the observable Payments collection for the view and in CurrentItem.Payments
 * for storage, and both are changed together. The discount is chosen by index (0, 10 or 20
 * percent) and drives the suggested payment amounts.
 */
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Service.Configuration;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace ERP.Service.Sales
{
    [Authentication(AvailablePackages = "BD_D")]
    public class CheckOrderService : OrderServiceBase<CheckOrder, CheckOrderItem>
    {
        #region Services

        private AccountService _accountService;
        public AccountService AccountService
        {
            get
            {
                return _accountService;
            }
            set
            {
                // Copies the service's Account onto the current check, and a null service clears
                // it, so CurrentItem must be set first.
                _accountService = value;
                this.Account = _accountService?.Account;
                OnPropertyChanged(nameof(AccountService));
            }
        }

        public CheckManagerService Manager { get; set; }

        public Account Account
        {
            get
            {
                // Reads and writes go straight through CurrentItem; nothing is kept here.
                return CurrentItem.Account;
            }
            private set { CurrentItem.Account = value; OnPropertyChanged(nameof(Account)); }
        }

        public override bool AddEmptyOrderItem
        {
            // Always false for checks; lines are created through GetItemService.
            get { return false; }
        }
        #endregion
        #region View

        #region Commands
        public bool EditItemEnabled
        {
            // The cast holds because CreateNewOrderItem only creates CheckOrderItemService.
            get { return SelectedOrderItem != null && ((CheckOrderItemService)SelectedOrderItem).IsValid; }
        }
        public bool CancelItemEnabled
        {
            get { return SelectedOrderItem != null && ((CheckOrderItemService)SelectedOrderItem).CancelEnabled; }
        }

        public bool CloseOrderEnabled
        {
            // The check can close once it has at least one line and the remaining total is exactly
            // zero.
            get { return OrderItems.Count > 0 && RemainingTotal == 0; }
        }

        private ICommand _editItemCommand;

        public ICommand EditItemCommand
        {
            get
            {
                if (_editItemCommand == null)
                {
                    _editItemCommand = new RelayCommand(p =>
                    {
                        // Opens the selected line's own editor window.
                        Client.OpenWindow(SelectedOrderItem, true);
                    });
                }
                return _editItemCommand;
            }
        }

        private ICommand _cancelItemCommand;

        public ICommand CancelItemCommand
        {
            get
            {
                if (_cancelItemCommand == null)
                {
                    _cancelItemCommand = new RelayCommand(p =>
                    {
                        // CancelItemEnabled is checked again when the command runs, because the
                        // selection may have changed since the button was enabled.
                        if (CancelItemEnabled)
                        {
                            var item = SelectedOrderItem as CheckOrderItemService;
                            if (item != null)
                            {
                                item.Cancel();
                            }
                        }
                        // The line's status may have changed, so both button states are re-read.
                        OnPropertyChanged("EditItemEnabled");
                        OnPropertyChanged("CancelItemEnabled");
                    });
                }
                return _cancelItemCommand;
            }
        }

        public SalesOrderConfigurationService SalesConfiguration
        {
            get { return this.Client.ConfigurationService.SalesOrderConfiguration; }
        }

        #endregion

        #endregion

        #region Items

        protected override void OnAfterEditItem()
        {
            base.OnAfterEditItem();
        }

        public override void CancelOrder()
        {
            // Only an account-bound check releases its account; Manager must be set whenever
            // AccountService is.
            if (CancelOrderEnabled)
            {
                CurrentItem.Status = OrderStatus.Canceled;
                CurrentItem.Date = Client.ServerNow;
                Save();
                if (this.AccountService != null)
                {
                    AccountService.CurrentOrder = null;
                    Manager.ManageOrder(this.AccountService);
                }
                this.RefreshCommands();
            }
        }

        public override void CompleteOrder()
        {
            if (!CompleteOrderEnabled)
            {
                return;
            }

            // The order number, completed status, stock update and save all run in one
            // transaction. On failure the check is open again on its table and a new check gets
            // its id reset, so the next save inserts it again.
            try
            {
                DataSource.BeginTransaction();
                CurrentItem.Date = Client.ServerNow;
                // An order number is drawn only once. After a rollback the number stays on the
                // check, so a retry reuses it.
                if (CurrentItem.OrderNo == 0)
                {
                    CurrentItem.OrderNo = Dataset.GetSequence(OrderNoIdentity);
                }
                CurrentItem.Status = OrderStatus.Complated;
                Stock.UpdateStock(CurrentItem);

                Save();

                DataSource.CommitTransaction();
            }
            catch
            {
                DataSource.RollbackTransaction();
                CurrentItem.Status = OrderStatus.Active;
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

            // Printing and the second Save run after the commit and outside the transaction.
            if (this.SalesConfiguration.AfterCompletedPrint)
            {
                PrintCommand.Execute(null);
            }
            Save();

        }

        protected override void OnSelectedOrderItemChanged()
        {
            base.OnSelectedOrderItemChanged();
            OnPropertyChanged("EditItemEnabled");
            OnPropertyChanged("CancelItemEnabled");
        }


        #endregion

        #region OrderItems

        protected override OrderItemService<CheckOrderItem> CreateNewOrderItem(CheckOrderItem orderItem = null)
        {

            // Wraps the given stored item, or a new empty one, and shares this service's Client.
            return new CheckOrderItemService(this) { Client = Client, OrderItem = orderItem != null ? orderItem : new CheckOrderItem() };
        }

        #endregion

        #region Alternative Methods

        public CheckOrderItemService GetItemService(Product menuItem)
        {
            // Setting MenuItem fills in price and quantity defaults. The line is not part of the
            // check until its own Save adds it.
            CheckOrderItemService orderItem = (CheckOrderItemService)CreateNewOrderItem(null);
            orderItem.MenuItem = menuItem;
            return orderItem;
        }

        public bool SendEnabled
        {
            // True when at least one valid line is still waiting.
            get { return OrderItems.FirstOrDefault(o => ((CheckOrderItemService)o).IsValid && ((CheckOrderItemService)o).Status == OrderStatus.WaitingSummary) != null; }
        }

        public bool PaymentEnabled
        {
            // True when at least one valid line is being prepared.
            get { return OrderItems.FirstOrDefault(o => ((CheckOrderItemService)o).IsValid && ((CheckOrderItemService)o).Status == OrderStatus.Preparing) != null; }
        }

        private ICommand _sendCommand;

        public ICommand SendCommand
        {
            get
            {
                if (_sendCommand == null)
                {
                    _sendCommand = new RelayCommand(p =>
                    {
                        Send();
                    });
                }
                return _sendCommand;
            }
        }


        private void Send()
        {

            // Only valid waiting lines move to Preparing; invalid ones stay waiting. One Save
            // covers them all.
            foreach (CheckOrderItemService orderItem in this.OrderItems)
            {
                if (orderItem.Status == OrderStatus.WaitingSummary && orderItem.IsValid)
                {
                    orderItem.Status = OrderStatus.Preparing;
                }
            }
            Save();
        }

        #endregion

        #region Payment

        private ICommand _paymentCommand;
        /// <summary>
        /// Cleared in OnAfterClosed, so only one payment window is open at a time.
        /// </summary>
        private bool _windowOpened;

        public ICommand PaymentCommand
        {
            get
            {
                if (_paymentCommand == null)
                {
                    _paymentCommand = new RelayCommand(p =>
                    {
                        // The payment window opens with the full remaining total as the amount,
                        // and only when it is not open already.
                        PaymentAmount = this.RemainingTotal;
                        if (!_windowOpened)
                        {
                            _windowOpened = true;
                            Client.OpenWindow(this, true);
                        }
                    });
                }
                return _paymentCommand;
            }
        }



        private ICommand _addPaymentCommand;

        public ICommand AddPaymentCommand
        {
            get
            {
                if (_addPaymentCommand == null)
                {
                    _addPaymentCommand = new RelayCommand(p =>
                    {
                        this.AddPayment();
                    });
                }
                return _addPaymentCommand;
            }
        }

        private ICommand _removePaymentCommand;

        public ICommand RemovePaymentCommand
        {
            get
            {
                if (_removePaymentCommand == null)
                {
                    _removePaymentCommand = new RelayCommand(p =>
                    {
                        this.RemovePayment((SalesPaymentBase)p);
                    });
                }
                return _removePaymentCommand;
            }
        }


        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();
            if (CurrentItem.Payments == null)
            {
                CurrentItem.Payments = new List<SalesPaymentBase>();
            }
            // The stored rate (0, 10 or 20) is shown again as its index.
            SelectedDiscountRate = (int)(CurrentItem.DiscountRate / 10);
        }

        protected override void OnAfterClosed()
        {
            base.OnAfterClosed();
            _windowOpened = false;
        }

        private int _selectedPaymentType;

        /// <summary>
        /// 1 means cash; any other value records a credit card payment in AddPayment.
        /// </summary>
        public int SelectedPaymentType
        {
            get { return _selectedPaymentType; }
            set { _selectedPaymentType = value; OnPropertyChanged(nameof(SelectedPaymentType)); }
        }



        private int _selectedPaymentAmountType;

        public int SelectedPaymentAmountType
        {
            get { return _selectedPaymentAmountType; }
            set
            {
                _selectedPaymentAmountType = value;
                // An index of -1 or past the list end is stored but leaves PaymentAmount
                // unchanged.
                if (_selectedPaymentAmountType > -1 && PaymentAmmountList.Count > _selectedPaymentAmountType)
                {
                    PaymentAmount = this.PaymentAmmountList[_selectedPaymentAmountType];
                }
                OnPropertyChanged(nameof(SelectedPaymentAmountType));
            }
        }

        private List<decimal> _paymentAmmountList;

        public List<decimal> PaymentAmmountList
        {
            get
            {
                // The first entry is the remaining total. Then comes each line's price less the
                // discount, rounded to Decimalplaces, e.g. 25 at 10% gives 25 − 2.5 = 22.5, with
                // duplicates skipped. The list is kept until the discount changes or the check is
                // saved.
                if (_paymentAmmountList == null)
                {
                    _paymentAmmountList = new List<decimal>();
                    _paymentAmmountList.Add(this.RemainingTotal);
                    foreach (var oi in OrderItems)
                    {
                        var discuntedPrice = oi.Price - System.Math.Round(oi.Price * DiscountRate / 100, ServiceBase.Decimalplaces);
                        if (!_paymentAmmountList.Contains(discuntedPrice))
                        {
                            _paymentAmmountList.Add(discuntedPrice);
                        }
                    }
                }
                return _paymentAmmountList;
            }
        }

        private int _selectedDiscountRate;

        public int SelectedDiscountRate
        {
            get { return _selectedDiscountRate; }
            set
            {
                _selectedDiscountRate = value;
                // Indexes other than 0, 1 and 2 keep the previous DiscountRate.
                if (_selectedDiscountRate == 0)
                {
                    this.DiscountRate = 0m;
                }
                else if (_selectedDiscountRate == 1)
                {
                    this.DiscountRate = 10m;
                }
                else if (_selectedDiscountRate == 2)
                {
                    this.DiscountRate = 20m;
                }
                // A list that was already built is dropped and the same index is chosen again, so
                // PaymentAmount follows the newly discounted values.
                if (_paymentAmmountList != null)
                {
                    _paymentAmmountList = null;
                    var selectedPaymentAmountType = this.SelectedPaymentAmountType;
                    OnPropertyChanged("PaymentAmmountList");
                    SelectedPaymentAmountType = selectedPaymentAmountType;
                }
                OnPropertyChanged(nameof(SelectedDiscountRate));
                OnPropertyChanged("RemainingTotal");
            }
        }

        private decimal _paymentAmount;

        public decimal PaymentAmount
        {
            get { return _paymentAmount; }
            set { _paymentAmount = value; OnPropertyChanged(nameof(PaymentAmount)); OnPropertyChanged(nameof(AddPaymentEnabled)); }
        }


        public decimal PaymentTotal
        {
            // Sums the observable collection, not CurrentItem.Payments.
            get { return this.Payments.Sum(p => p.Amount); }
        }

        public decimal RemainingTotal
        {
            get { return TotalPrice - PaymentTotal; }
        }


        private SalesPaymentBase _selectedPayment;

        public SalesPaymentBase SelectedPayment
        {
            get { return _selectedPayment; }
            set { _selectedPayment = value; OnPropertyChanged(nameof(SelectedPayment)); }
        }

        private ObservableCollection<SalesPaymentBase> _payments;

        public ObservableCollection<SalesPaymentBase> Payments
        {
            get
            {
                if (_payments == null)
                {
                    // Built from the check's stored list on first read.
                    _payments = new ObservableCollection<SalesPaymentBase>(CurrentItem.Payments);
                }
                return _payments;
            }
        }

        public bool AddPaymentEnabled
        {
            // Remaining 40 allows 40 but not 40.01 or 0.
            get { return this.PaymentAmount > 0 && PaymentAmount <= RemainingTotal; }
        }

        protected override void OnAfterCalculateTotalPrice()
        {
            base.OnAfterCalculateTotalPrice();
            OnPropertyChanged("RemainingTotal");
            OnPropertyChanged("CloseOrderEnabled");
        }

        public void RemovePayment(SalesPaymentBase payment)
        {
            Payments.Remove(payment);
            CurrentItem.Payments.Remove(payment);
            // Saved like an added payment, so the stored check does not keep the removed one.
            this.Save();
            OnPropertyChanged("PaymentTotal");
            OnPropertyChanged("RemainingTotal");
            OnPropertyChanged("CloseOrderEnabled");
            OnPropertyChanged("AddPaymentEnabled");
        }

        public void AddPayment()
        {
            if (AddPaymentEnabled)
            {
                // The payment is added to both lists so the view and the stored check agree.
                SalesPaymentBase payment = new SalesPaymentBase()
                {
                    PaymentType = this.SelectedPaymentType == 1 ? ERP.Model.Framework.PaymentType.Cash : ERP.Model.Framework.PaymentType.CreditCard,
                    Amount = PaymentAmount
                };
                Payments.Add(payment);
                CurrentItem.Payments.Add(payment);
                OnPropertyChanged("PaymentTotal");
                OnPropertyChanged("RemainingTotal");
                OnPropertyChanged("CloseOrderEnabled");
                OnPropertyChanged("AddPaymentEnabled");
                // A full payment completes the order, and CompleteOrder saves it. An account-bound
                // check then closes its window and returns the account to the manager. A partial
                // payment is saved on its own.
                if (this.RemainingTotal == 0)
                {
                    this.CompleteOrder();
                    if (this.AccountService != null)
                    {
                        this.Close();
                        this.AccountService.CurrentOrder = null;
                        this.Manager.ManageOrder(this.AccountService);
                    }
                }
                else
                {
                    this.Save();
                }
            }
        }
        #endregion

        protected override void OnBeforeSave()
        {
            base.OnBeforeSave();
            // StartDate is overwritten on every save until an order number exists. CompleteOrder
            // assigns the number before saving, so the completing save leaves it alone.
            if (CurrentItem.OrderNo == 0)
            {
                CurrentItem.StartDate = this.Client.ServerNow;
            }
            CurrentItem.DiscountRate = DiscountRate;
            // Dropped so the next read rebuilds the list from current totals.
            _paymentAmmountList = null;
            OnPropertyChanged("SendEnabled");
            OnPropertyChanged("PaymentEnabled");
            this.AccountService?.OnPropertyChanged("IsNotNull");
        }

        protected override void CalculateDiscountAmount()
        {
            // DiscountAmount is always zero for checks, whatever DiscountRate is.
            this.DiscountAmount = 0;
        }

    }
}
