/*
 * Builds a credit and debit report for the chosen date range. Each amount is placed in a slot of
 * Times and summed into eight result sets covering income, unpaid credit, tax and expenses.
 * LoadDataLists fetches sales payments and sales orders within the range, plus all purchasing
 * orders and basic debit accounts. CalculateResultSets walks payments before orders, because the
 * paid on-trust amounts it records per order in orderPayments reduce what each order still owes.
 * With CalculateDetails set it also collects credit and debit rows, which GetDetailService obtains
 * from a second instance that is handed this one's loaded lists.
 */
using ERP.Model;
using ERP.Model.Finance;
using ERP.Model.Framework;
using ERP.Model.Purchasing;
using ERP.Model.Sales;
using ERP.Service.Framework;
using ERP.Service.Purchasing;
using ERP.Service.Sales;
using PRISAREN.Client;
using PRISAREN.Client.Cache;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ERP.Service.Raports
{
    public class CreditDebitReportService : BaseReportService
    {
        #region Result Sets

        /// <summary>
        /// Each result set is created on first read with its Parameter; Clear resets it and
        /// OnBeforeCalculate sizes it on every run.
        /// </summary>
        private ReportResultSet _cacheIncomeResult;
        public ReportResultSet CacheIncomeResult
        {
            get
            {
                if (_cacheIncomeResult == null)
                {
                    _cacheIncomeResult = new ReportResultSet { Parameter = ReportParameter.Income };
                }
                return _cacheIncomeResult;
            }
        }

        private ReportResultSet _creditCardIncomeResult;
        public ReportResultSet CreditCardIncomeResult
        {
            get
            {
                if (_creditCardIncomeResult == null)
                {
                    _creditCardIncomeResult = new ReportResultSet { Parameter = ReportParameter.Income };
                }
                return _creditCardIncomeResult;
            }
        }

        private ReportResultSet _onTrustPaidResult;

        public ReportResultSet OnTrustPaidResult
        {
            get
            {
                if (_onTrustPaidResult == null)
                {
                    _onTrustPaidResult = new ReportResultSet { Parameter = ReportParameter.Income };
                }
                return _onTrustPaidResult;
            }
        }

        private ReportResultSet _onTrustNotPaidResult;
        public ReportResultSet OnTrustNotPaidResult
        {
            get
            {
                if (_onTrustNotPaidResult == null)
                {
                    _onTrustNotPaidResult = new ReportResultSet { Parameter = ReportParameter.Income };
                }
                return _onTrustNotPaidResult;
            }
        }

        private ReportResultSet _taxIncomeResult;
        public ReportResultSet TaxIncomeResult
        {
            get
            {
                if (_taxIncomeResult == null)
                {
                    _taxIncomeResult = new ReportResultSet { Parameter = ReportParameter.Income };
                }
                return _taxIncomeResult;
            }
        }

        private ReportResultSet _taxExpenseResult;
        public ReportResultSet TaxExpenseResult
        {
            get
            {
                if (_taxExpenseResult == null)
                {
                    _taxExpenseResult = new ReportResultSet { Parameter = ReportParameter.Expense };
                }
                return _taxExpenseResult;
            }
        }

        private ReportResultSet _expensePaidResult;
        public ReportResultSet ExpensePaidResult
        {
            get
            {
                if (_expensePaidResult == null)
                {
                    _expensePaidResult = new ReportResultSet { Parameter = ReportParameter.Expense };
                }
                return _expensePaidResult;
            }
        }

        private ReportResultSet _expenseNotPaidResult;
        public ReportResultSet ExpenseNotPaidResult
        {
            get
            {
                if (_expenseNotPaidResult == null)
                {
                    _expenseNotPaidResult = new ReportResultSet { Parameter = ReportParameter.Expense };
                }
                return _expenseNotPaidResult;
            }
        }
        #endregion Result Sets

        /// <summary>
        /// Starts true to match SelectedType's initial value of 0.
        /// </summary>
        private bool _income = true;

        /// <summary>
        /// This report offers only week, month, quarter and year ranges.
        /// </summary>
        protected override List<ReportDateTimeFilter> GetDateTimeFilters()
        {
            return new List<ReportDateTimeFilter> {
                ReportDateTimeFilter.LastWeek,
                ReportDateTimeFilter.LastMonth,
                ReportDateTimeFilter.LastQuarter,
                ReportDateTimeFilter.LastYear
            };
        }

        #region Details
        private List<CreditDetail> _creditDetails;
        public List<CreditDetail> CreditDetails
        {
            get
            {
                if (_creditDetails == null)
                {
                    _creditDetails = new List<CreditDetail>();
                }
                return _creditDetails;
            }
        }

        private List<DebitDetail> _debitDetails;
        public List<DebitDetail> DebitDetails
        {
            get
            {
                if (_debitDetails == null)
                {
                    _debitDetails = new List<DebitDetail>();
                }
                return _debitDetails;
            }
        }

        /// <summary>
        /// The setter also raises AddSalesPaymentEnabled, because that flag is computed from the
        /// selected row alone.
        /// </summary>
        private CreditDetail _selectedCreditDetail;
        public CreditDetail SelectedCreditDetail
        {
            get
            {
                return _selectedCreditDetail;
            }
            set
            {
                _selectedCreditDetail = value;
                OnPropertyChanged("SelectedCreditDetail");
                OnPropertyChanged("AddSalesPaymentEnabled");
            }
        }

        private DebitDetail _selectedDebitDetail;
        public DebitDetail SelectedDebitDetail
        {
            get
            {
                return _selectedDebitDetail;
            }
            set
            {
                _selectedDebitDetail = value;
                OnPropertyChanged("SelectedDebitDetail");
                OnPropertyChanged("AddPurchasingPaymentEnabled");
            }
        }

        public bool AddSalesPaymentEnabled
        {
            get
            {
                // A payment can be added only for an unpaid credit row that has a customer. Rows
                // built from sales payments are always marked paid, so only unpaid on-trust order
                // rows can qualify.
                return SelectedCreditDetail != null && SelectedCreditDetail.Customer != null && !SelectedCreditDetail.Paid;
            }
        }

        public bool AddPurchasingPaymentEnabled
        {
            get
            {
                // Rows from basic debit accounts carry a plan built in CalculateResultSets, so the
                // PaymentPlan check passes for them too and the plan's Paid flag decides.
                return SelectedDebitDetail != null && SelectedDebitDetail.Firm != null && SelectedDebitDetail.PaymentPlan != null && !SelectedDebitDetail.PaymentPlan.Paid;
            }
        }

        private ICommand _addPurchasingPaymentCommand;
        public ICommand AddPurchasingPaymentCommand
        {
            get
            {
                if (_addPurchasingPaymentCommand == null)
                {
                    // The command is given only an execute action, so the enabled check is
                    // repeated inside it. It then starts a new item in the purchasing payment
                    // service, presets the firm from the selected row and opens that service's
                    // window.
                    _addPurchasingPaymentCommand = new RelayCommand(o =>
                    {
                        if (AddPurchasingPaymentEnabled)
                        {
                            var paymentService = Client.GetService<PurchasingPaymentService>();
                            paymentService.CreateNewItem();
                            paymentService.Firm = SelectedDebitDetail.Firm;
                            Client.OpenWindow(paymentService, true);
                        }
                    });
                }
                return _addPurchasingPaymentCommand;
            }
        }

        private ICommand _refreshDataCommand;
        public ICommand RefreshDataCommand
        {
            get
            {
                if (_refreshDataCommand == null)
                {
                    _refreshDataCommand = new RelayCommand(o =>
                    {
                        // GetResultAsync is started and not awaited, so the command returns while
                        // loading and calculation are still running.
                        GetResultAsync();
                    });
                }
                return _refreshDataCommand;
            }
        }

        private ICommand _addSalesPaymentCommand;
        public ICommand AddSalesPaymentCommand
        {
            get
            {
                if (_addSalesPaymentCommand == null)
                {
                    // Works like the purchasing command, but presets the selected row's customer
                    // on a new sales payment.
                    _addSalesPaymentCommand = new RelayCommand(o =>
                    {
                        if (AddSalesPaymentEnabled)
                        {
                            var paymentService = Client.GetService<PaymentService>();
                            paymentService.CreateNewItem();
                            paymentService.SelectedCustomer = SelectedCreditDetail.Customer;
                            Client.OpenWindow(paymentService, true);
                        }
                    });
                }
                return _addSalesPaymentCommand;
            }
        }
        #endregion

        private DataList<SalesPayment> payments;
        private DataList<SalesOrder> orders;
        private DataList<PurchasingOrder> purchasingOrders;
        private DataList<BasicDebitAccount> basicDebitAccounts;
        /// <summary>
        /// Maps a sales order id to the sum of paid on-trust or promissory payment details against
        /// it. LoadDataLists replaces it with an empty map, and only the payments pass of
        /// CalculateResultSets fills it.
        /// </summary>
        private ConcurrentDictionary<int, decimal> orderPayments;

        private bool _expense;
        public bool Income
        {
            get
            {
                return _income;
            }
            set
            {
                _income = value;
                OnPropertyChanged("Income");
            }
        }

        public bool Expense
        {
            get
            {
                return _expense;
            }
            set
            {
                _expense = value;
                OnPropertyChanged("Expense");
            }
        }

        private bool _tax;
        public bool Tax
        {
            get
            {
                return _tax;
            }
            set
            {
                _tax = value;
                OnPropertyChanged("Tax");
            }
        }

        private int _selectedType = 0;
        /// <summary>
        /// A value of 0 selects income, 1 expense and 2 tax. The three flags are set so that at
        /// most one is true, and any other value clears all three.
        /// </summary>
        public int SelectedType
        {
            get
            {
                return _selectedType;
            }
            set
            {
                _selectedType = value;
                Income = _selectedType == 0;
                Expense = _selectedType == 1;
                Tax = _selectedType == 2;
                OnPropertyChanged("SelectedType");
            }
        }

        public decimal TotalCredit { get; set; }
        public decimal TotalDebit { get; set; }
        public decimal TotalPaidDebit { get; set; }

        /// <summary>
        /// Tax on sales orders (TaxExpenseResult) minus tax on purchasing orders dated in the range
        /// (TaxIncomeResult). Example: 180 on sales and 120 on purchases gives 60.
        /// </summary>
        public decimal TaxResult
        {
            get
            {
                return TaxExpenseResult.AggregationResult - TaxIncomeResult.AggregationResult;
            }
        }

        /// <summary>
        /// Paid income (cash, card and paid on-trust) minus expenses actually paid in the range.
        /// Unpaid credit and unpaid debt do not enter it.
        /// </summary>
        public decimal Balance
        {
            get
            {
                return TotalCredit - ExpensePaidResult.AggregationResult;
            }
        }

        protected override void Clear()
        {
            CacheIncomeResult.Clear();
            CreditCardIncomeResult.Clear();
            OnTrustPaidResult.Clear();
            OnTrustNotPaidResult.Clear();
            TaxIncomeResult.Clear();
            TaxExpenseResult.Clear();
            ExpensePaidResult.Clear();
            ExpenseNotPaidResult.Clear();

            // Both totals must be reset because CalculateResultSets only adds to them with +=.
            // Without this, each recalculation would stack on the previous run.
            TotalDebit = Decimal.Zero;
            TotalCredit = Decimal.Zero;

            if (CalculateDetails)
            {
                // Nulling the field makes the getter create a new empty list. Each detailed run
                // therefore fills fresh list objects, and lists handed out earlier keep their old
                // rows.
                if (_creditDetails != null)
                {
                    _creditDetails = null;
                }
                CreditDetails.Clear();

                if(_debitDetails != null)
                {
                    _debitDetails = null;
                }
                DebitDetails.Clear();
            }
        }

        protected override async Task LoadDataLists()
        {
            var filterContext = new FilterContext();

            var startDatefilter = new DateTimeFilter
            {
                FieldName = "Date",
                FilterType = FilterType.GreaterAndEqual,
                Value = StartDate
            };
            var endDatefilter = new DateTimeFilter
            {
                FieldName = "Date",
                FilterType = FilterType.LessAndEqual,
                Value = EndDate
            };
            filterContext.AddFilter(startDatefilter);
            filterContext.AddFilter(endDatefilter);
            // Payments and sales orders are filtered on Date with inclusive bounds. The same two
            // filter objects are added again to a new FilterContext for the orders.
            payments = await DataSource.SalesPayments.GetItemsAsync(filterContext);

            filterContext = new FilterContext();

            filterContext.AddFilter(startDatefilter);
            filterContext.AddFilter(endDatefilter);
            orders = await DataSource.SalesOrders.GetItemsAsync(filterContext);

            // Basic debit accounts are loaded unfiltered, as purchasing orders are, because one dated
            // before the period can be paid inside it. The calculation checks the range itself.
            basicDebitAccounts = await DataSource.BasicDebitAccounts.GetItemsAsync(null);

            purchasingOrders = await DataSource.PurchasingOrders.GetItemsAsync(null);

            // CalculateResultSets only adds into this map, so it must start empty for the
            // per-order sums to be right.
            orderPayments = new ConcurrentDictionary<int, decimal>();
        }

        protected override void OnBeforeCalculate()
        {
            base.OnBeforeCalculate();

            // Gives every result set one slot per entry in Times, so each index from
            // GetTimePeriodIndex has a slot to land in.
            CacheIncomeResult.ResultCount = Times.Length;
            CreditCardIncomeResult.ResultCount = Times.Length;
            OnTrustPaidResult.ResultCount = Times.Length;
            OnTrustNotPaidResult.ResultCount = Times.Length;
            TaxIncomeResult.ResultCount = Times.Length;
            TaxExpenseResult.ResultCount = Times.Length;
            ExpensePaidResult.ResultCount = Times.Length;
            ExpenseNotPaidResult.ResultCount = Times.Length;
        }

        protected override void CalculateResultSets()
        {
            int index;
            double expiryDay;
            // First pass: only paid payments count. Cash goes to cash income, Card or POS to card
            // income, and OnTrust or Promissory to paid on-trust income. Other types reach no
            // result set but still yield a detail row when details are on.
            foreach (var item in payments)
            {
                if (item.Paid)
                {
                    index = GetTimePeriodIndex(item.Date, Times);
                    expiryDay = 0;
                    if (item.PaymentType == PaymentType.Cash)
                    {
                        CacheIncomeResult.AddResult(index, item.Amount);
                    }
                    else if (item.PaymentType == PaymentType.Card || item.PaymentType == PaymentType.POS)
                    {
                        CreditCardIncomeResult.AddResult(index, item.Amount);
                    }
                    else if (item.PaymentType == PaymentType.OnTrust || item.PaymentType == PaymentType.Promissory)
                    {
                        OnTrustPaidResult.AddResult(index, item.Amount);
                        if (item.PaymentDetails != null)
                        {
                            foreach (var paymentDetail in item.PaymentDetails)
                            {
                                // Details that carry an order id are summed per order. Example:
                                // details of 30 and 20 against order 12 leave 50 for order 12,
                                // which the orders pass subtracts.
                                if (paymentDetail.SalesOrderId > 0)
                                {
                                    orderPayments.AddOrUpdate(paymentDetail.SalesOrderId, (a) =>
                                    {
                                        return paymentDetail.Amount;
                                    }, (b, c) =>
                                    {
                                        return c + paymentDetail.Amount;
                                    });
                                }
                            }
                        }
                    }

                    if (CalculateDetails)
                    {
                        AddCreditDetails(new CreditDetail
                        {
                            Customer = item.Customer,
                            PaymentType = item.PaymentType,
                            PaymentDate = item.Date,
                            ExpiryDay = expiryDay,
                            Paid = true,
                            Amount = item.Amount
                        });
                    }
                }
            }

            // Second pass: orders being paid or completed add their tax to TaxExpenseResult.
            // expiryDay counts the days from the order date to EndDate, for example 10.5 for an
            // order placed ten and a half days before EndDate.
            foreach (var item in orders)
            {
                if (item.Status == OrderStatus.PaymentProcessing ||
                    item.Status == OrderStatus.Completed)
                {
                    index = GetTimePeriodIndex(item.Date, Times);
                    expiryDay = (EndDate.Value.Subtract(item.Date)).TotalDays;

                    if (item.Status == OrderStatus.PaymentProcessing && item.PaymentType == PaymentType.OnTrust)
                    {
                        // The open amount of an unpaid on-trust order is TotalPrice less what
                        // orderPayments recorded; for example, 100 with 50 paid leaves 50. It goes
                        // into OnTrustNotPaidResult even when zero or negative, but only a
                        // positive amount becomes a detail row.
                        decimal amount = item.TotalPrice;
                        decimal payment;
                        if (orderPayments.TryGetValue(item.Id, out payment))
                        {
                            amount -= payment;
                        }

                        OnTrustNotPaidResult.AddResult(index, amount);
                        if (CalculateDetails && amount > decimal.Zero)
                        {
                            AddCreditDetails(new CreditDetail
                            {
                                Customer = item.Customer,
                                Order = item,
                                PaymentType = item.PaymentType,
                                ExpiryDay = expiryDay,
                                Paid = false,
                                Amount = amount
                            });
                        }
                    }

                    TaxExpenseResult.AddResult(index, item.TotalTaxAmount);
                }
            }

            // Third pass, over purchasing orders loaded without a date filter, so each amount
            // checks the range itself. Tax counts only for orders dated within the range.
            foreach (var item in purchasingOrders)
            {
                if (item.Status == OrderStatus.PaymentProcessing ||
                    item.Status == OrderStatus.Completed ||
                    item.Status == OrderStatus.Paid)
                {
                    index = -1;
                    if (item.Date >= StartDate && item.Date <= EndDate)
                    {
                        index = GetTimePeriodIndex(item.Date, Times);
                        TaxIncomeResult.AddResult(index, item.TotalTaxAmount);
                    }

                    if (item.PaymentPlans != null)
                    {
                        foreach (var paymentPlan in item.PaymentPlans)
                        {
                            // A paid plan counts in the slot of its paid date when that date is in
                            // range; one paid outside the range adds nothing. An unpaid plan
                            // counts as unpaid expense only if it is due in range, but it always
                            // adds to TotalDebit, so TotalDebit is the whole open debt whatever
                            // its due date.
                            if (paymentPlan.Paid && paymentPlan.PaidDate != null && paymentPlan.PaidDate >= StartDate && paymentPlan.PaidDate <= EndDate)
                            {
                                index = GetTimePeriodIndex(paymentPlan.PaidDate.Value, Times);
                                ExpensePaidResult.AddResult(index, paymentPlan.Amount);
                            }
                            else if (!paymentPlan.Paid)
                            {
                                if (paymentPlan.Date >= StartDate && paymentPlan.Date <= EndDate)
                                {
                                    index = GetTimePeriodIndex(paymentPlan.Date, Times);
                                    ExpenseNotPaidResult.AddResult(index, paymentPlan.Amount);
                                }
                                TotalDebit += paymentPlan.Amount;
                            }

                            // A detail row is made for every plan of a qualifying order, whether
                            // in range or not. ExpiryDay counts days from the plan date to its
                            // paid date, or to EndDate while unpaid; for example, due on the 1st
                            // and paid on the 4th gives 3.
                            if (CalculateDetails)
                            {
                                AddDebitDetails(new DebitDetail {
                                    Description = string.Format("Satın alma, sipariş no:{0}", item.OrderNo),
                                    Firm = item.Firm,
                                    PaymentPlan = paymentPlan,
                                    ExpiryDay = paymentPlan.PaidDate == null ? (EndDate.Value.Subtract(paymentPlan.Date)).TotalDays : (paymentPlan.PaidDate.Value.Subtract(paymentPlan.Date)).TotalDays,
                                    Amount = paymentPlan.Amount
                                });
                            }
                        }
                    }
                }
            }

            // Fourth pass, using the same rules as payment plans. Accounts with no Date are
            // skipped entirely, because the unpaid range check and the detail row both read it.
            foreach (var item in basicDebitAccounts)
            {
                if (item.Date == null)
                {
                    continue;
                }
                index = -1;
                if (item.Paid && item.PaidDate != null && item.PaidDate >= StartDate && item.PaidDate <= EndDate)
                {
                    index = GetTimePeriodIndex(item.PaidDate.Value, Times);
                    ExpensePaidResult.AddResult(index, item.Amount);
                }
                else if (!item.Paid)
                {
                    if (item.Date >= StartDate && item.Date <= EndDate)
                    {
                        index = GetTimePeriodIndex(item.Date.Value, Times);
                        ExpenseNotPaidResult.AddResult(index, item.Amount);
                    }
                    TotalDebit += item.Amount;
                }
                if (CalculateDetails)
                {
                    AddDebitDetails(new DebitDetail
                    {
                        Description = item.Description,
                        Firm = item.Firm,
                        PaymentPlan = new PurchasingPaymentPlan { Amount = item.Amount, Paid = item.Paid, Date = item.Date.Value, PaidDate = item.PaidDate },
                        ExpiryDay = item.PaidDate == null ? (EndDate.Value.Subtract(item.Date.Value)).TotalDays : (item.PaidDate.Value.Subtract(item.Date.Value)).TotalDays,
                        Amount = item.Amount,
                    });
                }
            }

            // TotalCredit sums only paid income; OnTrustNotPaidResult is left out.
            TotalCredit += CacheIncomeResult.AggregationResult;
            TotalCredit += CreditCardIncomeResult.AggregationResult;
            TotalCredit += OnTrustPaidResult.AggregationResult;
        }

        /// <summary>
        /// Adds the row while holding a lock on the list instance. The lock only serializes callers
        /// that lock that same list.
        /// </summary>
        private void AddCreditDetails(CreditDetail detail)
        {
            lock (CreditDetails)
            {
                CreditDetails.Add(detail);
            }
        }

        private void AddDebitDetails(DebitDetail detail)
        {
            lock (DebitDetails)
            {
                DebitDetails.Add(detail);
            }
        }

        protected override void OnAfterCalculate()
        {
            base.OnAfterCalculate();

            // Resets the selection to income after each run, which also raises the Income, Expense
            // and Tax notifications.
            SelectedType = 0;

            OnPropertyChanged("TaxResult");
            OnPropertyChanged("TotalCredit");
            OnPropertyChanged("TotalDebit");
            OnPropertyChanged("Balance");
            OnPropertyChanged("CacheIncomeResult");
            OnPropertyChanged("CreditCardIncomeResult");
            OnPropertyChanged("OnTrustPaidResult");
            OnPropertyChanged("OnTrustNotPaidResult");
            OnPropertyChanged("TaxExpenseResult");
            OnPropertyChanged("TaxIncomeResult");
            OnPropertyChanged("ExpensePaidResult");
            OnPropertyChanged("ExpenseNotPaidResult");
            OnPropertyChanged("DebitDetails");
            OnPropertyChanged("CreditDetails");
        }

        /// <summary>
        /// Copies the range settings and passes the loaded lists by reference. The target gets its
        /// own empty orderPayments because CalculateResultSets adds into it; reusing this
        /// instance's filled map would count each paid amount twice, turning 50 into 100.
        /// </summary>
        public void CopyProperties(CreditDebitReportService service)
        {
            service.DateTimeFilter = DateTimeFilter;
            service.TimePeriod = TimePeriod;
            service.StartDate = StartDate;
            service.EndDate = EndDate;
            service.orders = orders;
            service.payments = payments;
            service.purchasingOrders = purchasingOrders;
            service.basicDebitAccounts = basicDebitAccounts;
            service.orderPayments = new ConcurrentDictionary<int, decimal>();
        }

        private CreditDebitReportService _detailService;
        /// <summary>
        /// On the first call it is created, filled and calculated with details on and
        /// AutoUpdateTimes set. Later calls return the same instance without copying or
        /// recalculating.
        /// </summary>
        protected override async Task<BaseReportService> GetDetailService()
        {
            if (_detailService == null)
            {
                _detailService = Client.GetService<CreditDebitReportService>();
                CopyProperties(_detailService);
                _detailService.AutoUpdateTimes = true;
                _detailService.CalculateDetails = true;
                await _detailService.GetResultAsync();
            }
            return _detailService;
        }
    }

    /// <summary>
    /// One credit row. Paid rows come from sales payments, with PaymentDate set and ExpiryDay 0.
    /// Unpaid rows come from on-trust orders, with Order set and ExpiryDay counted up to EndDate.
    /// </summary>
    public class CreditDetail
    {
        public Customer Customer { get; set; }
        public SalesOrder Order { get; set; }
        public DateTime? PaymentDate { get; set; }
        public double ExpiryDay { get; set; }
        public bool Paid { get; set; }
        public decimal Amount { get; set; }
        public PaymentType PaymentType { get; set; }
    }

    /// <summary>
    /// One debit row, for a purchasing payment plan or a basic debit account; Amount repeats
    /// PaymentPlan.Amount.
    /// </summary>
    public class DebitDetail
    {
        public string Description { get; set; }
        public Firm Firm { get; set; }
        public PurchasingPaymentPlan PaymentPlan { get; set; }
        public double ExpiryDay { get; set; }
        public decimal Amount { get; set; }
    }
}
