/*
 * Wraps one inventory check row for a bound view, exposing the row's product, counted amount,
 * expiry date and shelf while keeping its stock figure and difference current. Changing the
 * product, expiry date or shelf reloads the recorded stock for that combination. Each change of
 * counted or stock amount rewrites Item.Difference as counted minus stock. The wrapper shares the
 * owning InventoryCheckService, which supplies the data source, catalog default, status and the
 * add, create and remove operations, and it raises PropertyChanged for each derived property a
 * change touches.
 */
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Stock;
using ERP.Service.Framework;
using PRISAREN.Client.Cache;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace ERP.Service.Stock {
    public class InventoryCheckItemService : INotifyPropertyChanged {
        private readonly InventoryCheckService _inventoryCheck;
        private InventoryCheckItem _item;
        /// <summary>
        /// Last looked-up stock for the row; it is kept only here, not on Item, and is refilled by
        /// LoadStockAmount.
        /// </summary>
        private decimal _stockAmount;
        /// <summary>
        /// Cache of the shelf resolved from the code held in Item.ShelfCell, filled on first read.
        /// </summary>
        private ShelfCell _shelfCell;
        private ICommand _removeCommand;

        public InventoryCheckItemService(InventoryCheckService inventoryCheck) {
            _inventoryCheck = inventoryCheck;
        }

        public InventoryCheckService InventoryCheck {
            get { return _inventoryCheck; }
        }

        public Product Product {
            get { return Item.Product; }
            // A non-null product registers the row with the check through AddItem and, when this
            // is the check's EmptyItem placeholder, asks for a new one via CreateItem; clearing
            // the product skips both but still reloads stock, which then becomes 0.
            set {
                Item.Product = value;

                if (Item.Product != null) {
                    InventoryCheck.AddItem();

                    if (this == InventoryCheck.EmptyItem) {
                        InventoryCheck.CreateItem();
                    }
                }

                LoadStockAmount();
                OnPropertyChanged("Product");
                OnPropertyChanged("QuantityType");
            }
        }

        public QuantityType QuantityType {
            // Falls back to the catalog default while no product is chosen, so an empty row still
            // shows a unit.
            get { return Product != null ? Product.QuantityType : InventoryCheck.Catalog.DefaultQuantityType; }
        }

        public InventoryCheckItem Item {
            get {
                return _item;
            }
            // Stock is reloaded only while the check is at Begin; otherwise StockAmount is left as
            // it is and Item.Difference keeps the value it came with, since only a stock or amount
            // change rewrites it.
            set {
                _item = value;
                if (IsEditable) {
                    LoadStockAmount();
                }
                OnPropertyChanged("Item");
                OnPropertyChanged("RemoveEnabled");
                OnPropertyChanged("QuantityChangeEnabled");
            }
        }

        public decimal Amount {
            get { return Item.Amount; }
            // The counted amount feeds Difference at once: setting 10 against a stock of 7 stores
            // a difference of 3.
            set {
                Item.Amount = value;
                CalculateDifference();
                OnPropertyChanged("Amount");
            }
        }

        /// <summary>
        /// The stock of the row's product, expiry date and shelf, looked up when one of them changes.
        /// As the approval counts it, a row without a shelf counts only the stock without a shelf.
        /// </summary>
        private void LoadStockAmount() {
            // Filters stock items by product id in the data source, then in memory by expiry (a
            // row without one matches every date) and by shelf code, and sums the amounts; with 5
            // and 3 on shelf X under two dates, a row on X without a date gets 8 and one with the
            // first date gets 5.
            StockAmount = Product == null ? 0 : InventoryCheck.DataSource.StockItems.GetItems(new FilterContext().AddFilter(new EntityFilter<Product> { FieldName = "ProductId", Value = Product, ValueProperty = "Id", FilterType = FilterType.Equal }))
                .Where(i => (!ExpirationDate.HasValue || i.ExpirationDate == ExpirationDate) && i.ShelfCell == Item.ShelfCell).Sum(i => i.Amount);
        }

        public decimal StockAmount {
            get { return _stockAmount; }
            set {
                _stockAmount = value;
                CalculateDifference();
                OnPropertyChanged("StockAmount");
            }
        }

        public bool HasDifference {
            get { return Difference != 0; }
        }

        /// <summary>
        /// Counted minus recorded, so a positive result means more was found than recorded and a
        /// negative one less.
        /// </summary>
        public void CalculateDifference() {
            Difference = Amount - StockAmount;
        }

        /// <summary>
        /// Stored on Item rather than computed on read, so it travels with the row; HasDifference
        /// is derived from it and is notified together with it.
        /// </summary>
        public decimal Difference {
            get { return Item.Difference; }
            set {
                Item.Difference = value;
                OnPropertyChanged("Difference");
                OnPropertyChanged("HasDifference");
            }
        }

        public DateTime? ExpirationDate {
            get { return Item.ExpirationDate; }
            set { Item.ExpirationDate = value; LoadStockAmount(); OnPropertyChanged("ExpirationDate"); }
        }

        public ShelfCell ShelfCell {
            get {
                // Resolves the code once through the data source and caches it; an empty code
                // leaves the result null.
                if (_shelfCell == null && !string.IsNullOrEmpty(Item.ShelfCell)) {
                    _shelfCell = InventoryCheck.DataSource.ShelfCells.GetByCode(Item.ShelfCell);
                }

                return _shelfCell;
            }

            // Only the code is stored on Item; null clears it, and the reload then counts only
            // stock without a shelf.
            set {
                _shelfCell = value;
                Item.ShelfCell = _shelfCell != null ? _shelfCell.Code : null;
                LoadStockAmount();
                OnPropertyChanged("ShelfCell");
            }
        }

        public bool IsEditable {
            get {
                // The null-conditional makes a row without a parent check read as not editable.
                return InventoryCheck?.Status == InventoryCheckStatus.Begin;
            }
        }

        public bool IsNew {
            get { return Item.Id == 0; }
        }

        public ICommand RemoveCommand {
            get {
                if (_removeCommand == null) {
                    // Created on first read and reused; running it passes this row to
                    // InventoryCheck.RemoveItem.
                    _removeCommand = new RelayCommand(p => {
                        InventoryCheck.RemoveItem(this);
                    });
                }

                return _removeCommand;
            }
        }

        public virtual bool RemoveEnabled {
            // Needs a parent check whose list is enabled and a row whose Item already has a
            // non-zero Id.
            get { return InventoryCheck != null && InventoryCheck.CheckListEnabled && !IsNew; }
        }

        /// <summary>
        /// RemoveEnabled and IsEditable read the parent check's state, which raises no event on
        /// this row, so a caller must invoke this after that state changes to refresh bindings.
        /// </summary>
        public void RefreshProperties() {
            OnPropertyChanged("RemoveEnabled");
            OnPropertyChanged("IsEditable");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises nothing when no handler is attached.
        /// </summary>
        public void OnPropertyChanged(string property) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
