/*
 * Groups the purchasing list screens: orders, return orders, firms and payments. Each is a
 * collection service taken from the client on first read, bound to its dataset and given its
 * filter set. The order, return order and payment filters share one cached firm list as their firm
 * choices. ResetDataSource drops all these caches and announces the collections, so bound views
 * read them again and get fresh instances.
 */
using ERP.Service.Framework;
using PRISAREN.Client.Cache;
using ERP.Model;
using ERP.Model.Purchasing;
using ERP.Service.Sales;
using ERP.Model.Framework;

namespace ERP.Service.Purchasing
{
    public class PurchasingService :ServiceBase
    {
        /// <summary>
        /// Loaded once and shared as FirmSource by the filters below; cleared by ResetDataSource.
        /// </summary>
        DataList<Firm> _firms;
        public DataList<Firm> Firms
        {
            get
            {
                if (_firms == null)
                {
                    _firms = DataSource.Firms.GetItems();
                }
                return _firms;
            }
        }

        PurchasingOrderCollectionService _OrderCollection;
        public PurchasingOrderCollectionService OrderCollection
        {
            get
            {
                if (_OrderCollection == null)
                {
                    // Dataset and filter are set only when the service is first obtained; later
                    // reads return the same instance until a reset.
                    _OrderCollection = Client.GetService<PurchasingOrderCollectionService>();
                    _OrderCollection.Dataset = DataSource.PurchasingOrders;
                    _OrderCollection.FilterContext = new PurchasingOrderFilters { FirmSource = Firms };
                }
                return _OrderCollection;
            }
        }

        CanceledOrderCollectionService _returnOrderCollection;
        public CanceledOrderCollectionService ReturnOrderCollection
        {
            get
            {
                if (_returnOrderCollection == null)
                {
                    _returnOrderCollection = Client.GetService<CanceledOrderCollectionService>();
                    _returnOrderCollection.Dataset = DataSource.PurchasingReturnOrders;
                    _returnOrderCollection.FilterContext = new CanceledOrderFilters { FirmSource = Firms };
                }
                return _returnOrderCollection;
            }
        }

        FirmCollectionService _firmCollection;
        public FirmCollectionService FirmCollection
        {
            get
            {
                if (_firmCollection == null)
                {
                    _firmCollection = Client.GetService<FirmCollectionService>();
                    _firmCollection.Dataset = DataSource.Firms;
                    _firmCollection.FilterContext = new FirmFilters();
                }
                return _firmCollection;
            }
        }

        PurchasingPaymentCollectionService _paymentCollection;
        public PurchasingPaymentCollectionService PaymentCollection
        {
            get
            {
                if (_paymentCollection == null)
                {
                    _paymentCollection = Client.GetService<PurchasingPaymentCollectionService>();
                    _paymentCollection.Dataset = DataSource.PurchasingPayments;
                    _paymentCollection.FilterContext = new PurchasingPaymentFilters { FirmSource = Firms };
                }
                return _paymentCollection;
            }
        }

        public override void ResetDataSource()
        {
            base.ResetDataSource();

            // Clearing the firm list as well makes rebuilt filters get a freshly loaded list
            // instead of the old one.
            _firms = null;            
            _OrderCollection = null;
            _returnOrderCollection = null;
            _firmCollection = null;
            _paymentCollection = null;

            OnPropertyChanged("OrderCollection");
            OnPropertyChanged("ReturnOrderCollection");
            OnPropertyChanged("FirmCollection");
            OnPropertyChanged("PaymentCollection");
        }
        
        public bool Enabled
        {
            get
            {
                // True when any of the four collections is enabled; reading it creates every
                // collection not yet created.
                return OrderCollection.Enabled || ReturnOrderCollection.Enabled || FirmCollection.Enabled || PaymentCollection.Enabled;
            }
        }
    }
}
