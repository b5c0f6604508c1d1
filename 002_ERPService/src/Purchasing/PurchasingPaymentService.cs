/*
 * Records a payment to a supplier firm against the unpaid payment plans of that firm's completed
 * purchase orders. Picking a firm loads those plans into PaymentPlans and totals them into Debit.
 * Each plan wrapper reports ticking back through PaidAmountChanged, which keeps paidAmount and
 * Amount in step. CalculatePayment instead spreads a typed Amount over the plans in list order,
 * splitting the one it cannot fully cover. Pay writes the ticked plans, the new split plans, the
 * touched orders and the payment in one transaction. OnBeforeSave and OnCurrentItemChanged map
 * these working values to and from the stored entity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ERP.Service.Framework;
using ERP.Model;
using ERP.Model.Framework;
using ERP.Model.Purchasing;
using PRISAREN.Client;
using PRISAREN.Client.Cache;
using ERP.Service.Framework.Attributes;

namespace ERP.Service.Purchasing
{
    public class PurchasingPaymentService : EntityServiceBase<PurchasingPayment>
    {
        ERP.Service.Framework.EntityListSearchModel _firms;
        public ERP.Service.Framework.EntityListSearchModel Firms
        {
            get
            {
                if (_firms == null)
                {
                    // Created on first read and kept for the life of the service; its searches run
                    // through SearchFirm.
                    _firms = new EntityListSearchModel() { SearchFunction = SearchFirm };
                }
                return _firms;
            }
        }
        public Firm Firm
        {
            get
            {
                return CurrentItem.Firm;
            }
            set
            {
                // Changing the firm drops the loaded plans and zeroes both the ticked total and
                // the entered amount, so nothing from another firm's plans can be paid;
                // PaymentPlans reloads on its next read.
                CurrentItem.Firm = value;
                _paymentPlans = null;
                paidAmount = 0;
                Amount = 0;
                OnPropertyChanged("CanBePaid");
                if (CurrentItem.Firm != null)
                {
                    CurrentItem.FirmId = CurrentItem.Firm.Id;
                }
                OnPropertyChanged("Firm");
                OnPropertyChanged("PaymentPlans");
                OnPropertyChanged("AmountEnabled");
            }
        }
        /// <summary>
        /// With no key, returns the whole firm list. A key that parses as a long matches firms with
        /// any contact whose phone starts with it, so "0532" finds "05321234567". Any other key
        /// matches names by upper-cased prefix.
        /// </summary>
        IList SearchFirm(string searchKey)
        {
            if (!string.IsNullOrEmpty(searchKey))
            {
                searchKey = searchKey.ToUpper();

                long o;
                if (long.TryParse(searchKey, out o))
                {
                    return DataSource.Firms.GetItems().Where(f => f.Contacts != null && f.Contacts.Any(c => c.Phone != null && c.Phone.StartsWith(searchKey))).ToList();
                }

                searchKey = searchKey.ToUpper();
                return DataSource.Firms.GetItems().Where(c => c.Name != null && c.Name.ToUpper().StartsWith(searchKey)).ToList();
            }

            return DataSource.Firms.GetItems();
        }

        public bool CanBePaid
        {
            get
            {
                // True only when the payment is still open, at least one plan has been ticked or
                // allocated, and a firm is chosen.
                return Enabled && paidAmount > 0 && Firm != null;
            }
        }
        ObservableCollection<PurchasingPaymentPlanService> _paymentPlans;
        public ObservableCollection<PurchasingPaymentPlanService> PaymentPlans
        {
            get
            {
                // Loads once per firm, and only while the payment is editable; a paid or read-only
                // payment leaves this null, so Debit keeps the value restored from the stored
                // entity.
                if (_paymentPlans == null && Firm != null && Enabled)
                {
                    var orderFilter = new FilterContext();
                    orderFilter.AddFilter(new IntFilter() { FieldName = "FirmId", Value = Firm.Id });
                    orderFilter.AddFilter(new IntFilter() { FieldName = "Status", Value = (int)OrderStatus.Completed });

                    var list = DataSource.PurchasingOrders.GetItems(orderFilter);
                    if (list != null)
                    {
                        _paymentPlans = new ObservableCollection<PurchasingPaymentPlanService>();
                        // Debit is rebuilt as the sum of the unpaid plans, so open plans of 100
                        // and 250 give 350.
                        Debit = 0;
                        foreach (var order in list)
                        {
                            if (order.PaymentPlans != null)
                            {
                                foreach (var pp in order.PaymentPlans)
                                {
                                    if (!pp.Paid)
                                    {
                                        // Each wrapper reports ticking back through
                                        // PaidAmountChanged.
                                        _paymentPlans.Add(new PurchasingPaymentPlanService()
                                        {
                                            PaymentPlan = pp,
                                            Order = order,
                                            PaidChanged = PaidAmountChanged
                                        });
                                        Debit += pp.Amount;
                                    }
                                }
                            }
                        }
                    }
                }

                return _paymentPlans;
            }
        }

        PurchasingPaymentPlanService _selectedPaymentPlan;
        public PurchasingPaymentPlanService SelectedPaymentPlan
        {
            get { return _selectedPaymentPlan; }
            set { _selectedPaymentPlan = value; OnPropertyChanged("SelectedPaymentPlan"); }
        }

        public bool Enabled
        {
            // Editable only while the stored payment is unpaid and the client is not read-only;
            // CanBePaid, PaymentPlans and AmountEnabled all depend on this.
            get { return !CurrentItem.Paid && !Client.ReadonlyMode; }
        }
        [Permission(Disabled =true)]
        public override bool CanBeDeletedItem
        {
            get
            {
                return false;
            }
        }

        string _description;
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
            }
        }

        decimal _amount;
        public decimal Amount
        {
            get
            {
                return _amount;
            }
            set
            {
                _amount = value;
                OnPropertyChanged("Amount");
                OnPropertyChanged("RemainingAmount");
                OnPropertyChanged("CanBeCalculated");
            }
        }

        decimal _debit;
        public decimal Debit
        {
            get { return _debit; }
            set { _debit = value; OnPropertyChanged("Debit"); OnPropertyChanged("RemainingAmount"); OnPropertyChanged("CanBeCalculated"); }
        }

        public decimal RemainingAmount
        {
            // What the firm still owes after this payment, e.g. Debit 600 and Amount 250 give 350;
            // OnBeforeSave stores this as the entity's Debit.
            get { return Debit - Amount; }
        }

        public bool CanBeCalculated
        {
            // Allocation applies only when plans are loaded, there is debt, and the entered amount
            // exceeds what is already ticked.
            get { return PaymentPlans != null && Debit > 0 && (Amount - paidAmount) > 0; }
        }
                
        public bool AmountEnabled
        {
            get
            {
                return Enabled && Firm != null;
            }
        }

        ICommand _CalculatePaymentCommand;
        public ICommand CalculatePaymentCommand
        {
            get
            {
                return _CalculatePaymentCommand ?? (_CalculatePaymentCommand = new RelayCommand(p =>
                {
                    CalculatePayment();
                }));
            }
        }
        /// <summary>
        /// Running total of plan amounts marked paid; fed by PaidAmountChanged and reset by the
        /// Firm setter.
        /// </summary>
        decimal paidAmount = 0;
        /// <summary>
        /// Callback given to every plan wrapper. Outside CalculatePayment a manual tick also raises
        /// Amount by the same value, so ticking plans of 100 and 150 gives Amount 250. During
        /// allocation Amount stays as typed and only CanBeCalculated is refreshed.
        /// </summary>
        public void PaidAmountChanged(decimal amount)
        {
            paidAmount += amount;
            OnPropertyChanged("CanBePaid");
            if (calculatepaymnet)
            {
                OnPropertyChanged("CanBeCalculated");
            }
            else
            {
                Amount += amount;
            }
        }

        /// <summary>
        /// Set only while CalculatePayment runs, so PaidAmountChanged does not add to Amount while
        /// plans are being marked paid.
        /// </summary>
        bool calculatepaymnet = false;
        public void CalculatePayment()
        {
            calculatepaymnet = true;
            try
            {
                // Only the part of Amount not yet covered by ticked plans is allocated.
                var amount = Amount - paidAmount;
                if (PaymentPlans != null && Debit > 0 && amount > 0)
                {
                    PurchasingPaymentPlanService additionalPlan = null;
                    // Plans are covered in list order. Example: unpaid plans of 100, 200 and 300
                    // with 250 left. The 100 is paid, leaving 150. The 200 is cut to 150 and paid,
                    // with a new 50 plan holding the rest. The 300 is reached with 0 left, which
                    // ends the loop.
                    foreach (var pp in PaymentPlans)
                    {
                        if (!pp.Paid)
                        {
                            if (amount == 0)
                                break;

                            if (pp.Amount <= amount)
                            {
                                pp.Paid = true;
                                amount -= pp.Amount;
                            }
                            else
                            {
                                // The uncovered rest becomes a new unpaid plan on the same order
                                // and date, flagged NewPayment so Pay attaches it to the order; at
                                // most one is made, as amount is 0 afterwards.
                                additionalPlan = new PurchasingPaymentPlanService
                                {
                                    PaymentPlan = new PurchasingPaymentPlan()
                                    {
                                        Amount = pp.Amount - amount,
                                        Date = pp.Date
                                    },
                                    Order = pp.Order,
                                    PaidChanged = PaidAmountChanged
                                };
                                additionalPlan.NewPayment = true;
                                // The plan is reduced to the covered part before it is marked
                                // paid.
                                pp.Amount = amount;
                                amount = 0;
                                pp.Paid = true;
                            }
                        }
                    }

                    // After allocation the whole entered amount counts as ticked, which keeps
                    // CanBeCalculated false until Amount changes.
                    paidAmount = Amount;
                    if (additionalPlan != null)
                    {
                        // Added after the loop because the collection is being enumerated inside
                        // it.
                        PaymentPlans.Add(additionalPlan);
                    }
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Cleared even when allocation throws, so later ticks again update Amount.
                calculatepaymnet = false;
            }


            OnPropertyChanged("RemainingAmount");
            OnPropertyChanged("CanBePaid");
        }


        ICommand _payCommand;
        public ICommand PayCommand
        {
            get
            {
                return _payCommand ?? (_payCommand = new RelayCommand(p =>
                {
                    Pay();
                    Client.ShowMessage("Ödeme Tamamlandı", MessageType.Info);
                }));
            }
        }

        void Pay()
        {
            try
            {
                DataSource.BeginTransaction();
                if (PaymentPlans != null)
                {
                    CurrentItem.Date = Client.ServerNow;

                    // Keyed by order Id so an order with several touched plans is updated once;
                    // plans whose order has no Id above 0 are skipped.
                    Dictionary<int, PurchasingOrder> orders = new Dictionary<int, PurchasingOrder>();
                    foreach (var pp in PaymentPlans)
                    {
                        if (pp.Order != null && pp.Order.Id > 0)
                        {
                            if (pp.Paid)
                            {
                                pp.PaidDate = CurrentItem.Date;
                                orders[pp.Order.Id] = pp.Order;
                                pp.Save();
                            }
                            else if (pp.NewPayment)
                            {
                                orders[pp.Order.Id] = pp.Order;
                                // The Contains check keeps a split plan from being added to its
                                // order twice if Pay runs again.
                                if (!pp.Order.PaymentPlans.Contains(pp.PaymentPlan))
                                    pp.Order.PaymentPlans.Add(pp.PaymentPlan);
                            }
                        }
                    }

                    foreach (var o in orders.Values)
                    {
                        // An order turns Paid only when every plan on it, including an attached
                        // split plan, is paid; a split therefore leaves the order open.
                        if (o.PaymentPlans.All(x => x.Paid))
                        {
                            o.Status = OrderStatus.Paid;
                        }
                        DataSource.PurchasingOrders.Update(o, false);
                    }

                    CurrentItem.Paid = true;
                    CurrentItem.Amount = Amount;
                    // Save runs OnBeforeSave, which copies Firm, Description, Amount and
                    // RemainingAmount onto the entity.
                    Save();
                }
                DataSource.CommitTransaction();
            }
            catch
            {
                DataSource.RollbackTransaction();
                // On failure the entity goes back to unpaid. A new payment that got an Id during
                // Save loses it again, so a retry inserts it afresh. The error is then rethrown to
                // the command.
                CurrentItem.Paid = false;
                if (IsNew && CurrentItem.Id > 0)
                {
                    CurrentItem.Id = 0;
                }
                throw;
            }
            finally
            {
                RefreshProperties();
            }
        }

        protected override void OnBeforeSave()
        {
            base.OnBeforeSave();

            CurrentItem.Firm = Firm;
            CurrentItem.Description = Description;
            CurrentItem.Amount = Amount;
            // Stores the debt left after this payment, not the debt before it.
            CurrentItem.Debit = RemainingAmount;
        }

        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();

            // Assigning Firm zeroes Amount, so Amount has to be restored after it.
            Firm = CurrentItem.Firm;
            Description = CurrentItem.Description;
            Amount = CurrentItem.Amount;
            // Rebuilds the debt from before this payment out of the stored remainder, e.g. stored
            // Debit 350 plus Amount 250 gives 600.
            Debit = CurrentItem.Debit + CurrentItem.Amount;
            RefreshProperties();
        }

        void RefreshProperties()
        {
            OnPropertyChanged("CanBePaid");
            OnPropertyChanged("Enabled");
            OnPropertyChanged("AmountEnabled");
        }
    }
}
