/*
 * Edits one Product in a window. OnCurrentItemChanged copies the product's fields and its Price
 * into flat editable properties; a missing Price reads as an empty one. OnBeforeSave writes them
 * back and builds a new Price. ValuesChanged compares the same pairs, so it and the two copy
 * methods must list the same fields. The unit is edited in a QuantityTypeService window that sets
 * QuantityType on this service directly, and a save is refused while Name is empty.
 */
using ERP.Model.Catalog;
using ERP.Service.Framework;
using PRISAREN.Client.Cache;
using System.Collections.Generic;
using System.Windows.Input;

namespace ERP.Service.Catalog
{
    /// <summary>
    /// Ürün kartı: the product window that the order screens and the catalog page open: name,
    /// barcode, category, unit (quantity type), prices and tax.
    /// </summary>
    public class ProductService : EntityServiceBase<Product>
    {
        #region Properties
        private string _name;
        /// <summary>
        /// Ürün adı
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
                // Each set also signals a change in Name's errors, so the empty-field message
                // follows the typed value.
                InvokeErrorsChanged("Name");
            }
        }

        /// <summary>
        /// Barkod
        /// </summary>
        public string Barcode { get; set; }

        /// <summary>
        /// Satış fiyatı
        /// </summary>
        public decimal SalesPrice { get; set; }

        /// <summary>
        /// Sık satılan, and its place among the favourites
        /// </summary>
        public bool IsFavoriteItem { get; set; }

        public int Order { get; set; }

        /// <summary>
        /// Kategori
        /// </summary>
        public Category Category { get; set; }

        private DataList<Category> _categories;
        public DataList<Category> Categories
        {
            get
            {
                if (_categories == null)
                {
                    // Read from the DataSource on first use and kept in this instance. Later
                    // changes to the category dataset are not picked up through this field.
                    _categories = DataSource.Categories.GetItems();
                }
                return _categories;
            }
        }

        private QuantityType _quantityType;
        /// <summary>
        /// Birim: stored in the product; set from the unit window.
        /// </summary>
        public QuantityType QuantityType
        {
            get { return _quantityType; }
            set
            {
                _quantityType = value;
                // Raises its change because the unit window sets it while this window is open, and
                // the view must show the new unit.
                OnPropertyChanged("QuantityType");
            }
        }

        /// <summary>
        /// KDV oranı (%)
        /// </summary>
        public int TaxRate { get; set; }

        /// <summary>
        /// Satış fiyatına KDV dahil değil
        /// </summary>
        public bool WithoutTax { get; set; }

        /// <summary>
        /// Alış fiyatı
        /// </summary>
        public decimal PurchasingPrice { get; set; }

        /// <summary>
        /// Liste fiyatı
        /// </summary>
        public decimal ListPrice { get; set; }
        #endregion

        #region Commands
        private ICommand _quantityTypeCommand;
        /// <summary>
        /// Opens the unit window on this product's unit.
        /// </summary>
        public ICommand QuantityTypeCommand
        {
            get
            {
                if (_quantityTypeCommand == null)
                {
                    _quantityTypeCommand = new RelayCommand(p =>
                    {
                        QuantityTypeService service = Client.GetService<QuantityTypeService>();
                        // The unit window reads and writes QuantityType of this instance. A unit
                        // saved or deleted there stays pending here until this product window is
                        // saved.
                        service.EditItem(this);
                        Client.OpenWindow(service, true);
                    });
                }
                return _quantityTypeCommand;
            }
        }
        #endregion

        #region Overrides
        protected override bool HasErrors
        {
            // Only an empty Name blocks saving; prices, barcode and tax rate are not checked here.
            get { return string.IsNullOrEmpty(Name); }
        }

        public override bool ValuesChanged()
        {
            // A product without a Price compares as if it had an empty one, matching
            // OnCurrentItemChanged. Such a product, loaded and left untouched, reports no change:
            // a TaxType of null gives rate 0, which equals the loaded TaxRate of 0.
            Price price = CurrentItem.Price ?? new Price();
            return CurrentItem.Name != Name || CurrentItem.Barcode != Barcode || CurrentItem.SalesPrice != SalesPrice || CurrentItem.IsFavoriteItem != IsFavoriteItem
                || CurrentItem.Order != Order || CurrentItem.Category != Category || CurrentItem.QuantityType != QuantityType || (price.TaxType?.Rate ?? 0) != TaxRate
                || price.WithoutTax != WithoutTax || price.PurchasingPrice != PurchasingPrice || price.ListPrice != ListPrice;
        }

        protected override bool ValidateSave()
        {
            if (HasErrors)
            {
                // Signals Name's errors again so that an empty name nobody has typed into still
                // shows its message when the save is refused.
                InvokeErrorsChanged("Name");
                return false;
            }
            return base.ValidateSave();
        }

        protected override System.Collections.IEnumerable GetValidationText(string propertyName)
        {
            if (propertyName == nameof(Name) && string.IsNullOrEmpty(Name))
            {
                return new List<string> { "Alan boş bırakılamaz!" };
            }
            // Only Name has a message of its own; every other property's text comes from the base
            // class.
            return base.GetValidationText(propertyName);
        }

        protected override void OnBeforeSave()
        {
            CurrentItem.Name = Name;
            CurrentItem.Barcode = Barcode;
            CurrentItem.SalesPrice = SalesPrice;
            CurrentItem.IsFavoriteItem = IsFavoriteItem;
            CurrentItem.Order = Order;
            CurrentItem.Category = Category;
            // CategoryId is kept in step with Category, with 0 standing for no category.
            CurrentItem.CategoryId = Category != null ? Category.Id : 0;
            CurrentItem.QuantityType = QuantityType;
            // Each save replaces the stored Price with a new one whose TaxType carries only Rate.
            // For example, TaxRate 18 stores TaxType { Rate = 18 }.
            CurrentItem.Price = new Price { TaxType = new TaxType { Rate = TaxRate }, WithoutTax = WithoutTax, PurchasingPrice = PurchasingPrice, ListPrice = ListPrice };
        }

        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();
            // A missing Price loads as zeros and false, so the comparison in ValuesChanged starts
            // from the same values.
            Price price = CurrentItem.Price ?? new Price();
            Name = CurrentItem.Name;
            Barcode = CurrentItem.Barcode;
            SalesPrice = CurrentItem.SalesPrice;
            IsFavoriteItem = CurrentItem.IsFavoriteItem;
            Order = CurrentItem.Order;
            Category = CurrentItem.Category;
            QuantityType = CurrentItem.QuantityType;
            // A TaxType of null loads as rate 0, the same default ValuesChanged uses. A TaxType
            // with Rate 18 loads TaxRate 18.
            TaxRate = price.TaxType?.Rate ?? 0;
            WithoutTax = price.WithoutTax;
            PurchasingPrice = price.PurchasingPrice;
            ListPrice = price.ListPrice;
            // Name and QuantityType raise their own changes in their setters. The remaining
            // auto-properties are announced here by name, so a new field must be added to this
            // list as well as to the copies above.
            foreach (string property in new[] { "Barcode", "SalesPrice", "IsFavoriteItem", "Order", "Category", "TaxRate", "WithoutTax", "PurchasingPrice", "ListPrice" })
            {
                OnPropertyChanged(property);
            }
        }
        #endregion
    }
}
