/*
 * Bundles the filters for searching sales orders: a date range that includes the start and
 * excludes the end, a status filter whose empty value is Undefined, and a customer filter that
 * compares CustomerId with the chosen customer's Id. Each filter is created and registered with
 * the context the first time its property is read, so a filter never read takes no part in the
 * query. CustomerSource is a customer list assigned from outside.
 */
using PRISAREN.Client.Cache;
using ERP.Model.Framework;
using ERP.Model.Sales;
using ERP.Service.Framework;

namespace ERP.Service.Sales
{
    public class SalesOrderFilters : FilterContext
    {

        private DateTimeFilter _startDate;
        public DateTimeFilter StartDate
        {
            get
            {
                if (_startDate == null)
                {
                    _startDate = new DateTimeFilter()
                    {
                        FieldName = "Date",
                        FilterType = FilterType.GreaterAndEqual,
                    };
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
                    // Less makes the end bound exclusive, so only orders dated strictly before
                    // EndDate match.
                    _endDate = new DateTimeFilter() { FieldName = "Date", FilterType = FilterType.Less };
                    AddFilter(_endDate);
                }

                return _endDate;
            }
        }

        private EnumFilter<OrderStatus> _orderStatus;

        public EnumFilter<OrderStatus> Status
        {
            get
            {
                if (_orderStatus == null)
                {
                    // Equal makes the status filter an exact match; Undefined is set as its empty
                    // value.
                    _orderStatus = new EnumFilter<OrderStatus>() { FieldName = "Status", EmptyValue = OrderStatus.Undefined, FilterType = FilterType.Equal };
                    AddFilter(_orderStatus);
                }

                return _orderStatus;
            }
        }

        private EntityFilter<Customer> _customer;

        public EntityFilter<Customer> Customer
        {
            get
            {
                if (_customer == null)
                {
                    _customer = new EntityFilter<Customer>() { FieldName = "CustomerId", ValueProperty = "Id", FilterType = FilterType.Equal };
                    AddFilter(_customer);
                }
                return _customer;
            }
        }

        public DataList<Customer> CustomerSource { get; set; }
    }
}
