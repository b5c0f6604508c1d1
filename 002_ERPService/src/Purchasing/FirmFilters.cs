/*
 * Filter set for the firm list: it searches firms by name or by contact phone.
 */
using PRISAREN.Client.Cache;

namespace ERP.Service.Purchasing
{
    /// <summary>
    /// Each filter is created and registered on first access. Name and phone are prefix searches.
    /// </summary>
    public class FirmFilters : FilterContext
    {
        private TextFilter _name;
        public TextFilter Name
        {
            get
            {
                if (_name == null)
                {
                    // ValueSuffix appends the like character after the value. For example, the
                    // value "Ab" matches names that start with "Ab".
                    _name = new TextFilter { FieldName = "Name", FilterType = FilterType.Like, ValueSuffix = FilterBase.LikeChar };
                    AddFilter(_name);
                }
                return _name;
            }
        }

        private TextFilter _phone;
        public TextFilter Phone
        {
            get
            {
                if (_phone == null)
                {
                    // The field path Contacts.Phone reaches into the firm's contact list, so the
                    // match is made on the phones of its contacts rather than on a firm field.
                    _phone = new TextFilter { FieldName = "Contacts.Phone", FilterType = FilterType.Like, ValueSuffix = FilterBase.LikeChar };
                    AddFilter(_phone);
                }
                return _phone;
            }
        }
    }
}
