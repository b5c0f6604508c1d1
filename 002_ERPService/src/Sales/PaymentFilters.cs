/*
 * Builds payment search criteria as one filter context whose filters are created lazily. The first
 * read of Paid, StartDate, EndDate, Types or Customer creates that filter and adds it to the
 * context, and later reads return the same object. A filter that is never read is never added, so
 * callers choose which criteria exist by the properties they touch. StartDate and EndDate both act
 * on the Date field and together give a range that includes both ends.
 */
using ERP.Model.Catalog;
using ERP.Service.Framework;
using PRISAREN.Client.Cache;
using System.Collections.Generic;
using ERP.Model.Sales;

namespace ERP.Service.Sales
{
    public class PaymentFilters : PRISAREN.Client.Cache.FilterContext
    {
        PRISAREN.Client.Cache.BoolFilter _paid;
        /// <summary>
        /// Ödenme durumu
        /// </summary>
        public PRISAREN.Client.Cache.BoolFilter Paid
        {
            get
            {
                if (_paid == null)
                {
                    // Equal match on the Paid field. Because it is added only on the first read,
                    // the context holds this filter once.
                    _paid = new PRISAREN.Client.Cache.BoolFilter() { FilterType = PRISAREN.Client.Cache.FilterType.Equal, FieldName = "Paid" };
                    this.AddFilter(_paid);
                }
                return _paid;
            }
        }

        PRISAREN.Client.Cache.DateTimeFilter _startDate;
        /// <summary>
        /// Başlangıç Tarihi
        /// </summary>
        public PRISAREN.Client.Cache.DateTimeFilter StartDate
        {
            get
            {
                if (_startDate == null)
                {
                    // Lower bound: Date greater than or equal to the value.
                    _startDate = new PRISAREN.Client.Cache.DateTimeFilter() { FilterType = PRISAREN.Client.Cache.FilterType.GreaterAndEqual, FieldName = "Date" };
                    this.AddFilter(_startDate);
                }
                return _startDate;
            }
        }

        PRISAREN.Client.Cache.DateTimeFilter _endDate;
        /// <summary>
        /// Bitiş Tarihi
        /// </summary>
        public PRISAREN.Client.Cache.DateTimeFilter EndDate
        {
            get
            {
                if (_endDate == null)
                {
                    // Upper bound: Date less than or equal to the value. With StartDate on the
                    // first day of a month and EndDate on its last, both end days are included.
                    _endDate = new PRISAREN.Client.Cache.DateTimeFilter() { FilterType = PRISAREN.Client.Cache.FilterType.LessAndEqual, FieldName = "Date" };
                    this.AddFilter(_endDate);
                }
                return _endDate;
            }
        }

        EnumFilter<Model.Framework.PaymentType> _types;
        /// <summary>
        /// Ödeme Tipleri
        /// </summary>
        public EnumFilter<Model.Framework.PaymentType> Types
        {
            get
            {
                if (_types == null)
                {
                    // Equal match on PaymentType, with PaymentType.None given as the filter's
                    // EmptyValue.
                    _types = new EnumFilter<Model.Framework.PaymentType>() { FilterType = PRISAREN.Client.Cache.FilterType.Equal, FieldName = "PaymentType", EmptyValue = ERP.Model.Framework.PaymentType.None };
                    this.AddFilter(_types);
                }
                return _types;
            }
        }

        EntityFilter<Customer> _customer;
        /// <summary>
        /// müşteri
        /// </summary>
        public EntityFilter<Customer> Customer
        {
            get
            {
                if (_customer == null)
                {
                    // Compares the stored CustomerId with the chosen customer's Id, which is named
                    // through ValueProperty.
                    _customer = new EntityFilter<Customer>() { FilterType = FilterType.Equal, FieldName = "CustomerId", ValueProperty = "Id" };
                    this.AddFilter(_customer);
                }
                return _customer;
            }
           
        }

        public List<Customer> CustomerSource
        {
            // A plain list for choosing the customer; it is not added to the context.
            get; set;
        }
    }
}
