/*
 * Filter set for the purchasing return list: a date range on Date and a firm match on FirmId. Each
 * filter is created lazily and added to the context once. Filters the view never reads are
 * therefore never part of the query. FirmSource holds the firms to choose from.
 */
using ERP.Model.Purchasing;
using PRISAREN.Client.Cache;

namespace ERP.Service.Purchasing
{
    /// <summary>
    /// Filters of the purchasing return list; each is registered on first access.
    /// </summary>
    public class CanceledOrderFilters : FilterContext
    {
        private DateTimeFilter _startDate;
        public DateTimeFilter StartDate
        {
            get
            {
                if (_startDate == null)
                {
                    // Both date bounds filter the same Date field, so together they form a range
                    // that is inclusive at each end.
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

        private EntityFilter<Firm> _firm;
        public EntityFilter<Firm> Firm
        {
            get
            {
                if (_firm == null)
                {
                    // With ValueProperty set to Id, the chosen Firm is compared by its Id against
                    // the return's FirmId.
                    _firm = new EntityFilter<Firm> { FieldName = "FirmId", ValueProperty = "Id", FilterType = FilterType.Equal };
                    AddFilter(_firm);
                }
                return _firm;
            }
        }

        public DataList<Firm> FirmSource { get; set; }
    }
}
