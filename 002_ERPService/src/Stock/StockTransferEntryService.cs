/*
 * Wraps one stock transfer row for a bound view: the stock item to move, how much of it, the
 * target shelf, the product id, the package count and whether the move is done. Choosing a stock
 * item with a product registers the row with the owning StockTransferService and seeds the product
 * id and package count, and the amount is capped at what that stock item holds. The wrapper reads
 * status, data source and catalog default from the shared service, and notifies the service's
 * StartTransferEnabled whenever the amount or target shelf changes, since both feed
 * CanStartTransfer.
 */
using ERP.Model.Catalog;
using ERP.Model.Framework;
using ERP.Model.Stock;
using ERP.Service.Framework;
using System.ComponentModel;
using System.Windows.Input;

namespace ERP.Service.Stock {
    public class StockTransferEntryService : INotifyPropertyChanged {
        private readonly StockTransferService _stockTransfer;
        private StockTransferEntry _item;
        /// <summary>
        /// Cache of the target shelf resolved from the code held in Item.NewShelfCell.
        /// </summary>
        private ShelfCell _newShelfCell;
        private ICommand _removeCommand;

        public StockTransferEntryService(StockTransferService stockTransfer) {
            _stockTransfer = stockTransfer;
        }

        public StockTransferService StockTransfer {
            get { return _stockTransfer; }
        }

        public StockItem StockItem {
            get { return Item.StockItem; }
            // A stock item with a product calls AddItem, asks CreateItem for a new row when this
            // is the EmptyItem placeholder, and resets NewProductId to that product and
            // PackageCount to 1, overwriting earlier values; a stock item without a product
            // changes only the reference.
            set {
                Item.StockItem = value;

                if (Item.StockItem != null && Item.StockItem.Product != null) {
                    StockTransfer.AddItem();

                    if (this == StockTransfer.EmptyItem) {
                        StockTransfer.CreateItem();
                    }

                    NewProductId = Product.Id;
                    PackageCount = 1;
                }

                OnPropertyChanged("StockItem");
                OnPropertyChanged("QuantityType");
            }
        }

        public Product Product {
            get { return StockItem?.Product; }
        }

        public QuantityType QuantityType {
            // Uses the catalog default while no stock item or product is set.
            get { return Product != null ? Product.QuantityType : StockTransfer.Catalog.DefaultQuantityType; }
        }

        public StockTransferEntry Item {
            get {
                return _item;
            }
            set {
                _item = value;
                OnPropertyChanged("Item");
                OnPropertyChanged("RemoveEnabled");
                OnPropertyChanged("QuantityChangeEnabled");
            }
        }

        /// <summary>
        /// A row can move only when a target shelf is set, the amount is above zero, the row
        /// already has an Id and it is not yet completed.
        /// </summary>
        public bool CanStartTransfer {
            get {
                return NewShelfCell != null
                    && Amount > 0
                    && !IsNew
                    && !Completed;
            }
        }

        public decimal Amount {
            get { return Item.Amount; }
            set {
                // Caps the amount at the stock item's quantity: entering 20 against 12 in stock
                // stores 12, and the Amount notification lets the view show the corrected value.
                Item.Amount = value;

                if (Item.Amount > StockItem.Amount) {
                    Item.Amount = StockItem.Amount;
                }

                // The parent's StartTransferEnabled is raised here because CanStartTransfer
                // depends on Amount.
                StockTransfer.OnPropertyChanged("StartTransferEnabled");
                OnPropertyChanged("Amount");
            }
        }

        public bool Completed {
            get { return Item.Completed; }
            // Raises only Completed; CanStartTransfer, which reads it, is re-raised through
            // RefreshProperties.
            set {
                Item.Completed = value;
                OnPropertyChanged("Completed");
            }
        }

        public int PackageCount {
            get { return Item.PackageCount; }
            set {
                Item.PackageCount = value;
                OnPropertyChanged("PackageCount");
            }
        }

        public int NewProductId {
            get { return Item.NewProductId; }
            set {
                Item.NewProductId = value;
                OnPropertyChanged("NewProductId");
            }
        }

        public ShelfCell NewShelfCell {
            get {
                // Looks the code up once in the data source; an empty code leaves the result null.
                if (_newShelfCell == null && !string.IsNullOrEmpty(Item.NewShelfCell)) {
                    _newShelfCell = StockTransfer.DataSource.ShelfCells.GetByCode(Item.NewShelfCell);
                }

                return _newShelfCell;
            }

            set {
                _newShelfCell = value;
                // Item keeps only the shelf code, and null clears it.
                Item.NewShelfCell = _newShelfCell != null ? _newShelfCell.Code : null;
                OnPropertyChanged("NewShelfCell");
                StockTransfer.OnPropertyChanged("StartTransferEnabled");
            }
        }

        public bool IsEditable {
            get {
                // False when the row has no parent transfer.
                return StockTransfer?.Status == StockTransferStatus.Begin;
            }
        }

        public bool IsNew {
            get { return Item.Id == 0; }
        }

        public ICommand RemoveCommand {
            get {
                if (_removeCommand == null) {
                    // RemoveEnabled is checked again when the command runs, so a row that is new
                    // or in a transfer past Begin is not passed to RemoveItem.
                    _removeCommand = new RelayCommand(p => {
                        if (RemoveEnabled) {
                            StockTransfer.RemoveItem(this);
                        }
                    });
                }

                return _removeCommand;
            }
        }

        /// <summary>
        /// Unlike IsEditable, which tests only the status, this also requires the row to have a
        /// non-zero Id.
        /// </summary>
        public virtual bool RemoveEnabled {
            get {
                return StockTransfer != null
                    && StockTransfer.Status == StockTransferStatus.Begin
                    && !IsNew;
            }
        }

        /// <summary>
        /// These read the parent transfer's state or Completed, neither of which raises them, so
        /// they are re-raised together here.
        /// </summary>
        public void RefreshProperties() {
            OnPropertyChanged("RemoveEnabled");
            OnPropertyChanged("CanStartTransfer");
            OnPropertyChanged("IsEditable");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// No-op while there are no subscribers.
        /// </summary>
        public void OnPropertyChanged(string property) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(property));
            }
        }
    }
}
