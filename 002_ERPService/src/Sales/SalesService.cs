/*
 * Gives the sales page lazy access to five lists: orders, return orders, customers, payments and
 * campaigns. Each getter asks the client for its service the first time it is read, binds it to
 * its data set on DataSource, and for three of the lists also gives it a filter context.
 * ResetDataSource empties every cached field and raises change notifications, so the next read
 * rebuilds each list against the current data source. Enabled reads the getters in turn, so it can
 * itself cause lists to be built.
 */
using ERP.Service.Framework;
using ERP.Service.Sales.Campaign;
using System.Linq;

namespace ERP.Service.Sales
{
    /// <summary>
    /// The sales page: its lists of orders, returns, customers, payments and campaigns. Each list
    /// is created on first use and bound to its data set and filters; ResetDataSource drops them.
    /// </summary>
    public class SalesService : ServiceBase
    {
        /// <summary>
        /// Null until the first read of OrderCollection, and null again after ResetDataSource. The
        /// other four fields follow the same rule.
        /// </summary>
        private OrderCollectionService _orderCollection;
        public OrderCollectionService OrderCollection
        {
            get
            {
                if (_orderCollection == null)
                {
                    _orderCollection = Client.GetService<OrderCollectionService>();
                    _orderCollection.Dataset = DataSource.SalesOrders;
                    // The filter context takes the collection's own Customers directly, so it can
                    // only be built once the service has been fetched.
                    _orderCollection.FilterContext = new SalesOrderFilters { CustomerSource = _orderCollection.Customers };
                }
                return _orderCollection;
            }
        }

        private ReturnOrderCollectionService _returnOrderCollection;
        public ReturnOrderCollectionService ReturnOrderCollection
        {
            get
            {
                if (_returnOrderCollection == null)
                {
                    _returnOrderCollection = Client.GetService<ReturnOrderCollectionService>();
                    _returnOrderCollection.Dataset = DataSource.SalesReturnOrders;
                }
                return _returnOrderCollection;
            }
        }

        private CustomerCollectionService _customerCollection;
        public CustomerCollectionService CustomerCollection
        {
            get
            {
                if (_customerCollection == null)
                {
                    _customerCollection = Client.GetService<CustomerCollectionService>();
                    _customerCollection.Dataset = DataSource.Customers;
                    _customerCollection.FilterContext = new CustomerFilters();
                }
                return _customerCollection;
            }
        }

        private PaymentCollectionService _paymentCollection;
        public PaymentCollectionService PaymentCollection
        {
            get
            {
                if (_paymentCollection == null)
                {
                    _paymentCollection = Client.GetService<PaymentCollectionService>();
                    _paymentCollection.Dataset = DataSource.SalesPayments;
                    // Unlike the order filters, ToList copies the customers into a new list when
                    // the collection is built, so customers added later do not appear in this
                    // filter.
                    _paymentCollection.FilterContext = new PaymentFilters { CustomerSource = _paymentCollection.Customers.ToList() };
                }
                return _paymentCollection;
            }
        }

        private SalesCampaignCollectionService _campaignCollection;
        public SalesCampaignCollectionService CampaignCollection
        {
            get
            {
                if (_campaignCollection == null)
                {
                    _campaignCollection = Client.GetService<SalesCampaignCollectionService>();
                    _campaignCollection.Dataset = DataSource.SalesCampaigns;
                }
                return _campaignCollection;
            }
        }

        /// <summary>
        /// The base reset runs first. The fields are then cleared so that no getter hands back a
        /// list bound to the old data set.
        /// </summary>
        public override void ResetDataSource()
        {
            base.ResetDataSource();
            _orderCollection = null;
            _returnOrderCollection = null;
            _customerCollection = null;
            _paymentCollection = null;
            _campaignCollection = null;

            // Bound views read each property again, and that read goes through the getter, which
            // builds a new list.
            OnPropertyChanged("OrderCollection");
            OnPropertyChanged("ReturnOrderCollection");
            OnPropertyChanged("CustomerCollection");
            OnPropertyChanged("PaymentCollection");
            OnPropertyChanged("CampaignCollection");
        }

        /// <summary>
        /// The page is usable when any one of its lists is enabled.
        /// </summary>
        public bool Enabled
        {
            // Because || short-circuits, evaluation stops at the first enabled list. For example,
            // if OrderCollection is enabled, the other four lists are not created by this read.
            get { return OrderCollection.Enabled || ReturnOrderCollection.Enabled || CustomerCollection.Enabled || PaymentCollection.Enabled || CampaignCollection.Enabled; }
        }
    }
}
