/*
 * Entry service for the sales card screens. It creates three collection services for cards, card
 * transactions and card charges from the client on first use, each bound to its dataset and a
 * matching filter context. The service is enabled when any of the three is enabled.
 */
namespace ERP.Service.Sales.Card
{
    public class SalesCardService : ERP.Service.Framework.ServiceBase
    {
        private CardCollectionService _cardCollection;

        public CardCollectionService CardCollection
        {
            get
            {
                if (_cardCollection == null)
                {
                    // The card list uses the SalesCards dataset with a CardFilter context.
                    _cardCollection = Client.GetService<CardCollectionService>();
                    _cardCollection.Dataset = DataSource.SalesCards;
                    _cardCollection.FilterContext = new CardFilter();
                }
                return _cardCollection;
            }
        }

        private CardTransactionCollectionService _cardTransactionCollection;

        public CardTransactionCollectionService CardTransactionCollection
        {
            get
            {
                if (_cardTransactionCollection == null)
                {
                    // Transactions are queried through CardTransactionFilters, so only the filters
                    // that have been accessed apply.
                    _cardTransactionCollection = Client.GetService<CardTransactionCollectionService>();
                    _cardTransactionCollection.Dataset = DataSource.SalesCardTransactions;
                    _cardTransactionCollection.FilterContext = new CardTransactionFilters();
                }
                return _cardTransactionCollection;
            }
        }

        private CardChargeCollectionService _cardChargeCollection;

        public CardChargeCollectionService CardChargeCollection
        {
            get
            {
                if (_cardChargeCollection == null)
                {
                    _cardChargeCollection = Client.GetService<CardChargeCollectionService>();
                    _cardChargeCollection.Dataset = DataSource.SalesCardCharges;
                    _cardChargeCollection.FilterContext = new CardChargeFilter();
                }
                return _cardChargeCollection;
            }
        }

        /// <summary>
        /// Reading this property creates all three collection services, because each getter builds
        /// its service on first access.
        /// </summary>
        public bool Enabled
        {
            get { return CardCollection.Enabled || CardTransactionCollection.Enabled || CardChargeCollection.Enabled; }
        }
    }
}
