using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using ERP.Model.Authentication;
using ERP.Model.Framework;
using ERP.Model.Stock;
using ERP.Service.Catalog;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;

namespace ERP.Service.Stock
{
    /// <summary>
    /// Stok (reyon/raf) transferi ekranı. The entries are rows with a blank trailing row, as in
    /// OrderServiceBase; starting the transfer moves the stock of every entry and completes it.
    /// </summary>
    [Authentication(AvailablePackages = "BD_B,BD_K", Modul = "RayonManagement")]
    public class StockTransferService : EntityServiceBase<StockTransfer>
    {
        /// <summary>
        /// Sequence key for the ids of the entries.
        /// </summary>
        protected static string EntryIdentity = "Entries.Id";

        private ObservableCollection<StockTransferEntryService> _items;
        private StockTransferEntryService _selectedItem;
        private StockService _stock;
        private CatalogService _catalog;
        private ICommand _startTransferCommand;

        #region Properties
        public ObservableCollection<StockTransferEntryService> Items
        {
            get
            {
                if (_items == null)
                {
                    _items = new ObservableCollection<StockTransferEntryService>();
                }
                return _items;
            }
        }

        /// <summary>
        /// The blank trailing row where a new entry is typed.
        /// </summary>
        public StockTransferEntryService EmptyItem { get; set; }

        public StockTransferEntryService SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        public StockService Stock
        {
            get
            {
                if (_stock == null)
                {
                    _stock = Client.GetService<StockService>();
                }
                return _stock;
            }
        }

        public CatalogService Catalog
        {
            get
            {
                if (_catalog == null)
                {
                    _catalog = Client.GetService<CatalogService>();
                }
                return _catalog;
            }
        }

        public StockTransferStatus Status
        {
            get { return CurrentItem.Status; }
        }

        /// <summary>
        /// Every entry, the blank row aside, must be ready: saved, with an amount and a new shelf.
        /// </summary>
        [Permission(Type = PermissionType.Enabled)]
        public bool StartTransferEnabled
        {
            get
            {
                List<StockTransferEntryService> entries = Items.Where(i => i != EmptyItem).ToList();
                return !Client.ReadonlyMode && ActionAllowed() && CurrentItem != null && Status == StockTransferStatus.Begin
                    && entries.Count > 0 && entries.All(i => i.CanStartTransfer);
            }
        }
        #endregion

        #region Rows
        /// <summary>
        /// Commits the selected row once a stock item is chosen on it: the entry gets its id from
        /// the sequence and joins the transfer.
        /// </summary>
        public void AddItem()
        {
            StockTransferEntryService item = SelectedItem;
            if (item != null && item.IsNew)
            {
                item.Item.Id = Dataset.GetSequence(EntryIdentity);
                if (item.Item.Id > 0)
                {
                    CurrentItem.Entries.Add(item.Item);
                }
                item.RefreshProperties();
                OnPropertyChanged("StartTransferEnabled");
            }
        }

        /// <summary>
        /// Appends a new blank row.
        /// </summary>
        public void CreateItem()
        {
            EmptyItem = new StockTransferEntryService(this) { Item = new StockTransferEntry() };
            Items.Add(EmptyItem);
        }

        public void RemoveItem(StockTransferEntryService item)
        {
            CurrentItem.Entries.Remove(item.Item);
            Items.Remove(item);
            SelectedItem = EmptyItem;
            OnPropertyChanged("StartTransferEnabled");
        }
        #endregion

        #region Transfer
        /// <summary>
        /// Moves the stock of every entry and saves the transfer as completed, in one transaction.
        /// On failure the transfer stays open.
        /// </summary>
        public void StartTransfer()
        {
            try
            {
                DataSource.BeginTransaction();
                CurrentItem.CompletedDate = Client.ServerNow;
                CurrentItem.Status = StockTransferStatus.Completed;
                foreach (StockTransferEntry entry in CurrentItem.Entries)
                {
                    entry.Completed = true;
                }

                Stock.UpdateStock(CurrentItem);
                Save();

                DataSource.CommitTransaction();
            }
            catch
            {
                DataSource.RollbackTransaction();
                CurrentItem.CompletedDate = null;
                CurrentItem.Status = StockTransferStatus.Begin;
                foreach (StockTransferEntry entry in CurrentItem.Entries)
                {
                    entry.Completed = false;
                }
                if (IsNew && CurrentItem.Id > 0)
                {
                    CurrentItem.Id = 0;
                }
                throw;
            }
            // Reloaded as a stored transfer, so the rows become read-only and the blank row goes.
            EditItem(CurrentItem);
        }

        public ICommand StartTransferCommand
        {
            get
            {
                if (_startTransferCommand == null)
                {
                    _startTransferCommand = new RelayCommand(p =>
                    {
                        if (StartTransferEnabled && Client.ShowComfirmation("Transferi başlatmak istediğinize emin misiniz? Stoklar yeni raflara taşınacaktır.", "Transfer Onayı"))
                        {
                            StartTransfer();
                            Client.ShowMessage("Transfer Tamamlandı");
                        }
                    });
                }
                return _startTransferCommand;
            }
        }
        #endregion

        #region Hooks
        /// <summary>
        /// A new transfer starts in preparation and empty. Rows are rebuilt for every loaded
        /// transfer, with a blank row while it can be edited.
        /// </summary>
        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();
            if (CurrentItem != null)
            {
                _items = null;
                EmptyItem = null;
                if (IsNew)
                {
                    CurrentItem.Status = StockTransferStatus.Hazırlanıyor;
                }
                if (CurrentItem.Entries == null)
                {
                    CurrentItem.Entries = new List<StockTransferEntry>();
                }
                foreach (StockTransferEntry entry in CurrentItem.Entries)
                {
                    Items.Add(new StockTransferEntryService(this) { Item = entry });
                }
                if (Status == StockTransferStatus.Begin)
                {
                    CreateItem();
                }
                SelectedItem = EmptyItem;
            }
            OnPropertyChanged("Items");
            OnPropertyChanged("Status");
            OnPropertyChanged("StartTransferEnabled");
        }
        #endregion
    }
}
