/*
 * Builds optional query filters for debit accounts: an inclusive paid-date range and a firm match.
 * Each filter is created and registered through AddFilter only on the first read of its property,
 * so a filter takes part in the query only after something has accessed it.
 */
using ERP.Model.Purchasing;
using PRISAREN.Client.Cache;

namespace ERP.Service.Finance
{
    public class BasicDebitAccountFilters : FilterContext
    {
        private DateTimeFilter _startDate;
        public DateTimeFilter StartDate
        {
            get
            {
                if (_startDate == null)
                {
                    _startDate = new DateTimeFilter { FieldName = "PaidDate", FilterType = FilterType.GreaterAndEqual };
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
                    // This uses the same PaidDate field as StartDate, so together they bound the
                    // range at both ends, inclusive.
                    _endDate = new DateTimeFilter { FieldName = "PaidDate", FilterType = FilterType.LessAndEqual };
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
                    // Compares the record's FirmId with the Id of the chosen firm.
                    _firm = new EntityFilter<Firm> { FieldName = "FirmId", ValueProperty = "Id", FilterType = FilterType.Equal };
                    AddFilter(_firm);
                }
                return _firm;
            }
        }
    public DataList<Firm> FirmSource { get; set; }
    }
}
