/*
 * Edits one customer record: when the current item changes, its Name, Surname, Phone, Address and
 * Deactive are copied into editable properties, and they are written back just before save.
 * Setting Phone searches the stored customers for another one with the same number and keeps any
 * match in samePhone. HasErrors and GetValidationText both read that match, so duplicate and
 * empty-field errors show on the form and block ValidateSave. The customer's sales orders load
 * lazily through a reused CustomerId filter and are reset on each item change. A customer with
 * orders cannot be deleted, and cloning is turned off.
 */
using ERP.Service.Framework;
using ERP.Model.Catalog;
using PRISAREN.Client.Cache;
using System.Collections.Generic;
using System.Linq;
using ERP.Model.Sales;

namespace ERP.Service.Sales
{
    /// <summary>
    /// Müşteri entity ve datasources ile bağlanması
    /// </summary>
    public class CustomerService : EntityServiceBase<Customer>
    {
        #region Properties
        private string _name;
        /// <summary>
        /// Ad
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged("Name");
                // Raising the errors notice after the change lets the form ask GetValidationText
                // again, which reports an empty Name.
                InvokeErrorsChanged("Name");
            }
        }
        private string _surname;
        /// <summary>
        /// Soyad
        /// </summary>
        public string Surname
        {
            get { return _surname; }
            set
            {
                _surname = value;
                OnPropertyChanged("Surname");
                InvokeErrorsChanged("Surname");
            }
        }
        /// <summary>
        /// Another stored customer with the same phone, or null. Only CheckPhone sets it, and
        /// HasErrors treats any match as a blocking error.
        /// </summary>
        private Customer samePhone;
        private string _phone;
        /// <summary>
        /// Telefon
        /// </summary>
        public string Phone
        {
            get { return _phone; }
            set
            {
                _phone = value;
                OnPropertyChanged("Phone");
                // Unlike Name and Surname, every Phone assignment reruns the duplicate search,
                // including the assignment made while loading the current item.
                CheckPhone();
            }
        }

        private void CheckPhone()
        {
            // Cleared first, so an emptied phone drops an earlier duplicate match.
            samePhone = null;
            if (!string.IsNullOrEmpty(Phone))
            {
                // Only saved records (Id above zero) other than the one being edited count, so a
                // customer never matches itself. For example, editing customer 7 with a phone
                // equal to customer 12's sets samePhone to customer 12. The scan covers all items
                // returned for an empty filter context.
                this.samePhone = Dataset.GetItems(new FilterContext()).FirstOrDefault(p => (p.Id > 0 && p.Id != this.CurrentItem.Id && p.Phone == Phone));
            }
            // Raised even when no match is found, so an error that no longer applies disappears
            // from the form.
            InvokeErrorsChanged("Phone");
        }
        /// <summary>
        /// Pasiflilik
        /// </summary>
        public bool Deactive
        {
            get; set;
        }
        /// <summary>
        /// Adres
        /// </summary>
        public string Address
        {
            get; set;
        }
        #endregion
        #region Overrides

        public override bool CanBeDeletedItem
        {
            get
            {
                // A customer is deletable only if the base rules allow it and no sales orders are
                // linked. Orders is null for a new item, and that counts as having none.
                return base.CanBeDeletedItem && (Orders == null || Orders.Count == 0);
            }
        }

        [Service.Framework.Attributes.Permission(Disabled = true)]
        public override bool CanBeCloneItem
        {
            get
            {
                // Customers are never offered for cloning, whatever the current item.
                return false;
            }
        }
        PRISAREN.Client.Cache.DataList<SalesOrder> _orders;

        public PRISAREN.Client.Cache.DataList<SalesOrder> Orders
        {
            get
            {
                // The list is fetched once per current item. OnCurrentItemChanged sets _orders
                // back to null, so the next read reloads it.
                if (_orders == null)
                {
                    // A new or missing item has no stored orders to look up, so the list stays
                    // null and this check repeats on the next read.
                    if (this.CustomerFilterContext != null && CurrentItem != null && !IsNew)
                    {
                        // The one IntFilter inside the reused context is pointed at this
                        // customer's Id before the query, so the context is not rebuilt.
                        _customerFilter.Value = CurrentItem.Id;
                        _orders = DataSource.SalesOrders.GetItems(CustomerFilterContext);
                    }
                    else
                    {
                        _orders = null;
                    }
                }
                return _orders;
            }
        }

        IntFilter _customerFilter;
        private FilterContext _customerFilterContext;

        private FilterContext CustomerFilterContext
        {
            get
            {
                // Built once, holding one Equal filter on CustomerId; Orders sets its Value before
                // each query.
                if (_customerFilterContext == null)
                {
                    _customerFilterContext = new FilterContext();

                    _customerFilter = new IntFilter() { FilterType = FilterType.Equal, FieldName = "CustomerId" };
                    _customerFilterContext.AddFilter(_customerFilter);
                }

                return _customerFilterContext;
            }
        }

        /// <summary>
        /// satır hataları
        /// </summary>
        protected override bool HasErrors
        {
            get
            {
                // All three text fields are required, and a duplicate phone also counts as an
                // error.
                return string.IsNullOrEmpty(Name) || string.IsNullOrEmpty(Surname) || string.IsNullOrEmpty(Phone) || this.samePhone != null;
            }
        }

        /// <summary>
        /// değerler değişti mi
        /// </summary>
        public override bool ValuesChanged()
        {
            // Compares the editable copies with the stored entity field by field; any single
            // difference counts as a change.
            return CurrentItem.Name != Name || CurrentItem.Surname != Surname || CurrentItem.Phone != Phone || CurrentItem.Deactive != Deactive || CurrentItem.Address != Address;
        }

        /// <summary>
        /// kaydetmeden önce doğrulama
        /// </summary>
        protected override bool ValidateSave()
        {
            // Raising the notice for all three fields shows every current message at once, not
            // only the one for the field edited last.
            if (HasErrors)
            {
                InvokeErrorsChanged("Name");
                InvokeErrorsChanged("Surname");
                InvokeErrorsChanged("Phone");
                return false;
            }

            return base.ValidateSave();
        }

        /// <summary>
        /// doğrulama text
        /// </summary>
        protected override System.Collections.IEnumerable GetValidationText(string propertyName)
        {
            // The duplicate message is checked before the empty-field message for Phone.
            if (propertyName == nameof(Phone) && samePhone != null)
            {
                return new List<string> { "Aynı telefon numarasına sahip müşteri kaydı bulunmaktadır!" };
            }

            if (propertyName == nameof(Name) && string.IsNullOrEmpty(Name))
            {
                return new List<string> { "Alan boş bırakılamaz!" };
            }
            if (propertyName == nameof(Surname) && string.IsNullOrEmpty(Surname))
            {
                return new List<string> { "Alan boş bırakılamaz!" };
            }
            if (propertyName == nameof(Phone) && string.IsNullOrEmpty(Phone))
            {
                return new List<string> { "Alan boş bırakılamaz!" };
            }

            return base.GetValidationText(propertyName);
        }

        protected override void OnBeforeSave()
        {
            // The entity receives the edited values only here, so until save it keeps its old
            // values and ValuesChanged can compare against them.
            CurrentItem.Name = Name;
            CurrentItem.Surname = Surname;
            CurrentItem.Phone = Phone;
            CurrentItem.Deactive = Deactive;
            CurrentItem.Address = Address;
        }

        protected override void OnCurrentItemChanged()
        {
            // The order list is dropped before the base handling and the Orders notice, so bound
            // views read it again for the new customer.
            _orders = null;
            base.OnCurrentItemChanged();
            OnPropertyChanged("Orders");
            // Assigning through the setters raises the property and error notices. Setting Phone
            // also reruns the duplicate search against the new item.
            Name = CurrentItem.Name;
            Surname = CurrentItem.Surname;
            Phone = CurrentItem.Phone;
            Address = CurrentItem.Address;
            Deactive = CurrentItem.Deactive;
        }

        protected override void OnAfterClone()
        {
            base.OnAfterClone();
            // Reruns the duplicate-phone check, so samePhone reflects the state left by the base
            // clone handling.
            CheckPhone();
        }
        #endregion
    }
}
