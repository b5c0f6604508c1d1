/*
 * Builds the filter set for the purchasing order list: a date range, a status and a firm. Each
 * filter object is made on the first read of its property and handed to AddFilter once, then
 * cached in its field. A later read returns the same instance, so it is never registered twice.
 * FirmSource is a plain property and is not registered as a filter.
 */
using ERP.Model.Framework;
using ERP.Model.Purchasing;
using PRISAREN.Client.Cache;

namespace ERP.Service.Purchasing
{
    /// <summary>
    /// Each filter is created and registered on first access, so a filter that is never read never
    /// takes part in filtering.
    /// </summary>
    public class PurchasingOrderFilters : FilterContext
    {
        private DateTimeFilter _startDate;
        public DateTimeFilter StartDate
        {
            get
            {
                if (_startDate == null)
                {
                    // StartDate and EndDate both work on the same Date field, one with
                    // greater-or-equal and one with less-or-equal. Reading both gives an inclusive
                    // range: 1st to 31st keeps orders dated on either end.
                    _startDate = new DateTimeFilter { FieldName = "Date", FilterType = FilterType.GreaterAndEqual };
                    AddFilter(_startDate);
                }
                return _startDate;
            }
        }

        private DateTimeFilter _endDate;
        public DateTimeFilter EndDate
        {
            get
            {
                if (_endDate == null)
                {
                    _endDate = new DateTimeFilter { FieldName = "Date", FilterType = FilterType.LessAndEqual };
                    AddFilter(_endDate);
                }
                return _endDate;
            }
        }

        private EnumFilter<OrderStatus> _status;
        public EnumFilter<OrderStatus> Status
        {
            get
            {
                if (_status == null)
                {
                    _status = new EnumFilter<OrderStatus> { FieldName = "Status", EmptyValue = OrderStatus.Undefined, FilterType = FilterType.Equal };
                    AddFilter(_status);
                }
                return _status;
            }
        }

        private EntityFilter<Firm> _firm;
        public EntityFilter<Firm> Firm
        {
            get
            {
                if (_firm == null)
                {
                    // ValueProperty "Id" means the order's FirmId is compared with the Id of the
                    // chosen Firm, not with the Firm object itself.
                    _firm = new EntityFilter<Firm> { FieldName = "FirmId", ValueProperty = "Id", FilterType = FilterType.Equal };
                    AddFilter(_firm);
                }
                return _firm;
            }
        }

        /// <summary>
        /// Unlike the filters, this is never passed to AddFilter, so setting it does not narrow the
        /// list.
        /// </summary>
        public DataList<Firm> FirmSource { get; set; }
    }
}
