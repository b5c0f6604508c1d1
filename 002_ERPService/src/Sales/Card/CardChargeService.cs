namespace ERP.Service.Sales.Card
{
    using System.Collections;
    using System.Collections.Generic;
    using ERP.Model.Framework;
    using ERP.Model.Sales.Card;
    using ERP.Service.Framework;
    using ERP.Service.Framework.Attributes;
    using PRISAREN.Client.Cache;

    /// <summary>
    /// Kart yükleme: charges a sales card. Saving the charge writes a card transaction that raises
    /// the card's balance by the amount.
    /// </summary>
    [Authentication(AvailablePackages = "BD_K,BD_B", Modul = "SalesCardOperation")]
    public class CardChargeService : EntityServiceBase<SalesCardCharge>
    {
        private SalesCard _selectedCard;
        /// <summary>
        /// The card to charge; its balance is that of its latest transaction.
        /// </summary>
        public SalesCard SelectedCard
        {
            get { return _selectedCard; }
            set
            {
                _selectedCard = value;
                _lastTransaction = null;
                if (_selectedCard != null)
                {
                    FilterContext transactionFilter = new FilterContext();
                    transactionFilter.AddFilter(new IntFilter { FieldName = "CardId", Value = _selectedCard.Id });
                    foreach (SalesCardTransaction transaction in DataSource.SalesCardTransactions.GetItems(transactionFilter))
                    {
                        if (_lastTransaction == null || transaction.Id > _lastTransaction.Id)
                        {
                            _lastTransaction = transaction;
                        }
                    }
                }
                OnPropertyChanged("SelectedCard");
                OnPropertyChanged("Balance");
                InvokeErrorsChanged("SelectedCard");
            }
        }

        private SalesCardTransaction _lastTransaction;
        public decimal Balance
        {
            get { return _lastTransaction != null ? _lastTransaction.CurrentBalance : 0; }
        }

        private decimal _amount;
        /// <summary>
        /// Yükleme tutarı
        /// </summary>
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

        /// <summary>
        /// The card transaction of the last saved charge.
        /// </summary>
        public SalesCardTransaction Transaction { get; private set; }

        protected override bool HasErrors
        {
            get { return SelectedCard == null || Amount <= 0; }
        }

        protected override IEnumerable GetValidationText(string propertyName)
        {
            if (propertyName == "SelectedCard" && SelectedCard == null)
            {
                return new List<string> { "Kart seçilmelidir!" };
            }
            if (propertyName == "Amount" && Amount <= 0)
            {
                return new List<string> { "Tutar sıfırdan büyük olmalıdır!" };
            }
            return base.GetValidationText(propertyName);
        }

        /// <summary>
        /// Only a new charge is saved; a stored one is shown as it is.
        /// </summary>
        protected override bool ValidateSave()
        {
            if (!IsNew)
            {
                return false;
            }
            if (HasErrors)
            {
                InvokeErrorsChanged("SelectedCard");
                InvokeErrorsChanged("Amount");
                return false;
            }
            return base.ValidateSave();
        }

        public override bool ValuesChanged()
        {
            return IsNew && Amount != 0;
        }

        protected override void OnCurrentItemChanged()
        {
            base.OnCurrentItemChanged();
            SelectedCard = CurrentItem.Card;
            Amount = CurrentItem.Amount;
        }

        /// <summary>
        /// The charge and its transaction are stored by the same save.
        /// </summary>
        protected override void OnBeforeSave()
        {
            base.OnBeforeSave();
            CurrentItem.Card = SelectedCard;
            CurrentItem.Amount = Amount;
            CurrentItem.Date = Client.ServerNow;
            Transaction = new SalesCardTransaction
            {
                Card = SelectedCard,
                TransactionDate = CurrentItem.Date,
                Type = TransactionType.Input,
                Amount = Amount,
                Balance = Balance,
                CurrentBalance = Balance + Amount
            };
            DataSource.SalesCardTransactions.Add(Transaction);
        }

        /// <summary>
        /// A stored charge is not changed or removed: the card's balance rests on it.
        /// </summary>
        [Permission(Disabled = true)]
        public override bool CanBeDeletedItem
        {
            get { return false; }
        }

        [Permission(Disabled = true)]
        public override bool CanBeCloneItem
        {
            get { return false; }
        }
    }
}
