/*
 * Builds the filter set for physical inventory check lists: a name text match, an approval date
 * range, a status match and a check type match. Each public property creates its filter only on
 * its first read and passes it to AddFilter at that moment, so a filter joins the context only
 * once a caller touches it. Later reads return the same instance, so settings made through a
 * property persist and the filter is not registered a second time.
 */
using PRISAREN.Client.Cache;
using ERP.Service.Framework;
using ERP.Model.Framework;


namespace ERP.Service.Stock
{
    /// <summary>
    /// Fiziki sayım işlemlerinde filtre yapmak için filtre nesnesi
    /// </summary>
    public class InventoryCheckFilters : FilterContext
    {
        /// <summary>
        /// Stays null until Name is first read; the null check in the getter is what limits
        /// AddFilter to one call for this filter.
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
                    // Matches the Name field with a Like comparison, with FilterBase.LikeChar set
                    // as the value suffix.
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
        /// Lower bound on ApproveDate; ApproveEndDate targets the same field, and GreaterAndEqual
        /// here with LessAndEqual there makes both ends of the range inclusive.
        /// </summary>
        DateTimeFilter _approveStartDate;
        /// <summary>
        /// İlgili alana göre filtre yaparken kullanılan özellik
        /// </summary>
        public DateTimeFilter ApproveStartDate
        {
            get
            {
                if (_approveStartDate == null)
                {
                    _approveStartDate = new DateTimeFilter
                    {
                        FieldName = "ApproveDate",
                        FilterType = FilterType.GreaterAndEqual
                    };
                    AddFilter(_approveStartDate);
                }
                return _approveStartDate;
            }
        }

        DateTimeFilter _approveEndDate;
        /// <summary>
        /// İlgili alana göre filtre yaparken kullanılan özellik
        /// </summary>
        public DateTimeFilter ApproveEndDate
        {
            get
            {
                if (_approveEndDate == null)
                {
                    // Upper bound of the ApproveDate range, built and registered in the same lazy
                    // way as the lower bound.
                    _approveEndDate = new DateTimeFilter
                    {
                        FieldName = "ApproveDate",
                        FilterType = FilterType.LessAndEqual
                    };
                    AddFilter(_approveEndDate);
                }
                return _approveEndDate;
            }
        }

        EnumFilter<InventoryCheckStatus> _status;
        /// <summary>
        /// İlgili alana göre filtre yaparken kullanılan özellik
        /// </summary>
        public EnumFilter<InventoryCheckStatus> Status
        {
            get
            {
                if (_status == null)
                {
                    // Equality filter on Status, with InventoryCheckStatus.Belirsiz set as its
                    // EmptyValue.
                    _status = new EnumFilter<InventoryCheckStatus>
                    {
                        FieldName = "Status",
                        EmptyValue = InventoryCheckStatus.Belirsiz,
                        FilterType = FilterType.Equal
                    };
                    AddFilter(_status);
                }
                return _status;
            }
        }

        EnumFilter<InventoryCheckType> _checkType;
        /// <summary>
        /// İlgili alana göre filtre yaparken kullanılan özellik
        /// </summary>
        public EnumFilter<InventoryCheckType> CheckType
        {
            get
            {
                if (_checkType == null)
                {
                    // Same pattern as Status, applied to the CheckType field, with
                    // InventoryCheckType.Belirsiz set as its EmptyValue.
                    _checkType = new EnumFilter<InventoryCheckType>
                    {
                        FieldName = "CheckType",
                        EmptyValue = InventoryCheckType.Belirsiz,
                        FilterType = FilterType.Equal
                    };
                    AddFilter(_checkType);
                }
                return _checkType;
            }
        }

    }
}
