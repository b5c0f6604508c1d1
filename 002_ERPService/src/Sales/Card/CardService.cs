/*
 * Edits one sales card. The card number, identity number, customer, credit amount and active flag
 * are held in pending properties, loaded from CurrentItem in OnCurrentItemChanged and written back
 * in OnBeforeSave. Setting a card or identity number searches the dataset for another saved card
 * with the same value. Those results, empty fields and an unexplained card number change together
 * drive HasErrors and the validation messages. Saving an existing card with a new number appends a
 * change log that holds the old number and the current balance, which comes from the card's latest
 * transaction.
 */
namespace ERP.Service.Sales.Card
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using ERP.Model.Sales;
    using ERP.Service.Framework;
    using ERP.Service.Framework.Attributes;
    using PRISAREN.Client.Cache;
    using ERP.Model.Sales.Card;

    /// <summary>
    /// Kart işleme servisi
    /// </summary>
    public class CardService : EntityServiceBase<SalesCard>
    {
        /// <summary>
        /// Saving is blocked when either number is empty, when a duplicate card or identity was
        /// found, or when an existing card's number changed and no ChangeReason was given.
        /// </summary>
        protected override bool HasErrors => string.IsNullOrEmpty(CardNo) || string.IsNullOrEmpty(IdentityNo) || sameIdentity != null || sameCard != null || (CardNoDirty && string.IsNullOrEmpty(ChangeReason));

        private string _cardNo;
        /// <summary>
        /// Kart numarası
        /// </summary>
        public string CardNo
        {
            get { return _cardNo; }
            set
            {
                // Trailing spaces are trimmed before the duplicate check, so "1234 " is compared
                // as "1234". CardNoDirty is raised as well because it is derived from this value.
                _cardNo = value;

                if (!string.IsNullOrEmpty(_cardNo))
                {
                    _cardNo = _cardNo.TrimEnd();
                }

                CheckCardByCardNo();

                OnPropertyChanged("CardNo");
                OnPropertyChanged("CardNoDirty");
                InvokeErrorsChanged("CardNo");
            }
        }

        private string _changeReason;

        public string ChangeReason
        {
            get { return _changeReason; }
            set
            {
                _changeReason = value;
                OnPropertyChanged("ChangeReason");
                InvokeErrorsChanged("ChangeReason");
            }
        }

        /// <summary>
        /// Another saved card with the same card number, or null; set by CheckCardByCardNo.
        /// </summary>
        private SalesCard sameCard;

        public bool CardNoDirty
        {
            // New cards are never dirty. For a stored card with number "1234" edited to "5678",
            // this is true, and ChangeReason becomes required.
            get { return !IsNew && CardNo != CurrentItem.CardNo; }
        }

        private string _identityNo;
        /// <summary>
        /// Kimlik numarası
        /// </summary>
        public string IdentityNo
        {
            get { return _identityNo; }
            set
            {
                _identityNo = value;

                CheckCardByIdentity();

                OnPropertyChanged("IdentityNo");
                InvokeErrorsChanged("IdentityNo");
            }
        }

        /// <summary>
        /// Another saved card with the same identity number, or null; set by CheckCardByIdentity.
        /// </summary>
        private SalesCard sameIdentity;

        private Customer _customer;
        public Customer Customer
        {
            get { return _customer; }
            set
            {
                _customer = value;
                // Clearing the customer resets the credit amount to zero, because credit is only
                // enabled while a customer is set.
                if (_customer ==null)
                {
                    CreditAmount = 0;
                }
                OnPropertyChanged("Customer");
                OnPropertyChanged("CreditEnabled");
            }
        }

        /// <summary>
        /// Kart değişim logları
        /// </summary>
        private ObservableCollection<CardChangeLog> _changeLogs;
        public ObservableCollection<CardChangeLog> ChangeLogs
        {
            get
            {
                // Copied from CurrentItem on first read. OnBeforeSave then adds each new log to
                // both this list and CurrentItem so they stay in step.
                if (_changeLogs == null)
                {
                    _changeLogs = CurrentItem.ChangeLogs != null ?
                        new ObservableCollection<CardChangeLog>(CurrentItem.ChangeLogs) :
                        new ObservableCollection<CardChangeLog>();
                }
                return _changeLogs;
            }
        }

        private CustomerService _customerService;
        public CustomerService CustomerService
        {
            get
            {
                if (_customerService == null)
                {
                    // The customer service is fetched from the client and linked to this service
                    // through ParentSeriviceId on first use.
                    _customerService = Client.GetService<CustomerService>();
                    _customerService.ParentSeriviceId = this.Id;
                }
                return _customerService;
            }
        }

        private bool _active;
        public bool Active
        {
            get { return _active; }
            set
            {
                _active = value;
                OnPropertyChanged("Active");
                InvokeErrorsChanged("Active");
            }
        }

        private EntityListSearchModel _customers;

        public EntityListSearchModel Customers
        {
            get
            {
                if (_customers == null)
                {
                    _customers = new EntityListSearchModel
                    {
                        SearchFunction = SearchCustomer
                    };
                }
                return _customers;
            }
        }

        /// <summary>
        /// With an empty key, all customers that are not deactivated are returned. A key that
        /// parses as a long, such as "0532", is matched as text against phone numbers. Any other
        /// key is upper-cased and matched against the upper-cased FullName. Every branch leaves out
        /// deactivated customers.
        /// </summary>
        private IList SearchCustomer(string searchKey)
        {
            if (!string.IsNullOrEmpty(searchKey))
            {
                searchKey = searchKey.ToUpper();
                long searchId = 0;
                if (long.TryParse(searchKey, out searchId))
                {
                    return DataSource.Customers.GetItems(null).Where(c => !c.Deactive && c.Phone != null && c.Phone.Contains(searchKey)).ToList();
                }
                else
                {
                    return DataSource.Customers.GetItems(null).Where(c => (c.FullName.ToUpper().Contains(searchKey)) && !c.Deactive).ToList();
                }
            }
            else
            {
                return DataSource.Customers.GetItems(null).Where(c => !c.Deactive).ToList();
            }
        }


        private ICommand _changeCardCommand;

        public ICommand ChangeCardCommand
        {
            get
            {
                if (_changeCardCommand == null)
                {
                    // Runs ChangeCard and then shows an info message to the user.
                    _changeCardCommand = new RelayCommand(
                        p =>
                        {
                            ChangeCard();
                            Client.ShowMessage("Yükleme Tamamlandı", messageType: MessageType.Info);
                        }
                        );
                }
                return _changeCardCommand;
            }
        }

        private void CheckCardByIdentity()
        {
            if (string.IsNullOrEmpty(IdentityNo))
            {
                sameIdentity = null;
            }

            DataList<SalesCard> items = Dataset.GetItems();
         
            // Id > 0 excludes unsaved records, and the Id check excludes the card being edited, so
            // only another stored card with this identity number counts.
            sameIdentity = items.FirstOrDefault(p => p.Id > 0 && p.Id != CurrentItem.Id && p.IdentityNo == IdentityNo);

        }

        private void CheckCardByCardNo()
        {
            if (string.IsNullOrEmpty(CardNo))
            {
                sameCard = null;
            }

            DataList<SalesCard> items = Dataset.GetItems();

            // Uses the same rule as the identity check: the first other saved card with an equal
            // card number is kept in sameCard.
            sameCard = items.FirstOrDefault(p => p.Id > 0 && p.Id != CurrentItem.Id && p.CardNo == CardNo);
        }

        #region Bakiye/Yükleme
        private SalesCardTransaction _lastTransaction;
        public SalesCardTransaction LastTransaction
        {
            get { return _lastTransaction; }
            // Balance is raised too because it is read from this transaction.
            private set
            {
                _lastTransaction = value;
                OnPropertyChanged("LastTransaction");
                OnPropertyChanged("Balance");
            }
        }

        private DataList<SalesCardTransaction> _transactions;

        private CardChargeService _cardChargeService;
        private ICommand _cardChargeCommand;

        public ICommand CardChargeCommand
        {
            get
            {
                if (_cardChargeCommand == null)
                {
                    // Opens a charge window for the current card with a fresh charge item.
                    // CardCharged is set as the after-save callback so the new transaction updates
                    // the balance.
                    _cardChargeCommand = new RelayCommand(
                        p =>
                        {
                            _cardChargeService = Client.GetService<CardChargeService>();
                            _cardChargeService.ParentSeriviceId = Id;
                            _cardChargeService.CreateNewItem();
                            _cardChargeService.SelectedCard = CurrentItem;
                            _cardChargeService.OnAfterSaveMethod = CardCharged;
                            Client.OpenWindow(_cardChargeService, true);
                        }
                        );
                }
                return _cardChargeCommand;
            }
        }
        /// <summary>
        /// Takes the transaction produced by the charge window, when there is one, as the latest
        /// transaction.
        /// </summary>
        public void CardCharged()
        {
            if (_cardChargeService != null && _cardChargeService.Transaction != null)
            {
                LastTransaction = _cardChargeService.Transaction;
            }
        }

        /// <summary>
        /// Zero when no transaction is known, otherwise the CurrentBalance of the latest
        /// transaction.
        /// </summary>
        public decimal Balance
        {
            get
            {
                if (LastTransaction == null)
                {
                    return 0;
                }
                return LastTransaction.CurrentBalance;
            }
        }

        public decimal _creditAmount;
        public decimal CreditAmount
        {
            get { return _creditAmount; }
            set
            {
                _creditAmount = value;
                OnPropertyChanged("CreditAmount");
            }
        }

        public bool CreditEnabled
        {
            get { return this.Customer != null; }
        }
        #endregion

        /// <summary>
        /// Loads all transactions of the current card and keeps the one with the highest Id as the
        /// latest. For Ids 3, 7 and 5 it keeps 7. With no transactions, LastTransaction becomes
        /// null and Balance shows zero.
        /// </summary>
        private void loadTransactions()
        {
            FilterContext transactionFilter = new FilterContext();
            transactionFilter.AddFilter(new IntFilter { FieldName = "CardId", Value = CurrentItem.Id });
            _transactions = DataSource.SalesCardTransactions.GetItems(transactionFilter);

            SalesCardTransaction lastTransaction = null;
            if (_transactions != null)
            {
                foreach (SalesCardTransaction transaction in _transactions)
                {
                    if (lastTransaction == null ||
                        transaction.Id > lastTransaction.Id)
                    {
                        lastTransaction = transaction;
                    }
                }
            }

            LastTransaction = lastTransaction;
        }

        private void ChangeCard()
        {
        }

        /// <summary>
        /// Compares the pending values with the stored card. A null customer counts as CustomerId
        /// 0.
        /// </summary>
        public override bool ValuesChanged()
        {
            return CurrentItem.CardNo != CardNo ||
                CurrentItem.IdentityNo != IdentityNo ||
                CurrentItem.CustomerId != (Customer?.Id ?? 0);
        }

        /// <summary>
        /// On errors, ErrorsChanged is raised for all three checked fields so the view shows each
        /// message, and the save is refused.
        /// </summary>
        protected override bool ValidateSave()
        {
            if (HasErrors)
            {
                InvokeErrorsChanged("CardNo");
                InvokeErrorsChanged("IdentityNo");
                InvokeErrorsChanged("ChangeReason");
                return false;
            }
            return base.ValidateSave();
        }

        /// <summary>
        /// Checks run in order and the first match wins, so an empty card number reports the
        /// empty-field message rather than a duplicate.
        /// </summary>
        protected override IEnumerable GetValidationText(string propertyName)
        {
            if (propertyName == "CardNo" && string.IsNullOrEmpty(CardNo))
            {
                return new List<string> { "Alan boş bırakılamaz!" };
            }

            if (propertyName == "ChangeReason" && CardNoDirty && string.IsNullOrEmpty(ChangeReason))
            {
                return new List<string> { "Alan boş bırakılamaz!" };
            }

            if (propertyName == "CardNo" && sameCard != null)
            {
                return new List<string> { "Aynı kart numarasına sahip kayıt bulunmaktadır!" };
            }

            if (propertyName == "IdentityNo" && string.IsNullOrEmpty(IdentityNo))
            {
                return new List<string> { "Alan boş bırakılamaz!" };
            }

            if (propertyName == "IdentityNo" && sameIdentity != null)
            {
                return new List<string> { "Aynı kimlik numarasına sahip kayıt bulunmaktadır!" };
            }

            return base.GetValidationText(propertyName);
        }

        protected override void OnBeforeSave()
        {
            // The log must be built before CurrentItem.CardNo is overwritten below. Otherwise
            // ExCardNo would get the new number and CardNoDirty would already be false.
            if (this.CardNoDirty)
            {
                CardChangeLog changeLog = new CardChangeLog()
                {
                    ExCardNo = CurrentItem.CardNo,
                    ChangeDate = Client.ServerNow,
                    ChangeReason = ChangeReason,
                    Balance = this.Balance,
                    CreditAmount = CreditAmount
                };

                Active = true;

                if (CurrentItem.ChangeLogs == null)
                {
                    CurrentItem.ChangeLogs = new List<CardChangeLog>();
                }

                CurrentItem.ChangeLogs.Add(changeLog);
                ChangeLogs.Add(changeLog);
            }

            // The pending values are copied into the entity only here, just before saving.
            CurrentItem.CardNo = CardNo;
            CurrentItem.Customer = Customer;
            CurrentItem.IdentityNo = IdentityNo;
            CurrentItem.CreditAmount = CreditAmount;
            CurrentItem.Active = Active;
        }

        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();

            // Assigning through the setters reruns the duplicate checks for the loaded values.
            // Customer is set before CreditAmount, so the zeroing caused by a null customer is
            // replaced by the stored amount.
            CardNo = CurrentItem.CardNo;
            Customer = CurrentItem.Customer;
            IdentityNo = CurrentItem.IdentityNo;
            CreditAmount = CurrentItem.CreditAmount;
            Active= CurrentItem.Active;
        }

        public override bool CanBeDeletedItem
        {
            get { return false; }
        }

        public bool CanBeChanged
        {
            get { return true; }
        }

        public bool CardChangeVisibility
        {
            // Hidden for new cards; OnAfterSave raises it so bindings reread it once the card has
            // been stored.
            get { return !IsNew; }
        }

        protected override void OnAfterEditItem()
        {
            loadTransactions();
        }

        /// <summary>
        /// New cards start as active.
        /// </summary>
        protected override void OnAfterCreateNewItem()
        {
            base.OnAfterCreateNewItem();

            Active = true;
        }

        /// <summary>
        /// Both duplicate checks are repeated so the cloned numbers are tested against the saved
        /// cards.
        /// </summary>
        protected override void OnAfterClone()
        {
            base.OnAfterClone();

            CheckCardByIdentity();

            CheckCardByCardNo();

        }

        protected override void OnAfterSave()
        {
            base.OnAfterSave();
            OnPropertyChanged("CardChangeVisibility");
        }
    }
}
