/*
 * Wraps one catalog option for display. Name and Amount pass through from the OptionItem, while
 * the selection flag and the price are kept here; the owning service computes that price, so it
 * can differ from the catalog price.
 */
using ERP.Model.Catalog;
using ERP.Service.Framework;

namespace ERP.Service.Sales
{
    public class OptionItemViewModel : ViewModelBase
    {
        public OptionItem Item
        {
            get;set;
        }

        public string Name
        {
            get
            {
                return Item.Name;
            }
        }

        bool _isSelected;
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }


        decimal _price;
        public decimal Price
        {
            get
            {
                return _price;
            }
            set
            {
                _price = value;
                OnPropertyChanged(nameof(Price));
                // ShowPrice depends on Price, so its notice is raised with every price change. A
                // zero price, such as on a free title, hides it.
                OnPropertyChanged(nameof(ShowPrice));
            }
        }

        /// <summary>
        /// Miktar
        /// </summary>
        public decimal Amount
        {
            get
            {
                return Item.Amount;
            }
        }

        public bool ShowPrice
        {
            get
            {
                return Price > decimal.Zero;
            }
        }
    }
}
