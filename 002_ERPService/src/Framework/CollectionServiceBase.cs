/*
 * Generic base for list-screen services. It loads a DataList<T> from a DataSet<T> through the
 * current FilterContext, tracks one selected item, and exposes lazily created commands for
 * filtering, reloading, adding, editing and deleting. Add and edit hand off to the entity service
 * S through Client.Open, while deletes go through Dataset and then DataSource.SaveChanges. Dataset
 * must be assigned before GetItems or any delete runs, because those paths dereference it. Each
 * permission flag combines selection state with an ActionAllowed check keyed by the flag's own
 * property name.
 */
using ERP.Model;
using ERP.Service.Framework.Attributes;
using PRISAREN.Client.Cache;
using System;
using System.Windows.Input;

namespace ERP.Service.Framework
{
    [Authentication]
    public abstract class CollectionServiceBase<T, S> : ServiceBase
        where S : EntityServiceBase<T>
    {
        public DataSet<T> Dataset { get; set; }
        public DataList<T> Items { get; private set; }
        /// <summary>
        /// Returns 0 before the first GetItems call, while Items is still null.
        /// </summary>
        public int Count { get { if (Items == null) { return 0; } return Items.Count; } }

        private FilterContext _filterContext;
        public FilterContext FilterContext
        {
            get { return _filterContext; }
            set { _filterContext = value; OnPropertyChanged("FilterContext"); }
        }

        private T _selectedItem;
        public T SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                _selectedItem = value;
                OnSelectedItemChanged();
            }
        }

        /// <summary>
        /// Raises SelectedItem along with the two flags that depend on it. An override that skips
        /// base leaves bound edit and delete controls with a stale enabled state.
        /// </summary>
        protected virtual void OnSelectedItemChanged()
        {
            OnPropertyChanged("SelectedItem");
            OnPropertyChanged("CanBeDeletedItem");
            OnPropertyChanged("CanBeEditItem");
        }

        [Permission(Type = Model.Authentication.PermissionType.Action)]
        public virtual bool CanBeDeletedItem
        {
            // A null selection short-circuits, so ActionAllowed is consulted only when something
            // is selected.
            get { return SelectedItem != null && ActionAllowed("CanBeDeletedItem"); }
        }

        [Permission(Type = Model.Authentication.PermissionType.Action)]
        public virtual bool CanBeAddNewItem
        {
            // Unlike edit and delete, adding needs no selection, only the permission.
            get { return ActionAllowed("CanBeAddNewItem"); }
        }

        [Permission(Type = Model.Authentication.PermissionType.Action)]
        public virtual bool CanBeEditItem
        {
            get { return SelectedItem != null && ActionAllowed("CanBeEditItem"); }
        }

        [Permission(Type = Model.Authentication.PermissionType.Property)]
        public virtual bool Enabled
        {
            get { return ActionAllowed("Enabled"); }
        }

        bool _filtersPopupIsVisible;
        public bool FiltersPopupIsVisible
        {
            get { return _filtersPopupIsVisible; }
            set { _filtersPopupIsVisible = value; OnPropertyChanged("FiltersPopupIsVisible"); }
        }

        public bool FiltersIsVisible
        {
            // Filters are shown only once a FilterContext has been assigned.
            get { return FilterContext != null; }
        }

        private ICommand _openFilterCommand;

        public ICommand OpenFilterCommand
        {
            get
            {
                // Each command is created on first access and cached, so every binding reuses the
                // same instance.
                if (_openFilterCommand == null)
                {
                    _openFilterCommand = new RelayCommand(p =>
                    {
                        // Toggles the popup, and the setter raises the change notification.
                        FiltersPopupIsVisible = !FiltersPopupIsVisible;
                    });
                }
                return _openFilterCommand;
            }
        }

        private ICommand _getItemsCommand;

        public ICommand GetItemsCommand
        {
            get
            {
                if (_getItemsCommand == null)
                {
                    _getItemsCommand = new RelayCommand(p => {
                        // Reloads using whatever FilterContext is current at execution time.
                        GetItems();
                    });
                }
                return _getItemsCommand;
            }
        }


        ICommand _addItemCommand;

        public ICommand AddItemCommand
        {
            get
            {
                if (_addItemCommand == null)
                {
                    _addItemCommand = new RelayCommand(p => {
                        // Opens the S service for a new T when CanBeAddNewItem allows it.
                        if (CanBeAddNewItem)
                        {
                            Client.Open<S, T>(true);
                        }
                    });
                }
                return _addItemCommand;
            }
        }

        ICommand _editItemCommand;

        public ICommand EditItemCommand
        {
            get
            {
                if (_editItemCommand == null)
                {
                    _editItemCommand = new RelayCommand(p => {
                        if (CanBeEditItem)
                        {
                            // Passes the current selection to Client.Open, whereas the add command
                            // passes no item.
                            Client.Open<S, T>(SelectedItem, true);
                        }
                    });
                }
                return _editItemCommand;
            }
        }

        ICommand _deleteItemCommand;
        ICommand _deleteItemsCommand;

        public ICommand DeleteItemCommand
        {
            get
            {
                if (_deleteItemCommand == null)
                {
                    _deleteItemCommand = new RelayCommand(p =>
                    {
                        // Permission is checked before the confirmation dialog, so a user without
                        // it is never prompted. DeleteItem repeats the CanBeDeletedItem check.
                        if (CanBeDeletedItem && Client.ShowComfirmation("Bu kaydı silmek istediğinize emin misiniz?", "Silme İşlemi"))
                        {
                            DeleteItem();
                            // The entity name comes from a localization key built from T's full
                            // name with dots turned into underscores, so A.B.C looks up A_B_C.
                            Client.ShowMessage(string.Format("{0} Başarıyla Silindi!", Client.GetLocalText(typeof(T).FullName.Replace('.', '_'))), MessageType.Info, false, null, null);
                        }
                    });
                }
                return _deleteItemCommand;
            }
        }

        public ICommand DeleteItemsCommand
        {
            get
            {
                if (_deleteItemsCommand == null)
                {
                    _deleteItemsCommand = new RelayCommand(p =>
                    {
                        // Bulk delete needs the configuration switch, the same delete permission
                        // used for single items (but no selection), and a confirmation.
                        if (DeleteItemsEnabled && ActionAllowed("CanBeDeletedItem") && Client.ShowComfirmation("Tüm kayıtları silmek istediğinize emin misiniz?", "Silme İşlemi"))
                        {
                            DeleteItems();
                            Client.ShowMessage(string.Format("{0} kayıtları başarıyla silindi!", Client.GetLocalText(typeof(T).FullName.Replace('.', '_'))), MessageType.Info, false, null, null);
                        }
                    });
                }
                return _deleteItemsCommand;
            }
        }

        public bool DeleteItemsEnabled
        {
            get { return Client.ConfigurationService.DeleteItemsEnabled; }
        }

        /// <summary>
        /// Clears the selection, deletes each loaded item by its identity through DeleteInstantly,
        /// then saves once at the end. Only items in the current filtered list are affected. Items
        /// itself is not reassigned here, and the "Items" notification lets bindings re-read it.
        /// </summary>
        void DeleteItems()
        {
            SelectedItem = default(T);
            foreach (var item in Items)
            {
                Dataset.DeleteInstantly(Dataset.GetIdentity(item));
            }
            DataSource.SaveChanges();
            OnPropertyChanged("Items");
        } 

        /// <summary>
        /// Re-checks the guard, deletes through the Dataset and persists. It then clears the
        /// selection, which also refreshes the edit and delete flags.
        /// </summary>
        void DeleteItem()
        {
            if (CanBeDeletedItem)
            {
                Dataset.Delete(SelectedItem);
                DataSource.SaveChanges();
                SelectedItem = default(T);
                OnPropertyChanged("Items");
            }
        }

        protected virtual void OnItemDeleted()
        {
            
        }

        /// <summary>
        /// Replaces Items with the Dataset's result for the current filter. It notifies both Items
        /// and Count, because Count is derived from Items.
        /// </summary>
        public void GetItems()
        {
            Items = Dataset.GetItems(FilterContext);
            OnPropertyChanged("Items");
            OnPropertyChanged("Count");
        }
    }
}
