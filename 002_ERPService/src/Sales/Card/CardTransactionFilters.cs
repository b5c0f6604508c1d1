/*
 * Filter set for card transaction lists: card number, identity number, a date range and
 * transaction type. Each filter is created on first read of its property and registered with this
 * context at that moment. A filter therefore takes part in the query only after its property has
 * been accessed.
 */
namespace ERP.Service.Sales.Card
{
    using System;
    using ERP.Model.Framework;
    using ERP.Model.Sales.Card;
    using ERP.Service.Framework;
    using PRISAREN.Client.Cache;

    public class CardTransactionFilters : FilterContext
    {
        private TextFilter _cardNo;

        public TextFilter CardNo
        {
            get
            {
                if (_cardNo == null)
                {
                    // "CardId.CardNo" reaches the card number through the transaction's card
                    // reference, with exact matching.
                    _cardNo = new TextFilter
                    {
                        FieldName = "CardId.CardNo",
                        FilterType = FilterType.Equal,
                    };

                    AddFilter(_cardNo);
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
                    // Matches the card's identity number exactly through the same card reference.
                    _identityNo = new TextFilter
                    {
                        FieldName = "CardId.IdentityNo",
                        FilterType = FilterType.Equal,
                    };

                    AddFilter(_identityNo);
                }

                return _identityNo;
            }
        }

        private DateTimeFilter _transactionStartDate;

        public DateTimeFilter TransactionStartDate
        {
            get
            {
                if (_transactionStartDate == null)
                {
                    // The start bound is inclusive (greater-or-equal) on TransactionDate.
                    _transactionStartDate = new DateTimeFilter
                    {
                        FieldName = "TransactionDate",
                        FilterType = FilterType.GreaterAndEqual
                    };

                    AddFilter(_transactionStartDate);
                }

                return _transactionStartDate;
            }
        }

        private DateTimeFilter _transactionEndDate;

        public DateTimeFilter TransactionEndDate
        {
            get
            {
                if (_transactionEndDate == null)
                {
                    // The end bound is exclusive (less-than). With a start of day 1 00:00 and an
                    // end of day 2 00:00, only transactions dated on day 1 match.
                    _transactionEndDate = new DateTimeFilter
                    {
                        FieldName = "TransactionDate",
                        FilterType = FilterType.Less
                    };

                    AddFilter(_transactionEndDate);
                }

                return _transactionEndDate;
            }
        }

        private EnumFilter<TransactionType?> _type;

        public EnumFilter<TransactionType?> Type
        {
            get
            {
                if (_type == null)
                {
                    // The nullable enum type lets the type filter hold no value.
                    _type = new EnumFilter<TransactionType?>
                    {
                        FieldName = "Type",
                        FilterType = FilterType.Equal
                    };

                    AddFilter(_type);
                }

                return _type;
            }
        }
    }
}
