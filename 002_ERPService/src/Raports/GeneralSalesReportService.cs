/*
 * Builds a sales report for a date range and an optional comparison period. It sums turnover
 * (Giro), discount, cost, profit, profit rate and order and item counts per time slot, and on
 * detailed runs also per payment type and per campaign. LoadDataLists fetches orders and exit
 * stock transactions and turns CalculateDetails on. OnBeforeCalculate creates the empty group-by
 * lists, which CalculateResultSets fills before it turns CalculateDetails off, so
 * OnBeforeCalculate has to run first. Cost comes from one shared map of exit transactions keyed by
 * order item id, which the current-period and comparison loops both read. SelectedParameter
 * decides which parameter's group-by list the chart properties return.
 */
using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Model.Sales.Campaign;
using ERP.Model.Stock;
using ERP.Service.Framework;
using PRISAREN.Client.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ERP.Service.Raports
{
    /// <summary>
    /// Holds four group-by dictionaries keyed by report parameter: the current and comparison
    /// periods, each split by payment type and by campaign.
    /// </summary>
    public class GeneralSalesReportService : SalesReportService
    {
        /// <summary>
        /// Result set shown in the chart. Its Parameter is the key used to pick entries from the
        /// four group-by dictionaries.
        /// </summary>
        private ReportResultSet _selectedParameter;
        /// <summary>
        /// Satış Yapılan Ödeme Tipine Göre Parametreler
        /// </summary>
        private Dictionary<ReportParameter, List<ReportGroupByResult<PaymentType>>> _resultsByPaymentType;
        /// <summary>
        /// Önceki Dönemde Satış Yapılan Ödeme Tipine Göre Karşılaştırma Parametreleri
        /// </summary>
        private Dictionary<ReportParameter, List<ReportGroupByResult<PaymentType>>> _compareResultsByPaymentType;
        /// <summary>
        /// Kampanyaya Göre Parametreler
        /// Id = 0 Kampanyasız Satış Alternatifi Olarak Kullanılıyor
        /// </summary>
        private Dictionary<ReportParameter, List<ReportGroupByResult<SalesCampaign>>> _resultsByCampaign;
        /// <summary>
        /// Önceki Dönemde Kampanyaya Göre Karşılaştırma Parametreleri
        /// Id = 0 Kampanyasız Satış Alternatifi Olarak Kullanılıyor
        /// </summary>
        private Dictionary<ReportParameter, List<ReportGroupByResult<SalesCampaign>>> _compareResultsByCampaign;

        /// <summary>
        /// Orders whose Date falls within StartDate..EndDate inclusive, fetched by LoadDataLists.
        /// CopyProperties hands the same list to the detail service.
        /// </summary>
        private DataList<SalesOrder> _orders;
        /// <summary>
        /// Comparison-period orders. LoadDataLists sets this to null and fetches it again only when
        /// Compare is on, and CalculateResultSets checks for null before reading it.
        /// </summary>
        private DataList<SalesOrder> _compareOrders;
        /// <summary>
        /// Exit transactions of both periods, grouped by SalesOrderItemId. LoadDataLists builds the
        /// map in a local variable and assigns it here at the end, so until then this field still
        /// holds the previous map.
        /// </summary>
        private Dictionary<int, List<StockTransaction>> _stockTransactionByOrderItemId;
        /// <summary>
        /// Raw current-period exit transactions. In this file, calculation reads only the grouped
        /// map built from them.
        /// </summary>
        private DataList<StockTransaction> _stockTransactions;
        /// <summary>
        /// Raw comparison-period exit transactions. They are null when Compare was off at the last
        /// load.
        /// </summary>
        private DataList<StockTransaction> _compareStockTransactions;

        /// <summary>
        /// Second instance returned by GetDetailService. It is built and calculated only on the
        /// first request.
        /// </summary>
        private GeneralSalesReportService _detailService;

        /// <summary>
        /// Satış Raporu Sonucu Parametre Seçeneği
        /// </summary>
        public ReportResultSet SelectedParameter
        {
            get { return _selectedParameter; }
            set
            {
                _selectedParameter = value;
                OnPropertyChanged("SelectedParameter");

                // Clears the formatter cached in _yFormatter and announces YFormatter, so bindings
                // read it again for the new parameter.
                _yFormatter = null;
                OnPropertyChanged("YFormatter");

                //Seçilen Parametreye Göre Grafiği Yenile
                OnPropertyChanged("SelectedResultByPaymentType");
                OnPropertyChanged("SelectedCompareResultByPaymentType");

                // Campaign results are announced too. Their getters return null when no campaign
                // list was created for the parameter, for example with campaigns disabled.
                OnPropertyChanged("SelectedResultByCampaign");
                OnPropertyChanged("SelectedCompareResultByCampaign");
            }
        }

        /// <summary>
        /// Kullanılabilir Parametreler
        /// </summary>
        /// <returns></returns>
        protected override List<ReportParameter> GetAvailableParameters()
        {
            // Summary mode offers four parameters and leaves out ProfitRate and Cost. With
            // campaigns enabled, it offers Discount in place of SalesOrderItems.
            if (Summary)
            {
                if (CampaignEnabled)
                {
                    return new List<ReportParameter>() { ReportParameter.Giro, ReportParameter.Profit, ReportParameter.Discount, ReportParameter.SalesOrders };
                }
                return new List<ReportParameter>() { ReportParameter.Giro, ReportParameter.Profit, ReportParameter.SalesOrders, ReportParameter.SalesOrderItems };
            }

            // Full mode offers seven parameters, plus Discount when campaigns are enabled. A
            // parameter not listed here gets no group-by list, and the Add helpers below then skip
            // it.
            if (CampaignEnabled)
            {
                return new List<ReportParameter>() { ReportParameter.Giro, ReportParameter.Profit, ReportParameter.ProfitRate, ReportParameter.SalesOrderItems, ReportParameter.SalesOrderItemsAmount, ReportParameter.SalesOrders, ReportParameter.Cost, ReportParameter.Discount };
            }
            return new List<ReportParameter>() { ReportParameter.Giro, ReportParameter.Profit, ReportParameter.ProfitRate, ReportParameter.SalesOrderItems, ReportParameter.SalesOrderItemsAmount, ReportParameter.SalesOrders, ReportParameter.Cost };
        }

        protected override List<ReportDateTimeFilter> GetDateTimeFilters()
        {
            return new List<ReportDateTimeFilter>() { ReportDateTimeFilter.Today, ReportDateTimeFilter.Yestarday, ReportDateTimeFilter.LastWeek, ReportDateTimeFilter.LastTwoWeek, ReportDateTimeFilter.LastMonth, ReportDateTimeFilter.LastQuarter, ReportDateTimeFilter.LastYear };
        }

        /// <summary>
        /// Seçilen Parametreye Göre Ödeme Tipi Grafik Sonucu
        /// </summary>
        public List<ReportGroupByResult<PaymentType>> SelectedResultByPaymentType
        {
            get
            {
                // Returns null until a parameter is selected and a detailed run has created its
                // list. After OnCalculateDetailsChanged clears the dictionaries, it also returns
                // null until the lists are rebuilt.
                if (SelectedParameter != null && ResultsByPaymentType.ContainsKey(SelectedParameter.Parameter))
                {
                    return ResultsByPaymentType[SelectedParameter.Parameter];
                }
                return null;
            }
        }

        /// <summary>
        /// Seçilen Parametreye Göre Önceki Dönemdeki Ödeme Tipi Grafik Sonucu
        /// </summary>
        public List<ReportGroupByResult<PaymentType>> SelectedCompareResultByPaymentType
        {
            get
            {
                // The comparison dictionary only gets entries when Compare was on during
                // OnBeforeCalculate. Otherwise this returns null even with a parameter selected.
                if (SelectedParameter != null && CompareResultsByPaymentType.ContainsKey(SelectedParameter.Parameter))
                {
                    return CompareResultsByPaymentType[SelectedParameter.Parameter];
                }
                return null;
            }
        }

        /// <summary>
        /// Parametrelere Göre Ödeme Tipi Grafik Sonucları
        /// </summary>
        public Dictionary<ReportParameter, List<ReportGroupByResult<PaymentType>>> ResultsByPaymentType
        {
            get
            {
                // Created on first read, so callers never get null. The dictionary is then reused
                // and only cleared, never replaced.
                if (_resultsByPaymentType == null)
                {
                    _resultsByPaymentType = new Dictionary<ReportParameter, List<ReportGroupByResult<PaymentType>>>();
                }
                return _resultsByPaymentType;
            }
        }

        /// <summary>
        /// Önceki Döneme Göre Parametrelere Göre Ödeme Tipi Grafik Sonucları
        /// </summary>
        public Dictionary<ReportParameter, List<ReportGroupByResult<PaymentType>>> CompareResultsByPaymentType
        {
            get
            {
                if (_compareResultsByPaymentType == null)
                {
                    _compareResultsByPaymentType = new Dictionary<ReportParameter, List<ReportGroupByResult<PaymentType>>>();
                }
                return _compareResultsByPaymentType;
            }
        }

        /// <summary>
        /// Seçilen Parametreye Göre Kampanya Grafik Sonucu
        /// </summary>
        public List<ReportGroupByResult<SalesCampaign>> SelectedResultByCampaign
        {
            get
            {
                // When CampaignEnabled was off during OnBeforeCalculate, no campaign list exists
                // for any parameter and this returns null.
                if (SelectedParameter != null && ResultsByCampaign.ContainsKey(SelectedParameter.Parameter))
                {
                    return ResultsByCampaign[SelectedParameter.Parameter];
                }
                return null;
            }
        }

        /// <summary>
        /// Seçilen Parametreye Göre Önceki Dönemdeki Kampanya Grafik Sonucu
        /// </summary>
        public List<ReportGroupByResult<SalesCampaign>> SelectedCompareResultByCampaign
        {
            get
            {
                if (SelectedParameter != null && CompareResultsByCampaign.ContainsKey(SelectedParameter.Parameter))
                {
                    return CompareResultsByCampaign[SelectedParameter.Parameter];
                }
                return null;
            }
        }

        /// <summary>
        /// Parametrelere Göre Kampanya Grafik Sonucları
        /// </summary>
        public Dictionary<ReportParameter, List<ReportGroupByResult<SalesCampaign>>> ResultsByCampaign
        {
            get
            {
                if (_resultsByCampaign == null)
                {
                    _resultsByCampaign = new Dictionary<ReportParameter, List<ReportGroupByResult<SalesCampaign>>>();
                }
                return _resultsByCampaign;
            }
        }

        /// <summary>
        /// Önceki Döneme Göre Parametrelere Göre Kampanya Grafik Sonucları
        /// </summary>
        public Dictionary<ReportParameter, List<ReportGroupByResult<SalesCampaign>>> CompareResultsByCampaign
        {
            get
            {
                if (_compareResultsByCampaign == null)
                {
                    _compareResultsByCampaign = new Dictionary<ReportParameter, List<ReportGroupByResult<SalesCampaign>>>();
                }
                return _compareResultsByCampaign;
            }
        }

        /// <summary>
        /// Raporu Detaylı Olarak Hesaplama Seçeneği Değiştiğinde
        /// </summary>
        public override void OnCalculateDetailsChanged()
        {
            base.OnCalculateDetailsChanged();
            // OnBeforeCalculate adds keys with Dictionary.Add, which throws on a key already
            // present. The lists of an earlier detailed run must therefore be gone before the next
            // detailed run sets them up again.
            if (CalculateDetails)
            {
                if (ResultsByPaymentType != null)
                {
                    ResultsByPaymentType.Clear();
                }
                if (CompareResultsByPaymentType != null)
                {
                    CompareResultsByPaymentType.Clear();
                }
                if (ResultsByCampaign != null)
                {
                    ResultsByCampaign.Clear();
                }
                if (CompareResultsByCampaign != null)
                {
                    CompareResultsByCampaign.Clear();
                }
            }
        }

        /// <summary>
        /// Liste Verileri Yükleme
        /// </summary>
        /// <returns></returns>
        protected override async Task LoadDataLists()
        {
            #region Orders

            // Both bounds use the or-equal filter types, so orders dated exactly on StartDate or
            // EndDate are included.
            FilterContext filterContext = new FilterContext();
            DateTimeFilter startDateFilter = new DateTimeFilter()
            {
                FieldName = "Date",
                FilterType = FilterType.GreaterAndEqual,
                Value = StartDate
            };
            DateTimeFilter endDateFilter = new DateTimeFilter()
            {
                FieldName = "Date",
                FilterType = FilterType.LessAndEqual,
                Value = EndDate
            };
            filterContext.AddFilter(startDateFilter);
            filterContext.AddFilter(endDateFilter);

            // The fetched list replaces the previous one. Nothing from an earlier load is kept.
            _orders = await DataSource.SalesOrders
                .GetItemsAsync(filterContext);

            // Filled by both transaction loads below, then published to
            // _stockTransactionByOrderItemId in one assignment.
            var stockTransactionByOrderItemId = new Dictionary<int, List<StockTransaction>>();

            #endregion

            #region Compare Orders

            // Reset first, so a run with Compare off leaves no comparison orders from an earlier
            // run.
            _compareOrders = null;
            if (Compare)
            {
                filterContext = new FilterContext();
                DateTimeFilter compareStartDateFilter = new DateTimeFilter()
                {
                    FieldName = "Date",
                    FilterType = FilterType.GreaterAndEqual,
                    Value = ComparePeriodStartDate
                };
                DateTimeFilter compareEndDateFilter = new DateTimeFilter()
                {
                    FieldName = "Date",
                    FilterType = FilterType.LessAndEqual,
                    Value = ComparePeriodEndDate
                };
                filterContext.AddFilter(compareStartDateFilter);
                filterContext.AddFilter(compareEndDateFilter);

                _compareOrders = await DataSource.SalesOrders
                    .GetItemsAsync(filterContext);
            }

            #endregion

            #region Stock Transactions

            // Only Exit transactions are loaded, filtered on TransactionDate rather than the order
            // Date. An order item whose exit transactions fall outside both loaded ranges finds no
            // entry in the map, and no cost is counted for it.
            filterContext = new FilterContext();
            DateTimeFilter transactionStartDateFilter = new DateTimeFilter()
            {
                FieldName = "TransactionDate",
                FilterType = FilterType.GreaterAndEqual,
                Value = StartDate
            };
            DateTimeFilter transactionEndDateFilter = new DateTimeFilter()
            {
                FieldName = "TransactionDate",
                FilterType = FilterType.LessAndEqual,
                Value = EndDate
            };
            EnumFilter<TransactionType> typeFilter = new EnumFilter<TransactionType>()
            {
                FieldName = "Type",
                FilterType = FilterType.Equal,
                Value = TransactionType.Exit
            };
            filterContext.AddFilter(transactionStartDateFilter);
            filterContext.AddFilter(transactionEndDateFilter);
            filterContext.AddFilter(typeFilter);

            _stockTransactions = await DataSource.Transactions
                .GetItemsAsync(filterContext);

            foreach (var transaction in _stockTransactions)
            {
                // Skips transactions without a stock item or product, and those not tied to an
                // order item (id 0); the cost step later reads StockItem.Price. An order item with
                // several exit transactions gets all of them in its list.
                if (transaction.StockItem != null && transaction.StockItem.Product != null && transaction.SalesOrderItemId != 0 && transaction.Type == TransactionType.Exit)
                {
                    List<StockTransaction> stockTransactions;
                    if (!stockTransactionByOrderItemId.TryGetValue(transaction.SalesOrderItemId, out stockTransactions))
                    {
                        stockTransactions = new List<StockTransaction>();
                        stockTransactionByOrderItemId.Add(transaction.SalesOrderItemId, stockTransactions);
                    }
                    stockTransactions.Add(transaction);
                }
            }

            #endregion

            #region Compare Stock Transactions

            // Reset for the same reason as _compareOrders, so stale comparison transactions never
            // survive a run with Compare off.
            _compareStockTransactions = null;
            if (Compare)
            {
                filterContext = new FilterContext();
                DateTimeFilter compareTransactionStartDateFilter = new DateTimeFilter()
                {
                    FieldName = "TransactionDate",
                    FilterType = FilterType.GreaterAndEqual,
                    Value = ComparePeriodStartDate
                };
                DateTimeFilter compareTransactionEndDateFilter = new DateTimeFilter()
                {
                    FieldName = "TransactionDate",
                    FilterType = FilterType.LessAndEqual,
                    Value = ComparePeriodEndDate
                };
                EnumFilter<TransactionType> compareTypeFilter = new EnumFilter<TransactionType>()
                {
                    FieldName = "Type",
                    FilterType = FilterType.Equal,
                    Value = TransactionType.Exit
                };
                filterContext.AddFilter(compareTransactionStartDateFilter);
                filterContext.AddFilter(compareTransactionEndDateFilter);
                filterContext.AddFilter(compareTypeFilter);

                _compareStockTransactions = await DataSource.Transactions
                    .GetItemsAsync(filterContext);

                foreach (var transaction in _compareStockTransactions)
                {
                    if (transaction.StockItem != null && transaction.StockItem.Product != null && transaction.SalesOrderItemId != 0 && transaction.Type == TransactionType.Exit)
                    {
                        List<StockTransaction> stockTransactions;
                        // Comparison transactions go into the same map as the current ones. One
                        // lookup by order item id therefore serves both periods' loops in
                        // CalculateResultSets.
                        if (!stockTransactionByOrderItemId.TryGetValue(transaction.SalesOrderItemId, out stockTransactions))
                        {
                            stockTransactions = new List<StockTransaction>();
                            stockTransactionByOrderItemId.Add(transaction.SalesOrderItemId, stockTransactions);
                        }
                        stockTransactions.Add(transaction);
                    }
                }
            }

            #endregion

            // Campaigns must be loaded before calculation, because AddGroupByCampaign drops any
            // value whose campaign id is not in _salesCampaigns.
            LoadCampaigns();

            _stockTransactionByOrderItemId = stockTransactionByOrderItemId;

            // Turns details on, so the next calculation builds payment type and campaign
            // breakdowns. CalculateResultSets turns the flag off again when it finishes.
            CalculateDetails = true;
        }

        private void LoadCampaigns()
        {
            // Loads all campaigns only once. A map that already exists is kept, so campaigns added
            // later are not seen by this instance. If an Id repeats, the campaign returned last
            // wins.
            if (CampaignEnabled && _salesCampaigns == null)
            {
                _salesCampaigns = new Dictionary<int, SalesCampaign>();
                foreach (var campaign in DataSource.SalesCampaigns.GetItems())
                {
                    _salesCampaigns[campaign.Id] = campaign;
                }
            }
        }

        /// <summary>
        /// Raporu Hesaplamadan ÖNce Parametrelerin Grafik Sonuçlarının Hazırlanması
        /// </summary>
        protected override void OnBeforeCalculate()
        {
            base.OnBeforeCalculate();
            // Group-by lists are only created on detailed runs. On other runs CalculateResultSets
            // also skips every group-by step, so no lists are needed.
            if (CalculateDetails)
            {
                foreach (var parameter in AvailableParameters)
                {
                    // Every payment type gets a fixed slot in this order: Cash, CreditCard, POS,
                    // OnTrust, Tick, None. Later code pairs the lists of different parameters by
                    // position, so every list must keep this order.
                    ResultsByPaymentType.Add(parameter, new List<ReportGroupByResult<PaymentType>>() { new ReportGroupByResult<PaymentType>() { Parameter = parameter, Value = PaymentType.Cash }, new ReportGroupByResult<PaymentType>() { Parameter = parameter, Value = PaymentType.CreditCard }, new ReportGroupByResult<PaymentType>() { Parameter = parameter, Value = PaymentType.POS }, new ReportGroupByResult<PaymentType>() { Parameter = parameter, Value = PaymentType.OnTrust }, new ReportGroupByResult<PaymentType>() { Parameter = parameter, Value = PaymentType.Tick }, new ReportGroupByResult<PaymentType>() { Parameter = parameter, Value = PaymentType.None } });
                    if (CampaignEnabled)
                    {
                        // Campaign lists start empty. AddGroupByCampaign appends one entry per
                        // campaign as values arrive, so their order and length differ from one
                        // parameter to another.
                        ResultsByCampaign.Add(parameter, new List<ReportGroupByResult<SalesCampaign>>());
                    }
                    if (Compare)
                    {
                        CompareResultsByPaymentType.Add(parameter, new List<ReportGroupByResult<PaymentType>>() { new ReportGroupByResult<PaymentType>() { Parameter = parameter, Value = PaymentType.Cash }, new ReportGroupByResult<PaymentType>() { Parameter = parameter, Value = PaymentType.CreditCard }, new ReportGroupByResult<PaymentType>() { Parameter = parameter, Value = PaymentType.POS }, new ReportGroupByResult<PaymentType>() { Parameter = parameter, Value = PaymentType.OnTrust }, new ReportGroupByResult<PaymentType>() { Parameter = parameter, Value = PaymentType.Tick }, new ReportGroupByResult<PaymentType>() { Parameter = parameter, Value = PaymentType.None } });
                        if (CampaignEnabled)
                        {
                            CompareResultsByCampaign.Add(parameter, new List<ReportGroupByResult<SalesCampaign>>());
                        }
                    }
                }

                // Reads the ProfitRate, Profit and Giro lists by key, so all three must have been
                // added by the loop above. Index i refers to the same payment type in each list.
                for (int i = 0; i < ResultsByPaymentType[ReportParameter.ProfitRate].Count; i++)
                {
                    ResultsByPaymentType[ReportParameter.ProfitRate][i].RelatedResults = new List<IReportGroupByResult>() { ResultsByPaymentType[ReportParameter.Profit][i], ResultsByPaymentType[ReportParameter.Giro][i] };
                    // Given [Profit, Giro], the delegate returns Profit / Giro as a plain ratio.
                    // For example, 25 and 100 give 0.25. It returns 0 when the list does not hold
                    // exactly two entries or when Giro is zero or below.
                    ResultsByPaymentType[ReportParameter.ProfitRate][i].CalculateFunction = delegate (List<IReportGroupByResult> relatedResults) { if (relatedResults == null || relatedResults.Count != 2 || relatedResults[1].Result <= 0) { return 0; } return (relatedResults[0].Result) / (relatedResults[1].Result); };
                }
            }
        }

        /// <summary>
        /// Rapor Sonuç Parametrelerinin Hesaplanması
        /// </summary>
        protected override void CalculateResultSets()
        {
            // Each order that passes FilterOrder goes into the time slot containing its Date. Its
            // items are then filtered one by one, and the order counts toward SalesOrders only if
            // at least one item passed.
            foreach (var order in _orders)
            {
                if (FilterOrder(order))
                {
                    var timeIndex = GetTimePeriodIndex(order.Date, Times);

                    List<SalesReportDetail> orderDetails = null;
                    HashSet<SalesReportDetail> includedInSalesReports = null;
                    if (CalculateDetails)
                    {
                        // These are the report detail rows this order belongs to. The set records
                        // which rows received at least one item, so each row's OrderCount rises
                        // once per order, however many items it matched.
                        orderDetails = this.GetReportDetails(order);
                        includedInSalesReports = new HashSet<SalesReportDetail>();
                    }

                    // Running sum of item-level discounts. After the item loop it is compared with
                    // the order's TotalDiscount to find the discount given only on the whole
                    // order.
                    decimal salesOrderDiscount = 0;

                    bool atLeastOneItemInOrder = false;
                    foreach (var orderItem in order.OrderItems.ToList())
                    {
                        if (FilterOrderItem(orderItem))
                        {
                            atLeastOneItemInOrder = true;

                            ResultSets.AddResult(ReportParameter.SalesOrderItems, timeIndex, 1);
                            ResultSets.AddResult(ReportParameter.SalesOrderItemsAmount, timeIndex, orderItem.Amount);
                            ResultSets.AddResult(ReportParameter.Giro, timeIndex, orderItem.TotalPrice);
                            ResultSets.AddResult(ReportParameter.Discount, timeIndex, orderItem.TotalDiscount);

                            salesOrderDiscount += orderItem.TotalDiscount;

                            if (CalculateDetails)
                            {
                                AddGroupByResult(ReportParameter.SalesOrderItems, order.PaymentType, 1);
                                AddGroupByResult(ReportParameter.SalesOrderItemsAmount, order.PaymentType, orderItem.Amount);
                                AddGroupByResult(ReportParameter.Giro, order.PaymentType, orderItem.TotalPrice);
                                AddGroupByResult(ReportParameter.Discount, order.PaymentType, orderItem.TotalDiscount);

                                // The campaign is taken from the item's own DiscountItem. An item
                                // without one is counted under the no-campaign entry with Id 0.
                                AddGroupByCampaignResult(ReportParameter.SalesOrderItems, orderItem.DiscountItem != null ? orderItem.DiscountItem.CampaignId : (int?)null, 1);
                                AddGroupByCampaignResult(ReportParameter.SalesOrderItemsAmount, orderItem.DiscountItem != null ? orderItem.DiscountItem.CampaignId : (int?)null, orderItem.Amount);
                                AddGroupByCampaignResult(ReportParameter.Giro, orderItem.DiscountItem != null ? orderItem.DiscountItem.CampaignId : (int?)null, orderItem.TotalPrice);
                                AddGroupByCampaignResult(ReportParameter.Discount, orderItem.DiscountItem != null ? orderItem.DiscountItem.CampaignId : (int?)null, orderItem.TotalDiscount);
                            }

                            // Cost is the sum of StockItem.Price × Amount over the item's exit
                            // transactions. For example, one transaction of 3 units at price 10
                            // gives cost 30, and TotalPrice 50 then gives profit 20.
                            decimal totalCost = 0;
                            decimal totalProfit = 0;

                            List<StockTransaction> transactions;
                            if (_stockTransactionByOrderItemId.TryGetValue(orderItem.Id, out transactions))
                            {
                                foreach (var transaction in transactions)
                                {
                                    // Transactions with zero or negative Amount add no cost.
                                    if (transaction.Amount > 0)
                                    {
                                        totalCost += transaction.StockItem.Price * transaction.Amount;
                                    }
                                }
                                // Cost and Profit are only recorded for items found in the map. An
                                // item without exit transactions adds to Giro but records nothing,
                                // not even zero, under Cost or Profit.
                                totalProfit = (orderItem.TotalPrice - totalCost);

                                ResultSets.AddResult(ReportParameter.Cost, timeIndex, totalCost);
                                ResultSets.AddResult(ReportParameter.Profit, timeIndex, totalProfit);

                                if (CalculateDetails)
                                {
                                    AddGroupByResult(ReportParameter.Cost, order.PaymentType, totalCost);
                                    AddGroupByResult(ReportParameter.Profit, order.PaymentType, totalProfit);

                                    AddGroupByCampaignResult(ReportParameter.Cost, orderItem.DiscountItem != null ? orderItem.DiscountItem.CampaignId : (int?)null, totalCost);
                                    AddGroupByCampaignResult(ReportParameter.Profit, orderItem.DiscountItem != null ? orderItem.DiscountItem.CampaignId : (int?)null, totalProfit);
                                }
                            }

                            if (CalculateDetails)
                            {
                                // The detail rows receive TotalCost even when no transaction was
                                // found; totalCost is then 0. Profit itself is not stored on the
                                // rows.
                                var orderItemDetails = this.GetReportDetails(orderItem, orderDetails);

                                if (orderItemDetails != null)
                                {
                                    foreach (var detail in orderItemDetails)
                                    {
                                        includedInSalesReports.Add(detail);
                                        detail.OrderItemCount += 1;
                                        detail.OrderItemAmount += orderItem.Amount;

                                        detail.TotalGiro += orderItem.TotalPrice;
                                        detail.TotalDiscount += orderItem.TotalDiscount;
                                        detail.TotalCost += totalCost;
                                    }
                                }
                            }
                        }
                    }

                    // An order whose items were all filtered out adds nothing at order level: no
                    // SalesOrders count, no extra discount and no OrderCount.
                    if (atLeastOneItemInOrder)
                    {
                        ResultSets.AddResult(ReportParameter.SalesOrders, timeIndex, 1);
                        if (CalculateDetails)
                        {
                            AddGroupByResult(ReportParameter.SalesOrders, order.PaymentType, 1);
                            // The order-level count and the extra discount use the order's own
                            // DiscountItem for the campaign, not the DiscountItem of each item.
                            AddGroupByCampaignResult(ReportParameter.SalesOrders, order.DiscountItem != null ? order.DiscountItem.CampaignId : (int?)null, 1);
                        }

                        // Only discount beyond the item discounts is added. For example, item
                        // discounts of 5 and 3 sum to 8, and an order TotalDiscount of 10 adds 2
                        // more; a TotalDiscount of 8 or less adds nothing.
                        if (order.TotalDiscount > salesOrderDiscount)
                        {
                            ResultSets.AddResult(ReportParameter.Discount, timeIndex, order.TotalDiscount - salesOrderDiscount);
                        }

                        if (CalculateDetails && includedInSalesReports != null)
                        {
                            if (order.TotalDiscount > salesOrderDiscount)
                            {
                                AddGroupByResult(ReportParameter.Discount, order.PaymentType, (order.TotalDiscount - salesOrderDiscount));
                                AddGroupByCampaignResult(ReportParameter.Discount, order.DiscountItem != null ? order.DiscountItem.CampaignId : (int?)null, order.TotalDiscount - salesOrderDiscount);

                                // The extra order discount goes to every detail row of the order,
                                // including rows none of whose items passed the item filter.
                                foreach (var detail in orderDetails)
                                {
                                    detail.TotalDiscount += (order.TotalDiscount - salesOrderDiscount);
                                }
                            }

                            // Raises OrderCount once for each row that received at least one item
                            // of this order.
                            foreach (var detail in includedInSalesReports)
                            {
                                detail.OrderCount += 1;
                            }
                        }
                    }
                }
            }

            #region Compare Orders

            // Mirrors the current-period loop, using CompareTimes slots and the comparison adders.
            // The report detail rows are not updated for the comparison period.
            if (Compare && _compareOrders != null)
            {
                foreach (var order in _compareOrders)
                {
                    if (FilterOrder(order))
                    {
                        var timeIndex = GetTimePeriodIndex(order.Date, CompareTimes);
                        decimal salesOrderDiscount = 0;

                        bool atLeastOneItemInOrder = false;
                        foreach (var orderItem in order.OrderItems.ToList())
                        {
                            if (FilterOrderItem(orderItem))
                            {
                                atLeastOneItemInOrder = true;

                                ResultSets.AddCompareResult(ReportParameter.SalesOrderItems, timeIndex, 1);
                                ResultSets.AddCompareResult(ReportParameter.SalesOrderItemsAmount, timeIndex, orderItem.Amount);
                                ResultSets.AddCompareResult(ReportParameter.Giro, timeIndex, orderItem.TotalPrice);
                                ResultSets.AddCompareResult(ReportParameter.Discount, timeIndex, orderItem.TotalDiscount);

                                salesOrderDiscount += orderItem.TotalDiscount;

                                if (CalculateDetails)
                                {
                                    AddGroupByCompareResult(ReportParameter.SalesOrderItems, order.PaymentType, 1);
                                    AddGroupByCompareResult(ReportParameter.SalesOrderItemsAmount, order.PaymentType, orderItem.Amount);
                                    AddGroupByCompareResult(ReportParameter.Giro, order.PaymentType, orderItem.TotalPrice);
                                    AddGroupByCompareResult(ReportParameter.Discount, order.PaymentType, orderItem.TotalDiscount);

                                    AddGroupByCampaignCompareResult(ReportParameter.SalesOrderItems, orderItem.DiscountItem != null ? orderItem.DiscountItem.CampaignId : (int?)null, 1);
                                    AddGroupByCampaignCompareResult(ReportParameter.SalesOrderItemsAmount, orderItem.DiscountItem != null ? orderItem.DiscountItem.CampaignId : (int?)null, orderItem.Amount);
                                    AddGroupByCampaignCompareResult(ReportParameter.Giro, orderItem.DiscountItem != null ? orderItem.DiscountItem.CampaignId : (int?)null, orderItem.TotalPrice);
                                    AddGroupByCampaignCompareResult(ReportParameter.Discount, orderItem.DiscountItem != null ? orderItem.DiscountItem.CampaignId : (int?)null, orderItem.TotalDiscount);
                                }

                                decimal totalCost = 0;
                                decimal totalProfit = 0;

                                List<StockTransaction> transactions;
                                // Reads the same shared map, which also holds the
                                // comparison-period transactions.
                                if (_stockTransactionByOrderItemId.TryGetValue(orderItem.Id, out transactions))
                                {
                                    foreach (var transaction in transactions)
                                    {
                                        if (transaction.Amount > 0)
                                        {
                                            totalCost += transaction.StockItem.Price * transaction.Amount;
                                        }
                                    }
                                    totalProfit = (orderItem.TotalPrice - totalCost);

                                    ResultSets.AddCompareResult(ReportParameter.Cost, timeIndex, totalCost);
                                    ResultSets.AddCompareResult(ReportParameter.Profit, timeIndex, totalProfit);

                                    if (CalculateDetails)
                                    {
                                        AddGroupByCompareResult(ReportParameter.Cost, order.PaymentType, totalCost);
                                        AddGroupByCompareResult(ReportParameter.Profit, order.PaymentType, totalProfit);

                                        AddGroupByCampaignCompareResult(ReportParameter.Cost, orderItem.DiscountItem != null ? orderItem.DiscountItem.CampaignId : (int?)null, totalCost);
                                        AddGroupByCampaignCompareResult(ReportParameter.Profit, orderItem.DiscountItem != null ? orderItem.DiscountItem.CampaignId : (int?)null, totalProfit);
                                    }
                                }
                            }
                        }

                        if (atLeastOneItemInOrder)
                        {
                            ResultSets.AddCompareResult(ReportParameter.SalesOrders, timeIndex, 1);
                            if (CalculateDetails)
                            {
                                AddGroupByCompareResult(ReportParameter.SalesOrders, order.PaymentType, 1);
                                AddGroupByCampaignCompareResult(ReportParameter.SalesOrders, order.DiscountItem != null ? order.DiscountItem.CampaignId : (int?)null, 1);
                            }

                            if (order.TotalDiscount > salesOrderDiscount)
                            {
                                ResultSets.AddCompareResult(ReportParameter.Discount, timeIndex, order.TotalDiscount - salesOrderDiscount);

                                if (CalculateDetails && order.TotalDiscount > salesOrderDiscount)
                                {
                                    AddGroupByCompareResult(ReportParameter.Discount, order.PaymentType, (order.TotalDiscount - salesOrderDiscount));
                                    AddGroupByCampaignCompareResult(ReportParameter.Discount, order.DiscountItem != null ? order.DiscountItem.CampaignId : (int?)null, order.TotalDiscount - salesOrderDiscount);
                                }
                            }
                        }
                    }
                }
            }

            #endregion

            // Profit rate is a percentage, Profit × 100 / Giro; for example, Profit 20 and Giro 80
            // give 25. If any of the three result sets is missing, no rate is computed at all.
            ReportResultSet profitResultSet = ResultSets.GetResultSetByReportParameter(ReportParameter.Profit);
            ReportResultSet giroResultSet = ResultSets.GetResultSetByReportParameter(ReportParameter.Giro);
            ReportResultSet profitRateResultSet = ResultSets.GetResultSetByReportParameter(ReportParameter.ProfitRate);
            if (profitRateResultSet != null && profitResultSet != null && giroResultSet != null)
            {
                // Iterates over Profit's slots and skips any index that Giro lacks or where Giro
                // is zero or below. Such slots receive no rate value.
                for (int i = 0; i < profitResultSet.Result.Count; i++)
                {
                    if (i < giroResultSet.Result.Count && giroResultSet.Result[i] > 0)
                    {
                        profitRateResultSet.AddResult(i, ((profitResultSet.Result[i] * 100) / giroResultSet.Result[i]));
                    }
                }
                // The aggregate rate uses the same formula on the aggregated totals, and only when
                // the Giro total is above zero.
                if (giroResultSet.AggregationResult > 0)
                {
                    profitRateResultSet.AggregationResult = (profitResultSet.AggregationResult * 100) / giroResultSet.AggregationResult;
                }

                if (Compare)
                {
                    for (int i = 0; i < profitResultSet.ComparePeriodResult.Count; i++)
                    {
                        if (i < giroResultSet.ComparePeriodResult.Count && giroResultSet.ComparePeriodResult[i] > 0)
                        {
                            profitRateResultSet.AddCompareResult(i, (profitResultSet.ComparePeriodResult[i] * 100) / giroResultSet.ComparePeriodResult[i]);
                        }
                    }
                    if (giroResultSet.AggregationComparePeriodResult > 0)
                    {
                        profitRateResultSet.AggregationComparePeriodResult = (profitResultSet.AggregationComparePeriodResult * 100) / giroResultSet.AggregationComparePeriodResult;
                    }
                }

                if (CalculateDetails)
                {
                    // Payment type rates pair the lists by index. This works because every payment
                    // type list was built with the same six slots in the same order.
                    for (int i = 0; i < ResultsByPaymentType[ReportParameter.ProfitRate].Count; i++)
                    {
                        if (ResultsByPaymentType[ReportParameter.Giro][i].Result > 0)
                        {
                            ResultsByPaymentType[ReportParameter.ProfitRate][i].AddResult((ResultsByPaymentType[ReportParameter.Profit][i].Result * 100) / ResultsByPaymentType[ReportParameter.Giro][i].Result);
                        }
                    }

                    if (Compare)
                    {
                        for (int i = 0; i < CompareResultsByPaymentType[ReportParameter.ProfitRate].Count; i++)
                        {
                            if (CompareResultsByPaymentType[ReportParameter.Giro][i].Result > 0)
                            {
                                CompareResultsByPaymentType[ReportParameter.ProfitRate][i].AddResult((CompareResultsByPaymentType[ReportParameter.Profit][i].Result * 100) / CompareResultsByPaymentType[ReportParameter.Giro][i].Result);
                            }
                        }
                    }
                    if (CampaignEnabled)
                    {
                        // Campaign lists follow arrival order and differ between parameters, so
                        // Profit is matched by campaign Id rather than by index. Only campaigns
                        // with Giro above zero get a ProfitRate entry here.
                        for (int i = 0; i < ResultsByCampaign[ReportParameter.Giro].Count; i++)
                        {
                            if (ResultsByCampaign[ReportParameter.Giro][i].Result > 0)
                            {
                                ReportGroupByResult<SalesCampaign> result = new ReportGroupByResult<SalesCampaign>() { Value = ResultsByCampaign[ReportParameter.Giro][i].Value };
                                if (ResultsByCampaign[ReportParameter.Giro][i].Result > 0)
                                {
                                    result.AddResult((ResultsByCampaign[ReportParameter.Profit].Where(p => p.Value.Id == ResultsByCampaign[ReportParameter.Giro][i].Value.Id).Sum(p => p.Result) * 100) / ResultsByCampaign[ReportParameter.Giro][i].Result);
                                }
                                // Each campaign entry pairs Giro with the Profit of the same
                                // campaign; a campaign without Profit counts 0.
                                ResultsByCampaign[ReportParameter.ProfitRate].Add(result);
                            }
                        }

                        if (Compare)
                        {
                            // Unlike the current-period loop, every comparison Giro entry gets a
                            // ProfitRate entry. An entry whose Giro is zero or below is added
                            // without a result.
                            for (int i = 0; i < CompareResultsByCampaign[ReportParameter.Giro].Count; i++)
                            {
                                ReportGroupByResult<SalesCampaign> result = new ReportGroupByResult<SalesCampaign>() { Value = CompareResultsByCampaign[ReportParameter.Giro][i].Value };
                                if (CompareResultsByCampaign[ReportParameter.Giro][i].Result > 0)
                                {
                                    result.AddResult((CompareResultsByCampaign[ReportParameter.Profit].Where(p => p.Value.Id == CompareResultsByCampaign[ReportParameter.Giro][i].Value.Id).Sum(p => p.Result) * 100) / CompareResultsByCampaign[ReportParameter.Giro][i].Result);
                                }
                                CompareResultsByCampaign[ReportParameter.ProfitRate].Add(result);
                            }
                        }
                    }
                }
            }

            // Clearing the flag makes later calculations skip group-by work until LoadDataLists or
            // a caller turns it on again. The lists built in this run stay readable.
            CalculateDetails = false;
        }

        /// <summary>
        /// Finds the slot for the given payment type and adds the value to it. A parameter without
        /// a list, or a payment type outside the six slots, is ignored.
        /// </summary>
        public void AddGroupByResult(ReportParameter parameter, PaymentType paymentType, decimal value)
        {
            List<ReportGroupByResult<PaymentType>> groupBy;
            if (ResultsByPaymentType.TryGetValue(parameter, out groupBy))
            {
                foreach (var typeResult in groupBy)
                {
                    if (typeResult.Value == paymentType)
                    {
                        typeResult.AddResult(value);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same as AddGroupByResult, but writes into the comparison-period dictionary.
        /// </summary>
        public void AddGroupByCompareResult(ReportParameter parameter, PaymentType paymentType, decimal value)
        {
            List<ReportGroupByResult<PaymentType>> groupBy;
            if (CompareResultsByPaymentType.TryGetValue(parameter, out groupBy))
            {
                foreach (var typeResult in groupBy)
                {
                    if (typeResult.Value == paymentType)
                    {
                        typeResult.AddResult(value);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the value to the list entry for one campaign id, creating that entry when none
        /// exists yet. A null id stands for sales without a campaign.
        /// </summary>
        private void AddGroupByCampaign(List<ReportGroupByResult<SalesCampaign>> list, int? id, decimal value)
        {
            int currentCount = list.Count;
            ReportGroupByResult<SalesCampaign> groupBy = null;
            for (int i = 0; i < currentCount; i++)
            {
                var item = list[i];
                // An entry matches when both it and id mean no campaign (entry Value null or Id 0,
                // and id null); otherwise the ids must be equal. So id null matches the Id 0
                // entry, id 7 matches only a campaign with Id 7, and id 0 also matches the Id 0
                // entry.
                if ((item.Value != null && item.Value.Id != 0) || id != null)
                {
                    if (item.Value == null || item.Value.Id != id)
                    {
                        continue;
                    }
                }

                groupBy = item;
                break;
            }

            if (groupBy == null)
            {
                // The first scan runs without the lock, up to the count seen on entry. Under the
                // lock, only entries appended since then are checked again before appending, so
                // two callers that both lock the list never add two entries for one id.
                lock (list)
                {
                    if (list.Count > currentCount)
                    {
                        for (int i = currentCount; i < list.Count; i++)
                        {
                            var item = list[i];
                            if ((item.Value != null && item.Value.Id != 0) || id != null)
                            {
                                if (item.Value == null || item.Value.Id != id)
                                {
                                    continue;
                                }
                            }
                            groupBy = item;
                            break;
                        }
                    }

                    if (groupBy == null)
                    {
                        // A null id creates the Id 0 no-campaign entry, and a known id takes its
                        // campaign from _salesCampaigns. An unknown id, or a null map, creates
                        // nothing, and the value is then dropped.
                        if (id == null)
                        {
                            groupBy = new ReportGroupByResult<SalesCampaign>() { Value = new SalesCampaign() { Id = 0, Name = "Kampanyasız Satış" } };
                            list.Add(groupBy);
                        }
                        else if (_salesCampaigns != null && _salesCampaigns.ContainsKey((int)id))
                        {
                            groupBy = new ReportGroupByResult<SalesCampaign>() { Value = _salesCampaigns[(int)id] };
                            list.Add(groupBy);
                        }
                    }
                }
            }

            if (groupBy != null)
            {
                groupBy.AddResult(value);
            }
        }

        /// <summary>
        /// Does nothing when campaigns are off or the parameter has no campaign list.
        /// </summary>
        public void AddGroupByCampaignResult(ReportParameter parameter, int? id, decimal value)
        {
            if (!CampaignEnabled)
            {
                return;
            }

            List<ReportGroupByResult<SalesCampaign>> groupBy;
            if (ResultsByCampaign.TryGetValue(parameter, out groupBy))
            {
                AddGroupByCampaign(groupBy, id, value);
            }
        }

        /// <summary>
        /// Comparison-period counterpart of AddGroupByCampaignResult, with the same guards.
        /// </summary>
        public void AddGroupByCampaignCompareResult(ReportParameter parameter, int? id, decimal value)
        {
            if (!CampaignEnabled)
            {
                return;
            }

            List<ReportGroupByResult<SalesCampaign>> groupBy;
            if (CompareResultsByCampaign.TryGetValue(parameter, out groupBy))
            {
                AddGroupByCampaign(groupBy, id, value);
            }
        }

        protected override void OnAfterCalculate()
        {
            // Result sets may be new objects after a calculation, so the selection is looked up
            // again by its Parameter. Assigning through the setter raises the chart notifications.
            // When the old parameter is no longer present, Giro is chosen next.
            if (SelectedParameter != null)
            {
                SelectedParameter = ResultSets.GetResultSetByReportParameter(SelectedParameter.Parameter);
            }
            if (SelectedParameter == null)
            {
                SelectedParameter = ResultSets.GetResultSetByReportParameter(ReportParameter.Giro);
            }

            // In full mode, the first grouped report is selected if none is selected yet.
            if (!Summary && GroupedReports != null && GroupedReports.Count > 0 && SelectedGroupedReport == null)
            {
                SelectedGroupedReport = GroupedReports.FirstOrDefault();
            }

            ResultSets.ItemsUpdated();
        }

        /// <summary>
        /// Copies the filter and period settings and hands over the same current-period order list,
        /// transaction list and transaction map, so the other instance can calculate without
        /// fetching. Comparison data, Compare and campaigns are not handed over.
        /// </summary>
        public void CopyProperties(GeneralSalesReportService service)
        {
            service.DateTimeFilter = DateTimeFilter;
            service.TimePeriod = TimePeriod;
            service.StartDate = StartDate;
            service.EndDate = EndDate;
            service._orders = _orders;
            service._stockTransactionByOrderItemId = _stockTransactionByOrderItemId;
            service._stockTransactions = _stockTransactions;
        }

        protected override async Task<BaseReportService> GetDetailService()
        {
            // Built and calculated only on the first call. Later calls return the cached instance
            // without recalculating, even after this instance reloads its data.
            if (_detailService == null)
            {
                _detailService = Client.GetService<GeneralSalesReportService>();
                CopyProperties(_detailService);

                _detailService.AutoUpdateTimes = true;
                // CalculateDetails makes its calculation build breakdowns. LoadCampaigns fills the
                // new instance's own campaign map, since CopyProperties does not hand one over.
                _detailService.CalculateDetails = true;
                _detailService.LoadCampaigns();
                await _detailService.GetResultAsync();
            }
            return _detailService;
        }
    }
}
