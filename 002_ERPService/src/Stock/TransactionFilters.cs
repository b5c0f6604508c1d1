/*
 * Gathers the stock-transaction search filters into one FilterContext. Each filter is built and
 * registered with AddFilter the first time its property is read, so it is added only once and a
 * filter whose property is never read is not in the context.
 */
namespace ERP.Service.Stock
{
    using ERP.Model.Framework;
    using ERP.Service.Framework;
    using PRISAREN.Client.Cache;
    using System;
    public class TransactionFilters : FilterContext
    {
        private TextFilter _name;

        public TextFilter Name
        {
            get
            {
                if (_name == null)
                {
                    // A Like match on the product name reached through the transaction's stock
                    // item, with FilterBase.LikeChar appended to the typed value.
                    _name = new TextFilter { FieldName = "StockItemId.ProductId.Name", FilterType = FilterType.Like, ValueSuffix = FilterBase.LikeChar };
                    AddFilter(_name);
                }
                return _name;
            }
        }

        private DateTimeFilter _transactionStartDate;

        public DateTimeFilter TransactionStartDate
        {
            get
            {
                if (_transactionStartDate == null)
                {
                    // Together with TransactionEndDate this bounds TransactionDate from both
                    // sides, each end inclusive.
                    _transactionStartDate = new DateTimeFilter { FieldName = "TransactionDate", FilterType = FilterType.GreaterAndEqual };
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
                    _transactionEndDate = new DateTimeFilter { FieldName = "TransactionDate", FilterType = FilterType.LessAndEqual };
                    AddFilter(_transactionEndDate);
                }
                return _transactionEndDate;
            }
        }

        private EnumFilter<TransactionType> _type;

        public EnumFilter<TransactionType> Type
        {
            get
            {
                if (_type == null)
                {
                    _type = new EnumFilter<TransactionType> { FieldName = "Type", FilterType = FilterType.Equal };
                    AddFilter(_type);
                }
                return _type;
            }
        }
    }
}
