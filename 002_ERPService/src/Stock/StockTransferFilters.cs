/*
 * Builds the filter set for stock transfer lists: a name text match, a completion date range and a
 * status match. Each property creates its filter on its first read and registers it through
 * AddFilter once, then returns the cached instance, so only the filters a caller has touched
 * become part of the context.
 */
using PRISAREN.Client.Cache;
using ERP.Service.Framework;
using ERP.Model.Framework;

namespace ERP.Service.Stock
{
    /// <summary>
    /// Stok (reyon/raf) transferlerinde filtre yapmak için filtre nesnesi
    /// </summary>
    public class StockTransferFilters : FilterContext
    {
        /// <summary>
        /// Null until Name is first read; the getter's null check ensures that AddFilter is called
        /// only once for this filter.
        /// </summary>
        TextFilter _name;
        /// <summary>
        /// İlgili alana göre filtre yaparken kullanılan özellik
        /// </summary>
        public TextFilter Name
        {
            get
            {
                if (_name == null)
                {
                    // Like comparison on Name, with FilterBase.LikeChar set as the value suffix.
                    _name = new TextFilter
                    {
                        FieldName = "Name",
                        FilterType = FilterType.Like,
                        ValueSuffix = FilterBase.LikeChar
                    };
                    AddFilter(_name);
                }
                return _name;
            }
        }

        /// <summary>
        /// CompletedStartDate and CompletedEndDate both target CompletedDate; GreaterAndEqual here
        /// and LessAndEqual there make both ends of the range inclusive.
        /// </summary>
        DateTimeFilter _completedStartDate;
        /// <summary>
        /// İlgili alana göre filtre yaparken kullanılan özellik
        /// </summary>
        public DateTimeFilter CompletedStartDate
        {
            get
            {
                if (_completedStartDate == null)
                {
                    _completedStartDate = new DateTimeFilter
                    {
                        FieldName = "CompletedDate",
                        FilterType = FilterType.GreaterAndEqual
                    };
                    AddFilter(_completedStartDate);
                }
                return _completedStartDate;
            }
        }

        DateTimeFilter _completedEndDate;
        /// <summary>
        /// İlgili alana göre filtre yaparken kullanılan özellik
        /// </summary>
        public DateTimeFilter CompletedEndDate
        {
            get
            {
                if (_completedEndDate == null)
                {
                    // Upper bound of the CompletedDate range, built and registered in the same
                    // lazy way as the lower bound.
                    _completedEndDate = new DateTimeFilter
                    {
                        FieldName = "CompletedDate",
                        FilterType = FilterType.LessAndEqual
                    };
                    AddFilter(_completedEndDate);
                }
                return _completedEndDate;
            }
        }

        EnumFilter<StockTransferStatus> _status;
        /// <summary>
        /// İlgili alana göre filtre yaparken kullanılan özellik
        /// </summary>
        public EnumFilter<StockTransferStatus> Status
        {
            get
            {
                if (_status == null)
                {
                    // Equality filter on Status, with StockTransferStatus.Belirsiz given as its
                    // EmptyValue.
                    _status = new EnumFilter<StockTransferStatus>
                    {
                        FieldName = "Status",
                        EmptyValue = StockTransferStatus.Belirsiz,
                        FilterType = FilterType.Equal
                    };
                    AddFilter(_status);
                }
                return _status;
            }
        }

    }
}
