/*
 * Builds a stock report from all stock items and the transactions dated up to the end date. Each
 * stock item that passes the active filter becomes a detail row with one value slot per report
 * time period; the slots are filled from transactions and then summed into result sets per report
 * parameter. Outside summary mode, and when permitted, last-period values also go into
 * per-shelf-scheme heat grids, and the category and product groupings gather per-group totals
 * whenever CalculateDetails is set. LoadDataLists must run before CalculateResultSets, which reads
 * the stock and transaction lists it fills. Choosing a group row as a filter re-runs the whole
 * calculation restricted to that group.
 */
using ERP.Model;
using ERP.Model.Catalog;
using ERP.Model.Finance;
using ERP.Model.Framework;
using ERP.Model.Stock;
using ERP.Service.Finance;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using PRISAREN.Client.Cache;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ERP.Service.Raports
{
    [Authentication]
    public class GeneralStockReportService : BaseReportService
    {
        /// <summary>
        /// Currently chosen result set; its setter also re-picks the matching rayon heat grid,
        /// since each parameter owns separate grid objects.
        /// </summary>
        private ReportResultSet _selectedParameter;

        private RayonReportInfo _selectedRayonReport;
        /// <summary>
        /// Built lazily by RayonReportResultsByParameter: one list per available parameter, each
        /// holding one heat grid per stock scheme.
        /// </summary>
        private Dictionary<ReportParameter, List<RayonReportInfo>> _rayonReportResultsByParameter;

        private StockReportDetail _selectedReportDetail;
        private List<IGroupedReportResult<StockReportDetail>> _groupedReports;
        private IGroupedReportResult<StockReportDetail> _selectedGroupedReport;
        private ReportFilterContext<StockReportDetail> _filterContext;

        /// <summary>
        /// Every detail row of the latest calculation, replaced at the start of each
        /// CalculateResultSets run.
        /// </summary>
        private ConcurrentBag<StockInfoRaportDetail> _stockInfoDetailItems;
        public ConcurrentBag<StockInfoRaportDetail> StockInfoDetailItems => _stockInfoDetailItems;

        /// <summary>
        /// The same rows keyed by stock item id, so the transaction pass can find a row in one
        /// lookup; TryAdd keeps the first row if an id repeats.
        /// </summary>
        private ConcurrentDictionary<int, StockInfoRaportDetail> _stockInfoDetails;

        /// <summary>
        /// Filled by LoadDataLists and handed to the detail service as the same list objects by
        /// CopyProperties.
        /// </summary>
        private DataList<StockItem> stocks;
        private DataList<StockTransaction> transactions;

        public ReportResultSet SelectedParameter
        {
            get { return _selectedParameter; }
            set
            {
                _selectedParameter = value;
                OnPropertyChanged(nameof(SelectedParameter));
                if (RayonReportResults != null)
                {
                    // Keeps the same stock scheme selected across parameter changes by matching
                    // scheme ids in the new parameter's list; if no scheme matches, the selection
                    // becomes null.
                    if (SelectedRayonReport != null && SelectedRayonReport.StockScheme != null)
                    {
                        SelectedRayonReport = RayonReportResults.FirstOrDefault(r => r.StockScheme != null && r.StockScheme.Id == SelectedRayonReport.StockScheme.Id);
                    }
                    else
                    {
                        // With nothing selected yet, the first scheme's grid is chosen, or null if
                        // the list is empty.
                        SelectedRayonReport = RayonReportResults.FirstOrDefault();
                    }
                    OnPropertyChanged(nameof(RayonReportResults));
                }
            }
        }

        public RayonReportInfo SelectedRayonReport
        {
            get { return _selectedRayonReport; }
            set
            {
                _selectedRayonReport = value;
                OnPropertyChanged(nameof(SelectedRayonReport));
            }
        }

        protected override List<ReportParameter> GetAvailableParameters()
        {
            // Summary mode offers only three parameters, so Expense and StockPricePeriod are
            // calculated but not offered there.
            if (Summary)
            {
                return new List<ReportParameter> {
                     ReportParameter.StockPrice,
                     ReportParameter.PotentialGiro,
                     ReportParameter.StockAmount
                };
            }
            return new List<ReportParameter> {
                     ReportParameter.StockPrice,
                     ReportParameter.StockAmount,
                     ReportParameter.PotentialGiro,
                     ReportParameter.Expense,
                     ReportParameter.StockPricePeriod };
        }

        protected override List<ReportDateTimeFilter> GetDateTimeFilters()
        {
            return new List<ReportDateTimeFilter> {
                ReportDateTimeFilter.LastWeek,
                ReportDateTimeFilter.LastMonth,ReportDateTimeFilter.LastQuarter,ReportDateTimeFilter.LastYear
            };
        }

        /// <summary>
        /// True only outside summary mode and when the permission check allows the action named
        /// after this property.
        /// </summary>
        [Permission(Modul = "RayonManagement")]
        public bool RayonReportEnabled => !Summary && ActionAllowed(nameof(RayonReportEnabled));

        public ReportResultSet StockPriceResult => ResultSets.GetResultSetByReportParameter(ReportParameter.StockPrice);

        public ReportResultSet PotentialGiroResult => ResultSets.GetResultSetByReportParameter(ReportParameter.PotentialGiro);

        public ReportResultSet StockAmountResult => ResultSets.GetResultSetByReportParameter(ReportParameter.StockAmount);

        /// <summary>
        /// Null when no parameter is selected, rayon reporting is disabled, or the selected
        /// parameter has no grid list.
        /// </summary>
        public List<RayonReportInfo> RayonReportResults
        {
            get
            {
                if (SelectedParameter != null)
                {
                    if (RayonReportEnabled)
                    {
                        if (RayonReportResultsByParameter.ContainsKey(SelectedParameter.Parameter))
                        {
                            return RayonReportResultsByParameter[SelectedParameter.Parameter];
                        }
                    }
                }
                return null;
            }
        }

        private Dictionary<ReportParameter, List<RayonReportInfo>> RayonReportResultsByParameter
        {
            get
            {
                // Double-checked lock so the grids are built once even if several threads read
                // this at the same time; while rayon reporting is disabled and nothing is built,
                // this returns null.
                if (_rayonReportResultsByParameter == null && RayonReportEnabled)
                {
                    lock (this)
                    {
                        if (_rayonReportResultsByParameter == null)
                        {
                            var results = new Dictionary<ReportParameter, List<RayonReportInfo>>();
                            var schemes = DataSource.StockSchemes.GetItems();
                            // Creates one entry per parameter and scheme, each grid sized
                            // ColumnCount by RowCount; for example 5 parameters and 3 schemes give
                            // 15 grids.
                            foreach (ReportParameter parameter in AvailableParameters)
                            {
                                results.Add(parameter, new List<RayonReportInfo>());
                                foreach (var scheme in schemes)
                                {
                                    var info = new RayonReportInfo();
                                    info.StockScheme = scheme;
                                    info.Result = new ReportHeatResult();
                                    info.Result.SetSize(scheme.ColumnCount, scheme.RowCount);
                                    results[parameter].Add(info);
                                }
                            }
                            _rayonReportResultsByParameter = results;
                        }
                    }
                }
                return _rayonReportResultsByParameter;
            }
        }

        public override bool AddFilterEnabled => SelectedReportDetail != null && SelectedGroupedReport != null;

        public StockReportDetail SelectedReportDetail
        {
            get { return _selectedReportDetail; }
            set
            {
                _selectedReportDetail = value;
                OnPropertyChanged(nameof(AddFilterEnabled));
            }
        }

        public List<IGroupedReportResult<StockReportDetail>> GroupedReports
        {
            get
            {
                if (_groupedReports == null)
                {
                    // Built once. The category grouping puts items without a product or category
                    // under id 0, while the product grouping returns null for items without a
                    // product, and GetResult ignores null keys.
                    _groupedReports = new List<IGroupedReportResult<StockReportDetail>>
                    {
                        new GroupedReportResult<StockReportDetail, StockItem>
                        {
                            Name = "Kategori",
                            DispatcherInvoke = Client.DispatcherInvoke,
                            GroupByFunction = (stockItem)=> {
                                if (stockItem.Product != null && stockItem.Product.Category != null)
                                {
                                    return new StockReportDetail
                                    {
                                        Id = stockItem.Product.Category.Id,
                                        Name = stockItem.Product.Category.Description
                                    };
                                }
                                return new StockReportDetail
                                {
                                    Id = 0,
                                    Name = "Kategorilendirilmemiş"
                                };
                            }
                        },
                        new GroupedReportResult<StockReportDetail, StockItem>
                        {
                            Name = "Ürün",
                            DispatcherInvoke = Client.DispatcherInvoke,
                            GroupByFunction = (stockItem)=>
                            {
                                if (stockItem.Product != null)
                                {
                                    return new StockReportDetail
                                    {
                                        Id = stockItem.Product.Id,
                                        Name = stockItem.Product.Name
                                    };
                                }
                                return null;
                            }
                        }
                    };
                }
                return _groupedReports;
            }
        }

        public IGroupedReportResult<StockReportDetail> SelectedGroupedReport
        {
            get { return _selectedGroupedReport; }
            set
            {
                _selectedGroupedReport = value;
                OnPropertyChanged(nameof(SelectedGroupedReport));
                OnPropertyChanged(nameof(AddFilterEnabled));
            }
        }

        protected override ResultSetCollection LoadResultSetCollection()
        {
            // Aggregation summaries are turned off before the base class builds the result set
            // collection.
            AggregationSummaryEnabled = false;
            return base.LoadResultSetCollection();
        }

        public bool FilterContextIsEmpty => FilterContext == null;

        public ReportFilterContext<StockReportDetail> FilterContext
        {
            get { return _filterContext; }
            set
            {
                _filterContext = value;
                // Assigning a filter forces group totals to be rebuilt and runs the report again
                // at once, so adding or removing a filter always recalculates.
                CalculateDetails = true;
                GetResult();
                OnPropertyChanged(nameof(FilterContext));
                OnPropertyChanged(nameof(FilterContextIsEmpty));
            }
        }

        /// <summary>
        /// When details are about to be recalculated, every grouping is emptied so its totals start
        /// from zero instead of adding to the previous run.
        /// </summary>
        public override void OnCalculateDetailsChanged()
        {
            base.OnCalculateDetailsChanged();
            if (CalculateDetails)
            {
                foreach (var result in GroupedReports)
                {
                    result.Clear();
                }
            }
        }

        protected override async Task LoadDataLists()
        {
            var filterContext = new FilterContext();
            var startDateFilter = new DateTimeFilter
            {
                FieldName = "Date",
                FilterType = FilterType.GreaterAndEqual,
                Value = StartDate
            };
            // Only the end-date filter is applied, through the context below.
            var endDateFilter = new DateTimeFilter
            {
                FieldName = "TransactionDate",
                FilterType = FilterType.LessAndEqual,
                Value = EndDate
            };

            // Stock carries forward, so transactions before the start count too; those after the
            // end are left out.
            filterContext.AddFilter(endDateFilter);

            // Stock items are loaded without a filter; only the transactions are limited by date.
            stocks = await DataSource.StockItems.GetItemsAsync();
            transactions = await DataSource.Transactions.GetItemsAsync(filterContext);

            // Fresh data means the group totals must be rebuilt in the next calculation.
            CalculateDetails = true;
        }


        protected override void Clear()
        {
            base.Clear();
            // Besides the base reset, every heat grid is zeroed while keeping its size, so the
            // next run does not add onto old values.
            if (RayonReportEnabled)
            {
                foreach (var reportPair in RayonReportResultsByParameter)
                {
                    foreach (var result in reportPair.Value)
                    {
                        result.Result.Clear();
                    }
                }
            }
        }

        protected override void OnAfterCalculate()
        {
            base.OnAfterCalculate();
            if (SelectedParameter != null)
            {
                // Re-fetches the selected parameter's result set from the newly calculated
                // ResultSets so the selection points at current data; if that parameter is gone,
                // StockPrice is used instead.
                SelectedParameter = ResultSets.GetResultSetByReportParameter(SelectedParameter.Parameter);
            }

            if (SelectedParameter == null)
            {
                SelectedParameter = ResultSets.GetResultSetByReportParameter(ReportParameter.StockPrice);
            }

            // Outside summary mode the first grouping is selected by default, which also lets
            // AddFilterEnabled turn true once a row is picked.
            if (!Summary)
            {
                if (GroupedReports != null && GroupedReports.Count > 0)
                {
                    if (SelectedGroupedReport == null)
                    {
                        SelectedGroupedReport = GroupedReports.FirstOrDefault();
                    }
                }
            }

            OnPropertyChanged(nameof(ResultSets));
            OnPropertyChanged(nameof(StockPriceResult));
            OnPropertyChanged(nameof(PotentialGiroResult));
            OnPropertyChanged(nameof(StockAmountResult));
        }

        /// <summary>
        /// Works in three passes: build a row per filtered stock item, fold transactions into the
        /// period slots, then sum the slots into result sets, heat grids and group totals.
        /// </summary>
        protected override void CalculateResultSets()
        {
            _stockInfoDetails = new ConcurrentDictionary<int, StockInfoRaportDetail>();
            _stockInfoDetailItems = new ConcurrentBag<StockInfoRaportDetail>();

            foreach (StockItem item in stocks)
            {
                // Items without a product, or outside the active filter's group, get no row, so
                // their transactions are skipped later.
                if (Filter(item))
                {
                    // ExpirationRemainingDay truncates toward zero, for example 2.7 days left
                    // gives 2, and goes negative once expired; items without an expiration date
                    // get 0. The value slots stay null until a transaction reaches them.
                    var r = new StockInfoRaportDetail
                    {
                        Stock = item,
                        ProductName = item.Product.Name,
                        Price = item.Price,
                        ExpirationDate = item.ExpirationDate,
                        ExpirationRemainingDay = item.ExpirationDate == null ? 0 : (int)item.ExpirationDate.Value.Subtract(Client.LocalNow).TotalDays,
                        Amount = item.Amount,
                        StockValues = new StockValueInfo[Times.Length]
                    };

                    // Shelf cells are looked up only when heat grids will be filled.
                    if (RayonReportEnabled)
                    {
                        r.ShelfCell = DataSource.ShelfCells.GetByCode(item.ShelfCell);
                    }

                    _stockInfoDetails.TryAdd(r.Stock.Id, r);
                    StockInfoDetailItems.Add(r);
                }
            }

            foreach (var transaction in transactions)
            {
                if (transaction.StockItem != null && transaction.StockItem.Product != null)
                {
                    // A transaction counts in the slot for its own date and in every later slot,
                    // because stock carries forward; with 4 periods and index 1, slots 1, 2 and 3
                    // are updated.
                    var timeIndex = GetTimePeriodIndex(transaction.TransactionDate, Times);
                    for (int i = timeIndex; i < Times.Length; i++)
                    {
                        var time = Times[i];

                        StockInfoRaportDetail info;
                        // Transactions whose stock item has no row, because it was filtered out or
                        // not loaded, are ignored.
                        if (_stockInfoDetails.TryGetValue(transaction.StockItemId, out info))
                        {
                            // Double-checked lock so parallel callers create each slot only once.
                            // The price falls back from the item price to the product purchasing
                            // price and then to the list price; prices of 0, 0 and 5 give 5.
                            if (info.StockValues[i] == null)
                            {
                                lock (info)
                                {
                                    if (info.StockValues[i] == null)
                                    {
                                        info.StockValues[i] = new StockValueInfo();
                                        info.StockValues[i].Price = info.Price;

                                        if (info.StockValues[i].Price == decimal.Zero)
                                        {
                                            info.StockValues[i].Price = info.Stock.Product.Price.PurchasingPrice;
                                        }
                                        if (info.StockValues[i].Price == decimal.Zero)
                                        {
                                            info.StockValues[i].Price = info.Stock.Product.Price.ListPrice;
                                        }
                                    }
                                }
                            }
                            // Stores the running stock amount after this transaction, keyed by
                            // transaction id, for the period slot. A transaction keeps the level
                            // before it (StockAmount); an exit lowers it, any other type raises it.
                            info.StockValues[i].SetAmount(transaction.Id, transaction.StockAmount + (transaction.Type == TransactionType.Exit ? -transaction.Amount : transaction.Amount));
                            // Only when the period time is at or after the transaction date, adds
                            // days elapsed times the quantity, negative for inputs and positive
                            // otherwise; an input of 3 ten days before the period time adds -30.
                            if (time >= transaction.TransactionDate)
                            {
                                info.StockValues[i].AverageStockDurationByDay += time.Subtract(transaction.TransactionDate).TotalDays * (double)transaction.Amount * (transaction.Type == TransactionType.Input ? -1 : 1);
                            }
                        }
                    }
                }
            }

            // Summing pass. Slots that no transaction reached stay null and add nothing.
            foreach (var stockInfo in StockInfoDetailItems)
            {
                if (stockInfo.StockValues != null)
                {
                    // Potential turnover is the slot amount times the product's sales price, not
                    // the stock price used for StockValue.
                    var price = stockInfo.Stock.Product.SalesPrice;

                    for (int i = 0; i < stockInfo.StockValues.Length; i++)
                    {
                        if (stockInfo.StockValues[i] != null)
                        {
                            ResultSets.AddResult(ReportParameter.StockPrice, i, stockInfo.StockValues[i].StockValue);
                            ResultSets.AddResult(ReportParameter.PotentialGiro, i, stockInfo.StockValues[i].Amount * price);
                            ResultSets.AddResult(ReportParameter.Expense, i, (decimal)stockInfo.StockValues[i].AverageStockDurationByDay);
                            ResultSets.AddResult(ReportParameter.StockPricePeriod, i, (decimal)stockInfo.StockValues[i].AverageStockPriceDurationByDay);
                            ResultSets.AddResult(ReportParameter.StockAmount, i, stockInfo.StockValues[i].Amount);

                            // Heat grids receive only the last period's values, so each shelf cell
                            // shows the position at the end of the range.
                            if (RayonReportEnabled && stockInfo.ShelfCell != null && i == stockInfo.StockValues.Length - 1)
                            {
                                AddRayonReport(ReportParameter.StockPrice, stockInfo.ShelfCell, stockInfo.StockValues[i].StockValue);
                                AddRayonReport(ReportParameter.PotentialGiro, stockInfo.ShelfCell, stockInfo.StockValues[i].Amount * price);
                                AddRayonReport(ReportParameter.Expense, stockInfo.ShelfCell, (decimal)stockInfo.StockValues[i].AverageStockDurationByDay);
                                AddRayonReport(ReportParameter.StockPricePeriod, stockInfo.ShelfCell, (decimal)stockInfo.StockValues[i].AverageStockPriceDurationByDay);
                                AddRayonReport(ReportParameter.StockAmount, stockInfo.ShelfCell, stockInfo.StockValues[i].Amount);
                            }
                        }
                    }

                    // Group totals also use only the last slot, and only when CalculateDetails is
                    // set; GetReportDetails returns one shared row per group, so items of the same
                    // group add into the same totals.
                    if (CalculateDetails && stockInfo.StockValues.Last() != null)
                    {
                        var details = GetReportDetails(stockInfo.Stock);
                        if (details != null)
                        {
                            foreach (var item in details)
                            {
                                item.StockAmount += stockInfo.StockValues.Last().Amount;
                                item.StockPeriod += stockInfo.StockValues.Last().AverageStockDurationByDay;
                                item.StockPrice += stockInfo.StockValues.Last().StockValue;
                                item.StockPricePeriod += (decimal)stockInfo.StockValues.Last().AverageStockPriceDurationByDay;
                                item.PotentialGiro += (stockInfo.StockValues.Last().Amount * price);
                            }
                        }
                    }
                }
            }
            // Reset so later runs skip group totals unless a filter change, new data or another
            // caller sets the flag again.
            CalculateDetails = false;
        }

        /// <summary>
        /// Adds a value to the grid of the shelf cell's scheme for the given parameter. Shelf
        /// columns and rows are 1-based, so column 3, row 1 goes to [2, 0]; a parameter with no
        /// grids is ignored.
        /// </summary>
        public void AddRayonReport(ReportParameter parameter, ShelfCell shelfCell, decimal value)
        {
            if (RayonReportResultsByParameter.ContainsKey(parameter))
            {
                foreach (var heatResult in RayonReportResultsByParameter[parameter])
                {
                    if (heatResult.StockScheme.Id == shelfCell.StockScheme.Id)
                    {
                        heatResult.Result.AddResult(shelfCell.Column - 1, shelfCell.Row - 1, value);
                    }
                }
            }
        }

        /// <summary>
        /// Items without a product are always excluded. With a filter set, the item's group key
        /// comes from the filter's own grouping: a null key is excluded when the filter row id is
        /// above 0, and any other key must match the filter row id. For example, with a category
        /// filter of id 7, an item in category 5 or an uncategorized item with id 0 is excluded.
        /// </summary>
        private bool Filter(StockItem item)
        {
            if (item.Product != null)
            {
                if (FilterContext != null && FilterContext.GroupedReportResult != null && FilterContext.GroupedReportResult is GroupedReportResult<StockReportDetail, StockItem>)
                {
                    var detail = ((GroupedReportResult<StockReportDetail, StockItem>)FilterContext.GroupedReportResult).GroupByFunction(item);
                    if (detail == null && FilterContext.FilterItem != null && FilterContext.FilterItem.Id > 0)
                    {
                        return false;
                    }

                    if (detail != null && FilterContext.FilterItem != null && FilterContext.FilterItem.Id != detail.Id)
                    {
                        return false;
                    }
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// For each grouping whose source type matches T, computes the item's group key and
        /// resolves it through GetResult, which hands back the row already stored for that id; null
        /// keys are dropped. Passing a list appends to it.
        /// </summary>
        private List<StockReportDetail> GetReportDetails<T>(T item, List<StockReportDetail> details = null)
        {
            if (GroupedReports != null)
            {
                if (details == null)
                {
                    details = new List<StockReportDetail>();
                }
                foreach (var result in GroupedReports)
                {
                    if (result is GroupedReportResult<StockReportDetail, T>)
                    {
                        var detail = result.GetResult(((GroupedReportResult<StockReportDetail, T>)result).GroupByFunction(item));
                        if (detail != null)
                        {
                            details.Add(detail);
                        }
                    }
                }
            }
            return details;
        }

        /// <summary>
        /// Copies the period settings and hands over the same stock and transaction list objects to
        /// the other service.
        /// </summary>
        public void CopyProperties(GeneralStockReportService service)
        {
            service.DateTimeFilter = DateTimeFilter;
            service.TimePeriod = TimePeriod;
            service.StartDate = StartDate;
            service.EndDate = EndDate;

            service.stocks = stocks;
            service.transactions = transactions;
        }

        private GeneralStockReportService _detailService;
        /// <summary>
        /// The detail service is created and calculated only on first use and then reused.
        /// AutoUpdateTimes is set before that first calculation.
        /// </summary>
        protected override async Task<BaseReportService> GetDetailService()
        {
            if (_detailService == null)
            {
                _detailService = Client.GetService<GeneralStockReportService>();
                CopyProperties(_detailService);
                _detailService.AutoUpdateTimes = true;
                await _detailService.GetResultAsync();
            }
            return _detailService;
        }

        protected override void AddFilter()
        {
            // Builds the filter from the selected grouping and row. Assigning FilterContext
            // triggers the recalculation.
            if (AddFilterEnabled)
            {
                FilterContext = new ReportFilterContext<StockReportDetail>
                {
                    Name = SelectedGroupedReport.Name,
                    FilterItem = SelectedReportDetail,
                    GroupedReportResult = SelectedGroupedReport
                };
            }
        }

        protected override void RemoveFilter()
        {
            // Clearing the filter also recalculates, now over all items.
            FilterContext = null;
        }
    }

    /// <summary>
    /// Totals for one group row, summed from each member item's last-period values.
    /// </summary>
    public class StockReportDetail : ReportDetailBase
    {
        public double StockPeriod { get; set; }

        public decimal StockPricePeriod { get; set; }

        public decimal StockAmount { get; set; }

        public decimal PotentialGiro { get; set; }

        public decimal StockPrice { get; set; }
    }

    /// <summary>
    /// Pairs a stock scheme with its heat grid for one report parameter.
    /// </summary>
    public class RayonReportInfo
    {
        public StockScheme StockScheme { get; set; }

        public ReportHeatResult Result { get; set; }
    }

    /// <summary>
    /// Collects one detail row of type T per group id, with the group key computed from source
    /// items of type K.
    /// </summary>
    public class GroupedReportResult<T, K> : IGroupedReportResult<T>
        where T : ReportDetailBase
    {
        public string Name { get; set; }

        public Action<Action> DispatcherInvoke { get; set; }

        public Func<K, T> GroupByFunction { get; set; }

        public Dictionary<int, T> Results { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<T> ResultList { get; set; }

        /// <summary>
        /// Returns default when there is no grouping function or the item is not of type K.
        /// </summary>
        public T GetReportItem(object item)
        {
            if (GroupByFunction != null && item is K)
            {
                return GroupByFunction((K)item);
            }
            return default(T);
        }

        public bool ItemAvailable(object item)
        {
            return GroupByFunction != null && item is K;
        }

        /// <summary>
        /// Deduplicates by Id: the first row stored for an id is kept and returned to every later
        /// caller, so callers add their values into that shared row. A null input returns default
        /// and stores nothing. The lock keeps the check and the insert together when several
        /// threads call this.
        /// </summary>
        public T GetResult(T result)
        {
            if (result == null)
            {
                return default(T);
            }
            lock (this)
            {
                if (Results == null)
                {
                    Results = new Dictionary<int, T>();
                    ResultList = new System.Collections.ObjectModel.ObservableCollection<T>();
                }

                if (Results.ContainsKey(result.Id))
                {
                    return Results[result.Id];
                }

                Results[result.Id] = result;

                // When a dispatcher delegate is set, the observable list is changed through it
                // instead of on the calling thread.
                if (DispatcherInvoke != null)
                {
                    DispatcherInvoke(() => ResultList.Add(result));
                }
                else
                {
                    ResultList.Add(result);
                }
                return result;
            }
        }

        /// <summary>
        /// Empties both the lookup and the visible list, sending the list clear through the
        /// dispatcher when one is set.
        /// </summary>
        public void Clear()
        {
            if (Results != null)
            {
                Results.Clear();
            }
            if (ResultList != null)
            {
                if (DispatcherInvoke != null)
                {
                    DispatcherInvoke(() => ResultList.Clear());
                }
                else
                {
                    ResultList.Clear();
                }
            }
        }
    }

    public class ReportDetailBase
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A two-dimensional grid of decimal totals indexed by column and row.
    /// </summary>
    public class ReportHeatResult
    {
        public ReportParameter Parameter { get; set; }

        /// <summary>
        /// Replaces any existing grid with a new one filled with zeros.
        /// </summary>
        public void SetSize(int xSize, int ySize)
        {
            Result = new decimal[xSize, ySize];
        }

        /// <summary>
        /// Adds to one cell under a lock so concurrent additions are not lost; throws if SetSize
        /// has not been called. Indexes outside the grid raise the array's own exception.
        /// </summary>
        public void AddResult(int xindex, int yindex, decimal value)
        {
            if (Result != null)
            {
                lock (this)
                {
                    Result[xindex, yindex] += value;
                }
            }
            else
            {
                throw new Exception("Set Result Count");
            }
        }

        public decimal[,] Result { get; private set; }

        /// <summary>
        /// Sets every cell to zero and keeps the grid's dimensions; does nothing before SetSize.
        /// </summary>
        public void Clear()
        {
            if (Result != null)
            {
                for (int x = 0; x < Result.GetLength(0); x++)
                {
                    for (int y = 0; y < Result.GetLength(1); y++)
                    {
                        Result[x, y] = 0;
                    }
                }
            }
        }
    }
}
