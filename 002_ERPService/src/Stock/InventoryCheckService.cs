using System.Collections.Generic;
using System.Collections.ObjectModel;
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
    /// Fiziki sayım ekranı. The counted lines are rows with a blank trailing row, as in
    /// OrderServiceBase; approving the count sets the stock to what was counted.
    /// </summary>
    public class InventoryCheckService : EntityServiceBase<InventoryCheck>
    {
        /// <summary>
        /// Sequence key for the ids of the counted lines, also used by StockService for the checks
        /// it makes itself.
        /// </summary>
        public static string ItemIdentity = "Items.Id";

        private ObservableCollection<InventoryCheckItemService> _items;
        private InventoryCheckItemService _selectedItem;
        private StockService _stock;
        private CatalogService _catalog;
        private ICommand _approveCommand;
        private ICommand _openUploadCommand;

        #region Properties
        public ObservableCollection<InventoryCheckItemService> Items
        {
            get
            {
                if (_items == null)
                {
                    _items = new ObservableCollection<InventoryCheckItemService>();
                }
                return _items;
            }
        }

        /// <summary>
        /// The blank trailing row where a new line is typed.
        /// </summary>
        public InventoryCheckItemService EmptyItem { get; set; }

        public InventoryCheckItemService SelectedItem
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

        public InventoryCheckStatus Status
        {
            get { return CurrentItem.Status; }
        }

        /// <summary>
        /// Lines can be added and removed until the count is approved.
        /// </summary>
        public bool CheckListEnabled
        {
            get { return CurrentItem != null && Status == InventoryCheckStatus.Begin; }
        }

        [Permission(Type = PermissionType.Enabled)]
        public bool ApproveEnabled
        {
            get { return !Client.ReadonlyMode && ActionAllowed() && CheckListEnabled && CurrentItem.Items.Count > 0; }
        }
        #endregion

        #region Rows
        /// <summary>
        /// Commits the selected row once a product is chosen on it: the line gets its id from the
        /// sequence and joins the count.
        /// </summary>
        public void AddItem()
        {
            InventoryCheckItemService item = SelectedItem;
            if (item != null && item.IsNew)
            {
                item.Item.Id = Dataset.GetSequence(ItemIdentity);
                if (item.Item.Id > 0)
                {
                    CurrentItem.Items.Add(item.Item);
                }
                item.RefreshProperties();
                OnPropertyChanged("ApproveEnabled");
            }
        }

        /// <summary>
        /// Appends a new blank row.
        /// </summary>
        public void CreateItem()
        {
            EmptyItem = new InventoryCheckItemService(this) { Item = new InventoryCheckItem() };
            Items.Add(EmptyItem);
        }

        public void RemoveItem(InventoryCheckItemService item)
        {
            CurrentItem.Items.Remove(item.Item);
            Items.Remove(item);
            SelectedItem = EmptyItem;
            OnPropertyChanged("ApproveEnabled");
        }
        #endregion

        #region Approve
        /// <summary>
        /// Approves the count in one transaction: the stock of each line is set to the counted
        /// amount and the count is saved. On failure the count stays open.
        /// </summary>
        public void Approve()
        {
            try
            {
                DataSource.BeginTransaction();
                CurrentItem.Status = InventoryCheckStatus.Approved;
                CurrentItem.ApproveDate = Client.ServerNow;
                CurrentItem.EndDate = CurrentItem.ApproveDate.Value;

                Stock.UpdateStock(CurrentItem);
                Save();

                DataSource.CommitTransaction();
            }
            catch
            {
                DataSource.RollbackTransaction();
                CurrentItem.Status = InventoryCheckStatus.Begin;
                CurrentItem.ApproveDate = null;
                if (IsNew && CurrentItem.Id > 0)
                {
                    CurrentItem.Id = 0;
                }
                throw;
            }
            // Reloaded as a stored count, so the rows become read-only and the blank row goes.
            EditItem(CurrentItem);
        }

        public ICommand ApproveCommand
        {
            get
            {
                if (_approveCommand == null)
                {
                    _approveCommand = new RelayCommand(p =>
                    {
                        if (ApproveEnabled && Client.ShowComfirmation("Sayımı onaylamak istediğinize emin misiniz? Stok miktarları sayılan miktarlara göre güncellenecektir.", "Sayım Onayı"))
                        {
                            Approve();
                            Client.ShowMessage("Sayım Onaylandı");
                        }
                    });
                }
                return _approveCommand;
            }
        }

        /// <summary>
        /// Opens the spreadsheet import, whose valid rows become lines of this count.
        /// </summary>
        public ICommand OpenUploadCommand
        {
            get
            {
                if (_openUploadCommand == null)
                {
                    _openUploadCommand = new RelayCommand(p =>
                    {
                        if (CheckListEnabled)
                        {
                            InventoryCheckUploadService upload = Client.GetService<InventoryCheckUploadService>();
                            upload.CheckService = this;
                            Client.OpenWindow(upload, true);
                        }
                    });
                }
                return _openUploadCommand;
            }
        }
        #endregion

        #region Hooks
        /// <summary>
        /// A new count starts open and empty. Rows are rebuilt for every loaded count, with a blank
        /// row while lines can be added.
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
                    CurrentItem.Status = InventoryCheckStatus.Yeni;
                    CurrentItem.StartDate = Client.ServerNow;
                }
                if (CurrentItem.Items == null)
                {
                    CurrentItem.Items = new List<InventoryCheckItem>();
                }
                foreach (InventoryCheckItem item in CurrentItem.Items)
                {
                    Items.Add(new InventoryCheckItemService(this) { Item = item });
                }
                if (CheckListEnabled)
                {
                    CreateItem();
                }
                SelectedItem = EmptyItem;
            }
            OnPropertyChanged("Items");
            OnPropertyChanged("Status");
            OnPropertyChanged("CheckListEnabled");
            OnPropertyChanged("ApproveEnabled");
        }
        #endregion
    }
}
