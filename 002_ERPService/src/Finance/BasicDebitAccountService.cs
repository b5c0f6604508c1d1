/*
 * Edits one debit account through bindable copies of its fields. OnCurrentItemChanged loads
 * description, date, amount and firm from the record, and OnBeforeSave writes them back.
 * Validation rejects an empty description, a missing date or a non-positive amount, and reports a
 * message for each field. Confirm marks the record paid with the server time and saves it, after
 * which Enabled and CanBeDeletedItem report false. Firm lookup goes through a lazily built search
 * model backed by SearchFirm.
 */
using ERP.Model.Finance;
using ERP.Model.Purchasing;
using ERP.Service.Framework;
using ERP.Service.Framework.Attributes;
using ERP.Service.Purchasing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace ERP.Service.Finance
{
    public class BasicDebitAccountService : EntityServiceBase<BasicDebitAccount>
    {
        #region Fields
        private string _description;
        private DateTime? _date;
        private decimal _amount;
        private Firm _firm;

        private EntityListSearchModel _firms;
        private FirmService _firmService;

        #endregion

        #region Propeties
        public string Description
        {
            get { return _description; }
            set
            {
                _description = value;
                OnPropertyChanged("Description");
                // Raising errors-changed on every assignment makes the form re-query
                // GetValidationText and update this field's message.
                InvokeErrorsChanged("Description");
            }
        }

        public DateTime? Date
        {
            get
            {
                return _date;
            }
            set
            {
                _date = value;
                OnPropertyChanged("Date");
                InvokeErrorsChanged("Date");
            }
        }

        public decimal Amount
        {
            get { return _amount; }
            set
            {
                _amount = value;
                OnPropertyChanged("Amount");
                InvokeErrorsChanged("Amount");
            }
        }

        public Firm Firm
        {
            get { return _firm; }
            set
            {
                _firm = value;
                OnPropertyChanged("Firm");
                OnPropertyChanged("CompleteOrderEnabled");
            }
        }

        public EntityListSearchModel Firms
        {
            get
            {
                // Built once, and its search function filters the firm list by the typed key.
                return _firms ?? (_firms = new EntityListSearchModel { SearchFunction = SearchFirm });
            }
        }

        public FirmService FirmService
        {
            get
            {
                if (_firmService == null)
                {
                    // Created on first use and linked to this service by setting its parent id to
                    // this service's Id.
                    _firmService = Client.GetService<FirmService>();
                    _firmService.ParentSeriviceId = Id;
                }
                return _firmService;
            }
        }

        public bool Enabled
        {
            get
            {
                // This is false when there is no current record or once the record has been paid.
                return CurrentItem != null && CurrentItem?.Paid == false;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Does a case-insensitive substring match via ToUpper. A key that parses as an integer
        /// searches contact phones, otherwise firm names. For example, "0532" parses, and because
        /// the parsed number is unused, phones containing "0532" with the leading zero match.
        /// "Acme" matches names instead. A null or empty key returns every firm.
        /// </summary>
        private IList SearchFirm(string searchKey)
        {
            if (!String.IsNullOrEmpty(searchKey))
            {
                searchKey = searchKey.ToUpper();
                var id = 0;
                if (int.TryParse(searchKey, out id))
                {
                    return
                        DataSource.Firms.GetItems().Where(
                            f => f.Contacts != null && f.Contacts.Any(c => c.Phone != null && c.Phone.ToUpper().Contains(searchKey))).ToList();
                }
                else
                    return DataSource.Firms.GetItems().Where(c => c.Name != null && c.Name.ToUpper().Contains(searchKey)).ToList();
            }
            return DataSource.Firms.GetItems();
        }

        public override bool CanBeDeletedItem { get { return !CurrentItem.Paid; } }
        #endregion

        #region Validation
        protected override bool HasErrors
        {
            get
            {
                // These are the same three rules that GetValidationText reports for each field.
                return String.IsNullOrEmpty(Description) || Date == null || Amount <= 0;
            }
        }

        #region Commands
        private ICommand _confirmCommand;
        public ICommand ConfirmCommand
        {
            get
            {
                return _confirmCommand ?? (_confirmCommand = new RelayCommand(p =>
                {
                    Confirm();
                    Client.ShowMessage("Ödeme Yapıldı");
                }));
            }
        }

        public void Confirm()
        {
            // Paid and PaidDate are set before Save so they are stored with it; PaidDate comes
            // from the server clock, not the local one.
            CurrentItem.Paid = true;
            CurrentItem.PaidDate = Client.ServerNow;
            Save();
            // Both depend on Paid, so the form is told to re-read them after confirming.
            OnPropertyChanged("Enabled");
            OnPropertyChanged("CanBeDeletedItem");
        }
        #endregion
        public override bool ValuesChanged()
        {
            // This is true when the edited description, date or amount differs from the stored
            // record.
            return (CurrentItem.Description != Description ||
                    CurrentItem.Date != Date ||
                    CurrentItem.Amount != Amount);
        }

        protected override bool ValidateSave()
        {
            if (HasErrors)
            {
                // Raising all three makes every field show its message, including fields the user
                // never touched, and returning false stops the save.
                InvokeErrorsChanged("Description");
                InvokeErrorsChanged("Date");
                InvokeErrorsChanged("Amount");
                return false;
            }
            return base.ValidateSave();
        }

        protected override System.Collections.IEnumerable GetValidationText(string propertyName)
        {
            if (propertyName == "Description" && string.IsNullOrEmpty(Description))
                return new List<string>
                {
                    "Alan boş bırakılamaz!"
                };
            if (propertyName == "Date")
            {
                if (Date == null)
                    return new List<string>
                {
                    "Alan boş bırakılamaz!"
                };
            }
            if (propertyName == "Amount" && Amount <= 0)
                return new List<string>
                {
                    "Miktar sıfırdan büyük olmalıdır!"
                };

            // Other properties, and these three when they are valid, fall back to the base rules.
            return base.GetValidationText(propertyName);
        }
        #endregion

        protected override void OnBeforeSave()
        {
            CurrentItem.Description = Description;
            CurrentItem.Date = Date;
            CurrentItem.Amount = Amount;
            CurrentItem.Firm = Firm;
        }

        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();
            // Assigning through the setters rather than the fields raises change and error
            // notifications, so the form refreshes for the new record.
            Description = CurrentItem.Description;
            Date = CurrentItem.Date;
            Amount = CurrentItem.Amount;
            Firm = CurrentItem.Firm;
            OnPropertyChanged("Enabled");
        }

        protected override void OnAfterEditItem()
        {
            OnPropertyChanged("CanBeDeletedItem");
        }
    }
}
