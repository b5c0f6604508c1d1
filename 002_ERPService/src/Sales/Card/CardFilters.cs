namespace ERP.Service.Sales.Card
{
    using PRISAREN.Client.Cache;

    /// <summary>
    /// Filter set for the card list. Each filter is created and registered on first read, so only
    /// the criteria the screen touches join the query.
    /// </summary>
    public class CardFilter : FilterContext
    {
        private TextFilter _cardNo;

        public TextFilter CardNo
        {
            get
            {
                if (_cardNo == null)
                {
                    AddFilter(_cardNo = new TextFilter { FieldName = "CardNo", FilterType = FilterType.Like, ValueSuffix = FilterBase.LikeChar });
                }
                return _cardNo;
            }
        }

        private TextFilter _identityNo;

        public TextFilter IdentityNo
        {
            get
            {
                if (_identityNo == null)
                {
                    AddFilter(_identityNo = new TextFilter { FieldName = "IdentityNo", FilterType = FilterType.Like, ValueSuffix = FilterBase.LikeChar });
                }
                return _identityNo;
            }
        }
    }

    /// <summary>
    /// Filter set for the card charge list: the charged card's number and the charge dates (start
    /// inclusive, end exclusive).
    /// </summary>
    public class CardChargeFilter : FilterContext
    {
        private TextFilter _cardNo;

        public TextFilter CardNo
        {
            get
            {
                if (_cardNo == null)
                {
                    AddFilter(_cardNo = new TextFilter { FieldName = "CardId.CardNo", FilterType = FilterType.Equal });
                }
                return _cardNo;
            }
        }

        private DateTimeFilter _startDate;

        public DateTimeFilter StartDate
        {
            get
            {
                if (_startDate == null)
                {
                    AddFilter(_startDate = new DateTimeFilter { FieldName = "Date", FilterType = FilterType.GreaterAndEqual });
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
                    AddFilter(_endDate = new DateTimeFilter { FieldName = "Date", FilterType = FilterType.Less });
                }
                return _endDate;
            }
        }
    }
}
