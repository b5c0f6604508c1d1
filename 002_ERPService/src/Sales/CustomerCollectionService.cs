/*
 * Lists customers and loads the sales orders of the selected one, so that a customer with orders
 * cannot be deleted. CustomerFilters supplies name, surname and phone filters for searching.
 */
using ERP.Service.Framework;
using PRISAREN.Client.Cache;
using ERP.Model.Sales;

namespace ERP.Service.Sales
{
    public class CustomerCollectionService : CollectionServiceBase<Customer, CustomerService>
    {
        public override bool CanBeDeletedItem
        {
            get
            {
                // Deletable only when the base allows it and no orders were loaded. Null orders,
                // as after clearing the selection, count as none.
                return base.CanBeDeletedItem && (this.Orders == null || this.Orders.Count == 0);
            }
        }

        protected override void OnSelectedItemChanged()
        {
            // Orders are fetched before the base handler runs, so anything it raises sees the new
            // customer's orders.
            GetOrders();
            base.OnSelectedItemChanged();
        }


        private DataList<SalesOrder> _orders;

        public DataList<SalesOrder> Orders
        {
            get { return _orders; }
        }

        private IntFilter _customerFilter;
        private FilterContext _customerFilterContext;

        private FilterContext CustomerFilterContext
        {
            get
            {
                if (_customerFilterContext == null)
                {
                    _customerFilterContext = new FilterContext();
                    // Created once and reused; only its Value changes with each selected customer.
                    _customerFilterContext.AddFilter(_customerFilter = new IntFilter() { FieldName = "CustomerId", FilterType = default(FilterType) });
                }
                return _customerFilterContext;
            }
        }



        public void GetOrders()
        {
            // With nothing selected, the orders are cleared to null.
            if (CustomerFilterContext != null && SelectedItem != null)
            {
                _customerFilter.Value = this.SelectedItem.Id;
                _orders = this.DataSource.SalesOrders.GetItems(CustomerFilterContext);
            }
            else
            {
                _orders = null;
            }
        }
    }

    public class CustomerFilters : FilterContext
    {
        private TextFilter _name;
        public TextFilter Name
        {
            get
            {
                if (_name == null)
                {
                    // The like character is appended to the value, so a search matches names that
                    // begin with the entered text; the surname and phone filters work the same
                    // way.
                    AddFilter(_name = new TextFilter() { FieldName = "Name", FilterType = FilterType.Like, ValueSuffix = FilterBase.LikeChar });
                }
                return _name;
            }
        }

        private TextFilter _surname;

        public TextFilter Surname
        {
            get
            {
                if (_surname == null)
                {
                    AddFilter(_surname = new TextFilter() { FieldName = "Surname", FilterType = FilterType.Like, ValueSuffix = FilterBase.LikeChar });
                }
                return _surname;
            }
        }

        private TextFilter _phone;

        public TextFilter Phone
        {
            get
            {
                if (_phone == null)
                {
                    AddFilter(_phone = new TextFilter()
                    { FieldName = "Phone", FilterType = FilterType.Like, ValueSuffix = FilterBase.LikeChar });
                }
                return _phone;
            }
        }
    }
}
