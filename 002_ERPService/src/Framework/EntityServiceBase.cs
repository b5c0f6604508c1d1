/*
 * Drives a one-entity edit screen: CreateNewItem, EditItem and CloneItem choose the item and the
 * IsNew flag, Save and Delete write it through a DataSet<T> found on the data source, and the
 * cached commands bind these to the view. Setting CurrentItem runs OnCurrentItemChanged, which
 * raises notices for the item, IsNew and both permission flags, so every entry point sets IsNew
 * before CurrentItem. Save runs in a fixed order: ValidateSave, OnBeforeSave, add or update,
 * SaveChanges, then the after-save hooks. Errors reach the view through INotifyDataErrorInfo via
 * the protected HasErrors and GetValidationText, and Close asks before discarding values that
 * ValuesChanged reports.
 */
using ERP.Model.Authentication;
using ERP.Model.Catalog;
using ERP.Service.Framework.Attributes;
using PRISAREN.Client.Cache;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace ERP.Service.Framework
{
    /// <summary>
    /// Base for screens that create, edit, clone, save and delete one entity of type T. The
    /// subclasses copy their fields from CurrentItem in OnCurrentItemChanged and back in
    /// OnBeforeSave, and validate through HasErrors and GetValidationText.
    /// </summary>
    public abstract class EntityServiceBase<T> : ServiceBase, IEntityService, INotifyDataErrorInfo
    {
        #region Properties
        /// <summary>
        /// Kept until ResetDataSource clears it, so a replaced data source is searched again on the
        /// next read.
        /// </summary>
        private DataSet<T> _dataset;
        /// <summary>
        /// The data source's set of T, unless one was given.
        /// </summary>
        public DataSet<T> Dataset
        {
            get
            {
                if (_dataset == null)
                {
                    // Reads the value of each public property of the data source and keeps the
                    // first that is a DataSet<T>; if none is, the field stays null and the search
                    // repeats on every read.
                    _dataset = DataSource.GetType().GetProperties().Select(p => p.GetValue(DataSource)).OfType<DataSet<T>>().FirstOrDefault();
                }
                return _dataset;
            }
            set { _dataset = value; }
        }

        private T _currentItem;
        public T CurrentItem
        {
            get { return _currentItem; }
            // There is no equality check: assigning the same item, or null, still runs the hook
            // and raises all four notices.
            set
            {
                _currentItem = value;
                OnCurrentItemChanged();
            }
        }

        /// <summary>
        /// True from CreateNewItem or a clone until the item is saved outside a transaction, or
        /// another item is edited.
        /// </summary>
        public bool IsNew { get; private set; }

        /// <summary>
        /// Runs last in Save and only after validation passed; an opener such as a picker can set
        /// it through IEntityService to react to the stored record.
        /// </summary>
        public Action OnAfterSaveMethod { get; set; }

        /// <summary>
        /// Close shows this text and ConfirmationTitle only when ValuesChanged is true; subclasses
        /// may override both.
        /// </summary>
        protected virtual string ConfirmationMessage
        {
            get { return "Yaptığınız değişiklikler kaydedilmedi, devam etmek istiyor musunuz?"; }
        }

        protected virtual string ConfirmationTitle
        {
            get { return "Kaydedilmemiş Değişiklikler"; }
        }

        /// <summary>
        /// Delete and clone both need an existing item and the named action to pass ActionAllowed,
        /// so a new or cloned item offers neither until IsNew is cleared.
        /// </summary>
        [Permission(Type = PermissionType.Action)]
        public virtual bool CanBeDeletedItem
        {
            get { return CurrentItem != null && !IsNew && ActionAllowed("CanBeDeletedItem"); }
        }

        [Permission(Type = PermissionType.Action)]
        public virtual bool CanBeCloneItem
        {
            get { return CurrentItem != null && !IsNew && ActionAllowed("CanBeCloneItem"); }
        }
        #endregion

        #region Validation
        public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

        /// <summary>
        /// The base reports no errors, so ValidateSave passes unless a subclass overrides this.
        /// </summary>
        protected virtual bool HasErrors
        {
            get { return false; }
        }

        /// <summary>
        /// The explicit implementation lets binding read the protected property without making it
        /// public.
        /// </summary>
        bool INotifyDataErrorInfo.HasErrors
        {
            get { return HasErrors; }
        }

        /// <summary>
        /// Binding asks per property; a null from GetValidationText means that property has no
        /// errors.
        /// </summary>
        public IEnumerable GetErrors(string propertyName)
        {
            return GetValidationText(propertyName);
        }

        protected virtual IEnumerable GetValidationText(string propertyName)
        {
            return null;
        }

        /// <summary>
        /// Call after a value changes so bound controls read GetErrors again for that property.
        /// </summary>
        public void InvokeErrorsChanged(string propertyName)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        /// <summary>
        /// When this returns false, Save returns false before any hook runs or anything is written.
        /// </summary>
        protected virtual bool ValidateSave()
        {
            return !HasErrors;
        }

        /// <summary>
        /// True when the screen holds values not yet written to CurrentItem.
        /// </summary>
        public virtual bool ValuesChanged()
        {
            // The base never reports changes, so Close skips the confirmation unless a subclass
            // overrides this.
            return false;
        }
        #endregion

        #region Methods
        /// <summary>
        /// OnBeforeCreateNewItem runs while the previous item is still current.
        /// </summary>
        public void CreateNewItem()
        {
            OnBeforeCreateNewItem();
            // Set before CurrentItem so the notices raised by the setter already see the new flag.
            IsNew = true;
            // Activator.CreateInstance<T> requires a public parameterless constructor on T.
            CurrentItem = Activator.CreateInstance<T>();
            OnAfterCreateNewItem();
        }

        public void EditItem(T item)
        {
            // Cleared before the setter runs, so its notices show an existing item and delete and
            // clone can turn on.
            IsNew = false;
            CurrentItem = item;
            OnAfterEditItem();
        }

        /// <summary>
        /// Writes the screen's values to CurrentItem and stores it: a new item (Id 0) is added,
        /// any other updated. Inside an open transaction the item stays new until the caller
        /// commits, so a rollback can give its Id back.
        /// </summary>
        public bool Save()
        {
            if (!ValidateSave())
            {
                return false;
            }
            // The hook runs after validation and before the identity check, so whatever it writes
            // into CurrentItem, its key included, decides the add or update branch and is what
            // gets stored.
            OnBeforeSave();
            // Identity 0 marks a record never stored: a created item, or a clone whose key
            // CloneItem reset to 0.
            if (Dataset.GetIdentity(CurrentItem) == 0)
            {
                Dataset.Add(CurrentItem);
            }
            else
            {
                Dataset.Update(CurrentItem, false);
            }
            // Both branches end here, so an add and an update are written by the same call.
            DataSource.SaveChanges();
            if (!DataSource.InTransaction)
            {
                IsNew = false;
            }
            // Hands the saved item back to whoever opened this screen, such as a picker adding a
            // record.
            FormReturnObject = CurrentItem;
            OnAfterSave();
            OnAfterSaveMethod?.Invoke();
            return true;
        }

        /// <summary>
        /// Neither confirmation nor permission is checked here; DeleteCommand does both first, and
        /// CurrentItem stays set afterwards.
        /// </summary>
        public void Delete()
        {
            Dataset.Delete(CurrentItem);
            DataSource.SaveChanges();
            OnAfterDelete();
        }

        public void CloneItem()
        {
            T item = Dataset.CloneItem(CurrentItem);
            // Sets the key through the dataset's configured key property so that Save later takes
            // the add branch instead of overwriting the source record.
            Dataset.Configuration.PKProperty.SetValue(item, 0);
            // Set before CurrentItem so the setter's notices turn delete and clone off for the
            // copy.
            IsNew = true;
            CurrentItem = item;
            OnAfterClone();
        }

        /// <summary>
        /// Products whose name holds the key or whose barcode starts with it. A barcode read whole
        /// goes straight to OnAfterBarcodeMatch and lists nothing.
        /// </summary>
        public IList SearchProduct(string searchKey)
        {
            // Every product is loaded first; the empty-key case and each search filter this full
            // list.
            List<Product> products = DataSource.Products.GetItems().ToList();
            if (string.IsNullOrEmpty(searchKey))
            {
                return products;
            }
            // An exact barcode wins over the name search: with key "123" and a product whose
            // barcode is "123", that product goes to the hook with amount 0 and an empty list
            // comes back, even if other names contain "123".
            Product product = products.FirstOrDefault(p => p.Barcode == searchKey);
            if (product != null)
            {
                OnAfterBarcodeMatch(product, 0);
                return new List<Product>();
            }
            // The name may hold the key anywhere, ignoring case; the barcode must start with it,
            // using the default StartsWith, which is case and culture sensitive.
            return products.Where(p => (p.Name != null && p.Name.IndexOf(searchKey, StringComparison.OrdinalIgnoreCase) >= 0)
                || (p.Barcode != null && p.Barcode.StartsWith(searchKey))).ToList();
        }

        public override void ResetDataSource()
        {
            base.ResetDataSource();
            // Drops the cached set so the next Dataset read searches the new data source.
            _dataset = null;
        }

        /// <summary>
        /// Asks before closing over unsaved values.
        /// </summary>
        protected override void Close()
        {
            // Without unsaved values the dialog closes at once; with them it closes only if the
            // user confirms, and OnAfterClosed runs only on an actual close.
            if (!ValuesChanged() || Client.ShowComfirmation(ConfirmationMessage, ConfirmationTitle))
            {
                Client.CloseDialog(Id);
                OnAfterClosed();
            }
        }
        #endregion

        #region Hooks
        /// <summary>
        /// Overrides should call the base, or bound controls miss updates of the item, IsNew and
        /// both permission flags.
        /// </summary>
        protected virtual void OnCurrentItemChanged()
        {
            OnPropertyChanged("CurrentItem");
            OnPropertyChanged("IsNew");
            OnPropertyChanged("CanBeDeletedItem");
            OnPropertyChanged("CanBeCloneItem");
        }

        protected virtual void OnBeforeCreateNewItem()
        {
        }

        protected virtual void OnAfterCreateNewItem()
        {
        }

        protected virtual void OnAfterEditItem()
        {
        }

        protected virtual void OnAfterClone()
        {
        }

        protected virtual void OnBeforeSave()
        {
        }

        protected virtual void OnAfterSave()
        {
        }

        protected virtual void OnAfterDelete()
        {
        }

        protected virtual void OnAfterClosed()
        {
        }

        /// <summary>
        /// SearchProduct always passes amount 0; subclasses decide what a scanned product does.
        /// </summary>
        protected virtual void OnAfterBarcodeMatch(Product product, decimal amount)
        {
        }
        #endregion

        #region Commands
        /// <summary>
        /// Each command is built on first read and then kept, so every binding gets the same
        /// instance.
        /// </summary>
        private ICommand _addItemCommand;
        public ICommand AddItemCommand
        {
            get
            {
                if (_addItemCommand == null)
                {
                    _addItemCommand = new RelayCommand(p => CreateNewItem());
                }
                return _addItemCommand;
            }
        }

        private ICommand _saveCommand;
        public ICommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    // The dialog closes only when Save returns true; a failed validation leaves it
                    // open.
                    _saveCommand = new RelayCommand(p =>
                    {
                        if (Save())
                        {
                            Client.CloseDialog(Id);
                        }
                    });
                }
                return _saveCommand;
            }
        }

        private ICommand _deleteCommand;
        public ICommand DeleteCommand
        {
            get
            {
                if (_deleteCommand == null)
                {
                    _deleteCommand = new RelayCommand(p =>
                    {
                        // The flag is checked again at run time because RelayCommand reports it
                        // can always execute.
                        if (CanBeDeletedItem && Client.ShowComfirmation("Bu kaydı silmek istediğinize emin misiniz?", "Silme İşlemi"))
                        {
                            Delete();
                            Client.CloseDialog(Id);
                        }
                    });
                }
                return _deleteCommand;
            }
        }

        private ICommand _cloneCommand;
        public ICommand CloneCommand
        {
            get
            {
                if (_cloneCommand == null)
                {
                    _cloneCommand = new RelayCommand(p =>
                    {
                        // Guarded here as well, since the command itself never disables.
                        if (CanBeCloneItem)
                        {
                            CloneItem();
                        }
                    });
                }
                return _cloneCommand;
            }
        }
        #endregion
    }
}
