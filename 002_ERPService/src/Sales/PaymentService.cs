/*
 * Drives a screen for recording a customer's payment against that customer's invoiced sales
 * orders. Choosing a customer loads the invoiced orders into Orders and each order's TotalPrice
 * into DebitsByOrder. It then subtracts what earlier paid payments with a positive remainder
 * already covered, which leaves Debit as the outstanding total. The entered Amount is clamped to
 * Debit and either spread over the orders by CalculatePayment or built up one order at a time with
 * the add and remove commands, producing PaymentDetails rows. Pay marks the payment paid, flags
 * the orders it fully covers as paid and saves inside one data-source transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using PRISAREN.Client.Cache;

namespace ERP.Service.Sales
{
    public class PaymentService : EntityServiceBase<SalesPayment>
    {
        /// <summary>
        /// Key passed to Dataset.GetSequence to draw ids for detail rows that updatePaymentDetails
        /// attaches to the entity for the first time.
        /// </summary>
        protected static string PaymentDetailIdentity = "PaymentDetails.Id";
        private EntityListSearchModel _customers;
        private System.Collections.ObjectModel.ObservableCollection<SalesOrder> _orders;
        /// <summary>
        /// Open balance per sales order id, seeded with each order's TotalPrice and reduced by
        /// earlier payment details. It is rebuilt on every customer load and set to null when the
        /// current item changes.
        /// </summary>
        private Dictionary<int, decimal> _debitsByOrder;
        private System.Collections.ObjectModel.ObservableCollection<PaymentDetailService> _paymentDetails;
        private Customer _selectedCustomer;
        private SalesOrder _selectedOrder;
        private PaymentDetailService _selectedPaymentDetail;
        private decimal _debit;
        private decimal _amount;
        private ICommand _CalculatePaymentCommand;
        private ICommand _addDetailCommand;
        private ICommand _removeDetailCommand;
        private ICommand _payCommand;

        #region Relations

        /// <summary>
        /// Built once on first access; SelectedItem takes whichever customer is selected at that
        /// moment.
        /// </summary>
        public EntityListSearchModel Customers
        {
            get
            {
                if (_customers == null)
                {
                    _customers = new EntityListSearchModel
                    {
                        SearchFunction = SearchCustomer,
                        SelectedItem = SelectedCustomer
                    };
                }

                return _customers;
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<SalesOrder> Orders
        {
            get { return _orders; }
        }

        public Dictionary<int, decimal> DebitsByOrder
        {
            get { return _debitsByOrder; }
        }

        public System.Collections.ObjectModel.ObservableCollection<PaymentDetailService> PaymentDetails
        {
            get { return _paymentDetails; }
        }

        #endregion

        /// <summary>
        /// The cast throws InvalidCastException when value is not a Customer. A null value clears
        /// the selection without loading anything.
        /// </summary>
        public void CustomerChanged(object value)
        {
            SelectedCustomer = (Customer) value;
        }

        /// <summary>
        /// A key that long.TryParse accepts, such as "5321", is matched as a substring of Phone,
        /// and any other key is matched against FullName. Both sides are upper-cased, so case is
        /// ignored. A null or empty key returns every customer.
        /// </summary>
        private System.Collections.IList SearchCustomer(string searchKey)
        {
            if (!string.IsNullOrEmpty(searchKey))
            {
                searchKey = searchKey.ToUpper();
                long n;
                return long.TryParse(searchKey, out n)
                    ? DataSource.Customers.GetItems().Where(c => c.Phone.ToUpper().Contains(searchKey)).ToList()
                    : DataSource.Customers.GetItems().Where(c => c.FullName.ToUpper().Contains(searchKey)).ToList();
            }

            return DataSource.Customers.GetItems();
        }

        /// <summary>
        /// Orders must load before payments, because loadPayments subtracts from the Debit and
        /// DebitsByOrder that loadOrders has just built. A null customer leaves the previous lists
        /// in place but still raises the notices.
        /// </summary>
        public Customer SelectedCustomer
        {
            get { return _selectedCustomer; }
            set
            {
                _selectedCustomer = value;
                if (SelectedCustomer != null)
                {
                    loadOrders();
                    loadPayments();
                }

                OnPropertyChanged("Orders");
                OnPropertyChanged("PaymentDetails");
                OnPropertyChanged("SelectedCustomer");
                OnPropertyChanged("AmountEnabled");
            }
        }

        /// <summary>
        /// Fetches the customer's orders in Invoiced status, resets Debit to zero and refills
        /// Orders and DebitsByOrder. If the query returns null, Debit and both collections keep
        /// their old contents. Example: orders totalling 100 and 250 give Debit 350 and balances
        /// {A:100, B:250}.
        /// </summary>
        private void loadOrders()
        {
            var context = new FilterContext();
            context.AddFilter(new IntFilter() { FieldName = "CustomerId", Value = SelectedCustomer.Id });
            context.AddFilter(new IntFilter() { FieldName = "Status", Value = (int)OrderStatus.Invoiced });
            var orders = DataSource.SalesOrders.GetItems(context);
            if (orders != null)
            {
                Debit = 0;
                _debitsByOrder = new Dictionary<int, decimal>();
                // Clearing instead of replacing keeps the same ObservableCollection instance for
                // anything already bound to Orders.
                if (Orders == null)
                {
                    _orders = new System.Collections.ObjectModel.ObservableCollection<SalesOrder>();
                }
                else
                {
                    _orders.Clear();
                }
                foreach (var salesOrder in orders)
                {
                    Orders.Add(salesOrder);
                    Debit += salesOrder.TotalPrice;
                    DebitsByOrder[salesOrder.Id] = salesOrder.TotalPrice;
                }
            }
        }

        /// <summary>
        /// Earlier paid payments of this customer that still have a remainder above zero are taken
        /// off. A detail that points at a loaded order lowers both that order's balance and Debit;
        /// details for other orders are ignored. A payment without details lowers only Debit, by
        /// its whole Amount. Example: Debit 350 and a detail of 40 on order A leave A at 60 and
        /// Debit at 310. The method ends by creating a fresh, empty PaymentDetails list.
        /// </summary>
        private void loadPayments()
        {
            var context = new FilterContext();
            context.AddFilter(new IntFilter() { FieldName = "CustomerId", Value = SelectedCustomer.Id });
            context.AddFilter(new DecimalFilter() { FieldName = "RemainingAmount", Value = 0, FilterType = FilterType.Greater });
            var payments = DataSource.SalesPayments.GetItems(context);
            if (payments != null)
            {
                foreach (var customerPayment in payments)
                {
                    if (customerPayment.Paid && customerPayment.Customer != null)
                    {
                        if (customerPayment.PaymentDetails != null && customerPayment.PaymentDetails.Count > 0)
                        {
                            foreach (var paymentDetail in customerPayment.PaymentDetails)
                            {
                                if (paymentDetail.SalesOrderId > 0 && DebitsByOrder != null && DebitsByOrder.ContainsKey(paymentDetail.SalesOrderId))
                                {
                                    Debit -= paymentDetail.Amount;
                                    DebitsByOrder[paymentDetail.SalesOrderId] -= paymentDetail.Amount;
                                }
                            }
                        }
                        else
                        {
                            Debit -= customerPayment.Amount;
                        }
                    }
                }
            }
            _paymentDetails = new System.Collections.ObjectModel.ObservableCollection<PaymentDetailService>();
        }

        public SalesOrder SelectedOrder
        {
            get { return _selectedOrder; }
            set
            {
                _selectedOrder = value;
                OnPropertyChanged("SelectedOrder");
                OnPropertyChanged("AddDetailEnabled");
            }
        }

        public PaymentDetailService SelectedPaymentDetail
        {
            get { return _selectedPaymentDetail; }
            set
            {
                _selectedPaymentDetail = value;
                OnPropertyChanged("SelectedPaymentDetail");
                OnPropertyChanged("RemoveDetailEnabled");
            }
        }

        /// <summary>
        /// Editing is allowed only while the current payment is unpaid and the client is not
        /// read-only. Every other enabled flag in this class, CanBePaid and CanBeDeletedItem build
        /// on it.
        /// </summary>
        public bool Enabled
        {
            get { return !CurrentItem.Paid && !Client.ReadonlyMode; }
        }

        public bool AmountEnabled
        {
            get { return Enabled && SelectedCustomer != null; }
        }

        /// <summary>
        /// An order that already has a detail row is refused, so this path adds each order at most
        /// once.
        /// </summary>
        public bool AddDetailEnabled
        {
            get
            {
                return Enabled
                       && SelectedCustomer != null
                       && SelectedOrder != null
                       && PaymentDetails != null && PaymentDetails.FirstOrDefault(pd => pd.Order.Id == SelectedOrder.Id) == null;
            }
        }

        public bool RemoveDetailEnabled
        {
            get { return Enabled && SelectedCustomer != null && SelectedPaymentDetail != null; }
        }

        public decimal Debit
        {
            get { return _debit; }
            set
            {
                _debit = value;
                OnPropertyChanged("Debit");
                OnPropertyChanged("RemainingAmount");
            }
        }

        /// <summary>
        /// Clamped into the range 0 to Debit: with Debit 310, 500 becomes 310 and -20 becomes 0.
        /// </summary>
        public decimal Amount
        {
            get { return _amount; }
            set
            {
                _amount = value;
                if (_amount > Debit)
                    _amount = Debit;
                if (_amount < 0)
                    _amount = 0;
                OnPropertyChanged("Amount");
                OnPropertyChanged("CanBePaid");
                OnPropertyChanged("RemainingAmount");
            }
        }

        /// <summary>
        /// Example: Debit 310 and Amount 200 give 110. OnBeforeSave stores this value as the
        /// entity's RemainingAmount.
        /// </summary>
        public decimal RemainingAmount
        {
            get { return Debit - Amount; }
        }

        /// <summary>
        /// Rebuilds the details by spending Amount over Orders in list order. Each order gets its
        /// full open balance while enough money is left, the first order that can't be covered gets
        /// the rest, and the loop stops at zero. Example: Amount 150 over balances 100 and 250
        /// gives rows of 100 and 50. Orders missing from DebitsByOrder are skipped, an order whose
        /// balance is already zero gets a zero row, and nothing is added when Debit is zero or
        /// below.
        /// </summary>
        public void CalculatePayment()
        {
            var amount = Amount;
            // PaymentDetails stays null until a customer has been loaded, hence the
            // null-conditional call.
            PaymentDetails?.Clear();
            if (Orders != null && Debit > 0)
            {
                foreach (var order in Orders)
                {
                    if (amount == 0)
                        break;
                    if (DebitsByOrder != null && DebitsByOrder.ContainsKey(order.Id))
                    {
                        if (DebitsByOrder[order.Id] <= amount)
                        {
                            AddDetail(order, DebitsByOrder[order.Id]);
                            amount -= DebitsByOrder[order.Id];
                        }
                        else
                        {
                            AddDetail(order, amount);
                            amount = 0;
                        }
                    }
                }
            }

            OnPropertyChanged("RemainingAmount");
        }

        /// <summary>
        /// Wraps a new, unsaved SalesPaymentDetail. It gets an id and joins the entity's list only
        /// when updatePaymentDetails runs during save. PaymentDetails must not be null here.
        /// </summary>
        private PaymentDetailService AddDetail(SalesOrder order, decimal amount)
        {
            var paymentDetail = new PaymentDetailService()
            {
                Item = new SalesPaymentDetail(),
                Order = order,
                Amount = amount
            };
            PaymentDetails.Add(paymentDetail);
            OnPropertyChanged("CanBePaid");
            return paymentDetail;
        }

        /// <summary>
        /// Adds the selected order's whole open balance to Amount, through its clamp, and as a new
        /// detail row. AddDetailEnabled is checked here because the command calls this method
        /// unconditionally.
        /// </summary>
        private void AddDetail()
        {
            if (AddDetailEnabled)
            {
                Amount += DebitsByOrder[SelectedOrder.Id];
                AddDetail(SelectedOrder, DebitsByOrder[SelectedOrder.Id]);
            }
        }

        /// <summary>
        /// The row's amount comes off Amount, clamped at zero, before the row leaves the list. The
        /// entity's stored copy is dropped later by updatePaymentDetails.
        /// </summary>
        private void RemoveDetail()
        {
            if (RemoveDetailEnabled)
            {
                Amount -= SelectedPaymentDetail.Amount;
                PaymentDetails.Remove(SelectedPaymentDetail);
            }
        }

        /// <summary>
        /// A paid payment, or any payment in read-only mode, can't be deleted.
        /// </summary>
        public override bool CanBeDeletedItem
        {
            get { return base.CanBeDeletedItem && Enabled; }
        }

        public ICommand CalculatePaymentCommand
        {
            get
            {
                if (_CalculatePaymentCommand == null)
                {
                    _CalculatePaymentCommand = new RelayCommand(p => CalculatePayment());
                }
                return _CalculatePaymentCommand;
            }
        }

        public ICommand AddDetailCommand
        {
            get
            {
                if (_addDetailCommand == null)
                {
                    _addDetailCommand = new RelayCommand(p => AddDetail());
                }
                return _addDetailCommand;
            }
        }

        public ICommand RemoveDetailCommand
        {
            get
            {
                if (_removeDetailCommand == null)
                {
                    _removeDetailCommand = new RelayCommand(p => RemoveDetail());
                }
                return _removeDetailCommand;
            }
        }

        /// <summary>
        /// The message is shown only when Pay returns normally. An exception from Pay propagates
        /// out of the command and skips the message.
        /// </summary>
        public ICommand PayCommand
        {
            get
            {
                if (_payCommand == null)
                {
                    _payCommand = new RelayCommand(p =>
                    {
                        Pay();
                        Client.ShowMessage("Ödeme Tamamlandı");
                    });
                }
                return _payCommand;
            }
        }

        /// <summary>
        /// Requires a positive Amount and at least one detail row while editing is allowed.
        /// </summary>
        public bool CanBePaid { get { return Enabled && Amount > 0 && PaymentDetails != null && PaymentDetails.Count > 0; } }

        /// <summary>
        /// A payment that can no longer be edited always reports no changes. Otherwise only the
        /// customer reference and the amount are compared, so detail edits alone don't count as
        /// changes.
        /// </summary>
        public override bool ValuesChanged()
        {
            if (!Enabled)
                return false;
            return CurrentItem.Customer != SelectedCustomer || CurrentItem.Amount != Amount;
        }

        /// <summary>
        /// After the base hook runs, copies the screen state onto the entity: customer, amount, the
        /// remainder derived from Debit, and the synchronized detail list.
        /// </summary>
        protected override void OnBeforeSave()
        {
            base.OnBeforeSave();
            CurrentItem.Customer = SelectedCustomer;
            CurrentItem.Amount = Amount;
            CurrentItem.RemainingAmount = RemainingAmount;
            updatePaymentDetails();
        }

        /// <summary>
        /// The previous payment's lists are dropped, and setting the customer reloads the orders
        /// and gives an empty detail list, which the stored details then fill. Debit is rebuilt
        /// from the stored amount plus remainder; setting Debit before Amount keeps the Amount
        /// clamp from cutting the stored value.
        /// </summary>
        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();
            _paymentDetails = null;
            _orders = null;
            _debitsByOrder = null;
            // For a non-null customer, this setter reloads Orders, DebitsByOrder and an empty
            // PaymentDetails. It also recomputes Debit from the live open balances, a value the
            // next line overwrites.
            SelectedCustomer = CurrentItem.Customer;
            Debit = CurrentItem.Amount + CurrentItem.RemainingAmount;
            Amount = CurrentItem.Amount;
            // PaymentDetails is still null here when the payment has no customer, so stored
            // details are then not shown.
            if (CurrentItem.PaymentDetails != null && PaymentDetails != null)
            {
                foreach (var paymentDetail in CurrentItem.PaymentDetails)
                {
                    // An order this payment closed is no longer among the open ones.
                    PaymentDetails.Add(new PaymentDetailService()
                    {
                        Item = paymentDetail,
                        Order = Orders.FirstOrDefault(o => o.Id == paymentDetail.SalesOrderId) ?? (SalesOrder)DataSource.SalesOrders.GetItemById(paymentDetail.SalesOrderId)
                    });
                }
            }
            RefreshProperties();
        }

        /// <summary>
        /// New detail rows get a sequence id when attached; afterwards any row that is no longer
        /// among PaymentDetails is removed from the entity's list.
        /// </summary>
        private void updatePaymentDetails()
        {
            if (PaymentDetails != null)
            {
                if (CurrentItem.PaymentDetails == null)
                {
                    CurrentItem.PaymentDetails = new List<SalesPaymentDetail>();
                }

                // Collects the ids of the rows still on screen. Contains uses the detail type's
                // equality to decide whether the wrapped detail is already in the entity's list;
                // only details not found there draw a new id.
                var ids = new HashSet<int>();
                foreach (var paymentDetailService in PaymentDetails)
                {
                    if (!CurrentItem.PaymentDetails.Contains(paymentDetailService.Item))
                    {
                        CurrentItem.PaymentDetails.Add(paymentDetailService.Item);
                        paymentDetailService.Item.Id = Dataset.GetSequence(PaymentDetailIdentity);
                    }
                    ids.Add(paymentDetailService.Item.Id);
                }

                // The index advances only when nothing was removed, so RemoveAt doesn't skip the
                // element that shifts into the freed slot. Example: on-screen ids {5,7} and stored
                // ids [5,6,7] remove 6 and keep 5 and 7.
                var index = 0;
                while (index < CurrentItem.PaymentDetails.Count)
                {
                    if (!ids.Contains(CurrentItem.PaymentDetails[index].Id))
                    {
                        CurrentItem.PaymentDetails.RemoveAt(index);
                    }
                    else
                        index++;
                }
            }
        }

        /// <summary>
        /// Inside one transaction, marks the payment paid and dates it with server time, then
        /// defaults an undefined payment type to Promissory. Next it sets Paid status on each order
        /// whose row equals its open balance, saves and commits. Example: an order with balance 100
        /// and a row of 100 becomes Paid, while a row of 50 leaves its status unchanged.
        /// </summary>
        public void Pay()
        {
            try
            {
                DataSource.BeginTransaction();
                CurrentItem.Paid = true;
                CurrentItem.Date = Client.ServerNow;
                if (CurrentItem.PaymentType == PaymentType.Undefined)
                    CurrentItem.PaymentType = PaymentType.Promissory;
                if (Orders != null && Debit > 0 && PaymentDetails != null)
                {
                    foreach (var paymentDetail in PaymentDetails)
                    {
                        // DebitsByOrder holds what was open before this payment, so exact equality
                        // means this row closes the order.
                        if (DebitsByOrder.ContainsKey(paymentDetail.Order.Id) && DebitsByOrder[paymentDetail.Order.Id] == paymentDetail.Amount)
                        {
                            paymentDetail.Order.Status = OrderStatus.Paid;
                            DataSource.SalesOrders.Update(paymentDetail.Order, false);
                        }
                    }
                }

                Save();
                DataSource.CommitTransaction();
            }
            catch
            {
                // On failure the transaction is rolled back and Paid goes back to false. A new
                // entity that received an id during the failed save gets 0 again, and then the
                // exception is rethrown.
                DataSource.RollbackTransaction();
                CurrentItem.Paid = false;
                if (IsNew && CurrentItem.Id > 0)
                    CurrentItem.Id = 0;
                throw;
            }
            finally
            {
                // Runs after both success and failure, since Paid may have changed either way.
                RefreshProperties();
            }
        }

        /// <summary>
        /// Raises the notices for the flags that depend on Paid, read-only mode and the selection.
        /// It is called after the current item changes and after each payment attempt.
        /// </summary>
        private void RefreshProperties()
        {
            OnPropertyChanged("CanBePaid");
            OnPropertyChanged("Enabled");
            OnPropertyChanged("AmountEnabled");
            OnPropertyChanged("AddDetailEnabled");
        }
    }
}
