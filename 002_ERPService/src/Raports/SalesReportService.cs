/*
 * Base for the sales reports. It keeps three groupings of detail rows and an optional filter on
 * one row of one grouping. The first grouping works on orders keyed by customer, and the other two
 * on order items, keyed by category and by product. Derived reports call FilterOrder and
 * FilterOrderItem to skip data and GetReportDetails to find the rows to add to. Setting or
 * clearing the filter sets CalculateDetails and recalculates at once. Turning CalculateDetails on
 * empties every grouping first.
 */
using ERP.Model.Sales;
using ERP.Model.Sales.Campaign;
using ERP.Service.Framework.Attributes;
using System.Collections.Generic;
using System.Linq;

namespace ERP.Service.Raports
{
    /// <summary>
    /// Base of the sales reports: detail rows grouped by customer (orders), by category and by
    /// product (order items), a filter on one row of a grouping, and the campaign cache.
    /// </summary>
    public abstract class SalesReportService : BaseReportService
    {
        private bool? _campaignEnabled;
        private SalesReportDetail _selectedReportDetail;
        private List<IGroupedReportResult<SalesReportDetail>> _groupedReports;
        private IGroupedReportResult<SalesReportDetail> _selectedGroupedReport;
        private ReportFilterContext<SalesReportDetail> _filterContext;

        /// <summary>
        /// Kampanyalar Id'ye Göre
        /// </summary>
        protected Dictionary<int, SalesCampaign> _salesCampaigns;

        /// <summary>
        /// ActionAllowed is asked only once. The result is cached in the nullable field for the
        /// life of this service.
        /// </summary>
        [Permission(Modul = "CampaignManagement")]
        public bool CampaignEnabled
        {
            get
            {
                if (!_campaignEnabled.HasValue)
                {
                    _campaignEnabled = ActionAllowed("CampaignEnabled");
                }
                return _campaignEnabled.Value;
            }
        }

        public List<IGroupedReportResult<SalesReportDetail>> GroupedReports
        {
            get
            {
                if (_groupedReports == null)
                {
                    // Built once and reused. The groupings match items by their generic second
                    // type, which decides whether an order or an item is grouped.
                    _groupedReports = new List<IGroupedReportResult<SalesReportDetail>>
                    {
                        new GroupedReportResult<SalesReportDetail, SalesOrder>
                        {
                            Name = "Müşteri",
                            DispatcherInvoke = Client.DispatcherInvoke,
                            GroupByFunction = (order) =>
                            {
                                if (order.Customer != null)
                                {
                                    return new SalesReportDetail
                                    {
                                        Id = order.Customer.Id,
                                        Name = order.Customer.FullName
                                    };
                                }
                                // Orders without a customer share one row with Id 0.
                                return new SalesReportDetail
                                {
                                    Id = 0,
                                    Name = "Müşterisiz Satış"
                                };
                            }
                        },
                        new GroupedReportResult<SalesReportDetail, SalesOrderItem>
                        {
                            Name = "Kategori",
                            DispatcherInvoke = Client.DispatcherInvoke,
                            GroupByFunction = (orderItem) =>
                            {
                                if (orderItem.Product != null && orderItem.Product.Category != null)
                                {
                                    return new SalesReportDetail
                                    {
                                        Id = orderItem.Product.Category.Id,
                                        Name = orderItem.Product.Category.Description
                                    };
                                }
                                // Items without a product or a category share one row with Id 0.
                                return new SalesReportDetail
                                {
                                    Id = 0,
                                    Name = "Kategorilendirilmemiş"
                                };
                            }
                        },
                        new GroupedReportResult<SalesReportDetail, SalesOrderItem>
                        {
                            Name = "Ürün",
                            DispatcherInvoke = Client.DispatcherInvoke,
                            GroupByFunction = (orderItem) =>
                            {
                                if (orderItem.Product != null)
                                {
                                    return new SalesReportDetail
                                    {
                                        Id = orderItem.Product.Id,
                                        Name = orderItem.Product.Name
                                    };
                                }
                                // Items without a product get no row in this grouping.
                                return null;
                            }
                        }
                    };
                }
                return _groupedReports;
            }
        }

        public IGroupedReportResult<SalesReportDetail> SelectedGroupedReport
        {
            get { return _selectedGroupedReport; }
            set
            {
                _selectedGroupedReport = value;
                OnPropertyChanged(nameof(SelectedGroupedReport));
                // Both selections are needed to add a filter, so each setter re-raises
                // AddFilterEnabled.
                OnPropertyChanged(nameof(AddFilterEnabled));
            }
        }

        public SalesReportDetail SelectedReportDetail
        {
            get { return _selectedReportDetail; }
            set
            {
                _selectedReportDetail = value;
                OnPropertyChanged(nameof(AddFilterEnabled));
            }
        }

        public override bool AddFilterEnabled => SelectedReportDetail != null && SelectedGroupedReport != null;

        public bool FilterContextIsEmpty => FilterContext == null;

        /// <summary>
        /// Setting a filter, or clearing it, recalculates with details.
        /// </summary>
        public ReportFilterContext<SalesReportDetail> FilterContext
        {
            get { return _filterContext; }
            set
            {
                // The field is set before GetResult, so the recalculation already uses the new
                // filter.
                _filterContext = value;
                CalculateDetails = true;
                GetResult();
                OnPropertyChanged(nameof(FilterContext));
                OnPropertyChanged(nameof(FilterContextIsEmpty));
            }
        }

        /// <summary>
        /// The grouped rows are emptied before details are calculated again.
        /// </summary>
        public override void OnCalculateDetailsChanged()
        {
            base.OnCalculateDetailsChanged();
            // Turning details off leaves the existing rows in place.
            if (CalculateDetails)
            {
                foreach (var result in GroupedReports)
                {
                    result.Clear();
                }
            }
        }

        protected bool FilterOrder(SalesOrder order)
        {
            return Filter(order);
        }

        protected bool FilterOrderItem(SalesOrderItem orderItem)
        {
            return Filter(orderItem);
        }

        /// <summary>
        /// A filter applies to the items its grouping is built on; other items pass.
        /// </summary>
        private bool Filter<T>(T item)
        {
            // The cast fails for a grouping of another type, so an order passes when the filter is
            // on a grouping of items. For example, with a filter on category Id 5, every order
            // passes, and only items whose product is in category 5 pass.
            var groupedReport = FilterContext != null ? FilterContext.GroupedReportResult as GroupedReportResult<SalesReportDetail, T> : null;
            if (groupedReport != null && FilterContext.FilterItem != null)
            {
                var detail = groupedReport.GroupByFunction(item);
                if (detail == null)
                {
                    // An item the grouping gives no row, such as an item without a product, passes
                    // only when the filter row's Id is 0 or less.
                    return FilterContext.FilterItem.Id <= 0;
                }
                return detail.Id == FilterContext.FilterItem.Id;
            }
            // With no filter, or a filter without a row, everything passes.
            return true;
        }

        /// <summary>
        /// The rows of the given details followed by the item's row in each grouping built on its
        /// type. The given list is not changed, so an order's rows can be handed to each of its
        /// items.
        /// </summary>
        protected List<SalesReportDetail> GetReportDetails<T>(T item, List<SalesReportDetail> details = null)
        {
            // ToList copies the list, so adding this item's rows does not change the caller's
            // list.
            var result = details == null ? new List<SalesReportDetail>() : details.ToList();
            foreach (var groupedReport in GroupedReports)
            {
                var grouping = groupedReport as GroupedReportResult<SalesReportDetail, T>;
                if (grouping != null)
                {
                    // GetResult returns the stored row with the same Id, so every item of one
                    // category adds to a single row.
                    var detail = grouping.GetResult(grouping.GroupByFunction(item));
                    if (detail != null)
                    {
                        result.Add(detail);
                    }
                }
            }
            return result;
        }

        protected override void AddFilter()
        {
            if (AddFilterEnabled)
            {
                // The filter keeps the grouping's name for display, and setting it recalculates
                // through the FilterContext setter.
                FilterContext = new ReportFilterContext<SalesReportDetail>
                {
                    Name = SelectedGroupedReport.Name,
                    FilterItem = SelectedReportDetail,
                    GroupedReportResult = SelectedGroupedReport
                };
            }
        }

        protected override void RemoveFilter()
        {
            // Clearing goes through the setter too, so it recalculates with details as well.
            FilterContext = null;
        }
    }

    /// <summary>
    /// Counts and totals collected for one row of a grouping. Id and Name, which the grouping
    /// functions fill, come from ReportDetailBase.
    /// </summary>
    public class SalesReportDetail : ReportDetailBase
    {
        public int OrderItemCount { get; set; }

        public decimal OrderItemAmount { get; set; }

        public decimal TotalGiro { get; set; }

        public decimal TotalDiscount { get; set; }

        public decimal TotalCost { get; set; }

        public int OrderCount { get; set; }
    }
}
