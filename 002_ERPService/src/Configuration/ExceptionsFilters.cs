/*
 * Filter set for the log list: a message match and an inclusive date range on the same Date field.
 * Each filter is created and registered with AddFilter on its first read, so it joins the context
 * once, and only after something reads it.
 */
using PRISAREN.Client.Cache;
namespace ERP.Service.Configuration
{
    public class ExceptionsFilters : FilterContext
    {
        private TextFilter _message;
        private DateTimeFilter _startDate;
        private DateTimeFilter _endDate;

        public TextFilter Message
        {
            get
            {
                if (_message == null)
                {
                    // Like match with FilterBase.LikeChar appended after the typed value.
                    _message = new TextFilter { FieldName = "Message", ValueSuffix = FilterBase.LikeChar, FilterType = FilterType.Like };
                    AddFilter(_message);
                }
                return _message;
            }
        }

        public DateTimeFilter StartDate
        {
            get
            {
                if (_startDate == null)
                {
                    _startDate = new DateTimeFilter { FieldName = "Date", FilterType = FilterType.GreaterAndEqual };
                    AddFilter(_startDate);
                }
                return _startDate;
            }
        }

        public DateTimeFilter EndDate
        {
            get
            {
                if (_endDate == null)
                {
                    // Together with StartDate this bounds Date from both sides, with both ends
                    // included.
                    _endDate = new DateTimeFilter { FieldName = "Date", FilterType = FilterType.LessAndEqual };
                    AddFilter(_endDate);
                }
                return _endDate;
            }
        }
    }
}
